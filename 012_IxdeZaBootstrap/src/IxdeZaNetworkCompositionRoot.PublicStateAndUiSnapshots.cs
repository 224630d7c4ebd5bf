/*
 * Exposes the network composition root's live state to the rest of the game and builds read-only
 * snapshots for the player UI. Most members are null-guarded accessors over fields that are filled
 * in elsewhere in the class. Server-only authorities return null on clients, so client code cannot
 * reach them through these getters. The snapshot builders merge replicated client caches with the
 * active pack's content, and use fixed values when no replicated data exists yet. The remaining
 * members compose the network timed-projectile authority in a set order, handle projectile results
 * and detonations on the client, and record what the projectile cleanup acknowledgement reports.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Security.Cryptography;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour,
        IDroppedItemView, IHotbarView
    {
        public static IxdeZaNetworkCompositionRoot Instance { get; private set; }

        /// <summary>
        /// Raised with a request id, its final status and a message when a command sent by this
        /// client finishes.
        /// </summary>
        public event Action<ulong, WorldCommandStatus, string> ClientCommandCompleted;
        /// <summary>
        /// Carries the full world command result when the server finishes processing a command.
        /// </summary>
        public event Action<WorldCommandResult> ServerCommandCompleted;
        /// <summary>
        /// Raised only by CommitMasteryEvidence, and only when the mastery authority accepts the
        /// evidence.
        /// </summary>
        public event Action<MasteryAwardResult> MasteryCommitted;

        public bool IsReady { get; private set; }
        /// <summary>
        /// False whenever options are absent, so code that runs before composition behaves as a
        /// client.
        /// </summary>
        public bool IsServer => _options != null && _options.Role == IxdeZaNetworkRole.Server;

        /// <summary>
        /// Returns an empty string before options are set, so UI bindings never receive null.
        /// </summary>
        public string Address
        {
            get { return _options != null ? _options.Address : string.Empty; }
        }

        /// <summary>
        /// Returns 0 before options are set.
        /// </summary>
        public ushort Port
        {
            get { return _options != null ? _options.Port : (ushort)0; }
        }

        /// <summary>
        /// A server counts as connected once its FishNet server has started. A client also needs
        /// the accepted-session flag, a started client, and an actor id other than 0 from inventory
        /// replication. An id of 0 means the session has no actor yet.
        /// </summary>
        public bool HasConnectedSession
        {
            get
            {
                // The server branch ignores _clientSessionAccepted and inventory replication,
                // because a server has no client actor of its own.
                return IsServer
                    ? _networkManager != null && _networkManager.IsServerStarted
                    : _clientSessionAccepted &&
                      _networkManager != null &&
                      _networkManager.IsClientStarted &&
                      _inventoryReplication != null &&
                      _inventoryReplication.ClientActorId != 0;
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
        }

        public ContentKey ActivePackId
        {
            // Returns the default ContentKey when no pack is active, so callers must treat default
            // as "no pack".
            get { return _activePack != null ? _activePack.RootManifest.Id : default; }
        }

        public Hash256 ActivePackSetHash
        {
            // Returns the default Hash256 when no pack is active.
            get { return _activePack != null ? _activePack.PackSetHash : default; }
        }

        public WorldId RootWorldId
        {
            get { return _rootWorldId; }
        }

        public ServerDimensionContextRegistry DimensionRegistry
        {
            get { return _dimensionRegistry; }
        }

        public ServerDimensionRouter DimensionRouter
        {
            get { return _dimensionRouter; }
        }

        public IxdeZaDimensionVoxelReplication DimensionVoxelReplication
        {
            get { return _dimensionVoxelReplication; }
        }

        public DimensionClientScopeGate ClientScopeGate
        {
            get { return _clientScopeGate; }
        }

        public ContentKey PrimaryDimensionKey
        {
            get { return _primaryDimensionKey; }
        }

        public IxdeZaPortalPresentation PortalPresentation
        {
            get { return _portalPresentation; }
        }

        public IxdeZaWorldAudio WorldAudio
        {
            get { return _worldAudio; }
        }

        /// <summary>
        /// Local fallback tick at 20 ticks per second of unscaled time, so pausing or slowing
        /// Time.timeScale does not stop it. For example, 3.27 s gives floor(65.4) = 65.
        /// </summary>
        private ulong CurrentAbilityTick
        {
            get { return (ulong)Math.Floor(Time.unscaledTimeAsDouble * 20d); }
        }

        public VoxelPlay.VoxelPlayEnvironment Environment
        {
            get { return _environment; }
        }

        public VoxelPlay.VoxelPlayFirstPersonController Controller
        {
            get { return _controller; }
        }

        public VoxelPlay.VoxelDefinition SampleVoxelDefinition
        {
            get { return _sampleVoxelDefinition; }
        }

        public ContentHandle SampleVoxelContent
        {
            get { return _sampleVoxelContent; }
        }

        public ContentHandle SampleItemContent
        {
            get { return _sampleItemContent; }
        }

        public DungeonVoxelInstanceAdapter DungeonVoxelAdapter
        {
            get { return _dungeonVoxelAdapter; }
        }

        public InventorySnapshot ClientInventory
        {
            // Null until inventory replication exists. Callers must handle null before the session
            // starts.
            get { return _inventoryReplication != null ? _inventoryReplication.ClientInventory : null; }
        }

        public ProgressionSnapshot ClientProgression
        {
            get { return _creatureReplication != null ? _creatureReplication.ClientProgression : null; }
        }

        /// <summary>
        /// For the Isekai pack, reports the client actor's mana from replicated ability state. For
        /// other packs, or when that state or the mana resource is unavailable, it falls back to
        /// creature replication's tracked stat, then to 0.
        /// </summary>
        public int ClientTrackedStat
        {
            get
            {
                // Every condition must hold, or TryGetResource must fail, before the fallback is
                // used. The mana key is resolved through _content on each read.
                if (_options != null &&
                    _options.Pack == IxdeZaBuiltInPack.Isekai &&
                    _abilityReplication != null &&
                    _abilityReplication.HasClientActorState &&
                    _content != null &&
                    _abilityReplication.ClientActorState.TryGetResource(
                        _content.Resolve(BuiltInWorldPackIds.Mana),
                        out int queuedMana))
                {
                    return queuedMana;
                }

                return _creatureReplication != null
                    ? _creatureReplication.ClientTrackedStat
                    : 0;
            }
        }

        public ulong ClientActorId
        {
            // 0 means no actor has been assigned, the same sentinel HasConnectedSession checks.
            get { return _inventoryReplication != null ? _inventoryReplication.ClientActorId : 0UL; }
        }

        public CreatureInteractionAuthority CreatureAuthority
        {
            get { return _creatureAuthority; }
        }

        /// <summary>
        /// The server-only authorities below follow one rule: they return the field on a server and
        /// null on a client, even if the field is set.
        /// </summary>
        public MasteryAuthority MasteryAuthority
        {
            get { return IsServer ? _masteryAuthority : null; }
        }

        public PermanentUnlockAuthority PermanentUnlockAuthority
        {
            get { return IsServer ? _permanentUnlockAuthority : null; }
        }

        public FarmingAuthority FarmingAuthority
        {
            get { return IsServer ? _farmingAuthority : null; }
        }

        public VoxelEnvironmentCoordinator EnvironmentCoordinator
        {
            get { return IsServer ? _environmentCoordinator : null; }
        }

        public VoxelDynamicSimulationAuthority DynamicSimulationAuthority
        {
            get { return IsServer ? _dynamicSimulationAuthority : null; }
        }

        public CropEnvironmentalGrowthAuthority CropGrowthAuthority
        {
            get { return IsServer ? _cropGrowthAuthority : null; }
        }

        public SaplingGrowthAuthority SaplingGrowthAuthority
        {
            get { return IsServer ? _saplingGrowthAuthority : null; }
        }

        public FloraEcosystemAuthority FloraEcosystemAuthority
        {
            get { return IsServer ? _floraEcosystemAuthority : null; }
        }

        public GatheringAuthority GatheringAuthority
        {
            get { return IsServer ? _gatheringAuthority : null; }
        }

        public CraftingAuthority CraftingAuthority
        {
            get { return IsServer ? _craftingAuthority : null; }
        }

        public SettlementMarketAuthority SettlementMarketAuthority
        {
            get { return IsServer ? _settlementMarketAuthority : null; }
        }

        public CommissionBoardRuntime CommissionBoardRuntime
        {
            get { return IsServer ? _commissionBoardRuntime : null; }
        }

        /// <summary>
        /// Replication objects are exposed on both roles, unlike the authorities.
        /// </summary>
        public IxdeZaLivingVillageReplication LivingVillageReplication
        {
            get { return _livingVillageReplication; }
        }

        public IxdeZaRegionalReplication RegionalReplication
        {
            get { return _regionalReplication; }
        }

        public DungeonAuthority DungeonAuthority
        {
            get { return IsServer ? _dungeonAuthority : null; }
        }

        public DungeonEncounterAuthority DungeonEncounterAuthority
        {
            get { return IsServer ? _dungeonEncounterAuthority : null; }
        }

        public IxdeZaDungeonReplication DungeonReplication
        {
            get { return _dungeonReplication; }
        }

        public IsekaiMasteryEvidenceAdapter MasteryEvidenceAdapter
        {
            get { return IsServer ? _masteryEvidenceAdapter : null; }
        }

        public EntityIdAllocator EntityIds
        {
            get { return _entityIds; }
        }

        public InventoryVoxelTransactionService ServerVoxelTransactions
        {
            get { return _serverVoxelTransactions; }
        }

        /// <summary>
        /// Applies mastery evidence on the server. A client, a missing authority or progression
        /// store, or an actor with no progression snapshot all yield UnknownActor with zero values
        /// and null. The actor's snapshot revision, read just before the commit, goes to TryCommit
        /// with the evidence.
        /// </summary>
        public MasteryAwardResult CommitMasteryEvidence(MasteryEvidence evidence)
        {
            if (!IsServer ||
                _masteryAuthority == null ||
                _progressions == null ||
                !_progressions.TryGetSnapshot(evidence.Actor, out ProgressionSnapshot before))
            {
                return new MasteryAwardResult(
                    MasteryAwardStatus.UnknownActor, 0, 0, null);
            }

            // The revision comes from the snapshot fetched in the guard above, so the two reads
            // must stay in this order.
            MasteryAwardResult result = _masteryAuthority.TryCommit(
                evidence, before.Revision);
            // Listeners hear only about accepted awards. Any other status is returned to the
            // caller but not broadcast.
            if (result.Status == MasteryAwardStatus.Accepted)
            {
                MasteryCommitted?.Invoke(result);
            }
            return result;
        }

        public IxdeZa.Packs.Isekai.IsekaiCreatureSceneController CreatureScene
        {
            get { return _creatureScene; }
        }

        public DroppedItemStore Drops
        {
            get { return _drops; }
        }

        /// <summary>
        /// Counts every tracked drop view, including entries whose view object is not resolved yet.
        /// </summary>
        public int ActiveDropViewCount { get { return _dropViews.Count; } }

        /// <summary>
        /// Counts only entries whose View is non-null. The difference from ActiveDropViewCount is
        /// the number of drops still waiting for a view.
        /// </summary>
        public int ResolvedDropViewCount
        {
            get
            {
                int count = 0;
                foreach (DropViewState state in _dropViews.Values)
                {
                    if (state.View != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public FishNet.Managing.NetworkManager NetworkManager
        {
            get { return _networkManager; }
        }

        public IxdeZaAbilityReplication AbilityReplication
        {
            get { return _abilityReplication; }
        }

        public IxdeZaMeleeReplication MeleeReplication
        {
            get { return _meleeReplication; }
        }

        public IxdeZaAbilityFormulaReplication FormulaReplication
        {
            get { return _formulaReplication; }
        }

        internal IIxdeZaNetworkCharacterProgressionSessionBackend
            ProgressionSessionBackend
        {
            get { return _progressionClientRoute; }
        }

        public IxdeZa.Packs.Isekai.IsekaiAbilityPresentationController AbilityPresentation
        {
            get { return _abilityPresentation; }
        }

        public IxdeZaAbilityLocomotionAdapter AbilityLocomotion
        {
            get { return _abilityLocomotion; }
        }

        public IxdeZaNetworkMovementBridge NetworkMovement
        {
            get { return _networkMovement; }
        }

        public ServerInventoryAuthority ServerInventoryAuthority
        {
            get { return _serverInventoryAuthority; }
        }

        public bool HasGuildCommissionBoard { get { return _hasGuildCommissionBoard; } }
        public Vector3 GuildCommissionBoardPosition { get { return _guildCommissionBoardPosition; } }
        /// <summary>
        /// True only when a board position is known and the HUD's guild turn-in range check passes.
        /// A null transform goes to that check when there is no controller.
        /// </summary>
        public bool IsNearGuildCommissionBoard
        {
            get
            {
                return _hasGuildCommissionBoard &&
                    IxdeZaGameplayHud.IsWithinGuildTurnInRange(
                        _controller != null ? _controller.transform : null,
                        _guildCommissionBoardPosition);
            }
        }

        /// <summary>
        /// The guild board context is offered only to a ready client whose active pack has formula
        /// pieces and whose player stands near the board. A server, or any failed condition, gets
        /// None.
        /// </summary>
        internal FormulaPreparationContext CaptureFormulaPreparationContext()
        {
            return IsReady && !IsServer && SupportsFormulaEditorUi && IsNearGuildCommissionBoard
                ? FormulaPreparationContext.GuildCommissionBoard
                : FormulaPreparationContext.None;
        }
        /// <summary>
        /// Player UI content depends only on an active pack being present.
        /// </summary>
        internal bool HasActivePlayerUiContent => _activePack != null;
        /// <summary>
        /// The formula editor needs at least one formula piece in the active pack.
        /// </summary>
        internal bool SupportsFormulaEditorUi =>
            _activePack != null && _activePack.FormulaPieceCount > 0;

        /// <summary>
        /// Collects the state the player HUD shows into one snapshot. Without replicated actor
        /// state, a default actor state is passed along with hasActorState = false, so the factory
        /// can tell "no state" from real values.
        /// </summary>
        internal IxdeZaPlayerUiSnapshot CapturePlayerUiSnapshot()
        {
            bool hasActorState = _abilityReplication != null && _abilityReplication.HasClientActorState;
            var actorState = hasActorState ? _abilityReplication.ClientActorState : default;
            // Prefers the estimated server tick so cooldowns shown in the UI line up with the
            // server. The local clock is used when there is no ability replication.
            ulong tick = _abilityReplication != null
                ? _abilityReplication.EstimateServerTick(AbilityTicksPerSecond)
                : CurrentAbilityTick;
            // An estimate of 0 is treated as "no estimate yet" and replaced by the local tick, so
            // the UI never shows time frozen at zero.
            if (tick == 0UL)
            {
                tick = CurrentAbilityTick;
            }

            return IxdeZaPlayerUiSnapshotFactory.BuildNetwork(
                _activePack,
                hasActorState,
                actorState,
                _hotbarModel,
                ClientInventory,
                ClientProgression,
                _creatureScene != null ? _creatureScene.CurrentTarget : null,
                tick,
                HasConnectedSession,
                _playerNotification,
                CaptureNetworkDoorInteractionTargetSnapshot());
        }

        /// <summary>
        /// Builds the regional map snapshot for the UI, or null when no pack is active. Settlements
        /// come from the pack. Escort, fronts and boss come from the regional replication client
        /// cache when it has data, otherwise from fixed values.
        /// </summary>
        internal IxdeZa.UI.IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot()
        {
            if (_activePack == null)
            {
                return null;
            }

            ContentKey regionKey = ContentKey.Parse("isekai:region/moonfall_province");
            ContentKey regionNameKey = ContentKey.Parse("isekai:region/moonfall_province.name");

            // Initial capacity 3 fits the three settlements placed below. More settlements simply
            // grow the list.
            var settlements = new System.Collections.Generic.List<IxdeZa.UI.IxdeZaSettlementUiSnapshot>(3);
            if (_activePack.SettlementCount > 0)
            {
                // One definition value is reused across iterations and filled by ref through
                // TryGetMarket. Categories are read only right after a successful lookup, so a
                // previous settlement's market never leaks into the next.
                ResolvedMarketDefinition marketDefinition = default;
                foreach (ResolvedSettlementDefinition settle in _activePack.AllSettlements)
                {
                    // Stays 0 for settlements without a market handle or whose market cannot be
                    // found.
                    int categories = 0;
                    if (settle.MarketHandle.HasValue)
                    {
                        if (_activePack.TryGetMarket(settle.MarketHandle.Value, ref marketDefinition))
                        {
                            categories = marketDefinition.Commodities.Count;
                        }
                    }

                    // Settlements other than the three known keys are drawn at the map origin with
                    // radius 20.
                    float mapPosX = 0f;
                    float mapPosY = 0f;
                    int defRadius = 20;
                    // The name key is the settlement key with ".name" appended, the same pattern
                    // used for the region name key above.
                    ContentKey nameKey = ContentKey.Parse(settle.Key.Value + ".name");

                    if (settle.Key == BuiltInWorldPackIds.SettlementMoonfall)
                    {
                        mapPosX = 0f; mapPosY = 0f; defRadius = 45;
                    }
                    else if (settle.Key == BuiltInWorldPackIds.SettlementPineRidge)
                    {
                        mapPosX = 120f; mapPosY = 60f; defRadius = 18;
                    }
                    else if (settle.Key == BuiltInWorldPackIds.SettlementRiverbend)
                    {
                        mapPosX = -100f; mapPosY = 180f; defRadius = 60;
                    }

                    settlements.Add(new IxdeZa.UI.IxdeZaSettlementUiSnapshot(
                        settle.Key,
                        nameKey,
                        settle.Tier,
                        settle.AvailableServices,
                        categories,
                        defRadius,
                        mapPosX,
                        mapPosY));
                }
            }

            IxdeZa.UI.IxdeZaEscortWagonUiSnapshot escort;
            // A replicated escort wagon takes priority. Its mission key is parsed from a string,
            // and its state is converted through int into the UI's EscortState.
            if (_regionalReplication != null && _regionalReplication.ClientCache.HasEscortWagon)
            {
                var ew = _regionalReplication.ClientCache.EscortWagon;
                escort = new IxdeZa.UI.IxdeZaEscortWagonUiSnapshot(
                    ContentKey.Parse(ew.MissionKey),
                    (EscortState)(int)ew.State,
                    ew.ProgressRatio,
                    ew.CurrentHealth,
                    ew.MaxHealth,
                    ew.CurrentWaypointIndex,
                    ew.TotalWaypoints);
            }
            else
            {
                // Without a replicated wagon, the map shows a fixed caravan: active, 0.60
                // progress, 850 of 1000 health, on waypoint 3 of 5.
                escort = new IxdeZa.UI.IxdeZaEscortWagonUiSnapshot(
                    ContentKey.Parse("isekai:escort/regional_supply_caravan"),
                    EscortState.Active,
                    0.60f,
                    850,
                    1000,
                    3,
                    5);
            }

            var fronts = new System.Collections.Generic.List<IxdeZa.UI.IxdeZaFactionFrontUiSnapshot>();
            // Replicated fronts are used only when the cache holds at least one. An empty cache
            // falls through to the two fixed fronts below.
            if (_regionalReplication != null && _regionalReplication.ClientCache.Fronts.Count > 0)
            {
                foreach (var fw in _regionalReplication.ClientCache.GetAllFronts())
                {
                    // Front, settlement and faction keys arrive as strings and are parsed here.
                    // Each state is converted through int into FrontState.
                    fronts.Add(new IxdeZa.UI.IxdeZaFactionFrontUiSnapshot(
                        ContentKey.Parse(fw.FrontKey),
                        ContentKey.Parse(fw.SettlementKey),
                        ContentKey.Parse(fw.FactionKey),
                        (FrontState)(int)fw.State,
                        fw.Pressure,
                        fw.MaxPressure,
                        fw.RouteThreatPermille));
                }
            }
            else
            {
                // Fixed fronts: the Pine Ridge border is active at 450 of 1000 pressure with a
                // threat of 450 per mille, and the Moonfall outskirts are stable at 50.
                fronts.Add(new IxdeZa.UI.IxdeZaFactionFrontUiSnapshot(
                    ContentKey.Parse("isekai:front/pine_ridge_border"),
                    BuiltInWorldPackIds.SettlementPineRidge,
                    ContentKey.Parse("isekai:faction/frontier_guard"),
                    FrontState.Active,
                    450,
                    1000,
                    450));
                fronts.Add(new IxdeZa.UI.IxdeZaFactionFrontUiSnapshot(
                    ContentKey.Parse("isekai:front/moonfall_outskirts"),
                    BuiltInWorldPackIds.SettlementMoonfall,
                    ContentKey.Parse("isekai:faction/village_militia"),
                    FrontState.Stable,
                    50,
                    1000,
                    50));
            }

            IxdeZa.UI.IxdeZaEliteBossUiSnapshot boss;
            if (_regionalReplication != null && _regionalReplication.ClientCache.HasBoss)
            {
                var bs = _regionalReplication.ClientCache.Boss;
                // The boss key is passed twice, once as the boss key and once in the following
                // slot. The lifecycle state is converted through int.
                boss = new IxdeZa.UI.IxdeZaEliteBossUiSnapshot(
                    ContentKey.Parse(bs.BossKey),
                    ContentKey.Parse(bs.BossKey),
                    (EliteBossLifecycleState)(int)bs.State,
                    bs.CurrentHealth,
                    bs.MaxHealth,
                    bs.RespawnSecondsRemaining,
                    bs.ClaimedPartyId);
            }
            else
            {
                // Without a replicated boss, the shadow panther is shown as available at full 5000
                // health, with no respawn time and a party id of 0.
                boss = new IxdeZa.UI.IxdeZaEliteBossUiSnapshot(
                    IsekaiRegionalAdventureCatalog.ShadowPantherBossKey,
                    IsekaiRegionalAdventureCatalog.ShadowPantherBossKey,
                    EliteBossLifecycleState.Available,
                    5000U,
                    5000U,
                    0U,
                    0UL);
            }

            return new IxdeZa.UI.IxdeZaRegionalMapSnapshot(
                regionKey,
                regionNameKey,
                settlements,
                fronts,
                escort,
                boss,
                3,
                3);
        }

        /// <summary>
        /// With a null draft, the model is allowed to select an existing formula. With a draft,
        /// that draft is the starting content.
        /// </summary>
        internal AbilityFormulaEditorModel CreateNetworkFormulaEditorModel(
            AbilityFormulaBlueprint canonicalDraft = null)
        {
            return CreateNetworkFormulaEditorModelInternal(canonicalDraft, selectExistingWhenNull: true);
        }

        /// <summary>
        /// Always starts an empty model. Unlike the overload above, it never selects an existing
        /// formula.
        /// </summary>
        internal AbilityFormulaEditorModel CreateNewNetworkFormulaEditorModel()
        {
            return CreateNetworkFormulaEditorModelInternal(null, selectExistingWhenNull: false);
        }

        /// <summary>
        /// Counts a launch as accepted only if the transport accepted it, an authority result is
        /// present, and the launch status is Accepted. Anything else is reported as a rejection
        /// with the server's message.
        /// </summary>
        private void HandleClientTimedProjectileCompleted(
            ulong requestId,
            IxdeZaTimedProjectileResultBroadcast result)
        {
            bool accepted = result.TransportStatus ==
                (byte)IxdeZaTimedProjectileTransportStatus.Accepted &&
                result.HasAuthorityResult &&
                result.LaunchStatus == (byte)TimedProjectileItemStatus.Accepted;
            // Overwrites the status message even if a newer message is already shown, so the
            // latest projectile result always wins.
            _statusMessage = accepted
                ? "Server đã chấp nhận projectile " + result.InstanceId + "."
                : "Projectile bị từ chối: " + result.Message;
            // UI feedback is optional. Both outcomes use Information severity and differ only in
            // the localization key.
            if (_playerUi != null)
            {
                _playerUi.ShowInteractionFeedback(
                    accepted
                        ? BuiltInLocalizationKeys.SubmissionAccepted
                        : BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Information);
            }
        }

        /// <summary>
        /// Plays detonation effects on a client with an accepted session. Servers and clients that
        /// are not accepted yet ignore the broadcast.
        /// </summary>
        private void HandleClientTimedProjectileDetonation(
            IxdeZaTimedProjectileDetonationBroadcast outcome)
        {
            if (!_clientSessionAccepted || IsServer)
            {
                return;
            }

            // The presentation is created on first use, parented to this object's transform and
            // bound to the current content, then reused for later detonations.
            if (_networkTimedProjectilePresentation == null)
            {
                _networkTimedProjectilePresentation =
                    new IxdeZaTimedProjectilePresentation(transform, _content);
            }
            // The item key arrives as a string and the coordinates are cast to float for Unity's
            // Vector3.
            _networkTimedProjectilePresentation.PresentDetonation(
                ContentKey.Parse(outcome.ItemKey),
                new Vector3(
                    (float)outcome.PositionX,
                    (float)outcome.PositionY,
                    (float)outcome.PositionZ));
        }

        /// <summary>
        /// Builds the network timed-projectile authority in a required order: owned I/O banks, then
        /// definition registration, then the authority over that input, then optional use-history
        /// storage. Any failed step except an unsupported use history throws, so a half-built
        /// authority is never left in use.
        /// </summary>
        private void ComposeV2NetworkTimedProjectileAuthority(
            List<TimedProjectileItemDefinition> definitions)
        {
            // Window of ticks the authority is created with, passed alongside
            // AbilityTicksPerSecond.
            const int captureTickWindow = 256;
            // A null list counts as zero definitions. Math.Max keeps the count from going
            // negative.
            int definitionCount = Math.Max(0, definitions == null ? 0 : definitions.Count);
            // All four bank capacities use the same network output capacity.
            CoreMemoryStatus status = IxdeZaCoreCaptureHost.TryCreateTimedProjectileIO(
                EffectiveCaptureProfile, in _coreCaptureContext, definitionCount,
                NetworkTimedProjectileOutputCapacity,
                NetworkTimedProjectileOutputCapacity,
                NetworkTimedProjectileOutputCapacity,
                NetworkTimedProjectileOutputCapacity,
                out TimedProjectileOwnedIO io);
            if (status != CoreMemoryStatus.Ok)
            {
                throw new InvalidOperationException(
                    "Network owned V2 projectile I/O banks are unavailable: " + status);
            }

            // Must be assigned before registration and authority creation, because both read this
            // field rather than the local.
            _networkOwnedProjectileIO = io;
            if (definitions != null)
            {
                foreach (TimedProjectileItemDefinition definition in definitions)
                {
                    // Copied into a local because TryAddDefinition takes its argument by ref,
                    // which a foreach variable cannot be passed as.
                    TimedProjectileItemDefinition owned = definition;
                    CoreMemoryStatus definitionStatus =
                        _networkOwnedProjectileIO.TryAddDefinition(ref owned);
                    if (definitionStatus != CoreMemoryStatus.Ok)
                    {
                        throw new InvalidOperationException(
                            "Network owned V2 projectile definition registration failed: " +
                                definitionStatus);
                    }
                }
            }

            // Reads _activePack.CombatProfile directly, so this step needs an active pack. The
            // authority consumes the owned input bank filled above.
            status = IxdeZaCoreCaptureHost.TryCreateTimedProjectileAuthorityWithOwnedInput(
                EffectiveCaptureProfile, in _coreCaptureContext,
                _activePack, _inventories, _abilityAuthority,
                _activePack.CombatProfile.Health,
                _networkOwnedProjectileIO.Input,
                definitionCount,
                _networkTimedProjectileWorldQuery,
                out _networkTimedProjectileAuthority,
                NetworkTimedProjectileOutputCapacity,
                AbilityTicksPerSecond,
                captureTickWindow);
            if (status != CoreMemoryStatus.Ok)
            {
                throw new InvalidOperationException(
                    "Network owned V2 projectile authority is unavailable: " + status);
            }

            // Use-history preparation is attempted only when the capture profile has storage.
            // Without storage, the step is skipped silently and the ownership flag stays false.
            if (IxdeZaCoreCaptureHost.TryGetProfileStorage(
                EffectiveCaptureProfile, in _coreCaptureContext,
                out CoreMemoryAccount account, out _) == CoreMemoryStatus.Ok)
            {
                CoreMemoryStatus rootStatus =
                    _networkTimedProjectileAuthority.TryPrepareOwnedUseHistory(
                        account, NetworkTimedProjectileOutputCapacity);
                // Records ownership so the cleanup acknowledgement can report that the use-history
                // root was taken.
                if (rootStatus == CoreMemoryStatus.Ok)
                {
                    _networkOwnedUseHistoryRootOwned = true;
                }
                else if (rootStatus != CoreMemoryStatus.NotImplemented)
                {
                    throw new InvalidOperationException(
                        "Network owned V2 projectile use-history preparation failed: " +
                            rootStatus);
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored cleanup acknowledgement from the current retirement state of each
        /// part, with presentation retirement supplied by the caller.
        /// </summary>
        private void RecordNetworkProjectileCleanupAck(bool presentationRetired)
        {
            // Having no replication counts as server-side retired.
            bool serverRetired = _timedProjectileReplication == null ||
                _timedProjectileReplication.IsFullyRetired;
            _networkProjectileCleanupAck =
                IxdeZaCoreCaptureHost.BuildProjectileCleanupAck(
                    EffectiveCaptureProfile, in _coreCaptureContext,
                    !_networkOwnedProjectileIO.IsValid ||
                        _networkOwnedProjectileIO.IsRetired,
                    _networkOwnedUseHistoryRootOwned,
                    presentationRetired, serverRetired);
        }
    }
}
