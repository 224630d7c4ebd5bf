// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: the biome detail a painted chunk gets from
// its biomes, drawn from the world seed's random table. Ore veins: one draw per chunk, and an ore
// of the chunk's biome whose probability range holds it lays its veins (a count and a size in
// their ranges) in solid cells at a depth below the surface within its range. Trees and plants:
// one draw per surface cell open to the air; under the tree density a tree of the biome's list
// grows on it, else under the vegetation density a plant of its list grows in the cell above.
using System;
using UnityEngine;

namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator {

        /// <summary>Paints the chunk's ore veins, trees and plants. True when it wrote any voxel.</summary>
        protected bool PaintBiomeDetails(VoxelChunk chunk) {
            if (env == null || chunk.isCloud) return false;
            bool painted = PaintOres(chunk);
            return PaintPlants(chunk) | painted;
        }

        bool PaintOres(VoxelChunk chunk) {
            int minX = (int)Math.Floor(chunk.position.x) - VoxelChunk.SIZE / 2;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            int minZ = (int)Math.Floor(chunk.position.z) - VoxelChunk.SIZE / 2;
            HeightMapInfo centre = GetColumn(chunk.position.x, chunk.position.z);
            BiomeDefinition biome = centre.biome;
            if (biome == null || biome.ores == null) return false;
            float chance = WorldRand.GetValueNoState(chunk.position, 7);
            bool painted = false;
            int salt = 11;
            foreach (BiomeOre ore in biome.ores) {
                if (ore.ore == null || chance < ore.probabilityMin || chance >= ore.probabilityMax) continue;
                int veins = RandomRange(ore.veinsCountMin, ore.veinsCountMax, chunk.position, salt++);
                for (int v = 0; v < veins; v++) {
                    int x = RandomRange(0, 15, chunk.position, salt++);
                    int z = RandomRange(0, 15, chunk.position, salt++);
                    int ground = GetColumn(minX + x + 0.5, minZ + z + 0.5).groundLevel;
                    // The vein starts in this chunk at a depth within the ore's range.
                    int top = Math.Min(minY + VoxelChunk.SIZE - 1, ground - ore.depthMin);
                    int bottom = Math.Max(minY, ground - ore.depthMax);
                    if (bottom > top) { salt += 2; continue; }
                    int y = RandomRange(bottom, top, chunk.position, salt++) - minY;
                    int size = RandomRange(ore.veinMinSize, ore.veinMaxSize, chunk.position, salt++);
                    for (int k = 0; k < size; k++) {
                        int index = y * 256 + z * 16 + x;
                        ref Voxel voxel = ref chunk.voxels[index];
                        if (voxel.hasContent && voxel.isSolid && !voxel.hasWater) {
                            voxel.Set(ore.ore);
                            painted = true;
                        }
                        // The vein walks to a neighbouring cell inside the chunk.
                        switch (RandomRange(0, 5, chunk.position, salt++)) {
                            case 0: x = Math.Min(x + 1, 15); break;
                            case 1: x = Math.Max(x - 1, 0); break;
                            case 2: z = Math.Min(z + 1, 15); break;
                            case 3: z = Math.Max(z - 1, 0); break;
                            case 4: y = Math.Min(y + 1, 15); break;
                            default: y = Math.Max(y - 1, 0); break;
                        }
                    }
                }
            }
            return painted;
        }

        static int RandomRange(int min, int max, Vector3d position, int salt) {
            return max <= min ? min : WorldRand.RangeNoState(min, max + 1, position, salt);
        }

        bool PaintPlants(VoxelChunk chunk) {
            int minX = (int)Math.Floor(chunk.position.x) - VoxelChunk.SIZE / 2;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            int minZ = (int)Math.Floor(chunk.position.z) - VoxelChunk.SIZE / 2;
            bool painted = false;
            for (int z = 0; z < VoxelChunk.SIZE; z++) {
                for (int x = 0; x < VoxelChunk.SIZE; x++) {
                    // The highest solid cell of the column with an empty cell above it in the chunk.
                    int y = VoxelChunk.SIZE - 2;
                    while (y >= 0 && !(chunk.voxels[y * 256 + z * 16 + x].isSolid && !chunk.voxels[y * 256 + z * 16 + x].hasWater && chunk.voxels[(y + 1) * 256 + z * 16 + x].isEmpty)) y--;
                    if (y < 0) continue;
                    BiomeDefinition biome = GetColumn(minX + x + 0.5, minZ + z + 0.5).biome;
                    if (biome == null) continue;
                    Vector3d cell = new Vector3d(minX + x, minY + y, minZ + z);
                    float random = WorldRand.GetValueNoState(cell);
                    if (biome.treeDensity > 0f && random < biome.treeDensity && biome.trees != null && biome.trees.Length > 0) {
                        ModelDefinition tree = env.GetTree(biome.trees, random / biome.treeDensity);
                        if (tree != null) env.RequestTreeCreation(chunk, new Vector3d(cell.x + 0.5, cell.y + 1, cell.z + 0.5), tree);
                        painted |= tree != null;
                    } else if (biome.vegetationDensity > 0f && random < biome.vegetationDensity && biome.vegetation != null && biome.vegetation.Length > 0) {
                        VoxelDefinition plant = env.GetVegetation(biome.vegetation, random / biome.vegetationDensity);
                        if (plant == null) continue;
                        env.CreateVegetation(chunk, (y + 1) * 256 + z * 16 + x, plant, false);
                        env.vegetationCreated++;
                        painted = true;
                    }
                }
            }
            return painted;
        }
    }
}
