namespace IxdeZa.Packs.BuiltIn;

public enum BuiltInBlockSoundMaterial : int
{
    Stone = 0,
    Wood = 1,
    Soil = 2,
    Sand = 3,
    Grass = 4,
    Snow = 5,
    Glass = 6,
    Metal = 7,
    Soft = 8,
    Water = 9,
    Silent = 10,
    // Materials the presentation tells apart that no built-in catalog row assigns yet.
    Leaves = 11,
    Clay = 12,
    MetalMesh = 13,
    GenericStack = 14,
    // Other names callers use for the same materials.
    Dirt = Soil,
    Plant = Grass,
    MetalHeavy = Metal,
    ClothAndHide = Soft,
    Fluid = Water,
}

/// <summary>
/// Saved in compact form, so keep values fixed; zero names no kind.
/// </summary>
public enum BuiltInShapeStateKind : byte
{
    SlabMerged = 1,
    Stair = 2,
    Fence = 3,
    Wall = 4,
    Slab = SlabMerged,
}

/// <summary>
/// A zero byte reads as Straight.
/// </summary>
public enum BuiltInStairShapeKind : byte
{
    Straight = 0,
    InnerLeft = 1,
    InnerRight = 2,
    OuterLeft = 3,
    OuterRight = 4,
}
