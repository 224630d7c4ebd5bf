/*
 * Gives each voxel a mining durability. Three ore keys get the ore value, voxels listed by
 * tool-use catalog rows get stone durability when the row's item is the pickaxe and soil
 * durability otherwise, and any other voxel gets the default. The catalog lookup is built on first
 * use and kept in a static field.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInMiningProfile
    {
        public const int DefaultDurability = 4;
        public const int SoilDurability = 3;
        public const int StoneDurability = 8;
        public const int OreDurability = 12;
        public const int BaseDamage = 1;
        public const int SpecializedDamage = 4;
        public const double Interval = 0.4;
        public const double HandRange = 5.0;
        public const double RecoverySeconds = 10.0;

        private static readonly ContentKey CoalOreKey =
            ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxelorecoal");
        private static readonly ContentKey GemOreKey =
            ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems");

        public static int Durability(ContentKey voxel)
        {
            // The ore check comes before the table lookup, so these three keys return 12 even if a
            // catalog row also lists them.
            if (voxel == BuiltInNaturalResourceProfile.GoldOreVoxelKey ||
                voxel == CoalOreKey ||
                voxel == GemOreKey)
            {
                return OreDurability;
            }

            return RowDurability().TryGetValue(voxel, out var value)
                ? value : DefaultDurability;
        }

        private static Dictionary<ContentKey, int> _rowDurability;

        private static Dictionary<ContentKey, int> RowDurability()
        {
            // Built once on first call; later calls reuse the cached table.
            if (_rowDurability is not null)
            {
                return _rowDurability;
            }

            var table = new Dictionary<ContentKey, int>();
            foreach (var row in BuiltInToolUseCatalog.Rows)
            {
                var durability = row.ItemKey == BuiltInCraftingContent.PickaxeItemKey
                    ? StoneDurability : SoilDurability;
                var expanded = row.ExpandedVoxels();
                for (var index = 0; index < expanded.Count; index++)
                {
                    // The first row that lists a voxel decides its value, so a voxel listed first
                    // by a non-pickaxe row and then by a pickaxe row keeps 3, not 8.
                    if (!table.ContainsKey(expanded[index].Key))
                    {
                        table.Add(expanded[index].Key, durability);
                    }
                }
            }

            _rowDurability = table;
            return table;
        }
    }
}
