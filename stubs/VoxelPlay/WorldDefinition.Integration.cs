// Stand-in for Voxel Play's WorldDefinition: the world's centre, cloud voxel, damage textures and
// a walk over the voxel definitions its terrain generator names.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial class WorldDefinition {

        /// <summary>Centre of a finite world (extents are measured from it).</summary>
        public Vector3 center;
        public VoxelDefinition cloudVoxel;
        public Texture2D[] voxelDamageTextures;
        /// <summary>Hour of the day (0..24) when the world has no sun to take it from.</summary>
        public float timeOfDay = 10f;
        /// <summary>Game hours per real second; 0 keeps the time still.</summary>
        public float dayCycleSpeed;

        /// <summary>Calls action for each voxel definition the terrain generator and the biomes (the default one too) name.</summary>
        public void ForEachTerrainVoxelDefinition(Action<VoxelDefinition> action) {
            if (action == null) return;
            VoxelPlayTerrainGenerator tg = terrainGenerator;
            if (tg != null) {
                action(tg.waterVoxel);
                action(tg.bedrockVoxel);
                action(tg.shoreVoxel);
            }
            if (defaultBiome != null) {
                action(defaultBiome.voxelTop);
                action(defaultBiome.voxelDirt);
            }
            if (biomes == null) return;
            foreach (BiomeDefinition biome in biomes) {
                if (biome == null || biome == defaultBiome) continue;
                action(biome.voxelTop);
                action(biome.voxelDirt);
            }
        }
    }
}
