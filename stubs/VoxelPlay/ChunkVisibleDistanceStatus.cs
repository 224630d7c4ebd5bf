// Stand-in for Voxel Play's ChunkVisibleDistanceStatus: where a chunk stands against the visible distance.
namespace VoxelPlay {
    public enum ChunkVisibleDistanceStatus {
        Unknown = 0,
        WithinVisibleDistance = 1,
        OutOfVisibleDistance = 2,
        ReadyForDisposal = 3
    }
}
