using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Vfx
{
    // Built-in effects, built in code so they exist before any .asset was
    // ever cut. Each one is exactly what a cut asset would contain, so
    // promoting one to a shareable asset is a copy, not a port.
    public static partial class VfxPresets
    {
        static VfxPresets()
        {
            // Ordinal keys make ids case-sensitive: "fire" and "Fire" are different effects.
            Effects = new Dictionary<string, VfxEffect>(StringComparer.Ordinal);
            RegisterBuiltIns();
        }

        public static IEnumerable<string> Ids
        {
            // This is the live key set, so registering while enumerating it throws.
            get { return Effects.Keys; }
        }

        public static bool TryGet(string id, out VfxEffect effect)
        {
            effect = null;
            // A null or empty id reports a miss instead of reaching TryGetValue, which throws on a
            // null key. On a miss, effect is null.
            return !string.IsNullOrEmpty(id) && Effects.TryGetValue(id, out effect);
        }

        public static void Register(VfxEffect effect)
        {
            if (effect == null)
                throw new ArgumentNullException("effect");
            effect.Validate();
            // An existing id is replaced rather than rejected, so the last registration wins.
            // Validate runs first, so an effect that fails it is never stored.
            Effects[effect.id] = effect;
        }

        // An element's sigil id, for a caster without a cut asset override.
        public static string SigilFor(string element)
        {
            // Matching is case-sensitive, and a null or unknown element falls through to the
            // arcane sigil.
            switch (element)
            {
                case "Fire": return SigilFire;
                case "Frost": return SigilFrost;
                case "Light": return SigilLight;
                case "Wind": return SigilWind;
                case "Stone": return SigilStone;
                case "Ward": return SigilWard;
                default: return SigilArcane;
            }
        }

        // The shared ground-sigil recipe: an outer ring, an inner ring and a
        // star drawn in `lines`, then a flare drawn in `glow`.
        static VfxEffect Sigil(string id, int points, int step,
          Color[] lines, Color[] glow, params VfxLayer[] extra)
        {
            var at = new Vector3(0f, 0.1f, 0f);
            var layers = new List<VfxLayer>
            {
                L("rim", VfxSpawnShape.Ring, 0.85f, 56,
                  0f, 0f, 0f, -1f, false, true, at, 25f,
                  (0.95f, 0.95f), null, null,
                  0f, 0f, 0f, 70f, 0f, false, 0.3f,
                  VfxRenderMode.Plate, (0.07f, 0.07f), new Vector3(1.8f, 1f, 1f),
                  1f, 0.1f, 0.04f, lines, true, 1f, 1.8f, 0f, 6, 2, true),
                L("inner", VfxSpawnShape.Ring, 0.45f, 32,
                  0f, 0f, 0f, -1f, false, true, at, 25f,
                  (0.95f, 0.95f), null, null,
                  0f, 0f, 0f, -120f, 0f, false, 0.3f,
                  VfxRenderMode.Plate, (0.05f, 0.05f), new Vector3(1.8f, 1f, 1f),
                  1f, 0.1f, 0.04f, lines, true, 1f, 1.6f, 0f, 6, 2, true),
                L("star", VfxSpawnShape.XzStar, 0.8f, 70,
                  0f, 0f, 0f, -1f, false, true, at, 25f,
                  (0.95f, 0.95f), null, null,
                  0f, 0f, 0f, 45f, 0f, false, 0.3f,
                  VfxRenderMode.Plate, (0.045f, 0.045f), new Vector3(2f, 1f, 1f),
                  1f, 0.1f, 0.04f, lines, true, 1f, 1.7f, 0f, points, step, true),
                // Flare last, so it draws after the emblem.
                L("flare", VfxSpawnShape.Ring, 0.3f, 36,
                  0f, 0f, 0f, -1f, false, false, at, 25f,
                  (0.25f, 0.35f), (3.2f, 3.6f), null,
                  0f, 0f, 5f, 0f, 0f, false, 0.3f,
                  VfxRenderMode.Plate, (0.06f, 0.06f), new Vector3(1.6f, 1f, 1f),
                  1f, 0.2f, 0.04f, glow, true, 1f, 2f, 0f, 6, 2, true),
            };
            // Extra layers go after the four shared ones, so they follow the flare in layer order.
            layers.AddRange(extra);
            return Effect(id, 0.95f, false, layers.ToArray());
        }
    }
}
