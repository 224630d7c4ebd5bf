// Stand-in for UnityEngine.Rendering.MinFloatParameter (a float setting with a lower bound).
namespace UnityEngine.Rendering
{
    public partial class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
}
