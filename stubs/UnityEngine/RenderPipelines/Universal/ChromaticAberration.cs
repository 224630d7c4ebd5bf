// Stand-in for UnityEngine.Rendering.Universal.ChromaticAberration (chromatic aberration settings).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
