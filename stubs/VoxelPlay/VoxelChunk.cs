// Stand-in for Voxel Play's VoxelChunk: a cube of 16x16x16 voxels kept in memory. Voxels are
// indexed y, then z, then x (y * 256 + z * 16 + x); position is the chunk's centre.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelChunk {

        public const int SIZE = 16;
        public const int VOXEL_COUNT = SIZE * SIZE * SIZE;

        public Voxel[] voxels = new Voxel[VOXEL_COUNT];
        public Vector3d position;
        public Dictionary<int, MicroVoxels> microVoxels;
        public int poolIndex = -1;

        /// <summary>True once the terrain generator (or an OnChunkBeforeCreate handler) has filled it.</summary>
        public bool isPopulated;
        /// <summary>True once a voxel has been changed after the chunk was generated.</summary>
        public bool modified;
        public bool isAboveSurface;
        public bool isCloud;
        public bool allowTrees = true;
        public bool needsMeshRebuild;
        public bool needsLightmapRebuild;
        public bool isRendered;
        public int renderingFrame;
        public bool inqueue;

        /// <summary>Neighbours, linked when they exist.</summary>
        public VoxelChunk top, bottom, left, right, forward, back;

        bool? usesMicroVoxelsSet;

        /// <summary>True when the chunk holds micro voxels; a value set by the caller is kept until set again.</summary>
        public bool usesMicroVoxels {
            get => usesMicroVoxelsSet ?? (microVoxels != null && microVoxels.Count > 0);
            set => usesMicroVoxelsSet = value;
        }

        /// <summary>Sets the voxel at an index and marks the chunk modified.</summary>
        public void SetVoxel(int voxelIndex, VoxelDefinition type, Color32 color) {
            voxels[voxelIndex].Set(type, color);
            modified = true;
        }

        public void ClearMicroVoxels() {
            if (microVoxels != null) microVoxels.Clear();
        }

        public void ClearVoxels(byte light = 0) {
            for (int k = 0; k < voxels.Length; k++) voxels[k].Clear(light);
            ClearMicroVoxels();
        }
    }
}
