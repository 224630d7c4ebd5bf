// Stand-in for UnityEngine.Rendering.Universal.ColorAdjustments (color grading settings).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        /// <summary>
        /// Unlike URP's, this color filter is not marked HDR.
        /// </summary>
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
