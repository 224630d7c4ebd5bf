// Stand-in for FishNet.Managing.Transporting.TransportManager: finds the Transport on the
// NetworkManager's object (adding a Tugboat when there is none) and pumps it once a frame.
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;

namespace FishNet.Managing.Transporting
{
    public sealed partial class TransportManager
    {
        private readonly NetworkManager _networkManager;
        private Transport _transport;

        internal TransportManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        public Transport Transport
        {
            get
            {
                if (_transport == null)
                {
                    _transport = _networkManager.GetComponent<Transport>();
                    if (_transport == null) _transport = _networkManager.gameObject.AddComponent<Tugboat>();
                    _transport.NetworkManager = _networkManager;
                }
                return _transport;
            }
        }

        internal void IterateIncoming()
        {
            if (_transport != null) _transport.IterateIncoming();
        }
    }
}
