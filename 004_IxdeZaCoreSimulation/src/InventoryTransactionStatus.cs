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
    MiningProgress
}
