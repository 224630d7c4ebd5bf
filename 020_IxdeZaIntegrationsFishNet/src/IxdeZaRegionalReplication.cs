/*
 * A Unity component that sits beside a FishNet NetworkManager and moves regional world state
 * between server and clients: the escort wagon, the faction fronts, the elite boss and the
 * markets. On the server, InitializeServer builds a regional server session.
 * PublishServerAuthorityStep then broadcasts whatever the session reports as changed, and a full
 * snapshot bundle goes to a single connection when the authenticator accepts it or when it asks
 * for a refresh. On the client, InitializeClient creates a fresh cache, incoming broadcasts are
 * applied to it, and the cache's change events are re-raised from this component. Message handlers
 * follow OnEnable/OnDisable, while the authenticator subscription follows the last Initialize
 * call.
 */
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace IxdeZa.Integrations.FishNet
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaRegionalReplication : MonoBehaviour
    {
        /// <summary>
        /// Resolved in Awake, and every send path returns early or throws while it is null.
        /// </summary>
        private NetworkManager _networkManager;
        /// <summary>
        /// The initializer gives client handlers a target before InitializeClient runs, but only a
        /// cache created by InitializeClient has its events forwarded to this component's events.
        /// </summary>
        private IxdeZaRegionalClientCache _clientCache = new();
        private IxdeZaFishNetAuthenticator _authenticator;
        /// <summary>
        /// Its presence selects the role: when set, SubscribeAuthenticator attaches to server-side
        /// acceptance and the server send methods run; when null, the client-side event is used
        /// instead.
        /// </summary>
        private IxdeZaRegionalServerSession _serverSession;
        private Func<uint> _getCurrentTick;
        /// <summary>
        /// Stops OnEnable from registering the handlers a second time; UnregisterBroadcasts clears
        /// it.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// These two flags record which authenticator event is attached, so Subscribe never adds a
        /// handler twice and Unsubscribe removes only what was added.
        /// </summary>
        private bool _serverSessionSubscribed;
        private bool _clientSessionSubscribed;
        /// <summary>
        /// Starts at 1 and rises by one per refresh request, so the first call sends 1 and the next
        /// sends 2.
        /// </summary>
        private ulong _nextRequestId = 1UL;

        /// <summary>
        /// These events are raised only by relay lambdas attached to the cache that
        /// InitializeClient creates.
        /// </summary>
        public event Action<IxdeZaEscortWagonWire> EscortWagonChanged;
        public event Action<IxdeZaFactionFrontWire> FactionFrontChanged;
        public event Action<IxdeZaEliteBossWire> EliteBossChanged;
        public event Action<IxdeZaMarketSnapshotBroadcast> MarketChanged;
        public event Action RegionalBundleReceived;

        public IxdeZaRegionalClientCache ClientCache => _clientCache;
        public IxdeZaRegionalServerSession ServerSession => _serverSession;

        /// <summary>
        /// Replaces any earlier session and authenticator hookup. When no tick source is passed,
        /// ticks come from FishNet's TimeManager, or 0 if the manager or TimeManager is missing at
        /// call time.
        /// </summary>
        public void InitializeServer(
            global::IxdeZa.Core.Simulation.EscortAuthority escortAuthority,
            global::IxdeZa.Core.Simulation.FactionFrontAuthority frontAuthority,
            global::IxdeZa.Core.Simulation.RegionalEliteBossAuthority bossAuthority,
            global::IxdeZa.Core.Simulation.SettlementMarketAuthority marketAuthority,
            global::IxdeZa.Core.Content.ActiveWorldPackSet packSet,
            IxdeZaFishNetAuthenticator authenticator,
            Func<uint> getCurrentTick = null)
        {
            // Has to run before _authenticator is replaced, or the handlers on the previous
            // authenticator could no longer be detached.
            UnsubscribeAuthenticator();
            _serverSession = new IxdeZaRegionalServerSession(escortAuthority, frontAuthority, bossAuthority, marketAuthority, packSet, new global::IxdeZa.Core.Content.ContentKey());
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            // The fallback lambda reads _networkManager each time it is called, so it still works
            // when set up before Awake has cached the manager.
            _getCurrentTick = getCurrentTick ?? (() => _networkManager != null && _networkManager.TimeManager != null ? _networkManager.TimeManager.Tick : 0u);
            // _serverSession is now set, so this attaches OnServerSessionAccepted.
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Throws ArgumentNullException for a null authenticator. The client-side acceptance event
        /// is attached only if no server session was ever created on this component.
        /// </summary>
        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            UnsubscribeAuthenticator();
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            // Discards any state held by the previous cache; the receive handlers read the field
            // at call time, so they apply later messages to this new instance.
            _clientCache = new IxdeZaRegionalClientCache();
            // Each relay reads the outer event when the cache raises it, so subscribers added
            // after this call still get notified.
            _clientCache.EscortWagonChanged += wagon => EscortWagonChanged?.Invoke(wagon);
            _clientCache.FactionFrontChanged += front => FactionFrontChanged?.Invoke(front);
            _clientCache.EliteBossChanged += boss => EliteBossChanged?.Invoke(boss);
            _clientCache.MarketChanged += market => MarketChanged?.Invoke(market);
            _clientCache.RegionalBundleReceived += () => RegionalBundleReceived?.Invoke();
            SubscribeAuthenticator();
        }

        /// <summary>
        /// With a connection, the bundle goes only to that client; with null, it goes to every
        /// authenticated client. Does nothing without a server session or a ServerManager.
        /// </summary>
        public void BroadcastRegionalSnapshotBundle(NetworkConnection connection = null)
        {
            if (_serverSession == null || _networkManager == null || _networkManager.ServerManager == null)
            {
                return;
            }

            uint serverTick = _getCurrentTick != null ? _getCurrentTick() : 0u;
            // The bundle carries the current tick and a default ContentKey, the same kind of key
            // the session was built with.
            IxdeZaRegionalSnapshotBundleBroadcast bundle = _serverSession.CaptureBundle(serverTick, new global::IxdeZa.Core.Content.ContentKey());

            if (connection != null)
            {
                _networkManager.ServerManager.Broadcast(
                    connection,
                    bundle,
                    requireAuthentication: true,
                    channel: Channel.Reliable);
                return;
            }

            // requireAuthentication: true keeps the bundle from connections that have not finished
            // authenticating.
            _networkManager.ServerManager.Broadcast(
                bundle,
                requireAuthentication: true,
                channel: Channel.Reliable);
        }

        /// <summary>
        /// The caller drives this once per authority step. In order it sends the wagon delta, every
        /// front delta, the boss snapshot, then every market snapshot, each only when the session
        /// reports a change, reliably and to authenticated clients only.
        /// </summary>
        public void PublishServerAuthorityStep(uint currentTick)
        {
            if (_serverSession == null || _networkManager == null || _networkManager.ServerManager == null)
            {
                return;
            }

            if (_serverSession.CheckEscortWagonChanged(currentTick, out IxdeZaEscortWagonDeltaBroadcast wagon))
            {
                _networkManager.ServerManager.Broadcast(wagon, requireAuthentication: true, channel: Channel.Reliable);
            }

            foreach (IxdeZaFactionFrontDeltaBroadcast front in _serverSession.CheckFrontDeltas(currentTick))
            {
                _networkManager.ServerManager.Broadcast(front, requireAuthentication: true, channel: Channel.Reliable);
            }

            if (_serverSession.CheckBossChanged(currentTick, out IxdeZaEliteBossSnapshotBroadcast boss))
            {
                _networkManager.ServerManager.Broadcast(boss, requireAuthentication: true, channel: Channel.Reliable);
            }

            // Unlike the other checks, the market check takes no tick.
            foreach (IxdeZaMarketSnapshotBroadcast market in _serverSession.CheckMarketDeltas())
            {
                _networkManager.ServerManager.Broadcast(market, requireAuthentication: true, channel: Channel.Reliable);
            }
        }

        /// <summary>
        /// Client side only: throws InvalidOperationException unless the ClientManager has started.
        /// A null region key is sent as an empty string, and the method returns the id it sent.
        /// </summary>
        public ulong RequestRegionalRefresh(string regionKey = null)
        {
            EnsureClientStarted();
            // The id is used up before sending, so if Broadcast throws, that number is never sent.
            ulong requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(
                new IxdeZaRegionalRefreshCommandBroadcast { RequestId = requestId, RegionKey = regionKey ?? string.Empty },
                Channel.Reliable);
            return requestId;
        }

        /// <summary>
        /// Prefers the NetworkManager on this object, which RequireComponent adds, and falls back
        /// to searching the scene.
        /// </summary>
        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
            if (_networkManager == null)
            {
                _networkManager = FindAnyObjectByType<NetworkManager>();
            }
        }

        /// <summary>
        /// Runs after Awake, so _networkManager is already resolved. The subscribe call reattaches
        /// after a disable and does nothing before any Initialize call.
        /// </summary>
        private void OnEnable()
        {
            RegisterBroadcasts();
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Both teardown paths are guarded by flags, so OnDisable followed by OnDestroy does no
        /// double removal.
        /// </summary>
        private void OnDisable()
        {
            UnregisterBroadcasts();
            UnsubscribeAuthenticator();
        }

        private void OnDestroy()
        {
            UnregisterBroadcasts();
            UnsubscribeAuthenticator();
        }

        private void SubscribeAuthenticator()
        {
            if (_authenticator == null)
            {
                return;
            }

            if (_serverSession != null && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted += OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }

            // A client-only instance reaches this branch, while a server or host instance, which
            // has a session, never does.
            if (_serverSession == null && !_clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted += OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }
        }

        /// <summary>
        /// Clears both flags even when no authenticator is set, leaving the next Subscribe call to
        /// start fresh.
        /// </summary>
        private void UnsubscribeAuthenticator()
        {
            if (_authenticator != null && _serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted -= OnServerSessionAccepted;
            }

            if (_authenticator != null && _clientSessionSubscribed)
            {
                _authenticator.OnClientSessionAccepted -= OnClientSessionAccepted;
            }

            _serverSessionSubscribed = false;
            _clientSessionSubscribed = false;
        }

        /// <summary>
        /// Sends a newly accepted connection the full bundle, so it has complete state before
        /// deltas arrive; the actor id is not used.
        /// </summary>
        private void OnServerSessionAccepted(NetworkConnection connection, ulong actorIdValue)
        {
            if (_serverSession == null || connection == null)
            {
                return;
            }

            BroadcastRegionalSnapshotBundle(connection);
        }

        private void OnClientSessionAccepted(ulong actorId, string resumeToken)
        {
        }

        /// <summary>
        /// Each side is registered only if its manager exists, so a host gets both. The flag is set
        /// even if neither manager was present, which blocks any later retry until Unregister runs.
        /// </summary>
        private void RegisterBroadcasts()
        {
            if (_registered || _networkManager == null)
            {
                return;
            }

            if (_networkManager.ServerManager != null)
            {
                // Refresh commands from connections that are not authenticated are not handled.
                _networkManager.ServerManager.RegisterBroadcast<IxdeZaRegionalRefreshCommandBroadcast>(
                    OnServerReceiveRefreshCommand,
                    requireAuthentication: true);
            }

            if (_networkManager.ClientManager != null)
            {
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaRegionalSnapshotBundleBroadcast>(OnClientReceiveBundle);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaEscortWagonSnapshotBroadcast>(OnClientReceiveWagonSnapshot);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaEscortWagonDeltaBroadcast>(OnClientReceiveWagonDelta);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaFactionFrontSnapshotBroadcast>(OnClientReceiveFrontSnapshot);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaFactionFrontDeltaBroadcast>(OnClientReceiveFrontDelta);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaEliteBossSnapshotBroadcast>(OnClientReceiveBossSnapshot);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaMultiMarketSnapshotBroadcast>(OnClientReceiveMultiMarket);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaMarketSnapshotBroadcast>(OnClientReceiveMarket);
            }

            _registered = true;
        }

        private void UnregisterBroadcasts()
        {
            if (!_registered || _networkManager == null)
            {
                return;
            }

            if (_networkManager.ServerManager != null)
            {
                _networkManager.ServerManager.UnregisterBroadcast<IxdeZaRegionalRefreshCommandBroadcast>(OnServerReceiveRefreshCommand);
            }

            if (_networkManager.ClientManager != null)
            {
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaRegionalSnapshotBundleBroadcast>(OnClientReceiveBundle);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaEscortWagonSnapshotBroadcast>(OnClientReceiveWagonSnapshot);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaEscortWagonDeltaBroadcast>(OnClientReceiveWagonDelta);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFactionFrontSnapshotBroadcast>(OnClientReceiveFrontSnapshot);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaFactionFrontDeltaBroadcast>(OnClientReceiveFrontDelta);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaEliteBossSnapshotBroadcast>(OnClientReceiveBossSnapshot);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaMultiMarketSnapshotBroadcast>(OnClientReceiveMultiMarket);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaMarketSnapshotBroadcast>(OnClientReceiveMarket);
            }

            _registered = false;
        }

        /// <summary>
        /// Both RequestId and RegionKey are ignored: every refresh returns the full bundle to the
        /// sender.
        /// </summary>
        private void OnServerReceiveRefreshCommand(
            NetworkConnection connection,
            IxdeZaRegionalRefreshCommandBroadcast broadcast,
            Channel channel)
        {
            if (_serverSession == null || connection == null)
            {
                return;
            }

            BroadcastRegionalSnapshotBundle(connection);
        }

        /// <summary>
        /// These eight handlers pass each message straight to the current cache, which decides how
        /// to merge it and which events to raise.
        /// </summary>
        private void OnClientReceiveBundle(IxdeZaRegionalSnapshotBundleBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyBundle(broadcast);
        }

        private void OnClientReceiveWagonSnapshot(IxdeZaEscortWagonSnapshotBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyEscortWagonSnapshot(broadcast);
        }

        private void OnClientReceiveWagonDelta(IxdeZaEscortWagonDeltaBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyEscortWagonDelta(broadcast);
        }

        private void OnClientReceiveFrontSnapshot(IxdeZaFactionFrontSnapshotBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyFactionFrontSnapshot(broadcast);
        }

        private void OnClientReceiveFrontDelta(IxdeZaFactionFrontDeltaBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyFactionFrontDelta(broadcast);
        }

        private void OnClientReceiveBossSnapshot(IxdeZaEliteBossSnapshotBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyEliteBossSnapshot(broadcast);
        }

        private void OnClientReceiveMultiMarket(IxdeZaMultiMarketSnapshotBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyMultiMarketSnapshot(broadcast);
        }

        private void OnClientReceiveMarket(IxdeZaMarketSnapshotBroadcast broadcast, Channel channel)
        {
            _clientCache.ApplyMarketSnapshot(broadcast);
        }

        /// <summary>
        /// Throws when the manager or ClientManager is missing or the client has not started.
        /// </summary>
        private void EnsureClientStarted()
        {
            if (_networkManager == null || _networkManager.ClientManager == null || !_networkManager.ClientManager.Started)
            {
                throw new InvalidOperationException("FishNet ClientManager is not running or available.");
            }
        }
    }
}
