// Stand-in for Voxel Play's ModelBit: one voxel of a model definition.
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial struct ModelBit {
        /// <summary>Index in the model, laid out y, then z, then x (y * sizeZ * sizeX + z * sizeX + x).</summary>
        public int voxelIndex;
        public VoxelDefinition voxelDefinition;
        public bool isEmpty;
        public Color32 color;
        /// <summary>Texture rotation of the voxel in degrees (0, 90, 180 or 270).</summary>
        public float rotation;
        /// <summary>Colour the model shows, set by ModelDefinition.ComputeFinalColors.</summary>
        [NonSerialized]
        public Color32 finalColor;
    }
}
