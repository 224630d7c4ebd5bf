// Stand-in for Voxel Play's HeightMapInfo: the terrain column at an x/z position.
namespace VoxelPlay {

    public partial struct HeightMapInfo {
        /// <summary>World height of the terrain surface.</summary>
        public float height;
        /// <summary>Moisture in 0..1.</summary>
        public float moisture;
        public BiomeDefinition biome;
        /// <summary>The biome blended in beside <see cref="biome"/>, weighted by <see cref="biomeMixingWeight"/>.</summary>
        public BiomeDefinition biomeSecondary;
        public float biomeMixingWeight;
        /// <summary>Row of the top solid voxel: cells whose bottom lies below height are solid.</summary>
        public int groundLevel => (int)System.Math.Ceiling(height) - 1;
    }
}
