// Stand-in for UnityEngine.Rendering.IntParameter (an int setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }
}
