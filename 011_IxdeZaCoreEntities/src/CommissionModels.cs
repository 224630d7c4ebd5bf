/*
 * Defines the content and runtime records for commission boards: item, currency and reputation
 * rewards, commission definitions grouped into board pools, per-cycle slot values, board
 * snapshots, and one mutable record, an accepted commission whose objective progress and status
 * change over time. Constructors check keys, counts and ranges up front. They copy incoming
 * sequences into arrays behind read-only wrappers, so later changes to the caller's collection do
 * not reach a built object. A pool uses each definition's category tests to confirm it can fill
 * every slot and meet its combat and economic minimums. Changes to an accepted commission go
 * through a mutation reservation that can refuse them. Outcomes come back as small
 * status-plus-message result structs.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>
/// Pairs an item key with a positive amount and compares by value. The constructor rejects invalid
/// keys and amounts of zero or less, but a default instance of this struct never runs the
/// constructor.
/// </summary>
public readonly struct CommissionItemReward : IEquatable<CommissionItemReward>
{
    public CommissionItemReward(ContentKey itemKey, int amount)
    {
        if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Amount must be greater than zero.");
        ItemKey = itemKey;
        Amount = amount;
    }

    public ContentKey ItemKey { get; }
    public int Amount { get; }

    /// <summary>
    /// Two rewards are equal only when both key and amount match, and the hash combines the same
    /// two fields, so equal values hash alike.
    /// </summary>
    public bool Equals(CommissionItemReward other) => ItemKey.Equals(other.ItemKey) && Amount == other.Amount;
    public override bool Equals(object? obj) => obj is CommissionItemReward other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(ItemKey, Amount);

    public static bool operator ==(CommissionItemReward left, CommissionItemReward right) => left.Equals(right);
    public static bool operator !=(CommissionItemReward left, CommissionItemReward right) => !left.Equals(right);
}

/// <summary>
/// Holds a currency amount, a faction reputation grant and a list of item grants for one
/// commission. Both numeric rewards must be zero or more, so a reward with zero currency and no
/// other grants is valid.
/// </summary>
public sealed class CommissionReward
{
    /// <summary>
    /// Shared zero reward with a default faction key and no item rewards supplied, returned by
    /// Empty each time instead of being rebuilt.
    /// </summary>
    private static readonly CommissionReward EmptyInstance = new(0, default, 0);

    public CommissionReward(
        int currencyReward,
        ContentKey reputationFactionKey = default,
        int reputationReward = 0,
        IEnumerable<CommissionItemReward>? itemRewards = null)
    {
        if (currencyReward < 0)
            throw new ArgumentOutOfRangeException(nameof(currencyReward));

        if (reputationReward < 0)
            throw new ArgumentOutOfRangeException(nameof(reputationReward));

        // Each copied entry is checked again because a default CommissionItemReward skips its
        // constructor checks. For example, an entry whose Amount is 0 throws here even though the
        // struct type itself forbids that.
        var rewards = EquipmentSnapshot.CopyToArray(itemRewards);
        for (var index = 0; index < rewards.Length; index++)
        {
            if (!rewards[index].ItemKey.IsValid || rewards[index].Amount <= 0)
                throw new ArgumentException("Item reward contains invalid item or non-positive amount.");
        }

        CurrencyReward = currencyReward;
        ReputationFactionKey = reputationFactionKey;
        ReputationReward = reputationReward;
        // The array is only exposed through a read-only wrapper, so the item list cannot be
        // changed through this object after construction.
        ItemRewards = Array.AsReadOnly(rewards);
    }

    public static CommissionReward Empty => EmptyInstance;

    public int CurrencyReward { get; }
    public ContentKey ReputationFactionKey { get; }
    public int ReputationReward { get; }
    public IReadOnlyList<CommissionItemReward> ItemRewards { get; }
}

/// <summary>
/// Describes one commission: its key and text keys, a non-empty list of objectives, the reward, an
/// optional reputation requirement and a duration in ticks.
/// </summary>
public sealed class CommissionDefinition
{
    public CommissionDefinition(
        ContentKey key,
        CommissionCategory category,
        ContentKey displayNameKey,
        ContentKey descriptionKey,
        IEnumerable<QuestObjectiveDefinition> objectives,
        CommissionReward reward,
        int requiredReputation = 0,
        ContentKey requiredFactionKey = default,
        uint durationTicks = 0)
    {
        if (!key.IsValid) throw new ArgumentException("Commission key must be valid.", nameof(key));
        if (!displayNameKey.IsValid) throw new ArgumentException("Display name key must be valid.", nameof(displayNameKey));
        if (!descriptionKey.IsValid) throw new ArgumentException("Description key must be valid.", nameof(descriptionKey));
        if (objectives is null) throw new ArgumentNullException(nameof(objectives));
        if (reward is null) throw new ArgumentNullException(nameof(reward));
        // Only the required reputation is range-checked; RequiredFactionKey may stay default and
        // DurationTicks accepts any value, including zero.
        if (requiredReputation < 0) throw new ArgumentOutOfRangeException(nameof(requiredReputation));

        // Objectives are copied before the checks so the count and null tests run on a fixed
        // array; an empty sequence throws rather than building a commission that could never be
        // finished.
        var objectivesArray = EquipmentSnapshot.CopyToArray(objectives);
        if (objectivesArray.Length == 0)
            throw new ArgumentException("A commission requires at least one objective.", nameof(objectives));

        for (var i = 0; i < objectivesArray.Length; i++)
        {
            if (objectivesArray[i] is null)
                throw new ArgumentException("Commission objective cannot be null.", nameof(objectives));
        }

        Key = key;
        Category = category;
        DisplayNameKey = displayNameKey;
        DescriptionKey = descriptionKey;
        Objectives = Array.AsReadOnly(objectivesArray);
        Reward = reward;
        RequiredReputation = requiredReputation;
        RequiredFactionKey = requiredFactionKey;
        DurationTicks = durationTicks;
    }

    public ContentKey Key { get; }
    public CommissionCategory Category { get; }
    public ContentKey DisplayNameKey { get; }
    public ContentKey DescriptionKey { get; }
    public IReadOnlyList<QuestObjectiveDefinition> Objectives { get; }
    public CommissionReward Reward { get; }
    public int RequiredReputation { get; }
    public ContentKey RequiredFactionKey { get; }
    public uint DurationTicks { get; }

    /// <summary>
    /// Gathering, Crafting, Delivery and Civic count as economic, and only Combat counts as combat.
    /// The two sets do not overlap, so a definition adds to at most one of a pool's minimum counts,
    /// and any other category adds to neither.
    /// </summary>
    public bool IsEconomic =>
        Category == CommissionCategory.Gathering ||
        Category == CommissionCategory.Crafting ||
        Category == CommissionCategory.Delivery ||
        Category == CommissionCategory.Civic;

    public bool IsCombat => Category == CommissionCategory.Combat;
}

/// <summary>
/// Candidate commissions for one board, with the cycle length, the number of slots and how many
/// slots must be combat or economic.
/// </summary>
public sealed class CommissionBoardPoolDefinition
{
    public CommissionBoardPoolDefinition(
        ContentKey boardKey,
        uint cycleDurationTicks,
        int slotCount,
        int minCombatCount,
        int minEconomicCount,
        IEnumerable<CommissionDefinition> commissions)
    {
        if (!boardKey.IsValid) throw new ArgumentException("Board key must be valid.", nameof(boardKey));
        if (cycleDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(cycleDurationTicks), "Cycle duration must be greater than zero.");
        if (slotCount <= 0) throw new ArgumentOutOfRangeException(nameof(slotCount), "Slot count must be greater than zero.");
        if (minCombatCount < 0) throw new ArgumentOutOfRangeException(nameof(minCombatCount));
        if (minEconomicCount < 0) throw new ArgumentOutOfRangeException(nameof(minEconomicCount));
        // The two minimums together must fit in the slots. For example, with slotCount 5, minimums
        // of 2 combat and 3 economic pass, while 2 and 4 throw.
        if (minCombatCount + minEconomicCount > slotCount)
            throw new ArgumentException("Sum of minimum combat and economic count cannot exceed total slot count.");
        if (commissions is null) throw new ArgumentNullException(nameof(commissions));

        var commissionsArray = EquipmentSnapshot.CopyToArray(commissions);
        // The pool needs at least one commission per slot. With 5 slots and only 4 commissions the
        // constructor throws, even when both minimums are met.
        if (commissionsArray.Length < slotCount)
            throw new ArgumentException("Commission pool must contain at least as many commissions as slot count.", nameof(commissions));

        // Counts the candidates in each group to check the minimums against the whole pool. For
        // example, 3 Combat, 2 Gathering and 1 Crafting give combatCount 3 and economicCount 3,
        // which satisfies minimums of 2 and 3.
        int combatCount = 0, economicCount = 0;
        for (var i = 0; i < commissionsArray.Length; i++)
        {
            if (commissionsArray[i].IsCombat) combatCount++;
            if (commissionsArray[i].IsEconomic) economicCount++;
        }

        if (combatCount < minCombatCount)
            throw new ArgumentException($"Commission pool has only {combatCount} combat commissions, but requires at least {minCombatCount}.");
        if (economicCount < minEconomicCount)
            throw new ArgumentException($"Commission pool has only {economicCount} economic commissions, but requires at least {minEconomicCount}.");

        BoardKey = boardKey;
        CycleDurationTicks = cycleDurationTicks;
        SlotCount = slotCount;
        MinCombatCount = minCombatCount;
        MinEconomicCount = minEconomicCount;
        Commissions = Array.AsReadOnly(commissionsArray);
    }

    public ContentKey BoardKey { get; }
    public uint CycleDurationTicks { get; }
    public int SlotCount { get; }
    public int MinCombatCount { get; }
    public int MinEconomicCount { get; }
    public IReadOnlyList<CommissionDefinition> Commissions { get; }
}

/// <summary>
/// Holds the state of one board slot in one cycle. Nothing here validates the values, and a change
/// means building a new value.
/// </summary>
public readonly struct CommissionSlot : IEquatable<CommissionSlot>
{
    public CommissionSlot(
        int slotIndex,
        ContentKey commissionKey,
        CommissionCategory category,
        ulong cycleIndex,
        CommissionSlotStatus status,
        EntityId acceptedBy,
        uint acceptedTick,
        uint expiryTick)
    {
        SlotIndex = slotIndex;
        CommissionKey = commissionKey;
        Category = category;
        CycleIndex = cycleIndex;
        Status = status;
        AcceptedBy = acceptedBy;
        AcceptedTick = acceptedTick;
        ExpiryTick = expiryTick;
    }

    public int SlotIndex { get; }
    public ContentKey CommissionKey { get; }
    public CommissionCategory Category { get; }
    public ulong CycleIndex { get; }
    public CommissionSlotStatus Status { get; }
    public EntityId AcceptedBy { get; }
    public uint AcceptedTick { get; }
    public uint ExpiryTick { get; }

    public bool IsAvailable => Status == CommissionSlotStatus.Available;

    /// <summary>
    /// Equality compares all eight fields, so a slot that differs only in accepted tick or owner is
    /// not equal.
    /// </summary>
    public bool Equals(CommissionSlot other) =>
        SlotIndex == other.SlotIndex &&
        CommissionKey.Equals(other.CommissionKey) &&
        Category == other.Category &&
        CycleIndex == other.CycleIndex &&
        Status == other.Status &&
        AcceptedBy.Equals(other.AcceptedBy) &&
        AcceptedTick == other.AcceptedTick &&
        ExpiryTick == other.ExpiryTick;

    public override bool Equals(object? obj) => obj is CommissionSlot other && Equals(other);

    /// <summary>
    /// The hash uses only four of the compared fields, which still keeps equal slots hashing alike
    /// because those fields are part of the equality check.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SlotIndex, CommissionKey, CycleIndex, (byte)Status);

    public static bool operator ==(CommissionSlot left, CommissionSlot right) => left.Equals(right);
    public static bool operator !=(CommissionSlot left, CommissionSlot right) => !left.Equals(right);
}

/// <summary>
/// A commission accepted by one owner, holding its live objective progress and a status that can
/// move to completed, expired or abandoned.
/// </summary>
public sealed class ActiveCommission
{
    /// <summary>
    /// The objective list is the only storage for progress. _objectiveView wraps the same list, so
    /// Objectives reflects every UpdateObjective call without copying.
    /// </summary>
    private readonly List<QuestObjectiveProgress> _objectives;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<QuestObjectiveProgress> _objectiveView;
    /// <summary>
    /// Gate that every change to this commission must pass; when it refuses entry, the change
    /// throws instead of applying.
    /// </summary>
    private readonly StoreMutationReservation _mutations;

    /// <summary>
    /// Public entry point that gives the commission its own new reservation, so nothing outside
    /// this object can hold its changes back.
    /// </summary>
    public ActiveCommission(
        ulong instanceId,
        ContentKey boardKey,
        int slotIndex,
        ContentKey commissionKey,
        CommissionCategory category,
        EntityId owner,
        IEnumerable<QuestObjectiveProgress> objectives,
        CommissionReward reward,
        uint acceptedTick,
        uint expiryTick,
        CommissionSlotStatus status = CommissionSlotStatus.Accepted)
        : this(
            instanceId,
            boardKey,
            slotIndex,
            commissionKey,
            category,
            owner,
            objectives,
            reward,
            acceptedTick,
            expiryTick,
            status,
            new StoreMutationReservation())
    {
    }

    /// <summary>
    /// Internal constructor that lets code in this assembly pass in a reservation, possibly one
    /// shared with other objects, so their changes are admitted together.
    /// </summary>
    internal ActiveCommission(
        ulong instanceId,
        ContentKey boardKey,
        int slotIndex,
        ContentKey commissionKey,
        CommissionCategory category,
        EntityId owner,
        IEnumerable<QuestObjectiveProgress> objectives,
        CommissionReward reward,
        uint acceptedTick,
        uint expiryTick,
        CommissionSlotStatus status,
        StoreMutationReservation mutations)
    {
        if (instanceId == 0) throw new ArgumentException("Instance ID cannot be zero.", nameof(instanceId));
        if (!boardKey.IsValid) throw new ArgumentException("Board key must be valid.", nameof(boardKey));
        if (!commissionKey.IsValid) throw new ArgumentException("Commission key must be valid.", nameof(commissionKey));
        if (!owner.IsValid) throw new ArgumentException("Owner entity must be valid.", nameof(owner));
        if (reward is null) throw new ArgumentNullException(nameof(reward));

        // The objectives are copied here, and the list never changes size afterwards because
        // UpdateObjective only replaces entries.
        var objectivesArray = EquipmentSnapshot.CopyToArray(objectives);

        InstanceId = instanceId;
        BoardKey = boardKey;
        SlotIndex = slotIndex;
        CommissionKey = commissionKey;
        Category = category;
        Owner = owner;
        _objectives = new List<QuestObjectiveProgress>(objectivesArray);
        _objectiveView = _objectives.AsReadOnly();
        _mutations = mutations ?? throw new ArgumentNullException(nameof(mutations));
        Reward = reward;
        AcceptedTick = acceptedTick;
        ExpiryTick = expiryTick;
        Status = status;
    }

    public ulong InstanceId { get; }
    public ContentKey BoardKey { get; }
    public int SlotIndex { get; }
    public ContentKey CommissionKey { get; }
    public CommissionCategory Category { get; }
    public EntityId Owner { get; }
    public IReadOnlyList<QuestObjectiveProgress> Objectives => _objectiveView;
    public CommissionReward Reward { get; }
    public uint AcceptedTick { get; }
    public uint ExpiryTick { get; }
    public CommissionSlotStatus Status { get; private set; }

    public bool IsActive => Status == CommissionSlotStatus.Accepted;
    public bool IsCompleted => Status == CommissionSlotStatus.Completed;
    /// <summary>
    /// An ExpiryTick of 0 means the commission never expires. Otherwise it expires only after the
    /// expiry tick: with ExpiryTick 100, tick 100 is not expired and tick 101 is.
    /// </summary>
    public bool IsExpired(uint currentTick) => ExpiryTick > 0 && currentTick > ExpiryTick;

    public bool AreAllObjectivesComplete
    {
        get
        {
            // A commission with no objectives reports false here, so it is never treated as fully
            // complete.
            if (_objectives.Count == 0) return false;
            for (var i = 0; i < _objectives.Count; i++)
            {
                if (!_objectives[i].IsCompleted) return false;
            }
            return true;
        }
    }

    public void UpdateObjective(int index, QuestObjectiveProgress updated)
    {
        // The mutation is entered before the index check, so a refused reservation throws even for
        // an out-of-range index. An index outside 0 to Count-1 is otherwise ignored without an
        // error.
        using var mutation = EnterMutation();
        if (index >= 0 && index < _objectives.Count)
            _objectives[index] = updated;
    }

    public void MarkCompleted() => SetStatus(CommissionSlotStatus.Completed);
    public void MarkExpired() => SetStatus(CommissionSlotStatus.Expired);
    public void MarkAbandoned() => SetStatus(CommissionSlotStatus.Abandoned);

    /// <summary>
    /// Writes the new status without looking at the current one, so each Mark method overwrites
    /// whatever status was there before.
    /// </summary>
    private void SetStatus(CommissionSlotStatus status)
    {
        using var mutation = EnterMutation();
        Status = status;
    }

    /// <summary>
    /// Turns a refused entry into an InvalidOperationException. Callers hold the returned scope in
    /// a using statement so it is disposed when their change finishes.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterMutation()
    {
        var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            throw new InvalidOperationException("Commission mutations are reserved; retry after admission opens.");
        return scope;
    }
}

/// <summary>
/// Point-in-time view of a board's cycle and its slots. The slots are copied but not validated
/// against the board or each other.
/// </summary>
public sealed class CommissionBoardSnapshot
{
    public CommissionBoardSnapshot(
        ContentKey boardKey,
        ulong cycleIndex,
        uint cycleStartTick,
        uint nextCycleTick,
        IEnumerable<CommissionSlot> slots)
    {
        BoardKey = boardKey;
        CycleIndex = cycleIndex;
        CycleStartTick = cycleStartTick;
        NextCycleTick = nextCycleTick;
        Slots = Array.AsReadOnly(EquipmentSnapshot.CopyToArray(slots));
    }

    public ContentKey BoardKey { get; }
    public ulong CycleIndex { get; }
    public uint CycleStartTick { get; }
    public uint NextCycleTick { get; }
    public IReadOnlyList<CommissionSlot> Slots { get; }
}

/// <summary>
/// Outcome of an accept attempt: the status, a message that is never null, and the new commission
/// on success.
/// </summary>
public readonly struct CommissionAcceptResult
{
    public CommissionAcceptResult(CommissionAcceptStatus status, string message, ActiveCommission? commission)
    {
        Status = status;
        Message = message ?? string.Empty;
        Commission = commission;
    }

    public CommissionAcceptStatus Status { get; }
    public string Message { get; }
    public ActiveCommission? Commission { get; }
    public bool IsSuccess => Status == CommissionAcceptStatus.Success;

    public static CommissionAcceptResult Success(ActiveCommission commission) => new(CommissionAcceptStatus.Success, string.Empty, commission);
    /// <summary>
    /// A failure always carries a null commission, so callers should read Commission only when
    /// IsSuccess is true.
    /// </summary>
    public static CommissionAcceptResult Fail(CommissionAcceptStatus status, string message) => new(status, message, null);
}

/// <summary>
/// Outcome of a completion attempt, carrying the granted reward only on success and a message that
/// is never null.
/// </summary>
public readonly struct CommissionCompleteResult
{
    public CommissionCompleteResult(CommissionCompleteStatus status, string message, CommissionReward? grantedReward)
    {
        Status = status;
        Message = message ?? string.Empty;
        GrantedReward = grantedReward;
    }

    public CommissionCompleteStatus Status { get; }
    public string Message { get; }
    public CommissionReward? GrantedReward { get; }
    public bool IsSuccess => Status == CommissionCompleteStatus.Success;

    public static CommissionCompleteResult Success(CommissionReward reward) => new(CommissionCompleteStatus.Success, string.Empty, reward);
    public static CommissionCompleteResult Fail(CommissionCompleteStatus status, string message) => new(status, message, null);
}

/// <summary>
/// Outcome of an abandon attempt, holding just a status and a message, with null turned into an
/// empty string.
/// </summary>
public readonly struct CommissionAbandonResult
{
    public CommissionAbandonResult(CommissionAbandonStatus status, string message)
    {
        Status = status;
        Message = message ?? string.Empty;
    }

    public CommissionAbandonStatus Status { get; }
    public string Message { get; }
    public bool IsSuccess => Status == CommissionAbandonStatus.Success;

    public static CommissionAbandonResult Success() => new(CommissionAbandonStatus.Success, string.Empty);
    public static CommissionAbandonResult Fail(CommissionAbandonStatus status, string message) => new(status, message);
}
