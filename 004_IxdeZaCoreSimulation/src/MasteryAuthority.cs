using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Turns mastery evidence into experience on the actor's progression. Each evidence id counts
/// once; repeated practice of the same operation on the same target earns less; the level
/// follows the mastery's authored thresholds.
/// </summary>
public sealed class MasteryAuthority
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly ProgressionStore _progressions;
    private readonly MasteryNoveltyLedger _novelty = new();
    private readonly HashSet<(EntityId Actor, ContentHandle Mastery, MasteryEvidenceId Id)> _committed = new();

    public MasteryAuthority(ActiveWorldPackSet packSet, ProgressionStore progressions)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        _progressions = progressions ?? throw new ArgumentNullException(nameof(progressions));
    }

    /// <summary>
    /// The award is MaximumAward × merit / (merit + BaseValue), at least 1, where merit is the
    /// outcome magnitude scaled by the outcome, challenge, quality and novelty permilles and
    /// shared between the participants. A merit equal to BaseValue earns half the maximum.
    /// </summary>
    public MasteryAwardResult TryCommit(MasteryEvidence evidence, uint expectedRevision)
    {
        if (!evidence.Actor.IsValid || !_progressions.TryGetSnapshot(evidence.Actor, out var before) || before is null)
            return Reject(MasteryAwardStatus.InvalidOwner);
        if (!evidence.Mastery.IsValid || !_packSet.TryGetMastery(evidence.Mastery, out MasteryDefinition definition))
            return Reject(MasteryAwardStatus.UnknownMastery);
        var key = (evidence.Actor, evidence.Mastery, evidence.Id);
        if (!evidence.Id.IsValid || _committed.Contains(key))
            return Reject(MasteryAwardStatus.DuplicateEvidence);
        if (evidence.OutcomeMagnitude == 0 || evidence.OutcomePermille == 0)
            return Reject(MasteryAwardStatus.NoMeaningfulOutcome);
        if (before.Revision != expectedRevision)
            return Reject(MasteryAwardStatus.RevisionMismatch);

        _progressions.TryGetMastery(evidence.Actor, evidence.Mastery, out MasteryEntry current);
        // Every check that can refuse the evidence has passed, so the practice is recorded now.
        int novelty = _novelty.CalculateNoveltyAndRecord(evidence.Actor, evidence.Mastery, evidence.OperationKind, evidence.Target);
        double merit = evidence.OutcomeMagnitude
            * Math.Min(1000, (int)evidence.OutcomePermille) / 1000.0
            * (500 + Math.Min(1000, (int)evidence.ChallengePermille) / 2) / 1000.0
            * (500 + Math.Min(1000, (int)evidence.QualityPermille) / 2) / 1000.0
            * novelty / 1000.0
            / Math.Max((ushort)1, evidence.ParticipantCount);
        long award = Math.Max(1L, (long)(definition.MaximumAward * merit / (merit + definition.BaseValue)));
        if (current.Experience > long.MaxValue - award)
            return Reject(MasteryAwardStatus.ExperienceOverflow);
        long experience = current.Experience + award;
        ushort level = 0;
        for (int i = definition.LevelThresholds.Count - 1; i >= 0; i--)
            if (experience >= definition.LevelThresholds[i]) { level = checked((ushort)(i + 1)); break; }
        if (!_progressions.TryAwardMastery(evidence.Actor, expectedRevision, evidence.Mastery, award, level,
                out ProgressionSnapshot? after, out ProgressionMutationError error))
            return Reject(error == ProgressionMutationError.EntityNotFound
                ? MasteryAwardStatus.InvalidOwner : MasteryAwardStatus.RevisionMismatch);
        _committed.Add(key);
        return new MasteryAwardResult(MasteryAwardStatus.Accepted, award, novelty, after);
    }

    private static MasteryAwardResult Reject(MasteryAwardStatus status) => new(status, 0, 0, null);
}
