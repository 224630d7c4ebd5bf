using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// One completed practice that may earn mastery experience: who did what, to which target, how
/// much came of it, and how well. Default evidence has an invalid actor and awards nothing.
/// </summary>
public readonly struct MasteryEvidence
{
    public MasteryEvidence(
        MasteryEvidenceId id,
        EntityId actor,
        ContentHandle skill,
        MasteryEvidenceKind kind,
        ulong operationKindHandleValue,
        ulong targetOrWorkId,
        uint magnitude,
        ushort toolEfficiencyPermille,
        ushort environmentScorePermille,
        ushort integrityPermille,
        ushort tick)
    {
        Id = id;
        Actor = actor;
        Mastery = skill;
        Kind = kind;
        OperationKind = operationKindHandleValue;
        Target = targetOrWorkId;
        OutcomeMagnitude = magnitude;
        OutcomePermille = toolEfficiencyPermille;
        ChallengePermille = environmentScorePermille;
        QualityPermille = integrityPermille;
        ParticipantCount = tick;
    }

    public MasteryEvidenceId Id { get; }
    public EntityId Actor { get; }
    public ContentHandle Mastery { get; }
    public MasteryEvidenceKind Kind { get; }

    /// <summary>What was done: a recipe, node, creature or action fingerprint.</summary>
    public ulong OperationKind { get; }

    /// <summary>What it was done to: an item, node, creature or target fingerprint.</summary>
    public ulong Target { get; }

    public uint OutcomeMagnitude { get; }

    /// <summary>How fully the action succeeded, 0 to 1000.</summary>
    public ushort OutcomePermille { get; }

    /// <summary>How hard the action was, 0 to 1000.</summary>
    public ushort ChallengePermille { get; }

    /// <summary>How well it was done, 0 to 1000.</summary>
    public ushort QualityPermille { get; }

    /// <summary>How many took part; the award is shared between them.</summary>
    public ushort ParticipantCount { get; }
}
