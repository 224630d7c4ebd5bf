// Stand-in for Voxel Play's CustomVoxelMaterial: which material a custom (model) voxel is drawn with.
namespace VoxelPlay {
    public enum CustomVoxelMaterial {
        Default = 0,
        PrefabMaterial = 1,
        None = 2
    }
}
