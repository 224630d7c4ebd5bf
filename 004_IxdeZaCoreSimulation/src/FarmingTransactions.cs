using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Values start at 1, so 0 matches no crop stage.
/// </summary>
public enum CropStage : byte
{
    Prepared = 1, Planted, Sprouting, Growing, Mature, Harvested
}

public enum CropQuality : byte
{
    Normal = 1, High, Masterwork
}

/// <summary>
/// Accepted is 0, so a default status reads as Accepted.
/// </summary>
public enum FarmingTransactionStatus
{
    Accepted = 0, Rejected, NotFound, InvalidStage, Conflict, Duplicate
}
