// Stand-in for UnityEngine.MaterialPropertyBlock (per-draw property values; kept, not drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();

        T Get<T>(int id) => m_Values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetInt(string name, int value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetInt(int nameID, int value) => m_Values[nameID] = value;
        public void SetInteger(string name, int value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetInteger(int nameID, int value) => m_Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Values[nameID] = value;
        /// <summary>
        /// Stores each array whole; Unity fixes an array property's length at its first set and
        /// caps later longer arrays to it.
        /// </summary>
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values[nameID] = values;
        public void SetVectorArray(string name, Vector4[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int nameID, List<Vector4> values) => m_Values[nameID] = values.ToArray();
        public void SetFloatArray(int nameID, float[] values) => m_Values[nameID] = values;
        public void SetFloatArray(string name, float[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Values[nameID] = values;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public int GetInt(int nameID) => Get<int>(nameID);
        public int GetInteger(int nameID) => Get<int>(nameID);
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID);
        public bool HasProperty(string name) => m_Values.ContainsKey(Shader.PropertyToID(name));
    }
}
