// Stand-in for UnityEngine.Rendering.ColorParameter (a color setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}
