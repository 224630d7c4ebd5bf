/*
 * Byte value types 1 to 9 carried by formula pieces.
 */
namespace IxdeZa.Core.Content;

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
    Action = 9,
    /// <summary>
    /// Each name below shares a base value. For example, Integer equals Boolean (1) and Direction
    /// equals Entity (4), and casting either gives that base number.
    /// </summary>
    Bool = Boolean,
    Integer = Boolean,
    Number = ScalarFixed,
    DecimalSI = ScalarFixed,
    Vector = VectorFixed,
    Position = VectorFixed,
    Direction = Entity,
    Area = EntitySet,
    SearchArea = EntitySet,
    Block = Voxel,
    ObjectSet = Voxel,
    Packed = Item,
    RelationSet = Item,
    Result = Resource,
    ObjectTagSet = Resource,
}
