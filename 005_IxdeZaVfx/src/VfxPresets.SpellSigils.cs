/*
 * Builds and registers the spell-sigil presets and the Hero Verdict effect in one method,
 * RegisterSpellSigils. It makes seven sigils (Arcane, Fire, Frost, Light, Wind, Stone, Ward). Each
 * comes from Sigil, which takes a name constant, two integers, two colour lists built with P, and
 * one or two layers built with L, and its result goes straight to Register. Every layer uses the
 * same L argument order, and across all of them one pattern holds: a layer with a zero fourth
 * argument gives nonzero fifth and eighth arguments (Arcane motes: 0, 36, then 0.5), while a layer
 * with a nonzero fourth argument gives 0 for the fifth and -1 for the eighth (Frost spikes: 6, 0,
 * then -1). After the sigils, one Effect call with five layers produces Hero Verdict.
 */
using UnityEngine;

namespace IxdeZa.Vfx
{
    public static partial class VfxPresets
    {
        // ============================================================
        //  SPELL SIGILS — one sigil per archetype, each with its own
        //  layer stack, followed by the Hero's Verdict effect.
        // ============================================================
        private static void RegisterSpellSigils()
        {
            // ---- Arcane — violet ------------------------------------
            Register(Sigil(SigilArcane, 7, 3, P("#E8D0FF", "#A868FF", "#5A2AB0"),
                P("#80F0FF", "#6080FF"),
                L("motes", VfxSpawnShape.Sphere, 0.8f, 0, 36f, 0f, 0f, 0.5f, false, false,
                  null, 25f, (0.5f, 0.9f), null, new Vector3(0f, 1.2f, 0f),
                  0f, 0f, 0f, 140f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.03f, 0.05f), null, 1f, 0f, 0.04f, P("#E8D0FF", "#A060FF"),
                  true, 1f, 2.4f, 0.5f, 6, 2, false)));

            // ---- Fire — ember -----------------------------------------
            Register(Sigil(SigilFire, 5, 2, P("#FFF0B0", "#FF9A20", "#C03A10"),
                P("#FFE680", "#FF6A10"),
                L("embers", VfxSpawnShape.Sphere, 0.85f, 0, 50f, 0f, 0f, 0.55f, false, false,
                  null, 25f, (0.4f, 0.8f), null, new Vector3(0f, 1.8f, 0f),
                  0f, -0.2f, 0.8f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                  (0.025f, 0.04f), null, 1f, 0f, 0.03f, P("#FFF2A0", "#FF9A20", "#C03A10"),
                  true, 1f, 2.4f, 0.4f, 6, 2, false),
                L("tongues", VfxSpawnShape.Ring, 0.85f, 18, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.3f, 0.5f), null, new Vector3(0f, 1.4f, 0f),
                  0f, 0f, 2f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.1f, 0.16f), null, 1f, 0f, 0.04f, P("#FFE680", "#FF8A20", "#B8301A"),
                  true, 1f, 1.8f, 0.3f, 6, 2, true)));

            // ---- Frost — ice ------------------------------------------
            Register(Sigil(SigilFrost, 6, 2, P("#F0FCFF", "#9EE2FF", "#5AA0D8"),
                P("#FFFFFF", "#CFF2FF"),
                L("spikes", VfxSpawnShape.Ring, 0.8f, 6, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.6f, 0.8f), null, new Vector3(0f, 0.7f, 0f),
                  0f, 0f, 5f, 0f, 0f, false, 0.3f, VfxRenderMode.Oriented,
                  (0.06f, 0.08f), new Vector3(0.7f, 3.5f, 0.7f), 1f, 0.3f, 0.04f, P("#BCEAFF", "#86CCF4"),
                  true, 0.7f, 1.2f, 0f, 6, 2, true),    // 6 spikes
                L("flakes", VfxSpawnShape.Sphere, 0.9f, 0, 40f, 0f, 0f, 0.5f, false, false,
                  new Vector3(0f, 0.2f, 0f), 25f, (0.6f, 1f), null, new Vector3(0f, 0.6f, 0f),
                  0f, 0f, 0f, 90f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.02f, 0.035f), null, 1f, 0f, 0.04f, P("#FFFFFF", "#CFF2FF"),
                  true, 1f, 2f, 0.6f, 6, 2, false)));

            // ---- Light — gold sun ------------------------------------
            Register(Sigil(SigilLight, 8, 3, P("#FFFBE0", "#FFE070", "#E0A020"),
                P("#FFFFFF", "#C8FFB8"),
                L("rays", VfxSpawnShape.Ring, 0.75f, 40, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.35f, 0.6f), null, new Vector3(0f, 4.5f, 0f),
                  0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                  (0.025f, 0.04f), null, 1f, 0.2f, 0.03f, P("#FFFFF0", "#FFE070", "#A0F0A0"),
                  true, 1f, 2f, 0f, 6, 2, false),
                L("motes", VfxSpawnShape.Sphere, 0.7f, 0, 30f, 0f, 0f, 0.6f, false, false,
                  null, 25f, (0.7f, 1.1f), null, new Vector3(0f, 1f, 0f),
                  0f, 0f, 0f, 120f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.04f, 0.06f), null, 1f, 0f, 0.04f, P("#FFFFE0", "#B8F8A8"),
                  true, 1f, 1.8f, 0.4f, 6, 2, false)));

            // ---- Wind — mint green -----------------------------------
            Register(Sigil(SigilWind, 3, 1, P("#FFFFFF", "#D8FFE8", "#80D0A8"),
                P("#FFFFFF", "#A0E0C0"),
                L("gust", VfxSpawnShape.Ring, 0.9f, 30, 0f, 0f, 0f, -1f, false, true,
                  new Vector3(0f, 0.3f, 0f), 25f, (0.3f, 0.5f), null, new Vector3(0f, 0.9f, 0f),
                  0f, 0f, 0f, 520f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                  (0.02f, 0.03f), null, 1f, 0f, 0.05f, P("#FFFFFF", "#C8F8E0"),
                  true, 0.8f, 1.4f, 0f, 6, 2, true),
                L("leaves", VfxSpawnShape.Sphere, 0.7f, 8, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.6f, 1f), (0.6f, 1.4f), new Vector3(0f, 1.2f, 0f),
                  0f, 0.1f, 0f, 300f, 540f, false, 0.3f, VfxRenderMode.Cube,
                  (0.05f, 0.07f), new Vector3(1f, 0.2f, 1f), 1f, 0f, 0.04f, P("#90D070", "#5A9A40"),
                  true, 0f, 1f, 0f, 6, 2, false)));

            // ---- Stone — earthy block base ---------------------------
            Register(Sigil(SigilStone, 4, 1, P("#E8D8B0", "#B89A60", "#7A6040"),
                P("#C8B898", "#8A7A60"),
                L("rocks", VfxSpawnShape.Ring, 0.75f, 10, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.6f, 0.9f), null, new Vector3(0f, 2.2f, 0f),
                  0f, 0.6f, 0f, 0f, 300f, true, 0.2f, VfxRenderMode.Billboard,
                  (0.07f, 0.12f), null, 1f, 0.4f, 0.04f, P("#9A9488", "#6A645A"),
                  true, 0f, 1f, 0f, 6, 2, false),
                L("dust", VfxSpawnShape.Ring, 0.8f, 16, 0f, 0f, 0f, -1f, false, false,
                  null, 25f, (0.5f, 0.9f), (0.4f, 1f), new Vector3(0f, 0.25f, 0f),
                  0f, 0f, 3f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.08f, 0.13f), null, 0.5f, 0f, 0.04f, P("#C0B8A8", "#8A8476"),
                  true, 0f, 1f, 0f, 6, 2, false)));

            // ---- Ward — sky blue -------------------------------------
            Register(Sigil(SigilWard, 6, 1, P("#E0FAFF", "#60D0FF", "#3080D0"),
                P("#C8F8FF", "#60D0FF"),
                L("dome", VfxSpawnShape.Ring, 0.8f, 36, 0f, 0f, 0f, -1f, false, true,
                  null, 25f, (0.5f, 0.7f), null, new Vector3(0f, 1.6f, 0f),
                  0f, 0f, 2.5f, 60f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                  (0.05f, 0.07f), null, 1f, 0f, 0.04f, P("#C8F8FF", "#60D0FF", "#3080D0"),
                  true, 1f, 1.6f, 0.3f, 6, 2, true)));

            // ---------- HERO VERDICT ---------------------------------
            {
                // The rim and star layers both take this vector in the same L argument slot, so
                // editing it shifts both together. Every other Hero Verdict layer fills that slot
                // separately: pillar and motes pass null, and flash passes its own vector of (0,
                // 1, 0). Vector3 is a struct, so each call receives its own copy of the value.
                var source = new Vector3(0f, 0.12f, 0f);
                // This duration goes only to Effect. The rim and star layers repeat 3.2 as literal
                // (3.2f, 3.2f) pairs rather than reading dur. If only dur changes, those two
                // layers keep the range 3.2 to 3.2. Keeping the two equal means changing three
                // places.
                const float dur = 3.2f;
                // Declared const so that Effect gets a compile-time false for its third argument.
                // None of the layers reads this value.
                const bool dyn = false;
                // The five layers are passed in the order rim, star, pillar, flash, motes. Rim (a
                // Ring of 72 at 1.6) and star (a Star of 96 at 1.45) both use Plate rendering with
                // fixed equal size pairs. In the slot where rim passes 30, star passes -24, so the
                // two differ in sign there. Star is also the only layer in this method whose last
                // two integers are 8 and 3 rather than 6 and 2. Pillar and motes follow the
                // zero-count pattern, passing 90 with 2.4 and 30 with 2.6 respectively. Flash is
                // the one Point-shaped layer, with a count of 8.
                Register(Effect(HeroVerdict, dur, dyn,
                    L("rim", VfxSpawnShape.Ring, 1.6f, 72, 0f, 0f, 0f, -1f, false, true,
                      source, 25f, (3.2f, 3.2f), null, null,
                      0f, 0f, 0f, 30f, 0f, false, 0.3f, VfxRenderMode.Plate,
                      (0.09f, 0.09f), new Vector3(1.8f, 1f, 1f), 1f, 0.2f, 0.04f, P("#FFF4C0", "#FFC94A", "#E09A20"),
                      true, 1f, 1.8f, 0.1f, 6, 2, true),    // 72 starburst rim
                    L("star", VfxSpawnShape.Star, 1.45f, 96, 0f, 0f, 0f, -1f, false, true,
                      source, 25f, (3.2f, 3.2f), null, null,
                      0f, 0f, 0f, -24f, 0f, false, 0.3f, VfxRenderMode.Plate,
                      (0.06f, 0.06f), new Vector3(2f, 1f, 1f), 1f, 0.2f, 0.04f, P("#FFE680", "#FFB52E"),
                      true, 1f, 1.6f, 0f, 8, 3, true),
                    L("pillar", VfxSpawnShape.Sphere, 0.7f, 0, 90f, 0f, 0f, 2.4f, false, false,
                      null, 25f, (0.5f, 0.9f), null, new Vector3(0f, 8f, 0f),
                      0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Stretched,
                      (0.03f, 0.05f), null, 1f, 0.2f, 0.035f, P("#FFFFF0", "#FFE070", "#FFB52E"),
                      true, 1f, 2.2f, 0f, 6, 2, false),
                    L("flash", VfxSpawnShape.Point, 0.3f, 8, 0f, 0f, 0f, -1f, false, false,
                      new Vector3(0f, 1f, 0f), 25f, (0.15f, 0.25f), null, null,
                      0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                      (0.3f, 0.45f), null, 1f, 1.4f, 0.04f, P("#FFFFFF", "#FFE680"),
                      true, 1f, 2.6f, 0f, 6, 2, false),
                    L("motes", VfxSpawnShape.Sphere, 1.6f, 0, 30f, 0f, 0f, 2.6f, false, false,
                      null, 25f, (1f, 1.6f), null, new Vector3(0f, 0.9f, 0f),
                      0f, 0f, 0f, 60f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                      (0.035f, 0.055f), null, 1f, 0f, 0.04f, P("#FFF4C0", "#FFC94A"),
                      true, 1f, 1.8f, 0.5f, 6, 2, false)));
            }
        }
    }
}
