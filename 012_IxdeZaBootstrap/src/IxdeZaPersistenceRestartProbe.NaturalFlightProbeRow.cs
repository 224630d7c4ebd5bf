using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>A flight up to a natural roof (a canopy or a cave ceiling) and the way back down.</summary>
        [Serializable]
        private sealed class NaturalFlightProbeRow
        {
            public string phase;
            public string seed;
            public string roofKey;
            public string center;
            public string floor;
            public string routeDirection;
            public bool canopy;
            public float centerX, centerY, centerZ;
            public bool passThrough;
            public float rise;
            public float retreat;
            public float routeDistance;
            public uint roofRevision;
        }
    }
}
