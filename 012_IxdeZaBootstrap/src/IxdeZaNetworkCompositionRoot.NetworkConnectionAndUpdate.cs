/*
 * Builds the FishNet network side of the composition root and drives its per-frame work.
 * ComposeNetwork builds an inactive topology object with a Tugboat transport, an authenticator and
 * the replication components the active pack needs. It then wires them either to server-side
 * authorities or to client-side caches, views and handlers, and activates the object at the end.
 * StartConnection must run after ComposeNetwork, because it uses the NetworkManager found there.
 * Update then advances the server's authority steps on one shared ability tick, or pumps client
 * presentation under profiler markers. The remaining helpers register the Isekai gathering nodes
 * and create the replicated creature scene once their inputs exist.
 */
using System;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using Unity.Profiling;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Integrations.FishNet;
using Object = UnityEngine.Object;
namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {

        /// <summary>
        /// Each replication field assigned here stays null when its pack condition fails, and later
        /// code tests those fields to decide which server or client steps run.
        /// </summary>
        private void ComposeNetwork()
        {
            var topology = new GameObject("IxdeZa Production FishNet Topology");
            // The topology stays inactive while components are added and configured, so Unity
            // defers their Awake and OnEnable until the SetActive(true) at the end of this method.
            topology.SetActive(false);
            // DontDestroyOnLoad keeps the network topology alive across scene loads.
            DontDestroyOnLoad(topology);
            var transport = topology.AddComponent<Tugboat>();
            transport.SetPort(_options.Port);
            transport.SetClientAddress(_options.Address);
            // A bind address is applied only on the server and only when one is given; otherwise
            // the transport keeps its default bind.
            if (IsServer && !string.IsNullOrWhiteSpace(_options.ServerBindAddress))
            {
                transport.SetServerBindAddress(
                    _options.ServerBindAddress,
                    FishNet.Transporting.IPAddressType.IPv4);
            }
            _authenticator = topology.AddComponent<IxdeZaFishNetAuthenticator>();
            // The authenticator is configured before any replication component receives it, since
            // every InitializeServer and InitializeClient call below resolves actors or sessions
            // through it.
            _authenticator.Configure(_compatibility, null);
            _voxelReplication = topology.AddComponent<IxdeZaVoxelReplication>();
            _dimensionVoxelReplication = topology.AddComponent<IxdeZaDimensionVoxelReplication>();
            _inventoryReplication = topology.AddComponent<IxdeZaInventoryReplication>();
            _networkAttachmentReplication = topology.AddComponent<IxdeZaSurfaceAttachmentReplication>();
            // The ability, hitscan and timed-projectile components exist only when the pack
            // defines a combat profile; the server and client branches below check
            // _abilityReplication before touching any of the three.
            if (_activePack.CombatProfile is not null)
            {
                _abilityReplication = topology.AddComponent<IxdeZaAbilityReplication>();
                _hitscanReplication = topology.AddComponent<IxdeZaHitscanReplication>();
                _timedProjectileReplication = topology.AddComponent<IxdeZaTimedProjectileReplication>();
            }
            // The creature, melee and formula components are added only for the Isekai pack.
            if (_options.Pack == IxdeZaBuiltInPack.Isekai)
            {
                _creatureReplication = topology.AddComponent<IxdeZaCreatureInteractionReplication>();
                _meleeReplication = topology.AddComponent<IxdeZaMeleeReplication>();
                _formulaReplication = topology.AddComponent<IxdeZaAbilityFormulaReplication>();
            }
            _livingVillageReplication = topology.AddComponent<IxdeZaLivingVillageReplication>();
            _regionalReplication = topology.AddComponent<IxdeZaRegionalReplication>();
            _dungeonReplication = topology.AddComponent<IxdeZaDungeonReplication>();
            // The NetworkManager is read from the topology here and is not added by this method.
            _networkManager = topology.GetComponent<NetworkManager>();

            // The player prefab is the only spawnable prefab, so failing to load it makes the
            // whole composition throw.
            var playerPrefab = Resources.Load<NetworkObject>(NetworkPlayerResourcePath);
            if (playerPrefab == null)
            {
                throw new InvalidOperationException("Could not load the IxdeZa network player prefab.");
            }
            var prefabs = ScriptableObject.CreateInstance<SinglePrefabObjects>();
            prefabs.AddObject(playerPrefab, true, false);
            _networkManager.SpawnablePrefabs = prefabs;
            if (IsServer)
            {
                // The base spawn comes from the character controller when there is one, else from
                // this root's transform.
                var spawn = _controller == null ? transform.position : _controller.transform.position;
                if (_options.Pack == IxdeZaBuiltInPack.Isekai)
                {
                    // For Isekai the horizontal spawn is moved to the village approach while the
                    // height is re-solved below; a world without that approach is treated as
                    // fatal.
                    if (!IxdeZaWorldSelection.TryGetIsekaiVillageApproach(_environment, out var approach))
                        throw new InvalidOperationException("Isekai guild approach is missing from the selected world.");
                    spawn.x = approach.x;
                    spawn.z = approach.z;
                }
                // Clearance is half the character height with a floor of 0.9. For example, a
                // height of 2.4 gives 1.2, while a height of 1.0 gives 0.9.
                var clearance = _controller == null
                    ? 0.9f
                    : Mathf.Max(0.9f, _controller.GetCharacterHeight() * 0.5f);
                // The spawn height is re-solved at the final x and z, with the previous y passed
                // in as the starting height.
                spawn.y = _environment.GetSpawnCenterY(spawn.x, spawn.z, clearance, spawn.y);
                // The resolved spawn is also kept as an AbilityVector for the ability code.
                _networkSpawnPosition = new AbilityVector(spawn.x, spawn.y, spawn.z);
                _ownedPlayerSpawner = topology.AddComponent<IxdeZaOwnedPlayerSpawner>();
                // The server voxel authority runs on its own OfflineWorldHost, which shares the
                // content, backend and chunk revisions used elsewhere in the root.
                var authorityHost = new OfflineWorldHost(
                    _content,
                    _backend,
                    _chunkRevisions,
                    256);
                _voxelReplication.InitializeServer(
                    new ServerVoxelAuthority(authorityHost),
                    _compatibility,
                    _content);
                // Door and state interactions map a connection to an actor id, yielding null when
                // there is no authenticator or the connection has no actor.
                _voxelReplication.InitializeStateInteractionServer(
                    _networkDoorInteractionHandler,
                    connection => _authenticator != null
                        && _authenticator.TryGetActor(connection, out var actorId)
                        ? actorId : (ulong?)null);
                // Dimension replication and the session accepted and ended handlers are wired only
                // when a dimension router exists.
                if (_dimensionRouter is not null)
                {
                    _dimensionVoxelReplication.InitializeServer(
                        _dimensionRouter,
                        _authenticator,
                        _dimensionRegistry);
                    _authenticator.OnServerSessionAccepted += HandleServerSessionAccepted;
                    _authenticator.OnServerSessionEnded += HandleServerSessionEnded;
                }
                _inventoryReplication.InitializeServer(_serverInventoryAuthority, _authenticator, _voxelReplication);
                // The attachment route resolves actors the same way as the door route. Before
                // placement it brings creature collision proxies in line with their actors and
                // makes sure the actor's inventory exists.
                _networkAttachmentRoute = new IxdeZaSurfaceAttachmentServerRoute(
                    _networkAttachmentAuthority,
                    connection => _authenticator.TryGetActor(connection, out var actor) ? actor : (ulong?)null,
                    actor =>
                    {
                        // The reservation read behind placement needs every creature's collision
                        // proxy in step with its runtime actor, as melee and projectiles prepare it.
                        SynchronizeNetworkCreatureCollisions();
                        _serverInventoryAuthority.EnsureActorInventory(actor.Value);
                    });
                _networkAttachmentReplication.InitializeServer(
                    _networkAttachmentAuthority,
                    _networkAttachmentRoute,
                    _authenticator);
                // Completed inventory commands on the server go to HandleServerCommandCompleted.
                _inventoryReplication.ServerCommandCompleted += HandleServerCommandCompleted;
                if (_abilityReplication != null)
                {
                    // Ability replication reads the shared tick through CurrentAbilityTick and
                    // creates actors on demand through EnsureNetworkAbilityActor.
                    _abilityReplication.InitializeServer(
                        _abilityAuthority,
                        _authenticator,
                        EnsureNetworkAbilityActor,
                        () => CurrentAbilityTick,
                        _formulaLoadoutStore);
                    // Hitscan and timed projectiles need their handlers, so a combat pack without
                    // them fails at composition time rather than at the first shot.
                    if (_hitscanHandler is null)
                        throw new InvalidOperationException("Combat hitscan authority is unavailable.");
                    // Hitscan is given the ability component's AdvanceServer and
                    // PublishServerStateChanges, so a hitscan command can advance and publish
                    // ability state on the same tick used by Update.
                    _hitscanReplication.InitializeServer(
                        _hitscanHandler,
                        _authenticator,
                        PrepareNetworkMeleeActor,
                        () => CurrentAbilityTick,
                        tick => _abilityReplication.AdvanceServer(tick),
                        _abilityReplication.PublishServerStateChanges);
                    if (_networkTimedProjectileHandler is null)
                        throw new InvalidOperationException("Combat timed-projectile authority is unavailable.");
                    InitializeNetworkTimedProjectileServer();
                }
                if (_creatureReplication != null)
                {
                    // The attribute route reads the guild commission board flag and position
                    // through lambdas, so it sees their current values at the time of each call
                    // rather than at construction.
                    _attributeAuthorityRoute = new IxdeZaNetworkAttributeAuthorityRoute(
                        _activePack,
                        _progressions,
                        _attributeProgression,
                        _abilityAuthority,
                        () => _hasGuildCommissionBoard,
                        () => _guildCommissionBoardPosition);
                    _creatureReplication.InitializeServer(
                        _creatureAuthority,
                        _authenticator,
                        BuiltInWorldPackIds.Mana,
                        EnsureNetworkIsekaiActor,
                        _guildQuestHandoff.Apply,
                        ExecuteOwnerAction,
                        _attributeAuthorityRoute.Allocate,
                        _attributeAuthorityRoute.Retrain);
                    // This relies on _abilityReplication having been created by the combat-profile
                    // branch above.
                    _abilityReplication.ServerDecisionCommitted += HandleServerAbilityDecision;
                    // Melee needs both its component and its handler, and it shares the ability
                    // tick, advance and publish callbacks in the same way hitscan does.
                    if (_meleeReplication == null || _meleeHandler is null)
                        throw new InvalidOperationException("Isekai melee replication is unavailable.");
                    _meleeReplication.InitializeServer(
                        _meleeHandler,
                        _authenticator,
                        PrepareNetworkMeleeActor,
                        () => CurrentAbilityTick,
                        tick => _abilityReplication.AdvanceServer(tick),
                        _abilityReplication.PublishServerStateChanges);
                    _meleeReplication.ServerCommandCompleted += HandleServerMeleeCompleted;
                    // The formula component falls back to a fresh authority and loadout store when
                    // the root has none.
                    _formulaReplication?.InitializeServer(
                        _formulaAuthority ?? new AbilityFormulaAuthority(),
                        _formulaLoadoutStore ?? new AbilityLoadoutStore(),
                        _authenticator,
                        EnsureNetworkIsekaiActor,
                        CreateNetworkFormulaCompileContext,
                        IsNetworkActorInCombat,
                        ValidateNetworkFormulaBlueprint,
                        ResolveNetworkFormulaPreparationContext);
                }
                // The owned-player spawner receives the fully resolved spawn position, including
                // the re-solved height.
                _ownedPlayerSpawner.InitializeServer(_authenticator, playerPrefab, spawn);
                // Living-village replication reads and writes player currency, reputation and
                // position through root callbacks, and it takes the ability tick narrowed to uint.
                _livingVillageReplication?.InitializeServer(
                    _gatheringAuthority,
                    _settlementMarketAuthority,
                    _commissionBoardRuntime,
                    _inventories,
                    _activePack,
                    _authenticator,
                    actorId => GetNetworkActorPosition(actorId),
                    actorId => GetNetworkPlayerCurrency(actorId),
                    (actorId, currency) => SetNetworkPlayerCurrency(actorId, currency),
                    (actorId, boardKey) => GetNetworkPlayerReputation(actorId, boardKey),
                    () => (uint)CurrentAbilityTick,
                    128f,
                    _itemCatalog,
                    _progressions,
                    GetNetworkPlayerCurrencyAccount);
                // Regional replication is given only the market authority, the pack, the
                // authenticator and the tick; its first three arguments are null.
                _regionalReplication?.InitializeServer(null, null, null, _settlementMarketAuthority,
                    _activePack, _authenticator, () => (uint)CurrentAbilityTick);
                // The dungeon resolver maps an actor to a client id and then to a live server
                // connection, yielding null if any link in that chain is missing.
                _dungeonReplication?.InitializeServer(_dungeonAuthority, _dungeonEncounterAuthority,
                    _authenticator, () => (uint)CurrentAbilityTick,
                    actorId => _authenticator != null
                        && _authenticator.TryGetClientIdForActor(actorId.Value, out var clientId)
                        && _networkManager != null
                        && _networkManager.ServerManager != null
                        && _networkManager.ServerManager.Clients.TryGetValue(clientId, out var connection)
                            ? connection : null);
            }
            else
            {
                // The client keeps its own chunk replication, backed by a snapshot cache with the
                // capacities given here, and shares the backend and chunk revisions with the rest
                // of the root.
                _clientChunkReplication = new ChunkReplicationClient(_compatibility, _backend,
                    _chunkRevisions, new ChunkSnapshotCache(_compatibility,
                    NetworkTimedProjectileOutputCapacity, 67108864L));
                _clientReplicaLifecycle = CreateClientReplicaLifecycle();
                // Voxel replication is initialized before its events are subscribed, and the same
                // chunk replication object feeds both voxel and dimension replication.
                _voxelReplication.InitializeClient(_clientChunkReplication, _content);
                _voxelReplication.SnapshotProcessed += HandleClientChunkSnapshotProcessed;
                _voxelReplication.ClientCommandCompleted += HandleClientVoxelInteractionCompleted;
                // Dimension voxel replication gates which chunk scopes are applied through a
                // client scope gate, and it reports activations to HandleClientScopeActivated.
                _clientScopeGate = new DimensionClientScopeGate();
                _dimensionVoxelReplication.InitializeClient(_clientChunkReplication, _clientScopeGate);
                _dimensionVoxelReplication.ClientScopeActivated += HandleClientScopeActivated;
                // Inventory replication delivers drops, mining progress and inventory changes to
                // the handlers subscribed below.
                _inventoryReplication.InitializeClient(_drops, _authenticator);
                _networkAttachmentReplication.InitializeClient(_authenticator);
                _networkClientAttachmentCatalog = IxdeZaSurfaceAttachmentCatalog.Create(_content);
                _networkAttachmentReplication.ClientCommandCompleted += HandleClientAttachmentCompleted;
                _livingVillageReplication?.InitializeClient(_authenticator);
                _regionalReplication?.InitializeClient(_authenticator);
                _dungeonReplication?.InitializeClient(_authenticator);
                _inventoryReplication.ClientCommandCompleted += HandleClientCommandCompleted;
                _inventoryReplication.ClientMiningProgress += HandleClientMiningProgress;
                _inventoryReplication.DropDeltaProcessed += HandleDropDelta;
                _inventoryReplication.DropsReplaced += HandleDropsReplaced;
                _inventoryReplication.InventoryChanged += HandleInventoryChanged;
                // Client session acceptance and handshake completion drive the later client setup,
                // and the _clientSessionAccepted check in Update depends on them.
                _authenticator.OnClientSessionAccepted += HandleClientSessionAccepted;
                _authenticator.OnClientHandshakeCompleted += HandleClientHandshakeCompleted;
                // Client combat wiring mirrors the server condition: it runs only when the combat
                // components were created.
                if (_abilityReplication != null)
                {
                    _abilityReplication.InitializeClient(_authenticator);
                    _hitscanReplication.InitializeClient(_authenticator);
                    _hitscanReplication.ClientCommandCompleted += HandleClientHitscanCompleted;
                    _timedProjectileReplication.InitializeClient(_authenticator);
                    _timedProjectileReplication.ClientCommandCompleted += HandleClientTimedProjectileCompleted;
                    _timedProjectileReplication.ClientDetonationCommitted += HandleClientTimedProjectileDetonation;
                }
                // The creature block also subscribes to _abilityReplication events, and it builds
                // the replicated creature session that TryInitializeCreatureScene waits for.
                if (_creatureReplication != null)
                {
                    _creatureReplication.InitializeClient(_authenticator);
                    _creatureReplication.ClientOwnerActionCompleted += HandleClientOwnerActionCompleted;
                    _creatureReplication.ProgressionChanged += HandleClientProgressionChanged;
                    _creatureReplication.ClientAttributeCompleted += HandleClientAttributeCompleted;
                    _meleeReplication?.InitializeClient(_authenticator);
                    _formulaReplication?.InitializeClient(_authenticator);
                    _abilityReplication.ClientCommandCompleted += HandleClientAbilityCompleted;
                    if (_meleeReplication != null) _meleeReplication.ClientCommandCompleted += HandleClientMeleeCompleted;
                    _abilityReplication.ClientActorStateChanged += HandleClientAbilityActorStateChanged;
                    _abilityReplication.ClientEventBatchReceived += HandleClientAbilityEventBatch;
                    _creatureSession = new ReplicatedCreatureInteractionSession(_creatureReplication);
                    InitializeAbilityPresentation();
                    InitializeAbilityLocomotion();
                }
                // Networked movement is bridged only when a character controller exists, and
                // rejected moves return through HandleClientMovementRejected.
                if (_controller != null)
                {
                    _networkMovement = gameObject.AddComponent<IxdeZaNetworkMovementBridge>();
                    _networkMovement.Initialize(_networkManager, _controller);
                    _networkMovement.MovementRejected += HandleClientMovementRejected;
                }
            }
            // Activating the topology now runs the deferred Awake and OnEnable of every component,
            // after all of them have been initialized.
            topology.SetActive(true);
            // The client connection-state handler is attached after activation, once the
            // ClientManager is live.
            if (!IsServer) _networkManager.ClientManager.OnClientConnectionState += HandleClientConnectionState;
            // Automatic server start in headless builds is turned off, so the server starts only
            // through StartConnection.
            _networkManager.ServerManager.SetStartOnHeadless(false);
        }

        /// <summary>
        /// Starts the server or connects the client to the configured address and port, and throws
        /// when FishNet reports that the transport did not start.
        /// </summary>
        private void StartConnection()
        {
            var started = IsServer
                ? _networkManager.ServerManager.StartConnection()
                : _networkManager.ClientManager.StartConnection(_options.Address, _options.Port);
            if (!started) throw new InvalidOperationException("FishNet transport refused to start.");
        }

        /// <summary>
        /// Nothing runs until the root is ready and the protected native owner check passes, so a
        /// frame that fails either check is skipped entirely.
        /// </summary>
        private void Update()
        {
            if (!IsReady)
            {
                return;
            }
            if (!CheckProtectedNativeOwner(false))
            {
                return;
            }
            if (IsServer)
            {
                // Gathering-node registration is retried here on every server frame until it
                // succeeds.
                EnsureIsekaiGatheringNodesRegistered();
                TickServerAgents(Time.deltaTime);
                // The tick is read once so that abilities, projectiles, the regional and dungeon
                // publishes and the environment all step on the same value within a frame.
                var currentTick = CurrentAbilityTick;
                // Abilities advance before projectiles and timed projectiles, so those steps see
                // this tick's ability state.
                _abilityReplication?.AdvanceServer(currentTick);
                AdvanceServerAbilityProjectiles(currentTick);
                AdvanceNetworkTimedProjectileRuntime(currentTick);
                // The regional and dungeon steps receive the tick narrowed to uint, matching the
                // tick callbacks they were given at composition.
                _regionalReplication?.PublishServerAuthorityStep((uint)currentTick);
                _dungeonReplication?.PublishServerAuthorityStep((uint)currentTick);
                AdvanceServerEnvironment(currentTick);
            }
            else
            {
                // Each client step runs inside its own profiler marker, so its cost shows up
                // separately in the Unity profiler.
                using (CreatureSceneMarker.Auto())
                {
                    TryInitializeCreatureScene();
                }
                using (AttachmentsMarker.Auto())
                {
                    PresentNetworkAttachments();
                }
                using (ProjectilesMarker.Auto())
                {
                    // Timed projectiles are presented only after the session is accepted, and
                    // their presentation object is created lazily the first time.
                    if (_clientSessionAccepted && _timedProjectileReplication != null)
                    {
                        _networkTimedProjectilePresentation ??= new IxdeZaTimedProjectilePresentation(
                            transform,
                            _content);
                        _networkTimedProjectilePresentation.Present(
                            _timedProjectileReplication.ClientObservedProjectiles);
                    }
                }
                using (MovementMarker.Auto())
                {
                    // The movement bridge is pumped only when a controller created it.
                    _networkMovement?.Pump();
                }
                using (TargetingMarker.Auto())
                {
                    UpdateAbilityTarget();
                }
                using (HotbarMarker.Auto())
                {
                    HandleHotbarInput();
                }
                using (DropsMarker.Auto())
                {
                    UpdateDropViews();
                }
            }
        }

        // The FishNet production path owns Isekai harvestable authority. Registration
        // is retried each server update until the gathering voxels can be read back.
        private void EnsureIsekaiGatheringNodesRegistered()
        {
            // Registration stops at once when it has already succeeded, when the pack is not
            // Isekai, or when any required authority, backend, environment or content is missing.
            if (_isekaiGatheringNodesRegistered || _options is null
                || _options.Pack != IxdeZaBuiltInPack.Isekai
                || _gatheringAuthority is null || _backend is null || _environment == null || _content is null)
            {
                return;
            }
            // The world must report exactly two herb positions and two ore positions; any other
            // count skips registration for this frame.
            if (!IxdeZaWorldSelection.TryGetIsekaiGatheringNodePositions(_environment, out var herbPositions, out var orePositions)
                || herbPositions.Count != 2 || orePositions.Count != 2)
            {
                return;
            }
            // Slots 0 and 1 hold the herb addresses and slots 2 and 3 the ore addresses, matching
            // node ids 10001 and 10002 for herbs and 10003 and 10004 for ores.
            var addresses = new VoxelAddress[4];
            if (!TryResolveGatheringAddress(herbPositions[0], out addresses[0])
                || !TryResolveGatheringAddress(herbPositions[1], out addresses[1])
                || !TryResolveGatheringAddress(orePositions[0], out addresses[2])
                || !TryResolveGatheringAddress(orePositions[1], out addresses[3])) return;
            var herb = _content.Resolve(BuiltInWorldPackIds.SpiritHerbVoxel);
            var ore = _content.Resolve(BuiltInWorldPackIds.SpiritOreVoxel);
            // Every address must already hold its expected voxel in the backend. If any is empty
            // or different, registration waits, for example while a chunk has not been written
            // yet.
            if (!IsGatheringVoxel(addresses[0], herb) || !IsGatheringVoxel(addresses[1], herb)
                || !IsGatheringVoxel(addresses[2], ore) || !IsGatheringVoxel(addresses[3], ore)) return;
            var herbNode = _content.Resolve(BuiltInWorldPackIds.SpiritHerbNode);
            var oreNode = _content.Resolve(BuiltInWorldPackIds.SpiritOreNode);
            _gatheringAuthority.RegisterNode(new GatheringNodeId(10001), herbNode, addresses[0], -1,
                default, 0);
            _gatheringAuthority.RegisterNode(new GatheringNodeId(10002), herbNode, addresses[1], -1,
                default, 0);
            _gatheringAuthority.RegisterNode(new GatheringNodeId(10003), oreNode, addresses[2], -1,
                default, 0);
            _gatheringAuthority.RegisterNode(new GatheringNodeId(10004), oreNode, addresses[3], -1,
                default, 0);
            // The flag is set only after all four nodes are registered, so a failure at any
            // earlier step leaves it false and the whole sequence is retried next frame.
            _isekaiGatheringNodesRegistered = true;
        }

        /// <summary>
        /// Converts a world position to a chunk and voxel index through the environment, then to a
        /// VoxelAddress, failing if either step fails.
        /// </summary>
        private bool TryResolveGatheringAddress(Vector3 position, out VoxelAddress address)
        {
            address = default;
            return _environment.GetVoxelIndex(position, out var chunk, out var index, false)
                && TryGetAddress(chunk, index, out address);
        }

        /// <summary>
        /// A voxel counts only if the backend can read it, it is not empty, and its content handle
        /// equals the expected one.
        /// </summary>
        private bool IsGatheringVoxel(VoxelAddress address, ContentHandle expected)
        {
            var value = default(VoxelValue);
            return _backend.TryRead(address, out value) && !value.IsEmpty && value.Content == expected;
        }

        /// <summary>
        /// The scene is created at most once, and only after the replicated creature session exists
        /// and both the forest sprite and the road mimic have been received on the client.
        /// </summary>
        private void TryInitializeCreatureScene()
        {
            CreatureInteractionSnapshot sprite = default, mimic = default;
            if (_creatureScene != null || _creatureSession is null
                || !_creatureReplication.TryFindClientCreature(
                    BuiltInWorldPackIds.ForestSpriteCreature,
                    out sprite)
                || !_creatureReplication.TryFindClientCreature(
                    BuiltInWorldPackIds.RoadMimicCreature,
                    out mimic))
            {
                return;
            }
            var sceneObject = new GameObject("Isekai Replicated Creature Scene");
            sceneObject.transform.SetParent(transform, false);
            // Developer diagnostics on the scene follow the global diagnostics switch.
            _creatureScene = sceneObject.AddComponent<IsekaiCreatureSceneController>();
            _creatureScene.ShowDeveloperDiagnostics = IxdeZaDeveloperDiagnostics.Enabled;
            // The camera comes from the environment when it has one, else from Camera.main.
            var camera = (_environment != null && _environment.cameraMain != null)
                ? _environment.cameraMain : Camera.main;
            if (!IxdeZaWorldSelection.TryGetIsekaiVillageApproach(_environment, out var approach))
                return;
            // The scene receives the session, both creature entity ids, the camera, the
            // ground-height resolver and the village approach.
            _creatureScene.InitializeReplicated(
                _creatureSession,
                sprite.EntityId,
                mimic.EntityId,
                camera,
                ResolveCreatureGroundHeight,                approach);
        }

        /// <summary>
        /// The walkable surface, searched from 8 above the terrain height so that a village floor
        /// laid over the terrain counts; without an environment, the position keeps its own height.
        /// </summary>
        private float ResolveCreatureGroundHeight(Vector3 position)
            => _environment == null ? position.y : _environment.GetSpawnCenterY(position.x, position.z, 0f, _environment.GetTerrainHeight(position, false) + 8f);
    }
}
