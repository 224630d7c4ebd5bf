// Stand-in for Voxel Play's InputButtonState: a logical button's state and when its press began.
namespace VoxelPlay {

    public partial struct InputButtonState {
        public InputButtonPressState pressState;
        public float pressStartTime;
    }
}
