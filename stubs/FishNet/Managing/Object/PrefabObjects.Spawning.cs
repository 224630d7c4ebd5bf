// Stand-in for FishNet.Managing.Object.PrefabObjects: a spawnable prefab by its id (its index).
using FishNet.Object;

namespace FishNet.Managing.Object
{
    public abstract partial class PrefabObjects
    {
        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < Prefabs.Count ? Prefabs[id] : null;
    }
}
