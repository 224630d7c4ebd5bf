// Stand-in for Voxel Play's MicroVoxelLayout: how a micro voxel grid is laid over its cell.
namespace VoxelPlay {
    public enum MicroVoxelLayout : byte {
        Default = 0,
        Rotated = 1
    }
}
