// Stand-in for Voxel Play's BiomeUndergroundVoxel: another dirt voxel a biome mixes in, with its share
// and the altitude band it belongs to (held as values).
using System;

namespace VoxelPlay {

    [Serializable]
    public partial class BiomeUndergroundVoxel {
        public VoxelDefinition voxelDefinition;
        public float probability;
        public float altitudeMin, altitudeMax;
    }
}
