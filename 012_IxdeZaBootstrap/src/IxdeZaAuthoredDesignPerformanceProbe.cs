/*
 * Runs one automated performance measurement of authored voxel designs in a freshly created
 * offline world, writes a JSON report and a per-frame CSV, and then requests process exit. Install
 * adds the probe only when a report argument is given. Start fills the Report with machine and
 * launch details, steps Run frame by frame, and turns any exception into a failed report. Run
 * checks the arguments and the runtime world identity, flies the controller along a fixed corridor
 * and back while storing one Frame per frame, then hands the stored frames to Summarize and
 * WriteCsv. Whether it succeeds or fails, Run puts the controller and camera back where they were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Starts a real offline world through the in-process handoff, measures one fixed authored-route
    /// corridor, and exits. The route is shared by on/off entries; catalog and world identity remain
    /// caller-supplied and stable.
    /// </summary>
    public sealed class IxdeZaAuthoredDesignPerformanceProbe : MonoBehaviour
    {
        /// <summary>
        /// Every option has the form "--ixdeza-authored-perf-&lt;name&gt;=&lt;value&gt;". The names
        /// read here are report, designs, world-id and catalog.
        /// </summary>
        private const string Prefix = "--ixdeza-authored-perf-";
        /// <summary>
        /// Sets the size of the preallocated Frame array. Over the 35-second route, an average
        /// above about 3745 frames per second (131072 / 35) would fill it, and Run then throws.
        /// </summary>
        private const int MaximumFrames = 131072;
        /// <summary>
        /// The corridor covers 160 cells along x. The ground-height table therefore holds 161
        /// entries, so interpolation at the far end still has an upper neighbour.
        /// </summary>
        private const int RouteCells = 160;
        /// <summary>
        /// Together with RouteOriginZ, fixes the corridor from x = 504 to x = 664 along z = 48. The
        /// probe moves along z = 48.5, the middle of that cell row.
        /// </summary>
        private const int RouteOriginX = 504;
        private const int RouteOriginZ = 48;
        /// <summary>
        /// The route has three phases: phase 0 idles at the origin for 5 s, phase 1 runs outbound
        /// for 15 s, and phase 2 returns for 15 s. That is 35 s of real time in total.
        /// </summary>
        private const float IdleSeconds = 5f;
        private const float LegSeconds = 15f;
        /// <summary>
        /// Each calibration round allocates this many bytes. The recorder must then report at least
        /// 0.9 × 8192 = 7372.8 extra bytes for that round to pass.
        /// </summary>
        private const int CalibrationPayloadBytes = 8192;

        /// <summary>
        /// Holds one sample, taken just after the frame that followed a route move. When a reading
        /// is unavailable, time and byte fields hold -1 and call counts hold 0.
        /// </summary>
        private struct Frame
        {
            public int index;
            /// <summary>
            /// Phase numbers: 0 is idle, 1 is outbound (cold) and 2 is return (warm).
            /// </summary>
            public int phase;
            public double elapsed;
            public double deltaMs;
            public float x;
            public float y;
            public float z;
            public int chunksCreated;
            public int chunksUsed;
            public int nearQueue;
            public int meshQueue;
            public int renderQueue;
            public long managedBytes;
            public long unityAllocatedBytes;
            public long workingSetBytes;
            public long gcAllocatedBytes;
            /// <summary>
            /// The recorder's last value converted from nanoseconds to milliseconds. It is -1 when
            /// the recorder is invalid, empty, or not timed in nanoseconds.
            /// </summary>
            public double planChunkMs;
            public double admissionMs;
            public double addDetailMs;
            public long planCalls;
            public long admissionCalls;
            public long detailCalls;
            public double terrainPaintMs;
            public double layeredPaintMs;
            public long terrainPaintCalls;
            public long layeredPaintCalls;
        }

        /// <summary>
        /// Aggregates the frames of a single phase. Peaks are running maxima. Marker times are
        /// summed only over nonnegative samples, and call counts are summed as they are.
        /// </summary>
        [Serializable] private sealed class Summary
        {
            public string phase;
            public int sampleCount;
            /// <summary>
            /// Frame-time percentiles use nearest rank over the sorted deltaMs values; see
            /// Percentile.
            /// </summary>
            public double p50Ms;
            public double p95Ms;
            public double p99Ms;
            public double maxMs;
            public long peakManagedBytes;
            public long peakUnityAllocatedBytes;
            public long peakWorkingSetBytes;
            public int peakChunksCreated;
            public int peakChunksUsed;
            public int peakNearQueue;
            public int peakMeshQueue;
            public int peakRenderQueue;
            public double planChunkInclusiveMs;
            public double admissionInclusiveMs;
            public double addDetailInclusiveMs;
            public double meshCpuMs;
            public double terrainPaintInclusiveMs;
            public double layeredPaintInclusiveMs;
            /// <summary>
            /// Summarize always sets this to false and sets meshCpuMs to -1.
            /// </summary>
            public bool meshCpuAvailable;
            public long planChunkCalls;
            public long admissionCalls;
            public long addDetailCalls;
            public long terrainPaintCalls;
            public long layeredPaintCalls;
        }

        /// <summary>
        /// JsonUtility writes this class to JSON, so every reported value is a public field. The
        /// nested Summary class is marked Serializable so the summaries array is written too.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public bool success;
            public bool recorderValid;
            public bool allocationCalibrated;
            public bool requestedDesignsEnabled;
            public bool actualProfilePresent;
            public bool planRecorderValid;
            public bool admissionRecorderValid;
            public bool detailRecorderValid;
            public bool terrainPaintRecorderValid;
            public bool layeredPaintRecorderValid;
            public string failure;
            public string unity;
            public string phase;
            public string cpu;
            public string gpu;
            public string graphicsApi;
            public string allocationUnit;
            public string requestedWorldId;
            public string actualWorldId;
            public string packId;
            public string packSetHash;
            public string profileIdentity;
            public string profileDigests;
            public string catalogPath;
            public string executablePath;
            public string planRecorderUnit;
            public string admissionRecorderUnit;
            public string detailRecorderUnit;
            public string measurementNotes;
            public string terrainPaintRecorderUnit;
            public string layeredPaintRecorderUnit;
            public uint actualSeed;
            public uint expectedSeed;
            public int processId;
            public int width;
            public int height;
            public int vSyncCount;
            public int targetFrameRate;
            public int calibrationPayloadBytes;
            /// <summary>
            /// These arrays hold one raw recorder reading per calibration round, three rounds in
            /// all. An entry is -1 when the recorder gave no value.
            /// </summary>
            public long[] calibrationControlRaw;
            public long[] calibrationInjectedRaw;
            public long authoredWritesBefore;
            public long authoredWritesAfter;
            public long authoredWritesDelta;
            public Summary[] summaries;
            /// <summary>
            /// The route constants are copied in here so every report records the corridor and
            /// capacity it ran with.
            /// </summary>
            public int frameCapacity = MaximumFrames;
            public int routeOriginX = RouteOriginX;
            public int routeOriginZ = RouteOriginZ;
            public int routeCells = RouteCells;
        }
        /// <summary>
        /// This returns the text after "=" of the first argument with the exact, case-sensitive
        /// prefix, or null if there is none. For example, "--ixdeza-authored-perf-designs=on"
        /// gives "on".
        /// </summary>
        private static string Argument(string name)
        {
            string prefix = Prefix + name + "=";
            return Environment.GetCommandLineArgs()
                .FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal))?
                .Substring(prefix.Length);
        }

        /// <summary>
        /// Runs after the first scene loads and does nothing without a report argument, so ordinary
        /// launches never create the probe. DontDestroyOnLoad keeps the probe object alive if
        /// scenes change while the world starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (string.IsNullOrEmpty(Argument("report"))) return;
            GameObject owner = new GameObject("IxdeZa authored design performance probe");
            DontDestroyOnLoad(owner);
            owner.AddComponent<IxdeZaAuthoredDesignPerformanceProbe>();
        }

        /// <summary>
        /// Steps Run by hand instead of yielding it directly. C# does not allow yield return inside
        /// a try that has a catch, so MoveNext sits in its own try while the yield happens outside
        /// it.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // Running in the background keeps measurement going when the window loses focus.
            // Setting vSyncCount to 0 and targetFrameRate to -1 removes the frame cap, so frame
            // deltas reflect the work done.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            string reportPath = Argument("report");
            // The report is filled before Run starts, so a failed run still records the machine,
            // the requested mode and the paths.
            Report report = new Report
            {
                phase = "cold-and-warm-traversal",
                measurementNotes =
                    "Fixed diagnostic corridor is shared by on/off runs. Route ground heights are precomputed before timing; route chunk traversal is cold while terrain height-map sampling is prewarmed. Marker intervals are inclusive and may nest; do not add them as disjoint costs. Terrain paint markers include native paint and owned local projection overhead. Nonpositive process working-set readings are unavailable (-1). Mesh CPU timing is unavailable because no owned mesh marker is installed.",
                requestedDesignsEnabled = string.Equals(Argument("designs"), "on", StringComparison.Ordinal),
                requestedWorldId = Argument("world-id"), catalogPath = Argument("catalog"),
                processId = Process.GetCurrentProcess().Id, unity = Application.unityVersion, cpu = SystemInfo.processorType,
                gpu = SystemInfo.graphicsDeviceName, graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
                width = Screen.width, height = Screen.height, vSyncCount = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate, calibrationPayloadBytes = CalibrationPayloadBytes,
                calibrationControlRaw = new long[3], calibrationInjectedRaw = new long[3]
            };
            // Becomes true only when Run reaches its end without throwing.
            bool success = false;
            System.Collections.Generic.IEnumerator<object> work = Run(report);
            try
            {
                while (true)
                {
                    object pause;
                    bool hasNext;
                    // An exception from Run is stored as text in report.failure and stops the
                    // loop. The report is still written afterwards.
                    try { hasNext = work.MoveNext(); pause = hasNext ? work.Current : null; }
                    catch (Exception exception) { report.failure = exception.ToString(); break; }
                    if (!hasNext) { success = true; break; }
                    // Passes Run's pause objects, either null or WaitForSecondsRealtime, on to
                    // Unity's coroutine scheduler.
                    yield return pause;
                }
            }
            finally { work.Dispose(); }
            report.success = success;
            try
            {
                // A relative report path makes the write fail here, which marks the report as
                // unsuccessful.
                if (!Path.IsPathRooted(reportPath)) throw new InvalidOperationException("Absolute report path required.");
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
                File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                // A write failure is appended to any earlier failure text, and success is forced
                // to false.
                report.success = false;
                report.failure += exception;
            }
            yield return null;
            // The exit code is 0 only when Run completed and the report was written; otherwise it
            // is 1.
            IxdeZaApplicationExit.Request(report.success ? 0 : 1);
        }

        /// <summary>
        /// Performs all checks and measurement. Every precondition failure throws, and Start
        /// records it. Control pauses only at the yields, so frames advance exactly where this
        /// method yields.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> Run(Report report)
        {
            // Arguments are read again and checked here, so a bad launch fails inside Start's
            // catch and still produces a report.
            string reportPath = Argument("report"); string catalogPath = Argument("catalog");
            string worldId = Argument("world-id"); string requestedDesigns = Argument("designs");
            if (!Path.IsPathRooted(reportPath) || !Path.IsPathRooted(catalogPath))
                throw new InvalidOperationException("Absolute report and isolated catalog paths are required.");
            if (requestedDesigns != "on" && requestedDesigns != "off")
                throw new InvalidOperationException("Design mode must be on or off.");
            // The world ID must parse as a GUID and must not be Guid.Empty.
            if (!Guid.TryParse(worldId, out Guid guid) || guid == Guid.Empty)
                throw new InvalidOperationException("A nonempty deterministic world ID is required.");
            // The probe refuses to run if an explicit launch or a network mode was requested on
            // the command line.
            if (IxdeZaLaunchGatePolicy.HasExplicitLaunch(Environment.GetCommandLineArgs()) ||
                IxdeZaNetworkLaunchOptions.IsRequested)
                throw new InvalidOperationException("Performance fixture requires a normal offline graphics launch.");
            // The catalog at the given path must have no entries, so the new world is the only one
            // it holds.
            IxdeZaOfflineWorldCatalog emptyCatalog = new IxdeZaOfflineWorldCatalog(catalogPath);
            if (emptyCatalog.ReadEntries().Count != 0)
                throw new InvalidOperationException("Performance fixture requires a fresh isolated catalog.");
            // A single 240-second real-time budget covers both the wait for the shell and the wait
            // for world generation.
            float deadline = Time.realtimeSinceStartup + 240f;
            IxdeZaOfflineCompositionRoot shell = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Polls once per frame until the composition root and its interactive launch shell
                // both exist.
                shell = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (shell != null && shell.InteractiveLaunchShell != null) break;
                yield return null;
            }
            // If IsReady is already true, a world is active, and the probe will not measure it.
            if (shell == null || shell.InteractiveLaunchShell == null || shell.IsReady)
                throw new InvalidOperationException("Interactive launch shell unavailable or already active.");
            // The catalog path and GUID are set before the new-world request, so the world created
            // by that request takes this identity.
            shell.ConfigureDeterministicCatalogForProbe(catalogPath, guid);
            shell.InteractiveLaunchShell.RequestNewWorld(
                "Authored design performance", IxdeZaBuiltInPack.Survival, WorldGameplayMode.Survival,
                true, null);
            // The private generation-busy query is found by name. If it cannot be found,
            // MissingMethodException stops the run before anything is measured.
            MethodInfo generationBusy = typeof(IxdeZaOfflineCompositionRoot).GetMethod(
                "HasGenerationWorkInProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            if (generationBusy == null) throw new MissingMethodException("Generation completion query unavailable.");
            // Waits until the shell is ready and no generation work remains, or until the shared
            // deadline passes. The check after the loop tells these two outcomes apart.
            while (Time.realtimeSinceStartup < deadline &&
                (!shell.IsReady || (bool)generationBusy.Invoke(shell, null))) yield return null;
            if (!shell.IsReady || (bool)generationBusy.Invoke(shell, null) || shell.Controller == null)
                throw new InvalidOperationException("New world did not become ready: " + shell.StatusMessage);
            // The runtime world ID is read from a private field. The measuring loop rereads it
            // every frame and compares it with this value.
            WorldId runtimeWorldId = (WorldId)typeof(IxdeZaOfflineCompositionRoot)
                .GetField("_identityWorldId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell);
            report.actualWorldId = runtimeWorldId.ToString();
            // The expected seed comes from the requested GUID. The actual seed comes from the live
            // world definition.
            report.expectedSeed = IxdeZaWorldSelection.DeriveWorldSeed(new WorldId(guid));
            report.actualSeed = (uint)shell.Environment.world.seed;
            report.packId = shell.ActivePackId.Value; report.packSetHash = shell.ActivePackSetHash.ToString();
            // SingleOrDefault throws if more than one generator of this type is registered, so at
            // most one authored profile is measured.
            VoxelAuthoredDesignGenerator profile = shell.Environment.world.detailGenerators
                .OfType<VoxelAuthoredDesignGenerator>().SingleOrDefault();
            report.actualProfilePresent = profile != null;
            report.profileIdentity = "";
            report.profileDigests = "";
            if (profile != null)
            {
                // Rebuilds a profile from the live planner's rules with RootedInPackStandard
                // admission to obtain its ConfigIdentity. The digests are written as "key=digest"
                // pairs joined by ";".
                VoxelAuthoredDesignPlanner planner = (VoxelAuthoredDesignPlanner)typeof(VoxelAuthoredDesignGenerator)
                    .GetField("_planner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(profile);
                VoxelAuthoredDesignProfile identity = new VoxelAuthoredDesignProfile(planner.Rules.Select(rule =>
                    new VoxelAuthoredDesignRegistration(rule.DesignKey, rule.ExpectedDigest, rule.Document,
                    rule.BiomeKeys, rule.Density, rule.QuarterTurns, rule.Foundation, rule.Fit,
                    rule.CarveIncludedAir, VoxelAuthoredTreeAdmissionMode.RootedInPackStandard)));
                report.profileIdentity = identity.ConfigIdentity;
                report.profileDigests = string.Join(";", planner.Rules.Select(rule => rule.DesignKey.Value + "=" + rule.ExpectedDigest));
            }
            // The world ID and seed must both match the values derived from the requested GUID.
            if (report.actualWorldId != new WorldId(guid).ToString() || report.actualSeed != report.expectedSeed)
                throw new InvalidOperationException("Deterministic world identity/seed mismatch.");
            // designs=on requires an active authored generator, and designs=off requires that
            // there is none.
            if (report.requestedDesignsEnabled != report.actualProfilePresent)
                throw new InvalidOperationException("Requested authored profile presence did not match the activated runtime.");

            VoxelPlayEnvironment environment = shell.Environment; WorldDefinition world = environment.world;
            ContentKey dimension = shell.ActiveDimension; VoxelPlayFirstPersonController controller = shell.Controller;
            if (environment == null || environment.cameraMain == null || controller.characterController == null)
                throw new InvalidOperationException("World, camera, or controller is unavailable.");
            // The original position, camera offset, enabled flag and flying flag are saved here
            // and restored in the finally block below.
            Vector3 originalPosition = controller.transform.position;
            Transform camera = environment.cameraMain.transform;
            // The camera keeps the same offset from the controller at every route point.
            Vector3 cameraOffset = camera.position - originalPosition;
            bool originalEnabled = controller.enabled; bool originalFlying = controller.isFlying;
            // With the controller disabled, its own Update does not run, and the probe sets
            // positions directly.
            controller.enabled = false; controller.isFlying = true;

            // Ground heights are sampled once, before timing starts, each raised by 4. The route
            // therefore does no terrain queries while it is being measured.
            float[] routeGround = new float[RouteCells + 1];
            int originX = RouteOriginX; int originZ = RouteOriginZ;
            for (int offset = 0; offset <= RouteCells; offset++)
                routeGround[offset] = environment.GetTerrainInfo(originX + offset, originZ).groundLevel + 4f;

            // The frame-rate settings are applied again after world start, so the reported values
            // are the ones in force during measurement.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            report.vSyncCount = QualitySettings.vSyncCount;
            report.targetFrameRate = Application.targetFrameRate;
            // Each recorder keeps one sample, so LastValue and GetSample(0) give the most recent
            // frame. An invalid recorder is noted in the report but does not stop the run.
            using (ProfilerRecorder managedAllocation = ProfilerRecorder.StartNew(
                ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default))
            using (ProfilerRecorder planRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Scripts, "IxdeZa.AuthoredDesign.PlanChunk", 1,
                ProfilerRecorderOptions.Default))
            using (ProfilerRecorder admissionRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Scripts, "IxdeZa.AuthoredDesign.Admission", 1,
                ProfilerRecorderOptions.Default))
            using (ProfilerRecorder detailRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Scripts, "IxdeZa.AuthoredDesign.AddDetail", 1,
                ProfilerRecorderOptions.Default))
            using (ProfilerRecorder terrainPaintRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Scripts, "IxdeZa.Terrain3D.PaintChunk", 1,
                ProfilerRecorderOptions.Default))
            using (ProfilerRecorder layeredPaintRecorder = ProfilerRecorder.StartNew(
                ProfilerCategory.Scripts, "IxdeZa.Layered.PaintChunk", 1,
                ProfilerRecorderOptions.Default))
            {
                try
                {
                    report.recorderValid = managedAllocation.Valid;
                    report.allocationUnit = managedAllocation.Valid ? managedAllocation.UnitType.ToString() : "unavailable";
                    report.planRecorderValid = planRecorder.Valid;
                    report.admissionRecorderValid = admissionRecorder.Valid;
                    report.detailRecorderValid = detailRecorder.Valid;
                    report.terrainPaintRecorderValid = terrainPaintRecorder.Valid;
                    report.layeredPaintRecorderValid = layeredPaintRecorder.Valid;
                    report.planRecorderUnit = planRecorder.Valid ? planRecorder.UnitType.ToString() : "unavailable";
                    report.admissionRecorderUnit = admissionRecorder.Valid ? admissionRecorder.UnitType.ToString() : "unavailable";
                    report.detailRecorderUnit = detailRecorder.Valid ? detailRecorder.UnitType.ToString() : "unavailable";
                    report.terrainPaintRecorderUnit = terrainPaintRecorder.Valid ? terrainPaintRecorder.UnitType.ToString() : "unavailable";
                    report.layeredPaintRecorderUnit = layeredPaintRecorder.Valid ? layeredPaintRecorder.UnitType.ToString() : "unavailable";
                    // Allocation data can be trusted only if the recorder is valid, reports in
                    // Bytes, and then passes every calibration round.
                    bool allocationRequired = managedAllocation.Valid && report.allocationUnit == "Bytes";
                    // Each round reads a control value, allocates 8192 bytes, and reads again one
                    // frame later. For example, a control of 1200 and an injected reading of 9500
                    // differ by 8300, which passes; a difference of 7000 fails all calibration.
                    for (int calibration = 0; calibration < 3; calibration++)
                    {
                        yield return null;
                        report.calibrationControlRaw[calibration] = managedAllocation.Valid && managedAllocation.Count > 0
                            ? managedAllocation.LastValue : -1L;
                        byte[] probe = new byte[CalibrationPayloadBytes];
                        probe[0] = 1;
                        yield return null;
                        report.calibrationInjectedRaw[calibration] = managedAllocation.Valid && managedAllocation.Count > 0
                            ? managedAllocation.LastValue : -1L;
                        // KeepAlive keeps the payload reachable until after the injected reading
                        // has been taken.
                        GC.KeepAlive(probe);
                        allocationRequired = allocationRequired &&
                            report.allocationUnit == "Bytes" &&
                            report.calibrationControlRaw[calibration] >= 0L &&
                            report.calibrationInjectedRaw[calibration] >= 0L &&
                            report.calibrationInjectedRaw[calibration] - report.calibrationControlRaw[calibration] >=
                            CalibrationPayloadBytes * 0.9;
                        yield return null;
                    }
                    report.allocationCalibrated = allocationRequired;
                    // A one-second real-time pause separates calibration from the start of the
                    // route.
                    yield return new WaitForSecondsRealtime(1f);

                    // Storage for every sample is allocated before the timing loop starts. The
                    // loop then writes each struct in place.
                    Frame[] frames = new Frame[MaximumFrames];
                    int frameCount = 0;
                    // The count of occupied-cell writes is taken before the route. It stays 0 when
                    // no profile is active, which the final check relies on.
                    report.authoredWritesBefore = profile == null ? 0L : profile.OccupiedCellWrites;
                    float route = Time.realtimeSinceStartup; Process process = Process.GetCurrentProcess();
                    while (Time.realtimeSinceStartup - route < IdleSeconds + LegSeconds * 2f)
                    {
                        // Every frame the probe checks that the shell is still ready and that the
                        // environment, world, ID, dimension and seed are unchanged. Any difference
                        // aborts the measurement.
                        WorldId currentWorldId = (WorldId)typeof(IxdeZaOfflineCompositionRoot)
                            .GetField("_identityWorldId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell);
                        if (!shell.IsReady || !ReferenceEquals(environment, shell.Environment) ||
                            !ReferenceEquals(world, shell.Environment.world) || currentWorldId != runtimeWorldId ||
                            shell.ActiveDimension != dimension || shell.Environment.world.seed != (int)report.actualSeed)
                            throw new InvalidOperationException("Runtime world changed during the measured route.");
                        double routeElapsed = Time.realtimeSinceStartup - route;
                        // Example: at 12.5 s the phase is 1 and progress is (12.5 − 5) / 15 = 0.5,
                        // so the offset is 80 and x = 584. At 27.5 s the phase is 2 and progress
                        // is 1 − (27.5 − 20) / 15 = 0.5, which is the same point on the way back.
                        int phase = routeElapsed < IdleSeconds ? 0 : routeElapsed < IdleSeconds + LegSeconds ? 1 : 2;
                        float progress = phase == 0 ? 0f : phase == 1
                            ? Mathf.Clamp01((float)((routeElapsed - IdleSeconds) / LegSeconds))
                            : 1f - Mathf.Clamp01((float)((routeElapsed - IdleSeconds - LegSeconds) / LegSeconds));
                        float routeOffset = progress * RouteCells;
                        // The lower index is capped at 159, so the upper index never goes past
                        // 160. At an offset of 160 this gives index 159 with a fraction of 1,
                        // which yields routeGround[160].
                        int lowerOffset = Mathf.Min(RouteCells - 1, Mathf.FloorToInt(routeOffset));
                        float routeX = originX + routeOffset;
                        float routeY = Mathf.Lerp(routeGround[lowerOffset], routeGround[lowerOffset + 1], routeOffset - lowerOffset);
                        Vector3 position = new Vector3(routeX, routeY, originZ + 0.5f);
                        // Moves the controller and camera, then notifies the environment, so chunk
                        // discovery follows the new position.
                        controller.MoveTo(position); camera.position = position + cameraOffset; environment.NotifyCameraMove();
                        // The sample is taken after yielding, so it describes the frame that ran
                        // after this move.
                        yield return null;
                        if (frameCount >= frames.Length) throw new InvalidOperationException("Frame sample capacity exceeded.");
                        // Process values are cached until Refresh is called, so without this call
                        // WorkingSet64 would not change from frame to frame.
                        process.Refresh();
                        frames[frameCount++] = new Frame
                        {
                            index = Time.frameCount, phase = phase,
                            elapsed = Time.realtimeSinceStartup - route,
                            deltaMs = Time.unscaledDeltaTime * 1000.0,
                            x = position.x, y = position.y, z = position.z,
                            chunksCreated = environment.chunksCreated, chunksUsed = environment.chunksUsed,
                            nearQueue = environment.chunksInNearDiscoveryQueueCount,
                            meshQueue = environment.chunksInMeshQueueCount,
                            renderQueue = environment.chunksInRenderQueueCount,
                            managedBytes = GC.GetTotalMemory(false),
                            unityAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong(),
                            workingSetBytes = process.WorkingSet64 > 0 ? process.WorkingSet64 : -1L,
                            gcAllocatedBytes = report.allocationCalibrated && managedAllocation.Valid &&
                                managedAllocation.UnitType.ToString() == "Bytes" && managedAllocation.Count > 0
                                ? managedAllocation.LastValue : -1L,
                            planCalls = planRecorder.Valid && planRecorder.Count > 0 ? planRecorder.GetSample(0).Count : 0L,
                            admissionCalls = admissionRecorder.Valid && admissionRecorder.Count > 0 ? admissionRecorder.GetSample(0).Count : 0L,
                            detailCalls = detailRecorder.Valid && detailRecorder.Count > 0 ? detailRecorder.GetSample(0).Count : 0L,
                            terrainPaintCalls = terrainPaintRecorder.Valid && terrainPaintRecorder.Count > 0 ? terrainPaintRecorder.GetSample(0).Count : 0L,
                            layeredPaintCalls = layeredPaintRecorder.Valid && layeredPaintRecorder.Count > 0 ? layeredPaintRecorder.GetSample(0).Count : 0L,
                            planChunkMs = planRecorder.Valid && planRecorder.UnitType.ToString() == "TimeNanoseconds" && planRecorder.Count > 0
                                ? planRecorder.LastValue / 1000000.0 : -1d,
                            admissionMs = admissionRecorder.Valid && admissionRecorder.UnitType.ToString() == "TimeNanoseconds" && admissionRecorder.Count > 0
                                ? admissionRecorder.LastValue / 1000000.0 : -1d,
                            addDetailMs = detailRecorder.Valid && detailRecorder.UnitType.ToString() == "TimeNanoseconds" && detailRecorder.Count > 0
                                ? detailRecorder.LastValue / 1000000.0 : -1d,
                            terrainPaintMs = terrainPaintRecorder.Valid && terrainPaintRecorder.UnitType.ToString() == "TimeNanoseconds" && terrainPaintRecorder.Count > 0
                                ? terrainPaintRecorder.LastValue / 1000000.0 : -1d,
                            layeredPaintMs = layeredPaintRecorder.Valid && layeredPaintRecorder.UnitType.ToString() == "TimeNanoseconds" && layeredPaintRecorder.Count > 0
                                ? layeredPaintRecorder.LastValue / 1000000.0 : -1d
                        };
                    }
                    // The write delta over the whole route, idle phase included, is the evidence
                    // of whether authored designs were placed.
                    report.authoredWritesAfter = profile == null ? 0L : profile.OccupiedCellWrites;
                    report.authoredWritesDelta = report.authoredWritesAfter - report.authoredWritesBefore;
                    // Only phases 1 and 2 are summarized. Idle frames appear only in the CSV.
                    report.summaries = new[] { Summarize(frames, frameCount, 1), Summarize(frames, frameCount, 2) };
                    report.executablePath = Process.GetCurrentProcess().MainModule.FileName;
                    // The CSV goes next to the report, named with ".csv" appended. It is written
                    // before the proof check, so it exists even when that check throws.
                    WriteCsv(reportPath + ".csv", frames, frameCount, report.allocationUnit);
                    // A negative delta always fails. designs=on needs a positive delta.
                    // designs=off needs no profile and a delta of exactly 0.
                    if (report.authoredWritesDelta < 0 || report.requestedDesignsEnabled && report.authoredWritesDelta == 0 ||
                        !report.requestedDesignsEnabled && (report.actualProfilePresent || report.authoredWritesDelta != 0))
                        throw new InvalidOperationException("Authored-design route did not prove the requested profile's occupied native writes; writes=" +
                            report.authoredWritesDelta + ".");
                }
                finally
                {
                    // The controller and camera state are always restored, whether the route
                    // finished or threw.
                    controller.MoveTo(originalPosition); camera.position = originalPosition + cameraOffset;
                    controller.isFlying = originalFlying; controller.enabled = originalEnabled;
                }
            }
            yield break;
        }

        /// <summary>
        /// Walks only the frames whose phase matches. It collects deltaMs values for percentiles
        /// and folds every other field into peaks or sums.
        /// </summary>
        private static Summary Summarize(Frame[] frames, int count, int phase)
        {
            List<double> samples = new List<double>();
            Summary value = new Summary
            {
                phase = phase == 1 ? "cold-outbound" : "warm-return",
                peakWorkingSetBytes = -1L
            };
            for (int i = 0; i < count; i++) if (frames[i].phase == phase)
            {
                var frame = frames[i]; samples.Add(frame.deltaMs);
                value.peakManagedBytes = Math.Max(value.peakManagedBytes, frame.managedBytes);
                value.peakUnityAllocatedBytes = Math.Max(value.peakUnityAllocatedBytes, frame.unityAllocatedBytes);
                value.peakWorkingSetBytes = Math.Max(value.peakWorkingSetBytes, frame.workingSetBytes);
                value.peakChunksCreated = Math.Max(value.peakChunksCreated, frame.chunksCreated);
                value.peakChunksUsed = Math.Max(value.peakChunksUsed, frame.chunksUsed);
                value.peakNearQueue = Math.Max(value.peakNearQueue, frame.nearQueue);
                value.peakMeshQueue = Math.Max(value.peakMeshQueue, frame.meshQueue);
                value.peakRenderQueue = Math.Max(value.peakRenderQueue, frame.renderQueue);
                // Samples of -1 mark missing marker times and are skipped, so they do not lower
                // the sum.
                if (frame.planChunkMs >= 0) value.planChunkInclusiveMs += frame.planChunkMs;
                value.planChunkCalls += frame.planCalls;
                if (frame.admissionMs >= 0) value.admissionInclusiveMs += frame.admissionMs;
                value.admissionCalls += frame.admissionCalls;
                if (frame.addDetailMs >= 0) value.addDetailInclusiveMs += frame.addDetailMs;
                value.addDetailCalls += frame.detailCalls;
                if (frame.terrainPaintMs >= 0) value.terrainPaintInclusiveMs += frame.terrainPaintMs;
                value.terrainPaintCalls += frame.terrainPaintCalls;
                if (frame.layeredPaintMs >= 0) value.layeredPaintInclusiveMs += frame.layeredPaintMs;
                value.layeredPaintCalls += frame.layeredPaintCalls;
            }
            // Sorting is required because Percentile and the max both index into the sorted list.
            value.sampleCount = samples.Count; samples.Sort();
            value.meshCpuMs = -1d;
            value.meshCpuAvailable = false;
            value.p50Ms = Percentile(samples, 0.5); value.p95Ms = Percentile(samples, 0.95);
            value.p99Ms = Percentile(samples, 0.99); value.maxMs = samples.Count == 0 ? 0 : samples[samples.Count - 1];
            return value;
        }
        /// <summary>
        /// Uses nearest rank at index ceil(p·n) − 1. For example, n = 200 and p = 0.95 give index
        /// 189, the 190th smallest value. An empty list gives 0.
        /// </summary>
        private static double Percentile(List<double> sorted, double percentile)
        { return sorted.Count == 0 ? 0 : sorted[Math.Max(0, (int)Math.Ceiling(percentile * sorted.Count) - 1)]; }
        /// <summary>
        /// Writes one row per stored frame. The column order in the header must match the order of
        /// the Append calls, 28 columns in all, with meshCpuMs always -1.
        /// </summary>
        private static void WriteCsv(string path, Frame[] frames, int count, string gcUnit)
        {
            // Reserves about 180 characters per row, with a minimum of 1024.
            StringBuilder builder = new StringBuilder(Math.Max(1024, count * 180));
            builder.AppendLine("frame,elapsedSeconds,phase,frameMs,x,y,z,chunksCreated,chunksUsed,nearQueue,meshQueue,renderQueue,managedBytes,unityAllocatedBytes,workingSetBytes,gcAllocatedBytes,gcUnit,planChunkCalls,admissionCalls,addDetailCalls,terrainPaintCalls,layeredPaintCalls,planChunkInclusiveMs,admissionInclusiveMs,addDetailInclusiveMs,terrainPaintInclusiveMs,layeredPaintInclusiveMs,meshCpuMs");
            for (int i = 0; i < count; i++) { Frame f = frames[i];
                // Invariant culture formatting keeps '.' as the decimal separator, so commas
                // inside numbers cannot break the CSV columns.
                builder.Append(f.index).Append(',').Append(f.elapsed.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.phase).Append(',').Append(f.deltaMs.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.x.ToString("F3", CultureInfo.InvariantCulture)).Append(',').Append(f.y.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.z.ToString("F3", CultureInfo.InvariantCulture)).Append(',').Append(f.chunksCreated).Append(',')
                    .Append(f.chunksUsed).Append(',').Append(f.nearQueue).Append(',').Append(f.meshQueue).Append(',')
                    .Append(f.renderQueue).Append(',').Append(f.managedBytes).Append(',').Append(f.unityAllocatedBytes).Append(',')
                    .Append(f.workingSetBytes).Append(',').Append(f.gcAllocatedBytes).Append(',').Append(gcUnit).Append(',')
                    .Append(f.planCalls).Append(',').Append(f.admissionCalls).Append(',').Append(f.detailCalls).Append(',')
                    .Append(f.terrainPaintCalls).Append(',').Append(f.layeredPaintCalls).Append(',')
                    .Append(f.planChunkMs.ToString("F6", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.admissionMs.ToString("F6", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.addDetailMs.ToString("F6", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.terrainPaintMs.ToString("F6", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.layeredPaintMs.ToString("F6", CultureInfo.InvariantCulture)).Append(",-1")
                    .AppendLine(); }
            // Creates the report directory if needed before writing, since the CSV may be written
            // before the JSON report exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, builder.ToString());
        }
    }
}
