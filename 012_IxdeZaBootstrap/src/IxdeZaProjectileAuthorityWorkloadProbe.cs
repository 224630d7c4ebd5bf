/*
 * A workload probe that runs only when the command line carries the report argument. In that case
 * it adds a persistent object whose Start coroutine checks its preconditions and waits up to 180
 * real seconds for the offline composition root to be ready. It then steps the Measure enumerator,
 * which hands back a Report through a callback, writes that report as indented JSON and requests
 * exit. The exit code is 0 only for a successful run with no failure. Report, Case and Metric
 * define the serialized shape. CountingQuery wraps the world query to count sweeps and exposures
 * and to time exposures. The remaining helpers total health, check conditions, convert timings,
 * read arguments and compute statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Same-process authority workload for the timed projectile rules. When started
    /// with the report argument it waits for the offline runtime, runs the workload
    /// and writes a JSON report before requesting application exit.
    /// </summary>
    public sealed partial class IxdeZaProjectileAuthorityWorkloadProbe : MonoBehaviour
    {
        /// <summary>
        /// Everything after the "=" is taken as the report path.
        /// </summary>
        private const string ReportPrefix = "--ixdeza-projectile-authority-report=";
        private string _path;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            string path = Argument(ReportPrefix);
            // An absent argument, or one with nothing after the "=", leaves the probe uninstalled.
            if (string.IsNullOrEmpty(path)) return;
            var hook = new GameObject("IxdeZa projectile authority workload");
            // Kept across scene loads so that waiting for the runtime is not interrupted.
            DontDestroyOnLoad(hook);
            hook.AddComponent<IxdeZaProjectileAuthorityWorkloadProbe>()._path = path;
        }

        private System.Collections.IEnumerator Start()
        {
            // Lets frames keep running while the player window is unfocused.
            UnityEngine.Application.runInBackground = true;
            var report = new Report();
            // Requires an absolute path, a non-blank persistence-base argument, and no network
            // launch. Otherwise only a failure report is written.
            if (!System.IO.Path.IsPathRooted(_path)
                || string.IsNullOrWhiteSpace(Argument("--ixdeza-persistence-base="))
                || IxdeZaNetworkLaunchOptions.IsRequested)
            {
                report.failure = "An absolute report path, isolated persistence base and offline launch are required.";
            }
            else
            {
                // Real time is used for the deadline, so it is unaffected by timeScale.
                float deadline = Time.realtimeSinceStartup + 180f;
                IxdeZaOfflineCompositionRoot root;
                do
                {
                    root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                    // Waits one frame at a time until the root is ready and both the controller
                    // and its character controller are enabled.
                    if (root != null && root.IsReady
                        && root.Controller != null && root.Controller.enabled
                        && root.Controller.characterController != null
                        && root.Controller.characterController.enabled) break;
                    yield return null;
                } while (Time.realtimeSinceStartup < deadline);
                // This post-wait check is looser than the loop's. It does not look at the
                // character controller, so Measure still runs if only that was missing at the
                // deadline.
                if (root == null || !root.IsReady || root.Controller == null
                    || !root.Controller.enabled)
                {
                    report.failure = "Offline runtime did not become ready.";
                }
                else
                {
                    // Measure replaces the report through this callback. The center argument may
                    // be null when it is absent.
                    var measurement = Measure(root,
                        value => report = value,
                        Argument("--ixdeza-projectile-workload-center="));
                    try
                    {
                        while (true)
                        {
                            bool hasNext;
                            // C# forbids yield return inside a try that has a catch, so MoveNext
                            // is wrapped on its own. An exception becomes the failure and ends
                            // stepping.
                            try { hasNext = measurement.MoveNext(); }
                            catch (Exception exception) { report.failure = exception.ToString(); break; }
                            if (!hasNext) break;
                            yield return measurement.Current;
                        }
                    }
                    finally { measurement.Dispose(); }
                }
            }
            // The report is written on every path, including precondition and readiness failures.
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path)));
                File.WriteAllText(_path, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                // A write failure cannot reach the file, but setting it here forces a nonzero exit
                // code.
                report.failure = exception.ToString();
                UnityEngine.Debug.LogError(exception);
            }
            // Returns 0 only when Measure marked success and no failure was recorded. Otherwise
            // returns 1.
            IxdeZaApplicationExit.Request(
                report.success && string.IsNullOrEmpty(report.failure) ? 0 : 1);
        }

        [Serializable] public sealed class Report
        {
            public bool success;
            public bool editor;
            public bool byteCounterSupported;
            public bool replayedCenter;
            public string schema = "ixdeza.projectile-authority-workload.v1";
            public string scope = "Isolated Core actors/inventories with active frozen content and prepared natural world queries. Accelerated logical ticks; motion samples include stopped fuse waiting. No synthetic actor colliders or NPC policy. Includes snapshot capture, authority clocks, validation/counters and batch capture/disposal. BlastOther is total minus measured exposure queries and capture, not an isolated Core profiler. Excludes fixture setup, target positioning, presentation/network and allocation-byte claims when calibration fails.";
            public string failure;
            public string pack;
            public string packHash;
            public string item;
            public string unity;
            public string processor;
            public int seed;
            public int preparedChunks;
            public int damage;
            public Vector3 position;
            public Vector3 controllerPosition;
            public double preparationMs;
            public double blastRadius;
            public double launchSpeed;
            public double gravity;
            public double collisionRadius;
            public uint fuseTicks;
            public uint cooldownTicks;
            public uint ticksPerSecond;
            public Case[] cases;
        }

        /// <summary>
        /// Results for one owner-and-target configuration, with counters plus timing metrics for
        /// each phase.
        /// </summary>
        [Serializable] public sealed class Case
        {
            public int owners;
            public int targets;
            public int samples;
            public int warmup;
            public int sweeps;
            public int exposures;
            public int damageRecords;
            public int actualDamage;
            public int stoppedBeforeFuse;
            public Metric launch;
            public Metric motion;
            public Metric blast;
            public Metric blastQueries;
            public Metric blastCapture;
            public Metric blastOther;
        }

        /// <summary>
        /// Timing summary in milliseconds. A bytesPerSample of −1 marks allocation counting as
        /// unsupported.
        /// </summary>
        [Serializable] public sealed class Metric
        {
            public int samples;
            public double meanMs;
            public double p95Ms;
            public double maxMs;
            public double bytesPerSample;
        }

        /// <summary>
        /// Wraps a world query and forwards every call unchanged. It counts sweeps and exposure
        /// queries, and times exposure queries only. The counters are public fields read by the
        /// caller.
        /// </summary>
        private sealed class CountingQuery : ITimedProjectileWorldQuery
        {
            private readonly ITimedProjectileWorldQuery _inner;
            public int sweeps;
            public int exposures;
            public long exposureTicks;
            public CountingQuery(ITimedProjectileWorldQuery inner) { _inner = inner; }
            public bool TrySweep(EntityId owner, AbilityVector from, AbilityVector to,
                double radius, out TimedProjectileSweep hit)
            {
                sweeps++;
                return _inner.TrySweep(owner, from, to, radius, out hit);
            }
            public bool TryGetBlastExposure(EntityId owner, EntityId target,
                AbilityVector from, AbilityVector to, out bool exposed)
            {
                exposures++;
                long begin = Stopwatch.GetTimestamp();
                bool result = _inner.TryGetBlastExposure(owner, target, from, to, out exposed);
                // Accumulates raw Stopwatch ticks. Dividing by Stopwatch.Frequency converts them
                // to seconds.
                exposureTicks += Stopwatch.GetTimestamp() - begin;
                return result;
            }
        }

        /// <summary>
        /// Sums each listed actor's health resource into a long, so many large values cannot
        /// overflow an int.
        /// </summary>
        private static long TotalHealth(AbilityAuthority actors, EntityId[] ids, ContentHandle health)
        {
            long total = 0L;
            foreach (EntityId id in ids)
            {
                actors.TryGetActor(id, out AbilityActorRuntimeSnapshot actor);
                actor.TryGetResource(health, out int value);
                total += value;
            }
            return total;
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        private static double Milliseconds(long begin)
        {
            // Example: 2,000,000 ticks at a frequency of 10,000,000 gives 200 ms.
            return (Stopwatch.GetTimestamp() - begin) * 1000d / Stopwatch.Frequency;
        }

        private static string Argument(string prefix)
        {
            foreach (string value in Environment.GetCommandLineArgs())
            {
                // The first argument starting with the prefix wins, using an ordinal comparison.
                if (value.StartsWith(prefix, StringComparison.Ordinal)) return value.Substring(prefix.Length);
            }
            return null;
        }

        private static Metric Statistics(List<double> values, long bytes, bool supported)
        {
            double total = 0d;
            foreach (double value in values) total += value;
            // Sorts the caller's list in place so the percentile and maximum can be read by index.
            values.Sort();
            return new Metric
            {
                samples = values.Count,
                meanMs = total / values.Count,
                p95Ms = values[(int)Math.Ceiling(values.Count * 0.95) - 1],
                maxMs = values[values.Count - 1],
                bytesPerSample = supported ? (double)bytes / values.Count : -1d,
            };
        }
    }
}
