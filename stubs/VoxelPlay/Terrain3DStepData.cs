// Stand-in for Voxel Play's Terrain3DStepData: one step of the 3D terrain generator's density
// graph. A step reads earlier steps' values through inputIndex0/inputIndex1 (a negative index
// reads the previous enabled step).
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial struct Terrain3DStepData {
        public bool enabled;
        public Terrain3DStepType operation;
        public int inputIndex0;
        public int inputIndex1;
        public float param;
        public float param2;
        /// <summary>For Noise: above 0 the noise is sampled in 2D (x/z only).</summary>
        public float param3;
        public float thresholdParam;
        /// <summary>Range of ClampValue.</summary>
        public float min, max;
        public Texture2D noiseTexture;
        /// <summary>Texture values (noiseTextureSize squared, row by row) sampled by Noise instead of gradient noise.</summary>
        [NonSerialized]
        public float[] noiseValues;
        [NonSerialized]
        public int noiseTextureSize;
    }
}
