using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

public enum VoxelHitFace : byte
{
    NegativeX,
    PositiveX,
    NegativeY,
    PositiveY,
    NegativeZ,
    PositiveZ,
    Top = PositiveY,
    Above = PositiveY,
    Bottom = NegativeY,
    Below = NegativeY
}

/// <summary>
/// Numbering starts at 1, so the default value 0 names no placement kind.
/// </summary>
public enum VoxelShapePlacementKind : byte
{
    Slab = 1,
    Stair = 2,
    Fence = 3,
    Wall = 4,
    Stairs = Stair
}

public enum VoxelSlabHalf : byte
{
    Lower,
    Upper,
    Top = Upper
}

public enum VoxelStairShape : byte
{
    Straight,
    InnerLeft,
    InnerRight,
    OuterLeft,
    OuterRight
}

/// <summary>
/// Starts at 1, so a default value of 0 is neither Open nor Close.
/// </summary>
public enum VoxelInteractionAction : byte
{
    Open = 1,
    Close = 2,
    OpenDoor = Open,
    // The network root's name for toggling a door shut: the closed state's primary action is Open.
    Toggle = Open,
    // The creative pick's name: an open door picks as the closed door it closes to.
    Pick = Close
}

public enum VoxelStateInteractionStatus
{
    Accepted,
    NotReady,
    Invalid,
    Conflict,
    Unsupported,
    BackendRejected,
    // Other names the command handlers use for the same outcomes.
    Unavailable = NotReady,
    InvalidTarget = Invalid,
    RevisionConflict = Conflict,
    NoChange = Unsupported
}
