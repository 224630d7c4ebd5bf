// Stand-in for UnityEngine.Rendering.Universal.TonemappingModeParameter.
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }
}
