// Stand-in for Voxel Play's TerrainStepType: the operation of one step of the default terrain
// generator's height sequence (see TerrainGraphStepRuntime for what each does).
namespace VoxelPlay {

    public enum TerrainStepType {
        Noise = 0,
        NOISE_MAP = 1,
        HEIGHT_MAP = 2,
        VORONOI = 3,
        REMAP = 4,
        Constant = 5,
        Random = 6,
        Abs = 7,
        Round = 8,
        Exponent = 9,
        ClampValue = 10,
        Clamp = 11,
        Remap = 12,
        Floor = 13,
        Ceil = 14,
        Min = 15,
        Max = 16,
        VOXELS_3D = 17
    }
}
