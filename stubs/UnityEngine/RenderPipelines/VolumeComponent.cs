// Stand-in for UnityEngine.Rendering.VolumeComponent (a group of post-processing settings in a profile).
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = "";

        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                // Builds a new list on every read, from public fields only, whereas Unity collects
                // the parameters once and includes non-public fields too.
                foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public virtual void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }
    }
}
