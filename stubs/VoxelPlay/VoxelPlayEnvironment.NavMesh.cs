// Stand-in for Voxel Play's VoxelPlayEnvironment: whether chunks build navigation meshes (none are built by the stand-in).
namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {
        public bool enableNavMesh;
    }
}
