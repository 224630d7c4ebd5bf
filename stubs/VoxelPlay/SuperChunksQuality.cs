// Stand-in for Voxel Play's SuperChunksQuality: how finely far "super chunks" are sampled.
namespace VoxelPlay {
    public enum SuperChunksQuality {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
