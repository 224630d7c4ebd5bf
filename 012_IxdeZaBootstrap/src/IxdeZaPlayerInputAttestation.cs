/*
 * Captures the numeric inputs of a terrain generator as a JSON snapshot and checks two such
 * snapshots against each other. CaptureJson reads world settings, generator settings and the
 * generator's step array, and writes each value as an ordinally sorted "key=value" string. Floats
 * and doubles are written as hex bit patterns so that equality is exact. ValidateExpectedJson
 * parses both snapshots and runs Valid on each, which rebuilds the key set that the capture would
 * emit for the named generator type and step count. The field arrays are then compared entry by
 * entry. A snapshot always reports complete=false, and Valid rejects any snapshot that claims
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaPlayerInputAttestation
    {
        /// <summary>
        /// Written by CaptureJson and required to match exactly by Valid.
        /// </summary>
        private const int Schema = 1;
        /// <summary>
        /// Mirrors the hand-built JSON so that JsonUtility can read it back.
        /// </summary>
        [Serializable] public sealed class Snapshot { public int schema; public bool complete; public string scope; public string[] fields; }

        /// <summary>
        /// The ordinal SortedDictionary fixes the key order, and Valid insists on that strictly
        /// ascending order. Adding the same key twice throws.
        /// </summary>
        public static string CaptureJson(VoxelPlay.VoxelPlayEnvironment env)
        {
            if (env == null || env.world == null || env.world.terrainGenerator == null || !env.world.terrainGenerator.isInitialized)
                throw new ArgumentException("Initialized environment, world, and terrain generator are required.", "env");
            var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var world = env.world;
            Add(fields, "world.infinite", world.infinite);
            Add(fields, "world.seed", world.seed);
            Add(fields, "world.center", world.center);
            Add(fields, "world.extents", world.extents);
            var terrain = world.terrainGenerator;
            Add(fields, "terrain.generatorType", terrain.GetType().FullName);
            Add(fields, "terrain.enabled", terrain.enabled);
            Add(fields, "terrain.maxHeight", terrain.maxHeight);
            Add(fields, "terrain.minHeight", terrain.minHeight);
            Add(fields, "terrain.groundOffset", terrain.groundOffset);
            Add(fields, "terrain.addWater", terrain.addWater);
            Add(fields, "terrain.waterLevel", terrain.waterLevel);
            Add(fields, "noise.seedOffset", VoxelPlay.NoiseTools.seedOffset);
            // Any subclass of the default generator is captured as the 2d family.
            var d2 = terrain as VoxelPlay.TerrainDefaultGenerator;
            if (d2 != null)
            {
                Add(fields, "graph.family", "2d");
                Add(fields, "graph.2d.altitudeTerminal", d2.terminalStepIndex);
                Add(fields, "graph.2d.moistureTerminal", d2.moistureTerminalStepIndex);
                // The resolved terminal indexes are private, so they are read by reflection;
                // ReadField throws MissingFieldException if no class in the hierarchy declares
                // them.
                Add(fields, "graph.2d.resolvedAltitudeTerminal", ReadField(d2, "cachedAltitudeTerminalIndex"));
                Add(fields, "graph.2d.resolvedMoistureTerminal", ReadField(d2, "cachedMoistureTerminalIndex"));
                CaptureSteps(fields, "graph.2d", d2.Steps);
            }
            else if (terrain is VoxelPlay.Terrain3DGenerator d3)
            {
                Add(fields, "graph.family", "3d");
                Add(fields, "graph.3d.densityTerminal", d3.densityTerminalStepIndex);
                Add(fields, "graph.3d.voxelTerminal", d3.voxelTerminalStepIndex);
                Add(fields, "graph.3d.vegetationTerminal", d3.vegetationTerminalStepIndex);
                Add(fields, "graph.3d.treeTerminal", d3.treeTerminalStepIndex);
                Add(fields, "graph.3d.waterTerminal", d3.waterTerminalStepIndex);
                Add(fields, "graph.3d.resolvedDensityTerminal", ReadField(d3, "cachedDensityTerminal"));
                Add(fields, "graph.3d.resolvedVoxelTerminal", ReadField(d3, "cachedVoxelTerminal"));
                Add(fields, "graph.3d.resolvedVegetationTerminal", ReadField(d3, "cachedVegetationTerminal"));
                Add(fields, "graph.3d.resolvedTreeTerminal", ReadField(d3, "cachedTreeTerminal"));
                Add(fields, "graph.3d.resolvedWaterTerminal", ReadField(d3, "cachedWaterTerminal"));
                CaptureSteps(fields, "graph.3d", d3.Steps);
            }
            else fields.Add("graph.unsupportedGenerator", terrain.GetType().FullName);
            // Both coverage values must start with "unsupported:" for Valid to accept the
            // snapshot.
            fields.Add("coverage.assetReferences", "unsupported: stable asset identity unavailable in Player");
            fields.Add("coverage.otherGenerationInputs", "unsupported: generator-specific, biome, strata, detail, and environment policies are outside this diagnostic scope");
            var ordered = new List<string>(fields.Count);
            // Each entry is a single quoted "key=value" string; a value may itself contain '=',
            // because KeyOf splits at the first '=' only.
            foreach (var pair in fields) ordered.Add(Quote(pair.Key + "=" + pair.Value));
            // The JSON is assembled by hand, so Quote does all the escaping. The scope string must
            // equal the one that Valid checks.
            return "{\"schema\":" + Schema.ToString(CultureInfo.InvariantCulture) + ",\"complete\":false,\"scope\":\"terrain-numerical-input-diagnostic\",\"fields\":[" + string.Join(",", ordered.ToArray()) + "]}";
        }

        /// <summary>
        /// Same check as the overload below, with the explanation discarded.
        /// </summary>
        public static bool ValidateExpectedJson(string expectedJson, string actualJson)
        {
            string ignored; return ValidateExpectedJson(expectedJson, actualJson, out ignored);
        }

        /// <summary>
        /// Any exception raised while parsing or checking is caught and reported by its type name,
        /// so this method returns false rather than throwing.
        /// </summary>
        public static bool ValidateExpectedJson(string expectedJson, string actualJson, out string reason)
        {
            reason = "";
            try
            {
                var expected = UnityEngine.JsonUtility.FromJson<Snapshot>(expectedJson);
                var actual = UnityEngine.JsonUtility.FromJson<Snapshot>(actualJson);
                if (!Valid(expected) || !Valid(actual)) { reason = "Malformed, unsupported, or incomplete snapshot schema."; return false; }
                // The comparison is ordinal and position by position. Because Valid enforces
                // sorted, unique keys, equal arrays mean the same keys with identical values.
                if (!StringArrayEqual(expected.fields, actual.fields)) { reason = "Terrain numerical input fields differ."; return false; }
                // Even on success, the reason records that the snapshot does not cover every
                // generation input.
                reason = "Diagnostic inputs match; complete terrain generation input closure is unsupported.";
                return true;
            }
            catch (Exception exception) { reason = "Snapshot parse failed: " + exception.GetType().Name; return false; }
        }

        /// <summary>
        /// Accepts a snapshot only if its keys are exactly those CaptureJson would produce for the
        /// stated generator type and step count. Missing or extra keys both fail, and a few values
        /// are also checked for format.
        /// </summary>
        private static bool Valid(Snapshot s)
        {
            if (s == null || s.schema != Schema || s.complete || s.scope != "terrain-numerical-input-diagnostic" || s.fields == null || s.fields.Length == 0) return false;
            string previous = null; var fields = new HashSet<string>(StringComparer.Ordinal);
            // Each key must be non-empty and strictly greater than the previous one, which also
            // rules out duplicates; the set collects the keys for the final comparison.
            for (int i = 0; i < s.fields.Length; i++) { string key = KeyOf(s.fields[i]); if (key == null || previous != null && StringComparer.Ordinal.Compare(previous, key) >= 0 || !fields.Add(key)) return false; previous = key; }
            // ValueOf returns an empty string for a missing key, so a missing family matches
            // neither branch below.
            string type = ValueOf(s.fields, "terrain.generatorType"); string family = ValueOf(s.fields, "graph.family");
            string prefix; Type stepType; string[] requiredTerminals;
            Type terrainType = FindType(type);
            var terrainBase = typeof(VoxelPlay.TerrainDefaultGenerator);
            // The stated family must agree with the generator type, which is resolved from the
            // loaded assemblies. A 3d generator labelled "2d" is rejected.
            if (family == "2d" && terrainType != null && terrainBase.IsAssignableFrom(terrainType)) { prefix = "graph.2d"; stepType = typeof(VoxelPlay.StepData); requiredTerminals = new[] { "graph.2d.altitudeTerminal", "graph.2d.moistureTerminal", "graph.2d.resolvedAltitudeTerminal", "graph.2d.resolvedMoistureTerminal" }; }
            else if (family == "3d" && terrainType != null && typeof(VoxelPlay.Terrain3DGenerator).IsAssignableFrom(terrainType)) { prefix = "graph.3d"; stepType = typeof(VoxelPlay.Terrain3DStepData); requiredTerminals = new[] { "graph.3d.densityTerminal", "graph.3d.voxelTerminal", "graph.3d.vegetationTerminal", "graph.3d.treeTerminal", "graph.3d.waterTerminal", "graph.3d.resolvedDensityTerminal", "graph.3d.resolvedVoxelTerminal", "graph.3d.resolvedVegetationTerminal", "graph.3d.resolvedTreeTerminal", "graph.3d.resolvedWaterTerminal" }; }
            else return false;
            var required = new[] { "world.infinite", "world.seed", "world.center", "world.extents", "terrain.generatorType", "terrain.enabled", "terrain.maxHeight", "terrain.minHeight", "terrain.groundOffset", "terrain.addWater", "terrain.waterLevel", "noise.seedOffset", "coverage.assetReferences", "coverage.otherGenerationInputs", "graph.family", prefix + ".count" };
            var covered = new HashSet<string>(required, StringComparer.Ordinal);
            foreach (var key in required) if (!fields.Contains(key)) return false;
            foreach (var key in requiredTerminals) { if (!fields.Contains(key)) return false; covered.Add(key); }
            // Terminal values must parse as integers; the parsed number itself is not used.
            foreach (var key in requiredTerminals) { int value; if (!int.TryParse(ValueOf(s.fields, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return false; }
            if (!ValueOf(s.fields, "coverage.assetReferences").StartsWith("unsupported:", StringComparison.Ordinal)) return false;
            if (!ValueOf(s.fields, "coverage.otherGenerationInputs").StartsWith("unsupported:", StringComparison.Ordinal)) return false;
            int count;
            // A null step array (count -1) or an empty one is rejected, as is any count above
            // 4096.
            if (!int.TryParse(ValueOf(s.fields, prefix + ".count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1 || count > 4096) return false;
            // Valid reflects on the same declared step type that CaptureSteps uses. Order does not
            // matter here because only membership is tested.
            var fieldInfos = stepType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < count; i++)
            {
                string stepPrefix = prefix + ".step[" + i.ToString(CultureInfo.InvariantCulture) + "]" + ".";
                foreach (var field in fieldInfos)
                {
                    // Same skip rule as CaptureSteps: static fields are skipped, and so are
                    // non-serialized fields unless they are float arrays or named
                    // noiseTextureSize.
                    if (field.IsStatic || field.IsNotSerialized && field.FieldType != typeof(float[]) && field.Name != "noiseTextureSize") continue;
                    var fieldType = field.FieldType;
                    // CaptureSteps emits nothing for other field types, so no key is expected for
                    // them.
                    if (fieldType != typeof(float[]) && !typeof(UnityEngine.Object).IsAssignableFrom(fieldType) && !fieldType.IsPrimitive && !fieldType.IsEnum && fieldType != typeof(string) && fieldType != typeof(UnityEngine.Vector2) && fieldType != typeof(UnityEngine.Vector3) && fieldType != typeof(UnityEngine.Vector3Int)) continue;
                    string key = stepPrefix + field.Name;
                    if (fieldType == typeof(float[]))
                    {
                        if (!fields.Contains(key + ".length")) return false;
                        // A length of -1 stands for a null array, which has no hash. Any length of
                        // 0 or more requires a 64-character lowercase hex hash.
                        int length; if (!int.TryParse(ValueOf(s.fields, key + ".length"), NumberStyles.Integer, CultureInfo.InvariantCulture, out length) || length < -1) return false;
                        covered.Add(key + ".length");
                        if (length >= 0) { if (!fields.Contains(key + ".sha256") || !IsSha256(ValueOf(s.fields, key + ".sha256"))) return false; covered.Add(key + ".sha256"); }
                        continue;
                    }
                    if (!fields.Contains(key)) return false;
                    if (field.Name == "noiseTextureSize")
                    {
                        // The noiseTextureSize value must parse as a non-negative integer.
                        int size; if (!int.TryParse(ValueOf(s.fields, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || size < 0) return false;
                    }
                    covered.Add(key);
                }
            }
            // Any key the schema does not account for fails here. For example, a
            // "graph.2d.step[5]." entry when the count is 5.
            return fields.SetEquals(covered);
        }

        private static bool StringArrayEqual(string[] a, string[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!StringComparer.Ordinal.Equals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>
        /// Reflects on the element type T with DeclaredOnly, so only fields declared directly on T
        /// are written for each step.
        /// </summary>
        private static void CaptureSteps<T>(SortedDictionary<string, string> fields, string prefix, T[] steps)
        {
            // A count of -1 marks a null step array.
            Add(fields, prefix + ".count", steps == null ? -1 : steps.Length);
            if (steps == null) return;
            for (int i = 0; i < steps.Length; i++)
            {
                string stepPrefix = prefix + ".step[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                var type = typeof(T);
                var stepFields = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Sorting by name gives a fixed field order across runs.
                Array.Sort(stepFields, delegate(FieldInfo a, FieldInfo b) { return StringComparer.Ordinal.Compare(a.Name, b.Name); });
                foreach (var field in stepFields)
                {
                    if (field.IsStatic || field.IsNotSerialized && field.FieldType != typeof(float[]) && field.Name != "noiseTextureSize") continue;
                    object value = field.GetValue(steps[i]);
                    var fieldType = field.FieldType;
                    string key = stepPrefix + "." + field.Name;
                    if (fieldType == typeof(float[]))
                    {
                        var values = value as float[];
                        // A null array is written as length -1 with no hash key, which matches
                        // what Valid expects.
                        Add(fields, key + ".length", values == null ? -1 : values.Length);
                        if (values != null) fields.Add(key + ".sha256", HashFloatBits(values));
                    }
                    else if (typeof(UnityEngine.Object).IsAssignableFrom(fieldType)) fields.Add(key, value == null ? "null" : "unsupported: unresolved Unity asset reference");
                    else if (fieldType.IsPrimitive || fieldType.IsEnum || fieldType == typeof(string) || fieldType == typeof(UnityEngine.Vector2) || fieldType == typeof(UnityEngine.Vector3) || fieldType == typeof(UnityEngine.Vector3Int)) fields.Add(key, Format(value, fieldType));
                }
            }
        }

        /// <summary>
        /// Writes each float's 32-bit pattern in little-endian order and hashes the bytes with
        /// SHA-256. Values such as 0 and -0 therefore hash differently. The lowercase hex output is
        /// what IsSha256 accepts.
        /// </summary>
        private static string HashFloatBits(float[] values)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var bytes = new byte[values.Length * 4];
                for (int i = 0; i < values.Length; i++) { uint bits = unchecked((uint)BitConverter.ToInt32(BitConverter.GetBytes(values[i]), 0)); int o = i * 4; bytes[o] = (byte)bits; bytes[o+1] = (byte)(bits >> 8); bytes[o+2] = (byte)(bits >> 16); bytes[o+3] = (byte)(bits >> 24); }
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Searches the runtime type and then its base types for an instance field of that name,
        /// public or private.
        /// </summary>
        private static object ReadField(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().FullName, name);
        }

        /// <summary>
        /// Returns the first match found in the loaded assemblies, or null if none defines the
        /// name.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var a in UnityEngine.Assemblies.CurrentAssemblies.GetLoadedAssemblies()) { var t = a.GetType(fullName, false); if (t != null) return t; }
            return null;
        }

        private static bool IsSha256(string value)
        {
            // Only lowercase hex is accepted, which matches the output of HashFloatBits.
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++) { char c = value[i]; if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false; }
            return true;
        }

        private static string KeyOf(string field)
        {
            // Returns the text before the first '='. An entry with no '=' or with '=' at position
            // 0 yields null, which Valid rejects.
            if (string.IsNullOrEmpty(field)) return null; int pos = field.IndexOf('='); return pos > 0 ? field.Substring(0, pos) : null;
        }

        private static string ValueOf(string[] fields, string key)
        {
            string prefix = key + "=";
            // Matching on "key=" stops "a" from matching "ab=…"; a missing key yields "".
            for (int i = 0; i < fields.Length; i++) if (fields[i].StartsWith(prefix, StringComparison.Ordinal)) return fields[i].Substring(prefix.Length);
            return "";
        }

        /// <summary>
        /// The format is chosen by the value's runtime type, and null is written as "null".
        /// </summary>
        private static void Add(SortedDictionary<string, string> fields, string key, object value) { fields.Add(key, Format(value, value == null ? typeof(string) : value.GetType())); }

        /// <summary>
        /// Bools are written as "true"/"false" and enums as their integer value. A float is written
        /// as its bit pattern (1.0f gives "3f800000"), a double as 16 hex digits, and vectors as
        /// comma-joined components.
        /// </summary>
        private static string Format(object value, Type type)
        {
            if (value == null) return "null";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0).ToString("x8", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return BitConverter.ToInt64(BitConverter.GetBytes((double)value), 0).ToString("x16", CultureInfo.InvariantCulture);
            if (type == typeof(UnityEngine.Vector2)) { var p = (UnityEngine.Vector2)value; return Format(p.x, typeof(float)) + "," + Format(p.y, typeof(float)); }
            if (type == typeof(UnityEngine.Vector3)) { var p = (UnityEngine.Vector3)value; return Format(p.x, typeof(float)) + "," + Format(p.y, typeof(float)) + "," + Format(p.z, typeof(float)); }
            if (type == typeof(UnityEngine.Vector3Int)) { var p = (UnityEngine.Vector3Int)value; return p.x + "," + p.y + "," + p.z; }
            return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters below a space for a JSON string
        /// literal. Other characters are copied unchanged.
        /// </summary>
        private static string Quote(string value)
        {
            var builder = new StringBuilder(value.Length + 2).Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') builder.Append("\\\"");
                else if (c == '\\') builder.Append("\\\\");
                else if (c == '\b') builder.Append("\\b");
                else if (c == '\f') builder.Append("\\f");
                else if (c == '\n') builder.Append("\\n");
                else if (c == '\r') builder.Append("\\r");
                else if (c == '\t') builder.Append("\\t");
                else if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }
    }
}
