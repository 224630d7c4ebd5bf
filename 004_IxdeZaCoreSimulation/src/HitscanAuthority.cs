/*
 * Status and hit-kind codes for hitscan items, and the world query interface. The query finds an
 * aim origin, traces a ray over a range and checks whether a target is legal.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum HitscanItemStatus
{
    Accepted = 0, Invalid, Conflict, NotReady,
    Hit = Accepted,
    Processed = Accepted,
    IdentityConflict = Conflict
}

public enum HitscanHitKind
{
    /// <summary>
    /// Unknown is zero; Range, Block and Creature alias Miss, World and Entity.
    /// </summary>
    Unknown = 0, Miss, World, Entity,
    Range = Miss,
    Block = World,
    Creature = Entity
}

public interface IHitscanWorldQuery
{
    bool TryGetAimOrigin(EntityId actor, AbilityVector bodyPosition, out AbilityVector origin);

    bool TryTrace(EntityId actor, AbilityVector origin, AbilityVector direction, double range,
        out HitscanHit hit);

    bool IsLegalTarget(EntityId actor, EntityId target);
}
