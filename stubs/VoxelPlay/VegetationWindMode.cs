// Stand-in for Voxel Play's vegetation wind mode: how plants sway (nothing is drawn).
namespace VoxelPlay {

    public enum VegetationWindMode {
        Default = 0
    }
}
