using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>
        /// One sample of the resident chunk set at a named stage: the frame, the focus cell, where
        /// the controller and the camera stood, the spawn policy then, and the native resident
        /// observation or the reason it could not be captured.
        /// </summary>
        [Serializable]
        private sealed class ResidentRelocationObservation
        {
            public string stage;
            public int frame;
            public bool hasFocus;
            public Vector3Int focus;
            public bool hasController;
            public bool hasCamera;
            public Vector3 controllerPosition;
            public Vector3 cameraPosition;
            public Quaternion cameraRotation;
            public ResidentSpawnPolicy spawnPolicy;
            public bool captured;
            public IxdeZaNativeLightingDrain.ResidentObservation resident;
            public string failure;
        }
    }
}
