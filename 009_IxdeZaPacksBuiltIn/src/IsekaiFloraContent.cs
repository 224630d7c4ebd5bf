using System.Linq;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The decorative flora the pack adds on top of the earth biomes: a species
/// list plus a per-biome mix table. Both live next to each other because they
/// must stay in step.
/// </summary>
public static class IsekaiFloraContent
{
    /// <summary>
    /// Static initializers run in textual order. The species fields must stay above Plants and
    /// BiomePlants, or those lists would capture default Plant values with default keys.
    /// </summary>
    public const int MaximumStack = 64;

    /// <summary>Tall grass — the meadow's filler.</summary>
    public static readonly Plant TallGrass = new("tall_grass", "FloraTallGrass", "Cỏ cao", "Tall grass", 1.05f, 0.75f, 1.15f, keepsItself: false);

    /// <summary>Grass tuft.</summary>
    public static readonly Plant GrassTuft = new("grass_tuft", "FloraGrassTuft", "Cỏ lông", "Grass tuft", 0.9f, 0.45f, 0.7f, keepsItself: false);

    /// <summary>Fern tufts.</summary>
    public static readonly Plant Fern = new("fern", "FloraFern", "Dương xỉ", "Fern", 1.1f, 0.6f, 0.9f);

    /// <summary>Reeds — swamp banks.</summary>
    public static readonly Plant Reeds = new("reeds", "FloraReeds", "Lau sậy", "Reeds", 1.0f, 1.2f, 1.6f);

    /// <summary>White daisy clump.</summary>
    public static readonly Plant Daisy = new("daisy", "FloraDaisy", "Cúc trắng", "White daisy", 0.85f, 0.55f, 0.75f);

    /// <summary>Yellow wild aster clump.</summary>
    public static readonly Plant YellowAster = new("yellow_aster", "FloraYellowAster", "Cúc dại vàng", "Yellow wild aster", 0.85f, 0.55f, 0.8f);

    /// <summary>Bellflower clump.</summary>
    public static readonly Plant Bellflower = new("bellflower", "FloraBellflower", "Hoa chuông tím", "Bellflower", 0.85f, 0.6f, 0.85f);

    /// <summary>Melastoma clump.</summary>
    public static readonly Plant Melastoma = new("melastoma", "FloraMelastoma", "Hoa mua", "Melastoma", 1.0f, 0.7f, 0.95f);

    /// <summary>Lantana clump.</summary>
    public static readonly Plant Lantana = new("lantana", "FloraLantana", "Hoa ngũ sắc", "Lantana", 0.9f, 0.55f, 0.8f);

    /// <summary>Dandelion clump.</summary>
    public static readonly Plant Dandelion = new("dandelion", "FloraDandelion", "Bồ công anh", "Dandelion", 0.8f, 0.45f, 0.6f);

    /// <summary>Snowbell clump — taiga, tundra and snow.</summary>
    public static readonly Plant Snowbell = new("snowbell", "FloraSnowbell", "Hoa tuyết", "Snowbell", 0.75f, 0.35f, 0.5f);

    /// <summary>Dry grass — the savannah backdrop.</summary>
    public static readonly Plant DryGrass = new("dry_grass", "FloraDryGrass", "Cỏ cháy", "Dry grass", 0.9f, 0.4f, 0.65f, keepsItself: false);

    /// <summary>Every species, in palette order.</summary>
    public static System.Collections.Generic.IReadOnlyList<Plant> Plants { get; } = System.Array.AsReadOnly<Plant>(
    [
        TallGrass, GrassTuft, Fern, Reeds, Daisy, YellowAster, Bellflower, Melastoma, Lantana, Dandelion, Snowbell, DryGrass,
    ]);

    /// <summary>Every species' voxel key.</summary>
    public static System.Collections.Generic.IEnumerable<ContentKey> VoxelKeys() => Plants.Select(static plant => plant.Key);

    /// <summary>Species that break back as themselves; the others drop rice
    /// seeds.</summary>
    public static System.Collections.Generic.IEnumerable<Plant> KeptPlants() => Plants.Where(static plant => plant.KeepsItself);

    /// <summary>
    /// Builds an earth-world biome key from its folder name, for example "forest" gives
    /// "built_in:biome/vp/worlds/earth/biomes/forest".
    /// </summary>
    private static ContentKey Earth(string biome) => ContentKey.Parse($"built_in:biome/vp/worlds/earth/biomes/{biome}");

    /// <summary>One flora species a biome can grow.</summary>
    public readonly struct BiomePlant
    {
        /// <param name="biome">The biome key.</param>
        /// <param name="plant">The species.</param>
        /// <param name="share">Selection weight among the biome's species.</param>
        /// <param name="minimumDensity">Density floor for the biome's flora.</param>
        internal BiomePlant(ContentKey biome, Plant plant, float share, float minimumDensity)
        {
            // Only the species' key is kept. The row does not carry the Plant itself.
            Biome = biome;
            Voxel = plant.Key;
            Share = share;
            MinimumDensity = minimumDensity;
        }

        public ContentKey Biome { get; }

        public ContentKey Voxel { get; }

        public float Share { get; }

        public float MinimumDensity { get; }
    }

    /// <summary>The decoration mix: grassland-family biomes carry the
    /// flower-and-tall-grass meadows, forests the fern undergrowth, dry biomes
    /// the dry grass. Densities are minimums.</summary>
    private static System.Collections.Generic.IEnumerable<BiomePlant> Mixes()
    {
        // Grasslands: tall grass with the flowers.
        foreach (var row in Mix(Earth("grassland"), 0.34f, (TallGrass, 0.30f), (GrassTuft, 0.12f), (Daisy, 0.07f), (YellowAster, 0.06f), (Dandelion, 0.05f), (Bellflower, 0.03f)))
        {
            // Shares are not normalized here. The grassland shares sum to 0.63 (0.30 + 0.12 + 0.07
            // + 0.06 + 0.05 + 0.03), and the forest shares sum to 0.40.
            yield return row;
        }

        foreach (var row in Mix(Earth("shrubland"), 0.18f, (TallGrass, 0.30f), (GrassTuft, 0.22f), (Melastoma, 0.10f), (Lantana, 0.08f), (YellowAster, 0.08f), (Daisy, 0.06f), (Dandelion, 0.05f), (Fern, 0.05f)))
        {
            yield return row;
        }

        foreach (var row in Mix(Earth("forest"), 0.50f, (Fern, 0.25f), (GrassTuft, 0.10f), (Bellflower, 0.05f)))
        {
            yield return row;
        }

        foreach (var row in Mix(Earth("rainforest"), 0.30f, (Fern, 0.45f), (TallGrass, 0.30f), (Lantana, 0.10f), (Melastoma, 0.10f)))
        {
            yield return row;
        }

        foreach (var row in Mix(Earth("savannah"), 0.15f, (DryGrass, 0.50f), (TallGrass, 0.30f), (YellowAster, 0.10f), (Lantana, 0.05f)))
        {
            yield return row;
        }

        // A zero floor, with dry grass as the only species. No share here forces any flora.
        foreach (var row in Mix(Earth("desert"), 0f, (DryGrass, 0.80f)))
        {
            yield return row;
        }

        // Cold biomes and the bare earth: taiga wears fern, grass tufts and a
        // little bellflower and snowbell, the tundra grass tufts, snowbell and
        // dry grass, snow mostly snowbell, and bare ground grass tufts and dry
        // grass.
        foreach (var row in Mix(Earth("taiga"), 0.16f, (Fern, 0.40f), (GrassTuft, 0.30f), (Bellflower, 0.10f), (Snowbell, 0.10f)))
        {
            yield return row;
        }

        foreach (var row in Mix(Earth("tundra"), 0.08f, (GrassTuft, 0.50f), (Snowbell, 0.30f), (DryGrass, 0.15f)))
        {
            yield return row;
        }

        // Snow and bare earth also carry a zero floor.
        foreach (var row in Mix(Earth("snow"), 0f, (Snowbell, 0.60f), (GrassTuft, 0.30f)))
        {
            yield return row;
        }

        foreach (var row in Mix(Earth("bare"), 0f, (GrassTuft, 0.60f), (DryGrass, 0.30f)))
        {
            yield return row;
        }

        // The pack's own lands: reeds and tall grass in the swamp, fern and
        // grass tufts in the bamboo grove.
        foreach (var row in Mix(BuiltInWorldPackIds.IsekaiSwampBiome, 0f, (Reeds, 0.30f), (TallGrass, 0.15f)))
        {
            yield return row;
        }

        foreach (var row in Mix(BuiltInWorldPackIds.IsekaiBambooGroveBiome, 0f, (Fern, 0.25f), (GrassTuft, 0.10f)))
        {
            yield return row;
        }
    }

    /// <summary>
    /// The biome's floor is copied onto every one of its rows. An empty list yields no rows, so
    /// that biome also drops out of BiomeKeys.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<BiomePlant> Mix(ContentKey biome, float minimumDensity, params (Plant Plant, float Share)[] plants)
    {
        foreach (var (plant, share) in plants)
        {
            yield return new(biome, plant, share, minimumDensity);
        }
    }

    /// <summary>Every biome the pack decorates.</summary>
    public static System.Collections.Generic.IEnumerable<ContentKey> BiomeKeys() => BiomePlants.Select(static row => row.Biome).Distinct();

    /// <summary>The per-biome decoration mix, declaration-ordered.</summary>
    public static System.Collections.Generic.IReadOnlyList<BiomePlant> BiomePlants { get; } = System.Array.AsReadOnly(Mixes().ToArray());

    /// <summary>Whether a terrain key is one of the pack's own species.</summary>
    public static bool IsFloraVoxel(ContentKey voxel)
    {
        // Linear scan over the twelve species. Any key outside Plants gives false.
        foreach (var plant in Plants)
        {
            if (plant.Key == voxel)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One flora species.</summary>
    public readonly struct Plant
    {
        /// <param name="keepsItself">Breaks back as itself; others drop rice seeds.</param>
        internal Plant(string name, string assetName, string vietnamese, string english, float width, float minHeight, float maxHeight, bool keepsItself = true)
        {
            // All keys and names derive from name, so names must be unique across species. For
            // example, "fern" gives the key "isekai:voxel/vegetation/fern", the drop
            // "isekai:item/fern" and the texture "isekai_flora_fern".
            Key = ContentKey.Parse($"isekai:voxel/vegetation/{name}");
            ItemAssetKey = name;
            KeepsItself = keepsItself;
            // With keepsItself false (tall grass, grass tuft, dry grass), no item key is made for
            // the species and breaking it gives rice seeds.
            Drop = keepsItself ? ContentKey.Parse($"isekai:item/{name}") : BuiltInWorldPackIds.RiceSeedItem;
            AssetName = assetName;
            Texture = $"isekai_flora_{name}";
            VietnameseName = vietnamese;
            EnglishName = english;
            Width = width;
            MinHeight = minHeight;
            MaxHeight = maxHeight;
        }

        public ContentKey Key { get; }

        public bool KeepsItself { get; }

        public ContentKey Drop { get; }

        public string ItemAssetKey { get; }

        public string AssetName { get; }

        public string Texture { get; }

        public string VietnameseName { get; }

        public string EnglishName { get; }

        public float Width { get; }

        public float MinHeight { get; }

        public float MaxHeight { get; }
    }
}
