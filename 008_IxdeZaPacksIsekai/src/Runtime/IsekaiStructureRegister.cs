/*
 * Builds a read-only catalogue of the isekai structure blueprints, pairing each with its world,
 * biome, kind label, build script, site keys and Vietnamese purpose and placement text. The list
 * is assembled once, on first use of All, Find or ForSite, by Build. Build walks village styles by
 * buildings, the three summoning structures, the citadel with its variants and parts, and then
 * kingdom towns and their houses. It reads three lookup dictionaries filled by the static
 * constructor. Find and ForSite scan that list in build order, so the earliest matching entry
 * wins.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using static IxdeZa.Packs.Isekai.Runtime.IsekaiVillageBlueprints;
using Blueprint = IxdeZa.Core.Content.WorldStructureBlueprint;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>Sổ đăng ký công trình isekai: mỗi công trình đang có,
    /// dựng ở thế giới nào, ở đâu, bằng công cụ nào và để làm gì</summary>
    public static class IsekaiStructureRegister
    {
        /// <summary>Script dựng các nhà làng</summary>
        public const string VillageTool = "Tools/WorldBuild/Build-IsekaiVillage.py";

        /// <summary>Script dựng điện triệu hồi và các di tích</summary>
        public const string SummoningTool =
            "Tools/WorldBuild/Build-IsekaiStructures.py";

        /// <summary>Script dựng hoàng thành, các biến thể và các phần của nó</summary>
        public const string CitadelTool = "Tools/WorldBuild/Build-IsekaiCitadel.py";

        /// <summary>Script dựng các thị trấn vương quốc và nhà trong đó</summary>
        public const string TownTool = "Tools/WorldBuild/Build-IsekaiKingdomTowns.py";

        /// <summary>
        /// Kind strings are compared by value in ForSite, so changing KindVillage's text changes
        /// which entries the biome filter applies to.
        /// </summary>
        public const string KindVillage = "Nhà làng Bến Giới";
        public const string KindSummoning = "Công trình triệu hồi / di tích";
        public const string KindCitadel = "Hoàng thành";

        /// <summary>THỊ TRẤN của vương quốc quanh hoàng thành: khu dân cư
        /// hoặc mỏ dưới đất, có cổng</summary>
        public const string KindTown = "Thị trấn / làng vương quốc";

        /// <summary>Ngôi nhà trong thị trấn vương quốc: mỗi nhà dựng riêng,
        /// đặt theo mặt đất dưới nó</summary>
        public const string KindTownBuilding = "Nhà trong thị trấn vương quốc";

        /// <summary>BIẾN THỂ HOÀNG THÀNH: cùng khung, cùng những người ở,
        /// khác chỗ đặt các công trình, chất liệu, tường, tháp và công trình
        /// đặc biệt; thế giới chọn một biến thể theo seed</summary>
        public const string KindCitadelVariant = "Biến thể hoàng thành";

        /// <summary>PHẦN RIÊNG của hoàng thành: tường, tháp, cổng, từng toà
        /// nhà và từng khoảng sân tách rời, để dựng theo nhiều cách khác nhau</summary>
        public const string KindCitadelPart = "Phần ghép hoàng thành";

        /// <summary>Dựng ở thế giới nhà</summary>
        public static IxdeZa.Core.Content.ContentKey HomeWorld
        {
            // Recomputed on each access from the built-in world pack ids; WorldNameOf compares
            // against this value with ==.
            get { return IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GroundDimension; }
        }

        /// <summary>Dựng ở thế giới dị giới (vương quốc trên mây)</summary>
        public static IxdeZa.Core.Content.ContentKey KingdomWorld
        {
            // Entries for the summoning structures, citadel, variants, parts, towns and town
            // houses all use this world key.
            get { return IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.FloatingIslandsDimension; }
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so the dictionaries
        /// are still null here. Lazy defers Build until All, Find or ForSite first reads Value, and
        /// by then the constructor has filled them. Calling Build directly in this initializer
        /// would hit null dictionaries. The default Lazy mode runs Build at most once even under
        /// concurrent first access.
        /// </summary>
        private static readonly Lazy<Entry[]> EntriesValue = new Lazy<Entry[]>(Build);

        /// <summary>Tên người đọc được của từng nhà làng</summary>
        private static readonly Dictionary<string, string> VillageBuildingNames;

        /// <summary>Việc của từng nhà làng</summary>
        private static readonly Dictionary<string, string> VillagePurposes;

        /// <summary>Biome của từng thị trấn, theo tên bản dựng của trấn</summary>
        private static readonly Dictionary<string, string> TownBiomes;

        /// <summary>Tên thế giới → tên người đọc được; không có thì trả mã</summary>
        public static string WorldNameOf(IxdeZa.Core.Content.ContentKey world)
        {
            // Known worlds get a fixed display name; any other valid key falls back to its raw
            // Value, and an invalid key gives "—".
            if (world == HomeWorld) return "Thế giới nhà (Bến Giới)";
            if (world == KingdomWorld) return "Vương quốc trên mây (dị giới)";
            return world.IsValid ? world.Value : "—";
        }

        /// <summary>
        /// Fills the id-to-name, id-to-purpose and town-to-biome tables that Build reads.
        /// Dictionary.Add throws on a repeated key, and an exception here makes every later use of
        /// this class fail with a TypeInitializationException.
        /// </summary>
        static IsekaiStructureRegister()
        {
            // Keys are the building ids passed to Build, compared ordinally; a building id missing
            // here makes Build fall back to the raw id as the display name.
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            m.Add("house_small", "Nhà nhỏ");
            m.Add("house_long", "Nhà dài có hiên");
            m.Add("house_tall", "Nhà hai tầng");
            m.Add("workshop", "Xưởng mộc");
            m.Add("herbalist", "Nhà hái thuốc");
            m.Add("hall", "Đình làng");
            m.Add("granary", "Kho thóc");
            m.Add("barn", "Chuồng trại");
            m.Add("market_stall", "Sạp chợ");
            m.Add("gate", "Cổng làng");
            m.Add("well", "Giếng làng");
            m.Add("player_plot", "Nền nhà của bạn");
            VillageBuildingNames = m;

            // Same keys as the name table; the town-house loop rewrites these texts by replacing
            // "làng" with "trấn".
            var p = new Dictionary<string, string>(StringComparer.Ordinal);
            p.Add("house_small", "Nhà ở của một gia đình trong làng.");
            p.Add("house_long", "Nhà ở dài có hiên, cho gia đình đông người.");
            p.Add("house_tall", "Nhà ở hai tầng của nhà khá giả trong làng.");
            p.Add("workshop", "Xưởng của thợ mộc làng.");
            p.Add("herbalist", "Nhà của người hái thuốc.");
            p.Add("hall", "Đình làng: chỗ họp chung của làng, đứng đầu trục đường chính.");
            p.Add("granary", "Kho chứa thóc của làng.");
            p.Add("barn", "Chuồng nuôi gia súc, gia cầm.");
            p.Add("market_stall", "Sạp chợ hai bên quảng trường.");
            p.Add("gate", "Cổng làng: lối vào từ đường mòn tới các làng khác.");
            p.Add("well", "Giếng nước giữa quảng trường làng.");
            p.Add("player_plot", "Nền đất dành cho người chơi tự dựng nhà.");
            VillagePurposes = p;

            // Keyed by the last path segment of a town blueprint key, as cut out in Build; a town
            // not listed here is catalogued with biome "cloud".
            var t = new Dictionary<string, string>(StringComparer.Ordinal);
            t.Add("town_thanh_van", "cloud");
            t.Add("village_hong_phong", "maple");
            t.Add("hamlet_suoi_may", "mossy");
            t.Add("graveyard_u_minh", "barren");
            t.Add("ruined_chapel", "barren");
            t.Add("mine_linh_thach", "underground");
            TownBiomes = t;
        }

        /// <summary>
        /// Maps a biome or village-style id to a Vietnamese label. A null or empty id matches no
        /// case and yields "—", while any other unknown id is returned unchanged, so callers always
        /// get a non-null string.
        /// </summary>
        public static string BiomeNameOf(string biome)
        {
            switch (biome)
            {
                case "plains": return "Đồng bằng / rừng cỏ";
                case "desert": return "Sa mạc / bãi biển";
                case "savannah": return "Xavan / cây bụi";
                case "taiga": return "Rừng thông (taiga)";
                case "snow": return "Tuyết / lãnh nguyên";
                case "swamp": return "Đầm lầy / rừng mưa / rừng trúc";
                case "cloud": return "Đảo mây (đá xám, mái chàm)";
                case "maple": return "Rừng phong đỏ";
                case "mossy": return "Núi rêu đá cổ";
                case "barren": return "Đất cằn / tàn tích";
                case "underground": return "Mỏ dưới lòng đất";
                default: return string.IsNullOrEmpty(biome) ? "—" : biome;
            }
        }

        /// <summary>Mọi công trình đang có</summary>
        public static IReadOnlyList<Entry> All
        {
            // Reading this forces Build on first access; the same cached array is returned each
            // time.
            get { return EntriesValue.Value; }
        }

        /// <summary>
        /// Linear scan comparing each entry's blueprint key; returns the first match in build
        /// order, or null when no entry has that key.
        /// </summary>
        public static Entry Find(IxdeZa.Core.Content.ContentKey structure)
        {
            foreach (var entry in EntriesValue.Value)
                if (entry.Key == structure) return entry;
            return null;
        }

        /// <summary>Công trình dựng ở một ô (null nếu ô đó không phải công trình)</summary>
        public static Entry ForSite(IxdeZa.Core.Content.ContentKey site,
            string villageStyle = "plains")
        {
            // Village entries of every style share the same site keys, because Build computes
            // sites from the building id alone. Skipping village entries whose Biome differs from
            // villageStyle makes a shared site resolve only to the chosen style. For example, with
            // villageStyle "snow" the well site returns the snow well entry. Non-village entries
            // are always checked.
            foreach (var entry in EntriesValue.Value)
            {
                if (entry.Kind == KindVillage && entry.Biome != villageStyle) continue;
                for (int i = 0; i < entry.Sites.Count; i++)
                {
                    // The citadel, its variants and its parts all list RoyalCitadelSite; the
                    // citadel entry is added first, so it is the one returned for that site.
                    if (entry.Sites[i] == site) return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// The order of additions here is the order Find and ForSite search in, and the order All
        /// exposes; moving a block changes which entry a shared site resolves to.
        /// </summary>
        private static Entry[] Build()
        {
            var list = new List<Entry>();

            // nhà làng trong thế giới nhà, ở tất cả kiểu biome
            foreach (var style in Styles)
            {
                foreach (var b in Buildings)
                {
                    string name;
                    // TryGetValue leaves name null for an unlisted id, so the entry name falls
                    // back to the raw id b.
                    VillageBuildingNames.TryGetValue(b, out name);
                    string purpose;
                    VillagePurposes.TryGetValue(b, out purpose);
                    var sites = new List<IxdeZa.Core.Content.ContentKey>(
                        HomeVillageSiteKeys(b));
                    // Name combines the display name with the style label. For example,
                    // house_small in style snow becomes "Nhà nhỏ (Tuyết / lãnh nguyên)". Placement
                    // text comes from VillagePlacement for this style and building.
                    list.Add(new Entry(IsekaiVillageBlueprints.Get(style, b),
                        (name ?? b) + " (" + BiomeNameOf(style) + ")", HomeWorld, style,
                        KindVillage, VillageTool,
                        sites, purpose ?? "", VillagePlacement(style, b)));
                }
            }

            // điện triệu hồi, ngai Ma vương và bia lạc lối trên vương quốc trên mây
            {
                // DemoSitePlace appends the arrival coordinates of the matching demo site when one
                // exists, or just the site key otherwise.
                list.Add(new Entry(IsekaiStructureBlueprints.SummoningHall,
                    "Điện Triệu Hồi", KingdomWorld, "cloud", KindSummoning,
                    SummoningTool,
                    new IxdeZa.Core.Content.ContentKey[] { IsekaiStructureBlueprints.SummoningHallSite },
                    "Nơi người chơi xuất hiện khi nhận lời triệu hồi (dấu Ánh sáng): điện có bệ thờ, vua và công chúa đón anh hùng.",
                    "Trên bệ đá giữa hoàng thành, " + DemoSitePlace(IsekaiStructureBlueprints.SummoningHallSite) + "."));
                list.Add(new Entry(IsekaiStructureBlueprints.DemonThrone,
                    "Ngai Vực Ma", KingdomWorld, "barren", KindSummoning, SummoningTool,
                    new IxdeZa.Core.Content.ContentKey[] { IsekaiStructureBlueprints.DemonThroneSite },
                    "Nơi người chơi bị kéo tới khi từ chối triệu hồi và rơi vào tay Ma vương (dấu Vực thẳm).",
                    "Lún vào đất cằn phía bắc, " + DemoSitePlace(IsekaiStructureBlueprints.DemonThroneSite) + "."));
                // This is the one summoning entry with several sites, taken from
                // LostWaystoneSites, while its placement text names the west, east and south sites
                // individually.
                list.Add(new Entry(IsekaiStructureBlueprints.LostWaystone,
                    "Bia Lạc Lối", KingdomWorld, "barren", KindSummoning, SummoningTool,
                    IsekaiStructureBlueprints.LostWaystoneSites,
                    "Bia đá nơi người bị triệu hồi hỏng rơi xuống giữa đồng hoang (dấu Lữ khách).",
                    "Ba bia lún vào đất: " + DemoSitePlace(IsekaiStructureBlueprints.LostWaystoneWestSite) + "; " + DemoSitePlace(IsekaiStructureBlueprints.LostWaystoneEastSite) + "; " + DemoSitePlace(IsekaiStructureBlueprints.LostWaystoneSouthSite) + "."));
            }
            // The variant count is embedded into the placement text when the list is built.
            list.Add(new Entry(IsekaiCitadelBlueprints.RoyalCitadel,
                "Hoàng Thành", KingdomWorld, "cloud", KindCitadel, CitadelTool,
                new IxdeZa.Core.Content.ContentKey[] { IsekaiCitadelBlueprints.RoyalCitadelSite },
                "Thành của nhà vua bao quanh Điện Triệu Hồi: tường, tháp, cổng chính và cổng đông, sân tập, thư phòng.",
                "Dựng bao quanh Điện Triệu Hồi, sân lát đá ngay dưới bệ của điện; đường tới các thị trấn đi ra từ hai cổng. Ghép từ các phần (loại \"Phần ghép hoàng thành\") theo một trong " + IsekaiCitadelBlueprints.Variants.Count + " biến thể (loại \"Biến thể hoàng thành\"), chọn theo seed của thế giới. Ở đây là biến thể của thế giới đang chơi."));

            // mỗi biến thể của hoàng thành (dựng qua ForReview)
            for (int i = 0; i < IsekaiCitadelBlueprints.Variants.Count; i++)
            {
                var variant = IsekaiCitadelBlueprints.Variants[i];
                // Each variant gets its own blueprint from ForReview(i), while every variant keeps
                // RoyalCitadelSite as its site, so ForSite never returns a variant.
                list.Add(new Entry(IsekaiCitadelBlueprints.ForReview(i),
                    "Hoàng Thành " + variant.Title, KingdomWorld, "cloud",
                    KindCitadelVariant, CitadelTool,
                    new IxdeZa.Core.Content.ContentKey[] { IsekaiCitadelBlueprints.RoyalCitadelSite },
                    "Một biến thể của hoàng thành, kiểu " + variant.Style + ", " + variant.Plan + ": cùng khung và cùng những người ở với các biến thể khác, khác ở chỗ đặt các công trình, chất liệu, tường, tháp, mái, cổng và công trình đặc biệt.",
                    "Thế giới có seed rơi vào biến thể số " + i + " (" + variant.Id + ") dựng hoàng thành này; IXDEZA_CITADEL_VARIANT=" + variant.Id + " ép dùng nó khi thử."));
            }

            // mỗi phần riêng của hoàng thành (loại "Phần ghép hoàng thành")
            {
                // Part keys are sorted ordinally by Value before use so the catalogue order does
                // not depend on dictionary enumeration order.
                var parts = IsekaiCitadelBlueprints.AllPartBlueprints();
                var keys = new List<IxdeZa.Core.Content.ContentKey>(parts.Keys);
                keys.Sort(delegate(IxdeZa.Core.Content.ContentKey a,
                    IxdeZa.Core.Content.ContentKey b) { return string.CompareOrdinal(a.Value, b.Value); });
                foreach (var key in keys)
                {
                    // tên chi tiết trong mỗi biến thể có key này
                    var used = new List<string>();
                    // For each part key every variant's parts are scanned, so the work grows with
                    // keys times variants times parts. If no variant uses a key, the text reads
                    // "Có trong: ." with nothing listed.
                    for (int v = 0; v < IsekaiCitadelBlueprints.Variants.Count; v++)
                    {
                        foreach (var part in IsekaiCitadelBlueprints.PartsOf(v))
                        {
                            if (part.Blueprint.Key == key)
                                used.Add(IsekaiCitadelBlueprints.Variants[v].Title
                                    + " (" + part.Name + ", ô " + part.X + ", " + part.Z + ")");
                        }
                    }
                    // Keeps the text after the last '/'. With no '/' LastIndexOf gives -1, so the
                    // whole Value is used.
                    string fileName = key.Value.Substring(key.Value.LastIndexOf('/') + 1);
                    list.Add(new Entry(parts[key],
                        fileName,
                        KingdomWorld, "cloud", KindCitadelPart, CitadelTool,
                        new IxdeZa.Core.Content.ContentKey[] { IsekaiCitadelBlueprints.RoyalCitadelSite },
                        "Một phần để ghép hoàng thành: tường, tháp, cổng, một toà nhà hay một khoảng sân.",
                        "Có trong: " + string.Join("; ", used) + "."));
                }
            }

            // mỗi thị trấn của vương quốc quanh hoàng thành
            foreach (var town in IsekaiKingdomTowns.Towns)
            {
                // The same last-segment cut yields the lookup key for TownBiomes.
                string fileName = town.Blueprint.Key.Value.Substring(
                    town.Blueprint.Key.Value.LastIndexOf('/') + 1);
                string biome;
                IsekaiStructureRegister.TownBiomes.TryGetValue(fileName, out biome);
                // CarvesBelowGround selects the mine purpose text, CitadelGate "road_east" selects
                // the side-gate wording, and the sentence about separate houses is added only when
                // the town has parts.
                list.Add(new Entry(town.Blueprint, town.Title,
                    KingdomWorld, biome ?? "cloud", KindTown,
                    TownTool, new IxdeZa.Core.Content.ContentKey[] { town.Site },
                    town.CarvesBelowGround
                        ? "Mỏ của vương quốc: lối xuống và các đường hầm dưới đất, nối về hoàng thành bằng đường đất."
                        : "Khu dân cư của vương quốc quanh hoàng thành, nối về hoàng thành bằng đường đất.",
                    "Cổng ở (" + town.GateX + ", " + town.GateZ + "), dựng trên chỗ đất phẳng nhất gần đó (tìm trong 96 ô); đường đất đi từ " + (town.CitadelGate == "road_east" ? "cổng phụ" : "cổng chính") + " của hoàng thành." + (town.Parts.Count > 0 ? " Ghép từ " + town.Parts.Count + " nhà riêng (loại \"Nhà trong thị trấn vương quốc\"); mỗi nhà đặt theo mặt đất dưới nó, cổng, quảng trường và chỗ người đứng giữ ở mặt nền của trấn. Ở đây là cả trấn đã ghép." : "")));
            }

            // mỗi nhà trong các thị trấn vương quốc: ghép lại mới thấy cả trấn
            var partKeys = new List<IxdeZa.Core.Content.ContentKey>(
                IsekaiKingdomTowns.PartBlueprints.Keys);
            // Sorted ordinally, as with citadel parts, to keep the order of the town-house entries
            // stable.
            partKeys.Sort(delegate(IxdeZa.Core.Content.ContentKey a,
                IxdeZa.Core.Content.ContentKey b) { return string.CompareOrdinal(a.Value, b.Value); });
            foreach (var key in partKeys)
            {
                // The last segment must be "kingdom_" followed by style, '_' and building id; the
                // first eight characters are dropped without being checked. For
                // kingdom_snow_house_small this leaves snow_house_small, giving style snow and
                // building house_small. With no '_' after the prefix, Substring throws and so does
                // Build.
                string biome = key.Value.Substring(key.Value.LastIndexOf('/') + 1)
                    .Substring("kingdom_".Length);
                string style = biome.Substring(0, biome.IndexOf('_'));
                string building = biome.Substring(style.Length + 1);
                // Town building ids that differ from the village ids are mapped (communal_hall to
                // hall, village_gate to gate, village_well to well) so the village name and
                // purpose tables can be reused.
                var building0 = building == "communal_hall" ? "hall"
                    : (building == "village_gate" ? "gate"
                    : (building == "village_well" ? "well" : building));
                string name;
                VillageBuildingNames.TryGetValue(building0, out name);
                string purpose;
                VillagePurposes.TryGetValue(building0, out purpose);
                var sites = new List<IxdeZa.Core.Content.ContentKey>();
                var used = new List<string>();
                // Each placement adds one line to used, even repeats within the same town, while
                // sites keeps each town site only once.
                foreach (var where in IsekaiKingdomTowns.PlacementsOf(key))
                {
                    if (!sites.Contains(where.Item1.Site)) sites.Add(where.Item1.Site);
                    used.Add(where.Item1.Title + " (" + where.Item2.Name + ", ô " + where.Item2.X + ", " + where.Item2.Z + " của trấn)");
                }
                // Replace changes every "làng" in the purpose to "trấn". The name falls back to
                // the unmapped building id when the tables lack it.
                list.Add(new Entry(IsekaiKingdomTowns.PartBlueprints[key],
                    (name ?? building) + " (" + BiomeNameOf(style) + ")",
                    KingdomWorld, style, KindTownBuilding, TownTool,
                    sites, (purpose ?? "").Replace("làng", "trấn"),
                    "Một nhà của " + string.Join("; ", used) + ". Dựng cùng trấn, đặt theo mặt đất dưới nó."));
            }

            // Copied to an array so the Lazy caches a fixed-size list.
            return list.ToArray();
        }

        /// <summary>
        /// Lists each spot as label (x, z) from HomeVillagePlacements, which depends only on
        /// building. The style only picks the closing sentence, where plains is the fallback style
        /// for biomes the other styles do not cover.
        /// </summary>
        private static string VillagePlacement(string style, string building)
        {
            var parts = new List<string>();
            foreach (var spot in IsekaiVillageBlueprints.HomeVillagePlacements(building))
            {
                var s = spot.Item1 + " (" + spot.Item2 + ", " + spot.Item3 + ")";
                parts.Add(s);
            }
            // The biome label is lowercased with invariant rules so it reads inside the sentence.
            string where = style == "plains" ? "Kiểu này dựng khi biome quanh làng không phải sa mạc, xavan, tuyết, rừng thông hay đầm lầy."
                : "Kiểu này dựng khi biome quanh làng là " + BiomeNameOf(style).ToLowerInvariant() + ".";
            return "Làng Bến Giới, tính từ quảng trường (x đông, z bắc): " + string.Join(", ", parts) + ". " + where;
        }

        /// <summary>
        /// Scans the demo sites for a matching key and adds its arrival X and Z. Without a match
        /// only the raw site key is returned.
        /// </summary>
        private static string DemoSitePlace(IxdeZa.Core.Content.ContentKey site)
        {
            foreach (var demo in IsekaiStructureBlueprints.DemoSites())
            {
                if (demo.Key == site)
                    return site.Value + " ở (" + demo.ArrivalX + ", " + demo.ArrivalZ + ")";
            }
            return site.Value;
        }

        /// <summary>Một dòng trong sổ: bản dựng, nơi dựng, việc nó làm</summary>
        public sealed class Entry
        {
            /// <summary>
            /// Blueprint is required and a null throws. Null sites become an empty list and null
            /// purpose or placement become "". Name, biome, kind and tool are stored exactly as
            /// passed.
            /// </summary>
            internal Entry(Blueprint blueprint, string name,
                IxdeZa.Core.Content.ContentKey world, string biome, string kind,
                string tool, IReadOnlyList<IxdeZa.Core.Content.ContentKey> sites,
                string purpose, string placement)
            {
                Blueprint = blueprint ?? throw new ArgumentNullException("blueprint");
                Name = name;
                World = world;
                Biome = biome;
                Kind = kind;
                Tool = tool;
                Sites = sites ?? Array.Empty<IxdeZa.Core.Content.ContentKey>();
                Purpose = purpose ?? "";
                Placement = placement ?? "";
            }

            public Blueprint Blueprint { get; }
            /// <summary>
            /// Derived from the blueprint on each read; Find matches on this key.
            /// </summary>
            public IxdeZa.Core.Content.ContentKey Key { get { return Blueprint.Key; } }
            public string Name { get; }
            public IxdeZa.Core.Content.ContentKey World { get; }
            /// <summary>
            /// WorldName and BiomeName are recomputed on each read from the stored key and biome
            /// through the register's lookup methods.
            /// </summary>
            public string WorldName { get { return IsekaiStructureRegister.WorldNameOf(World); } }
            public string Biome { get; }
            public string BiomeName { get { return IsekaiStructureRegister.BiomeNameOf(Biome); } }
            public string Kind { get; }
            /// <summary>Script dựng công trình</summary>
            public string Tool { get; }
            /// <summary>
            /// Site keys ForSite compares against; for village entries this list is identical
            /// across styles.
            /// </summary>
            public IReadOnlyList<IxdeZa.Core.Content.ContentKey> Sites { get; }
            public string Purpose { get; }
            /// <summary>Ghi ngắn gọn nó được dựng ở đâu trong thế giới của mình</summary>
            public string Placement { get; }
        }
    }
}
