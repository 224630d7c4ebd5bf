// Stand-in for Voxel Play's chunk colliders as the physics meets them: a box meets the world where it
// overlaps a solid voxel (the chunk there is made if it is not yet), so bodies fall onto the terrain.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        void OnEnable() {
            Physics.staticGeometryOverlap = OverlapsSolidVoxel;
        }

        void OnDisable() {
            if (Physics.staticGeometryOverlap == (System.Func<Bounds, bool>)OverlapsSolidVoxel) Physics.staticGeometryOverlap = null;
        }

        bool OverlapsSolidVoxel(Bounds box) {
            if (!initialized) return false;
            Vector3 min = box.min, max = box.max;
            for (int y = Mathf.FloorToInt(min.y); y <= Mathf.FloorToInt(max.y); y++) {
                for (int z = Mathf.FloorToInt(min.z); z <= Mathf.FloorToInt(max.z); z++) {
                    for (int x = Mathf.FloorToInt(min.x); x <= Mathf.FloorToInt(max.x); x++) {
                        if (GetVoxel(new Vector3d(x + 0.5, y + 0.5, z + 0.5), true, false).isSolid) return true;
                    }
                }
            }
            return false;
        }
    }
}
