using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>What the streaming had loaded around the owner at one checkpoint of the walk.</summary>
        [Serializable]
        private sealed class NaturalStreamingCheckpoint
        {
            public Vector3 position;
            public Vector3 cameraPosition;
            public float terrainHeight;
            public bool forcedReady;
            public float forcedProgress;
            public int visibleDistance;
            public int verticalDistance;
            public int forceDistance;
            public bool onlyRenderInFrustum;
            public bool terrainInFrustum;
            public bool terrainInForcedVerticalRange;
            public bool terrainColumnReady;
            public bool bodyChunkExists;
            public bool bodyChunkPopulated;
        }
    }
}
