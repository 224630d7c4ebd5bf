/*
 * Preparation contexts and error codes for formula authority operations, both with zero as None.
 * The aliases add names, not values. The five stale-revision spellings collapse onto
 * RevisionMismatch or ProgressionRevisionMismatch, and Workshop answers to two other names.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum FormulaPreparationContext : byte
{
    None = 0, Campfire = 1, Sanctuary = 2, Workshop = 3, TrainingGrounds = 4,
    TargetOrGround = Campfire,
    AwakenedOwner = Sanctuary,
    IsekaiWorkstation = Workshop,
    GuildCommissionBoard = Workshop
}

public enum FormulaAuthorityError : byte
{
    /// <summary>
    /// None at zero makes default(FormulaAuthorityError) mean no error, so a result can be tested
    /// against None.
    /// </summary>
    None = 0,
    InvalidOwner,
    FormulaNotFound,
    RevisionMismatch,
    InCombat,
    InvalidContext,
    CompilationFailed,
    BudgetExceeded,
    InvalidSlot,
    ProgressionRevisionMismatch,
    InvalidSource,
    ProtectedTemplate,
    DungeonStateRestricted,
    MutationReserved,
    LibraryFull,
    RateLimited,
    Conflict = MutationReserved,
    Forged = InvalidSource,
    Missing = FormulaNotFound,
    UnknownFormula = FormulaNotFound,
    NotCompiled = CompilationFailed,
    Stale = RevisionMismatch,
    RevisionConflict = RevisionMismatch,
    StaleFormulaRevision = RevisionMismatch,
    StaleProgression = ProgressionRevisionMismatch,
    StaleProgressionRevision = ProgressionRevisionMismatch
}
