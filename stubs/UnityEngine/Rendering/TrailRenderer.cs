// Stand-in for UnityEngine.TrailRenderer (a trail behind a moving object; not drawn).
namespace UnityEngine
{
    public sealed partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// No trail points are kept, so positionCount is always 0 and Clear has nothing to remove.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }
}
