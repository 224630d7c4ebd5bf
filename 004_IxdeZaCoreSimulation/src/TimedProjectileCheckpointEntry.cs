/*
 * Validated, immutable record of one in-flight timed projectile for a checkpoint: its instance id,
 * owner, item, position, velocity, remaining fuse and whether it has stopped.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Core.Simulation
{
    public sealed class TimedProjectileCheckpointEntry
    {
        public TimedProjectileCheckpointEntry(ulong instanceId, EntityId owner, ContentKey itemKey, AbilityVector position, AbilityVector velocity, uint remainingFuseTicks, bool stopped)
        {
            // Instance id 0 and invalid owner or item keys are refused, as are non-finite position
            // or velocity.
            if (instanceId==0||!owner.IsValid||!itemKey.IsValid) throw new ArgumentException("Projectile identities must be valid.");
            if (!position.IsFinite||!velocity.IsFinite) throw new ArgumentException("Projectile motion must be finite.");
            // A fuse of zero is refused, so every saved entry still has at least one tick left.
            if (remainingFuseTicks==0) throw new ArgumentOutOfRangeException(nameof(remainingFuseTicks));
            // A stopped projectile must carry exactly zero velocity; a moving one may also have
            // zero velocity.
            if (stopped && !velocity.IsZero) throw new ArgumentException("Stopped projectiles must have zero velocity.");
            InstanceId=instanceId; Owner=owner; ItemKey=itemKey; Position=position; Velocity=velocity; RemainingFuseTicks=remainingFuseTicks; IsStopped=stopped;
        }
        public ulong InstanceId {get;} public EntityId Owner {get;} public ContentKey ItemKey {get;} public AbilityVector Position {get;} public AbilityVector Velocity {get;} public uint RemainingFuseTicks {get;} public bool IsStopped {get;}
    }
}
