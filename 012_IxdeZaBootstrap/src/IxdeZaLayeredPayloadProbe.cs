/*
 * Checks a cave report of 32 coordinates, then for each one paints several throwaway chunks in
 * different ways, hashes their encoded payloads and counts voxel differences, and returns the
 * findings as JSON. Each row compares an ordinary paint, a repeat paint, a paint composed by hand
 * from cave preparation, native painting and strata, a paint with ores off, and a native paint
 * without caves followed by strata. Static random cursors, the generation counter, each biome's
 * generation value and the environment's feature flags are saved first and restored in the finally
 * block. Every host object is destroyed there too. The random table is also checked there to
 * confirm it was left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaLayeredPayloadProbe
    {
        /// <summary>
        /// Holds only the fields read from the cave report; JsonUtility leaves any other report
        /// fields unread.
        /// </summary>
        [Serializable] private sealed class CaveInput { public CaveRow [] rows; }
        /// <summary>
        /// chunkY is a chunk's vertical centre, so a row is accepted only when chunkY minus 8 is a
        /// multiple of 16, as with 8, 24 or -8.
        /// </summary>
        [Serializable] private sealed class CaveRow { public int x, z, depth, chunkY; }

        /// <summary>
        /// witnessRows counts every processed row, and each other counter counts the rows whose
        /// matching delta is above zero.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public bool complete, allMatched;
            public int witnessRows, caveWitnessRows, strataWitnessRows, oreWitnessRows;
            public string issue;
            public Row[] rows;
        }

        [Serializable]
        public sealed class Row
        {
            public int x, z, depth, chunkY;
            /// <summary>
            /// Each hash is the lowercase hex SHA-256 of one chunk's encoded payload.
            /// </summary>
            public string actualHash, repeatHash, composedHash, noOreHash, noCaveHash, nativeBeforeStrataHash;
            public bool actualPainted, repeatPainted, composedPainted, noOrePainted, noCavePainted, matched;
            /// <summary>
            /// Deltas compare the composed chunk with a variant: strata counts what Strata.Apply
            /// changed, ore compares against the ores-off chunk, cave against the cave-less chunk,
            /// and the cave mask limits that to cells marked during cave preparation.
            /// </summary>
            public int caveDeltaCells, caveMaskDeltaCells, strataDeltaCells, oreDeltaCells, oreKeyDeltaCells;
            public int finalOreCells, noOreOreCells;
        }

        /// <summary>
        /// When reverse is true the rows are painted in the opposite order, but the sort before
        /// serialising gives the report the same row order either way.
        /// </summary>
        public static string CaptureJson(
            VoxelPlayEnvironment env,
            VoxelPlay4LayeredTerrainGenerator terrain,
            VoxelPlay4ChunkCodec codec,
            string caveReportJson,
            bool reverse)
        {
            // The environment must be the active singleton, initialized, disabled and
            // single-threaded, and the terrain must be the world's own generator.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration ||
                VoxelPlayEnvironment.instance != env || env.world == null || terrain == null ||
                !terrain.isInitialized || !ReferenceEquals(env.world.terrainGenerator, terrain) ||
                codec == null || terrain.Caves == null || terrain.Strata == null)
            {
                throw new ArgumentException("An initialized disabled synchronous active environment, layered terrain with caves and strata, and codec are required.");
            }
            var input = JsonUtility.FromJson<CaveInput>(caveReportJson);
            if (input == null || input.rows == null || input.rows.Length == 0)
            {
                throw new ArgumentException("A cave cache report containing coordinate rows is required.", nameof(caveReportJson));
            }
            var rows = new List<CaveRow>();
            foreach (var row in input.rows)
            {
                // Each depth must be 16 or 32.
                if (row == null || (row.depth != 16 && row.depth != 32)) throw new ArgumentException("Cave report rows must contain depth-16 and depth-32 coordinates.", nameof(caveReportJson));
                // Because C# remainder keeps the sign, chunkY -8 gives -16 % 16 == 0 and passes,
                // while chunkY 16 gives 8 and is rejected.
                if (!IsBoundedAxis(row.x) || !IsBoundedAxis(row.z) || (row.chunkY - 8) % 16 != 0)
                    throw new ArgumentException("Cave report coordinates are outside the expected bounded grid or are not chunk centers.", nameof(caveReportJson));
                // Rejects rows whose chunk would span the terrain floor or reach above the top
                // height.
                if (IntersectsProtectedBand(row.chunkY, terrain)) throw new ArgumentException("Cave report contains a coordinate intersecting bedrock or the sky route.", nameof(caveReportJson));
                rows.Add(row);
            }
            // With the checks below, 32 rows, no duplicates, 16 columns and both depths per column
            // pin the input to exactly the 4 by 4 grid at two depths.
            if (rows.Count != 32) throw new ArgumentException("Cave report must contain the complete bounded 32-row depth-16/depth-32 grid.", nameof(caveReportJson));
            var uniqueRows = new HashSet<string>(StringComparer.Ordinal);
            var uniqueColumns = new HashSet<string>(StringComparer.Ordinal);
            var depthMasks = new Dictionary<string, int>(StringComparer.Ordinal);
            var expectedAxis = new[] { -128, -64, 0, 64 };
            foreach (var row in rows)
            {
                // The column key is "x,z", and appending the depth makes the duplicate key, e.g.
                // "-64,0,32".
                var column = row.x + "," + row.z;
                if (!uniqueRows.Add(column + "," + row.depth)) throw new ArgumentException("Cave report contains duplicate coordinates.", nameof(caveReportJson));
                uniqueColumns.Add(column);
                // Depth 16 sets bit 1 and depth 32 sets bit 2, so a column with both rows ends
                // with mask 3.
                depthMasks[column] = (depthMasks.TryGetValue(column, out var mask) ? mask : 0) | (row.depth == 16 ? 1 : 2);
            }
            if (uniqueColumns.Count != 16) throw new ArgumentException("Cave report must contain 16 distinct columns.", nameof(caveReportJson));
            foreach (var x in expectedAxis) foreach (var z in expectedAxis)
            {
                if (!uniqueColumns.Contains(x + "," + z)) throw new ArgumentException("Cave report is missing an expected grid column.", nameof(caveReportJson));
            }
            foreach (var mask in depthMasks.Values) if (mask != 3) throw new ArgumentException("Each cave report column must contain both depth rows.", nameof(caveReportJson));
            // Private static cursors are read by reflection so the finally block can put back
            // whatever painting advanced.
            var biomeCursor = typeof(VoxelPlayEnvironment).GetField("biomeStartLoop", BindingFlags.Static | BindingFlags.NonPublic);
            var randomCursor = typeof(WorldRand).GetField("rndIndex", BindingFlags.Static | BindingFlags.NonPublic);
            var randomTable = typeof(WorldRand).GetField("rnd", BindingFlags.Static | BindingFlags.NonPublic);
            if (biomeCursor == null || randomCursor == null || randomTable == null) throw new MissingFieldException("Native random cursor fields were not found.");
            var savedBiomeCursor = biomeCursor.GetValue(null);
            var savedRandomCursor = randomCursor.GetValue(null);
            var liveRandomTable = randomTable.GetValue(null) as float[];
            if (liveRandomTable == null) throw new InvalidOperationException("Native random table is unavailable.");
            // Both the reference and a copy of the values are kept, so the finally block can
            // detect a replaced table as well as edited entries.
            var savedRandomTable = liveRandomTable;
            var savedRandomValues = (float[])liveRandomTable.Clone();
            var generation = typeof(TerrainDefaultGenerator).GetField("generation", BindingFlags.Instance | BindingFlags.NonPublic);
            if (generation == null) throw new MissingFieldException(typeof(TerrainDefaultGenerator).FullName, "generation");
            var savedGeneration = generation.GetValue(terrain);
            // Each distinct biome's generation value is saved once, so duplicate list entries do
            // not overwrite the saved value.
            var biomeDefinitions = new Dictionary<BiomeDefinition, int>();
            if (env.world.biomes != null) foreach (var biome in env.world.biomes)
                if (biome != null && !biomeDefinitions.ContainsKey(biome)) biomeDefinitions.Add(biome, biome.biomeGeneration);
            var ores = ResolveOreDefinitions(terrain.Strata);
            var savedTrees = env.enableTrees;
            var savedVegetation = env.enableVegetation;
            var savedOres = env.enableOres;
            // Collects every chunk host as it is made, so the finally block can destroy them even
            // after an exception.
            var cloned = new List<GameObject>();
            try
            {
                // Trees and vegetation are turned off so that only terrain, caves, strata and ores
                // shape the payloads.
                env.enableTrees = false; env.enableVegetation = false; env.enableOres = true;
                var report = new Report { rows = new Row[rows.Count] };
                var all = true;
                for (var offset = 0; offset < rows.Count; offset++)
                {
                    var index = reverse ? rows.Count - offset - 1 : offset;
                    var coordinate = rows[index];
                    var result = new Row { x = coordinate.x, z = coordinate.z, depth = coordinate.depth, chunkY = coordinate.chunkY };
                    // Painting the same coordinate into two fresh chunks checks that generation is
                    // repeatable.
                    var actual = NewChunk(coordinate, cloned);
                    result.actualPainted = terrain.PaintChunk(actual);
                    var actualPayload = codec.CaptureStable(actual).Encode();
                    result.actualHash = Hash(actualPayload);
                    var repeated = NewChunk(coordinate, cloned);
                    result.repeatPainted = terrain.PaintChunk(repeated);
                    var repeatedPayload = codec.CaptureStable(repeated).Encode();
                    result.repeatHash = Hash(repeatedPayload);
                    var composed = NewChunk(coordinate, cloned);
                    var localFloor = terrain.minHeight + terrain.groundOffset.y;
                    // Cave preparation runs before native painting, and wasCave records the cells
                    // it left at type index 2 so cave deltas can be limited to them.
                    new VoxelPlay4CavePolicy(terrain.Caves.Profile).Prepare(env, composed, localFloor);
                    var wasCave = new bool[composed.voxels.Length];
                    for (var voxelIndex = 0; voxelIndex < wasCave.Length; voxelIndex++) wasCave[voxelIndex] = composed.voxels[voxelIndex].typeIndex == 2;
                    // The native paint is hashed before strata so that stage can be told apart
                    // from the final composed hash.
                    result.composedPainted = terrain.PaintNativeChunkForDiagnostics(composed);
                    var nativePayload = codec.CaptureStable(composed).Encode();
                    result.nativeBeforeStrataHash = Hash(nativePayload);
                    // A copy taken before strata lets strataDeltaCells count exactly the cells
                    // that strata changed.
                    var beforeStrata = (Voxel[])composed.voxels.Clone();
                    if (result.composedPainted) terrain.Strata.Apply(env, composed, null, null, null);
                    result.strataDeltaCells = CountArrayChanges(composed.voxels, beforeStrata);
                    result.composedHash = Hash(codec.CaptureStable(composed).Encode());
                    // Ores are turned off for this single paint and back on before the next chunk,
                    // and the finally block restores the caller's original setting.
                    env.enableOres = false;
                    var noOre = NewChunk(coordinate, cloned);
                    result.noOrePainted = terrain.PaintChunk(noOre);
                    result.noOreHash = Hash(codec.CaptureStable(noOre).Encode());
                    env.enableOres = true;
                    // Painted natively without cave preparation, then given strata, so its
                    // differences from the composed chunk come from caves.
                    var noCave = NewChunk(coordinate, cloned);
                    result.noCavePainted = terrain.PaintNativeChunkForDiagnostics(noCave);
                    if (result.noCavePainted) terrain.Strata.Apply(env, noCave, null, null, null);
                    result.noCaveHash = Hash(codec.CaptureStable(noCave).Encode());
                    result.oreDeltaCells = CountArrayChanges(composed.voxels, noOre.voxels);
                    result.finalOreCells = CountOreCells(env, composed, ores);
                    result.noOreOreCells = CountOreCells(env, noOre, ores);
                    result.oreKeyDeltaCells = CountOreKeyDeltas(env, composed, noOre, ores);
                    // The composed chunk is encoded again after the counting steps; a row matches
                    // only if this equals the ordinary paint, showing that the composition by hand
                    // reproduces PaintChunk.
                    var persistedPayload = codec.CaptureStable(composed).Encode();
                    result.caveDeltaCells = CountArrayChanges(composed.voxels, noCave.voxels);
                    result.caveMaskDeltaCells = CountMaskedChanges(composed.voxels, noCave.voxels, wasCave);
                    result.matched = result.actualPainted == result.repeatPainted &&
                        BytesEqual(actualPayload, repeatedPayload) &&
                        BytesEqual(actualPayload, persistedPayload);
                    // Results are stored by loop offset, so in reverse mode the array starts out
                    // reversed until the sort below.
                    all &= result.matched; report.rows[offset] = result;
                    report.witnessRows++;
                    if (result.caveMaskDeltaCells > 0) report.caveWitnessRows++;
                    if (result.strataDeltaCells > 0) report.strataWitnessRows++;
                    if (result.oreKeyDeltaCells > 0) report.oreWitnessRows++;
                }
                report.allMatched = all;
                Array.Sort(report.rows, (a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z != b.z ? a.z.CompareTo(b.z) : a.depth.CompareTo(b.depth));
                var json = JsonUtility.ToJson(report, true);
                // On any mismatch the whole report JSON becomes the exception message, so the
                // caller still sees every row.
                if (!all) throw new InvalidOperationException(json);
                return json;
            }
            finally
            {
                env.enableTrees = savedTrees; env.enableVegetation = savedVegetation; env.enableOres = savedOres;
                biomeCursor.SetValue(null, savedBiomeCursor); randomCursor.SetValue(null, savedRandomCursor); generation.SetValue(terrain, savedGeneration);
                foreach (var pair in biomeDefinitions) pair.Key.biomeGeneration = pair.Value;
                // Unity allows Destroy only in play mode, so edit-mode runs use DestroyImmediate.
                for (var index = 0; index < cloned.Count; index++) if (cloned[index] != null) { if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(cloned[index]); else UnityEngine.Object.DestroyImmediate(cloned[index]); }
                // These checks run after the restores, and a throw here replaces any exception
                // already in flight.
                if (!ReferenceEquals(randomTable.GetValue(null), savedRandomTable)) throw new InvalidOperationException("Native random table reference changed during layered payload diagnostics.");
                if (savedRandomTable.Length != savedRandomValues.Length) throw new InvalidOperationException("Native random table changed during layered payload diagnostics.");
                for (var index = 0; index < savedRandomTable.Length; index++) if (savedRandomTable[index] != savedRandomValues[index]) throw new InvalidOperationException("Native random table changed during layered payload diagnostics.");
            }
        }

        /// <summary>
        /// A chunk centred at chunkY covers chunkY-8 to chunkY+7; with chunkY 8 that is 0 to 15, so
        /// a ceiled floor of 10 lies inside it and is rejected.
        /// </summary>
        private static bool IntersectsProtectedBand(int chunkY, VoxelPlay4LayeredTerrainGenerator terrain)
        {
            var minimum = chunkY - 8;
            var maximum = chunkY + 8 - 1;
            var floor = Mathf.CeilToInt(terrain.minHeight + terrain.groundOffset.y);
            return minimum <= floor && maximum >= floor || maximum > terrain.maxHeight + terrain.groundOffset.y;
        }

        /// <summary>
        /// Accepts only the four grid positions, which are 64 apart.
        /// </summary>
        private static bool IsBoundedAxis(int value)
        {
            return value == -128 || value == -64 || value == 0 || value == 64;
        }

        /// <summary>
        /// Each chunk lives on its own hidden, inactive host that the caller tracks for cleanup.
        /// </summary>
        private static VoxelChunk NewChunk(CaveRow row, List<GameObject> hosts)
        {
            var host = new GameObject("IxdeZa layered payload probe chunk") { hideFlags = HideFlags.HideAndDontSave };
            host.SetActive(false); hosts.Add(host);
            var chunk = host.AddComponent<VoxelChunk>();
            // Row coordinates are chunk corners, so x -128 gives a centre of -120, while chunkY is
            // already a centre.
            chunk.position = new Vector3d(row.x + 8, row.chunkY, row.z + 8);
            chunk.allowTrees = false;
            // Holds 16 × 16 × 16 = 4096 default voxels.
            chunk.voxels = new Voxel[16 * 16 * 16];
            return chunk;
        }

        /// <summary>
        /// Reads the keys of the strata policy's private ore registry and keeps only those that are
        /// VoxelDefinition instances.
        /// </summary>
        private static HashSet<VoxelDefinition> ResolveOreDefinitions(VoxelPlay4StrataPolicy strata)
        {
            var registry = typeof(VoxelPlay4StrataPolicy).GetField("_ores", BindingFlags.Instance | BindingFlags.NonPublic);
            if (registry == null) throw new MissingFieldException(typeof(VoxelPlay4StrataPolicy).FullName, "_ores");
            if (!(registry.GetValue(strata) is System.Collections.IDictionary values)) throw new InvalidOperationException("Prepared strata ore registrations are unavailable.");
            var result = new HashSet<VoxelDefinition>();
            foreach (var key in values.Keys)
            {
                if (key is VoxelDefinition ore) result.Add(ore);
            }
            return result;
        }

        /// <summary>
        /// Counts cells with content whose type index is inside the definition array and maps to a
        /// registered ore, and returns 0 when there are no definitions.
        /// </summary>
        private static int CountOreCells(VoxelPlayEnvironment env, VoxelChunk chunk, HashSet<VoxelDefinition> ores)
        {
            var count = 0;
            if (env.voxelDefinitions == null) return count;
            foreach (var voxel in chunk.voxels)
                if (voxel.hasContent && voxel.typeIndex >= 0 && voxel.typeIndex < env.voxelDefinitions.Length && ores.Contains(env.voxelDefinitions[voxel.typeIndex])) count++;
            return count;
        }
        /// <summary>
        /// Counts cells where the composed chunk holds an ore and the ores-off chunk has a
        /// different type index at the same position.
        /// </summary>
        private static int CountOreKeyDeltas(VoxelPlayEnvironment env, VoxelChunk composed, VoxelChunk noOre, HashSet<VoxelDefinition> ores)
        {
            var count = 0;
            if (env.voxelDefinitions == null) return count;
            for (var index = 0; index < composed.voxels.Length; index++)
            {
                var voxel = composed.voxels[index];
                if (!voxel.hasContent || voxel.typeIndex < 0 || voxel.typeIndex >= env.voxelDefinitions.Length ||
                    !ores.Contains(env.voxelDefinitions[voxel.typeIndex]) || voxel.typeIndex == noOre.voxels[index].typeIndex) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Walks the mask's length, counting only marked cells where the two voxels differ.
        /// </summary>
        private static int CountMaskedChanges(Voxel[] left, Voxel[] right, bool[] mask)
        {
            var result = 0;
            for (var index = 0; index < mask.Length; index++) if (mask[index] && !left[index].Equals(right[index])) result++;
            return result;
        }

        /// <summary>
        /// A null right array counts as no changes, and the walk follows the left array's length.
        /// </summary>
        private static int CountArrayChanges(Voxel[] left, Voxel[] right)
        {
            if (right == null) return 0;
            var result = 0;
            for (var index = 0; index < left.Length; index++) if (!left[index].Equals(right[index])) result++;
            return result;
        }

        /// <summary>
        /// Returns false when either array is null, even when both are.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length) return false;
            for (var index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
            return true;
        }

        /// <summary>
        /// Gives a 64-character lowercase hex string, with BitConverter's dashes removed.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var algorithm = SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
