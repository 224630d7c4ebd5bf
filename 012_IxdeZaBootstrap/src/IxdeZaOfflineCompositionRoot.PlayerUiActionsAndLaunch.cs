/*
 * Handles two jobs for the offline composition root: routing presentation-layer player requests
 * into validated game operations, and the launch sequence from Awake to a running offline world or
 * a hand-off to the network root. Each UI entry point first checks pending creative publication,
 * then readiness, then capability. Only after those checks does it call a domain service, and it
 * reduces the outcome to a submission status. At launch, environment variables and command-line
 * options configure VoxelPlay and catch conflicting choices before any world exists. The code then
 * picks one of three paths: network start, the interactive shell, or a direct offline start.
 * Offline startup increments _runtimeAttemptEpoch, and deferred coroutines compare against it so
 * that a superseded attempt quietly stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Projects the active actor's progression and equipment for presentation.
        /// Returns null until content and progression are ready.
        /// </summary>
        internal IxdeZaCharacterProgressionSnapshot CaptureCharacterProgressionSnapshot()
        {
            // A missing dependency, an invalid actor or a missing progression snapshot all return
            // null, so callers must read null as "not ready yet" rather than as a character with
            // no progression.
            if (!IsReady || _activePack == null || _content == null ||
                _progressions == null || !_actor.IsValid ||
                !_progressions.TryGetSnapshot(_actor, out var snapshot))
            {
                return null;
            }

            // The projection receives the current preparation-place flag; the same flag decides
            // below whether retraining is allowed.
            IxdeZaCharacterProgressionSnapshot projected =
                IxdeZaCharacterProgressionSnapshotProjector.Project(
                    _activePack, snapshot, IsAtPreparationPlace);
            // Equipment is attached only when the store exists, has an entry for this actor, and
            // that entry holds at least one item; otherwise the bare projection is returned.
            if (_equipmentStore != null &&
                _equipmentStore.TryGet(_actor, out var equipment) &&
                equipment.Items.Count > 0)
            {
                var items = new List<IxdeZaEquippedItemUiSnapshot>(equipment.Items.Count);
                for (int itemIndex = 0; itemIndex < equipment.Items.Count; itemIndex++)
                {
                    EquippedItem item = equipment.Items[itemIndex];
                    // Each UI entry pairs the item's slot with the declaration key looked up in
                    // the active pack's content for that item type.
                    items.Add(new IxdeZaEquippedItemUiSnapshot(
                        item.Slot,
                        _activePack.Content.GetDeclaration(item.ItemType).Key));
                }

                projected.WithEquipment(items);
            }

            return projected;
        }

        /// <summary>
        /// Presentation entry point for progression changes. Requests re-read validated state and
        /// do not publish values copied by the panel.
        /// </summary>
        internal IxdeZaPlayerUiSubmissionStatus ExecuteCharacterProgressionAction(
            IxdeZaCharacterProgressionAction action)
        {
            // Pending publication is checked before readiness, so while one is pending every
            // request reports PublicationInProgress even if the root is also not ready.
            if (RejectPendingCreativePublication())
                return IxdeZaPlayerUiSubmissionStatus.PublicationInProgress;
            // Missing services, an invalid actor or a null Progression report Stale rather than
            // Rejected, which separates outdated panel state from a request the rules refused.
            if (!IsReady || _attributeProgression == null || _progressions == null || !_actor.IsValid)
                return IxdeZaPlayerUiSubmissionStatus.Stale;
            if (Progression == null)
                return IxdeZaPlayerUiSubmissionStatus.Stale;

            AttributeProgressionResult result;
            // Both operations get the actor and the revision the panel last read; the panel's
            // values go in only as a request to the progression service.
            switch (action.Kind)
            {
                case IxdeZaProgressionActionKind.Allocate:
                    result = _attributeProgression.Allocate(
                        _actor,
                        action.ExpectedRevision,
                        action.AttributeKey,
                        action.Amount);
                    break;
                case IxdeZaProgressionActionKind.Retrain:
                    // Retraining is refused here without calling the service whenever the player
                    // is not at the preparation place.
                    if (!IsAtPreparationPlace)
                        return IxdeZaPlayerUiSubmissionStatus.Rejected;
                    result = _attributeProgression.Retrain(_actor, action.ExpectedRevision);
                    break;
                // Unknown progression kinds report Rejected, whereas ExecutePlayerUiAction reports
                // unknown kinds as Unsupported.
                default:
                    return IxdeZaPlayerUiSubmissionStatus.Rejected;
            }

            // Every non-Committed service status collapses to Rejected, so the specific refusal
            // reason does not reach the caller.
            if (result.Status != AttributeProgressionStatus.Committed)
                return IxdeZaPlayerUiSubmissionStatus.Rejected;

            return IxdeZaPlayerUiSubmissionStatus.Committed;
        }

        /// <summary>
        /// Executes a supported player command from the presentation layer.
        /// </summary>
        internal IxdeZaPlayerUiSubmissionStatus ExecutePlayerUiAction(IxdeZaPlayerUiAction action)
        {
            if (RejectPendingCreativePublication())
                return IxdeZaPlayerUiSubmissionStatus.PublicationInProgress;
            if (!IsReady || !HasActivePlayerUiContent)
                return IxdeZaPlayerUiSubmissionStatus.Stale;
            // The capability check against the active pack comes before any state change, so an
            // unsupported request leaves the current notification untouched.
            if (!IxdeZaPlayerUiCapabilities.SupportsAction(_activePack, action))
                return IxdeZaPlayerUiSubmissionStatus.Unsupported;

            // The notification is cleared only once dispatch is certain, so a handler can post a
            // fresh message; Stale and Unsupported results keep the old one visible.
            _playerNotification = IxdeZaUiMessage.None;
            bool accepted;
            switch (action.Kind)
            {
                case IxdeZaPlayerUiActionKind.SelectHotbar:
                    accepted = TrySelectHotbar(action.Slot);
                    break;
                case IxdeZaPlayerUiActionKind.CastAbility:
                    accepted = TryCastAbilitySlot(action.Slot);
                    break;
                case IxdeZaPlayerUiActionKind.EquipItem:
                    accepted = TryCraftGuildWard();
                    break;
                case IxdeZaPlayerUiActionKind.Craft:
                    accepted = TryCraftRecipe(
                        action.RecipeKey,
                        action.ExpectedInventoryRevision,
                        action.Quantity);
                    break;
                case IxdeZaPlayerUiActionKind.TurnIn:
                    accepted = TryTurnInGuildCommissionAtGuild();
                    break;
                case IxdeZaPlayerUiActionKind.AssignAbility:
                    accepted = TryEquipAuthoredAbility(
                        action.Slot,
                        action.AbilityKey,
                        action.ExpectedLoadoutRevision);
                    break;
                case IxdeZaPlayerUiActionKind.FormBond:
                    accepted = TryFormForestSpriteBond();
                    break;
                case IxdeZaPlayerUiActionKind.WeakenMonster:
                    accepted = TrySubmitTargetAction(BuiltInWorldPackIds.WeakenMonster);
                    break;
                case IxdeZaPlayerUiActionKind.DefeatMonster:
                    accepted = TrySubmitTargetAction(BuiltInWorldPackIds.DefeatMonster);
                    break;
                // The three interactions are tried in order with short-circuit ||: talking to a
                // target figure, then a door, then a portal. The first one that accepts ends the
                // request, so at most one interaction happens per submission.
                case IxdeZaPlayerUiActionKind.Interact:
                    accepted = TryTalkToTargetFigure() ||
                        TryExecuteDoorInteraction() || TryExecutePortalInteraction();
                    break;
                case IxdeZaPlayerUiActionKind.SaveNow:
                    accepted = SaveNow();
                    break;
                case IxdeZaPlayerUiActionKind.SaveAndQuit:
                    accepted = SaveAndQuit();
                    break;
                case IxdeZaPlayerUiActionKind.ResetPlaytest:
                    accepted = RequestNewPlaytestReset();
                    break;
                case IxdeZaPlayerUiActionKind.ConsumeInventoryItem:
                    // For this kind the action's RecipeKey field is passed on together with the
                    // slot and the inventory revision.
                    accepted = TryConsumeInventoryItem(
                        action.Slot,
                        action.RecipeKey,
                        action.ExpectedInventoryRevision);
                    break;
                default:
                    return IxdeZaPlayerUiSubmissionStatus.Unsupported;
            }

            // Each handler reports a bool; false maps to Rejected and true to Committed.
            return accepted
                ? IxdeZaPlayerUiSubmissionStatus.Committed
                : IxdeZaPlayerUiSubmissionStatus.Rejected;
        }

        /// <summary>
        /// The order matters: source-retirement check, thread capture, recovery hand-over,
        /// VoxelPlay tuning, option parsing, and only then the choice of launch path. Every fatal
        /// option error calls Fail and disables the component so Unity stops calling its update
        /// methods.
        /// </summary>
        void Awake()
        {
            RequireSourceRetirementClear();
            // Stores the managed id of the thread running Awake, which is Unity's main thread, in
            // _templateSourceThread.
            _templateSourceThread = Thread.CurrentThread.ManagedThreadId;
            // The pending recovery is taken and cleared, so it is consumed exactly once; a
            // non-null recovery also forces the interactive shell further down.
            InteractiveWorldRecovery recovery = _pendingInteractiveRecovery;
            _pendingInteractiveRecovery = null;
            if (recovery != null)
            {
                _offlineWorldCatalogRoot = recovery.CatalogRoot;
                _interactiveRecoveryMessage = recovery.Message;
            }

            // The inspector reference wins; otherwise the first VoxelPlayEnvironment in the scene
            // is used, and it may still be null, which is why every tweak below checks it.
            if (environment == null) environment = FindAnyObjectByType<VoxelPlayEnvironment>();
            // Give VP4 a pooled mesh-job buffer owner unless one is configured.
            // IXDEZA_VP_KEEP_MESH_BUFFERS=0 disables it; =notrim keeps pooled buffers untrimmed.
            string keepMeshBuffers = System.Environment.GetEnvironmentVariable("IXDEZA_VP_KEEP_MESH_BUFFERS");
            // Example: variable unset gives a pool with Trim true; "notrim" gives a pool with Trim
            // false; "0" gives no pool. An already configured pool is never replaced.
            if (keepMeshBuffers != "0" && environment != null && environment.meshJobBufferPool == null) {
                environment.meshJobBufferPool = new MeshJobBufferPool { Trim = keepMeshBuffers != "notrim" };
            }
            // Move collider baking to the worker pool. IXDEZA_VP_COLLIDER_BAKE_ON_WORKER=0
            // keeps the configured baking mode.
            if (System.Environment.GetEnvironmentVariable("IXDEZA_VP_COLLIDER_BAKE_ON_WORKER") != "0" &&
                environment != null) {
                // Any value other than "0", including an unset variable, turns worker baking on.
                environment.colliderBakeOnWorker = true;
            }
            // Tunable via IXDEZA_VP_COLLIDER_BAKE_THREADS (positive int);
            //     0 / negative / unparseable leaves the configured value.
            if (environment != null &&
                int.TryParse(System.Environment.GetEnvironmentVariable("IXDEZA_VP_COLLIDER_BAKE_THREADS"), out int bakeThreads) &&
                bakeThreads >= 1) {
                environment.colliderBakeThreads = bakeThreads;
            }
            ApplyDetailSearchAheadMode();
            IxdeZaViewDistance.Apply(environment);
            // This is always false here, so a direct start passes initializeDelayedEnvironment
            // false and native initialization follows the deferred or skipped branch of
            // InitializePreparedNativeEnvironment.
            bool keepInitialEnvironmentInactive = false;
            string[] launchArgs = System.Environment.GetCommandLineArgs();
            // The selector must be resolved before any VoxelPlay runtime work.
            // Invalid and unsafe selectors are fatal in both interactive and direct launches.
            try
            {
                // ORed with the existing value, so a request already set on the component stays
                // set whatever the arguments say.
                _wholeWorldMemoryRequested = _wholeWorldMemoryRequested ||
                    IxdeZaWholeWorldMemoryLaunchOptions.Resolve(launchArgs);
                RequireWholeWorldColdPoolRefusal(environment, true);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the selector is reported with the fixed
                // InvalidConfiguration message, while an InvalidOperationException shows its own
                // message.
                _wholeWorldMemorySelectorInvalid = true;
                Fail(IxdeZaWholeWorldMemoryLaunchOptions.Message(
                    WholeWorldColdPoolRefusal.InvalidConfiguration));
                enabled = false;
                return;
            }
            catch (InvalidOperationException caught)
            {
                Fail(caught.Message);
                enabled = false;
                return;
            }
            // Pack resolution has no failure handling of its own here.
            _selectedPack = IxdeZaPackLaunchOptions.Resolve(launchArgs);
            try
            {
                _initialMesherConstructionRequested =
                    IxdeZaInitialMesherLaunchOptions.Resolve(launchArgs);
            }
            catch (ArgumentException caught)
            {
                Fail("Invalid initial mesher launch option: " + caught.Message);
                enabled = false;
                return;
            }
            try
            {
                // A false TryResolve stores null; the gameplay-mode override applies only when an
                // identity launch kind was resolved.
                _identityLaunchKind = IxdeZaIdentityOfflineLaunchOptions.TryResolve(
                    launchArgs, out IxdeZaIdentityOfflineLaunchKind kind)
                    ? kind
                    : (IxdeZaIdentityOfflineLaunchKind?)null;
                if (_identityLaunchKind.HasValue &&
                    IxdeZaIdentityOfflineLaunchOptions.GameplayModeOverride.HasValue)
                    _selectedGameplayMode =
                        IxdeZaIdentityOfflineLaunchOptions.GameplayModeOverride.Value;
            }
            catch (Exception caught)
            {
                Fail("Invalid identity-aware offline launch option: " + caught.Message +
                     " Use --ixdeza-identity-offline=new or =load.");
                enabled = false;
                return;
            }

            // Network role and offline pack selection are separate contracts. A role is
            // consumed fully by the network owner before graph creation; no offline state,
            // simulation or presentation root is created first.
            bool networkRequested = IxdeZaNetworkLaunchOptions.IsRequested;
            // Conflict checks run before the network branch, so a network role combined with the
            // initial mesher or an identity launch never reaches world preparation.
            if (networkRequested && _initialMesherConstructionRequested)
            {
                Fail("Initial mesher construction supports offline roots only.");
                enabled = false;
                return;
            }
            if (networkRequested && _identityLaunchKind.HasValue)
            {
                Fail(
                    "Identity-aware offline launch cannot be combined with a " +
                    "network role. Remove one launch option.");
                enabled = false;
                return;
            }
            if (networkRequested)
            {
                // On both outcomes the component ends disabled: TryPrepareWorld disables it on
                // failure, and success disables it explicitly.
                if (!TryPrepareWorld(_selectedPack)) return;
                enabled = false;
                return;
            }

            // The launch gate policy decides between the interactive shell and a
            // direct local start from the batch/graphics state and explicit options.
            bool showInteractiveLaunch = IxdeZaLaunchGatePolicy.HasExplicitLaunch(launchArgs) ||
                IxdeZaEditorLaunchOptions.IsConfigured ||
                IxdeZaPackLaunchOptions.Override.HasValue ||
                _identityLaunchKind.HasValue ||
                !string.IsNullOrWhiteSpace(PersistenceBasePathOverride);
            // The shell is shown when the gate policy asks for it, judged from batch mode, a null
            // graphics device and the explicit-launch flag, or whenever a recovery was pending.
            // Otherwise the selected pack starts directly.
            if (IxdeZaLaunchGatePolicy.ShouldShowInteractiveShell(
                    Application.isBatchMode, SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null,
                    showInteractiveLaunch) || recovery != null)
            {
                ShowInteractiveShell();
            }
            else
            {
                BeginOfflineRuntime(_selectedPack, keepInitialEnvironmentInactive);
            }
        }

        void ShowInteractiveShell()
        {
            // The shell always begins from SingleBodyOptimized regardless of launch options; a
            // launch request later supplies its own pack.
            _selectedPack = IxdeZaBuiltInPack.SingleBodyOptimized;
            try
            {
                var settingsRepository = new IxdeZaClientSettingsRepository(
                    new PlayerPrefsIxdeZaClientSettingsStore());
                IxdeZaClientSettings settings = settingsRepository.Load();
                // Seeded with the hash of a fixed label, so the shell's activation is the same on
                // every run.
                ActiveWorldPackSet shellActivation =
                    BuiltInWorldPackFactory.Activate(
                        IxdeZaBuiltInPack.SingleBodyOptimized,
                        Hash256.Compute(Encoding.UTF8.GetBytes(
                            "ixdeza:interactive-launch-shell")));
                _offlineWorldCatalog = new IxdeZaOfflineWorldCatalog(ResolveWorldCatalogRoot())
                {
                    ContentCheck = CheckSavedContent
                };
                IReadOnlyList<IxdeZaWorldEntry> offlineWorldEntries =
                    _offlineWorldCatalog.ReadEntries();
                // The last argument tells the shell whether a trusted offline profile file exists
                // at its current path.
                _launchShell = IxdeZaLaunchShell.Create(
                    shellActivation, settings, settingsRepository,
                    File.Exists(TrustedOfflineProfile.CurrentPath));
                _launchShell.ConfigureOfflineWorlds(offlineWorldEntries);
                _launchShell.OfflineWorldRequested += HandleOfflineWorldRequested;
                _launchShell.WorldDeletionRequested += HandleWorldDeletionRequested;
                _launchShell.LaunchRequested += HandleInteractiveLaunchRequested;
                _launchShell.QuitRequested += HandleInteractiveQuitRequested;
                // A recovery message is shown once in the shell and then cleared.
                if (!string.IsNullOrWhiteSpace(_interactiveRecoveryMessage))
                {
                    string recoveryMessage = _interactiveRecoveryMessage;
                    _interactiveRecoveryMessage = null;
                    _launchShell.ShowWorldLaunchFailure(recoveryMessage);
                }
                _statusMessage = "IxdeZa launch shell ready.";
            }
            catch (Exception exception)
            {
                // Any exception while building the shell is reported with its type name and
                // disables the component.
                Fail(
                    "Không thể mở menu người chơi: " +
                    exception.GetType().Name + ": " + exception.Message);
                enabled = false;
            }
        }

        void HandleInteractiveLaunchRequested(IxdeZaLaunchRequest request)
        {
            // The second argument is true only for a local playtest request.
            RequireWholeWorldColdPoolRefusal(
                environment,
                request.Kind == IxdeZaLaunchKind.LocalPlaytest);
            // Keep the shell visible and retryable until the selected role has
            // fully published its first playable view.
            IxdeZaLaunchShell shell = _launchShell;
            if (request.Kind == IxdeZaLaunchKind.LocalPlaytest)
            {
                _selectedPack = request.Pack;
                try
                {
                    // With ResetProfile the playtest save set under the persistence base path is
                    // deleted before the runtime starts; an exception there skips the start and
                    // goes to Fail.
                    if (request.ResetProfile)
                        DeletePlaytestSaveSet(ResolvePersistenceBasePath());
                    BeginOfflineRuntime(request.Pack, initializeDelayedEnvironment: true);
                }
                catch (Exception exception)
                {
                    Fail(
                        "Không thể bắt đầu hồ sơ chơi: " +
                        exception.GetType().Name + ": " + exception.Message);
                }
                return;
            }

            try
            {
                // Throwing here sends the refusal through the catch, so it appears as a connection
                // failure in the shell.
                if (_initialMesherConstructionRequested)
                throw new InvalidOperationException(
                    "Initial mesher construction supports offline roots only.");
                // A preparation failure returns without a shell message; TryPrepareWorld has
                // already called Fail and disabled the component.
                if (!TryPrepareWorld(request.Pack))
                    return;

                IxdeZaNetworkCompositionRoot networkRoot =
                    IxdeZaNetworkCompositionRoot.StartInteractiveClient(
                        request.Address,
                        request.Port,
                        request.Pack);
                // The shell is handed to the network root and all four handlers are removed, so
                // this root no longer reacts to shell events.
                networkRoot.AttachLaunchShell(_launchShell);
                _launchShell.OfflineWorldRequested -= HandleOfflineWorldRequested;
                _launchShell.WorldDeletionRequested -= HandleWorldDeletionRequested;
                _launchShell.LaunchRequested -= HandleInteractiveLaunchRequested;
                _launchShell.QuitRequested -= HandleInteractiveQuitRequested;
                _launchShell = null;
                RequireSourceRetirementClear();
                VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(
                    environment);
                enabled = false;
            }
            catch (Exception exception)
            {
                shell?.ShowConnectionFailure(exception.Message);
            }
        }

        void HandleInteractiveQuitRequested()
        {
            // Requests application exit with code 0.
            IxdeZaApplicationExit.Request(0);
        }

        void BeginOfflineRuntime(
            IxdeZaBuiltInPack pack,
            bool initializeDelayedEnvironment)
        {
            // Prepared state is cleared and the epoch advanced before anything can fail. unchecked
            // lets int.MaxValue wrap to int.MinValue, and deferred work compares its captured
            // epoch with the current one.
            RequireWholeWorldColdPoolRefusal(environment, true);
            RequireSourceRetirementClear();
            _preparedActivation = null;
            _preparedBindings = null;
            _selectedPack = pack;
            int attemptEpoch = unchecked(_runtimeAttemptEpoch + 1);
            _runtimeAttemptEpoch = attemptEpoch;
            // The startup ability clock is held against this attempt's epoch, stamped with
            // unscaled time and the frame count.
            _startupAbilityClock.Hold(
                attemptEpoch,
                Time.unscaledTimeAsDouble,
                Time.frameCount);
            try
            {
                // An identity-aware launch resolves its save path without taking the lease here.
                if (_identityLaunchKind.HasValue)
                {
                    // An identity launch reuses _saveBasePath when an interactive offline launch
                    // is in flight and a path is already set; otherwise it resolves the full
                    // persistence path. No lease is taken in either case.
                    if (!_interactiveOfflineLaunchInFlight ||
                        string.IsNullOrWhiteSpace(_saveBasePath))
                        _saveBasePath = Path.GetFullPath(ResolvePersistenceBasePath());
                }
                else
                {
                    // Throws if a lease is already held; the outer catch turns that into a startup
                    // failure.
                    AcquirePersistenceLease();
                }
                IxdeZaAllocatorFailureDiagnostics
                    .SelectWorldPath(_saveBasePath);
                var beginStopwatch = Stopwatch.StartNew();

                // A loaded identity must fix the world id before VoxelPlay creates procedural data.
                try {
                    // Only a Load identity launch is caught here, with the saved-content refusal
                    // text. Failures of other kinds reach the outer catch and its generic message.
                    EnsureIdentityWorldIdBeforeGeneration();
                }
                catch (Exception caught) when (_identityLaunchKind == IxdeZaIdentityOfflineLaunchKind.Load)
                {
                    FailRuntimeStartup(
                        DescribeSavedContentRefusal() + caught.GetType().Name + ": " + caught.Message,
                        attemptEpoch);
                    return;
                }
                LogStartupPhase("begin.world-id", beginStopwatch);

                SelectCitadelVariant();
                bool prepared = TryPrepareWorld(pack);
                LogStartupPhase("begin.prepare-world", beginStopwatch);
                // A failed preparation releases the lease; only an in-flight interactive launch
                // reports the current _statusMessage through FailRuntimeStartup.
                if (!prepared) {
                    ReleasePersistenceLease();
                    if (_interactiveOfflineLaunchInFlight)
                    {
                        FailRuntimeStartup(_statusMessage, attemptEpoch);
                    }
                    return;
                }
                if (controller == null)
                    controller = FindAnyObjectByType<VoxelPlayFirstPersonController>();
                ConfigureController();
                LogStartupPhase("begin.controller", beginStopwatch);
                // Native initialization is requested before the runtime coroutine starts, and that
                // coroutine receives this attempt's epoch.
                InitializePreparedNativeEnvironment(initializeDelayedEnvironment);
                LogStartupPhase("begin.native-init", beginStopwatch);
                StartCoroutine(InitializeRuntime(attemptEpoch));
            }
            catch (Exception exception)
            {
                FailRuntimeStartup(
                    "Không thể mở hồ sơ offline độc quyền: " +
                    exception.GetType().Name + ": " + exception.Message,
                    attemptEpoch);
            }
        }

        void InitializePreparedNativeEnvironment(bool initializeDelayedEnvironment)
        {
            RequireWholeWorldColdPoolRefusal(environment, true);
            RequireSourceRetirementClear();
            // An already initialized environment makes the whole method a no-op.
            if (environment.initialized)
                return;
            // Without delayed initialization, the method defers only when a tree runtime is
            // registered or the initial mesher was requested; otherwise it returns without
            // initializing here.
            if (!initializeDelayedEnvironment)
            {
                // Defer native initialization by one frame so the calling execution
                // unwinds first; only an authored tree runtime or an initial mesher
                // construction request takes this path.
                if (VoxelAuthoredTreeRuntime.TryGet(environment, out VoxelAuthoredTreeRuntime treeRuntime) ||
                    _initialMesherConstructionRequested)
                {
                    StartCoroutine(InitializeProtectedNativeAfterEnable(
                        environment, treeRuntime, _runtimeAttemptEpoch));
                }
                return;
            }

            // The event is raised immediately before native initialization on both the direct and
            // the deferred path.
            NativeEnvironmentInitializationStarting?.Invoke();
            InitializeNativeWithInitialMesherConstruction(environment);
        }

        IEnumerator InitializeProtectedNativeAfterEnable(
            VoxelPlayEnvironment expected,
            VoxelAuthoredTreeRuntime treeRuntime,
            int attemptEpoch)
        {
            RequireWholeWorldColdPoolRefusal(expected, true);
            yield return null;
            // After one frame the work is abandoned silently if another attempt has started, the
            // component is disabled, or the environment reference has changed.
            if (attemptEpoch != _runtimeAttemptEpoch ||
                !enabled ||
                environment != expected)
            {
                yield break;
            }
            RequireSourceRetirementClear();

            try
            {
                bool stillCurrent = VoxelAuthoredTreeRuntime.TryGet(
                    expected,
                    out VoxelAuthoredTreeRuntime currentTreeRuntime);
                // Example: if treeRuntime was null when scheduled, the mesher request must still
                // stand and still no tree runtime may exist. If it was non-null, the very same
                // instance must still be registered. Any other state throws, which ends in
                // FailRuntimeStartup.
                bool stillSameAbsence = treeRuntime == null
                    ? _initialMesherConstructionRequested && !stillCurrent
                    : stillCurrent && ReferenceEquals(currentTreeRuntime, treeRuntime);
                if (!stillSameAbsence)
                {
                    throw new InvalidOperationException(
                        "Protected native startup owner changed before scene activation completed.");
                }

                NativeEnvironmentInitializationStarting?.Invoke();
                InitializeNativeWithInitialMesherConstruction(expected);
            }
            catch (Exception exception)
            {
                FailRuntimeStartup(
                    "Protected native startup failed: " + exception.Message,
                    attemptEpoch);
            }
        }

        void AcquirePersistenceLease()
        {
            // The lease is not re-entrant; a second acquire without release throws.
            if (_persistenceLease != null)
            {
                throw new InvalidOperationException(
                    "The offline persistence lease is already held.");
            }
            // Later saves use the path the lease reports, not the raw resolved path.
            _persistenceLease = ExclusiveWorldPathLease.Acquire(ResolvePersistenceBasePath());
            _saveBasePath = _persistenceLease.CurrentPath;
        }

        bool TryPrepareWorld(IxdeZaBuiltInPack pack)
        {
            RequireSourceRetirementClear();
            // Prepared state is cleared first so that a failure leaves no half-prepared activation
            // or bindings behind.
            _preparedActivation = null;
            _preparedBindings = null;
            try
            {
                ActiveWorldPackSet activation = IxdeZaWorldSelection.PrepareForRuntime(
                    environment, pack, _identityGenerationSeed,
                    _identityWorldId, _selectedWorldInfinite,
                    _selectedGenerationPresetKey,
                    _identityLoadPreparation?.Packs,
                    out IxdeZaPackRuntimeBindings bindings);
                // With the initial mesher requested, the environment is marked for delayed
                // initialization after preparation.
                if (_initialMesherConstructionRequested)
                    environment.delayedInitialization = true;
                _ownedPreparedWorld = environment.world;
                _preparedActivation = activation;
                _preparedBindings = bindings;
                return true;
            }
            catch (Exception exception)
            {
                // On failure the identity load preparation is taken, cleared and disposed, so it
                // cannot be reused by a later attempt.
                OfflineWorldLoadPreparation preparation = _identityLoadPreparation;
                _identityLoadPreparation = null;
                preparation?.Dispose();
                Fail("World selection thất bại: " + exception.Message);
                enabled = false;
                return false;
            }
        }

        bool IsForcedChunkDiscoveryStalled()
        {
            // Returns false unless the environment is initialized, its forced chunks are not
            // ready, and both the near-discovery and mesh queues are empty.
            if (environment == null || !environment.initialized || environment.IsForcedChunksReady() ||
                environment.chunksInNearDiscoveryQueueCount != 0 ||
                environment.chunksInMeshQueueCount != 0) {
                return false;
            }
            Vector3d anchor = environment.currentAnchorPos;
            int distance = Math.Max(0, environment.forceChunkDistance);
            // Floor division gives chunk coordinates for 16-unit chunks. Example: anchor x = -5
            // gives floor(-0.3125) = -1, and x = 37 gives 2.
            int anchorX = (int)Math.Floor(anchor.x / 16.0);
            int anchorY = (int)Math.Floor(anchor.y / 16.0);
            int anchorZ = (int)Math.Floor(anchor.z / 16.0);
            double maximumDistance = distance * 16.0;
            // The box spans 2*distance+1 chunks per axis, but the distance test checks only the
            // horizontal X/Z distance of chunk centres, so the area is a vertical cylinder.
            // Example: distance 2, anchor x=z=3, chunkX=2 gives centre 40, dx=37, and 1369 > 1024
            // skips it.
            for (int chunkX = anchorX - distance; chunkX <= anchorX + distance; chunkX++) {
                for (int chunkY = anchorY - distance; chunkY <= anchorY + distance; chunkY++) {
                    for (int chunkZ = anchorZ - distance; chunkZ <= anchorZ + distance; chunkZ++) {
                        double x = chunkX * 16.0 + 8.0;
                        double z = chunkZ * 16.0 + 8.0;
                        double dx = x - anchor.x;
                        double dz = z - anchor.z;
                        if (dx * dx + dz * dz > maximumDistance * maximumDistance) continue;
                        // A null chunk does not count as pending; only a loaded chunk that is
                        // unpopulated, queued or awaiting rendering means discovery is still
                        // progressing.
                        environment.GetChunk(new Vector3d(x, chunkY * 16.0 + 8.0, z), out VoxelChunk chunk, false);
                        if (chunk != null && (!chunk.isPopulated || chunk.inqueue ||
                            chunk.renderState == ChunkRenderState.RenderingRequested)) {
                            return false;
                        }
                    }
                }
            }
            // Reaching here means forced chunks are not ready yet nothing in the area is pending,
            // which is the stall condition.
            return true;
        }

        int RepairForcedChunkDiscovery()
        {
            // The epoch is captured before any work, so a failure is reported against the attempt
            // that started the repair.
            int attemptEpoch = _runtimeAttemptEpoch;
            // Without template-root scene-mutation authority nothing is repaired and 0 is
            // returned.
            if (!TryEnterTemplateRootSceneMutation()) return 0;
            int repairs = 0;
            Exception failure = null;
            try {
                Vector3d anchor = environment.currentAnchorPos;
                int distance = Math.Max(0, environment.forceChunkDistance);
                int anchorX = (int)Math.Floor(anchor.x / 16.0);
                int anchorY = (int)Math.Floor(anchor.y / 16.0);
                int anchorZ = (int)Math.Floor(anchor.z / 16.0);
                double maximumDistance = distance * 16.0;
                for (int chunkX = anchorX - distance; chunkX <= anchorX + distance; chunkX++) {
                for (int chunkY = anchorY - distance; chunkY <= anchorY + distance; chunkY++) {
                for (int chunkZ = anchorZ - distance; chunkZ <= anchorZ + distance; chunkZ++) {
                    double x = chunkX * 16.0 + 8.0;
                    double z = chunkZ * 16.0 + 8.0;
                    double dx = x - anchor.x;
                    double dz = z - anchor.z;
                    if (dx * dx + dz * dz > maximumDistance * maximumDistance) continue;
                    // Each chunk centre in the same cylinder used by the stall check gets an area
                    // check; the counter records calls made, not chunks actually changed.
                    environment.ChunkCheckArea(new Vector3d(x, chunkY * 16.0 + 8.0, z), Vector3.zero, true);
                    repairs++;
                }}}
                // Pending environment work is completed while the mutation authority is still
                // held.
                environment.CompleteWork();
            } catch (Exception caught) {
                failure = caught;
            } finally {
                ExitTemplateRootSceneMutation();
            }
            // Fail after the root authority exits: recovery uses that same authority.
            if (failure != null) {
                FailRuntimeStartup(
                    "VP4 forced-chunk repair failed: " + failure.GetType().Name + ": " + failure.Message,
                    attemptEpoch);
                return 0;
            }
            return repairs;
        }
    }
}
