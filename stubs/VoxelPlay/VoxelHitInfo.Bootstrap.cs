// Stand-in for Voxel Play's VoxelHitInfo: the placeholder, world item and collapse debris a ray hit,
// if any, and the debris cell hit (its position inside the debris and its index).
using UnityEngine;

namespace VoxelPlay {

    public partial struct VoxelHitInfo {
        public VoxelPlaceholder placeholder;
        public Item item;
        public VoxelCollapseDebris debris;
        public Vector3 debrisCellLocal;
        public int debrisCellIndex;
    }
}
