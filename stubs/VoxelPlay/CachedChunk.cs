// Stand-in for Voxel Play's CachedChunk: an entry of the environment's chunk cache, keyed by the
// chunk's hash, and the octree node that holds it (none in the stand-in, whose cache is a dictionary).
namespace VoxelPlay {

    public partial class CachedChunk {
        public VoxelChunk chunk;
        public Octree octree;
    }
}
