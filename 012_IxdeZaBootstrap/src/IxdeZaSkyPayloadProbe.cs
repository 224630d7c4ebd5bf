/*
 * Checks that the active layered terrain's sky-island branch paints voxel chunks deterministically
 * and through its policy alone, then reports the result as indented JSON. CaptureJson first
 * validates the environment, the sky profile's config hash and the policy's rock and surface
 * materials against the codec's private key map, reading private fields by reflection.
 * BuildCoordinates then picks chunk coordinates from a 5x5 grid of island owners. Each coordinate
 * is painted three times into throwaway chunks: twice through the terrain generator and once
 * through the policy directly. The stable encoded payloads are compared byte for byte, and the
 * generator's private generation value is watched for change. That value is restored and every
 * temporary host object is destroyed in a finally block, whether the probe succeeds or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Headless, bounded, disabled-environment sky-island voxel payload probe.
    /// It constructs temporary voxel chunks only and fails if native generation is invoked.
    /// </summary>
    public static class IxdeZaSkyPayloadProbe
    {
        /// <summary>
        /// Returns the report JSON only when every check passes; any failed check throws instead.
        /// When reverse is true the coordinates are painted in the opposite order, so callers can
        /// compare two runs for order dependence. Rows and owner decisions are sorted before
        /// serialization, so a passing run gives the same row order in both directions.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env,
            VoxelPlay4ChunkCodec codec, bool reverse)
        {
            // The environment must be initialized, disabled, set to synchronous generation, the
            // current static instance, and have a world. The codec must not be null. Any failing
            // condition throws the same ArgumentException as the terrain check below.
            if (env == null || !env.initialized || env.enabled
                || env.multiThreadGeneration || VoxelPlayEnvironment.instance != env
                || env.world == null || codec == null)
            {
                throw new ArgumentException(
                    "An initialized, disabled synchronous active layered environment with sky policy and codec is required.");
            }
            // The cast yields null for any other generator type, so a non-layered generator fails
            // the check below as well.
            var terrain = env.world.terrainGenerator as VoxelPlay4LayeredTerrainGenerator;
            if (terrain == null || !terrain.isInitialized || terrain.SkyIslands == null)
            {
                throw new ArgumentException(
                    "An initialized, disabled synchronous active layered environment with sky policy and codec is required.");
            }

            VoxelPlay4SkyIslandPolicy policy = terrain.SkyIslands;
            // The expected profile is built separately from the palette, and only ConfigHash is
            // compared. Two profiles whose fields differ but whose hashes agree would pass.
            VoxelPlay4SkyIslandProfile expectedProfile = IxdeZaBuiltInPalette.CreateSkyIslandProfile();
            VoxelPlay4SkyIslandProfile actualProfile = policy.Profile;
            bool profileMatched = actualProfile != null
                && actualProfile.ConfigHash == expectedProfile.ConfigHash;
            if (!profileMatched)
            {
                throw new InvalidOperationException(
                    "Active sky-island profile does not match the independently constructed built-in authoring profile.");
            }

            // The private fields are looked up by exact name. If a field is renamed or changes
            // from instance to static, the lookup returns null and MissingFieldException is thrown
            // before any chunk is built.
            FieldInfo rockField = typeof(VoxelPlay4SkyIslandPolicy).GetField(
                "_rock", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo surfaceField = typeof(VoxelPlay4SkyIslandPolicy).GetField(
                "_surface", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo keysField = typeof(VoxelPlay4ChunkCodec).GetField(
                "_keyByDefinition", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo generationField = typeof(TerrainDefaultGenerator).GetField(
                "generation", BindingFlags.Instance | BindingFlags.NonPublic);
            if (rockField == null || surfaceField == null || keysField == null || generationField == null)
            {
                throw new MissingFieldException(
                    "Sky payload diagnostic policy/material or native generation fields were not found.");
            }
            // An 'as' cast gives null when the stored object is not a VoxelDefinition, so a wrong
            // type ends up in the same "unavailable" error as a null field.
            var rock = rockField.GetValue(policy) as VoxelDefinition;
            var surface = surfaceField.GetValue(policy) as VoxelDefinition;
            if (rock == null || surface == null)
            {
                throw new InvalidOperationException(
                    "Active sky policy material references are unavailable.");
            }
            var keyMap = keysField.GetValue(codec) as IDictionary;
            if (keyMap == null)
            {
                throw new InvalidOperationException("Frozen codec material identity map is unavailable.");
            }
            // Both materials must be found as keys in the codec map, compared by reference, and
            // each must map to its profile key.
            bool materialsMatched = CodecMapsTo(keyMap, rock, expectedProfile.RockKey)
                && CodecMapsTo(keyMap, surface, expectedProfile.SurfaceKey);
            if (!materialsMatched)
            {
                throw new InvalidOperationException(
                    "Active sky material references do not resolve to the expected stable keys through the frozen chunk codec.");
            }

            // The saved value is written back in the finally block, so repeated probes leave the
            // generator's generation state as it was found.
            object savedGeneration = generationField.GetValue(terrain);
            var hosts = new List<GameObject>();
            try
            {
                List<OwnerDecision> ownerDecisions;
                var coordinates = BuildCoordinates(policy, env.world.seed, terrain, out ownerDecisions);
                if (coordinates.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No selected sky-island owner produced a chunk in the active sky branch.");
                }
                var report = new Report
                {
                    seed = env.world.seed,
                    profileMatched = profileMatched,
                    stableMaterialReferencesMatched = materialsMatched,
                    expectedProfileHash = expectedProfile.ConfigHash.ToString(),
                    actualProfileHash = actualProfile.ConfigHash.ToString(),
                    materialReferenceIssue =
                        "Policy material references matched the frozen codec stable-key map.",
                    expectedProfile = Snapshot(expectedProfile),
                    actualProfile = Snapshot(actualProfile),
                    ownerDecisions = ownerDecisions.ToArray()
                };
                // With reverse set and 3 coordinates, i = 0, 1, 2 visits indices 2, 1, 0.
                var rows = new List<Row>(coordinates.Count);
                for (int i = 0; i < coordinates.Count; i++)
                {
                    Coordinate c = coordinates[reverse ? coordinates.Count - i - 1 : i];
                    var row = new Row
                    {
                        x = c.x,
                        z = c.z,
                        chunkBottom = c.bottom,
                        ownerX = c.ownerX,
                        ownerZ = c.ownerZ,
                        role = c.role
                    };
                    VoxelChunk first = NewChunk(c, hosts);
                    // The value is read before and after PaintChunk. A nonzero difference is
                    // treated as native generation having run for this chunk.
                    int before = Convert.ToInt32(generationField.GetValue(terrain));
                    row.firstPainted = terrain.PaintChunk(first);
                    row.nativeGenerationDelta = Convert.ToInt32(generationField.GetValue(terrain)) - before;
                    // Only the encoded stable capture is hashed and compared, not the raw voxel
                    // array.
                    byte[] payload = codec.CaptureStable(first).Encode();
                    row.payloadHash = Hash(payload);
                    // Materials are counted on the first chunk only; the repeat and control chunks
                    // are held to it by payload equality.
                    Count(env, first.voxels, rock, surface,
                        out row.contentCount, out row.rockCells, out row.surfaceCells);

                    // The repeat paint goes into a fresh chunk at the same coordinate, so any
                    // state left by the first paint would show up as a different payload.
                    VoxelChunk repeat = NewChunk(c, hosts);
                    int beforeRepeat = Convert.ToInt32(generationField.GetValue(terrain));
                    row.repeatPainted = terrain.PaintChunk(repeat);
                    row.repeatNativeGenerationDelta = Convert.ToInt32(generationField.GetValue(terrain)) - beforeRepeat;
                    byte[] repeatPayload = codec.CaptureStable(repeat).Encode();
                    row.repeatHash = Hash(repeatPayload);

                    // The control bypasses the terrain generator and calls the policy's Paint
                    // directly. No generation delta is recorded for this call.
                    VoxelChunk control = NewChunk(c, hosts);
                    row.policyPainted = policy.Paint(env, control);
                    byte[] controlPayload = codec.CaptureStable(control).Encode();
                    row.policyHash = Hash(controlPayload);
                    // A row matches only if all three paint results agree and both other payloads
                    // equal the first byte for byte.
                    row.matched = row.firstPainted == row.repeatPainted
                        && row.firstPainted == row.policyPainted
                        && BytesEqual(payload, repeatPayload)
                        && BytesEqual(payload, controlPayload);
                    if (!row.matched)
                    {
                        throw new InvalidOperationException(
                            "Active sky PaintChunk, repeat, and same-policy control payloads differ at ("
                            + row.x + "," + row.z + "," + row.chunkBottom + ").");
                    }
                    // This check runs after the payload comparison, so a row that both differs and
                    // triggers native generation reports the payload mismatch.
                    if (row.nativeGenerationDelta != 0 || row.repeatNativeGenerationDelta != 0)
                    {
                        throw new InvalidOperationException(
                            "A sky policy payload row invoked native terrain generation.");
                    }
                    // A chunk that has content but no cell of either material still fails here.
                    if (row.rockCells == 0 && row.surfaceCells == 0)
                    {
                        throw new InvalidOperationException(
                            "A selected sky owner produced no observed rock or surface material cells.");
                    }
                    report.positiveRockCells += row.rockCells;
                    report.positiveSurfaceCells += row.surfaceCells;
                    rows.Add(row);
                }
                // Sorting keeps the report independent of the paint order chosen by reverse.
                rows.Sort(CompareRows);
                ownerDecisions.Sort((OwnerDecision a, OwnerDecision b) => a.ownerX != b.ownerX
                    ? a.ownerX.CompareTo(b.ownerX) : a.ownerZ.CompareTo(b.ownerZ));
                report.rows = rows.ToArray();
                // The sorted list replaces the array assigned when the report was created.
                report.ownerDecisions = ownerDecisions.ToArray();
                // This point is reached only after every row passed its checks, so allMatched is
                // never serialized as false.
                report.allMatched = true;
                // Each row needs at least one rock or surface cell, but across the whole sample
                // both materials must appear at least once.
                if (report.positiveRockCells == 0 || report.positiveSurfaceCells == 0)
                {
                    throw new InvalidOperationException(
                        "Bounded sky payload sample did not witness both stable rock and surface materials.");
                }
                return JsonUtility.ToJson(report, true);
            }
            finally
            {
                // The restore also runs when a check above throws.
                generationField.SetValue(terrain, savedGeneration);
                for (int i = 0; i < hosts.Count; i++)
                {
                    if (hosts[i] != null)
                    {
                        // Destroy is used while playing and DestroyImmediate in edit mode; the
                        // hosts are inactive and hidden, so neither choice shows them in the
                        // scene.
                        if (Application.isPlaying) UnityEngine.Object.Destroy(hosts[i]);
                        else UnityEngine.Object.DestroyImmediate(hosts[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Serialized by JsonUtility, so only these public fields appear in the output. The cell
        /// totals add up the per-row counts.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            public bool allMatched;
            public bool profileMatched;
            public bool stableMaterialReferencesMatched;
            public int seed;
            public int positiveRockCells;
            public int positiveSurfaceCells;
            public string expectedProfileHash;
            public string actualProfileHash;
            public string materialReferenceIssue;
            public ProfileSnapshot expectedProfile;
            public ProfileSnapshot actualProfile;
            public OwnerDecision[] ownerDecisions;
            public Row[] rows;
        }

        /// <summary>
        /// Plain copy of the profile values, with the content keys and config hash turned into
        /// strings for JSON.
        /// </summary>
        [Serializable]
        public sealed class ProfileSnapshot
        {
            public string rockKey;
            public string surfaceKey;
            public int minHeight;
            public int maxHeight;
            public int spacing;
            public int radius;
            public int thickness;
            public string configHash;
        }

        /// <summary>
        /// One entry per owner cell in the 5x5 grid. Bottom and top are 0 when the owner was not
        /// selected.
        /// </summary>
        [Serializable]
        public sealed class OwnerDecision
        {
            public int ownerX;
            public int ownerZ;
            public int sampleX;
            public int sampleZ;
            public int bottom;
            public int top;
            public bool selected;
        }

        /// <summary>
        /// Per-chunk result. The three hashes are lowercase SHA-256 hex of the first, repeat and
        /// control payloads. The two delta fields hold the change in the generator's generation
        /// value around each PaintChunk call.
        /// </summary>
        [Serializable]
        public sealed class Row
        {
            public int x;
            public int z;
            public int chunkBottom;
            public int ownerX;
            public int ownerZ;
            public string role;
            public string payloadHash;
            public string repeatHash;
            public string policyHash;
            public bool firstPainted;
            public bool repeatPainted;
            public bool policyPainted;
            public bool matched;
            public int contentCount;
            public int rockCells;
            public int surfaceCells;
            public int nativeGenerationDelta;
            public int repeatNativeGenerationDelta;
        }

        /// <summary>
        /// Chunk origin aligned to 16 on each axis, plus the owner that first produced it and which
        /// island height ("bottom" or "top") chose its Y.
        /// </summary>
        private struct Coordinate
        {
            public int x;
            public int z;
            public int bottom;
            public int ownerX;
            public int ownerZ;
            public string role;
        }

        private static ProfileSnapshot Snapshot(VoxelPlay4SkyIslandProfile profile)
        {
            return new ProfileSnapshot
            {
                rockKey = profile.RockKey.Value,
                surfaceKey = profile.SurfaceKey.Value,
                minHeight = profile.MinHeight,
                maxHeight = profile.MaxHeight,
                spacing = profile.Spacing,
                radius = profile.Radius,
                thickness = profile.Thickness,
                configHash = profile.ConfigHash.ToString()
            };
        }

        /// <summary>
        /// Scans every entry in turn and matches keys by reference, not by Equals. A definition
        /// equal in value but held as a different instance does not match.
        /// </summary>
        private static bool CodecMapsTo(IDictionary map, VoxelDefinition definition, ContentKey key)
        {
            foreach (DictionaryEntry entry in map)
            {
                if (entry.Key != (object)definition) continue;
                if (entry.Value is ContentKey stored && stored == key) return true;
            }
            return false;
        }

        /// <summary>
        /// Samples each owner cell at its center and asks the policy whether an island column
        /// exists there. For each selected owner it emits up to two chunk coordinates: one for the
        /// island's bottom height and one for its top. The out list records every owner, selected
        /// or not.
        /// </summary>
        private static List<Coordinate> BuildCoordinates(VoxelPlay4SkyIslandPolicy policy,
            int seed, VoxelPlay4LayeredTerrainGenerator terrain,
            out List<OwnerDecision> decisions)
        {
            const int size = 16;
            int spacing = policy.Profile.Spacing;
            var rows = new List<Coordinate>();
            var coordinateKeys = new HashSet<string>(StringComparer.Ordinal);
            decisions = new List<OwnerDecision>(25);
            for (int ownerX = -2; ownerX <= 2; ownerX++)
            {
                for (int ownerZ = -2; ownerZ <= 2; ownerZ++)
                {
                    // With spacing 64, ownerX -2 gives -128 + 32 = -96. The checked context throws
                    // OverflowException rather than wrapping for very large spacings.
                    int sampleX = checked(ownerX * spacing + spacing / 2);
                    int sampleZ = checked(ownerZ * spacing + spacing / 2);
                    int bottom, top;
                    bool selected = policy.TryGetColumn(seed, sampleX, sampleZ, out bottom, out top);
                    decisions.Add(new OwnerDecision
                    {
                        ownerX = ownerX,
                        ownerZ = ownerZ,
                        sampleX = sampleX,
                        sampleZ = sampleZ,
                        selected = selected,
                        bottom = selected ? bottom : 0,
                        top = selected ? top : 0
                    });
                    // Unselected owners still have their decision recorded above but add no
                    // coordinates.
                    if (!selected) continue;
                    int chunkX = FloorAligned(sampleX, size);
                    int chunkZ = FloorAligned(sampleZ, size);
                    // The local AddRow uses chunkX, chunkZ and the owner indices from the current
                    // loop pass.
                    AddRow(bottom, "bottom");
                    AddRow(top, "top");
                    void AddRow(int height, string role)
                    {
                        int aligned = FloorAligned(height, size);
                        // The whole probe throws if any selected island's chunk does not lie
                        // strictly above maxHeight plus groundOffset.y. Such a chunk would not be
                        // in the sky branch being tested.
                        if (aligned <= terrain.maxHeight + terrain.groundOffset.y)
                        {
                            throw new InvalidOperationException(
                                "Selected sky island chunk is not strictly above the active layered sky threshold.");
                        }
                        string key = chunkX + "," + chunkZ + "," + aligned;
                        // If bottom and top fall in the same chunk, or two owners share a chunk,
                        // only the first coordinate is kept with its owner and role. Because of
                        // this, a top row can be missing.
                        if (!coordinateKeys.Add(key)) return;
                        rows.Add(new Coordinate
                        {
                            x = chunkX,
                            z = chunkZ,
                            bottom = aligned,
                            ownerX = ownerX,
                            ownerZ = ownerZ,
                            role = role
                        });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Floors toward negative infinity, unlike integer division: 40 gives 32, and -5 gives -16
        /// because -5/16.0 = -0.3125 floors to -1.
        /// </summary>
        private static int FloorAligned(int value, int size)
        {
            return checked((int)(Math.Floor(value / (double)size) * size));
        }

        /// <summary>
        /// Each chunk gets its own inactive, hidden host. The host is recorded in hosts before the
        /// component is added, so the caller's finally block cleans it up even if setup throws
        /// later.
        /// </summary>
        private static VoxelChunk NewChunk(Coordinate coordinate, List<GameObject> hosts)
        {
            var host = new GameObject("IxdeZa sky payload probe chunk");
            host.hideFlags = HideFlags.HideAndDontSave;
            host.SetActive(false);
            hosts.Add(host);
            var chunk = host.AddComponent<VoxelChunk>();
            // The position is the chunk origin offset by 8, half the 16-voxel edge, on each axis.
            chunk.position = new Vector3d(
                (float)(coordinate.x + 8),
                (float)(coordinate.bottom + 8),
                (float)(coordinate.z + 8));
            chunk.allowTrees = false;
            // An empty 4096-cell array, one cell per voxel of the 16x16x16 chunk.
            chunk.voxels = new Voxel[16 * 16 * 16];
            return chunk;
        }

        /// <summary>
        /// Counts cells with content, and among those the cells whose definition is the same
        /// instance as rock or surface.
        /// </summary>
        private static void Count(VoxelPlayEnvironment env, Voxel[] voxels,
            VoxelDefinition rock, VoxelDefinition surface,
            out int content, out int rockCells, out int surfaceCells)
        {
            content = rockCells = surfaceCells = 0;
            for (int i = 0; i < voxels.Length; i++)
            {
                Voxel voxel = voxels[i];
                if (!voxel.hasContent) continue;
                content++;
                // A negative type index counts as content but matches neither material.
                if (voxel.typeIndex < 0) continue;
                VoxelDefinition definition = env.GetVoxelDefinition(voxel.typeIndex);
                // These are reference comparisons, so an equal but distinct definition instance is
                // not counted.
                if ((object)definition == rock) rockCells++;
                if ((object)definition == surface) surfaceCells++;
            }
        }

        /// <summary>
        /// Orders rows by x, z, chunk bottom, owner x, owner z, then role by ordinal comparison.
        /// This gives a total order for rows produced by BuildCoordinates.
        /// </summary>
        private static int CompareRows(Row a, Row b)
        {
            if (a.x != b.x) return a.x.CompareTo(b.x);
            if (a.z != b.z) return a.z.CompareTo(b.z);
            if (a.chunkBottom != b.chunkBottom) return a.chunkBottom.CompareTo(b.chunkBottom);
            if (a.ownerX != b.ownerX) return a.ownerX.CompareTo(b.ownerX);
            if (a.ownerZ != b.ownerZ) return a.ownerZ.CompareTo(b.ownerZ);
            return string.CompareOrdinal(a.role, b.role);
        }

        /// <summary>
        /// Returns false when either array is null, so two null payloads do not count as equal.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with the dashes from BitConverter removed. A new
        /// SHA256 instance is created and disposed on each call.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
