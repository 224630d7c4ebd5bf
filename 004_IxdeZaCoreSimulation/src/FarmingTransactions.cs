/*
 * Crop stages, crop qualities and farming transaction results. Several CropStage names alias one
 * value: S1, Seed, Seedling and Newborn all equal Planted, and Watered equals Mature.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum CropStage : byte
{
    Prepared = 1, Planted, Sprouting, Growing, Mature, Harvested,
    Dead,
    Empty = Prepared,
    Tilled = Prepared,
    Seed = Planted,
    Seedling = Planted,
    Newborn = Planted,
    S1 = Planted,
    S2 = Sprouting,
    Vegetative = Sprouting,
    S3 = Growing,
    Reproductive = Growing,
    FullyGrown = Mature,
    Harvestable = Mature,
    Watered = Mature
}

public enum CropQuality : byte
{
    Normal = 1, High, Masterwork,
    /// <summary>
    /// None gives zero a name, so default(CropQuality) is None rather than an unnamed value.
    /// </summary>
    None = 0,
    Standard = Normal,
    Improved = High,
    Excellent = Masterwork
}

public enum FarmingTransactionStatus
{
    Accepted = 0, Rejected, NotFound, InvalidStage, Conflict, Duplicate,
    AlreadyCared = Duplicate
}
