using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>Unity's global random state and the controller's flat-start settings, which
        /// decide where the player is first placed.</summary>
        [Serializable]
        private sealed class ResidentSpawnPolicy
        {
            public bool controllerAvailable;
            public string controllerType;
            public bool startOnFlat;
            public int startOnFlatIterations;
            public string unityRandomStateJson;
        }
    }
}
