using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// A chest's contents are rolled when it is opened. The roll is a pure
/// function of the world's seed, the chest's cell and this file's
/// constants, so the same seed and cell always give the same loot.
/// </summary>
public static class IsekaiChestLoot
{
    /// <summary>
    /// Min and Max bound the count inclusively. Weight is relative to the other rows in the same
    /// table.
    /// </summary>
    public readonly struct Row
    {
        public Row(string item, int min, int max, int weight)
        {
            Item = ContentKey.Parse(item);
            Min = min;
            Max = max;
            Weight = weight;
        }

        public ContentKey Item { get; }
        public int Min { get; }
        public int Max { get; }
        public int Weight { get; }
    }

    /// <summary>Home stock: coin, food, plank, a torch.</summary>
    public static IReadOnlyList<Row> HomeTable { get; } = Array.AsReadOnly(new[]
    {
        new Row("isekai:item/copper_coin", 1, 5, 6),
        new Row("isekai:item/cooked_meat", 1, 3, 5),
        new Row("isekai:item/grilled_fish", 1, 3, 4),
        new Row("isekai:item/hen_egg", 2, 6, 5),
        new Row("isekai:item/forest_mushroom", 2, 5, 4),
        new Row("isekai:item/moonberry", 2, 6, 4),
        new Row("isekai:item/bamboo_plank", 2, 8, 5),
        new Row("built_in:item/timber/forest/plank", 2, 8, 5),
        new Row("ixdeza:item/vp/worlds/earth/items/torch/torch", 2, 6, 4),
        new Row("isekai:item/healing_salve", 1, 2, 2),
        new Row("isekai:item/spirit_herb", 1, 3, 2),
    });

    /// <summary>The floating isles' stock: richer coin, salves, ore and stone.</summary>
    public static IReadOnlyList<Row> KingdomTable { get; } = Array.AsReadOnly(new[]
    {
        new Row("isekai:item/copper_coin", 3, 12, 8),
        new Row("isekai:item/healing_salve", 1, 3, 5),
        new Row("isekai:item/iron_arrow", 4, 12, 5),
        new Row("isekai:item/cooked_meat", 1, 4, 4),
        new Row("isekai:item/grilled_fish", 1, 3, 3),
        new Row("isekai:item/spirit_herb", 1, 4, 4),
        new Row("isekai:item/spirit_stone", 1, 3, 3),
        new Row("isekai:item/spirit_ore", 1, 2, 2),
        new Row("isekai:item/shrine_stone", 1, 1, 1),
        new Row("ixdeza:item/vp/worlds/earth/items/torch/torch", 2, 6, 3),
        new Row("isekai:item/bamboo_plank", 2, 8, 3),
    });

    /// <summary>
    /// Every dimension other than the floating isles gets the home table.
    /// </summary>
    public static IReadOnlyList<Row> TableFor(ContentKey dimension)
        => dimension == BuiltInWorldPackIds.FloatingIslandsDimension ? KingdomTable : HomeTable;

    /// <summary>
    /// Each roll aims for 3 to 6 stacks inclusive, capped by the chest's slot count.
    /// </summary>
    public const int MinStacks = 3;
    public const int MaxStacks = 6;

    /// <summary>
    /// The chest's handful: distinct items, each a weighted draw, none
    /// repeated -- returned as (slot, item, count) triples, by pure rule of
    /// the seed and the chest's cell.
    /// </summary>
    public static System.Collections.Generic.List<(int Slot, ContentKey Item, int Count)> Roll(IReadOnlyList<Row> table, uint worldSeed, int x, int y, int z, int slots, int maximumStack)
    {
        var loot = new System.Collections.Generic.List<(int, ContentKey, int)>();
        // A null or empty table, or a chest with no slots, yields no loot and uses no random
        // draws.
        if (table == null || table.Count == 0 || slots <= 0) return loot;
        // Loot depends on the exact order of the draws below. Reordering or adding an rng call
        // changes what existing chests hold.
        var rng = new System.Random(Mix(worldSeed, x, y, z));
        // Next's upper bound is exclusive, so the +1 lets 6 be drawn.
        int wanted = Math.Min(slots, rng.Next(MinStacks, MaxStacks + 1));
        int totalWeight = 0;
        // Negative weights count as zero. If every weight is zero, the loop never runs and the
        // chest is empty.
        foreach (Row row in table) totalWeight += Math.Max(0, row.Weight);
        var taken = new System.Collections.Generic.HashSet<ContentKey>();
        var usedSlots = new System.Collections.Generic.HashSet<int>();
        // Duplicate draws are skipped, so attempts are capped at four per wanted stack. The result
        // can hold fewer than wanted.
        for (int attempt = 0; attempt < wanted * 4 && loot.Count < wanted && totalWeight > 0; attempt++)
        {
            int pick = rng.Next(totalWeight);
            // This is only an initial value. Because pick is below totalWeight, the walk always
            // lands on a row of positive weight.
            Row row = table[0];
            foreach (Row candidate in table)
            {
                // For example, with weights 6 and 5 and a pick of 7: 7 − 6 = 1, then 1 − 5 = −4,
                // so the second row is chosen.
                pick -= Math.Max(0, candidate.Weight);
                if (pick < 0) { row = candidate; break; }
            }
            // A repeated item still uses up one attempt.
            if (!taken.Add(row.Item)) continue;
            // For example, the egg row (2..6) with maximumStack 4 gives 2, 3 or 4, and 4 comes up
            // three times as often because 4, 5 and 6 all become 4.
            int count = Math.Min(maximumStack, row.Min >= row.Max ? row.Min : rng.Next(row.Min, row.Max + 1));
            // A maximumStack of zero or less makes every count non-positive, so nothing is added.
            if (count <= 0) continue;
            // Probes forward to the next free slot. Because wanted never exceeds slots, a free
            // slot always exists.
            int slot = rng.Next(slots);
            while (!usedSlots.Add(slot)) slot = (slot + 1) % slots;
            loot.Add((slot, row.Item, count));
        }
        return loot;
    }

    /// <summary>Mixes the seed and the chest's cell into a non-negative random seed.</summary>
    private static int Mix(uint seed, int x, int y, int z)
    {
        uint h = seed * 2654435761u;
        // These multiplications wrap in unchecked arithmetic. The cast keeps the wrapped bits.
        h ^= unchecked((uint)(x * -2048144777));
        h = (h << 13) | (h >> 19);
        h ^= unchecked((uint)(y * -1028477379));
        h = (h << 13) | (h >> 19);
        h ^= unchecked((uint)(z * 668265263));
        h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15;
        // Clearing the sign bit keeps the seed non-negative for Random.
        return (int)(h & 0x7fffffff);
    }
}
