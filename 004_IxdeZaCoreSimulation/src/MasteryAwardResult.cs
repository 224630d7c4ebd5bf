using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation;

/// <summary>Outcome of committing one piece of mastery evidence.</summary>
public sealed class MasteryAwardResult
{
    public MasteryAwardResult(MasteryAwardStatus status, long awardedExperience, int noveltyPermille, ProgressionSnapshot? snapshot)
    {
        Status = status;
        AwardedExperience = awardedExperience;
        NoveltyPermille = noveltyPermille;
        Snapshot = snapshot;
    }

    public MasteryAwardStatus Status { get; }

    /// <summary>Experience added to the mastery; zero unless accepted.</summary>
    public long AwardedExperience { get; }

    /// <summary>How new the practice was, 0 to 1000, as it scaled the award.</summary>
    public int NoveltyPermille { get; }

    /// <summary>The actor's progression after the award; null when nothing was written.</summary>
    public ProgressionSnapshot? Snapshot { get; }
}
