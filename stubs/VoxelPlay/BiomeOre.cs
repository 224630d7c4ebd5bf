// Stand-in for Voxel Play's BiomeOre: an ore a biome scatters underground in veins.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct BiomeOre {
        public VoxelDefinition ore;
        /// <summary>Chance per chunk, from probabilityMin to probabilityMax.</summary>
        public float probabilityMin, probabilityMax;
        /// <summary>Depth below the surface where veins may start.</summary>
        public int depthMin, depthMax;
        public int veinMinSize, veinMaxSize;
        public int veinsCountMin, veinsCountMax;
    }
}
