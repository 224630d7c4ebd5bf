// Stand-in for UnityEngine.ScriptableObject: a data object outside any scene (Awake and OnEnable on creation).
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        internal EngineLoop.Messages m_Messages;

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(className, false); } catch { continue; }
                if (t == null)
                    foreach (Type x in EngineLoop.SafeTypes(asm))
                        if (x.Name == className && typeof(ScriptableObject).IsAssignableFrom(x)) { t = x; break; }
                if (t != null) return CreateInstance(t);
            }
            Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
            return null;
        }

        public static ScriptableObject CreateInstance(Type type) => EngineLoop.CreateScriptableObject(type);

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
