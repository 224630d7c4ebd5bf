/*
 * Derives per-anchor vegetation numbers. ResolveDerivedRemaining turns a raw min/max pair and a
 * sample in [0,1] into a count. StatelessIndex hashes an anchor into an index in 0..8191 that
 * depends only on the anchor's whole-number coordinates.
 */
using System;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal readonly struct NativeDerivedVegetationRemaining
    {
        internal readonly int MinClamped, MaxClamped, Remaining;
        /// <summary>
        /// NeedsOrientation is set exactly when Remaining is above zero.
        /// </summary>
        internal readonly bool RandomUsed, NeedsOrientation;
        internal NativeDerivedVegetationRemaining(int min, int max, int remaining, bool randomUsed)
        { MinClamped = min; MaxClamped = max; Remaining = remaining; RandomUsed = randomUsed; NeedsOrientation = remaining > 0; }
    }
    internal static class NativeDerivedVegetationGrowth
    {
        internal static NativeDerivedVegetationRemaining ResolveDerivedRemaining(int minRaw, int maxRaw, float sample)
        {
            // Both bounds are clamped to 0..25 and then put in order, so (30, -4) becomes min 0,
            // max 25.
            int min = minRaw < 0 ? 0 : minRaw > 25 ? 25 : minRaw;
            int max = maxRaw < 0 ? 0 : maxRaw > 25 ? 25 : maxRaw;
            if (max < min) { int t = min; min = max; max = t; }
            // The sample is validated only after these early returns, so a range of zero or one
            // value accepts any sample, even NaN, and reports RandomUsed false.
            if (max <= 0) return new NativeDerivedVegetationRemaining(min, max, 0, false);
            if (min == max) return new NativeDerivedVegetationRemaining(min, max, min, false);
            if (float.IsNaN(sample) || float.IsInfinity(sample) || sample < 0f || sample > 1f) throw new ArgumentOutOfRangeException("sample");
            // Worked example: min 3, max 7 and sample 0.5 give span 5 and picked 3 + 2 = 5; sample
            // 1.0 gives 8, which is pulled back to 7.
            int span = max - min + 1, picked = min + (int)(sample * span); if (picked > max) picked = max;
            return new NativeDerivedVegetationRemaining(min, max, picked, true);
        }
        internal static int StatelessIndex(Vector3d anchor)
        {
            RequireCastDomain(anchor.x); RequireCastDomain(anchor.y); RequireCastDomain(anchor.z);
            const long FnvOffset = 2166136261L, FnvPrime = 16777619L;
            // The long casts truncate toward zero, so 1.9 and 1.2 hash alike; each step multiplies
            // and then xors, wrapping in 64 bits.
            long hash = FnvOffset; hash = unchecked((hash * FnvPrime) ^ (long)anchor.x); hash = unchecked((hash * FnvPrime) ^ (long)anchor.y); hash = unchecked((hash * FnvPrime) ^ (long)anchor.z);
            // Keeping the low 13 bits yields 0..8191.
            return (int)(hash & 8191L);
        }
        private static void RequireCastDomain(double value)
        {
            // The upper bound is 2^63 itself, the first double whose long cast is out of range.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < long.MinValue ||
                value >= 9223372036854775808.0) throw new ArgumentOutOfRangeException("value", "Anchor is outside the defined native long-cast domain.");
        }
    }
}
