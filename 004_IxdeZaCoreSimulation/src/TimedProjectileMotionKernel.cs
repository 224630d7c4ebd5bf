using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Byte-for-byte pure motion helper shared by every timed-projectile route.  It
/// deliberately contains no capture or detonation state; accepted sweep
/// evidence remains the sole cross-call authority.
/// </summary>
internal static class TimedProjectileMotionKernel
{
    /// <summary>
    /// This is a constant-acceleration step with gravity acting along negative Y. With Y 0,
    /// velocity Y 10, dt 0.5 and gravity 20, end Y is 5 - 2.5 = 2.5 and the next velocity Y is 0.
    /// </summary>
    internal static bool TryStep(
        in AbilityVector position,
        in AbilityVector velocity,
        double dt,
        double gravity,
        out AbilityVector end,
        out AbilityVector nextVelocity)
    {
        end = new AbilityVector(
            position.X + velocity.X * dt,
            position.Y + velocity.Y * dt - 0.5d * gravity * dt * dt,
            position.Z + velocity.Z * dt);
        nextVelocity = new AbilityVector(
            velocity.X,
            velocity.Y - gravity * dt,
            velocity.Z);
        // Both outputs are written even when this returns false for a non-finite result.
        return end.IsFinite && nextVelocity.IsFinite;
    }
}
