/*
 * Declares the commission board messages: an accept, complete or abandon command with its result,
 * a board snapshot listing slots for one cycle, and a per-player snapshot of active commissions
 * with their objectives and rewards. Ticks in these structs are uint, while cycle indexes and ids
 * are ulong.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public enum IxdeZaCommissionActionKind : byte
{
    /// <summary>
    /// Numbering starts at 1. The Action bytes in the command and result carry these values, so 0
    /// names no action.
    /// </summary>
    Accept = 1,
    Complete = 2,
    Abandon = 3
}

public struct IxdeZaActiveCommissionWire
{
    public ulong InstanceId;
    public string BoardKey;
    public int SlotIndex;
    public string CommissionKey;
    public byte Category;
    public ulong Owner;
    public IxdeZaCommissionObjectiveWire[] Objectives;
    public IxdeZaCommissionRewardWire Reward;
    public uint AcceptedTick;
    public uint ExpiryTick;
    public byte Status;
}

public struct IxdeZaCommissionActionCommandBroadcast : IBroadcast
{
    /// <summary>
    /// All fields are sent for every Action, whichever of them that action reads.
    /// </summary>
    public ulong RequestId;
    public byte Action;
    public string BoardKey;
    public int SlotIndex;
    public ulong ActiveCommissionId;
}

public struct IxdeZaCommissionActionResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte Action;
    public byte Status;
    public string Message;
    public ulong CommissionInstanceId;
    public IxdeZaCommissionRewardWire GrantedReward;
}

public struct IxdeZaCommissionBoardSnapshotBroadcast : IBroadcast
{
    public string BoardKey;
    public ulong CycleIndex;
    public uint CycleStartTick;
    public uint NextCycleTick;
    public IxdeZaCommissionSlotWire[] Slots;
}

public struct IxdeZaCommissionItemRewardWire
{
    public string ItemKey;
    public int Amount;
}

public struct IxdeZaCommissionObjectiveWire
{
    public ulong ObjectiveId;
    public byte Kind;
    public int CurrentProgress;
    public int TargetProgress;
    public byte Status;
}

public struct IxdeZaCommissionRewardWire
{
    public int CurrencyReward;
    public string ReputationFactionKey;
    public int ReputationReward;
    /// <summary>
    /// ItemRewards can list several items, each one an ItemKey with a signed int Amount.
    /// </summary>
    public IxdeZaCommissionItemRewardWire[] ItemRewards;
}

public struct IxdeZaCommissionSlotWire
{
    public int SlotIndex;
    public string CommissionKey;
    public byte Category;
    public ulong CycleIndex;
    public byte Status;
    public ulong AcceptedBy;
    public uint AcceptedTick;
    public uint ExpiryTick;
}

public struct IxdeZaPlayerCommissionsSnapshotBroadcast : IBroadcast
{
    public ulong OwnerId;
    public IxdeZaActiveCommissionWire[] ActiveCommissions;
}
