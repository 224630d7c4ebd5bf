// Stand-in for Voxel Play's VoxelChunk: the render, lighting and edit state the game's start
// (Bootstrap) reads and sets, the (never built) renderer and navigation mesh, and clearing one voxel.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelChunk {

        public MeshRenderer mr;
        public Mesh navMesh;
        /// <summary>The chunk is drawn whether or not the camera sees it.</summary>
        public bool ignoreFrustum;
        public bool visibleInFrustum = true;
        public int frustumCheckIteration;
        /// <summary>The chunk's light map holds no light yet.</summary>
        public bool lightmapIsClear = true;
        public bool needsLightCheck;
        /// <summary>A user edit waits to be applied (the stand-in applies edits at once).</summary>
        public bool userEditPending;
        /// <summary>The chunk's mesh has no faces; the stand-in builds no mesh.</summary>
        public bool isEmptyMesh;
        public int totalVisibleVoxelsCount;

        /// <summary>Empties one voxel, keeping the given light, and marks the chunk modified.</summary>
        public void ClearVoxel(int voxelIndex, byte light) {
            voxels[voxelIndex].Clear(light);
            ClearMicroVoxels(voxelIndex);
            modified = true;
        }
    }
}
