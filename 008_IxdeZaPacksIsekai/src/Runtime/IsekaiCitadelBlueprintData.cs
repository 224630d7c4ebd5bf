namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The royal citadel as blueprint text: the frame of each variant (<see cref="Variant.Cri"/>:
    /// the paving at <see cref="IsekaiCitadelBlueprints.PavingY"/>, the curtain wall with its main
    /// gate to the south and its side gate, the ward crystal before the hall, and the anchors its
    /// people stand at), the parts each
    /// variant places (<see cref="Variant.Pt"/>: "partKey name x y z" lines), its districts
    /// (<see cref="Variant.Dis"/>: "name|keeper|minX|minZ|maxX|maxZ" lines) and where the
    /// summoning hall's box stands inside it. <see cref="Parts"/> holds the part blueprints.
    /// </summary>
    internal static class IsekaiCitadelBlueprintData
    {
        internal sealed class Variant
        {
            public Variant(string id, string title, string style, string plan, bool mirrored, int hx, int hz, string dis, string pt, string cri)
            {
                Id = id;
                Title = title;
                Style = style;
                Plan = plan;
                Mirrored = mirrored;
                Hx = hx;
                Hz = hz;
                Dis = dis;
                Pt = pt;
                Cri = cri;
            }

            public string Id { get; }
            public string Title { get; }
            public string Style { get; }
            public string Plan { get; }
            public bool Mirrored { get; }
            public int Hx { get; }
            public int Hz { get; }
            public string Dis { get; }
            public string Pt { get; }
            public string Cri { get; }
        }

        private const int Size = 96;
        private const string Stone = IsekaiBlueprintText.Stone;
        private const string Plank = "built_in:voxel/timber/forest/plank";

        /// <summary>The people of the citadel stand in a row along its north lane.</summary>
        private static readonly string[] Keepers =
        {
            "apothecary", "bath_keeper", "captain", "captain_of_guard", "carpenter", "cook", "drill", "guard_east",
            "guard_quarters", "guard_west", "innkeeper", "mage", "priest", "smith", "storekeeper", "tea_keeper",
            "troupe_leader", "ward_elder",
        };

        public static readonly string[] Parts =
        {
            new IsekaiBlueprintText("isekai:structure/citadel/tower", 4, 8, 4).Box(Stone, 0, 0, 0, 3, 7, 3).ToString(),
            IsekaiBlueprintText.Hut("isekai:structure/citadel/barracks", 9, 6, 8, Plank, Stone, Stone).ToString(),
            IsekaiBlueprintText.Hut("isekai:structure/citadel/library", 11, 6, 9, Plank, Stone, Plank).ToString(),
            new IsekaiBlueprintText("isekai:structure/citadel/training_yard", 12, 1, 12).Box(Plank, 0, 0, 0, 11, 0, 11).ToString(),
        };

        public static readonly Variant[] Variants =
        {
            new Variant("east", "Cổng Đông", "đá xám", "doanh trại phía tây, thư phòng phía đông", false, 40, 40,
                "Sân tập|captain_of_guard|10|20|21|31\nDoanh trại|captain|10|60|18|67\nThư phòng|mage|70|60|80|68\nĐiện Triệu Hồi|king|40|40|54|58",
                "isekai:structure/citadel/tower tower_sw 1 7 1\nisekai:structure/citadel/tower tower_se 91 7 1\n"
                + "isekai:structure/citadel/tower tower_nw 1 7 91\nisekai:structure/citadel/tower tower_ne 91 7 91\n"
                + "isekai:structure/citadel/training_yard training_yard 10 7 20\nisekai:structure/citadel/barracks barracks 10 7 60\n"
                + "isekai:structure/citadel/library library 70 7 60",
                Frame(false)),
            new Variant("west", "Cổng Tây", "đá xám", "thư phòng phía tây, doanh trại phía đông", true, 41, 40,
                "Sân tập|captain_of_guard|70|20|81|31\nDoanh trại|captain|72|60|80|67\nThư phòng|mage|10|60|20|68\nĐiện Triệu Hồi|king|41|40|55|58",
                "isekai:structure/citadel/tower tower_sw 1 7 1\nisekai:structure/citadel/tower tower_se 91 7 1\n"
                + "isekai:structure/citadel/tower tower_nw 1 7 91\nisekai:structure/citadel/tower tower_ne 91 7 91\n"
                + "isekai:structure/citadel/training_yard training_yard 70 7 20\nisekai:structure/citadel/barracks barracks 72 7 60\n"
                + "isekai:structure/citadel/library library 10 7 60",
                Frame(true)),
        };

        /// <summary>
        /// The frame: the paving, a curtain wall four high with the main gate in the middle of
        /// the south wall and the side gate in the east wall (the west wall when mirrored).
        /// </summary>
        private static string Frame(bool mirrored)
        {
            const int wallBottom = IsekaiCitadelBlueprints.PavingY + 1;
            const int wallTop = wallBottom + 3;
            const int gateFrom = 45;
            const int gateTo = 50;
            int sideX = mirrored ? 0 : Size - 1;
            int plainX = mirrored ? Size - 1 : 0;
            var text = new IsekaiBlueprintText("isekai:structure/royal_citadel_frame", Size, 16, Size)
                .Box(Stone, 0, IsekaiCitadelBlueprints.PavingY, 0, Size - 1, IsekaiCitadelBlueprints.PavingY, Size - 1)
                .Box(Stone, 0, wallBottom, 0, gateFrom - 1, wallTop, 0).Box(Stone, gateTo + 1, wallBottom, 0, Size - 1, wallTop, 0)
                .Box(Stone, 0, wallBottom, Size - 1, Size - 1, wallTop, Size - 1)
                .Box(Stone, plainX, wallBottom, 1, plainX, wallTop, Size - 2)
                .Box(Stone, sideX, wallBottom, 1, sideX, wallTop, gateFrom - 1).Box(Stone, sideX, wallBottom, gateTo + 1, sideX, wallTop, Size - 2)
                .Box(IsekaiStructureBlueprints.WardCrystalVoxel.Value, 47, wallBottom, 34, 47, wallBottom, 34)
                .Anchor("arrival", 47, wallBottom, 30)
                .Anchor("ward", 47, wallBottom + 1, 34)
                .Anchor(IsekaiCitadelBlueprints.GateAnchor, 47, wallBottom, 0, 2)
                .Anchor(IsekaiKingdomTowns.MainGateRoad, 47, wallBottom, 0, 2)
                .Anchor(IsekaiKingdomTowns.EastGateRoad, sideX, wallBottom, 47, mirrored ? 3 : 1);
            for (int i = 0; i < Keepers.Length; i++)
            {
                text.Anchor(Keepers[i], 10 + 4 * i, wallBottom, 80);
            }

            // The market before the hall's door: three stalls each side of the way to the gate
            // (stall_2 and stall_3 nearest the door), facing the lane south of them, and the well
            // beyond the ward crystal.
            for (int i = 0; i < 6; i++)
            {
                text.Anchor("stall_" + i, i < 3 ? 38 + 3 * i : 41 + 3 * i, wallBottom, 36);
            }

            text.Anchor(IsekaiFigures.TownWellAnchor, 47, wallBottom, 20);

            return text.ToString();
        }
    }
}
