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
    Water
}
