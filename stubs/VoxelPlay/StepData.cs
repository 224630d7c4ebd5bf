// Stand-in for Voxel Play's StepData: one step of the default terrain generator's height
// sequence. A step reads earlier steps' values through inputIndex0/inputIndex1 (a negative
// index reads the previous enabled step), and the last enabled step gives the altitude (0..1).
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial struct StepData {
        public bool enabled;
        public TerrainStepType operation;
        public int inputIndex0;
        public int inputIndex1;
        /// <summary>Frequency of noise and texture steps, the constant, the exponent.</summary>
        public float param;
        public float param2;
        public float param3;
        /// <summary>Range of Clamp and Remap.</summary>
        public float min, max;
        public Texture2D noiseTexture;
        /// <summary>Texture values (noiseTextureSize squared, row by row) of texture steps.</summary>
        [NonSerialized]
        public float[] noiseValues;
        [NonSerialized]
        public int noiseTextureSize;
    }
}
