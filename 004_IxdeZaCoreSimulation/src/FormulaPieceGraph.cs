/*
 * Diagnostic codes for checking a formula piece graph, and a policy interface that decides which
 * opcode and payload pairs a domain allows. Codes start at 1. The names after UnsafeTarget are
 * aliases, so TooManyPieces and NestingDepthExceeded both report as ComplexityExceeded.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum FormulaDiagnosticCode : ushort
{
    UnknownPiece = 1,
    LockedPiece,
    InvalidLiteral,
    MissingInput,
    PortTypeMismatch,
    BrokenConnector,
    DataCycle,
    ActionCycle,
    UnreachableAction,
    ComplexityExceeded,
    FootprintExceeded,
    PotencyExceeded,
    ReachExceeded,
    UnsafeTarget,
    Cyclic = DataCycle,
    NoTarget = ActionCycle,
    UnreachableEffect = UnreachableAction,
    NestingDepthExceeded = ComplexityExceeded,
    TooManyPieces = ComplexityExceeded,
    MissingRequiredInput = MissingInput,
    FootprintTooLarge = FootprintExceeded,
    PotencyLimitExceeded = PotencyExceeded,
    ReachLimitExceeded = ReachExceeded,
    UnsafeTargetingChain = UnsafeTarget
}

public interface IFormulaDomainPolicy
{
    bool IsAllowed(FormulaOpcode opcode, ContentHandle payload);
}
