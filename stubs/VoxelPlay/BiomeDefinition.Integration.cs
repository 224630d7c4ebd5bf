// Stand-in for Voxel Play's BiomeDefinition: the water, shore and lake-bed voxels, the ores, trees
// and plants of a biome, its terrain tint, and the top and dirt voxel picked at a position (the
// additional voxels mixed in by their probability).
using UnityEngine;

namespace VoxelPlay {

    public partial class BiomeDefinition {

        public VoxelDefinition voxelWater;
        public VoxelDefinition voxelShore;
        public VoxelDefinition voxelLakeBed;
        public BiomeSurfaceVoxel[] voxelTopAdditional;
        public BiomeUndergroundVoxel[] voxelDirtAdditional;
        public BiomeOre[] ores;
        [Range(0, 1)]
        public float treeDensity;
        public BiomeTree[] trees;
        [Range(0, 1)]
        public float vegetationDensity;
        public BiomeVegetation[] vegetation;
        [Range(0, 1)]
        public float undergroundCeilingVegDensity;
        public BiomeVegetation[] undergroundCeilingVegetation;
        public Color terrainTintColor = Color.white;

        /// <summary>Stamp of the last paint pass that used the biome.</summary>
        [System.NonSerialized]
        public int biomeGeneration;

        /// <summary>Top voxels by column for the native paint (the rows Voxel Play keeps per biome).</summary>
        VoxelDefinition[] allTopVoxels;
        VoxelDefinition[][] allDirtVoxels;

        public VoxelDefinition GetVoxelTop(Vector3 position) {
            if (voxelTopAdditional == null || voxelTopAdditional.Length == 0) return voxelTop;
            float r = WorldRand.GetValueNoState(position), acc = 0;
            foreach (BiomeSurfaceVoxel extra in voxelTopAdditional) {
                if (extra == null || extra.voxelDefinition == null) continue;
                acc += extra.probability;
                if (r < acc) return extra.voxelDefinition;
            }
            return voxelTop;
        }

        public VoxelDefinition GetVoxelDirt(Vector3 position) {
            if (voxelDirtAdditional == null || voxelDirtAdditional.Length == 0) return voxelDirt;
            float r = WorldRand.GetValueNoState(position), acc = 0;
            foreach (BiomeUndergroundVoxel extra in voxelDirtAdditional) {
                if (extra == null || extra.voxelDefinition == null) continue;
                acc += extra.probability;
                if (r < acc) return extra.voxelDefinition;
            }
            return voxelDirt;
        }
    }
}
