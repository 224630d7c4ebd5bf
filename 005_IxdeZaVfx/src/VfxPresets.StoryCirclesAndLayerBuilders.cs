/*
 * Builds the two story-circle presets and provides the shorthand builders that presets use to
 * describe them. Each effect is made by Effect from a list of layers produced by L, and each
 * layer's colours come from P. RegisterStoryCircles passes both finished effects to Register. L
 * fills in defaults for every option a preset leaves out, so a preset call names only what differs
 * from those defaults. P turns hex colour strings into colours and rejects any string it cannot
 * parse, so a typo fails while the preset is being built.
 */
using UnityEngine;

namespace IxdeZa.Vfx
{
    public static partial class VfxPresets
    {
        /// <summary>
        /// Builds SummonCircle and TeleportBurst and passes each to Register as soon as it is
        /// assembled.
        /// </summary>
        private static void RegisterStoryCircles()
        {
            // Min and max are equal, so every plate layer that uses this lives exactly 3.02 s,
            // just over the 3 s duration given to SummonCircle below.
            var life = (3.02f, 3.02f);
            // Shared lift of 0.14 on the y axis, applied to all six plate layers of SummonCircle
            // so they sit at one height.
            var offset = new Vector3(0f, 0.14f, 0f);

            // Looping effect: the six plate layers are one-off bursts with even and local set, and
            // neighbouring rings turn at different orbit speeds, some of them in the opposite
            // direction (25, -25, 25, -20, 30, 15). Only motes, pillar and sparks emit
            // continuously through rate. core_star overrides the star defaults of points 6 and
            // step 2 with 8 and 3.
            Register(Effect(SummonCircle, 3f, true,
                L("rim", VfxSpawnShape.Ring, 2.6f, burst: 96, local: true, offset: offset, life: life,
                    orbit: 25f, render: VfxRenderMode.Plate, size: (0.1f, 0.1f), aspect: new Vector3(1.8f, 1f, 1f),
                    sizeEnd: 1f, palette: P("#FFB52E"), intensity: 1.5f, flicker: 0.15f, even: true),
                L("rim_inner", VfxSpawnShape.Ring, 2.3f, burst: 72, local: true, offset: offset, life: life,
                    orbit: -25f, render: VfxRenderMode.Plate, size: (0.07f, 0.07f), aspect: new Vector3(1.8f, 1f, 1f),
                    sizeEnd: 1f, palette: P("#FFC94A"), intensity: 1.3f, even: true),
                L("runes", VfxSpawnShape.Ring, 2.45f, burst: 24, local: true, offset: offset, life: life,
                    orbit: 25f, render: VfxRenderMode.Plate, size: (0.15f, 0.15f), aspect: new Vector3(0.7f, 1f, 1.6f),
                    sizeEnd: 1f, palette: P("#2EC8FF"), intensity: 1.6f, flicker: 0.35f, even: true),
                L("star", VfxSpawnShape.Star, 2.25f, burst: 108, local: true, offset: offset, life: life,
                    orbit: -20f, render: VfxRenderMode.Plate, size: (0.07f, 0.07f), aspect: new Vector3(2f, 1f, 1f),
                    sizeEnd: 1f, palette: P("#FFAA22"), intensity: 1.4f, even: true),
                L("inner_ring", VfxSpawnShape.Ring, 1.15f, burst: 48, local: true, offset: offset, life: life,
                    orbit: 30f, render: VfxRenderMode.Plate, size: (0.07f, 0.07f), aspect: new Vector3(1.8f, 1f, 1f),
                    sizeEnd: 1f, palette: P("#38D0FF"), intensity: 1.3f, even: true),
                L("core_star", VfxSpawnShape.Star, 1.1f, burst: 64, local: true, offset: offset, life: life,
                    orbit: 15f, render: VfxRenderMode.Plate, size: (0.05f, 0.05f), aspect: new Vector3(2f, 1f, 1f),
                    sizeEnd: 1f, palette: P("#7FE0FF"), intensity: 1.3f, points: 8, step: 3, even: true),
                L("motes", VfxSpawnShape.Disc, 2.5f, rate: 40f, life: (0.6f, 1.2f),
                    velocity: new Vector3(0f, 1.2f, 0f), drag: 0.5f, render: VfxRenderMode.Streak,
                    size: (0.03f, 0.05f), streak: 0.03f, palette: P("#FFC94A", "#4FD2FF", "#2AA8FF"),
                    intensity: 1.5f, flicker: 0.5f),
                L("pillar", VfxSpawnShape.Ring, 2.45f, rate: 50f, life: (0.4f, 0.7f),
                    velocity: new Vector3(0f, 7f, 0f), render: VfxRenderMode.Streak,
                    size: (0.025f, 0.04f), sizeEnd: 0.2f, streak: 0.03f, palette: P("#FFD060", "#4FD2FF", "#2AA8FF"),
                    intensity: 1.6f),
                L("sparks", VfxSpawnShape.Ring, 2.7f, rate: 10f, local: true, life: (1.2f, 2f),
                    velocity: new Vector3(0f, 0.4f, 0f), orbit: 120f, render: VfxRenderMode.Cube,
                    size: (0.035f, 0.05f), palette: P("#FFC94A", "#FF9F1A"), intensity: 1.5f, flicker: 0.4f)));

            // Non-looping effect whose four layers all use burst and none uses rate. The shock
            // layer starts at speed 5 with drag 5, and motes has a small negative gravity.
            Register(Effect(TeleportBurst, 1.6f, false,
                L("flash", VfxSpawnShape.Ring, 1.3f, burst: 36, offset: new Vector3(0f, 0.14f, 0f),
                    life: (0.18f, 0.26f), render: VfxRenderMode.Plate, size: (0.14f, 0.14f),
                    aspect: new Vector3(1.6f, 1f, 1f), sizeEnd: 0.3f, palette: P("#7FE0FF"), intensity: 1.8f,
                    even: true),
                L("column", VfxSpawnShape.Ring, 1.2f, burst: 90, life: (0.35f, 0.6f), speed: (0f, 0.5f),
                    velocity: new Vector3(0f, 10f, 0f), render: VfxRenderMode.Streak, size: (0.025f, 0.04f),
                    sizeEnd: 0.2f, streak: 0.03f, palette: P("#FFD060", "#4FD2FF", "#2AA8FF"), intensity: 1.7f),
                L("shock", VfxSpawnShape.Ring, 0.4f, burst: 72, offset: new Vector3(0f, 0.06f, 0f),
                    life: (0.35f, 0.45f), speed: (5f, 5f), drag: 5f, render: VfxRenderMode.Plate,
                    size: (0.1f, 0.1f), aspect: new Vector3(1.6f, 1f, 1f), sizeEnd: 0.2f,
                    palette: P("#FFB52E", "#2EC8FF"), intensity: 1.5f, even: true),
                L("motes", VfxSpawnShape.Ring, 1.3f, burst: 40, offset: new Vector3(0f, 1f, 0f),
                    life: (0.8f, 1.4f), speed: (0.3f, 1.2f), gravity: -0.15f, drag: 1f,
                    render: VfxRenderMode.Cube, size: (0.04f, 0.07f), palette: P("#FFC94A", "#4FD2FF"),
                    intensity: 1.4f, flicker: 0.5f)));
        }

        /// <summary>
        /// The params array is stored as the effect's layers directly, without a copy, so changing
        /// that array later changes the effect.
        /// </summary>
        public static VfxEffect Effect(string id, float duration, bool loop, params VfxLayer[] layers)
            => new VfxEffect { id = id, duration = duration, loop = loop, layers = layers };

        /// <summary>
        /// Every field of the layer is named here so a preset reads as a list
        /// of choices rather than a run of constructor positions nobody counts.
        /// </summary>
        public static VfxLayer L(string name, VfxSpawnShape shape, float radius, int burst = 0, float rate = 0f,
            float perMetre = 0f, float startDelay = 0f, float emitDuration = -1f, bool attached = false,
            bool local = false, Vector3? offset = null, float cone = 25f, (float, float)? life = null,
            (float, float)? speed = null, Vector3? velocity = null, float inherit = 0f, float gravity = 0f,
            float drag = 0f, float orbit = 0f, float spin = 0f, bool collide = false, float bounce = 0.3f,
            VfxRenderMode render = VfxRenderMode.Cube, (float, float)? size = null, Vector3? aspect = null,
            float sizeStart = 1f, float sizeEnd = 0f, float streak = 0.04f, Color[] palette = null,
            bool stepped = true, float emission = 1f, float intensity = 1f, float flicker = 0f,
            int points = 6, int step = 2, bool even = false)
        {
            // Null tuples fall back to defaults: life 0.4–0.8, speed 0–0 and size 0.08–0.12. Each
            // tuple becomes a Vector2 with the minimum in x and the maximum in y, so size: (0.03f,
            // 0.05f) gives (0.03, 0.05).
            var lifeRange = life ?? (0.4f, 0.8f);
            var speedRange = speed ?? (0f, 0f);
            var sizeRange = size ?? (0.08f, 0.12f);
            // Other nullable arguments default to a zero offset, zero velocity, an aspect of
            // Vector3.one and a palette of one white colour, so no layer is built with an empty
            // palette unless one is passed in.
            return new VfxLayer
            {
                name = name, shape = shape, radius = radius, burst = burst, rate = rate,
                ratePerMetre = perMetre, startDelay = startDelay, emitDuration = emitDuration,
                attached = attached, localSpace = local, offset = offset ?? Vector3.zero,
                coneAngle = cone,
                life = new Vector2(lifeRange.Item1, lifeRange.Item2),
                speed = new Vector2(speedRange.Item1, speedRange.Item2),
                velocity = velocity ?? Vector3.zero,
                inheritVelocity = inherit, gravity = gravity, drag = drag, orbitSpeed = orbit, spin = spin,
                collide = collide, bounce = bounce, render = render,
                size = new Vector2(sizeRange.Item1, sizeRange.Item2), aspect = aspect ?? Vector3.one,
                sizeStart = sizeStart, sizeEnd = sizeEnd, streakLength = streak,
                palette = palette ?? new[] { Color.white }, paletteStepped = stepped,
                emission = emission, intensity = intensity, flicker = flicker,
                points = points, step = step, even = even
            };
        }

        /// <summary>Colours from HTML hex strings.</summary>
        public static Color[] P(params string[] hex)
        {
            // The output has the same length as the input, so a call with no strings returns an
            // empty array rather than the white default that L would apply for null.
            var colours = new Color[hex.Length];
            for (var i = 0; i < hex.Length; i++)
            {
                // TryParseHtmlString writes directly into the array slot. The first string it
                // cannot parse throws ArgumentException with that string in the message, and the
                // partly filled array is discarded.
                if (!ColorUtility.TryParseHtmlString(hex[i], out colours[i]))
                {
                    throw new System.ArgumentException("Bad colour " + hex[i]);
                }
            }
            return colours;
        }
    }
}
