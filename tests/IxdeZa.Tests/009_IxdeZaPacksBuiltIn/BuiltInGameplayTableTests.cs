/*
 * Checks the built-in data tables that feed pack content: recipes and plank substitutes, natural
 * and creature drops, spawn rows, mining durability, tool use, localization, the house template
 * and doors. Most tables are static rows that become ContentDeclaration values. The tests pin the
 * rules that keep those declarations consistent: keys are unique, every key a declaration uses is
 * listed in its References, rows come in a stable order, and rewritten content gets a new source
 * hash.
 */
using System;
using System.Linq;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using Xunit;

namespace IxdeZa.Tests.PacksBuiltIn;

public class BuiltInGameplayTableTests
{
    /// <summary>
    /// A hash of a fixed path string, used wherever a declaration or a pack activation needs a
    /// source hash.
    /// </summary>
    private static readonly Hash256 SampleHash = Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel"));
    private static readonly ContentKey GrasslandTop = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslandtop");
    private static readonly ContentKey GrasslandDirtItem = ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/grassland/voxelgrasslanddirt");

    [Fact]
    public void SharedRecipesAreDeclaredWithTheirReferencesAndPlanksSubstitute()
    {
        var recipes = BuiltInCraftingContent.CreateRecipes();
        // Recipe keys must be unique: the distinct count has to equal the full count.
        Assert.Equal(recipes.Count, recipes.Select(recipe => recipe.Key).Distinct().Count());
        var recipe = recipes[0];
        var declaration = BuiltInCraftingContent.CreateDeclaration(recipe);
        Assert.Equal(ContentKind.CraftingRecipe, declaration.Kind);
        Assert.Contains(recipe.ResultItemKey, declaration.References);
        Assert.Contains(recipe.RequiredStationKey, declaration.References);
        // References must include the result item, the station and every ingredient item.
        Assert.All(recipe.Ingredients, ingredient => Assert.Contains(ingredient.ItemKey, declaration.References));

        var content = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Basic, SampleHash).Content;
        // The catalog is built from activated Basic content and compares resolved handles: the
        // first two plank keys are substitutes for each other, while a plank and a stone are not.
        var substitutions = BuiltInCraftingSubstitutions.CreateCatalog(content);
        Assert.True(substitutions.AreSubstitutes(content.Resolve(BuiltInCraftingSubstitutions.PlankItemKeys[0]), content.Resolve(BuiltInCraftingSubstitutions.PlankItemKeys[1])));
        Assert.False(substitutions.AreSubstitutes(content.Resolve(BuiltInCraftingSubstitutions.PlankItemKeys[0]), content.Resolve(BuiltInCraftingSubstitutions.StoneItemKeys[0])));
    }

    [Fact]
    public void NaturalDropRewritesOnlyItsVoxel()
    {
        var voxel = new ContentDeclaration(GrasslandTop, ContentKind.Voxel, 1, SampleHash);
        // Apply on a voxel adds its drop item to References and changes SourceHash; any other kind
        // is returned as the very same instance.
        var dropped = BuiltInNaturalDrops.Apply(voxel);
        Assert.Contains(GrasslandDirtItem, dropped.References);
        Assert.NotEqual(voxel.SourceHash, dropped.SourceHash);
        var item = new ContentDeclaration(GrasslandDirtItem, ContentKind.Item, 1, SampleHash);
        Assert.Same(item, BuiltInNaturalDrops.Apply(item));
    }

    [Fact]
    public void CreatureDropsRollTheCreaturesRows()
    {
        // The Random is seeded for a repeatable roll. The road mimic has one row, copper coins
        // between 3 and 6, and a creature with no rows gets an empty list.
        var drops = BuiltInCreatureDrops.ResolveDrops(BuiltInWorldPackIds.RoadMimicCreature, new Random(7));
        var coins = Assert.Single(drops);
        Assert.Equal(BuiltInWorldPackIds.CopperCoinItem, coins.ItemKey);
        Assert.InRange(coins.Quantity, 3, 6);
        Assert.False(BuiltInCreatureDrops.HasRows(BuiltInWorldPackIds.LostCatCreature));
        Assert.Empty(BuiltInCreatureDrops.ResolveDrops(BuiltInWorldPackIds.LostCatCreature, new Random(7)));
    }

    [Fact]
    public void CreatureSpawnsBelongToTheirWorldAndLieOnTheirRing()
    {
        var rows = BuiltInCreatureSpawns.ForWorld(BuiltInWorldPackIds.Isekai, BuiltInWorldPackIds.IsekaiWorldGeneration);
        Assert.NotEmpty(rows);
        // Rows must come back already sorted by key in ordinal order, and a pack and generation
        // pair with no spawns gives an empty list.
        Assert.Equal(rows.Select(row => row.Key.Value).OrderBy(value => value, StringComparer.Ordinal), rows.Select(row => row.Key.Value));
        Assert.Empty(BuiltInCreatureSpawns.ForWorld(BuiltInWorldPackIds.Survival, BuiltInWorldPackIds.BasicWorldGeneration));
        foreach (var row in rows)
        {
            // For seed 42 and index 0, each candidate's square-ring distance, the larger of |x|
            // and |z|, must lie between the row's MinRadius and MaxRadius.
            row.Candidate(42u, 0, out int x, out int z);
            Assert.InRange(Math.Max(Math.Abs(x), Math.Abs(z)), row.MinRadius, row.MaxRadius);
        }
        // SourceHash depends on the world pair, so different pairs hash differently.
        Assert.NotEqual(BuiltInCreatureSpawns.SourceHash(BuiltInWorldPackIds.Isekai, BuiltInWorldPackIds.IsekaiWorldGeneration),
            BuiltInCreatureSpawns.SourceHash(BuiltInWorldPackIds.Survival, BuiltInWorldPackIds.BasicWorldGeneration));
    }

    [Fact]
    public void MiningDurabilityFollowsOresAndToolRows()
    {
        // Durability is chosen by voxel key: ore, solid rock and grassland soil each have their
        // own value, and a voxel found in no table falls back to DefaultDurability.
        Assert.Equal(BuiltInMiningProfile.OreDurability, BuiltInMiningProfile.Durability(BuiltInNaturalResourceProfile.GoldOreVoxelKey));
        Assert.Equal(BuiltInMiningProfile.StoneDurability, BuiltInMiningProfile.Durability(BuiltInNaturalResourceProfile.SolidRockVoxelKey));
        Assert.Equal(BuiltInMiningProfile.SoilDurability, BuiltInMiningProfile.Durability(GrasslandTop));
        Assert.Equal(BuiltInMiningProfile.DefaultDurability, BuiltInMiningProfile.Durability(BuiltInWorldPackIds.SampleVoxel));
    }

    [Fact]
    public void ToolUseProfileNeedsARowForEveryHarvestingItem()
    {
        var declaration = BuiltInToolUseCatalog.CreateDeclaration();
        Assert.Equal(ContentKind.ToolUseProfile, declaration.Kind);
        Assert.Contains(BuiltInCraftingContent.PickaxeItemKey, declaration.References);
        // The pickaxe's stone block rule reaches the family's merged slab state.
        Assert.Contains(ContentKey.Parse("built_in:voxel/stone/state/slab_merged"), declaration.References);
        // Dropping the first row makes CreateDeclaration throw, because every harvesting item must
        // have a row.
        Assert.Throws<ArgumentException>(() => BuiltInToolUseCatalog.CreateDeclaration(BuiltInToolUseCatalog.Rows.Skip(1)));
    }

    [Fact]
    public void LocalizationCatalogHoldsEachKeyInEveryLanguage()
    {
        foreach (var tables in new[] { BuiltInLocalizationCatalog.CreateIxdeZaTables(), BuiltInLocalizationCatalog.CreateIsekaiTables() })
        {
            // Each set holds vi-VN and then en-US in that order, and the first key of the first
            // table must have a non-blank value in every locale.
            Assert.Equal(new[] { "vi-VN", "en-US" }, tables.Select(table => table.Locale.ToString()));
            var key = tables[0].Entries[0].Key;
            foreach (var table in tables)
                Assert.False(string.IsNullOrWhiteSpace(table.Entries.Single(entry => entry.Key == key).Value));
        }
        var vietnamese = BuiltInLocalizationCatalog.CreateIxdeZaTables()[0];
        Assert.Contains(vietnamese.Entries, entry => entry.Key == BuiltInLocalizationKeys.AppTitle);
    }

    [Fact]
    public void TemplateRowRoundTripsThroughItsCodec()
    {
        // Single requires exactly one template row, and TryGet returns that same instance.
        var row = BuiltInTemplateCatalog.Rows.Single();
        Assert.True(BuiltInTemplateCatalog.TryGet(BuiltInTemplateCatalog.HouseItem, out var found));
        Assert.Same(row, found);
        byte[] bytes = BuiltInTemplateCodec.Encode(row);
        var decoded = BuiltInTemplateCodec.Decode(bytes);
        Assert.Equal(row.SourceHash, decoded.SourceHash);
        Assert.Equal(row.Cells.Count, decoded.Cells.Count);
        // Encoding the decoded row reproduces the original bytes, and one extra trailing byte
        // makes Decode throw FormatException instead of ignoring it.
        Assert.Equal(bytes, BuiltInTemplateCodec.Encode(decoded));
        Assert.Throws<FormatException>(() => BuiltInTemplateCodec.Decode(bytes.Concat(new byte[] { 0 }).ToArray()));
    }

    [Fact]
    public void DoorsOpenIntoHiddenStatesOfTheirClosedVoxels()
    {
        var door = BuiltInDoorContentCatalog.Doors[0];
        Assert.True(BuiltInDoorContentCatalog.IsOpenState(door.OpenKey));
        Assert.False(BuiltInDoorContentCatalog.IsOpenState(door.ClosedKey));
        // One hidden Voxel declaration is made for each door, in Doors order, using the asset
        // list. With no assets it throws, and ToArray forces the whole sequence so the error is
        // raised inside Throws.
        var open = BuiltInDoorContentCatalog.CreateHiddenDeclarations(BuiltInContentCatalog.Assets).ToArray();
        Assert.Equal(BuiltInDoorContentCatalog.Doors.Select(d => d.OpenKey), open.Select(declaration => declaration.Key));
        Assert.All(open, declaration => Assert.Equal(ContentKind.Voxel, declaration.Kind));
        Assert.Throws<InvalidOperationException>(() => BuiltInDoorContentCatalog.CreateHiddenDeclarations(Array.Empty<BuiltInAssetEntry>()).ToArray());
    }
}
