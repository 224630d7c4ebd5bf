// Stand-in for UnityEngine.Rendering.BoolParameter (a bool setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }
}
