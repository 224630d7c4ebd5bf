/*
 * Timed work states with Idle at zero, so default work is idle.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum TimedWorkState : byte
{
    Idle = 0,
    Working,
    Finished,
    Cancelled
}
