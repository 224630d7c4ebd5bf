// Stand-in for Voxel Play's additional biome voxel: another top or dirt voxel a biome mixes in.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial class BiomeAdditionalVoxel {
        public VoxelDefinition voxelDefinition;
        public float probability;
    }
}
