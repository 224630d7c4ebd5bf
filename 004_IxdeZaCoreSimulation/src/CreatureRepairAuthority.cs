/*
 * Resolution states and execution results for creature interactions. CreatureInteractionResolution
 * has three distinct values, 0 to 2, and every other name in it, including the obsolete Sealed, is
 * an alias of one of them.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum CreatureInteractionResolution : byte
{
    Active = 0,
    Purified = 1,
    Defeated = 2,
    [Obsolete("Use Defeated instead.")]
    Sealed = 2,
    None = Active,
    Hostile = Active,
    Weaken = Active,
    Blessed = Purified,
    Pacified = Purified,
    Neutralized = Purified,
    Bond = Purified,
    Corrupted = Defeated,
    Captured = Defeated,
    Consumed = Defeated
}

public enum CreatureInteractionExecutionStatus : byte
{
    /// <summary>
    /// Accepted is zero, so default(CreatureInteractionExecutionStatus) reads as accepted.
    /// </summary>
    Accepted = 0,
    UnknownActor,
    UnknownTarget,
    UnknownAction,
    UnsupportedAction,
    StaleRevision,
    AlreadyResolved,
    InsufficientStat,
    SealThresholdNotMet,
    MalformedRequest,
    Reserved,
    Executed = Accepted,
    Success = Accepted,
    ActionNotAllowed = UnsupportedAction,
    InvalidIntent = MalformedRequest,
    StateChanged = StaleRevision,
    RevisionConflict = StaleRevision,
    TargetResolved = AlreadyResolved,
    TargetDefeated = AlreadyResolved,
    TargetResistant = SealThresholdNotMet,
    CannotDefeatCandidate = SealThresholdNotMet,
    NotEnoughMana = InsufficientStat
}
