// Stand-in for UnityEngine.Rendering.VertexAttributeDescriptor (one vertex stream of a mesh: meaning, format, components, stream).
namespace UnityEngine.Rendering
{
    public partial struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int stream)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }
}
