/*
 * Paints chunk-sized probes just around the layered terrain's floor and sky heights, twice at each
 * position, and returns a JSON report showing that both paints give identical encoded bytes.
 * CaptureJson checks its preconditions and uses reflection to snapshot the static random state,
 * the biome loop field, the terrain's generation counter and each biome's generation value. It
 * then disables trees, vegetation and ores and replays the BuildRows coordinates forward or
 * backward. Each coordinate gets two new chunks from NewChunk, and the change in the generation
 * counter shows whether native generation ran. The finally block restores the saved state,
 * destroys every chunk host and fails if the random table was altered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VoxelPlay;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaLayeredBoundaryProbe
    {
        /// <summary>
        /// Serialized by JsonUtility; allMatched is set true only after every row check below has
        /// passed without throwing.
        /// </summary>
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// skyUnsupported is always the negation of skyPolicyPresent.
            /// </summary>
            public bool complete; public bool allMatched; public bool skyPolicyPresent; public bool skyUnsupported;
            public bool treesDisabled; public bool vegetationDisabled; public bool oresDisabled;
            public int positiveBedrockRows; public int skyBranchRows; public int skyPositiveRows;
            /// <summary>
            /// floorHeight is the ceiling of minHeight + groundOffset.y; skyThreshold is maxHeight
            /// + groundOffset.y without rounding.
            /// </summary>
            public double floorHeight; public double skyThreshold;
            public string issue; public Row[] rows;
        }

        [Serializable] public sealed class Row
        {
            public int x; public int z; public int chunkBottom; public int bedrockCells; public int contentCount;
            /// <summary>
            /// Change in the terrain's private generation counter across the first and repeat
            /// PaintChunk calls.
            /// </summary>
            public int nativeGenerationDelta; public int repeatNativeGenerationDelta;
            public string role; public string payloadHash; public string repeatHash;
            public bool firstPainted; public bool repeatPainted; public bool matched; public bool positive; public bool skyBranch;
        }

        /// <summary>
        /// With reverse set, rows are painted back to front so any dependence on paint order shows
        /// up as a mismatch, yet the output is sorted so both orders give comparable JSON.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, bool reverse)
        {
            // The pattern match also binds terrain, which the rest of the method uses.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration ||
                VoxelPlayEnvironment.instance != env || env.world == null ||
                !(env.world.terrainGenerator is VoxelPlay4LayeredTerrainGenerator terrain) ||
                !terrain.isInitialized || codec == null)
                throw new ArgumentException("An initialized, disabled, synchronous active layered environment and codec are required.");

            FieldInfo loopField = typeof(VoxelPlayEnvironment).GetField("biomeStartLoop", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo indexField = typeof(WorldRand).GetField("rndIndex", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo randomField = typeof(WorldRand).GetField("rnd", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo generationField = typeof(TerrainDefaultGenerator).GetField("generation", BindingFlags.Instance | BindingFlags.NonPublic);
            // All four fields are resolved before any state is touched, so a missing field throws
            // with nothing to undo.
            if (loopField == null || indexField == null || randomField == null || generationField == null)
                throw new MissingFieldException("Layered boundary diagnostic state fields were not found.");

            object oldLoop = loopField.GetValue(null);
            object oldIndex = indexField.GetValue(null);
            object oldGeneration = generationField.GetValue(terrain);
            float[] oldRandom = randomField.GetValue(null) as float[]; if (oldRandom == null) throw new InvalidOperationException("Native random table is unavailable.");
            // The reference is kept to check identity and the clone to check contents in finally.
            float[] oldRandomCopy = (float[])oldRandom.Clone();
            // ContainsKey skips duplicate biome entries, so the first recorded value is the one
            // restored.
            Dictionary<BiomeDefinition, int> oldBiomeGeneration = new Dictionary<BiomeDefinition, int>();
            if (env.world.biomes != null)
                foreach (BiomeDefinition biome in env.world.biomes)
                    if (biome != null && !oldBiomeGeneration.ContainsKey(biome)) oldBiomeGeneration.Add(biome, biome.biomeGeneration);

            bool oldTrees = env.enableTrees, oldVegetation = env.enableVegetation, oldOres = env.enableOres;
            // Collects every host GameObject NewChunk creates, so finally can destroy them even if
            // a check throws partway through the loop.
            List<GameObject> hosts = new List<GameObject>();
            try
            {
                // Feature generation stays off for the whole replay; the report's disabled flags
                // read these properties back after the writes.
                env.enableTrees = false; env.enableVegetation = false; env.enableOres = false;
                List<Coordinate> coordinates = BuildRows(terrain);
                Report report = new Report
                {
                    skyPolicyPresent = terrain.SkyIslands != null, skyUnsupported = terrain.SkyIslands == null,
                    treesDisabled = !env.enableTrees, vegetationDisabled = !env.enableVegetation, oresDisabled = !env.enableOres,
                    floorHeight = Math.Ceiling((double)(terrain.minHeight + terrain.groundOffset.y)),
                    skyThreshold = terrain.maxHeight + terrain.groundOffset.y
                };
                List<Row> rows = new List<Row>(coordinates.Count);
                int positiveBedrock = 0, skyBranchRows = 0, skySuccessfulPositiveRows = 0;
                for (int replay = 0; replay < coordinates.Count; replay++)
                {
                    // With 45 coordinates, reverse maps replay 0 to index 44 and replay 44 to
                    // index 0.
                    int index = reverse ? coordinates.Count - replay - 1 : replay;
                    Coordinate coordinate = coordinates[index];
                    Row row = new Row { x = coordinate.x, z = coordinate.z, chunkBottom = coordinate.bottom, role = coordinate.role };
                    VoxelChunk first = NewChunk(coordinate, hosts);
                    // Convert.ToInt32 unboxes the reflected counter whatever its integral type.
                    int before = Convert.ToInt32(generationField.GetValue(terrain));
                    row.firstPainted = terrain.PaintChunk(first);
                    int afterFirst = Convert.ToInt32(generationField.GetValue(terrain));
                    row.nativeGenerationDelta = afterFirst - before;
                    byte[] firstBytes = codec.Encode(first); row.payloadHash = Hash(firstBytes);
                    row.contentCount = CountContent(first.voxels);
                    // Bedrock is counted only in the chunk whose role is "floor", at the single
                    // layer where floorHeight falls.
                    if (coordinate.role == "floor") row.bedrockCells = CountBedrock(env, terrain, first.voxels, coordinate.bottom, report.floorHeight);
                    // A row takes the sky branch only when a sky policy exists and the chunk
                    // bottom lies strictly above the threshold. Example: with a threshold of 100,
                    // sky-boundary (bottom 96) stays native and sky-above (bottom 112) branches.
                    row.skyBranch = coordinate.role.StartsWith("sky", StringComparison.Ordinal) && terrain.SkyIslands != null && coordinate.bottom > terrain.maxHeight + terrain.groundOffset.y;
                    if (row.skyBranch) skyBranchRows++;
                    // The repeat paints a separate empty chunk rather than reusing the first, so
                    // both paints start from the same state.
                    VoxelChunk repeat = NewChunk(coordinate, hosts);
                    int beforeRepeat = Convert.ToInt32(generationField.GetValue(terrain));
                    row.repeatPainted = terrain.PaintChunk(repeat);
                    row.repeatNativeGenerationDelta = Convert.ToInt32(generationField.GetValue(terrain)) - beforeRepeat;
                    byte[] repeatBytes = codec.Encode(repeat); row.repeatHash = Hash(repeatBytes);
                    // The hashes are only reported; the match itself needs equal paint results and
                    // byte-for-byte equal payloads.
                    row.matched = row.firstPainted == row.repeatPainted && BytesEqual(firstBytes, repeatBytes);
                    row.positive = row.contentCount > 0;
                    if (coordinate.role == "floor" && row.bedrockCells > 0) positiveBedrock++;
                    if (row.skyBranch && row.positive) skySuccessfulPositiveRows++;
                    rows.Add(row);
                }
                foreach (Row row in rows)
                {
                    // Sky-branch rows must leave the native generation counter untouched.
                    if (row.skyBranch && (row.nativeGenerationDelta != 0 || row.repeatNativeGenerationDelta != 0))
                        throw new InvalidOperationException("Sky policy branch unexpectedly invoked native terrain generation.");
                    // Sky rows below the threshold must raise the counter by exactly one on each
                    // paint.
                    if (row.role.StartsWith("sky", StringComparison.Ordinal) && !row.skyBranch && (row.nativeGenerationDelta != 1 || row.repeatNativeGenerationDelta != 1))
                        throw new InvalidOperationException("Native sky boundary row did not invoke native terrain generation on both paints.");
                }
                // Runs only when a bedrock voxel is configured; at least one floor row must then
                // contain bedrock.
                if (terrain.bedrockVoxel != null && positiveBedrock == 0) throw new InvalidOperationException("No bedrock cells were observed in the aligned floor rows.");
                if (rows.Exists(row => !row.matched)) throw new InvalidOperationException("Repeated active layered PaintChunk output differed.");
                // Sorts by x, z, chunkBottom and then role, so forward and reverse runs serialize
                // rows in the same order.
                rows.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z != b.z ? a.z.CompareTo(b.z) : a.chunkBottom != b.chunkBottom ? a.chunkBottom.CompareTo(b.chunkBottom) : string.CompareOrdinal(a.role, b.role));
                report.rows = rows.ToArray(); report.allMatched = true; report.positiveBedrockRows = positiveBedrock; report.skyBranchRows = skyBranchRows; report.skyPositiveRows = skySuccessfulPositiveRows;
                return JsonUtility.ToJson(report, true);
            }
            finally
            {
                env.enableTrees = oldTrees; env.enableVegetation = oldVegetation; env.enableOres = oldOres;
                loopField.SetValue(null, oldLoop); indexField.SetValue(null, oldIndex); generationField.SetValue(terrain, oldGeneration);
                foreach (KeyValuePair<BiomeDefinition, int> pair in oldBiomeGeneration) pair.Key.biomeGeneration = pair.Value;
                // Play mode uses the deferred Destroy; edit mode needs DestroyImmediate.
                foreach (GameObject host in hosts) if (host != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(host); else UnityEngine.Object.DestroyImmediate(host); }
                // The random table is checked, not restored; an exception thrown here replaces any
                // return value or earlier exception from the try block.
                if (!ReferenceEquals(randomField.GetValue(null), oldRandom) || oldRandom.Length != oldRandomCopy.Length)
                    throw new InvalidOperationException("Native random table identity changed during boundary diagnostics.");
                for (int i = 0; i < oldRandom.Length; i++) if (oldRandom[i] != oldRandomCopy[i]) throw new InvalidOperationException("Native random table changed during boundary diagnostics.");
            }
        }

        /// <summary>
        /// x and z are the chunk's minimum corner, bottom is its minimum y, and role labels the
        /// row.
        /// </summary>
        private struct Coordinate { public int x, z, bottom; public string role; }

        /// <summary>
        /// Builds a 3×3 grid of columns at -64, 0 and 64 with five chunks each, 45 in total. Floor
        /// and sky heights are first aligned down to multiples of 16. Example: a floor of -63
        /// aligns to -64, giving floor rows at -80, -64 and -48.
        /// </summary>
        private static List<Coordinate> BuildRows(VoxelPlay4LayeredTerrainGenerator terrain)
        {
            double floorRaw = Math.Ceiling((double)(terrain.minHeight + terrain.groundOffset.y));
            double skyRaw = terrain.maxHeight + terrain.groundOffset.y;
            int floor = FloorAligned(floorRaw, 16);
            int sky = FloorAligned(skyRaw, 16);
            List<Coordinate> result = new List<Coordinate>(45);
            foreach (int x in new[] { -64, 0, 64 })
                foreach (int z in new[] { -64, 0, 64 })
                {
                    result.Add(new Coordinate { x = x, z = z, bottom = floor - 16, role = "floor-below" });
                    result.Add(new Coordinate { x = x, z = z, bottom = floor, role = "floor" });
                    result.Add(new Coordinate { x = x, z = z, bottom = floor + 16, role = "floor-above" });
                    result.Add(new Coordinate { x = x, z = z, bottom = sky, role = "sky-boundary" });
                    result.Add(new Coordinate { x = x, z = z, bottom = sky + 16, role = "sky-above" });
                }
            return result;
        }

        /// <summary>
        /// Rounds toward negative infinity: -63 / 16 = -3.94 floors to -4, so the result is -64.
        /// The checked cast throws OverflowException outside the int range.
        /// </summary>
        private static int FloorAligned(double value, int size) => checked((int)(Math.Floor(value / size) * size));
        private static VoxelChunk NewChunk(Coordinate coordinate, List<GameObject> hosts)
        {
            // Each chunk has its own hidden, inactive host.
            GameObject host = new GameObject("IxdeZa layered boundary probe chunk") { hideFlags = HideFlags.HideAndDontSave }; host.SetActive(false);
            hosts.Add(host); VoxelChunk chunk = host.AddComponent<VoxelChunk>();
            // The position is the chunk centre, 8 cells in from the minimum corner on each axis.
            chunk.position = new Vector3d(coordinate.x + 8, coordinate.bottom + 8, coordinate.z + 8);
            // 4096 voxels are 16×16×16 cells.
            chunk.allowTrees = false; chunk.voxels = new Voxel[4096]; return chunk;
        }
        private static int CountContent(Voxel[] voxels) { int count = 0; foreach (Voxel voxel in voxels) if (voxel.hasContent) count++; return count; }
        /// <summary>
        /// Counts bedrock voxels in the layer at floorHeight, taken as the 256 consecutive cells
        /// starting at y*256. Example: a floorHeight of -63 and chunkBottom of -64 give y = 1, so
        /// cells 256 to 511 are checked. Returns 0 when the layer lies outside the chunk.
        /// </summary>
        private static int CountBedrock(VoxelPlayEnvironment env, VoxelPlay4LayeredTerrainGenerator terrain, Voxel[] voxels, int chunkBottom, double floorHeight)
        {
            if (terrain.bedrockVoxel == null) return 0;
            int y = checked((int)(floorHeight - chunkBottom)); if (y < 0 || y >= 16) return 0;
            int count = 0, start = y * 256;
            for (int i = start; i < start + 256; i++) if (voxels[i].hasContent && env.GetVoxelDefinition(voxels[i].typeIndex) == terrain.bedrockVoxel) count++;
            return count;
        }
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // A null array or a length mismatch counts as unequal.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }
        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters.
        /// </summary>
        private static string Hash(byte[] bytes) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
