using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum InventoryTransactionStatus
{
    /// <summary>
    /// Accepted is 0, so a default status reads as Accepted.
    /// </summary>
    Accepted = 0,
    NotReady,
    Invalid,
    NotFound,
    Conflict,
    NoChange,
    InventoryFull,
    BackendRejected,
    MiningProgress,
    /// <summary>The target lies beyond the actor's reach.</summary>
    OutOfRange,
    /// <summary>The held tool cannot work this target yet.</summary>
    ToolInsufficient,
    /// <summary>The request went to the server and its answer has not arrived.</summary>
    NetworkPending,
    InvalidContent,
    RevisionConflict,
    Unavailable = NotReady,
    InvalidActor = Invalid,
    InvalidRequest = Invalid,
    InventoryConflict = Conflict
}
