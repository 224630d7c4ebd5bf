// Stand-in for Voxel Play's HideStyle: how a hidden voxel disappears (the stand-in draws nothing, so
// every style hides it at once).
namespace VoxelPlay {

    public enum HideStyle {
        Instant = 0
    }
}
