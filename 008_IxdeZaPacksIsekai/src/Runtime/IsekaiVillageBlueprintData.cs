using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The village blueprints as text, one for each style and building: <see cref="Texts"/> is
    /// indexed [style][building], parallel to <see cref="Styles"/> and <see cref="Buildings"/>.
    /// Each style builds in its region's timber.
    /// </summary>
    internal static class IsekaiVillageBlueprintData
    {
        public static readonly string[] Styles = { "plains", "desert", "savannah", "snow", "taiga", "swamp" };

        public static readonly string[] Buildings =
        {
            "house_small", "house_long", "house_tall", "workshop", "herbalist", "hall", "granary", "barn",
            "market_stall", "gate", "well", "player_plot",
        };

        public static readonly string[][] Texts = BuildTexts();

        private static string[][] BuildTexts()
        {
            var texts = new string[Styles.Length][];
            for (int s = 0; s < Styles.Length; s++)
            {
                texts[s] = new string[Buildings.Length];
                for (int b = 0; b < Buildings.Length; b++)
                {
                    texts[s][b] = Text(Styles[s], Buildings[b]);
                }
            }

            return texts;
        }

        private static string Text(string style, string building)
        {
            string key = "isekai:structure/village/" + style + "/" + building;
            // A style builds in the timber its lamp posts are made of.
            string fence = IsekaiVillageBlueprints.LampPostVoxels(style)[0].Value;
            string wood = fence.Substring(IsekaiVillageBlueprints.TimberPrefix.Length,
                fence.Length - IsekaiVillageBlueprints.TimberPrefix.Length - "/fence".Length);
            string plank = IsekaiVillageBlueprints.TimberPrefix + wood + "/plank";
            string wall = style == "desert" ? "built_in:voxel/sandstone/block" : plank;
            string bed = "isekai:voxel/bed_" + wood + "_north";
            switch (building)
            {
                case "gate":
                    // Two posts and a lintel; the gate anchor stands under the lintel, on a sill.
                    return new IsekaiBlueprintText(key, 7, 6, 1)
                        .Box(plank, 0, 0, 0, 0, 4, 0).Box(plank, 6, 0, 0, 6, 4, 0).Box(plank, 0, 5, 0, 6, 5, 0)
                        .Box(plank, 3, 0, 0, 3, 0, 0)
                        .Anchor("gate", 3, 1, 0).ToString();
                case "well":
                    // A stone ring about an open shaft; water is drawn from its south side, standing on a step.
                    return new IsekaiBlueprintText(key, 5, 3, 5)
                        .Box(IsekaiBlueprintText.Stone, 1, 0, 1, 3, 1, 1).Box(IsekaiBlueprintText.Stone, 1, 0, 3, 3, 1, 3)
                        .Box(IsekaiBlueprintText.Stone, 1, 0, 2, 1, 1, 2).Box(IsekaiBlueprintText.Stone, 3, 0, 2, 3, 1, 2)
                        .Box(IsekaiBlueprintText.Stone, 2, 0, 0, 2, 0, 0)
                        .Anchor(IsekaiVillageBlueprints.DrawAnchor, 2, 1, 0).ToString();
                case "player_plot":
                    // Bare ground laid with planks for the player's own house, and a step where one arrives.
                    return new IsekaiBlueprintText(key, 9, 2, 10).Box(plank, 0, 0, 1, 8, 0, 9).Box(plank, 4, 0, 0, 4, 0, 0)
                        .Anchor(IsekaiVillageBlueprints.DoorAnchor, 4, 1, 0, 2).ToString();
                case "market_stall":
                    return IsekaiBlueprintText.Hut(key, 5, 5, 4, plank, plank, plank)
                        .Anchor(IsekaiVillageBlueprints.WorkAnchor, 1, 1, 2).ToString();
                case "workshop":
                    return IsekaiBlueprintText.Hut(key, 9, 6, 8, plank, wall, plank)
                        .Box(BuiltInWorldPackIds.CarpenterBenchVoxel.Value, 6, 1, 5, 6, 1, 5)
                        .Box(BuiltInWorldPackIds.ForgeVoxel.Value, 2, 1, 5, 2, 1, 5)
                        .Anchor(IsekaiVillageBlueprints.WorkAnchor, 6, 1, 4).ToString();
                case "herbalist":
                    return IsekaiBlueprintText.Hut(key, 7, 6, 7, plank, wall, plank)
                        .Box(bed, 1, 1, 5, 1, 1, 5).Box(BuiltInWorldPackIds.ApothecaryTableVoxel.Value, 5, 1, 5, 5, 1, 5)
                        .Anchor(IsekaiVillageBlueprints.BedAnchor, 1, 1, 4).Anchor(IsekaiVillageBlueprints.WorkAnchor, 5, 1, 4).ToString();
                case "hall":
                    return IsekaiBlueprintText.Hut(key, 13, 7, 10, plank, wall, plank)
                        .Anchor(IsekaiVillageBlueprints.WorkAnchor, 6, 1, 7).ToString();
                case "granary":
                    return IsekaiBlueprintText.Hut(key, 7, 6, 7, plank, wall, plank)
                        .Anchor(IsekaiVillageBlueprints.StoreAnchor, 3, 1, 4).ToString();
                case "barn":
                    return IsekaiBlueprintText.Hut(key, 11, 6, 9, plank, plank, plank)
                        .Anchor(IsekaiVillageBlueprints.WorkAnchor, 5, 1, 5).ToString();
                default:
                    // The homes: a bed against the back wall, its anchor at the bed's foot.
                    int sizeX = building == "house_long" ? 11 : building == "house_tall" ? 9 : 7;
                    int sizeY = building == "house_tall" ? 9 : 6;
                    int sizeZ = building == "house_small" ? 7 : 8;
                    return IsekaiBlueprintText.Hut(key, sizeX, sizeY, sizeZ, plank, wall, plank)
                        .Box(bed, 1, 1, sizeZ - 2, 1, 1, sizeZ - 2)
                        .Anchor(IsekaiVillageBlueprints.BedAnchor, 1, 1, sizeZ - 3).ToString();
            }
        }
    }
}
