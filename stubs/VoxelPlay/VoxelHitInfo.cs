// Stand-in for Voxel Play's VoxelHitInfo: what a ray cast over voxels hit.
using UnityEngine;

namespace VoxelPlay {

    public partial struct VoxelHitInfo {
        public VoxelChunk chunk;
        public int voxelIndex;
        public Voxel voxel;
        /// <summary>Where the ray entered the voxel.</summary>
        public Vector3 point;
        /// <summary>Outward normal of the face the ray entered.</summary>
        public Vector3 normal;
        public float distance;
        public Vector3d voxelCenter;
        public Collider collider;

        public bool hit => chunk != null;
    }
}
