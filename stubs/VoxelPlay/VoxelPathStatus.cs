// Stand-in for Voxel Play's VoxelPathStatus: how a path request ended.
namespace VoxelPlay {

    public enum VoxelPathStatus {
        Pending = 0,
        CompleteFull = 1,
        CompletePartial = 2,
        Failed = 3,
        Cancelled = 4
    }
}
