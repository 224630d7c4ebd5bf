using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>The owner's pose at startup: the pose saved before and the one published after restore.</summary>
        [Serializable]
        private sealed class OwnerPoseProbeRow
        {
            public string phase;
            public bool restored;
            public string captureKind;
            public bool saved;
            public float savedX, savedY, savedZ;
            public float publishedX, publishedY, publishedZ;
        }
    }
}
