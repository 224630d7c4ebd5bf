namespace IxdeZa.Core.Kernel;

/// <summary>
/// A creative-mode operation. The numbers are stored in receipts: inventory operations are 1 to 3
/// and block operations 4 and 5.
/// </summary>
public enum CreativeOperation : ushort
{
    None = 0,
    GrantItems = 1,
    GiveItem = GrantItems,
    RemoveItems = 2,
    RemoveItem = RemoveItems,
    ClearInventory = 3,
    PlaceBlock = 4,
    PlaceVoxel = PlaceBlock,
    BreakBlock = 5,
    BreakVoxel = BreakBlock,
    ClearVoxel = BreakBlock,
    PickBlock = 6,
    Fly = 7,
    IgnoreDamage = 8,
    TemporaryImmunity = IgnoreDamage,
}
