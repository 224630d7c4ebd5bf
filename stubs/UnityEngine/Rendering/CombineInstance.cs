// Stand-in for UnityEngine.CombineInstance (one mesh, submesh and matrix handed to Mesh.CombineMeshes).
namespace UnityEngine
{
    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}
