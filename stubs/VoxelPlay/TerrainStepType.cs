// Stand-in for Voxel Play's TerrainStepType: the operation of one step of the default terrain
// generator. Upper-case names are the project's other names for the same operations.
namespace VoxelPlay {

    public enum TerrainStepType {
        Noise = 0,
        Constant = 1,
        Random = 2,
        Abs = 3,
        Floor = 4,
        Ceil = 5,
        Round = 6,
        Exponent = 7,
        Clamp = 8,
        Min = 9,
        Max = 10,
        Remap = 11,
        VORONOI = 12,
        VOXELS_3D = 13,

        NOISE_MAP = Noise,
        HEIGHT_MAP = Noise,
        ClampValue = Clamp,
        REMAP = Remap
    }
}
