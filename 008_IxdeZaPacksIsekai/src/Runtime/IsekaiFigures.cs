/*
 * Assembles figure placements for the isekai pack. It starts from fixed tables of character keys
 * and their resource folders, then has one builder per place: the summoning hall, the royal
 * citadel, the kingdom's sites and the home village. Builders that recast walkers pass each list
 * through Generated, which picks a generated person kind by role and place and finds DNA using one
 * worn set shared across that list. Outfitted then fills in a usual hand item and head wear, so
 * reversing the two would outfit the original kind. The home village instead gives each figure a
 * timed day of duties built from shared coordinate constants, and speaker lookups link dialogue
 * speakers back to cast kinds.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>Casting for the isekai cast: who wears which figure, where each one stands or walks, and what each one says.</summary>
    public static class IsekaiFigures
    {
        /// <summary>The prefab every cast figure is built on.</summary>
        public const string PrefabName = "Character";

        /// <summary>Folder under <c>Resources</c> where the cast's characters live, one folder per character.</summary>
        public const string CastRoot = "IsekaiBlocky/Cast/";

        /// <summary>The home village's place id.</summary>
        public const string HomePlace = "ben_gioi";

        /// <summary>The place id of the kingdom's villages and smaller sites.</summary>
        public const string VillagePlace = "kingdom_village";

        /// <summary>The town of Thanh Vân's place id; the other sites use <see cref="VillagePlace"/>.</summary>
        public const string TownPlace = "kingdom_town";

        /// <summary>The royal capital's place id.</summary>
        public const string CapitalPlace = "capital";

        /// <summary>The well's anchor.</summary>
        public const string TownWellAnchor = "well";

        /// <summary>The elder's anchor.</summary>
        public const string TownElderAnchor = "elder";

        /// <summary>The grave keeper's anchor.</summary>
        public const string GraveKeeperAnchor = "keeper";

        /// <summary>The ruined chapel's hermit anchor.</summary>
        public const string ChapelHermitAnchor = "hermit";

        /// <summary>The mine foreman's anchor.</summary>
        public const string MineForemanAnchor = "foreman";

        /// <summary>
        /// Every character key is parsed from the "isekai:character/" prefix plus the given suffix,
        /// so "fox_hunter" becomes "isekai:character/fox_hunter".
        /// </summary>
        private static ContentKey Key(string name) => ContentKey.Parse("isekai:character/" + name);

        /// <summary>The other races' kinds.</summary>
        public static readonly ContentKey FoxHunter = Key("fox_hunter"), DruidHerbalist = Key("druid_herbalist"), AngelCleric = Key("angel_cleric"), CatfolkTavern = Key("catfolk_tavern"), HighElfScholar = Key("high_elf_scholar"),
            DemonWandererA = Key("demon_wanderer_a"), DemonWandererB = Key("demon_wanderer_b"), DemonWandererC = Key("demon_wanderer_c"), DemonWandererD = Key("demon_wanderer_d");

        /// <summary>
        /// Only IsOtherRace reads this array. A key declared in the other-races field above but
        /// left out here would make IsOtherRace return false for it.
        /// </summary>
        private static readonly ContentKey[] OtherRaces = new ContentKey[] { FoxHunter, DruidHerbalist, AngelCleric, CatfolkTavern, HighElfScholar, DemonWandererA, DemonWandererB, DemonWandererC, DemonWandererD };

        /// <summary>Whether a character belongs to one of the other races.</summary>
        public static bool IsOtherRace(ContentKey character) => Array.IndexOf(OtherRaces, character) >= 0;

        /// <summary>The cast's character kinds.</summary>
        public static readonly ContentKey King = Key("king"), Princess = Key("princess"), Herald = Key("herald"), AbyssSteward = Key("abyss_steward"),
            Farmer = Key("farmer"), FarmerWoman = Key("farmer_woman"), Elder = Key("elder"), Child = Key("child"), Smith = Key("smith"),
            Merchant = Key("merchant"), Herbalist = Key("herbalist"), Watchman = Key("watchman"), Maiden = Key("maiden");

        /// <summary>Every cast figure's kind and resources folder.</summary>
        private static readonly (ContentKey Character, string Folder)[] Characters =
        {
            (King, "King"), (Princess, "Princess"), (Herald, "Herald"), (AbyssSteward, "AbyssSteward"), (Farmer, "Farmer"),
            (FarmerWoman, "FarmerWoman"), (Elder, "Elder"), (Child, "Child"), (Smith, "Smith"), (Merchant, "Merchant"),
            (Herbalist, "Herbalist"), (Watchman, "Watchman"), (Maiden, "Maiden"), (FoxHunter, "FoxHunter"), (DruidHerbalist, "DruidHerbalist"),
            (AngelCleric, "AngelCleric"), (CatfolkTavern, "CatfolkTavern"), (HighElfScholar, "HighElfScholar"), (DemonWandererA, "DemonWandererA"),
            (DemonWandererB, "DemonWandererB"), (DemonWandererC, "DemonWandererC"), (DemonWandererD, "DemonWandererD"),
        };

        /// <summary>Every cast figure's kind.</summary>
        public static IEnumerable<ContentKey> Cast() { foreach (var (character, _) in Characters) yield return character; }

        /// <summary>The resources folder of one cast figure, or null when the kind is not in the cast.</summary>
        public static string ResourceFolder(ContentKey character)
        {
            // Scans the table in order and returns the first entry with an equal kind. Each kind
            // appears once, so King yields "IsekaiBlocky/Cast/King".
            foreach (var entry in Characters) if (entry.Character == character) return CastRoot + entry.Folder;
            // Any key not listed in Characters gives null, so a caller has to check the result
            // before loading from it.
            return null;
        }

        /// <summary>A loadout holding only the given hand item.</summary>
        private static CharacterLoadout Holding(ContentKey handItem) => new CharacterLoadout(default, default, handItem, default);

        /// <summary>A loadout holding nothing at all.</summary>
        private static readonly CharacterLoadout EmptyHanded = new CharacterLoadout(default, default, default, default);

        /// <summary>Gives a placement without a loadout of its own the usual hand item of its kind (a female farmer the farmer
        /// woman's), and one who is not a person the usual head wear of its kind when it wears none.</summary>
        private static WorldFigurePlacement Outfitted(WorldFigurePlacement placement)
        {
            // Person status is read from the incoming character before any loadout change, and it
            // decides the head-wear step below.
            bool person = IsekaiPeople.IsPerson(placement.Character);
            // The hand-item step runs only when the loadout equals CharacterLoadout.Empty. A
            // loadout already holding an item, such as the carpenter's hammer, is kept as it is.
            if (placement.Loadout == CharacterLoadout.Empty)
            {
                // The item is looked up by the kind RoleOf returns, not by the placement's own
                // character key.
                ContentKey kind = IsekaiPeople.RoleOf(placement.Character);
                // Only a person whose role is Farmer and whose DNA is female switches to
                // FarmerWoman's item. A male farmer, or a female figure who is not a person, keeps
                // Farmer's item.
                if (kind == Farmer && person && placement.Dna.Sex == CharacterSex.Female) kind = FarmerWoman;
                ContentKey handItem = IsekaiHandItems.UsualFor(kind);
                // An invalid key from UsualFor means the kind has no usual item, and the loadout
                // stays as it was.
                if (handItem.IsValid) placement = placement.WithLoadout(Holding(handItem));
            }
            // Head wear is added only to non-persons, looked up by their own character key. It
            // never replaces head wear the loadout already holds.
            if (!person)
            {
                ContentKey headWear = IsekaiHeadWear.UsualFor(placement.Character);
                if (headWear.IsValid && !placement.Loadout.HeadWear.IsValid)
                    placement = placement.WithLoadout(placement.Loadout.WithHeadWear(headWear));
            }
            return placement;
        }

        /// <summary>The role a walker fills at a place, by its kind and name, or null when it has none.</summary>
        private static string RoleName(WorldFigurePlacement placement, string place)
        {
            // The role returned here is passed with the place to IsekaiPeople.KindOf in Generated;
            // a null result leaves the walker unchanged.
            ContentKey kind = placement.Character;
            // A null name is treated as empty, so the prefix tests below fail and a nameless
            // farmer outside the capital is a "farmer".
            string name = placement.Name ?? string.Empty;
            // Farmers and farmer women are "worker" at the capital, and anywhere else when their
            // name starts with "Thợ"; otherwise they are "farmer". So the capital's storekeeper, a
            // Farmer, resolves to "worker".
            if (kind == Farmer || kind == FarmerWoman)
                return place == CapitalPlace || name.StartsWith("Thợ", StringComparison.Ordinal) ? "worker" : "farmer";
            // Only a smith whose name starts with "Thợ mỏ" is a "worker". "Thợ mỏ Cường" is a
            // worker, while "Thợ rèn trấn" and "Đốc công mỏ" stay "smith".
            if (kind == Smith) return name.StartsWith("Thợ mỏ", StringComparison.Ordinal) ? "worker" : "smith";
            if (kind == Merchant) return "merchant";
            if (kind == Herbalist) return "herbalist";
            // Watchmen get "guard" at every place; whether that place has a guard kind is up to
            // KindOf.
            if (kind == Watchman) return "guard";
            // The elder's role reuses the elder anchor's string, and Generated compares against
            // that same constant when it drops age wishes.
            if (kind == Elder) return TownElderAnchor;
            if (kind == Maiden) return "maiden";
            if (kind == Child) return "child";
            // Kinds not listed above, such as the royals, the steward and the other races, have no
            // role and are never recast.
            return null;
        }

        /// <summary>The named children and their sex.</summary>
        private static readonly (string Name, CharacterSex Sex)[] Children =
        {
            ("Bé Na", CharacterSex.Female), ("Bé Tũn", CharacterSex.Male), ("Bé Mận", CharacterSex.Female), ("Bé Sẻ", CharacterSex.Male), ("Bé Bông", CharacterSex.Female),
        };

        /// <summary>What a figure's kind and name ask for: its sex (by a child's name, its kind, its title and words in its
        /// name) and whether it is old (by its title and words in its name). Either is null when nothing says so.</summary>
        public static (CharacterSex? Sex, bool? Old) Wants(ContentKey character, string name)
        {
            // A null name is handled as empty, so every test below runs without a null check.
            name = name ?? string.Empty;
            // Split always returns at least one element, so an empty name gives an empty head that
            // matches no case.
            string head = name.Split(' ')[0];
            CharacterSex? sex = null;
            bool? old = null;
            // Only an exact whole-name match counts. The loop does not stop early, so a later
            // duplicate name would win.
            foreach (var (child, childSex) in Children) if (child == name) sex = childSex;
            // The kind overrides a child-name match. FarmerWoman, Maiden and Herbalist are female,
            // Farmer is male, and other kinds keep what came before.
            if (character == FarmerWoman || character == Maiden || character == Herbalist) sex = CharacterSex.Female;
            else if (character == Farmer) sex = CharacterSex.Male;
            // Each later step can overwrite an earlier one, so a title in the first word beats the
            // kind; a Farmer whose name began with "Bà" would come out female.
            switch (head)
            {
                case "Cô": case "Bà": case "Mợ": case "Dì": case "Chị": case "Thím": sex = CharacterSex.Female; break;
                case "Cụ": case "Chú": case "Anh": case "Ông": case "Bác": case "Đốc": case "Quan": case "Thầy": case "Công": sex = CharacterSex.Male; break;
            }
            // These word tests run after the title and override it, and Contains(string) compares
            // ordinally. For example, "Người viếng mộ" is female here whatever its kind.
            if (name.Contains("gái") || name.Contains("viếng mộ") || name.Contains("Đầu bếp")) sex = CharacterSex.Female;
            // Names starting with "Thợ" or "Lính" are made male last, overriding every earlier
            // step, so "Thợ mỏ già" is male.
            if (name.StartsWith("Thợ", StringComparison.Ordinal) || name.StartsWith("Lính", StringComparison.Ordinal)) sex = CharacterSex.Male;
            // Age is first decided by the title alone. Three titles mark old, six mark not old,
            // and any other head leaves age null.
            switch (head)
            {
                case "Ông": case "Bà": case "Cụ": old = true; break;
                case "Anh": case "Chị": case "Chú": case "Bác": case "Cô": case "Thím": old = false; break;
            }
            // The leading space means " già" or " lão" must follow another word, and a match
            // overrides a title that set old to false. For "Ông lão đánh cá", the head "Ông" sets
            // male and old, and " lão" keeps old true.
            if (name.Contains(" già") || name.Contains(" lão")) old = true;
            return (sex, old);
        }

        /// <summary>Recasts a walker as a generated person of the kind its place keeps for its role, with the sex and age its
        /// name asks for where that kind allows them. Unchanged when the place has no such kind.</summary>
        public static WorldFigurePlacement Generated(WorldFigurePlacement placement, string place, string anchor = null)
            => Generated(placement, place, anchor, null);

        /// <summary>
        /// This private overload does the recasting. The public overload passes no worn set, so
        /// each of its calls stands alone.
        /// </summary>
        private static WorldFigurePlacement Generated(WorldFigurePlacement placement, string place, string anchor, ISet<int> wornHere)
        {
            // The role comes from the original character and name, so it has to be read before the
            // character is replaced below.
            string role = RoleName(placement, place);
            // KindOf is asked only when there is a role.
            IsekaiPersonKind kind = role == null ? null : IsekaiPeople.KindOf(place, role);
            // With no generated kind for this place and role, the incoming placement is returned
            // untouched and its DNA is not changed.
            if (kind == null) return placement;
            var (sex, old) = Wants(placement.Character, placement.Name);
            // Elders and children drop any age wish, so a child is looked up without an age
            // constraint whatever its title says.
            if (role == TownElderAnchor || role == "child") old = null;
            // A sex wish the kind's pool cannot meet becomes no preference rather than being
            // passed on. For example, a female wish in a pool whose FemaleWeight is zero becomes
            // null.
            if (kind.Pool.FemaleWeight == 0 && sex == CharacterSex.Female) sex = null;
            if (kind.Pool.MaleWeight == 0 && sex == CharacterSex.Male) sex = null;
            // Only an old wish is cleared when ElderPermille is zero; a not-old wish (false) is
            // always kept.
            if (kind.Pool.ElderPermille == 0 && old == true) old = null;
            // The identity is the name (or the role when there is no name) plus "@anchor" when an
            // anchor is given. The capital's two gate guards share a name but get "…@guard_west"
            // and "…@guard_east", so Find looks them up as different people.
            string identity = (placement.Name ?? role) + (anchor == null ? string.Empty : "@" + anchor);
            // wornHere is either the set shared across one list or null from the public overload;
            // what Find does with it is up to IsekaiPeople.
            CharacterDna dna = IsekaiPeople.Find(kind, identity, sex, old, wornHere);
            // Every field is copied from the incoming placement except the character, which
            // becomes the generated kind's key, and the DNA, which comes from Find. An explicit
            // loadout therefore survives recasting.
            return new WorldFigurePlacement(kind.Key, placement.Conduct, placement.Route, placement.FacingDegrees, placement.Speaker, placement.Name, placement.Greetings, placement.Speed, placement.Pause, placement.Day, placement.Loadout, dna);
        }

        /// <summary>
        /// One worn set is created per call and shared by every walker in the list. Figures of one
        /// place are found against the same set, while separate calls start with an empty one.
        /// </summary>
        private static List<WorldFigurePlacement> Generated(IEnumerable<WorldFigurePlacement> people, string place)
        {
            var result = new List<WorldFigurePlacement>();
            var wornHere = new HashSet<int>();
            // Walkers are handled in list order, so the set Find sees for a walker holds whatever
            // Find calls for earlier walkers added to it.
            foreach (WorldFigurePlacement placement in people) result.Add(Generated(placement, place, null, wornHere));
            return result;
        }

        /// <summary>
        /// Works like the list overload, but also passes each walker's anchor on so it becomes part
        /// of the identity.
        /// </summary>
        private static List<(string Anchor, WorldFigurePlacement People)> Generated(IEnumerable<(string Anchor, WorldFigurePlacement People)> people, string place)
        {
            var result = new List<(string, WorldFigurePlacement)>();
            var wornHere = new HashSet<int>();
            foreach ((string anchor, WorldFigurePlacement placement) in people)
                result.Add((anchor, Generated(placement, place, anchor, wornHere)));
            return result;
        }

        /// <summary>
        /// Builds a new array of the same length and order; the input list is not written to.
        /// </summary>
        private static IReadOnlyList<WorldFigurePlacement> Outfitted(IReadOnlyList<WorldFigurePlacement> people)
        {
            var result = new WorldFigurePlacement[people.Count];
            for (int index = 0; index < result.Length; index++) result[index] = Outfitted(people[index]);
            return result;
        }

        /// <summary>
        /// Anchors are carried across unchanged; only the placement half of each pair is outfitted.
        /// </summary>
        private static IReadOnlyList<(string, WorldFigurePlacement)> Outfitted(IReadOnlyList<(string Anchor, WorldFigurePlacement People)> people)
        {
            var result = new (string, WorldFigurePlacement)[people.Count];
            for (int index = 0; index < result.Length; index++) result[index] = (people[index].Anchor, Outfitted(people[index].People));
            return result;
        }

        /// <summary>The summoning hall's figures by their anchors: the king, princess and herald, and the four guards at the
        /// dais and the doors.</summary>
        public static IReadOnlyList<(string Anchor, WorldFigurePlacement People)> SummoningHall()
        {
            // All four guards share one name, a single-point route, speed 1.2 and pause 3. Only
            // their anchors and lines differ, and the anchors are what keep their generated
            // identities apart.
            WorldFigurePlacement Guard(string[] greetings) => new WorldFigurePlacement(
                Watchman, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, default(ContentKey), "Cấm vệ Điện Triệu Hồi",
                greetings, 1.2f, 3f);
            // The royals go in without Generated; their kinds have no role in RoleName, so
            // recasting would leave them unchanged anyway.
            var throne = new List<(string, WorldFigurePlacement)>(SummoningHallRoyals());
            // Only the guards are recast, as capital watchmen under the "guard" role.
            throne.AddRange(Generated(new[]
            {
                ("guard_dais_west", Guard(new[] { "Không được vô lễ trước Bệ hạ.", "Cấm vệ thề giữ Điện bằng tính mạng." })),
                ("guard_dais_east", Guard(new[] { "Xin giữ khoảng cách với ngai vàng.", "Bệ hạ đã chờ người từ lâu." })),
                ("guard_door_west", Guard(new[] { "Chào mừng tới Điện Triệu Hồi.", "Giữ yên lặng trong Điện." })),
                ("guard_door_east", Guard(new[] { "Anh hùng, mời người vào.", "Không ai được mang lửa lại gần vòng triệu hồi." })),
            }, CapitalPlace));
            // Outfitting runs last, over royals and guards together, after recasting.
            return Outfitted(throne);
        }

        /// <summary>The hall's king, princess and herald, each speaking as its story speaker.</summary>
        private static (string Anchor, WorldFigurePlacement People)[] SummoningHallRoyals() => new[]
        {
            ("king", new WorldFigurePlacement(King, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, IsekaiSummoningContent.KingSpeaker, "Vua Thượng Khung", new[] { "Điện này luôn mở cửa cho người.", "Pha lê kết giới sẽ đưa người về quê nhà." }, 1.2f, 3f)),
            ("princess", new WorldFigurePlacement(Princess, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, IsekaiSummoningContent.PrincessSpeaker, "Công chúa", new[] { "Người đã quen với gió trên này chưa?", "Đừng ngại, cứ đi dạo quanh Điện." }, 1.2f, 3f)),
            ("herald", new WorldFigurePlacement(Herald, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, IsekaiSummoningContent.HeraldSpeaker, "Quan truyền lệnh", new[] { "Kính chào Anh hùng!", "Bệ hạ đang chờ người." }, 1.2f, 3f)),
        };

        /// <summary>The royal citadel on an ordinary day.</summary>
        public static IReadOnlyList<(string Anchor, WorldFigurePlacement People)> RoyalCitadel() => RoyalCitadel(false);

        /// <summary>The royal citadel's figures: its staff, the townsfolk of <see cref="IsekaiTownsfolk.Of"/> walking their laps
        /// in turn, and three walkers of the other races; dressed for the festival when asked.</summary>
        public static IReadOnlyList<(string Anchor, WorldFigurePlacement People)> RoyalCitadel(bool festival)
        {
            // The staff are recast first at the capital, where any Farmer becomes a "worker"; the
            // resulting list is then extended in place.
            var people = Generated(RoyalCitadelStaff(), CapitalPlace);
            // Six anchor-and-route pairs: two at the well, two at the gate and two at stalls.
            // Routes are lists of (X, Z) points.
            var spots = new (string Place, (float X, float Z)[] Route)[]
            {
                (TownWellAnchor, new[] { (-6f, -3f), (6f, -3f) }),
                (TownWellAnchor, new[] { (-5f, 10f), (5f, 10f), (5f, 4f) }),
                ("gate", new[] { (-12f, 18f), (12f, 18f) }),
                ("gate", new[] { (20f, 24f), (30f, 24f), (30f, 14f) }),
                ("stall_0", new[] { (0f, -3f), (-8f, -3f) }),
                ("stall_2", new[] { (0f, -3f), (8f, -3f) }),
            };
            // rotation picks the spot: walker n (from zero) takes spot n mod 6, so the seventh
            // walker reuses the first well route.
            int rotation = 0;
            foreach (IsekaiTownsfolk.Person person in IsekaiTownsfolk.Of(IsekaiTownsfolk.Region.ThuongKhung))
            {
                // The post-increment means the first walker takes spot 0.
                var spot = spots[rotation++ % spots.Length];
                // Townsfolk are added after Generated has run, so they keep their own kinds; the
                // placement Dress returns for the festival flag is what gets stored.
                people.Add((spot.Place, IsekaiTownsfolk.Dress(person, festival, new WorldFigurePlacement(
                    person.Kind, WorldFigureConduct.Passing, spot.Route, 0f, default, person.Called,
                    festival ? new[] { "Tối nay phố đèn lồng vui lắm!", "Áo mới đẹp không?" }
                             : new[] { "Chào người lạ.", "Phố Thượng Khung hôm nay đông quá." }, 1f, 3f))));
            }
            // The cleric and the other two walkers of other races are also added after recasting,
            // each given EmptyHanded explicitly.
            var faith = new[] { (5f, 4f), (5f, 10f) };
            people.Add((TownWellAnchor, new WorldFigurePlacement(AngelCleric, WorldFigureConduct.Passing, faith, 0f, default,
                "Tư tế tộc Thiên Dực", new[] { "Cầu ánh sáng soi đường cho người.", "Tộc ta xuống Thượng Khung giúp việc đền miếu đã mấy đời." },
                speed: 0.7f, pause: 6f).WithLoadout(EmptyHanded)));
            var tavern = new[] { (-8f, -3f), (0f, -3f) };
            people.Add(("stall_0", new WorldFigurePlacement(CatfolkTavern, WorldFigureConduct.Passing, tavern, 0f, default,
                "Cô chạy bàn tộc Miêu", new[] { "Meo... à không, mời khách ghé quán!", "Cá nướng hôm nay thơm lắm đó." },
                speed: 1.2f, pause: 4f).WithLoadout(EmptyHanded)));
            var wall = new[] { (12f, 18f), (-12f, 18f) };
            people.Add(("gate", new WorldFigurePlacement(HighElfScholar, WorldFigureConduct.Passing, wall, 0f, default,
                "Học giả tộc Tiên", new[] { "Ta đến Hoàng Thành để chép lại sách của tháp pháp sư.", "Người phàm sống ngắn mà viết nhiều thật." },
                speed: 0.8f, pause: 5f).WithLoadout(EmptyHanded)));
            // Outfitting covers everyone, including the townsfolk and the other races added after
            // recasting.
            return Outfitted(people);
        }

        /// <summary>The capital's staff at their anchors. Most of them stand; the drilling guard, a child by the well and the
        /// gate patrol walk their routes.</summary>
        private static IReadOnlyList<(string Anchor, WorldFigurePlacement People)> RoyalCitadelStaff()
        {
            // Stand builds a standing figure with a single (0, 0) route point, facing 0, no
            // speaker, speed 1.2 and pause 3; only the kind, name and lines vary.
            WorldFigurePlacement Stand(ContentKey who, string name, string[] greetings) => new WorldFigurePlacement(who, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, default, name, greetings, 1.2f, 3f);
            // Several entries share an anchor (the well anchor appears twice). The walking entries
            // and the two stalls with their own point or speaker use full constructors instead of
            // Stand.
            return new[]
            {
                ("guard_west", Stand(Watchman, "Lính gác cổng thành", new[] { "Hoàng Thành, xin mời vào.", "Cổng đóng khi trăng lên." })),
                ("guard_east", Stand(Watchman, "Lính gác cổng thành", new[] { "Giữ trật tự trong thành nhé.", "Có giấy thông hành chưa?" })),
                ("smith", Stand(Smith, "Thợ rèn Hoàng Thành", new[] { "Kiếm của vệ binh đều qua tay ta.", "Lò này chưa từng tắt lửa." })),
                ("carpenter", Stand(Farmer, "Thợ mộc", new[] { "Gỗ cổ thụ bền cả trăm năm.", "Cần bàn thợ mộc thì ghé xưởng." })
                    .WithLoadout(Holding(IsekaiHandItems.Hammer))),
                ("apothecary", Stand(Herbalist, "Thầy thuốc", new[] { "Thảo dược vùng trời mọc nhanh lắm.", "Bị thương thì vào đây." })),
                ("innkeeper", Stand(Maiden, "Chủ quán trọ", new[] { "Phòng trên lầu còn trống.", "Rượu mới nấu, thơm lắm!" }).WithLoadout(EmptyHanded)),
                ("storekeeper", Stand(Farmer, "Quan coi kho", new[] { "Kho lương đủ cho cả mùa đông.", "Đừng động vào bao thóc." }).WithLoadout(EmptyHanded)),
                ("captain", Stand(Watchman, "Đội trưởng vệ binh", new[] { "Doanh trại không phải chỗ chơi.", "Luyện tập xong rồi chứ?" })),
                ("captain_of_guard", Stand(Watchman, "Thống lĩnh cấm quân", new[] { "Điện Triệu Hồi ngay phía trước.", "Bệ hạ đang chờ." })),
                ("cook", Stand(FarmerWoman, "Đầu bếp ngự thiện", new[] { "Canh cho Bệ hạ phải nấu từ sáng.", "Đói thì ghé bếp." }).WithLoadout(EmptyHanded)),
                ("mage", Stand(Elder, "Pháp sư cung đình", new[] { "Kết giới của Hoàng Thành do ta giữ.", "Tháp này có năm tầng sách." })),
                ("priest", Stand(Elder, "Người giữ miếu", new[] { "Thắp hương cầu bình an nhé.", "Miếu thờ thần giữ thành." })),
                (TownWellAnchor, Stand(Maiden, "Cô gái bên giếng", new[] { "Giếng này chưa bao giờ cạn.", "Chào người lạ!" })),
                ("stall_0", Stand(Merchant, "Người bán thuốc", new[] { "Cao dán, thuốc bổ đây!" })),
                ("stall_1", Stand(FarmerWoman, "Người bán rau", new[] { "Rau sáng nay hái trong vườn." })),
                ("stall_2", new WorldFigurePlacement(Merchant, WorldFigureConduct.Stand, new[] { (0.5f, 3f) }, 0f, default, "Quan coi chợ", new[] { "Chợ Hoàng Thành do ta trông coi.", "Mua bán phải sòng phẳng." }, 1.2f, 3f)),
                ("ward_elder", Stand(Elder, "Trưởng phường", new[] { "Khu dân cư do ta trông nom.", "Nhà nào cũng có giường ấm." })),
                ("bath_keeper", Stand(Maiden, "Chủ nhà tắm", new[] { "Nước ấm vừa thay xong.", "Tắm xong ra trà quán ngồi nhé." })),
                ("troupe_leader", Stand(Merchant, "Trưởng gánh hát", new[] { "Tối nay diễn tích Anh hùng giáng thế!", "Mời ngồi ghế đầu." })),
                ("tea_keeper", Stand(FarmerWoman, "Chủ trà quán", new[] { "Trà sen hồ này thơm lắm.", "Ngồi đình giữa hồ cho mát." }).WithLoadout(EmptyHanded)),
                ("guard_quarters", Stand(Watchman, "Cấm vệ trực đêm", new[] { "Ca trực đêm ngủ ở đây." })),
                ("stall_3", Stand(Merchant, "Người bán vải", new[] { "Vải đỏ may áo cưới đẹp lắm." })),
                ("stall_4", new WorldFigurePlacement(Maiden, WorldFigureConduct.Stand, new[] { (0f, 0f) }, 0f, IsekaiAdventurerGuild.ReceptionistSpeaker, "Lễ tân Hội Mạo Hiểm Giả", new[] { "Hội Mạo Hiểm Giả xin chào!", "Có ủy thác mới trên bảng đấy." }, 1.2f, 3f).WithLoadout(EmptyHanded)),
                ("stall_5", Stand(FarmerWoman, "Người bán gạch ngói", new[] { "Ngói này lợp mái không dột." }).WithLoadout(EmptyHanded)),
                ("drill", new WorldFigurePlacement(Watchman, WorldFigureConduct.Passing, new[] { (0f, 0f), (-10f, 0f), (-10f, 10f), (14f, 10f), (14f, 0f) }, 0f, default,
                    "Vệ binh tập luyện", new[] { "Một, hai! Một, hai!" }, 1.6f, 2f)),
                (TownWellAnchor, new WorldFigurePlacement(Child, WorldFigureConduct.Passing, new[] { (-4f, 0f), (4f, 0f), (4f, 8f), (-4f, 8f) }, 0f, default,
                    "Bé Bông", new[] { "Thành to quá trời!", "Hi hi!" }, 2.2f, 0.8f)),
                ("gate", new WorldFigurePlacement(Watchman, WorldFigureConduct.Passing, new[] { (0f, 21f), (-40f, 21f), (0f, 21f), (40f, 21f) }, 0f, default,
                    "Lính tuần tra", new[] { "Tuần tra là việc của ta.", "Trong thành bình yên." }, 1.1f, 4f)),
            };
        }

        /// <summary>
        /// KingdomTown compares its site argument against these keys; a site equal to none of them
        /// gives an empty result.
        /// </summary>
        private static readonly ContentKey ThanhVan = ContentKey.Parse("isekai:site/town_thanh_van"),
            HongPhong = ContentKey.Parse("isekai:site/village_hong_phong"),
            SuoiMay = ContentKey.Parse("isekai:site/hamlet_suoi_may"),
            UMinh = ContentKey.Parse("isekai:site/graveyard_u_minh"),
            RuinedChapel = ContentKey.Parse("isekai:site/ruined_chapel"),
            LinhThach = ContentKey.Parse("isekai:site/mine_linh_thach");

        /// <summary>The figures of a kingdom town or smaller site by their anchors: a gate watch where the site has one, the
        /// folk around its well and its elder, the keepers of the graveyard, the chapel and the mine, and for the town and
        /// the village one townsfolk walker.</summary>
        public static IReadOnlyList<(string Anchor, WorldFigurePlacement People)> KingdomTown(ContentKey site, bool festival)
        {
            // The local helpers fix shared values. Standers use speed 1.2 and pause 3, walkers
            // face 0 and pause 2.5, and every gate watch is a Watchman at the "arrival" anchor at
            // (2.5, 2) facing 180.
            WorldFigurePlacement Stand(ContentKey who, (float X, float Z) at, float facing, string name, string[] lines)
                => new WorldFigurePlacement(who, WorldFigureConduct.Stand, new[] { at }, facing, default, name, lines, 1.2f, 3f);
            WorldFigurePlacement Walk(ContentKey who, (float X, float Z)[] route, float speed, string name, string[] lines)
                => new WorldFigurePlacement(who, WorldFigureConduct.Passing, route, 0f, default, name, lines, speed, 2.5f);
            (string, WorldFigurePlacement) GateWatch(string name, string[] lines)
                => ("arrival", Stand(Watchman, (2.5f, 2f), 180f, name, lines));
            (float X, float Z)[] RoundWell(float r) => new[] { (-r, -r), (r, -r), (r, r), (-r, r) };
            // Figures are gathered unrecast here; recasting and outfitting happen once at the end.
            var people = new List<(string, WorldFigurePlacement)>();
            // The branches compare by ContentKey equality, and at most one of them runs.
            if (site == ThanhVan)
            {
                people.Add(GateWatch("Lính gác Trấn Thanh Vân", new[] { "Trấn Thanh Vân xin chào.", "Đường lên Hoàng Thành đi lối này." }));
                people.Add((TownWellAnchor, Stand(Merchant, (5f, -3f), 0f, "Chủ hàng chợ trấn", new[] { "Hàng từ Hoàng Thành mới về!", "Mua gì cứ hỏi." })));
                people.Add((TownWellAnchor, Stand(Smith, (-9f, 5f), 0f, "Thợ rèn trấn", new[] { "Lò rèn đỏ lửa từ sáng.", "Móng ngựa, lưỡi cày đều có." })));
                // RoundWell(5) gives the square (-5, -5), (5, -5), (5, 5), (-5, 5), which the
                // walker follows.
                people.Add((TownWellAnchor, Walk(Herbalist, RoundWell(5f), 0.9f, "Cô hái thuốc",
                    new[] { "Thảo dược trên mây thơm lắm." })));
                // This child's name is in the Children table, so Wants asks for male; the child
                // role then drops any age wish.
                people.Add((TownWellAnchor, Walk(Child, new[] { (-6f, 7f), (6f, 7f), (6f, 12f) }, 2f, "Bé Tũn", new[] { "Hi hi!", "Anh từ đâu tới vậy?" })));
                people.Add((TownElderAnchor, Stand(Elder, (0f, -1.5f), 0f, "Trưởng trấn", new[] { "Trấn này dân hiền lắm.", "Ở lại uống chén trà đã." })));
                // Index 0 here and index 1 for the village pick different townsfolk when the
                // region has at least two.
                AddTownsfolk(people, TownWellAnchor, new[] { (-8f, -6f), (8f, -6f) }, 0, festival);
            }
            else if (site == HongPhong)
            {
                // Like every gate watch this is a Watchman, so it is recast under the "guard" role
                // with the village place.
                people.Add(GateWatch("Người gác làng Hồng Phong", new[] { "Làng Hồng Phong đây.", "Mùa này lá phong đỏ rực." }));
                people.Add((TownWellAnchor, Stand(Merchant, (5f, -3f), 0f, "Người bán hàng xén", new[] { "Kim chỉ, vải vóc đây!" })));
                people.Add((TownWellAnchor, Walk(Farmer, new[] { (-10f, -4f), (-10f, 10f), (-4f, 10f) }, 1.1f, "Bác nông dân", new[] { "Lúa trên mây chín sớm." })));
                // The bucket loadout is set before recasting and carried through it, so Outfitted
                // does not replace it with a usual hand item.
                people.Add((TownWellAnchor, Stand(FarmerWoman, (-5f, 3f), 90f, "Chị gánh nước", new[] { "Nước giếng làng mát lắm." }).WithLoadout(Holding(IsekaiHandItems.Bucket))));
                people.Add((TownWellAnchor, Walk(Child, new[] { (4f, 6f), (10f, 6f), (10f, 0f) }, 2.1f, "Bé Mận", new[] { "Đuổi bắt không?" })));
                // The "Cụ" title asks for old, but the elder role drops age wishes before Find is
                // called.
                people.Add((TownElderAnchor, Stand(Elder, (0f, -1.5f), 0f, "Cụ già làng", new[] { "Làng này có từ đời ông cố." })));
                AddTownsfolk(people, TownWellAnchor, new[] { (6f, -8f), (-6f, -8f) }, 1, festival);
            }
            else if (site == SuoiMay)
            {
                people.Add(GateWatch("Người canh xóm", new[] { "Xóm Suối Mây nhỏ thôi.", "Suối ở phía sau xóm." }));
                // Wants reads this name as male (from the kind and the "Ông" title) and old (from
                // the title and " lão").
                people.Add((TownWellAnchor, Walk(Farmer, new[] { (-6f, -4f), (-6f, 8f) }, 1f, "Ông lão đánh cá", new[] { "Cá suối mây ngon lắm." }).WithLoadout(EmptyHanded)));
                people.Add((TownWellAnchor, Stand(Herbalist, (4f, -3f), 270f, "Bà lang", new[] { "Ai đau ốm cứ ghé ta." })));
                people.Add((TownWellAnchor, Walk(Child, RoundWell(4f), 2f, "Bé Sẻ", new[] { "Hi hi!" })));
            }
            else if (site == UMinh)
            {
                // The graveyard and the chapel have no gate watch; their figures sit at their own
                // keeper anchors.
                people.Add((GraveKeeperAnchor, Stand(Elder, (0f, 0f), 0f, "Người giữ mộ", new[] { "Đi khẽ thôi, người đã khuất đang ngủ." })));
                people.Add((GraveKeeperAnchor, Stand(FarmerWoman, (4f, 5f), 0f, "Người viếng mộ", new[] { "Hôm nay là giỗ chồng tôi..." }).WithLoadout(EmptyHanded)));
            }
            else if (site == RuinedChapel)
            {
                people.Add((ChapelHermitAnchor, Stand(Elder, (0f, 0f), 0f, "Ẩn sĩ", new[] { "Nơi này từng có chuông ngân." })));
                people.Add((ChapelHermitAnchor, Stand(Maiden, (3f, -4f), 0f, "Người hành hương", new[] { "Tôi đi tìm dấu xưa của đền." }).WithLoadout(EmptyHanded)));
            }
            else if (site == LinhThach)
            {
                people.Add(GateWatch("Lính canh mỏ", new[] { "Mỏ Linh Thạch, người lạ cẩn thận.", "Đá linh thạch phát sáng trong tối." }));
                // "Đốc công mỏ" does not start with "Thợ mỏ", so RoleName keeps this Smith a
                // "smith", while its "Đốc" title makes Wants ask for male.
                people.Add((MineForemanAnchor, Stand(Smith, (0f, 0f), 0f, "Đốc công mỏ", new[] { "Linh thạch phải đào bằng cuốc sắt tốt.", "Ca sáng vừa xuống hầm." })));
                // This Smith's name starts with "Thợ mỏ", so it is recast under the "worker" role,
                // like the two Farmer miners below.
                people.Add((MineForemanAnchor, Walk(Smith, new[] { (-4f, 2f), (-4f, 8f) }, 1f, "Thợ mỏ Cường", new[] { "Hầm sâu lắm, coi chừng." })));
                people.Add((MineForemanAnchor, Walk(Farmer, new[] { (3f, 4f), (-2f, 4f) }, 0.9f, "Thợ mỏ Lực", new[] { "Đẩy xe quặng mỏi cả tay." })));
                // Traced through the code: a Farmer whose name starts with "Thợ" gets the "worker"
                // role and is male, and " già" sets old true, which survives unless the worker
                // pool's ElderPermille is zero.
                people.Add((MineForemanAnchor, Stand(Farmer, (-6f, -1f), 90f, "Thợ mỏ già", new[] { "Ta đào ở đây ba mươi năm rồi." })));
            }
            // Recasting happens here, after the townsfolk walker was added, so unlike at the
            // citadel that walker is recast too when its kind has a role. Thanh Vân uses the town
            // place and every other site the village place.
            return Outfitted(Generated(people, site == ThanhVan ? TownPlace : VillagePlace));
        }

        private static void AddTownsfolk(List<(string, WorldFigurePlacement)> people, string anchor, (float X, float Z)[] route, int index, bool festival)
        {
            // The walker list is rebuilt on each call from the same region the citadel uses.
            var walkers = new List<IsekaiTownsfolk.Person>(IsekaiTownsfolk.Of(IsekaiTownsfolk.Region.ThuongKhung));
            // With no townsfolk in the region, nothing is added.
            if (walkers.Count == 0) return;
            // The index wraps, so with a single walker both sites get the same one.
            IsekaiTownsfolk.Person walker = walkers[index % walkers.Count];
            people.Add((anchor, IsekaiTownsfolk.Dress(walker, festival, new WorldFigurePlacement(
                walker.Kind, WorldFigureConduct.Passing, route, 0f, default, walker.Called,
                festival ? new[] { "Tối nay trấn có hội đèn!", "Áo hội đẹp không?" }
                         : new[] { "Chào người lạ.", "Từ Hoàng Thành xuống chơi à?" }, 1f, 3f))));
        }

        /// <summary>The abyss ruler's steward, who waits at the throne room's entrance.</summary>
        public static WorldFigurePlacement ThroneSteward() => Outfitted(
            new WorldFigurePlacement(AbyssSteward, WorldFigureConduct.Stand, new[] { (2.5f, -2f) }, 180f, IsekaiSummoningContent.StewardSpeaker, "Quản gia Vực Ma", new[] { "Ngai vẫn chờ ngài, thưa Ma Vương." }, 1.2f, 3f));

        /// <summary>The cast kind speaking a given dialogue speaker, or default when the speaker is not one of the cast.</summary>
        public static ContentKey ForSpeaker(ContentKey speaker)
        {
            // Only the four summoning-content speakers map to kinds; each check returns at once,
            // so their order does not matter.
            if (speaker == IsekaiSummoningContent.KingSpeaker) return King;
            if (speaker == IsekaiSummoningContent.PrincessSpeaker) return Princess;
            if (speaker == IsekaiSummoningContent.HeraldSpeaker) return Herald;
            if (speaker == IsekaiSummoningContent.StewardSpeaker) return AbyssSteward;
            // IsStoryCast treats any valid result from this method as a match.
            return default;
        }

        /// <summary>Whether a dialogue speaker is one of the story's cast: the summoning hall's royals and steward, the opening
        /// village's folk, or the demon route's folk.</summary>
        public static bool IsStoryCast(ContentKey speaker)
        {
            // An invalid speaker is rejected before any comparison.
            if (!speaker.IsValid) return false;
            // Speakers that ForSpeaker maps count as cast; any other speaker is compared with the
            // opening scene's speakers and the demon route's folk speaker.
            if (ForSpeaker(speaker).IsValid) return true;
            return speaker == IsekaiOpeningContent.SisterSpeaker
                || speaker == IsekaiOpeningContent.MotherSpeaker
                || speaker == IsekaiOpeningContent.FriendSpeaker
                || speaker == IsekaiOpeningContent.MerchantSpeaker
                || speaker == IsekaiOpeningContent.HerbalistSpeaker
                || speaker == IsekaiOpeningContent.ElderSpeaker
                || speaker == IsekaiDemonRoute.FolkSpeaker;
        }

        /// <summary>
        /// Collects the distinct story-cast speakers of a scene in the order they first speak. A
        /// null scene gives an empty list, and Contains keeps duplicates out with a linear search.
        /// </summary>
        public static List<ContentKey> StoryCastOf(WorldDialogueSequence scene)
        {
            var result = new List<ContentKey>();
            if (scene == null) return result;
            foreach (WorldDialogueLine line in scene.Lines) if (IsStoryCast(line.Speaker) && !result.Contains(line.Speaker)) result.Add(line.Speaker);
            return result;
        }

        /// <summary>Whether a cell lies within the well column around the origin.</summary>
        public static bool IsWellColumn(int x, int z) => x >= -3 && x <= 3 && z >= -3 && z <= 3;

        /// <summary>The home village's figures on an ordinary day.</summary>
        public static IReadOnlyList<WorldFigurePlacement> HomeVillage() => HomeVillage(false);

        /// <summary>The home village's figures: the story cast, the other races and the townsfolk of
        /// <see cref="IsekaiTownsfolk.Of"/>, dressed for the festival when asked.</summary>
        public static IReadOnlyList<WorldFigurePlacement> HomeVillage(bool festival)
        {
            // The story cast comes first, then the other races, then the townsfolk. Each cast day
            // is a fixed list of duties at the named spots, ending with a Home duty at a door.
            // This list is only outfitted, never passed through Generated.
            var people = new List<WorldFigurePlacement>(HomeVillageCast());
            people.AddRange(HomeVillageOtherRaces());
            // Each townsfolk walker spends the morning at the middle of one of six lanes, taken in turn.
            var lanes = new[] { ((10.5f, -24.5f), (30.5f, -24.5f)), ((-10.5f, -24.5f), (-30.5f, -24.5f)),
                ((-10.5f, 4.5f), (-30.5f, 4.5f)), ((10.5f, 4.5f), (30.5f, 4.5f)),
                ((-20.5f, -48.5f), (-36.5f, -48.5f)), ((20.5f, -48.5f), (36.5f, -48.5f)) };
            // rotation counts walkers from zero and drives the lane choice, the day's hours, the
            // door and the speed.
            int rotation = 0;
            foreach (IsekaiTownsfolk.Person person in IsekaiTownsfolk.Of(IsekaiTownsfolk.Region.BenGioi))
            {
                // Walker n takes lane n mod 6, so the seventh walker (rotation 6) shares the first
                // lane.
                var lane = lanes[rotation % lanes.Length];
                // X is the midpoint of the lane's two ends and Z is the first end's Z, which both
                // ends share. Lane 0 gives ((10.5 + 30.5) / 2, -24.5) = (20.5, -24.5).
                var at = ((lane.Item1.Item1 + lane.Item2.Item1) * 0.5f, lane.Item1.Item2);
                // In TownsfolkDay the morning duty starts at 6.5 plus 0.5 per (index mod 3), and
                // the evening one is at the square for even indexes and at its east side for odd
                // ones. Home time is 21.5 plus 0.25 per (index mod 3), at Doors[(5 × index + 3)
                // mod 12]: walker 0 gets the family door, walker 1 the ninth door and walker 2 the
                // second. Speed is 0.9 plus 0.05 per walker, so rotation 4 moves at 1.1.
                people.Add(IsekaiTownsfolk.Dress(person, festival, WorldFigurePlacement.WithDay(person.Kind, TownsfolkDay(rotation, at, festival), person.Called,
                    festival ? new[] { "Tối nay làng mở hội!", "Áo này để dành mặc ngày hội đó." } : new[] { "Chào cháu!", "Làng mình đông vui ghê." },
                    0.9f + 0.05f * rotation)));
                // Incremented after the placement is built, so the first walker uses index 0
                // throughout.
                rotation++;
            }
            // ToArray lets the list go to the IReadOnlyList overload of Outfitted.
            return Outfitted(people.ToArray());
        }

        /// <summary>
        /// Door turns a door's block coordinate into a standing spot shifted 0.5 in X and back 1.5
        /// in Z, so Door(-24, 6) is (-23.5, 4.5).
        /// </summary>
        private static (float X, float Z) Door(int doorX, int doorZ) => (doorX + 0.5f, doorZ - 1.5f);

        /// <summary>
        /// D unpacks the (X, Z) pair for WorldFigureDuty; when lines are omitted, as in the Home
        /// duties, the params array is empty.
        /// </summary>
        private static WorldFigureDuty D(float hour, (float X, float Z) at, WorldFigureTask task, float facing = 0f, params string[] lines)
            => new WorldFigureDuty(hour, at.X, at.Z, task, facing, lines);

        /// <summary>The home village's doors the townsfolk walk home to.</summary>
        private static readonly (float X, float Z)[] Doors =
        {
            Door(-26, 32), Door(26, 32), Door(-48, 32), Door(-24, 6), Door(-46, 6), Door(44, 6),
            Door(68, 6), Door(-46, -22), Door(46, -22), Door(-68, -22), Door(-22, -46), Door(22, -46),
        };

        /// <summary>
        /// Fixed spots shared by the duty lists, all on half-unit coordinates like those Door
        /// produces.
        /// </summary>
        private static readonly (float X, float Z) RiceWest = (-17.5f, -62.5f);
        private static readonly (float X, float Z) RiceEast = (17.5f, -62.5f);
        private static readonly (float X, float Z) GreensWest = (-23.5f, -55.5f);
        private static readonly (float X, float Z) MaizeWest = (-9.5f, -55.5f);
        private static readonly (float X, float Z) MaizeEast = (23.5f, -55.5f);
        /// <summary>
        /// The forge, market, herb row, granary and well spots also key WorkBuildings, so moving
        /// one also moves the matching work post.
        /// </summary>
        private static readonly (float X, float Z) Forge = (22.5f, -24.5f);
        private static readonly (float X, float Z) MarketWest = (-10.5f, -15.5f);
        private static readonly (float X, float Z) MarketEast = (11.5f, -15.5f);
        private static readonly (float X, float Z) Well = (2.5f, -5.5f);
        private static readonly (float X, float Z) HallSteps = (0.5f, 11.5f);
        private static readonly (float X, float Z) Square = (-3.5f, 4.5f);
        private static readonly (float X, float Z) SquareEast = (5.5f, -1.5f);
        private static readonly (float X, float Z) Yard = (-8.5f, 2.5f);
        private static readonly (float X, float Z) HerbRow = (31.5f, 3.5f);
        private static readonly (float X, float Z) Granary = (46.5f, -47.5f);
        private static readonly (float X, float Z) Gate = (1.5f, -63.5f);
        private static readonly (float X, float Z) GateRest = (1.5f, -60.5f);
        /// <summary>
        /// WorkBuildings is declared after these fields and reads them during static
        /// initialization. Declaring it above them would capture (0, 0) tuples.
        /// </summary>
        private static readonly (float X, float Z) FieldWay = (-0.5f, -66.5f);

        /// <summary>The home village's work posts: the building each belongs to, the station worked there (if any) and the
        /// facing it sets (if any).</summary>
        private static readonly ((float X, float Z) At, string Building, string Station, float? Facing)[] WorkBuildings =
        {
            (Forge, "workshop", "isekai:voxel/forge", null),
            (MarketWest, "market_west", null, null),
            (MarketEast, "market_east", null, null),
            (HerbRow, "herbalist", null, 180f),
            (Granary, "granary", null, null),
            (Well, "well", null, null),
        };

        /// <summary>The work building at a home village post, with its station and facing; false when the post is none.</summary>
        public static bool TryGetWorkBuilding(float x, float z, out string building, out ContentKey station, out float? facing)
        {
            // The outputs are reset first, so a false return leaves them as null, default and
            // null.
            building = null;
            station = default;
            facing = null;
            foreach (var post in WorkBuildings)
            {
                // Each axis must be within 0.01 of the post, so (22.5, -24.5) matches the forge
                // while (22.6, -24.5) matches nothing.
                if (Math.Abs(post.At.X - x) > 0.01f || Math.Abs(post.At.Z - z) > 0.01f) continue;
                building = post.Building;
                facing = post.Facing;
                // Only posts with a station string parse one; the rest give default. In the table
                // only the forge has a station.
                station = post.Station == null ? default : ContentKey.Parse(post.Station);
                // The first matching post wins; the posts lie far apart, so at most one can fall
                // within the tolerance.
                return true;
            }
            return false;
        }

        /// <summary>The door of the player's family home.</summary>
        public static (float X, float Z) FamilyDoor => Door(-24, 6);

        /// <summary>The story figures' days around the home village.</summary>
        private static IReadOnlyList<WorldFigurePlacement> HomeVillageCast() => new[]
        {
            // The two farmers split the rice between them: this one the west field, the other the east.
            WorldFigurePlacement.WithDay(Farmer, new[]
            {
                D(5.5f, RiceWest, WorldFigureTask.Field, 180f, new[] { "Đang cấy lúa, cháu đứng xa kẻo lấm.", "Lúa chín bác gặt, gặt xong cấy lại ngay." }),
                D(11f, Square, WorldFigureTask.Rest, 180f, new[] { "Trưa rồi, nghỉ tay chút đã.", "Trời này mà ra đồng thì mát." }),
                D(13f, RiceWest, WorldFigureTask.Field, 180f, new[] { "Chiều làm nốt mấy luống." }),
                D(17.5f, Square, WorldFigureTask.Idle, 0f, new[] { "Hết việc rồi, ra đình hóng gió." }),
                D(20.5f, Door(-22, -46), WorldFigureTask.Home),
            }, "Bác Tư", new[] { "Khỏe lại rồi hả cháu? Hôm trước sốt li bì, cả xóm lo.", "Ruộng năm nay tốt lắm." }, 1.1f),
            WorldFigurePlacement.WithDay(FarmerWoman, new[]
            {
                D(6f, GreensWest, WorldFigureTask.Tend, 180f, new[] { "Rau sáng nay non lắm.", "Nhổ cỏ cho luống rau đây." }),
                D(9.5f, MarketWest, WorldFigureTask.Serve, 90f, new[] { "Rau tươi đây, mua giúp cô bó rau!", "Chiều nay có chợ đó." }),
                D(14f, GreensWest, WorldFigureTask.Tend, 180f, new[] { "Tưới nốt luống này rồi về." }),
                D(17.5f, SquareEast, WorldFigureTask.Idle, 0f, new[] { "Đi đâu đó cháu?" }),
                D(20f, Door(-24, 6), WorldFigureTask.Home),
            }, "Mẹ", new[] { "Con dậy rồi à? Ra đồng với Mai đi, lúa chín cả rồi.", "Nhớ ăn gì rồi hẵng làm nghe con." },
                1f, speaker: IsekaiOpeningContent.MotherSpeaker),
            WorldFigurePlacement.WithDay(Elder, new[]
            {
                D(7f, HallSteps, WorldFigureTask.Rest, 180f, new[] { "Làng mình yên ổn là quý.", "Già ngồi đây trông làng." }),
                D(10.5f, Square, WorldFigureTask.Idle, 0f, new[] { "Đi vài vòng cho khỏe chân." }),
                D(14f, HallSteps, WorldFigureTask.Rest, 180f, new[] { "Già này nhớ ngày còn đi rừng." }),
                D(18f, Well, WorldFigureTask.Serve, 0f, new[] { "Tối nay làng mở hội đấy." }),
                D(20f, Door(-26, 32), WorldFigureTask.Home),
            }, "Cụ Trưởng làng", new[] { "Cháu khỏi bệnh rồi. Trời thương nhà cháu.", "Làng mình yên ổn là quý." },
                speed: 0.55f, speaker: IsekaiOpeningContent.ElderSpeaker),
            WorldFigurePlacement.WithDay(Child, new[]
            {
                D(6.5f, Door(-24, 6), WorldFigureTask.Serve, 0f, new[] { "Anh Hai dậy rồi hả?", "Ra đồng đi anh Hai!" }),
                D(9f, Square, WorldFigureTask.Idle, 0f, new[] { "Anh Hai chơi đuổi bắt không?", "Hi hi!" }),
                D(11.5f, Yard, WorldFigureTask.Idle, 0f, new[] { "Con gà mái kia đẻ trứng rồi đó!" }),
                D(15f, SquareEast, WorldFigureTask.Idle, 0f, new[] { "Hi hi! Bắt được anh rồi!" }),
                D(19.5f, Door(-24, 6), WorldFigureTask.Home),
            }, "Bé Na", new[] { "Anh Hai ơi!", "Hi hi!" }, 2.2f, speaker: IsekaiOpeningContent.SisterSpeaker),
            WorldFigurePlacement.WithDay(Smith, new[]
            {
                D(6f, Forge, WorldFigureTask.Field, 0f, new[] { "Cần rèn gì cứ ghé lò.", "Sắt tốt phải đập lâu." }),
                D(12f, Square, WorldFigureTask.Rest, 180f, new[] { "Nghỉ trưa, lò vẫn ủ than." }),
                D(13f, Forge, WorldFigureTask.Field, 0f, new[] { "Chiều rèn nốt lưỡi cày cho bác Tư." }),
                D(18.5f, SquareEast, WorldFigureTask.Serve, 0f, new[] { "Tắt lò rồi, ra đây uống chén nước." }),
                D(20.5f, Door(46, -22), WorldFigureTask.Home),
            }, "Chú Ba thợ rèn", new[] { "Khỏi bệnh rồi thì ghé lò chú chơi.", "Cần rèn gì cứ ghé lò." }, 1f),
            WorldFigurePlacement.WithDay(Merchant, new[]
            {
                D(7f, MarketWest, WorldFigureTask.Tend, 90f, new[] { "Hàng hôm nay tươi lắm!", "Chợ sắp mở rồi." }),
                D(12f, MarketWest, WorldFigureTask.Rest, 90f, new[] { "Trưa vắng khách, ngồi nghỉ tí." }),
                D(13.5f, MarketWest, WorldFigureTask.Serve, 90f, new[] { "Mua gì cứ hỏi thím." }),
                D(17.5f, Square, WorldFigureTask.Idle, 0f, new[] { "Dọn hàng rồi, đi dạo chút." }),
                D(20f, Door(-46, -22), WorldFigureTask.Home),
            }, "Thím Sáu", new[] { "Ôi, cháu dậy được rồi! Mẹ cháu mừng lắm đấy.", "Hàng hôm nay tươi lắm!" },
                0.9f, speaker: IsekaiOpeningContent.MerchantSpeaker),
            WorldFigurePlacement.WithDay(Herbalist, new[]
            {
                D(6f, HerbRow, WorldFigureTask.Tend, 0f, new[] { "Lá này để đắp vết xước.", "Sương sớm hái thuốc là tốt nhất." }),
                D(11f, Door(24, 6), WorldFigureTask.Serve, 180f, new[] { "Phơi thuốc trước cửa đây." }),
                D(14f, HerbRow, WorldFigureTask.Tend, 0f, new[] { "Sau mưa thảo dược mọc nhiều." }),
                D(18f, Well, WorldFigureTask.Idle, 0f, new[] { "Tối rồi, đi lấy nước sắc thuốc." }),
                D(20f, Door(24, 6), WorldFigureTask.Home),
            }, "Lan hái thuốc", new[] { "Thuốc của chị hiệu nghiệm ghê. Nhớ uống nốt mấy thang nhé.", "Lá này để đắp vết xước." },
                0.9f, speaker: IsekaiOpeningContent.HerbalistSpeaker),
            WorldFigurePlacement.WithDay(Watchman, new[]
            {
                D(5f, Gate, WorldFigureTask.Serve, 180f, new[] { "Ngoài kia đường dài lắm.", "Đi đường cẩn thận nhé." }),
                D(12f, GateRest, WorldFigureTask.Rest, 180f, new[] { "Nghỉ chân chút, cổng vẫn trong tầm mắt." }),
                D(12.75f, Gate, WorldFigureTask.Serve, 180f, new[] { "Chiều nay đường vắng.", "Đi đường cẩn thận nhé." }),
                D(22f, Door(-22, -46), WorldFigureTask.Home),
            }, "Anh Tám gác cổng", new[] { "Khỏe rồi đấy à? Mai đợi cậu ngoài ruộng từ sáng.", "Đi đường cẩn thận nhé." }, 1.1f),
            WorldFigurePlacement.WithDay(Maiden, new[]
            {
                D(6f, FieldWay, WorldFigureTask.Serve, 180f, new[] { "Lúa nhà cậu chín rồi kìa.", "Gặt đi, tớ trông cho." }),
                D(10f, Well, WorldFigureTask.Tend, -35f, new[] { "Nước giếng làng ngọt lắm.", "Gánh nước sớm cho mát." }),
                D(12f, MarketEast, WorldFigureTask.Serve, -90f, new[] { "Bánh nếp mới gói đây!" }),
                D(16f, Well, WorldFigureTask.Tend, -35f, new[] { "Chiều lại ra giếng." }),
                D(19f, Square, WorldFigureTask.Idle, 0f, new[] { "Hội làng vui lắm, ở lại chơi nhé!" }),
                D(21f, Door(44, 6), WorldFigureTask.Home),
            }, "Mai", new[] { "Cậu khỏe hẳn chưa đấy?", "Đừng có mà ngất nữa nghe chưa." },
                1f, speaker: IsekaiOpeningContent.FriendSpeaker),
            // The second farmer works the east rice and carries the harvest to the granary.
            WorldFigurePlacement.WithDay(Farmer, new[]
            {
                D(5.5f, RiceEast, WorldFigureTask.Field, 180f, new[] { "Ra ruộng sớm, lúa chín thì gặt, ô nào trống thì cấy lại.", "Ruộng bậc thang giữ nước tốt lắm." }),
                D(10f, Granary, WorldFigureTask.Tend, 0f, new[] { "Lúa đem về kho rồi." }),
                D(12f, Square, WorldFigureTask.Rest, 180f, new[] { "Cơm trưa ngoài đình là ngon nhất." }),
                D(13.5f, RiceEast, WorldFigureTask.Field, 180f, new[] { "Chiều tưới nốt mấy bờ lúa.", "Mai lại ra đồng sớm." }),
                D(17f, Granary, WorldFigureTask.Tend, 0f, new[] { "Chất bao vào kho cho gọn." }),
                D(19f, Square, WorldFigureTask.Idle, 0f, new[] { "Xong việc rồi, đi hội thôi!" }),
                D(21f, Door(22, -46), WorldFigureTask.Home),
            }, "Anh Năm", new[] { "Ruộng nhà cậu chín vàng rồi kìa.", "Lúa đem về kho rồi." }, 1.2f),
        };

        /// <summary>The other races' figures and their days around the home village, empty-handed.</summary>
        private static WorldFigurePlacement[] HomeVillageOtherRaces() => new[]
        {
            WorldFigurePlacement.WithDay(FoxHunter, new[]
            {
                D(6f, GateRest, WorldFigureTask.Serve, 180f, new[] { "Sáng sớm thú hay ra bìa rừng.", "Tai tôi nghe được thú rừng từ xa lắm." }),
                D(11.5f, (-30.5f, 4.5f), WorldFigureTask.Serve, 90f, new[] { "Nghỉ trưa trong làng, chiều lại ra bìa rừng." }),
                D(14f, FieldWay, WorldFigureTask.Idle, 0f, new[] { "Tôi đi một vòng quanh ruộng coi dấu thú." }),
                D(18.5f, SquareEast, WorldFigureTask.Idle, 0f, new[] { "Làng này hiền, không ai sợ cái đuôi của tôi cả." }),
                D(21.5f, Door(68, 6), WorldFigureTask.Home),
            }, "Hồ Nguyệt thợ săn", new[] { "Người làng gọi tôi là Hồ Nguyệt.", "Đừng nhìn cái đuôi tôi hoài thế." }, 1.3f).WithLoadout(EmptyHanded),
            WorldFigurePlacement.WithDay(DruidHerbalist, new[]
            {
                D(6.5f, Granary, WorldFigureTask.Serve, 0f, new[] { "Cây cỏ cũng biết nói, chỉ cần chịu nghe." }),
                D(10.5f, HerbRow, WorldFigureTask.Idle, 0f, new[] { "Tôi coi giúp cô Lan mấy luống thuốc." }),
                D(13f, (30.5f, -24.5f), WorldFigureTask.Serve, 270f, new[] { "Trưa nắng, đứng dưới bóng cây cho mát." }),
                D(17f, Well, WorldFigureTask.Idle, 0f, new[] { "Nước giếng làng này lành lắm." }),
                D(20.5f, Door(-48, 32), WorldFigureTask.Home),
            }, "Mộc Sinh giữ rừng", new[] { "Rừng quanh Bến Giới còn khỏe lắm.", "Ta giữ rừng, ghé làng đổi ít thuốc." }, 0.8f).WithLoadout(EmptyHanded),
        };

        /// <summary>A townsfolk walker's day: its lane in the morning, the square in the evening and one of the doors at night.
        /// The hours shift with the walker's index so the village wakes and sleeps in stages.</summary>
        private static WorldFigureDuty[] TownsfolkDay(int index, (float X, float Z) lane, bool festival)
            => new[]
            {
                D(6.5f + index % 3 * 0.5f, lane, WorldFigureTask.Idle),
                D(17.5f, index % 2 == 0 ? Square : SquareEast, WorldFigureTask.Idle, 0f,
                    festival ? new[] { "Tối nay làng mở hội!", "Áo này để dành mặc ngày hội đó." } : new string[0]),
                D(21.5f + index % 3 * 0.25f, Doors[(index * 5 + 3) % Doors.Length], WorldFigureTask.Home),
            };
    }
}
