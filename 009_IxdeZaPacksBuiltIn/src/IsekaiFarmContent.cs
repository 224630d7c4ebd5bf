using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Farming as real world state: the pack's tilled soil, the field crops' visual
/// stages and what each field crop does to its soil.
/// </summary>
public static class IsekaiFarmContent
{
    /// <summary>How fertile tilled soil is toward the plants on it.</summary>
    public const float TilledSoilGrowthFactor = 1.6f;

    /// <summary>How long tilled soil holds its moisture between uses.</summary>
    public const float TilledSoilIdleSeconds = 300f;

    /// <summary>Field crops ripen at this fraction of the bush crops' pace.</summary>
    public const float FieldCropPace = 0.0625f;

    /// <summary>Rice drinks from around its own clump...</summary>
    public const int RiceWaterReach = 1;

    /// <summary>...and its growth is gated on that water: bone-dry soil runs it
    /// at a quarter speed, so it stops being free.</summary>
    public const float RiceDryFactor = 0.25f;

    /// <summary>Moonberries reach wider between waterings...</summary>
    public const int MoonberryWaterReach = 4;

    /// <summary>...and their dry-soil penalty is milder than rice's.</summary>
    public const float MoonberryDryFactor = 0.5f;

    /// <summary>Each plant ripens at its own pace — ±15% around the crop's base
    /// rule.</summary>
    public const float CellGrowthJitter = 0.15f;

    /// <summary>Straw clippings per rice head cut (the head itself is the crop).</summary>
    public const ushort StrawPerRiceHarvest = 1;

    /// <summary>The freshly planted stage.</summary>
    public const byte StagePlanted = 2;

    /// <summary>The seedling/sprout stage.</summary>
    public const byte StageSprouting = 3;

    /// <summary>The plant in the field.</summary>
    public const byte StageGrowing = 4;

    /// <summary>Ripe, harvestable.</summary>
    public const byte StageMature = 5;

    /// <summary>
    /// Keys are parsed once, when the class is first used. The Voxels rows and TryGetStageLook
    /// refer to these fields, so the rows and the stage table must name the same keys.
    /// </summary>
    public static readonly ContentKey TilledSoilVoxel = ContentKey.Parse("isekai:voxel/tilled_soil");
    public static readonly ContentKey RiceSproutVoxel = ContentKey.Parse("isekai:voxel/rice_sprout");
    public static readonly ContentKey RiceGrowingVoxel = ContentKey.Parse("isekai:voxel/rice_growing");
    public static readonly ContentKey RiceRipeVoxel = ContentKey.Parse("isekai:voxel/rice_ripe");
    public static readonly ContentKey MoonberrySeedlingVoxel = ContentKey.Parse("isekai:voxel/moonberry_seedling");
    public static readonly ContentKey MoonberryBushVoxel = ContentKey.Parse("isekai:voxel/moonberry_bush");
    public static readonly ContentKey MoonberryBushUnripeVoxel = ContentKey.Parse("isekai:voxel/moonberry_bush_unripe");
    public static readonly ContentKey MoonberryBushRipeVoxel = ContentKey.Parse("isekai:voxel/moonberry_bush_ripe");

    /// <summary>Rice straw, harvested from rice.</summary>
    public static readonly ContentKey StrawItem = ContentKey.Parse("isekai:item/straw");

    /// <summary>The shovel tool.</summary>
    public static readonly ContentKey ShovelItem = ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/tools/shovel");

    /// <summary>The hoe tool.</summary>
    public static readonly ContentKey HoeItem = ContentKey.Parse("isekai:item/hoe");

    /// <summary>The pack's voxels in palette order.</summary>
    public static IReadOnlyList<Voxel> Voxels { get; } = System.Array.AsReadOnly<Voxel>(
    [
        new(TilledSoilVoxel, "TilledSoil", "isekai_tilled_soil", "Đất xới", "Tilled soil", BuiltInWorldPackIds.MossyEarthItem, false),
        new(RiceSproutVoxel, "RiceSprout", "isekai_rice_sprout", "Mạ non", "Rice seedlings", BuiltInWorldPackIds.RiceSeedItem, true),
        new(RiceGrowingVoxel, "RiceGrowing", "isekai_rice_growing", "Lúa đang lớn", "Growing rice", BuiltInWorldPackIds.RiceSeedItem, true),
        new(RiceRipeVoxel, "RiceRipe", "isekai_rice_ripe", "Lúa chín", "Ripe rice", BuiltInWorldPackIds.RiceSeedItem, true),
        new(MoonberrySeedlingVoxel, "MoonberrySeedling", "isekai_moonberry_seedling", "Cây nguyệt mọng non", "Moonberry seedling", BuiltInWorldPackIds.MoonberrySeedItem, true),
        new(MoonberryBushVoxel, "MoonberryBush", "isekai_moonberry_bush", "Bụi nguyệt mọng", "Moonberry bush", BuiltInWorldPackIds.MoonberrySeedItem, true),
        new(MoonberryBushUnripeVoxel, "MoonberryBushUnripe", "isekai_moonberry_bush_unripe", "Bụi nguyệt mọng (quả xanh)", "Moonberry bush (green berries)", BuiltInWorldPackIds.MoonberrySeedItem, true),
        new(MoonberryBushRipeVoxel, "MoonberryBushRipe", "isekai_moonberry_bush_ripe", "Bụi nguyệt mọng (quả chín)", "Moonberry bush (ripe berries)", BuiltInWorldPackIds.MoonberrySeedItem, true),
    ]);

    /// <summary>Field crops this pack's farming grows, with their relative pace,
    /// water reach and dry factor.</summary>
    public static IEnumerable<(ContentKey Recipe, float Pace, int WaterReach, float DryFactor)> GrowthRules()
    {
        // Both crops share the same pace. They differ only in how far they draw water and how much
        // dry soil holds them back.
        yield return (BuiltInWorldPackIds.RiceCrop, FieldCropPace, RiceWaterReach, RiceDryFactor);
        yield return (BuiltInWorldPackIds.MoonberryCrop, FieldCropPace, MoonberryWaterReach, MoonberryDryFactor);
    }

    /// <summary>Every voxel keyed here.</summary>
    public static IEnumerable<ContentKey> VoxelKeys()
    {
        // Keys come out in palette order, tilled soil first, because this walks Voxels.
        foreach (var voxel in Voxels)
        {
            yield return voxel.Key;
        }
    }

    /// <summary>Whether a voxel is one of the field crops' own plants.</summary>
    public static bool IsFarmPlant(ContentKey voxel)
    {
        // Linear scan of the eight rows. Tilled soil is listed but has IsPlant false, so it
        // answers false here like any unknown key.
        foreach (var row in Voxels)
        {
            if (row.Key == voxel)
            {
                return row.IsPlant;
            }
        }

        // Any key not in the table, including the default key, is not a farm plant.
        return false;
    }

    /// <summary>Whether a key is one of this farm's two field crops.</summary>
    public static bool IsFieldCrop(ContentKey crop) => crop == BuiltInWorldPackIds.RiceCrop || crop == BuiltInWorldPackIds.MoonberryCrop;

    /// <summary>Whether a field crop yields straw (rice).</summary>
    public static bool GivesStraw(ContentKey crop) => crop == BuiltInWorldPackIds.RiceCrop;

    /// <summary>The voxel a crop's plant wears at a growth stage; false past ripe.</summary>
    public static bool TryGetStageLook(ContentKey crop, byte stage, out ContentKey voxel)
    {
        // Every false return leaves voxel at its default, so callers must check the result before
        // using it.
        voxel = default;

        if (crop == BuiltInWorldPackIds.RiceCrop)
        {
            switch (stage)
            {
                // Rice has three looks for four stages: the planted and sprouting stages both show
                // as seedlings.
                case StagePlanted or StageSprouting:
                    voxel = RiceSproutVoxel;
                    return true;

                case StageGrowing:
                    voxel = RiceGrowingVoxel;
                    return true;

                case StageMature:
                    voxel = RiceRipeVoxel;
                    return true;

                // Stages below StagePlanted or above StageMature have no rice look.
                default:
                    return false;
            }
        }

        // This switch has no default. Unmatched stages fall through to the final false.
        if (crop == BuiltInWorldPackIds.MoonberryCrop)
        {
            switch (stage)
            {
                case StagePlanted:
                    voxel = MoonberrySeedlingVoxel;
                    return true;

                case StageSprouting:
                    // Moonberry uses a distinct voxel at each of the four stages. The plain bush
                    // is the sprouting look.
                    voxel = MoonberryBushVoxel;
                    return true;

                case StageGrowing:
                    voxel = MoonberryBushUnripeVoxel;
                    return true;

                case StageMature:
                    voxel = MoonberryBushRipeVoxel;
                    return true;
            }
        }

        // Reached for any crop other than rice or moonberry, or for an out-of-range moonberry
        // stage.
        return false;
    }

    /// <summary>Whether a surface is worked or workable ground: the tilled soil
    /// itself or any tillable ground.</summary>
    public static bool IsTreeGround(ContentKey voxel) => voxel == TilledSoilVoxel || IsTillable(voxel);

    /// <summary>What a hoe works into: mossy earth, bamboo root turf and the
    /// earth world's dirt and turf tops. Desert, snow, beach and sand are
    /// excluded outright.</summary>
    public static bool IsTillable(ContentKey voxel)
    {
        // These two are accepted by exact key, before and apart from the path rules below.
        if (voxel == BuiltInWorldPackIds.MossyEarthVoxel || voxel == BuiltInWorldPackIds.BambooRootTurfVoxel)
        {
            return true;
        }

        // A key with no value cannot match any path and is not tillable.
        var value = voxel.Value;
        if (value is null || !value.StartsWith("built_in:voxel/vp/worlds/", System.StringComparison.Ordinal))
        {
            return false;
        }

        // These checks run before the suffix test, so a key ending in "top" is still refused if
        // "snow" or "sand" appears anywhere in it. The match is a plain substring, so it also
        // catches longer words containing these.
        if (value.Contains("desert") || value.Contains("snow") || value.Contains("beach") || value.Contains("sand"))
        {
            return false;
        }

        // The suffix is tested on the raw string, not on a path segment. Anything under the prefix
        // that ends in "dirt" or "top" passes.
        return value.EndsWith("dirt", System.StringComparison.Ordinal)
            || value.EndsWith("top", System.StringComparison.Ordinal);
    }

    /// <summary>One of the pack's voxels.</summary>
    public readonly struct Voxel
    {
        /// <param name="key">Voxel key.</param>
        /// <param name="assetName">Voxel asset name.</param>
        /// <param name="texture">Atlas texture name.</param>
        /// <param name="vietnamese">Vietnamese name.</param>
        /// <param name="english">English name.</param>
        /// <param name="drop">Hand-break drop.</param>
        /// <param name="plant">Whether it is a field crop's own plant.</param>
        internal Voxel(
            ContentKey key,
            string assetName,
            string texture,
            string vietnamese,
            string english,
            ContentKey drop,
            bool plant)
        {
            // The constructor is internal, so rows can only be built inside this assembly; outside
            // code reads them through Voxels.
            Key = key;
            AssetName = assetName;
            Texture = texture;
            VietnameseName = vietnamese;
            EnglishName = english;
            Drop = drop;
            IsPlant = plant;
        }

        public ContentKey Key { get; }
        public string AssetName { get; }
        public string Texture { get; }
        public string VietnameseName { get; }
        public string EnglishName { get; }
        public ContentKey Drop { get; }
        public bool IsPlant { get; }
    }
}
