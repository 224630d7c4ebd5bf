/*
 * Pure, stateless functions that turn charge time, fall state, stagger and sprint into swing
 * outcomes. Charge produces a 0–1 fraction; IsFalling and IsHeavy decide whether the swing is
 * heavy. Damage, Stagger and Knockback then scale their outputs from that fraction and those
 * flags.
 */
using System;

namespace IxdeZa.Core.Simulation
{
    // Deterministic melee feel math. The host supplies charge timing and a
    // critical (staggered-target) signal; this class only shapes the numbers.
    public static class MeleeSwingRule
    {
        public const float HeavyCharge = 0.9f;
        public const float HeavyScale = 1.5f;
        public const float HeavyStaggerScale = 1.5f;
        public const float CriticalScale = 2f;
        public const float LightestShare = 0.2f;

        // Fraction of a full charge reached since the previous swing.
        public static float Charge(float secondsSinceLastSwing, float swingSeconds)
        {
            // A zero, negative or NaN swing time gives full charge; a zero, negative or NaN
            // elapsed time then gives none.
            if (!(swingSeconds > 0f)) { return 1f; }
            if (!(secondsSinceLastSwing > 0f)) { return 0f; }
            return Math.Min(1f, secondsSinceLastSwing / swingSeconds);
        }

        public static bool IsFalling(bool grounded, float verticalSpeed, bool inWater, bool flying)
        {
            return !grounded && verticalSpeed < -0.1f && !inWater && !flying;
        }

        public static bool IsHeavy(float charge, bool falling)
        {
            return falling && charge >= HeavyCharge;
        }

        public static bool IsCritical(bool targetStaggered)
        {
            return targetStaggered;
        }

        public static int Damage(int fullDamage, float charge, bool heavy, bool critical = false)
        {
            if (fullDamage <= 0) { return 0; }
            float clamped = Math.Max(0f, Math.Min(1f, charge));
            // The curve is quadratic in charge. Full damage 10 at charge 0.5 gives 10 × (0.2 + 0.8
            // × 0.25) = 4, which becomes 6 when heavy and 12 when heavy and critical.
            float value = fullDamage * (LightestShare + (1f - LightestShare) * clamped * clamped);
            if (heavy) { value *= HeavyScale; }
            if (critical) { value *= CriticalScale; }
            // Halves round away from zero, and any positive full damage deals at least 1.
            return Math.Max(1, (int)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        public static float Stagger(int damage, bool heavy)
        {
            return Math.Max(0, damage) * (heavy ? HeavyStaggerScale : 1f);
        }

        public static float Knockback(float charge, bool heavy, bool sprinting)
        {
            float clamped = Math.Max(0f, Math.Min(1f, charge));
            float value = 0.3f + (0.7f * clamped);
            if (heavy) { value *= 1.3f; }
            // The sprint bonus needs heavy-level charge but not falling; charge 1, heavy and
            // sprinting gives 1.0 × 1.3 × 1.5 = 1.95.
            if (sprinting && clamped >= HeavyCharge) { value *= 1.5f; }
            return value;
        }
    }
}
