using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// A fixed-size projection of one committed detonation.  The authority still
/// owns top-level notification ordering; this value is only the hook's small,
/// allocation-free argument for the former detonation phase.
/// </summary>
public readonly struct TimedProjectileDetonationProjection
{
    /// <summary>
    /// The constructor is private, so only the two factories below build projections.
    /// </summary>
    private TimedProjectileDetonationProjection(
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        AbilityVector position,
        ulong committedAt)
    {
        InstanceId = instanceId;
        Owner = owner;
        Item = item;
        Position = position;
        CommittedAt = committedAt;
    }

    public ulong InstanceId { get; }
    public EntityId Owner { get; }
    public ContentHandle Item { get; }
    public AbilityVector Position { get; }
    public ulong CommittedAt { get; }

    /// <summary>
    /// Projection for retained array-backed callers.  Detectability and damage
    /// remain the committed value's responsibility, preserving the notification
    /// decision previously made after the compatibility bridge returned.
    /// </summary>
    public static TimedProjectileDetonationProjection FromCommitted(
        TimedProjectileDetonation detonation)
    {
        // Identity, item and position come from the committed snapshot, and the tick from the
        // detonation itself.
        if (detonation == null) throw new ArgumentNullException(nameof(detonation));
        var projectile = detonation.Projectile;
        return new TimedProjectileDetonationProjection(
            projectile.InstanceId,
            projectile.Owner,
            projectile.Item,
            projectile.Position,
            detonation.CommittedAt);
    }

    /// <summary>
    /// Projection path for owned advance produced before any later failure is
    /// detected.  A mover/capture failure therefore still cannot erase a
    /// committed detonation's fixed-size side-effect transition.
    /// </summary>
    public static bool TryFromAdvanceOutput(
        in TimedProjectileAdvanceOutput advance,
        out TimedProjectileDetonationProjection projection)
    {
        // A rejected advance, or one without a detonation, yields no projection. The out value is
        // still assigned.
        if (!advance.IsAccepted || !advance.HasDetonation)
        {
            projection = default;
            return false;
        }

        // CommittedAt is the tick the advance reached. AdvanceWithCaptureThroughOwnedIO uses the
        // same tick for its committed detonation.
        projection = new TimedProjectileDetonationProjection(
            advance.InstanceId,
            advance.Owner,
            advance.Item,
            advance.Position,
            advance.AdvancedThrough);
        return true;
    }
}
