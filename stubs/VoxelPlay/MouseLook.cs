// Stand-in for Voxel Play's MouseLook: how the first person controller turns with the mouse. The
// body turns about Y with the mouse's x movement (times XSensitivity); the view tilts with its y
// movement (times YSensitivity), kept between MinimumX and MaximumX degrees.
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial class MouseLook {

        public float XSensitivity = 2f;
        public float YSensitivity = 2f;
        public float MinimumX = -89f;
        public float MaximumX = 89f;

        /// <summary>The view's tilt in degrees (down is positive).</summary>
        [NonSerialized]
        public float pitch;

        /// <summary>Starts looking from the character's and camera's current rotations.</summary>
        public void Init(Transform character, Transform camera, VoxelPlayInputController input) {
            pitch = camera != null ? Mathf.Clamp(Mathf.DeltaAngle(0f, camera.localEulerAngles.x), MinimumX, MaximumX) : 0f;
        }

        /// <summary>Turns the character and tilts the view by this frame's mouse movement.</summary>
        public void LookRotation(Transform character, VoxelPlayInputController input) {
            if (character == null || input == null) return;
            character.Rotate(0, input.mouseX * XSensitivity, 0);
            pitch = Mathf.Clamp(pitch - input.mouseY * YSensitivity, MinimumX, MaximumX);
        }
    }
}
