using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Read-only readiness of the sky publication scope: the transition corpus's surface and rim
    /// targets with their 26 neighbours each, and which of those chunks the environment already
    /// holds populated. It registers, lights and publishes nothing, so it can run both before
    /// the support chunks exist and after the publication probe has registered them.
    /// </summary>
    public static class IxdeZaSkyPublicationReadiness
    {
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            public bool admissionAttempted;
            public bool publicationCompleted;
            public bool populatedInventoryComplete;
            public int targetCount;
            public int requiredCount;
            public int observedPopulatedCount;
            public Row[] rows;
        }

        /// <summary>x, y and z are chunk origins, multiples of 16.</summary>
        [Serializable]
        public sealed class Row
        {
            public int x;
            public int y;
            public int z;
            public bool target;
            public bool observedPopulated;
            public string expectedTargetHash;
        }

        public static string CaptureJson(VoxelPlayEnvironment env, string transitionJson)
        {
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration ||
                !ReferenceEquals(VoxelPlayEnvironment.instance, env) || env.world == null)
                throw new ArgumentException("Active disabled synchronous environment required.");
            var transition = JsonUtility.FromJson<IxdeZaSkyTransitionProbe.Report>(transitionJson);
            if (transition == null || transition.complete || !transition.allMatched ||
                transition.rows == null || transition.rows.Length == 0)
                throw new InvalidDataException("Verified transition corpus required.");

            var byCoordinate = new Dictionary<string, Row>(StringComparer.Ordinal);
            var report = new Report();
            foreach (var source in transition.rows)
            {
                if (source.kind == "rim-transition") continue;
                if (source.kind != "surface" && source.kind != "rim" || !source.matched || source.matchedCells != 4096 ||
                    source.x % 16 != 0 || source.y % 16 != 0 || source.z % 16 != 0 || string.IsNullOrEmpty(source.actualHash))
                    throw new InvalidDataException("Invalid sky publication coordinate.");
                for (var dz = -1; dz <= 1; dz++)
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    int x = checked(source.x + dx * 16), y = checked(source.y + dy * 16), z = checked(source.z + dz * 16);
                    var key = x + ":" + y + ":" + z;
                    if (!byCoordinate.TryGetValue(key, out var row)) byCoordinate.Add(key, row = new Row { x = x, y = y, z = z });
                    if (dx != 0 || dy != 0 || dz != 0) continue;
                    // A target listed twice must carry the same payload hash both times.
                    if (row.expectedTargetHash != null && row.expectedTargetHash != source.actualHash)
                        throw new InvalidDataException("Contradictory target expectedHash for duplicate target coordinate.");
                    if (!row.target) report.targetCount++;
                    row.target = true;
                    row.expectedTargetHash = source.actualHash;
                }
            }

            var rows = new List<Row>(byCoordinate.Values);
            // x, then z, then y: the order the publication probe registers its support chunks.
            rows.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z != b.z ? a.z.CompareTo(b.z) : a.y.CompareTo(b.y));
            foreach (var row in rows)
            {
                // Looked up without creation, so observing never adds a chunk to the pool.
                var chunk = env.GetChunk(new Vector3d(row.x + 8d, row.y + 8d, row.z + 8d), false);
                row.observedPopulated = chunk != null && chunk.isPopulated && chunk.voxels != null && chunk.voxels.Length == 4096;
                if (row.observedPopulated) report.observedPopulatedCount++;
            }
            report.requiredCount = rows.Count;
            report.populatedInventoryComplete = report.observedPopulatedCount == report.requiredCount;
            report.rows = rows.ToArray();
            return JsonUtility.ToJson(report, true);
        }
    }
}
