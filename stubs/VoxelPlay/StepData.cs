// Stand-in for Voxel Play's StepData: one step of the default terrain generator's height
// sequence. Each step reads the value of an earlier step (inputIndex) or samples noise, and the
// last enabled step gives the altitude (0..1).
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct StepData {
        public bool enabled;
        public TerrainStepType operation;
        public int inputIndex;
        /// <summary>Frequency for noise steps, the constant, the exponent or the bound of Min/Max.</summary>
        public float param;
        /// <summary>Range of Clamp and Remap.</summary>
        public float min, max;
        /// <summary>Optional noise texture values (noiseTextureSize squared), sampled instead of gradient noise.</summary>
        [NonSerialized]
        public float[] noiseValues;
        public int noiseTextureSize;
    }
}
