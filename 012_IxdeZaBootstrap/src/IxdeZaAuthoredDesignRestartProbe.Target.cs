using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>One authored cell as the native world should hold it: where it is, which
        /// voxel, its colour and its yaw.</summary>
        [Serializable]
        private sealed class Target
        {
            public Vector3Int position;
            public string voxel;
            public Color32 color;
            public byte yaw;
        }
    }
}
