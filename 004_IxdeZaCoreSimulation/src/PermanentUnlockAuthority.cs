/*
 * Checks prerequisites for permanent unlocks and grants them against an actor's progression
 * snapshot. ArePrerequisitesMet resolves each required knowledge, title and mastery key through
 * the active pack set and scans the snapshot's lists for it. TryGrant looks up the unlock
 * definition, compares the caller's expected revision, then delegates the write to the progression
 * store and maps its outcome to a result status.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// The snapshot is null for every failure status and set for Granted and AlreadyUnlocked.
/// </summary>
public readonly struct PermanentUnlockResult
{
    public PermanentUnlockResult(PermanentUnlockResultStatus status, ProgressionSnapshot snapshot)
    {
        Status = status;
        Snapshot = snapshot;
    }

    public PermanentUnlockResultStatus Status { get; }
    public ProgressionSnapshot Snapshot { get; }
}

public sealed class PermanentUnlockAuthority
{
    private readonly ActiveWorldPackSet _activePackSet;
    private readonly ProgressionStore _progressionStore;

    public PermanentUnlockAuthority(ActiveWorldPackSet activePackSet, ProgressionStore progressionStore)
    {
        _activePackSet = activePackSet ?? throw new System.ArgumentNullException(nameof(activePackSet));
        _progressionStore = progressionStore ?? throw new System.ArgumentNullException(nameof(progressionStore));
    }

    /// <summary>
    /// Each of the three lists is optional, and a null list adds no requirement. An unknown actor,
    /// or any key the pack set cannot resolve, fails the whole check.
    /// </summary>
    public bool ArePrerequisitesMet(EntityId actor, FormulaPrerequisiteDefinition prerequisites)
    {
        ProgressionSnapshot prog;
        if (!_progressionStore.TryGetSnapshot(actor, out prog)) { return false; }

        int i;
        ContentHandle h = default;

        if (prerequisites.RequiredKnowledgeKeys != null)
        {
            for (i = 0; i < prerequisites.RequiredKnowledgeKeys.Count; i++)
            {
                if (!_activePackSet.TryResolveUnlock(prerequisites.RequiredKnowledgeKeys[i], out h) || !Contains(prog.Knowledge, h))
                {
                    return false;
                }
            }
        }

        if (prerequisites.RequiredTitleKeys != null)
        {
            for (i = 0; i < prerequisites.RequiredTitleKeys.Count; i++)
            {
                if (!_activePackSet.TryResolveUnlock(prerequisites.RequiredTitleKeys[i], out h) || !Contains(prog.Titles, h))
                {
                    return false;
                }
            }
        }

        if (prerequisites.RequiredMastery != null)
        {
            for (i = 0; i < prerequisites.RequiredMastery.Count; i++)
            {
                if (!_activePackSet.TryResolveMastery(prerequisites.RequiredMastery[i].MasteryKey, out h))
                {
                    return false;
                }
                var m = prog.Masteries;
                bool found = false;
                // Only the first entry with the resolved mastery handle counts; the break stops
                // the search even when its level is too low. A required level 3 against level 2
                // therefore fails.
                for (int j = 0; j < m.Count; j++)
                {
                    if (m[j].Mastery == h)
                    {
                        if (m[j].Level >= prerequisites.RequiredMastery[i].MinimumLevel)
                        {
                            found = true;
                        }
                        break;
                    }
                }
                if (!found) { return false; }
            }
        }

        return true;
    }

    /// <summary>
    /// Linear scan using the handle's == operator; an empty list never contains anything.
    /// </summary>
    private bool Contains(System.Collections.Generic.IReadOnlyList<ContentHandle> list, ContentHandle item)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == item) { return true; }
        }
        return false;
    }

    public PermanentUnlockResult TryGrant(EntityId actor, ContentHandle unlockHandle, uint expectedProgressionRevision)
    {
        PermanentUnlockDefinition definition;
        if (!_activePackSet.TryGetUnlock(unlockHandle, out definition))
        {
            return new PermanentUnlockResult(PermanentUnlockResultStatus.UnknownUnlock, null);
        }

        ProgressionSnapshot current;
        if (!_progressionStore.TryGetSnapshot(actor, out current))
        {
            return new PermanentUnlockResult(PermanentUnlockResultStatus.InvalidOwner, null);
        }

        // Early rejection before any store call; the store repeats the revision check and its own
        // mismatch maps to the same status.
        if (current.Revision != expectedProgressionRevision)
        {
            return new PermanentUnlockResult(PermanentUnlockResultStatus.RevisionMismatch, null);
        }

        // Any kind other than Title is passed to the store as non-title.
        bool isTitle = definition.Kind == PermanentUnlockKind.Title;
        ProgressionSnapshot result;
        ProgressionMutationError error;

        if (!_progressionStore.TryGrantUnlock(actor, expectedProgressionRevision, unlockHandle, isTitle, out result, out error))
        {
            if (error == ProgressionMutationError.RevisionMismatch)
            {
                return new PermanentUnlockResult(PermanentUnlockResultStatus.RevisionMismatch, null);
            }
            // Every store error other than a revision mismatch is reported as InvalidOwner.
            return new PermanentUnlockResult(PermanentUnlockResultStatus.InvalidOwner, null);
        }

        // A successful call that leaves the revision unchanged is reported as AlreadyUnlocked,
        // with the current snapshot.
        if (result.Revision == expectedProgressionRevision)
        {
            return new PermanentUnlockResult(PermanentUnlockResultStatus.AlreadyUnlocked, result);
        }

        return new PermanentUnlockResult(PermanentUnlockResultStatus.Granted, result);
    }
}
