/*
 * Keeps one mutable progression record per owner in a dictionary and hands out copied snapshots of
 * those records. Each mutating entry point first enters the shared mutation guard, then checks
 * that the owner exists and that the caller's expected revision matches through TryGetState, edits
 * the live record and bumps its revision. Bulk paths (ReplaceAll, TryLoadEncodedEntries) build a
 * whole replacement dictionary before clearing the live one. TryWriteEncodedEntries and
 * TryLoadEncodedEntries read and write the same field order. A prepared reputation grant holds the
 * mutation reservation between its preparation and its commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>Dense authoritative progression records keyed by canonical subject identity.</summary>
public sealed class ProgressionStore
{
    /// <summary>
    /// Live records keyed by owner. Callers only ever receive copies made by
    /// ProgressionState.ToSnapshot, so editing a snapshot does not change these records.
    /// </summary>
    private readonly Dictionary<EntityId, ProgressionState> _progressions = new();
    /// <summary>
    /// Shared guard for every mutating path. Mutators treat a failed EnterMutation as "reserved"
    /// and refuse to change anything. TryReserveMutations and TryPrepareReputationGrant take a
    /// longer-lived reservation from the same object.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();

    /// <summary>Gets the number of persisted progression subjects.</summary>
    public int Count => _progressions.Count;

    /// <summary>
    /// A reputation change computed ahead of time and held until Commit or Dispose. It owns the
    /// store's mutation reservation for its whole lifetime, so the precomputed record can be
    /// written later without being recomputed. Commit performs no revision check; the record it
    /// writes is the one computed when the grant was prepared.
    /// </summary>
    internal sealed class PreparedReputationGrant : IDisposable
    {
        private readonly ProgressionStore _store;
        private readonly EntityId _actor;
        private readonly ProgressionState _next;
        private IDisposable? _reservation;
        private bool _committed;

        /// <summary>
        /// The snapshot is turned back into a fresh ProgressionState, so the grant holds its own
        /// collections and shares none with the live record it will replace.
        /// </summary>
        internal PreparedReputationGrant(ProgressionStore store, EntityId actor, ProgressionSnapshot next, IDisposable reservation)
        {
            _store = store;
            _actor = actor;
            _next = ProgressionState.FromSnapshot(next);
            _reservation = reservation;
        }

        internal void Commit()
        {
            // A disposed grant has a null reservation, and a committed grant has the flag set;
            // either way a second Commit, or a Commit after Dispose, throws rather than writing
            // again.
            if (_reservation is null || _committed) throw new InvalidOperationException("Reputation grant is no longer prepared.");
            // Replaces the whole record for the actor, so every field of the precomputed copy
            // takes effect, including its already-incremented revision.
            _store._progressions[_actor] = _next;
            _committed = true;
        }

        /// <summary>
        /// Interlocked.Exchange hands the reservation to exactly one caller, so repeated or
        /// concurrent Dispose calls release it only once. After disposal Commit fails the null
        /// check.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _reservation, null)?.Dispose();
    }

    /// <summary>
    /// Builds a grant that adds a positive delta to one faction's standing on a copy of the owner's
    /// record. On success the caller owns the returned grant and must Dispose it, with or without
    /// calling Commit, to release the reservation.
    /// </summary>
    internal bool TryPrepareReputationGrant(EntityId owner, ContentHandle faction, int delta, out PreparedReputationGrant? prepared, out ProgressionMutationError error)
    {
        prepared = null;
        // Reserves first, so the owner lookup and the copy below see a record that no other
        // mutator can change before the grant is committed or disposed.
        if (!_mutations.TryReserve(out var reservation)) { error = ProgressionMutationError.MutationReserved; return false; }
        try
        {
            if (!_progressions.TryGetValue(owner, out var state)) { error = ProgressionMutationError.EntityNotFound; return false; }
            // Only positive deltas pass this check. A zero or negative delta, or an invalid
            // faction, is reported as InvalidReward without building anything.
            if (!faction.IsValid || delta <= 0) { error = ProgressionMutationError.InvalidReward; return false; }
            // Round-trips the live record through a snapshot to get an independent copy. Edits
            // below touch only that copy, so the live record is unchanged until Commit.
            var next = ProgressionState.FromSnapshot(state.ToSnapshot(owner));
            int old = next.Reputations.TryGetValue(faction, out var value) ? value : 0;
            // The checked addition throws OverflowException instead of wrapping. For example,
            // 2,147,483,000 plus 1,000 throws; the finally block then releases the reservation.
            next.Reputations[faction] = checked(old + delta);
            // NextRevision throws when the revision is already uint.MaxValue. This happens on the
            // copy, so the live record is still untouched.
            next.Revision = NextRevision(state.Revision);
            prepared = new PreparedReputationGrant(this, owner, next.ToSnapshot(owner), reservation);
            // Ownership of the reservation has moved into the grant. Nulling the local stops the
            // finally block from releasing it.
            reservation = null;
            error = ProgressionMutationError.None;
            return true;
        }
        finally { reservation?.Dispose(); }
    }

    /// <summary>Attempts to reserve progression record replacement.</summary>
    public bool TryReserveMutations(out IDisposable? reservation) => _mutations.TryReserve(out reservation);

    /// <summary>Creates an empty progression record.</summary>
    public void Create(EntityId owner, int initialAttributePoints = 0)
    {
        // Every rejection below happens before the Add, so a failed Create leaves the store
        // unchanged.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Store mutations are reserved.");
        if (!owner.IsValid) throw new ArgumentException("Progression owner must be valid.", nameof(owner));
        if (initialAttributePoints < 0) throw new ArgumentOutOfRangeException(nameof(initialAttributePoints));
        if (_progressions.ContainsKey(owner)) throw new InvalidOperationException($"Progression for entity {owner} already exists.");
        // New records start at revision 0 with all collections empty. Callers use 0 as the
        // expected revision for the first guarded mutation on this owner.
        _progressions.Add(owner, new ProgressionState(0U, initialAttributePoints));
    }

    /// <summary>Attempts to create a detached progression snapshot.</summary>
    public bool TryGetSnapshot(EntityId owner, out ProgressionSnapshot? snapshot)
    {
        // A read-only lookup that does not enter the mutation guard. The snapshot is a copy, so
        // later changes to the record do not show up in it.
        if (_progressions.TryGetValue(owner, out var state))
        {
            snapshot = state.ToSnapshot(owner);
            return true;
        }

        snapshot = null;
        return false;
    }

    /// <summary>Captures every persisted progression record in ascending owner order.</summary>
    public IReadOnlyList<ProgressionSnapshot> CaptureAll()
    {
        // Returns the shared empty array when there are no records, so an empty store allocates
        // nothing.
        int count = _progressions.Count;
        if (count == 0) return Array.Empty<ProgressionSnapshot>();
        var owners = new EntityId[count];
        _progressions.Keys.CopyTo(owners, 0);
        // Owners are sorted so output order does not depend on dictionary order. With a single
        // owner the sort is skipped because it would change nothing.
        if (count > 1) Array.Sort(owners);
        var snapshots = new ProgressionSnapshot[count];
        for (int index = 0; index < count; index++)
        {
            EntityId owner = owners[index];
            snapshots[index] = _progressions[owner].ToSnapshot(owner);
        }

        return snapshots;
    }

    /// <summary>
    /// Existence check only. Like the other readers, it does not consult the mutation guard.
    /// </summary>
    internal bool ContainsOwner(EntityId owner) => _progressions.ContainsKey(owner);

    /// <summary>
    /// Serialises every record, owners in sorted order, using the field layout that
    /// TryLoadEncodedEntries reads. Returns false with a label naming the first collection whose
    /// count exceeds the limit. A false return can happen partway through, after the owner count
    /// and earlier owners have already been written to the writer.
    /// </summary>
    internal bool TryWriteEncodedEntries(BinaryWriter writer, int maximumOwnerCount, int maximumEntryCount, out string? exceedingLabel)
    {
        int count = _progressions.Count;
        // The owner limit is checked before anything is written, so this particular rejection
        // leaves the writer untouched.
        if (count > maximumOwnerCount)
        {
            exceedingLabel = "owner";
            return false;
        }

        // Written even when it is zero; the loader always reads this count first.
        writer.Write(count);
        if (count == 0)
        {
            exceedingLabel = null;
            return true;
        }

        var owners = new EntityId[count];
        _progressions.Keys.CopyTo(owners, 0);
        Array.Sort(owners);
        foreach (EntityId owner in owners)
        {
            ProgressionState state = _progressions[owner];
            // Each owner's collection counts are checked against the same per-collection limit the
            // loader enforces, before any of that owner's bytes are written.
            if (state.Quests.Count > maximumEntryCount) { exceedingLabel = "quest"; return false; }
            if (state.Techniques.Count > maximumEntryCount) { exceedingLabel = "technique"; return false; }
            if (state.Reputations.Count > maximumEntryCount) { exceedingLabel = "reputation"; return false; }
            if (state.Bonds.Count > maximumEntryCount) { exceedingLabel = "bond"; return false; }
            if (state.Attributes.Count > maximumEntryCount) { exceedingLabel = "attribute"; return false; }
            if (state.Masteries.Count > maximumEntryCount) { exceedingLabel = "mastery"; return false; }
            if (state.Knowledge.Count > maximumEntryCount) { exceedingLabel = "knowledge"; return false; }
            if (state.Titles.Count > maximumEntryCount) { exceedingLabel = "title"; return false; }
            // Field order per owner: id, revision, unspent points, attributes, masteries,
            // knowledge, titles, quests, techniques, reputations, bonds. The loader must consume
            // them in exactly this order.
            writer.Write(owner.Value);
            writer.Write(state.Revision);
            writer.Write(state.UnspentAttributePoints);
            writer.Write(state.Attributes.Count);
            // Entries inside a collection follow dictionary or set enumeration order, not sorted
            // order. Only the owner sequence is deterministic.
            foreach (var allocation in state.Attributes)
            {
                writer.Write(allocation.Key.Value);
                writer.Write(allocation.Value);
            }

            writer.Write(state.Masteries.Count);
            foreach (var mastery in state.Masteries.Values)
            {
                writer.Write(mastery.Mastery.Value);
                writer.Write(mastery.Experience);
                writer.Write(mastery.Level);
            }

            writer.Write(state.Knowledge.Count);
            foreach (var unlock in state.Knowledge) writer.Write(unlock.Value);
            writer.Write(state.Titles.Count);
            foreach (var unlock in state.Titles) writer.Write(unlock.Value);
            writer.Write(state.Quests.Count);
            foreach (var quest in state.Quests.Values)
            {
                writer.Write(quest.Quest.Value);
                // Status is narrowed to one byte. The loader casts the byte back and accepts only
                // the Active, ReadyToTurnIn and Resolved values.
                writer.Write((byte)quest.Status);
                // An outcome value is written for every quest; for active quests the loader
                // requires it to be zero.
                writer.Write(quest.Outcome.Value);
            }

            writer.Write(state.Techniques.Count);
            foreach (var technique in state.Techniques) writer.Write(technique.Value);
            writer.Write(state.Reputations.Count);
            foreach (var reputation in state.Reputations)
            {
                writer.Write(reputation.Key.Value);
                writer.Write(reputation.Value);
            }

            writer.Write(state.Bonds.Count);
            foreach (var bond in state.Bonds)
            {
                writer.Write(bond.Key.Value);
                writer.Write(bond.Value);
            }
        }

        exceedingLabel = null;
        return true;
    }

    /// <summary>
    /// Decodes records written by TryWriteEncodedEntries into a fresh dictionary and swaps them in
    /// only if every owner decodes. Any early return leaves the live store unchanged. errorKind is
    /// 1 for invalid values, 2 for counts outside the limits and 3 for handles whose kind does not
    /// match validationContent. A truncated stream makes BinaryReader throw EndOfStreamException
    /// instead of returning false.
    /// </summary>
    internal bool TryLoadEncodedEntries(BinaryReader reader, ushort schemaVersion, int maximumOwnerCount, int maximumEntryCount, FrozenContentRegistry? validationContent, out string errorMessage, out byte errorKind)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Store mutations are reserved.");
        int count = reader.ReadInt32();
        if (count < 0 || count > maximumOwnerCount)
        {
            errorMessage = $"Progression owner count {count} exceeds the decode limit.";
            errorKind = 2;
            return false;
        }

        var loaded = new Dictionary<EntityId, ProgressionState>(count);
        for (int index = 0; index < count; index++)
        {
            var owner = new EntityId(reader.ReadUInt64());
            if (!owner.IsValid)
            {
                errorMessage = "Progression owner must be valid.";
                errorKind = 1;
                return false;
            }

            // A repeated owner id is a data error, not a silent overwrite.
            if (loaded.ContainsKey(owner))
            {
                errorMessage = $"Progression owner {owner} appears more than once.";
                errorKind = 1;
                return false;
            }

            uint revision = reader.ReadUInt32();
            int unspentAttributePoints = 0;
            // Schemas below 3 carry no unspent-point field, so records from them load with zero
            // points.
            if (schemaVersion >= 3)
            {
                unspentAttributePoints = reader.ReadInt32();
                if (unspentAttributePoints < 0)
                {
                    errorMessage = $"Progression {owner} contains negative unspent attribute points.";
                    errorKind = 1;
                    return false;
                }
            }

            var state = new ProgressionState(revision, unspentAttributePoints);
            // Attribute allocations also exist only from schema 3 onward. Older records load with
            // none.
            if (schemaVersion >= 3)
            {
                int attributeCount = reader.ReadInt32();
                if (attributeCount < 0 || attributeCount > maximumEntryCount)
                {
                    errorMessage = $"Progression attribute count {attributeCount} exceeds the decode limit.";
                    errorKind = 2;
                    return false;
                }
                for (int attributeIndex = 0; attributeIndex < attributeCount; attributeIndex++)
                {
                    var attribute = new ContentHandle(reader.ReadUInt32());
                    int rank = reader.ReadInt32();
                    // Content validation is optional: with a null registry any handle value is
                    // accepted. Rank values are not range-checked here.
                    if (validationContent is not null && !IsKind(validationContent, attribute, ContentKind.Attribute)) { errorMessage = "Progression attribute handle is incompatible."; errorKind = 3; return false; }
                    // Dictionary.Add throws ArgumentException if the same attribute appears twice
                    // for one owner, rather than returning an error.
                    state.Attributes.Add(attribute, rank);
                }
            }

            // Masteries, knowledge and titles appear only from schema 4 onward, in that order.
            // Older records load with these collections empty.
            if (schemaVersion >= 4)
            {
                int masteryCount = reader.ReadInt32();
                if (masteryCount < 0 || masteryCount > maximumEntryCount)
                {
                    errorMessage = $"Progression mastery count {masteryCount} exceeds the decode limit.";
                    errorKind = 2;
                    return false;
                }
                for (int masteryIndex = 0; masteryIndex < masteryCount; masteryIndex++)
                {
                    var mastery = new ContentHandle(reader.ReadUInt32());
                    long experience = reader.ReadInt64();
                    ushort masteryLevel = reader.ReadUInt16();
                    // Mastery handles and values are stored as read; the registry check applied to
                    // other handles is not applied here.
                    state.Masteries.Add(mastery, new MasteryEntry(mastery, experience, masteryLevel));
                }
                int knowledgeCount = reader.ReadInt32();
                if (knowledgeCount < 0 || knowledgeCount > maximumEntryCount)
                {
                    errorMessage = $"Progression knowledge count {knowledgeCount} exceeds the decode limit.";
                    errorKind = 2;
                    return false;
                }
                // Knowledge and titles are sets, so repeated handles collapse into one entry
                // instead of failing.
                for (int knowledgeIndex = 0; knowledgeIndex < knowledgeCount; knowledgeIndex++) state.Knowledge.Add(new ContentHandle(reader.ReadUInt32()));
                int titleCount = reader.ReadInt32();
                if (titleCount < 0 || titleCount > maximumEntryCount)
                {
                    errorMessage = $"Progression title count {titleCount} exceeds the decode limit.";
                    errorKind = 2;
                    return false;
                }
                for (int titleIndex = 0; titleIndex < titleCount; titleIndex++) state.Titles.Add(new ContentHandle(reader.ReadUInt32()));
            }

            int questCount = reader.ReadInt32();
            if (questCount < 0 || questCount > maximumEntryCount)
            {
                errorMessage = $"Progression quest count {questCount} exceeds the decode limit.";
                errorKind = 2;
                return false;
            }

            for (int questIndex = 0; questIndex < questCount; questIndex++)
            {
                var quest = new ContentHandle(reader.ReadUInt32());
                var status = (QuestProgressStatus)reader.ReadByte();
                uint outcomeValue = reader.ReadUInt32();
                QuestProgressEntry entry;
                // Active quests must carry outcome 0. The other two known statuses wrap whatever
                // outcome value was stored.
                if (status == QuestProgressStatus.Active)
                {
                    if (outcomeValue != 0)
                    {
                        errorMessage = "An active quest contains a resolved outcome.";
                        errorKind = 1;
                        return false;
                    }
                    entry = QuestProgressEntry.Active(quest);
                }
                else if (status == QuestProgressStatus.ReadyToTurnIn)
                {
                    entry = QuestProgressEntry.ReadyToTurnIn(quest, new ContentHandle(outcomeValue));
                }
                else if (status == QuestProgressStatus.Resolved)
                {
                    entry = QuestProgressEntry.Resolved(quest, new ContentHandle(outcomeValue));
                }
                else
                {
                    errorMessage = $"Progression {owner} contains unknown quest status {(byte)status}.";
                    errorKind = 1;
                    return false;
                }

                // With a registry, the quest handle must be a Quest. Non-active entries must also
                // carry a QuestOutcome handle; an Active entry's outcome is not checked.
                if (validationContent is not null && (!IsKind(validationContent, entry.Quest, ContentKind.Quest) || (entry.Status != QuestProgressStatus.Active && !IsKind(validationContent, entry.Outcome, ContentKind.QuestOutcome))))
                {
                    errorMessage = "Progression quest handle is incompatible.";
                    errorKind = 3;
                    return false;
                }
                // Keyed by the quest handle; a repeated quest for one owner makes Dictionary.Add
                // throw.
                state.Quests.Add(quest, entry);
            }

            int techniqueCount = reader.ReadInt32();
            if (techniqueCount < 0 || techniqueCount > maximumEntryCount)
            {
                errorMessage = $"Progression technique count {techniqueCount} exceeds the decode limit.";
                errorKind = 2;
                return false;
            }

            for (int techniqueIndex = 0; techniqueIndex < techniqueCount; techniqueIndex++)
            {
                var technique = new ContentHandle(reader.ReadUInt32());
                if (validationContent is not null && !IsKind(validationContent, technique, ContentKind.Technique)) { errorMessage = "Progression technique handle is incompatible."; errorKind = 3; return false; }
                // Techniques form a set, so duplicate technique handles are absorbed silently.
                state.Techniques.Add(technique);
            }

            int reputationCount = reader.ReadInt32();
            if (reputationCount < 0 || reputationCount > maximumEntryCount)
            {
                errorMessage = $"Progression reputation count {reputationCount} exceeds the decode limit.";
                errorKind = 2;
                return false;
            }

            for (int reputationIndex = 0; reputationIndex < reputationCount; reputationIndex++)
            {
                var faction = new ContentHandle(reader.ReadUInt32());
                int value = reader.ReadInt32();
                if (validationContent is not null && !IsKind(validationContent, faction, ContentKind.Faction)) { errorMessage = "Progression faction handle is incompatible."; errorKind = 3; return false; }
                // Reputation values may be any int, negative included; only the faction handle is
                // validated.
                state.Reputations.Add(faction, value);
            }

            int bondCount = reader.ReadInt32();
            if (bondCount < 0 || bondCount > maximumEntryCount)
            {
                errorMessage = $"Progression bond count {bondCount} exceeds the decode limit.";
                errorKind = 2;
                return false;
            }

            for (int bondIndex = 0; bondIndex < bondCount; bondIndex++)
            {
                var creature = new ContentHandle(reader.ReadUInt32());
                int affinity = reader.ReadInt32();
                if (validationContent is not null && !IsKind(validationContent, creature, ContentKind.Creature)) { errorMessage = "Progression creature handle is incompatible."; errorKind = 3; return false; }
                state.Bonds.Add(creature, affinity);
            }

            loaded.Add(owner, state);
        }

        // Reached only after every owner decoded. The clear-and-copy is the single point where the
        // live records change.
        _progressions.Clear();
        foreach (var pair in loaded) _progressions.Add(pair.Key, pair.Value);
        errorMessage = null!;
        errorKind = 0;
        return true;
    }

    /// <summary>
    /// The handle must be valid and its value no greater than the registry's Count before
    /// GetDeclaration is called, and the declaration's kind must equal the requested one.
    /// </summary>
    private static bool IsKind(FrozenContentRegistry content, ContentHandle handle, ContentKind kind)
        => handle.IsValid && (uint)handle.Value <= content.Count && content.GetDeclaration(handle).Kind == kind;

    /// <summary>Atomically replaces every progression record.</summary>
    public void ReplaceAll(IEnumerable<ProgressionSnapshot> snapshots)
    {
        // ReplaceAll follows the same two-phase pattern as the loader: build everything, then
        // swap.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Store mutations are reserved.");
        if (snapshots is null) throw new ArgumentNullException(nameof(snapshots));
        var replacement = new Dictionary<EntityId, ProgressionState>();
        foreach (var snapshot in snapshots)
        {
            // Null entries and duplicate owners throw before the live dictionary is touched, so a
            // failed replacement leaves the store as it was. Owner validity is not checked here.
            if (snapshot is null) throw new ArgumentException("Progression snapshots cannot contain null entries.", nameof(snapshots));
            if (replacement.ContainsKey(snapshot.Owner)) throw new ArgumentException($"Progression owner {snapshot.Owner} is duplicated.", nameof(snapshots));
            // FromSnapshot uses Dictionary.Add, so a snapshot repeating a quest, faction or other
            // keyed entry throws, also before the swap.
            replacement.Add(snapshot.Owner, ProgressionState.FromSnapshot(snapshot));
        }

        _progressions.Clear();
        foreach (var pair in replacement) _progressions.Add(pair.Key, pair.Value);
    }

    /// <summary>Attempts to begin a quest under an exact revision guard.</summary>
    public bool TryBeginQuest(EntityId owner, uint expectedRevision, ContentHandle quest, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Quest start: adds the quest as Active if it is absent. All of the guarded mutators
        // follow the same order of checks: mutation guard, argument validity, then owner and
        // revision.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!quest.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidQuest; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // Starting a quest twice is refused, whatever its status. The current snapshot is returned
        // so the caller can see the present revision and quest state.
        if (state.Quests.ContainsKey(quest))
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.QuestAlreadyStarted;
            return false;
        }

        // The next revision is computed before the quest is added, so an exhausted revision
        // counter throws without leaving a half-applied change.
        uint revision = NextRevision(state.Revision);
        state.Quests.Add(quest, QuestProgressEntry.Active(quest));
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to resolve an active quest and record immutable rewards.</summary>
    public bool TryResolveQuest(EntityId owner, uint expectedRevision, ContentHandle quest, ContentHandle outcome, ContentHandle rewardTechnique, ContentHandle reputationFaction, int reputationReward, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        // Delegates with an attribute-point reward of 0. The called overload repeats its own
        // mutation-guard check.
        return TryResolveQuest(owner, expectedRevision, quest, outcome, rewardTechnique, reputationFaction, reputationReward, 0, out snapshot, out error);
    }

    /// <summary>Attempts to resolve an active quest and record immutable rewards, including an attribute point allowance.</summary>
    public bool TryResolveQuest(EntityId owner, uint expectedRevision, ContentHandle quest, ContentHandle outcome, ContentHandle rewardTechnique, ContentHandle reputationFaction, int reputationReward, int attributePointReward, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!quest.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidQuest; return false; }
        if (!outcome.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidOutcome; return false; }
        // Every reward is mandatory: a valid technique, a valid faction and a positive reputation
        // amount. The attribute reward may be zero but not negative.
        if (!rewardTechnique.IsValid || !reputationFaction.IsValid || reputationReward <= 0 || attributePointReward < 0) { snapshot = null; error = ProgressionMutationError.InvalidReward; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // Both Active and ReadyToTurnIn quests can be resolved. A missing quest, or one already
        // Resolved, is refused as not active.
        if (!state.Quests.TryGetValue(quest, out var existing) || (existing.Status != QuestProgressStatus.Active && existing.Status != QuestProgressStatus.ReadyToTurnIn))
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.QuestNotActive;
            return false;
        }

        // A quest staged through TryStageQuestOutcome can only be resolved with the outcome it was
        // staged with. An Active quest accepts any valid outcome.
        if (existing.Status == QuestProgressStatus.ReadyToTurnIn && existing.Outcome != outcome)
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.InvalidOutcome;
            return false;
        }

        int oldReputation = state.Reputations.TryGetValue(reputationFaction, out var value) ? value : 0;
        // The sum is done in long so overflow can be detected rather than wrapped. For example,
        // standing 2,147,483,000 plus a reward of 1,000 gives 2,147,484,000, above int.MaxValue,
        // so the call fails with ReputationOverflow.
        long newReputation = (long)oldReputation + reputationReward;
        if (newReputation > int.MaxValue)
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.ReputationOverflow;
            return false;
        }
        // Same widened check for attribute points. Both overflow checks run before any field
        // changes, so a rejection leaves the record as it was.
        long newAttributePoints = (long)state.UnspentAttributePoints + attributePointReward;
        if (newAttributePoints > int.MaxValue)
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.AttributePointOverflow;
            return false;
        }
        // All checks have passed, and the revision is computed before the edits below. The edits
        // apply together with no further failure point between them.
        uint revision = NextRevision(state.Revision);
        state.Quests[quest] = QuestProgressEntry.Resolved(quest, outcome);
        // The technique set ignores a technique the owner already has, so repeating a reward
        // technique is not an error.
        state.Techniques.Add(rewardTechnique);
        state.Reputations[reputationFaction] = (int)newReputation;
        state.UnspentAttributePoints = (int)newAttributePoints;
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to read a subject's authoritative reputation for a faction. Missing standing is neutral.</summary>
    public bool TryGetReputation(EntityId owner, ContentHandle faction, out int reputation)
    {
        // Returns false only for an invalid owner or faction, or an owner with no record. An
        // existing owner with no standing for the faction gets true with 0.
        if (!owner.IsValid || !faction.IsValid || !_progressions.TryGetValue(owner, out var state)) { reputation = 0; return false; }
        if (state.Reputations.TryGetValue(faction, out reputation)) return true;
        reputation = 0; return true;
    }

    /// <summary>Applies a clamped reputation delta under an exact revision guard.</summary>
    public bool TryMutateReputation(EntityId owner, uint expectedRevision, ContentHandle faction, int reputationDelta, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Unlike the grant paths, the delta may be zero or negative, and the result saturates
        // instead of failing.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!faction.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidReward; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }

        int before = state.Reputations.TryGetValue(faction, out var value) ? value : 0;
        // The long sum is clamped to the int range. For example, standing −2,147,483,600 with
        // delta −100 gives −2,147,483,700, which becomes int.MinValue (−2,147,483,648).
        int after = (int)Math.Clamp((long)before + reputationDelta, int.MinValue, int.MaxValue);
        uint revision = NextRevision(state.Revision);
        // Writes the entry even when the clamped value equals the old one, so the revision still
        // advances.
        state.Reputations[faction] = after;
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Atomically stages a quest outcome but leaves its rewards blocked until turn-in.</summary>
    public bool TryStageQuestOutcome(EntityId owner, uint expectedRevision, ContentHandle quest, ContentHandle outcome, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Staging moves an Active quest to ReadyToTurnIn and records the outcome. No technique,
        // reputation or points are granted here; those come only when TryResolveQuest runs.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!quest.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidQuest; return false; }
        if (!outcome.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidOutcome; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // Only an Active quest can be staged, so a quest already staged or resolved cannot have
        // its outcome replaced here.
        if (!state.Quests.TryGetValue(quest, out var existing) || existing.Status != QuestProgressStatus.Active) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.QuestNotActive; return false; }
        uint revision = NextRevision(state.Revision);
        state.Quests[quest] = QuestProgressEntry.ReadyToTurnIn(quest, outcome);
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to add an exclusive player-to-creature bond under an exact revision guard.</summary>
    public bool TryFormBond(EntityId owner, uint expectedRevision, ContentHandle creature, int affinity, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        // A bond needs a valid creature and a strictly positive affinity. Zero or negative
        // affinity is rejected as InvalidBond.
        if (!creature.IsValid || affinity <= 0)
        {
            snapshot = null;
            error = ProgressionMutationError.InvalidBond;
            return false;
        }

        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // A creature can be bonded to an owner only once. Affinity is not updated through this
        // path.
        if (state.Bonds.ContainsKey(creature))
        {
            snapshot = state.ToSnapshot(owner);
            error = ProgressionMutationError.BondAlreadyFormed;
            return false;
        }

        uint revision = NextRevision(state.Revision);
        state.Bonds.Add(creature, affinity);
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to add spendable attribute points under an exact revision guard.</summary>
    public bool TryGrantAttributePoints(EntityId owner, uint expectedRevision, int points, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Adds a positive number of spendable points. Zero or negative grants are rejected before
        // the owner lookup.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (points <= 0) { snapshot = null; error = ProgressionMutationError.InvalidAttributePointGrant; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // Widened check: for example, 2,147,483,600 unspent plus 100 exceeds int.MaxValue, so the
        // call is refused without changing anything.
        if ((long)state.UnspentAttributePoints + points > int.MaxValue) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.AttributePointOverflow; return false; }
        uint revision = NextRevision(state.Revision);
        state.UnspentAttributePoints += points;
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to spend unspent points on one validated attribute without mutating state on rejection.</summary>
    public bool TryAllocateAttribute(EntityId owner, uint expectedRevision, ContentHandle attribute, int amount, int maximumRank, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Moves points from the unspent pool into one attribute's rank, bounded by the
        // caller-supplied maximumRank. Whether the attribute handle is a declared attribute is not
        // checked here.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!attribute.IsValid) { snapshot = null; error = ProgressionMutationError.InvalidAttribute; return false; }
        if (amount <= 0 || maximumRank <= 0) { snapshot = null; error = ProgressionMutationError.InvalidAttributeAllocation; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // The point check comes before the rank-cap check, so a request failing both reports
        // InsufficientAttributePoints.
        if (state.UnspentAttributePoints < amount) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.InsufficientAttributePoints; return false; }
        int currentRank = state.Attributes.TryGetValue(attribute, out var value) ? value : 0;
        // Example: unspent 5, current rank 2, amount 3, maximumRank 5. 2 + 3 = 5 is not above the
        // cap, so the rank becomes 5 and unspent drops to 2. An amount of 4 would exceed the cap
        // and be refused.
        if ((long)currentRank + amount > maximumRank) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.AttributeCapExceeded; return false; }
        uint revision = NextRevision(state.Revision);
        state.UnspentAttributePoints -= amount;
        state.Attributes[attribute] = currentRank + amount;
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to refund every invested point without mutating state on rejection.</summary>
    public bool TryRetrainAttributes(EntityId owner, uint expectedRevision, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Refunds every invested rank back into the unspent pool and removes all allocations.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // An owner with no allocations is refused, so a retrain always changes something and never
        // bumps the revision alone.
        if (state.Attributes.Count == 0) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.NoAttributeAllocations; return false; }
        int invested = 0;
        // Checked sums throw OverflowException on overflow. They run before any field changes, so
        // a throw leaves allocations and points intact. Example: ranks 3 and 4 with 2 unspent give
        // 9 unspent and no allocations.
        foreach (int rank in state.Attributes.Values) invested = checked(invested + rank);
        int refundedAvailablePoints = checked(state.UnspentAttributePoints + invested);
        uint revision = NextRevision(state.Revision);
        state.Attributes.Clear();
        state.UnspentAttributePoints = refundedAvailablePoints;
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to store validated explicit progress toward a mastery.</summary>
    public bool TryAwardMastery(EntityId owner, uint expectedRevision, ContentHandle mastery, long addedExperience, ushort level, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Adds experience to a mastery and stores the level exactly as given. The level is not
        // derived from experience.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        // An invalid mastery handle is reported as EntityNotFound.
        if (!mastery.IsValid) { snapshot = null; error = ProgressionMutationError.EntityNotFound; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        long currentExperience = state.Masteries.TryGetValue(mastery, out var entry) ? entry.Experience : 0;
        long newExperience = currentExperience + addedExperience;
        // A sum below the current total means either the long addition wrapped or addedExperience
        // was negative; both are refused with AttributePointOverflow. A zero addition passes and
        // still rewrites the entry and bumps the revision.
        if (newExperience < currentExperience) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.AttributePointOverflow; return false; }
        uint revision = NextRevision(state.Revision);
        state.Masteries[mastery] = new MasteryEntry(mastery, newExperience, level);
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Attempts to grant profession knowledge or an authored title without changing any other field.</summary>
    public bool TryGrantUnlock(EntityId owner, uint expectedRevision, ContentHandle unlock, bool isTitle, out ProgressionSnapshot? snapshot, out ProgressionMutationError error)
    {
        // Adds a handle to the title set or the knowledge set, selected by isTitle. An invalid
        // handle is reported as EntityNotFound.
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { snapshot = null; error = ProgressionMutationError.MutationReserved; return false; }
        if (!unlock.IsValid) { snapshot = null; error = ProgressionMutationError.EntityNotFound; return false; }
        if (!TryGetState(owner, expectedRevision, out var state, out error)) { snapshot = null; return false; }
        // The set is changed before the revision is computed below. If NextRevision throws here,
        // the new unlock stays in the set with the old revision.
        bool added = isTitle ? state.Titles.Add(unlock) : state.Knowledge.Add(unlock);
        // Granting an unlock the owner already has succeeds without changing the revision. The
        // returned snapshot reflects the record as it already was.
        if (!added) { snapshot = state.ToSnapshot(owner); error = ProgressionMutationError.None; return true; }
        uint revision = NextRevision(state.Revision);
        state.Revision = revision;
        snapshot = state.ToSnapshot(owner);
        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>Reports whether a subject owns a knowledge unlock.</summary>
    public bool HasKnowledge(EntityId owner, ContentHandle unlock) => owner.IsValid && unlock.IsValid && _progressions.TryGetValue(owner, out var state) && state.Knowledge.Contains(unlock);

    /// <summary>Attempts to read one mastery's immutable aggregate.</summary>
    public bool TryGetMastery(EntityId owner, ContentHandle mastery, out MasteryEntry entry)
    {
        // False when the owner or mastery is invalid, the owner has no record, or the owner has
        // never gained experience in that mastery. In those cases entry is the default value.
        if (!owner.IsValid || !mastery.IsValid || !_progressions.TryGetValue(owner, out var state)) { entry = default; return false; }
        return state.Masteries.TryGetValue(mastery, out entry);
    }

    /// <summary>
    /// Returns the live record itself, not a copy, and callers edit it in place. It succeeds only
    /// when the owner exists and its revision equals the caller's expected one exactly. That way a
    /// caller working from a stale snapshot gets RevisionMismatch instead of overwriting newer
    /// changes.
    /// </summary>
    private bool TryGetState(EntityId owner, uint expectedRevision, out ProgressionState state, out ProgressionMutationError error)
    {
        if (!_progressions.TryGetValue(owner, out state))
        {
            error = ProgressionMutationError.EntityNotFound;
            return false;
        }

        if (state.Revision != expectedRevision)
        {
            error = ProgressionMutationError.RevisionMismatch;
            return false;
        }

        error = ProgressionMutationError.None;
        return true;
    }

    /// <summary>
    /// Revisions only ever increase by one. Instead of wrapping to 0, where a stale expected
    /// revision could match again, the revision throws at uint.MaxValue.
    /// </summary>
    private static uint NextRevision(uint revision)
    {
        if (revision == uint.MaxValue) throw new OverflowException("Progression revision space is exhausted.");
        return revision + 1U;
    }

    /// <summary>
    /// The mutable record behind each owner. Keyed collections store one entry per content handle,
    /// and the sets hold unlock-style handles. It is private, so callers only see the copied arrays
    /// produced by ToSnapshot.
    /// </summary>
    private sealed class ProgressionState
    {
        public ProgressionState(uint revision, int unspentAttributePoints = 0)
        {
            Revision = revision;
            UnspentAttributePoints = unspentAttributePoints;
        }

        public uint Revision { get; set; }
        public Dictionary<ContentHandle, QuestProgressEntry> Quests { get; } = new();
        public HashSet<ContentHandle> Techniques { get; } = new();
        public Dictionary<ContentHandle, int> Reputations { get; } = new();
        public Dictionary<ContentHandle, int> Bonds { get; } = new();
        public int UnspentAttributePoints { get; set; }
        public Dictionary<ContentHandle, int> Attributes { get; } = new();
        public Dictionary<ContentHandle, MasteryEntry> Masteries { get; } = new();
        public HashSet<ContentHandle> Knowledge { get; } = new();
        public HashSet<ContentHandle> Titles { get; } = new();

        /// <summary>
        /// Copies every collection into new arrays, so a snapshot shares no mutable collection with
        /// the record. Empty collections become shared empty arrays.
        /// </summary>
        public ProgressionSnapshot ToSnapshot(EntityId owner)
            => new(owner, Revision, CopyDictionaryValues(Quests), CopyHashSet(Techniques), CopyReputations(Reputations), CopyBonds(Bonds), UnspentAttributePoints, CopyAttributes(Attributes), CopyDictionaryValues(Masteries), CopyHashSet(Knowledge), CopyHashSet(Titles));

        /// <summary>
        /// Used for quests and masteries, whose values carry their own handle. That handle is how
        /// FromSnapshot rebuilds the dictionary keys.
        /// </summary>
        private static T[] CopyDictionaryValues<TKey, T>(Dictionary<TKey, T> source) where TKey : notnull
        {
            if (source.Count == 0) return Array.Empty<T>();
            var copied = new T[source.Count];
            source.Values.CopyTo(copied, 0);
            return copied;
        }

        private static T[] CopyHashSet<T>(HashSet<T> source)
        {
            if (source.Count == 0) return Array.Empty<T>();
            var copied = new T[source.Count];
            source.CopyTo(copied);
            return copied;
        }

        /// <summary>
        /// Reputations, bonds and attributes store bare ints, so each key/value pair is wrapped in
        /// its entry type for the snapshot.
        /// </summary>
        private static ReputationEntry[] CopyReputations(Dictionary<ContentHandle, int> source)
        {
            if (source.Count == 0) return Array.Empty<ReputationEntry>();
            var copied = new ReputationEntry[source.Count];
            int index = 0;
            foreach (var pair in source) copied[index++] = new ReputationEntry(pair.Key, pair.Value);
            return copied;
        }

        private static BondEntry[] CopyBonds(Dictionary<ContentHandle, int> source)
        {
            if (source.Count == 0) return Array.Empty<BondEntry>();
            var copied = new BondEntry[source.Count];
            int index = 0;
            foreach (var pair in source) copied[index++] = new BondEntry(pair.Key, pair.Value);
            return copied;
        }

        private static AttributeAllocationEntry[] CopyAttributes(Dictionary<ContentHandle, int> source)
        {
            if (source.Count == 0) return Array.Empty<AttributeAllocationEntry>();
            var copied = new AttributeAllocationEntry[source.Count];
            int index = 0;
            foreach (var pair in source) copied[index++] = new AttributeAllocationEntry(pair.Key, pair.Value);
            return copied;
        }

        /// <summary>
        /// Rebuilds a record from a snapshot, re-keying quests and masteries by the handle inside
        /// each entry. Dictionary.Add throws on a repeated key, so a snapshot with duplicate keyed
        /// entries cannot be loaded. Repeats in the three sets collapse silently.
        /// </summary>
        public static ProgressionState FromSnapshot(ProgressionSnapshot snapshot)
        {
            var state = new ProgressionState(snapshot.Revision, snapshot.UnspentAttributePoints);
            for (int index = 0; index < snapshot.Quests.Count; index++) state.Quests.Add(snapshot.Quests[index].Quest, snapshot.Quests[index]);
            for (int index = 0; index < snapshot.Techniques.Count; index++) state.Techniques.Add(snapshot.Techniques[index]);
            for (int index = 0; index < snapshot.Reputations.Count; index++)
            {
                state.Reputations.Add(snapshot.Reputations[index].Faction, snapshot.Reputations[index].Value);
            }

            for (int index = 0; index < snapshot.Bonds.Count; index++)
            {
                state.Bonds.Add(snapshot.Bonds[index].Creature, snapshot.Bonds[index].Affinity);
            }

            for (int index = 0; index < snapshot.Attributes.Count; index++) state.Attributes.Add(snapshot.Attributes[index].Attribute, snapshot.Attributes[index].Rank);
            for (int index = 0; index < snapshot.Masteries.Count; index++) state.Masteries.Add(snapshot.Masteries[index].Mastery, snapshot.Masteries[index]);
            for (int index = 0; index < snapshot.Knowledge.Count; index++) state.Knowledge.Add(snapshot.Knowledge[index]);
            for (int index = 0; index < snapshot.Titles.Count; index++) state.Titles.Add(snapshot.Titles[index]);
            return state;
        }
    }
}
