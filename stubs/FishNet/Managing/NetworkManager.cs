// Stand-in for FishNet.Managing.NetworkManager: the component that holds the server, client, time
// and transport managers of one network peer. Each frame it pumps the transport, so connection
// events and broadcasts are handled on the main thread, in Update. It initializes the
// Authenticator on its object once, and in a batch-mode player it starts the server itself unless
// ServerManager.SetStartOnHeadless(false) was called before its Start.
using FishNet.Authenticating;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    [DisallowMultipleComponent]
    public sealed partial class NetworkManager : MonoBehaviour
    {
        private ServerManager _serverManager;
        private ClientManager _clientManager;
        private TimeManager _timeManager;
        private TransportManager _transportManager;
        private Authenticator _authenticator;

        public ServerManager ServerManager => _serverManager ??= new ServerManager(this);

        public ClientManager ClientManager => _clientManager ??= new ClientManager(this);

        public TimeManager TimeManager => _timeManager ??= new TimeManager();

        public TransportManager TransportManager => _transportManager ??= new TransportManager(this);

        public PrefabObjects SpawnablePrefabs { get; set; }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        /// <summary>Initializes the Authenticator on this object once it is there.</summary>
        internal void InitializeAuthenticator()
        {
            if (_authenticator != null) return;
            _authenticator = GetComponent<Authenticator>();
            if (_authenticator == null) return;
            ServerManager.SetAuthenticator(_authenticator);
            if (!_authenticator.Initialized) _authenticator.InitializeOnce(this);
        }

        private void Awake()
        {
            RpcRouter.Install();
            InitializeAuthenticator();
        }

        private void Start()
        {
            if (Application.isBatchMode && ServerManager.StartOnHeadless && !IsServerStarted) ServerManager.StartConnection();
        }

        private void Update()
        {
            TransportManager.IterateIncoming();
        }

        private void OnDestroy()
        {
            ClientManager.Stop();
            ServerManager.Stop();
        }
    }
}
