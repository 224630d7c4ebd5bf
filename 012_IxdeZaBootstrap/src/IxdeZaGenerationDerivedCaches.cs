/*
 * Builds a canonical JSON snapshot of the voxel caches held by a world's biomes and geological
 * strata. Each voxel reference is replaced by a hash of its resolved source identity. CaptureJson
 * reads each biome's non-public top and dirt arrays by reflection, EncodeTable reduces each grid
 * to one SHA-256 digest, and Finish sorts the entries and serializes them. Finish then re-parses
 * its own output through ValidateJson and refuses to return text that fails the same shape rules.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using UnityEngine;

namespace IxdeZa.Bootstrap {
    /// <summary>Capture immutable biome/geology derived voxel views as hashed identity tables.</summary>
    public static class IxdeZaGenerationDerivedCaches {
        private static readonly FieldInfo Top = typeof(VoxelPlay.BiomeDefinition).GetField("allTopVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Dirt = typeof(VoxelPlay.BiomeDefinition).GetField("allDirtVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        [Serializable] public sealed class Table { public bool present; public int rows; public int columns; public string sha256 = ""; }
        [Serializable] public sealed class Entry { public string path; public string identity; public Table top; public Table dirt; }
        [Serializable] public sealed class Snapshot { public int biomeSlotCount; public bool complete; public Table geology; public Entry[] biomes; public int schemaVersion = 1; public string scope = "native-biome-geological-caches"; }
        /// <summary>
        /// Null maps to the literal "null", which ValidateJson treats as an empty slot. Any other
        /// object goes through GetSourceOrSelf before resolution. The result must be 32 lowercase
        /// hex digits, a signed integer and 32 more hex digits, separated by colons; otherwise the
        /// capture throws.
        /// </summary>
        public static string SourceIdentity(UnityEngine.Object value, Func<UnityEngine.Object, string> resolver) { if (value == null) return "null"; string r = resolver(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(value)); if (!Stable(r)) throw new InvalidDataException("Unmapped derived cache source identity."); return r; }
        private static bool Stable(string s) { return s != null && Regex.IsMatch(s, "^[0-9a-f]{32}:-?[0-9]+:[0-9a-f]{32}$"); }
        private static bool HasMalformedRow(VoxelPlay.VoxelDefinition[][] cells, int columns) { for (int i = 0; i < cells.Length; i++) if (cells[i] == null || cells[i].Length != columns) return true; return false; }
        /// <summary>
        /// Only 1×100 grids (top) and 1000×100 grids (dirt or strata) are accepted, and every row
        /// must be non-null and exactly 100 wide. A null grid yields an absent table with zero
        /// dimensions and an empty hash, the only absent form ValidTable allows.
        /// </summary>
        public static Table EncodeTable(VoxelPlay.VoxelDefinition[][] cells, int rows, int columns, Func<UnityEngine.Object, string> resolver) {
            if (cells == null) return new Table();
            if (resolver == null || (rows != 1 && rows != 1000) || columns != 100 || cells.Length != rows || HasMalformedRow(cells, columns)) throw new InvalidDataException("Malformed derived cache dimensions.");
            Dictionary<VoxelPlay.VoxelDefinition, byte[]> identities = new Dictionary<VoxelPlay.VoxelDefinition, byte[]>();
            using (SHA256 sha = SHA256.Create()) {
                // Null cells hash the string "null", giving them a fixed 32-byte identity.
                byte[] empty = sha.ComputeHash(Encoding.UTF8.GetBytes("null"));
                // The stream holds the two dimension ints followed by one 32-byte digest per cell.
                // For a 1000×100 grid that is 8 + 100000 × 32 = 3,200,008 bytes, preallocated
                // here.
                using (MemoryStream ms = new MemoryStream(8 + rows * columns * 32)) {
                    using (BinaryWriter writer = new BinaryWriter(ms, Encoding.UTF8, true)) {
                        writer.Write(rows); writer.Write(columns);
                        for (int r = 0; r < cells.Length; r++) for (int c = 0; c < cells[r].Length; c++) {
                            VoxelPlay.VoxelDefinition value = cells[r][c]; byte[] identity = empty;
                            // Identities are memoized per voxel object, so a voxel repeated across
                            // many cells is resolved and hashed once.
                            if (value != null && !identities.TryGetValue(value, out identity)) { identity = sha.ComputeHash(Encoding.UTF8.GetBytes(SourceIdentity(value, resolver))); identities.Add(value, identity); }
                            writer.Write(identity);
                        }
                    }
                    // Rewinding is needed because ComputeHash reads from the current position. The
                    // writer was opened with leaveOpen, so the stream is still usable here.
                    ms.Position = 0;
                    return new Table { present = true, rows = rows, columns = columns, sha256 = BitConverter.ToString(sha.ComputeHash(ms)).Replace("-", "").ToLowerInvariant() };
                }
            }
        }
        public static string CaptureJson(VoxelPlay.WorldDefinition world, Func<UnityEngine.Object, string> resolver) {
            // The 64-slot limit matches the bound ValidateJson places on biomeSlotCount, and
            // missing reflected fields stop the capture before any reading.
            if (world == null || resolver == null || world.biomes == null || world.biomes.Length > 64 || Top == null || Dirt == null) throw new InvalidDataException("Unsupported derived biome cache profile.");
            List<Entry> entries = new List<Entry>();
            Action<string, VoxelPlay.BiomeDefinition> read = delegate(string path, VoxelPlay.BiomeDefinition value) {
                // A null biome keeps the absent top and dirt tables, so its entry has identity
                // "null" and no hashes.
                Entry e = new Entry { path = path, identity = SourceIdentity(value, resolver), top = new Table(), dirt = new Table() };
                if (value != null) {
                    VoxelPlay.VoxelDefinition[] top = (VoxelPlay.VoxelDefinition[])Top.GetValue(value); VoxelPlay.VoxelDefinition[][] dirt = (VoxelPlay.VoxelDefinition[][])Dirt.GetValue(value);
                    if (top == null || dirt == null) throw new InvalidDataException("Native biome caches are not initialized.");
                    // The flat top array is wrapped as a single row so both caches share
                    // EncodeTable's row-based encoding.
                    e.top = EncodeTable(new[] { top }, 1, 100, resolver);
                    e.dirt = EncodeTable(dirt, 1000, 100, resolver);
                }
                entries.Add(e);
            };
            for (int i = 0; i < world.biomes.Length; i++) read("world.biomes[" + i.ToString(CultureInfo.InvariantCulture) + "]", world.biomes[i]);
            read("world.defaultBiome", world.defaultBiome);
            // The default biome adds one entry beyond the slot count, giving biomeSlotCount + 1
            // entries in total.
            return Finish(world.biomes.Length, EncodeTable(world.geologicalStrata, 1000, 100, resolver), entries);
        }
        public static string Finish(int count, Table geology, List<Entry> entries) {
            // Ordinal sorting gives an order that does not depend on culture. For example,
            // "world.biomes[10]" sorts before "world.biomes[2]", and every slot path precedes
            // "world.defaultBiome".
            entries.Sort((a, b) => StringComparer.Ordinal.Compare(a.path, b.path));
            string json = JsonUtility.ToJson(new Snapshot { biomeSlotCount = count, geology = geology, biomes = entries.ToArray() });
            if (!ValidateJson(json)) throw new InvalidDataException("Malformed derived cache snapshot.");
            return json;
        }
        private static bool ValidTable(Table t, int rows) {
            if (t == null) return false;
            if (!t.present) return t.rows == 0 && t.columns == 0 && t.sha256 == "";
            return t.rows == rows && t.columns == 100 && Regex.IsMatch(t.sha256 ?? "", "^[0-9a-f]{64}$");
        }
        public static bool ValidateJson(string json) {
            try {
                Snapshot s = JsonUtility.FromJson<Snapshot>(json);
                // Re-serializing the parsed snapshot and comparing it with the input rejects any
                // text JsonUtility would not emit exactly, such as reordered fields or extra
                // whitespace. The complete flag must stay false.
                if (s == null || s.schemaVersion != 1 || s.complete || s.scope != "native-biome-geological-caches" || s.biomeSlotCount < 0 || s.biomeSlotCount > 64 || !ValidTable(s.geology, 1000) || s.biomes == null || s.biomes.Length != s.biomeSlotCount + 1 || JsonUtility.ToJson(s) != json) return false;
                // The expected paths are rebuilt and sorted with the same ordinal comparer Finish
                // uses, so entry i must carry exactly the i-th path.
                string[] expected = new string[s.biomeSlotCount + 1];
                for (int i = 0; i < s.biomeSlotCount; i++) expected[i] = "world.biomes[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                expected[s.biomeSlotCount] = "world.defaultBiome"; Array.Sort(expected, StringComparer.Ordinal);
                for (int i = 0; i < expected.Length; i++) {
                    // An entry with identity "null" must have both tables absent. Any other entry
                    // must have a stable identity and both tables present.
                    Entry e = s.biomes[i]; if (e == null || e.path != expected[i] || (e.identity != "null" && !Stable(e.identity) || !ValidTable(e.top, 1) || !ValidTable(e.dirt, 1000) || e.top.present != (e.identity != "null") || e.dirt.present != (e.identity != "null"))) return false;
                }
                return true;
            } catch (Exception) { return false; }
        }
    }
}
