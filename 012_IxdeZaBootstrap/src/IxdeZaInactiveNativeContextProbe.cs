/*
 * Runs a one-shot experiment in a player build. It waits for the offline game shell and starts a
 * fresh creative world. It then builds a second VoxelPlay environment on an inactive GameObject
 * and checks whether creating, initializing and disposing that environment disturbs the main
 * world. Install adds the component only when both environment variables are set. Start drives Run
 * step by step, catching its exceptions, then writes the JSON Report and requests exit. At each
 * phase, Snapshot turns main-environment and static state into sorted key=value strings, and
 * Observe compares them with the baseline, stopping at the first difference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Disposable experiment: creates an inactive second native terrain context
    /// next to a freshly prepared world and records whether any main or global
    /// observable changes while it is created, initialized and disposed.
    /// Runs only in a player build when both report and catalog paths are set.
    /// </summary>
    public sealed class IxdeZaInactiveNativeContextProbe : MonoBehaviour
    {
        /// <summary>
        /// Non-public members are included because most of the observed VoxelPlay state is private.
        /// </summary>
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// _path is the report file and _catalog the world catalog folder. Install sets both before
        /// Start runs.
        /// </summary>
        private string _path;
        private string _catalog;
        private Report _report;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Editor and batch mode are excluded, so the experiment only runs in a graphical
            // player.
            if (UnityEngine.Application.isEditor || UnityEngine.Application.isBatchMode)
            {
                return;
            }

            string reportPath = System.Environment.GetEnvironmentVariable("IXDEZA_INACTIVE_CONTEXT_REPORT");
            string catalogPath = System.Environment.GetEnvironmentVariable("IXDEZA_INACTIVE_CONTEXT_CATALOG");
            if (string.IsNullOrEmpty(reportPath) || string.IsNullOrEmpty(catalogPath))
            {
                return;
            }

            GameObject host = new GameObject("Disposable inactive native context experiment");
            IxdeZaInactiveNativeContextProbe probe = host.AddComponent<IxdeZaInactiveNativeContextProbe>();
            probe._path = reportPath;
            probe._catalog = catalogPath;
            // Keeps the probe and its coroutine alive across the scene loads the game shell
            // performs.
            DontDestroyOnLoad(host);
        }

        /// <summary>
        /// A yield cannot sit inside a try/catch, so Run is advanced by hand: only MoveNext is
        /// inside the try, and its yielded value is passed on to Unity outside it. Any exception
        /// ends the loop and is stored as the report's failure.
        /// </summary>
        private IEnumerator Start()
        {
            // Lets the experiment keep running when the window loses focus.
            UnityEngine.Application.runInBackground = true;
            _report = new Report { processId = System.Diagnostics.Process.GetCurrentProcess().Id };
            IEnumerator<object> routine = Run();
            while (true)
            {
                object current = null;
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                    if (moved)
                    {
                        current = routine.Current;
                    }
                }
                catch (Exception exception)
                {
                    _report.failure = exception.ToString();
                    break;
                }

                if (!moved)
                {
                    break;
                }

                yield return current;
            }

            routine.Dispose();
            try
            {
                // The report is written even after a failure, so a partial run still records what
                // was observed. Errors while writing are only logged.
                if (!Path.IsPathRooted(_path))
                {
                    throw new InvalidOperationException("Absolute report required.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonUtility.ToJson(_report, true));
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError(exception);
            }

            // Exit code 0 needs experimentCompleted and no failure. A rejection from Observe also
            // sets experimentCompleted, so it exits 0 too, with its reason kept in stopReason.
            IxdeZaApplicationExit.Request(
                _report.experimentCompleted && string.IsNullOrEmpty(_report.failure) ? 0 : 1);
        }

        private IEnumerator<object> Run()
        {
            // Requires an absolute catalog folder and a report file that do not exist yet. It also
            // requires a launch without an explicit launch switch, so that the shell starts in its
            // normal interactive state.
            if (!Path.IsPathRooted(_catalog)
                || Directory.Exists(_catalog)
                || File.Exists(_path)
                || IxdeZaLaunchGatePolicy.HasExplicitLaunch(System.Environment.GetCommandLineArgs()))
            {
                throw new InvalidOperationException("Fresh isolated catalog/report and ordinary graphics launch required.");
            }

            // A single 240-second budget covers every wait below.
            float deadline = Time.realtimeSinceStartup + 240f;
            IxdeZaOfflineCompositionRoot root = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (root != null && root.InteractiveLaunchShell != null)
                {
                    break;
                }

                yield return null;
            }

            // IsReady must still be false here, which confirms that no world was loaded before the
            // probe took over.
            if (root == null || root.IsReady || root.InteractiveLaunchShell == null)
            {
                throw new InvalidOperationException("Fresh shell unavailable.");
            }

            root.ConfigureInteractiveWorldCatalogForTests(_catalog);
            root.InteractiveLaunchShell.RequestNewWorld(
                "Disposable native context",
                default(IxdeZaBuiltInPack),
                WorldGameplayMode.Creative,
                true,
                default(ContentKey?));
            // HasGenerationWorkInProgress is non-public, so it is reached through reflection.
            // Readiness alone does not show that generation has finished.
            MethodInfo busy = typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress", InstanceFields);
            while (Time.realtimeSinceStartup < deadline
                && (!root.IsReady || (bool)busy.Invoke(root, null)))
            {
                yield return null;
            }

            if (!root.IsReady || (bool)busy.Invoke(root, null))
            {
                throw new InvalidOperationException("Readiness timeout.");
            }

            VoxelPlayEnvironment main = root.Environment;
            VoxelChunk sentinel = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                // The chunk at the player controller's position serves as the sentinel whose voxel
                // contents each snapshot hashes.
                sentinel = main.GetChunk((Vector3d)root.Controller.transform.position, false);
                if (sentinel != null && sentinel.voxels != null && sentinel.isPopulated)
                {
                    break;
                }

                yield return null;
            }

            if (sentinel == null || sentinel.voxels == null || !sentinel.isPopulated)
            {
                throw new InvalidOperationException("Populated main sentinel unavailable.");
            }

            // Disabling the root and the main environment stops their per-frame updates, so later
            // differences point to the candidate rather than to normal play. Waiting for the end
            // of the frame lets this take effect before the baseline is taken.
            root.enabled = false;
            main.enabled = false;
            yield return new WaitForEndOfFrame();
            string[] baseline = Snapshot(main, sentinel);
            // Comparing the baseline with itself records the starting state. The control snapshot
            // then shows whether taking a snapshot by itself changes anything.
            Observe("baseline", baseline, baseline);
            if (!Observe("control", Snapshot(main, sentinel), baseline))
            {
                yield break;
            }

            // The host is deactivated before any component is added, so Unity does not run Awake
            // or OnEnable on the new VoxelPlayEnvironment. The GUID makes its name unique.
            GameObject candidateHost = new GameObject("Inactive VP4 candidate " + Guid.NewGuid().ToString("N"));
            candidateHost.SetActive(false);
            GameObject candidateRoot = new GameObject("Unique inactive candidate root");
            candidateRoot.transform.SetParent(candidateHost.transform, false);
            VoxelPlayEnvironment candidate = candidateHost.AddComponent<VoxelPlayEnvironment>();
            candidate.worldRoot = candidateRoot.transform;
            // Instantiate clones the world definition and the terrain generator, so the candidate
            // does not share the main world's assets.
            candidate.world = Instantiate(main.world);
            VoxelPlayTerrainGenerator generator = Instantiate(main.world.terrainGenerator);
            candidate.world.terrainGenerator = generator;
            _report.generatorType = generator.GetType().FullName;
            if (!Observe("created-inactive", Snapshot(main, sentinel), baseline))
            {
                yield break;
            }

            // Initialize is where the generator can bind to an environment. Its private env and
            // world fields are read afterwards to see which context it chose.
            generator.Initialize();
            _report.candidateBoundToMain = ReferenceEquals(Read(generator, "env"), main);
            _report.candidateBoundToOwnContext = ReferenceEquals(Read(generator, "env"), candidate)
                && ReferenceEquals(Read(generator, "world"), candidate.world);
            if (!Observe("generator-initialized", Snapshot(main, sentinel), baseline))
            {
                yield break;
            }

            if (!_report.candidateBoundToOwnContext)
            {
                _report.stopReason = "Rejected: native generator did not bind to its inactive context. PaintChunk/parity intentionally not attempted.";
            }
            else
            {
                _report.stopReason = "Binding preflight passed; chunk generation/parity requires a separately bounded implementation.";
            }

            WorldDefinition candidateWorld = candidate.world;
            try
            {
                // A throw from DisposeAll is recorded instead of aborting, so the snapshot after
                // disposal still runs.
                candidate.DisposeAll(false);
            }
            catch (Exception exception)
            {
                _report.disposalError = exception.ToString();
            }

            _report.disposalObserved = true;
            if (!Observe("native-dispose", Snapshot(main, sentinel), baseline))
            {
                yield break;
            }

            // Destroy takes effect at the end of the frame, so one frame passes before the
            // disposed state is observed.
            Destroy(candidateHost);
            yield return null;
            if (!Observe("disposed-inactive", Snapshot(main, sentinel), baseline))
            {
                yield break;
            }

            if (!string.IsNullOrEmpty(_report.disposalError))
            {
                _report.stopReason = "Rejected: inactive native disposal threw; see disposalError. Generation/parity not established.";
            }

            // The cloned generator and world are assets rather than components of the host, so
            // they must be destroyed separately.
            Destroy(generator);
            Destroy(candidateWorld);
            _report.experimentCompleted = true;
        }

        private bool Observe(string phase, string[] state, string[] baseline)
        {
            // Because Snapshot sorts its keys, an unchanged key set lines up by index, and an
            // entry past the baseline's length counts as changed. changedFields holds the new
            // key=value strings.
            string[] changed = state
                .Where((value, index) => index >= baseline.Length || value != baseline[index])
                .ToArray();
            _report.observations.Add(new Observation { phase = phase, state = state, changedFields = changed });
            if (changed.Length == 0)
            {
                return true;
            }

            // Any change ends the run, since Run stops with yield break. experimentCompleted is
            // set so the report counts as finished.
            _report.stopReason = "Rejected: main/global observables changed during " + phase + ". No further candidate use or main-world save.";
            _report.experimentCompleted = true;
            return false;
        }

        private static object Read(object target, string name)
        {
            // Walks up the type chain with DeclaredOnly, because private fields of a base type are
            // not returned when the derived type is queried. At each level a field is preferred
            // over a property, and indexers are skipped.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, InstanceFields | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field.GetValue(target);
                }

                PropertyInfo property = type.GetProperty(name, InstanceFields | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(target);
                }
            }

            // A name found at no level throws, and Start records that as the failure.
            throw new MissingFieldException(target.GetType().FullName, name);
        }

        private static string Identity(object value)
        {
            if (value == null)
            {
                return "null";
            }

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            // 'is null' tests the real reference, while Unity's '==' also reports destroyed
            // objects as null, so the two checks separate plain values, destroyed objects and live
            // ones. Plain objects use RuntimeHelpers.GetHashCode, which ignores any overridden
            // GetHashCode, so the value changes only when the instance is replaced.
            if (unityObject is null)
            {
                return RuntimeHelpers.GetHashCode(value).ToString();
            }

            return unityObject == null ? "destroyed" : unityObject.GetEntityId().ToString();
        }

        private static string Describe(object value)
        {
            if (value == null)
            {
                return "null";
            }

            // Value types and strings are compared by content. Other values are compared by
            // identity plus an element count, taken from ICollection or a public Count property,
            // with 'n/a' when neither exists.
            if (value.GetType().IsValueType || value is string)
            {
                return value.ToString();
            }

            object count = value is ICollection collection
                ? (object)collection.Count
                : value.GetType().GetProperty("Count")?.GetValue(value);
            return Identity(value) + "/count=" + (count?.ToString() ?? "n/a");
        }

        private static string Digest(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Returns the SHA-256 hash as 64 uppercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            }
        }

        private static string[] Snapshot(VoxelPlayEnvironment main, VoxelChunk sentinel)
        {
            // The singleton entry reads the private static _instance of VoxelPlayEnvironment, so
            // replacing the global instance shows up as a change.
            SortedDictionary<string, string> state = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["singleton"] = Identity(typeof(VoxelPlayEnvironment).GetField("_instance", StaticFields).GetValue(null)),
                ["main"] = Identity(main),
                ["world"] = Identity(main.world),
                ["root"] = Identity(main.worldRoot),
                ["stage"] = VoxelPlayEnvironment.stage.ToString(),
            };
            // The 'R' format prints each component for round-trip, so tiny gravity changes are not
            // hidden by rounding.
            state["gravity"] = Physics.gravity.ToString("R");
            state["sentinel"] = Identity(sentinel);
            state["sentinelArray"] = Identity(sentinel == null ? null : sentinel.voxels);
            foreach (string name in new[]
            {
                "worldGeneration",
                "cachedChunks",
                "chunksPool",
                "heightMapCache",
                "waterLevel",
                "hasWater",
                "voxelDefinitions",
                "voxelDefinitionsCount",
            })
            {
                // Each named field is described through Read, so a name missing on the environment
                // throws.
                state[name] = Describe(Read(main, name));
            }

            state["rootChildren"] = main.worldRoot == null
                ? "null"
                : string.Join(",", main.worldRoot.Cast<Transform>().Select(child => child.GetEntityId()));
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    if (sentinel != null && sentinel.voxels != null)
                    {
                        // Each voxel is written field by field in a fixed order, so equal digests
                        // mean equal voxel data.
                        foreach (Voxel voxel in sentinel.voxels)
                        {
                            writer.Write(voxel.typeIndex);
                            writer.Write(voxel.opaque);
                            writer.Write(voxel.light);
                            writer.Write(voxel.torchLight);
                            writer.Write(voxel.red);
                            writer.Write(voxel.green);
                            writer.Write(voxel.blue);
                            writer.Write(voxel.GetFlags());
                        }
                    }
                }

                state["sentinelPayload"] = Digest(stream.ToArray());
            }

            // The static random table of WorldRand is recorded both by reference and by content,
            // with each float copied as its 4 raw bytes.
            float[] randomTable = (float[])typeof(WorldRand).GetField("rnd", StaticFields).GetValue(null);
            byte[] randomBytes = new byte[randomTable.Length * 4];
            Buffer.BlockCopy(randomTable, 0, randomBytes, 0, randomBytes.Length);
            state["randomTable"] = Identity(randomTable) + "/" + Digest(randomBytes);
            foreach (string typeName in new[] { "VoxelPlay.VoxelPlayFarChunksRenderer", "VoxelPlay.TextureTools" })
            {
                // Passing true to GetType makes a missing type throw. Constants and value-type
                // statics are skipped, so only reference-type statics are described.
                IEnumerable<FieldInfo> fields = typeof(VoxelPlayEnvironment).Assembly
                    .GetType(typeName, true)
                    .GetFields(StaticFields)
                    .Where(field => !field.IsLiteral && !field.FieldType.IsValueType);
                foreach (FieldInfo field in fields)
                {
                    state[typeName + "." + field.Name] = Describe(field.GetValue(null));
                }
            }

            // The output is ordered by key, which the index comparison in Observe relies on.
            return state.Select(pair => pair.Key + "=" + pair.Value).ToArray();
        }

        [Serializable]
        private sealed class Observation
        {
            public string phase;
            public string[] state;
            public string[] changedFields;
        }

        /// <summary>
        /// JsonUtility serializes the public fields of these [Serializable] classes, including the
        /// nested list of observations.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public bool experimentCompleted;
            public bool isolatedGenerationSupported;
            public bool generationCompared;
            public bool candidateBoundToMain;
            public bool candidateBoundToOwnContext;
            public bool disposalObserved;
            public string failure;
            public string stopReason;
            public string generatorType;
            public string disposalError;
            public int processId;
            public List<Observation> observations = new List<Observation>();
        }
    }
}
