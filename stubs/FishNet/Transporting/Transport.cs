// Stand-in for FishNet.Transporting.Transport: the component that carries packets between the
// server and its clients. The NetworkManager's managers drive it; it reports connection changes
// and received packets back to them while they pump it (IterateIncoming).
using System;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting
{
    public abstract partial class Transport : MonoBehaviour
    {
        internal NetworkManager NetworkManager { get; set; }

        public abstract void SetPort(ushort port);

        public abstract void SetClientAddress(string address);

        public abstract void SetServerBindAddress(string address, IPAddressType addressType);

        internal abstract bool StartServer();

        internal abstract void StopServer();

        internal abstract bool StartClient();

        internal abstract void StopClient();

        internal abstract void SendToServer(Channel channel, ArraySegment<byte> packet);

        internal abstract void SendToClient(int clientId, Channel channel, ArraySegment<byte> packet);

        /// <summary>Disconnects one client from the server.</summary>
        internal abstract void StopConnection(int clientId);

        internal abstract void IterateIncoming();

        protected void ReportServerState(LocalConnectionState state) => NetworkManager?.ServerManager.OnTransportServerState(state);

        protected void ReportRemoteState(int clientId, RemoteConnectionState state) => NetworkManager?.ServerManager.OnTransportRemoteState(clientId, state);

        protected void ReportServerData(int clientId, ArraySegment<byte> packet, Channel channel) => NetworkManager?.ServerManager.OnTransportData(clientId, packet, channel);

        protected void ReportClientState(LocalConnectionState state) => NetworkManager?.ClientManager.OnTransportClientState(state);

        protected void ReportClientData(ArraySegment<byte> packet, Channel channel) => NetworkManager?.ClientManager.OnTransportData(packet, channel);
    }
}
