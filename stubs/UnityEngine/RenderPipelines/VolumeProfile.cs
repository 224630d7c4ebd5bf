// Stand-in for UnityEngine.Rendering.VolumeProfile (the post-processing components of a volume).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty { get; set; }

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            isDirty = true;
            return c;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        /// <summary>
        /// Does not set isDirty, unlike Unity's Remove.
        /// </summary>
        public void Remove(Type type) => components.RemoveAll(c => c.GetType() == type);
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Exists(c => c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

        public void Reset() => components.Clear();
    }
}
