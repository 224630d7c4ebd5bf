/*
 * A single defeat policy with value 1. The default value 0 matches no member.
 */
namespace IxdeZa.Core.Content;

public enum CombatDefeatPolicy
{
    RetainDefeatedActor = 1,
}
