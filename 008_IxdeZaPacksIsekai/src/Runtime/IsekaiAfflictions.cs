/*
 * Holds the pack's affliction catalogue and the tables that drive it: six keyed definitions with
 * display data, the fall-damage formula, which afflictions each wildlife species' blow may
 * inflict, and which foods cause or cure which afflictions. RegisterAll hands every definition in
 * All to an AfflictionAuthority, while TryGet, TryGetMeal and BlowCauses only read static tables
 * built once when the class initializes. Static initializers run in textual order, so each table
 * sits below the keys and Cause arrays it uses. Moving Meals above RawFood or SoothesStomach, for
 * example, would store nulls in its entries.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    // This pack's states of the body.
    public static class IsekaiAfflictions
    {
        /// <summary>
        /// These six keys are the ones All defines; TryGet and the Cause tables match against them
        /// by ContentKey equality, not by field name.
        /// </summary>
        public static readonly ContentKey Hunger = ContentKey.Parse("isekai:affliction/hunger");
        public static readonly ContentKey Poison = ContentKey.Parse("isekai:affliction/poison");
        public static readonly ContentKey Bleeding = ContentKey.Parse("isekai:affliction/deep_bleeding");
        public static readonly ContentKey Stun = ContentKey.Parse("isekai:affliction/stun");
        public static readonly ContentKey Nausea = ContentKey.Parse("isekai:affliction/nausea");
        public static readonly ContentKey Drowning = ContentKey.Parse("isekai:affliction/drowning");

        // Hungry below this many hunger points.
        public const int HungerThreshold = 20;
        // A sour stomach hungers this many times faster.
        public const float NauseaHungerScale = 4f;
        public const int FallStunDamage = 10;
        public const float FallStunSeconds = 0.8f;

        // A fall this short costs no health.
        public const float SafeFallBlocks = 3.5f;
        // Every block past that costs this much health.
        public const int FallDamagePerBlock = 5;

        /// <summary>
        /// Only the distance past SafeFallBlocks counts, and halves round away from zero. For
        /// example, 4 blocks gives 0.5 × 5 = 2.5, rounded to 3, and 5 blocks gives 7.5, rounded to
        /// 8.
        /// </summary>
        public static int FallDamage(float blocks)
        {
            // A fall of up to and including 3.5 blocks costs nothing, and so does any negative
            // distance.
            if (blocks <= SafeFallBlocks) return 0;
            return (int)Math.Round((blocks - SafeFallBlocks) * FallDamagePerBlock, MidpointRounding.AwayFromZero);
        }
        public const float BreathSeconds = 12f;
        public const float BreathRecovery = 4f;

        /// <summary>
        /// There is one Entry per key, wrapped read-only so callers cannot add or replace entries.
        /// RegisterAll registers them in this order, and TryGet returns the first entry with a
        /// matching key.
        /// </summary>
        public static IReadOnlyList<Entry> All { get; } = Array.AsReadOnly(new[]
        {
            new Entry(new AfflictionDefinition(Hunger, 0, 1f, false, 850,
                          true, true, false, 1, 60f, true),
                Look.Hunger, "Đói lả", "Đi chậm, không chạy nhanh được, không tự hồi máu. Ăn để hết."),
            new Entry(new AfflictionDefinition(Poison, 1, 1.5f, true, 1000,
                          false, true, false, 1, 20f, true),
                Look.Poison, "Trúng độc", "Mất máu dần nhưng không chết vì độc. Linh thảo hoặc thuốc bôi chữa được."),
            new Entry(new AfflictionDefinition(Bleeding, 1, 2f, false, 900,
                          false, true, false, 3, 15f, true),
                Look.Bleeding, "Chảy máu sâu", "Mất máu theo từng nhịp, vết thương chồng tới 3 lớp. Thuốc bôi chữa lành cầm máu."),
            new Entry(new AfflictionDefinition(Stun, 0, 1f, false, 1000,
                          false, false, true, 1, 2f, true),
                Look.Stun, "Choáng", "Không đi, không đánh được trong chốc lát."),
            new Entry(new AfflictionDefinition(Nausea, 0, 1f, false, 1000,
                          false, true, false, 1, 30f, true),
                Look.Nausea, "Đau bụng", "Đói nhanh gấp bốn và không hồi máu. Một bát canh nóng làm dịu bụng."),
            new Entry(new AfflictionDefinition(Drowning, 4, 1f, false, 1000,
                          false, true, false, 1, 60f, true),
                Look.Drowning, "Ngạt nước", "Hết hơi dưới nước: mất máu mỗi giây cho tới khi ngoi lên."),
        });

        /// <summary>
        /// This is a linear scan over All. On a miss, entry is set to null and the method returns
        /// false, so check the result before using entry.
        /// </summary>
        public static bool TryGet(ContentKey key, out Entry entry)
        {
            foreach (Entry candidate in All)
                if (candidate.Key == key) { entry = candidate; return true; }
            entry = null;
            return false;
        }

        // One blow can try several afflictions at once, each with its own chance and length.
        public readonly struct Cause
        {
            /// <summary>
            /// The arguments are validated here, so every Cause in the static tables below is
            /// checked as the class initializes; an out-of-range literal there would make the type
            /// initializer throw.
            /// </summary>
            public Cause(ContentKey affliction, float chance, float seconds)
            {
                // The range test is negated so that NaN, which fails every comparison, is rejected
                // too; 0 and 1 themselves pass.
                if (!(chance >= 0f && chance <= 1f)) throw new ArgumentOutOfRangeException(nameof(chance));
                // Zero, negative and NaN lengths are rejected; any positive value passes.
                if (!(seconds > 0f)) throw new ArgumentOutOfRangeException(nameof(seconds));
                Affliction = affliction;
                Chance = chance;
                Seconds = seconds;
            }

            public ContentKey Affliction { get; }
            public float Chance { get; }
            public float Seconds { get; }
        }

        /// <summary>
        /// This shared empty result serves species that inflict nothing, and it is also the cause
        /// list for foods that cause nothing.
        /// </summary>
        static readonly Cause[] None = Array.Empty<Cause>();

        // What a species' blow can inflict: a slime's poisons, a wolf's bleeds, a boar's tusk bleeds and stuns.
        // A species that does not fight, or is not listed here, inflicts nothing.
        public static IReadOnlyList<Cause> BlowCauses(IsekaiWildlife.Species species)
        {
            // Null and non-fighting species return before Body is read, so the switch never sees
            // null.
            if (species == null || !species.Fights) return None;
            switch (species.Body)
            {
                case IsekaiWildlife.Body.Slime:
                    // Only the marsh slime key gets the stronger poison, 0.75 chance for 12
                    // seconds; every other slime gets 0.35 for 8 seconds.
                    return species.Key == MarshSlime ? MarshSlimeBlow : SlimeBlow;
                case IsekaiWildlife.Body.Goblin:
                    if (!species.IsMonster) return None;
                    // Goblins that are not monsters have already returned None. Among monster
                    // goblins, casters get the stun bolt and the rest get the scout's
                    // bleed-and-stun pair.
                    return species.Caster ? ShamanBolt : ScoutBlow;
                case IsekaiWildlife.Body.Wolf: return WolfBite;
                case IsekaiWildlife.Body.Spider: return SpiderBite;
                case IsekaiWildlife.Body.Boar: return BoarTusk;
                case IsekaiWildlife.Body.Grazer: return HornButt;
                // Any other body value inflicts nothing.
                default: return None;
            }
        }

        private static readonly ContentKey MarshSlime = ContentKey.Parse("isekai:monster/marsh_slime");
        /// <summary>
        /// Every call that maps to this table returns the same array instance.
        /// </summary>
        private static readonly Cause[] SlimeBlow = { new Cause(Poison, 0.35f, 8f) };
        private static readonly Cause[] MarshSlimeBlow = { new Cause(Poison, 0.75f, 12f) };
        private static readonly Cause[] ScoutBlow = { new Cause(Bleeding, 0.3f, 10f), new Cause(Stun, 0.12f, 1f) };
        private static readonly Cause[] ShamanBolt = { new Cause(Stun, 0.4f, 1.2f) };
        private static readonly Cause[] WolfBite = { new Cause(Bleeding, 0.25f, 8f) };
        private static readonly Cause[] SpiderBite = { new Cause(Poison, 0.5f, 10f) };
        private static readonly Cause[] BoarTusk = { new Cause(Bleeding, 0.25f, 8f), new Cause(Stun, 0.15f, 0.8f) };
        private static readonly Cause[] HornButt = { new Cause(Stun, 0.15f, 0.8f) };

        // What eating an item can cause and cure.
        public sealed class MealEffect
        {
            /// <summary>
            /// Internal, so only this assembly creates meal effects; the arrays passed in become
            /// the exposed lists.
            /// </summary>
            internal MealEffect(ContentKey item, Cause[] causes, ContentKey[] cures)
            { Item = item; Causes = causes; Cures = cures; }
            public ContentKey Item { get; }
            // What this food can cause, each with its own chance.
            public IReadOnlyList<Cause> Causes { get; }
            public IReadOnlyList<ContentKey> Cures { get; }   // and what it cures
        }

        // Raw food can turn the stomach; the hot dishes settle it.
        private static readonly Cause[] RawFood = { new Cause(Nausea, 0.4f, 20f) };
        private static readonly ContentKey[] SoothesStomach = { Nausea };
        private static readonly ContentKey[] Nothing = Array.Empty<ContentKey>();

        /// <summary>
        /// TryGetMeal returns the first entry whose Item matches, so a repeated item would hide its
        /// later entry.
        /// </summary>
        public static IReadOnlyList<MealEffect> Meals { get; } = Array.AsReadOnly(new[]
        {
            new MealEffect(IsekaiProvisionContent.RawMeat, RawFood, Nothing),
            new MealEffect(IsekaiProvisionContent.RawFowl, RawFood, Nothing),
            new MealEffect(IsekaiProvisionContent.RawFish, RawFood, Nothing),
            new MealEffect(IsekaiProvisionContent.MushroomStew, None, SoothesStomach),
            new MealEffect(IsekaiProvisionContent.PineNutPorridge, None, SoothesStomach),
            new MealEffect(IsekaiProvisionContent.SourFishSoup, None, SoothesStomach),
            new MealEffect(BuiltInWorldPackIds.SpiritHerbItem, None, new[] { Poison }),
            new MealEffect(BuiltInWorldPackIds.HealingSalveItem, None, new[] { Bleeding, Poison }),
        });

        public static void RegisterAll(AfflictionAuthority authority)
        {
            // A null authority is rejected before any definition is registered.
            if (authority == null) throw new ArgumentNullException(nameof(authority));
            // Definitions go to the authority in All's order.
            foreach (Entry entry in All)
                authority.Register(entry.Definition);
        }

        public static bool TryGetMeal(ContentKey item, out MealEffect meal)
        {
            foreach (MealEffect entry in Meals)
                if (entry.Item == item) { meal = entry; return true; }
            // On a miss, meal is null; an item with no entry neither causes nor cures anything
            // through this table.
            meal = null;
            return false;
        }

        // How the client draws a bar.
        public enum Look { Hunger, Poison, Bleeding, Stun, Nausea, Drowning }

        public sealed class Entry
        {
            internal Entry(AfflictionDefinition definition, Look look, string name, string note)
            { Definition = definition; Shown = look; Name = name; Note = note; }

            public AfflictionDefinition Definition { get; }
            /// <summary>
            /// Key is read from the definition, so it always matches what RegisterAll registers.
            /// </summary>
            public ContentKey Key => Definition.Key;
            public Look Shown { get; }
            public string Name { get; }
            public string Note { get; }
        }
    }
}
