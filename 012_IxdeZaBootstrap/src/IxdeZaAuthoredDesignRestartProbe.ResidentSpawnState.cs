using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>Which first-spawn stages were already reported, and the controller and anchor
        /// positions seen when the environment was first initialized.</summary>
        private sealed class ResidentSpawnState
        {
            public bool initialized;
            public Vector3 controllerBaseline;
            public Vector3d anchorBaseline;
            public bool controllerMoved;
            public bool anchorMoved;
            public bool completed;
        }
    }
}
