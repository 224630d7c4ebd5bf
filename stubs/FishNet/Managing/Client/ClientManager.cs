// Stand-in for FishNet.Managing.Client.ClientManager: connects this client to a server through the
// transport, reports its connection state, sends broadcasts to the server and hands the server's
// broadcasts to the registered handlers, or, for a type selected for raw delivery, to a
// RawBroadcastRegistration as the bytes that arrived.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed partial class ClientManager
    {
        private readonly Dictionary<uint, BroadcastHandlerList> _handlers = new Dictionary<uint, BroadcastHandlerList>();
        private readonly Dictionary<uint, RawBroadcastRegistration> _rawRegistrations = new Dictionary<uint, RawBroadcastRegistration>();
        private readonly Writer _writer = new Writer();

        internal ClientManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager { get; }

        public bool Started { get; private set; }

        /// <summary>This client's connection to the server; a new one for each connection made.</summary>
        public NetworkConnection Connection { get; private set; }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        /// <summary>Connects to the address and port set on the transport.</summary>
        public bool StartConnection()
        {
            NetworkManager.InitializeAuthenticator();
            return NetworkManager.TransportManager.Transport.StartClient();
        }

        public bool StartConnection(string address, ushort port)
        {
            Transport transport = NetworkManager.TransportManager.Transport;
            transport.SetClientAddress(address);
            transport.SetPort(port);
            return StartConnection();
        }

        public bool StopConnection()
        {
            NetworkManager.TransportManager.Transport.StopClient();
            // Always reports true in this stub; in FishNet the result comes from the transport's
            // stop call.
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            uint key = BroadcastKeys.Of<T>();
            if (!_handlers.TryGetValue(key, out BroadcastHandlerList list))
            {
                list = BroadcastHandlerList.For<T>();
                _handlers.Add(key, list);
            }
            list.Add(handler, false, (connection, message, channel) => handler((T)message, channel));
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            uint key = BroadcastKeys.Of<T>();
            if (handler == null || !_handlers.TryGetValue(key, out BroadcastHandlerList list)) return;
            list.Remove(handler);
            if (list.IsEmpty) _handlers.Remove(key);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot send a broadcast to the server because the client is not active.");
                return;
            }
            _writer.Reset();
            _writer.WriteUInt8Unpacked((byte)PacketId.Broadcast);
            _writer.WriteUInt32Unpacked(BroadcastKeys.Of<T>());
            _writer.Write(message);
            NetworkManager.TransportManager.Transport.SendToServer(channel, _writer.GetArraySegment());
        }

        /// <summary>
        /// Selects broadcasts of type T for raw delivery to the registration; one registration per
        /// type, and each registration selects once.
        /// </summary>
        public bool TrySelectRawBroadcast<T>(RawBroadcastRegistration registration) where T : struct, IBroadcast
        {
            if (registration == null || !ReferenceEquals(registration.Manager, this) || registration.Selected || registration.Snapshot == null) return false;
            uint key = BroadcastKeys.Of<T>();
            if (_rawRegistrations.ContainsKey(key)) return false;
            registration.Key = key;
            registration.Selected = true;
            _rawRegistrations.Add(key, registration);
            return true;
        }

        /// <summary>
        /// Starts delivery to a selected registration for the current connection, once that
        /// connection is authenticated. Deliveries stop when the connection is replaced.
        /// </summary>
        public bool TryActivateRawBroadcast(RawBroadcastRegistration registration, NetworkConnection connection)
        {
            if (registration == null || !ReferenceEquals(registration.Manager, this) || !registration.Selected || !Started ||
                connection == null || !ReferenceEquals(connection, Connection) || !connection.IsActive || !connection.IsAuthenticated)
            {
                return false;
            }
            registration.Connection = connection;
            return true;
        }

        /// <summary>
        /// Ends raw delivery to the registration. While a delivery to it is running this answers
        /// Busy and the unregistering completes when that delivery returns.
        /// </summary>
        public RawCloseStatus RequestUnregisterRawBroadcast(RawBroadcastRegistration registration)
        {
            if (registration == null || !ReferenceEquals(registration.Manager, this)) return RawCloseStatus.Rejected;
            if (registration.Delivering)
            {
                registration.UnregisterRequested = true;
                return RawCloseStatus.Busy;
            }
            Unselect(registration);
            return RawCloseStatus.Success;
        }

        internal void OnTransportClientState(LocalConnectionState state)
        {
            if (state == LocalConnectionState.Started)
            {
                Connection = new NetworkConnection(NetworkManager, -1, false) { IsActive = true };
                Started = true;
            }
            else
            {
                Started = false;
                if (Connection != null && state == LocalConnectionState.Stopped)
                {
                    DespawnAll();
                    Connection.IsActive = false;
                    Connection.IsAuthenticated = false;
                }
            }
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state));
        }

        internal void OnTransportData(ArraySegment<byte> packet, Channel channel)
        {
            if (!Started || packet.Count < 1) return;
            try
            {
                if (packet[0] == (byte)PacketId.Authenticated)
                {
                    Connection.ClientId = new Reader(packet.Slice(1)).ReadInt32();
                    Connection.IsAuthenticated = true;
                    return;
                }
                if (TryHandleObjectPacket(packet)) return;
                if (packet[0] != (byte)PacketId.Broadcast || packet.Count < 5) return;
                uint key = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(1, 4));
                ArraySegment<byte> body = packet.Slice(5);
                if (_rawRegistrations.TryGetValue(key, out RawBroadcastRegistration registration)) DeliverRaw(registration, body, channel);
                if (_handlers.TryGetValue(key, out BroadcastHandlerList list))
                {
                    object message = list.Decode(new Reader(body));
                    list.Invoke(Connection, message, channel);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"A broadcast from the server could not be read: {exception.Message}");
            }
        }

        internal void Stop()
        {
            if (Started) NetworkManager.TransportManager.Transport.StopClient();
        }

        /// <summary>Copies the payload into the registration's buffer and hands it to its receiver.</summary>
        private void DeliverRaw(RawBroadcastRegistration registration, ArraySegment<byte> body, Channel channel)
        {
            if (registration.Delivering || registration.Snapshot == null || !ReferenceEquals(registration.Connection, Connection) ||
                body.Count > registration.Capacity)
            {
                return;
            }
            body.AsSpan().CopyTo(registration.Snapshot);
            registration.Delivering = true;
            try
            {
                registration.Receiver.Receive(registration, this, Connection, channel, new ArraySegment<byte>(registration.Snapshot, 0, body.Count));
            }
            finally
            {
                registration.Delivering = false;
                if (registration.UnregisterRequested) Unselect(registration);
            }
        }

        private void Unselect(RawBroadcastRegistration registration)
        {
            if (registration.Selected && _rawRegistrations.TryGetValue(registration.Key, out RawBroadcastRegistration selected) &&
                ReferenceEquals(selected, registration))
            {
                _rawRegistrations.Remove(registration.Key);
            }
            registration.Selected = false;
            registration.UnregisterRequested = false;
            registration.Connection = null;
        }
    }
}
