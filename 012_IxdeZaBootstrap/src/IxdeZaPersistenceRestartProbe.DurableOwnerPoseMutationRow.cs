using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>An owner move made after the pose was fenced, with the save generations around it.</summary>
        [Serializable]
        private sealed class DurableOwnerPoseMutationRow
        {
            public string phase;
            public string kind;
            public ulong beforeGeneration;
            public ulong afterGeneration;
            public float fencedX, fencedY, fencedZ;
            public float x, y, z;
        }
    }
}
