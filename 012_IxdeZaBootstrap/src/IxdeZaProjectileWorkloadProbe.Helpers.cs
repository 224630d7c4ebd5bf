using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaProjectileWorkloadProbe
    {
        // Each query traces SweepLength from the centre; the chunks it may read reach the sweep,
        // its radius and the largest authored voxel reach beyond it.
        private const double SweepLength = 12d, SweepRadius = .25d, AuthoredReach = 1d;
        private const int Warmup = 8, Samples = 48;
        private static readonly int[] QueriesPerBatch = { 1, 16, 64 };

        /// <summary>
        /// Prepares the natural chunks around the centre (the controller's, or the recorded one
        /// when given as "x,y,z"), then times query batches: the voxel query alone, and the world
        /// query with its outer physics for sweeps and blast exposure. A batch's time covers its
        /// capture and disposal. The finished report is handed to complete.
        /// </summary>
        private static IEnumerator<object> Measure(IxdeZaOfflineCompositionRoot root, Action<Report> complete, string recordedCenter)
        {
            var environment = root.Environment;
            var report = new Report
            {
                editor = Application.isEditor, unity = Application.unityVersion, processor = SystemInfo.processorType,
                pack = root.ActivePackId.ToString(), seed = environment.world.seed,
                controllerPosition = root.Controller.transform.position,
            };
            complete(report);
            report.replayedCenter = !string.IsNullOrEmpty(recordedCenter);
            report.position = report.replayedCenter ? ParseCenter(recordedCenter) : report.controllerPosition + Vector3.up * (float)IxdeZaTimedProjectileWorldQuery.LaunchHeight;
            double extent = SweepLength + SweepRadius + AuthoredReach;
            report.chunksBefore = InspectChunks(environment, report.position, extent);
            report.requestedChunks = report.chunksBefore.Length;
            var preparation = Stopwatch.StartNew();
            foreach (var chunk in report.chunksBefore)
            {
                // The centre of the origin voxel lies inside its chunk rather than on a boundary.
                var point = new VoxelPlay.Vector3d(chunk.origin.x + .5, chunk.origin.y + .5, chunk.origin.z + .5);
                environment.ChunkCheckArea(point, Vector3.zero, false);
                environment.GetChunk(point, true);
            }
            preparation.Stop();
            report.preparationMs = preparation.Elapsed.TotalMilliseconds;
            report.chunksPrepared = InspectChunks(environment, report.position, extent);
            yield return null;

            report.byteCounterSupported = ByteCounterWorks();
            var rows = new List<Row>();
            var center = new AbilityVector(report.position.x, report.position.y, report.position.z);
            using (var voxels = new VoxelPlay4ProjectileVoxelQuery(environment))
            using (var world = new IxdeZaTimedProjectileWorldQuery(environment, actor => null, (owner, target) => true))
            {
                foreach (var (paths, outer) in new[] { ("sweep", false), ("sweep", true), ("exposure", true) })
                foreach (int queries in QueriesPerBatch)
                {
                    var row = new Row { paths = paths, outer = outer, queriesPerBatch = queries, warmup = Warmup };
                    var times = new List<double>();
                    long bytes = 0;
                    for (int batchIndex = 0; batchIndex < Warmup + Samples; batchIndex++)
                    {
                        long allocated = GC.GetAllocatedBytesForCurrentThread();
                        long begin = Stopwatch.GetTimestamp();
                        IDisposable batch;
                        bool captured = outer ? world.TryBeginBatch(out batch) : voxels.TryBeginBatch(out batch);
                        if (captured)
                        {
                            using (batch)
                                for (int query = 0; query < queries; query++)
                                {
                                    var end = Direction(center, query, queries);
                                    bool answered, collided;
                                    if (paths == "exposure")
                                    {
                                        answered = world.TryGetBlastExposure(new EntityId(1), new EntityId(2), center, end, out bool exposed);
                                        collided = answered && !exposed;
                                    }
                                    else
                                    {
                                        TimedProjectileSweep hit;
                                        answered = outer ? world.TrySweep(new EntityId(1), center, end, SweepRadius, out hit) : voxels.TrySweep(center, end, SweepRadius, out hit);
                                        collided = answered && hit.Collided;
                                    }
                                    if (batchIndex < Warmup) continue;
                                    if (!answered) row.unavailable++;
                                    if (collided) row.collisions++;
                                }
                        }
                        double milliseconds = (Stopwatch.GetTimestamp() - begin) * 1000d / Stopwatch.Frequency;
                        long used = GC.GetAllocatedBytesForCurrentThread() - allocated;
                        // Batches live within one frame, so the next one starts on a new frame.
                        yield return null;
                        if (batchIndex < Warmup) continue;
                        if (!captured) { row.failedBatchCaptures++; continue; }
                        times.Add(milliseconds);
                        bytes += used;
                    }
                    row.samples = times.Count;
                    if (times.Count > 0)
                    {
                        double total = 0d;
                        foreach (double time in times) total += time;
                        times.Sort();
                        // p95 is the nearest rank: 48 samples give index 45.
                        row.meanMs = total / times.Count;
                        row.p95Ms = times[(int)Math.Ceiling(times.Count * .95) - 1];
                        row.maxMs = times[times.Count - 1];
                    }
                    row.bytesPerBatch = report.byteCounterSupported && times.Count > 0 ? (double)bytes / times.Count : -1d;
                    rows.Add(row);
                }
            }
            report.rows = rows.ToArray();
            report.chunksAfter = InspectChunks(environment, report.position, extent);
            report.finalPosition = root.Controller.transform.position;
            // Every prepared chunk must exist populated and every batch must have been captured,
            // or the timings do not describe the queries they name.
            foreach (var chunk in report.chunksPrepared)
                if (!chunk.exists || !chunk.populated) report.failure = "Prepared chunk at " + chunk.origin + " is not populated.";
            foreach (var row in report.rows)
                if (row.failedBatchCaptures > 0) report.failure = "Query batches could not be captured for " + row.paths + (row.outer ? " with outer physics." : ".");
            report.success = string.IsNullOrEmpty(report.failure);
        }

        /// <summary>
        /// An evenly spread fan of SweepLength segments from the centre: query i of n points along
        /// the golden-angle spiral over the sphere, so the same n always gives the same ends.
        /// </summary>
        private static AbilityVector Direction(AbilityVector center, int index, int count)
        {
            double y = 1d - 2d * (index + .5d) / count, ring = Math.Sqrt(1d - y * y), angle = index * Math.PI * (3d - Math.Sqrt(5d));
            return new AbilityVector(center.X + Math.Cos(angle) * ring * SweepLength, center.Y + y * SweepLength, center.Z + Math.Sin(angle) * ring * SweepLength);
        }

        /// <summary>The counter works when a known 64 KiB allocation shows in it.</summary>
        internal static bool ByteCounterWorks()
        {
            long before = GC.GetAllocatedBytesForCurrentThread();
            var probe = new byte[65536];
            GC.KeepAlive(probe);
            return GC.GetAllocatedBytesForCurrentThread() - before >= probe.Length;
        }

        internal static Vector3 ParseCenter(string text)
        {
            var parts = text.Split(',');
            if (parts.Length != 3) throw new FormatException("Recorded centre must be x,y,z.");
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
        }
    }
}
