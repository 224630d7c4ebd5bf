using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaCreatureInteractionCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong TargetId;
    /// <summary>
    /// Signed, matching the int Revision of IxdeZaCreatureSnapshotWire. Melee commands carry
    /// their target revision as a uint instead.
    /// </summary>
    public int ExpectedRevision;
    public string ActionKey;
}

public struct IxdeZaCreatureInteractionResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public int Status;
    public ulong ActorId;
    public string ActionKey;
    public IxdeZaCreatureSnapshotWire Snapshot;
    /// <summary>
    /// Value-type fields are always on the wire, so each optional group is paired with its own Has
    /// flag.
    /// </summary>
    public bool HasResourceResult;
    public int ResourceStatus;
    public string ResourceStatKey;
    public int ResourcePreviousValue;
    public int ResourceCurrentValue;
    public int TrackedStatValue;
    public bool HasProgressionResult;
    public int ProgressionStatus;
    public IxdeZaProgressionSnapshotWire Progression;
}

public struct IxdeZaCreatureSnapshotBroadcast : IBroadcast
{
    public IxdeZaCreatureSnapshotWire[] Creatures;
}

public struct IxdeZaCreatureSnapshotWire
{
    public ulong EntityId;
    public string CreatureKey;
    public int Corruption;
    public int Revision;
    public byte Resolution;
    public bool BondEligible;
}

/// <summary>
/// Same payload as one entry of IxdeZaCreatureSnapshotBroadcast. FishNet registers handlers per
/// type, so the two arrive at different handlers.
/// </summary>
public struct IxdeZaCreatureStateBroadcast : IBroadcast
{
    public IxdeZaCreatureSnapshotWire Creature;
}

public struct IxdeZaMeleeCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong TargetId;
    public uint ExpectedTargetRevision;
    public uint ExpectedInventoryRevision;
    public int SelectedSlot;
    public ulong Sequence;
}

public struct IxdeZaMeleeResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte TransportStatus;
    public bool HasAuthorityResult;
    public byte MeleeStatus;
    public int ActualDamage;
    public ulong TargetId;
    public uint TargetRevision;
    public string Message;
}

/// <summary>
/// Unnumbered, so Accepted is 0 and a zeroed TransportStatus reads as Accepted.
/// </summary>
public enum IxdeZaMeleeTransportStatus : byte
{
    Accepted,
    Unauthenticated,
    Malformed,
    ServerUnavailable,
    // The name the network melee probe uses for a command that reached the server.
    Delivered = Accepted
}
