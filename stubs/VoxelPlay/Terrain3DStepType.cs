// Stand-in for Voxel Play's Terrain3DStepType: the operation of one step of the 3D terrain
// generator's density graph (see Terrain3DGraphStepRuntime for what each does).
namespace VoxelPlay {

    public enum Terrain3DStepType {
        Noise = 0,
        Constant = 1,
        Copy = 2,
        Invert = 3,
        Shift = 4,
        Scale = 5,
        Abs = 6,
        Square = 7,
        SquareRoot = 8,
        Floor = 9,
        Ceil = 10,
        Round = 11,
        ClampValue = 12,
        HeightFalloff = 13,
        Terrace = 14,
        Select = 15,
        Fill = 16,
        Sum = 17,
        Subtract = 18,
        Multiply = 19,
        Divide = 20,
        Average = 21,
        Last = 22,
        BiomeBlend = 23
    }
}
