// Stand-in for Voxel Play's ItemCategory: what kind of thing an item definition is.
namespace VoxelPlay {
    public enum ItemCategory {
        Voxel = 0,
        Torch = 1,
        General = 2,
        Model = 3
    }
}
