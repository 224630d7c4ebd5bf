/*
 * Checks quest and outcome keys against the active world pack, resolves them to content handles
 * and forwards begin, stage and resolve requests to a ProgressionStore. Each request carries an
 * expected revision, and each store failure is translated into a QuestProgressionStatus. Results
 * echo the quest key and the outcome key, which is default for Begin, together with whatever
 * snapshot the store produced.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Snapshot is null when the quest is unknown. On an invalid outcome it holds the owner's current
/// snapshot, and otherwise it holds the store's result.
/// </summary>
public readonly record struct QuestProgressionResult(
    QuestProgressionStatus Status,
    ContentKey QuestKey,
    ContentKey OutcomeKey,
    ProgressionSnapshot? Snapshot);

public sealed class QuestProgressionRuntime
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly ProgressionStore _store;

    public QuestProgressionRuntime(ActiveWorldPackSet packSet, ProgressionStore store)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public QuestProgressionResult Begin(
        EntityId owner,
        uint expectedRevision,
        ContentKey questKey)
    {
        // An unknown quest returns before the store is called, so nothing is changed.
        if (!_packSet.TryGetQuest(questKey, out var definition))
        {
            return new QuestProgressionResult(
                QuestProgressionStatus.UnknownQuest,
                questKey,
                default,
                null);
        }

        var questHandle = _packSet.Content.Resolve(questKey);
        ProgressionSnapshot? snapshot = null;
        ProgressionMutationError error = default;
        // The error is read only when the store returns false; on success the status is Accepted
        // whatever error holds.
        var status = _store.TryBeginQuest(owner, expectedRevision, questHandle, out snapshot, out error)
            ? QuestProgressionStatus.Accepted
            : Map(error);

        return new QuestProgressionResult(status, questKey, default, snapshot);
    }

    public QuestProgressionResult Resolve(
        EntityId owner,
        uint expectedRevision,
        ContentKey questKey,
        ContentKey outcomeKey)
    {
        return MutateOutcome(owner, expectedRevision, questKey, outcomeKey, stageOnly: false);
    }

    public QuestProgressionResult StageOutcome(
        EntityId owner,
        uint expectedRevision,
        ContentKey questKey,
        ContentKey outcomeKey)
    {
        return MutateOutcome(owner, expectedRevision, questKey, outcomeKey, stageOnly: true);
    }

    private QuestProgressionResult MutateOutcome(
        EntityId owner,
        uint expectedRevision,
        ContentKey questKey,
        ContentKey outcomeKey,
        bool stageOnly)
    {
        if (!_packSet.TryGetQuest(questKey, out var definition))
        {
            return new QuestProgressionResult(
                QuestProgressionStatus.UnknownQuest,
                questKey,
                outcomeKey,
                null);
        }

        // An outcome not listed by the quest definition is refused without any change. The owner's
        // current snapshot is still returned so the caller can see the state it was compared
        // against.
        if (!ContainsKey(definition.Outcomes, outcomeKey))
        {
            _store.TryGetSnapshot(owner, out var snapshot);
            return new QuestProgressionResult(
                QuestProgressionStatus.InvalidOutcome,
                questKey,
                outcomeKey,
                snapshot);
        }

        var registry = _packSet.Content;
        ProgressionSnapshot? updated = null;
        ProgressionMutationError error = default;

        bool success;
        // Staging passes only the quest and outcome handles. Resolving also passes the
        // definition's reward technique, reputation faction, reputation amount and attribute
        // points, so the store applies the rewards together with the resolution.
        if (stageOnly)
        {
            success = _store.TryStageQuestOutcome(
                owner,
                expectedRevision,
                registry.Resolve(questKey),
                registry.Resolve(outcomeKey),
                out updated,
                out error);
        }
        else
        {
            success = _store.TryResolveQuest(
                owner,
                expectedRevision,
                registry.Resolve(questKey),
                registry.Resolve(outcomeKey),
                registry.Resolve(definition.RewardTechniqueKey),
                registry.Resolve(definition.ReputationFactionKey),
                definition.ReputationReward,
                definition.AttributePointReward,
                out updated,
                out error);
        }

        return new QuestProgressionResult(
            success ? QuestProgressionStatus.Accepted : Map(error),
            questKey,
            outcomeKey,
            updated);
    }

    private static QuestProgressionStatus Map(ProgressionMutationError error)
    {
        // InvalidHandle maps to InvalidOutcome. Any error not listed here throws
        // InvalidOperationException instead of being returned as a status.
        return error switch
        {
            ProgressionMutationError.OwnerNotFound => QuestProgressionStatus.OwnerNotFound,
            ProgressionMutationError.RevisionMismatch => QuestProgressionStatus.RevisionMismatch,
            ProgressionMutationError.QuestAlreadyStarted => QuestProgressionStatus.QuestAlreadyStarted,
            ProgressionMutationError.QuestNotActive => QuestProgressionStatus.QuestNotActive,
            ProgressionMutationError.ReputationOverflow => QuestProgressionStatus.ReputationOverflow,
            ProgressionMutationError.AttributePointOverflow => QuestProgressionStatus.AttributePointOverflow,
            ProgressionMutationError.InvalidHandle => QuestProgressionStatus.InvalidOutcome,
            _ => throw new InvalidOperationException(
                $"Unexpected progression mutation error '{error}'."),
        };
    }

    private static bool ContainsKey(IReadOnlyList<ContentKey> keys, ContentKey target)
    {
        // A linear scan comparing keys with ==, so an empty outcome list rejects every outcome
        // key.
        for (var i = 0; i < keys.Count; i++)
        {
            if (keys[i] == target)
            {
                return true;
            }
        }

        return false;
    }
}
