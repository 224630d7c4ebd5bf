// Stand-in for Voxel Play's BiomeVegetation: a plant voxel a biome may grow, with its share.
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct BiomeVegetation {
        public VoxelDefinition vegetation;
        public float probability;
    }
}
