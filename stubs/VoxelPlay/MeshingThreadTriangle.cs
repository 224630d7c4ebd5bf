// Stand-in for Voxel Play's MeshingThreadTriangle: the mesher that builds chunk meshes from triangles.
namespace VoxelPlay {

    public partial class MeshingThreadTriangle : MeshingThread {
    }
}
