// Stand-in for Voxel Play's VoxelPlayFirstPersonController: the capsule, camera and crouch
// references and the spawn and crosshair state the game's controller reads. The player carries a
// CharacterController (its capsule), which the stand-in reads for its size; it moves the transform itself.
using UnityEngine;

namespace VoxelPlay {

    [RequireComponent(typeof(CharacterController))]
    public partial class VoxelPlayFirstPersonController {

        [Tooltip("Another controller moves the player; this one only manages the world around it")]
        public bool useThirdPartyController;

        protected CharacterController _characterController;
        protected Camera m_Camera;
        protected Transform crouch;

        /// <summary>True while the player waits for the chunks at its spawn point.</summary>
        protected bool spawnWaitInProgress;
        /// <summary>True once the chunks around the first spawn point were made.</summary>
        protected bool initialWorldLoaded;
        /// <summary>True while the player waits for the chunk under it to stream in.</summary>
        protected bool waitingForStreamingChunk;

        /// <summary>Where the crosshair would place a voxel in the air, and whether it does.</summary>
        public VoxelHitInfo airPlaceHitInfo;
        public bool crosshairOnAirPlace;

        /// <summary>Last position known to be free of solid voxels.</summary>
        protected Vector3 lastNonCollidingPosition;

        public CharacterController characterController => _characterController;

        public bool hasCharacterController => _characterController != null;

        /// <summary>What the crosshair points at (the same value as crosshairHitInfo).</summary>
        protected VoxelHitInfo _crosshairHitInfo {
            get => crosshairHitInfo;
            set => crosshairHitInfo = value;
        }

        /// <summary>Records a position the player was put at as free of solid voxels.</summary>
        public void AnnotateNonCollidingPosition(Vector3 position) {
            lastNonCollidingPosition = position;
        }
    }
}
