// Stand-in for UnityEngine.Rendering.FloatParameter (a float setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
}
