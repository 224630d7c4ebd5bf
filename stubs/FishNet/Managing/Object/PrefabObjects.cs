// Stand-in for FishNet.Managing.Object.PrefabObjects: the list of prefabs a NetworkManager may spawn.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing.Object
{
    public abstract partial class PrefabObjects : ScriptableObject
    {
        protected readonly List<NetworkObject> Prefabs = new List<NetworkObject>();
    }
}
