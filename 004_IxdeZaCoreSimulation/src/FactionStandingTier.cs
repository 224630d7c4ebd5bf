/*
 * Signed tiers from -2 to 3 with Neutral at zero, so the default is Neutral.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation;

public enum FactionStandingTier : sbyte
{
    Hostile = -2,
    Unfriendly = -1,
    Neutral = 0,
    Friendly = 1,
    Honored = 2,
    Exalted = 3
}
