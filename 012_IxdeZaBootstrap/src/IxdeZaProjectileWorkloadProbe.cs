/*
 * Runs an offline query-timing harness only when launched with the workload report argument.
 * Install creates a persistent host whose Start coroutine checks launch options, waits up to 180
 * seconds for the offline composition root and its controller, then steps the Measure enumerator,
 * which hands back the report through a callback. The report is then written as indented JSON to
 * the given path and the application is asked to exit with 0 on success or 1 otherwise.
 * InspectChunks records, for a grid of 16-unit chunk origins around a point, whether each chunk
 * exists and is populated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Engine-backed offline measurement only. It issues existing atomic queries and never drives Core authority.</summary>
    public sealed partial class IxdeZaProjectileWorkloadProbe : MonoBehaviour
    {
        /// <summary>
        /// Having this argument enables the probe; its value is the report path.
        /// </summary>
        private const string ReportPrefix = "--ixdeza-projectile-workload-report=";
        /// <summary>
        /// JsonUtility serializes the public fields of this class and its nested types.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string schema = "ixdeza.projectile-query-workload.v3";
            public string scope = "Offline query batches on explicitly prepared natural chunks at spawn or a recorded center. No controller teleport. Preparation measured separately. Batch timing includes capture/disposal and optionally outer physics. Excludes Core authority, projectile lifecycle, presentation and network. Not a concurrent projectile capacity gate.";
            /// <summary>
            /// success starts false; the exit code is 0 only if a report from the Measure callback
            /// sets it and leaves failure empty.
            /// </summary>
            public bool success, editor, byteCounterSupported, replayedCenter;
            public string failure;
            public string pack, unity, processor;
            public int seed;
            public int requestedChunks;
            public double preparationMs;
            public Vector3 position, controllerPosition, finalPosition;
            public Row[] rows;
            public ChunkState[] chunksBefore, chunksPrepared, chunksAfter;
        }
        [Serializable] public sealed class ChunkState { public Vector3 origin; public bool exists, populated; }
        [Serializable] public sealed class Row { public string paths; public bool outer; public int queriesPerBatch, samples, warmup, unavailable, collisions, failedBatchCaptures; public double meanMs, p95Ms, maxMs, bytesPerBatch; }
        private string _reportPath;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            var report = Argument(ReportPrefix);
            if (string.IsNullOrEmpty(report)) return;
            var host = new GameObject("IxdeZa projectile workload probe");
            // Keeps the probe alive across scene loads so the coroutine can finish.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaProjectileWorkloadProbe>()._reportPath = report;
        }
        private IEnumerator Start()
        {
            Application.runInBackground = true;
            var report = new Report();
            // Needs a rooted report path, a non-blank persistence base argument and no network
            // launch; any failing condition skips measurement.
            if (!Path.IsPathRooted(_reportPath) || string.IsNullOrWhiteSpace(Argument("--ixdeza-persistence-base=")) || IxdeZaNetworkLaunchOptions.IsRequested)
                report.failure = "Probe requires an absolute report path, an explicit isolated persistence base and offline launch.";
            else
            {
                // Polls once per frame against real time, so the 180 s limit holds regardless of
                // timeScale.
                var deadline = Time.realtimeSinceStartup + 180;
                IxdeZaOfflineCompositionRoot root;
                do
                {
                    root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                    if (root != null && root.IsReady && root.Controller != null && root.Controller.enabled && root.Controller.characterController != null && root.Controller.characterController.enabled) break;
                    yield return null;
                }
                while (Time.realtimeSinceStartup < deadline);
                if (root == null || !root.IsReady || root.Controller == null || !root.Controller.enabled) report.failure = "Offline runtime/controller did not become ready within 180 seconds.";
                else
                {
                    // The callback replaces the whole report, so later failures are recorded on
                    // Measure's report object.
                    using (var run = Measure(root, value => report = value, Argument("--ixdeza-projectile-workload-center=")))
                    {
                        while (true)
                        {
                            bool moved;
                            // MoveNext sits in try/catch because C# forbids yield return inside a
                            // try with a catch; stepping by hand turns a thrown exception into
                            // report.failure and ends the loop, and the using disposes the
                            // enumerator.
                            try { moved = run.MoveNext(); }
                            catch (Exception exception) { report.failure = exception.ToString(); break; }
                            if (!moved) break;
                            yield return run.Current;
                        }
                    }
                }
            }
            try
            {
                var path = Path.GetFullPath(_reportPath);
                // CreateDirectory makes any missing parent folders of the rooted path.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception) { report.failure = exception.ToString(); Debug.LogError(exception); }
            IxdeZaApplicationExit.Request(report.success && string.IsNullOrEmpty(report.failure) ? 0 : 1);
        }
        private static string Argument(string prefix)
        {
            // The first argument with the prefix wins, compared ordinally; returns null when
            // absent and an empty string when nothing follows the prefix.
            foreach (var value in Environment.GetCommandLineArgs()) if (value.StartsWith(prefix, StringComparison.Ordinal)) return value.Substring(prefix.Length);
            return null;
        }
        private static ChunkState[] InspectChunks(VoxelPlay.VoxelPlayEnvironment environment, Vector3 center, double extent)
        {
            var chunks = new List<ChunkState>();
            var size = 16;
            // Extents above 32 throw, keeping the grid bounded.
            if (extent > 32d) throw new InvalidOperationException("Authored reach exceeds this bounded workload fixture.");
            // Origins snap down to multiples of 16, with y starting 8 lower; for center.x = 5 and
            // extent 20, x starts at floor(-15/16)*16 = -16 and visits -16, 0, 16.
            for (var y = (int)Math.Floor((center.y - extent - 8d) / size) * size; y <= center.y + extent; y += size)
                for (var z = (int)Math.Floor((center.z - extent) / size) * size; z <= center.z + extent; z += size)
                    for (var x = (int)Math.Floor((center.x - extent) / size) * size; x <= center.x + extent; x += size)
                    {
                        // Samples half a unit inside each origin; a missing chunk gives exists and
                        // populated both false.
                        var found = environment.GetVoxelIndex(new VoxelPlay.Vector3d(x + .5, y + .5, z + .5), out VoxelPlay.VoxelChunk chunk, out int voxelIndex, false);
                        chunks.Add(new ChunkState
                        {
                            origin = new Vector3(x, y, z),
                            exists = found && chunk != null,
                            populated = found && chunk != null && chunk.isPopulated,
                        });
                    }
            return chunks.ToArray();
        }
    }
}
