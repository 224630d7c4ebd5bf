// Stand-in for Voxel Play's VoxelChunk: the manager that creates the chunk.
namespace VoxelPlay {

    public partial class VoxelChunk {

        /// <summary>The environment's chunk manager, set when the environment creates the chunk.</summary>
        public VoxelChunkManager manager;
    }
}
