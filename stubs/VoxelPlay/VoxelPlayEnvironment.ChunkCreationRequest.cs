// Stand-in for Voxel Play's VoxelPlayEnvironment: the event asked before a chunk is created (a handler may cancel it).
namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {
        public event VoxelChunkCreationRequestEvent OnChunkCreationRequest;
    }
}
