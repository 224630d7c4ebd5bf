namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The kingdom's towns as blueprint text: for each town its title, its gate's offset from
    /// the summoning hall's arrival, whether it is carved below the ground, its blueprint (the
    /// grounds, for a town composed of parts) and its part lines ("partKey name x y z", null for a
    /// town authored whole). <see cref="Parts"/> holds the houses the towns are composed of, keyed
    /// <c>kingdom_&lt;style&gt;_&lt;building&gt;</c>.
    /// </summary>
    internal static class IsekaiKingdomTownBlueprintData
    {
        private const string Stone = IsekaiBlueprintText.Stone;
        private const string ForestPlank = "built_in:voxel/timber/forest/plank";
        private const string MaplePlank = "isekai:voxel/maple_plank";
        private const string MossPlank = "built_in:voxel/timber/moss/plank";

        public static readonly string[] Parts =
        {
            House("cloud", "house_small", 7, 6, 7, ForestPlank, Stone),
            House("cloud", "communal_hall", 13, 7, 10, ForestPlank, Stone),
            House("cloud", "workshop", 9, 6, 8, ForestPlank, Stone),
            House("maple", "house_small", 7, 6, 7, MaplePlank, MaplePlank),
            House("maple", "communal_hall", 13, 7, 10, MaplePlank, MaplePlank),
            House("mossy", "house_small", 7, 6, 7, MossPlank, MossPlank),
        };

        public static readonly (string Title, int OffsetX, int OffsetZ, bool CarvesBelowGround, string Blueprint, string Parts)[] Towns =
        {
            ("Trấn Thanh Vân", 180, 60, false, Grounds("town_thanh_van_grounds", Stone),
                "isekai:structure/kingdom_cloud_communal_hall communal_hall 14 1 28\n"
                + "isekai:structure/kingdom_cloud_house_small house_west 4 1 29\n"
                + "isekai:structure/kingdom_cloud_house_small house_east 29 1 29\n"
                + "isekai:structure/kingdom_cloud_workshop workshop 4 1 6"),
            ("Làng Hồng Phong", -170, 90, false, Grounds("village_hong_phong_grounds", MaplePlank),
                "isekai:structure/kingdom_maple_communal_hall communal_hall 14 1 28\n"
                + "isekai:structure/kingdom_maple_house_small house_west 4 1 29\n"
                + "isekai:structure/kingdom_maple_house_small house_east 29 1 29"),
            ("Xóm Suối Mây", -80, -190, false, Grounds("hamlet_suoi_may_grounds", MossPlank),
                "isekai:structure/kingdom_mossy_house_small house_west 4 1 29\n"
                + "isekai:structure/kingdom_mossy_house_small house_east 29 1 29"),
            ("Nghĩa địa U Minh", 150, -170, false, Graveyard(), null),
            ("Nhà nguyện đổ nát", -220, -60, false, Chapel(), null),
            ("Mỏ Linh Thạch", 70, 230, true, Mine(), null),
        };

        /// <summary>A town house: one room of the style's timber and stone.</summary>
        private static string House(string style, string building, int sizeX, int sizeY, int sizeZ, string plank, string wall)
            => IsekaiBlueprintText.Hut("isekai:structure/kingdom_" + style + "_" + building, sizeX, sizeY, sizeZ, plank, wall, plank).ToString();

        /// <summary>
        /// A town's grounds: a paved square with the gate (the arrival) in the middle of its south
        /// edge and a well in the middle, its elder beside it.
        /// </summary>
        private static string Grounds(string name, string paving)
        {
            var text = new IsekaiBlueprintText("isekai:structure/" + name, 40, 10, 40).Box(paving, 0, 0, 0, 39, 0, 39);
            Well(text, 20, 20);
            return text.Anchor("arrival", 20, 1, 0).Anchor(IsekaiFigures.TownWellAnchor, 20, 1, 17)
                .Anchor(IsekaiFigures.TownElderAnchor, 24, 1, 22, 3).ToString();
        }

        private static void Well(IsekaiBlueprintText text, int x, int z)
        {
            text.Box(Stone, x - 1, 1, z - 1, x + 1, 1, z - 1).Box(Stone, x - 1, 1, z + 1, x + 1, 1, z + 1)
                .Box(Stone, x - 1, 1, z, x - 1, 1, z).Box(Stone, x + 1, 1, z, x + 1, 1, z);
        }

        /// <summary>Rows of headstones on bare ground, the keeper at the entrance.</summary>
        private static string Graveyard()
        {
            var text = new IsekaiBlueprintText("isekai:structure/graveyard_u_minh", 24, 4, 24)
                .Box(MossPlank, 0, 0, 0, 23, 0, 0);
            for (int z = 6; z <= 20; z += 4)
            {
                for (int x = 3; x <= 20; x += 4)
                {
                    text.Box(Stone, x, 1, z, x, 2, z);
                }
            }

            return text.Anchor("arrival", 12, 1, 1).Anchor(IsekaiFigures.GraveKeeperAnchor, 12, 1, 3).ToString();
        }

        /// <summary>The broken walls of a stone chapel, open to the sky, the hermit at its altar.</summary>
        private static string Chapel()
        {
            return new IsekaiBlueprintText("isekai:structure/ruined_chapel", 13, 7, 17)
                .Box(Stone, 0, 0, 0, 12, 0, 16)
                .Box(Stone, 0, 1, 1, 0, 4, 16).Box(Stone, 12, 1, 1, 12, 2, 12)
                .Box(Stone, 1, 1, 16, 11, 5, 16).Box(Stone, 1, 1, 1, 4, 3, 1).Box(Stone, 8, 1, 1, 11, 1, 1)
                .Box(Stone, 5, 1, 13, 7, 1, 14)
                .Anchor("arrival", 6, 1, 0).Anchor(IsekaiFigures.ChapelHermitAnchor, 6, 1, 11, 2).ToString();
        }

        /// <summary>The mine's head: a stone collar about a shaft that is carved down into the ground.</summary>
        private static string Mine()
        {
            return new IsekaiBlueprintText("isekai:structure/mine_linh_thach", 16, 8, 16)
                .Box(Stone, 0, 5, 0, 15, 5, 5).Box(Stone, 0, 5, 6, 5, 5, 15).Box(Stone, 10, 5, 6, 15, 5, 15)
                .Box(Stone, 6, 5, 10, 9, 5, 15)
                .Anchor("arrival", 8, 6, 1).Anchor(IsekaiFigures.MineForemanAnchor, 8, 6, 4, 0).ToString();
        }
    }
}
