using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// Same bits as VoxelWallMask; NegativeX|PositiveZ is 1+8 = 9.
/// </summary>
[System.Flags]
public enum VoxelFenceMask : byte
{
    None = 0,
    NegativeX = 1 << 0,
    PositiveX = 1 << 1,
    NegativeZ = 1 << 2,
    PositiveZ = 1 << 3,
    // Compass names: x runs west to east, z runs north to south.
    West = NegativeX,
    East = PositiveX,
    North = NegativeZ,
    South = PositiveZ
}

[System.Flags]
public enum VoxelWallMask : byte
{
    None = 0,
    NegativeX = 1 << 0,
    PositiveX = 1 << 1,
    NegativeZ = 1 << 2,
    PositiveZ = 1 << 3
}
