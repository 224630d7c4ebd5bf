// Stand-in for UnityEngine.ParticleSystemRenderer (how particles would be drawn; nothing is drawn).
namespace UnityEngine
{
    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
