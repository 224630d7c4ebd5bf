// Stand-in for Voxel Play's VoxelHitInfo: what a ray cast over voxels hit. The distance is kept
// squared and its root is taken when asked for, then cached until the squared distance changes.
using UnityEngine;

namespace VoxelPlay {

    public partial struct VoxelHitInfo {
        /// <summary>Where the ray entered the voxel.</summary>
        public Vector3d point;
        float lastSqrDistance;
        float computedDistance;
        public float sqrDistance;
        public int voxelIndex;
        public VoxelChunk chunk;
        public Vector3d voxelCenter;
        /// <summary>Outward normal of the face the ray entered.</summary>
        public Vector3 normal;
        public Voxel voxel;
        public Collider collider;

        public bool hit => chunk != null;

        public float distance {
            get {
                if (sqrDistance != lastSqrDistance) {
                    lastSqrDistance = sqrDistance;
                    computedDistance = Mathf.Sqrt(sqrDistance);
                }
                return computedDistance;
            }
            set {
                sqrDistance = value * value;
                lastSqrDistance = sqrDistance;
                computedDistance = value;
            }
        }
    }
}
