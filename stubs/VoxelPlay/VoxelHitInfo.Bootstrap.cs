// Stand-in for Voxel Play's VoxelHitInfo: the placeholder, world item and collapse debris a ray hit, if any.
namespace VoxelPlay {

    public partial struct VoxelHitInfo {
        public VoxelPlaceholder placeholder;
        public Item item;
        public VoxelCollapseDebris debris;
    }
}
