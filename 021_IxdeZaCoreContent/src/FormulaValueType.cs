namespace IxdeZa.Core.Content;

/// <summary>
/// Values start at 1, so the default value 0 matches no type.
/// </summary>
public enum FormulaValueType : byte
{
    Boolean = 1,
    ScalarFixed = 2,
    VectorFixed = 3,
    Entity = 4,
    EntitySet = 5,
    Voxel = 6,
    Item = 7,
    Resource = 8,
}
