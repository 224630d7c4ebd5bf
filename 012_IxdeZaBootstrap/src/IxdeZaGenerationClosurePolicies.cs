/*
 * Captures a WorldDefinition's generation settings as a flat, path-sorted list of typed rows and
 * serializes it to JSON. The JSON is then checked with the same rules ValidateJson applies to any
 * input. CaptureJson walks the biomes, the default biome, the geological layers and the detail
 * generators. AddBiome and AddTree recurse through reflected fields, and every Unity asset
 * reference is replaced by an id from the caller's resolver. Rows go into an ordinal
 * SortedDictionary keyed by path, so output order is deterministic and a repeated path throws.
 * Size, depth and value limits throw InvalidDataException during capture and make ValidateJson
 * return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaGenerationClosurePolicies
    {
        /// <summary>
        /// Accepts 32 lowercase hex digits, a colon, an optionally negative decimal integer, a
        /// colon, then 32 more lowercase hex digits; null fails.
        /// </summary>
        static bool Stable(string id)
        {
            return id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]{32}:-?[0-9]+:[0-9a-f]{32}$");
        }

        /// <summary>
        /// expected turns on the defaults AddBiome fills in for a missing lake bed and missing
        /// underground vegetation. Any unsupported shape throws instead of being skipped.
        /// </summary>
        public static string CaptureJson(WorldDefinition world, Func<UnityEngine.Object, string> resolver, bool expected)
        {
            if (world == null || resolver == null) throw new InvalidDataException("World and stable source resolver required.");
            var rows = new SortedDictionary<string, Row>(StringComparer.Ordinal);
            if ((world.biomes != null && world.biomes.Length > 1024) || (world.detailGenerators != null && world.detailGenerators.Length > 1024)) throw new InvalidDataException("World policy collection bound exceeded.");
            // -1 records a null array, which stays distinct from 0 for an empty one.
            Add(rows, "world.biomes", "array", (world.biomes == null ? -1 : world.biomes.Length).ToString(CultureInfo.InvariantCulture), resolver, expected);
            if (world.biomes != null)
            {
                for (var i = 0; i < world.biomes.Length; i++) AddBiome(rows, "world.biomes[" + i.ToString(CultureInfo.InvariantCulture) + "]", world.biomes[i], resolver, expected);
            }
            AddBiome(rows, "world.defaultBiome", world.defaultBiome, resolver, expected);
            AddTree(rows, "world.geologicalLayers", typeof(GeologicalLayer[]), world.geologicalLayers, 0, resolver, expected);
            // Null generators are dropped before indexing, so [A, null, B] gives world.details[0]
            // = A, world.details[1] = B and a count of 2.
            var details = new List<VoxelPlayDetailGenerator>();
            if (world.detailGenerators != null)
            {
                for (var i = 0; i < world.detailGenerators.Length; i++)
                    if (world.detailGenerators[i] != null) details.Add(world.detailGenerators[i]);
            }
            Add(rows, "world.details", "array", details.Count.ToString(CultureInfo.InvariantCulture), resolver, expected);
            for (var i = 0; i < details.Count; i++)
            {
                var detail = details[i];
                var type = detail.GetType();
                // The exact full name must appear in DetailTypes, so a subclass of a listed type
                // is still rejected.
                if (!DetailTypes.Contains(type.FullName)) throw new InvalidDataException("Unsupported detail subclass policy: " + type.FullName);
                var path = "world.details[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                Add(rows, path, "asset:" + type.FullName, SourceId(detail, resolver), resolver, expected);
                foreach (var field in Fields(type)) AddTree(rows, path + "." + field.Name, field.FieldType, field.GetValue(detail), 0, resolver, expected);
            }
            var array = new Row[rows.Count];
            rows.Values.CopyTo(array, 0);
            // Relies on Snapshot's field initializers for schemaVersion, scope and complete.
            var json = JsonUtility.ToJson(new Snapshot { rows = array });
            // Validation here also enforces the path and type length limits, which capture itself
            // does not check.
            if (!ValidateJson(json)) throw new InvalidDataException("Invalid serialized policy capture.");
            return json;
        }

        static readonly HashSet<string> DetailTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "VoxelPlay.VillageDefaultGenerator",
            "VoxelPlay.CaveDefaultGenerator",
            "VoxelPlay.IslandConnectorGenerator",
            "VoxelPlay.CastleRuinsGenerator",
            "IxdeZa.Integrations.VoxelPlay4.IsekaiLandmarkGenerator",
        };

        static readonly string[] BiomeFields =
        {
            "voxelTop", "voxelTopAdditional", "voxelDirt", "voxelDirtAdditional", "voxelLakeBed", "voxelShore", "voxelWater", "ores", "trees",
            "vegetation", "underwaterVegetation", "undergroundVegetation", "undergroundCeilingVegetation",
        };

        /// <summary>
        /// A vegetation entry whose reference is null makes AddBiome throw instead of recording a
        /// null.
        /// </summary>
        static bool HasMissingVegetation(BiomeVegetation[] vegetation)
        {
            for (var i = 0; i < vegetation.Length; i++) if (vegetation[i].vegetation == null) return true;
            return false;
        }

        /// <summary>
        /// Throws once 65536 rows exist, matching ValidateJson's upper bound. SortedDictionary.Add
        /// also throws ArgumentException on a duplicate path.
        /// </summary>
        static void Add(SortedDictionary<string, Row> rows, string path, string type, string value, Func<UnityEngine.Object, string> resolver, bool expected)
        {
            if (rows.Count >= 65536) throw new InvalidDataException("Serialized policy row bound exceeded.");
            rows.Add(path, new Row { path = path, type = type, value = value });
        }

        /// <summary>
        /// A null asset becomes the literal "null". Any resolved id that fails Stable throws, so
        /// every non-null asset row carries a well-formed id.
        /// </summary>
        static string SourceId(UnityEngine.Object asset, Func<UnityEngine.Object, string> resolver)
        {
            if (asset == null) return "null";
            var id = resolver(VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(asset));
            if (!Stable(id)) throw new InvalidDataException("Unmapped stable policy asset: " + asset.GetType().FullName);
            return id;
        }

        /// <summary>
        /// The order of the type checks matters. Asset types come first, so a null asset field
        /// becomes an asset row with value "null". Arrays come next, so a null array gets count -1.
        /// Only after that does a null value get a "null:" row.
        /// </summary>
        static void AddTree(SortedDictionary<string, Row> rows, string path, Type type, object value, int depth, Func<UnityEngine.Object, string> resolver, bool expected)
        {
            if (depth > 10) throw new InvalidDataException("Serialized policy depth bound exceeded.");
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) { Add(rows, path, "asset:" + type.FullName, SourceId(value as UnityEngine.Object, resolver), resolver, expected); return; }
            if (type.IsArray)
            {
                var array = value as Array;
                // Each array may have at most 4096 elements; larger arrays throw, and ValidateJson
                // rejects such counts too.
                if (array != null && array.Length > 4096) throw new InvalidDataException("Serialized policy array bound exceeded.");
                Add(rows, path, "array", (array == null ? -1 : array.Length).ToString(CultureInfo.InvariantCulture), resolver, expected);
                if (array != null)
                    for (var i = 0; i < array.Length; i++) AddTree(rows, path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", type.GetElementType(), array.GetValue(i), depth + 1, resolver, expected);
                return;
            }
            if (value == null) { Add(rows, path, "null:" + type.FullName, "null", resolver, expected); return; }
            if (type == typeof(float))
            {
                var item = (float)value;
                if (float.IsNaN(item) || float.IsInfinity(item)) throw new InvalidDataException("Nonfinite serialized policy.");
                // Stored as the raw IEEE bit pattern in 8 hex digits. For example, 1.0f becomes
                // 3f800000 and -0.0f becomes 80000000, so values round-trip exactly with no
                // culture or rounding effects.
                Add(rows, path, "f32", BitConverter.SingleToInt32Bits(item).ToString("x8", CultureInfo.InvariantCulture), resolver, expected);
                return;
            }
            if (type == typeof(bool)) { Add(rows, path, "bool", (bool)value ? "true" : "false", resolver, expected); return; }
            if (type == typeof(int)) { Add(rows, path, "i32", ((int)value).ToString(CultureInfo.InvariantCulture), resolver, expected); return; }
            // An enum is recorded as its underlying numeric value, not its name.
            if (type.IsEnum) { Add(rows, path, "enum:" + type.FullName, Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture), resolver, expected); return; }
            // Strings, other primitives and non-serializable types are rejected.
            if (!type.IsSerializable || type == typeof(string) || type.IsPrimitive) throw new InvalidDataException("Unsupported serialized policy field: " + path + " / " + type.FullName);
            // The object row holds the type's full name, and its fields follow one level deeper.
            Add(rows, path, "object", type.FullName, resolver, expected);
            foreach (var field in Fields(type)) AddTree(rows, path + "." + field.Name, field.FieldType, field.GetValue(value), depth + 1, resolver, expected);
        }

        /// <summary>
        /// Records the biome's asset id, then only the fields named in BiomeFields, not every
        /// field.
        /// </summary>
        static void AddBiome(SortedDictionary<string, Row> rows, string path, BiomeDefinition biome, Func<UnityEngine.Object, string> resolver, bool expected)
        {
            Add(rows, path, "asset:" + typeof(BiomeDefinition).FullName, SourceId(biome, resolver), resolver, expected);
            if (biome == null) return;
            foreach (var name in BiomeFields)
            {
                // Each name must be a public field of BiomeDefinition; otherwise GetField returns
                // null and the next line throws.
                var field = typeof(BiomeDefinition).GetField(name);
                var value = field.GetValue(biome);
                // When expected is set, a missing lake bed is recorded as the dirt voxel, and null
                // underground vegetation arrays are recorded as empty ones (count 0 instead of
                // -1).
                if (expected && name == "voxelLakeBed" && biome.voxelLakeBed == null) value = biome.voxelDirt;
                if (expected && (name == "undergroundVegetation" || name == "undergroundCeilingVegetation")
                    && value == null) value = Array.Empty<BiomeVegetation>();
                if (value is BiomeVegetation[] vegetation && HasMissingVegetation(vegetation)) throw new InvalidDataException("Unsupported missing vegetation reference: " + path + "." + name);
                AddTree(rows, path + "." + name, field.FieldType, value, 0, resolver, expected);
            }
        }

        /// <summary>
        /// Selects public fields and non-public fields marked SerializeField, minus static and
        /// NonSerialized ones. They are sorted ordinally by name so row order doesn't depend on
        /// reflection order.
        /// </summary>
        static List<FieldInfo> Fields(Type type)
        {
            var all = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var selected = new List<FieldInfo>(all.Length);
            for (var i = 0; i < all.Length; i++)
            {
                var f = all[i];
                if (f.IsStatic || f.IsNotSerialized) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                selected.Add(f);
            }
            selected.Sort((a, b) => StringComparer.Ordinal.Compare(a.Name, b.Name));
            return selected;
        }

        /// <summary>
        /// Returns false instead of throwing on any malformed input, including a parse exception.
        /// </summary>
        public static bool ValidateJson(string json)
        {
            try
            {
                var v = JsonUtility.FromJson<Snapshot>(json);
                // The round-trip comparison requires json to match exactly what JsonUtility writes
                // for the parsed object, so extra whitespace, unknown keys or reordered keys fail.
                // complete must be false, and there must be between 4 and 65536 rows.
                if (v == null || v.schemaVersion != 1 || v.complete || v.scope != "prepared-source-and-serialized-policy" || v.rows == null || v.rows.Length < 4 || v.rows.Length > 65536 || JsonUtility.ToJson(v) != json) return false;
                string prev = null; bool biomes = false, defaultBiome = false, details = false, layers = false;
                foreach (var row in v.rows)
                {
                    // Paths must increase strictly in ordinal order, which rules out duplicates
                    // and matches the order CaptureJson writes.
                    if (row == null || string.IsNullOrEmpty(row.path) || string.IsNullOrEmpty(row.type) || row.value == null || (prev != null && StringComparer.Ordinal.Compare(prev, row.path) >= 0)) return false;
                    if (!row.path.StartsWith("world.", StringComparison.Ordinal) || row.path.Length > 2048 || row.type.Length > 256) return false;
                    if (row.type.StartsWith("asset:", StringComparison.Ordinal) && row.value != "null" && !Stable(row.value)) return false;
                    if (row.type == "f32")
                    {
                        uint parsed;
                        // The mask tests whether all exponent bits are set, which encodes NaN or
                        // infinity of either sign. For example, ff800000 (negative infinity)
                        // fails.
                        if (!uint.TryParse(row.value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed) || row.value.Length != 8 || (parsed & 0x7f800000) == 0x7f800000) return false;
                    }
                    if (row.type == "bool" && row.value != "true" && row.value != "false") return false;
                    if (row.type == "i32" || row.type == "array")
                    {
                        int parsed;
                        // Only canonical text passes: "-0", "+5" and "007" all parse, but none
                        // prints back as the same text, so each fails.
                        if (!int.TryParse(row.value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsed) || parsed.ToString(CultureInfo.InvariantCulture) != row.value) return false;
                        if (row.type == "array" && (parsed < -1 || parsed > 4096)) return false;
                    }
                    if (row.type.StartsWith("null:", StringComparison.Ordinal) && row.value != "null") return false;
                    if (row.type.StartsWith("enum:", StringComparison.Ordinal))
                    {
                        long parsed;
                        if (!long.TryParse(row.value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsed) || parsed.ToString(CultureInfo.InvariantCulture) != row.value) return false;
                    }
                    // Any type tag outside the known set is rejected.
                    if (row.type != "f32" && row.type != "bool" && row.type != "i32" && row.type != "array" && row.type != "object" && !row.type.StartsWith("asset:", StringComparison.Ordinal) && !row.type.StartsWith("null:", StringComparison.Ordinal) && !row.type.StartsWith("enum:", StringComparison.Ordinal)) return false;
                    // Marks the four root rows, all of which must be present; CaptureJson always
                    // writes them.
                    if (row.path == "world.biomes") biomes = true; else if (row.path == "world.defaultBiome") defaultBiome = true; else if (row.path == "world.details") details = true; else if (row.path == "world.geologicalLayers") layers = true;
                    prev = row.path;
                }
                return biomes && defaultBiome && details && layers;
            }
            catch (Exception) { return false; }
        }

        [Serializable] public sealed class Snapshot { public int schemaVersion = 1; public string scope = "prepared-source-and-serialized-policy"; public bool complete; public Row[] rows; }
        [Serializable] public sealed class Row { public string path; public string type; public string value; }
    }
}
