/*
 * Builds the base pack's asset table once, in a fixed order, and assembles the pack's declarations
 * from it. CreateAssets adds a voxel entry for every built-in item asset under built_in:item/,
 * then the shape top halves, the ten earth and ten floating islands biomes, and the two world
 * generation assets. Assets holds that table, and Select, the biome lists and WorldGeneration all
 * read from it. CreatePack walks the table and a set of fixed definitions to emit stat, voxel,
 * item, hidden, biome, generation, dimension, portal, tool use, template and recipe declarations,
 * in that order. Any hash not taken from an asset comes from SourceHash, which adds a pack domain
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The Basic pack (built_in:base): the Voxel Play world voxels and their item twins, the shape
/// and door states, the earth and floating islands biomes, world generations, dimensions and
/// portals, the health, hunger and thirst stats, the harvest profile, the house template and the
/// basic recipes.
/// </summary>
public static class BuiltInContentCatalog
{
    private static readonly SemanticVersion VersionOne = SemanticVersion.Parse("1.0.0");
    /// <summary>
    /// The range from 1.0.0 to 2.0.0 that the manifest requires of the foundation pack;
    /// VersionConstraint decides whether each bound is inclusive.
    /// </summary>
    private static readonly VersionConstraint FoundationVersion = new(SemanticVersion.Parse("1.0.0"), SemanticVersion.Parse("2.0.0"));
    /// <summary>
    /// This root goes in front of every asset path, and CreateAssets and Authored add a relative
    /// path and '.asset' after it.
    /// </summary>
    private const string Resources = "Assets/WorldPacks/BuiltIn/Resources/";
    /// <summary>
    /// FloatingIslandsBiomes also uses this prefix to exclude earth biomes, so no floating islands
    /// biome key may start with it.
    /// </summary>
    private const string EarthBiomes = "built_in:biome/vp/worlds/earth/biomes/";

    /// <summary>
    /// Voxels first (one for each built-in item twin, then the internal top halves of the shape
    /// families), then biomes, then the two world definitions.
    /// </summary>
    public static IReadOnlyList<BuiltInAssetEntry> Assets { get; } = Array.AsReadOnly(CreateAssets());

    /// <summary>
    /// The two positions sit at heights 80 and 2 500, the spawn heights of the ground and floating
    /// islands dimensions in CreatePack; this portal uses z 8 and the return portal z 0.
    /// </summary>
    public static WorldPortalDefinition GroundToSkyPortal { get; } = new(BuiltInWorldPackIds.GroundToSkyPortal,
        BuiltInWorldPackIds.GroundDimension, BuiltInWorldPackIds.FloatingIslandsDimension, default, false,
        new WorldPosition3D(0, 80, 8), new WorldPosition3D(0, 2_500, 8), 0d);

    /// <summary>
    /// The reverse of GroundToSkyPortal, with the two heights swapped and both positions at z 0.
    /// </summary>
    public static WorldPortalDefinition SkyToGroundPortal { get; } = new(BuiltInWorldPackIds.SkyToGroundPortal,
        BuiltInWorldPackIds.FloatingIslandsDimension, BuiltInWorldPackIds.GroundDimension, default, false,
        new WorldPosition3D(0, 2_500, 0), new WorldPosition3D(0, 80, 0), 0d);

    /// <summary>The voxels of the Voxel Play worlds (everything but the shape families).</summary>
    public static IReadOnlyList<BuiltInAssetEntry> BasicEnvironmentVoxels() => Select(ContentKind.Voxel, "built_in:voxel/vp/");

    /// <summary>
    /// Matches only biome keys under the earth prefix, which are the ten earth biomes that
    /// CreateAssets adds.
    /// </summary>
    public static IReadOnlyList<BuiltInAssetEntry> BasicEarthBiomes() => Select(ContentKind.Biome, EarthBiomes);

    /// <summary>
    /// Picks biomes by exclusion rather than by prefix, so any biome outside the earth prefix lands
    /// here; with the current table that is the ten floating islands biomes.
    /// </summary>
    public static IReadOnlyList<BuiltInAssetEntry> FloatingIslandsBiomes()
    {
        List<BuiltInAssetEntry> biomes = new();
        foreach (BuiltInAssetEntry entry in Assets)
            if (entry.Kind == ContentKind.Biome && !entry.Key.Value.StartsWith(EarthBiomes, StringComparison.Ordinal)) biomes.Add(entry);
        return biomes.AsReadOnly();
    }

    public static WorldPackDefinition CreatePack()
    {
        // The pack is version 1.0.0 and depends on the foundation pack within FoundationVersion.
        WorldPackManifest manifest = new(BuiltInWorldPackIds.Basic, VersionOne, new[] { new WorldPackDependency(BuiltInWorldPackIds.Foundation, FoundationVersion) });
        // All three stats run from 0 to 100 and start full at 100.
        WorldStatDefinition[] stats =
        {
            new(BuiltInWorldPackIds.Health, 0, 100, 100),
            new(BuiltInWorldPackIds.Hunger, 0, 100, 100),
            new(BuiltInWorldPackIds.Thirst, 0, 100, 100),
        };
        List<ContentDeclaration> declarations = new();
        // A stat hash covers its key, minimum, maximum and initial value joined by '|', so health
        // hashes the domain prefix, then its key, then '|0|100|100'; changing any bound changes
        // the hash.
        foreach (WorldStatDefinition stat in stats)
            declarations.Add(new ContentDeclaration(stat.Key, ContentKind.Stat, 1, SourceHash(stat.Key.Value + "|" + stat.Minimum + "|" + stat.Maximum + "|" + stat.InitialValue)));
        foreach (BuiltInAssetEntry entry in Assets)
        {
            // Biomes and world generations are skipped here and declared later, after the hidden
            // shape and door declarations.
            if (entry.Kind != ContentKind.Voxel) continue;
            // The voxel and its item share the asset's source hash, and the item passes the voxel
            // key as its trailing argument.
            declarations.Add(BuiltInNaturalDrops.Apply(new ContentDeclaration(entry.Key, ContentKind.Voxel, 1, entry.SourceHash)));
            // Internal top halves have no item of their own.
            if (!BuiltInShapeContentCatalog.IsInternalAuthoredVoxel(entry.Key))
                declarations.Add(BuiltInNativeItemDefinitions.Apply(new ContentDeclaration(entry.ItemKey, ContentKind.Item, 1, entry.SourceHash, entry.Key)));
        }
        // Shape and door hidden declarations are both derived from the full asset table and follow
        // every voxel and item.
        declarations.AddRange(BuiltInShapeContentCatalog.CreateHiddenDeclarations(Assets));
        declarations.AddRange(BuiltInDoorContentCatalog.CreateHiddenDeclarations(Assets));
        foreach (BuiltInAssetEntry entry in Assets)
            if (entry.Kind == ContentKind.Biome) declarations.Add(new ContentDeclaration(entry.Key, ContentKind.Biome, 1, entry.SourceHash));
        // The ground generation gets the earth biomes plus the ore and cave rules; the floating
        // islands generation gets the other biomes without them.
        declarations.Add(WorldGeneration(BuiltInWorldPackIds.BasicWorldGeneration, BasicEarthBiomes(), true));
        declarations.Add(WorldGeneration(BuiltInWorldPackIds.FloatingIslandsWorldGeneration, FloatingIslandsBiomes(), false));
        // Each dimension names a world generation declared just above and spawns at x 0, z 0, at
        // the height its portals use.
        WorldDimensionDefinition[] dimensions =
        {
            new(BuiltInWorldPackIds.GroundDimension, BuiltInWorldPackIds.BasicWorldGeneration, "Mặt đất", new WorldPosition3D(0, 80, 0), 0d),
            new(BuiltInWorldPackIds.FloatingIslandsDimension, BuiltInWorldPackIds.FloatingIslandsWorldGeneration, "Quần đảo bay", new WorldPosition3D(0, 2_500, 0), 0d),
        };
        // The hash covers only the dimension key and generation key, so the display name and spawn
        // point do not feed into it.
        foreach (WorldDimensionDefinition dimension in dimensions)
            declarations.Add(new ContentDeclaration(dimension.Key, ContentKind.Dimension, 1, SourceHash(dimension.Key.Value + "|" + dimension.WorldGenerationKey.Value), dimension.WorldGenerationKey));
        WorldPortalDefinition[] portals = { GroundToSkyPortal, SkyToGroundPortal };
        // A portal's hash and references both cover its source and destination dimensions, so both
        // dimensions must be declared before it.
        foreach (WorldPortalDefinition portal in portals)
            declarations.Add(new ContentDeclaration(portal.Key, ContentKind.Portal, 1,
                SourceHash(portal.Key.Value + "|" + portal.SourceDimension.Value + "|" + portal.DestinationDimension.Value), portal.SourceDimension, portal.DestinationDimension));
        declarations.Add(BuiltInToolUseCatalog.CreateDeclaration());
        foreach (BuiltInTemplateRow template in BuiltInTemplateCatalog.Rows) declarations.Add(template.Declaration());
        // Declarations follow recipe order: timber and house recipes first, then gold block (4
        // gold ore and 1 coal), pickaxe (2 planks and 3 stone) and house blueprint (1 plank and 1
        // coal).
        List<CraftingRecipeDefinition> recipes = CreateProcessAndHouseRecipes();
        recipes.AddRange(new CraftingRecipeDefinition[]
        {
            new(BuiltInCraftingContent.GoldBlockRecipeKey, new[] { new CraftingIngredient(BuiltInCraftingContent.GoldOreItemKey, 4), new CraftingIngredient(BuiltInCraftingContent.CoalItemKey, 1) }, BuiltInCraftingContent.GoldBlockItemKey),
            new(BuiltInCraftingContent.PickaxeRecipeKey, new[] { new CraftingIngredient(BuiltInCraftingContent.ForestPlankItemKey, 2), new CraftingIngredient(BuiltInCraftingContent.StoneBlockItemKey, 3) }, BuiltInCraftingContent.PickaxeItemKey),
            new(BuiltInCraftingContent.HouseBlueprintRecipeKey, new[] { new CraftingIngredient(BuiltInCraftingContent.ForestPlankItemKey, 1), new CraftingIngredient(BuiltInCraftingContent.CoalItemKey, 1) }, BuiltInTemplateCatalog.HouseItem),
        });
        foreach (CraftingRecipeDefinition recipe in recipes) declarations.Add(BuiltInCraftingContent.CreateDeclaration(recipe));
        return new WorldPackDefinition(manifest, declarations, stats, craftingRecipes: recipes, dimensions: dimensions, portals: portals);
    }

    /// <summary>
    /// A log of each timber species splits into four of its planks. The house construction
    /// recipes, in the order of their keys, turn one plank of a species into one floor, wood wall
    /// or roof block, one soil into one packed soil block and one stone block into one brick wall
    /// block: the materials the house template spends.
    /// </summary>
    private static List<CraftingRecipeDefinition> CreateProcessAndHouseRecipes()
    {
        // Key prefix for the house material items; the pieces and the packed soil block add their
        // names to it.
        const string buildings = "built_in:item/vp/worlds/earth/voxels/buildings/";
        List<CraftingRecipeDefinition> recipes = new();
        IReadOnlyList<string> species = BuiltInTimberCatalog.Species;
        // LogItemKeys and PlankItemKeys must line up with Species index by index; the trailing 4
        // is the yield of four planks per log.
        for (int index = 0; index < species.Count; index++)
            recipes.Add(new CraftingRecipeDefinition(ContentKey.Parse("built_in:recipe/process/timber/" + species[index] + "/plank"),
                new[] { new CraftingIngredient(BuiltInCraftingSubstitutions.LogItemKeys[index], 1) }, BuiltInCraftingSubstitutions.PlankItemKeys[index], 4));
        // The house keys are consumed strictly in order through next: species by piece, then the
        // four soils, then the brick wall, which is 3S + 5 keys for S species; for example, 3
        // species use 14 keys, and index 13 is the brick wall.
        IReadOnlyList<ContentKey> house = BuiltInCraftingContent.HouseConstructionRecipeKeys;
        string[] pieces = { "voxelbuildingfloor", "voxelbuildingwoodwall", "voxelbuildingroof" };
        // The dirt and top items of forest and grassland all convert into the same packed soil
        // block.
        string[] soils = { "forest/voxelforestdirt", "forest/voxelforesttop", "grassland/voxelgrasslanddirt", "grassland/voxelgrasslandtop" };
        int next = 0;
        for (int index = 0; index < species.Count; index++)
            foreach (string piece in pieces)
                recipes.Add(Convert(house[next++], BuiltInCraftingSubstitutions.PlankItemKeys[index], ContentKey.Parse(buildings + piece)));
        foreach (string soil in soils)
            recipes.Add(Convert(house[next++], ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/" + soil), ContentKey.Parse(buildings + "voxelbuildingsoil")));
        // next is not advanced here because the brick wall takes the final key.
        recipes.Add(Convert(house[next], BuiltInCraftingContent.StoneBlockItemKey, ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/brickwall/voxelbrickwall")));
        return recipes;
    }

    /// <summary>
    /// This is a one-for-one recipe that leaves out the yield argument the plank recipes pass.
    /// </summary>
    private static CraftingRecipeDefinition Convert(ContentKey key, ContentKey ingredient, ContentKey result) =>
        new(key, new[] { new CraftingIngredient(ingredient, 1) }, result);

    private static ContentDeclaration WorldGeneration(ContentKey key, IReadOnlyList<BuiltInAssetEntry> biomes, bool naturalResources)
    {
        // Single needs exactly one asset with this key, so each world generation key must appear
        // once in CreateAssets.
        BuiltInAssetEntry world = Assets.Single(entry => entry.Key == key);
        // A generation references the biomes it selects and the world voxels its contribution lists.
        List<ContentKey> references = new();
        foreach (BuiltInAssetEntry biome in biomes) references.Add(biome.Key);
        // Both generations reference every basic environment voxel, not only the voxels their
        // biomes use.
        foreach (BuiltInAssetEntry voxel in BasicEnvironmentVoxels()) references.Add(voxel.Key);
        // Only the ground world carries the built-in ore and cave rules.
        Hash256 hash = naturalResources ? BuiltInNaturalResourceProfile.ComputeWorldGenerationSourceHash(world.SourceHash) : world.SourceHash;
        return new ContentDeclaration(key, ContentKind.WorldGeneration, 1, hash, references.ToArray());
    }

    private static BuiltInAssetEntry[] CreateAssets()
    {
        List<BuiltInAssetEntry> assets = new();
        // A built-in voxel shares its path and baked dependencies with its item twin.
        foreach (BuiltInAssetEntry item in BuiltInNativeItemAssets.Assets)
        {
            // Item assets outside built_in:item/ are skipped because the voxel key is built by
            // swapping that prefix.
            if (!item.Key.Value.StartsWith("built_in:item/", StringComparison.Ordinal)) continue;
            // For example, built_in:item/vp/a/b becomes built_in:voxel/vp/a/b.
            string key = "built_in:voxel/" + item.Key.Value.Substring("built_in:item/".Length);
            // ':' and '/' are flattened to '_', so built_in:voxel/vp/a/b maps to Resources +
            // "WorldVoxels/built_in_voxel_vp_a_b.asset"; the voxel reuses its item's dependency
            // hash.
            assets.Add(new BuiltInAssetEntry(key, ContentKind.Voxel, Resources + "WorldVoxels/" + key.Replace(':', '_').Replace('/', '_') + ".asset", item.DependencyHash));
        }
        // Each shape family adds its slab and stairs top halves, the internal voxels that
        // CreatePack gives no item.
        foreach (BuiltInShapeFamilyDescriptor family in BuiltInShapeContentCatalog.Families())
            foreach (ContentKey key in new[] { family.SlabTop, family.StairsTop })
                assets.Add(Authored(key.Value, ContentKind.Voxel, "WorldVoxels/" + key.Value.Replace(':', '_').Replace('/', '_')));
        foreach (string biome in new[] { "bare", "desert", "forest", "grassland", "rainforest", "savannah", "shrubland", "snow", "taiga", "tundra" })
            assets.Add(Authored(EarthBiomes + biome, ContentKind.Biome, "Worlds/BuiltIn/Vendor/Worlds/Earth/Biomes/" + biome));
        // Each floating islands biome takes the last segment of its key as its file name.
        foreach (ContentKey biome in new[]
        {
            BuiltInWorldPackIds.FloatingIslandsBareBiome, BuiltInWorldPackIds.FloatingIslandsForestBiome, BuiltInWorldPackIds.FloatingIslandsRainforestBiome,
            BuiltInWorldPackIds.FloatingIslandsShrublandBiome, BuiltInWorldPackIds.FloatingIslandsTundraBiome, BuiltInWorldPackIds.FloatingIslandsGrasslandBiome,
            BuiltInWorldPackIds.FloatingIslandsSavannahBiome, BuiltInWorldPackIds.FloatingIslandsDesertBiome, BuiltInWorldPackIds.FloatingIslandsTaigaBiome,
            BuiltInWorldPackIds.FloatingIslandsSnowBiome,
        })
            assets.Add(Authored(biome.Value, ContentKind.Biome, "Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/Biomes/" + biome.Value.Substring(biome.Value.LastIndexOf('/') + 1)));
        // The world generations come last, and WorldGeneration finds them by key through Single.
        assets.Add(Authored(BuiltInWorldPackIds.BasicWorldGeneration.Value, ContentKind.WorldGeneration, "Worlds/BuiltIn/BuiltIn"));
        assets.Add(Authored(BuiltInWorldPackIds.FloatingIslandsWorldGeneration.Value, ContentKind.WorldGeneration, "Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/FloatingIslands"));
        return assets.ToArray();
    }

    /// <summary>An authored asset with no item twin; its dependency hash covers its resource path.</summary>
    private static BuiltInAssetEntry Authored(string key, ContentKind kind, string resourcePath) =>
        new(key, kind, Resources + resourcePath + ".asset", Hash256.Compute(Encoding.UTF8.GetBytes(resourcePath)).ToString());

    /// <summary>
    /// Filters Assets by kind and ordinal key prefix and keeps the table order.
    /// </summary>
    private static IReadOnlyList<BuiltInAssetEntry> Select(ContentKind kind, string prefix)
    {
        List<BuiltInAssetEntry> selected = new();
        foreach (BuiltInAssetEntry entry in Assets)
            if (entry.Kind == kind && entry.Key.Value.StartsWith(prefix, StringComparison.Ordinal)) selected.Add(entry);
        return selected.AsReadOnly();
    }

    /// <summary>
    /// The domain prefix keeps these hashes apart from a hash of the same descriptor text computed
    /// without it.
    /// </summary>
    private static Hash256 SourceHash(string descriptor) => Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza.builtin-pack.v1|" + descriptor));
}
