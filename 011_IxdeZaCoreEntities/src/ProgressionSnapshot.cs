/*
 * Builds an immutable, canonical progression record for one owner and revision by checking,
 * sorting and de-duplicating eight collections of entries and handles. Each shorter constructor
 * chains to the next longer one and fills the fields it omits with empty arrays or zero unspent
 * points, so all validation runs in the full constructor. That constructor works in fixed phases:
 * null and range checks, sorting each collection by its key, an adjacent-pair duplicate scan that
 * depends on that sort, and then per-entry validity and positivity checks. Only after every check
 * passes are the sorted arrays wrapped as read-only collections and stored, and the properties
 * return those wrappers directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>
/// Complete immutable knowledge state for one revision, including quests, learned
/// techniques, social stand, creature affinities, attributes, masteries, semantic
/// knowledge, and server titles.
/// Snapshot creation does not resolve handles against content tables.
/// </summary>
public sealed class ProgressionSnapshot
{
    /// <summary>
    /// Each field holds a read-only wrapper over an array that the constructor has sorted and
    /// checked for duplicates, so every read through the matching property sees the same canonical
    /// order.
    /// </summary>
    private readonly ReadOnlyCollection<QuestProgressEntry> _quests;
    /// <summary>
    /// Techniques, knowledge and titles are bare handles, so their order and equality come from
    /// ContentHandle itself rather than from a key on an entry type.
    /// </summary>
    private readonly ReadOnlyCollection<ContentHandle> _techniques;
    private readonly ReadOnlyCollection<ReputationEntry> _reputations;
    private readonly ReadOnlyCollection<BondEntry> _bonds;
    private readonly ReadOnlyCollection<AttributeAllocationEntry> _attributes;
    private readonly ReadOnlyCollection<MasteryEntry> _masteries;
    private readonly ReadOnlyCollection<ContentHandle> _knowledge;
    private readonly ReadOnlyCollection<ContentHandle> _titles;

    /// <summary>
    /// Initialize a progression snapshot without bonds or attribute allocations. Quest,
    /// technique, and reputation entries are normalized into immutable ordered views;
    /// callers cannot mutate any collection exposed by the snapshot.
    /// </summary>
    public ProgressionSnapshot(
        EntityId owner,
        uint revision,
        IReadOnlyList<QuestProgressEntry> quests,
        IReadOnlyList<ContentHandle> techniques,
        IReadOnlyList<ReputationEntry> reputations)
        : this(owner, revision, quests, techniques, reputations,
            Array.Empty<BondEntry>())
    {
    }

    /// <summary>Initialize a snapshot without attributes, masteries, knowledge or titles.</summary>
    public ProgressionSnapshot(
        EntityId owner,
        uint revision,
        IReadOnlyList<QuestProgressEntry> quests,
        IReadOnlyList<ContentHandle> techniques,
        IReadOnlyList<ReputationEntry> reputations,
        IReadOnlyList<BondEntry> bonds)
        : this(owner, revision, quests, techniques, reputations, bonds, 0,
            Array.Empty<AttributeAllocationEntry>())
    {
    }

    /// <summary>Initialize a snapshot without mastery, knowledge or title fields.</summary>
    public ProgressionSnapshot(
        EntityId owner,
        uint revision,
        IReadOnlyList<QuestProgressEntry> quests,
        IReadOnlyList<ContentHandle> techniques,
        IReadOnlyList<ReputationEntry> reputations,
        IReadOnlyList<BondEntry> bonds,
        int unspentAttributePoints,
        IReadOnlyList<AttributeAllocationEntry> attributes)
        : this(owner, revision, quests, techniques, reputations, bonds,
            unspentAttributePoints, attributes, Array.Empty<MasteryEntry>(),
            Array.Empty<ContentHandle>(), Array.Empty<ContentHandle>())
    {
    }

    /// <summary>
    /// Initialize a progression snapshot with every field.
    /// Quest, technique, bond, attribute, mastery, knowledge, and title entries are
    /// normalized into immutable ordered views; callers cannot mutate exposed
    /// collections. Content handles are not resolved against any content table here.
    /// </summary>
    public ProgressionSnapshot(
        EntityId owner,
        uint revision,
        IReadOnlyList<QuestProgressEntry> quests,
        IReadOnlyList<ContentHandle> techniques,
        IReadOnlyList<ReputationEntry> reputations,
        IReadOnlyList<BondEntry> bonds,
        int unspentAttributePoints,
        IReadOnlyList<AttributeAllocationEntry> attributes,
        IReadOnlyList<MasteryEntry> masteries,
        IReadOnlyList<ContentHandle> knowledge,
        IReadOnlyList<ContentHandle> titles)
    {
        // The owner is checked before any collection, so an invalid owner is reported even when
        // other arguments are also null or out of range.
        if (!owner.IsValid) throw new ArgumentException("Progression owner must be valid.", nameof(owner));
        if (quests is null) throw new ArgumentNullException(nameof(quests));
        if (techniques is null) throw new ArgumentNullException(nameof(techniques));
        if (reputations is null) throw new ArgumentNullException(nameof(reputations));
        if (bonds is null) throw new ArgumentNullException(nameof(bonds));
        // Zero unspent points is allowed and only negative balances are rejected. Because this
        // check sits between the bonds and attributes null checks, a negative balance combined
        // with null attributes throws ArgumentOutOfRangeException, not ArgumentNullException.
        if (unspentAttributePoints < 0)
            throw new ArgumentOutOfRangeException(nameof(unspentAttributePoints));
        if (attributes is null) throw new ArgumentNullException(nameof(attributes));
        if (masteries is null) throw new ArgumentNullException(nameof(masteries));
        if (knowledge is null) throw new ArgumentNullException(nameof(knowledge));
        if (titles is null) throw new ArgumentNullException(nameof(titles));

        // Each collection goes through CopyToArray and the resulting array is sorted in place by
        // its key. Arrays of zero or one element skip the sort because they are already ordered.
        // This sort is what makes the adjacent-pair duplicate scans below enough to find every
        // repeat.
        QuestProgressEntry[] copiedQuests = EquipmentSnapshot.CopyToArray(quests);
        if (copiedQuests.Length > 1)
            Array.Sort(copiedQuests, static (a, b) => a.Quest.CompareTo(b.Quest));
        // No comparison delegate is passed here, so the sort uses ContentHandle's own ordering,
        // and that ordering also decides what the Techniques property exposes.
        ContentHandle[] copiedTechniques =
            EquipmentSnapshot.CopyToArray(techniques);
        if (copiedTechniques.Length > 1)
            Array.Sort(copiedTechniques);
        // Reputations are ordered only by faction, so two entries for the same faction with
        // different values end up next to each other and are caught by the scan below.
        ReputationEntry[] copiedReputations = EquipmentSnapshot.CopyToArray(reputations);
        if (copiedReputations.Length > 1)
            Array.Sort(copiedReputations,
                static (a, b) => a.Faction.CompareTo(b.Faction));
        BondEntry[] copiedBonds = EquipmentSnapshot.CopyToArray(bonds);
        if (copiedBonds.Length > 1)
            Array.Sort(copiedBonds, static (a, b) => a.Creature.CompareTo(b.Creature));
        AttributeAllocationEntry[] copiedAttributes =
            EquipmentSnapshot.CopyToArray(attributes);
        if (copiedAttributes.Length > 1)
            Array.Sort(copiedAttributes,
                static (a, b) => a.Attribute.CompareTo(b.Attribute));
        MasteryEntry[] copiedMasteries = EquipmentSnapshot.CopyToArray(masteries);
        if (copiedMasteries.Length > 1)
            Array.Sort(copiedMasteries,
                static (a, b) => a.Mastery.CompareTo(b.Mastery));
        ContentHandle[] copiedKnowledge = EquipmentSnapshot.CopyToArray(knowledge);
        if (copiedKnowledge.Length > 1)
            Array.Sort(copiedKnowledge);
        ContentHandle[] copiedTitles = EquipmentSnapshot.CopyToArray(titles);
        if (copiedTitles.Length > 1)
            Array.Sort(copiedTitles);

        // After sorting, equal keys are adjacent, so one pass comparing each element with its
        // predecessor finds every duplicate. For example, quest handles B, A, B sort to A, B, B,
        // and the check at i = 2 throws. Empty and single-element collections never enter these
        // loops.
        for (int i = 1; i < copiedQuests.Length; i++)
            if (copiedQuests[i].Quest == copiedQuests[i - 1].Quest)
                throw new ArgumentException("A quest entry is duplicated.");
        for (int i = 1; i < copiedTechniques.Length; i++)
            if (copiedTechniques[i] == copiedTechniques[i - 1])
                throw new ArgumentException("A technique entry is duplicated.");
        // Only the faction key is compared, so a second row for a faction is rejected even when
        // its value differs from the first.
        for (int i = 1; i < copiedReputations.Length; i++)
            if (copiedReputations[i].Faction == copiedReputations[i - 1].Faction)
                throw new ArgumentException("A faction reputation entry is duplicated.");
        for (int i = 1; i < copiedBonds.Length; i++)
            if (copiedBonds[i].Creature == copiedBonds[i - 1].Creature)
                throw new ArgumentException("A creature bond entry is duplicated.");
        for (int i = 1; i < copiedAttributes.Length; i++)
            if (copiedAttributes[i].Attribute == copiedAttributes[i - 1].Attribute)
                throw new ArgumentException("A attribute allocation entry is duplicated.");
        for (int i = 1; i < copiedMasteries.Length; i++)
            if (copiedMasteries[i].Mastery == copiedMasteries[i - 1].Mastery)
                throw new ArgumentException("A mastery entry is duplicated.");
        for (int i = 1; i < copiedKnowledge.Length; i++)
            if (copiedKnowledge[i] == copiedKnowledge[i - 1])
                throw new ArgumentException("A knowledge entry is duplicated.");
        for (int i = 1; i < copiedTitles.Length; i++)
            if (copiedTitles[i] == copiedTitles[i - 1])
                throw new ArgumentException("A title entry is duplicated.");
        // Validity checks run only after every duplicate scan, so a collection holding both a
        // repeated handle and an invalid one reports the duplicate first. Two identical invalid
        // handles are likewise rejected as a duplicate.
        for (int i = 0; i < copiedQuests.Length; i++)
            if (!copiedQuests[i].Quest.IsValid)
                throw new ArgumentException("Quest handles must be valid.", nameof(quests));
        for (int i = 0; i < copiedTechniques.Length; i++)
            if (!copiedTechniques[i].IsValid)
                throw new ArgumentException("Technique handles must be valid.", nameof(techniques));
        // Reputation values must be strictly greater than zero. A faction with value 0 is rejected
        // rather than stored as an empty row, so a caller has to omit that faction instead.
        for (int i = 0; i < copiedReputations.Length; i++)
            if (!copiedReputations[i].Faction.IsValid || copiedReputations[i].Value <= 0)
                throw new ArgumentException("Reputation entries must be valid and positive.", nameof(reputations));
        // Bond affinity follows the same rule: the creature handle must be valid and the affinity
        // above zero, so a row with affinity 0 throws.
        for (int i = 0; i < copiedBonds.Length; i++)
            if (!copiedBonds[i].Creature.IsValid || copiedBonds[i].Affinity <= 0)
                throw new ArgumentException("Bond entries must be valid and positive.", nameof(bonds));
        // Attribute ranks must also be above zero. Unallocated attributes therefore have to be
        // left out of the list rather than passed with rank 0.
        for (int i = 0; i < copiedAttributes.Length; i++)
            if (!copiedAttributes[i].Attribute.IsValid || copiedAttributes[i].Rank <= 0)
                throw new ArgumentException("Attribute allocations must be valid and positive.", nameof(attributes));
        // Unlike the checks above, mastery experience only has to be non-negative. A mastery entry
        // with zero experience is accepted and kept.
        for (int i = 0; i < copiedMasteries.Length; i++)
            if (!copiedMasteries[i].Mastery.IsValid || copiedMasteries[i].Experience < 0)
                throw new ArgumentException("Mastery entries must be valid and positive.", nameof(masteries));
        for (int i = 0; i < copiedKnowledge.Length; i++)
            if (!copiedKnowledge[i].IsValid)
                throw new ArgumentException("Knowledge handles must be valid.", nameof(knowledge));
        for (int i = 0; i < copiedTitles.Length; i++)
            if (!copiedTitles[i].IsValid)
                throw new ArgumentException("Title handles must be valid.", nameof(titles));

        // Fields are assigned only after every check has passed. Any failed check throws before
        // this point, so no snapshot is created from inputs that break these rules.
        Owner = owner;
        // The revision is stored as given. It is not validated, so any uint value, including zero,
        // is accepted.
        Revision = revision;
        // Array.AsReadOnly wraps each sorted array without copying it. The properties can
        // therefore expose the canonical order while callers cannot assign elements through the
        // returned lists.
        _quests = Array.AsReadOnly(copiedQuests);
        _techniques = Array.AsReadOnly(copiedTechniques);
        _reputations = Array.AsReadOnly(copiedReputations);
        _bonds = Array.AsReadOnly(copiedBonds);
        // The unspent balance is stored as given, and the constructor does not compare it with the
        // attribute ranks.
        UnspentAttributePoints = unspentAttributePoints;
        _attributes = Array.AsReadOnly(copiedAttributes);
        _masteries = Array.AsReadOnly(copiedMasteries);
        _knowledge = Array.AsReadOnly(copiedKnowledge);
        _titles = Array.AsReadOnly(copiedTitles);
    }

    /// <summary>Gets the entity whose state this snapshot carries.</summary>
    public EntityId Owner { get; }

    /// <summary>Gets the state revision of this snapshot.</summary>
    public uint Revision { get; }

    /// <summary>Gets canonical quest rows ordered by stable quest handle.</summary>
    public IReadOnlyList<QuestProgressEntry> Quests => _quests;

    /// <summary>Gets canonical learned technique handles ordered by stable handle.</summary>
    public IReadOnlyList<ContentHandle> Techniques => _techniques;

    /// <summary>Gets canonical faction entries ordered by stable faction handle.</summary>
    public IReadOnlyList<ReputationEntry> Reputations => _reputations;

    /// <summary>Gets canonical creature entries ordered by stable creature handle.</summary>
    public IReadOnlyList<BondEntry> Bonds => _bonds;

    /// <summary>Gets the unspent free-point balance.</summary>
    public int UnspentAttributePoints { get; }

    /// <summary>Gets canonical attribute allocations ordered by attribute handle.</summary>
    public IReadOnlyList<AttributeAllocationEntry> Attributes => _attributes;

    /// <summary>Gets canonical mastery rows ordered by mastery handle.</summary>
    public IReadOnlyList<MasteryEntry> Masteries => _masteries;

    /// <summary>Gets semantic knowledge handles ordered by stable handle.</summary>
    public IReadOnlyList<ContentHandle> Knowledge => _knowledge;

    /// <summary>Gets title handles ordered by stable handle.</summary>
    public IReadOnlyList<ContentHandle> Titles => _titles;
}
