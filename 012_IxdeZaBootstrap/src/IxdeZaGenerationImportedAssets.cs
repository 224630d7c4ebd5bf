/*
 * Fingerprints the imported textures and terrain heightmaps referenced by the steps of a 2D or 3D
 * terrain generator, reading each asset's samples on the CPU and hashing their exact float bits.
 * CaptureJson finds texture and terrain fields by reflection and reads each distinct asset once
 * through ReadSamples and HashFloatBits. It records one entry per non-null field. Valid enforces
 * the path grammar, type pairing and sample bounds, ValidateJson also requires JsonUtility's exact
 * serialized form, and CaptureJson refuses to return a snapshot that fails either.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using System.Text.RegularExpressions; using System.Security.Cryptography; using UnityEngine; using VoxelPlay;
namespace IxdeZa.Bootstrap {
    public static class IxdeZaGenerationImportedAssets {
        private static readonly Regex StableIdentityPattern = new Regex("^[0-9a-f]{32}:-?[0-9]+:[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepted paths name the 2d or 3d family, a step index without leading zeros and one of
        /// two field names. Entries for other field names cannot pass validation.
        /// </summary>
        private static readonly Regex PathPattern = new Regex("^graph\\.(2d|3d)\\.step\\[(0|[1-9][0-9]*)\\]\\.(noiseTexture|terrainData)$", RegexOptions.CultureInvariant);
        [Serializable] public sealed class Entry { public string path; public string identity; public string type; public int width; public int height; public int sampleCount; public string sha256; }
        [Serializable] public sealed class Snapshot { public bool complete; public int schemaVersion = 1; public string scope = "graph-imported-cpu-samples"; public Entry[] entries = Array.Empty<Entry>(); }
        private sealed class SampleData { public string type; public int width; public int height; public float[] values; public string sha256; }
        private const int MaxSteps = 4096;
        /// <summary>
        /// The per-asset cap of 1,048,576 samples equals 1024×1024, and the aggregate cap allows
        /// four times that.
        /// </summary>
        private const int MaxAssetSamples = 1048576;
        private const int MaxAggregateSamples = 4194304;
        public static string CaptureJson(VoxelPlayTerrainGenerator generator, Func<UnityEngine.Object, string> resolver) {
            if (generator == null || resolver == null) throw new InvalidDataException("Generator and stable asset resolver are required.");
            Array steps;
            string family;
            Type stepType;
            TerrainDefaultGenerator two = generator as TerrainDefaultGenerator;
            if (two != null) { steps = two.Steps; family = "graph.2d"; stepType = typeof(StepData); }
            else {
                Terrain3DGenerator three = generator as Terrain3DGenerator;
                if (three != null) { steps = three.Steps; family = "graph.3d"; stepType = typeof(Terrain3DStepData); }
                else throw new InvalidDataException("Unsupported graph reference family.");
            }
            if (steps == null || steps.Length == 0 || steps.Length > MaxSteps) throw new InvalidDataException("Invalid graph step count.");
            FieldInfo[] rawFields = stepType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            List<FieldInfo> fields = new List<FieldInfo>(rawFields.Length);
            for (int index = 0; index < rawFields.Length; index++) {
                FieldInfo field = rawFields[index];
                // Fields are chosen by type, not name, then sorted ordinally so entries are built
                // in a fixed order before the final path sort.
                if (!field.IsStatic && !field.IsNotSerialized && (typeof(Texture).IsAssignableFrom(field.FieldType) || typeof(UnityEngine.TerrainData).IsAssignableFrom(field.FieldType))) fields.Add(field);
            }
            fields.Sort((a, b) => StringComparer.Ordinal.Compare(a.Name, b.Name));
            List<Entry> entries = new List<Entry>();
            Dictionary<UnityEngine.Object, SampleData> cache = new Dictionary<UnityEngine.Object, SampleData>();
            int aggregateSamples = 0;
            for (int step = 0; step < steps.Length; step++) {
                for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++) {
                    UnityEngine.Object value = fields[fieldIndex].GetValue(steps.GetValue(step)) as UnityEngine.Object;
                    // Null references are skipped, so an empty field leaves no entry.
                    if (value == null) continue;
                    string asset = resolver(value);
                    if (asset == null || !StableIdentityPattern.IsMatch(asset)) throw new InvalidDataException("Imported graph asset has an invalid stable identity.");
                    SampleData sample;
                    // Samples and hashes are cached per asset object, so an asset shared by
                    // several fields is read once. Each reference still counts toward the
                    // aggregate.
                    if (!cache.TryGetValue(value, out sample)) {
                        sample = ReadSamples(value);
                        if (sample.values.Length > MaxAssetSamples) throw new InvalidDataException("Imported graph samples exceed diagnostic bounds.");
                        sample.sha256 = HashFloatBits(sample.values);
                        cache.Add(value, sample);
                    }
                    // The bound is written as a subtraction so the sum cannot overflow. Example: a
                    // 512×512 texture has 262,144 samples, and 16 references total exactly
                    // 4,194,304, which passes. A 17th reference finds 4,194,304 greater than
                    // 3,932,160 and throws.
                    if (aggregateSamples > MaxAggregateSamples - sample.values.Length) throw new InvalidDataException("Imported graph samples exceed diagnostic bounds.");
                    aggregateSamples += sample.values.Length;
                    entries.Add(new Entry { path = family + ".step[" + step.ToString(CultureInfo.InvariantCulture) + "]." + fields[fieldIndex].Name, identity = asset, type = sample.type, width = sample.width, height = sample.height, sampleCount = sample.values.Length, sha256 = sample.sha256 });
                }
            }
            entries.Sort((a, b) => StringComparer.Ordinal.Compare(a.path, b.path));
            string json = JsonUtility.ToJson(new Snapshot { entries = entries.ToArray() });
            if (!ValidateJson(json)) throw new InvalidDataException("Generated imported graph asset snapshot is invalid.");
            return json;
        }
        public static bool ValidateJson(string json) {
            try {
                if (string.IsNullOrEmpty(json)) return false;
                Snapshot snapshot = JsonUtility.FromJson<Snapshot>(json);
                // Round-tripping through JsonUtility rejects any input that differs from its
                // re-serialized form, so only compact text of this exact shape validates.
                if (!Valid(snapshot) || JsonUtility.ToJson(snapshot) != json) return false;
                return true;
            } catch (Exception) { return false; }
        }
        private static bool Valid(Snapshot snapshot) {
            // An empty entries array is valid, and complete must stay false.
            if (snapshot == null || snapshot.schemaVersion != 1 || snapshot.complete || snapshot.scope != "graph-imported-cpu-samples" || snapshot.entries == null) return false;
            string previous = null;
            string family = null;
            int aggregateSamples = 0;
            HashSet<string> paths = new HashSet<string>(StringComparer.Ordinal);
            foreach (Entry entry in snapshot.entries) {
                if (entry == null) return false;
                Match match = PathPattern.Match(entry.path ?? "");
                int step;
                // NumberStyles.None rejects signs and whitespace in the step index, which must
                // also stay below MaxSteps.
                if (!match.Success || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out step) || step >= MaxSteps) return false;
                // Every entry must belong to the same family as the first.
                if (family != null && family != match.Groups[1].Value) return false;
                family = match.Groups[1].Value;
                // Paths must strictly increase in ordinal order, which also rules out duplicates.
                // TerrainData may appear only in the 2d family under terrainData, and a
                // terrainData field must hold TerrainData. Width times height, computed as long,
                // must equal the sample count.
                if (string.IsNullOrEmpty(entry.path) || previous != null && StringComparer.Ordinal.Compare(previous, entry.path) >= 0 || !paths.Add(entry.path) || !StableIdentityPattern.IsMatch(entry.identity ?? "") || !Sha256Pattern.IsMatch(entry.sha256 ?? "") || entry.type != typeof(Texture2D).FullName && entry.type != typeof(UnityEngine.TerrainData).FullName || entry.type == typeof(UnityEngine.TerrainData).FullName && (family != "2d" || match.Groups[3].Value != "terrainData") || match.Groups[3].Value == "terrainData" && entry.type != typeof(UnityEngine.TerrainData).FullName || entry.width <= 0 || entry.height <= 0 || entry.sampleCount <= 0 || entry.sampleCount > MaxAssetSamples || (long)entry.width * entry.height != entry.sampleCount) return false;
                aggregateSamples += entry.sampleCount;
                // Each entry adds at most MaxAssetSamples and the total is checked after every
                // entry, so the int sum stops before it could overflow.
                if (aggregateSamples > MaxAggregateSamples) return false;
                previous = entry.path;
            }
            return true;
        }
        private static SampleData ReadSamples(UnityEngine.Object asset) {
            Texture2D texture = asset as Texture2D;
            if (texture != null) {
                int width = texture.width;
                int height = texture.height;
                if (width <= 0 || height <= 0 || (long)width * height > MaxAssetSamples) throw new InvalidDataException("Imported texture dimensions exceed diagnostic bounds.");
                Color[] colors;
                // Only mip level 0 is read. Any readback exception is rewrapped so callers see a
                // single exception type.
                try { colors = texture.GetPixels(0); }
                catch (Exception exception) { throw new InvalidDataException("Imported texture CPU readback is unavailable.", exception); }
                if (colors == null || colors.Length != width * height) throw new InvalidDataException("Imported texture readback dimensions are inconsistent.");
                float[] values = new float[colors.Length];
                // Only the red channel is kept, so textures differing only in green, blue or alpha
                // produce the same hash.
                for (int index = 0; index < values.Length; index++) values[index] = colors[index].r;
                return new SampleData { type = typeof(Texture2D).FullName, width = width, height = height, values = values };
            }
            UnityEngine.TerrainData terrain = asset as UnityEngine.TerrainData;
            if (terrain != null) {
                int size = terrain.heightmapResolution;
                // The heightmap is square, so a resolution of 1025 gives 1,050,625 samples and is
                // rejected, while 513 gives 263,169 and passes.
                if (size <= 0 || (long)size * size > MaxAssetSamples) throw new InvalidDataException("Imported TerrainData dimensions exceed diagnostic bounds.");
                float[,] heights;
                try { heights = terrain.GetHeights(0, 0, size, size); }
                catch (Exception exception) { throw new InvalidDataException("Imported TerrainData CPU readback is unavailable.", exception); }
                float[] values = new float[size * size];
                // Heights are copied in the array's first-index-major order, which fixes the
                // sequence of bytes fed to the hash.
                for (int x = 0; x < size; x++) for (int y = 0; y < size; y++) values[x * size + y] = heights[x, y];
                return new SampleData { type = typeof(UnityEngine.TerrainData).FullName, width = size, height = size, values = values };
            }
            // Texture subclasses other than Texture2D get a separate message from non-texture
            // assets.
            if (asset is Texture) throw new InvalidDataException("Unsupported imported texture dimension or type.");
            throw new InvalidDataException("Unsupported imported graph asset type.");
        }
        private static string HashFloatBits(float[] values) {
            // Each float contributes its four raw IEEE 754 bytes, least significant first
            // regardless of platform; for example 1.0f (0x3F800000) becomes 00 00 80 3F. Because
            // bits are hashed, 0.0 and -0.0 give different digests.
            byte[] bytes = new byte[values.Length * 4];
            for (int index = 0; index < values.Length; index++) {
                float value = values[index];
                // NaN and infinities are rejected, so every hashed sample is finite.
                if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Imported graph samples contain a non-finite value.");
                uint bits = unchecked((uint)BitConverter.SingleToInt32Bits(value));
                int offset = index * 4;
                bytes[offset] = (byte)bits;
                bytes[offset + 1] = (byte)(bits >> 8);
                bytes[offset + 2] = (byte)(bits >> 16);
                bytes[offset + 3] = (byte)(bits >> 24);
            }
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
