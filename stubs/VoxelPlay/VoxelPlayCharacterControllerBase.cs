// Stand-in for Voxel Play's VoxelPlayCharacterControllerBase: the base of the player
// controllers. It holds the player's movement settings and state and what the crosshair points
// at, and moves the player's transform.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayCharacterControllerBase : MonoBehaviour {

        [Header("Movement")]
        public float walkSpeed = 5f;
        public float runSpeed = 10f;
        public float flySpeed = 20f;
        public float swimSpeed = 3.7f;
        public float jumpSpeed = 8f;
        public float climbSpeed = 4f;
        [Tooltip("Height of the character in metres; the transform sits at its middle")]
        public float characterHeight = 1.8f;

        [Header("State")]
        public bool isFlying;
        public bool isGrounded;
        public bool isInWater;
        public bool isUnderwater;
        public bool isRunning;
        public bool isCrouched;
        public bool freeCamMode;

        [Header("Crosshair")]
        public float crosshairMaxDistance = 30f;
        public int crosshairHitLayerMask = -1;
        public bool crosshairOnBlock;
        public VoxelHitInfo crosshairHitInfo;

        protected VoxelPlayEnvironment env;

        public virtual float GetCharacterHeight() {
            return characterHeight;
        }

        /// <summary>Puts the character at a position.</summary>
        public virtual void MoveTo(Vector3 newPosition) {
            transform.position = newPosition;
        }

        /// <summary>Moves the character by a displacement.</summary>
        public virtual void Move(Vector3 deltaPosition) {
            transform.position += deltaPosition;
        }

        public virtual void SetFreeCamMode(bool enableFreeCam) {
            freeCamMode = enableFreeCam;
        }
    }
}
