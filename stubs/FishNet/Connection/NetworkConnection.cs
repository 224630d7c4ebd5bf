// Stand-in for FishNet.Connection.NetworkConnection: one client's connection. On the server there
// is one per connected client; on a client, ClientManager.Connection is its own connection to the
// server, told its ClientId when the server authenticates it.
using FishNet.Managing;

namespace FishNet.Connection
{
    public partial class NetworkConnection
    {
        /// <summary>The connection of an object that no client owns.</summary>
        internal static readonly NetworkConnection Empty = new NetworkConnection(null, -1, false);

        private readonly bool _asServer;

        internal NetworkConnection(NetworkManager networkManager, int clientId, bool asServer)
        {
            NetworkManager = networkManager;
            ClientId = clientId;
            _asServer = asServer;
        }

        public NetworkManager NetworkManager { get; }

        public int ClientId { get; internal set; }

        public bool IsValid => ClientId >= 0;

        public bool IsActive { get; internal set; }

        public bool IsAuthenticated { get; internal set; }

        /// <summary>
        /// On the server, kicks this client; on a client, leaves the server. Either way the
        /// transport sends its disconnect notice, so the other side learns of it at once.
        /// </summary>
        public void Disconnect(bool immediately)
        {
            if (!IsActive || NetworkManager == null) return;
            if (_asServer) NetworkManager.ServerManager.Kick(this);
            else NetworkManager.ClientManager.StopConnection();
        }

        public override string ToString() => $"Id [{ClientId}]";
    }
}
