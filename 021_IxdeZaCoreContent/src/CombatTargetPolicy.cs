/*
 * A single target policy with value 1, reachable as either HostileOnly or HostilesOnly.
 */
namespace IxdeZa.Core.Content;

public enum CombatTargetPolicy
{
    HostileOnly = 1,
    HostilesOnly = HostileOnly,
}
