/*
 * Checks that the layered terrain's cave policy caches one mask per chunk position, reuses it, and
 * matches what a new policy with the same profile produces. CaptureJson samples a 4×4 grid of
 * columns, finds each column's surface height and places a probe chunk 16 and 32 cells below it.
 * At each placement it prepares the live policy twice and reads its private mask dictionary by
 * reflection to confirm the same array was reused. It then prepares a fresh policy and compares
 * mask and hole hashes and counts. Any difference throws; otherwise it returns a JSON report of
 * rows and cache size, and the static loop and index state is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaLayeredCaveCacheProbe
    {
        /// <summary>
        /// cacheCount is the live policy's CachedMasks after all 32 placements; profileIdentity and
        /// configHash describe the profile shared by the live and fresh policies.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public bool complete; public bool allMatched;
            public int positiveRows; public int cacheCount;
            public string profileIdentity; public string configHash;
            public Row[] rows;
            public int schemaVersion = 1;
        }

        /// <summary>
        /// The mask counts are true entries in the live, reused and fresh masks. holes and
        /// freshHoles count voxels with typeIndex 2 after the repeat and fresh Prepare calls.
        /// </summary>
        [Serializable] public sealed class Row
        {
            public int x; public int z; public int depth; public int chunkY;
            public int maskCount; public int repeatMaskCount; public int freshMaskCount;
            public int holes; public int freshHoles;
            public string maskHash; public string repeatHash; public string freshHash;
            public string holesHash; public bool complete; public bool matched; public bool positive;
        }

        /// <summary>
        /// reverse visits the 16 columns in opposite order; rows are sorted afterwards so both
        /// orders give the same layout.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4LayeredTerrainGenerator terrain, bool reverse)
        {
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration ||
                VoxelPlayEnvironment.instance != env || env.world == null || terrain == null ||
                !terrain.isInitialized || env.world.terrainGenerator != terrain || terrain.Caves == null)
                throw new ArgumentException("An initialized disabled active environment and its initialized layered terrain with caves are required.");

            FieldInfo loopField = typeof(VoxelPlayEnvironment).GetField("biomeStartLoop", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo indexField = typeof(WorldRand).GetField("rndIndex", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo randomField = typeof(WorldRand).GetField("rnd", BindingFlags.NonPublic | BindingFlags.Static);
            // _masks is read as a Dictionary<Vector3Int, bool[]> keyed by chunk minimum corner.
            FieldInfo masksField = typeof(VoxelPlay4CavePolicy).GetField("_masks", BindingFlags.NonPublic | BindingFlags.Instance);
            if (loopField == null || indexField == null || randomField == null || masksField == null)
                throw new MissingFieldException("Cave diagnostic contract fields were not found.");
            object oldLoop = loopField.GetValue(null), oldIndex = indexField.GetValue(null);
            float[] oldRandom = (float[])randomField.GetValue(null); if (oldRandom == null) throw new InvalidOperationException("Native random table is unavailable.");
            // The copy lets the table's contents be compared after all Prepare calls.
            float[] oldRandomCopy = (float[])oldRandom.Clone();
            GameObject host = null;
            try
            {
                // One hidden, inactive chunk is reused for all 32 placements; its voxels are
                // cleared before every Prepare so leftover holes cannot carry over.
                host = new GameObject("IxdeZa detached cave cache probe") { hideFlags = HideFlags.HideAndDontSave };
                host.SetActive(false);
                VoxelChunk chunk = host.AddComponent<VoxelChunk>();
                chunk.voxels = new Voxel[4096];
                List<Row> rows = new List<Row>(32);
                int positive = 0;
                VoxelPlay4CavePolicy cavePolicy = terrain.Caves;
                for (int replay = 0; replay < 16; replay++)
                {
                    int index = reverse ? 15 - replay : replay;
                    // Maps index to a 4×4 grid from -128 to 64: index 0 gives (-128, -128), index
                    // 5 gives (-64, -64) and index 15 gives (64, 64).
                    int x = (index % 4 - 2) * 64, z = (index / 4 - 2) * 64;
                    terrain.GetHeightAndMoisture(x + 8, z + 8, out float terrainHeight, out float moisture);
                    // Height is sampled at the column centre, clamped to 0..1 and scaled. Example:
                    // 0.5 with maxHeight 100 and offset 0 gives a top of 50.
                    int top = Mathf.FloorToInt(Mathf.Clamp01(terrainHeight) * terrain.maxHeight + terrain.groundOffset.y);
                    foreach (int depthCells in new[] { 16, 32 })
                    {
                        // The chunk centre lies depthCells below the top, aligned down to a
                        // 16-cell boundary. Example: a top of 50 gives 40 at depth 16 and 24 at
                        // depth 32.
                        int chunkY = Mathf.FloorToInt((top - depthCells) / 16f) * 16 + 8;
                        chunk.position = new Vector3d(x + 8, chunkY, z + 8);
                        Array.Clear(chunk.voxels, 0, chunk.voxels.Length);
                        cavePolicy.Prepare(env, chunk, ((VoxelPlayTerrainGenerator)terrain).minHeight + ((VoxelPlayTerrainGenerator)terrain).groundOffset.y);
                        Dictionary<Vector3Int, bool[]> actualMasks = (Dictionary<Vector3Int, bool[]>)masksField.GetValue(cavePolicy);
                        // Subtracting 8 converts the centre back to the minimum corner the cache
                        // uses as its key.
                        Vector3Int key = new Vector3Int(x, chunkY - 8, z);
                        if (!actualMasks.TryGetValue(key, out bool[] actual) || actual == null || actual.Length != 4096)
                            throw new InvalidDataException("Actual cave policy did not retain the expected full mask.");
                        string actualHash = Hash(actual); int actualCount = Count(actual);
                        Array.Clear(chunk.voxels, 0, chunk.voxels.Length);
                        cavePolicy.Prepare(env, chunk, ((VoxelPlayTerrainGenerator)terrain).minHeight + ((VoxelPlayTerrainGenerator)terrain).groundOffset.y);
                        // The reference check proves the second Prepare reused the cached array
                        // instead of rebuilding it.
                        if (!((Dictionary<Vector3Int, bool[]>)masksField.GetValue(cavePolicy)).TryGetValue(key, out bool[] repeat) || !ReferenceEquals(actual, repeat))
                            throw new InvalidDataException("Repeated cave Prepare did not reuse the cached bool[] mask.");
                        string repeatHash = Hash(repeat); int repeatCount = Count(repeat);
                        // Holes are read after the repeat Prepare, so they reflect the cached mask
                        // being applied.
                        int holes = CountHoles(chunk.voxels); string holesHash = HashHoles(chunk.voxels);
                        // A new policy with the same profile starts with an empty cache, so its
                        // mask is computed from scratch.
                        VoxelPlay4CavePolicy freshPolicy = new VoxelPlay4CavePolicy(cavePolicy.Profile);
                        Array.Clear(chunk.voxels, 0, chunk.voxels.Length);
                        freshPolicy.Prepare(env, chunk, ((VoxelPlayTerrainGenerator)terrain).minHeight + ((VoxelPlayTerrainGenerator)terrain).groundOffset.y);
                        Dictionary<Vector3Int, bool[]> freshMasks = (Dictionary<Vector3Int, bool[]>)masksField.GetValue(freshPolicy);
                        if (!freshMasks.TryGetValue(key, out bool[] fresh) || fresh.Length != 4096)
                            throw new InvalidDataException("Fresh cave policy did not produce a full mask.");
                        string freshHash = Hash(fresh); int freshCount = Count(fresh);
                        int freshHoles = CountHoles(chunk.voxels); string freshHolesHash = HashHoles(chunk.voxels);
                        // Mask hashes and counts, hole counts and hole hashes must all agree
                        // between the live and fresh runs.
                        bool rowMatched = actualHash == repeatHash && actualCount == repeatCount && actualHash == freshHash && actualCount == freshCount && holes == freshHoles && holesHash == freshHolesHash;
                        if (!rowMatched) throw new InvalidDataException("Actual and fresh cave masks differ at " + x + "," + chunkY + "," + z + ".");
                        bool rowPositive = holes > 0; if (rowPositive) positive++;
                        rows.Add(new Row { x = x, z = z, depth = depthCells, chunkY = chunkY, maskCount = actualCount, repeatMaskCount = repeatCount, freshMaskCount = freshCount, holes = holes, freshHoles = freshHoles, maskHash = actualHash, repeatHash = repeatHash, freshHash = freshHash, holesHash = holesHash, complete = false, matched = rowMatched, positive = rowPositive });
                    }
                }
                rows.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z != b.z ? a.z.CompareTo(b.z) : a.depth.CompareTo(b.depth));
                // The random table is checked inside try, so a change fails before any report is
                // built.
                if (oldRandom.Length != oldRandomCopy.Length)
                    throw new InvalidOperationException("Native random table changed during cave diagnostics.");
                for (int i = 0; i < oldRandomCopy.Length; i++)
                    if (oldRandom[i] != oldRandomCopy[i])
                        throw new InvalidOperationException("Native random table changed during cave diagnostics.");
                // Fails if the live cache holds more than 64 masks after the run.
                if (cavePolicy.CachedMasks > 64)
                    throw new InvalidOperationException("Cave cache exceeded its configured bound.");
                Report report = new Report { complete = false, allMatched = true, positiveRows = positive, cacheCount = cavePolicy.CachedMasks, profileIdentity = cavePolicy.Profile.Identity.Value, configHash = cavePolicy.Profile.ConfigHash.ToString(), rows = rows.ToArray() };
                // Serialized without pretty printing.
                return JsonUtility.ToJson(report);
            }
            finally
            {
                // Only the loop and index fields are restored; the random table is verified
                // earlier instead.
                loopField.SetValue(null, oldLoop); indexField.SetValue(null, oldIndex);
                if (host != null) UnityEngine.Object.DestroyImmediate(host);
            }
        }
        private static int Count(bool[] values) { int count = 0; foreach (bool value in values) if (value) count++; return count; }
        private static int CountHoles(Voxel[] values) { int count = 0; foreach (Voxel value in values) if (value.typeIndex == 2) count++; return count; }
        /// <summary>
        /// Encodes each mask entry as one byte, 1 for true and 0 for false, before hashing.
        /// </summary>
        private static string Hash(bool[] values) { byte[] bytes = new byte[values.Length]; for (int i = 0; i < values.Length; i++) bytes[i] = (byte)(values[i] ? 1 : 0); using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Uses the same one-byte-per-cell encoding, marking cells whose typeIndex is 2.
        /// </summary>
        private static string HashHoles(Voxel[] values) { byte[] bytes = new byte[values.Length]; for (int i = 0; i < values.Length; i++) bytes[i] = (byte)(values[i].typeIndex == 2 ? 1 : 0); using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
