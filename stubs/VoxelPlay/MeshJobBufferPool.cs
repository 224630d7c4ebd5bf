// Stand-in for Voxel Play's MeshJobBufferPool: reuses the mesh job buffers between meshing jobs; Trim lets it
// release buffers that grew past what jobs need (the stand-in meshes nothing, so it holds no buffers).
namespace VoxelPlay {

    public partial class MeshJobBufferPool {
        public bool Trim { get; set; } = true;
    }
}
