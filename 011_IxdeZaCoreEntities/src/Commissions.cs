/*
 * Defines the identifier, progress record and event record used to track quest objectives, plus
 * the byte-backed enums that report commission categories, slot states and the outcomes of accept,
 * abandon and complete requests. A progress record is never changed in place: WithProgress and
 * WithStatus each build a new one with Revision raised by one. Several enum members are aliases
 * that share another member's value, so a switch cannot list two such names as separate cases.
 * None of these enums defines zero, so a default value matches no named member.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>
/// Zero is the only invalid value. Equality, hashing and ordering all use the raw ulong, so
/// identifiers sort numerically.
/// </summary>
public readonly struct QuestObjectiveId : IEquatable<QuestObjectiveId>, IComparable<QuestObjectiveId>
{
    public QuestObjectiveId(ulong value) { Value = value; }
    public ulong Value { get; }
    public bool IsValid => Value != 0;
    public int CompareTo(QuestObjectiveId other) => Value.CompareTo(other.Value);
    public bool Equals(QuestObjectiveId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is QuestObjectiveId value && Equals(value);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(QuestObjectiveId left, QuestObjectiveId right) => left.Equals(right);
    public static bool operator !=(QuestObjectiveId left, QuestObjectiveId right) => !left.Equals(right);
}

public sealed class QuestObjectiveProgress
{
    /// <summary>
    /// The id, definition and owner must be valid and the target must be positive. The current
    /// progress is clamped into 0..target, so 15 of 10 is stored as 10 and -3 as 0. The status is
    /// not checked against the progress.
    /// </summary>
    public QuestObjectiveProgress(QuestObjectiveId id, ContentHandle definition, QuestObjectiveKind kind, EntityId owner, int currentProgress, int targetProgress, uint revision, QuestObjectiveStatus status, uint startedTick, uint expirationTick)
    {
        if (!id.IsValid) throw new ArgumentException("Objective ID must be valid.", nameof(id));
        if (!definition.IsValid) throw new ArgumentException("Definition handle must be valid.", nameof(definition));
        if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
        if (targetProgress <= 0) throw new ArgumentOutOfRangeException(nameof(targetProgress));
        Id = id; Definition = definition; Kind = kind; Owner = owner; TargetProgress = targetProgress;
        CurrentProgress = Math.Max(0, Math.Min(currentProgress, targetProgress));
        Revision = revision; Status = status; StartedTick = startedTick; ExpirationTick = expirationTick;
    }
    public QuestObjectiveId Id { get; }
    public ContentHandle Definition { get; }
    public QuestObjectiveKind Kind { get; }
    public EntityId Owner { get; }
    public int CurrentProgress { get; }
    public int TargetProgress { get; }
    public uint Revision { get; }
    public QuestObjectiveStatus Status { get; }
    public uint StartedTick { get; }
    public uint ExpirationTick { get; }
    /// <summary>
    /// True when either the status says Completed or the progress has reached the target, because
    /// the constructor lets the two disagree.
    /// </summary>
    public bool IsCompleted => Status == QuestObjectiveStatus.Completed || CurrentProgress >= TargetProgress;
    /// <summary>
    /// An ExpirationTick of zero means the objective never expires. Expiry is strictly after that
    /// tick, so at currentTick equal to ExpirationTick it is still live.
    /// </summary>
    public bool IsExpired(uint currentTick) => ExpirationTick > 0 && currentTick > ExpirationTick;
    public QuestObjectiveProgress WithProgress(int increment, uint currentTick)
    {
        // A negative increment counts as zero and the sum is capped at the target. For example, 7
        // of 10 plus 5 gives 10.
        int next = Math.Min(TargetProgress, CurrentProgress + Math.Max(0, increment));
        // The status only ever moves to Completed here. Otherwise the old status is carried over,
        // even when progress is added.
        var nextStatus = next >= TargetProgress ? QuestObjectiveStatus.Completed : Status;
        return new QuestObjectiveProgress(Id, Definition, Kind, Owner, next, TargetProgress, Revision + 1, nextStatus, StartedTick, ExpirationTick);
    }
    /// <summary>
    /// The revision is raised even when the new status equals the old one.
    /// </summary>
    public QuestObjectiveProgress WithStatus(QuestObjectiveStatus newStatus)
        => new(Id, Definition, Kind, Owner, CurrentProgress, TargetProgress, Revision + 1, newStatus, StartedTick, ExpirationTick);
}

public readonly struct QuestDomainEvent
{
    /// <summary>
    /// The event id must be nonzero, the actor valid and the amount positive. The target content
    /// and location are not checked and may be defaults.
    /// </summary>
    public QuestDomainEvent(ulong eventId, EntityId actor, QuestObjectiveKind kind, ContentHandle targetContent, int amount, VoxelAddress location, uint tick)
    {
        if (eventId == 0) throw new ArgumentException("Event ID cannot be zero.", nameof(eventId));
        if (!actor.IsValid) throw new ArgumentException("Actor must be valid.", nameof(actor));
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
        EventId = eventId; Actor = actor; Kind = kind; TargetContent = targetContent; Amount = amount; Location = location; Tick = tick;
    }
    public ulong EventId { get; }
    public EntityId Actor { get; }
    public QuestObjectiveKind Kind { get; }
    public ContentHandle TargetContent { get; }
    public int Amount { get; }
    public VoxelAddress Location { get; }
    public uint Tick { get; }
}

public enum CommissionCategory : byte
{
    Combat      = 1,
    Gathering   = 2,
    Crafting    = 3,
    Delivery    = 4,
    Civic       = 5,
    /// <summary>
    /// BossSlaying shares Combat's value, so the two cannot be told apart once stored.
    /// </summary>
    BossSlaying = Combat,
}

public enum CommissionSlotStatus : byte
{
    Available   = 1,
    Accepted    = 2,
    Completed   = 3,
    Expired     = 4,
    Abandoned   = 5,
    /// <summary>
    /// InProgress is the same value as Accepted.
    /// </summary>
    InProgress  = Accepted,
}

public enum CommissionAcceptStatus : byte
{
    Success                     = 1,
    SlotUnavailable             = 2,
    PlayerQuotaExceeded         = 3,
    ReputationTooLow            = 4,
    CycleExpired                = 5,
    BoardNotFound               = 6,
    InvalidSlot                 = 7,
    /// <summary>
    /// The remaining members are aliases of the reasons above and carry no separate meaning.
    /// </summary>
    SlotNotAvailable            = SlotUnavailable,
    SlotEmpty                   = InvalidSlot,
    TooManyActive               = PlayerQuotaExceeded,
    QuotaExceeded               = PlayerQuotaExceeded,
}

public enum CommissionAbandonStatus : byte
{
    Success                     = 1,
    NotFound                    = 2,
    WrongOwner                  = 3,
    NotActive                   = 4,
    InstanceNotFound            = NotFound,
    NotOwner                    = WrongOwner,
}

public enum CommissionCompleteStatus : byte
{
    Success                     = 1,
    NotAccepted                 = 2,
    ObjectivesIncomplete        = 3,
    AlreadyCompleted            = 4,
    Expired                     = 5,
    WrongOwner                  = 6,
    NotFound                    = 7,
    MutationReserved            = 8,
    RewardUnavailable           = 9,
    InventoryCapacityExceeded   = 10,
    InvalidReward               = 11,
    NumericOverflow             = 12,
    Pending                     = 13,
    NotReady                    = 14,
    /// <summary>
    /// Every member from here on reuses one of the values above. For example, InventoryFull and
    /// InventoryCapacityExceeded are the same value.
    /// </summary>
    InstanceNotFound            = NotFound,
    NotOwner                    = WrongOwner,
    NotActive                   = NotAccepted,
    ObjectivesNotComplete       = ObjectivesIncomplete,
    InvalidCatalogTarget        = InvalidReward,
    RewardItemInvalid           = InvalidReward,
    InventoryUnavailable        = RewardUnavailable,
    InventoryFull               = InventoryCapacityExceeded,
    RewardOverflow              = NumericOverflow,
    StaleGeneration             = Pending,
    ShuttingDown                = NotReady,
}
