/*
 * Checks that the sky island painter obeys the world's finite center and extents bounds. A chunk
 * painted under an infinite world gives the positive reference payload and a fresh unpainted chunk
 * gives the negative one. Each case then sets the world bounds, paints a fresh chunk at the same
 * position, and must match the expected flag and payload bytes. The world's bounds are restored
 * and every hidden host is destroyed even when a case throws, and the rows are returned as
 * indented JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>Producer-owned sky center-bound cases for a complete Unity proof.</summary>
    public static class IxdeZaSkyBoundsProbe
    {
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            public bool allMatched;
            public bool boundsRestored;
            public bool injectedFiniteBounds = true;
            /// <summary>
            /// These three fields hold the world bounds captured before any case runs; the finally
            /// block restores them and boundsRestored compares against them.
            /// </summary>
            public bool originalInfinite;
            public Vector3 originalCenter;
            public Vector3 originalExtents;
            public Row[] rows;
        }

        [Serializable]
        public sealed class Row
        {
            public string name;
            public string payloadHash;
            public bool infinite;
            public bool expectedPainted;
            public bool painted;
            public bool matched;
            public Vector3 center;
            public Vector3 extents;
        }

        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, string skyJson, bool reverse)
        {
            // Requires an initialized but disabled environment that is the static instance, uses
            // single-threaded generation, and has an initialized layered generator with sky
            // islands.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration || VoxelPlayEnvironment.instance != env ||
                env.world == null || codec == null || !(env.world.terrainGenerator is VoxelPlay4LayeredTerrainGenerator layered) ||
                !layered.isInitialized || layered.SkyIslands == null)
                throw new ArgumentException("Active disabled synchronous layered environment required.");

            var source = JsonUtility.FromJson<IxdeZaSkyPayloadProbe.Report>(skyJson);
            if (source == null || source.complete || !source.allMatched || !source.profileMatched ||
                !source.stableMaterialReferencesMatched || source.seed != env.world.seed || source.rows == null || source.rows.Length == 0)
                throw new InvalidDataException("Verified active sky payload input required.");
            // The first row of the verified sky payload anchors every case; adding 8 on each axis
            // offsets the probe position by half a 16-voxel chunk.
            var table = source.rows[0];
            var interior = new Vector3(table.x + 8, table.chunkBottom + 8, table.z + 8);
            var world = env.world;
            var report = new Report { originalInfinite = world.infinite, originalCenter = world.center, originalExtents = world.extents };
            // This builds 14 rows: the interior case, six cases 16 away along one axis, six cases
            // 16.25 away, and the infinite bypass. With extents of 16, the cases expect a distance
            // of exactly 16 to paint and 16.25 not to.
            var cases = new List<Row> { new Row { name = "finite-interior", center = interior, extents = Vector3.one * 16f, expectedPainted = true } };
            for (int axis = 0; axis < 3; axis++)
            foreach (int direction in new[] { -1, 1 })
            {
                var offset = Vector3.zero;
                offset[axis] = direction;
                cases.Add(new Row { name = "inclusive-" + axis + "-" + direction, center = interior + offset * 16f, extents = Vector3.one * 16f, expectedPainted = true });
                cases.Add(new Row { name = "outside-" + axis + "-" + direction, center = interior + offset * 16.25f, extents = Vector3.one * 16f, expectedPainted = false });
            }
            // The center lies 100 away on every axis with extents of 1, so this case expects
            // painting only because infinite is set.
            cases.Add(new Row { name = "infinite-bypass", infinite = true, center = interior + Vector3.one * 100f, extents = Vector3.one, expectedPainted = true });
            var hosts = new List<GameObject>();
            try
            {
                // Setting infinite first keeps the bounds from blocking the positive control, so
                // the reference payload is a painted chunk.
                world.infinite = true;
                var interiorChunk = NewChunk(interior, hosts);
                if (!layered.SkyIslands.Paint(env, interiorChunk)) throw new InvalidOperationException("Positive sky control missing.");
                var expected = codec.Encode(interiorChunk);
                var negative = codec.Encode(NewChunk(interior, hosts));
                for (int index = 0; index < cases.Count; index++)
                {
                    // The reverse flag only changes run order, because the rows are sorted by name
                    // before output.
                    var spec = cases[reverse ? cases.Count - 1 - index : index];
                    world.infinite = spec.infinite; world.center = spec.center; world.extents = spec.extents;
                    var chunk = NewChunk(interior, hosts);
                    spec.painted = layered.SkyIslands.Paint(env, chunk);
                    var payload = codec.Encode(chunk); spec.payloadHash = Hash(payload);
                    // A case matches only when both the returned flag and the encoded bytes agree
                    // with the expectation.
                    spec.matched = spec.painted == spec.expectedPainted && payload.SequenceEqual(spec.expectedPainted ? expected : negative);
                    if (!spec.matched) throw new InvalidOperationException("Sky center-bound predicate mismatch: " + spec.name);
                }
                report.allMatched = true;
            }
            finally
            {
                world.infinite = report.originalInfinite; world.center = report.originalCenter; world.extents = report.originalExtents;
                // Unity allows Destroy in play mode and needs DestroyImmediate outside it.
                foreach (var host in hosts) if (host != null) { if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(host); else UnityEngine.Object.DestroyImmediate(host); }
            }
            report.boundsRestored = world.infinite == report.originalInfinite && world.center == report.originalCenter && world.extents == report.originalExtents;
            if (!report.boundsRestored) throw new InvalidOperationException("Sky bounds restoration failed.");
            report.rows = cases.OrderBy(r => r.name, StringComparer.Ordinal).ToArray();
            return JsonUtility.ToJson(report, true);
        }

        /// <summary>
        /// The host is inactive, hidden and not saved, and its array holds 16 × 16 × 16 = 4096
        /// voxels with trees disabled.
        /// </summary>
        private static VoxelChunk NewChunk(Vector3 position, List<GameObject> hosts)
        {
            var host = new GameObject("Controlled sky bounds diagnostic") { hideFlags = HideFlags.HideAndDontSave };
            host.SetActive(false); hosts.Add(host);
            var chunk = host.AddComponent<VoxelChunk>();
            chunk.position = new Vector3d(position.x, position.y, position.z); chunk.allowTrees = false;
            chunk.voxels = new Voxel[16 * 16 * 16];
            return chunk;
        }

        private static string Hash(byte[] bytes)
        {
            // Produces the SHA-256 digest as 64 lowercase hex characters without dashes.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
