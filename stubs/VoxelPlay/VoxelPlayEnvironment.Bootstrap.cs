// Stand-in for Voxel Play's VoxelPlayEnvironment: the settings, voxel queries and world calls the
// game's start (Bootstrap) reads and makes. Look settings (fog, ambient light, smooth lighting,
// shadows, clouds, distant terrain) only hold values, since nothing is drawn; the queries read the
// in-memory world and never make chunks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        // Look settings (held as values; nothing is drawn).
        public bool globalIllumination = true;
        /// <summary>Light value of cells no light reaches.</summary>
        public byte noLightValue;
        public bool enableSmoothLighting = true;
        [Range(0, 2)]
        public float smoothLightingAOStrength = 1f;
        public bool enableCurvature;
        public bool enableChunkOcclusionCulling;
        public bool onlyRenderInFrustum = true;
        public bool hqFiltering = true;
        public bool usePixelLights = true;
        public bool transparentBling = true;
        public bool seeThrough;
        /// <summary>The stand-in draws no clouds.</summary>
        public bool enableClouds;
        public bool denseTrees = true;
        public float ambientLight = 0.5f;
        [Range(0, 1)]
        public float fogAmount = 0.85f;
        public float fogDistance = 500f;
        public bool fogDistanceAuto = true;
        [Range(0, 1)]
        public float fogFallOff = 0.8f;
        public Color fogTint = Color.white;

        // Distant terrain ("super chunks"): the stand-in builds none, so it is never active.
        public bool enableSuperChunks;
        public bool enableSuperChunkTrees;
        public int superChunksExtension = 8;
        public bool superChunksCastShadows;
        public bool superChunksReceiveShadows = true;
        public bool superChunksActive => false;
        /// <summary>Makes the sampler distant terrain would be built from.</summary>
        public Func<VoxelPlayEnvironment, ISuperChunkSampler> superChunkSamplerFactory;

        // Generation, loading and building settings.
        /// <summary>Chunks are made around the anchor each frame while set.</summary>
        public bool generateAroundCamera = true;
        /// <summary>The stand-in keeps no save games, so there is never one to load.</summary>
        public bool loadSavedGame;
        public bool enableDynamicLoad;
        public bool saveFileSupportsDynamicLoad;
        public bool unloadFarChunks;
        public int prewarmChunksInEditor = 1000;
        public bool colliderBakeOnWorker;
        public int colliderBakeThreads = 1;
        public bool buildMode;
        public AudioClip defaultImpactSound, defaultBuildSound, defaultDestructionSound;

        /// <summary>Trees and plants waiting to be made; the stand-in makes them at once, so these stay as set.</summary>
        public int treesInCreationQueueCount;
        public int vegetationInCreationQueueCount;

        /// <summary>Water sources still flooding; the stand-in's water does not flow.</summary>
        public int WaterFloodSourceCount => 0;

        /// <summary>Origin the world is drawn relative to; the stand-in never shifts it.</summary>
        public static Vector3d worldPivot;

        /// <summary>The water definition of the current world, if it has water.</summary>
        public VoxelDefinition currentWaterVoxelDefinition => world != null && world.terrainGenerator != null ? world.terrainGenerator.waterVoxel : null;

        /// <summary>Templates for a chunk wholly underground (opaque, dark), wholly above the
        /// terrain (empty, full sun) and in a cave (empty, dark).</summary>
        [NonSerialized]
        public Voxel[] emptyChunkUnderground = FilledChunk(3, 15, 0), emptyChunkAboveTerrain = FilledChunk(0, 0, 15), emptyChunkCaveAir = FilledChunk(0, 0, 0);

        static Voxel[] FilledChunk(ushort typeIndex, byte opaque, byte light) {
            Voxel[] voxels = new Voxel[VoxelChunk.VOXEL_COUNT];
            for (int k = 0; k < voxels.Length; k++) {
                voxels[k].typeIndex = typeIndex;
                voxels[k].opaque = opaque;
                voxels[k].light = light;
            }
            return voxels;
        }

        /// <summary>Sends the look settings to the materials; the stand-in has none to update.</summary>
        public void UpdateMaterialProperties() { }

        /// <summary>Fog distance when it follows the visible distance.</summary>
        public float GetFogAutoDistance() {
            return visibleChunksDistance * CHUNK_SIZE;
        }

        /// <summary>Sets the hour of the day; the sun's azimuth is not kept by the stand-in.</summary>
        public void SetTimeOfDay(float hours, float azimuth) {
            SetTimeOfDay(hours);
        }

        /// <summary>Renders every generated chunk again (nothing is drawn; OnChunkRender is raised).</summary>
        public void Redraw(bool reloadWorldTextures = false) {
            foreach (VoxelChunk chunk in GetChunks()) RenderChunk(chunk);
        }

        /// <summary>Finishes queued work now: the stand-in only has the deferred write refresh.</summary>
        public void CompleteWork() {
            RefreshDeferredWriteChunks();
        }

        /// <summary>
        /// Drops every chunk so the world is made again from its (possibly new) world definition:
        /// the new definitions are added (those already known keep their index) and the terrain and
        /// detail generators are started for it.
        /// </summary>
        public void DestroyAllVoxels() {
            DisposeChunks();
            heightMapCache.Clear();
            hiddenVoxels.Clear();
            AddWorldVoxelDefinitions();
            VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
            if (tg != null) {
                tg.Initialize();
                waterLevel = tg.waterLevel + tg.groundOffset.y;
                hasWater = tg.addWater && tg.waterVoxel != null;
            }
            InitDetailGenerators();
        }

        /// <summary>Light intensity (0..15) a voxel kind gives off.</summary>
        public int GetVoxelTypeLightIntensity(int typeIndex) {
            VoxelDefinition vd = GetVoxelDefinition(typeIndex);
            return vd != null ? vd.lightIntensity : 0;
        }

        /// <summary>Packed light (as GetVoxelLightPacked) of the brightest of a cell and its six neighbours.</summary>
        public int GetVoxelLightPackedAround(Vector3d position) {
            int sun = 0, torch = 0;
            for (int k = 0; k < 7; k++) {
                Vector3d p = position;
                switch (k) {
                    case 1: p.x += 1; break;
                    case 2: p.x -= 1; break;
                    case 3: p.y += 1; break;
                    case 4: p.y -= 1; break;
                    case 5: p.z += 1; break;
                    case 6: p.z -= 1; break;
                }
                Voxel voxel = GetVoxel(p, false);
                sun = Math.Max(sun, voxel.light);
                torch = Math.Max(torch, voxel.torchLight);
            }
            return sun | (torch << 12);
        }

        /// <summary>True when a solid voxel that makes colliders stands at a position.</summary>
        public bool CheckCollision(Vector3d position) {
            VoxelDefinition type = GetVoxel(position, false).type;
            return type != null && type.isSolid && type.generateColliders;
        }

        /// <summary>True when the cell at a position holds no voxel (or its chunk is not made).</summary>
        public bool IsEmptyAtPosition(Vector3d position) {
            return !GetVoxel(position, false).hasContent;
        }

        /// <summary>True when the cell at a position holds a voxel.</summary>
        public bool IsVoxelAtPosition(Vector3d position) {
            return GetVoxel(position, false).hasContent;
        }

        /// <summary>True when the cell at a position holds a plant.</summary>
        public bool IsVegetationAtPosition(Vector3d position) {
            VoxelDefinition type = GetVoxel(position, false).type;
            return type != null && type.isVegetation;
        }

        /// <summary>True when the chunk holding a position exists and is generated.</summary>
        public bool ChunkIsPopulated(Vector3d position) {
            VoxelChunk chunk = GetChunk(position, false);
            return chunk != null && chunk.isPopulated;
        }

        /// <summary>The chunk at chunk coordinates, made if needed but not generated.</summary>
        public VoxelChunk GetChunkUnpopulated(int chunkX, int chunkY, int chunkZ) {
            return GetChunkUnpopulated(new Vector3d(chunkX * CHUNK_SIZE + CHUNK_HALF_SIZE, chunkY * CHUNK_SIZE + CHUNK_HALF_SIZE, chunkZ * CHUNK_SIZE + CHUNK_HALF_SIZE));
        }

        /// <summary>Puts the generated chunks (all, or only the modified or unmodified ones) into a list, clearing it first.</summary>
        public void GetChunks(List<VoxelChunk> chunks, ChunkModifiedFilter filter = ChunkModifiedFilter.Anyone) {
            chunks.Clear();
            chunks.AddRange(GetChunks(filter));
        }

        /// <summary>The voxel of a position, named by its chunk and index; false when its chunk is missing.</summary>
        public bool GetVoxelIndex(Vector3d position, out VoxelIndex index, bool createChunkIfNotExists = false) {
            index = default(VoxelIndex);
            if (!GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, createChunkIfNotExists)) return false;
            index = new VoxelIndex { chunk = chunk, voxelIndex = voxelIndex, position = GetVoxelPosition(chunk, voxelIndex), typeIndex = chunk.voxels[voxelIndex].typeIndex };
            return true;
        }

        /// <summary>Centre of a voxel relative to its chunk's centre (the chunk's position).</summary>
        public Vector3 GetVoxelChunkPosition(int voxelIndex) {
            int ly = voxelIndex / (CHUNK_SIZE * CHUNK_SIZE);
            int lz = voxelIndex / CHUNK_SIZE % CHUNK_SIZE;
            int lx = voxelIndex % CHUNK_SIZE;
            return new Vector3(lx - CHUNK_HALF_SIZE + 0.5f, ly - CHUNK_HALF_SIZE + 0.5f, lz - CHUNK_HALF_SIZE + 0.5f);
        }

        /// <summary>
        /// Every cell a segment passes through, in order from its start, written into indices from
        /// startIndex on (cells of chunks not made have no chunk). Returns how many were written;
        /// a full array means the rest were dropped.
        /// </summary>
        public int LineCastAllCells(Vector3d start, Vector3d end, VoxelIndex[] indices, int startIndex) {
            if (indices == null) return 0;
            int count = 0;
            Vector3d delta = end - start;
            int x = FastMath.FloorToInt(start.x), y = FastMath.FloorToInt(start.y), z = FastMath.FloorToInt(start.z);
            int ex = FastMath.FloorToInt(end.x), ey = FastMath.FloorToInt(end.y), ez = FastMath.FloorToInt(end.z);
            int stepX = delta.x > 0 ? 1 : -1, stepY = delta.y > 0 ? 1 : -1, stepZ = delta.z > 0 ? 1 : -1;
            double tDeltaX = delta.x != 0 ? Math.Abs(1.0 / delta.x) : double.PositiveInfinity;
            double tDeltaY = delta.y != 0 ? Math.Abs(1.0 / delta.y) : double.PositiveInfinity;
            double tDeltaZ = delta.z != 0 ? Math.Abs(1.0 / delta.z) : double.PositiveInfinity;
            double tMaxX = delta.x != 0 ? (stepX > 0 ? x + 1 - start.x : start.x - x) * tDeltaX : double.PositiveInfinity;
            double tMaxY = delta.y != 0 ? (stepY > 0 ? y + 1 - start.y : start.y - y) * tDeltaY : double.PositiveInfinity;
            double tMaxZ = delta.z != 0 ? (stepZ > 0 ? z + 1 - start.z : start.z - z) * tDeltaZ : double.PositiveInfinity;
            while (startIndex + count < indices.Length) {
                Vector3d cell = new Vector3d(x + 0.5, y + 0.5, z + 0.5);
                GetVoxelIndex(cell, out VoxelIndex index, false);
                index.position = cell;
                indices[startIndex + count++] = index;
                if (x == ex && y == ey && z == ez) break;
                double t;
                if (tMaxX < tMaxY && tMaxX < tMaxZ) {
                    x += stepX; t = tMaxX; tMaxX += tDeltaX;
                } else if (tMaxY < tMaxZ) {
                    y += stepY; t = tMaxY; tMaxY += tDeltaY;
                } else {
                    z += stepZ; t = tMaxZ; tMaxZ += tDeltaZ;
                }
                if (t > 1.0) break;
            }
            return count;
        }

        /// <summary>The tree whose share holds random (0..1, shares taken in order); null when none does.</summary>
        public ModelDefinition GetTree(BiomeTree[] trees, float random) {
            if (trees == null) return null;
            float acc = 0;
            foreach (BiomeTree tree in trees) {
                acc += tree.probability;
                if (random < acc) return tree.tree;
            }
            return null;
        }

        /// <summary>The world's item with this name, or null.</summary>
        public ItemDefinition GetItemDefinition(string name) {
            if (name == null || world == null || world.items == null) return null;
            foreach (ItemDefinition item in world.items) {
                if (item != null && item.name == name) return item;
            }
            return null;
        }

        /// <summary>The GameObject of the custom voxel at a position (its placeholder's model), or null.</summary>
        public GameObject GetVoxelGameObject(Vector3d position) {
            if (!GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, false)) return null;
            VoxelPlaceholder placeholder = GetVoxelPlaceholder(chunk, voxelIndex, false);
            return placeholder != null ? placeholder.modelInstance : null;
        }

        /// <summary>Shows the highlight again on the voxel the player points at.</summary>
        public void RefreshVoxelHighlight() {
            VoxelHighlight(true);
        }

        /// <summary>Voxels kept in the world but not drawn, by chunk.</summary>
        readonly Dictionary<VoxelChunk, HashSet<int>> hiddenVoxels = new Dictionary<VoxelChunk, HashSet<int>>();

        /// <summary>Hides or shows a voxel (it stays in the world); the style of the change is not drawn.</summary>
        public void VoxelSetHidden(VoxelChunk chunk, int voxelIndex, bool hidden, HideStyle style = HideStyle.Instant) {
            if (chunk == null) return;
            if (hidden) {
                if (!hiddenVoxels.TryGetValue(chunk, out HashSet<int> set)) hiddenVoxels[chunk] = set = new HashSet<int>();
                set.Add(voxelIndex);
            } else if (hiddenVoxels.TryGetValue(chunk, out HashSet<int> set)) {
                set.Remove(voxelIndex);
                if (set.Count == 0) hiddenVoxels.Remove(chunk);
            }
            RenderChunk(chunk);
        }

        public bool VoxelIsHidden(VoxelChunk chunk, int voxelIndex) {
            return chunk != null && hiddenVoxels.TryGetValue(chunk, out HashSet<int> set) && set.Contains(voxelIndex);
        }

        /// <summary>Puts a voxel at a position with a colour, playing no sound when asked and raising OnChunkChanged when refresh is set.</summary>
        public void VoxelPlace(Vector3d position, VoxelDefinition voxelType, Color32 tintColor, bool playSound, bool refresh) {
            VoxelPlace(position, voxelType, playSound, tintColor, 1f, 0, refresh);
        }
    }
}
