// Stand-in for Voxel Play's CachedChunk: an entry of the environment's chunk cache, keyed by the
// chunk's hash.
namespace VoxelPlay {

    public partial class CachedChunk {
        public VoxelChunk chunk;
    }
}
