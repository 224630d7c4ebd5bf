/*
 * Declares the hitscan fire command, which carries a direction vector, selected slot and sequence.
 * Also declares its result, with transport and shot status, hit details and revisions.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaHitscanCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public double DirectionX;
    public double DirectionY;
    public double DirectionZ;
    public uint ExpectedInventoryRevision;
    public int SelectedSlot;
    public ulong Sequence;
}

public struct IxdeZaHitscanResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte TransportStatus;
    public bool HasAuthorityResult;
    public byte ShotStatus;
    public byte HitKind;
    public double Distance;
    public int ActualDamage;
    public ulong TargetId;
    public uint TargetRevision;
    public uint InventoryRevision;
    public string Message;
}

public enum IxdeZaHitscanTransportStatus : byte
{
    /// <summary>
    /// Accepted is 0, so a default TransportStatus byte reads as Accepted.
    /// </summary>
    Accepted,
    Unauthenticated,
    Malformed,
    ServerUnavailable
}
