/*
 * Names visual effects by string id and builds the boss group of them from layered data. The
 * public constants give one id per effect, grouped by where it is used. RegisterBossEffects passes
 * each boss effect to Register, building it with Effect from one or more layers made by L. Each
 * layer takes a long positional argument list that ends with a colour array from P. Effects is one
 * static string-keyed table of VfxEffect shared by every part of this partial class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// Parametric particle effects for boss telegraphs, skills, and environment feedback.
    /// </summary>
    public static partial class VfxPresets
    {
        // --- Boss ---
        public const string BossWarning = "boss_warning";
        /// <summary>
        /// Each id is the constant's name in lower snake case, so BossShockwave is
        /// "boss_shockwave". RegisterBossEffects writes the boss ids as literals rather than using
        /// these constants, so a changed value here must also be changed there to keep the two
        /// equal.
        /// </summary>
        public const string BossShockwave = "boss_shockwave";
        public const string BossGroundCrack = "boss_ground_crack";
        public const string BossRoar = "boss_roar";
        public const string BossEnrage = "boss_enrage";
        public const string BossLavaBurst = "boss_lava_burst";
        public const string BossWard = "boss_ward";
        public const string BossPylon = "boss_pylon";
        public const string BossSlimeSplash = "boss_slime_splash";

        // --- Player offense ---
        public const string SigilArcane = "sigil_arcane";
        /// <summary>
        /// SigilWard ("sigil_ward") and BossWard ("boss_ward") are distinct keys, so lookups by one
        /// never find the other.
        /// </summary>
        public const string SigilFire = "sigil_fire";
        public const string SigilFrost = "sigil_frost";
        public const string SigilLight = "sigil_light";
        public const string SigilWind = "sigil_wind";
        public const string SigilStone = "sigil_stone";
        public const string SigilWard = "sigil_ward";
        public const string HeroVerdict = "hero_verdict";

        // --- Skills ---
        public const string Fireball = "fireball";
        /// <summary>
        /// Impact and cast variants such as FireImpact and FireCast are separate ids, not suffixes
        /// derived from Fireball at run time.
        /// </summary>
        public const string FireImpact = "fire_impact";
        public const string FireCast = "fire_cast";
        public const string ArcaneBolt = "arcane_bolt";
        public const string ArcaneImpact = "arcane_impact";
        public const string FrostShard = "frost_shard";
        public const string FrostImpact = "frost_impact";
        public const string FrostBind = "frost_bind";
        public const string Arrow = "arrow";
        public const string ArrowImpact = "arrow_impact";
        public const string LightningSpark = "lightning_spark";
        public const string CastCircle = "cast_circle";
        public const string Heal = "heal";
        public const string WardShell = "ward_shell";
        public const string StoneSkin = "stone_skin";
        public const string WindStep = "wind_step";
        public const string Explosion = "explosion";
        public const string Fizzle = "fizzle";

        // --- Environment ---
        public const string HearthFire = "hearth_fire";
        public const string TorchFlame = "torch_flame";
        public const string TorchFlameRed = "torch_flame_red";

        // --- Summons ---
        public const string SummonCircle = "summon_circle";
        public const string TeleportBurst = "teleport_burst";

        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so "Boss_Warning" would not
        /// match "boss_warning". Dictionary has no locking of its own. The readonly modifier fixes
        /// only the reference; entries can still be added or changed.
        /// </summary>
        private static readonly Dictionary<string, VfxEffect> Effects = new();

        // ---------- Boss telegraph ----------

        private static void RegisterBossEffects()
        {
            // danger feeds only the fill layer below; the edge layer takes its own P array. The
            // calls are positional, with many floats and bools in a row, so a value placed in the
            // wrong slot still compiles. In every layer of this method the 25f, 0.3f and -1f slots
            // and the trailing 6, 2 hold the same values.
            Color[] danger = P("#FF5A3A", "#D8301E", "#8A1A12");
            // The third Effect argument is true for boss_warning, boss_enrage, boss_ward and
            // boss_pylon. Each of those has a layer with 0 in the count slot and a nonzero rate
            // after it (70f here). Every false effect in this method has only layers with a
            // nonzero count and 0f in that next slot. The final L bool is true exactly for the
            // Ring layers, here edge but not fill.
            Register(Effect("boss_warning", 0.5f, true,
                L("fill", VfxSpawnShape.Disk, 1f, 0, 70f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.35f, 0.5f), null, null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.16f, 0.22f), null, 0.6f, 1f, 0.04f, danger, true, 0.8f, 1.2f, 0.3f, 6, 2, false),
                L("edge", VfxSpawnShape.Ring, 1f, 40, 0f, 0f, 0f, -1f, false, true,
                    null, 25f, (0.5f, 0.5f), null, null,
                    0f, 0f, 0f, 30f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.12f, 0.12f), new Vector3(2.2f, 1f, 0.6f), 1f, 1f, 0.04f,
                    P("#FFB080", "#FF5A3A"), true, 1f, 2f, 0f, 6, 2, true)));

            // Three layers: wave and glow are both Ring layers with a 0.6f radius and the same
            // (10f, 10f) pair, but glow is lifted to 0.08 instead of 0.25. chips is a Disk layer
            // and is the only one with its bool before the render mode set to true.
            Register(Effect("boss_shockwave", 1f, false,
                L("wave", VfxSpawnShape.Ring, 0.6f, 72, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.25f, 0f), 25f, (0.85f, 0.9f), (10f, 10f), null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Oriented,
                    (0.18f, 0.22f), new Vector3(1.6f, 1.2f, 0.6f), 1f, 0.4f, 0.04f,
                    P("#C8B090", "#9A8262", "#6E5A40"), true, 0f, 1f, 0f, 6, 2, true),
                L("glow", VfxSpawnShape.Ring, 0.6f, 48, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.08f, 0f), 25f, (0.8f, 0.85f), (10f, 10f), null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.22f, 0.26f), null, 1f, 0.2f, 0.04f,
                    P("#FFB070", "#FF6A30"), true, 1f, 1.8f, 0f, 6, 2, true),
                L("chips", VfxSpawnShape.Disk, 1.2f, 30, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.6f, 1f), (1f, 3f), new Vector3(0f, 5f, 0f),
                    0f, 1.2f, 0f, 0f, 0f, true, 0.3f, VfxRenderMode.Sprite,
                    (0.1f, 0.16f), null, 1f, 0.6f, 0.04f,
                    P("#8A7458", "#5E4C36", "#7A8A50"), true, 0f, 1f, 0f, 6, 2, false)));

            // burst is a Disk layer of 40 Sprites. dust is a Ring layer of 32, so only dust passes
            // true as the final bool.
            Register(Effect("boss_ground_crack", 0.9f, false,
                L("burst", VfxSpawnShape.Disk, 0.8f, 40, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.9f), (1.5f, 4f), new Vector3(0f, 4f, 0f),
                    0f, 1.1f, 0f, 0f, 0f, true, 0.3f, VfxRenderMode.Sprite,
                    (0.12f, 0.2f), null, 1f, 0.5f, 0.04f,
                    P("#8A7458", "#5E4C36", "#6A7A44"), true, 0f, 1f, 0f, 6, 2, false),
                L("dust", VfxSpawnShape.Ring, 0.6f, 32, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.6f, 0.9f), (2.5f, 3.5f), new Vector3(0f, 0.5f, 0f),
                    0f, 0f, 2f, 0f, 0f, false, 0.3f, VfxRenderMode.Sprite,
                    (0.3f, 0.45f), null, 0.6f, 1.4f, 0.04f,
                    P("#C8B496", "#A89474"), true, 0f, 1f, 0f, 6, 2, true)));

            // air passes the equal pair (7f, 7f) and a non-null Vector3, as in the other Ring
            // layers with a Vector3. sparks is a Point layer, so its final bool stays false.
            Register(Effect("boss_roar", 1.2f, false,
                L("air", VfxSpawnShape.Ring, 0.8f, 48, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.6f, 0.7f), (7f, 7f), null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.14f, 0.16f), new Vector3(2.5f, 1f, 0.5f), 1f, 0.2f, 0.04f,
                    P("#FFFFFF", "#FFE0C8"), true, 0.5f, 1.2f, 0f, 6, 2, true),
                L("sparks", VfxSpawnShape.Point, 0.6f, 24, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.9f), (2f, 5f), null,
                    0f, 0.4f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                    (0.03f, 0.05f), null, 1f, 0f, 0.05f,
                    P("#FFB080", "#FF4A2A"), true, 1f, 2.4f, 0f, 6, 2, false)));

            // This single layer has count 0 and rate 26f. That makes boss_enrage one of the four
            // effects built with true.
            Register(Effect("boss_enrage", 1f, true,
                L("embers", VfxSpawnShape.Point, 1f, 0, 26f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.6f, 1.1f), null, new Vector3(0f, 1.6f, 0f),
                    0f, 0f, 0.6f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                    (0.03f, 0.05f), null, 1f, 0f, 0.04f,
                    P("#FFB080", "#FF5A2A", "#B8201A"), true, 1f, 2.2f, 0.4f, 6, 2, false)));

            // All three layers are Disk shapes, so each final bool is false. glass is the one with
            // the bool before the render mode set to true. glow has null in the pair slot where
            // fire and glass pass (0.5f, 1.5f) and (1f, 2.5f).
            Register(Effect("boss_lava_burst", 0.9f, false,
                L("fire", VfxSpawnShape.Disk, 0.6f, 26, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.35f, 0.7f), (0.5f, 1.5f), new Vector3(0f, 5.5f, 0f),
                    0f, 0.6f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                    (0.05f, 0.09f), null, 1f, 0.2f, 0.06f,
                    P("#FFE08A", "#FF8A2A", "#E0401A"), true, 1f, 3f, 0.3f, 6, 2, false),
                L("glass", VfxSpawnShape.Disk, 0.5f, 10, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.8f), (1f, 2.5f), new Vector3(0f, 4f, 0f),
                    0f, 1.2f, 0f, 0f, 0f, true, 0.3f, VfxRenderMode.Sprite,
                    (0.08f, 0.14f), null, 1f, 0.6f, 0.04f,
                    P("#2A1E2E", "#120C16"), true, 0f, 1f, 0f, 6, 2, false),
                L("glow", VfxSpawnShape.Disk, 0.7f, 14, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.05f, 0f), 25f, (0.6f, 0.9f), null, null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.22f, 0.3f), null, 1f, 0.1f, 0.04f,
                    P("#FF8A2A", "#B8201A"), true, 1f, 2.2f, 0f, 6, 2, false)));

            // aura is used only by the shell layer; motes passes its own two-colour array.
            Color[] aura = P("#9AF0FF", "#4AC8F0", "#B890FF");
            // shell has a count of 36 and rate 0f, yet the effect passes true. This matches the
            // rule at boss_warning, because motes supplies the zero-count layer with an 18f rate.
            Register(Effect("boss_ward", 1f, true,
                L("shell", VfxSpawnShape.Ring, 1f, 36, 0f, 0f, 0f, -1f, false, true,
                    new Vector3(0f, 0.2f, 0f), 25f, (1f, 1f), null, null,
                    0f, 0f, 0f, 40f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.14f, 0.18f), new Vector3(1f, 2.4f, 0.5f), 1f, 0f, 0.04f,
                    aura, true, 1f, 2.4f, 0.2f, 6, 2, true),
                L("motes", VfxSpawnShape.Point, 1f, 0, 18f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.7f, 1.2f), null, new Vector3(0f, 0.8f, 0f),
                    0f, 0f, 0.5f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                    (0.03f, 0.04f), null, 1f, 0f, 0.03f,
                    P("#C8F8FF", "#6AD8FF"), true, 1f, 2.6f, 0f, 6, 2, false)));

            // One Disk layer with a 0.3f radius, count 0 and rate 22f, matching the other effects
            // that pass true.
            Register(Effect("boss_pylon", 1f, true,
                L("beam", VfxSpawnShape.Disk, 0.3f, 0, 22f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.8f, 1.2f), null, new Vector3(0f, 2.2f, 0f),
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Billboard,
                    (0.03f, 0.05f), null, 1f, 0f, 0.06f,
                    P("#C8F8FF", "#6AD8FF", "#B890FF"), true, 1f, 2.8f, 0.3f, 6, 2, false)));

            // gobs is a Disk layer of 34 Sprites with the bool before the render mode set to true.
            // ring is the effect's Ring layer, so it alone ends with true.
            Register(Effect("boss_slime_splash", 0.9f, false,
                L("gobs", VfxSpawnShape.Disk, 0.8f, 34, 0f, 0f, 0f, -1f, false, false,
                    null, 25f, (0.5f, 0.9f), (2f, 4.5f), new Vector3(0f, 4.5f, 0f),
                    0f, 1.3f, 0f, 0f, 0f, true, 0.3f, VfxRenderMode.Sprite,
                    (0.12f, 0.22f), null, 1f, 0.5f, 0.04f,
                    P("#8AE07A", "#4AB85A", "#2E8A3E"), true, 0.3f, 1.1f, 0f, 6, 2, false),
                L("ring", VfxSpawnShape.Ring, 0.6f, 28, 0f, 0f, 0f, -1f, false, false,
                    new Vector3(0f, 0.08f, 0f), 25f, (0.4f, 0.5f), (5f, 5f), null,
                    0f, 0f, 0f, 0f, 0f, false, 0.3f, VfxRenderMode.Plate,
                    (0.18f, 0.22f), null, 1f, 0.2f, 0.04f,
                    P("#B8F0A0", "#6AD06A"), true, 1f, 1.4f, 0f, 6, 2, true)));
        }
    }
}
