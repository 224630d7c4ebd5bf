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
