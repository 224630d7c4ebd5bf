/*
 * Tears down the network composition root, answers per-actor currency and reputation queries for
 * networked players, builds the guild HUD text, and provides small search, copy and sort helpers.
 * OnDestroy detaches every event handler this root holds, disposes presentation objects, destroys
 * drop views and clears per-session state such as currency accounts. The nested ServerAgentSession
 * brackets each operation with BeginAgentOperation and EndAgentOperation, so it runs on one owner
 * thread, rejects reentry and defers disposal until the outermost operation ends. After each
 * callback, the session checks that the root's _serverAgents dictionary still maps its actor to
 * this exact instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FishNet;
using FishNet.Object;
using FishNet.Transporting;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap {
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView {
        /// <summary>
        /// Adds up the quantity of every non-empty slot holding the guild ward item, so slots of 3
        /// and 2 give 5. A null inventory leaves the count at 0. A null progression keeps the
        /// initial commission text, a locked technique and 0 bonds.
        /// </summary>
        private string BuildGuildHud(InventorySnapshot inventory, ProgressionSnapshot progression) {
            int ward = 0;
            ContentHandle wardItem = _content.Resolve(BuiltInWorldPackIds.GuildWardItem);
            if (inventory != null) {
                for (int slot = 0; slot < inventory.SlotCount; slot++) {
                    ItemStack stack = inventory.GetSlot(slot);
                    if (!stack.IsEmpty && stack.Item == wardItem) ward += stack.Quantity;
                }
            }
            string commission = "đang đồng bộ";
            bool technique = false;
            int bonds = 0;
            if (progression != null) {
                ContentHandle quest = _content.Resolve(BuiltInWorldPackIds.GuildFirstCommissionQuest);
                // The loop never breaks, so when several quest entries match, the status of the
                // last one is shown.
                for (int index = 0; index < progression.Quests.Count; index++)
                    if (progression.Quests[index].Quest == quest) commission = progression.Quests[index].Status.ToString();
                // Only reports whether the arcane ward technique is present, not how many times it
                // appears.
                technique = ContainsHandle(progression.Techniques, _content.Resolve(BuiltInWorldPackIds.ArcaneWardTechnique));
                bonds = progression.Bonds.Count;
            }
            // The second line of the result is a fixed key-binding legend that does not depend on
            // either snapshot.
            return "Công hội Nguyệt Hạ: commission " + commission + " | ấn " + ward.ToString() +
                   " | ma thuật " + (technique ? "đã mở" : "khóa") + " | bạn đồng hành " + bonds.ToString() +
                   "\nR Chế tác | T Báo cáo | M Thiền định | Z/X/C Kỹ năng | Ctrl+Tab Đổi bộ | P Nhân vật | B Kết bạn | F6 Thoát/Reconnect";
        }

        /// <summary>
        /// Linear search by handle equality; a null or empty list gives false.
        /// </summary>
        private static bool ContainsHandle(IReadOnlyList<ContentHandle> handles, ContentHandle target) {
            if (handles == null) return false;
            for (int index = 0; index < handles.Count; index++) if (handles[index] == target) return true;
            return false;
        }

        /// <summary>
        /// An actor that cannot be found yields Vector3.zero, the same value as an actor standing
        /// at the world origin.
        /// </summary>
        private Vector3 GetNetworkActorPosition(ulong actorId) {
            IxdeZaAuthoritativePlayer actor = FindAuthoritativePlayer(actorId);
            return actor != null ? actor.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Creates an account with a starting balance of 1000 the first time an actor is looked up.
        /// Because both the getter and the setter go through this method, even reading a balance
        /// registers an account.
        /// </summary>
        private IxdeZaPlayerCurrencyAccount GetNetworkPlayerCurrencyAccount(EntityId actorId) {
            if (_networkPlayerCurrencies.TryGetValue(actorId, out IxdeZaPlayerCurrencyAccount account))
                return account;

            account = new IxdeZaPlayerCurrencyAccount(actorId, 1000L);
            _networkPlayerCurrencies.Add(actorId, account);
            return account;
        }

        private long GetNetworkPlayerCurrency(EntityId actorId) {
            return GetNetworkPlayerCurrencyAccount(actorId).Balance;
        }

        /// <summary>
        /// When the actor has no account yet, one is created at 1000 and then overwritten
        /// immediately, so the balance becomes exactly the value passed in.
        /// </summary>
        private void SetNetworkPlayerCurrency(EntityId actorId, long currency) {
            GetNetworkPlayerCurrencyAccount(actorId).Balance = currency;
        }

        /// <summary>
        /// Every player starts at 100 with the village, as the offline root does; Moonfall
        /// reputation earned through quests is added to that.
        /// </summary>
        private int GetMoonfallReputation(ProgressionSnapshot progression) {
            // Without a content registry, or when the faction key does not resolve, the result is
            // the base 100 and the progression is not read.
            if (_content == null || !_content.TryResolve(IsekaiLivingVillageCatalog.MoonfallFactionKey, out ContentHandle faction))
                return 100;
            foreach (ReputationEntry entry in progression.Reputations)
                if (entry.Faction == faction) return 100 + entry.Value;
            return 100;
        }

        private int GetNetworkPlayerReputation(EntityId actorId, ContentKey boardKey) {
            // Returns the base 100 unless a progression store exists, holds a snapshot for this
            // actor and an active pack is set; only then is Moonfall reputation added.
            return _progressions != null && _progressions.TryGetSnapshot(actorId, out ProgressionSnapshot progression) && _activePack != null ? GetMoonfallReputation(progression) : 100;
        }

        private void OnDestroy() {
            // The ready flag is cleared before any subsystem is released.
            IsReady = false;
            ClearNetworkMeleeRuntime();
            ClearNetworkTimedProjectileAuthority();
            // Native tree initialization is aborted only while it is still running; a completed
            // initialization is left alone.
            if (_nativeTreeOwner != null && !_nativeTreeOwner.IsNativeInitializationComplete) _nativeTreeOwner.AbortNativeInitialization();
            if (_voxelReplication != null) _voxelReplication.SnapshotProcessed -= HandleClientChunkSnapshotProcessed;
            // Disposed and then nulled, so nothing later in teardown can reach the released
            // lifecycle object.
            _clientReplicaLifecycle?.Dispose();
            _clientReplicaLifecycle = null;
            // Only the recovery cache is cleared here; the chunk replication object itself is
            // kept.
            _clientChunkReplication?.RecoveryCache.Clear();
            if (_networkAttachmentReplication != null) _networkAttachmentReplication.ClientCommandCompleted -= HandleClientAttachmentCompleted;
            _networkAttachmentPresentation?.Dispose();
            _networkAttachmentPresentation = null;
            if (_hitscanReplication != null) _hitscanReplication.ClientCommandCompleted -= HandleClientHitscanCompleted;
            if (_timedProjectileReplication != null) {
                _timedProjectileReplication.ClientCommandCompleted -= HandleClientTimedProjectileCompleted;
                _timedProjectileReplication.ClientDetonationCommitted -= HandleClientTimedProjectileDetonation;
            }
            DetachLaunchShell();
            if (_abilityLocomotion != null) _abilityLocomotion.Restore();
            // The static Instance is cleared only when it points at this object, so another root
            // that registered itself stays in place.
            if (Instance == this) Instance = null;
            // The voxel click handler is removed only when the subscription flag says it was
            // added.
            if (_environmentSubscribed && _environment != null) _environment.OnVoxelClick -=
                HandleVoxelClick;
            if (_inventoryReplication != null) {
                _inventoryReplication.ClientCommandCompleted -= HandleClientCommandCompleted;
                _inventoryReplication.ClientMiningProgress -= HandleClientMiningProgress;
                _inventoryReplication.ServerCommandCompleted -= HandleServerCommandCompleted;
                _inventoryReplication.DropDeltaProcessed -= HandleDropDelta;
                _inventoryReplication.DropsReplaced -= HandleDropsReplaced;
                _inventoryReplication.InventoryChanged -= HandleInventoryChanged;
            }
            if (_creatureReplication != null) {
                _creatureReplication.ClientOwnerActionCompleted -= HandleClientOwnerActionCompleted;
                _creatureReplication.ProgressionChanged -= HandleClientProgressionChanged;
                _creatureReplication.ClientAttributeCompleted -= HandleClientAttributeCompleted;
            }
            if (_abilityReplication != null) {
                _abilityReplication.ClientCommandCompleted -= HandleClientAbilityCompleted;
                _abilityReplication.ClientActorStateChanged -= HandleClientAbilityActorStateChanged;
                _abilityReplication.ClientEventBatchReceived -= HandleClientAbilityEventBatch;
                _abilityReplication.ServerDecisionCommitted -= HandleServerAbilityDecision;
            }
            if (_networkMovement != null)
                _networkMovement.MovementRejected -= HandleClientMovementRejected;
            if (_authenticator != null) {
                _authenticator.OnClientSessionAccepted -= HandleClientSessionAccepted;
                _authenticator.OnClientHandshakeCompleted -= HandleClientHandshakeCompleted;
                _authenticator.OnServerSessionAccepted -= HandleServerSessionAccepted;
                _authenticator.OnServerSessionEnded -= HandleServerSessionEnded;
            }
            if (_dimensionVoxelReplication != null)
                _dimensionVoxelReplication.ClientScopeActivated -= HandleClientScopeActivated;
            // The scope gate is suspended rather than disposed.
            _clientScopeGate?.Suspend();
            // The connection-state handler is removed only when this root is not the server.
            if (_networkManager != null && !IsServer) _networkManager.ClientManager.OnClientConnectionState -=
                HandleClientConnectionState;
            if (_meleeReplication != null) _meleeReplication.ServerCommandCompleted -=
                HandleServerMeleeCompleted;
            _portalPresentation?.Dispose();
            _portalPresentation = null;
            // The audio object is destroyed through Unity and then the field is nulled, whether or
            // not it existed.
            if (_worldAudio != null) Destroy(_worldAudio);
            _worldAudio = null;
            // Server agents are disposed before the creature session is disposed.
            DisposeServerAgents();
            _creatureSession?.Dispose();
            // Every drop view GameObject is destroyed before the dictionary and the shared
            // drop-visual cache are emptied.
            foreach (DropViewState state in _dropViews.Values) if (state.View != null) Destroy(state.View);
            _dropViews.Clear();
            IxdeZaDropVisual.ClearCache();
            RestoreController();
            // Authority and replication references are only dropped here, not disposed.
            _gatheringAuthority = null;
            _craftingAuthority = null;
            _settlementMarketAuthority = null;
            _commissionBoardRuntime = null;
            _livingVillageReplication = null;
            _regionalReplication = null;
            _dungeonReplication = null;
            _dungeonAuthority = null;
            _dungeonEncounterAuthority = null;
            // Dropping the accounts means a later lookup would create a fresh account at 1000
            // again.
            _networkPlayerCurrencies.Clear();
        }

        /// <summary>
        /// Maps each known handle to its declaration key in the same order. An empty knowledge list
        /// returns the shared empty array instead of allocating one.
        /// </summary>
        private ContentKey[] ResolveKnownPrerequisiteKeys(ProgressionSnapshot progression) {
            IReadOnlyList<ContentHandle> handles = progression.Knowledge;
            if (handles.Count == 0) return Array.Empty<ContentKey>();
            ContentKey[] keys = new ContentKey[handles.Count];
            for (int index = 0; index < handles.Count; index++) keys[index] = _content.GetDeclaration(handles[index]).Key;
            return keys;
        }

        /// <summary>
        /// Projects each palette entry to a catalog entry, keeping the palette order; an empty
        /// palette returns the shared empty array.
        /// </summary>
        private static AbilityFormulaPieceCatalogEntry[] BuildFormulaPieceCatalog(AbilityFormulaPiecePalette palette) {
            IReadOnlyList<AbilityFormulaPieceProjection> entries = palette.Entries;
            if (entries.Count == 0) return Array.Empty<AbilityFormulaPieceCatalogEntry>();
            AbilityFormulaPieceCatalogEntry[] result = new AbilityFormulaPieceCatalogEntry[entries.Count];
            for (int index = 0; index < entries.Count; index++) result[index] = entries[index].ToCatalogEntry();
            return result;
        }

        /// <summary>
        /// True when any detail generator is a VoxelAuthoredDesignGenerator whose TreeInputs is
        /// set. A null world, a null array or generators of other types give false.
        /// </summary>
        private static bool HasProtectedTreeGenerator(WorldDefinition world) {
            VoxelPlayDetailGenerator[] generators = world != null ? world.detailGenerators : null;
            if (generators == null) return false;
            for (int index = 0; index < generators.Length; index++) {
                VoxelAuthoredDesignGenerator hybrid = generators[index] as VoxelAuthoredDesignGenerator;
                if (hybrid != null && hybrid.TreeInputs != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first element is examined. If it is null, the fallback is returned even when
        /// later elements are non-null, and an empty sequence also returns the fallback.
        /// </summary>
        private static ContentKey FindFirstDimensionKeyOrDefault(IEnumerable<WorldDimensionDefinition> dimensions, ContentKey fallback) {
            foreach (WorldDimensionDefinition definition in dimensions) return definition != null ? definition.Key : fallback;
            return fallback;
        }

        /// <summary>
        /// Returns true at the first registration whose admission is anything other than
        /// NativeCompatible; an empty list gives false.
        /// </summary>
        private static bool HasNonNativeTreeAdmission(
            IReadOnlyList<VoxelAuthoredDesignRegistration> registrations) {
            for (int index = 0; index < registrations.Count; index++)
                if (registrations[index].TreeAdmission != VoxelAuthoredTreeAdmissionMode.NativeCompatible)
                    return true;
            return false;
        }

        /// <summary>
        /// Linear scan of the built-in catalog that returns the first asset with a matching key; on
        /// a miss, entry is null.
        /// </summary>
        private static bool TryFindBuiltInAsset(ContentKey key, out BuiltInAssetEntry entry) {
            IReadOnlyList<BuiltInAssetEntry> assets = BuiltInContentCatalog.Assets;
            for (int index = 0; index < assets.Count; index++)
                if (assets[index].Key == key) { entry = assets[index]; return true; }
            entry = null;
            return false;
        }

        /// <summary>
        /// Linear scan comparing template keys; an empty list gives false.
        /// </summary>
        private static bool ContainsFormulaTemplate(IReadOnlyList<IsekaiFormulaTemplateDefinition> templates, ContentKey templateKey) {
            for (int index = 0; index < templates.Count; index++) if (templates[index].TemplateKey == templateKey) return true;
            return false;
        }

        /// <summary>
        /// Collects the handles of learned pieces only. Duplicate pieces collapse into one set
        /// entry, and a palette with nothing learned gives an empty set.
        /// </summary>
        private static HashSet<ContentHandle> CollectLearnedFormulaPieces(AbilityFormulaPiecePalette palette) {
            IReadOnlyList<AbilityFormulaPieceProjection> entries = palette.Entries;
            HashSet<ContentHandle> handles = new HashSet<ContentHandle>();
            for (int index = 0; index < entries.Count; index++)
                if (entries[index].IsLearned) handles.Add(entries[index].Piece);
            return handles;
        }

        /// <summary>
        /// Insertion sort on a copy, so the caller's array is not reordered. Arrays of length 0 or
        /// 1 are returned as the same instance, not copied.
        /// </summary>
        private static IxdeZaAbilityStatusWire[] CopyAndStableSortStatusesByHandle(IxdeZaAbilityStatusWire[] statuses) {
            if (statuses.Length <= 1) return statuses;
            IxdeZaAbilityStatusWire[] sorted = new IxdeZaAbilityStatusWire[statuses.Length];
            Array.Copy(statuses, sorted, statuses.Length);
            for (int index = 1; index < sorted.Length; index++) {
                IxdeZaAbilityStatusWire value = sorted[index]; int cursor = index - 1;
                // The strict greater-than comparison stops at equal handles, so entries with the
                // same handle keep their input order. For example, handles 5a, 2, 5b, 1 become 1,
                // 2, 5a, 5b.
                while (cursor >= 0 && sorted[cursor].StatusHandle > value.StatusHandle) { sorted[cursor + 1] = sorted[cursor]; cursor--; }
                sorted[cursor + 1] = value;
            }
            return sorted;
        }

        /// <summary>
        /// Prefers the controller's characterController field and falls back to GetComponent. A
        /// missing or disabled controller returns false, with bounds left at their default.
        /// </summary>
        private bool TryGetPlacementPlayerBounds(out Bounds bounds) {
            bounds = default;
            if (_controller == null) return false;
            CharacterController controller = _controller.characterController ?? _controller.GetComponent<CharacterController>();
            if (controller == null || !controller.enabled) return false;
            bounds = controller.bounds;
            return true;
        }

        public sealed partial class ServerAgentSession : IDisposable {
            /// <summary>
            /// Counts operations in progress. BeginAgentOperation admits a new operation only at 0,
            /// so the count never goes above 1.
            /// </summary>
            private int _operationDepth;
            /// <summary>
            /// Set once the session has released its references; after that, a deferred Dispose in
            /// EndAgentOperation is skipped and abandonment returns at once.
            /// </summary>
            private bool _retired;
            /// <summary>
            /// While set, new operations are rejected and EndAgentOperation does not start a
            /// disposal.
            /// </summary>
            private bool _retiring;
            private bool _motorStopped;
            private bool _pendingResetDone;
            /// <summary>
            /// Holds the composed behavior tree between the compose callback and construction of
            /// the behavior. A non-null value also blocks abandonment.
            /// </summary>
            private BehaviorNode _pendingTree;
            private IxdeZaNetworkCompositionRoot _root;
            private AbilityAuthority _authority;
            private InventoryStore _inventories;
            private InventoryVoxelTransactionService _transactions;
            private CraftingAuthority _crafting;
            private MeleeItemAuthority _melee;
            private readonly IAgentMotor _motor;
            /// <summary>
            /// Added to the motor's foot position to get the agent's origin; it is also passed to
            /// the behavior.
            /// </summary>
            private readonly AbilityVector _offset;
            private VoxelPlay4AgentInteractionQuery _query;
            private AuthoritativeAgentBehavior _behavior;
            private bool _disposed;
            private bool _ticking;
            private bool _failed;

            public bool IsRetired { get { return _retired; } }

            /// <summary>
            /// The agent's eyes: the motor's feet raised by the offset the session was bound with.
            /// A disposed session has no origin.
            /// </summary>
            public bool TryGetOrigin(out AbilityVector origin)
            {
                // Wrong-thread calls throw before any state is read.
                RequireAgentOwnerThread();
                origin = default(AbilityVector);
                if (_disposed || _motor == null) return false;
                AbilityVector feet = _motor.FootPosition;
                // Component-wise sum: feet at (10, 64, 5) with an offset of (0, 1.6, 0) give an
                // origin of (10, 65.6, 5).
                origin = new AbilityVector(feet.X + _offset.X, feet.Y + _offset.Y, feet.Z + _offset.Z);
                return true;
            }

            private void RequireAgentOwnerThread() {
                // _ownerThread holds a managed thread id; a call from any other thread throws
                // instead of touching session state.
                if (_ownerThread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Agent session belongs to its Root thread.");
            }

            /// <summary>
            /// Checks the thread, then disposal, then reentry, in that order. A disposed session
            /// throws ObjectDisposedException, and an operation already in progress or a retirement
            /// under way throws InvalidOperationException.
            /// </summary>
            private void BeginAgentOperation() {
                RequireAgentOwnerThread();
                if (_disposed) throw new ObjectDisposedException(nameof(ServerAgentSession));
                if (_operationDepth != 0 || _retiring)
                    throw new InvalidOperationException("Agent session operations cannot be reentered.");
                _operationDepth++;
            }

            /// <summary>
            /// Runs a disposal that was requested during the operation once the depth is back at 0.
            /// A Dispose failure is stored in LastException if that is still empty, and it is
            /// rethrown only when the operation had no failure of its own, so the first error is
            /// the one that propagates.
            /// </summary>
            private void EndAgentOperation(Exception primary) {
                _operationDepth--;
                if (!_disposed || _retired || _operationDepth != 0 || _retiring) return;
                try { Dispose(); }
                catch (Exception failure) {
                    if (LastException == null) LastException = failure;
                    if (primary == null) throw;
                }
            }

            /// <summary>
            /// Requires that the session is not disposed and may simulate, and that the root's
            /// dictionary maps Actor to this very instance. A newer session registered for the same
            /// actor makes this false.
            /// </summary>
            internal bool HasCurrentAgentOwner() {
                return !_disposed && MaySimulate &&
                    _root._serverAgents.TryGetValue(Actor, out ServerAgentSession current) &&
                    ReferenceEquals(current, this);
            }

            private void RequireCurrentAgentOwnerAfterCallback() {
                if (HasCurrentAgentOwner()) return;
                // Marking the session disposed before throwing lets EndAgentOperation dispose it
                // when the operation unwinds.
                _disposed = true;
                throw new InvalidOperationException("Agent composition lost its current Root owner.");
            }

            /// <summary>
            /// Ownership is checked before and after stopping the motor, so a registration change
            /// during Stop is caught. Any failure marks the session disposed, records the first
            /// exception and rethrows, and the finally block then disposes the session.
            /// </summary>
            internal void InitializeMotor() {
                BeginAgentOperation();
                Exception primary = null;
                try {
                    RequireCurrentAgentOwnerAfterCallback();
                    _motor.Stop(); RequireCurrentAgentOwnerAfterCallback();
                } catch (Exception failure) {
                    primary = failure; _disposed = true;
                    if (LastException == null) LastException = failure;
                    throw;
                } finally { EndAgentOperation(primary); }
            }

            /// <summary>
            /// The compose callback receives this session. Its tree is held in _pendingTree while
            /// ownership is rechecked and is cleared only after the behavior is built. The behavior
            /// receives a lambda, so MaySimulate is read each time the behavior asks, not once at
            /// build time. Any failure marks the session disposed before rethrowing.
            /// </summary>
            private void ComposeAgent(Func<ServerAgentSession, BehaviorNode> compose) {
                if (compose == null) throw new ArgumentNullException(nameof(compose));
                BeginAgentOperation();
                Exception primary = null;
                try {
                    _pendingTree = compose(this); RequireCurrentAgentOwnerAfterCallback();
                    _behavior = new AuthoritativeAgentBehavior(_authority, Actor, _motor, _pendingTree,
                        () => MaySimulate, _offset); _pendingTree = null;
                } catch (Exception failure) {
                    primary = failure; _disposed = true; throw;
                } finally { EndAgentOperation(primary); }
            }

            /// <summary>
            /// Calling this again after retirement does nothing. It is allowed only before any
            /// operation, retirement, behavior or pending tree exists, and it marks the session
            /// disposed before checking registration.
            /// </summary>
            internal void AbandonBeforeDirectoryPublication() {
                RequireAgentOwnerThread();
                if (_retired) return;
                if (_operationDepth != 0 || _retiring || _behavior != null || _pendingTree != null)
                    throw new InvalidOperationException("Only a private passive agent prefix may be abandoned.");
                _disposed = true;
                try {
                    // If the root still lists this instance for its actor, the method throws with
                    // the session already disposed but not retired, and its references kept.
                    if (_root._serverAgents.TryGetValue(Actor, out ServerAgentSession current) &&
                        ReferenceEquals(current, this))
                        throw new InvalidOperationException("A registered agent borrower requires terminal retirement.");
                    // Dropping every collaborator and the root reference, then setting _retired,
                    // leaves the session inert.
                    _authority = null; _inventories = null; _transactions = null; _crafting = null; _melee = null;
                    _query = null; _root = null; _retired = true;
                } catch (Exception failure) {
                    if (LastException == null) LastException = failure;
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps each actor to its current session; HasCurrentAgentOwner compares entries by
        /// reference, not just by key.
        /// </summary>
        private readonly Dictionary<EntityId, ServerAgentSession> _serverAgents = new Dictionary<EntityId, ServerAgentSession>();
        private readonly HashSet<EntityId> _serverAgentActors = new HashSet<EntityId>();
        /// <summary>
        /// The scheduler is built with 256, the same value as the upper bound of the tick budget's
        /// inspector range.
        /// </summary>
        private readonly AgentBehaviorScheduler _serverAgentScheduler = new AgentBehaviorScheduler(256);
        /// <summary>
        /// The inspector limits the budget to 1 through 256; the default is 16.
        /// </summary>
        [SerializeField, Range(1, 256)] private int serverAgentTickBudget = 16;
        private int _networkAttachmentInputFrame = -1;
        /// <summary>
        /// Sequence counters start at 1.
        /// </summary>
        private ulong _nextHitscanSequence = 1;
        private readonly Dictionary<EntityId, IsekaiCreatureCollisionProxy> _creatureCollisions =
            new Dictionary<EntityId, IsekaiCreatureCollisionProxy>();
        private ulong _networkTimedProjectileScheduleCursor = 1;
        private ulong _networkTimedProjectileObserverRevision = 1;
        private ulong _nextTimedProjectileSequence = 1;
        private readonly List<TimedProjectileDetonationProjection> _networkCommittedDetonations =
            new List<TimedProjectileDetonationProjection>();
        private readonly Dictionary<EntityId, DropViewState> _dropViews = new Dictionary<EntityId, DropViewState>();
        private readonly List<EntityId> _dropScratch = new List<EntityId>();
        private readonly Dictionary<EntityId, IxdeZaPlayerCurrencyAccount> _networkPlayerCurrencies =
            new Dictionary<EntityId, IxdeZaPlayerCurrencyAccount>();
        /// <summary>
        /// The centre's Y of 0.9 equals the extent's Y, so a box built from them as centre and
        /// half-size would span heights 0 to 1.8 and ±0.55 sideways.
        /// </summary>
        private static readonly Vector3 NetworkPlayerReservationCenter = new Vector3(0f, 0.9f, 0f);
        private static readonly Vector3 NetworkPlayerReservationExtent = new Vector3(0.55f, 0.9f, 0.55f);
        private string _statusMessage = "Đang khởi tạo IxdeZa network...";
        private IxdeZaUiMessage _playerNotification = IxdeZaUiMessage.None;
        private ulong _nextNetworkMeleeSequence = 1;
        /// <summary>
        /// Static readonly markers are created once per type and shared by all instances.
        /// </summary>
        private static readonly ProfilerMarker CreatureSceneMarker = new ProfilerMarker("IxdeZa.Client.CreatureScene");
        private static readonly ProfilerMarker AttachmentsMarker = new ProfilerMarker("IxdeZa.Client.Attachments");
        private static readonly ProfilerMarker ProjectilesMarker = new ProfilerMarker("IxdeZa.Client.Projectiles");
        private static readonly ProfilerMarker MovementMarker = new ProfilerMarker("IxdeZa.Client.Movement");
        private static readonly ProfilerMarker TargetingMarker = new ProfilerMarker("IxdeZa.Client.Targeting");
        private static readonly ProfilerMarker HotbarMarker = new ProfilerMarker("IxdeZa.Client.Hotbar");
        private static readonly ProfilerMarker DropsMarker = new ProfilerMarker("IxdeZa.Client.Drops");
        /// <summary>
        /// Returns null when the actor has no player body or the body belongs to a different
        /// NetworkManager; otherwise returns the squared voxel distance from the body's position to
        /// the cell.
        /// </summary>
        private double? GetNetworkActorCellDistanceSquared(EntityId actor, VoxelAddress cell) {
            IxdeZaAuthoritativePlayer body = FindAuthoritativePlayer(actor.Value);
            return body != null && body.NetworkManager == _networkManager
                ? IxdeZaVoxelToolUse.DistanceSquared(_environment, body.transform.position, cell) : null;
        }

    }
}
