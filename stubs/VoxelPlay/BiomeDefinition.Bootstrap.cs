// Stand-in for Voxel Play's BiomeDefinition: the vegetation a biome grows under water and underground, and how densely.
namespace VoxelPlay {

    public partial class BiomeDefinition {
        public BiomeVegetation[] underwaterVegetation;
        public float underwaterVegetationDensity;
        public BiomeVegetation[] undergroundVegetation;
        public float undergroundVegDensity;
    }
}
