/*
 * Builds the set of effects a skill plays from its VFX style. Compose normalises the style with
 * Clamped, keys it with Key() and looks in a shared static cache; on a miss it builds travel,
 * impact, cast and one pulse per VfxPulseKind. Each builder starts from From, which copies a
 * catalogue preset, recolours its emissive layers through Recolor and scales it by the style. The
 * builder then appends layers with Add or drops them with Remove, stamps an id of the form
 * "skill/{key}/part" and calls Validate. ClearCache empties the same dictionary Compose fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// <para>
    /// Turns a skill's VFX style into the concrete effects the renderer plays: the
    /// <b>travel</b> effect a projectile or carried aura advances through, the <b>impact</b>
    /// burst at its target, a ground <b>cast</b> circle and the short <b>pulse</b> auras.
    /// </para>
    /// <para>
    /// Catalogue presets are copied, recoloured to the skill's element and scaled by the style;
    /// the impact shape and the <c>spiral</c> handle add layers on top. The catalogue itself is
    /// never mutated.
    /// </para>
    /// </summary>
    public static class VfxSkillComposer
    {
        /// <summary>Recent compositions. Styles repeat constantly, so this turns "compile" into a lookup.</summary>
        private static readonly Dictionary<string, VfxSkillEffects> Cache = new Dictionary<string, VfxSkillEffects>(StringComparer.Ordinal);
        /// <summary>
        /// The cache is not trimmed entry by entry; once it holds 128 styles it is emptied before
        /// the next new one is stored, so it never exceeds 128 entries.
        /// </summary>
        private const int CacheLimit = 128;

        /// <summary>Composes (or recalls) the full effect set for a skill.</summary>
        public static VfxSkillEffects Compose(VfxSkillStyle style)
        {
            // The key comes from the clamped style, so the lookup matches the values the builders
            // actually use.
            style = (style ?? new VfxSkillStyle()).Clamped();
            var key = style.Key();
            // A hit returns the stored instance itself, not a fresh composition.
            if (Cache.TryGetValue(key, out var hit)) return hit;
            // With 128 entries present, the 129th distinct key clears everything and then becomes
            // the only entry.
            if (Cache.Count >= CacheLimit) Cache.Clear();

            var fx = new VfxSkillEffects
            {
                Travel = Travel(style, key),
                Impact = Impact(style, key),
                Cast = Cast(style, key)
            };
            // One pulse is built per enum value; a kind with no case of its own falls into Pulse's
            // default branch.
            foreach (VfxPulseKind kind in Enum.GetValues(typeof(VfxPulseKind)))
                fx.SetPulse(kind, Pulse(style, kind, key));
            // The set is stored only after every part is built, so a missing preset exception
            // leaves nothing cached.
            Cache[key] = fx;
            return fx;
        }

        /// <summary>
        /// Effects already returned stay with their callers; only later Compose calls rebuild.
        /// </summary>
        public static void ClearCache() => Cache.Clear();

        // --- Travel -------------------------------------------------------------

        private static VfxEffect Travel(VfxSkillStyle s, string key)
        {
            VfxEffect fx;
            // Motifs other than Arrow, Shard and Spark use the default case: fireball for Fire,
            // arcane_bolt for every other element.
            switch (s.motif)
            {
                case VfxMotif.Arrow:
                    // Physical is the native element here, and only strongly emissive layers may
                    // be recoloured.
                    fx = From("arrow", s, VfxElement.Physical, recolorGlowOnly: true);
                    // This is the same test From uses to decide on recolouring, so the overlay
                    // appears exactly when the arrow is re-dressed.
                    if (s.element != VfxElement.Physical || s.customColors)
                    {
                        // An elemental glow over the arrow.
                        var ramp = s.Ramp();
                        // The aura's rate scales with trail and density, its size with size, and
                        // its intensity at 1.8 × glow; it takes ramp colours 0 to 4.
                        Add(fx, VfxPresets.L("aura", VfxSpawnShape.Sphere, 0.05f * s.size, 0, 0f, 14f * s.trail * s.density, 0f, -1f, false, false, null, 25f,
                            (0.25f, 0.45f), (0.1f, 0.3f), null, 0f, 0f, 2f, 0f, 0f, false, 0.3f, default(VfxRenderMode),
                            (0.04f * s.size, 0.06f * s.size), null, 1f, 0f, 0.04f, Slice(ramp, 0, 4), true, 1f,
                            1.8f * s.glow, 0.3f, 6, 2, false));
                        // A single particle sits 0.33 × size ahead along z, coloured ramp[1].
                        Add(fx, VfxPresets.L("glow", VfxSpawnShape.Point, 0f, 1, 0f, 0f, 0f, -1f, true, false, new Vector3(0f, 0f, 0.33f * s.size), 25f,
                            null, null, null, 0f, 0f, 0f, 0f, 360f, false, 0.3f, default(VfxRenderMode),
                            (0.09f * s.size, 0.09f * s.size), null, 1f, 1f, 0.04f, new[] { ramp[1] }, true, 1f,
                            2.2f * s.glow, 0f, 6, 2, false));
                    }
                    break;
                case VfxMotif.Shard:
                    fx = From("frost_shard", s, VfxElement.Frost);
                    break;
                case VfxMotif.Spark:
                    fx = From("arcane_bolt", s, VfxElement.Arcane);
                    // Remove does nothing if no layer has that name; ApplySpiral may later add a
                    // layer called "spiral" again.
                    Remove(fx, "spiral");
                    var spark = s.Ramp();
                    Add(fx, VfxPresets.L("crackle", VfxSpawnShape.Sphere, 0.12f * s.size, 0, 70f * s.density, 0f, 0f, -1f, false, false, null, 25f,
                        (0.05f, 0.1f), (3f, 6f), null, 0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                        (0.02f * s.size, 0.03f * s.size), null, 1f, 0f, 0.03f, Slice(spark, 0, 3), true, 1f,
                        3f * s.glow, 0f, 6, 2, false));
                    break;
                default:
                    // Fire skills get the fireball; every other element falls back to arcane_bolt.
                    fx = s.element == VfxElement.Fire ? From("fireball", s, VfxElement.Fire) : From("arcane_bolt", s, VfxElement.Arcane);
                    break;
            }

            // The spiral runs after the motif overlays, so it sees the final layer set.
            ApplySpiral(fx, s);
            fx.id = "skill/" + key + "/travel";
            fx.Validate();
            return fx;
        }

        /// <summary>Twists the shaft into a helix for the <c>spiral</c> handle.</summary>
        private static void ApplySpiral(VfxEffect e, VfxSkillStyle s)
        {
            // Values at or below 0.01 count as no spiral.
            if (s.spiral <= 0.01f) return;

            // If the travel field already carries a wrapping shaft (most do), winding it further
            // is exactly the intent: the projectile *is* the stream, so we make the stream rotate.
            var wound = false;
            // Every tube layer that emits per metre is wound, not just the first.
            foreach (var layer in e.layers)
                if (layer.shape == VfxSpawnShape.Tube && layer.ratePerMetre > 0f)
                {
                    // The sign is kept, with zero treated as positive, and the magnitude moves
                    // toward 900 by the spiral amount; for example, -300 at spiral 0.5 becomes
                    // -(300 + 600 × 0.5) = -600.
                    layer.orbitSpeed = Mathf.Sign(layer.orbitSpeed == 0 ? 1f : layer.orbitSpeed)
                                       * Mathf.Lerp(Mathf.Abs(layer.orbitSpeed), 900f, s.spiral);
                    wound = true;
                }
            // Winding and the added gimbal spiral are exclusive.
            if (wound) return;

            // Otherwise lay a small gimbal spiral alongside the shaft.
            Add(e, VfxPresets.L("spiral", VfxSpawnShape.Ring, 0.16f * s.size, 0, 0f, 22f * s.spiral * Mathf.Max(0.3f, s.trail) * s.density, 0f, -1f, false, false, null, 25f,
                (0.3f, 0.5f), (0.6f, 1f), null, 0f, 0f, 1f, 540f + 360f * s.spiral, 0f, false, 0.3f, default(VfxRenderMode),
                (0.05f * s.size, 0.08f * s.size), null, 1f, 0f, 0.04f, Slice(s.Ramp(), 0, 4), true, 1f,
                2f * s.glow, 0f, 6, 2, false));
        }

        // --- Impact -------------------------------------------------------------

        private static VfxEffect Impact(VfxSkillStyle s, string key)
        {
            VfxEffect fx;
            // Lightning, Wind, Nature and other unlisted elements share the arcane impact.
            switch (s.element)
            {
                case VfxElement.Fire:
                    fx = From("fire_impact", s, VfxElement.Fire);
                    break;
                case VfxElement.Frost:
                    fx = From("frost_impact", s, VfxElement.Frost);
                    break;
                case VfxElement.Physical:
                    // As with the arrow shaft, only glow layers take the element colour.
                    fx = From("arrow_impact", s, VfxElement.Physical, recolorGlowOnly: true);
                    break;
                default:
                    fx = From("arcane_impact", s, VfxElement.Arcane);
                    break;
            }

            // One ramp is shared by every overlay below.
            var ramp = s.Ramp();

            // Elements still flavour every burst, regardless of which shape the player chose.
            if (s.element == VfxElement.Lightning || s.motif == VfxMotif.Spark)
            {
                // The burst is Count(16, s), so density 0.5 gives 8 bolts.
                Add(fx, VfxPresets.L("bolts", VfxSpawnShape.Cone, 0.05f, Count(16, s), 0f, 0f, 0f, -1f, false, false, new Vector3(0f, 0f, 0.08f), 85f,
                    (0.06f, 0.14f), (6f, 12f), null, 0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                    (0.02f * s.size, 0.035f * s.size), null, 1f, 0f, 0.03f, Slice(ramp, 0, 3), true, 1f,
                    3.2f * s.glow, 0f, 6, 2, false));
            }

            if (s.element == VfxElement.Earth)
            {
                // The rubble uses two fixed colours rather than the ramp, so custom colours don't
                // change it.
                Add(fx, VfxPresets.L("rubble", VfxSpawnShape.Cone, 0.1f, Count(12, s), 0f, 0f, 0f, -1f, false, false, new Vector3(0f, 0f, 0.1f), 70f,
                    (0.8f, 1.4f), (2f, 4f), null, 0f, 1f, 0f, 0f, 500f, true, 0.3f, default(VfxRenderMode),
                    (0.06f * s.size, 0.11f * s.size), null, 1f, 0f, 0.04f, VfxPresets.P("#8A7C68", "#5E5446"), true, 0f,
                    1f, 0f, 6, 2, false));
            }

            // Impact shapes other than Ring and Pillar add nothing beyond the base preset and the
            // element overlays.
            switch (s.impact)
            {
                case VfxImpactShape.Ring:
                    // Slice bounds are inclusive, so ramp colours 1 to 4 give four colours.
                    Add(fx, VfxPresets.L("shape_ring", VfxSpawnShape.Ring, 0.2f * s.size, Count(32, s), 0f, 0f, 0f, -1f, false, false, new Vector3(0f, 0f, 0.05f), 25f,
                        (0.3f, 0.45f), (3.5f * s.size, 4.5f * s.size), null, 0f, 0f, 5f, 0f, 0f, false, 0.3f, VfxRenderMode.Oriented,
                        (0.08f * s.size, 0.1f * s.size), null, 1f, 0.2f, 0.04f, Slice(ramp, 1, 4), true, 1f,
                        1.8f * s.glow, 0f, 6, 2, false));
                    break;
                case VfxImpactShape.Pillar:
                    // The pillar has two layers: a narrow cone burst and one column particle
                    // stretched six times along z.
                    Add(fx, VfxPresets.L("shape_pillar", VfxSpawnShape.Cone, 0.18f * s.size, Count(30, s), 0f, 0f, 0f, -1f, false, false, null, 6f,
                        (0.35f, 0.6f), (3f * s.size, 6.5f * s.size), null, 0f, 0f, 1.5f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                        (0.05f * s.size, 0.08f * s.size), null, 1f, 0f, 0.05f, Slice(ramp, 0, 4), true, 1f,
                        2.2f * s.glow, 0f, 6, 2, false));
                    Add(fx, VfxPresets.L("shape_column", VfxSpawnShape.Point, 0f, 1, 0f, 0f, 0f, -1f, false, false, new Vector3(0f, 0f, 0.9f * s.size), 25f,
                        (0.35f, 0.35f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Oriented,
                        (0.28f * s.size, 0.28f * s.size), new Vector3(1f, 1f, 6f), 0.4f, 0f, 0.04f, Slice(ramp, 0, 3), true, 1f,
                        1.8f * s.glow, 0f, 6, 2, false));
                    break;
            }

            fx.id = "skill/" + key + "/impact";
            fx.Validate();
            return fx;
        }

        // --- Cast ---------------------------------------------------------------

        private static VfxEffect Cast(VfxSkillStyle s, string key)
        {
            // Everyone shares the same draw circle; only purely physical skills go without one.
            if (s.element == VfxElement.Physical && !s.customColors) return null;

            // Fire is native, so a Fire skill without custom colours keeps the preset's own
            // colours.
            var fx = From("fire_cast", s, VfxElement.Fire);
            fx.id = "skill/" + key + "/cast";
            fx.Validate();
            return fx;
        }

        private static VfxEffect Pulse(VfxSkillStyle s, VfxPulseKind kind, string key)
        {
            // A pulse is a brief aura dressed in the element, with its size softened.
            var flat = s.Clone();
            flat.size = Mathf.Sqrt(s.size);

            VfxEffect fx;
            // Each case names its preset's native element, so recolouring happens only when the
            // skill's element differs or colours are custom.
            switch (kind)
            {
                case VfxPulseKind.Heal:
                    fx = From("heal", flat, VfxElement.Nature);
                    break;
                case VfxPulseKind.Shield:
                    fx = s.element == VfxElement.Earth
                        ? From("stone_skin", flat, VfxElement.Earth, recolorGlowOnly: true)
                        : From("ward_shell", flat, VfxElement.Water);
                    break;
                case VfxPulseKind.Motion:
                    fx = From("wind_step", flat, VfxElement.Wind);
                    break;
                case VfxPulseKind.Area:
                    fx = From("cast_circle", flat, VfxElement.Holy);
                    break;
                default:
                    // Frost, Earth and Wind get their own auras; every other element uses the
                    // water ward.
                    fx = s.element == VfxElement.Frost ? From("frost_bind", flat, VfxElement.Frost)
                        : s.element == VfxElement.Earth ? From("stone_skin", flat, VfxElement.Earth, true)
                        : s.element == VfxElement.Wind ? From("wind_step", flat, VfxElement.Wind)
                        : From("ward_shell", flat, VfxElement.Water);
                    break;
            }
            // The numeric enum value keeps each pulse id distinct.
            fx.id = "skill/" + key + "/pulse" + (int)kind;
            fx.Validate();
            return fx;
        }

        // --- Recolouring --------------------------------------------------------

        /// <summary>
        /// Returns a copy of a catalogue effect re-dressed in the skill's element and scaled to
        /// the style. The catalogue is never mutated, so every skill starts from the same known-good art.
        /// </summary>
        private static VfxEffect From(string presetId, VfxSkillStyle s, VfxElement native, bool recolorGlowOnly = false)
        {
            // The exception escapes Compose, so nothing for that style is cached.
            if (!VfxPresets.TryGet(presetId, out var preset))
                throw new InvalidOperationException("Missing VFX preset " + presetId);

            // The copy is rebuilt from the preset's serialised form, so the scaling below changes
            // only the copy.
            var fx = VfxEffect.FromJson(preset.ToJson(false));
            var recolour = s.customColors || s.element != native;
            var ramp = s.Ramp();

            foreach (var layer in fx.layers)
            {
                // When recolouring, layers with emission of 0.5 or more always change and layers
                // at or below 0.05 never do; those in between change unless recolorGlowOnly is
                // set, so an arrow layer at 0.3 keeps its authored colours.
                if (recolour && (layer.emission >= 0.5f || (!recolorGlowOnly && layer.emission > 0.05f)))
                    layer.palette = Recolor(layer.palette, ramp);
                layer.size *= s.size;
                layer.radius *= s.size;
                layer.offset *= s.size;
                // Bursts of 0 or 1 are left alone, so single particles stay single.
                if (layer.burst > 1) layer.burst = Count(layer.burst, s);
                layer.rate *= s.density;
                // The per-metre rate scales by both density and trail; density 2 with trail 0.5
                // leaves it unchanged.
                layer.ratePerMetre *= s.density * s.trail;
                // Intensity follows glow only on emissive layers.
                if (layer.emission > 0.05f) layer.intensity *= s.glow;
            }

            return fx;
        }

        /// <summary>
        /// Maps an effect's own authored gradient onto the element's ramp by luminance, so its
        /// core/mid/edge structure survives the recolour and it stops reading as "painted".
        /// </summary>
        public static Color[] Recolor(Color[] palette, Color[] ramp)
        {
            // A null or empty palette is returned as it is.
            if (palette == null || palette.Length == 0) return palette;
            var to = new Color[palette.Length];
            for (var i = 0; i < palette.Length; i++)
            {
                var src = palette[i];
                // Rec. 709 luma weights are used, and brighter sources map toward the start of the
                // ramp: white gives t = 0 and ramp[0], while black gives the last ramp colour.
                var luma = Mathf.Clamp01(0.2126f * src.r + 0.7152f * src.g + 0.0722f * src.b);
                var t = (1f - luma) * (ramp.Length - 1);
                var lo = Mathf.Clamp(Mathf.FloorToInt(t), 0, ramp.Length - 1);
                // For luma 0.5 and a five-colour ramp, t = 2, so lo = 2, hi = 3 and the fraction
                // is 0, giving ramp[2]; the source alpha is kept.
                var hi = Mathf.Min(lo + 1, ramp.Length - 1);
                var c = Color.Lerp(ramp[lo], ramp[hi], t - lo);
                c.a = src.a;
                to[i] = c;
            }
            return to;
        }

        // --- Helpers ------------------------------------------------------------

        private static int Count(int baseCount, VfxSkillStyle s) => Mathf.Max(1, Mathf.RoundToInt(baseCount * s.density));

        private static Color[] Slice(Color[] ramp, int from, int to)
        {
            // Both bounds are inclusive, so Slice(ramp, 0, 4) returns five colours.
            var o = new Color[to - from + 1];
            Array.Copy(ramp, from, o, 0, o.Length);
            return o;
        }

        private static void Add(VfxEffect e, VfxLayer layer)
        {
            // A new array replaces the old one and keeps the existing order, with the added layer
            // last.
            var list = new VfxLayer[e.layers.Length + 1];
            Array.Copy(e.layers, list, e.layers.Length);
            list[list.Length - 1] = layer;
            e.layers = list;
        }

        private static void Remove(VfxEffect e, string name)
        {
            // Every layer with that exact name is dropped, not just the first.
            e.layers = Array.FindAll(e.layers, l => l.name != name);
        }
    }
}
