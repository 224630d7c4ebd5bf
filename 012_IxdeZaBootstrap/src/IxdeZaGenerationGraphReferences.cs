/*
 * Records every serializable Unity object reference held by the steps of a 2D or 3D terrain
 * generator. Each reference becomes an edge with a path, field type and resolver-supplied
 * identity, and the edges are emitted as sorted, pretty-printed JSON. CaptureJson picks the step
 * family from the generator's concrete type, and Capture enumerates the step fields by reflection.
 * No validation pass runs over this output.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using UnityEngine; using VoxelPlay;
namespace IxdeZa.Bootstrap {
    /// <summary>Records object graph identities only. It never inspects texture pixels, terrain samples, or statistics.</summary>
    public static class IxdeZaGenerationGraphReferences {
        [Serializable] public sealed class Edge { public string path; public string type; public string identity; }
        [Serializable] public sealed class Snapshot { public int stepCount; public string generatorType; public string pack; public string presetKey; public int schemaVersion = 1; public string scope = "graph-object-references-only"; public List<Edge> edges = new List<Edge>(); }
        /// <summary>
        /// Pack and preset key default to empty strings.
        /// </summary>
        public static string CaptureJson(VoxelPlayTerrainGenerator generator, Func<UnityEngine.Object, string> resolver) { return CaptureJson(generator, resolver, "", ""); }
        public static string CaptureJson(VoxelPlayTerrainGenerator generator, Func<UnityEngine.Object, string> resolver, string pack, string presetKey) {
            if (generator == null || resolver == null) throw new InvalidDataException("Generator and reference resolver are required.");
            Snapshot snapshot = new Snapshot { generatorType = generator.GetType().FullName, pack = pack, presetKey = presetKey };
            TerrainDefaultGenerator two = generator as TerrainDefaultGenerator; Terrain3DGenerator three = generator as Terrain3DGenerator;
            if (two != null) Capture(snapshot, two.Steps, "graph.2d", resolver); else if (three != null) Capture(snapshot, three.Steps, "graph.3d", resolver); else throw new InvalidDataException("Unsupported graph reference family.");
            // Ordinal sorting places "graph.2d.step[10]" before "graph.2d.step[2]", so the order
            // is fixed but not numeric.
            snapshot.edges.Sort((a, b) => StringComparer.Ordinal.Compare(a.path, b.path));
            return JsonUtility.ToJson(snapshot, true);
        }
        private static void Capture<T>(Snapshot snapshot, T[] steps, string prefix, Func<UnityEngine.Object, string> resolver) {
            if (steps == null || steps.Length == 0 || steps.Length > 4096) throw new InvalidDataException("Invalid graph step count.");
            snapshot.stepCount = steps.Length;
            FieldInfo[] raw = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            List<FieldInfo> fields = new List<FieldInfo>(raw.Length);
            // Only non-static fields not marked NonSerialized and typed as UnityEngine.Object or a
            // subclass become edges. They are sorted by name so the order does not depend on
            // reflection order.
            for (int f = 0; f < raw.Length; f++) if (!raw[f].IsStatic && !raw[f].IsNotSerialized && typeof(UnityEngine.Object).IsAssignableFrom(raw[f].FieldType)) fields.Add(raw[f]);
            fields.Sort((a, b) => StringComparer.Ordinal.Compare(a.Name, b.Name));
            for (int i = 0; i < steps.Length; i++) for (int f = 0; f < fields.Count; f++) {
                // Null references are recorded as "null" edges rather than skipped, so each step
                // contributes one edge per selected field.
                UnityEngine.Object value = (UnityEngine.Object)fields[f].GetValue(steps[i]); string id = value == null ? "null" : resolver(value);
                // The resolver may not return empty text, or "null" for a real object, since
                // either would make it look like an empty reference.
                if (string.IsNullOrEmpty(id) || (value != null && id == "null")) throw new InvalidDataException("Reference resolver omitted a non-null graph edge.");
                snapshot.edges.Add(new Edge { path = prefix + ".step[" + i.ToString(CultureInfo.InvariantCulture) + "]." + fields[f].Name, type = fields[f].FieldType.FullName, identity = id });
            }
        }
    }
}
