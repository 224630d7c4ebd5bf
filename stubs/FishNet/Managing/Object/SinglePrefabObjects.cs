// Stand-in for FishNet.Managing.Object.SinglePrefabObjects: a plain list of spawnable prefabs.
using FishNet.Object;

namespace FishNet.Managing.Object
{
    public partial class SinglePrefabObjects : PrefabObjects
    {
        /// <summary>
        /// initializeAdded is ignored in this stub, while FishNet uses it to initialize the prefab
        /// it adds.
        /// </summary>
        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null || (checkForDuplicates && Prefabs.Contains(networkObject))) return;
            networkObject.PrefabId = Prefabs.Count;
            Prefabs.Add(networkObject);
        }
    }
}
