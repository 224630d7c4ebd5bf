// Stand-in for FishNet.Object.NetworkObject: marks a GameObject as a network object. The server
// spawns it (ServerManager.Spawn), giving it an object id and an owner, and sends it to its clients,
// which make their own copy from the same spawnable prefab (ClientManager.Objects.cs); on a host the
// server's object is the host client's object too.
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    [DisallowMultipleComponent]
    public sealed partial class NetworkObject : MonoBehaviour
    {
        [SerializeField] private bool _isSpawnable = true;

        public bool IsSpawned { get; private set; }

        public int ObjectId { get; private set; } = -1;

        public NetworkConnection Owner { get; private set; } = NetworkConnection.Empty;

        public int OwnerId => Owner.ClientId;

        public NetworkManager NetworkManager { get; private set; }

        public bool GetIsSpawnable() => _isSpawnable;

        internal void SetSpawned(NetworkManager networkManager, int objectId, NetworkConnection owner)
        {
            NetworkManager = networkManager;
            ObjectId = objectId;
            Owner = owner;
            IsSpawned = true;
        }

        internal void SetDespawned()
        {
            IsSpawned = false;
            Owner = NetworkConnection.Empty;
        }
    }
}
