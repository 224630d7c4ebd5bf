using System;
using UnityEngine;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    // Ambient weather look: folds a weather step and the time of day on
    // top of the world's own loaded environment.
    public static class IxdeZaAtmosphereMix
    {
        /// <summary>
        /// Ceiling for weather-added fog. Weather can raise fog up to this value, but a world whose
        /// own fog is already above it keeps its own amount.
        /// </summary>
        public const float SkySafeFog = 0.5f;
        // Share of the ambient light kept at full night.
        public const float NightAmbientShare = 0.35f;

        // Below this shadow strength the sun casts no shadows.
        public const float FaintestShadow = 0.08f;

        // 1 by day or when dark nights are switched off; eases down to
        // NightAmbientShare as daylight falls.
        public static float NightAmbient(float daylight)
        {
            if (!DarkNights) return 1f;
            // Ambient reaches full strength from daylight 0.3 upward. For example, daylight 0.15
            // gives t = 0.5 and a share of 0.675.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(daylight / 0.3f));
            return Mathf.Lerp(NightAmbientShare, 1f, t);
        }

        static readonly Color RainGrey = new Color(0.62f, 0.65f, 0.7f, 1f);
        static readonly Color MistWhite = new Color(0.94f, 0.94f, 0.93f, 1f);
        static readonly Color SkyGrey = new Color(0.50f, 0.52f, 0.56f, 1f);
        static readonly Color SkyWhite = new Color(0.80f, 0.80f, 0.80f, 1f);

        // The world's own environment values, the base layer.
        public struct Baseline
        {
            public float FogAmount;
            public float FogStart;
            public float Ambient;
            public float SunIntensity;
            public float ShadowStrength;
            public float Exposure;
            public float Clouds;
            public Color FogTint;
            public Color SkyTint;
        }

        // What one ambient weather step lands on top of the world's own
        // environment.
        public struct Frame
        {
            public float FogAmount;
            public float FogStart;
            public float Ambient;
            public float SunIntensity;
            public float ShadowStrength;
            public float Exposure;
            public float Clouds;
            public Color FogTint;
            public Color SkyTint;
            // Whether the sun casts shadows.
            public bool SunShadows;
            public bool Stars;
            // Weather axes carried as numeric data for shaders, particles
            // and probes.
            public float Rain;
            // Leaf/wind field density; same contract as Rain.
            public float Wind;
            // Lamp-glow strength; same contract as Rain.
            public float Lamps;
        }

        // Dark nights are on unless the environment variable is "0".
        public static bool DarkNights = Environment.GetEnvironmentVariable("IXDEZA_DARK_NIGHT") != "0";

        // How lit a frame is, 0 to 1, from the sun's forward direction.
        public static float Daylight(Vector3 sunForward)
        {
            // A sun pointing straight down (y = -1) gives 1, and y = 0.2 or higher gives 0. For
            // example, y = -0.4 gives 0.5.
            return Mathf.Clamp01((0.2f - sunForward.y) / 1.2f);
        }

        // The sun is up when it points down past a small margin.
        public static bool SunUp(Vector3 sunForward)
        {
            return sunForward.y < -0.03f;
        }

        public static Frame Compose(
            in Baseline clear,
            in IsekaiAtmosphere.Sky sky,
            in WeatherLook look,
            float daylight,
            bool sunUp)
        {
            // Murk only adds where there already IS fog, so the cap tracks
            // the world's own fog and never drags a clear world into one.
            float geometricAmount = Mathf.Clamp01(clear.FogAmount * sky.FogScale);
            // For example, world fog 0.3 with look.Fog 2 gives min(0.6, 0.5) = 0.5, and world fog
            // 0.7 with look.Fog 1.2 gives min(0.84, 0.7) = 0.7. Zero world fog stays zero.
            float amount = Mathf.Min(geometricAmount * look.Fog, Mathf.Max(geometricAmount, SkySafeFog));
            Color fogTint = sky.FogTinted
                ? new Color(sky.FogR, sky.FogG, sky.FogB, 1f)
                : clear.FogTint;
            // Fog thicker than SkySafeFog keeps the sky's or world's tint and skips the rain-grey
            // and mist-white shift.
            if (amount <= SkySafeFog)
            {
                fogTint = Color.Lerp(fogTint, RainGrey, Mathf.Clamp01(look.FogGrey));
                fogTint = Color.Lerp(fogTint, MistWhite, Mathf.Clamp01(look.FogWhite));
            }
            Color skyTint = Color.Lerp(clear.SkyTint, SkyGrey, Mathf.Clamp01(look.FogGrey));
            skyTint = Color.Lerp(skyTint, SkyWhite, Mathf.Clamp01(look.FogWhite) * 0.5f);
            // Per-case shadow bias on top of the world's own strength.
            float shadowStrength = clear.ShadowStrength * look.Shadow;
            return new Frame
            {
                FogAmount = amount,
                SkyTint = skyTint,
                Stars = look.FogGrey < 0.3f,
                FogStart = Mathf.Clamp(clear.FogStart * look.FogStart, 0.05f, 1f),
                FogTint = fogTint,
                // The sky's ambient floor keeps a murky world from going
                // darker than intended.
                Ambient = (Mathf.Max(clear.Ambient, sky.AmbientFloor) + look.Ambient) * NightAmbient(daylight),
                SunIntensity = clear.SunIntensity * look.Sun,
                ShadowStrength = Mathf.Clamp01(shadowStrength),
                // A negative cloud value keeps the world's own clouds.
                Clouds = look.Clouds < 0f ? clear.Clouds : look.Clouds,
                SunShadows = sunUp && shadowStrength >= FaintestShadow,
                Exposure = clear.Exposure * look.Exposure,
                // Weather axes carried through for the probe
                // contract (numeric reads before rendering pixels).
                Rain = Mathf.Clamp01(look.Rain),
                Wind = Mathf.Clamp01(look.Wind),
                Lamps = look.Lamps * Mathf.Lerp(1f, 0.8f, Mathf.Clamp01(daylight)),
            };
        }

        // Blends in the abyss look by weight: thicker, closer rose fog,
        // a dimmer sun and more cloud.
        public static Frame WithAbyss(in Frame frame, float weight)
        {
            float w = Mathf.Clamp01(weight);
            if (w <= 0f) return frame;
            if (IxdeZaAbyssDiagnostics.Off("air")) return frame;
            Frame f = frame;
            // This raises fog toward SkySafeFog but never lowers it. For example, 0.25 becomes
            // 0.4, while 0.6 stays 0.6.
            float abyssFog = Mathf.Max(frame.FogAmount, Mathf.Min(frame.FogAmount * 1.6f, SkySafeFog));
            f.FogAmount = Mathf.Lerp(frame.FogAmount, abyssFog, w);
            f.FogStart = Mathf.Lerp(frame.FogStart, Mathf.Clamp(frame.FogStart * 0.55f, 0.05f, 1f), w);
            f.FogTint = Color.Lerp(frame.FogTint, new Color(0.42f, 0.16f, 0.18f, 1f), w);    // rose fog
            f.SkyTint = Color.Lerp(frame.SkyTint, new Color(0.36f, 0.12f, 0.2f, 1f), w);     // rose sky
            f.SunIntensity = frame.SunIntensity * Mathf.Lerp(1f, 0.55f, w);
            f.Exposure = frame.Exposure * Mathf.Lerp(1f, 0.62f, w);
            f.ShadowStrength = Mathf.Clamp01(frame.ShadowStrength * Mathf.Lerp(1f, 0.6f, w));
            // The abyss can only turn sun shadows off, never on.
            f.SunShadows = frame.SunShadows && f.ShadowStrength >= FaintestShadow;
            // At full weight clouds are at least 200, and any higher value is kept.
            f.Clouds = Mathf.Lerp(frame.Clouds, Mathf.Max(frame.Clouds, 200f), w);
            // The clouds switch restores only the clouds; every other abyss change stays applied.
            if (IxdeZaAbyssDiagnostics.Off("clouds")) f.Clouds = frame.Clouds;
            f.Stars = frame.Stars && w < 0.5f;
            f.Rain = frame.Rain * (1f - w);
            // Wind never drops below the incoming value, and at full weight it is at least 0.25.
            f.Wind = Mathf.Max(frame.Wind, 0.25f * w);
            f.Lamps = frame.Lamps * Mathf.Lerp(1f, 1.15f, w);
            return f;
        }
    }
}
