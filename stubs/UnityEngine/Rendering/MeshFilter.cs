// Stand-in for UnityEngine.MeshFilter (holds the mesh of a GameObject).
namespace UnityEngine
{
    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }
}
