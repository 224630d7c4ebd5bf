// Stand-in for UnityEngine.Rendering.Universal.Bloom (bloom settings; nothing is rendered).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class Bloom : VolumeComponent
    {
        /// <summary>
        /// Unlike Unity's Bloom, this class has no lens dirt texture or intensity.
        /// </summary>
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public bool IsActive() => intensity.value > 0f;
    }
}
