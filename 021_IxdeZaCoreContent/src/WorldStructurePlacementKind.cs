/*
 * Byte placement kinds 1 to 3. RidgedMountainField and HostAttached are aliases.
 */
namespace IxdeZa.Core.Content;

public enum WorldStructurePlacementKind : byte
{
    Fixed = 1,
    SeedGrid = 2,
    Hosted = 3,
    RidgedMountainField = SeedGrid,
    HostAttached = Hosted,
}
