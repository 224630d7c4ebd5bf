// Stand-in for Voxel Play's VoxelPlayEnvironment (voxels): reading, placing and destroying
// voxels, explosions, pouring fluids and the terrain height queries.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        /// <summary>The chunk and voxel index of a world position; false when there is no chunk.</summary>
        public bool GetVoxelIndex(Vector3d position, out VoxelChunk chunk, out int voxelIndex, bool createChunkIfNotExists = true) {
            GetChunkCoordinates(position, out int cx, out int cy, out int cz);
            chunk = GetChunk(cx, cy, cz, createChunkIfNotExists);
            if (chunk == null) {
                voxelIndex = -1;
                return false;
            }
            int lx = FastMath.FloorToInt(position.x) - cx * CHUNK_SIZE;
            int ly = FastMath.FloorToInt(position.y) - cy * CHUNK_SIZE;
            int lz = FastMath.FloorToInt(position.z) - cz * CHUNK_SIZE;
            voxelIndex = ly * CHUNK_SIZE * CHUNK_SIZE + lz * CHUNK_SIZE + lx;
            return true;
        }

        /// <summary>Centre of a voxel of a chunk.</summary>
        public Vector3d GetVoxelPosition(VoxelChunk chunk, int voxelIndex) {
            int ly = voxelIndex / (CHUNK_SIZE * CHUNK_SIZE);
            int lz = voxelIndex / CHUNK_SIZE % CHUNK_SIZE;
            int lx = voxelIndex % CHUNK_SIZE;
            return new Vector3d(chunk.position.x - CHUNK_HALF_SIZE + lx + 0.5, chunk.position.y - CHUNK_HALF_SIZE + ly + 0.5, chunk.position.z - CHUNK_HALF_SIZE + lz + 0.5);
        }

        /// <summary>The voxel at a position; empty when its chunk is missing (and not created).</summary>
        public Voxel GetVoxel(Vector3d position, bool createChunkIfNotExists = true, bool onlyRenderedVoxels = false) {
            if (!GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, createChunkIfNotExists)) return Voxel.Empty;
            if (onlyRenderedVoxels && !chunk.isRendered) return Voxel.Empty;
            return chunk.voxels[voxelIndex];
        }

        public void VoxelPlace(Vector3d position, VoxelDefinition voxelType, bool playSound = false) {
            VoxelPlace(position, voxelType, playSound, voxelType != null ? voxelType.tintColor : new Color32(255, 255, 255, 255));
        }

        public void VoxelPlace(Vector3d position, VoxelDefinition voxelType, Color32 tintColor) {
            VoxelPlace(position, voxelType, false, tintColor);
        }

        /// <summary>
        /// Puts a voxel at a position, making its chunk if needed. amount below 1 gives a fluid its
        /// level; rotation turns its textures. The chunk is marked modified and, with refresh,
        /// OnChunkChanged is raised.
        /// </summary>
        public void VoxelPlace(Vector3d position, VoxelDefinition voxelType, bool playSound, Color32 tintColor, float amount = 1f, int rotation = 0, bool refresh = true, bool addToDefinitions = true) {
            if (voxelType == null) {
                VoxelDestroy(position, true);
                return;
            }
            if (addToDefinitions) AddVoxelDefinition(voxelType);
            if (!GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, true)) return;
            chunk.voxels[voxelIndex].Set(voxelType, tintColor);
            chunk.voxels[voxelIndex].SetTextureRotation(rotation);
            if (chunk.voxels[voxelIndex].hasWater && amount < 1f) {
                chunk.voxels[voxelIndex].SetWaterLevel(Mathf.Max(1, Mathf.RoundToInt(amount * 15f)));
            }
            if (chunk.microVoxels != null) chunk.microVoxels.Remove(voxelIndex);
            chunk.modified = true;
            if (refresh) NotifyChunkChanged(chunk);
        }

        /// <summary>Empties the voxel at a position; false when there was nothing to destroy.</summary>
        public bool VoxelDestroy(Vector3d position, bool createChunkIfNotExists = false) {
            if (!GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, createChunkIfNotExists)) return false;
            if (!chunk.voxels[voxelIndex].hasContent) return false;
            chunk.voxels[voxelIndex].Clear(chunk.voxels[voxelIndex].light);
            if (chunk.microVoxels != null) chunk.microVoxels.Remove(voxelIndex);
            chunk.modified = true;
            NotifyChunkChanged(chunk);
            return true;
        }

        /// <summary>
        /// Blows up the solid voxels within radius of a position. Damage falls off with distance
        /// (down to a share of 1/(radius+1) at the edge) and a voxel breaks when the damage that
        /// reaches it is at least its resistance points. Debris is not drawn. Returns how many
        /// voxels broke.
        /// </summary>
        public int VoxelExplode(Vector3d position, int damage, int radius = 1, float debrisAmount = 0f, float debrisForce = 0f) {
            int destroyed = 0;
            HashSet<VoxelChunk> changed = new HashSet<VoxelChunk>();
            int px = FastMath.FloorToInt(position.x), py = FastMath.FloorToInt(position.y), pz = FastMath.FloorToInt(position.z);
            for (int y = -radius; y <= radius; y++) {
                for (int z = -radius; z <= radius; z++) {
                    for (int x = -radius; x <= radius; x++) {
                        Vector3d cell = new Vector3d(px + x + 0.5, py + y + 0.5, pz + z + 0.5);
                        double distance = Vector3d.Distance(cell, position);
                        if (distance > radius) continue;
                        if (!GetVoxelIndex(cell, out VoxelChunk chunk, out int voxelIndex, false) || !chunk.isPopulated) continue;
                        VoxelDefinition type = chunk.voxels[voxelIndex].type;
                        if (type == null || !type.isSolid) continue;
                        float reaching = damage * (1f - (float)distance / (radius + 1f));
                        if (reaching < type.resistancePoints) continue;
                        chunk.voxels[voxelIndex].Clear(chunk.voxels[voxelIndex].light);
                        if (chunk.microVoxels != null) chunk.microVoxels.Remove(voxelIndex);
                        chunk.modified = true;
                        changed.Add(chunk);
                        destroyed++;
                    }
                }
            }
            foreach (VoxelChunk chunk in changed) NotifyChunkChanged(chunk);
            return destroyed;
        }

        /// <summary>
        /// Pours a fluid: a column falls from the position until the cell below is solid, then a
        /// pool of poolRadius spreads over the open cells around where it lands. At most budget
        /// cells are written, through deferred writes so unmade chunks get them when made.
        /// </summary>
        public int VoxelPour(Vector3d position, VoxelDefinition fluid, int poolRadius, int budget, Func<Vector3d, bool> isSolid) {
            if (fluid == null || isSolid == null) return 0;
            AddVoxelDefinition(fluid);
            Vector3d cell = new Vector3d(Math.Floor(position.x) + 0.5, Math.Floor(position.y) + 0.5, Math.Floor(position.z) + 0.5);
            int written = 0;
            while (written < budget) {
                WriteFluid(cell, fluid);
                written++;
                Vector3d below = new Vector3d(cell.x, cell.y - 1, cell.z);
                if (isSolid(below)) break;
                cell = below;
            }
            for (int z = -poolRadius; z <= poolRadius && written < budget; z++) {
                for (int x = -poolRadius; x <= poolRadius && written < budget; x++) {
                    if ((x == 0 && z == 0) || x * x + z * z > poolRadius * poolRadius) continue;
                    Vector3d pool = new Vector3d(cell.x + x, cell.y, cell.z + z);
                    if (isSolid(pool)) continue;
                    WriteFluid(pool, fluid);
                    written++;
                }
            }
            return written;
        }

        void WriteFluid(Vector3d cell, VoxelDefinition fluid) {
            GetChunkCoordinates(cell, out int cx, out int cy, out int cz);
            int lx = FastMath.FloorToInt(cell.x) - cx * CHUNK_SIZE;
            int ly = FastMath.FloorToInt(cell.y) - cy * CHUNK_SIZE;
            int lz = FastMath.FloorToInt(cell.z) - cz * CHUNK_SIZE;
            VoxelPlaceDeferred(GetChunkPosition(cell), ly * CHUNK_SIZE * CHUNK_SIZE + lz * CHUNK_SIZE + lx, fluid, fluid.tintColor, null, DeferredVoxelWriteFlags.Force, 15);
        }

        HeightMapCache heightMapCache = new HeightMapCache(4096);

        /// <summary>The terrain column at x/z as the world's terrain generator makes it (cached by chunk column).</summary>
        public HeightMapInfo GetTerrainInfo(double x, double z) {
            VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
            if (tg == null) return new HeightMapInfo { biome = world != null ? world.defaultBiome : null };
            HeightMapInfo[] column = CachedColumns(tg, x, z, out int index);
            return column[index];
        }

        /// <summary>
        /// The 16x16 terrain columns (index z * 16 + x) of the chunk column whose minimum corner
        /// holds x/z, as the world's terrain generator makes them; null without a generator.
        /// </summary>
        public void GetHeightMapInfoFast(double x, double z, out HeightMapInfo[] heights) {
            VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
            heights = tg != null ? CachedColumns(tg, x, z, out _) : null;
        }

        /// <summary>The cached 16x16 columns holding x/z, filled by the generator on a miss.</summary>
        HeightMapInfo[] CachedColumns(VoxelPlayTerrainGenerator tg, double x, double z, out int index) {
            if (!tg.isInitialized) tg.Initialize();
            return heightMapCache.GetOrFill(x, z, (originX, originZ, heights) => {
                for (int k = 0; k < 256; k++) heights[k] = tg.GetHeightMapInfo(originX + (k & 15) + 0.5, originZ + (k >> 4) + 0.5);
            }, out index);
        }

        /// <summary>The biome whose zones hold an altitude, moisture and temperature, else the default biome.</summary>
        public BiomeDefinition GetBiome(float altitude, float moisture, float temperature) {
            if (world == null) return null;
            BiomeDefinition found = world.biomes != null ? FindBiome(biome => biome.Contains(altitude, moisture, temperature)) : null;
            return found != null ? found : world.defaultBiome;
        }

        /// <summary>Height of the terrain surface at a position (or of the water above it).</summary>
        public float GetTerrainHeight(Vector3d position, bool includeWater = false) {
            return GetTerrainHeight(position.x, position.z, includeWater);
        }

        public float GetTerrainHeight(double x, double z, bool includeWater = false) {
            float height = GetTerrainInfo(x, z).height;
            VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
            if (includeWater && tg != null && tg.addWater && height < waterLevel) return waterLevel;
            return height;
        }

        /// <summary>The biome of the terrain column at a position.</summary>
        public BiomeDefinition GetBiome(Vector3d position) {
            return GetTerrainInfo(position.x, position.z).biome;
        }

        /// <summary>The biome whose zones hold an altitude (voxels above the ground offset) and moisture, else the default biome.</summary>
        public BiomeDefinition GetBiome(float altitude, float moisture) {
            if (world == null) return null;
            BiomeDefinition found = world.biomes != null ? FindBiome(biome => biome.Contains(altitude, moisture)) : null;
            return found != null ? found : world.defaultBiome;
        }

        /// <summary>
        /// Feet height of the walkable surface under x/z: the top of the highest solid voxel at
        /// or below probeY that has a non-solid cell above it. False when none lies within 64
        /// voxels.
        /// </summary>
        public bool TryFindWalkSurfaceFeetY(double x, double z, float probeY, out float feetY) {
            int top = FastMath.FloorToInt(probeY);
            bool solidAbove = GetVoxel(new Vector3d(x, top + 1.5, z), true, false).isSolid;
            for (int y = top; y > top - 64; y--) {
                bool solid = GetVoxel(new Vector3d(x, y + 0.5, z), true, false).isSolid;
                if (solid && !solidAbove) {
                    feetY = y + 1;
                    return true;
                }
                solidAbove = solid;
            }
            feetY = 0;
            return false;
        }
    }
}
