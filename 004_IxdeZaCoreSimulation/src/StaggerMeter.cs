/*
 * Tracks posture damage on a character. Add raises the fill until it reaches capacity, which
 * empties the fill and starts a stagger timer. Tick counts that timer down and, once more than 1.5
 * seconds have passed since the last blow, drains the fill at a quarter of capacity per second. A
 * blow during a stagger adds nothing but still restarts the drain delay.
 */
using System;

namespace IxdeZa.Core.Simulation;

/// <summary>Character-owned posture damage that fills from blows, drains after a delay and staggers when full.</summary>
public sealed class StaggerMeter
{
    public const float CapacityShareOfHealth = .5f;
    public const float MinimumCapacity = 3;
    public const float DrainDelaySeconds = 1.5f;
    public const float DrainSharePerSecond = .25f;
    public const float StaggerSeconds = 2;

    private float _sinceLastBlow;

    public StaggerMeter(float capacity, float staggerSeconds = StaggerSeconds)
    {
        Capacity = Math.Max(MinimumCapacity, capacity);
        StaggerDuration = Math.Max(.1f, staggerSeconds);
    }

    /// <summary>
    /// Example: 10 health gives capacity 5; 4 health gives 2, which the constructor raises to the
    /// minimum of 3.
    /// </summary>
    public static StaggerMeter ForHealth(int healthPoints) => new(Math.Max(0, healthPoints) * CapacityShareOfHealth);
    public float Capacity { get; }
    public float StaggerDuration { get; }
    public float Fill { get; private set; }
    public float StaggeredFor { get; private set; }
    public bool Staggered => StaggeredFor > 0;
    public float Share => Staggered ? 1 : Fill / Capacity;
    public float StaggerShare => StaggeredFor / StaggerDuration;

    public bool Add(float stagger)
    {
        // Rejects NaN, zero and negative amounts without touching the drain delay.
        if (!(stagger > 0)) return false;
        _sinceLastBlow = 0;
        if (Staggered) return false;

        Fill += stagger;
        if (Fill < Capacity) return false;

        Fill = 0;
        StaggeredFor = StaggerDuration;
        return true;
    }

    public void Tick(float seconds)
    {
        if (!(seconds > 0)) return;
        if (StaggeredFor > 0) StaggeredFor = Math.Max(0, StaggeredFor - seconds);

        float before = _sinceLastBlow;
        _sinceLastBlow += seconds;
        if (Fill <= 0 || _sinceLastBlow <= DrainDelaySeconds) return;

        // Counts only the time past the delay: with 1.0 s elapsed and a 1.0 s tick, the total
        // reaches 2.0, so 0.5 s drains, and capacity 10 loses 1.25.
        float drainable = Math.Min(seconds, _sinceLastBlow - Math.Max(before, DrainDelaySeconds));
        Fill = Math.Max(0, Fill - Capacity * DrainSharePerSecond * drainable);
    }

    public void Reset()
    {
        Fill = 0;
        StaggeredFor = 0;
        _sinceLastBlow = 0;
    }
}
