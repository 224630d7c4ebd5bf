/*
 * Defines the commission board view model and the three requests the UI can send about it. A board
 * holds slots. Each slot carries rewards, objectives, reputation figures and separate accept,
 * complete and abandon flags. The slot, objective and item-reward sequences become read-only
 * arrays through CopyToArray; every other value is stored as given. Accepting addresses a slot by
 * board key and slot index. Completing and abandoning address an instance by its id.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.UI;

/// <summary>
/// No checks here: IsCompleted is stored as passed, so it need not agree with CurrentProgress
/// reaching TargetProgress.
/// </summary>
public readonly struct IxdeZaCommissionObjectiveUiSnapshot
{
    public IxdeZaCommissionObjectiveUiSnapshot(
        ContentKey descriptionKey,
        int currentProgress,
        int targetProgress,
        bool isCompleted)
    {
        DescriptionKey = descriptionKey;
        CurrentProgress = currentProgress;
        TargetProgress = targetProgress;
        IsCompleted = isCompleted;
    }

    public ContentKey DescriptionKey { get; }
    public int CurrentProgress { get; }
    public int TargetProgress { get; }
    public bool IsCompleted { get; }
}

public sealed class IxdeZaCommissionSlotUiSnapshot
{
    /// <summary>
    /// Nothing is validated here. The Can flags are stored as passed rather than derived from
    /// Status or from PlayerReputation against RequiredReputation.
    /// </summary>
    public IxdeZaCommissionSlotUiSnapshot(
        int slotIndex,
        ContentKey commissionKey,
        ContentKey displayNameKey,
        ContentKey descriptionKey,
        CommissionCategory category,
        CommissionSlotStatus status,
        int currencyReward,
        int reputationReward,
        ContentKey reputationFactionKey,
        IEnumerable<CommissionItemReward> itemRewards,
        IEnumerable<IxdeZaCommissionObjectiveUiSnapshot> objectives,
        int requiredReputation,
        int playerReputation,
        ulong instanceId,
        bool canAccept,
        bool canComplete,
        bool canAbandon)
    {
        SlotIndex = slotIndex;
        CommissionKey = commissionKey;
        DisplayNameKey = displayNameKey;
        DescriptionKey = descriptionKey;
        Category = category;
        Status = status;
        CurrencyReward = currencyReward;
        ReputationReward = reputationReward;
        ReputationFactionKey = reputationFactionKey;
        // Item rewards and objectives are exposed through read-only wrappers, so callers cannot
        // change the slot's lists through these properties.
        ItemRewards = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(itemRewards));
        Objectives = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(objectives));
        RequiredReputation = requiredReputation;
        PlayerReputation = playerReputation;
        InstanceId = instanceId;
        CanAccept = canAccept;
        CanComplete = canComplete;
        CanAbandon = canAbandon;
    }

    public int SlotIndex { get; }
    public ContentKey CommissionKey { get; }
    public ContentKey DisplayNameKey { get; }
    public ContentKey DescriptionKey { get; }
    public CommissionCategory Category { get; }
    public CommissionSlotStatus Status { get; }
    public int CurrencyReward { get; }
    public int ReputationReward { get; }
    public ContentKey ReputationFactionKey { get; }
    public IReadOnlyList<CommissionItemReward> ItemRewards { get; }
    public IReadOnlyList<IxdeZaCommissionObjectiveUiSnapshot> Objectives { get; }
    public int RequiredReputation { get; }
    public int PlayerReputation { get; }
    public ulong InstanceId { get; }
    public bool CanAccept { get; }
    public bool CanComplete { get; }
    public bool CanAbandon { get; }
}

public sealed class IxdeZaCommissionBoardSnapshot
{
    /// <summary>
    /// Only the board key is validated. Counts, cycle values and slots are stored unchecked, so
    /// ActiveCommissionCount above MaxActiveCommissions is kept as passed. isPending defaults to
    /// false.
    /// </summary>
    public IxdeZaCommissionBoardSnapshot(
        ContentKey boardKey,
        ContentKey nameKey,
        ulong cycleIndex,
        uint nextCycleTick,
        int activeCommissionCount,
        int maxActiveCommissions,
        IEnumerable<IxdeZaCommissionSlotUiSnapshot> slots,
        bool isPending = false)
    {
        if (!boardKey.IsValid) throw new ArgumentException("Board key must be valid.", nameof(boardKey));
        BoardKey = boardKey;
        NameKey = nameKey;
        CycleIndex = cycleIndex;
        NextCycleTick = nextCycleTick;
        ActiveCommissionCount = activeCommissionCount;
        MaxActiveCommissions = maxActiveCommissions;
        Slots = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(slots));
        IsPending = isPending;
    }

    public ContentKey BoardKey { get; }
    public ContentKey NameKey { get; }
    public ulong CycleIndex { get; }
    public uint NextCycleTick { get; }
    public int ActiveCommissionCount { get; }
    public int MaxActiveCommissions { get; }
    public IReadOnlyList<IxdeZaCommissionSlotUiSnapshot> Slots { get; }
    public bool IsPending { get; }
}

/// <summary>
/// Requires a valid board key; the slot index is not checked for range or sign.
/// </summary>
public readonly struct IxdeZaCommissionAcceptAction
{
    public IxdeZaCommissionAcceptAction(ContentKey boardKey, int slotIndex)
    {
        if (!boardKey.IsValid) throw new ArgumentException("Board key must be valid.", nameof(boardKey));
        BoardKey = boardKey;
        SlotIndex = slotIndex;
    }

    public ContentKey BoardKey { get; }
    public int SlotIndex { get; }
}

/// <summary>
/// The commission is identified by instance id alone, and any value, zero included, is accepted.
/// </summary>
public readonly struct IxdeZaCommissionCompleteAction
{
    public IxdeZaCommissionCompleteAction(ulong instanceId) => InstanceId = instanceId;
    public ulong InstanceId { get; }
}

public readonly struct IxdeZaCommissionAbandonAction
{
    public IxdeZaCommissionAbandonAction(ulong instanceId) => InstanceId = instanceId;
    public ulong InstanceId { get; }
}
