/*
 * Elite boss states from 1; Available and Spawned alias Dormant and Active.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum EliteBossLifecycleState : byte
{
    Dormant = 1, Active, Defeated, Respawning,
    Available = Dormant,
    Spawned = Active
}
