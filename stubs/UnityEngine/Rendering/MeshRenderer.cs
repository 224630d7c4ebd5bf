// Stand-in for UnityEngine.MeshRenderer (draws the MeshFilter's mesh; nothing is drawn).
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }
}
