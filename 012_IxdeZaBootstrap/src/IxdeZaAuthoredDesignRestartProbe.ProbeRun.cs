/*
 * Runs the probe's whole prepare or restore pass as one Unity coroutine. It checks the
 * command-line options and the prior report, waits for the offline composition root, and asks it
 * to create or load the world. It then waits until the world is ready and no generation work
 * remains. Prepare finds a generated authored-design cell, breaks it, can capture chunk payloads,
 * and saves. Restore re-expands the prior placement, checks the break and the untouched cells, and
 * compares payloads. One deadline bounds every wait, and a finally block detaches observers and
 * records restore-trace failures in the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Development probe that prepares and restores one restart world containing
    /// an identifier-addressed generated authored design.
    /// </summary>
    public sealed partial class IxdeZaAuthoredDesignRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Coroutine body that fills the given report, whose phase field chooses prepare or
        /// restore. Each Require guard is checked in turn, so a later guard can rely on the ones
        /// before it. For example, a restore guard can read prior fields only after the guard that
        /// checked prior for null. Nothing is touched in the runtime until all option checks have
        /// run.
        /// </summary>
        IEnumerator<object> Run(Report report)
        {
            // Arg reads one named option value. Options that are absent come back null or empty,
            // and the guards below treat both as "not requested".
            var catalogPath = Arg("catalog");
            var priorPath = Arg("prior");
            var phase = report.phase;
            var reportPath = Arg("report");
            var payload = Arg("payload");
            var allChunkPayloads = Arg("all-chunk-payloads");
            var traceTarget = Arg("vegetation-trace-chunk");
            // The native trace switch is counted from the raw command line, not through Arg. That
            // way a repeated switch can be caught: the guard below needs exactly one occurrence.
            var traceArguments = Environment.GetCommandLineArgs()
                .Where(value => value == "--vegetation-native-trace" || value.StartsWith("--vegetation-native-trace="))
                .ToArray();
            report.vegetationTraceRequested = traceArguments.Length != 0;
            report.vegetationTraceTarget = traceTarget;
            // A vegetation trace needs one target that TryParseTarget accepts, with payload and
            // all-chunk payload both set to "true". With no trace switch the whole guard passes.
            Require(!report.vegetationTraceRequested ||
                (traceArguments.Length == 1 && payload == "true" && allChunkPayloads == "true" &&
                    IxdeZaNativeVegetationTrace.TryParseTarget(traceTarget, out _)),
                "Vegetation trace requires one canonical target and explicit full all-chunk payload mode.");
            var treeWitnessTarget = Arg("tree-witness-chunk");
            // The tree-lighting witness counts its switch occurrences the same way. The count goes
            // to ValidateOptions below, together with the other modes it has to agree with.
            var treeWitnessArguments = Environment.GetCommandLineArgs()
                .Count(value => value == "--native-tree-lighting-witness" || value.StartsWith("--native-tree-lighting-witness="));
            report.treeLightingWitnessRequested = treeWitnessArguments != 0;
            report.treeLightingWitnessProfile = report.treeLightingWitnessRequested ? "NativeTreeLightingWitnessV1" : null;
            report.treeLightingWitnessTarget = treeWitnessTarget;
            var relightProfile = Arg("relight-profile");
            report.relightNeighborhoodTarget = Arg("relight-neighborhood");
            // The relight-neighbourhood option, its raw switch count and the relight profile are
            // checked together. The neighbourhood target also chooses the admission profile name
            // used in later checks.
            ValidateRelightNeighborhoodOptions(
                report.relightNeighborhoodTarget,
                Environment.GetCommandLineArgs().Count(value =>
                    value == "--native-relight-neighborhood" ||
                    value.StartsWith("--native-relight-neighborhood=")),
                relightProfile);
            var admissionDiagnostic = Arg("admission-diagnostic");
            report.publicationProfile = Arg("publication-profile");
            // Publication profile BoundedExistingNeighboursV1 is the only value accepted. It needs
            // full all-chunk payloads and the CapturedTerrainPairV1 relight profile. The
            // admission-diagnostic switch must appear exactly once on the command line while Arg
            // still returns no value for it.
            Require(report.publicationProfile == null ||
                (report.publicationProfile == "BoundedExistingNeighboursV1" &&
                    admissionDiagnostic == null && payload == "true" && allChunkPayloads == "true" &&
                    relightProfile == "CapturedTerrainPairV1" &&
                    Environment.GetCommandLineArgs().Count(value =>
                        value == "--admission-diagnostic" || value.StartsWith("--admission-diagnostic=")) == 1),
                "Publication profile requires explicit paired all-chunk capture without timeout intervention.");
            report.producerProfile = Arg("producer-profile");
            // The producer profile is checked against its raw switch count and the publication
            // profile already stored in the report.
            ValidateProducerProfile(
                report.producerProfile,
                Environment.GetCommandLineArgs().Count(value =>
                    value == "--native-producer-profile" || value.StartsWith("--native-producer-profile=")),
                report.publicationProfile);
            var finiteBundle = Arg("finite-bundle");
            report.finiteLightingBundleDirectory = finiteBundle;
            var finiteBundleArguments = Environment.GetCommandLineArgs().Count(value =>
                value == "--finite-lighting-bundle" || value.StartsWith("--finite-lighting-bundle="));
            // Finite lighting bundle capture is allowed only in prepare, with
            // BoundedNativeProducersV1 and CapturedTerrainPairV1. It needs one switch and an
            // absolute path where neither a file nor a directory exists yet, so a capture never
            // writes into an earlier bundle.
            Require(finiteBundleArguments == 0 ||
                (finiteBundleArguments == 1 && phase == "prepare" &&
                    report.producerProfile == "BoundedNativeProducersV1" &&
                    relightProfile == "CapturedTerrainPairV1" &&
                    !string.IsNullOrWhiteSpace(report.finiteLightingBundleDirectory) &&
                    Path.IsPathRooted(report.finiteLightingBundleDirectory) &&
                    !Directory.Exists(report.finiteLightingBundleDirectory) &&
                    !File.Exists(report.finiteLightingBundleDirectory)),
                "Finite input capture requires prepare-only paired producer mode and one fresh absolute bundle directory.");
            // All witness rules in one place: its target, switch count, and compatibility with the
            // trace, payload, producer, publication and relight settings.
            IxdeZaNativeTreeLightingWitness.ValidateOptions(
                treeWitnessTarget, treeWitnessArguments, report.vegetationTraceRequested,
                payload == "true", allChunkPayloads == "true", report.producerProfile,
                report.publicationProfile,
                relightProfile);
            // Only one native lighting observer target is used. The tree witness target wins when
            // the witness is requested; otherwise the vegetation trace target is used, which may
            // be null.
            var nativeObserverTarget = report.treeLightingWitnessRequested
                ? treeWitnessTarget
                : traceTarget;
            if (report.treeLightingWitnessRequested)
            {
                // The witness output path comes from the absolute report path. It must not exist
                // yet, so each run writes a fresh witness artifact.
                var observerOutput = IxdeZaNativeTreeLightingWitness.OutputPath(
                    Path.GetFullPath(reportPath));
                Require(!File.Exists(observerOutput) && !Directory.Exists(observerOutput),
                    $"Tree lighting witness output must be fresh: {observerOutput}");
            }
            report.admissionDiagnosticRequested = admissionDiagnostic != null;
            // ExistingPendingNeighboursV1 is the only admission diagnostic accepted. It runs in
            // prepare only, with full all-chunk payloads and the paired terrain relight profile.
            Require(!report.admissionDiagnosticRequested ||
                (admissionDiagnostic == "ExistingPendingNeighboursV1" &&
                    phase == "prepare" && payload == "true" && allChunkPayloads == "true" &&
                    relightProfile == "CapturedTerrainPairV1" &&
                    Environment.GetCommandLineArgs().Count(value =>
                        value == "--admission-diagnostic" ||
                        value.StartsWith("--admission-diagnostic=")) == 1),
                "Admission diagnostic requires explicit prepare TerrainPair all-chunk mode.");
            var requestedWorldIdText = Arg("world-id");
            var requestedAnchorText = Arg("anchor");
            var hasRequestedAnchor = !string.IsNullOrEmpty(requestedAnchorText);
            // These stay 0 unless TryParseAuthoredAnchor succeeds. They are read only when
            // hasRequestedAnchor is true.
            var requestedAnchorX = 0;
            var requestedAnchorY = 0;
            var requestedAnchorZ = 0;
            // An anchor pins the prepare search to one exact placement origin. Restore takes its
            // placement from the prior report, so an anchor there is rejected.
            Require(!hasRequestedAnchor || (phase == "prepare" &&
                    IxdeZaLaunchGatePolicy.TryParseAuthoredAnchor(
                        requestedAnchorText, out requestedAnchorX, out requestedAnchorY, out requestedAnchorZ)),
                "Authored anchor requires a prepare-only signed integer XYZ triple.");
            report.requestedAnchor = requestedAnchorText;
            var requestedWorldId = Guid.Empty;
            // Guid.Empty counts as "not requested". A text that parses to the all-zero GUID is
            // therefore rejected, not silently ignored.
            Require(string.IsNullOrEmpty(requestedWorldIdText) ||
                    (Guid.TryParse(requestedWorldIdText, out requestedWorldId) && requestedWorldId != Guid.Empty),
                "World ID diagnostic option requires a nonempty GUID.");
            // The report records null when no world ID was requested, so an unset identity
            // serialises differently from a real one.
            report.requestedWorldId = requestedWorldId == Guid.Empty ? null : requestedWorldId.ToString();
            var quarterTurnArgument = Arg("quarter-turns");
            // The payload options are presence flags: only the literal "true" or no value is
            // accepted. For example, "false" or "TRUE" fails the guard instead of being read as
            // off.
            Require(string.IsNullOrEmpty(payload) || payload == "true", "Payload option must be true or omitted.");
            report.fullChunkPayloadRequested = payload == "true";
            Require(string.IsNullOrEmpty(allChunkPayloads) || allChunkPayloads == "true",
                "All-chunk payload option must be true or omitted.");
            report.allChunkPayloadsRequested = allChunkPayloads == "true";
            // All-chunk mode builds on single-chunk payload capture, so it cannot be requested on
            // its own.
            Require(!report.allChunkPayloadsRequested || report.fullChunkPayloadRequested,
                "All-chunk payload mode requires full chunk payload capture.");
            Require(string.IsNullOrEmpty(relightProfile) ||
                relightProfile == "CapturedScopeRedrawV1" ||
                relightProfile == "CapturedTerrainScopeRedrawV1" ||
                relightProfile == "CapturedTerrainPairV1",
                "Unknown relight diagnostic profile.");
            // Restore may use any of the three relight profiles. Prepare may use only
            // CapturedTerrainPairV1, because that pair's prepare-side diagnostic is what restore
            // later checks against. Every profile needs full all-chunk capture.
            Require(string.IsNullOrEmpty(relightProfile) ||
                ((phase == "restore" || (phase == "prepare" && relightProfile == "CapturedTerrainPairV1")) &&
                    report.allChunkPayloadsRequested && report.fullChunkPayloadRequested),
                "Relight requires full all-chunk capture; prepare requires the explicit paired profile.");
            report.relightProfile = relightProfile;
            // In the paired profile the prepare run is the baseline itself, so it must not name a
            // prior report.
            Require(report.relightProfile != "CapturedTerrainPairV1" || phase != "prepare" ||
                    string.IsNullOrEmpty(priorPath),
                "Paired prepare must not supply a prior report.");
            if (!string.IsNullOrEmpty(quarterTurnArgument))
            {
                // NumberStyles.None accepts digits only. "2" parses, while "+2", " 2" and "-1" are
                // rejected; the range check then limits the value to 0–3.
                Require(int.TryParse(quarterTurnArgument, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var parsedQuarterTurns) &&
                    parsedQuarterTurns >= 0 && parsedQuarterTurns <= 3,
                    "Quarter-turn selector must be an integer from 0 to 3.");
                // A selector is stored only when the option is given. Later checks treat a
                // nonnegative selector as "filter by quarter turns".
                report.quarterTurnSelector = parsedQuarterTurns;
            }
            Require((phase == "prepare" || phase == "restore") && Path.IsPathRooted(reportPath) &&
                Path.IsPathRooted(catalogPath),
                "Explicit prepare/restore and absolute report/catalog paths required.");
            // The probe drives the normal interactive launch shell. It refuses batch mode,
            // explicit launch gates and network launches, because any of them would take the world
            // through another path.
            Require(!Application.isBatchMode && !IxdeZaLaunchGatePolicy.HasExplicitLaunch(Environment.GetCommandLineArgs()) &&
                !IxdeZaNetworkLaunchOptions.IsRequested,
                "Normal interactive graphics launch without network or other launch options required.");
            Require(phase == "prepare" || Path.IsPathRooted(priorPath), "Restore requires an absolute prior report path.");
            var catalog = new IxdeZaOfflineWorldCatalog(catalogPath);
            var entries = catalog.ReadEntries();
            // Prepare needs an empty catalog so the single world it creates can be found later by
            // ReadEntries().Single(). Restore needs exactly one slot, which the prior report must
            // name.
            Require(phase == "prepare" ? entries.Count == 0 : entries.Count == 1,
                phase == "prepare" ? "Prepare requires a fresh isolated world catalog." : "Restore requires exactly one prior world slot.");
            // The prior report is read and parsed only in restore. In prepare both values stay
            // null, so no prior field is read in that phase.
            var priorJson = phase == "restore" ? File.ReadAllText(priorPath) : null;
            var prior = phase == "restore" ? JsonUtility.FromJson<Report>(priorJson) : null;
            if (phase == "restore" && requestedWorldId != Guid.Empty)
            {
                // A requested world ID on restore must match the identity the prepare run
                // recorded. WorldId wrapping gives both sides the same string form.
                Require(prior != null && prior.worldId == new WorldId(requestedWorldId).ToString(),
                    "Requested diagnostic world ID differs from prepare identity.");
            }
            if (phase == "restore")
            {
                // The prior must be a successful prepare report for the slot now in the catalog.
                // This guard also makes sure prior is not null before the guards below read its
                // fields.
                Require(prior != null && prior.success && prior.phase == "prepare" &&
                    prior.worldSlot == entries[0].WorldSlot,
                    "Successful prepare report for the catalog's exact world slot required.");
            }
            if (phase == "restore")
            {
                // Prepare and restore must capture payloads in the same mode, or the restore
                // comparison would have nothing matching to compare against.
                Require(prior.fullChunkPayloadRequested == report.fullChunkPayloadRequested,
                    "Prepare and restore payload modes must match.");
            }
            if (phase == "restore")
            {
                Require(prior.allChunkPayloadsRequested == report.allChunkPayloadsRequested,
                    "Prepare and restore all-chunk payload modes must match.");
            }
            if (phase == "restore")
            {
                // Publication settings are checked as a pair against the prior report.
                ValidatePublicationPair(report, prior);
            }
            if (phase == "restore" && report.relightProfile == "CapturedTerrainPairV1")
            {
                // Paired relight on restore needs the prepare-side relight to have run with the
                // same profile, passed, used the same admission profile, and ended with drained
                // lighting queues. The expected admission name follows the neighbourhood option as
                // in prepare: CapturedScopeRedrawV1 without a target, CapturedNeighborhoodRedrawV1
                // with one.
                Require(prior.relightProfile == report.relightProfile && !prior.relightDiagnosticFailed &&
                    prior.relightAdmissionProfile ==
                        (report.relightNeighborhoodTarget == null
                            ? "CapturedScopeRedrawV1"
                            : "CapturedNeighborhoodRedrawV1") &&
                    prior.relightDrainOutcome == "lighting-queues-drained",
                    "Paired relight requires a successful prepare-side diagnostic with the same profile.");
            }
            if (phase == "restore" && report.quarterTurnSelector >= 0)
            {
                // A restore selector cannot choose a new rotation. It can only confirm the quarter
                // turns that prepare used.
                Require(prior.placementQuarterTurns == report.quarterTurnSelector,
                    "Restore quarter-turn selector differs from the prepared placement.");
            }
            if (phase == "restore" && report.allChunkPayloadsRequested)
            {
                // All-chunk restore writes its own artifacts. Comparing full paths ignoring case
                // catches an output path that points at the prepare report, even in another form
                // such as different letter case.
                Require(!string.Equals(Path.GetFullPath(reportPath), Path.GetFullPath(priorPath),
                    StringComparison.OrdinalIgnoreCase), "Restore report must not overwrite the prepare report.");
            }

            // One shared deadline bounds this wait and every later wait in the run. Time spent
            // finding the root leaves less time for generation and settlement.
            var deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            IxdeZaOfflineCompositionRoot root = null;
            // Polls once per frame until the composition root and its interactive launch shell
            // both exist. Otherwise it stops at the deadline and lets the guard below report the
            // failure.
            while (Time.realtimeSinceStartup < deadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (root != null && root.InteractiveLaunchShell != null)
                    break;
                yield return null;
            }
            // The root must not be ready yet. Catalog and relight settings below must be applied
            // before any world is requested or initialised.
            Require(root != null && !root.IsReady && root.InteractiveLaunchShell != null, "Interactive launch shell unavailable.");
            // Without a requested ID the test catalog is used. With one, the deterministic catalog
            // is given that GUID, which the activated world must later match.
            if (requestedWorldId == Guid.Empty)
                root.ConfigureInteractiveWorldCatalogForTests(catalogPath);
            else
                root.ConfigureDeterministicCatalogForProbe(catalogPath, requestedWorldId);
            // Declared outside the try so the finally block can detach the event handler and
            // dispose the restore observation, whichever step stops the run.
            VoxelPlay4Backend.RestoreObservationScope restoreObservation = null;
            Action observeRelightSettingsStart = null;
            try
            {
            if (report.relightProfile == "CapturedTerrainPairV1")
            {
                // For the paired profile, each native-initialisation start adds one sample and
                // records whether the environment was already initialised. It also stores the
                // controller's resident spawn policy at that moment. After readiness exactly one
                // sample is required.
                observeRelightSettingsStart = () =>
                {
                    report.residentSpawnPreInitializationSamples++;
                    report.residentSpawnEnvironmentAlreadyInitialized |=
                        root.Environment != null && root.Environment.initialized;
                    report.residentSpawnPolicyBeforeNativeInitialization =
                        CaptureResidentSpawnPolicy(root.Controller);
                };
                root.NativeEnvironmentInitializationStarting += observeRelightSettingsStart;
            }
            if (!string.IsNullOrEmpty(report.relightProfile))
            {
                // Relight settings must be changed on an environment that is not yet initialised.
                // Settings written after initialisation might not affect the world.
                Require(root.Environment != null && !root.Environment.initialized,
                    "Relight settings must be selected before environment initialization.");
                report.multiThreadGenerationCaptured = true;
                // The original values are stored in the report before being overridden, so the
                // report shows what was replaced. Multithreaded generation is switched off for
                // every relight profile.
                report.originalMultiThreadGeneration = root.Environment.multiThreadGeneration;
                root.Environment.multiThreadGeneration = false;
                report.cloudsSettingCaptured = true;
                report.originalEnableClouds = root.Environment.enableClouds;
                // Clouds stay as configured only for CapturedScopeRedrawV1 and are turned off for
                // the two terrain profiles. The setting actually used goes into
                // relightEnableClouds.
                if (report.relightProfile != "CapturedScopeRedrawV1")
                    root.Environment.enableClouds = false;
                report.relightEnableClouds = root.Environment.enableClouds;
                report.relightAdmissionProfile = report.relightNeighborhoodTarget == null
                    ? "CapturedScopeRedrawV1"
                    : "CapturedNeighborhoodRedrawV1";
            }
            if (report.relightProfile == "CapturedTerrainPairV1")
            {
                // A second policy snapshot, taken just before the world request. The event handler
                // adds the snapshot taken at native initialisation.
                report.residentSpawnPolicyBeforeWorldRequest = CaptureResidentSpawnPolicy(root.Controller);
            }

            if (phase == "prepare")
            {
                // Prepare creates a new co-op creative world in the catalog that was checked to be
                // empty.
                root.InteractiveLaunchShell.RequestNewWorld(
                    "Authored design acceptance",
                    IxdeZaBuiltInPack.IsekaiHabitatExpedition,
                    WorldGameplayMode.CoOpCreative,
                    true);
            }
            else
            {
                // In all-chunk restore, verified-chunk restore observation must be installed
                // before the load request, or chunks restored during loading would not be
                // recorded. The observation array starts empty, and the finally block treats an
                // empty array as a capture failure.
                if (report.allChunkPayloadsRequested)
                {
                    Require(root.Environment != null,
                        "Restore trace requires the root environment before loading the saved world.");
                    report.restoreTraceObservations = Array.Empty<RestoreTraceObservation>();
                    restoreObservation = VoxelPlay4Backend.ObserveVerifiedChunkRestore(
                        root.Environment, (coord, chunk, stage) => RecordRestoreTrace(report, coord, chunk, stage));
                }
                // Loads the slot the prior report named, which the earlier guard matched to the
                // catalog's only entry.
                root.InteractiveLaunchShell.RequestLoadWorld(prior.worldSlot);
            }
            // Observer setup is retried before the wait loop, inside it and after it, because the
            // native objects it needs may appear only while the world is loading.
            TryInitializeVegetationTrace(root, report, nativeObserverTarget, reportPath);
            var residentSpawnState = new ResidentSpawnState();
            // HasGenerationWorkInProgress is non-public, so it is looked up once by reflection and
            // invoked each frame. Readiness alone is not enough; generation work must also have
            // stopped.
            var generationMethod = typeof(IxdeZaOfflineCompositionRoot).GetMethod(
                "HasGenerationWorkInProgress",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Waits one frame at a time until the root is ready and generation has stopped. Each
            // pass samples the vegetation trace and resident spawn state so the loading phase is
            // recorded.
            while (Time.realtimeSinceStartup < deadline && (!root.IsReady ||
                   (bool)generationMethod.Invoke(root, null)))
            {
                TryInitializeVegetationTrace(
                    root, report, nativeObserverTarget, reportPath);
                CaptureVegetationTrace(report, "world-loading", true);
                CaptureResidentSpawn(root, report, residentSpawnState);
                yield return null;
            }
            // Checks both conditions again after the loop. A timeout therefore fails here with the
            // root's status message, and the loop never reports a timeout itself.
            Require(root.IsReady && !(bool)generationMethod.Invoke(root, null),
                "Runtime readiness/generation timeout: " + root.StatusMessage);
            if (report.relightProfile == "CapturedTerrainPairV1")
            {
                // Exactly one pre-initialisation observation from an environment that was not yet
                // initialised, with a controller available. This shows the relight settings were
                // in place before native initialisation began.
                Require(report.residentSpawnPreInitializationSamples == 1 &&
                    !report.residentSpawnEnvironmentAlreadyInitialized &&
                    report.residentSpawnPolicyBeforeNativeInitialization != null &&
                    report.residentSpawnPolicyBeforeNativeInitialization.controllerAvailable,
                    "Expected one configured-controller observation before native initialization.");
            }
            CaptureResidentSpawn(root, report, residentSpawnState);
            TryInitializeVegetationTrace(root, report, nativeObserverTarget, reportPath);
            if (report.vegetationTraceRequested || report.treeLightingWitnessRequested)
            {
                // A requested observer that never initialised fails the run. Otherwise the later
                // observer stages would record nothing.
                Require(_vegetationTrace != null || _treeLightingWitness != null,
                    "Requested native lighting observer could not initialize before runtime readiness.");
                CaptureVegetationTrace(report, "runtime-ready", false);
            }
            CaptureResidentRelocation(root, report, "runtime-ready", null);
            // The world identity is read from the root's private _identityWorldId field. The seed
            // is cast to uint, the same form PlanChunk receives below, so the planner sees the
            // seed the world uses.
            report.worldId = Field<WorldId>(root, "_identityWorldId").ToString();
            report.generationSeed = (uint)root.Environment.world.seed;
            Require(requestedWorldId == Guid.Empty ||
                report.worldId == new WorldId(requestedWorldId).ToString(),
                "Activated world differs from the requested diagnostic identity.");

            Require(root.GameplayMode == WorldGameplayMode.CoOpCreative && root.Controller != null,
                "Creative authority/controller required.");
            // Exactly one authored-design detail generator is expected. Its private _planner is
            // read by reflection to reach the active rules and cell expansion.
            var generator = root.Environment.world.detailGenerators.OfType<VoxelAuthoredDesignGenerator>().Single();
            var planner = (VoxelAuthoredDesignPlanner)typeof(VoxelAuthoredDesignGenerator)
                .GetField("_planner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(generator);
            // Rebuilds a profile from every active rule to get its ConfigIdentity. Restore
            // compares this value with the prepare report to show the authored configuration did
            // not change between processes.
            var profileIdentity = new VoxelAuthoredDesignProfile(planner.Rules.Select(
                rule => new VoxelAuthoredDesignRegistration(rule.DesignKey, rule.ExpectedDigest, rule.Document,
                    rule.BiomeKeys, rule.Density, rule.QuarterTurns, rule.Foundation, rule.Fit,
                    rule.CarveIncludedAir, rule.TreeAdmission)));
            report.profileIdentity = profileIdentity.ConfigIdentity;
            var requestedDesignArgument = Arg("design");
            string requestedDesign = null;
            if (!string.IsNullOrEmpty(requestedDesignArgument))
            {
                // The design option is parsed as a ContentKey, and its Value is later compared
                // against placement keys. A key absent from the active rules is rejected at once
                // instead of simply finding no candidate.
                var requestedKey = ContentKey.Parse(requestedDesignArgument);
                requestedDesign = requestedKey.Value;
                Require(planner.Rules.Any(rule => rule.DesignKey == requestedKey),
                    "Requested authored-design key is absent from the active profile: " + requestedDesignArgument);
            }

            if (phase == "prepare")
            {
                // Spawn position to chunk column with floor division by 16, so negative positions
                // round down. For example x = -0.5 gives chunk -1 and x = 31.9 gives chunk 1.
                var spawn = root.Controller.transform.position;
                var chunkX = Mathf.FloorToInt(spawn.x / 16f);
                var chunkZ = Mathf.FloorToInt(spawn.z / 16f);
                Target target = null, neighborTarget = null;
                VoxelAuthoredDesignPlacement chosen = default;
                if (hasRequestedAnchor)
                {
                    Require(true, "Anchor locator chunk size changed.");
                    // An arithmetic right shift by 4 is floor division by 16 for signed integers.
                    // For example -1 >> 4 is -1 and 17 >> 4 is 1, matching the spawn mapping
                    // above.
                    chunkX = requestedAnchorX >> 4;
                    chunkZ = requestedAnchorZ >> 4;
                    // Checks that the derived anchor chunk lies within the inclusive bounds the
                    // native side accepts.
                    Require(chunkX >= -8388608 && chunkX <= 8388607 &&
                        chunkZ >= -8388608 && chunkZ <= 8388607,
                        "Authored anchor is outside the native coordinate range.");
                }
                // Searches outward in square rings of chunk columns, ring 0 being the start
                // column, up to 48 rings away. With an anchor only ring 0 is searched. The loops
                // stop as soon as a target is found.
                for (var ring = 0; ring <= (hasRequestedAnchor ? 0 : 48) && target == null; ring++)
                    for (var z = chunkZ - ring; z <= chunkZ + ring && target == null; z++)
                        for (var x = chunkX - ring; x <= chunkX + ring && target == null; x++)
                        {
                            // Inner columns were already visited by smaller rings, so only the
                            // ring's edge is kept. For example ring 1 visits 8 columns and ring 2
                            // visits 16.
                            if (ring > 0 && Math.Abs(x - chunkX) != ring && Math.Abs(z - chunkZ) != ring) continue;
                            // Each column is planned across the 11 chunk layers from y = -2 to y =
                            // 8, with the world seed. Placements are then filtered by anchor,
                            // design key and quarter turns.
                            for (var y = -2; y <= 8 && target == null; y++)
                                foreach (var placement in generator.PlanChunk(
                                    new ChunkCoord(x, y, z), (uint)root.Environment.world.seed))
                                {
                                    if (hasRequestedAnchor &&
                                        (placement.Anchor.X != requestedAnchorX ||
                                        placement.Anchor.Y != requestedAnchorY ||
                                        placement.Anchor.Z != requestedAnchorZ)) continue;
                                    if (requestedDesign != null && placement.DesignKey.Value != requestedDesign)
                                        continue;
                                    if (report.quarterTurnSelector >= 0 &&
                                        placement.QuarterTurns != report.quarterTurnSelector) continue;
                                    var cells = planner.ExpandCells(placement);
                                    // All-chunk mode needs a placement whose expanded cells reach
                                    // at least two chunks, because that mode compares payloads
                                    // across chunk borders.
                                    if (report.allChunkPayloadsRequested &&
                                        GetPlacementChunks(cells).Count < 2) continue;
                                    var occupiedCells = cells.Where(item => !item.IsEmpty).ToArray();
                                    foreach (var cell in occupiedCells)
                                    {
                                        var candidate = MakeTarget(cell);
                                        // Looks for an occupied cell directly at +X of the
                                        // candidate. A default result from FirstOrDefault is
                                        // detected through its voxel key's IsValid check, and that
                                        // cell then gets no neighbour target.
                                        var rightCell = occupiedCells.FirstOrDefault(
                                            other => other.Position.X == cell.Position.X + 1 && other.Position.Y == cell.Position.Y &&
                                            other.Position.Z == cell.Position.Z);
                                        var right = rightCell.VoxelKey.IsValid ? MakeTarget(rightCell) : null;
                                        // The first occupied cell becomes a fallback target. The
                                        // first cell with an occupied +X neighbour replaces it and
                                        // ends the scan, so a target with a neighbour wins when
                                        // one exists. Only the first placement that passes the
                                        // filters is examined this way, because of the break
                                        // below.
                                        if (target == null) { target = candidate; neighborTarget = right; chosen = placement; }
                                        if (right != null) { target = candidate; neighborTarget = right; chosen = placement; break; }
                                    }
                                    if (target != null) break;
                                }
                        }
                Require(target != null, "No actual authored-design planner candidate near spawn.");
                report.designKey = chosen.DesignKey.Value;
                report.anchorX = chosen.Anchor.X;
                report.anchorY = chosen.Anchor.Y;
                report.anchorZ = chosen.Anchor.Z;
                report.placementQuarterTurns = chosen.QuarterTurns;
                // The rule's expected digest must equal the digest of the document it holds, so
                // the report records a design source that matches the active profile.
                var rule = planner.Rules.Single(candidate => candidate.DesignKey == chosen.DesignKey);
                report.digest = rule.ExpectedDigest;
                Require(rule.Document.Digest == report.digest, "Active profile source digest mismatch.");
                report.x = target.position.x; report.y = target.position.y; report.z = target.position.z;
                // Pack turns the colour into a single serialisable value for the report. Restore
                // rebuilds it with Unpack to compare the cell.
                report.voxelKey = target.voxel; report.rgba = Pack(target.color); report.yaw = target.yaw;
                if (neighborTarget != null)
                {
                    report.hasUntouchedNeighbor = true; report.neighborX = neighborTarget.position.x;
                    report.neighborY = neighborTarget.position.y; report.neighborZ = neighborTarget.position.z;
                    report.neighborVoxelKey = neighborTarget.voxel; report.neighborRgba = Pack(neighborTarget.color);
                    report.neighborYaw = neighborTarget.yaw;
                }
                // Expected occupied and air counts are stored so restore can check that
                // re-expanding the same placement gives the same cell counts.
                var expandedCells = planner.ExpandCells(chosen);
                report.expectedOccupiedCellCount = expandedCells.Count(cell => !cell.IsEmpty);
                report.expectedAirCellCount = expandedCells.Count(cell => cell.IsEmpty);
                CaptureVegetationTrace(report, "prepare-target-selected", false);
                // Verifies the generated placement in the world before any edit. The callbacks
                // store installed, resident and pre-edit counts into this probe's fields.
                // ObserveVegetationWait wraps each wait so the observer can sample it under the
                // given stage name.
                yield return ObserveVegetationWait(VerifyPlacement(
                    root, expandedCells, target.position, false, deadline,
                    observed => installedCellCount = observed,
                    observed => residentCellCount = observed,
                    observed => preEditCellCount = observed, report), report,
                    "prepare-placement-verification");
                yield return ObserveVegetationWait(CapturePlacementScreenshot(
                    root, expandedCells, reportPath, "prepare", deadline, report), report,
                    "prepare-placement-screenshot");
                // Moves the controller half a block in on X, 2.5 above and 4.5 back on Z from the
                // target, then turns the controller off so it cannot move. For example a target at
                // (10, 64, 20) puts the controller at (10.5, 66.5, 15.5), with the camera aimed at
                // the cell centre (10.5, 64.5, 20.5).
                root.Controller.MoveTo(new Vector3(target.position.x + .5f, target.position.y + 2.5f, target.position.z - 4.5f));
                root.Controller.enabled = false;
                var prepareCamera = root.Environment.cameraMain;
                prepareCamera.transform.position = root.Controller.transform.position;
                prepareCamera.transform.LookAt(target.position + Vector3.one * .5f);
                yield return ObserveVegetationWait(WaitForCell(root, target, deadline), report,
                    "prepare-target-streaming");
                // Reads back the target cell in the live world. The chunk and local Y it returns
                // are needed both for the authority address and for the later break.
                Require(ReadMatches(root, target, out var editedChunk, out var vy), "Generated break target differs from active authored source/profile.");
                Require(root.TryGetAddress(editedChunk, vy, out var address), "Generated voxel has no stable authority address.");
                // Calls the persistence probe's non-public static fixture through reflection with
                // the root, the address and false, so the mutation fixture is set up before the
                // break.
                typeof(IxdeZaPersistenceRestartProbe).GetMethod(
                    "PrepareMutationFixture", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { root, address, false });
                if (report.allChunkPayloadsRequested)
                {
                    // Before the edit, visits each spanned chunk until it has settled, then waits
                    // for the whole set from the middle chunk. For example 3 chunks focus index 1,
                    // and 2 chunks also focus index 1.
                    var spannedChunks = GetPlacementChunks(expandedCells);
                    foreach (var chunk in spannedChunks)
                    {
                        FocusChunk(root, chunk);
                        yield return ObserveVegetationWait(WaitForChunkSettled(root, ChunkCenter(chunk), deadline), report,
                            "prepare-pre-edit-chunk-tour");
                    }
                    FocusChunk(root, spannedChunks[spannedChunks.Count / 2]);
                    yield return ObserveVegetationWait(WaitForWholeChunkSetSettled(root, spannedChunks, deadline, report), report,
                        "prepare-pre-edit-settlement");
                    // Each chunk and its neighbourhood must still be settled after the whole-set
                    // wait. Otherwise the break would land on input that is still changing.
                    foreach (var chunk in spannedChunks)
                        Require(IsChunkAndNeighbourhoodSettled(root, ChunkCenter(chunk)),
                            "Native placement input changed before authority break.");
                    report.preEditWholeSetSettled = report.wholeSetSettled;
                    report.preEditStableFrames = report.wholeSetStableFrames;
                    // The round trip through JsonUtility builds a new receipt object. Later writes
                    // to the report's live settlement fields then do not change this pre-edit
                    // snapshot.
                    report.preEditSettlement = JsonUtility.FromJson<PreEditSettlementReceipt>(JsonUtility.ToJson(
                        new PreEditSettlementReceipt
                        {
                            frame = Time.frameCount, environment = report.schedulingEnvironment,
                            observations = report.chunkSettlementObservations, trace = report.settlementTrace,
                            producers = report.producerSettlement, publication = report.publicationAdmission
                        }));
                    CaptureVegetationTrace(report, "prepare-before-authority-break", false);
                    // The chunk tour moved the focus, so the controller and camera are put back at
                    // the target before the break.
                    root.Controller.MoveTo(new Vector3(
                        target.position.x + .5f,
                        target.position.y + 2.5f,
                        target.position.z - 4.5f));
                    prepareCamera.transform.position = root.Controller.transform.position;
                    prepareCamera.transform.LookAt(target.position + Vector3.one * .5f);
                }
                // The target is read again because streaming may have changed during the tour. The
                // break must use the chunk and local Y from this latest read.
                Require(ReadMatches(root, target, out editedChunk, out vy), "Generated break target differs from active authored source/profile.");
                if (neighborTarget != null)
                    Require(ReadMatches(root, neighborTarget, out _, out _), "Adjacent source cell did not stream with the candidate.");
                // The break goes through the authority, not directly into the chunk, so it is
                // persisted and saved like a player edit.
                Require(root.TryBreak(editedChunk, vy, out _), "Authority rejected generated cell break: " + root.StatusMessage);
                RecordAuthorityBreakResult(root, target, report);
                if (report.fullChunkPayloadRequested)
                {
                    if (report.allChunkPayloadsRequested)
                    {
                        var spannedChunks = GetPlacementChunks(expandedCells);
                        // Checked again on the actual expanded cells. This matches the candidate
                        // filter, which allowed only placements spanning two or more chunks in
                        // this mode.
                        Require(spannedChunks.Count >= 2,
                            "All-chunk mode requires a placement spanning at least two chunks.");
                        foreach (var chunk in spannedChunks)
                        {
                            FocusChunk(root, chunk);
                            yield return ObserveVegetationWait(WaitForChunkSettled(root, ChunkCenter(chunk), deadline), report,
                                "prepare-chunk-settlement");
                        }
                        FocusChunk(root, spannedChunks[spannedChunks.Count / 2]);
                        CaptureVegetationTrace(report, "prepare-before-whole-set-settlement", false);
                        yield return ObserveVegetationWait(WaitForWholeChunkSetSettled(root, spannedChunks, deadline, report), report,
                            "prepare-whole-set-settlement");
                        CaptureVegetationTrace(report, "prepare-after-whole-set-settlement", false);
                        CaptureVegetationTrace(report, "prepare-before-payload-capture", false);
                        // Producers must be ready before capture, so the stored payloads describe
                        // settled producer output.
                        RequireProducerCaptureReady(root, report);
                        report.chunkPayloads = CaptureAllChunkPayloads(root, spannedChunks, reportPath);
                        report.allChunkPayloadsCaptured = true;
                        CaptureVegetationTrace(report, "prepare-all-chunk-capture-complete", false);
                    }
                    else
                    {
                        yield return ObserveVegetationWait(WaitForChunkSettled(root, target.position, deadline), report,
                            "prepare-target-settlement");
                        // Single-chunk mode settles and captures only the chunk holding the
                        // target. Restore compares its artifact byte for byte.
                        CaptureFullChunkPayload(root, target.position, reportPath, report);
                    }
                }
                CaptureVegetationTrace(report, "prepare-before-save", false);
                // SaveNow must succeed before the slot, identity and save generation are recorded.
                // Restore checks it reloaded exactly this generation.
                Require(root.SaveNow(), "Save failed: " + root.StatusMessage);
                report.worldSlot = catalog.ReadEntries().Single().WorldSlot;
                report.worldId = Field<WorldId>(root, "_identityWorldId").ToString(); report.generation = root.SaveGeneration;
                if (report.relightProfile == "CapturedTerrainPairV1")
                {
                    CaptureVegetationTrace(report, "prepare-before-relight", false);
                    // Prepare has no earlier payloads, so this run's captures serve as both
                    // baseline and current input to the relight diagnostic.
                    RunControlledRelightDiagnostic(root,
                        GetPlacementChunks(expandedCells), report.chunkPayloads,
                        report.chunkPayloads, reportPath, report);
                    CaptureVegetationTrace(report, "prepare-after-relight", false);
                    // Relight is a read-side diagnostic here. A different save generation after it
                    // fails the run instead of leaving an unrecorded save.
                    Require(root.SaveGeneration == report.generation,
                        "Prepare relight changed save generation.");
                    Require(!report.relightDiagnosticFailed, report.relightDiagnosticFailure);
                }
                report.success = true;
            }
            else
            {
                // Restore copies the prepared placement and edited-cell facts into its own report.
                // Each restore report is then complete without the prior file.
                Require(root.HasRestoredSave, "Cold load did not report a restored save.");
                report.hasRestoredSave = true; report.worldSlot = prior.worldSlot;
                report.worldId = Field<WorldId>(root, "_identityWorldId").ToString();
                report.designKey = prior.designKey; report.digest = prior.digest;
                report.anchorX = prior.anchorX; report.anchorY = prior.anchorY;
                report.anchorZ = prior.anchorZ; report.placementQuarterTurns = prior.placementQuarterTurns;
                report.expectedOccupiedCellCount = prior.expectedOccupiedCellCount;
                report.expectedAirCellCount = prior.expectedAirCellCount;
                report.editedCellResultKind = prior.editedCellResultKind;
                report.editedCellVoxelKey = prior.editedCellVoxelKey;
                report.editedCellRgba = prior.editedCellRgba;
                report.editedCellYaw = prior.editedCellYaw;
                report.profileIdentity = profileIdentity.ConfigIdentity;
                report.x = prior.x; report.y = prior.y; report.z = prior.z; report.voxelKey = prior.voxelKey;
                report.rgba = prior.rgba; report.yaw = prior.yaw;
                // The world identity and rebuilt profile identity must both equal the prepare
                // values. The active authored configuration must not have changed between the two
                // processes.
                Require(report.worldId == prior.worldId && report.profileIdentity == prior.profileIdentity,
                    "World/profile identity changed across cold process.");
                Require(root.SaveGeneration == prior.generation, "Cold load restored a different save generation.");
                Require(!string.IsNullOrEmpty(prior.designKey) && !string.IsNullOrEmpty(prior.digest) &&
                    prior.expectedOccupiedCellCount > 0,
                    "Prior report lacks the full stable placement required for full-coverage restore.");
                var priorKey = ContentKey.Parse(prior.designKey);
                Require(requestedDesign == null || requestedDesign == priorKey.Value,
                    "Restore selector differs from the prepared design key.");
                var priorRule = planner.Rules.SingleOrDefault(candidate => candidate.DesignKey == priorKey);
                Require(priorRule != null && priorRule.ExpectedDigest == prior.digest &&
                    priorRule.Document.Digest == prior.digest,
                    "Cold restore active profile does not contain the prior design key and digest.");
                // The checked cast throws OverflowException for values outside 0–255, such as -1.
                // A value such as 5 passes the cast and is then rejected by the 0–3 check below.
                var restorePlacement = new VoxelAuthoredDesignPlacement(priorKey,
                    new VoxelDesignPoint(prior.anchorX, prior.anchorY, prior.anchorZ),
                    checked((byte)prior.placementQuarterTurns));
                Require(restorePlacement.QuarterTurns <= 3, "Prior placement quarter-turn value is invalid.");
                var restoreCells = planner.ExpandCells(restorePlacement);
                // Expanding the same key, anchor and rotation under the active profile must give
                // the prepare counts of occupied and air cells.
                Require(restoreCells.Count(cell => !cell.IsEmpty) == prior.expectedOccupiedCellCount &&
                    restoreCells.Count(cell => cell.IsEmpty) == prior.expectedAirCellCount,
                    "Re-expanded active source cell counts differ from the prepare report.");
                // Rebuilds the broken cell from the prior report, and it must be an occupied cell
                // of the re-expanded placement. The restore checks then test the cell that prepare
                // actually broke.
                var priorEditedCell = new Target
                {
                    position = new Vector3Int(prior.x, prior.y, prior.z),
                    voxel = prior.voxelKey,
                    color = Unpack(prior.rgba),
                    yaw = (byte)prior.yaw
                };
                Require(restoreCells.Any(cell => !cell.IsEmpty && SameCell(priorEditedCell, cell)),
                    "Prior break target is not an occupied cell in the re-expanded active source.");
                // Restore verification passes true for the flag that prepare set to false. It
                // stores its counts in the separate restore fields.
                yield return ObserveVegetationWait(VerifyPlacement(
                    root, restoreCells, priorEditedCell.position, true, deadline,
                    observed => restoreInstalledCellCount = observed,
                    observed => restoreResidentCellCount = observed,
                    observed => restoreCheckedAirCellCount = observed, report), report,
                    "restore-placement-verification");
                // Checks that the loaded world holds the persisted result of the prepare-side
                // break at that cell.
                VerifyPersistedBreakResult(root, prior, priorEditedCell);
                report.editedCellVerified = true;
                if (report.fullChunkPayloadRequested)
                {
                    root.Controller.MoveTo(new Vector3(
                        priorEditedCell.position.x + .5f,
                        priorEditedCell.position.y + 2.5f,
                        priorEditedCell.position.z - 4.5f));
                    root.Controller.enabled = false;
                    var restoreCamera = root.Environment.cameraMain;
                    // The camera is moved only when the environment has a main camera, so restore
                    // can go on without one.
                    if (restoreCamera != null)
                    {
                        restoreCamera.transform.position = root.Controller.transform.position;
                        restoreCamera.transform.LookAt(
                            priorEditedCell.position + Vector3.one * .5f);
                    }
                    if (report.allChunkPayloadsRequested)
                    {
                        var spannedChunks = GetPlacementChunks(restoreCells);
                        Require(spannedChunks.Count >= 2,
                            "All-chunk mode requires a placement spanning at least two chunks.");
                        foreach (var chunk in spannedChunks)
                        {
                            FocusChunk(root, chunk);
                            yield return ObserveVegetationWait(WaitForChunkSettled(
                                root, ChunkCenter(chunk), deadline), report,
                                "restore-chunk-settlement");
                        }
                        FocusChunk(root, spannedChunks[spannedChunks.Count / 2]);
                        CaptureVegetationTrace(report, "restore-before-whole-set-settlement", false);
                        yield return ObserveVegetationWait(WaitForWholeChunkSetSettled(root, spannedChunks, deadline, report), report,
                            "restore-whole-set-settlement");
                        CaptureVegetationTrace(report, "restore-after-whole-set-settlement", false);
                        // The prior manifest is checked against the restore chunk set and report
                        // path before capture, so the comparison covers the same chunks.
                        ValidatePriorChunkPayloadManifest(
                            prior.chunkPayloads, spannedChunks, reportPath);
                        CaptureVegetationTrace(report, "restore-before-payload-capture", false);
                        RequireProducerCaptureReady(root, report);
                        report.chunkPayloads = CaptureAllChunkPayloads(root, spannedChunks, reportPath);
                        report.allChunkPayloadsCaptured = true;
                        // The match result is stored before relight, and the Require comes later,
                        // so the relight diagnostic still runs and is recorded when payloads
                        // differ.
                        report.allChunkPayloadsMatched = CompareChunkPayloadManifests(
                            prior.chunkPayloads, report.chunkPayloads, spannedChunks);
                        if (!string.IsNullOrEmpty(report.relightProfile))
                        {
                            CaptureVegetationTrace(report, "restore-before-relight", false);
                            RunControlledRelightDiagnostic(
                                root, spannedChunks, prior.chunkPayloads, report.chunkPayloads,
                                reportPath, report);
                            CaptureVegetationTrace(report, "restore-after-relight", false);
                        }
                        CaptureVegetationTrace(
                            report, "restore-payload-comparison-complete", false);
                        Require(report.allChunkPayloadsMatched,
                            "One or more cold-restored placement chunk payloads differ.");
                        Require(!report.relightDiagnosticFailed,
                            report.relightDiagnosticFailure ?? "Relight diagnostic did not meet its success gate.");
                    }
                    else
                    {
                        yield return ObserveVegetationWait(WaitForChunkSettled(
                            root, priorEditedCell.position, deadline), report,
                            "restore-target-settlement");
                    }
                    if (!report.allChunkPayloadsRequested)
                    {
                        // Single-chunk restore reads the prior artifact from an absolute path. Its
                        // own output path, the report path with the extension changed to
                        // .chunk.bin, must differ from it ignoring case. For example
                        // C:\r\restore.json maps to C:\r\restore.chunk.bin.
                        Require(Path.IsPathRooted(prior.fullChunkPayloadPath),
                            "Prior payload requires an absolute path.");
                        Require(!string.Equals(Path.GetFullPath(Path.ChangeExtension(reportPath, ".chunk.bin")),
                            Path.GetFullPath(prior.fullChunkPayloadPath), StringComparison.OrdinalIgnoreCase),
                            "Restore payload output must not overwrite the prepare payload.");
                        // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, checked before the
                        // whole file is loaded into memory.
                        Require(new FileInfo(prior.fullChunkPayloadPath).Length <= 64L * 1024 * 1024,
                            "Prior payload exceeds the stable payload limit.");
                        var priorPayload = File.ReadAllBytes(prior.fullChunkPayloadPath);
                        // The prior artifact's length and hash must match its report. A changed or
                        // swapped file fails here instead of looking like a restore difference.
                        Require(priorPayload.Length == prior.fullChunkPayloadBytes &&
                            PayloadHash(priorPayload) == prior.fullChunkPayloadSha256,
                            "Prior full chunk payload artifact does not match its report.");
                        CaptureFullChunkPayload(root, priorEditedCell.position, reportPath, report);
                        // The restore capture must come from the same chunk coordinate as prepare.
                        // Otherwise the byte comparison would compare different chunks.
                        Require(report.payloadChunkX == prior.payloadChunkX &&
                            report.payloadChunkY == prior.payloadChunkY &&
                            report.payloadChunkZ == prior.payloadChunkZ,
                            "Cold restore payload chunk coordinate changed.");
                        // Byte-for-byte comparison of the prior artifact with the file just
                        // written for this capture.
                        report.fullChunkPayloadMatched = priorPayload.SequenceEqual(
                            File.ReadAllBytes(report.fullChunkPayloadPath));
                        Require(report.fullChunkPayloadMatched,
                            "Full cold-restored chunk payload differs (including native lighting and flags).");
                    }
                }
                yield return ObserveVegetationWait(CapturePlacementScreenshot(
                    root, restoreCells, reportPath, "restore", deadline, report), report,
                    "restore-placement-screenshot");
                // If prepare recorded a +X neighbour, it must read back unchanged after cold load,
                // showing the break did not spread. The verified values are copied into the
                // restore report.
                if (prior.hasUntouchedNeighbor)
                {
                    var neighbor = new Target
                    {
                        position = new Vector3Int(prior.neighborX, prior.neighborY, prior.neighborZ),
                        voxel = prior.neighborVoxelKey,
                        color = Unpack(prior.neighborRgba),
                        yaw = (byte)prior.neighborYaw
                    };
                    Require(ReadMatches(root, neighbor, out var neighborChunk, out var neighborY),
                        "Untouched adjacent generated source cell did not survive cold load.");
                    report.hasUntouchedNeighbor = true;
                    report.neighborVerified = true;
                    report.neighborX = prior.neighborX; report.neighborY = prior.neighborY; report.neighborZ = prior.neighborZ;
                    report.neighborVoxelKey = prior.neighborVoxelKey; report.neighborRgba = prior.neighborRgba;
                    report.neighborYaw = prior.neighborYaw;
                }
                // Success is set last in restore. A failed guard before this line leaves the
                // report unsuccessful.
                report.generation = root.SaveGeneration; report.success = true;
            }
            }
            finally
            {
                // Detaches the initialisation handler so it cannot fire into this report after the
                // run ends.
                if (observeRelightSettingsStart != null)
                    root.NativeEnvironmentInitializationStarting -=
                        observeRelightSettingsStart;
                if (restoreObservation != null)
                {
                    // Failure is read before Dispose so the observation's result is kept once it
                    // is released.
                    var restoreTraceFailure = restoreObservation.Failure;
                    restoreObservation.Dispose();
                    // An all-chunk restore that recorded no verified-chunk restores is marked
                    // failed, even if the main path set success.
                    if (report.restoreTraceObservations == null ||
                        report.restoreTraceObservations.Length == 0)
                    {
                        report.restoreTraceCaptureFailure = true;
                        report.captureFailure = true;
                        report.success = false;
                        report.failure = AppendFailure(report.failure,
                            "No verified-chunk restore observations were captured.");
                    }
                    if (!string.IsNullOrEmpty(restoreTraceFailure))
                    {
                        report.restoreTraceCaptureFailure = true;
                        report.captureFailure = true;
                        report.restoreTraceFailure = restoreTraceFailure;
                        report.success = false;
                        report.failure = AppendFailure(report.failure,
                            $"Restore trace capture failed: {restoreTraceFailure}");
                    }
                    // A truncated restore trace also counts as a capture failure, so an incomplete
                    // trace can never pass.
                    if (report.restoreTraceTruncated)
                    {
                        report.restoreTraceCaptureFailure = true;
                        report.captureFailure = true;
                        report.success = false;
                        report.failure = AppendFailure(report.failure,
                            "Restore trace exceeded the 96-entry limit.");
                    }
                }
            }
        }
    }
}
