// Stand-in for UnityEngine.Renderer's probe settings (kept as set; nothing is drawn).
namespace UnityEngine
{
    public partial class Renderer
    {
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }
}
