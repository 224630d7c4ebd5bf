namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// How the running scene was started, as a probe report names it: "server" or "client" under
    /// a network role, "offline" for the one-player root.
    /// </summary>
    public sealed class IxdeZaSceneNetworkLaunch
    {
        /// <summary>The one-player launch: no network role was requested.</summary>
        public static readonly IxdeZaSceneNetworkLaunch Offline = new IxdeZaSceneNetworkLaunch("offline");

        private IxdeZaSceneNetworkLaunch(string sceneStartupMode)
        {
            SceneStartupMode = sceneStartupMode;
        }

        public string SceneStartupMode { get; }
    }
}
