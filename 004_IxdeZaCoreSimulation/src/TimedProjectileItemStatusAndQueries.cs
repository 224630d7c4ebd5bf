/*
 * Status codes for timed projectile items, and the world queries a projectile uses. These find a
 * launch origin from the body position and a collision radius, run a swept hit test with a radius,
 * and test a target's blast exposure.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum TimedProjectileItemStatus
{
    /// <summary>
    /// InvalidRequest aliases Conflict, not Invalid.
    /// </summary>
    Accepted = 0, Invalid, Conflict, NotReady,
    Ok = Accepted,
    Spawned = Accepted,
    InvalidRequest = Conflict,
    UnknownInstance = Invalid,
    IdentityConflict = Conflict,
    PreconditionFailed = Conflict,
    QueueFull = NotReady,
    ChunkUnavailable = NotReady,
    WorldNotReady = NotReady
}

public interface ITimedProjectileLaunchQuery
{
    bool TryGetLaunchOrigin(EntityId actor, AbilityVector bodyPosition, double collisionRadius,
        out AbilityVector origin);
}

public interface ITimedProjectileWorldQuery
{
    bool TrySweep(EntityId owner, AbilityVector start, AbilityVector end, double radius,
        out TimedProjectileSweep hit);

    bool TryGetBlastExposure(EntityId owner, EntityId target, AbilityVector center,
        AbilityVector targetPosition, out bool exposed);
}
