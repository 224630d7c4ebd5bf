using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The spawn eggs: one item per creature kind.
///
/// Each row carries the kind's own colours, shell first then spots, for its icon; the
/// atlas name is the item's path name.
/// </summary>
public static class IsekaiSpawnEggContent
{
    /// <summary>
    /// Runs from the Items initialiser, which must stay below Eggs. Static initialisers run in text
    /// order, and above it Eggs would still be null.
    /// </summary>
    private static ContentKey[] CollectItems()
    {
        var items = new ContentKey[Eggs.Count];
        for (var i = 0; i < items.Length; i += 1) { items[i] = Eggs[i].Item; }
        return items;
    }

    /// <summary>One creature kind's egg: its item, what it summons, and its atlas tile's colours.</summary>
    public readonly struct Egg
    {
        /// <summary>
        /// iconName feeds both names. Passing hare gives item isekai:item/spawn_egg_hare and icon
        /// spawn_egg_hare, so the atlas name always matches the item path.
        /// </summary>
        public Egg(string creature, string iconName, int shell, int spots)
        {
            Creature = ContentKey.Parse(creature);
            Item = ContentKey.Parse("isekai:item/spawn_egg_" + iconName);
            IconName = "spawn_egg_" + iconName;
            Shell = shell;
            Spots = spots;
        }

        public ContentKey Item { get; }
        public ContentKey Creature { get; }

        /// <summary>The atlas name and the bbmodel name.</summary>
        public string IconName { get; }

        /// <summary>The tile's base colour, 0xRRGGBB.</summary>
        public int Shell { get; }

        /// <summary>The tile's speckle colour, 0xRRGGBB.</summary>
        public int Spots { get; }
    }

    /// <summary>
    /// Shell then spots, each 0xRRGGBB with no alpha. Items follows this row order, sixteen eggs in
    /// all.
    /// </summary>
    public static IReadOnlyList<Egg> Eggs { get; } =
    [
        new("isekai:wildlife/hare", "hare", 0xB08A60, 0xEDE3D0),
        new("isekai:wildlife/snow_hare", "snow_hare", 0xF2F4F8, 0xA9B8CC),
        new("isekai:wildlife/sika_deer", "sika_deer", 0xA86A3A, 0xF3E7D2),
        new("isekai:wildlife/wild_boar", "wild_boar", 0x5A4436, 0xB59A7A),
        new("isekai:wildlife/junglefowl", "junglefowl", 0xC2452D, 0x2F6B3A),
        new("isekai:wildlife/sand_monitor", "sand_monitor", 0xC9A56A, 0x6B5536),
        new("isekai:wildlife/mountain_goat", "mountain_goat", 0xD8D2C4, 0x6E6152),
        new("isekai:wildlife/marsh_frog", "marsh_frog", 0x5E9A3E, 0x2F4D24),
        new("isekai:wildlife/carp", "carp", 0xE08A3A, 0xF4F0E6),
        new("isekai:wildlife/village_hen", "village_hen", 0xF2EEE4, 0xD6452F),
        new("isekai:monster/meadow_slime", "meadow_slime", 0x7CCB5A, 0xC8F2A8),
        new("isekai:monster/goblin_scout", "goblin_scout", 0x6E8E3A, 0x5A3E28),
        new("isekai:monster/goblin_shaman", "goblin_shaman", 0x5E7A3A, 0x8A4FC8),
        new("isekai:monster/grey_wolf", "grey_wolf", 0x8A8680, 0xF2EEE6),
        new("isekai:monster/forest_spider", "forest_spider", 0x3A2C24, 0xF08A28),
        new("isekai:monster/marsh_slime", "marsh_slime", 0x9A62B8, 0xA0D04A),
    ];

    /// <summary>Every egg item.</summary>
    public static IReadOnlyList<ContentKey> Items { get; } = CollectItems();

    /// <summary>
    /// The first item match wins. A miss leaves a default Egg with default keys, a null IconName
    /// and zero colours.
    /// </summary>
    public static bool TryGetEgg(ContentKey item, out Egg egg)
    {
        foreach (var candidate in Eggs)
        {
            if (candidate.Item != item) { continue; }
            egg = candidate;
            return true;
        }

        egg = default;
        return false;
    }
}
