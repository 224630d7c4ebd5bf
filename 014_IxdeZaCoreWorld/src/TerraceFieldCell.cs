using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// Stored as a byte, and Bund is 0, the default cell.
/// </summary>
public enum TerraceFieldCell : byte
{
    Bund,
    Crop,
    Water,
    // Names the field owners use for a basin cell: level, flooded for rice, sown.
    Planar = Crop,
    Paddy = Crop,
    Growing = Crop
}
