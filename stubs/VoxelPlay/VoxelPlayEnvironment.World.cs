// Stand-in for Voxel Play's VoxelPlayEnvironment: more settings and state the game's Voxel Play
// integration reads (generation runs on one thread and creates at once, so no queue is ever
// waiting), the time of day, underground biomes, plants by share, and the micro voxels of a cell.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        public bool multiThreadGeneration;
        public bool executePendingTasks;
        public bool smartBiomeSurface = true;
        public bool enableTinting;
        public bool microVoxelsSnap;
        /// <summary>True when some biome has underground zones.</summary>
        public bool hasUndergroundZones;
        /// <summary>Plants placed since Init.</summary>
        public int vegetationCreated;
        public Light sun;

        /// <summary>The stand-in's lights are plain; neither bright point lights nor URP native lights are used.</summary>
        public static bool supportsBrightPointLights => false;
        public static bool supportsURPNativeLights => false;

        public bool applicationIsPlaying => Application.isPlaying;
        public Camera currentCamera => cameraMain;

        public int heightMapCacheCount => heightMapCache.Count;

        public event VoxelChunkEvent OnChunkExitVisibleDistance;

        /// <summary>Starts the world; the stand-in keeps no save games, so there is nothing to load.</summary>
        public void InitAndLoadSaveGame() {
            Init();
        }

        /// <summary>Chunks queued for creation, nearest first; the stand-in makes chunks at once, so none is queued.</summary>
        public int PeekUpcomingChunkCreations(Vector3Int[] positions, int maxCount) {
            return 0;
        }

        /// <summary>Index in a chunk of the voxel at local coordinates (0..15 each).</summary>
        public int GetVoxelIndex(int localX, int localY, int localZ) {
            return localY * CHUNK_SIZE * CHUNK_SIZE + localZ * CHUNK_SIZE + localX;
        }

        /// <summary>Adds the generated chunks that touch a box to chunks.</summary>
        public void GetChunks(Boundsd bounds, System.Collections.Generic.List<VoxelChunk> chunks, ChunkModifiedFilter filter = ChunkModifiedFilter.Anyone) {
            foreach (VoxelChunk chunk in GetChunks(filter)) {
                if (bounds.Intersects(new Boundsd(chunk.position, new Vector3d(CHUNK_SIZE, CHUNK_SIZE, CHUNK_SIZE)))) chunks.Add(chunk);
            }
        }

        /// <summary>Raises OnChunkExitVisibleDistance for a chunk that left the visible distance.</summary>
        public void TriggerChunkExitVisibleDistance(VoxelChunk chunk) {
            if (chunk == null) return;
            chunk.visibleDistanceStatus = ChunkVisibleDistanceStatus.OutOfVisibleDistance;
            if (OnChunkExitVisibleDistance != null) OnChunkExitVisibleDistance(chunk);
        }

        /// <summary>Hour of the day (0..24), from the sun's angle when there is a sun.</summary>
        public float GetTimeOfDay() {
            if (sun == null) return world != null ? world.timeOfDay : 0f;
            // The sun's pitch, read from where it points (an Euler angle past 90 degrees comes back folded).
            Vector3 forward = sun.transform.forward;
            float angle = Mathf.Atan2(-forward.y, forward.z) * Mathf.Rad2Deg;
            return Mathf.Repeat(angle / 15f + 6f, 24f);
        }

        /// <summary>Sets the hour of the day, turning the sun to match.</summary>
        public void SetTimeOfDay(float hours) {
            hours = Mathf.Repeat(hours, 24f);
            if (world != null) world.timeOfDay = hours;
            if (sun != null) sun.transform.rotation = Quaternion.Euler((hours - 6f) * 15f, 0f, 0f);
        }

        /// <summary>The biome of an underground cell: the first biome with an underground zone holding the depth, else the surface biome.</summary>
        public BiomeDefinition GetUndergroundBiome(float altitude, float moisture, BiomeDefinition surfaceBiome) {
            if (!hasUndergroundZones || world == null || world.biomes == null) return surfaceBiome;
            foreach (BiomeDefinition biome in world.biomes) {
                if (biome == null || biome.zones == null) continue;
                foreach (BiomeZone zone in biome.zones) {
                    if (zone.underground && altitude >= zone.altitudeMin && altitude <= zone.altitudeMax && moisture >= zone.moistureMin && moisture <= zone.moistureMax) return biome;
                }
            }
            return surfaceBiome;
        }

        /// <summary>The plant whose share holds random (0..1, shares taken in order); null when none does.</summary>
        public VoxelDefinition GetVegetation(BiomeVegetation[] vegetation, float random) {
            if (vegetation == null) return null;
            float acc = 0;
            foreach (BiomeVegetation plant in vegetation) {
                acc += plant.probability;
                if (random < acc) return plant.vegetation;
            }
            return null;
        }

        /// <summary>The micro voxels of a cell, or null.</summary>
        public MicroVoxels GetMicroVoxels(VoxelChunk chunk, int voxelIndex) {
            if (chunk == null || chunk.microVoxels == null) return null;
            chunk.microVoxels.TryGetValue(voxelIndex, out MicroVoxels micro);
            return micro;
        }
    }
}
