// Stand-in for Voxel Play's VoxelPlayEnvironment: the pool of mesh job buffers the meshers share (none until set).
namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {
        public MeshJobBufferPool meshJobBufferPool;
    }
}
