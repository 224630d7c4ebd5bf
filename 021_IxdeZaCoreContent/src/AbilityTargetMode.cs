/*
 * Byte codes for how an ability picks its target, Unknown (0) through Voxel (5). Each extra name
 * aliases one of those six values.
 */
namespace IxdeZa.Core.Content;

public enum AbilityTargetMode : byte
{
    Unknown = 0,
    None = Unknown,
    Self = 1,
    Entity = 2,
    Point = 3,
    Direction = 4,
    Voxel = 5,
    Unspecified = Unknown,
    Actor = Entity,
    Ranged = Entity,
    Position = Point,
    Area = Point,
    Vector = Direction,
    SelectedVector = Direction,
    Projectile = Direction,
    Terrain = Voxel,
}
