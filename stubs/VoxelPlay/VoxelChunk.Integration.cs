// Stand-in for Voxel Play's VoxelChunk: a component (as in Voxel Play), the per-voxel properties
// and placeholders a chunk keeps, its render state, its (never built) mesh and its collider.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelChunk : MonoBehaviour {

        /// <summary>Named values stored on voxels, by voxel index, then by property id.</summary>
        public FastHashSet<FastHashSet<VoxelProperty>> voxelsProperties;

        /// <summary>Placeholders standing at voxels of this chunk, by voxel index.</summary>
        public FastHashSet<VoxelPlaceholder> placeholders;

        /// <summary>The stand-in renders a chunk at once, so a rendered chunk is Ready.</summary>
        public ChunkRenderState renderState => isRendered ? ChunkRenderState.Ready : (needsMeshRebuild ? ChunkRenderState.RenderingRequested : ChunkRenderState.Pending);

        /// <summary>A user edit not yet sent to the mesh (the stand-in applies edits at once).</summary>
        public bool userEditAwaitingUpload;

        /// <summary>The collider's mesh, made anew after each render when first read (VoxelPlayEnvironment.Colliders).</summary>
        public bool hasColliderMesh => mc != null && mc.sharedMesh != null;
        public MeshFilter mf;
        public MeshCollider mc;

        /// <summary>Raised by RegisterChunkChanges each time the chunk's voxels change.</summary>
        public int contentVersion;
        /// <summary>Cached signatures of the voxel contents; -1 means not computed.</summary>
        public int voxelSignature = -1;
        public int smoothVoxelSignature = -1;
        public bool hasSmoothCandidate;
        /// <summary>True once the chunk's changes were saved.</summary>
        public bool persisted;
        /// <summary>Frame of the last registered change.</summary>
        public int modifiedTimestamp;

        /// <summary>The chunk holds changes not drawn yet.</summary>
        public bool isDirty;
        /// <summary>The pool must not hand the chunk out for another position.</summary>
        public bool cannotBeReused;
        public ChunkVisibleDistanceStatus visibleDistanceStatus;

        /// <summary>Gives one cell its micro voxels.</summary>
        public void SetMicroVoxels(int voxelIndex, MicroVoxels micro) {
            if (micro == null) {
                ClearMicroVoxels(voxelIndex);
                return;
            }
            if (microVoxels == null) microVoxels = new System.Collections.Generic.Dictionary<int, MicroVoxels>();
            microVoxels[voxelIndex] = micro;
        }

        /// <summary>Removes the micro voxels of one cell.</summary>
        public void ClearMicroVoxels(int voxelIndex) {
            if (microVoxels != null) microVoxels.Remove(voxelIndex);
        }
    }
}
