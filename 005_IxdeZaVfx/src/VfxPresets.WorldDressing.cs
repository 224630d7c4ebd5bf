/*
 * Defines the world-dressing VFX presets for the partial VfxPresets class: one hearth fire and two
 * torch flames, each passed to Register. Each effect is made with Effect from an id and an array
 * of layers. Each layer comes from L, with a layer name, a VfxSpawnShape and a long positional
 * list of settings. Colour palettes are built by P from hex strings. The two torches share the
 * TorchFlameEffect builder and differ only in the palettes they pass.
 */
using UnityEngine;

namespace IxdeZa.Vfx
{
    public static partial class VfxPresets
    {
        /// <summary>
        /// Makes three Register calls, one per preset id. The hearth is built inline here, and both
        /// torches go through TorchFlameEffect.
        /// </summary>
        static void RegisterWorldDressing()
        {
            // The hearth fire stacks five layers: coals, flame, heart, embers and smoke. Only the
            // embers layer passes a second range where the others pass null. The smoke layer's
            // last group of values starts with 0f and 1f, where the glowing layers start with 1f.
            Register(Effect(HearthFire, 1f, true, new[]
            {
                // Bed of coals at the base.
                L("coals", VfxSpawnShape.Cone, 0.2f, 0,
                    12f, 0f, 0f, -1f,
                    false, false,
                    null, 25f, (0.5f, 0.9f), null, null,
                    0f, 0f, 0f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.07f, 0.11f), null,
                    0.8f, 0.5f, 0.04f,
                    P(new[] { "#FFE080", "#FF8A20", "#C8401A" }), true,
                    1f, 1.8f, 0.5f, 6, 2, false),
                // Flame tongues.
                L("flame", VfxSpawnShape.Cone, 0.15f, 0,
                    34f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.04f, 0f), 25f, (0.3f, 0.55f), null,
                    new Vector3(0f, 0.85f, 0f),
                    0f, -0.12f, 1.2f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.13f, 0.2f), null,
                    1f, 0f, 0.04f,
                    P(new[] { "#FFF6C8", "#FFD860", "#FFA020", "#F06414", "#A8301A" }), true,
                    1f, 1.7f, 0.3f, 6, 2, false),
                // Hot core.
                L("heart", VfxSpawnShape.Sphere, 0.06f, 0,
                    14f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.1f, 0f), 25f, (0.15f, 0.25f), null,
                    new Vector3(0f, 0.6f, 0f),
                    0f, 0f, 0f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.12f, 0.16f), null,
                    1f, 0.3f, 0.04f,
                    P(new[] { "#FFFCE8", "#FFE070" }), true,
                    1f, 2.2f, 0.25f, 6, 2, false),
                // Embers drifting up.
                L("embers", VfxSpawnShape.Cone, 0.14f, 0,
                    4.5f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.2f, 0f), 25f, (1.1f, 2.2f), (0.1f, 0.35f),
                    new Vector3(0f, 1.1f, 0f),
                    0f, -0.04f, 0.5f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.025f, 0.04f), null,
                    1f, 0.2f, 0.04f,
                    P(new[] { "#FFF2A0", "#FFB030", "#FF6A10", "#A0300E" }), true,
                    1f, 2.4f, 0.6f, 6, 2, false),
                // Smoke curling off the fire.
                L("smoke", VfxSpawnShape.Sphere, 0.1f, 0,
                    2.5f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.6f, 0f), 25f, (1.4f, 2.2f), null,
                    new Vector3(0f, 0.7f, 0f),
                    0f, -0.05f, 0.8f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.1f, 0.15f), null,
                    0.6f, 1.3f, 0.04f,
                    P(new[] { "#6E6460", "#4E4642", "#3A3432" }), true,
                    0f, 1f, 0f, 6, 2, false)
            }));
            // The default torch passes four flame colours, two heart colours and three spark
            // colours to the shared builder.
            Register(TorchFlameEffect(TorchFlame,
                P(new[] { "#FFF6C8", "#FFD860", "#FFA020", "#F06414" }),
                P(new[] { "#FFFCE8", "#FFE070" }),
                P(new[] { "#FFF2A0", "#FFB030", "#FF6A10" })));
            // Same builder as TorchFlame, so this torch differs only in its three palettes. Any
            // change to a layer's numbers in TorchFlameEffect alters both torches at once.
            Register(TorchFlameEffect(TorchFlameRed,
                P(new[] { "#FFD8D0", "#FF7A6A", "#F0302A", "#B01414" }),
                P(new[] { "#FFE8E0", "#FF8070" }),
                P(new[] { "#FFB0A0", "#FF5040", "#C01818" })));
        }

        /// <summary>
        /// The three palettes all share the type Color[] and go to the flame, heart and sparks
        /// layers in that order. Swapping two arguments still compiles but colours the wrong layer.
        /// The smoke palette is fixed inside the builder, so every torch made here has the same
        /// smoke.
        /// </summary>
        static VfxEffect TorchFlameEffect(string id,
            Color[] flame, Color[] heart, Color[] sparks)
        {
            // Builds four layers that follow the hearth's layout without the coals layer. Sparks
            // take the place of embers and keep the second range that embers have.
            return Effect(id, 1f, true, new[]
            {
                L("flame", VfxSpawnShape.Cone, 0.05f, 0,
                    26f, 0f, 0f, -1f,
                    false, false,
                    null, 25f, (0.22f, 0.4f), null,
                    new Vector3(0f, 0.7f, 0f),
                    0f, -0.1f, 1.4f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.07f, 0.11f), null,
                    1f, 0f, 0.04f,
                    flame, true,
                    1f, 1.8f, 0.35f, 6, 2, false),
                L("heart", VfxSpawnShape.Sphere, 0.025f, 0,
                    10f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.03f, 0f), 25f, (0.12f, 0.2f), null,
                    new Vector3(0f, 0.4f, 0f),
                    0f, 0f, 0f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.06f, 0.08f), null,
                    1f, 0.3f, 0.04f,
                    heart, true,
                    1f, 2.2f, 0.25f, 6, 2, false),
                L("sparks", VfxSpawnShape.Cone, 0.04f, 0,
                    2f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.1f, 0f), 25f, (0.6f, 1.2f), (0.05f, 0.2f),
                    new Vector3(0f, 0.8f, 0f),
                    0f, -0.04f, 0.6f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.015f, 0.025f), null,
                    1f, 0.2f, 0.04f,
                    sparks, true,
                    1f, 2.4f, 0.6f, 6, 2, false),
                L("smoke", VfxSpawnShape.Sphere, 0.04f, 0,
                    1.5f, 0f, 0f, -1f,
                    false, false,
                    new Vector3(0f, 0.3f, 0f), 25f, (0.9f, 1.5f), null,
                    new Vector3(0f, 0.5f, 0f),
                    0f, -0.04f, 0.8f, 0f, 0f, false,
                    0.3f, VfxRenderMode.Alpha, (0.05f, 0.08f), null,
                    0.6f, 1.3f, 0.04f,
                    P(new[] { "#6E6460", "#4E4642" }), true,
                    0f, 1f, 0f, 6, 2, false)
            });
        }
    }
}
