/*
 * Runs server-side agents and submits client attachment placements. SpawnNewAgentHost picks or
 * allocates an actor, then registers ability, inventory and, for the Isekai pack, progression
 * state only where each is missing. It then prepares a GameObject and hands control to the host's
 * Run. BindServerAgent publishes a session in _serverAgents before it sets up the motor and
 * behavior, and adds the actor to _serverAgentActors only once both succeed. ScheduleServerAgent
 * and TickServerAgents then drive the session through _serverAgentScheduler. DisposeServerAgents
 * tears all of this down and clears the scheduler and actor set only after every session has left
 * the directory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxdeZa.Core.Application;
using FishNet;
using FishNet.Authenticating;
using FishNet.Managing;
using FishNet.Object;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    [DefaultExecutionOrder(-1000)]
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        /// <summary>
        /// Reentrancy flag for DisposeServerAgents. It is set for the length of one teardown pass
        /// and cleared in its finally block, so a nested call throws instead of running a second
        /// pass.
        /// </summary>
        private bool _disposingServerAgents;
        private SurfaceAttachmentAuthority _networkAttachmentAuthority;
        private VoxelPlay4AttachmentOccupancy _networkAttachmentOccupancy;
        private IxdeZaSurfaceAttachmentServerRoute _networkAttachmentRoute;
        private IxdeZaSurfaceAttachmentReplication _networkAttachmentReplication;
        private IxdeZaSurfaceAttachmentPresentation _networkAttachmentPresentation;
        private FrozenSurfaceAttachmentCatalog _networkClientAttachmentCatalog;
        private HitscanItemCommandHandler _hitscanHandler;
        private IxdeZaHitscanReplication _hitscanReplication;
        private const double NetworkDoorInteractionRange = 4.5;
        private FrozenVoxelStateTransitionCatalog _networkDoorTransitions;
        private VoxelStateInteractionCommandHandler _networkDoorInteractionHandler;
        private NetworkDoorInteractionTarget _networkDoorInteractionTarget;
        private bool _ownedProjectileCaptureRequested;
        private CoreCaptureProfile _coreCaptureProfile;
        private CoreCaptureRuntimeContext _coreCaptureContext;
    private TimedProjectileOwnedIO _networkOwnedProjectileIO;
    private bool _networkOwnedUseHistoryRootOwned;
    private RootProjectileCleanupAck _networkProjectileCleanupAck;
    private TimedProjectileItemAuthority _networkTimedProjectileAuthority;
    private TimedProjectileItemCommandHandler _networkTimedProjectileHandler;
    private IxdeZaTimedProjectileWorldQuery _networkTimedProjectileWorldQuery;
    private IxdeZaProjectileChunkReadiness _networkTimedProjectileReadiness;
    private IxdeZaTimedProjectileReplication _timedProjectileReplication;
    private IxdeZaTimedProjectilePresentation _networkTimedProjectilePresentation;
    private ProjectileDetonationOutput _networkOwnedDetonationOutput;
    private const int NetworkTimedProjectileOutputCapacity = 1024;
    private const int NetworkTimedProjectileAdvanceBudgetPerFrame = 32;

        private IxdeZaBlockAudio _blockAudio;
        private const string SampleVoxelResourcePath = "Worlds/DefaultWorld/Voxels/SampleVoxel";
        private const string NetworkPlayerResourcePath = "Network/IxdeZaNetworkPlayer";
        private const int InventorySlotCount = 36;
        private const int HotbarSlotCount = 9;
        private const float PickupDelay = 0.35f;
        private const float PickupRadius = 1.5f;
        private const uint AbilityTicksPerSecond = 20;

        private IxdeZaNetworkLaunchOptions _options;
        private VoxelPlayEnvironment _environment;
        private global::VoxelPlay.VoxelPlayFirstPersonController _controller;
        private VoxelPlay4Backend _backend;
        private ActiveWorldPackSet _activePack;
        private IxdeZaPackRuntimeBindings _packBindings;
        private FrozenContentRegistry _content;
        private FrozenItemCatalog _itemCatalog;
        private FrozenItemBlockCatalog _itemBlockCatalog;
        private FrozenVoxelShapePlacementCatalog _shapePlacementCatalog;
        private SessionCompatibility _compatibility;
        private InventoryStore _inventories;
        private ProgressionStore _progressions;
        private AttributeProgressionRuntime _attributeProgression;
        private IxdeZaNetworkAttributeAuthorityRoute _attributeAuthorityRoute;
        private QuestProgressionRuntime _questProgression;
        private IsekaiGuildQuestHandoff _guildQuestHandoff;
        private IsekaiGuildGameplayRuntime _guildGameplay;
        private AbilityAuthority _abilityAuthority;
        private AbilityFormulaAuthority _formulaAuthority;
        private MasteryAuthority _masteryAuthority;
        private PermanentUnlockAuthority _permanentUnlockAuthority;
        private FarmingAuthority _farmingAuthority;
        private VoxelEnvironmentCoordinator _environmentCoordinator;
        private VoxelDynamicSimulationAuthority _dynamicSimulationAuthority;
        private CropEnvironmentalGrowthAuthority _cropGrowthAuthority;
        private SaplingGrowthAuthority _saplingGrowthAuthority;
        private FloraEcosystemAuthority _floraEcosystemAuthority;
        private GatheringAuthority _gatheringAuthority;
        private CraftingAuthority _craftingAuthority;
        private CraftingSubstitutionCatalog _craftingSubstitutions;
        private SettlementMarketAuthority _settlementMarketAuthority;
        private CommissionBoardRuntime _commissionBoardRuntime;
        private IxdeZaLivingVillageReplication _livingVillageReplication;
        private IxdeZaRegionalReplication _regionalReplication;
        private DungeonAuthority _dungeonAuthority;
        private DungeonEncounterAuthority _dungeonEncounterAuthority;
        private IxdeZaDungeonReplication _dungeonReplication;
        private global::IxdeZa.Packs.Isekai.Runtime.IsekaiMasteryEvidenceAdapter _masteryEvidenceAdapter;
        private AbilityLoadoutStore _formulaLoadoutStore;
        private EquipmentStore _equipmentStore;
        private IsekaiAbilityWorldQuery _abilityWorldQuery;
        private IsekaiAbilityRuntime _isekaiAbilities;
        private MeleeItemAuthority _meleeAuthority;
        private MeleeItemCommandHandler _meleeHandler;
        private IsekaiAbilityPresentationController _abilityPresentation;
        private IxdeZaAbilityLocomotionAdapter _abilityLocomotion;
        private IxdeZaAbilityProjectileRuntime _abilityProjectiles;
        private IIxdeZaAbilityProjectileCollisionQuery _abilityProjectileCollision;
        private AbilityVector _networkSpawnPosition;
        private DroppedItemStore _drops;
        private ChunkRevisionStore _chunkRevisions;
        private ChunkReplicationClient _clientChunkReplication;
        private VoxelPlay4ReplicaChunkLifecycle _clientReplicaLifecycle;
        private ServerInventoryAuthority _serverInventoryAuthority;
        private EntityIdAllocator _entityIds;
        private InventoryVoxelTransactionService _serverVoxelTransactions;
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private DungeonVoxelInstanceAdapter _dungeonVoxelAdapter;
        private IxdeZaVoxelReplication _voxelReplication;
        private IxdeZaDimensionVoxelReplication _dimensionVoxelReplication;
        private WorldId _rootWorldId;
        private ServerDimensionContextRegistry _dimensionRegistry;
        private ServerDimensionRouter _dimensionRouter;
        private DimensionClientScopeGate _clientScopeGate;
        private ContentKey _primaryDimensionKey;
        private IxdeZaPortalPresentation _portalPresentation;
        private IxdeZaWorldAudio _worldAudio;
        private IxdeZaInventoryReplication _inventoryReplication;
        private IxdeZaCreatureInteractionReplication _creatureReplication;
        private IxdeZaAbilityReplication _abilityReplication;
        private IxdeZaMeleeReplication _meleeReplication;
        private IxdeZaAbilityFormulaReplication _formulaReplication;
        private IxdeZaOwnedPlayerSpawner _ownedPlayerSpawner;
        private IxdeZaNetworkMovementBridge _networkMovement;
        private IxdeZaAuthoritativePlayer _abilityTargetPlayer;
        private CreatureInteractionAuthority _creatureAuthority;
        private ReplicatedCreatureInteractionSession _creatureSession;
        private IsekaiCreatureSceneController _creatureScene;
        private DroppedItemPresenter _dropPresenter;
        private HotbarPresenter _hotbarPresenter;
        private HotbarViewModel _hotbarModel;
        private VoxelDefinition _sampleVoxelDefinition;
        private ContentHandle _sampleVoxelContent;
        private ContentHandle _sampleItemContent;
        private bool _environmentSubscribed;
        private bool _controllerConfigured;
        private bool _previousManageAttack;
        private bool _previousManageBuild;
        private bool _previousManageSelectVoxel;
        private bool _previousStartOnFlat;
        private LayerMask _previousCrosshairHitLayerMask;
        private IgnoreWaterOption _previousCrosshairIgnoreWater;
        private double _nextAbilityTargetScanAt;
        private IxdeZaLaunchShell _launchShell;
        /// <summary>
        /// One of the gates TryPlaceSelectedNetworkAttachment checks before it submits anything.
        /// While it is false, use input is still consumed but no request is sent.
        /// </summary>
        private bool _clientSessionAccepted;
        private uint _clientSessionGeneration;
        private IxdeZaNetworkCharacterProgressionClientRoute _progressionClientRoute;
        private IxdeZaGameplayHud _playerUi;
        private Vector3 _guildCommissionBoardPosition;
        private bool _hasGuildCommissionBoard;
        private bool _isekaiGatheringNodesRegistered;
        private VoxelAuthoredTreeRuntime _nativeTreeOwner;
        private WorldDefinition _nativeTreeWorld;
        private bool _nativeTreeFailed;
        /// <summary>
        /// Limits the configured budget to between 1 and 256 before TickServerAgents passes it to
        /// the scheduler. A value of 0 becomes 1 and 1000 becomes 256, so each tick always does
        /// some work but never more than 256 units.
        /// </summary>
        public int ServerAgentTickBudget =>
            Mathf.Clamp(serverAgentTickBudget, 1, 256);
        public int ScheduledServerAgentCount => _serverAgentScheduler.Count;
        /// <summary>
        /// Each read builds a new sorted array. Callers get a stable ordering and cannot change the
        /// internal actor set through the returned list.
        /// </summary>
        public IReadOnlyList<EntityId> ServerAgentActors => CopySortedServerAgentActors();

        /// <summary>
        /// Builds a new list on each read. Sessions whose Host is null are skipped, so this can
        /// hold fewer entries than there are live sessions.
        /// </summary>
        public IReadOnlyList<IxdeZaServerAgentHost> ActiveServerAgentHosts
        {
            get
            {
                // With no sessions it returns the shared empty array and allocates nothing.
                if (_serverAgents.Count == 0)
                    return Array.Empty<IxdeZaServerAgentHost>();
                var hosts = new List<IxdeZaServerAgentHost>(_serverAgents.Count);
                foreach (ServerAgentSession session in _serverAgents.Values)
                {
                    if (session.Host != null)
                        hosts.Add(session.Host);
                }
                return hosts;
            }
        }

        /// <summary>
        /// Copies the set before sorting because a set has no defined order. This gives the same
        /// order for the same actors, and the set itself is left untouched.
        /// </summary>
        private EntityId[] CopySortedServerAgentActors()
        {
            if (_serverAgentActors.Count == 0)
                return Array.Empty<EntityId>();
            var actors = new EntityId[_serverAgentActors.Count];
            _serverAgentActors.CopyTo(actors);
            Array.Sort(actors);
            return actors;
        }
        /// <summary>
        /// Linear scan over all live sessions. BindServerAgent uses it so that one motor can never
        /// drive two actors.
        /// </summary>
        private bool IsMotorBound(IAgentMotor motor)
        {
            foreach (ServerAgentSession candidate in _serverAgents.Values)
            {
                if (candidate.OwnsMotor(motor))
                    return true;
            }
            return false;
        }

        public Func<ServerAgentSession, BehaviorNode> DefaultNpcBehaviorFactory { get; set; }

        /// <summary>
        /// Only the exact instance stored for its actor may be scheduled. A stale session object
        /// for an actor that has since been rebound fails the ReferenceEquals test even though its
        /// actor key still matches.
        /// </summary>
        public void ScheduleServerAgent(ServerAgentSession session)
        {
            if (session == null || !session.MaySimulate ||
                !_serverAgents.TryGetValue(session.Actor, out ServerAgentSession current) ||
                !ReferenceEquals(current, session))
            {
                throw new InvalidOperationException(
                    "A live admitted server session is required.");
            }
            // Registers the session's tick and completion callbacks under its actor, so the
            // scheduler calls back into the session it holds.
            _serverAgentScheduler.Register(
                session.Actor,
                session.TickScheduled,
                session.CompleteScheduled);
        }

        /// <summary>
        /// When the runtime is not ready or is not the server, the queue is emptied instead of
        /// ticked. Any sessions that were scheduled must be scheduled again once the runtime is
        /// running again.
        /// </summary>
        internal void TickServerAgents(double seconds)
        {
            if (!IsReady || !IsServer)
            {
                _serverAgentScheduler.Clear();
                return;
            }
            _serverAgentScheduler.Tick(seconds, ServerAgentTickBudget);
        }

        public ServerAgentSession BindServerAgent(
            EntityId actor,
            IAgentMotor motor,
            Func<ServerAgentSession, BehaviorNode> compose,
            AbilityVector originOffset = new AbilityVector())
        {
            // The actor must already have an ability entry and an inventory, and the transaction
            // service must exist. SpawnNewAgentHost creates the first two before its host binds.
            if (!IsReady || !IsServer || !_abilityAuthority.TryGetActor(actor, out _) ||
                !_inventories.TryGetSnapshot(actor, out _) ||
                _serverVoxelTransactions == null)
            {
                throw new InvalidOperationException(
                    "A ready server runtime, registered actor, inventory and transaction service are required.");
            }
            // One session per actor. A second bind for the same actor throws before any session is
            // built.
            if (_serverAgents.ContainsKey(actor))
                throw new InvalidOperationException("Actor already has an active server behavior session.");
            if (IsMotorBound(motor))
                throw new InvalidOperationException("A motor cannot be shared by different actor sessions.");
            var session = new ServerAgentSession(this, actor, motor, originOffset);
            // Records whether the session has entered _serverAgents, which decides how the catch
            // block cleans up. A published session is disposed; an unpublished one is abandoned.
            bool published = false;
            try
            {
                if (!session.MaySimulate)
                {
                    throw new InvalidOperationException(
                        "Agent constructor lost its server runtime owner.");
                }
                // Publishing comes before motor setup and composition. If either of those throws,
                // the session is already in the directory and the catch disposes it instead of
                // abandoning it.
                _serverAgents.Add(actor, session);
                published = true;
                session.InitializeMotor();
                session.Compose(compose);
                // Checked after composition because the compose callback runs arbitrary code. If
                // the session lost its owner during that call, the bind fails instead of handing
                // back a dead session.
                if (!session.HasCurrentAgentOwner())
                {
                    throw new InvalidOperationException(
                        "Agent enrollment lost its server owner during composition.");
                }
                // The actor joins the actor set only after every step has succeeded, so
                // ServerAgentActors never lists an agent that failed half-way through binding.
                _serverAgentActors.Add(actor);
                return session;
            }
            catch
            {
                // Errors raised during cleanup are discarded so that the bare throw below rethrows
                // the original failure with its stack intact.
                try
                {
                    if (published)
                        session.Dispose();
                    else
                        session.AbandonBeforeDirectoryPublication();
                }
                catch (Exception)
                {
                }
                throw;
            }
        }
        public IxdeZaServerAgentHost SpawnNewAgentHost(
            UnityEngine.Vector3 position,
            Func<ServerAgentSession, BehaviorNode> compose,
            AbilityVector? originOffset = null,
            EntityId actor = default,
            int inventorySlots = 16,
            int hotbarSlots = 8,
            string hostName = null,
            UnityEngine.GameObject targetGameObject = null)
        {
            // Checked before anything is allocated, so a client or an unready runtime creates no
            // actor, inventory or GameObject.
            if (!IsReady || !IsServer)
            {
                throw new InvalidOperationException(
                    "A ready server runtime is required to spawn an agent host.");
            }
            if (compose == null)
                throw new ArgumentNullException(nameof(compose));
            // With no offset given, the origin sits one unit above the position. For example,
            // position (10, 64, 5) gives an ability spawn of (10, 65, 5).
            AbilityVector originOff = originOffset ??
                new AbilityVector(0.0, 1.0, 0.0);
            if (!originOff.IsFinite)
                throw new ArgumentException("Finite origin offset is required.", nameof(originOffset));

            // A default EntityId is not valid, so a fresh id is allocated. An explicit id is
            // rejected if it already belongs to an agent in either collection, and it is reserved
            // with the allocator only when an allocator exists.
            if (!actor.IsValid)
            {
                if (_entityIds == null)
                    throw new InvalidOperationException("Entity ID allocator is not ready.");
                actor = _entityIds.Allocate();
            }
            else
            {
                if (_serverAgentActors.Contains(actor) || _serverAgents.ContainsKey(actor))
                    throw new InvalidOperationException($"Actor {actor.Value} is already registered as an agent.");
                _entityIds?.Reserve(actor);
            }

            var abilitySpawnPos = new AbilityVector(
                position.x + originOff.X,
                position.y + originOff.Y,
                position.z + originOff.Z);

            // Registers the actor only when it is absent, so an actor that already exists keeps
            // its current ability state and position.
            if (!_abilityAuthority.TryGetActor(actor, out _))
            {
                _abilityAuthority.RegisterActor(
                    actor,
                    abilitySpawnPos,
                    null,
                    null,
                    0);
            }

            // An existing inventory is kept as it is. The slot counts only take effect when a new
            // inventory is created.
            if (!_inventories.TryGetSnapshot(actor, out _))
            {
                _inventories.Create(actor, inventorySlots, hotbarSlots);
            }

            // Progression setup happens only for the Isekai pack, and only when a progression
            // store exists and holds no snapshot for this actor.
            if (_options.Pack == IxdeZaBuiltInPack.Isekai &&
                _progressions != null &&
                !_progressions.TryGetSnapshot(actor, out _))
            {
                EnsureNetworkIsekaiActor(actor);
            }

            // A supplied target object is not moved. Only a newly created object is placed at the
            // position, and it is named after the actor id unless a name is given.
            UnityEngine.GameObject go = targetGameObject;
            if (go == null)
            {
                go = new UnityEngine.GameObject(string.IsNullOrEmpty(hostName) ? $"ServerAgent_{actor.Value}" : hostName);
                go.transform.position = position;
            }

            // A capsule 2 units tall with its centre at local y = 1 spans from the pivot up to y =
            // 2. An existing collider is left as it is.
            if (go.GetComponent<UnityEngine.CapsuleCollider>() == null)
            {
                UnityEngine.CapsuleCollider col = go.AddComponent<UnityEngine.CapsuleCollider>();
                col.height = 2f;
                col.radius = 0.35f;
                col.center = new UnityEngine.Vector3(0f, 1f, 0f);
            }

            // Each component is added only if it is missing, so passing an already prepared object
            // does not duplicate the motor or the host.
            if (go.GetComponent<VoxelPlay4AgentMotor>() == null)
            {
                go.AddComponent<VoxelPlay4AgentMotor>();
            }

            IxdeZaServerAgentHost agentHost = go.GetComponent<IxdeZaServerAgentHost>();
            if (agentHost == null)
            {
                agentHost = go.AddComponent<IxdeZaServerAgentHost>();
            }

            // The host receives this root, the resolved actor and the resolved offset together
            // with the compose callback.
            agentHost.Run(this, actor, compose, originOff);

            return agentHost;
        }

        public IxdeZaServerAgentHost PopulateDefaultNpcHost(
            UnityEngine.Vector3? spawnPosition = null,
            string hostName = null,
            Func<ServerAgentSession, BehaviorNode> compose = null)
        {
            // Fails early on a client or unready runtime, before any generator lookup.
            if (!IsReady || !IsServer)
            {
                throw new InvalidOperationException(
                    "A ready server runtime is required to populate an NPC host.");
            }

            UnityEngine.Vector3 spawnPos;
            // Position order: an explicit argument first, then the Isekai landmark, then the
            // stored network spawn position.
            if (spawnPosition.HasValue)
            {
                spawnPos = spawnPosition.Value;
            }
            else if (_options.Pack == IxdeZaBuiltInPack.Isekai && _environment != null && _environment.world != null)
            {
                // Give spawn position preference to the exact Isekai landmark generator's actual village center
                IsekaiLandmarkGenerator landmarkGen = null;
                // Scans every detail generator and fails if more than one landmark generator is
                // found, so the spawn point is never taken from an ambiguous source.
                IList<VoxelPlayDetailGenerator> detailGenerators = _environment.world.detailGenerators;
                for (int i = 0; i < detailGenerators.Count; i++)
                {
                    if (detailGenerators[i] is IsekaiLandmarkGenerator generator)
                    {
                        if (landmarkGen != null)
                            throw new InvalidOperationException(
                                "Multiple IsekaiLandmarkGenerator instances found.");
                        landmarkGen = generator;
                    }
                }
                if (landmarkGen != null)
                {
                    // Sits 2 units along x from the landmark centre and 1 unit above the published
                    // floor. A centre of (100, _, 200) with floor Y 40 gives (102, 41, 200).
                    spawnPos = new UnityEngine.Vector3(
                        landmarkGen.MoonfallCenterPosition.x + 2f,
                        landmarkGen.PublishedVillageFloorY + 1f,
                        landmarkGen.MoonfallCenterPosition.z);
                }
                else
                {
                    // Falls back to the stored network spawn position, narrowed from double to
                    // float, when no landmark generator exists.
                    spawnPos = new UnityEngine.Vector3(
                        (float)_networkSpawnPosition.X,
                        (float)_networkSpawnPosition.Y,
                        (float)_networkSpawnPosition.Z);
                }
            }
            else
            {
                spawnPos = new UnityEngine.Vector3(
                    (float)_networkSpawnPosition.X,
                    (float)_networkSpawnPosition.Y,
                    (float)_networkSpawnPosition.Z);
            }

            // Behavior precedence: the compose argument, then the DefaultNpcBehaviorFactory
            // property, then CreateDefaultNpcBehavior.
            Func<ServerAgentSession, BehaviorNode> composeFactory =
                compose ??
                DefaultNpcBehaviorFactory ??
                ((session) => CreateDefaultNpcBehavior(session));
            string name = string.IsNullOrEmpty(hostName)
                ? "NPC_MoonfallApprentice"
                : hostName;
            // Passing a null offset and a default actor lets SpawnNewAgentHost apply its
            // one-unit-up offset and allocate a new id. The NPC gets 16 inventory slots and 8
            // hotbar slots.
            return SpawnNewAgentHost(spawnPos, composeFactory, null, default, 16, 8, name);
        }

        /// <summary>
        /// Composes the default NPC behavior used when populating an NPC host.
        /// </summary>
        public BehaviorNode CreateDefaultNpcBehavior(ServerAgentSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // Both handles are resolved once, when the behavior is built, and not on every tick. A
            // key that fails to resolve leaves its handle at default, and the IsValid checks below
            // then never match it.
            ContentHandle basicPickaxeHandle = default;
            ContentHandle maceHandle = default;
            ContentKey basicPickaxeKey =
                ContentKey.Parse("built_in:item/basic_pickaxe");
            ContentKey maceKey =
                ContentKey.Parse("isekai:item/mace");
            _content.TryResolve(basicPickaxeKey, out basicPickaxeHandle);
            _content.TryResolve(maceKey, out maceHandle);
            return new BehaviorSequence(
                new BehaviorAction(timeStep =>
                {
                    // Selects the lowest-indexed slot holding either tool and stops there. The
                    // result of TrySelectHotbar is not checked, and the step reports Success even
                    // when there is no inventory or no match.
                    if (session.TryGetInventory(out InventorySnapshot inventory))
                    {
                        // Searches every inventory slot, not just the hotbar range, so a match
                        // beyond the hotbar is still passed to TrySelectHotbar.
                        for (int slot = 0; slot < inventory.Slots.Count; slot++)
                        {
                            ItemStack stack = inventory.Slots[slot];
                            if (stack.Item.IsValid &&
                                ((basicPickaxeHandle.IsValid && stack.Item == basicPickaxeHandle) ||
                                 (maceHandle.IsValid && stack.Item == maceHandle)))
                            {
                                session.TrySelectHotbar(slot);
                                break;
                            }
                        }
                    }
                    return BehaviorStatus.Success;
                }),
                new BehaviorAction(timeStep => BehaviorStatus.Success)
            );
        }

        internal void DisposeServerAgents()
        {
            // Readiness is cleared first, so the ready checks in binding, spawning and ticking
            // refuse new work while teardown runs.
            IsReady = false;
            if (_disposingServerAgents)
                throw new InvalidOperationException("Agent borrower teardown cannot be reentered.");
            _disposingServerAgents = true;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo pending = null;
            try
            {
                // Iterates over a snapshot because Dispose may remove sessions from _serverAgents,
                // which would break a live enumeration.
                ServerAgentSession[] sessions = new ServerAgentSession[_serverAgents.Count];
                _serverAgents.Values.CopyTo(sessions, 0);
                foreach (ServerAgentSession session in sessions)
                {
                    try
                    {
                        session.Dispose();
                    }
                    catch (Exception exception)
                    {
                        // Every session gets a disposal attempt. Only the first exception is kept
                        // and rethrown after the loop.
                        pending ??= System.Runtime.ExceptionServices
                            .ExceptionDispatchInfo.Capture(exception);
                    }
                }
                // If any session is still registered, the scheduler and actor set are left intact
                // so the teardown can be retried later. They are cleared only once the directory
                // is empty.
                if (_serverAgents.Count != 0)
                {
                    pending ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                        new InvalidOperationException(
                            "Registered agent borrowers remain pending; retry teardown after they drain."));
                }
                else
                {
                    _serverAgentScheduler.Clear();
                    _serverAgentActors.Clear();
                }
            }
            finally
            {
                _disposingServerAgents = false;
            }
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace,
            // after the finally block has reset the reentrancy flag.
            pending?.Throw();
        }

        /// <summary>
        /// Returns false only when this adapter does not handle the hit: a missing dependency, a
        /// hit that is not for this voxel, or a selected item that is not in the attachment
        /// catalog. That lets other use handlers run. Returning true means the use input was
        /// consumed, whether or not a request was sent.
        /// </summary>
        private bool TryPlaceSelectedNetworkAttachment(
            VoxelChunk chunk,
            int voxelIndex,
            VoxelHitInfo hit)
        {
            InventorySnapshot inventory = ClientInventory;
            if (_networkAttachmentReplication == null ||
                inventory == null ||
                _networkClientAttachmentCatalog == null ||
                hit.chunk != chunk ||
                hit.voxelIndex != voxelIndex ||
                !_networkClientAttachmentCatalog.TryGet(
                    inventory.GetSlot(inventory.SelectedHotbarSlot).Item,
                    out _))
                return false;
            // A second call in the same frame reports the input as handled without resubmitting,
            // so one click yields at most one request.
            if (_networkAttachmentInputFrame == Time.frameCount)
                return true;
            // This adapter owns the exclusive use intent.  Consume it once per
            // frame, even when the request below is not submitted.
            _networkAttachmentInputFrame = Time.frameCount;
            // The operator && binds tighter than ||, so the last clause reads as "a HUD exists and
            // suppresses gameplay input". Any failed gate still returns true, because the frame's
            // intent was already consumed.
            if (!CanSubmit() ||
                !_clientSessionAccepted ||
                _controller == null ||
                !_controller.enabled ||
                _environment?.input == null ||
                !_environment.input.enabled ||
                !_environment.input.focused ||
                _playerUi != null && _playerUi.GameplayInputSuppressed)
                return true;
            if (!TryGetAddress(chunk, voxelIndex, out VoxelAddress address))
                return true;
            // The placement gesture is built from the main camera's transform, or from the
            // controller's transform when there is no camera.
            VoxelPlacementGesture placement =
                IxdeZaVoxelPlacementInput.FromHit(
                    hit,
                    _environment.cameraMain != null
                        ? _environment.cameraMain.transform
                        : _controller.transform);
            try
            {
                // Sends the inventory revision and selected hotbar slot along with the voxel
                // address and hit face.
                _networkAttachmentReplication.SubmitPlace(
                    inventory.Revision,
                    inventory.SelectedHotbarSlot,
                    address,
                    placement.HitFace);
                _statusMessage = "Đã gửi yêu cầu đặt attachment tới server.";
            }
            catch (Exception exception)
            {
                // A submission error does not propagate. It becomes the status message plus
                // blocked feedback, and the method still returns true.
                _statusMessage = exception.Message;
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Blocked);
            }
            return true;
        }
    }
}
