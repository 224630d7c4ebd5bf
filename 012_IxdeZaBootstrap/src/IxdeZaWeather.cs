using UnityEngine;
using VoxelPlay;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    /// <summary>What the sky is doing: how many cloud entities there are, how
    /// dense the air is, and how the light falls.</summary>
    public struct WeatherLook
    {
        /// <summary>Cloud entities; -1 leaves the world's own count alone.</summary>
        public float Clouds;
        public float Fog;
        public float FogStart;
        public float FogGrey;
        public float FogWhite;
        public float Sun;
        public float Shadow;
        public float Exposure;
        public float Ambient;
        public float Rain;
        public float Wind;
        public float Lamps;

        /// <summary>
        /// t is clamped to 0..1. A Clouds value of -1 means the world's own count is left alone and
        /// cannot be blended, so it switches at the halfway point. Going from -1 to 170, t 0.4
        /// gives -1 and t 0.5 gives 170.
        /// </summary>
        public static WeatherLook Lerp(in WeatherLook a, in WeatherLook b, float t)
        {
            t = Mathf.Clamp01(t);
            return new WeatherLook
            {
                Clouds = a.Clouds < 0f || b.Clouds < 0f ? (t < 0.5f ? a.Clouds : b.Clouds) : Mathf.Lerp(a.Clouds, b.Clouds, t),
                Fog = Mathf.Lerp(a.Fog, b.Fog, t),
                FogStart = Mathf.Lerp(a.FogStart, b.FogStart, t),
                FogGrey = Mathf.Lerp(a.FogGrey, b.FogGrey, t),
                FogWhite = Mathf.Lerp(a.FogWhite, b.FogWhite, t),
                Sun = Mathf.Lerp(a.Sun, b.Sun, t),
                Shadow = Mathf.Lerp(a.Shadow, b.Shadow, t),
                Exposure = Mathf.Lerp(a.Exposure, b.Exposure, t),
                Ambient = Mathf.Lerp(a.Ambient, b.Ambient, t),
                Rain = Mathf.Lerp(a.Rain, b.Rain, t),
                Wind = Mathf.Lerp(a.Wind, b.Wind, t),
                Lamps = Mathf.Lerp(a.Lamps, b.Lamps, t),
            };
        }
    }

    /// <summary>
    /// What the sky does that a world could once only do if it was a void
    /// world. VoxelPlay can already render its own clouds, rain and mist; it
    /// only switches them out because those canvases are screen space and a
    /// void world is stacked behind the old client rather than composited with
    /// it. A lit world can hold its own copy of each, so it can afford what the
    /// void world cannot, which is that it does not have to be always.
    /// </summary>
    public static class IxdeZaWeather
    {
        /// <summary>How long one weather is held, in game seconds.</summary>
        public const float StretchSeconds = 420f;

        /// <summary>Both skies landing on the same kind and slipping apart again.</summary>
        public const float TurnSeconds = 45f;

        /// <summary>Mist may step on from 4:30 until 9:30.</summary>
        public const float MistFrom = 4.5f;
        public const float MistUntil = 9.5f;

        /// <summary>
        /// Fields a kind leaves out stay 0, so only Rain sets Rain, and Clear has no wind.
        /// </summary>
        public static WeatherLook LookOf(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.Overcast:
                    return new WeatherLook
                    {
                        Clouds = 170f, Fog = 1.35f, FogStart = 0.75f, FogGrey = 0.5f,
                        Sun = 0.55f, Shadow = 0.35f, Exposure = 0.75f, Ambient = 0.05f,
                        Wind = 0.35f, Lamps = 1.1f,
                    };
                case WeatherKind.Rain:
                    return new WeatherLook
                    {
                        Clouds = 225f, Fog = 1.8f, FogStart = 0.6f, FogGrey = 0.7f,
                        Sun = 0.45f, Shadow = 0.06f, Exposure = 0.68f, Ambient = 0.06f,
                        Rain = 1f, Wind = 0.6f, Lamps = 1.2f,
                    };
                case WeatherKind.Mist:
                    // White rather than grey, bright enough to read as a morning that
                    // has not lifted yet.
                    return new WeatherLook
                    {
                        Clouds = 40f, Fog = 2.5f, FogStart = 0.5f, FogWhite = 0.6f,
                        Sun = 0.8f, Shadow = 0.55f, Exposure = 0.95f, Ambient = 0.05f,
                        Lamps = 1f,
                    };
                // Covers Clear and any value outside the named kinds.
                default:
                    return new WeatherLook
                    {
                        Clouds = -1f, Fog = 1f, FogStart = 1f,
                        Sun = 1f, Shadow = 1f, Exposure = 1f, Lamps = 1f,
                    };
            }
        }

        /// <summary>One rate between the four kinds, from the world's own table.</summary>
        public static float Chance(in IsekaiAtmosphere.Sky sky, WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.Mist: return sky.Mist;
                case WeatherKind.Rain: return sky.Rain;
                case WeatherKind.Overcast: return sky.Overcast;
                // Clear and any unnamed kind read the Clear rate.
                default: return sky.Clear;
            }
        }

        /// <summary>The kind a stretch's draw falls on, from the world's own
        /// rates and a hash rather than a random number, because a seed has to
        /// be able to reproduce the weather and Random would tie it to solo play.
        /// A kind that cannot happen at this hour falls on Clear instead of being
        /// redrawn, because redrawing would admit beyond the stated rate the very
        /// kind that is being made rarer.</summary>
        public static WeatherKind Pick(uint seed, int stretch, in IsekaiAtmosphere.Sky sky, float hour)
        {
            // Stretch 0 and below are always Clear, whatever the rates.
            if (stretch <= 0) return WeatherKind.Clear;

            float total = 0f;
            // Walks kind values 0 to 3 in order; a negative rate counts as 0.
            for (int i = 0; i < 4; i++) total += Mathf.Max(0f, Chance(sky, (WeatherKind)i));
            // When every rate is zero or negative, the result is Clear.
            if (total <= 0f) return WeatherKind.Clear;

            // The roll lies in [0, total). With rates 0.5, 0.3 and 0.2 in kind order, a roll of
            // 0.65 passes the first with 0.15 left and stops on the second.
            float roll = Hash01(seed, (uint)stretch) * total;
            var picked = WeatherKind.Clear;
            for (int i = 0; i < 4; i++)
            {
                float c = Mathf.Max(0f, Chance(sky, (WeatherKind)i));
                // A zero rate can never be picked. If rounding carries the roll past the end, the
                // last kind with a positive rate is kept.
                if (c <= 0f) continue;
                picked = (WeatherKind)i;
                if (roll < c) break;
                roll -= c;
            }

            if (picked == WeatherKind.Mist && !IsMistHour(hour)) return WeatherKind.Clear;
            return picked;
        }

        public static bool IsMistHour(float hour)
        {
            // The range is half-open: 4.5 counts as a mist hour and 9.5 does not.
            return hour >= MistFrom && hour < MistUntil;
        }

        /// <summary>Drops a drawn weather that cannot be stepped at this hour, or
        /// that the world gives no rate, onto Clear without redrawing, which would
        /// admit beyond the stated rate the very kind that is being made rarer.</summary>
        public static WeatherKind Allowed(WeatherKind kind, in IsekaiAtmosphere.Sky sky, float hour)
        {
            if (kind == WeatherKind.Clear) return kind;
            if (Chance(sky, kind) <= 0f) return WeatherKind.Clear;
            if (kind == WeatherKind.Mist && !IsMistHour(hour)) return WeatherKind.Clear;
            return kind;
        }

        public static bool TryParse(string text, out WeatherKind kind)
        {
            kind = WeatherKind.Clear;
            // Null reads as empty and fails. Case and surrounding space are ignored, and each kind
            // accepts more than one spelling.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "clear": case "quang": kind = WeatherKind.Clear; return true;
                case "overcast": case "amu": kind = WeatherKind.Overcast; return true;
                case "mua": case "rain": kind = WeatherKind.Rain; return true;
                case "suong": case "fog": case "mist": kind = WeatherKind.Mist; return true;
            }
            return false;
        }

        /// <summary>
        /// The same seed and stretch always give the same value. uint arithmetic wraps rather than
        /// throwing unless checked arithmetic is turned on. Only the low 24 bits are kept and
        /// divided by 2^24, which a float holds exactly, so the result is at most 16777215/16777216
        /// and never reaches 1.
        /// </summary>
        static float Hash01(uint seed, uint stretch)
        {
            uint h = seed * 2654435761u ^ stretch * 2246822519u;
            h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            h = (h ^ (h >> 12)) * 0x297A2D39u;
            return (float)((h ^ (h >> 15)) & 0xFFFFFFu) / 16777216f;
        }
    }
}
