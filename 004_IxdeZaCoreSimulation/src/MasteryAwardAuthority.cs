/*
 * Mastery award outcomes and the kinds of evidence that can earn mastery, both numbered from 1, so
 * zero matches no member.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum MasteryAwardStatus : byte
{
    Accepted = 1,
    DuplicateEvidence,
    NoMeaningfulOutcome,
    InvalidOwner,
    UnknownMastery,
    RevisionMismatch,
    ExperienceOverflow,
    Applied = Accepted,
    ExpectationFailed = RevisionMismatch,
    UnknownActor = InvalidOwner
}

public enum MasteryEvidenceKind : byte
{
    CombatDamage = 1,
    CombatControl,
    CombatDefense,
    HarvestYield,
    CropCare,
    CropHarvest,
    CraftCompletion,
    Discovery,
    CommissionContribution,
    /// <summary>
    /// From here on, aliases fold several names onto one kind, such as Combat and MonsterDamaged
    /// onto CombatDamage. The stored kind cannot show which alias was used.
    /// </summary>
    Combat = CombatDamage,
    MonsterDamaged = CombatDamage,
    QualifyingCast = CombatControl,
    SupportOrRestoration = CombatDefense,
    ToolYield = HarvestYield,
    HarvestPerformed = HarvestYield,
    MechanicClosed = CropHarvest
}
