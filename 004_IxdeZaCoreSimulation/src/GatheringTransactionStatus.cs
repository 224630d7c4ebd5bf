/*
 * Gathering results numbered from 1. ResultCommitFailed equals Rejected, and ItemNotFound and
 * NodeNotFound both equal NotFound, so these cannot be told apart.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum GatheringTransactionStatus : byte
{
    Accepted = 1,
    Rejected,
    NotFound,
    OutOfRange,
    MissingTool,
    InsufficientToolTier,
    Depleted,
    Reserved,
    InventoryFull,
    Duplicate,
    MutationReserved,
    ResultCommitFailed = Rejected,
    ItemNotFound = NotFound,
    NodeNotFound = NotFound
}
