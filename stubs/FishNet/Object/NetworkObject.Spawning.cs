// Stand-in for FishNet.Object.NetworkObject: the prefab a network object was made from, by its index
// among the NetworkManager's spawnable prefabs, so that a client makes the same object when the
// server spawns it. An instance keeps its prefab's id, as a serialized field is copied.
using UnityEngine;

namespace FishNet.Object
{
    public sealed partial class NetworkObject
    {
        [SerializeField] private int _prefabId = -1;

        public int PrefabId
        {
            get => _prefabId;
            internal set => _prefabId = value;
        }
    }
}
