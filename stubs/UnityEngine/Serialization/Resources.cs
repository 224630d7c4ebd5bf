// Stand-in for UnityEngine.Resources: assets under the Resources/ folders. Data (ScriptableObject
// types) is read from a plain JSON file "<path>.json" (of the class its "m_Script" names, if any); TextAsset from a file "<path>.<ext>"; art
// (textures, materials, shaders, meshes, prefabs, fonts, sounds) is a blank placeholder, except a prefab
// described by "<path>.json" (Resources.Prefabs.cs). Folders searched:
// "Resources" beside the program, then every "<part>/Resources" of the source tree, then those added
// with AddSearchRoot (not a Unity member). A path loads to the same object each time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly List<string> s_ExtraRoots = new List<string>();
        static List<string> s_Roots;
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        public static void AddSearchRoot(string directory)
        {
            lock (s_Cache)
            {
                if (!s_ExtraRoots.Contains(directory)) s_ExtraRoots.Add(directory);
                s_Roots = null;
            }
        }

        static List<string> Roots
        {
            get
            {
                if (s_Roots != null) return s_Roots;
                var roots = new List<string>();
                string local = Path.Combine(AppContext.BaseDirectory, "Resources");
                if (Directory.Exists(local)) roots.Add(local);
                for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    if (!File.Exists(Path.Combine(d.FullName, "IxdeZa.sln"))) continue;
                    foreach (string part in Directory.GetDirectories(d.FullName).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        string r = Path.Combine(part, "Resources");
                        if (Directory.Exists(r)) roots.Add(r);
                    }
                    string stubs = Path.Combine(d.FullName, "stubs");
                    if (Directory.Exists(stubs))
                        foreach (string part in Directory.GetDirectories(stubs).OrderBy(x => x, StringComparer.Ordinal))
                        {
                            string r = Path.Combine(part, "Resources");
                            if (Directory.Exists(r)) roots.Add(r);
                        }
                    break;
                }
                roots.AddRange(s_ExtraRoots);
                s_Roots = roots;
                return roots;
            }
        }

        static string FindFile(string path, Func<string, bool> extensionFits)
        {
            string rel = path.Replace('\\', '/').Trim('/');
            string dir = Path.GetDirectoryName(rel) ?? "";
            string name = Path.GetFileName(rel);
            foreach (string root in Roots)
            {
                string folder = Path.Combine(root, dir);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder).OrderBy(x => x, StringComparer.Ordinal))
                {
                    string fileName = Path.GetFileName(file);
                    if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Path.GetFileNameWithoutExtension(fileName) == name && extensionFits(Path.GetExtension(fileName))) return file;
                }
            }
            return null;
        }

        // A data file names its own class in "m_Script" ("Namespace.Type, Assembly") as a Unity asset
        // names its script, so a field of a base type (a terrain generator) loads the class it holds.
        static Type ScriptType(string json, Type requested)
        {
            string script = json.Contains("\"m_Script\"") ? (string)Newtonsoft.Json.Linq.JObject.Parse(json)["m_Script"] : null;
            Type named = string.IsNullOrEmpty(script) ? null : Type.GetType(script, false);
            return named != null && requested.IsAssignableFrom(named) ? named : requested;
        }

        static bool IsJson(string ext) => string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase);

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            string key = systemTypeInstance.FullName + "|" + path;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(key, out Object cached) && cached != null) return cached;
            }
            Object loaded = Create(path, systemTypeInstance);
            if (loaded != null)
                lock (s_Cache) s_Cache[key] = loaded;
            return loaded;
        }

        static Object Create(string path, Type type)
        {
            string name = Path.GetFileName(path.TrimEnd('/'));
            // Without a type, a path always loads as a TextAsset of the first file with that name.
            // Unity returns the asset as whatever type it is.
            if (typeof(TextAsset) == type || type == typeof(Object))
            {
                string file = FindFile(path, ext => true);
                if (file == null) return null;
                return new TextAsset(File.ReadAllBytes(file)) { name = name };
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                string file = FindFile(path, IsJson);
                if (file == null) return null;
                string json = File.ReadAllText(file);
                type = ScriptType(json, type);
                if (type.IsAbstract) return null;
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                so.name = name;
                JsonUtility.FromJsonOverwrite(json, so);
                return so;
            }
            if (type == typeof(GameObject) && LoadPrefab(path, name) is Object prefab) return prefab;
            // A script asked of a described prefab is that prefab's own component.
            if (typeof(Component).IsAssignableFrom(type) && FindFile(path, IsJson) != null &&
                Load(path, typeof(GameObject)) is GameObject described && described.GetComponent(type) is Component script) return script;
            return Placeholder(type, name);
        }

        // A blank stand-in for art that is not shipped.
        static Object Placeholder(Type type, string name)
        {
            if (type == typeof(GameObject))
                return EngineLoop.CreateAsset(() => new GameObject(name));
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                return EngineLoop.CreateAsset(() => new GameObject(name).AddComponent(type));
            }
            if (type == typeof(Shader)) return Shader.Find(name);
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var t = new Texture2D(4, 4) { name = name };
                t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return t;
            }
            if (type == typeof(Mesh)) return new Mesh { name = name };
            if (type.IsAbstract) return null;
            try
            {
                var o = (Object)Activator.CreateInstance(type, true);
                o.name = name;
                return o;
            }
            catch (MissingMethodException)
            {
                return null;
            }
        }

        public static T[] LoadAll<T>(string path) where T : Object
            => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string rel = (path ?? "").Replace('\\', '/').Trim('/');
            bool data = typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance);
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string root in Roots)
            {
                string folder = Path.Combine(root, rel);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    // For a type that is not data, every file is listed, and each name is loaded
                    // through Load as that type, often as a placeholder. Unity returns only assets
                    // of the requested type.
                    if (data && !IsJson(Path.GetExtension(file))) continue;
                    string relFile = Path.GetRelativePath(root, file).Replace('\\', '/');
                    names.Add(relFile.Substring(0, relFile.Length - Path.GetExtension(relFile).Length));
                }
            }
            var list = new List<Object>();
            foreach (string n in names)
            {
                Object o = Load(n, systemTypeInstance);
                if (o != null) list.Add(o);
            }
            return list.ToArray();
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        /// <summary>
        /// The asset is loaded during this call, whereas Unity loads it in the background across
        /// frames.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest(Load(path, type));
            request.Finish();
            return request;
        }

        /// <summary>
        /// Gives the blank placeholder for the type, named by the path, not one of Unity's built-in
        /// assets.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(typeof(T), path);

        /// <summary>
        /// Only forgets cached entries that hold this object, so a later Load builds a new one. The
        /// object itself is left as it is, whereas Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            lock (s_Cache)
            {
                foreach (var kv in s_Cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).ToList()) s_Cache.Remove(kv.Key);
            }
        }

        /// <summary>
        /// Frees nothing, whereas Unity unloads assets that are no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }
}
