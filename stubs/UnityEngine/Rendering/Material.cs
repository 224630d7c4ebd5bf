// Stand-in for UnityEngine.Material: a shader and its property values (kept, nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        static readonly int s_ColorId = Shader.PropertyToID("_Color");
        static readonly int s_MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source != null)
            {
                shader = source.shader;
                name = source.name;
                m_Values = new Dictionary<int, object>(source.m_Values);
                m_Keywords = new HashSet<string>(source.m_Keywords);
                renderQueue = source.renderQueue;
                enableInstancing = source.enableInstancing;
            }
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Fixed at 1 here; Unity returns the shader's pass count.
        /// </summary>
        public int passCount => 1;
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set => m_Keywords = new HashSet<string>(value ?? new string[0]);
        }

        public Color color { get => GetColor(s_ColorId); set => SetColor(s_ColorId, value); }
        public Texture mainTexture { get => GetTexture(s_MainTexId); set => SetTexture(s_MainTexId, value); }
        /// <summary>
        /// Kept apart from SetTextureScale and SetTextureOffset here, whereas in Unity this is the
        /// main texture property's own scale.
        /// </summary>
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        T Get<T>(int id, T fallback = default) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        /// <summary>
        /// Always true here, whatever the shader; Unity answers true only for a property the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;
        public bool HasFloat(string name) => true;
        public bool HasColor(string name) => true;
        public bool HasTexture(string name) => true;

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
        public void SetTextureScale(string name, Vector2 value) => m_Values[Shader.PropertyToID(name + "_ST_scale")] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_Values[Shader.PropertyToID(name + "_ST_offset")] = value;
        public void SetVectorArray(string name, Vector4[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(string name, float[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public int GetInt(string name) => Get<int>(Shader.PropertyToID(name));
        public int GetInt(int nameID) => Get<int>(nameID);
        public int GetInteger(string name) => Get<int>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get(nameID, Color.white);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        /// <summary>
        /// Does nothing here, so no pass is ever switched off, unlike Unity.
        /// </summary>
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public void SetOverrideTag(string tag, string val) { }
        /// <summary>
        /// Tags are not read from the shader here and SetOverrideTag keeps none, so these give the
        /// empty string or the given default.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => "";
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => defaultValue;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }

        /// <summary>
        /// Copies whichever material t is nearer instead of blending colours and floats as Unity
        /// does.
        /// </summary>
        public void Lerp(Material start, Material end, float t) => CopyPropertiesFromMaterial(t < 0.5f ? start : end);
    }
}
