// Stand-in for UnityEngine.CanvasRenderer (the drawing half of a UI graphic; keeps color and alpha).
namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public int materialCount { get; set; }
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        /// <summary>
        /// Here these store nothing; in Unity they set what the renderer draws.
        /// </summary>
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
        public void SetMesh(Mesh mesh) { }
        public void Clear() { }
    }
}
