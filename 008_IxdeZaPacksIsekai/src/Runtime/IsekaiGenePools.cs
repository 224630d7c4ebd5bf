using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The pack's gene tables: the names of every trait a DNA number indexes, the colour ramps
    /// the renderer tints by, the outfits, dyes, hats and shoes a look indexes, and the kinds of
    /// people with the pool each is rolled from. A DNA's numbers index these arrays, so their
    /// order is part of every saved person.
    /// </summary>
    public static class IsekaiGenePools
    {
        /// <summary>Body archetypes; "CHILD" makes <see cref="IsekaiPeople.ModelKit"/> use a child outfit.</summary>
        public static readonly string[] Archetypes = { "SLIM", "STURDY", "CHILD" };

        public static readonly string[] Faces = { "round", "oval", "square", "long" };

        public static readonly string[] HairStyles = { "short", "cropped", "bun", "long", "braid", "ponytail", "topknot" };

        /// <summary>The hair styles a hat's crown sits over.</summary>
        public static readonly string[] HatSafeHairStyles = { "short", "cropped", "bun", "topknot" };

        /// <summary>Skin tones, light to dark, each a ramp of three colours.</summary>
        public static readonly uint[][] SkinRamps =
        {
            new uint[] { 0xF6DCC4, 0xE8C2A4, 0xD1A283 },
            new uint[] { 0xEDC9A5, 0xD9AC85, 0xBF8F68 },
            new uint[] { 0xD6A77E, 0xBC8A61, 0x9E6F48 },
            new uint[] { 0xA97752, 0x8C5E3C, 0x6E4629 },
        };

        public static readonly uint[][] HairRamps =
        {
            new uint[] { 0x1C1714, 0x2B231E, 0x3B302A },
            new uint[] { 0x4A3224, 0x5E4030, 0x74513D },
            new uint[] { 0x8A5A33, 0xA06C40, 0xB8824F },
            new uint[] { 0x9C9A96, 0xB8B6B2, 0xD4D2CE },
        };

        public static readonly uint[][] IrisRamps =
        {
            new uint[] { 0x2A1A10, 0x3D2818 },
            new uint[] { 0x4A3020, 0x654530 },
            new uint[] { 0x3A4A5A, 0x566C80 },
        };

        /// <summary>Dye names, parallel to <see cref="DyeRamps"/>; "slate" and "brown" give the straps.</summary>
        public static readonly string[] Dyes = { "indigo", "crimson", "ochre", "moss", "slate", "brown", "ivory", "rose", "sky" };

        public static readonly uint[][] DyeRamps =
        {
            new uint[] { 0x26305A, 0x34407A, 0x4A589A },
            new uint[] { 0x7A1C1C, 0x9E2A26, 0xC03A32 },
            new uint[] { 0x9A6A1E, 0xBE8A2E, 0xD8A84A },
            new uint[] { 0x3E5A2A, 0x52743A, 0x6A9050 },
            new uint[] { 0x3E4248, 0x555A62, 0x6E747C },
            new uint[] { 0x4A3222, 0x62442E, 0x7C5A3E },
            new uint[] { 0xCFC6B0, 0xE2DAC6, 0xF2ECDC },
            new uint[] { 0xA44A62, 0xC4627C, 0xDC8098 },
            new uint[] { 0x3A6E9A, 0x4E88B8, 0x6AA4D2 },
        };

        /// <summary>The dyes of the festival sashes.</summary>
        public static readonly string[] FestivalDyes = { "crimson", "ochre", "rose", "sky" };

        public static readonly string[] Shoes = { "straw_sandal", "cloth_shoe", "leather_boot" };

        public static readonly uint[][] ShoeRamps =
        {
            new uint[] { 0xB89A5E, 0xD0B478 },
            new uint[] { 0x2E2A28, 0x46403C },
            new uint[] { 0x5A3A22, 0x74503A },
        };

        /// <summary>Hats, parallel to <see cref="IsekaiBlocky.HatNodes"/>; the first is none.</summary>
        public static readonly string[] Hats = { "none", "conical_hat", "beret" };

        /// <summary>
        /// Outfit blocks, parallel to <see cref="IsekaiBlocky.PeopleModels"/> and
        /// <see cref="IsekaiBlocky.PeopleHeights"/>: each name starts with the sex it fits.
        /// </summary>
        public static readonly string[] Outfits =
        {
            "male_commoner", "male_villager", "male_farmhand", "female_commoner", "female_villager",
            "female_merchant", "male_guard", "male_smith", "female_herbalist", "male_elder",
            "female_elder", "male_child", "female_child", "male_townsman", "male_wanderer",
            "male_merchant", "male_noble", "male_scholar", "male_ranger", "male_adventurer",
            "male_knight", "male_forgemaster", "male_mage", "male_cleric", "male_guild_veteran",
            "female_tavern", "female_townswoman", "female_wanderer", "female_trader", "female_noble",
            "female_court_gown", "female_cleric", "female_scholar", "female_mage", "female_adventurer",
        };

        /// <summary>The outfits cut for the festival.</summary>
        public static readonly string[] FestivalCuts = { "female_court_gown", "female_noble", "male_noble" };

        /// <summary>Every person of Bến Giới, the home world, and every player.</summary>
        public static readonly CharacterGenePool BenGioi = Pool("isekai:gene_pool/ben_gioi", 1, 1, 150, 1);

        /// <summary>Every person of the kingdom above the clouds.</summary>
        public static readonly CharacterGenePool ThuongKhung = Pool("isekai:gene_pool/thuong_khung", 1, 1, 150, 0);

        /// <summary>
        /// The kinds of people: the two worlds' folk, then each role kept at the capital, the
        /// kingdom's town and its villages (named <c>place/role</c>).
        /// </summary>
        public static readonly IsekaiPersonKind[] Kinds = BuildKinds();

        private static IsekaiPersonKind[] BuildKinds()
        {
            string[] commonDyes = { "indigo", "ochre", "moss", "slate", "brown", "ivory" };
            var kinds = new List<IsekaiPersonKind>
            {
                new IsekaiPersonKind("ben_gioi/folk", IsekaiPeople.BenGioiPerson.Value, null, BenGioi,
                    new[] { "female_commoner", "female_villager" }, new[] { "male_commoner", "male_villager", "male_farmhand" },
                    commonDyes, 250, "conical_hat", "conical_hat", false, true),
                new IsekaiPersonKind("thuong_khung/folk", IsekaiPeople.ThuongKhungPerson.Value, null, ThuongKhung,
                    new[] { "female_townswoman", "female_wanderer", "female_tavern" }, new[] { "male_townsman", "male_wanderer", "male_merchant" },
                    new[] { "indigo", "crimson", "slate", "ivory", "sky" }, 150, "conical_hat", "beret", true, true),
            };

            // place, female outfits and male outfits of its townspeople, the hat they wear and
            // whether they dress for the festival.
            var places = new (string Place, int Elders, string Hat, bool Festival)[]
            {
                (IsekaiFigures.CapitalPlace, 100, "beret", true),
                (IsekaiFigures.TownPlace, 150, "beret", true),
                (IsekaiFigures.VillagePlace, 200, "conical_hat", true),
            };
            // role, female and male weights, elder permille (-1 keeps the place's), outfits.
            var roles = new (string Role, int Female, int Male, int Elder, string[] FemaleOutfits, string[] MaleOutfits)[]
            {
                ("farmer", 1, 1, -1, new[] { "female_commoner", "female_villager" }, new[] { "male_farmhand", "male_commoner" }),
                ("worker", 0, 1, -1, new[] { "female_commoner" }, new[] { "male_commoner", "male_townsman" }),
                ("smith", 0, 1, -1, new[] { "female_commoner" }, new[] { "male_smith", "male_forgemaster" }),
                ("merchant", 1, 1, -1, new[] { "female_merchant", "female_trader" }, new[] { "male_merchant" }),
                ("herbalist", 1, 0, -1, new[] { "female_herbalist", "female_cleric" }, new[] { "male_cleric" }),
                ("guard", 0, 1, 0, new[] { "female_adventurer" }, new[] { "male_guard", "male_knight" }),
                (IsekaiFigures.TownElderAnchor, 1, 1, 1000, new[] { "female_elder" }, new[] { "male_elder" }),
                ("maiden", 1, 0, 0, new[] { "female_villager", "female_townswoman", "female_tavern" }, new[] { "male_villager" }),
                ("child", 1, 1, 0, new[] { "female_child" }, new[] { "male_child" }),
            };
            foreach (var place in places)
            {
                foreach (var role in roles)
                {
                    string name = place.Place + "/" + role.Role;
                    int elders = role.Elder < 0 ? place.Elders : role.Elder;
                    CharacterGenePool pool = role.Role == "child"
                        ? ChildPool("isekai:gene_pool/" + place.Place + "_child")
                        : Pool("isekai:gene_pool/" + place.Place + "_" + role.Role, role.Female, role.Male, elders,
                            place.Place == IsekaiFigures.VillagePlace ? 1 : 0);
                    kinds.Add(new IsekaiPersonKind(name, "isekai:person/" + place.Place + "_" + role.Role, role.Role, pool,
                        role.FemaleOutfits, role.MaleOutfits, commonDyes,
                        role.Role == "guard" || role.Role == "child" ? 0 : 300, place.Hat, place.Hat,
                        place.Place != IsekaiFigures.VillagePlace, place.Festival && role.Role != "guard"));
                }
            }

            return kinds.ToArray();
        }

        /// <summary>
        /// An adult pool of the pack: young and elder groups of each sex, every hair style and
        /// face, a darker skin first where <paramref name="sunTanned"/> is 1.
        /// </summary>
        private static CharacterGenePool Pool(string key, int femaleWeight, int maleWeight, int elderPermille, int sunTanned)
        {
            CharacterGene[] skins = sunTanned == 1
                ? new[] { new CharacterGene(0, 2), new CharacterGene(1, 4), new CharacterGene(2, 4), new CharacterGene(3, 1) }
                : new[] { new CharacterGene(0, 4, 2), new CharacterGene(1, 4), new CharacterGene(2, 2), new CharacterGene(3, 1) };
            CharacterGene[] irises = { new CharacterGene(0, 5), new CharacterGene(1, 4), new CharacterGene(2, 1) };
            CharacterGene[] adults = { new CharacterGene(0, 3, 2), new CharacterGene(1, 2) };
            CharacterGene[] faces = { new CharacterGene(0, 3), new CharacterGene(1, 3, 2), new CharacterGene(2, 2), new CharacterGene(3, 1) };
            CharacterGene[] femaleHair = { new CharacterGene(2, 3), new CharacterGene(3, 3, 1), new CharacterGene(4, 2), new CharacterGene(5, 2) };
            CharacterGene[] maleHair = { new CharacterGene(0, 4), new CharacterGene(1, 3), new CharacterGene(6, 2) };
            CharacterGene[] youngColours = { new CharacterGene(0, 6), new CharacterGene(1, 3), new CharacterGene(2, 1) };
            CharacterGene[] elderColours = { new CharacterGene(3, 6), new CharacterGene(1, 1) };
            return new CharacterGenePool(key, femaleWeight, maleWeight, elderPermille, 50, 20, skins, irises, new[]
            {
                new CharacterGeneGroup(CharacterSex.Female, CharacterAge.Adult, adults, 1520, 1680, femaleHair, faces, youngColours),
                new CharacterGeneGroup(CharacterSex.Male, CharacterAge.Adult, adults, 1640, 1820, maleHair, faces, youngColours),
                new CharacterGeneGroup(CharacterSex.Female, CharacterAge.Elder, adults, 1480, 1620, femaleHair, faces, elderColours),
                new CharacterGeneGroup(CharacterSex.Male, CharacterAge.Elder, adults, 1580, 1760, maleHair, faces, elderColours),
            });
        }

        /// <summary>A pool of children: every group is young, of the child archetype.</summary>
        private static CharacterGenePool ChildPool(string key)
        {
            CharacterGene[] child = { new CharacterGene(Array.IndexOf(Archetypes, "CHILD"), 1) };
            CharacterGene[] skins = { new CharacterGene(0, 3), new CharacterGene(1, 4), new CharacterGene(2, 2) };
            CharacterGene[] irises = { new CharacterGene(0, 5), new CharacterGene(1, 4) };
            CharacterGene[] faces = { new CharacterGene(0, 3), new CharacterGene(1, 2) };
            CharacterGene[] girlHair = { new CharacterGene(4, 2), new CharacterGene(5, 2), new CharacterGene(2, 1) };
            CharacterGene[] boyHair = { new CharacterGene(0, 3), new CharacterGene(1, 2) };
            CharacterGene[] colours = { new CharacterGene(0, 5), new CharacterGene(1, 3) };
            var girls = new CharacterGeneGroup(CharacterSex.Female, CharacterAge.Child, child, 1050, 1300, girlHair, faces, colours);
            var boys = new CharacterGeneGroup(CharacterSex.Male, CharacterAge.Child, child, 1050, 1320, boyHair, faces, colours);
            return new CharacterGenePool(key, 1, 1, 0, 50, 20, skins, irises, new[] { girls, boys, girls, boys });
        }
    }
}
