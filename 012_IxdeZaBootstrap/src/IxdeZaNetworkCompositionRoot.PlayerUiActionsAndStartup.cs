/*
 * Composes the client's formula editor model and sends its commands, routes HUD player actions to
 * the matching owner or target submissions, and exposes a few server-side read accessors. It also
 * holds the startup path. A before-scene-load hook parses the command line and creates one
 * inactive root, assigns its options and then activates it, so Awake runs once and starts the
 * InitializeRuntime coroutine. That coroutine waits for the VoxelPlay environment, the protected
 * native tree owner, forced chunks and the landmark generators. It then composes the runtime,
 * waits for the backend, registers extra dimensions and starts the network. Shared state such as
 * Instance, _options, _environment, _nativeTreeOwner, _nativeTreeFailed and IsReady ties these
 * steps together.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using BackendEntityId = IxdeZa.Core.Kernel.EntityId;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using ContentKey = IxdeZa.Core.Content.ContentKey;
using FrozenContentRegistry = IxdeZa.Core.Content.FrozenContentRegistry;
using CreatureInteractionAuthority = IxdeZa.Core.Simulation.CreatureInteractionAuthority;
using DungeonAuthority = IxdeZa.Core.Simulation.DungeonAuthority;
using DungeonDefinition = IxdeZa.Core.Content.DungeonDefinition;
using IxdeZa.Core.World;
using NetworkClient = FishNet.Managing.Client.ClientManager;
using SceneLoadData = FishNet.Managing.Scened.SceneLoadData;
using SceneLookupData = FishNet.Managing.Scened.SceneLookupData;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Production Unity scene root. FishNet owns transport and authority, VoxelPlay remains the world,
    /// Isekai is only a selected pack, and the thin IxdeZa runtime composes their published boundaries.
    /// </summary>
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IDroppedItemView, IxdeZa.Core.Presentation.IHotbarView
    {
        /// <summary>
        /// Builds a client's bounded owner-authored request from its authoritative catalog cache. The snapshot
        /// establishes the actor, revision preconditions and server compile budget. The full retained catalog is
        /// transferred under the tighter 256-piece component budget; binding its component IDs/references remains
        /// on the authoritative server, which rejects unpublished or blocked cross-pack components before use.
        /// </summary>
        private AbilityFormulaEditorModel CreateNetworkFormulaEditorModelInternal(AbilityFormulaBlueprint canonicalDraft, bool selectExistingWhenNull)
        {
            // Client-only guard: the server, a root that is not ready, a missing pack, missing
            // replication or an owner cache without a snapshot all throw instead of returning a
            // partial model.
            if (!IsReady || IsServer || _activePack == null || _formulaReplication == null ||
                _formulaReplication.OwnerCache == null || !_formulaReplication.OwnerCache.HasOwnerSnapshot)
                throw new InvalidOperationException("Network formula editor is unavailable until the owner snapshot is ready.");
            // The owner identity is rebuilt from ClientActorId and compared below against both the
            // progression and the cache, so all three must describe the same actor.
            BackendEntityId owner = new BackendEntityId(ClientActorId);
            ProgressionSnapshot progression = ClientProgression;
            if (progression == null || progression.Owner != owner) throw new InvalidOperationException("Network formula progression is unavailable.");
            IxdeZaFormulaOwnerClientCache cache = _formulaReplication.OwnerCache;
            // The cache's progression revision must equal the live progression revision; otherwise
            // the budget and revisions the model submits against would describe a different
            // progression than the one compiled against.
            if (cache.Owner != owner || progression.Revision != cache.ProgressionRevision)
                throw new InvalidOperationException("Network formula owner snapshot is stale.");
            // With selectExistingWhenNull and at least one cached formula, the first cached
            // formula becomes the draft; with an empty cache the draft stays null and the template
            // branch below runs.
            if (canonicalDraft == null && selectExistingWhenNull && cache.Formulas.Length != 0) canonicalDraft = cache.Formulas[0];
            // Only pieces whose prerequisites the owner already knows are projected from the
            // active pack's palette into the catalog offered to the editor.
            ContentKey[] prerequisites = ResolveKnownPrerequisiteKeys(progression);
            AbilityFormulaPieceCatalogEntry[] catalog = BuildFormulaPieceCatalog(
                AbilityFormulaPiecePalette.Project(_activePack, prerequisites));
            // The lambda below captures this single context, so every candidate the model compiles
            // uses the same pack, progression, cached budget and allow-all domain policy.
            FormulaCompileContext compileContext = new FormulaCompileContext(
                _activePack, progression, cache.Budget, AllowAllFormulaDomainPolicy.Instance);
            // A null draft starts with an empty display name; the cache's progression and loadout
            // revisions become the model's submission preconditions.
            AbilityFormulaEditorModel model = AbilityFormulaEditorModel.Create(owner, catalog, cache.Budget,
                candidate => AbilityFormulaCompiler.Compile(candidate, compileContext),
                canonicalDraft == null ? String.Empty : canonicalDraft.DisplayName,
                cache.ProgressionRevision, cache.LoadoutRevision);

            // New-formula path: the model is seeded from the pack's first formula template when
            // one exists, otherwise it is returned blank.
            if (canonicalDraft == null)
            {
                IReadOnlyList<IsekaiFormulaTemplateDefinition> templates = IsekaiFormulaCatalog.CreateTemplates(_activePack);
                IsekaiFormulaTemplateDefinition firstTemplate = templates.Count > 0 ? templates[0] : null;
                if (firstTemplate != null) model = model.CopyTemplate(new AbilityFormulaTemplateSnapshot(
                    firstTemplate.TemplateKey, firstTemplate.Blueprint.DisplayName, firstTemplate.Blueprint.Cells));
                return model;
            }
            // Identity checks on an existing draft: it must belong to the same owner, carry a
            // valid id and have a non-zero revision, else ArgumentException.
            if (canonicalDraft.Owner != owner || !canonicalDraft.Id.IsValid || canonicalDraft.Revision == 0u)
                throw new ArgumentException("Canonical formula draft identity is invalid.", "canonicalDraft");
            // A draft that came from a template first records that template in the model, so its
            // source key is still known when the canonical refresh below runs.
            if (canonicalDraft.SourceTemplateKey.HasValue)
                model = model.CopyTemplate(new AbilityFormulaTemplateSnapshot(
                    canonicalDraft.SourceTemplateKey.Value, canonicalDraft.DisplayName, canonicalDraft.Cells));
            // The refresh uses the cache revisions again, so the model's expected revisions match
            // the snapshot already checked above.
            return model.RefreshCanonical(canonicalDraft, cache.ProgressionRevision, cache.LoadoutRevision);
        }

        /// <summary>Submits one projected command through its committed fixed-packet value.</summary>
        internal ulong SubmitNetworkFormulaCommand(AbilityFormulaEditorCommand command)
        {
            // Null commands, missing replication or a failed CanSubmit all throw; no command is
            // queued while the session cannot submit.
            if (command == null || _formulaReplication == null || !CanSubmit())
                throw new InvalidOperationException("Authenticated network formula session is unavailable.");
            // An invalid source template key is sent as null, so edits not derived from a template
            // carry no source.
            ContentKey? source = command.SourceTemplateKey.IsValid ? command.SourceTemplateKey : (ContentKey?)null;
            switch (command.Kind)
            {
                // Commit and CopyTemplate share one path: both send the draft's display name and
                // cells with the expected formula and progression revisions.
                case AbilityFormulaEditorCommandKind.Commit:
                case AbilityFormulaEditorCommandKind.CopyTemplate:
                    return _formulaReplication.SubmitEdit(command.FormulaId, command.ExpectedFormulaRevision,
                        command.ExpectedProgressionRevision, command.Draft.DisplayName, command.Draft.Cells, source);
                // Delete sends only the formula id and its two revision preconditions.
                case AbilityFormulaEditorCommandKind.Delete:
                    return _formulaReplication.SubmitDelete(command.FormulaId, command.ExpectedFormulaRevision,
                        command.ExpectedProgressionRevision);
                // Equip is the only kind that also sends a loadout slot, a preparation context and
                // the expected loadout revision.
                case AbilityFormulaEditorCommandKind.Equip:
                    return _formulaReplication.SubmitEquip(command.FormulaId, command.ExpectedFormulaRevision,
                        command.LoadoutSlot, command.PreparationContext, command.ExpectedLoadoutRevision,
                        command.ExpectedProgressionRevision);
                // Any other command kind throws rather than sending an unknown packet.
                default:
                    throw new ArgumentOutOfRangeException("command");
            }
        }

        /// <summary>Pack-owned player/social HUD command boundary. Native evidence remains read-only.</summary>
        internal IxdeZaPlayerUiSubmissionStatus ExecutePlayerUiAction(IxdeZaPlayerUiAction action)
        {
            // Server or not-ready roots, or a pack without player UI content, return NotReady
            // before any capability check.
            if (!IsReady || IsServer || !HasActivePlayerUiContent)
                return IxdeZaPlayerUiSubmissionStatus.NotReady;
            // The capability check comes before the notification is cleared, so an unsupported
            // action leaves the previous notification visible.
            if (!IxdeZaPlayerUiCapabilities.SupportsAction(_activePack, action))
                return IxdeZaPlayerUiSubmissionStatus.Unsupported;
            // Clearing here means a rejected supported action does not keep showing the previous
            // action's notification, unless the Try method sets a new one.
            _playerNotification = IxdeZaUiMessage.None;

            bool accepted;
            // Each supported kind maps to one Try call whose boolean becomes Accepted or Rejected
            // below.
            switch (action.Kind)
            {
                case IxdeZaPlayerUiActionKind.SelectHotbar:
                    accepted = TrySelectHotbar(action.Slot);
                    break;
                case IxdeZaPlayerUiActionKind.CastAbility:
                    accepted = TryCastAbilitySlot(action.Slot);
                    break;
                case IxdeZaPlayerUiActionKind.ClaimCheckIn:
                    accepted = TrySubmitOwnerAction(IxdeZaOwnerActionKind.ClaimDailyCheckIn, default(BackendEntityId));
                    break;
                case IxdeZaPlayerUiActionKind.SubmitCommission:
                    accepted = TrySubmitGuildCommissionAtGuild();
                    break;
                case IxdeZaPlayerUiActionKind.PrepareSpawn:
                    accepted = TrySubmitOwnerAction(IxdeZaOwnerActionKind.PrepareSpawn, default(BackendEntityId));
                    break;
                case IxdeZaPlayerUiActionKind.OpenCommission:
                    // OpenCommission targets the creature scene's current target when both exist;
                    // otherwise it submits a default entity id.
                    accepted = TrySubmitOwnerAction(
                        IxdeZaOwnerActionKind.OpenGuildCommissionPreview,
                        _creatureScene != null && _creatureScene.CurrentTarget != null ?
                            _creatureScene.CurrentTarget.EntityId : default(BackendEntityId));
                    break;
                case IxdeZaPlayerUiActionKind.WeakenCreature:
                    accepted = TrySubmitTargetAction(BuiltInWorldPackIds.WeakenMonster);
                    break;
                case IxdeZaPlayerUiActionKind.DefeatCreature:
                    accepted = TrySubmitTargetAction(BuiltInWorldPackIds.DefeatMonster);
                    break;
                case IxdeZaPlayerUiActionKind.ToggleDoor:
                    accepted = TryExecuteNetworkDoorInteraction();
                    break;
                // These kinds return Unsupported even when the pack capability check passed, so
                // they never reach a submission.
                case IxdeZaPlayerUiActionKind.RerollDrop:
                case IxdeZaPlayerUiActionKind.StartDungeon:
                case IxdeZaPlayerUiActionKind.AdvanceDungeon:
                    return IxdeZaPlayerUiSubmissionStatus.Unsupported;
                default:
                    return IxdeZaPlayerUiSubmissionStatus.Unsupported;
            }

            // A false from any Try call is reported as Rejected, with no distinction between local
            // refusal and failed sending.
            if (!accepted)
                return IxdeZaPlayerUiSubmissionStatus.Rejected;
            return IxdeZaPlayerUiSubmissionStatus.Accepted;
        }

        public ContentHandle ResolveContent(ContentKey key)
        {
            // Throws until content has been composed; after that, resolution is fully delegated to
            // the content registry.
            if (_content == null) throw new InvalidOperationException("IxdeZa content is not ready.");
            return _content.Resolve(key);
        }

        /// <summary>
        /// Exposes only one actor's committed server-owned progression to other projections such as native-read UI.
        /// </summary>
        public bool TryGetServerProgression(ulong actorId, out ProgressionSnapshot progression)
        {
            // Actor id 0 or missing progressions return false with progression left null;
            // otherwise the result and out value come from TryGetSnapshot.
            progression = null;
            return actorId != 0 && _progressions != null &&
                _progressions.TryGetSnapshot(new BackendEntityId(actorId), out progression);
        }

        /// <summary>Server-only read of one loaded creature actor's committed tracked stat.</summary>
        public bool TryGetServerTrackedStat(ulong actorId, ContentKey statKey, out int value)
        {
            // Value is 0 whenever false is returned, including for id 0, a missing creature
            // authority or an invalid stat key.
            value = 0;
            if (actorId == 0 || _creatureAuthority == null || !statKey.IsValid) return false;
            // Only KeyNotFoundException from GetActorStat is turned into false; other exceptions
            // pass through to the caller.
            try
            {
                value = _creatureAuthority.GetActorStat(new BackendEntityId(actorId), statKey);
                return true;
            }
            catch (KeyNotFoundException) { return false; }
        }

        /// <summary>
        /// Unity calls this before the first scene loads, so a network root created here already
        /// exists when scene objects wake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            Install(System.Environment.GetCommandLineArgs());
        }

        private static void Install(string[] arguments)
        {
            // Worker process invocations never create a root.
            if (NativeWorkerLaunchOptions.IsWorkerInvocation(arguments))
                return;
            // A failed parse leaves the game without a network root. Only the ArgumentException
            // whose message starts with the offline-plus-network text is caught and logged; any
            // other exception escapes the hook.
            try
            {
                IxdeZaNetworkLaunchOptions options;
                if (!IxdeZaNetworkLaunchOptions.TryParse(arguments, out options)) return;
                CreateRoot(options);
            }
            catch (ArgumentException exception) when (exception.Message.StartsWith(
                "Identity-aware offline launch cannot be combined with a network role. Remove one launch option.",
                StringComparison.Ordinal))
            {
                Debug.LogError("IxdeZa network launch rejected: Identity-aware offline launch cannot be combined with a network role. Remove one launch option.");
            }
        }

        /// <summary>Composes the explicit production client path against a series-2/MMO server.</summary>
        public static IxdeZaNetworkCompositionRoot StartInteractiveClient(
            string address,
            ushort port,
            IxdeZaBuiltInPack pack)
        {
            // Goes through CreateRoot, so calling it while a root is active throws
            // InvalidOperationException.
            return CreateRoot(IxdeZaNetworkLaunchOptions.CreateInteractiveClient(address, port, pack));
        }

        /// <summary>Composes the explicit production dedicated-server path on every reachable network address.</summary>
        public static IxdeZaNetworkCompositionRoot StartServer(
            ushort port = 7770,
            IxdeZaBuiltInPack pack = IxdeZaBuiltInPack.Isekai,
            string serverBindAddress = "")
        {
            // Port 7770, the Isekai pack and an empty bind address are the defaults; the empty
            // string is passed unchanged to CreateInteractiveServer.
            return CreateRoot(IxdeZaNetworkLaunchOptions.CreateInteractiveServer(port, pack, serverBindAddress));
        }

        /// <summary>
        /// Attaches one semantic shell owned by the active device presentation. The shell remains
        /// presentation-only: lifecycle outcomes cross back through these explicit requests.
        /// </summary>
        public void AttachLaunchShell(IxdeZaLaunchShell launchShell)
        {
            // Detaching first means re-attaching never leaves the previous shell's three handlers
            // subscribed; passing null simply detaches.
            DetachLaunchShell();
            _launchShell = launchShell;
            if (_launchShell == null) return;
            _launchShell.RetryRequested += HandleLaunchShellRetryRequested;
            _launchShell.CancelRequested += HandleLaunchShellCancelRequested;
            _launchShell.QuitRequested += HandleLaunchShellQuitRequested;
        }

        private void DetachLaunchShell()
        {
            // _launchShell is not cleared here; AttachLaunchShell overwrites it right after this
            // call.
            if (_launchShell == null) return;
            _launchShell.RetryRequested -= HandleLaunchShellRetryRequested;
            _launchShell.CancelRequested -= HandleLaunchShellCancelRequested;
            _launchShell.QuitRequested -= HandleLaunchShellQuitRequested;
        }

        private static IxdeZaNetworkCompositionRoot CreateRoot(IxdeZaNetworkLaunchOptions options)
        {
            // A null options object or an already active Instance throws before any GameObject is
            // created.
            if (options == null) throw new ArgumentNullException("options");
            if (Instance != null) throw new InvalidOperationException("A IxdeZa network composition root is already active.");

            // Bootstrap components must not wake before their typed role is attached. Awake remains
            // non-reentrant through Instance, so construction has exactly one post-attachment owner.
            GameObject rootObject = new GameObject("IxdeZa Network Composition Root");
            // Keeping the object inactive defers Awake until _options is assigned, because
            // AddComponent on an inactive object does not wake the component.
            rootObject.SetActive(false);
            // The root survives scene loads, so the startup coroutine and network state persist
            // across scene changes.
            DontDestroyOnLoad(rootObject);
            IxdeZaNetworkCompositionRoot root = rootObject.AddComponent<IxdeZaNetworkCompositionRoot>();
            root._options = options;
            // Activation triggers Awake here, after _options is set; InitializeRuntime reads
            // _options on its first steps.
            rootObject.SetActive(true);
            return root;
        }

        private void Awake()
        {
            // A second root destroys its whole GameObject and returns before touching Instance or
            // starting any coroutine.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // The dungeon adapter and authorities are created here, before InitializeRuntime
            // starts.
            _dungeonVoxelAdapter = new DungeonVoxelInstanceAdapter();
            _dungeonAuthority = new DungeonAuthority();
            _dungeonEncounterAuthority = new DungeonEncounterAuthority();
            // Keeps networking and the startup coroutine running while the application is
            // unfocused.
            Application.runInBackground = true;
            StartCoroutine(InitializeRuntime());
        }

        private void StartPreparedNativeEnvironment()
        {
            // Cases: no tree runtime and no protected generator returns without protection; no
            // runtime but a protected generator throws; a runtime without a protected generator
            // throws.
            bool protectedRequested = HasProtectedTreeGenerator(_environment.world);
            VoxelAuthoredTreeRuntime treeOwner;
            if (!VoxelAuthoredTreeRuntime.TryGet(_environment, out treeOwner))
            {
                if (protectedRequested)
                    throw new InvalidOperationException("Protected network world has no owned tree runtime.");
                return;
            }
            // Also throws when the environment already initialized before the owner finished
            // native initialization, for example when the environment initialized itself while
            // IsNativeInitializationComplete is false.
            if (!protectedRequested || (_environment.initialized && !treeOwner.IsNativeInitializationComplete))
                throw new InvalidOperationException("Protected network startup was not completed by its prepared native owner.");
            // These two references are what RequireProtectedNativeOwner later compares by
            // reference to detect a changed owner or world.
            _nativeTreeOwner = treeOwner;
            _nativeTreeWorld = _environment.world;
            treeOwner.RequireHealthy();
            // The environment is initialized only once, and only after the owner passed
            // RequireHealthy.
            if (!_environment.initialized)
                VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(_environment, true);
        }

        private void RequireProtectedNativeOwner(bool allowStartup)
        {
            VoxelAuthoredTreeRuntime treeOwner;
            // With no recorded owner, any tree runtime or protected generator that appears later
            // means protected generation began outside StartPreparedNativeEnvironment, which is
            // treated as fatal.
            if (_nativeTreeOwner == null)
            {
                if (_environment != null)
                {
                    VoxelAuthoredTreeRuntime currentOwner;
                    if (VoxelAuthoredTreeRuntime.TryGet(_environment, out currentOwner) ||
                        HasProtectedTreeGenerator(_environment.world))
                        throw new InvalidOperationException("Protected network generation was activated outside its startup boundary.");
                }
                return;
            }
            // The world and owner must be the same instances recorded at startup; a replaced or
            // released owner throws.
            if (_environment == null || !ReferenceEquals(_environment.world, _nativeTreeWorld) ||
                !VoxelAuthoredTreeRuntime.TryGet(_environment, out treeOwner) || !ReferenceEquals(treeOwner, _nativeTreeOwner))
                throw new InvalidOperationException("Protected network native owner changed or was released.");
            // A generation fault throws its own reason, or a generic message when the reason is
            // null.
            if (treeOwner.HasGenerationFault)
                throw new InvalidOperationException(treeOwner.FaultReason ?? "Protected network generation faulted.");
            // An incomplete owner is tolerated only while allowStartup is true and the environment
            // has not initialized yet; the startup loop passes true, all later checks pass false.
            if (!treeOwner.IsNativeInitializationComplete)
            {
                if (!allowStartup || _environment.initialized)
                    throw new InvalidOperationException("Protected network initialization lacks its owned completion.");
                return;
            }
            treeOwner.RequireHealthy();
        }

        private bool CheckProtectedNativeOwner(bool allowStartup)
        {
            // Latched failure: after the first failure this returns false at once, so teardown and
            // Fail run only once.
            if (_nativeTreeFailed) return false;
            try { RequireProtectedNativeOwner(allowStartup); return true; }
            catch (InvalidOperationException exception)
            {
                // Teardown order: latch the flag, drop readiness, disable the environment, abort
                // native initialization, then report the message.
                _nativeTreeFailed = true;
                IsReady = false;
                if (_environment != null) _environment.enabled = false;
                if (_nativeTreeOwner != null) _nativeTreeOwner.AbortNativeInitialization();
                Fail(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Polls once per frame with no timeout, rechecking the native owner each iteration and
        /// copying any non-blank readiness message into the status text.
        /// </summary>
        private IEnumerator WaitForBackendReadiness()
        {
            while (!_backend.IsReady)
            {
                if (!CheckProtectedNativeOwner(false)) yield break;
                // During VoxelPlay neighbourhood initialization, local blocks inside an unloaded side chunk
                // are transiently rejected. Keep waiting while refreshing authoritative identities instead
                // of permanently publishing zero after the first transient rejection.
                _backend.RefreshTypeIndexBindings();
                if (!String.IsNullOrWhiteSpace(_backend.ReadinessMessage)) _statusMessage = _backend.ReadinessMessage;
                yield return null;
            }
        }

        private IEnumerator InitializeRuntime()
        {
            // Polls every frame with no timeout until a VoxelPlayEnvironment exists in the loaded
            // scenes.
            while (_environment == null)
            {
                _environment = FindAnyObjectByType<VoxelPlayEnvironment>();
                yield return null;
            }
            // Native terrain/GPU work belongs under the player anchor; design-agent controllers have
            // render frustum culling disabled and must not own the active render origin.
            IxdeZaWorldSelection.EnsureRuntimePolicies(_environment, _options.Pack);

            _controller = FindAnyObjectByType<VoxelPlayFirstPersonController>();
            // The server runs VoxelPlay in server mode with the root's own transform as distance
            // anchor and disables client presentation; clients apply view distance and configure
            // the controller.
            if (IsServer)
            {
                _environment.serverMode = true;
                _environment.distanceAnchor = transform;
                DisableClientPresentation();
            }
            else
            {
                // One production projector owns all native-read surfaces. Rather than a second daemon
                // with comparable cadence, its range-specific ensure jobs coalesce transient native
                // cursors until a later projection is verified.
                IxdeZaViewDistance.Apply(_environment);
                ConfigureController();
            }
            // A startup owner failure disables the environment and fails without setting
            // _nativeTreeFailed, since the coroutine ends here anyway.
            try { StartPreparedNativeEnvironment(); }
            catch (InvalidOperationException exception)
            {
                if (_environment != null) _environment.enabled = false;
                Fail(exception.Message);
                yield break;
            }

            // A missing sample voxel resource ends startup; it is also polled below as a catalog
            // readiness signal.
            _sampleVoxelDefinition = Resources.Load<VoxelDefinition>(SampleVoxelResourcePath);
            if (_sampleVoxelDefinition == null)
            {
                Fail("Không tải được SampleVoxel từ Resources.");
                yield break;
            }

            // Headless owns sparse terrain hydration inside exactly one render frame; rendered isolated
            // side chunks must still complete their own VoxelForceMesh neighbourhood job before authority.
            const double startupDiagnosticSeconds = 5d;
            const double startupDiagnosticIntervalSeconds = 30d;
            double nextStartupDiagnosticTimeSeconds =
                Time.realtimeSinceStartupAsDouble + startupDiagnosticSeconds;
            // Leaves the loop only when the environment is initialized, forced chunks are ready
            // (or not required in this mode) and the sample voxel index is greater than 2.
            while (true)
            {
                if (!CheckProtectedNativeOwner(true)) yield break;
                bool environmentReady = _environment.initialized;
                float forcedChunkProgress = 0f;
                // The progress value is filled by reference and used only for the diagnostic line.
                bool forcedChunkObservationReady = _environment.IsForcedChunksReady(ref forcedChunkProgress);
                bool renderedForcedChunksRequired = VoxelPlay4HeadlessBootstrap.RequiresRenderedForcedChunks(_environment.isServerMode);
                bool forcedChunksReady = !renderedForcedChunksRequired || forcedChunkObservationReady;
                bool voxelCatalogReady = _sampleVoxelDefinition.index > 2;
                if (environmentReady && forcedChunksReady && voxelCatalogReady)
                    break;

                double now = Time.realtimeSinceStartupAsDouble;
                if (now >= nextStartupDiagnosticTimeSeconds)
                {
                    Debug.LogWarning(
                        "IxdeZa network startup waiting: " +
                        "initialized=" + environmentReady + ", " +
                        "renderedForcedChunksRequired=" + renderedForcedChunksRequired + ", " +
                        "renderedForcedChunksReady=" + forcedChunkObservationReady + ", " +
                        "forcedChunkProgress=" + forcedChunkProgress.ToString("F3") + ", " +
                        "sampleVoxelIndex=" + _sampleVoxelDefinition.index + ".",
                        this);
                    nextStartupDiagnosticTimeSeconds = now + startupDiagnosticIntervalSeconds;
                }
                yield return null;
            }
            // Server and client each build the world's landmark (Moonfall) from the same seed; the
            // runtime and network start once it is built, so no chunk or edit crosses before it
            // (and no late landmark write covers one), as the offline root enters its world then.
            foreach (VoxelPlayDetailGenerator generator in _environment.world.detailGenerators ?? new VoxelPlayDetailGenerator[0])
                while (generator is IsekaiLandmarkGenerator landmark && landmark.IsGenerationInProgress) yield return null;
            // Runs after every landmark generator has finished; a null detailGenerators array is
            // treated as empty. The recheck with allowStartup false requires native initialization
            // to be complete before ComposeRuntime.
            try { RequireProtectedNativeOwner(false); ComposeRuntime(); }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                Fail(exception.GetType().Name + ": " + exception.Message);
                yield break;
            }

            // Unity runs the nested coroutine to completion before continuing; a failure inside it
            // only breaks that coroutine.
            yield return WaitForBackendReadiness();
            // Catches a failure latched inside the readiness wait, since the latch makes this
            // check return false.
            if (!CheckProtectedNativeOwner(false)) yield break;

            // Additional worlds are isolated content-addressed request owners, never Voxel Play reconfiguration.
            if (_dimensionRegistry != null && !_dimensionRegistry.IsFrozen)
            {
                // One seed, derived from the root world id, is shared by every dimension's
                // provenance.
                ulong worldSeed = IxdeZaWorldSelection.DeriveWorldSeed(_rootWorldId);
                foreach (WorldDimensionDefinition dimension in _activePack.Dimensions)
                {
                    WorldGenerationProvenance provenance;
                    // Dimensions already registered, or for which no generation provenance can be
                    // created, are skipped.
                    if (!_dimensionRegistry.Contains(dimension.Key) && IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(dimension.WorldGenerationKey, _rootWorldId, _content, worldSeed, out provenance))
                    {
                        // The primary dimension reuses the main backend; other dimensions get a
                        // secondary backend, and any backend that is not ready is silently left
                        // unregistered.
                        IVoxelBackend dimensionBackend = dimension.Key == _primaryDimensionKey ? (IVoxelBackend)_backend : CreateSecondaryDimensionBackend(dimension, provenance, worldSeed);
                        if (dimensionBackend.IsReady) _dimensionRegistry.Register(dimension.Key, provenance, dimensionBackend);
                    }
                }
                // Freezing and router creation happen only when at least one dimension registered;
                // an empty registry stays unfrozen and no router is made.
                if (_dimensionRegistry.Count > 0)
                {
                    _dimensionRegistry.Freeze();
                    _dimensionRouter = new ServerDimensionRouter(_dimensionRegistry, null);
                }
            }

            // Runtime ownership is rechecked, then the network is composed before the connection
            // starts; any exception fails startup.
            try { RequireProtectedNativeOwner(false); ComposeNetwork(); StartConnection(); }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                Fail(exception.GetType().Name + ": " + exception.Message);
                yield break;
            }
            // Only clients subscribe to voxel clicks; the flag records that the subscription
            // exists.
            if (!IsServer)
            {
                _environment.OnVoxelClick += HandleVoxelClick;
                _environmentSubscribed = true;
            }
            ConfigureGuildCommissionBoard();
            if (!CheckProtectedNativeOwner(false)) yield break;

            // IsReady is set only after the final owner check; the client status reports
            // connecting, while the server status reports ready at the configured address.
            IsReady = true;
            _statusMessage = IsServer
                ? "Dedicated server " + ActivePackId + " sẵn sàng tại " + _options.Address + ":" + _options.Port + "."
                : "Đang kết nối " + ActivePackId + " tới " + _options.Address + ":" + _options.Port + "...";
            // The log distinguishes roles only by Server versus anything else.
            Debug.Log(
                "IxdeZa production network " + (_options.Role == IxdeZaNetworkRole.Server ? "server" : "client") +
                " ready with pack " + ActivePackId + " on " + _options.Address + ":" + _options.Port + ".",
                this);
        }
    }
}
