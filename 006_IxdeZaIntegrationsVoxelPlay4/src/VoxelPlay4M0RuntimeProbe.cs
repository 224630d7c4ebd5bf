/*
 * Runs an opt-in Voxel Play smoke test that is switched on only when the probe command-line
 * argument is present, and otherwise disables itself in Awake. Awake finds the scene's
 * VoxelPlayEnvironment, decides whether the run is headless, applies server mode and an anchor
 * before the environment starts, and subscribes two counters to the chunk events. The Start
 * coroutine then passes through gates in order: environment initialized, forced chunks ready,
 * anchor chunk populated, a byte-exact raw chunk round trip and, on GPU runs only, an observed
 * render callback. Every exit goes through Complete. The _completed flag lets only the first call
 * write the JSON report, log a marker line and quit with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// macOS/headless runtime smoke test. Enabled only by
    /// --ixdeza-m0-probe. It intentionally avoids gameplay authority
    /// systems, networking, persistence, WEC rendering, physics, and Netcode.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-10000)]
    public sealed class VoxelPlay4M0RuntimeProbe : MonoBehaviour
    {
        private const string ProbeArgument = "--ixdeza-m0-probe";
        private const string HeadlessArgument = "--ixdeza-m0-headless";
        private const string ReportArgumentPrefix = "--ixdeza-m0-report=";
        private const string LogMarker = "IXDEZA_VP4_M0_PROBE";
        /// <summary>
        /// One shared budget for three waits in Start: initialization, forced chunks and
        /// anchor-chunk population all compare against the single deadline computed once at the
        /// start of Start.
        /// </summary>
        private const float InitializationTimeoutSeconds = 240f;
        /// <summary>
        /// A separate window that starts only after the redraw request, so time spent in the
        /// earlier waits does not shorten it.
        /// </summary>
        private const float RenderCallbackTimeoutSeconds = 15f;

        /// <summary>
        /// JsonUtility serializes public fields of [Serializable] classes, so every field here
        /// appears in the written JSON under its own name.
        /// </summary>
        [Serializable]
        private sealed class ProbeReport
        {
            public bool success;
            public string failure;
            public string unityVersion;
            public string applicationVersion;
            public string platform;
            public string operatingSystem;
            public string processorType;
            public int processorCount;
            public int systemMemoryMb;
            public string graphicsDevice;
            public string graphicsDeviceType;
            public int graphicsMemoryMb;
            public bool batchMode;
            public bool headless;
            public bool serverModeApplied;
            public string worldName;
            public bool environmentInitialized;
            public bool forcedChunksReady;
            /// <summary>
            /// Last value reported by IsForcedChunksReady, kept even on timeout so a failed report
            /// shows how far loading got.
            /// </summary>
            public float forcedChunkProgress;
            public bool chunkFound;
            public bool chunkPopulated;
            public bool rawRoundTripExact;
            /// <summary>
            /// Length of the first encoded payload, recorded before the comparison so it is present
            /// even when the round trip fails.
            /// </summary>
            public int rawPayloadBytes;
            public bool renderCallbackObserved;
            public int changedCallbackCount;
            public int renderCallbackCount;
            public int activeCameraCount;
            /// <summary>
            /// Wall-clock seconds from Awake to Complete, measured with realtimeSinceStartup so it
            /// is not affected by time scale.
            /// </summary>
            public double elapsedSeconds;
            /// <summary>
            /// Each *Start value is sampled in CreateInitialReport and its *End partner in
            /// Complete, so each pair brackets the whole probe.
            /// </summary>
            public long allocatedMemoryStart;
            public long allocatedMemoryEnd;
            public long reservedMemoryStart;
            public long reservedMemoryEnd;
            public long monoUsedMemoryStart;
            public long monoUsedMemoryEnd;
            public long managedMemoryStart;
            public long managedMemoryEnd;
            public string reportPath;
        }

        private VoxelPlay.VoxelPlayEnvironment _environment;
        private ProbeReport _report;
        /// <summary>
        /// Reference point for elapsedSeconds, taken in Awake before any waiting.
        /// </summary>
        private double _startedAt;
        private bool _probeEnabled;
        /// <summary>
        /// Makes Complete idempotent, and Start checks it so a failure reported in Awake stops the
        /// coroutine from running.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Both counters only increase, from event handlers, and are never reset. The render wait
        /// compares against a snapshot rather than zero.
        /// </summary>
        private int _changedCallbacks;
        private int _renderCallbacks;

        private void Awake()
        {
            if (!HasArgument(ProbeArgument))
            {
                // A disabled component does not get Start called, so no coroutine runs and no
                // report is written for ordinary launches.
                enabled = false;
                return;
            }

            _probeEnabled = true;
            // Keeps frames advancing while the player is unfocused, because every wait in Start
            // yields one frame at a time.
            Application.runInBackground = true;
            _startedAt = Time.realtimeSinceStartupAsDouble;
            // Includes inactive objects so an environment whose GameObject is not yet active is
            // still found.
            _environment = FindAnyObjectByType<VoxelPlay.VoxelPlayEnvironment>(
                FindObjectsInactive.Include);
            // A Null graphics device (for example a -nographics launch) counts as headless even
            // without the explicit argument.
            bool headless = HasArgument(HeadlessArgument) ||
                            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // The report is built before the environment check so even the not-found failure has
            // system and memory data to write.
            _report = CreateInitialReport(headless);
            if (_environment == null)
            {
                Complete(false, "VoxelPlayEnvironment was not found in the bootstrap scene.");
                return;
            }

            // Normal VP4 bootstrap production proves that serverMode must be set
            // before Awake enables or destroys the local client camera/controller.
            _environment.serverMode = headless;
            if (headless)
            {
                // In VP4, distanceAnchor is the chunk-producer origin rather than
                // only a camera. Moving it to the native root creates and populates
                // the root chunk without enabling or moving any client camera.
                _environment.distanceAnchor = transform;
                DisableClientPresentation();
            }

            // Subscribed only after serverMode and the anchor are set, so counts reflect the
            // configured mode.
            _environment.OnChunkChanged += OnChunkChanged;
            _environment.OnChunkRender += OnChunkRender;
        }

        private void OnDestroy()
        {
            if (_environment == null)
            {
                return;
            }

            _environment.OnChunkChanged -= OnChunkChanged;
            _environment.OnChunkRender -= OnChunkRender;
        }

        private void OnChunkChanged(VoxelPlay.VoxelChunk chunk)
        {
            _changedCallbacks++;
        }

        private void OnChunkRender(VoxelPlay.VoxelChunk chunk)
        {
            _renderCallbacks++;
        }

        private IEnumerator Start()
        {
            // Covers a disabled probe, a failure already reported in Awake, and a missing
            // environment.
            if (!_probeEnabled || _completed || _environment == null)
            {
                yield break;
            }

            float initializeDeadline =
                Time.realtimeSinceStartup + InitializationTimeoutSeconds;
            while (!_environment.initialized &&
                   Time.realtimeSinceStartup < initializeDeadline)
            {
                yield return null;
            }

            if (!_environment.initialized)
            {
                Complete(false, "Voxel Play initialization timed out.");
                yield break;
            }
            _report.environmentInitialized = true;

            float progress = 0f;
            // The ref argument receives a progress value on every poll. It is copied into the
            // report each frame so a timeout leaves the latest figure.
            while (!_environment.IsForcedChunksReady(ref progress) &&
                   Time.realtimeSinceStartup < initializeDeadline)
            {
                _report.forcedChunkProgress = progress;
                yield return null;
            }

            _report.forcedChunkProgress = progress;
            // Re-queried after the loop because the loop can end by timeout or by readiness, and
            // this call alone decides which one happened.
            _report.forcedChunksReady = _environment.IsForcedChunksReady(ref progress);
            _report.forcedChunkProgress = progress;
            if (!_report.forcedChunksReady)
            {
                Complete(false, "Forced chunks did not become ready before the timeout.");
                yield break;
            }

            // In headless runs the anchor is this probe's transform, set in Awake. Without any
            // anchor the probe checks the chunk at the world origin.
            VoxelPlay.Vector3d anchor = _environment.distanceAnchor != null
                ? new VoxelPlay.Vector3d(_environment.distanceAnchor.position)
                : VoxelPlay.Vector3d.zero;
            VoxelPlay.VoxelChunk chunk = _environment.GetChunk(anchor, true);
            // Re-fetches the chunk each frame, since it may be null at first or replaced until
            // population finishes.
            while ((chunk == null || !chunk.isPopulated) &&
                   Time.realtimeSinceStartup < initializeDeadline)
            {
                chunk = _environment.GetChunk(anchor, true);
                yield return null;
            }

            _report.chunkFound = chunk != null;
            _report.chunkPopulated = chunk != null && chunk.isPopulated;
            if (!_report.chunkPopulated)
            {
                Complete(false, "The anchor chunk was not populated before the timeout.");
                yield break;
            }

            try
            {
                // VP4 3.0.1 serializes chunk voxel, rotation, and biome planes.
                // The transient native buffer may contain unrelated bytes after
                // the returned length, so the probe captures the payload as a
                // managed array and round-trips only that exact `n` value.
                byte[] nativeBuffer = _environment.GetChunkRawBuffer(chunk, true, true);
                int firstLength = _environment.GetChunkRawData(chunk, nativeBuffer, true, true);
                if (firstLength <= 0)
                {
                    throw new InvalidOperationException(
                        "Voxel Play returned an empty native raw chunk payload.");
                }

                // Copies exactly firstLength bytes. For example, if the buffer holds 4096 bytes
                // and the call returns 1500, only those 1500 bytes are applied and compared.
                byte[] originalPayload = new byte[firstLength];
                Buffer.BlockCopy(nativeBuffer, 0, originalPayload, 0, firstLength);
                _environment.SetChunkRawData(
                    chunk,
                    originalPayload,
                    originalPayload.Length,
                    true,
                    true,
                    true);

                // A fresh buffer is requested for the second encode so the comparison reads newly
                // written bytes rather than the first payload.
                byte[] roundTripBuffer = _environment.GetChunkRawBuffer(chunk, true, true);
                int secondLength = _environment.GetChunkRawData(
                    chunk,
                    roundTripBuffer,
                    true,
                    true);
                _report.rawPayloadBytes = firstLength;
                // Exact only when the second encode has the same length and its first secondLength
                // bytes match the applied payload. Trailing bytes in roundTripBuffer are ignored.
                _report.rawRoundTripExact = secondLength == originalPayload.Length &&
                    BytesEqual(originalPayload, roundTripBuffer, secondLength);
                if (!_report.rawRoundTripExact)
                {
                    Complete(
                        false,
                        "The raw chunk encode/apply/encode round trip was not byte-exact.");
                    yield break;
                }
            }
            catch (Exception exception)
            {
                // Any exception from the encode or apply calls becomes a failed report that
                // carries the exception type name and message, instead of ending the coroutine
                // unreported.
                Complete(
                    false,
                    "Raw chunk round trip failed: " +
                    exception.GetType().Name + ": " + exception.Message);
                yield break;
            }

            // Headless uses WELL_IS_RUNNING_HEADLESS=1, so redraws mark
            // modifiedNotSeen but do not enter clientChunkQueue or present.
            // The GPU probe must observe OnChunkRender without that exception.
            int renderCallbacksBeforeRedraw = _renderCallbacks;
            _environment.ChunkRedraw(chunk, false, true, true, true);
            // Headless runs skip this wait and leave renderCallbackObserved false, so a headless
            // pass never depends on rendering.
            if (!_report.headless)
            {
                float renderDeadline =
                    Time.realtimeSinceStartup + RenderCallbackTimeoutSeconds;
                while (_renderCallbacks <= renderCallbacksBeforeRedraw &&
                       Time.realtimeSinceStartup < renderDeadline)
                {
                    yield return null;
                }

                _report.renderCallbackObserved =
                    _renderCallbacks > renderCallbacksBeforeRedraw;
                if (!_report.renderCallbackObserved)
                {
                    Complete(
                        false,
                        "A client redraw did not produce OnChunkRender before the timeout.");
                    yield break;
                }
            }

            Complete(true, string.Empty);
        }

        private void DisableClientPresentation()
        {
            // Every camera is disabled, inactive ones included, so nothing renders in server mode.
            // CountActiveCameras later records whether any came back.
            foreach (Camera candidate in FindObjectsByType<Camera>(
                         FindObjectsInactive.Include))
            {
                candidate.enabled = false;
            }

            foreach (VoxelPlay.VoxelPlayFirstPersonController controller in
                     FindObjectsByType<VoxelPlay.VoxelPlayFirstPersonController>(
                         FindObjectsInactive.Include))
            {
                // Deactivates the whole controller GameObject rather than only the component, so
                // its children are turned off as well.
                controller.gameObject.SetActive(false);
            }
        }

        private ProbeReport CreateInitialReport(bool headless)
        {
            // The report path is resolved once here, so arguments are read only at startup and
            // Complete writes to the path chosen in Awake.
            return new ProbeReport
            {
                unityVersion = Application.unityVersion,
                applicationVersion = Application.version,
                platform = Application.platform.ToString(),
                operatingSystem = SystemInfo.operatingSystem,
                processorType = SystemInfo.processorType,
                processorCount = SystemInfo.processorCount,
                systemMemoryMb = SystemInfo.systemMemorySize,
                graphicsDevice = SystemInfo.graphicsDeviceName,
                graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString(),
                graphicsMemoryMb = SystemInfo.graphicsMemorySize,
                batchMode = Application.isBatchMode,
                headless = headless,
                allocatedMemoryStart = Profiler.GetTotalAllocatedMemoryLong(),
                reservedMemoryStart = Profiler.GetTotalReservedMemoryLong(),
                monoUsedMemoryStart = Profiler.GetMonoUsedSizeLong(),
                managedMemoryStart = GC.GetTotalMemory(false),
                reportPath = GetReportPath(headless)
            };
        }

        private void Complete(bool success, string failure)
        {
            // Only the first outcome is kept. Later calls, such as from Start after a failure in
            // Awake, return at once.
            if (_completed)
            {
                return;
            }

            _completed = true;
            _report.success = success;
            // A null reason is stored as empty so the JSON and the log line never carry a null.
            _report.failure = failure ?? string.Empty;
            // Reads the environment's serverMode back rather than the headless flag, so the report
            // shows what the component actually holds.
            _report.serverModeApplied =
                _environment != null && _environment.serverMode;
            _report.worldName = _environment != null && _environment.world != null
                ? _environment.world.name
                : string.Empty;
            _report.activeCameraCount = CountActiveCameras();
            _report.changedCallbackCount = _changedCallbacks;
            _report.renderCallbackCount = _renderCallbacks;
            _report.elapsedSeconds =
                Time.realtimeSinceStartupAsDouble - _startedAt;
            _report.allocatedMemoryEnd = Profiler.GetTotalAllocatedMemoryLong();
            _report.reservedMemoryEnd = Profiler.GetTotalReservedMemoryLong();
            _report.monoUsedMemoryEnd = Profiler.GetMonoUsedSizeLong();
            _report.managedMemoryEnd = GC.GetTotalMemory(false);

            try
            {
                // GetDirectoryName yields null or empty for a bare root, so directory creation is
                // skipped in that case.
                string directory = Path.GetDirectoryName(_report.reportPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(
                    _report.reportPath,
                    JsonUtility.ToJson(_report, true));
            }
            catch (Exception exception)
            {
                // A report that cannot be written turns a pass into a failure. The log line still
                // names the intended path, and the reason carries the I/O error.
                _report.success = false;
                _report.failure = "Report write failed: " +
                                  exception.GetType().Name + ": " +
                                  exception.Message;
            }

            string status = _report.success ? "PASS" : "FAIL";
            // The line reads, for example, "IXDEZA_VP4_M0_PROBE FAIL report=<path>
            // reason=<text>". The fixed marker makes the outcome searchable in the player log.
            string line = LogMarker + " " + status +
                          " report=" + _report.reportPath;
            if (_report.success)
            {
                Debug.Log(line);
            }
            else
            {
                // Failures go to the error log with the reason appended, while a pass logs only
                // status and path.
                Debug.LogError(line + " reason=" + _report.failure);
            }

            // Exit code 0 means pass and 1 means fail, for scripted runs. In the Editor,
            // Application.Quit does nothing, so play mode continues.
            Application.Quit(_report.success ? 0 : 1);
        }

        private static int CountActiveCameras()
        {
            // Excludes inactive objects, and then also requires the component itself to be
            // enabled, so cameras turned off by DisableClientPresentation are not counted.
            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsInactive.Exclude);
            int count = 0;
            for (int i = 0; i < cameras.Length; i++)
            {
                if (cameras[i].enabled && cameras[i].gameObject.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        private static bool BytesEqual(byte[] expected, byte[] actual, int length)
        {
            // length must equal the whole expected array, while actual may be longer. For example,
            // expected has 1500 bytes, the buffer has 4096 and length is 1500: only the first 1500
            // bytes are compared.
            if (expected == null || actual == null || length != expected.Length ||
                actual.Length < length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (expected[i] != actual[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches whole arguments, ignoring case. A form with a value such as
        /// "--ixdeza-m0-probe=1" does not match.
        /// </summary>
        private static bool HasArgument(string expected)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string GetReportPath(bool headless)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // The first report argument with a non-blank value wins, and blank ones are
                // skipped. A relative value such as "--ixdeza-m0-report=out/r.json" resolves
                // against the current working directory.
                if (args[i].StartsWith(ReportArgumentPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string configured =
                        args[i].Substring(ReportArgumentPrefix.Length);
                    if (!string.IsNullOrWhiteSpace(configured))
                    {
                        // GetFullPath makes the report path absolute, so the log line shows the
                        // full location.
                        return Path.GetFullPath(configured);
                    }
                }
            }

            // Separate default names keep headless and client runs from overwriting each other
            // under persistentDataPath/IxdeZa/Probes.
            string fileName = headless
                ? "voxelplay4-m0-headless.json"
                : "voxelplay4-m0-client.json";
            // Application.persistentDataPath differs per platform and product, so the default
            // location is not shared between builds.
            return Path.Combine(
                Application.persistentDataPath,
                "IxdeZa",
                "Probes",
                fileName);
        }
    }
}
