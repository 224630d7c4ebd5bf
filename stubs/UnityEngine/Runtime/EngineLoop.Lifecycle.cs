// Stand-in for the Unity player loop: objects, components and the script messages they receive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        // Script messages of one MonoBehaviour or ScriptableObject, bound to the instance.
        internal sealed class Messages
        {
            public Action Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public Func<IEnumerator> StartRoutine;
        }

        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_MessageMethods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly string[] s_MessageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<KeyValuePair<double, Object>> s_TimedDestroys = new List<KeyValuePair<double, Object>>();
        static readonly ConditionalWeakTable<MonoBehaviour, CancellationTokenSource> s_DestroyTokens = new ConditionalWeakTable<MonoBehaviour, CancellationTokenSource>();
        static MonoBehaviour[] s_RunBuffer = new MonoBehaviour[64];
        static long s_Sequence;
        static bool s_Dirty;

        // While a scene is built or an object cloned, Awake/OnEnable wait until its fields are wired.
        static int s_DeferDepth;
        static readonly List<GameObject> s_Deferred = new List<GameObject>();

        internal static bool CreatingAsset { get; private set; }

        /// <summary>Creates objects that stand for assets (prefabs): they belong to no scene and run no scripts.</summary>
        public static T CreateAsset<T>(Func<T> create)
        {
            bool was = CreatingAsset;
            CreatingAsset = true;
            try { return create(); }
            finally { CreatingAsset = was; }
        }

        internal static Messages Msg(this MonoBehaviour mb) => mb.m_Messages ?? (mb.m_Messages = Bind(mb));

        static Dictionary<string, MethodInfo> MethodsOf(Type type)
        {
            lock (s_MessageMethods)
            {
                if (s_MessageMethods.TryGetValue(type, out var found)) return found;
                var map = new Dictionary<string, MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    foreach (string n in s_MessageNames)
                    {
                        if (map.ContainsKey(n)) continue;
                        MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null && !m.ContainsGenericParameters) map[n] = m;
                    }
                }
                s_MessageMethods[type] = map;
                return map;
            }
        }

        static Messages Bind(object target)
        {
            var msg = new Messages();
            foreach (var kv in MethodsOf(target.GetType()))
            {
                MethodInfo m = kv.Value;
                if (kv.Key == "Start" && typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                {
                    msg.StartRoutine = () => (IEnumerator)Invoke(m, target, null);
                    continue;
                }
                Action a = m.ReturnType == typeof(void)
                    ? (Action)Delegate.CreateDelegate(typeof(Action), target, m)
                    : () => Invoke(m, target, null);
                switch (kv.Key)
                {
                    case "Awake": msg.Awake = a; break;
                    case "OnEnable": msg.OnEnable = a; break;
                    case "Start": msg.Start = a; break;
                    case "Update": msg.Update = a; break;
                    case "LateUpdate": msg.LateUpdate = a; break;
                    case "FixedUpdate": msg.FixedUpdate = a; break;
                    case "OnDisable": msg.OnDisable = a; break;
                    case "OnDestroy": msg.OnDestroy = a; break;
                    case "OnApplicationQuit": msg.OnApplicationQuit = a; break;
                }
            }
            return msg;
        }

        static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static void Call(Object owner, Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e, owner); }
        }

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
            if (s_DeferDepth > 0) s_Deferred.Add(go);
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < s_GameObjects.Count; i++)
            {
                GameObject go = s_GameObjects[i];
                if (!go.m_Destroyed && !go.m_IsAsset) yield return go;
            }
        }

        /// <summary>The root objects of every loaded scene in hierarchy order, those kept by
        /// DontDestroyOnLoad last (for the player's view of the screen).</summary>
        public static GameObject[] RootObjects()
        {
            var roots = new List<GameObject>();
            var kept = new List<GameObject>();
            foreach (GameObject go in AllGameObjects())
            {
                if (!(go.m_Transform.m_Parent is null)) continue;
                if (go.m_SceneHandle == SceneManagement.SceneManager.DontDestroyOnLoadHandle) kept.Add(go);
                else roots.Add(go);
            }
            roots.AddRange(kept);
            return roots.ToArray();
        }

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject g in AllGameObjects())
            {
                if (ReferenceEquals(g, go)) return index;
                if (g.m_Transform.m_Parent is null && g.m_SceneHandle == go.m_SceneHandle) index++;
            }
            return -1;
        }

        internal static IEnumerable<Object> EnumerateLiveObjects(Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (GameObject go in AllGameObjects())
                    if (includeInactive || go.activeInHierarchy) yield return go;
            if (type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)))
            {
                foreach (GameObject go in AllGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    List<Component> components = go.m_Components;
                    for (int i = 0; i < components.Count; i++)
                    {
                        Component c = components[i];
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                    }
                }
            }
            if (type.IsInterface || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)))
                for (int i = 0; i < s_ScriptableObjects.Count; i++)
                {
                    ScriptableObject so = s_ScriptableObjects[i];
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) yield return so;
                }
        }

        static void Compact()
        {
            if (!s_Dirty) return;
            s_Dirty = false;
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_ScriptableObjects.RemoveAll(s => s.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- components ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go == null) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("The component " + type.Name + " can't be added because " + go.name + " already contains the same component.");
                return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (needed != null && !needed.IsAbstract && go.GetComponent(needed) == null) AddComponent(go, needed);

            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(go, type);

            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                RegisterBehaviour(mb);
                if (go.activeInHierarchy)
                {
                    // A component added to an active object while a deferral is open gets Awake
                    // and OnEnable only when EndDeferredAwake brings the depth back to zero; Unity
                    // calls both inside AddComponent.
                    if (s_DeferDepth > 0) s_Deferred.Add(go);
                    else
                    {
                        AwakeBehaviour(mb);
                        EnableBehaviour(mb);
                    }
                }
            }
            return c;
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            if (old.GetType() == type) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (!(old.m_Parent is null))
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = t;
                t.m_Children.Add(child);
            }
            old.m_Children.Clear();
            old.m_Destroyed = true;
            go.m_Components[0] = t;
            go.m_Transform = t;
            return t;
        }

        static void RegisterBehaviour(MonoBehaviour mb)
        {
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), true);
            mb.m_ExecutionOrder = order?.order ?? 0;
            mb.m_Sequence = ++s_Sequence;
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].m_ExecutionOrder > mb.m_ExecutionOrder) i--;
            s_Behaviours.Insert(i, mb);
        }

        static void AwakeBehaviour(MonoBehaviour mb)
        {
            if (mb.m_Awoken || mb.m_Destroyed) return;
            mb.m_Awoken = true;
            Call(mb, mb.Msg().Awake);
        }

        static void EnableBehaviour(MonoBehaviour mb)
        {
            if (mb.m_EnableCalled || mb.m_Destroyed || !mb.m_Awoken || !mb.m_Enabled || !mb.m_GameObject.activeInHierarchy) return;
            mb.m_EnableCalled = true;
            if (!mb.m_Started && !mb.m_StartPending)
            {
                mb.m_StartPending = true;
                s_StartQueue.Add(mb);
            }
            Call(mb, mb.Msg().OnEnable);
        }

        static void DisableBehaviour(MonoBehaviour mb)
        {
            if (!mb.m_EnableCalled) return;
            mb.m_EnableCalled = false;
            Call(mb, mb.Msg().OnDisable);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_Destroyed) return;
            if (mb.m_Enabled) EnableBehaviour(mb);
            else DisableBehaviour(mb);
        }

        static void CollectBehaviours(GameObject go, List<MonoBehaviour> into, bool activeOnly)
        {
            if (activeOnly && !go.m_ActiveSelf) return;
            foreach (Component c in go.m_Components)
                if (c is MonoBehaviour mb && !mb.m_Destroyed) into.Add(mb);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                CollectBehaviours(child.m_GameObject, into, activeOnly);
        }

        static void CollectObjects(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectObjects(child.m_GameObject, into);
        }

        internal static void ActivateTree(GameObject go)
        {
            if (go.m_IsAsset) return;
            // Activating an object while a deferral is open puts its whole subtree on the pending
            // list, so Awake and OnEnable wait for EndDeferredAwake; Unity's SetActive(true) runs
            // them before it returns.
            if (s_DeferDepth > 0)
            {
                var all = new List<GameObject>();
                CollectObjects(go, all);
                s_Deferred.AddRange(all);
                return;
            }
            var list = new List<MonoBehaviour>();
            CollectBehaviours(go, list, true);
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) continue;
                AwakeBehaviour(mb);
                EnableBehaviour(mb);
            }
        }

        internal static void DeactivateTree(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            CollectBehaviours(go, list, false);
            foreach (MonoBehaviour mb in list)
            {
                DisableBehaviour(mb);
                StopCoroutines(mb, c => true);
            }
        }

        internal static void BeginDeferredAwake() => s_DeferDepth++;

        internal static void EndDeferredAwake()
        {
            if (--s_DeferDepth > 0) return;
            s_DeferDepth = 0;
            var pending = new List<GameObject>(s_Deferred);
            s_Deferred.Clear();
            var seen = new HashSet<GameObject>();
            foreach (GameObject go in pending)
            {
                if (!seen.Add(go) || go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !go.activeInHierarchy) continue;
                    AwakeBehaviour(mb);
                    EnableBehaviour(mb);
                }
            }
        }

        // ---- frame phases ----

        static void RunStarts()
        {
            if (s_StartQueue.Count == 0) return;
            MonoBehaviour[] batch = s_StartQueue.ToArray();
            s_StartQueue.Clear();
            Array.Sort(batch, (a, b) => a.m_ExecutionOrder != b.m_ExecutionOrder ? a.m_ExecutionOrder.CompareTo(b.m_ExecutionOrder) : a.m_Sequence.CompareTo(b.m_Sequence));
            foreach (MonoBehaviour mb in batch)
            {
                mb.m_StartPending = false;
                if (mb.m_Destroyed || mb.m_Started || !mb.m_EnableCalled) continue;
                mb.m_Started = true;
                Messages msg = mb.Msg();
                Call(mb, msg.Start);
                if (msg.StartRoutine != null)
                {
                    IEnumerator routine = null;
                    try { routine = msg.StartRoutine(); }
                    catch (Exception e) { Debug.LogException(e, mb); }
                    if (routine != null && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, routine, "Start");
                }
            }
        }

        static void ForEachRunning(Func<Messages, Action> pick)
        {
            int n = s_Behaviours.Count;
            if (s_RunBuffer.Length < n) s_RunBuffer = new MonoBehaviour[n * 2];
            s_Behaviours.CopyTo(s_RunBuffer);
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour mb = s_RunBuffer[i];
                s_RunBuffer[i] = null;
                if (mb.m_Destroyed || !mb.m_EnableCalled || !mb.m_Started) continue;
                Action a = pick(mb.Msg());
                if (a != null) Call(mb, a);
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f)
            {
                s_TimedDestroys.Add(new KeyValuePair<double, Object>(Time.s_Time + t, obj));
                return;
            }
            if (obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            s_DestroyQueue.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = s_TimedDestroys.Count - 1; i >= 0; i--)
            {
                if (s_TimedDestroys[i].Key > Time.s_Time) continue;
                Object o = s_TimedDestroys[i].Value;
                s_TimedDestroys.RemoveAt(i);
                if (!o.m_Destroyed && !o.m_DestroyPending) { o.m_DestroyPending = true; s_DestroyQueue.Add(o); }
            }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            s_Dirty = true;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    if (!ReferenceEquals(t.m_GameObject.m_Transform, t)) t.m_Destroyed = true;
                    else Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    Messages msg = so.m_Messages ?? (so.m_Messages = Bind(so));
                    Call(so, msg.OnDisable);
                    Call(so, msg.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                DisableBehaviour(mb);
                StopCoroutines(mb, x => true);
                CancelInvokes(mb, null);
                if (mb.m_Awoken) Call(mb, mb.Msg().OnDestroy);
                CancelDestroyToken(mb);
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) DeactivateTree(go);
            var behaviours = new List<MonoBehaviour>();
            CollectBehaviours(go, behaviours, false);
            foreach (MonoBehaviour mb in behaviours)
            {
                StopCoroutines(mb, x => true);
                CancelInvokes(mb, null);
                if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, mb.Msg().OnDestroy);
                CancelDestroyToken(mb);
            }
            var objects = new List<GameObject>();
            CollectObjects(go, objects);
            Transform parent = go.m_Transform.m_Parent;
            if (!(parent is null)) parent.m_Children.Remove(go.m_Transform);
            foreach (GameObject g in objects)
            {
                foreach (Component c in g.m_Components) c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
        }

        internal static CancellationToken DestroyToken(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return new CancellationToken(true);
            return s_DestroyTokens.GetValue(mb, _ => new CancellationTokenSource()).Token;
        }

        static void CancelDestroyToken(MonoBehaviour mb)
        {
            if (s_DestroyTokens.TryGetValue(mb, out CancellationTokenSource cts))
            {
                try { cts.Cancel(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- scriptable objects ----

        internal static ScriptableObject CreateScriptableObject(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            InitScriptableObject(so);
            return so;
        }

        static void InitScriptableObject(ScriptableObject so)
        {
            s_ScriptableObjects.Add(so);
            so.m_Messages = Bind(so);
            Call(so, so.m_Messages.Awake);
            Call(so, so.m_Messages.OnEnable);
        }

        // ---- SendMessage ----

        internal static bool InvokeMessage(MonoBehaviour mb, string methodName, object value)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length > 1) continue;
                    try { m.Invoke(mb, ps.Length == 0 ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
                    return true;
                }
            }
            return false;
        }

        internal static IEnumerator InvokeRoutine(MonoBehaviour mb, string methodName, object value)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length > 1) continue;
                    return (IEnumerator)Invoke(m, mb, ps.Length == 0 ? null : new[] { value });
                }
            }
            return null;
        }
    }
}
