/*
 * Lists the character models this pack installs as resource paths, along with lookup tables that
 * are read by position or by name: hat choices per model, people model pairs with their heights,
 * and player outfits per sex with their heights. Nothing here loads anything; every member is a
 * static table or a pure lookup. Several tables are parallel arrays tied only by position:
 * PeopleHeights to PeopleModels, each PlayerModels row to PlayerOutfits, and PlayerHeights to
 * PlayerModels' rows. An insertion in one therefore needs the matching insertion in the other.
 * Hats and the model tables use bare model names, while All prefixes them with a folder.
 */
using System.Collections.Generic;

namespace IxdeZa.Packs.Isekai.Runtime
{
    // The character models this pack installs: where they load from, the hats they may wear, their
    // heights and the player's outfits.
    public static class IsekaiBlocky
    {
        // Resource folders the models load from.
        public const string ResourceRoot = "IsekaiBlocky/";
        /// <summary>
        /// Each folder constant ends in a slash, so plain concatenation in All gives paths such as
        /// Cast/Princess. All's entries do not include ResourceRoot, so the full path would be
        /// ResourceRoot + entry, for example IsekaiBlocky/Cast/Princess.
        /// </summary>
        public const string CastFolder = "Cast/";
        /// <summary>
        /// People models in All carry this prefix, while the same names appear bare in Hats and
        /// PeopleModels.
        /// </summary>
        public const string PeopleFolder = "People/";
        /// <summary>
        /// The eight player models in All carry this prefix; PlayerModels names the same eight
        /// bare.
        /// </summary>
        public const string PlayerFolder = "Player/";

        // Hat nodes a model can show; the first is no hat.
        public static readonly string[] HatNodes = { "", "headwear_conical_hat", "headwear_beret" };
        // The hats each model may wear; a model not listed wears none.
        private static readonly Dictionary<string, string[]> Hats = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            ["Farmer"] = new[] { "headwear_conical_hat" },
            ["FarmerWoman"] = new[] { "headwear_conical_hat" },
            ["MaleLibCommonerVillagerA"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibCommonerVillagerB"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibIsekaiVillagerA"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibIsekaiVillagerB"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibCommonerMerchantA"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibCommonerMerchantB"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibNobleAristocratA"] = new[] { "headwear_beret" },
            ["MaleLibNobleAristocratB"] = new[] { "headwear_beret" },
            ["MaleLibCourtScholarA"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["MaleLibCourtScholarB"] = new[] { "headwear_conical_hat", "headwear_beret" },
            ["FemaleLibTavernA"] = new[] { "headwear_conical_hat" },
            ["FemaleLibTavernB"] = new[] { "headwear_conical_hat" },
            ["FemaleLibCommonerVillagerA"] = new[] { "headwear_conical_hat" },
            ["FemaleLibCommonerVillagerB"] = new[] { "headwear_conical_hat" },
            ["FemaleLibIsekaiVillagerA"] = new[] { "headwear_conical_hat" },
            ["FemaleLibIsekaiVillagerB"] = new[] { "headwear_conical_hat" },
            ["FemaleLibCommonerMerchantA"] = new[] { "headwear_conical_hat" },
            ["FemaleLibCommonerMerchantB"] = new[] { "headwear_conical_hat" },
            ["FemaleLibNobleLadyA"] = new[] { "headwear_conical_hat" },
            ["FemaleLibNobleLadyB"] = new[] { "headwear_conical_hat" }
        };
        /// <summary>
        /// The lookup is ordinal and case-sensitive, by bare model name. Farmer yields the conical
        /// hat, but farmer or Cast/Farmer yields the empty array, as does any model missing from
        /// Hats, such as MaleLibKnightA. A null model makes the dictionary throw
        /// ArgumentNullException. For a listed model, the stored array itself is returned.
        /// </summary>
        public static string[] HatsOf(string model) => Hats.TryGetValue(model, out string[] hats) ? hats : System.Array.Empty<string>();

        // Every installed model, by folder.
        public static readonly string[] All = new[]
        {
            CastFolder + "Princess",
            CastFolder + "King",
            CastFolder + "Herald",
            CastFolder + "AbyssSteward",
            CastFolder + "Farmer",
            CastFolder + "FarmerWoman",
            CastFolder + "Elder",
            CastFolder + "Child",
            CastFolder + "Smith",
            CastFolder + "Merchant",
            CastFolder + "Herbalist",
            CastFolder + "Watchman",
            CastFolder + "Maiden",
            CastFolder + "FoxHunter",
            CastFolder + "DruidHerbalist",
            CastFolder + "AngelCleric",
            CastFolder + "CatfolkTavern",
            CastFolder + "HighElfScholar",
            CastFolder + "DemonWandererA",
            CastFolder + "DemonWandererB",
            CastFolder + "DemonWandererC",
            CastFolder + "DemonWandererD",
            PeopleFolder + "MaleLibCommonerVillagerA",
            PeopleFolder + "MaleLibCommonerVillagerB",
            PeopleFolder + "MaleLibIsekaiVillagerA",
            PeopleFolder + "MaleLibIsekaiVillagerB",
            PeopleFolder + "MaleLibCommonerMerchantA",
            PeopleFolder + "MaleLibCommonerMerchantB",
            PeopleFolder + "MaleLibNobleAristocratA",
            PeopleFolder + "MaleLibNobleAristocratB",
            PeopleFolder + "MaleLibCourtScholarA",
            PeopleFolder + "MaleLibCourtScholarB",
            PeopleFolder + "MaleLibRangerA",
            PeopleFolder + "MaleLibRangerB",
            PeopleFolder + "MaleLibAdventurerA",
            PeopleFolder + "MaleLibAdventurerB",
            PeopleFolder + "MaleLibKnightA",
            PeopleFolder + "MaleLibKnightB",
            PeopleFolder + "MaleLibForgemasterA",
            PeopleFolder + "MaleLibForgemasterB",
            PeopleFolder + "MaleLibMageA",
            PeopleFolder + "MaleLibMageB",
            PeopleFolder + "MaleLibClericA",
            PeopleFolder + "MaleLibClericB",
            PeopleFolder + "MaleLibGuildVeteranA",
            PeopleFolder + "MaleLibGuildVeteranB",
            PeopleFolder + "FemaleLibTavernA",
            PeopleFolder + "FemaleLibTavernB",
            PeopleFolder + "FemaleLibCommonerVillagerA",
            PeopleFolder + "FemaleLibCommonerVillagerB",
            PeopleFolder + "FemaleLibIsekaiVillagerA",
            PeopleFolder + "FemaleLibIsekaiVillagerB",
            PeopleFolder + "FemaleLibCommonerMerchantA",
            PeopleFolder + "FemaleLibCommonerMerchantB",
            PeopleFolder + "FemaleLibNobleLadyA",
            PeopleFolder + "FemaleLibNobleLadyB",
            PeopleFolder + "FemaleLibCourtGownA",
            PeopleFolder + "FemaleLibCourtGownB",
            PeopleFolder + "FemaleLibClericA",
            PeopleFolder + "FemaleLibClericB",
            PeopleFolder + "FemaleLibCourtScholarA",
            PeopleFolder + "FemaleLibCourtScholarB",
            PeopleFolder + "FemaleLibMageA",
            PeopleFolder + "FemaleLibMageB",
            PeopleFolder + "FemaleLibAdventurerA",
            PeopleFolder + "FemaleLibAdventurerB",
            PeopleFolder + "MaleChildA",
            PeopleFolder + "MaleChildB",
            PeopleFolder + "FemaleChildA",
            PeopleFolder + "FemaleChildB",
            PlayerFolder + "PlayerMaleHome",
            PlayerFolder + "PlayerFemaleHome",
            PlayerFolder + "PlayerMaleHeroMantle",
            PlayerFolder + "PlayerFemaleHeroMantle",
            PlayerFolder + "PlayerMaleAbyssRegalia",
            PlayerFolder + "PlayerFemaleAbyssRegalia",
            PlayerFolder + "PlayerMaleWandererCloak",
            PlayerFolder + "PlayerFemaleWandererCloak"
        };

        // The people's models, two variants per entry; some entries repeat.
        public static readonly string[][] PeopleModels =
        {
            new[] { "MaleLibCommonerVillagerA", "MaleLibCommonerVillagerB" },
            new[] { "MaleLibIsekaiVillagerA", "MaleLibIsekaiVillagerB" },
            new[] { "MaleLibCommonerVillagerA", "MaleLibCommonerVillagerB" },
            new[] { "FemaleLibCommonerVillagerA", "FemaleLibCommonerVillagerB" },
            new[] { "FemaleLibIsekaiVillagerA", "FemaleLibIsekaiVillagerB" },
            new[] { "FemaleLibCommonerMerchantA", "FemaleLibCommonerMerchantB" },
            new[] { "MaleLibKnightA", "MaleLibKnightB" },
            new[] { "MaleLibForgemasterA", "MaleLibForgemasterB" },
            new[] { "FemaleLibClericA", "FemaleLibClericB" },
            new[] { "MaleLibCourtScholarA", "MaleLibCourtScholarB" },
            new[] { "FemaleLibCourtScholarA", "FemaleLibCourtScholarB" },
            new[] { "MaleChildA", "MaleChildB" },
            new[] { "FemaleChildA", "FemaleChildB" },
            new[] { "MaleLibCommonerVillagerA", "MaleLibCommonerVillagerB" },
            new[] { "MaleLibIsekaiVillagerA", "MaleLibIsekaiVillagerB" },
            new[] { "MaleLibCommonerMerchantA", "MaleLibCommonerMerchantB" },
            new[] { "MaleLibNobleAristocratA", "MaleLibNobleAristocratB" },
            new[] { "MaleLibCourtScholarA", "MaleLibCourtScholarB" },
            new[] { "MaleLibRangerA", "MaleLibRangerB" },
            new[] { "MaleLibAdventurerA", "MaleLibAdventurerB" },
            new[] { "MaleLibKnightA", "MaleLibKnightB" },
            new[] { "MaleLibForgemasterA", "MaleLibForgemasterB" },
            new[] { "MaleLibMageA", "MaleLibMageB" },
            new[] { "MaleLibClericA", "MaleLibClericB" },
            new[] { "MaleLibGuildVeteranA", "MaleLibGuildVeteranB" },
            new[] { "FemaleLibTavernA", "FemaleLibTavernB" },
            new[] { "FemaleLibCommonerVillagerA", "FemaleLibCommonerVillagerB" },
            new[] { "FemaleLibIsekaiVillagerA", "FemaleLibIsekaiVillagerB" },
            new[] { "FemaleLibCommonerMerchantA", "FemaleLibCommonerMerchantB" },
            new[] { "FemaleLibNobleLadyA", "FemaleLibNobleLadyB" },
            new[] { "FemaleLibCourtGownA", "FemaleLibCourtGownB" },
            new[] { "FemaleLibClericA", "FemaleLibClericB" },
            new[] { "FemaleLibCourtScholarA", "FemaleLibCourtScholarB" },
            new[] { "FemaleLibMageA", "FemaleLibMageB" },
            new[] { "FemaleLibAdventurerA", "FemaleLibAdventurerB" }
        };
        /// <summary>
        /// This array runs parallel to PeopleModels: 35 heights for 35 rows, read by the same
        /// index. Male rows get 1.74, female rows 1.6, and the two child rows 1.2. For example,
        /// zero-based index 11 is MaleChildA/MaleChildB and reads 1.2, and index 25,
        /// FemaleLibTavernA/B, reads 1.6. Repeated rows carry their own repeated heights, so
        /// adding, removing or reordering a row needs the same change here.
        /// </summary>
        public static readonly float[] PeopleHeights = { 1.74f, 1.74f, 1.74f, 1.6f, 1.6f, 1.6f, 1.74f, 1.74f, 1.6f, 1.74f, 1.6f, 1.2f, 1.2f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.74f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f };       // metres

        // The player's outfits, and each one's model per sex (female first).
        public static readonly string[] PlayerOutfits = { "home", "hero_mantle", "abyss_regalia", "wanderer_cloak" };
        /// <summary>
        /// The outer index is sex, 0 for female and 1 for male. The inner index follows
        /// PlayerOutfits, so PlayerModels[1][2] is PlayerMaleAbyssRegalia for abyss_regalia. Adding
        /// an outfit means adding its name to PlayerOutfits and a model at the same position in
        /// both rows, and adding that model under PlayerFolder in All.
        /// </summary>
        public static readonly string[][] PlayerModels =
        {
            new[] { "PlayerFemaleHome", "PlayerFemaleHeroMantle", "PlayerFemaleAbyssRegalia", "PlayerFemaleWandererCloak" },
            new[] { "PlayerMaleHome", "PlayerMaleHeroMantle", "PlayerMaleAbyssRegalia", "PlayerMaleWandererCloak" }
        };
        /// <summary>
        /// This array is indexed like PlayerModels' rows: 1.6 for the female row at 0 and 1.74 for
        /// the male row at 1, the same values PeopleHeights uses for adult women and men.
        /// </summary>
        public static readonly float[] PlayerHeights = { 1.6f, 1.74f };  // metres
    }
}
