// Stand-in for UnityEngine.Rendering.SubMeshDescriptor (the index range, vertex range, topology and bounds of one submesh).
namespace UnityEngine.Rendering
{
    public partial struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}
