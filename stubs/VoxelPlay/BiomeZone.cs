// Stand-in for Voxel Play's BiomeZone: the altitude and moisture range where a biome applies.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct BiomeZone {
        /// <summary>Altitude range, normalized to 0..1 of the terrain generator's maxHeight.</summary>
        public float altitudeMin, altitudeMax;
        public float moistureMin, moistureMax;
        [NonSerialized]
        public BiomeDefinition biome;
    }
}
