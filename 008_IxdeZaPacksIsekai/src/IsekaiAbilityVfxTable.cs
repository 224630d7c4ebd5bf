using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Presentation vocabulary already emitted by the Isekai spell bridge.
    /// Exact durable-effect keys select ordinary Arcane/Fire/Bind effects;
    /// hybrid rites name one designed cast/travel/impact family or one pulse.
    /// Values match WorldPack.BuiltIn's typed VFX catalog rather than
    /// introducing a pack dependency from mechanics code.
    /// </summary>
    public static class IsekaiAbilityVfxTable
    {
        /// <summary>
        /// TryGet never returns this entry. It carries cast, travel and impact with no pulse.
        /// </summary>
        public static readonly Entry DefaultProjectile =
            new Entry("cast_circle", "arcane_bolt", "arcane_impact", null);

        /// <summary>
        /// A projectile row fills cast, travel and impact, and a pulse row fills only Pulse. Null
        /// means no visual for that phase. Indexer initializers overwrite, so a repeated key
        /// silently keeps its last entry.
        /// </summary>
        private static readonly Dictionary<ContentKey, Entry> Rows =
            new Dictionary<ContentKey, Entry>
            {
                [ContentKey.Parse("isekai:effect/ember_projectile")] =
                    new Entry("fire_cast", "fireball", "fire_impact", null),
                [ContentKey.Parse("isekai:effect/apply_arcane_ward")] =
                    new Entry(null, null, null, "ward_shell"),
                [ContentKey.Parse("isekai:effect/apply_frost_bind")] =
                    new Entry(null, null, null, "frost_bind"),
                [ContentKey.Parse("isekai:effect/healing_light")] =
                    new Entry(null, null, null, "heal"),
                [ContentKey.Parse("isekai:effect/apply_stone_skin")] =
                    new Entry(null, null, null, "stone_skin"),
                [ContentKey.Parse("isekai:effect/wind_step")] =
                    new Entry(null, null, null, "wind_step")
            };

        public readonly struct Entry
        {
            public string Cast { get; }
            public string Travel { get; }
            public string Impact { get; }
            public string Pulse { get; }

            public Entry(string cast, string travel, string impact, string pulse)
            {
                Cast = cast; Travel = travel; Impact = impact; Pulse = pulse;
            }
        }

        /// <summary>
        /// An unlisted key returns false and an entry whose fields are all null.
        /// </summary>
        public static bool TryGet(ContentKey effect, out Entry entry) =>
            Rows.TryGetValue(effect, out entry);
    }
}
