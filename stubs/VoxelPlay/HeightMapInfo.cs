// Stand-in for Voxel Play's HeightMapInfo: the terrain column at an x/z position.
namespace VoxelPlay {

    public partial struct HeightMapInfo {
        /// <summary>World height of the terrain surface.</summary>
        public float groundLevel;
        /// <summary>Moisture in 0..1.</summary>
        public float moisture;
        public BiomeDefinition biome;
    }
}
