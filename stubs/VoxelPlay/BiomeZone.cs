// Stand-in for Voxel Play's BiomeZone: the altitude and moisture range where a biome applies.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct BiomeZone {
        /// <summary>Altitude range in voxels above the terrain generator's ground offset.</summary>
        public float altitudeMin, altitudeMax;
        public float moistureMin, moistureMax;
        [NonSerialized]
        public BiomeDefinition biome;
    }
}
