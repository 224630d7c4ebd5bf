// Stand-in for FishNet.Authenticating.Authenticator: the component on the NetworkManager's object
// that decides whether a connected client is let in. The NetworkManager initializes it once; the
// ServerManager treats a connection as authenticated when OnAuthenticationResult reports it passed,
// and kicks it when it failed.
using System;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Authenticating
{
    public abstract partial class Authenticator : MonoBehaviour
    {
        public bool Initialized { get; private set; }

        public NetworkManager NetworkManager { get; private set; }

        public abstract event Action<NetworkConnection, bool> OnAuthenticationResult;

        public virtual void InitializeOnce(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Initialized = true;
        }
    }
}
