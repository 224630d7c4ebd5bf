// Stand-in for Voxel Play's RenderType: how a voxel definition is drawn. Nothing is drawn here;
// the value tells solid, water, vegetation and model voxels apart. The project names some kinds
// in more than one way; those names are aliases.
namespace VoxelPlay {

    public enum RenderType {
        Opaque = 0,
        Cutout = 1,
        CutoutCross = 2,
        Water = 3,
        Transp6tex = 4,
        Custom = 5,
        Empty = 6,
        Opaque6tex = 7,
        OpaqueAnimated = 8,
        OpaqueNoAO = 9,
        Cloud = 10,
        Lava = 11,
        MicroMesh = 12,
        CustomToAdd = 13,
        Log = 14,
        ModelHologram = 15,
        ModelAsVoxel = 16,

        Cube = Opaque,
        CubeWithMask = Cutout,
        CutOutCube = Cutout,
        CubeCutout = Cutout,
        CutOutCubeInverted = Cutout,
        Foliage = CutoutCross,
        Transp = Transp6tex,
        Transparent = Transp6tex,
        Transparent6tex = Transp6tex,
        CubeTranslucent = Transp6tex,
        CubeCutoutTranslucent = Transp6tex,
        Model = Custom,
        CustomModel = Custom,
        Fluid = Water,
        Liquid = Water,
        CubeLiquid = Water,
        CubeStanding = Water,
        WaterSurfaceExternal = Water,
        Cascade = Water
    }
}
