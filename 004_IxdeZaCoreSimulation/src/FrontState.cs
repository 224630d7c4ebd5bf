/*
 * Front states from 1; Stable, Active and EnemyOwned alias Peaceful, Contested and Fortified.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum FrontState : byte
{
    Peaceful = 1, Tension, Contested, Fortified,
    Stable = Peaceful,
    Active = Contested,
    EnemyOwned = Fortified
}
