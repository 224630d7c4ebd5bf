// Stand-in for UnityEngine.Resources: a prefab whose scripts a job needs. Where a plain JSON file
// "<path>.json" stands beside the art, it lists the prefab's components in order, each by its
// assembly-qualified type name with the values of its serialized fields:
// {"components":[{"type":"Namespace.Type, Assembly","fields":{"field":value}}]}, then its named children
// ("children":[{"name":"Visual"}]); an engine component
// (a collider, a mesh filter) takes the values of its properties as the Inspector shows them
// ("center"; an asset by its Resources path, "sharedMesh":"Path/Name"). The
// prefab is an asset object: it belongs to no scene and runs no scripts until it is instantiated.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Newtonsoft.Json.JsonSerializer EngineValues = new Newtonsoft.Json.JsonSerializer { Converters = { UnityJsonContractResolver.ObjectReferences } };

        static Object LoadPrefab(string path, string name)
        {
            string file = FindFile(path, IsJson);
            if (file == null) return null;
            JObject description = JObject.Parse(File.ReadAllText(file));
            return EngineLoop.CreateAsset(() =>
            {
                var prefab = new GameObject(name);
                foreach (JToken entry in (JArray)description["components"] ?? new JArray())
                {
                    Type type = Type.GetType((string)entry["type"], true);
                    Component component = type == typeof(Transform) ? prefab.transform : prefab.AddComponent(type);
                    JToken fields = entry["fields"];
                    if (fields != null && type.Assembly == typeof(Object).Assembly) { using (var reader = fields.CreateReader()) EngineValues.Populate(reader, component); }
                    else if (fields != null) JsonUtility.FromJsonOverwrite(fields.ToString(), component);
                }
                AddChildren(prefab.transform, description);
                return prefab;
            });
        }

        // The named children under an object, as the Hierarchy shows them: "children":[{"name":"Visual","children":[...]}].
        static void AddChildren(Transform parent, JObject description)
        {
            foreach (JObject child in (JArray)description["children"] ?? new JArray())
            {
                var node = new GameObject((string)child["name"]);
                node.transform.SetParent(parent, false);
                AddChildren(node.transform, child);
            }
        }
    }
}
