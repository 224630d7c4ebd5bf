// Stand-in for Voxel Play's VoxelPlayEnvironment (chunks): the chunk cache and pool, chunk
// generation (terrain generator, detail generators, deferred writes, chunk events) and the
// voxel writes queued for chunks not made yet.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        const int CHUNK_KEY_XZ_BITS = 24;
        const int CHUNK_KEY_Y_BITS = 16;

        [Tooltip("Initial size of the chunk pool; it grows when full")]
        public int maxChunks = 4096;

        Dictionary<long, CachedChunk> cachedChunks = new Dictionary<long, CachedChunk>();
        VoxelChunk[] chunksPool;
        int chunksPoolLoadIndex;
        int chunksPoolCurrentIndex;
        Transform chunksRoot;

        /// <summary>Generated chunks that deferred writes changed this frame; refreshed once at the end of Update.</summary>
        readonly HashSet<VoxelChunk> deferredVoxelWriteRefreshChunks = new HashSet<VoxelChunk>();

        /// <summary>Voxel writes waiting for their chunk, by chunk hash.</summary>
        Dictionary<long, List<DeferredVoxelWrite>> pendingDeferredVoxelWrites = new Dictionary<long, List<DeferredVoxelWrite>>();

        struct DeferredVoxelWrite {
            public int voxelIndex;
            public VoxelDefinition type;
            public Color32 color;
            public MicroVoxels microVoxels;
            public DeferredVoxelWriteFlags flags;
            public int waterLevel;
            public int rotation;
        }

        /// <summary>Number of chunks generated since Init.</summary>
        [NonSerialized]
        public int chunksCreated;

        static long GetChunkHash(int chunkX, int chunkY, int chunkZ) {
            const long xzMask = (1L << CHUNK_KEY_XZ_BITS) - 1;
            const long yMask = (1L << CHUNK_KEY_Y_BITS) - 1;
            return ((chunkX & xzMask) << (CHUNK_KEY_XZ_BITS + CHUNK_KEY_Y_BITS)) | ((chunkY & yMask) << CHUNK_KEY_XZ_BITS) | (chunkZ & xzMask);
        }

        static void GetChunkCoordinates(Vector3d position, out int chunkX, out int chunkY, out int chunkZ) {
            FastMath.FloorToInt(position.x / CHUNK_SIZE, position.y / CHUNK_SIZE, position.z / CHUNK_SIZE, out chunkX, out chunkY, out chunkZ);
        }

        /// <summary>Centre of the chunk that holds a position.</summary>
        public Vector3d GetChunkPosition(Vector3d position) {
            GetChunkCoordinates(position, out int cx, out int cy, out int cz);
            return new Vector3d(cx * CHUNK_SIZE + CHUNK_HALF_SIZE, cy * CHUNK_SIZE + CHUNK_HALF_SIZE, cz * CHUNK_SIZE + CHUNK_HALF_SIZE);
        }

        void DisposeChunks() {
            if (chunksPool != null) foreach (VoxelChunk old in chunksPool) if (old != null) Destroy(old.gameObject);
            cachedChunks.Clear();
            deferredVoxelWriteRefreshChunks.Clear();
            pendingDeferredVoxelWrites.Clear();
            chunksPool = new VoxelChunk[Mathf.Max(16, maxChunks)];
            chunksPoolLoadIndex = 0;
            chunksPoolCurrentIndex = 0;
            chunksCreated = 0;
            worldGeneration++;
        }

        /// <summary>
        /// The chunk that holds a position. With forceCreation the chunk is made and generated if
        /// needed; without it, an existing chunk is returned whether generated or not, else null.
        /// </summary>
        public VoxelChunk GetChunk(Vector3d position, bool forceCreation = false) {
            GetChunkCoordinates(position, out int cx, out int cy, out int cz);
            return GetChunk(cx, cy, cz, forceCreation);
        }

        VoxelChunk GetChunk(int chunkX, int chunkY, int chunkZ, bool forceCreation) {
            long key = GetChunkHash(chunkX, chunkY, chunkZ);
            cachedChunks.TryGetValue(key, out CachedChunk cached);
            VoxelChunk chunk = cached != null ? cached.chunk : null;
            if (!forceCreation) return chunk;
            if (chunk == null) chunk = CreateChunk(chunkX, chunkY, chunkZ, key);
            if (!chunk.isPopulated) GenerateChunk(chunk, key);
            return chunk;
        }

        /// <summary>The chunk that holds a position, made if needed but not generated.</summary>
        public VoxelChunk GetChunkUnpopulated(Vector3d position) {
            GetChunkCoordinates(position, out int cx, out int cy, out int cz);
            long key = GetChunkHash(cx, cy, cz);
            if (cachedChunks.TryGetValue(key, out CachedChunk cached) && cached.chunk != null) return cached.chunk;
            return CreateChunk(cx, cy, cz, key);
        }

        VoxelChunk CreateChunk(int chunkX, int chunkY, int chunkZ, long key) {
            if (chunksPool == null) DisposeChunks();
            if (chunksPoolLoadIndex >= chunksPool.Length) {
                Array.Resize(ref chunksPool, chunksPool.Length * 2);
            }
            // A chunk is a component on its own game object under the chunks root, placed at its centre.
            GameObject chunkObject = new GameObject("Chunk");
            chunkObject.transform.SetParent(chunksRoot != null ? chunksRoot : transform, false);
            VoxelChunk chunk = chunkObject.AddComponent<VoxelChunk>();
            chunk.position = new Vector3d(chunkX * CHUNK_SIZE + CHUNK_HALF_SIZE, chunkY * CHUNK_SIZE + CHUNK_HALF_SIZE, chunkZ * CHUNK_SIZE + CHUNK_HALF_SIZE);
            chunkObject.transform.position = chunk.position;
            chunk.poolIndex = chunksPoolLoadIndex;
            chunk.manager = chunkManager;
            chunksPool[chunksPoolLoadIndex++] = chunk;
            chunksPoolCurrentIndex = chunksPoolLoadIndex;
            cachedChunks[key] = new CachedChunk { chunk = chunk };
            LinkNeighbours(chunk, chunkX, chunkY, chunkZ);
            return chunk;
        }

        void LinkNeighbours(VoxelChunk chunk, int x, int y, int z) {
            VoxelChunk n;
            if ((n = GetChunk(x, y + 1, z, false)) != null) { chunk.top = n; n.bottom = chunk; }
            if ((n = GetChunk(x, y - 1, z, false)) != null) { chunk.bottom = n; n.top = chunk; }
            if ((n = GetChunk(x - 1, y, z, false)) != null) { chunk.left = n; n.right = chunk; }
            if ((n = GetChunk(x + 1, y, z, false)) != null) { chunk.right = n; n.left = chunk; }
            if ((n = GetChunk(x, y, z + 1, false)) != null) { chunk.forward = n; n.back = chunk; }
            if ((n = GetChunk(x, y, z - 1, false)) != null) { chunk.back = n; n.forward = chunk; }
        }

        /// <summary>
        /// Fills a chunk: OnChunkBeforeCreate may fill it itself, else the terrain generator paints
        /// it (inside a finite world's extents); then the detail generators add detail, queued writes are applied and
        /// OnChunkAfterCreate is raised.
        /// </summary>
        void GenerateChunk(VoxelChunk chunk, long key) {
            chunkManager.creationQueue.Add(chunk.position);
            try {
                GenerateChunkContents(chunk, key);
            } finally {
                chunkManager.creationQueue.Remove(chunk.position);
            }
        }

        readonly VoxelChunkManager chunkManager = new VoxelChunkManager();

        void GenerateChunkContents(VoxelChunk chunk, long key) {
            bool overrideContents = false;
            bool aboveSurface = false;
            if (OnChunkBeforeCreate != null) {
                OnChunkBeforeCreate(chunk.position, out overrideContents, chunk, out aboveSurface);
            }
            if (overrideContents) {
                chunk.isAboveSurface = aboveSurface;
            } else if (world != null && !world.infinite && !IsInsideWorld(chunk.position)) {
                // A finite world has no terrain beyond its extents.
                chunk.isAboveSurface = true;
            } else {
                VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
                if (tg != null && tg.enabled) {
                    if (!tg.isInitialized) tg.Initialize();
                    tg.PaintChunk(chunk);
                }
            }
            chunk.isPopulated = true;
            chunksCreated++;
            if (enableDetailGenerators && world != null && world.detailGenerators != null) {
                foreach (VoxelPlayDetailGenerator generator in world.detailGenerators) {
                    if (generator == null || !generator.enabled) continue;
                    bool cancel = false;
                    if (OnChunkBeforeDetailGeneration != null) OnChunkBeforeDetailGeneration(chunk, generator, out cancel);
                    if (!cancel) generator.AddDetail(chunk);
                }
            }
            if (pendingDeferredVoxelWrites.TryGetValue(key, out List<DeferredVoxelWrite> writes)) {
                pendingDeferredVoxelWrites.Remove(key);
                foreach (DeferredVoxelWrite write in writes) ApplyDeferredWrite(chunk, write);
            }
            if (OnChunkAfterCreate != null) OnChunkAfterCreate(chunk);
            RenderChunk(chunk);
        }

        /// <summary>True when a chunk centred at position lies within the world's extents around its centre.</summary>
        bool IsInsideWorld(Vector3d position) {
            Vector3 c = world.center, e = world.extents;
            return Math.Abs(position.x - c.x) < e.x && Math.Abs(position.y - c.y) < e.y && Math.Abs(position.z - c.z) < e.z;
        }

        /// <summary>The stand-in draws nothing; it marks the chunk rendered, renews its collider, raises OnChunkRender (and
        /// OnChunkAfterFirstRender the first time).</summary>
        void RenderChunk(VoxelChunk chunk) {
            bool first = !chunk.isRendered;
            chunk.needsMeshRebuild = false;
            chunk.ApplyNextGeometryRevision();
            chunk.isRendered = true;
            chunk.renderingFrame = Time.frameCount;
            UpdateChunkCollider(chunk);
            if (OnChunkRender != null) OnChunkRender(chunk);
            if (first && OnChunkAfterFirstRender != null) OnChunkAfterFirstRender(chunk);
        }

        public event VoxelChunkEvent OnChunkAfterFirstRender;

        /// <summary>Marks a chunk changed and raises OnChunkChanged and OnChunkRender.</summary>
        void NotifyChunkChanged(VoxelChunk chunk) {
            if (OnChunkChanged != null) OnChunkChanged(chunk);
            RenderChunk(chunk);
        }

        /// <summary>The generated chunks, all or only the modified or unmodified ones.</summary>
        public List<VoxelChunk> GetChunks(ChunkModifiedFilter filter = ChunkModifiedFilter.Anyone) {
            List<VoxelChunk> chunks = new List<VoxelChunk>();
            for (int k = 0; k < chunksPoolLoadIndex; k++) {
                VoxelChunk chunk = chunksPool[k];
                if (chunk == null || !chunk.isPopulated) continue;
                if (filter == ChunkModifiedFilter.OnlyModified && !chunk.modified) continue;
                if (filter == ChunkModifiedFilter.NonModified && chunk.modified) continue;
                chunks.Add(chunk);
            }
            return chunks;
        }

        /// <summary>Makes and generates every chunk in a box around a position; true when all are ready.</summary>
        public bool ChunkCheckArea(Vector3d position, Vector3 extents, bool renderChunks = false) {
            GetChunkCoordinates(position - (Vector3d)extents, out int x0, out int y0, out int z0);
            GetChunkCoordinates(position + (Vector3d)extents, out int x1, out int y1, out int z1);
            for (int y = y0; y <= y1; y++) {
                for (int z = z0; z <= z1; z++) {
                    for (int x = x0; x <= x1; x++) {
                        GetChunk(x, y, z, true);
                    }
                }
            }
            return true;
        }

        /// <summary>Raises OnChunkChanged once for each generated chunk that deferred writes changed.</summary>
        void RefreshDeferredWriteChunks() {
            if (deferredVoxelWriteRefreshChunks.Count == 0) return;
            VoxelChunk[] chunks = new VoxelChunk[deferredVoxelWriteRefreshChunks.Count];
            deferredVoxelWriteRefreshChunks.CopyTo(chunks);
            deferredVoxelWriteRefreshChunks.Clear();
            foreach (VoxelChunk chunk in chunks) NotifyChunkChanged(chunk);
        }

        /// <summary>
        /// Queues a voxel write for the chunk at chunkPosition: applied now when the chunk is
        /// generated (its OnChunkChanged comes at the end of the frame's Update), else when it is
        /// made. A write with no definition (or ForceWater with
        /// level 0, or Clear) empties the cell. A definition not in the table yet is added.
        /// </summary>
        public void VoxelPlaceDeferred(Vector3d chunkPosition, int voxelIndex, VoxelDefinition type, Color32 color, MicroVoxels microVoxels, DeferredVoxelWriteFlags flags, int waterLevel = 0, int rotation = 0) {
            AddVoxelDefinition(type);
            DeferredVoxelWrite write = new DeferredVoxelWrite {
                voxelIndex = voxelIndex, type = type, color = color, microVoxels = microVoxels,
                flags = flags, waterLevel = waterLevel, rotation = rotation
            };
            GetChunkCoordinates(chunkPosition, out int cx, out int cy, out int cz);
            long key = GetChunkHash(cx, cy, cz);
            VoxelChunk chunk = GetChunk(cx, cy, cz, false);
            if (chunk != null && chunk.isPopulated) {
                ApplyDeferredWrite(chunk, write);
                deferredVoxelWriteRefreshChunks.Add(chunk);
                return;
            }
            if (!pendingDeferredVoxelWrites.TryGetValue(key, out List<DeferredVoxelWrite> writes)) {
                writes = new List<DeferredVoxelWrite>();
                pendingDeferredVoxelWrites[key] = writes;
            }
            writes.Add(write);
        }

        void ApplyDeferredWrite(VoxelChunk chunk, DeferredVoxelWrite write) {
            int index = write.voxelIndex;
            if (index < 0 || index >= VoxelChunk.VOXEL_COUNT) return;
            bool hasContent = chunk.voxels[index].hasContent;
            if ((write.flags & DeferredVoxelWriteFlags.OnlyPlaceIfTargetIsEmpty) != 0 && hasContent) return;
            if ((write.flags & DeferredVoxelWriteFlags.DoesNotOverwriteTerrain) != 0 && chunk.voxels[index].isSolid) return;
            bool clear = write.type == null || (write.flags & DeferredVoxelWriteFlags.Clear) != 0 || ((write.flags & DeferredVoxelWriteFlags.ForceWater) != 0 && write.waterLevel == 0);
            if (clear) {
                chunk.voxels[index].Clear(chunk.voxels[index].light);
                if (chunk.microVoxels != null) chunk.microVoxels.Remove(index);
                return;
            }
            chunk.voxels[index].Set(write.type, write.color);
            chunk.voxels[index].SetTextureRotation(write.rotation);
            if (write.waterLevel > 0) chunk.voxels[index].SetWaterLevel(write.waterLevel);
            if (write.microVoxels != null) {
                if (chunk.microVoxels == null) chunk.microVoxels = new Dictionary<int, MicroVoxels>();
                chunk.microVoxels[index] = write.microVoxels;
            } else if (chunk.microVoxels != null) {
                chunk.microVoxels.Remove(index);
            }
        }
    }
}
