// Stand-in for UnityEngine.Animator: keeps parameters and the state asked for; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        /// <summary>
        /// Fixed values here; Unity reports false and no layers until a controller is set up.
        /// </summary>
        public bool isInitialized => true;
        public int layerCount => 1;

        /// <summary>The state last asked for by Play or CrossFade (stand-in diagnostics).</summary>
        public int currentStateHash { get; private set; }

        int m_FullPathHash, m_ShortNameHash;

        void SetState(string stateName)
        {
            stateName = stateName ?? "";
            int dot = stateName.LastIndexOf('.');
            currentStateHash = StringToHash(stateName);
            m_FullPathHash = dot >= 0 ? currentStateHash : StringToHash(GetLayerName(0) + "." + stateName);
            m_ShortNameHash = dot >= 0 ? StringToHash(stateName.Substring(dot + 1)) : currentStateHash;
        }

        void SetState(int stateNameHash)
        {
            currentStateHash = m_FullPathHash = m_ShortNameHash = stateNameHash;
        }

        public static int StringToHash(string name)
        {
            // FNV-1a: stable across runs.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        /// <summary>
        /// Any name is stored on first set without warning; Unity logs a warning for parameters its
        /// controller lacks.
        /// </summary>
        public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        /// <summary>
        /// Damping is ignored: the target value is stored at once.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
        /// <summary>
        /// Triggers live in the bool table and stay set until reset; in Unity a transition clears
        /// them when it uses them.
        /// </summary>
        public void SetTrigger(string name) => m_Bools[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_Bools[id] = true;
        public void ResetTrigger(string name) => m_Bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => m_Bools[id] = false;

        public void Play(string stateName) => SetState(stateName);
        public void Play(string stateName, int layer) => Play(stateName);
        public void Play(string stateName, int layer, float normalizedTime) => Play(stateName);
        public void Play(int stateNameHash) => SetState(stateNameHash);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash);
        public void Play(int stateNameHash, int layer, float normalizedTime) => Play(stateNameHash);
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration) => Play(stateHashName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer) => Play(stateHashName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => Play(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => Play(stateHashName);
        /// <summary>
        /// True for any ID once a controller is set; Unity checks the ID against that layer's
        /// states.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null;
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
