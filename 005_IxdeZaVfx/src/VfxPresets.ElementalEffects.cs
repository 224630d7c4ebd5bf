/*
 * Builds the default effect library: it runs four helper registration steps, then registers
 * eighteen elemental presets one after another, from Fireball through Fizzle. Each preset comes
 * from Effect, given an identifier, a float, a flag and an array of layers built by L. Each layer
 * gets a name, a VfxSpawnShape, a long fixed-order run of numbers, tuples, optional Vector3 values
 * and flags, a VfxRenderMode, and a colour list that P builds from hex strings. The flag passed to
 * Effect is true only for Fireball, ArcaneBolt, FrostShard and Arrow, whose headings call them
 * travelling; every other preset passes false. L takes its arguments by position, so an added or
 * edited layer must keep each value in the same slot as its neighbours; a value in the wrong slot
 * still compiles whenever its type matches, and silently lands in another setting. UnityEngine is
 * imported for Vector3, which layers pass either as null or as an explicit vector.
 */
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// The default effect library. Each preset is pure data — maintainers and modders add or replace
    /// effects through registration without touching any simulation code.
    /// </summary>
    public static partial class VfxPresets
    {
        /// <summary>
        /// Installs the core's elemental effects, after the world dressing, story circles,
        /// spell sigils and boss effects.
        /// </summary>
        public static void RegisterBuiltIns()
        {
            // The four helper registrations run first and always in this order, so all of them
            // finish before the Fireball preset below is registered. Moving these calls after the
            // elemental presets would change which registrations happen first.
            RegisterWorldDressing();
            RegisterStoryCircles();
            RegisterSpellSigils();
            // RegisterBossEffects is the last helper call. Once it returns, the method registers
            // the elemental presets one Effect call at a time, in the order of the headings below,
            // ending with Fizzle.
            RegisterBossEffects();

            // ---------------- Fireball : cast & travel ----------------
            Register(Effect(Fireball, 0.6f, true, new[]
            {
                L("core", VfxSpawnShape.Sphere, 0.1f, 0, 70f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.08f, 0.16f), (0.2f, 0.8f), null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.16f, 0.24f), null, 1f, 0.4f, 0.04f,
                    P(new[] { "#FFFFF0", "#FFE680", "#FFB030", "#FF6A10" }), true, 1f, 2.2f, 0.3f, 6, 2, false),
                L("heart", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    null, 25f, null, null, null, 0f, 0f, 0f, 0f, 400f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.17f, 0.17f), null, 1f, 1f, 0.04f,
                    P(new[] { "#FFF8D0" }), true, 1f, 3f, 0f, 6, 2, false),
                L("trail", VfxSpawnShape.Sphere, 0.08f, 0, 0f, 16f, 0f, -1f, false, false,
                    null, 25f, (0.25f, 0.5f), (0.1f, 0.6f), null, 0f, -0.25f, 2f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.12f, 0.2f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFE680", "#FFA020", "#E8501A", "#7A2A1A", "#3A2A28" }), true, 1f, 1.6f, 0f, 6, 2, false),
                L("embers", VfxSpawnShape.Sphere, 0.1f, 0, 24f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.4f, 0.8f), (0.6f, 1.6f), null, 0f, 0.35f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.025f, 0.04f), null, 1f, 0f, 0.03f,
                    P(new[] { "#FFF2A0", "#FF9A20", "#C03A10" }), true, 1f, 2.4f, 0f, 6, 2, false),
                L("smoke", VfxSpawnShape.Sphere, 0.1f, 0, 0f, 1.5f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.8f), (0.1f, 0.3f), null, 0f, -0.12f, 1.5f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.08f, 0.12f), null, 0.6f, 1.1f, 0.04f,
                    P(new[] { "#8A7C74", "#5E5450" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Fireball : impact burst ----------------
            Register(Effect(FireImpact, 1.4f, false, new[]
            {
                L("flash", VfxSpawnShape.Sphere, 0.12f, 5, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.12f), 25f, (0.05f, 0.09f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.18f, 0.28f), null, 1f, 1.2f, 0.04f,
                    P(new[] { "#FFFFFF", "#FFE680" }), true, 1f, 3f, 0f, 6, 2, false),
                L("fire", VfxSpawnShape.Hemisphere, 0.15f, 26, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.06f), 75f, (0.3f, 0.6f), (1f, 2.6f), null, 0f, -0.4f, 3f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.14f, 0.26f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFE070", "#FFB030", "#FF6A10", "#B8301A", "#4A2E28" }), true, 1f, 1.6f, 0.25f, 6, 2, false),
                L("sparks", VfxSpawnShape.Hemisphere, 0.05f, 22, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.06f), 80f, (0.4f, 0.9f), (3f, 6f), null, 0f, 0.8f, 1f, 0f, 0f, true, 0.35f,
                    VfxRenderMode.Stretched, (0.025f, 0.04f), null, 1f, 0f, 0.035f,
                    P(new[] { "#FFFFE0", "#FFB030", "#E05010" }), true, 1f, 2.6f, 0f, 6, 2, false),
                L("ring", VfxSpawnShape.Ring, 0.15f, 22, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.05f), 25f, (0.2f, 0.3f), (4f, 5f), null, 0f, 0f, 6f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.05f, 0.07f), null, 1f, 0.3f, 0.03f,
                    P(new[] { "#FFD060", "#FF7020" }), true, 1f, 1.6f, 0f, 6, 2, false),
                L("smoke", VfxSpawnShape.Sphere, 0.3f, 9, 0f, 0f, 0.12f, -1f, false, false,
                    new Vector3(0f, 0f, 0.3f), 25f, (0.7f, 1.1f), (0.3f, 0.9f), null, 0f, -0.18f, 2f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.14f, 0.22f), null, 0.5f, 1.2f, 0.04f,
                    P(new[] { "#7A6C66", "#5A504C", "#403A38" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Fireball : cast burst at the caster ----------------
            Register(Effect(FireCast, 0.5f, false, new[]
            {
                L("burst", VfxSpawnShape.Hemisphere, 0.05f, 14, 0f, 0f, 0f, -1f, false, false,
                    null, 30f, (0.12f, 0.25f), (1.5f, 3f), null, 0f, 0f, 6f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.08f, 0.14f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFF4B0", "#FFA020", "#C03A10" }), true, 1f, 2f, 0f, 6, 2, false),
            }));

            // ---------------- Arcane bolt : travelling motes ----------------
            Register(Effect(ArcaneBolt, 0.5f, true, new[]
            {
                L("core", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    null, 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Glow, (0.15f, 0.15f), null, 1f, 1f, 0.04f,
                    P(new[] { "#F0E0FF" }), true, 1f, 1.2f, 0f, 6, 2, false),
                L("halo", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    null, 25f, null, null, null, 0f, 0f, 0f, 0f, 300f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.24f, 0.24f), null, 1f, 1f, 0.04f,
                    P(new[] { "#A868FF" }), true, 1f, 1.5f, 0f, 6, 2, false),
                L("shell", VfxSpawnShape.Sphere, 0.16f, 0, 70f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.12f, 0.22f), (0f, 0.3f), null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.07f, 0.11f), null, 1f, 0f, 0.04f,
                    P(new[] { "#D8B0FF", "#9A5AF0", "#5A2AB0" }), true, 1f, 1.6f, 0.4f, 6, 2, false),
                L("spiral", VfxSpawnShape.Ring, 0.16f, 0, 0f, 22f, 0f, -1f, false, false,
                    null, 25f, (0.3f, 0.5f), (0.6f, 1f), null, 0f, 0f, 1f, 540f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.05f, 0.08f), null, 1f, 0f, 0.04f,
                    P(new[] { "#E8D0FF", "#A060FF", "#4020A0" }), true, 1f, 2.2f, 0f, 6, 2, false),
                L("motes", VfxSpawnShape.Sphere, 0.2f, 0, 18f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.9f), (0.1f, 0.4f), null, 0f, -0.05f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.03f, 0.05f), null, 1f, 0f, 0.04f,
                    P(new[] { "#80F0FF", "#6080FF" }), true, 1f, 2.6f, 0.6f, 6, 2, false),
            }));

            // ---------------- Arcane bolt : impact ----------------
            Register(Effect(ArcaneImpact, 1f, false, new[]
            {
                L("flash", VfxSpawnShape.Sphere, 0.08f, 4, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.12f), 25f, (0.07f, 0.12f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.2f, 0.28f), null, 1f, 1.3f, 0.04f,
                    P(new[] { "#F4E8FF", "#B070FF" }), true, 1f, 2f, 0f, 6, 2, false),
                L("shards", VfxSpawnShape.Hemisphere, 0.05f, 20, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.06f), 80f, (0.3f, 0.6f), (2.5f, 5f), null, 0f, 0f, 3f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.03f, 0.05f), null, 1f, 0f, 0.05f,
                    P(new[] { "#F0E0FF", "#A060FF", "#5030C0" }), true, 1f, 2.6f, 0f, 6, 2, false),
                L("rune", VfxSpawnShape.Ring, 0.2f, 36, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.06f), 25f, (0.45f, 0.65f), (0.9f, 1.2f), null, 0f, 0f, 2f, 260f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.06f, 0.08f), null, 1f, 0f, 0.04f,
                    P(new[] { "#E0C8FF", "#9A60FF", "#6040D0" }), true, 1f, 1.6f, 0f, 6, 2, false),
                L("motes", VfxSpawnShape.Sphere, 0.35f, 16, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.35f), 25f, (0.6f, 1f), (0.2f, 0.6f), null, 0f, -0.15f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.03f, 0.05f), null, 1f, 0f, 0.04f,
                    P(new[] { "#A0F8FF", "#7090FF" }), true, 1f, 2.6f, 0.6f, 6, 2, false),
            }));

            // ---------------- Frost shard : travelling ice ----------------
            Register(Effect(FrostShard, 0.5f, true, new[]
            {
                L("crystal", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    null, 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.12f, 0.12f), new Vector3(0.8f, 0.8f, 3.2f), 1f, 1f, 0.04f,
                    P(new[] { "#9EE2FF" }), true, 0.85f, 1.1f, 0f, 6, 2, false),
                L("tip", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    new Vector3(0f, 0f, 0.22f), 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Glow, (0.08f, 0.08f), null, 1f, 1f, 0.04f,
                    P(new[] { "#FFFFFF" }), true, 1f, 2.6f, 0f, 6, 2, false),
                L("frost", VfxSpawnShape.Sphere, 0.07f, 0, 0f, 16f, 0f, -1f, false, false,
                    null, 25f, (0.4f, 0.8f), (0.1f, 0.4f), null, 0f, 0.08f, 2f, 0f, 180f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.04f, 0.07f), null, 1f, 0f, 0.04f,
                    P(new[] { "#E8FAFF", "#9EE2FF", "#5AA0D8" }), true, 1f, 1.1f, 0f, 6, 2, false),
                L("glint", VfxSpawnShape.Sphere, 0.12f, 0, 14f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.15f, 0.3f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.03f, 0.03f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFFFFF" }), true, 1f, 3f, 0.8f, 6, 2, false),
            }));

            // ---------------- Frost shard : impact burst ----------------
            Register(Effect(FrostImpact, 1.6f, false, new[]
            {
                L("shards", VfxSpawnShape.Hemisphere, 0.08f, 18, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.08f), 75f, (0.6f, 1.2f), (2f, 4.5f), null, 0f, 1f, 0.6f, 0f, 360f, true, 0.25f,
                    VfxRenderMode.Cube, (0.05f, 0.09f), new Vector3(0.6f, 2.2f, 0.6f), 1f, 0f, 0.04f,
                    P(new[] { "#F0FCFF", "#A8E4FF", "#6AA8D8" }), true, 0.6f, 1.4f, 0f, 6, 2, false),
                L("ring", VfxSpawnShape.Ring, 0.15f, 22, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.05f), 25f, (0.25f, 0.4f), (3f, 4f), null, 0f, 0f, 6f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.05f, 0.07f), null, 1f, 0.3f, 0.03f,
                    P(new[] { "#E8FAFF", "#8ED4FF" }), true, 1f, 1.3f, 0f, 6, 2, false),
                L("mist", VfxSpawnShape.Sphere, 0.35f, 14, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.35f), 25f, (0.8f, 1.4f), (0.2f, 0.6f), null, 0f, 0.03f, 2f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.16f, 0.26f), null, 0.5f, 1.2f, 0.04f,
                    P(new[] { "#E8F8FF", "#B0D8EC" }), true, 0.3f, 1f, 0f, 6, 2, false),
                L("flakes", VfxSpawnShape.Sphere, 0.45f, 20, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.45f), 25f, (1f, 1.6f), (0.2f, 0.8f), null, 0f, 0.06f, 1.5f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.02f, 0.04f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFFFFF", "#CFF2FF" }), true, 1f, 1.8f, 0.5f, 6, 2, false),
            }));

            // ---------------- Frost bind : ice burst at the target ----------------
            Register(Effect(FrostBind, 1.8f, false, new[]
            {
                L("spikes", VfxSpawnShape.Disc, 0.6f, 12, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (1.2f, 1.6f), null, new Vector3(0f, 0.9f, 0f), 0f, 0f, 5f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.09f, 0.14f), new Vector3(0.7f, 4f, 0.7f), 1f, 0.4f, 0.04f,
                    P(new[] { "#BCEAFF", "#86CCF4", "#5A9CD8" }), true, 0.6f, 1.05f, 0f, 6, 2, false),
                L("ring", VfxSpawnShape.Circle, 0.7f, 44, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.9f, 1.2f), null, null, 0f, 0f, 0f, 90f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.1f, 0.12f), null, 1f, 0.3f, 0.04f,
                    P(new[] { "#D8F4FF", "#8ED4FF", "#5C9CD0" }), true, 1f, 1.4f, 0f, 6, 2, false),
                L("flakes", VfxSpawnShape.Disc, 0.8f, 24, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 1.6f, 0f), 25f, (1.2f, 1.8f), null, null, 0f, 0.05f, 1f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.02f, 0.04f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFFFFF", "#CFF2FF" }), true, 1f, 1.8f, 0.5f, 6, 2, false),
            }));

            // ---------------- Arrow : travelling projectile ----------------
            Register(Effect(Arrow, 0.5f, true, new[]
            {
                L("shaft", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    null, 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.035f, 0.035f), new Vector3(1f, 1f, 18f), 1f, 1f, 0.04f,
                    P(new[] { "#8A6038" }), true, 0f, 1f, 0f, 6, 2, false),
                L("head", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    new Vector3(0f, 0f, 0.33f), 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.06f, 0.06f), new Vector3(1f, 1f, 1.6f), 1f, 1f, 0.04f,
                    P(new[] { "#B8BCC4" }), true, 0f, 1f, 0f, 6, 2, false),
                L("fletching", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, true, false,
                    new Vector3(0f, 0f, -0.27f), 25f, null, null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.03f, 0.03f), new Vector3(4f, 0.4f, 4f), 1f, 1f, 0.04f,
                    P(new[] { "#F0ECE0" }), true, 0f, 1f, 0f, 6, 2, false),
                L("whoosh", VfxSpawnShape.PointCenter, 0f, 0, 0f, 6f, 0f, -1f, false, false,
                    null, 25f, (0.12f, 0.2f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.02f, 0.02f), new Vector3(1f, 1f, 10f), 1f, 0f, 0.04f,
                    P(new[] { "#FFFFFF", "#D8D8D8" }), true, 0.5f, 0.9f, 0f, 6, 2, false),
            }));

            // ---------------- Arrow : impact ----------------
            Register(Effect(ArrowImpact, 0.9f, false, new[]
            {
                L("splinters", VfxSpawnShape.Hemisphere, 0.02f, 8, 0f, 0f, 0f, -1f, false, false,
                    null, 70f, (0.4f, 0.7f), (1.2f, 2.5f), null, 0f, 1f, 0f, 0f, 720f, true, 0.3f,
                    VfxRenderMode.Cube, (0.025f, 0.04f), new Vector3(0.6f, 0.6f, 2.5f), 1f, 0f, 0.04f,
                    P(new[] { "#A07850", "#6A4A2E" }), true, 0f, 1f, 0f, 6, 2, false),
                L("dust", VfxSpawnShape.Sphere, 0.08f, 6, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0f, 0.1f), 25f, (0.35f, 0.6f), (0.3f, 0.8f), null, 0f, -0.05f, 3f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.07f, 0.11f), null, 0.6f, 0f, 0.04f,
                    P(new[] { "#C8BCA8", "#9A8E7C" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Lightning : springing bolts ----------------
            Register(Effect(LightningSpark, 0.5f, false, new[]
            {
                L("bolts", VfxSpawnShape.Sphere, 0.05f, 18, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.06f, 0.14f), (6f, 12f), null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.02f, 0.035f), null, 1f, 0f, 0.03f,
                    P(new[] { "#FFFFFF", "#C8F0FF", "#60A0FF" }), true, 1f, 3.2f, 0f, 6, 2, false),
                L("glow", VfxSpawnShape.PointCenter, 0f, 1, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.1f, 0.1f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.35f, 0.35f), null, 1f, 1.5f, 0.04f,
                    P(new[] { "#E0F4FF", "#80B0FF" }), true, 1f, 3f, 0f, 6, 2, false),
            }));

            // ---------------- Cast circle : area mark ----------------
            Register(Effect(CastCircle, 1f, false, new[]
            {
                L("circle", VfxSpawnShape.Circle, 0.8f, 52, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.9f, 1f), null, null, 0f, 0f, 0f, 120f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.11f, 0.12f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#FFF0B0", "#FFD060", "#C08020" }), true, 1f, 2f, 0f, 6, 2, false),
                L("inner", VfxSpawnShape.Circle, 0.45f, 30, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.8f, 0.9f), null, null, 0f, 0f, 0f, -200f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.08f, 0.09f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#FFF8D8", "#FFC850" }), true, 1f, 2f, 0f, 6, 2, false),
                L("rise", VfxSpawnShape.Disc, 0.8f, 0, 30f, 0f, 0f, 0.6f, false, false,
                    null, 25f, (0.5f, 0.8f), null, new Vector3(0f, 1.4f, 0f), 0f, 0f, 1f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.03f, 0.05f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFFFE0", "#FFD060" }), true, 1f, 2.4f, 0.5f, 6, 2, false),
            }));

            // ---------------- Heal : cast at the mended unit ----------------
            Register(Effect(Heal, 1.6f, false, new[]
            {
                L("motes", VfxSpawnShape.Disc, 0.5f, 0, 40f, 0f, 0f, 0.9f, false, false,
                    null, 25f, (0.7f, 1.1f), null, new Vector3(0f, 1.1f, 0f), 0f, 0f, 0f, 160f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.05f, 0.08f), null, 1f, 0f, 0.04f,
                    P(new[] { "#E0FFD0", "#80E880", "#40B060" }), true, 1f, 1.4f, 0.4f, 6, 2, false),
                L("cross", VfxSpawnShape.Disc, 0.4f, 6, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.8f, 0f), 25f, (0.8f, 1.1f), null, new Vector3(0f, 0.6f, 0f), 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Oriented, (0.06f, 0.06f), new Vector3(1f, 3f, 1f), 1f, 0f, 0.04f,
                    P(new[] { "#E0FFD8", "#90F090" }), true, 1f, 1.3f, 0f, 6, 2, false),
                L("ground", VfxSpawnShape.Circle, 0.6f, 40, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.8f, 1f), null, null, 0f, 0f, 0f, 60f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.09f, 0.1f), null, 1f, 0.3f, 0.04f,
                    P(new[] { "#C8FFB8", "#60D070", "#3A9A50" }), true, 1f, 1.4f, 0f, 6, 2, false),
            }));

            // ---------------- Ward shell : defend around the occupant ----------------
            Register(Effect(WardShell, 1.6f, false, new[]
            {
                L("orbit_low", VfxSpawnShape.Circle, 0.75f, 30, 0f, 0f, 0f, -1f, false, true,
                    new Vector3(0f, 0.5f, 0f), 25f, (1.3f, 1.5f), null, null, 0f, 0f, 0f, 180f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.06f, 0.08f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#C8F8FF", "#60D0FF", "#3080D0" }), true, 1f, 1.4f, 0.3f, 6, 2, false),
                L("orbit_high", VfxSpawnShape.Circle, 0.6f, 24, 0f, 0f, 0f, -1f, false, true,
                    new Vector3(0f, 1.3f, 0f), 25f, (1.3f, 1.5f), null, null, 0f, 0f, 0f, -220f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.05f, 0.07f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#C8F8FF", "#60D0FF", "#3080D0" }), true, 1f, 1.4f, 0.3f, 6, 2, false),
                L("glyphs", VfxSpawnShape.Circle, 0.8f, 8, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (1.2f, 1.4f), null, null, 0f, 0f, 0f, 60f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.12f, 0.14f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#8EE0FF", "#4A9CE0" }), true, 1f, 1.2f, 0f, 6, 2, false),
            }));

            // ---------------- Stone skin : grounded dust ----------------
            Register(Effect(StoneSkin, 1.4f, false, new[]
            {
                L("plates", VfxSpawnShape.Circle, 0.65f, 14, 0f, 0f, 0f, -1f, false, true,
                    new Vector3(0f, 0.9f, 0f), 25f, (1.1f, 1.3f), null, new Vector3(0f, -0.4f, 0f), 0f, 0f, 0f, 200f, 120f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.1f, 0.15f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#9A9488", "#7A7468", "#5A564E" }), true, 0f, 1f, 0f, 6, 2, false),
                L("dust", VfxSpawnShape.Circle, 0.5f, 14, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.9f), (0.6f, 1.2f), new Vector3(0f, 0.2f, 0f), 0f, 0f, 3f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.08f, 0.12f), null, 0.5f, 0f, 0.04f,
                    P(new[] { "#B8B0A0", "#8A8476" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Wind step : lift and gust ----------------
            Register(Effect(WindStep, 0.8f, false, new[]
            {
                L("gust", VfxSpawnShape.Disc, 0.5f, 24, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.6f, 0f), 25f, (0.25f, 0.45f), (0.5f, 1.5f), new Vector3(0f, 0f, 5f), 0f, 0f, 0f, 300f, 0f, false, 0.3f,
                    VfxRenderMode.Stretched, (0.02f, 0.03f), null, 1f, 0f, 0.06f,
                    P(new[] { "#FFFFFF", "#D8FFE8", "#A0E0C0" }), true, 0.7f, 1.4f, 0f, 6, 2, false),
                L("leaves", VfxSpawnShape.Disc, 0.4f, 6, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.3f, 0f), 25f, (0.6f, 0.9f), (1f, 2f), new Vector3(0f, 0.8f, 2f), 0f, 0.15f, 0f, 0f, 540f, false, 0.3f,
                    VfxRenderMode.Cube, (0.05f, 0.07f), new Vector3(1f, 0.2f, 1f), 1f, 0f, 0.04f,
                    P(new[] { "#80C060", "#5A9A40" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Generic explosion (the fallback burst) ----------------
            Register(Effect(Explosion, 2.4f, false, new[]
            {
                L("flash", VfxSpawnShape.Sphere, 0.25f, 6, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.06f, 0.12f), null, null, 0f, 0f, 0f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.35f, 0.5f), null, 1f, 1.3f, 0.04f,
                    P(new[] { "#FFFFFF", "#FFF0A0" }), true, 1f, 3.5f, 0f, 6, 2, false),
                L(Fireball, VfxSpawnShape.Sphere, 0.5f, 46, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.45f, 0.9f), (2f, 5f), null, 0f, -0.3f, 4f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.26f, 0.44f), null, 1f, 0.1f, 0.04f,
                    P(new[] { "#FFE880", "#FFB030", "#FF6A10", "#A83018", "#3A2A26" }), true, 1f, 1.6f, 0.3f, 6, 2, false),
                L("debris", VfxSpawnShape.Sphere, 0.2f, 26, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (1f, 1.8f), (3f, 7f), new Vector3(0f, 4f, 0f), 0f, 1f, 0f, 0f, 600f, true, 0.3f,
                    VfxRenderMode.Billboard, (0.06f, 0.12f), null, 1f, 0f, 0.04f,
                    P(new[] { "#5A5048", "#3A342E" }), true, 0f, 1f, 0f, 6, 2, false),
                L("sparks", VfxSpawnShape.Sphere, 0.2f, 36, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 1.1f), (5f, 11f), null, 0f, 0.9f, 0.8f, 0f, 0f, true, 0.4f,
                    VfxRenderMode.Stretched, (0.025f, 0.04f), null, 1f, 0f, 0.03f,
                    P(new[] { "#FFFFE0", "#FFB030", "#E05010" }), true, 1f, 2.8f, 0f, 6, 2, false),
                L("shock", VfxSpawnShape.Circle, 0.4f, 36, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.3f, 0.4f), (7f, 9f), null, 0f, 0f, 6f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Horizontal, (0.25f, 0.3f), null, 1f, 0.2f, 0.04f,
                    P(new[] { "#FFF0C0", "#C8A070" }), true, 0.6f, 1.6f, 0f, 6, 2, false),
                L("smoke", VfxSpawnShape.Sphere, 0.7f, 30, 0f, 0f, 0.15f, -1f, false, false,
                    null, 25f, (1.4f, 2.2f), (0.6f, 1.6f), null, 0f, -0.2f, 1.6f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.3f, 0.5f), null, 0.4f, 1.2f, 0.04f,
                    P(new[] { "#6E6460", "#524A46", "#3A3432" }), true, 0f, 1f, 0f, 6, 2, false),
            }));

            // ---------------- Fizzle : a failed cast ----------------
            Register(Effect(Fizzle, 0.6f, false, new[]
            {
                L("puff", VfxSpawnShape.Sphere, 0.1f, 8, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.25f, 0.45f), (0.4f, 1f), null, 0f, -0.1f, 4f, 0f, 0f, false, 0.3f,
                    VfxRenderMode.Billboard, (0.05f, 0.09f), null, 1f, 0f, 0.04f,
                    P(new[] { "#FFFFFF", "#B0B0C0" }), true, 0.6f, 1.2f, 0f, 6, 2, false),
            }));
        }
    }
}
