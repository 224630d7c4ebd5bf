/*
 * Relays living-village gameplay between a FishNet server and its clients without deciding
 * gameplay outcomes itself. On the client, the Submit methods send numbered command broadcasts. On
 * the server, the matching handlers resolve the sender's actor through the authenticator, pass the
 * command to IxdeZaLivingVillageServerSession, and reply with a result plus snapshots or deltas
 * for the affected clients. Clients apply incoming snapshots to IxdeZaLivingVillageClientCache and
 * raise events. Which session hook is attached depends on whether InitializeServer has created a
 * server session, so initialization must happen before the authenticator accepts a session.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// ENT-06 living-village FishNet replication. Owns broadcast registration, server command dispatch,
    /// session-gated snapshot emission, and client cache application. Gameplay authority stays in core.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaLivingVillageReplication : MonoBehaviour
    {
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZaLivingVillageServerSession _serverSession;
        /// <summary>
        /// Created at construction so client handlers always have a cache to write into;
        /// InitializeClient replaces it, which drops any data received earlier.
        /// </summary>
        private IxdeZaLivingVillageClientCache _clientCache = new IxdeZaLivingVillageClientCache();
        /// <summary>
        /// Maps a raw actor id to a world position; when null, gathering deltas go to every client
        /// and the join snapshot is captured without a position.
        /// </summary>
        private Func<ulong, Vector3> _actorPositionProvider;
        private Func<EntityId, long> _getPlayerCurrency;
        private Action<EntityId, long> _setPlayerCurrency;
        private Func<EntityId, IxdeZaPlayerCurrencyAccount> _getPlayerCurrencyAccount;
        private Func<EntityId, ContentKey, int> _getPlayerReputation;
        /// <summary>
        /// Tick source for every server command; InitializeServer substitutes the network
        /// TimeManager tick when no delegate is given.
        /// </summary>
        private Func<uint> _getCurrentTick;
        /// <summary>
        /// Next request id to hand out; starts at 1, and EnsureClientStarted refuses to issue more
        /// once it has wrapped to 0.
        /// </summary>
        private ulong _nextRequestId = 1UL;
        /// <summary>
        /// Set by RegisterHandlers and cleared by UnregisterHandlers so broadcasts are never
        /// registered twice.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Track which authenticator event this component is attached to, so subscribe and
        /// unsubscribe stay balanced.
        /// </summary>
        private bool _serverSessionSubscribed;
        private bool _clientSessionSubscribed;
        /// <summary>
        /// Set when the authenticator accepts this client's session; 0 means no authenticated actor
        /// yet and makes every Submit call throw.
        /// </summary>
        private ulong _clientActorId;

        /// <summary>
        /// Raised on the client from FishNet broadcast callbacks, after the cache has been updated
        /// or a result has arrived.
        /// </summary>
        public event Action<GatheringNodeState> GatheringNodeChanged;
        public event Action<GatheringTransactionResult> ClientGatheringResultReceived;
        public event Action<ContentKey, uint> MarketChanged;
        public event Action<MarketTradeResult> ClientMarketTradeResultReceived;
        public event Action<CommissionBoardSnapshot> CommissionBoardChanged;
        public event Action<IReadOnlyList<ActiveCommission>> ClientActiveCommissionsChanged;
        public event Action<IxdeZaCommissionActionResultBroadcast> ClientCommissionActionResultReceived;

        /// <summary>
        /// Stays 0 until OnClientSessionAccepted runs.
        /// </summary>
        public ulong ClientActorId { get { return _clientActorId; } }
        public IxdeZaLivingVillageClientCache ClientCache { get { return _clientCache; } }
        public IxdeZaLivingVillageServerSession ServerSession { get { return _serverSession; } }

        /// <summary>Server-only runtimes are injected; there is no self-constructed gameplay core.</summary>
        public void InitializeServer(
            GatheringAuthority gatheringAuthority,
            SettlementMarketAuthority marketAuthority,
            CommissionBoardRuntime commissionRuntime,
            InventoryStore inventoryStore,
            ActiveWorldPackSet packSet,
            IxdeZaFishNetAuthenticator authenticator,
            Func<ulong, Vector3> actorPositionProvider = null,
            Func<EntityId, long> getPlayerCurrency = null,
            Action<EntityId, long> setPlayerCurrency = null,
            Func<EntityId, ContentKey, int> getPlayerReputation = null,
            Func<uint> getCurrentTick = null,
            float proximityRadius = 128f,
            FrozenItemCatalog itemCatalog = null,
            ProgressionStore progressions = null,
            Func<EntityId, IxdeZaPlayerCurrencyAccount> getPlayerCurrencyAccount = null)
        {
            // Detaches from any previously set authenticator before replacing it, so
            // re-initializing leaves no duplicate or stale handlers.
            UnsubscribeAuthenticator();
            _serverSession = new IxdeZaLivingVillageServerSession(
                gatheringAuthority,
                marketAuthority,
                commissionRuntime,
                inventoryStore,
                packSet,
                proximityRadius,
                itemCatalog,
                progressions);
            // A null authenticator throws, but only after the server session has already been
            // replaced.
            _authenticator = authenticator ?? throw new ArgumentNullException("authenticator");
            _actorPositionProvider = actorPositionProvider;
            _getPlayerCurrency = getPlayerCurrency;
            _setPlayerCurrency = setPlayerCurrency;
            _getPlayerCurrencyAccount = getPlayerCurrencyAccount;
            _getPlayerReputation = getPlayerReputation;
            // Default tick reads the FishNet TimeManager and yields 0 while the manager or its
            // TimeManager is missing.
            _getCurrentTick = getCurrentTick ?? (() => _networkManager != null && _networkManager.TimeManager != null ? _networkManager.TimeManager.Tick : 0U);
            // A server session now exists, so this attaches the server-side hook rather than the
            // client one.
            SubscribeAuthenticator();
        }

        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            UnsubscribeAuthenticator();
            _authenticator = authenticator ?? throw new ArgumentNullException("authenticator");
            // A fresh cache means state from a previous session is discarded.
            _clientCache = new IxdeZaLivingVillageClientCache();
            // Attaches the client hook only while no server session exists; after InitializeServer
            // this object keeps the server hook instead.
            SubscribeAuthenticator();
        }

        public void SetProximityRadius(float radius)
        {
            // Does nothing before InitializeServer; once set, the value is read by the next
            // gathering delta.
            if (_serverSession != null) _serverSession.ProximityRadius = radius;
        }

        /// <summary>
        /// Sends a gathering command and returns its request id, which the server copies into the
        /// RequestId of the matching result broadcast. The tool travels as its raw handle value,
        /// and acceptance is left to the server session.
        /// </summary>
        public ulong SubmitGatheringInteract(
            ulong nodeId,
            float actorDistance,
            ContentHandle equippedTool = default(ContentHandle),
            int actorToolTier = 0,
            uint expectedInventoryRevision = 0U,
            ushort maximumStack = 99,
            ulong intentTicket = 0UL)
        {
            EnsureClientStarted();
            // Post-increment: the current value is used and the counter moves on, so ids go 1, 2,
            // 3 and so on across all Submit methods.
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(new IxdeZaGatheringInteractCommandBroadcast
            {
                RequestId = requestId,
                NodeId = nodeId,
                ActorDistance = actorDistance,
                EquippedToolHandle = equippedTool.Value,
                ActorToolTier = actorToolTier,
                ExpectedInventoryRevision = expectedInventoryRevision,
                MaximumStack = maximumStack,
                IntentTicket = intentTicket,
            });
            return requestId;
        }

        /// <summary>
        /// The trade type enum is narrowed to a byte for the wire, and expectedRevision is passed
        /// through unchanged for the server session to use.
        /// </summary>
        public ulong SubmitMarketTrade(
            ContentKey marketKey,
            MarketTradeType tradeType,
            ContentKey itemKey,
            ushort quantity,
            uint expectedRevision = 0U)
        {
            EnsureClientStarted();
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(new IxdeZaMarketTradeCommandBroadcast
            {
                RequestId = requestId,
                MarketKey = marketKey.Value,
                TradeType = (byte)tradeType,
                ItemKey = itemKey.Value,
                Quantity = quantity,
                ExpectedRevision = expectedRevision,
            });
            return requestId;
        }

        /// <summary>
        /// Accept addresses a board slot, so ActiveCommissionId is 0 because no active commission
        /// exists yet.
        /// </summary>
        public ulong SubmitCommissionAccept(ContentKey boardKey, int slotIndex)
        {
            EnsureClientStarted();
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(new IxdeZaCommissionActionCommandBroadcast
            {
                RequestId = requestId,
                Action = (int)IxdeZaCommissionActionKind.Accept,
                BoardKey = boardKey.Value,
                SlotIndex = slotIndex,
                ActiveCommissionId = 0UL,
            });
            return requestId;
        }

        /// <summary>
        /// Complete and abandon target an existing commission by ActiveCommissionId with SlotIndex
        /// fixed at 0. An invalid or default board key is sent as an empty string, which the server
        /// turns back into a default key for its reputation lookup.
        /// </summary>
        public ulong SubmitCommissionComplete(ulong activeCommissionId, ContentKey boardKey = default(ContentKey))
        {
            EnsureClientStarted();
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(new IxdeZaCommissionActionCommandBroadcast
            {
                RequestId = requestId,
                Action = (int)IxdeZaCommissionActionKind.Complete,
                BoardKey = boardKey.IsValid ? boardKey.Value : string.Empty,
                SlotIndex = 0,
                ActiveCommissionId = activeCommissionId,
            });
            return requestId;
        }

        public ulong SubmitCommissionAbandon(ulong activeCommissionId, ContentKey boardKey = default(ContentKey))
        {
            EnsureClientStarted();
            var requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(new IxdeZaCommissionActionCommandBroadcast
            {
                RequestId = requestId,
                Action = (int)IxdeZaCommissionActionKind.Abandon,
                BoardKey = boardKey.IsValid ? boardKey.Value : string.Empty,
                SlotIndex = 0,
                ActiveCommissionId = activeCommissionId,
            });
            return requestId;
        }

        /// <summary>
        /// Guards every Submit call: the FishNet client must be started and the authenticator must
        /// have accepted a session, giving a nonzero actor id.
        /// </summary>
        private void EnsureClientStarted()
        {
            if (_networkManager == null || !_networkManager.IsClientStarted || _clientActorId == 0UL)
                throw new InvalidOperationException("An authenticated FishNet client is required.");
            // The counter reaches 0 only after ulong.MaxValue has been issued and incremented, so
            // this stops ids from starting over.
            if (_nextRequestId == 0UL) throw new OverflowException("Request ID space is exhausted.");
        }

        private void Awake()
        {
            // RequireComponent guarantees a NetworkManager on the same GameObject.
            _networkManager = GetComponent<NetworkManager>();
        }

        private void OnEnable()
        {
            // Fallback lookup so that registration does not depend on Awake having already stored
            // the manager.
            if (_networkManager == null) _networkManager = GetComponent<NetworkManager>();
            RegisterHandlers();
            SubscribeAuthenticator();
        }

        private void OnDisable()
        {
            // Unregistering on disable stops FishNet from calling handlers on a disabled
            // component; OnEnable registers them again.
            UnregisterHandlers();
            UnsubscribeAuthenticator();
        }

        private void RegisterHandlers()
        {
            // Repeat calls are harmless; if the manager is missing, nothing is registered and the
            // flag stays false, so a later OnEnable can retry.
            if (_registered || _networkManager == null) return;
            // The true argument is FishNet's requireAuthentication flag, so commands from
            // unauthenticated connections are dropped before reaching these handlers, which still
            // resolve the actor themselves.
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaGatheringInteractCommandBroadcast>(OnServerGatheringCommand, true);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaMarketTradeCommandBroadcast>(OnServerMarketCommand, true);
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaCommissionActionCommandBroadcast>(OnServerCommissionCommand, true);

            // Client handlers are registered alongside the server ones so one component can serve
            // a host running both sides.
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaGatheringInteractResultBroadcast>(OnClientGatheringResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaGatheringNodeSnapshotBroadcast>(OnClientGatheringSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaGatheringNodeDeltaBroadcast>(OnClientGatheringDelta);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaMarketSnapshotBroadcast>(OnClientMarketSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaMarketTradeResultBroadcast>(OnClientMarketResult);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaCommissionBoardSnapshotBroadcast>(OnClientBoardSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaPlayerCommissionsSnapshotBroadcast>(OnClientPlayerCommissionsSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaCommissionActionResultBroadcast>(OnClientCommissionActionResult);
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null) return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaGatheringInteractCommandBroadcast>(OnServerGatheringCommand);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaMarketTradeCommandBroadcast>(OnServerMarketCommand);
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaCommissionActionCommandBroadcast>(OnServerCommissionCommand);

            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaGatheringInteractResultBroadcast>(OnClientGatheringResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaGatheringNodeSnapshotBroadcast>(OnClientGatheringSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaGatheringNodeDeltaBroadcast>(OnClientGatheringDelta);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaMarketSnapshotBroadcast>(OnClientMarketSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaMarketTradeResultBroadcast>(OnClientMarketResult);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaCommissionBoardSnapshotBroadcast>(OnClientBoardSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaPlayerCommissionsSnapshotBroadcast>(OnClientPlayerCommissionsSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaCommissionActionResultBroadcast>(OnClientCommissionActionResult);
            _registered = false;
        }

        /// <summary>
        /// Attaches at most one hook, chosen by whether a server session exists; the flags prevent
        /// double subscription when both OnEnable and an Initialize method call this.
        /// </summary>
        private void SubscribeAuthenticator()
        {
            if (_authenticator == null) return;
            if (_serverSession != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }
            if (_serverSession == null && !_clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }
        }

        /// <summary>
        /// Flags are cleared even when no authenticator is set, so the next SubscribeAuthenticator
        /// starts from a known state.
        /// </summary>
        private void UnsubscribeAuthenticator()
        {
            if (_authenticator != null && _serverSessionSubscribed)
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            if (_authenticator != null && _clientSessionSubscribed)
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
        }

        /// <summary>
        /// Sends a newly accepted connection its initial state in order: gathering nodes, one
        /// snapshot per market in the pack set, the commission board, then the player's own
        /// commissions.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorIdValue)
        {
            if (_serverSession == null || connection == null) return;
            var actorId = new EntityId(actorIdValue);
            // Without a position provider, the gathering snapshot is captured with a null position
            // and CaptureGatheringSnapshot decides what that means.
            Vector3? actorPosition = _actorPositionProvider != null ? (Vector3?)_actorPositionProvider(actorIdValue) : null;
            _networkManager.ServerManager.Broadcast(connection, _serverSession.CaptureGatheringSnapshot(actorPosition));
            foreach (var market in _serverSession.PackSet.Markets)
                _networkManager.ServerManager.Broadcast(connection, _serverSession.CaptureMarketSnapshot(market.Key));
            var tick = _getCurrentTick != null ? _getCurrentTick() : 0U;
            // Only this one fixed board key is sent on join; other boards reach the client only
            // through broadcasts that follow commission actions.
            var boardKey = ContentKey.Parse("isekai:board/moonfall_commissions");
            _networkManager.ServerManager.Broadcast(connection, _serverSession.CaptureBoardSnapshot(boardKey, tick));
            _networkManager.ServerManager.Broadcast(connection, _serverSession.CapturePlayerCommissionsSnapshot(actorId));
        }

        /// <summary>
        /// Stores the local actor id, which unlocks the Submit methods, and hands it to the cache
        /// as the local player.
        /// </summary>
        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
            _clientActorId = actorId;
            _clientCache.SetLocalPlayerId(new EntityId(actorId));
        }

        private void OnServerGatheringCommand(NetworkConnection connection, IxdeZaGatheringInteractCommandBroadcast command, Channel channel)
        {
            ulong actorIdValue;
            // Commands from connections without a mapped actor, or arriving before
            // InitializeServer, are dropped with no reply.
            if (_serverSession == null || _authenticator == null || !_authenticator.TryGetActor(connection, out actorIdValue)) return;
            var actorId = new EntityId(actorIdValue);
            var tick = _getCurrentTick != null ? _getCurrentTick() : 0U;
            var result = _serverSession.ProcessGatheringInteract(actorId, command, tick);

            // The changed node goes out as a delta to nearby clients before the requester receives
            // its own result.
            if (result.IsAccepted && result.NodeState != null)
            {
                var nodeWire = IxdeZaLivingVillageWireCodec.ToWire(result.NodeState);
                var delta = new IxdeZaGatheringNodeDeltaBroadcast { Node = nodeWire };
                BroadcastGatheringDeltaToNearby(nodeWire, delta);
            }
            _networkManager.ServerManager.Broadcast(connection, IxdeZaLivingVillageWireCodec.ToWire(command.RequestId, result));
        }

        /// <summary>
        /// Currency is read through the getter, or 0 when none is supplied, and passed by reference
        /// so the trade can change it. It is written back only when the trade is Accepted. For
        /// example, if the session leaves 380 in currencyBalance, then 380 is stored; a rejected
        /// trade leaves the stored balance untouched.
        /// </summary>
        private void OnServerMarketCommand(NetworkConnection connection, IxdeZaMarketTradeCommandBroadcast command, Channel channel)
        {
            ulong actorIdValue;
            if (_serverSession == null || _authenticator == null || !_authenticator.TryGetActor(connection, out actorIdValue)) return;
            var actorId = new EntityId(actorIdValue);
            var tick = _getCurrentTick != null ? _getCurrentTick() : 0U;
            var currencyBalance = _getPlayerCurrency != null ? _getPlayerCurrency(actorId) : 0L;
            var result = _serverSession.ProcessMarketTrade(actorId, command, tick, ref currencyBalance);
            if (result.Status == MarketTradeStatus.Accepted)
            {
                _setPlayerCurrency?.Invoke(actorId, currencyBalance);
                var marketSnapshot = _serverSession.CaptureMarketSnapshot(result.MarketKey);
                // The refreshed snapshot goes to every client, not only the trader, so all caches
                // follow the market's new revision.
                _networkManager.ServerManager.Broadcast(marketSnapshot);
            }
            _networkManager.ServerManager.Broadcast(connection, IxdeZaLivingVillageWireCodec.ToWire(command.RequestId, result));
        }

        private void OnServerCommissionCommand(NetworkConnection connection, IxdeZaCommissionActionCommandBroadcast command, Channel channel)
        {
            ulong actorIdValue;
            if (_serverSession == null || _authenticator == null || !_authenticator.TryGetActor(connection, out actorIdValue)) return;
            var actorId = new EntityId(actorIdValue);
            var tick = _getCurrentTick != null ? _getCurrentTick() : 0U;
            // Reputation is looked up per board key from the command, using a default key when the
            // command carried an empty one.
            var boardKeyForReputation = string.IsNullOrEmpty(command.BoardKey) ? default(ContentKey) : ContentKey.Parse(command.BoardKey);
            var reputationLevel = _getPlayerReputation != null ? _getPlayerReputation(actorId, boardKeyForReputation) : 0;
            // Null when no account provider was supplied; ProcessCommissionAction receives it as
            // it is.
            var currencyAccount = _getPlayerCurrencyAccount?.Invoke(actorId);
            IxdeZaCommissionActionResultBroadcast resultWire;
            IxdeZaCommissionBoardSnapshotBroadcast boardSnapshot;
            IxdeZaPlayerCommissionsSnapshotBroadcast playerSnapshot;
            // Snapshots come back as out structs, and a null BoardKey or ActiveCommissions marks a
            // snapshot that should not be sent.
            var handled = _serverSession.ProcessCommissionAction(actorId, command, tick, reputationLevel, currencyAccount, out resultWire, out boardSnapshot, out playerSnapshot);
            if (handled)
            {
                // Board changes go to every client, while the player snapshot goes only to the
                // requester.
                if (boardSnapshot.BoardKey != null)
                    _networkManager.ServerManager.Broadcast(boardSnapshot);
                if (playerSnapshot.ActiveCommissions != null)
                    _networkManager.ServerManager.Broadcast(connection, playerSnapshot);
            }
            // The result is sent even when handled is false, so an authenticated sender always
            // gets a reply.
            _networkManager.ServerManager.Broadcast(connection, resultWire);
        }

        /// <summary>
        /// Sends to all clients when the radius is zero or negative or no position provider exists.
        /// Otherwise, each authenticated connection with a mapped actor gets the delta only if
        /// IxdeZaLivingVillageProximity places that actor within the radius of the node's world
        /// position.
        /// </summary>
        private void BroadcastGatheringDeltaToNearby(IxdeZaGatheringNodeWire nodeWire, IxdeZaGatheringNodeDeltaBroadcast delta)
        {
            if (_networkManager == null || _networkManager.ServerManager == null) return;
            var worldPosition = IxdeZaLivingVillageWireCodec.NodeToWorldPosition(nodeWire);
            if (_serverSession.ProximityRadius <= 0f || _actorPositionProvider == null)
            {
                _networkManager.ServerManager.Broadcast(delta);
                return;
            }
            foreach (var connection in _networkManager.ServerManager.Clients.Values)
            {
                ulong actorIdValue;
                // Connections that are null, unauthenticated or unknown to the authenticator are
                // skipped without error.
                if (connection == null || !connection.IsAuthenticated) continue;
                if (_authenticator == null || !_authenticator.TryGetActor(connection, out actorIdValue)) continue;
                var actorPosition = _actorPositionProvider(actorIdValue);
                if (IxdeZaLivingVillageProximity.IsWithinProximity(actorPosition, worldPosition, _serverSession.ProximityRadius))
                    _networkManager.ServerManager.Broadcast(connection, delta);
            }
        }

        private void OnClientGatheringSnapshot(IxdeZaGatheringNodeSnapshotBroadcast wire, Channel channel)
        {
            // Snapshots replace cache contents silently; only deltas raise GatheringNodeChanged.
            _clientCache.ApplyGatheringSnapshot(wire);
        }

        private void OnClientGatheringDelta(IxdeZaGatheringNodeDeltaBroadcast wire, Channel channel)
        {
            // The delta is applied first and the node is then read back, so listeners see the
            // merged state; if the cache does not hold the node afterwards, no event fires.
            _clientCache.ApplyGatheringDelta(wire);
            GatheringNodeState node;
            if (_clientCache.TryGetGatheringNode(new GatheringNodeId(wire.Node.NodeId), out node))
                GatheringNodeChanged?.Invoke(node);
        }

        private void OnClientGatheringResult(IxdeZaGatheringInteractResultBroadcast wire, Channel channel)
        {
            // Results are decoded and forwarded without changing the cache; node changes arrive
            // separately as deltas.
            var result = IxdeZaLivingVillageWireCodec.FromWire(wire);
            ClientGatheringResultReceived?.Invoke(result);
        }

        private void OnClientMarketSnapshot(IxdeZaMarketSnapshotBroadcast wire, Channel channel)
        {
            _clientCache.ApplyMarketSnapshot(wire);
            // A snapshot with an empty key still reaches the cache but raises no event.
            if (!string.IsNullOrEmpty(wire.MarketKey))
                MarketChanged?.Invoke(ContentKey.Parse(wire.MarketKey), wire.Revision);
        }

        private void OnClientMarketResult(IxdeZaMarketTradeResultBroadcast wire, Channel channel)
        {
            var result = IxdeZaLivingVillageWireCodec.FromWire(wire);
            ClientMarketTradeResultReceived?.Invoke(result);
        }

        private void OnClientBoardSnapshot(IxdeZaCommissionBoardSnapshotBroadcast wire, Channel channel)
        {
            _clientCache.ApplyBoardSnapshot(wire);
            CommissionBoardSnapshot board;
            // The event carries the board as read back from the cache after applying, not the raw
            // wire data.
            if (!string.IsNullOrEmpty(wire.BoardKey) && _clientCache.TryGetBoard(ContentKey.Parse(wire.BoardKey), out board))
                CommissionBoardChanged?.Invoke(board);
        }

        private void OnClientPlayerCommissionsSnapshot(IxdeZaPlayerCommissionsSnapshotBroadcast wire, Channel channel)
        {
            // Listeners are told only when the cache accepts the snapshot, and they receive the
            // full list of active commissions.
            if (_clientCache.TryApplyPlayerCommissions(wire))
                ClientActiveCommissionsChanged?.Invoke(_clientCache.GetActiveCommissions());
        }

        private void OnClientCommissionActionResult(IxdeZaCommissionActionResultBroadcast wire, Channel channel)
        {
            // Forwarded in wire form, without decoding or touching the cache.
            ClientCommissionActionResultReceived?.Invoke(wire);
        }
    }
}
