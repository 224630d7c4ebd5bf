using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>A walk out across chunk columns and back, with the streaming checkpoints seen on the way.</summary>
        [Serializable]
        private sealed class NaturalStreamingProbeRow
        {
            public string phase;
            public string seed;
            public Vector3 start;
            public Vector3 lastCheckpoint;
            public Vector3 lastPosition;
            public Vector3 velocity;
            public bool forwardHeld;
            public float stalledSeconds;
            public string blockingCollider;
            public Vector3 blockingPoint;
            public Vector3 blockingNormal;
            public int checkpoints;
            public int forcedRegionCheckpoints;
            public int missingTerrainColumnCheckpoints;
            public int emptyBodyChunkCheckpoints;
            public int newlyPopulatedChunks;
            public List<NaturalStreamingCheckpoint> observations = new List<NaturalStreamingCheckpoint>();
            public Vector3 outbound;
            public float outboundDistance;
            public int xChunkBoundaries;
            public Vector3 returned;
            public float returnError;
            public bool complete;
        }
    }
}
