/*
 * Affliction apply outcomes; Invalid and RuntimeOwnerMismatch share zero with Unknown.
 */
namespace IxdeZa.Core.Simulation;

public enum AfflictionApplyResult : int
{
    Unknown = 0,
    Added,
    Stacked,
    Refreshed,
    Resisted,
    Invalid = Unknown,
    RuntimeOwnerMismatch = Unknown,
    Intensified = Stacked
}
