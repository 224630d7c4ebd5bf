using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;
// MW-BP-96 pack-owned creature drop policy, keyed by the creature's pack identity.
public static class BuiltInCreatureDrops
{
    /// <summary>One loot row of a creature (MW-BP-96).</summary>
    public readonly struct DropRow
    {
        /// <summary>
        /// No checks are made here. Chance defaults to 1.0, and quantity bounds are only used when
        /// rolled.
        /// </summary>
        public DropRow(ContentKey creatureKey, ContentKey itemKey, int minQuantity, int maxQuantity, double chance = 1.0)
        { CreatureKey = creatureKey; ItemKey = itemKey; MinQuantity = minQuantity; MaxQuantity = maxQuantity; Chance = chance; }
        public ContentKey CreatureKey { get; }
        public ContentKey ItemKey { get; }
        public int MinQuantity { get; }
        public int MaxQuantity { get; }
        public double Chance { get; }
    }

    /// <summary>
    /// A null table is treated as empty, so lookups and rolls never see null.
    /// </summary>
    public static IReadOnlyList<DropRow> Rows => BuiltInGameplayDataTables.CreatureDropRows ?? Array.Empty<DropRow>();

    /// <summary>True when the creature has an authored loot row set.</summary>
    public static bool HasRows(ContentKey creatureKey)
    {
        var rows = Rows;
        for (var i = 0; i < rows.Count; i++) if (rows[i].CreatureKey == creatureKey) return true;
        return false;
    }

    /// <summary>Rolls every row for a creature, returning (itemKey, quantity) grants with
    /// quantity &lt;= 0 dropped.</summary>
    public static IReadOnlyList<(ContentKey ItemKey, int Quantity)> ResolveDrops(ContentKey creatureKey, Random? random = null)
    {
        var grants = new List<(ContentKey, int)>();
        // A fresh Random is not seeded from game state. Pass a seeded Random for repeatable drops.
        random ??= new Random();
        var rows = Rows;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.CreatureKey != creatureKey) continue;
            // NextDouble is in [0, 1), so a chance of 1.0 or more always passes.
            if (random.NextDouble() > row.Chance) continue;
            // Next excludes its upper bound, so +1 makes the maximum inclusive: min 1 and max 3
            // yield 1 to 3. Equal bounds use no random draw, and a max below the min throws.
            var quantity = row.MinQuantity == row.MaxQuantity ? row.MinQuantity : random.Next(row.MinQuantity, row.MaxQuantity + 1);
            if (quantity > 0) grants.Add((row.ItemKey, quantity));
        }
        return grants;
    }
}
