/*
 * Holds one serializable record of a flight under a natural roof, kept as public fields of a
 * [Serializable] class so Unity's serializer can store each of them, Vector3 values included.
 */
using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>A flight out under a natural roof and back to the start.</summary>
        [Serializable]
        private sealed class NaturalCaveTravelRow
        {
            public string phase;
            public int seed;
            public Vector3 start;
            public Vector3 roof;
            public Vector3 direction;
            public Vector3 outbound;
            public float outboundDistance;
            public Vector3 returned;
            public Vector3 keyboardReturn;
            public float returnError;
            public Vector3 velocity;
            public bool complete;
        }
    }
}
