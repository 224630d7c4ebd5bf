/*
 * Defines two immutable records of evidence already committed toward mastery, one from a combat
 * action and one from a crop harvest. Each carries an identifier, a commit status, the acting
 * entity and an authoritative tick, plus outcome, challenge and quality permille values and a
 * participant count. Both kinds of evidence therefore share the same scoring fields. The combat
 * record also names the target, action, effect family and invocation, while the harvest record
 * keeps a prior crop state, the farming transaction result and the yield.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime;

/// <summary>The committed record of combat evidence toward mastery.</summary>
public readonly struct IsekaiCombatMasteryCommit
{
    /// <summary>
    /// Copies each argument into the property of the same name with no checks, while a default
    /// instance leaves every property zeroed.
    /// </summary>
    public IsekaiCombatMasteryCommit(ulong eventId, IsekaiMasteryEvidenceCommitStatus status, EntityId actor, EntityId target, ContentKey targetKey, ContentKey actionKey, AbilityEffectFamily effectFamily, AbilityInvocation invocation, uint outcomeMagnitude, ushort outcomePermille, ushort challengePermille, ushort qualityPermille, ushort participantCount, ulong authoritativeTick)
    {
        EventId = eventId; Status = status; Actor = actor; Target = target; TargetKey = targetKey; ActionKey = actionKey; EffectFamily = effectFamily; Invocation = invocation; OutcomeMagnitude = outcomeMagnitude; OutcomePermille = outcomePermille; ChallengePermille = challengePermille; QualityPermille = qualityPermille; ParticipantCount = participantCount; AuthoritativeTick = authoritativeTick;
    }
    public ulong EventId { get; }
    public IsekaiMasteryEvidenceCommitStatus Status { get; }
    public EntityId Actor { get; }
    public EntityId Target { get; }
    public ContentKey TargetKey { get; }
    public ContentKey ActionKey { get; }
    public AbilityEffectFamily EffectFamily { get; }
    public AbilityInvocation Invocation { get; }
    public uint OutcomeMagnitude { get; }
    /// <summary>
    /// Permille fields are parts per thousand held as ushort, kept exactly as passed in.
    /// </summary>
    public ushort OutcomePermille { get; }
    public ushort ChallengePermille { get; }
    public ushort QualityPermille { get; }
    public ushort ParticipantCount { get; }
    public ulong AuthoritativeTick { get; }
}

/// <summary>The committed record of harvest evidence toward mastery.</summary>
public readonly struct IsekaiHarvestMasteryCommit
{
    /// <summary>
    /// Like the combat constructor, this only copies its arguments, and Before sits beside Result
    /// so the crop state can be read alongside the transaction's outcome.
    /// </summary>
    public IsekaiHarvestMasteryCommit(ulong transactionId, IsekaiMasteryEvidenceCommitStatus status, EntityId actor, CropState before, FarmingTransactionResult result, int yield, ushort outcomePermille, ushort challengePermille, ushort qualityPermille, ushort participantCount, ulong authoritativeTick)
    {
        TransactionId = transactionId; Status = status; Actor = actor; Before = before; Result = result; Yield = yield; OutcomePermille = outcomePermille; ChallengePermille = challengePermille; QualityPermille = qualityPermille; ParticipantCount = participantCount; AuthoritativeTick = authoritativeTick;
    }
    public ulong TransactionId { get; }
    public IsekaiMasteryEvidenceCommitStatus Status { get; }
    public EntityId Actor { get; }
    public CropState Before { get; }
    public FarmingTransactionResult Result { get; }
    public int Yield { get; }
    public ushort OutcomePermille { get; }
    public ushort ChallengePermille { get; }
    public ushort QualityPermille { get; }
    public ushort ParticipantCount { get; }
    public ulong AuthoritativeTick { get; }
}
