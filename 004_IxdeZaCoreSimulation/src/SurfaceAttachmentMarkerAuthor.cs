/*
 * Result codes for surface attachment support, source intent and item debit. Zero is Unavailable,
 * Invalid or Unknown in each enum. Every named debit alias folds onto Consumed.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum SurfaceAttachmentSupportState : int
{
    Unavailable = 0,
    NotFound,
    Supported,
    Unsupported,
    Still = Supported
}

internal enum SourceIntentStatus : int
{
    Invalid = 0,
    NotReady,
    Conflict,
    Described,
    Ready = Described
}

public enum SurfaceAttachmentDebit : byte
{
    Unknown = 0,
    Consumed,
    NotConsumed,
    ConsumeInventoryItem = Consumed,
    ActorInventoryItem = Consumed,
    PlayerInventoryQuantity = Consumed,
    RemovedFromHolder = Consumed
}
