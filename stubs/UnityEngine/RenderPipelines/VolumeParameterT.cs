// Stand-in for UnityEngine.Rendering.VolumeParameter<T> (a typed post-processing setting).
namespace UnityEngine.Rendering
{
    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            // Unity's Override writes the stored field directly; this stub goes through the
            // virtual value setter.
            value = x;
        }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }
}
