// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: the base of the terrain generators. It
// gives each x/z column an altitude (0..1 of maxHeight, plus groundOffset.y) and moisture (plain
// noise unless a generator says otherwise), and paints the chunks the environment makes.
using System;
using UnityEngine;

namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator : ScriptableObject {

        [Tooltip("Height of the terrain at altitude 1")]
        public float maxHeight = 100f;
        [Tooltip("Lowest terrain height")]
        public float minHeight = -32f;
        public Vector3Int groundOffset;
        public int waterLevel = 25;
        public bool addWater = true;
        public VoxelDefinition waterVoxel;
        public VoxelDefinition bedrockVoxel;
        public VoxelDefinition shoreVoxel;

        [NonSerialized]
        public bool isInitialized;

        [NonSerialized]
        protected VoxelPlayEnvironment env;
        [NonSerialized]
        protected WorldDefinition world;

        /// <summary>Binds the generator to the current environment and its world.</summary>
        public void Initialize() {
            env = VoxelPlayEnvironment.instance;
            world = env != null ? env.world : null;
            Init();
            isInitialized = true;
        }

        protected virtual void Init() { }

        public virtual void InvalidateRuntimeCaches() { }

        /// <summary>Altitude in 0..1 of maxHeight and moisture in 0..1 of a column.</summary>
        public virtual void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture) {
            altitude = NoiseTools.GetNoiseValue((x - groundOffset.x) / 128.0, (z - groundOffset.z) / 128.0);
            moisture = GetMoisture(x, z);
        }

        /// <summary>Moisture (0..1) of a column: slow noise.</summary>
        protected float GetMoisture(double x, double z) {
            return NoiseTools.GetNoiseValue((x - groundOffset.x) / 256.0 + 5000.0, (z - groundOffset.z) / 256.0 + 5000.0, 2);
        }

        /// <summary>The column sample used for chunks far away; the same as GetHeightAndMoisture here.</summary>
        public virtual void GetFarChunkSample(double x, double z, out float altitude, out float moisture) {
            GetHeightAndMoisture(x, z, out altitude, out moisture);
        }

        /// <summary>The column at x/z: its surface height, moisture and biome.</summary>
        public HeightMapInfo GetHeightMapInfo(double x, double z) {
            GetHeightAndMoisture(x, z, out float altitude, out float moisture);
            HeightMapInfo info = default;
            info.height = Mathf.Max(altitude * maxHeight, minHeight) + groundOffset.y;
            info.moisture = moisture;
            info.biome = env != null ? env.GetBiome(info.height - groundOffset.y, moisture) : null;
            return info;
        }

        /// <summary>The column at x/z through the environment's cache when this is the world's generator.</summary>
        protected HeightMapInfo GetColumn(double x, double z) {
            if (env != null && world != null && world.terrainGenerator == this && env.world == world) return env.GetTerrainInfo(x, z);
            return GetHeightMapInfo(x, z);
        }

        /// <summary>
        /// Fills a chunk: a cell is solid when its bottom lies below the column's surface; the
        /// top solid cell gets the biome's top voxel, those below its dirt voxel (bedrock under
        /// minHeight), then water fills the open cells below the water level, then the biomes'
        /// ores, trees and plants come. True when it wrote any voxel.
        /// </summary>
        public virtual bool PaintChunk(VoxelChunk chunk) {
            int minX = (int)Math.Floor(chunk.position.x) - VoxelChunk.SIZE / 2;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            int minZ = (int)Math.Floor(chunk.position.z) - VoxelChunk.SIZE / 2;
            bool painted = false;
            bool aboveSurface = true;
            for (int z = 0; z < VoxelChunk.SIZE; z++) {
                for (int x = 0; x < VoxelChunk.SIZE; x++) {
                    double wx = minX + x + 0.5, wz = minZ + z + 0.5;
                    HeightMapInfo column = GetColumn(wx, wz);
                    if (column.height > minY) aboveSurface = false;
                    for (int y = 0; y < VoxelChunk.SIZE && minY + y < column.height; y++) {
                        bool top = minY + y + 1 >= column.height;
                        VoxelDefinition voxel = minY + y < minHeight + groundOffset.y && bedrockVoxel != null ? bedrockVoxel : GetColumnVoxel(column.biome, top);
                        if (voxel == null) continue;
                        // A cell filled before painting (a hole or reserved mark, or content) is left as it is.
                        if (chunk.voxels[y * 256 + z * 16 + x].typeIndex != 0) continue;
                        chunk.voxels[y * 256 + z * 16 + x].Set(voxel);
                        painted = true;
                    }
                }
            }
            painted |= PaintWater(chunk);
            painted |= PaintBiomeDetails(chunk);
            chunk.isAboveSurface = aboveSurface;
            return painted;
        }

        /// <summary>The voxel of a solid cell: the biome's top voxel at the surface, its dirt below.</summary>
        protected VoxelDefinition GetColumnVoxel(BiomeDefinition biome, bool surface) {
            VoxelDefinition top = biome != null ? biome.voxelTop : null;
            VoxelDefinition dirt = biome != null && biome.voxelDirt != null ? biome.voxelDirt : top;
            VoxelDefinition voxel = surface ? top : dirt;
            return voxel != null ? voxel : (env != null ? env.defaultVoxel : null);
        }

        protected bool PaintWater(VoxelChunk chunk) {
            if (!addWater || waterVoxel == null) return false;
            float level = waterLevel + groundOffset.y;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            bool painted = false;
            for (int y = 0; y < VoxelChunk.SIZE && minY + y < level; y++) {
                for (int k = y * 256; k < y * 256 + 256; k++) {
                    if (chunk.voxels[k].isEmpty) {
                        chunk.voxels[k].Set(waterVoxel);
                        painted = true;
                    }
                }
            }
            return painted;
        }
    }
}
