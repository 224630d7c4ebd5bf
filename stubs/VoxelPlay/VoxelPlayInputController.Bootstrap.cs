// Stand-in for Voxel Play's VoxelPlayInputController: a click, a button released this frame after a
// short press (a longer hold is not a click).
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayInputController {

        const float CLICK_TIME = 0.5f;

        public bool GetButtonClick(InputButtonNames name) {
            InputButtonState button = buttons[(int)name];
            return button.pressState == InputButtonPressState.Release && Time.time - button.pressStartTime <= CLICK_TIME;
        }
    }
}
