// Stand-in for Voxel Play's InputButtonNames: the logical buttons of the input controller.
namespace VoxelPlay {

    public enum InputButtonNames {
        Button1 = 0,
        Button2 = 1,
        MiddleButton = 2,
        Jump = 3,
        Up = 4,
        Down = 5,
        LeftControl = 6,
        LeftShift = 7
    }
}
