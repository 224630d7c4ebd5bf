using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Ready food, wild forageables, hunting meat, and the one farmable crop.
///
/// Foraging needs nothing tagged: a vegetation or tree kind maps straight to a food item
/// through <see cref="Forage"/>.
/// </summary>
public static class IsekaiProvisionContent
{
    /// <summary>Ticks a planted sapling needs before its one growth step.</summary>
    public const uint SaplingStageTicks = 4000;

    /// <summary>The height a grown maple trunk reports, and the height that makes it tappable.</summary>
    public const int GrownTrunkHeight = 5;

    /// <summary>Where wild berry bushes and dry-land forage grow: grassland.</summary>
    private const string Earth = "built_in:voxel/vp/worlds/earth/";

    /// <summary>Where woodland fungus and forest fruit grow: the fairy forest.</summary>
    private const string Forest = "built_in:voxel/vp/worlds/hqforest/vegetation/";

    /// <summary>Where airborne wild fruit grows.</summary>
    private const string Islands = "built_in:voxel/vp/worlds/floatingislands/vegetation/";

    /// <summary>Everything the pack publishes in the food categories. Crops travel in the ingredient category.</summary>
    public static readonly ContentKey WildBerries = ContentKey.Parse("isekai:item/wild_berries");
    public static readonly ContentKey ForestMushroom = ContentKey.Parse("isekai:item/forest_mushroom");
    public static readonly ContentKey WaterChestnut = ContentKey.Parse("isekai:item/water_chestnut");
    public static readonly ContentKey CactusFruit = ContentKey.Parse("isekai:item/cactus_fruit");
    public static readonly ContentKey PineNuts = ContentKey.Parse("isekai:item/pine_nuts");
    public static readonly ContentKey SkyPlum = ContentKey.Parse("isekai:item/sky_plum");
    public static readonly ContentKey RawMeat = ContentKey.Parse("isekai:item/raw_meat");
    public static readonly ContentKey RawFowl = ContentKey.Parse("isekai:item/raw_fowl");
    public static readonly ContentKey RawFish = ContentKey.Parse("isekai:item/raw_fish");
    public static readonly ContentKey CookedMeat = ContentKey.Parse("isekai:item/cooked_meat");
    public static readonly ContentKey RoastFowl = ContentKey.Parse("isekai:item/roast_fowl");
    public static readonly ContentKey GrilledFish = ContentKey.Parse("isekai:item/grilled_fish");
    public static readonly ContentKey MushroomStew = ContentKey.Parse("isekai:item/mushroom_stew");
    public static readonly ContentKey PineNutPorridge = ContentKey.Parse("isekai:item/pine_nut_porridge");
    public static readonly ContentKey SourFishSoup = ContentKey.Parse("isekai:item/sour_fish_soup");
    public static readonly ContentKey HenEgg = ContentKey.Parse("isekai:item/hen_egg");
    /// <summary>
    /// The sapling has two keys sharing one path: the item that foraging hands out, and the crop it
    /// becomes once planted. Only the item is listed in Items.
    /// </summary>
    public static readonly ContentKey MapleSapling = ContentKey.Parse("isekai:item/maple_sapling");
    public static readonly ContentKey MapleSaplingCrop = ContentKey.Parse("isekai:crop/maple_sapling");

    /// <summary>
    /// Static initialisers run in text order, so this list has to stay below the keys it reads.
    /// Above them it would hold default keys. The four BuiltInWorldPackIds items that Nourishments
    /// also covers are not listed here.
    /// </summary>
    public static IReadOnlyList<ContentKey> Items { get; } =
    [
        WildBerries, ForestMushroom, WaterChestnut, CactusFruit, PineNuts, SkyPlum,
        MapleSapling, RawMeat, RawFowl, RawFish, CookedMeat, RoastFowl, GrilledFish,
        MushroomStew, PineNutPorridge, SourFishSoup, HenEgg,
    ];

    /// <summary>
    /// Nourishment per item. Raw meat is a real trade-off: it fills hunger but costs
    /// health. Cooked food restores both.
    /// </summary>
    public static IReadOnlyList<Nourishment> Nourishments { get; } =
    [
        new(WildBerries, 12, 6, 1),
        new(ForestMushroom, 14, 0, 2),
        new(WaterChestnut, 10, 10, 1),
        new(CactusFruit, 6, 20, 1),
        new(PineNuts, 12, 0, 2),
        new(SkyPlum, 14, 10, 3),
        new(BuiltInWorldPackIds.MoonberryItem, 20, 8, 5),
        new(BuiltInWorldPackIds.PolishedRiceItem, 30, 0, 2),
        new(RawMeat, 6, 0, -2),
        new(RawFowl, 5, 0, -2),
        new(RawFish, 5, 2, -1),
        new(CookedMeat, 30, 0, 4),
        new(RoastFowl, 26, 2, 4),
        new(GrilledFish, 24, 4, 4),
        new(MushroomStew, 40, 20, 8),
        new(PineNutPorridge, 36, 14, 6),
        new(SourFishSoup, 34, 26, 7),
        new(HenEgg, 10, 2, 1),
        new(BuiltInWorldPackIds.SpiritHerbItem, 2, 0, 3),
        new(BuiltInWorldPackIds.HealingSalveItem, 0, 0, 15),
    ];

    /// <summary>
    /// Which voxel a bare hand turns into which food. A bush and a tree both qualify; rock,
    /// sand, and inert terrain do not.
    /// </summary>
    public static IReadOnlyList<Forage> Forages { get; } =
    [
        new(ContentKey.Parse(Earth + "vegetation/greenbush"), WildBerries, 2),
        new(ContentKey.Parse(Earth + "vegetation/greenbushbig"), WildBerries, 1),
        new(ContentKey.Parse(Earth + "vegetation/greenyellowbush"), WildBerries, 2),
        new(ContentKey.Parse(Earth + "vegetation/greenyellowbushbig"), WildBerries, 1),
        new(ContentKey.Parse(Earth + "vegetation/colorfulbush"), WildBerries, 1),
        new(ContentKey.Parse(Forest + "hq_bush1"), ForestMushroom, 2),
        new(ContentKey.Parse(Forest + "hq_bush2"), ForestMushroom, 2),
        new(ContentKey.Parse(Forest + "hq_bush3"), ForestMushroom, 2),
        new(ContentKey.Parse(Forest + "hq_bush4"), ForestMushroom, 2),
        new(ContentKey.Parse(Earth + "underwater/underwatershrub1"), WaterChestnut, 1),
        new(ContentKey.Parse(Earth + "underwater/underwatershrub2"), WaterChestnut, 1),
        new(ContentKey.Parse(Earth + "trees/cactustree/voxelcactusbark"), CactusFruit, 2),
        new(ContentKey.Parse(Earth + "trees/snowtree/snowtreeleaves"), PineNuts, 3),
        new(ContentKey.Parse(Earth + "trees/savannahtree/savannahtreeleaves"), WildBerries, 3),
        new(ContentKey.Parse(Islands + "fi_hq_bush1"), SkyPlum, 2),
        new(ContentKey.Parse(Islands + "fi_hq_bush2"), SkyPlum, 2),
        new(ContentKey.Parse(Islands + "fi_hq_bush3"), SkyPlum, 2),
        new(ContentKey.Parse(Islands + "fi_hq_bush4"), SkyPlum, 2),
        new(ContentKey.Parse("isekai:voxel/maple_leaf"), MapleSapling, 4),
        new(ContentKey.Parse(Earth + "trees/foresttree/voxelforestleaves"), MapleSapling, 6),
        new(ContentKey.Parse(Earth + "trees/grassforesttree/voxeltree1leaves"), MapleSapling, 6),
        new(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves"), MapleSapling, 6),
        new(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves2"), MapleSapling, 6),
    ];

    /// <summary>What one serving of an item restores to hunger, thirst, and health.</summary>
    public readonly struct Nourishment
    {
        /// <summary>
        /// Arguments run item, hunger, thirst, health. new(RawMeat, 6, 0, -2) fills 6 hunger,
        /// leaves thirst alone and takes 2 health. The healing salve row, 0, 0, 15, restores health
        /// only.
        /// </summary>
        public Nourishment(ContentKey item, int hunger, int thirst, int health)
        {
            Item = item;
            Hunger = hunger;
            Thirst = thirst;
            Health = health;
        }

        public ContentKey Item { get; }
        public int Hunger { get; }
        public int Thirst { get; }
        /// <summary>
        /// May be negative: the raw meats cost health.
        /// </summary>
        public int Health { get; }
    }

    /// <summary>One kind of wild plant and the food its <c>EveryNth</c>th pick yields.</summary>
    public readonly struct Forage
    {
        /// <summary>
        /// everyNth is per plant kind. The small green bush's 2 yields on every second pick, and
        /// forest-tree leaves' 6 on every sixth.
        /// </summary>
        public Forage(ContentKey plant, ContentKey food, int everyNth)
        {
            Plant = plant;
            Food = food;
            EveryNth = everyNth;
        }

        public ContentKey Plant { get; }
        public ContentKey Food { get; }
        public int EveryNth { get; }
    }

    /// <summary>
    /// Linear scan in list order, so the first row for an item wins and a later row for the same
    /// item is never read. On a miss the out value is default: a default key and all three amounts
    /// zero.
    /// </summary>
    public static bool TryGetNourishment(ContentKey item, out Nourishment nourishment)
    {
        foreach (var candidate in Nourishments)
        {
            if (candidate.Item != item) { continue; }
            nourishment = candidate;
            return true;
        }

        nourishment = default;
        return false;
    }

    /// <summary>
    /// Same rule for Forages: the first matching plant wins, and a miss leaves a default Forage
    /// whose EveryNth is zero.
    /// </summary>
    public static bool TryGetForage(ContentKey plant, out Forage forage)
    {
        for (var i = 0; i < Forages.Count; i += 1)
        {
            if (Forages[i].Plant != plant) { continue; }
            forage = Forages[i];
            return true;
        }

        forage = default;
        return false;
    }
}
