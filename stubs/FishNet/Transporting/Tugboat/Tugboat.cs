// Stand-in for FishNet.Transporting.Tugboat.Tugboat: the UDP transport, handing on to LiteNetLib.
// The server listens on the port set (on every IPv4 address, or on the bind address set); the
// client connects to the client address and port set, and to nothing until an address is set. Reliable traffic goes reliable-ordered,
// unreliable traffic unreliable. LiteNetLib's events are raised while the NetworkManager pumps
// the transport, on the main thread.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using UnityEngine;

namespace FishNet.Transporting.Tugboat
{
    [DisallowMultipleComponent]
    public partial class Tugboat : Transport
    {
        [SerializeField] private ushort _port = 7770;
        [SerializeField] private string _clientAddress = string.Empty;
        [SerializeField] private string _ipv4BindAddress = string.Empty;
        [SerializeField] private string _ipv6BindAddress = string.Empty;

        private readonly Dictionary<int, NetPeer> _clients = new Dictionary<int, NetPeer>();
        private NetManager _server;
        private NetManager _client;
        private NetPeer _serverPeer;
        private bool _clientDropped;
        private bool _polling;

        public override void SetPort(ushort port) => _port = port;

        public override void SetClientAddress(string address) => _clientAddress = address;

        public override void SetServerBindAddress(string address, IPAddressType addressType)
        {
            if (addressType == IPAddressType.IPv4) _ipv4BindAddress = address ?? string.Empty;
            else _ipv6BindAddress = address ?? string.Empty;
        }

        internal override bool StartServer()
        {
            if (_server != null) return false;
            var listener = new EventBasedNetListener();
            // Every connection request is accepted here, with no client limit checked, unlike
            // FishNet's Tugboat, which rejects requests once its maximum client count is reached.
            listener.ConnectionRequestEvent += request => request.Accept();
            listener.PeerConnectedEvent += peer =>
            {
                _clients[peer.Id] = peer;
                ReportRemoteState(peer.Id, RemoteConnectionState.Started);
            };
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                if (_clients.Remove(peer.Id)) ReportRemoteState(peer.Id, RemoteConnectionState.Stopped);
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                try
                {
                    if (_clients.ContainsKey(peer.Id)) ReportServerData(peer.Id, reader.GetRemainingBytesSegment(), ToChannel(method));
                }
                finally
                {
                    reader.Recycle();
                }
            };
            bool ipv6 = _ipv6BindAddress.Length != 0;
            var server = new NetManager(listener) { IPv6Enabled = ipv6 };
            ReportServerState(LocalConnectionState.Starting);
            bool started;
            try
            {
                started = server.Start(
                    _ipv4BindAddress.Length == 0 ? IPAddress.Any : Resolve(_ipv4BindAddress, AddressFamily.InterNetwork),
                    ipv6 ? Resolve(_ipv6BindAddress, AddressFamily.InterNetworkV6) : IPAddress.IPv6Any,
                    _port);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Tugboat could not start the server: {exception.Message}");
                started = false;
            }
            if (!started)
            {
                server.Stop();
                ReportServerState(LocalConnectionState.Stopped);
                return false;
            }
            _server = server;
            ReportServerState(LocalConnectionState.Started);
            return true;
        }

        internal override void StopServer()
        {
            if (_server == null) return;
            NetManager server = _server;
            _server = null;
            ReportServerState(LocalConnectionState.Stopping);
            server.Stop(true);
            _clients.Clear();
            ReportServerState(LocalConnectionState.Stopped);
        }

        internal override bool StartClient()
        {
            if (_client != null) return false;
            if (string.IsNullOrWhiteSpace(_clientAddress))
            {
                Debug.LogWarning("Tugboat has no client address to connect to.");
                return false;
            }
            var listener = new EventBasedNetListener();
            listener.PeerConnectedEvent += peer =>
            {
                if (ReferenceEquals(peer, _serverPeer)) ReportClientState(LocalConnectionState.Started);
            };
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                if (ReferenceEquals(peer, _serverPeer)) _clientDropped = true;
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                try
                {
                    if (ReferenceEquals(peer, _serverPeer)) ReportClientData(reader.GetRemainingBytesSegment(), ToChannel(method));
                }
                finally
                {
                    reader.Recycle();
                }
            };
            var client = new NetManager(listener) { IPv6Enabled = IPAddress.TryParse(_clientAddress, out IPAddress parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6 };
            if (!client.Start()) return false;
            ReportClientState(LocalConnectionState.Starting);
            try
            {
                _client = client;
                _clientDropped = false;
                _serverPeer = client.Connect(_clientAddress, _port, string.Empty);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Tugboat could not connect to {_clientAddress}:{_port}: {exception.Message}");
                _serverPeer = null;
            }
            if (_serverPeer == null)
            {
                StopClient();
                return false;
            }
            return true;
        }

        internal override void StopClient()
        {
            if (_client == null) return;
            // Asked from a handler while the client's events are being raised: stop once they are.
            if (_polling)
            {
                _clientDropped = true;
                return;
            }
            NetManager client = _client;
            _client = null;
            _serverPeer = null;
            _clientDropped = false;
            ReportClientState(LocalConnectionState.Stopping);
            client.Stop(true);
            ReportClientState(LocalConnectionState.Stopped);
        }

        internal override void SendToServer(Channel channel, ArraySegment<byte> packet)
        {
            if (_serverPeer != null && _serverPeer.ConnectionState == ConnectionState.Connected) Send(_serverPeer, channel, packet);
        }

        internal override void SendToClient(int clientId, Channel channel, ArraySegment<byte> packet)
        {
            if (_clients.TryGetValue(clientId, out NetPeer peer)) Send(peer, channel, packet);
        }

        internal override void StopConnection(int clientId)
        {
            if (_server != null && _clients.TryGetValue(clientId, out NetPeer peer)) _server.DisconnectPeer(peer);
        }

        internal override void IterateIncoming()
        {
            _polling = true;
            try
            {
                _server?.PollEvents();
                _client?.PollEvents();
            }
            finally
            {
                _polling = false;
            }
            if (_clientDropped) StopClient();
        }

        private void OnDestroy()
        {
            StopClient();
            StopServer();
        }

        /// <summary>An unreliable packet too large for one datagram goes reliably instead.</summary>
        private static void Send(NetPeer peer, Channel channel, ArraySegment<byte> packet)
        {
            DeliveryMethod method = channel == Channel.Unreliable && packet.Count <= peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable)
                ? DeliveryMethod.Unreliable
                : DeliveryMethod.ReliableOrdered;
            peer.Send(packet.Array, packet.Offset, packet.Count, method);
        }

        private static Channel ToChannel(DeliveryMethod method) =>
            method == DeliveryMethod.Unreliable ? Channel.Unreliable : Channel.Reliable;

        private static IPAddress Resolve(string address, AddressFamily family)
        {
            if (IPAddress.TryParse(address, out IPAddress parsed)) return parsed;
            foreach (IPAddress candidate in Dns.GetHostAddresses(address))
            {
                if (candidate.AddressFamily == family) return candidate;
            }
            throw new ArgumentException($"No {family} address found for {address}.", nameof(address));
        }
    }
}
