/*
 * Defines the ability wire messages: a client command, the server's result and actor reply,
 * batches of decisions with their effect events, and target snapshots with revisions. Abilities
 * are identified by the same four fields, IsAuthored, AbilityHandle, FormulaId and
 * FormulaRevision, which recur in the cast, command, effect event and result structs. Status
 * entries carry the same four fields with a Source prefix. Times are ulong server ticks.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaAbilityCastWire
{
    public bool IsAuthored;
    public uint AbilityHandle;
    public ulong FormulaId;
    public uint FormulaRevision;
    public IxdeZaAbilityTargetWire Target;
    public ulong StartedAtTick;
    public ulong CompletesAtTick;
}

public struct IxdeZaAbilityCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ushort SchemaVersion;
    /// <summary>
    /// UsesLoadoutSlot chooses between naming the ability by LoadoutSlot or by its handle and
    /// formula fields. All of these fields are sent either way, so the unused ones still take space
    /// in the message.
    /// </summary>
    public bool UsesLoadoutSlot;
    public byte LoadoutSlot;
    public bool IsAuthored;
    public uint AbilityHandle;
    public ulong FormulaId;
    public uint FormulaRevision;
    public IxdeZaAbilityTargetWire Target;
    /// <summary>
    /// These fields mirror ActorAbilityRevision and TargetRevision in IxdeZaAbilityResultWire,
    /// which are the values a reply reports back.
    /// </summary>
    public uint ExpectedActorAbilityRevision;
    public uint ExpectedTargetRevision;
}

public struct IxdeZaAbilityCooldownWire
{
    public uint AbilityHandle;
    public ulong ReadyAtTick;
}

public struct IxdeZaAbilityDecisionWire
{
    public byte Phase;
    public IxdeZaAbilityResultWire Result;
    public IxdeZaAbilityEffectEventWire[] Effects;
}

public struct IxdeZaAbilityEffectEventWire
{
    public bool IsAuthored;
    public uint AbilityHandle;
    public ulong FormulaId;
    public uint FormulaRevision;
    public ushort FormulaOperationIndex;
    public uint EffectHandle;
    public byte Family;
    public ulong SourceActorId;
    public IxdeZaAbilityTargetWire Target;
    public ulong AffectedEntityId;
    public uint PayloadHandle;
    public int Magnitude;
    public uint DurationTicks;
    public uint RadiusMillimeters;
    public ulong ServerTick;
    public uint[] ChildEffectHandles;
}

public struct IxdeZaAbilityEventBatchBroadcast : IBroadcast
{
    public ulong Sequence;
    public IxdeZaAbilityDecisionWire[] Decisions;
}

public struct IxdeZaAbilityResourceWire
{
    public uint ResourceHandle;
    public int Value;
}

public struct IxdeZaAbilityResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte TransportStatus;
    /// <summary>
    /// Result is present in the message even when HasAuthorityResult is false. In that case it
    /// holds whatever the sender left there, which is all zeros for a fresh struct.
    /// </summary>
    public bool HasAuthorityResult;
    public IxdeZaAbilityResultWire Result;
    public IxdeZaAbilityActorSnapshotWire ActorState;
}

public struct IxdeZaAbilityResultWire
{
    public ushort SchemaVersion;
    public byte Status;
    public ulong ActorId;
    public bool IsAuthored;
    public uint AbilityHandle;
    public ulong FormulaId;
    public uint FormulaRevision;
    public uint ActorAbilityRevision;
    public uint TargetRevision;
    public ulong ServerTick;
}

public struct IxdeZaAbilityStatusWire
{
    public uint StatusHandle;
    public bool IsAuthored;
    public uint SourceAbilityHandle;
    public ulong SourceFormulaId;
    public uint SourceFormulaRevision;
    public ulong SourceActorId;
    public byte Stacks;
    public ulong ExpiresAtTick;
    public byte Persistence;
}

public struct IxdeZaAbilityTargetSnapshotBroadcast : IBroadcast
{
    public ulong ServerTick;
    public IxdeZaAbilityTargetSnapshotWire[] Targets;
}

public struct IxdeZaAbilityTargetSnapshotWire
{
    public ushort SchemaVersion;
    public ulong ActorId;
    public uint Revision;
}

/// <summary>
/// Mode is a raw byte. The entity, position and chunk-plus-voxel fields are all sent whatever its
/// value.
/// </summary>
public struct IxdeZaAbilityTargetWire
{
    public byte Mode;
    public ulong EntityId;
    public double X;
    public double Y;
    public double Z;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int VoxelIndex;
}
