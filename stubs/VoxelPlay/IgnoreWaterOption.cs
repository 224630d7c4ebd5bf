// Stand-in for Voxel Play's IgnoreWaterOption: whether a ray cast passes through water voxels.
namespace VoxelPlay {

    public enum IgnoreWaterOption {
        None = 0,
        Ignore = 1,
        RespectIgnoreWaterFlagInItemDefinition = 2,

        NoIgnore = None,
        DontIntersectWater = Ignore,
        Exclude = Ignore,
        Always = Ignore,
        Everywhere = Ignore
    }
}
