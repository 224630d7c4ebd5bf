// Stand-in for FishNet.Object.NetworkBehaviour: a script on a network object, started as server
// and as client when the object is spawned. Its RPC methods are routed as FishNet's code generator
// would have them (Object/RpcRouter.cs).
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : _networkObject = GetComponentInParent<NetworkObject>();

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : null;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;

        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;

        public int OwnerId => Owner.ClientId;

        /// <summary>True on the client whose connection owns the object.</summary>
        public bool IsOwner
        {
            get
            {
                NetworkManager manager = NetworkManager;
                if (!IsSpawned || manager == null || !manager.IsClientStarted || !Owner.IsValid) return false;
                NetworkConnection local = manager.ClientManager.Connection;
                return local != null && local.IsAuthenticated && local.ClientId == Owner.ClientId;
            }
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }
    }
}
