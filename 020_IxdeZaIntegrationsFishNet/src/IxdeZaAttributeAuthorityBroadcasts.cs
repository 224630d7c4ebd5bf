/*
 * Defines the attribute allocate and retrain intent, its result, and the handler delegate a host
 * supplies to apply an intent to an owner's progression.
 */
using FishNet.Broadcast;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet;

/// <summary>
/// This delegate is Try-style. Implementations must assign both out values on every return path,
/// including when they return false.
/// </summary>
public delegate bool IxdeZaAttributeMutationHandler(
    EntityId owner,
    IxdeZaAttributeIntentWire intent,
    out ProgressionSnapshot snapshot,
    out ProgressionMutationError error);

public enum IxdeZaAttributeActionKind : byte
{
    /// <summary>
    /// Numbering starts at 1, so a Kind byte of 0, the default, names no action.
    /// </summary>
    Allocate = 1,
    Retrain = 2
}

public enum IxdeZaAttributeTransportStatus : byte
{
    Accepted,
    Rejected
}

/// <summary>
/// Also handed to IxdeZaAttributeMutationHandler. Amount is signed, so the type itself allows
/// negative values.
/// </summary>
public struct IxdeZaAttributeIntentWire : IBroadcast
{
    public ulong RequestId;
    public ulong OwnerId;
    public uint ExpectedRevision;
    public uint AttributeHandle;
    public int Amount;
    public byte Kind;
}

public struct IxdeZaAttributeAllocationWire
{
    public uint AttributeHandle;
    public int Rank;
}

public struct IxdeZaAttributeResultWire : IBroadcast
{
    public ulong RequestId;
    public byte Kind;
    public byte TransportStatus;
    public bool Success;
    public byte Error;
    public IxdeZaProgressionSnapshotWire Snapshot;
}
