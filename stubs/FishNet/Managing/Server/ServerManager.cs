// Stand-in for FishNet.Managing.Server.ServerManager: starts the server through the transport,
// keeps the connected clients, authenticates them through the Authenticator, receives client
// broadcasts and sends broadcasts to one client or to all, and spawns network objects.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed partial class ServerManager
    {
        private readonly Dictionary<uint, BroadcastHandlerList> _handlers = new Dictionary<uint, BroadcastHandlerList>();
        private readonly Writer _writer = new Writer();
        private Authenticator _authenticator;
        /// <summary>
        /// Object ids here come from a counter that only grows, so an id freed by Despawn is never
        /// handed out again; FishNet takes ids from a cache of free ids and reuses them after
        /// despawn.
        /// </summary>
        private int _nextObjectId;

        internal ServerManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager { get; }

        public bool Started { get; private set; }

        /// <summary>Connected clients by ClientId, authenticated or not.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>Whether the server starts by itself in a batch-mode player (true unless set).</summary>
        internal bool StartOnHeadless { get; private set; } = true;

        public void SetStartOnHeadless(bool value) => StartOnHeadless = value;

        public bool StartConnection()
        {
            NetworkManager.InitializeAuthenticator();
            return Started || NetworkManager.TransportManager.Transport.StartServer();
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            uint key = BroadcastKeys.Of<T>();
            if (!_handlers.TryGetValue(key, out BroadcastHandlerList list))
            {
                list = BroadcastHandlerList.For<T>();
                _handlers.Add(key, list);
            }
            list.Add(handler, requireAuthentication, (connection, message, channel) => handler(connection, (T)message, channel));
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            uint key = BroadcastKeys.Of<T>();
            if (handler == null || !_handlers.TryGetValue(key, out BroadcastHandlerList list)) return;
            list.Remove(handler);
            if (list.IsEmpty) _handlers.Remove(key);
        }

        /// <summary>Sends to one client; with requireAuthentication, only if it is authenticated.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthentication = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            if (!CanSend() || connection == null || !connection.IsActive || (requireAuthentication && !connection.IsAuthenticated)) return;
            ArraySegment<byte> packet = Pack(message);
            NetworkManager.TransportManager.Transport.SendToClient(connection.ClientId, channel, packet);
        }

        /// <summary>Sends to every client; with requireAuthentication, to the authenticated ones.</summary>
        public void Broadcast<T>(T message, bool requireAuthentication = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            if (!CanSend()) return;
            ArraySegment<byte> packet = Pack(message);
            Transport transport = NetworkManager.TransportManager.Transport;
            foreach (NetworkConnection connection in Clients.Values)
            {
                if (connection.IsActive && (!requireAuthentication || connection.IsAuthenticated))
                {
                    transport.SendToClient(connection.ClientId, channel, packet);
                }
            }
        }

        /// <summary>
        /// Spawns the object on this server, owned by ownerConnection when given: it gets an object
        /// id and its NetworkBehaviours are started as server, and as client too when this
        /// NetworkManager also runs the client (host).
        /// </summary>
        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!Started)
            {
                Debug.LogWarning($"Cannot spawn {networkObject.name} because the server is not active.");
                return;
            }
            if (networkObject.IsSpawned) return;
            networkObject.SetSpawned(NetworkManager, _nextObjectId++, ownerConnection ?? NetworkConnection.Empty);
            NetworkBehaviour[] behaviours = networkObject.GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartServer();
            Spawned[networkObject.ObjectId] = networkObject;
            SendSpawn(networkObject, null);
            if (NetworkManager.IsClientStarted)
            {
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartClient();
            }
        }

        /// <summary>Despawns the object and destroys it.</summary>
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) return;
            if (Spawned.Remove(networkObject.ObjectId) && Started) SendDespawn(networkObject);
            networkObject.SetDespawned();
            // This stub always destroys the despawned object, while FishNet can instead return it
            // to its object pool, depending on the despawn type.
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        internal void SetAuthenticator(Authenticator authenticator)
        {
            _authenticator = authenticator;
            authenticator.OnAuthenticationResult += OnAuthenticationResult;
        }

        internal void Kick(NetworkConnection connection)
        {
            if (connection.IsActive) NetworkManager.TransportManager.Transport.StopConnection(connection.ClientId);
        }

        internal void OnTransportServerState(LocalConnectionState state)
        {
            Started = state == LocalConnectionState.Started;
            if (state == LocalConnectionState.Stopped)
            {
                foreach (int clientId in new List<int>(Clients.Keys)) OnTransportRemoteState(clientId, RemoteConnectionState.Stopped);
            }
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(state));
        }

        internal void OnTransportRemoteState(int clientId, RemoteConnectionState state)
        {
            var args = new RemoteConnectionStateArgs(state, clientId);
            if (state == RemoteConnectionState.Started)
            {
                var connection = new NetworkConnection(NetworkManager, clientId, true) { IsActive = true };
                Clients[clientId] = connection;
                OnRemoteConnectionState?.Invoke(connection, args);
                // Without an authenticator every client is let in as it connects.
                if (_authenticator == null) Authenticate(connection);
                return;
            }
            if (!Clients.TryGetValue(clientId, out NetworkConnection stopped)) return;
            stopped.IsActive = false;
            try
            {
                OnRemoteConnectionState?.Invoke(stopped, args);
            }
            finally
            {
                Clients.Remove(clientId);
            }
        }

        /// <summary>
        /// Clients send broadcasts only. A malformed packet, or a broadcast that needs
        /// authentication from a client that has none, gets the client kicked.
        /// </summary>
        internal void OnTransportData(int clientId, ArraySegment<byte> packet, Channel channel)
        {
            if (!Clients.TryGetValue(clientId, out NetworkConnection connection) || !connection.IsActive) return;
            if (packet.Count >= 5 && packet[0] == (byte)PacketId.Rpc)
            {
                OnRpc(connection, packet);
                return;
            }
            if (packet.Count < 5 || packet[0] != (byte)PacketId.Broadcast)
            {
                Kick(connection);
                return;
            }
            uint key = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(1, 4));
            if (!_handlers.TryGetValue(key, out BroadcastHandlerList list)) return;
            if (!connection.IsAuthenticated && list.RequiresAuthentication)
            {
                Kick(connection);
                return;
            }
            object message;
            try
            {
                message = list.Decode(new Reader(packet.Slice(5)));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Client {clientId} sent a broadcast that could not be read and was kicked: {exception.Message}");
                Kick(connection);
                return;
            }
            list.Invoke(connection, message, channel);
        }

        internal void Stop()
        {
            if (Started) NetworkManager.TransportManager.Transport.StopServer();
        }

        private void OnAuthenticationResult(NetworkConnection connection, bool passed)
        {
            if (connection == null || !connection.IsActive) return;
            if (passed) Authenticate(connection);
            else Kick(connection);
        }

        private void Authenticate(NetworkConnection connection)
        {
            if (connection.IsAuthenticated) return;
            connection.IsAuthenticated = true;
            _writer.Reset();
            _writer.WriteUInt8Unpacked((byte)PacketId.Authenticated);
            _writer.WriteInt32(connection.ClientId);
            NetworkManager.TransportManager.Transport.SendToClient(connection.ClientId, Channel.Reliable, _writer.GetArraySegment());
            SendSpawnedObjects(connection);
        }

        private bool CanSend()
        {
            if (Started) return true;
            Debug.LogWarning("Cannot send a broadcast to clients because the server is not active.");
            return false;
        }

        private ArraySegment<byte> Pack<T>(T message)
        {
            _writer.Reset();
            _writer.WriteUInt8Unpacked((byte)PacketId.Broadcast);
            _writer.WriteUInt32Unpacked(BroadcastKeys.Of<T>());
            _writer.Write(message);
            return _writer.GetArraySegment();
        }
    }
}
