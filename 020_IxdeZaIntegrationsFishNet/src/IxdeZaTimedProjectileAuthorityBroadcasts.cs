/*
 * Declares timed projectile messages: a launch command with direction, slot and sequence, and a
 * result giving the spawned projectile's position, velocity, and spawn and detonation times. Also
 * declares observer snapshots and their request, detonation events, and a Try-style delegate for
 * capturing a snapshot. Each detonation event carries an EventId, and the observer snapshot
 * reports LastDetonationEventId next to its projectiles.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaTimedProjectileCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public double DirectionX;
    public double DirectionY;
    public double DirectionZ;
    public uint ExpectedInventoryRevision;
    public int SelectedSlot;
    public ulong Sequence;
}

public struct IxdeZaTimedProjectileResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte TransportStatus;
    public bool HasAuthorityResult;
    public byte LaunchStatus;
    public ulong InstanceId;
    public double PositionX;
    public double PositionY;
    public double PositionZ;
    public double VelocityX;
    public double VelocityY;
    public double VelocityZ;
    public ulong SpawnedAt;
    public ulong DetonatesAt;
    public uint InventoryRevision;
    public string Message;
}

public struct IxdeZaTimedProjectileObserverSnapshotBroadcast : IBroadcast
{
    public ulong Revision;
    public ulong LastDetonationEventId;
    public IxdeZaTimedProjectileObserverWire[] Projectiles;
}

public struct IxdeZaTimedProjectileObserverWire
{
    public ulong InstanceId;
    public ulong OwnerId;
    public string ItemKey;
    public double PositionX;
    public double PositionY;
    public double PositionZ;
    public double VelocityX;
    public double VelocityY;
    public double VelocityZ;
    public ulong SpawnedAt;
    public ulong DetonatesAt;
    public ulong AdvancedThrough;
    public bool IsStopped;
}

public struct IxdeZaTimedProjectileObserverSnapshotRequestBroadcast : IBroadcast
{
    /// <summary>
    /// This is a single byte field, so the request carries no data of its own.
    /// </summary>
    public byte Reserved;
}

public struct IxdeZaTimedProjectileDetonationBroadcast : IBroadcast
{
    public ulong EventId;
    public ulong InstanceId;
    public ulong OwnerId;
    public ulong CommittedAt;
    public string ItemKey;
    public double PositionX;
    public double PositionY;
    public double PositionZ;
}

public enum IxdeZaTimedProjectileTransportStatus : byte
{
    /// <summary>
    /// Accepted is 0, so a default TransportStatus byte reads as Accepted.
    /// </summary>
    Accepted,
    Unauthenticated,
    Malformed,
    ServerUnavailable
}

/// <summary>
/// Implementations must assign snapshot on every return path, even when they return false.
/// </summary>
public delegate bool TryCaptureTimedProjectileObserverSnapshot(
    out IxdeZaTimedProjectileObserverSnapshotBroadcast snapshot);
