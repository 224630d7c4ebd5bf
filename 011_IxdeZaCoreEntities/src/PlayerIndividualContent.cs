/*
 * Immutable value records that pair a content handle with one piece of retained progress: a quest
 * stage, a creature bond, a faction reputation, an attribute rank, or a mastery's experience and
 * level. Each constructor rejects an invalid handle and out-of-range values, so any constructed
 * instance holds only values that passed its checks.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>Immutable player-quest stage or terminal outcome.</summary>
public readonly struct QuestProgressEntry
{
    /// <summary>
    /// The constructor is private, so entries come from the three factories below. The status check
    /// also rejects numeric values cast outside the three named statuses. An active entry must have
    /// no valid outcome, while ReadyToTurnIn and Resolved require one, so ReadyToTurnIn with an
    /// invalid outcome throws.
    /// </summary>
    private QuestProgressEntry(ContentHandle quest, QuestProgressStatus status, ContentHandle outcome)
    {
        if (!quest.IsValid) throw new ArgumentException("Quest handle must be valid.", nameof(quest));
        if (status != QuestProgressStatus.Active && status != QuestProgressStatus.ReadyToTurnIn && status != QuestProgressStatus.Resolved)
            throw new ArgumentOutOfRangeException(nameof(status));
        if (status == QuestProgressStatus.Active && outcome.IsValid)
            throw new ArgumentException("An active quest cannot have a resolved outcome.", nameof(outcome));
        if (status != QuestProgressStatus.Active && !outcome.IsValid)
            throw new ArgumentException("A staged or resolved quest requires an outcome.", nameof(outcome));
        Quest = quest;
        Status = status;
        Outcome = outcome;
    }

    public ContentHandle Quest { get; }
    public QuestProgressStatus Status { get; }
    public ContentHandle Outcome { get; }

    /// <summary>
    /// Supplies ContentHandle.Invalid as the outcome, because the constructor rejects an active
    /// entry with a valid outcome.
    /// </summary>
    public static QuestProgressEntry Active(ContentHandle quest) =>
        new(quest, QuestProgressStatus.Active, ContentHandle.Invalid);

    public static QuestProgressEntry ReadyToTurnIn(ContentHandle quest, ContentHandle outcome) =>
        new(quest, QuestProgressStatus.ReadyToTurnIn, outcome);

    public static QuestProgressEntry Resolved(ContentHandle quest, ContentHandle outcome) =>
        new(quest, QuestProgressStatus.Resolved, outcome);
}

/// <summary>A retained creature bond.</summary>
public readonly struct BondEntry
{
    public BondEntry(ContentHandle creature, int affinity)
    {
        if (!creature.IsValid) throw new ArgumentException("Creature handle must be valid.", nameof(creature));
        // Affinity must be at least 1; 0 or any negative value throws, so a bond with no affinity
        // cannot be stored.
        if (affinity <= 0) throw new ArgumentOutOfRangeException(nameof(affinity));
        Creature = creature;
        Affinity = affinity;
    }

    public ContentHandle Creature { get; }
    public int Affinity { get; }
}

/// <summary>A singular faction reputation value.</summary>
public readonly struct ReputationEntry
{
    public ReputationEntry(ContentHandle faction, int value)
    {
        if (!faction.IsValid) throw new ArgumentException("Faction handle must be valid.", nameof(faction));
        // Only positive reputation is accepted, so 0 or -5 throws ArgumentOutOfRangeException.
        if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
        Faction = faction;
        Value = value;
    }

    public ContentHandle Faction { get; }
    public int Value { get; }
}

/// <summary>An active stat allocation rank.</summary>
public readonly struct AttributeAllocationEntry
{
    public AttributeAllocationEntry(ContentHandle attribute, int rank)
    {
        if (!attribute.IsValid) throw new ArgumentException("Attribute handle must be valid.", nameof(attribute));
        // Rank must be at least 1, so a rank of 0 throws.
        if (rank <= 0) throw new ArgumentOutOfRangeException(nameof(rank));
        Attribute = attribute;
        Rank = rank;
    }

    public ContentHandle Attribute { get; }
    public int Rank { get; }
}

/// <summary>Retained skill/profession mastery progress.</summary>
public readonly struct MasteryEntry
{
    public MasteryEntry(ContentHandle mastery, long experience, ushort level)
    {
        if (!mastery.IsValid) throw new ArgumentException("Mastery handle must be valid.", nameof(mastery));
        // Experience may be 0 but not negative. Level is stored without a check, so any ushort,
        // including 0, is accepted.
        if (experience < 0) throw new ArgumentOutOfRangeException(nameof(experience));
        Mastery = mastery;
        Experience = experience;
        Level = level;
    }

    public ContentHandle Mastery { get; }
    public long Experience { get; }
    public ushort Level { get; }
}
