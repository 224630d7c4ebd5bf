/*
 * Melee item status codes and the world query for target legality and line of sight.
 * ReplayedSequence and IdentityConflict both equal Conflict.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum MeleeItemStatus
{
    Accepted = 0, NotReady, Invalid, Conflict,
    CommittedContinue = Accepted, ReplayedSequence = Conflict, IdentityConflict = Conflict
}

public interface IMeleeWorldQuery
{
    bool IsLegalTarget(EntityId actor, EntityId target);

    bool HasLineOfSight(EntityId actor, AbilityVector origin, EntityId target, AbilityVector position);
}
