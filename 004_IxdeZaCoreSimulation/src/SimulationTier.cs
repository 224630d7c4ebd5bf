/*
 * Simulation tiers numbered 1 to 3; zero names no tier.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum SimulationTier : byte
{
    Active = 1,
    Reduced,
    Dormant
}
