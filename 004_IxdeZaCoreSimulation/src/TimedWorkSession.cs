using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// A bounded whole-value session that never transfers item or material authority.
///
/// This session is only the authoritative tick's owned milestone record. A cancelled
/// record cannot later be finished by a late outer observer.
/// </summary>
public sealed class TimedWorkSession
{
    public TimedWorkState State { get; private set; }
    public ContentHandle Work { get; private set; }
    public double StartedAt { get; private set; }
    public double Duration { get; private set; }
    public bool IsWorking => State == TimedWorkState.Working;

    /// <summary>Starts one exact content/time session; it never reserves materials or finalizes an reward.</summary>
    /// <remarks>The owner presents absolute simulation time and receives no mutable clock or process dependency. A currently-working session refuses replacement; any other record may be replaced.</remarks>
    public bool TryStart(ContentHandle work, double now, double duration)
    {
        if (!work.IsValid) throw new ArgumentException("Work must be valid.", nameof(work));
        if (double.IsNaN(now) || double.IsInfinity(now)) throw new ArgumentOutOfRangeException(nameof(now));
        // Zero duration is allowed. Such a session reports full progress and can finish as soon as
        // now reaches StartedAt.
        if (double.IsNaN(duration) || double.IsInfinity(duration) || duration < 0.0)
            throw new ArgumentOutOfRangeException(nameof(duration));

        // Busy refusal returns before assigning state.
        if (State == TimedWorkState.Working) return false;
        // A Finished or Cancelled record is overwritten here and its earlier work is lost.
        Work = work;
        StartedAt = now;
        Duration = duration;
        State = TimedWorkState.Working;
        return true;
    }

    /// <summary>Clamped total progress. Only Working may invent an increasing value.</summary>
    public float Progress(double now)
    {
        // A finished record reports completion; cancelled/idle records report none; a working record invents no backwards progress.
        if (State == TimedWorkState.Finished) return 1f;
        if (State != TimedWorkState.Working) return 0f;
        // This also avoids dividing by zero.
        if (Duration <= 0.0) return 1f;
        // With StartedAt 10, Duration 4 and now 12, raw is 0.5. A now before StartedAt clamps to
        // 0.
        double raw = (now - StartedAt) / Duration;
        if (raw <= 0.0) return 0f;
        if (raw >= 1.0) return 1f;
        return (float)raw;
    }

    /// <summary>The authority tick, not elapsed real time, decides when the one finish proposal crosses the boundary.</summary>
    public bool TryFinish(double now)
    {
        // Finish exists only for Working. Repeating a finish, or calling it after cancel, has no counterfeit second milestone.
        if (State != TimedWorkState.Working || now - StartedAt < Duration) return false;
        State = TimedWorkState.Finished;
        return true;
    }

    /// <summary>Retains a Cancelled record so a stale owner/UI callback cannot later satisfy the boundary.</summary>
    public bool Cancel()
    {
        // Only a working session can be cancelled.
        if (State != TimedWorkState.Working) return false;
        State = TimedWorkState.Cancelled;
        return true;
    }
}
