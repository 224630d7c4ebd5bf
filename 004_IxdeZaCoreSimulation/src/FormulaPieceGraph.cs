using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Codes start at 1, so 0 matches no diagnostic.
/// </summary>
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
    UnsafeTarget
}

public interface IFormulaDomainPolicy
{
    bool IsAllowed(FormulaOpcode opcode, ContentHandle payload);
}
