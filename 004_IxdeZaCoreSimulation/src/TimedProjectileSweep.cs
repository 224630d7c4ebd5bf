/*
 * Holds the result of one swept collision query and the values an advance returns. A detonation
 * combines a projectile snapshot, a commit tick and a damage list. A decision carries a status, a
 * message and, when accepted, the projectile and any detonation.
 */
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Swept primitive bridge to a simulation-side query (typically the collision
/// crate).  Coordinates/movement/fraction overflow remain application-layer
/// inputs and are never inferred from a miss.
/// </summary>
public readonly struct TimedProjectileSweep
{
    /// <summary>
    /// Stores any pair. Range checks are left to IsValid.
    /// </summary>
    public TimedProjectileSweep(bool collided, double fraction)
    {
        Collided = collided;
        Fraction = fraction;
    }

    public bool Collided { get; }
    public double Fraction { get; }

    /// <summary>
    /// Example: (true, 0.4) is valid and (false, 1.0) is valid, while (false, 0.4), a negative
    /// fraction, a fraction above 1 or NaN are not.
    /// </summary>
    internal bool IsValid =>
        !double.IsNaN(Fraction) && Fraction >= 0.0 && Fraction <= 1.0 &&
        (Collided || Fraction == 1.0);
}

public sealed class TimedProjectileDetonation
{
    internal TimedProjectileDetonation(
        TimedProjectileSnapshot projectile,
        ulong committedAt,
        IReadOnlyList<DirectDamageResult> damage)
    {
        Projectile = projectile;
        CommittedAt = committedAt;
        Damage = damage;
    }

    public TimedProjectileSnapshot Projectile { get; }
    public ulong CommittedAt { get; }
    public IReadOnlyList<DirectDamageResult> Damage { get; }
}

public sealed class TimedProjectileAdvanceDecision
{
    /// <summary>
    /// Projectile and detonation default to null, which is how rejected decisions are built.
    /// </summary>
    internal TimedProjectileAdvanceDecision(
        TimedProjectileItemStatus status,
        string message,
        TimedProjectileSnapshot projectile = null,
        TimedProjectileDetonation detonation = null)
    {
        Status = status;
        Message = message;
        Projectile = projectile;
        Detonation = detonation;
    }

    public TimedProjectileItemStatus Status { get; }
    public string Message { get; }
    public TimedProjectileSnapshot Projectile { get; }
    public TimedProjectileDetonation Detonation { get; }
}
