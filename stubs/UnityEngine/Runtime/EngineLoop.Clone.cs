// Stand-in for the Unity player loop: Object.Instantiate. A GameObject is copied with its children and
// components; serialized fields (public or [SerializeField], of serializable types) are copied and
// references into the copied hierarchy point at the copies, as Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, typeof(ScriptableObject), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                copy.name = so.name + "(Clone)";
                InitScriptableObject(copy);
                return copy;
            }
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null)
            {
                Object raw = original.CloneRaw();
                raw.name = original.name + "(Clone)";
                return raw;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject result;
            // When another deferral is already open, for example while a scene is built, the Awake
            // and OnEnable calls of the copies wait until that outer deferral ends, so they may
            // not have run when Clone returns; Unity runs them inside Instantiate.
            BeginDeferredAwake();
            bool wasAsset = CreatingAsset;
            CreatingAsset = false;
            try
            {
                result = CloneTree(source, map, pairs);
                foreach (var pair in pairs)
                    CopyFields(pair.Key, pair.Value, BaseOf(pair.Key), map);
                result.m_NameOwn = source.m_NameOwn + "(Clone)";
                Transform t = result.m_Transform;
                if (position.HasValue)
                {
                    if (!(parent is null)) t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation ?? Quaternion.identity;
                }
                else if (!(parent is null))
                {
                    t.SetParent(parent, worldSpace);
                }
            }
            finally
            {
                CreatingAsset = wasAsset;
                EndDeferredAwake();
            }
            return original is GameObject ? result : (Object)map[original];
        }

        static Type BaseOf(Component c)
        {
            if (c is MonoBehaviour) return typeof(MonoBehaviour);
            if (c is Transform) return typeof(Transform);
            if (c is Behaviour) return typeof(Behaviour);
            return typeof(Component);
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.m_NameOwn);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            map[src] = go;
            Transform st = src.m_Transform;
            Transform dt = st.GetType() == typeof(Transform) ? go.m_Transform : ReplaceTransform(go, st.GetType());
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            map[st] = dt;
            pairs.Add(new KeyValuePair<Component, Component>(st, dt));
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                if (copy is MonoBehaviour mb) RegisterBehaviour(mb);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.m_Destroyed) continue;
                GameObject cc = CloneTree(child.m_GameObject, map, pairs);
                cc.m_Transform.m_Parent = dt;
                dt.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        static readonly object s_Skip = new object();

        // Copies the fields declared below stopAt; engine (stand-in) types copy all their state, script
        // types only what Unity serializes.
        static void CopyFields(object src, object dst, Type stopAt, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(EngineLoop).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engineType) continue;
                    if (!engineType && !IsSerialized(f)) continue;
                    object v = CopyValue(f.GetValue(src), f.FieldType, map, depth, engineType);
                    if (!ReferenceEquals(v, s_Skip)) f.SetValue(dst, v);
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.IsPublic) return true;
            return f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
        }

        static object CopyValue(object v, Type declared, Dictionary<object, object> map, int depth, bool engineType)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            // Script fields of struct type are copied whole, including fields Unity would not
            // serialize and struct types without [Serializable]; Unity's Instantiate leaves those
            // at their defaults in the copy.
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (depth > 8) return s_Skip;
            if (v is Delegate) return engineType ? v : s_Skip;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    object e = CopyValue(arr.GetValue(i), et, map, depth + 1, engineType);
                    copy.SetValue(ReferenceEquals(e, s_Skip) ? null : e, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                {
                    object e = CopyValue(item, et, map, depth + 1, engineType);
                    list.Add(ReferenceEquals(e, s_Skip) ? null : e);
                }
                return list;
            }
            // Listeners added in code stay with the original; the copy starts with none.
            if (v is Events.UnityEventBase) return Activator.CreateInstance(t, true);
            if (engineType && !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            if (!engineType && !UnityJsonContractResolver.IsSerializableFieldType(t)) return s_Skip;
            object obj;
            try { obj = Activator.CreateInstance(t, true); }
            catch { obj = RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(v, obj, typeof(object), map, depth + 1);
            return obj;
        }
    }
}
