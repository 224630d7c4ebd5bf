// Stand-in part of UnityEngine.JsonUtility (not a Unity type): the Newtonsoft.Json contract that applies
// Unity's serialization rules. An Object reference is written as {"instanceID":n}; read back, it may also
// name an asset by its Resources path ("Path/Name" or {"path":"Path/Name"}), as data files do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal sealed class UnityJsonContractResolver : DefaultContractResolver
    {
        static readonly ObjectReferenceConverter s_ObjectRef = new ObjectReferenceConverter();

        /// <summary>Reads an Object reference (an instance id, or an asset's Resources path).</summary>
        internal static JsonConverter ObjectReferences => s_ObjectRef;

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        // Whether a field of this type is written by Unity's serializer.
        internal static bool IsSerializableFieldType(Type t)
        {
            if (IsPlain(t)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                Type e = ElementType(t);
                if (e.IsArray || IsList(e)) return false;
                return IsSerializableFieldType(e);
            }
            if (t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) return false;
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(IDictionary).IsAssignableFrom(t)) return false;
            if (Nullable.GetUnderlyingType(t) != null) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            // Framework types other than List<T> and arrays (HashSet, Queue, object, ...) are not serialized.
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.DeclaringType.IsValueType && f.DeclaringType.Assembly == typeof(Object).Assembly) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !f.IsDefined(typeof(SerializeReference), false)) return false;
            return IsSerializableFieldType(f.FieldType);
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            if (IsPlain(objectType) || objectType.IsArray || IsList(objectType) || typeof(IDictionary).IsAssignableFrom(objectType)
                || Nullable.GetUnderlyingType(objectType) != null || objectType == typeof(object))
                return base.CreateContract(objectType);
            JsonObjectContract c = CreateObjectContract(objectType);
            if (c.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
            return c;
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var chain = new List<Type>();
            for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)) break;
                chain.Add(t);
            }
            chain.Reverse();
            var members = new List<MemberInfo>();
            var names = new HashSet<string>();
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f) && names.Add(f.Name)) members.Add(f);
            return members;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty p = base.CreateProperty(member, memberSerialization);
            var field = (FieldInfo)member;
            p.PropertyName = field.Name;
            p.Readable = true;
            p.Writable = true;
            p.Ignored = false;
            p.ShouldSerialize = null;
            p.DefaultValueHandling = DefaultValueHandling.Include;
            p.NullValueHandling = NullValueHandling.Include;
            Type ft = field.FieldType;
            if (typeof(Object).IsAssignableFrom(ft)) p.Converter = s_ObjectRef;
            else if (ElementType(ft) != null && typeof(Object).IsAssignableFrom(ElementType(ft))) p.ItemConverter = s_ObjectRef;
            if (ft == typeof(string) || ft.IsArray || IsList(ft))
                p.ValueProvider = new EmptyForNullValueProvider(p.ValueProvider, ft);
            return p;
        }

        // Unity writes a null string as "" and a null array or list as [].
        sealed class EmptyForNullValueProvider : IValueProvider
        {
            readonly IValueProvider m_Inner;
            readonly Type m_Type;

            public EmptyForNullValueProvider(IValueProvider inner, Type type)
            {
                m_Inner = inner;
                m_Type = type;
            }

            public object GetValue(object target)
            {
                object v = m_Inner.GetValue(target);
                if (v != null) return v;
                if (m_Type == typeof(string)) return "";
                if (m_Type.IsArray) return Array.CreateInstance(m_Type.GetElementType(), 0);
                return Activator.CreateInstance(m_Type);
            }

            public void SetValue(object target, object value) => m_Inner.SetValue(target, value);
        }

        // Object references are written by instance id and read back while the object lives.
        sealed class ObjectReferenceConverter : JsonConverter
        {
            static readonly Dictionary<int, WeakReference<Object>> s_Known = new Dictionary<int, WeakReference<Object>>();

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                int id = o == null ? 0 : o.GetInstanceID();
                if (id != 0) lock (s_Known) s_Known[id] = new WeakReference<Object>(o);
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(id);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var token = Newtonsoft.Json.Linq.JToken.Load(reader);
                // Data files name other assets by their Resources path: "Path/Name" or {"path":"Path/Name"}.
                string path = token.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)token
                    : token.Type == Newtonsoft.Json.Linq.JTokenType.Object ? (string)token["path"] : null;
                // Unity's JsonUtility never loads an asset by its path, so this string or "path"
                // form is accepted only by this stub.
                if (!string.IsNullOrEmpty(path)) return Resources.Load(path, objectType);
                if (token.Type != Newtonsoft.Json.Linq.JTokenType.Object) return null;
                int id = (int?)token["instanceID"] ?? 0;
                if (id == 0) return null;
                lock (s_Known)
                {
                    if (s_Known.TryGetValue(id, out WeakReference<Object> w) && w.TryGetTarget(out Object o) && o != null && objectType.IsInstanceOfType(o))
                        return o;
                }
                return null;
            }
        }
    }
}
