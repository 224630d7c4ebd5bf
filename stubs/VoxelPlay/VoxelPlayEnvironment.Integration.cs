// Stand-in for Voxel Play's VoxelPlayEnvironment: the settings, tree events, placeholders, light
// reads, raw chunk data and redraw calls the game's Voxel Play integration makes. Nothing is drawn:
// a redraw marks the chunk and renders it as the stand-in does (events only).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        // Settings read or set by the integration (the stand-in draws nothing, so they only hold values).
        public bool serverMode;
        public bool enableBiomeTinting = true;
        public float biomeTransitionWidth = 8f;
        public bool enableAntiTiling;
        public bool enableConsole = true;
        public bool enableDebugWindow = true;
        public bool enableInventory = true;
        public bool enableStatusBar = true;
        public bool enableBuildMode = true;
        public string welcomeMessage = "";
        public GameObject UICanvasPrefab;
        public bool enableColliders = true;
        public bool enableGeneration = true;
        public bool enableOres = true;
        public bool enableVegetation = true;
        public bool enableTrees = true;
        [Tooltip("Chunks within this distance of the anchor are made before the world counts as loaded")]
        public int forceChunkDistance = 2;
        public SuperChunksQuality superChunksQuality = SuperChunksQuality.Medium;

        public bool isServerMode => serverMode;

        /// <summary>True when the world's terrain generator adds water; set at Init from the generator
        /// and settable by a host that wires an environment by hand.</summary>
        public bool hasWater;

        /// <summary>The stand-in makes chunks at once, so nothing waits in a discovery queue.</summary>
        public int chunksInNearDiscoveryQueueCount => 0;

        public event TreeBeforeCreateEvent OnTreeBeforeCreate;
        public event TreeAfterCreateEvent OnTreeAfterCreate;

        /// <summary>Asks the OnTreeBeforeCreate handlers whether a tree may be placed (false from any vetoes it).</summary>
        public bool TriggerTreeBeforeCreate(Vector3d position, ModelDefinition tree) {
            if (OnTreeBeforeCreate == null) return true;
            foreach (TreeBeforeCreateEvent handler in OnTreeBeforeCreate.GetInvocationList()) {
                if (!handler(position, tree)) return false;
            }
            return true;
        }

        public void TriggerTreeAfterCreate(Vector3d position, ModelDefinition tree, List<VoxelIndex> indices) {
            if (OnTreeAfterCreate != null) OnTreeAfterCreate(position, tree, indices);
        }

        /// <summary>The chunk that holds a position; false when it does not exist (and is not to be made).</summary>
        public bool GetChunk(Vector3d position, out VoxelChunk chunk, bool forceCreation = false) {
            chunk = GetChunk(position, forceCreation);
            return chunk != null;
        }

        /// <summary>The chunk under the distance anchor (the player), made if needed.</summary>
        public VoxelChunk GetCurrentChunk() {
            Transform anchor = GetAnchor();
            return anchor != null ? GetChunk(anchor.position, false) : null;
        }

        public bool IsForcedChunksReady() {
            float progress = 0;
            return IsForcedChunksReady(ref progress);
        }

        /// <summary>True when every chunk within forceChunkDistance of the anchor is generated; progress is the share done.</summary>
        public bool IsForcedChunksReady(ref float progress) {
            Transform anchor = GetAnchor();
            if (!initialized || anchor == null) {
                progress = 0;
                return false;
            }
            GetChunkCoordinates(anchor.position, out int cx, out int cy, out int cz);
            int r = Math.Max(0, forceChunkDistance), total = 0, ready = 0;
            for (int y = -r; y <= r; y++) {
                for (int z = -r; z <= r; z++) {
                    for (int x = -r; x <= r; x++) {
                        total++;
                        VoxelChunk chunk = GetChunk(cx + x, cy + y, cz + z, false);
                        if (chunk != null && chunk.isPopulated) ready++;
                    }
                }
            }
            progress = total == 0 ? 1f : (float)ready / total;
            return ready == total;
        }

        /// <summary>The placeholder standing at a voxel; made when asked for and missing.</summary>
        public VoxelPlaceholder GetVoxelPlaceholder(VoxelChunk chunk, int voxelIndex, bool createIfNotExists = true) {
            if (chunk == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length) return null;
            if (chunk.placeholders != null && chunk.placeholders.TryGetValue(voxelIndex, out VoxelPlaceholder existing) && existing != null) return existing;
            if (!createIfNotExists) return null;
            GameObject go = new GameObject("Voxel Placeholder");
            go.transform.SetParent(chunksRoot != null ? chunksRoot : transform, false);
            go.transform.position = GetVoxelPosition(chunk, voxelIndex);
            VoxelPlaceholder placeholder = go.AddComponent<VoxelPlaceholder>();
            placeholder.chunk = chunk;
            placeholder.voxelIndex = voxelIndex;
            if (chunk.placeholders == null) chunk.placeholders = new FastHashSet<VoxelPlaceholder>();
            chunk.placeholders.Add(voxelIndex, placeholder);
            return placeholder;
        }

        /// <summary>Removes the placeholder of a voxel, if any.</summary>
        public void VoxelPlaceholderDestroy(VoxelChunk chunk, int voxelIndex, float delay = 0f) {
            if (chunk == null || chunk.placeholders == null) return;
            if (!chunk.placeholders.TryGetValue(voxelIndex, out VoxelPlaceholder placeholder)) return;
            chunk.placeholders.Remove(voxelIndex);
            if (placeholder != null) Destroy(placeholder.gameObject, delay);
        }

        /// <summary>Light at a position, 0 (dark) to 1 (full); sun light and torch light are combined.</summary>
        public float GetVoxelLight(Vector3d position) {
            Voxel voxel = GetVoxel(position, false);
            return Mathf.Max(voxel.light, voxel.torchLight) / 15f;
        }

        /// <summary>Light at a position as the shaders take it: sun light in the low bits, torch light above.</summary>
        public int GetVoxelLightPacked(Vector3d position) {
            Voxel voxel = GetVoxel(position, false);
            return voxel.light | (voxel.torchLight << 12);
        }

        /// <summary>Marks a chunk (and its neighbours if asked) to be drawn again; the stand-in renders it at once
        /// (which meshes to update makes no difference when nothing is drawn).</summary>
        public void ChunkRedraw(VoxelChunk chunk, bool includeNeighbours = false, bool refreshLightmap = true, bool refreshMesh = true, bool ignoreFrustum = false, bool updateSolidMesh = true, bool updateTransparentMesh = true, bool updateGrass = true) {
            if (chunk == null) return;
            if (refreshLightmap) chunk.needsLightmapRebuild = false;
            RenderChunk(chunk);
            if (!includeNeighbours) return;
            VoxelChunk[] neighbours = { chunk.top, chunk.bottom, chunk.left, chunk.right, chunk.forward, chunk.back };
            foreach (VoxelChunk n in neighbours) {
                if (n != null && n.isPopulated) RenderChunk(n);
            }
        }

        /// <summary>Marks a chunk as changed by the user (so it is saved) and raises OnChunkChanged.</summary>
        public void RegisterChunkChanges(VoxelChunk chunk) {
            if (chunk == null) return;
            chunk.modified = true;
            chunk.persisted = false;
            chunk.contentVersion++;
            chunk.modifiedTimestamp = Time.frameCount;
            if (OnChunkChanged != null) OnChunkChanged(chunk);
        }

        /// <summary>Makes a GameObject showing a voxel model (the stand-in's converter builds it).</summary>
        public static GameObject ModelCreateGameObject(ModelDefinition model, Vector3 offset, Vector3 scale, bool useTextures = true, bool addCollider = false, Material material = null) {
            return VoxelPlayConverter.GenerateVoxelObject(model, offset, scale, addCollider, false, useTextures, material);
        }
    }
}
