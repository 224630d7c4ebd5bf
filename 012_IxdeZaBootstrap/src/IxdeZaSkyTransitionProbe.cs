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
    /// <summary>
    /// Sky-island transition corpus for the publication and rendered seam probes. From the
    /// verified payload's selected island it paints the surface chunks at the island's centre and,
    /// in each of the four axis directions, the chunk holding the island's last owned (rim)
    /// column, checking every cell against the policy's column contract. Each direction also
    /// records the rim-to-open-air transition the seam probe later inspects.
    /// </summary>
    public static class IxdeZaSkyTransitionProbe
    {
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            public bool allMatched;
            public int seed;
            public int surfaceCells;
            public int rimTransitions;
            public Row[] rows;
        }

        /// <summary>
        /// x, y and z are chunk origins. A rim-transition row names the rim column
        /// (transitionX, transitionZ), its vertical span and the direction of the open column
        /// beside it; its origin is the chunk holding that open column.
        /// </summary>
        [Serializable]
        public sealed class Row
        {
            public string kind;
            public string direction;
            public int x;
            public int y;
            public int z;
            public int transitionX;
            public int transitionZ;
            public int bottom;
            public int top;
            public int matchedCells;
            public int surfaceCells;
            public bool painted;
            public bool matched;
            public string actualHash;
            public string expectedHash;
        }

        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, string skyPayloadJson, bool reverse)
        {
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration || VoxelPlayEnvironment.instance != env || env.world == null || codec == null
                || !(env.world.terrainGenerator is VoxelPlay4LayeredTerrainGenerator generator) || !generator.isInitialized || generator.SkyIslands == null)
                throw new ArgumentException("An initialized, disabled synchronous active layered environment with sky policy and codec is required.");
            var payload = JsonUtility.FromJson<IxdeZaSkyPayloadProbe.Report>(skyPayloadJson);
            if (payload == null || payload.complete || !payload.allMatched || !payload.profileMatched || !payload.stableMaterialReferencesMatched
                || payload.seed != env.world.seed || payload.ownerDecisions == null || payload.rows == null || payload.rows.Length == 0)
                throw new InvalidDataException("Verified active sky payload input required.");

            var policy = generator.SkyIslands;
            FieldInfo rockField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_rock", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo surfaceField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_surface", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo generationField = typeof(TerrainDefaultGenerator).GetField("generation", BindingFlags.NonPublic | BindingFlags.Instance);
            if (rockField == null || surfaceField == null || generationField == null) throw new MissingFieldException("Sky diagnostic fields are unavailable.");
            var rock = rockField.GetValue(policy) as VoxelDefinition;
            var surface = surfaceField.GetValue(policy) as VoxelDefinition;
            if (rock == null || surface == null) throw new InvalidOperationException("Active policy materials are unavailable.");

            // The island is the owner of the first positive payload row in x, z, bottom order, the
            // same source the edge probe takes, whatever order the payload lists its rows in.
            var positive = new List<IxdeZaSkyPayloadProbe.Row>();
            foreach (var row in payload.rows) if (row != null && row.rockCells + row.surfaceCells > 0) positive.Add(row);
            if (positive.Count == 0) throw new InvalidOperationException("No selected positive source row exists in sky report.");
            positive.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : (a.z != b.z ? a.z.CompareTo(b.z) : a.chunkBottom.CompareTo(b.chunkBottom)));
            IxdeZaSkyPayloadProbe.OwnerDecision owner = null;
            foreach (var decision in payload.ownerDecisions)
                if (decision != null && decision.selected && decision.ownerX == positive[0].ownerX && decision.ownerZ == positive[0].ownerZ) { owner = decision; break; }
            if (owner == null) throw new InvalidOperationException("Selected positive source row has no matching owner decision.");

            int seed = env.world.seed;
            // The surface chunk at the island's centre comes with its neighbours at +16 in X and
            // in Z, as the edge probe lays out its seam sample, so adjacent targets share faces.
            int surfaceX = FloorAligned(owner.sampleX), surfaceY = FloorAligned(owner.top), surfaceZ = FloorAligned(owner.sampleZ);
            var targets = new List<Row>
            {
                new Row { kind = "surface", x = surfaceX, y = surfaceY, z = surfaceZ },
                new Row { kind = "surface", x = surfaceX + 16, y = surfaceY, z = surfaceZ },
                new Row { kind = "surface", x = surfaceX, y = surfaceY, z = surfaceZ + 16 },
            };
            var transitions = new List<Row>();
            var directions = new List<(string name, int dx, int dz)> { ("+X", 1, 0), ("-X", -1, 0), ("+Z", 0, 1), ("-Z", 0, -1) };
            if (reverse) directions.Reverse();
            // An island reaches at most Radius columns from its centre, which is itself jittered
            // by at most 8 from the sample, so the walk outwards is bounded.
            int reach = policy.Profile.Radius + 17;
            foreach (var direction in directions)
            {
                int x = owner.sampleX, z = owner.sampleZ, bottom = owner.bottom, top = owner.top, steps = 0;
                while (policy.TryGetColumn(seed, x + direction.dx, z + direction.dz, out int nextBottom, out int nextTop))
                {
                    if (++steps > reach) throw new InvalidOperationException("Sky island rim walk exceeded the profile radius.");
                    x += direction.dx; z += direction.dz; bottom = nextBottom; top = nextTop;
                }
                // The rim chunk sits at the middle of the rim column, aligned down to 16, as the
                // seam probe later derives it from the transition row.
                int chunkY = FloorAligned(bottom + (top - bottom) / 2);
                targets.Add(new Row { kind = "rim", direction = direction.name, x = FloorAligned(x), y = chunkY, z = FloorAligned(z), transitionX = x, transitionZ = z, bottom = bottom, top = top });
                transitions.Add(new Row { kind = "rim-transition", direction = direction.name, x = FloorAligned(x + direction.dx), y = chunkY, z = FloorAligned(z + direction.dz),
                    transitionX = x, transitionZ = z, bottom = bottom, top = top, matched = true });
            }

            object savedGeneration = generationField.GetValue(generator);
            var hosts = new List<GameObject>();
            try
            {
                var report = new Report { seed = seed };
                foreach (var target in targets)
                {
                    // Only chunks strictly above the layered threshold are painted by the sky
                    // branch alone.
                    if (target.y <= generator.maxHeight + generator.groundOffset.y)
                        throw new InvalidOperationException("Sky transition chunk is not strictly above the active layered sky threshold.");
                    var chunk = NewChunk(target, hosts);
                    int before = Convert.ToInt32(generationField.GetValue(generator));
                    target.painted = generator.PaintChunk(chunk);
                    if (Convert.ToInt32(generationField.GetValue(generator)) - before != 0) throw new InvalidOperationException("Sky transition policy invoked native generation.");
                    byte[] bytes = codec.CaptureStable(chunk).Encode();
                    var control = NewChunk(target, hosts);
                    policy.Paint(env, control);
                    byte[] controlBytes = codec.CaptureStable(control).Encode();
                    for (int y = 0; y < 16; y++)
                    for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                    {
                        // Cells from bottom to top of an owned column are solid, the top one
                        // surface; every other cell is empty. The layout is y-major, then z, then x.
                        bool owned = policy.TryGetColumn(seed, target.x + x, target.z + z, out int bottom, out int top);
                        int worldY = target.y + y;
                        ushort type = owned && worldY >= bottom && worldY <= top ? (worldY == top ? surface.index : rock.index) : (ushort)0;
                        Voxel value = chunk.voxels[y * 256 + z * 16 + x];
                        if (type == 0 ? value.hasContent : value.typeIndex != type)
                            throw new InvalidOperationException($"Sky transition column contract mismatch at world cell ({target.x + x},{worldY},{target.z + z}).");
                        target.matchedCells++;
                        if (owned && worldY == top) target.surfaceCells++;
                    }
                    target.actualHash = Hash(bytes);
                    target.expectedHash = Hash(controlBytes);
                    target.matched = target.matchedCells == 4096 && target.actualHash == target.expectedHash;
                    if (!target.matched) throw new InvalidOperationException("Sky transition payload differs from the same-policy control at " + target.x + "," + target.y + "," + target.z + ".");
                    if (target.kind == "surface") report.surfaceCells += target.surfaceCells;
                }
                if (report.surfaceCells == 0) throw new InvalidOperationException("Sky transition surface chunk holds no surface cells.");
                var rows = new List<Row>(targets);
                rows.AddRange(transitions);
                report.rimTransitions = transitions.Count;
                // Kind, then x, z and y, so the JSON does not depend on the reverse flag.
                rows.Sort((a, b) =>
                {
                    int kind = string.CompareOrdinal(a.kind, b.kind);
                    if (kind != 0) return kind;
                    if (a.x != b.x) return a.x.CompareTo(b.x);
                    if (a.z != b.z) return a.z.CompareTo(b.z);
                    if (a.y != b.y) return a.y.CompareTo(b.y);
                    return string.CompareOrdinal(a.direction, b.direction);
                });
                report.rows = rows.ToArray();
                report.allMatched = true;
                return JsonUtility.ToJson(report, true);
            }
            finally
            {
                generationField.SetValue(generator, savedGeneration);
                foreach (var host in hosts) if (host != null)
                {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(host);
                    else UnityEngine.Object.DestroyImmediate(host);
                }
            }
        }

        private static VoxelChunk NewChunk(Row origin, List<GameObject> hosts)
        {
            var host = new GameObject("IxdeZa sky transition diagnostic chunk") { hideFlags = HideFlags.HideAndDontSave };
            host.SetActive(false);
            hosts.Add(host);
            var chunk = host.AddComponent<VoxelChunk>();
            // The chunk position is its centre, the origin plus half of the 16-cell side.
            chunk.position = new Vector3d(origin.x + 8, origin.y + 8, origin.z + 8);
            chunk.allowTrees = false;
            chunk.voxels = new Voxel[16 * 16 * 16];
            return chunk;
        }

        /// <summary>Floors to a multiple of 16: -1 gives -16, 17 gives 16.</summary>
        private static int FloorAligned(int value) { return checked((int)(Math.Floor(value / 16d) * 16)); }

        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
