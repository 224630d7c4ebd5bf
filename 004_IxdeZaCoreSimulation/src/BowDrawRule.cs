using System;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// All numbers for drawing and holding a bow, in one place.
    /// A draw is 0..1; 0.2 is the least that will loose, 0.95 and beyond is full.
    /// </summary>
    public static class BowDrawRule
    {
        public const float FullDrawSeconds = 0.9f;
        public const float LeastDraw = 0.2f;
        public const float FullDraw = 0.95f;
        public const float SlowestSpeed = 14f;
        public const float FastestSpeed = 42f;
        public const float Gravity = 16f;
        public const float SteadySeconds = 3f;
        public const float MostShake = 2.5f;
        public const float LongestFlight = 6f;
        public const float LightestShare = 0.25f;
        public const float RecoverShare = 0.6f;

        /// <summary>Ease-out: the draw rises quickly at first and slows as it
        /// approaches full.</summary>
        public static float Draw(float secondsHeld)
        {
            // Zero, negative and NaN hold times give no draw.
            if (!(secondsHeld > 0f)) return 0f;
            // For example, 0.45 s held gives t = 0.5 and draw 0.75. FullDraw 0.95 is reached near
            // 0.70 s.
            float t = Math.Min(1f, secondsHeld / FullDrawSeconds);
            return 1f - (1f - t) * (1f - t);
        }

        public static bool CanLoose(float draw) { return draw >= LeastDraw; }
        public static bool IsFull(float draw) { return draw >= FullDraw; }

        public static float LaunchSpeed(float draw)
        {
            float d = Clamp01(draw);
            // Linear from 14 to 42. For example, draw 0.5 gives 28.
            return SlowestSpeed + (FastestSpeed - SlowestSpeed) * d;
        }

        public static int Damage(int fullDamage, float draw, bool critical = false)
        {
            if (fullDamage <= 0) return 0;
            float d = Clamp01(draw);
            // Damage rises with the square of the draw. For example, 40 at draw 0.5 gives 40 ×
            // 0.4375 = 17.5, rounded to 18, and a critical gives 35. Any hit does at least 1.
            float v = fullDamage * (LightestShare + (1f - LightestShare) * d * d);
            if (critical) v *= 2f;
            return Math.Max(1, (int)Math.Round(v, MidpointRounding.AwayFromZero));
        }

        public static float Stagger(int damage) { return Math.Max(0, damage) * RecoverShare; }
        public static float Knockback(float draw) { return 0.15f + 0.35f * Clamp01(draw); }

        /// <summary>Holding past steady makes the arrow shake; the longer the hold,
        /// the more it shakes, up to a limit.</summary>
        public static float Shake(float secondsAtFull)
        {
            if (!(secondsAtFull > SteadySeconds)) return 0f;
            // For example, 4 s at full gives 1.2. The 2.5 cap is reached near 5.08 s.
            return Math.Min(MostShake, (secondsAtFull - SteadySeconds) * 1.2f);
        }

        /// <summary>One step of an arrow in flight under light drag and gravity.</summary>
        public static void Fly(float px, float py, float pz,
            float vx, float vy, float vz, float seconds,
            out float nx, out float ny, out float nz,
            out float nvx, out float nvy, out float nvz)
        {
            float s = Math.Max(0f, seconds);
            // Drag multiplies velocity by e^(-0.08 s), about 0.923 per second. Gravity acts on vy
            // only.
            float decay = (float)Math.Exp(-0.08f * s);
            nvx = vx * decay;
            nvz = vz * decay;
            nvy = vy * decay - Gravity * s;
            // Position advances by the mean of the old and new velocity. Negative seconds act as
            // zero.
            nx = px + (vx + nvx) * 0.5f * s;
            nz = pz + (vz + nvz) * 0.5f * s;
            ny = py + (vy + nvy) * 0.5f * s;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }
    }
}
