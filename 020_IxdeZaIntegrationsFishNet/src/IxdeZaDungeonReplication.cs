/*
 * Connects dungeon state to FishNet on both the server and the client. On the server,
 * InitializeServer builds a session over the dungeon and encounter authorities.
 * PublishServerAuthorityStep then pushes per-instance deltas either to a party or to all
 * authenticated clients. On the client, InitializeClient creates a cache and relays its state and
 * lifecycle events. Broadcast handlers registered in OnEnable feed received snapshots and deltas
 * into that cache. Awake finds the NetworkManager, on this object or elsewhere in the scene,
 * before OnEnable registers the handlers.
 */
using System;
using FishNet;
using FishNet.Managing;
using FishNet.Broadcast;
using UnityEngine;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Boundary adapter that registers FishNet RPCs/broadcasts for dungeon state
    /// and routes them to runtime services. FishNet never becomes core authority.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaDungeonReplication : MonoBehaviour
    {
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZaDungeonServerSession _serverSession;
        private IxdeZaDungeonClientCache _clientCache;
        private Func<uint> _getCurrentTick;
        /// <summary>
        /// Optional resolver from a dungeon entity to its connection. When it is set, deltas go
        /// only to party members through the server session.
        /// </summary>
        private Func<IxdeZa.Core.Kernel.EntityId, global::FishNet.Connection.NetworkConnection> _connectionLookup;

        public IxdeZaDungeonServerSession ServerSession => _serverSession;
        public IxdeZaDungeonClientCache ClientCache => _clientCache;

        public event Action<IxdeZaDungeonInstanceWire> DungeonStateChanged;
        public event Action<DungeonLifecycle> LifecycleChanged;

        public void InitializeServer(
            DungeonAuthority dungeonAuthority,
            DungeonEncounterAuthority encounterAuthority,
            IxdeZaFishNetAuthenticator authenticator,
            Func<uint> getCurrentTick = null,
            Func<IxdeZa.Core.Kernel.EntityId, global::FishNet.Connection.NetworkConnection> connectionLookup = null)
        {
            _serverSession = new IxdeZaDungeonServerSession(dungeonAuthority, encounterAuthority);
            _authenticator = authenticator;
            // The default tick source reads FishNet's TimeManager and yields 0 until the manager
            // and its TimeManager exist.
            _getCurrentTick = getCurrentTick ?? (() => _networkManager != null && _networkManager.TimeManager != null
                ? _networkManager.TimeManager.Tick
                : 0u);
            _connectionLookup = connectionLookup;
        }

        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            _authenticator = authenticator;
            _clientCache = new IxdeZaDungeonClientCache();
            // Only the state and lifecycle events are re-exposed here; boss health and countdown
            // events stay on ClientCache. Calling InitializeClient again replaces the cache, so
            // handlers attached directly to the old ClientCache stop receiving updates.
            _clientCache.DungeonStateChanged += broadcast => DungeonStateChanged?.Invoke(broadcast);
            _clientCache.LifecycleChanged += lifecycle => LifecycleChanged?.Invoke(lifecycle);
        }

        public void PublishServerAuthorityStep(uint currentTick)
        {
            // Does nothing until InitializeServer has run and a NetworkManager with a
            // ServerManager is present.
            if (_serverSession == null || _networkManager == null || _networkManager.ServerManager == null)
            {
                return;
            }

            foreach (var instance in _serverSession.DungeonAuthority.ActiveInstances)
            {
                // Only instances for which the session reports a delta at currentTick produce
                // traffic; other instances send nothing this step.
                if (_serverSession.CheckInstanceDelta(instance.InstanceId, currentTick, out var delta))
                {
                    if (_connectionLookup != null)
                    {
                        _serverSession.BroadcastToParty(
                            instance.InstanceId,
                            _networkManager,
                            _connectionLookup,
                            delta);
                    }
                    else
                    {
                        // Without a lookup the delta goes to every client over the reliable
                        // channel. The second argument limits delivery to authenticated
                        // connections.
                        _networkManager.ServerManager.Broadcast(
                            delta,
                            true,
                            global::FishNet.Transporting.Channel.Reliable);
                    }
                }
            }
        }

        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
            if (_networkManager == null)
            {
                // Falls back to a scene-wide search when no NetworkManager sits on this
                // GameObject.
                _networkManager = FindAnyObjectByType<NetworkManager>();
            }
        }

        private void OnEnable()
        {
            // Registration follows the enable state. Disabling the component stops client updates,
            // and re-enabling it restores them.
            RegisterBroadcasts();
        }

        private void OnDisable()
        {
            UnregisterBroadcasts();
        }

        private void RegisterBroadcasts()
        {
            if (_networkManager == null)
            {
                return;
            }

            // Client receiving dungeon state broadcasts from the server
            if (_networkManager.ClientManager != null)
            {
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaDungeonSnapshotBroadcast>(OnClientSnapshotReceived);
                _networkManager.ClientManager.RegisterBroadcast<IxdeZaDungeonDeltaBroadcast>(OnClientDeltaReceived);
            }
        }

        private void UnregisterBroadcasts()
        {
            if (_networkManager == null)
            {
                return;
            }

            if (_networkManager.ClientManager != null)
            {
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaDungeonSnapshotBroadcast>(OnClientSnapshotReceived);
                _networkManager.ClientManager.UnregisterBroadcast<IxdeZaDungeonDeltaBroadcast>(OnClientDeltaReceived);
            }
        }

        private void OnClientSnapshotReceived(
            IxdeZaDungeonSnapshotBroadcast broadcast,
            global::FishNet.Transporting.Channel channel)
        {
            // Broadcasts that arrive before InitializeClient are dropped, because there is no
            // cache to apply them to.
            if (_clientCache != null)
            {
                _clientCache.ApplySnapshot(broadcast);
            }
        }

        private void OnClientDeltaReceived(
            IxdeZaDungeonDeltaBroadcast broadcast,
            global::FishNet.Transporting.Channel channel)
        {
            if (_clientCache != null)
            {
                _clientCache.ApplyDelta(broadcast);
            }
        }
    }
}
