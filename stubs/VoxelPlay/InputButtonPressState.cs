// Stand-in for Voxel Play's InputButtonPressState: a logical button's state this frame.
namespace VoxelPlay {

    public enum InputButtonPressState {
        None = 0,
        BeginPress = 1,
        Pressed = 2,
        Release = 3
    }
}
