// Stand-in for UnityEngine.Shader: a named placeholder (nothing is compiled or drawn); property ids and
// global values are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        internal Shader() { }

        public bool isSupported => true;
        public int renderQueue => 2000;
        public int maximumLOD { get; set; } = 600;
        public static int globalMaximumLOD { get; set; } = 600;

        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it cannot find; this stub makes and caches a
            // placeholder for any non-empty name, so only a null or empty name gives null.
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Found)
            {
                if (!s_Found.TryGetValue(name, out Shader s) || s == null)
                {
                    s = new Shader { name = name };
                    s_Found[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        static T GetGlobal<T>(int id) => s_Globals.TryGetValue(id, out object v) && v is T t ? t : default;

        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalInt(string name, int value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalInt(int nameID, int value) => s_Globals[nameID] = value;
        public static void SetGlobalInteger(string name, int value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalInteger(int nameID, int value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobal<float>(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => GetGlobal<float>(nameID);
        public static int GetGlobalInt(string name) => GetGlobal<int>(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => GetGlobal<int>(nameID);
        public static Vector4 GetGlobalVector(string name) => GetGlobal<Vector4>(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => GetGlobal<Vector4>(nameID);
        public static Color GetGlobalColor(string name) => GetGlobal<Color>(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => GetGlobal<Color>(nameID);
        public static Texture GetGlobalTexture(string name) => GetGlobal<Texture>(PropertyToID(name));
        /// <summary>
        /// The global keyword methods store nothing: enabling or disabling has no effect and
        /// IsKeywordEnabled always gives false, whereas Unity keeps the keyword state.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static bool IsKeywordEnabled(string keyword) => false;
        public static void WarmupAllShaders() { }
    }
}
