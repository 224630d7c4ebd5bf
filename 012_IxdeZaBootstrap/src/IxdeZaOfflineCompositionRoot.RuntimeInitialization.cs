/*
 * Starts the offline runtime as a single coroutine that runs gated stages in order. It checks the
 * scene dependencies, waits for the VoxelPlay environment and the controller's first spawn,
 * composes the runtime, waits for the backend, and then takes either the identity-aware path or
 * the plain restore path. After that it binds the scene systems, subscribes to voxel clicks and
 * marks the runtime ready. When a launch shell or editor wait applies, it then holds the player
 * with the controller disabled until nearby structures and the view settle, and finally brings up
 * the world UI. Each wait compares the caller's epoch with _runtimeAttemptEpoch, so a newer
 * attempt makes an older coroutine stop at its next check. Failures go through FailRuntimeStartup
 * together with that epoch, and progress goes through ReportLoading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelDefinition = VoxelPlay.VoxelDefinition;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap;

/// <summary>
/// Non-authoritative adapter that composes IxdeZa stores with the current VoxelPlay scene.
/// </summary>
public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Forwards progress only while a launch shell exists and is in the Loading state; in any other
    /// case the call does nothing, so later stages can report without checking the shell first.
    /// </summary>
    void ReportLoading(
        IxdeZaLoadingStage stage,
        float progress,
        string detail = null)
    {
        if (_launchShell == null ||
            _launchShell.State != IxdeZaLaunchShellState.Loading)
        {
            return;
        }

        _launchShell.ReportLoading(stage, progress, detail);
    }

    /// <summary>
    /// Counts unfinished placement jobs whose site dimension matches the active dimension and that
    /// IsEntryOrNearStructure accepts for the anchor. It returns 0 when no job list exists. The
    /// warmup loop uses this count as its remaining-work figure.
    /// </summary>
    int CountNearbyStructureWork()
    {
        if (_structurePlacementJobs is null)
        {
            return 0;
        }

        // Measures from the player controller when there is one, otherwise from this component's
        // own transform.
        var anchor = controller != null
            ? controller.transform.position
            : transform.position;
        // The comparison below is a lifted nullable comparison, so a null active dimension never
        // matches a site that has a concrete dimension.
        ContentKey? dimension = ActiveDimension;
        var count = 0;

        foreach (var job in _structurePlacementJobs)
        {
            if (job.Finished)
            {
                continue;
            }

            var siteDim = StructureSiteDimension(job.Nominal);
            if (dimension != siteDim)
            {
                continue;
            }

            if (IsEntryOrNearStructure(job, anchor))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Applies the same filters as CountNearbyStructureWork but returns at the first match. When
    /// the job list does not exist yet, it reports work as pending only for the IsekaiGuild pack
    /// with an identity session present.
    /// </summary>
    bool HasNearbyStructureWork()
    {
        if (_structurePlacementJobs is null)
        {
            return _selectedPack == IxdeZaBuiltInPack.IsekaiGuild && _identitySession is not null;
        }

        var anchor = controller != null
            ? controller.transform.position
            : transform.position;
        ContentKey? dimension = ActiveDimension;

        foreach (var job in _structurePlacementJobs)
        {
            if (job.Finished)
            {
                continue;
            }

            var siteDim = StructureSiteDimension(job.Nominal);
            if (dimension != siteDim)
            {
                continue;
            }

            if (IsEntryOrNearStructure(job, anchor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the epoch on entry so that a coroutine started for a superseded attempt exits before
    /// it touches the scene.
    /// </summary>
    System.Collections.IEnumerator InitializeRuntime(int attemptEpoch)
    {
        if (attemptEpoch != _runtimeAttemptEpoch)
        {
            yield break;
        }

        if (environment == null)
        {
            FailRuntimeStartup(
                "Không tìm thấy VoxelPlayEnvironment trong scene.",
                attemptEpoch);
            yield break;
        }

        if (controller == null)
        {
            FailRuntimeStartup(
                "Không tìm thấy VoxelPlayFirstPersonController trong scene.",
                attemptEpoch);
            yield break;
        }

        // Later readiness checks require this definition's index to be above 2.
        _sampleVoxelDefinition = Resources.Load<VoxelDefinition>(
            SampleVoxelResourcePath);
        if (_sampleVoxelDefinition == null)
        {
            FailRuntimeStartup(
                "Không tải được SampleVoxel từ Resources.",
                attemptEpoch);
            yield break;
        }

        // Waits until the environment is initialized, the forced chunks are ready and the sample
        // voxel index exceeds 2. The limit uses real time, so time scale does not stretch it;
        // after 120 seconds startup fails.
        var readinessDeadline = Time.realtimeSinceStartup + 120f;
        // Starting at 0 lets the first eligible frame attempt a repair at once; after that,
        // repairs happen at most once per second.
        var nextForcedDiscoveryRepairAt = 0f;
        var forcedDiscoveryRepairAttempts = 0;
        while (!environment.initialized ||
               !environment.IsForcedChunksReady() ||
               _sampleVoxelDefinition.index <= 2)
        {
            if (attemptEpoch != _runtimeAttemptEpoch)
            {
                yield break;
            }

            var now = Time.realtimeSinceStartup;
            float forcedProgress = 0f;
            // The conditions short-circuit, so the call that fills forcedProgress runs only when
            // the environment is initialized and the throttle has elapsed. Otherwise the progress
            // value stays 0.
            if (environment.initialized &&
                now >= nextForcedDiscoveryRepairAt &&
                !environment.IsForcedChunksReady(ref forcedProgress) &&
                IsForcedChunkDiscoveryStalled())
            {
                // The throttle moves forward before the repair runs, so a repair that requeues
                // nothing still waits one second before the next try.
                nextForcedDiscoveryRepairAt = now + 1f;
                var repairs = RepairForcedChunkDiscovery();
                // Checks again right after the repair; unlike the top of the loop, this check also
                // exits when the component is disabled.
                if (attemptEpoch != _runtimeAttemptEpoch || !enabled)
                {
                    yield break;
                }

                // Only repairs that requeued at least one coordinate raise the attempt counter and
                // log a warning.
                if (repairs > 0)
                {
                    forcedDiscoveryRepairAttempts++;
                    Debug.LogWarning(
                        "IxdeZa repaired a stalled VP4 forced-chunk readiness pass by rechecking and requeueing " +
                        repairs +
                        " required chunk coordinates (attempt=" +
                        forcedDiscoveryRepairAttempts +
                        ", progress=" +
                        forcedProgress + ").",
                        this);
                }
            }

            // The deadline is checked after any repair on that frame. The failure message takes a
            // snapshot of the queue counts and the sample index for diagnosis.
            if (Time.realtimeSinceStartup >= readinessDeadline)
            {
                float timedOutProgress = 0f;
                environment.IsForcedChunksReady(ref timedOutProgress);
                FailRuntimeStartup(
                    "VP4 startup readiness timed out: initialized=" +
                    environment.initialized +
                    ", forcedProgress=" + timedOutProgress +
                    ", discoveryPending=" + environment.chunksInNearDiscoveryQueueCount +
                    ", renderPending=" + environment.chunksInRenderQueueCount +
                    ", meshPending=" + environment.chunksInMeshQueueCount +
                    ", sampleVoxelIndex=" + _sampleVoxelDefinition.index + ".",
                    attemptEpoch);
                yield break;
            }

            // Before initialization the loader shows a fixed 0.5 under Preparing; after it, the
            // forced-chunk progress shows under Environment.
            if (environment.initialized)
            {
                float progress = 0f;
                environment.IsForcedChunksReady(ref progress);
                ReportLoading(
                    IxdeZaLoadingStage.Environment,
                    progress);
            }
            else
            {
                ReportLoading(
                    IxdeZaLoadingStage.Preparing,
                    0.5f);
            }

            yield return null;
        }

        // Later steps need the spawn-aware adapter's spawn and owner-restore methods, so any other
        // controller type ends startup here.
        if (controller is not VoxelPlay4SpawnAwareFirstPersonController spawnController)
        {
            FailRuntimeStartup(
                "Thiếu adapter xác nhận hoàn tất đặt nhân vật VP4.",
                attemptEpoch);
            yield break;
        }

        // Gives the spawn its own 120-second limit. Reported progress is the elapsed time divided
        // by 8 and capped at 0.9, for example 4 seconds gives 0.5 and 8 seconds or more gives 0.9.
        var nativeSpawnDeadline = Time.realtimeSinceStartup + 120f;
        var spawnStarted = Time.realtimeSinceStartup;
        while (true)
        {
            if (attemptEpoch != _runtimeAttemptEpoch || !enabled)
            {
                yield break;
            }

            if (spawnController.HasCompletedInitialSpawn(
                    environment,
                    environment.world))
            {
                break;
            }

            ReportLoading(
                IxdeZaLoadingStage.Controller,
                Mathf.Min(
                    0.9f,
                    (Time.realtimeSinceStartup - spawnStarted) / 8f));

            if (Time.realtimeSinceStartup >= nativeSpawnDeadline)
            {
                FailRuntimeStartup(
                    "VP4 chưa hoàn tất đặt nhân vật và collider khi mở world.",
                    attemptEpoch);
                yield break;
            }

            yield return null;
        }

        ReportLoading(
            IxdeZaLoadingStage.RuntimeSystems,
            KingdomTownPrepareFrameSeconds);

        // With a shell present, waits one frame before the synchronous compose step and checks the
        // epoch and enabled state again after resuming.
        if (_launchShell != null)
        {
            yield return null;
            if (attemptEpoch != _runtimeAttemptEpoch || !enabled)
            {
                yield break;
            }
        }

        // One stopwatch is shared by every phase. LogStartupPhase restarts it after each log, so
        // each logged figure covers only the time since the previous log or restart.
        var phase = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // C# iterators cannot yield inside a try block that has a catch, so synchronous work
            // sits in try blocks like this one and its exceptions become startup failures.
            ComposeRuntime();
            ConfigureNativeHealthBridge();
            LogStartupPhase("compose", phase);
        }
        catch (Exception exception)
        {
            FailRuntimeStartup(
                exception.GetType().Name + ": " + exception.Message,
                attemptEpoch);
            yield break;
        }

        // Polls the backend once per frame with no deadline. Each poll refreshes the type index
        // bindings and shows the backend's readiness message as status whenever that message is
        // not blank.
        while (!_backend.IsReady)
        {
            if (attemptEpoch != _runtimeAttemptEpoch)
            {
                yield break;
            }

            _backend.RefreshTypeIndexBindings();
            if (!string.IsNullOrWhiteSpace(_backend.ReadinessMessage))
            {
                _statusMessage = _backend.ReadinessMessage;
            }

            yield return null;
        }
        // Identity launches prepare and complete the identity runtime; any other launch calls
        // RestoreRuntime instead.
        if (_identityLaunchKind.HasValue)
        {
            // Reads the saved owner position from the load preparation's single actor before
            // CompleteIdentityRuntime runs. It stays null when there is no load preparation.
            var restoredOwnerPosition = _identityLoadPreparation is not null
                ? FindSingleActor(_identityLoadPreparation.Ability.Actors, _identityLoadPreparation.Actor).OwnerPosition
                : (AbilityVector?)null;
            if (_identityLoadPreparation is not null)
            {
                // Waits up to 120 seconds for pending landmark generation. A failed
                // CheckGenerationHealth ends the coroutine without a FailRuntimeStartup call here.
                var generationDeadline = Time.realtimeSinceStartup + 120f;
                while (HasPendingLandmarkGeneration(
                    environment.world.detailGenerators))
                {
                    if (attemptEpoch != _runtimeAttemptEpoch ||
                        !CheckGenerationHealth())
                    {
                        yield break;
                    }
                    if (Time.realtimeSinceStartup >= generationDeadline)
                    {
                        FailRuntimeStartup(
                            "Identity-aware load timed out waiting for generated voxel publication.",
                            attemptEpoch);
                        yield break;
                    }
                    yield return null;
                }
                ReportLoading(
                    IxdeZaLoadingStage.RuntimeSystems,
                    CineMoveEase);
                // Requests the saved world's chunks first, then polls until they are populated,
                // with a separate 120-second limit. In this loop the epoch is checked after the
                // yield rather than before it.
                RequestIdentityLoadChunks(_identityLoadPreparation.World);
                var populationDeadline = Time.realtimeSinceStartup + 120f;
                while (!AreIdentityLoadChunksPopulated(
                           _identityLoadPreparation.World))
                {
                    if (Time.realtimeSinceStartup >= populationDeadline)
                    {
                        FailRuntimeStartup(
                            "Identity-aware load timed out while preparing populated chunk targets.",
                            attemptEpoch);
                        yield break;
                    }
                    yield return null;
                    if (attemptEpoch != _runtimeAttemptEpoch)
                    {
                        yield break;
                    }
                }
            }
            // Creature spawn preparation runs only for a new identity under the IsekaiGuild pack.
            if (_identityNewPreparation is not null &&
                _selectedPack == IxdeZaBuiltInPack.IsekaiGuild)
            {
                ReportLoading(
                    IxdeZaLoadingStage.RuntimeSystems,
                    BareHandSwingSeconds);
                var preparation = PrepareIdentityCreatureSpawns(attemptEpoch);
                while (true)
                {
                    bool hasMore;
                    // Only MoveNext sits inside the try, so an exception from the nested
                    // enumerator is caught and reported while its yielded values pass through
                    // outside the catch.
                    try { hasMore = preparation.MoveNext(); }
                    catch (Exception exception)
                    {
                        FailRuntimeStartup(
                            "Creature spawn preparation failed: " + exception.Message,
                            attemptEpoch);
                        yield break;
                    }
                    if (!hasMore)
                    {
                        break;
                    }
                    yield return preparation.Current;
                }
                // The new-identity preparation is checked for null again after the enumerator
                // finishes, together with the epoch and enabled state.
                if (_identityNewPreparation is null ||
                    attemptEpoch != _runtimeAttemptEpoch ||
                    !enabled)
                {
                    yield break;
                }
            }
            if (!CheckGenerationHealth())
            {
                yield break;
            }
            LogStartupPhase("identity-prepare", phase);
            ReportLoading(
                IxdeZaLoadingStage.RuntimeSystems,
                0.7f);
            if (_launchShell != null)
            {
                yield return null;
                if (attemptEpoch != _runtimeAttemptEpoch ||
                    !enabled ||
                    !CheckGenerationHealth())
                {
                    yield break;
                }
            }
            // Restarts the stopwatch so that the identity-complete figure covers only
            // CompleteIdentityRuntime. Starting the owner restore shares this try, so a failure in
            // either step gets the same message.
            try
            {
                phase.Restart();
                CompleteIdentityRuntime();
                LogStartupPhase("identity-complete", phase);
                if (restoredOwnerPosition.HasValue)
                {
                    var restored = restoredOwnerPosition.Value;
                    // Converts the saved AbilityVector components to float for Unity's Vector3.
                    spawnController.BeginOwnerPositionRestore(
                        new Vector3(
                            (float)restored.X,
                            (float)restored.Y,
                            (float)restored.Z));
                }
            }
            catch (Exception exception)
            {
                FailRuntimeStartup(
                    "Khởi tạo thế giới thất bại: " +
                    exception.GetType().Name + ": " + exception.Message,
                    attemptEpoch);
                yield break;
            }
            // Waits up to 120 seconds for the saved destination chunks and colliders to be ready,
            // requesting them again on every frame. On timeout it logs the adapter's wait
            // description and then fails.
            if (restoredOwnerPosition.HasValue)
            {
                var deadline = Time.realtimeSinceStartup + 120f;
                while (!spawnController.IsOwnerPositionRestoreReady())
                {
                    if (attemptEpoch != _runtimeAttemptEpoch ||
                        !enabled ||
                        !CheckGenerationHealth())
                    {
                        yield break;
                    }
                    if (Time.realtimeSinceStartup >= deadline)
                    {
                        Debug.LogWarning(
                            "IXDEZA_OWNER_RESTORE_TIMEOUT " +
                            spawnController.DescribeOwnerPositionRestoreWait());
                        FailRuntimeStartup(
                            "Saved owner destination chunks/colliders are not ready.",
                            attemptEpoch);
                        yield break;
                    }
                    spawnController.RequestOwnerPositionRestoreChunks();
                    yield return null;
                }
                // Finishes the owner restore only after the adapter reports that the destination
                // is ready.
                try
                {
                    spawnController.CompleteOwnerPositionRestore();
                }
                catch (Exception exception)
                {
                    FailRuntimeStartup(
                        "Saved owner restore failed: " + exception.Message,
                        attemptEpoch);
                    yield break;
                }
            }
        }
        else
        {
            try
            {
                RestoreRuntime();
            }
            catch (Exception exception)
            {
                FailRuntimeStartup(
                    "Khởi tạo gameplay thất bại: " +
                    exception.GetType().Name + ": " + exception.Message,
                    attemptEpoch);
                yield break;
            }
        }

        // Legacy creature placement runs only for non-identity launches that have a creature
        // authority, using the same manual MoveNext pattern as above.
        if (!_identityLaunchKind.HasValue && _creatureAuthority is not null)
        {
            var preparation = PrepareLegacyCreatureActors(attemptEpoch);
            while (true)
            {
                bool hasMore;
                try { hasMore = preparation.MoveNext(); }
                catch (Exception exception)
                {
                    FailRuntimeStartup(
                        "Legacy creature placement failed: " + exception.Message,
                        attemptEpoch);
                    yield break;
                }
                if (!hasMore)
                {
                    break;
                }
                yield return preparation.Current;
            }
            if (attemptEpoch != _runtimeAttemptEpoch || !enabled)
            {
                yield break;
            }
        }
        // The stopwatch was last restarted at the identity-complete log or the compose log, so
        // this figure includes every wait since then.
        LogStartupPhase("restore", phase);

        ReportLoading(
            IxdeZaLoadingStage.RuntimeSystems,
            0.9f);

        if (_launchShell != null)
        {
            yield return null;
            if (attemptEpoch != _runtimeAttemptEpoch || !enabled)
            {
                yield break;
            }
        }

        // Binds scene systems in a fixed order: the guild quest actor, the creature scene, ability
        // presentation, VFX, locomotion, and then the commission board when guild gameplay exists.
        try
        {
            if (_guildQuestHandoff is not null)
            {
                _guildQuestHandoff.EnsureActor(_actor);
            }

            if (_creatureAuthority is not null)
            {
                InitializeCreatureScene();
            }

            InitializeAbilityPresentation();
            BindAbilityVfx();
            InitializeAbilityLocomotion();
            if (_guildGameplay is not null)
            {
                ConfigureGuildCommissionBoard();
            }
            LogStartupPhase("scene", phase);
        }
        catch (Exception exception)
        {
            FailRuntimeStartup(
                "Khởi tạo gameplay thất bại: " +
                exception.GetType().Name + ": " + exception.Message,
                attemptEpoch);
            yield break;
        }

        if (!CheckGenerationHealth())
        {
            yield break;
        }

        // The click handler is attached only after every earlier step succeeds, so a failed or
        // superseded attempt returns before it subscribes.
        environment.OnVoxelClick += HandleVoxelClick;
        _subscribed = true;
        try
        {
            // Saves the last world slot to PlayerPrefs only for interactive launches outside batch
            // mode that have a non-empty slot. The in-flight flag is cleared either way.
            IsReady = true;
            if (_interactiveOfflineLaunchInFlight &&
                !Application.isBatchMode &&
                !string.IsNullOrEmpty(_lastInteractiveWorldSlot))
            {
                PlayerPrefs.SetString(
                    "ixdeza.last-world.v1",
                    _lastInteractiveWorldSlot);
                PlayerPrefs.Save();
            }

            _interactiveOfflineLaunchInFlight = false;
            Debug.Log(
                "IxdeZa offline runtime ready with pack " +
                ActivePackId + ".",
                this);
        }
        catch (Exception exception)
        {
            FailRuntimeStartup(
                "Khởi tạo giao diện world thất bại: " +
                exception.GetType().Name + ": " + exception.Message,
                attemptEpoch);
            yield break;
        }
        // The editor launch waits by default. Setting IXDEZA_EDITOR_LAUNCH_WAIT to "0" skips
        // it.
        bool waitForEditorLaunch = !Application.isBatchMode &&
            IxdeZaEditorLaunchOptions.IsConfigured &&
            System.Environment.GetEnvironmentVariable(
                "IXDEZA_EDITOR_LAUNCH_WAIT") != "0";

        // Entry warmup runs only when a controller exists. The controller is disabled, and on
        // every exit path from this block it returns to the enabled state it had before.
        if ((_launchShell != null || waitForEditorLaunch) &&
            controller != null)
        {
            // Keep VP4's camera controller out of the picture until the
            // player is actually standing.
            var controllerWasEnabled = controller.enabled;
            controller.enabled = false;
            _structureEntryWarmup = true;

            // When the 60-second limit passes, the loop stops and startup continues even if work
            // remains; this step does not fail on timeout.
            var warmupDeadline = Time.realtimeSinceStartup + 60.0f;
            // Holds the warmup start time; elapsed warmup seconds and the time-based progress are
            // measured from it.
            var generationDeadline = Time.realtimeSinceStartup;
            // Keeps the peak remaining count, so progress equals 1 minus remaining over peak. For
            // example, a peak of 8 with 2 remaining gives 0.75.
            var mostSites = CountNearbyStructureWork();
            ReportLoading(
                IxdeZaLoadingStage.SaveRestore,
                0f);
            // Keeps waiting while nearby structure work is pending before the lift, or, outside
            // near-settle mode, while kingdom road planning is pending.
            while (Time.realtimeSinceStartup < warmupDeadline &&
                   (HasNearbyStructureWorkBeforeLift() ||
                    (!WorldSettleNear && KingdomRoadPlanningPending())))
            {
                if (WorldSettleNear)
                {
                    RaiseSettleBudget();
                }
                NoteEntrySitesDone(generationDeadline);
                var remaining = CountNearbyStructureWork();
                mostSites = Mathf.Max(mostSites, remaining);
                var fraction = mostSites > 0
                    ? 1f - remaining / (float)mostSites
                    : 0f;
                // Time-based progress is elapsed divided by 30 and capped at 0.9, so 15 seconds
                // gives 0.5. The larger of the two figures is shown, capped at 0.95.
                var pace = Mathf.Min(0.9f,
                    (Time.realtimeSinceStartup - generationDeadline) / 30f);
                ReportLoading(
                    IxdeZaLoadingStage.SaveRestore,
                    Mathf.Min(0.95f, Mathf.Max(fraction, pace)),
                    remaining > 0
                        ? "Còn " + remaining + " công trình quanh bạn đang dựng"
                        : null);

                // Checked after the progress report. A superseded, disabled or no-longer-ready
                // runtime clears the warmup flag and restores the controller before exiting.
                if (attemptEpoch != _runtimeAttemptEpoch || !enabled || !IsReady)
                {
                    _structureEntryWarmup = false;
                    if (controller != null)
                    {
                        controller.enabled = controllerWasEnabled;
                    }

                    yield break;
                }

                yield return null;
            }

            // Called once more after the loop so that the entry summary in the log includes sites
            // finished on the last frame.
            NoteEntrySitesDone(generationDeadline);
            Debug.Log(
                "IXDEZA_ENTRY_STRUCTURES built in " +
                (Time.realtimeSinceStartup - generationDeadline).ToString("F1") +
                "s pending=" + PendingStructurePlacementCount +
                " ring=" + (WorldSettleNear ? "near" : "full") +
                EntrySitesSummary());
            _structureEntryWarmup = false;

            // The settle phase runs only when WorldSettleEnabled is set. EndWorldViewSettle runs
            // on both the cancel path and the completion path, and the reported fraction is capped
            // at 0.98.
            var viewStarted = Time.realtimeSinceStartup;
            _structureEntryViewWait = true;
            if (WorldSettleEnabled)
            {
                ReportLoading(
                    IxdeZaLoadingStage.PerformanceSettle,
                    0f);
                var settle = BeginWorldViewSettle(
                    controller.transform.position);
                while (true)
                {
                    if (attemptEpoch != _runtimeAttemptEpoch || !enabled || !IsReady)
                    {
                        EndWorldViewSettle(settle, "start");
                        if (controller != null)
                        {
                            controller.enabled = controllerWasEnabled;
                        }

                        yield break;
                    }

                    if (StepWorldViewSettle(settle, out var fraction))
                    {
                        break;
                    }

                    ReportLoading(
                        IxdeZaLoadingStage.PerformanceSettle,
                        Mathf.Min(0.98f, fraction));
                    yield return null;
                }

                EndWorldViewSettle(settle, "start");
            }
            // Creation of generated chunks is released only after the view wait ends. The
            // controller then gets back its previous enabled state, and measurement of the
            // post-entry frames starts.
            _structureEntryViewWait = false;
            ReleaseGeneratedChunkCreation("start");

            Debug.Log(
                "IXDEZA_ENTRY_VIEW seconds=" +
                (Time.realtimeSinceStartup - viewStarted).ToString("F1") +
                " ring=" + (WorldSettleNear ? "near" : "full"));
            Debug.Log(
                "IXDEZA_ENTRY_READY seconds=" +
                (Time.realtimeSinceStartup - generationDeadline).ToString("F1"));
            controller.enabled = controllerWasEnabled;
            // Measure the first frames after entry.
            StartCoroutine(MeasurePostEntryFrames("start"));
        }

        // After the shell is dismissed, the player UI is created and the ready status is set.
        // Default NPC hosts are populated only when enabled and outside DungeonRun, and the
        // ability clock resumes for this epoch.
        try
        {
            DismissInteractiveShell();
            CreatePlayerUiIfSupported();
            _statusMessage = BuildReadyStatus();
            if (populateDefaultNpcs &&
                _selectedGameplayMode != WorldGameplayMode.DungeonRun)
            {
                PopulateDefaultNpcHosts();
            }

            ResumeStartupAbilityClock(attemptEpoch);
        }
        catch (Exception exception)
        {
            FailRuntimeStartup(
                "Khởi tạo giao diện world thất bại: " +
                exception.GetType().Name + ": " + exception.Message,
                attemptEpoch);
        }
    }

    /// <summary>
    /// Logs the phase's elapsed milliseconds and the current frame, then restarts the watch so that
    /// consecutive calls measure back-to-back segments.
    /// </summary>
    static void LogStartupPhase(string name, System.Diagnostics.Stopwatch watch)
    {
        Debug.Log(
            "IXDEZA_STARTUP_PHASE name=" + name +
            " ms=" + watch.ElapsedMilliseconds +
            " frame=" + Time.frameCount);
        watch.Restart();
    }
}
