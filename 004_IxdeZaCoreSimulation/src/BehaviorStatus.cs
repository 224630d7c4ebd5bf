/*
 * Three-state behavior result with Running at zero; Succeeded and Failed are aliases.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum BehaviorStatus
{
    Running, Success, Failure,
    Succeeded = Success,
    Failed = Failure
}
