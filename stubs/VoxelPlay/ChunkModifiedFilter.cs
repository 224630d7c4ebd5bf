// Stand-in for Voxel Play's ChunkModifiedFilter: which chunks GetChunks returns. All, Any and
// None are the project's other names for every chunk.
namespace VoxelPlay {

    public enum ChunkModifiedFilter {
        Anyone = 0,
        OnlyModified = 1,
        NonModified = 2,

        All = Anyone,
        Any = Anyone,
        None = Anyone
    }
}
