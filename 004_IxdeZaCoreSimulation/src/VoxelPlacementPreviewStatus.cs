/*
 * Placement preview results with None at zero and Valid next; three later names alias
 * ChunkUnloaded, BlockedByPlayer and UnsupportedItem.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum VoxelPlacementPreviewStatus : byte
{
    None,
    Valid,
    Occupied,
    OutOfRange,
    ChunkUnloaded,
    MissingItem,
    PermissionDenied,
    BlockedByPlayer,
    UnsupportedItem,
    ChunkUnavailable = ChunkUnloaded,
    BlockedByActor = BlockedByPlayer,
    InvalidShape = UnsupportedItem
}
