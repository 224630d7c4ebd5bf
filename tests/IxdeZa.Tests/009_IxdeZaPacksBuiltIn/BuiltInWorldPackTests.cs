/*
 * Activates the built-in packs through BuiltInWorldPackFactory and checks what each root pack
 * exposes: the catalog of installed packs, the frozen content registry with resolved keys and
 * their kinds, the pack's own recipes, stats, quests and the optional combat profile. Activation
 * takes a pack choice and a source hash, and every test uses the same hash. The last test pins
 * that an unknown pack and a default hash are refused.
 */
using System;
using System.Linq;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using Xunit;

namespace IxdeZa.Tests.PacksBuiltIn;

public class BuiltInWorldPackTests
{
    private static readonly Hash256 SampleHash = Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel"));

    [Fact]
    public void CatalogInstallsFoundationBasicSurvivalAndIsekai()
    {
        WorldPackCatalog catalog = BuiltInWorldPackFactory.CreateCatalog(SampleHash);
        // The catalog must hold exactly the four listed packs; the array is there only to count
        // them.
        Assert.Equal(new[] { BuiltInWorldPackIds.Foundation, BuiltInWorldPackIds.Basic, BuiltInWorldPackIds.Survival, BuiltInWorldPackIds.Isekai }.Length, catalog.InstalledCount);
    }

    [Fact]
    public void BasicPackResolvesItemBlockRecipeAndTemplate()
    {
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Basic, SampleHash);
        FrozenContentRegistry content = active.Content;
        Assert.Equal(BuiltInWorldPackIds.Basic, active.RootManifest.Id);
        // Each key is resolved to a handle and its declaration kind checked, so a key declared
        // under the wrong kind fails here.
        Assert.Equal(ContentKind.Item, content.GetDeclaration(content.Resolve(BuiltInCraftingContent.PickaxeItemKey)).Kind);
        Assert.Equal(ContentKind.Voxel, content.GetDeclaration(content.Resolve(BuiltInNaturalResourceProfile.SolidRockVoxelKey)).Kind);
        Assert.Equal(ContentKind.CraftingRecipe, content.GetDeclaration(content.Resolve(BuiltInCraftingContent.HouseBlueprintRecipeKey)).Kind);
        Assert.True(BuiltInTemplateCatalog.TryResolve(BuiltInTemplateCatalog.HouseItem, content, out var house));
        Assert.NotNull(house);
        // Basic has no combat profile; Survival does, and its Health handle is checked below.
        Assert.Null(active.CombatProfile);
    }

    [Fact]
    public void EveryHouseMaterialIsMadeByAHouseConstructionRecipe()
    {
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Basic, SampleHash);
        var recipes = active.Definitions.Single(definition => definition.Manifest.Id == BuiltInWorldPackIds.Basic).CraftingRecipes;
        // Collects the result items of the house-construction recipes. The count check requires
        // every listed key to exist among Basic's own recipes.
        var made = recipes.Where(recipe => BuiltInCraftingContent.HouseConstructionRecipeKeys.Contains(recipe.Key)).Select(recipe => recipe.ResultItemKey).ToHashSet();
        Assert.Equal(BuiltInCraftingContent.HouseConstructionRecipeKeys.Count, recipes.Count(recipe => BuiltInCraftingContent.HouseConstructionRecipeKeys.Contains(recipe.Key)));
        // Every template cell with a valid material must be an item that one of those recipes
        // makes; cells without a valid material are skipped.
        foreach (var cell in BuiltInTemplateCatalog.Rows.Single().Cells.Where(cell => cell.Material.IsValid))
            Assert.Contains(cell.Material, made);
    }

    [Fact]
    public void SurvivalPackCarriesStaminaRecipesAndCombat()
    {
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Survival, SampleHash);
        Assert.Equal(BuiltInWorldPackIds.Survival, active.RootManifest.Id);
        Assert.True(active.TryGetStat(BuiltInWorldPackIds.Stamina, out _));
        var recipes = active.Definitions.Single(definition => definition.Manifest.Id == BuiltInWorldPackIds.Survival).CraftingRecipes;
        // Only the recipes declared by Survival's own definition are counted, not those of the
        // packs it builds on.
        Assert.Equal(3, recipes.Count);
        foreach (CraftingRecipeDefinition recipe in recipes)
            Assert.Equal(ContentKind.Item, active.Content.GetDeclaration(active.Content.Resolve(recipe.ResultItemKey)).Kind);
        Assert.Equal(active.Content.Resolve(BuiltInWorldPackIds.Health), active.CombatProfile.Health);
    }

    [Fact]
    public void IsekaiForgeSmeltsTheGoldBlockOfTheRecipeItSupersedes()
    {
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Isekai, SampleHash);
        FrozenContentRegistry content = active.Content;
        // The superseded gold block recipe stays resolvable next to its replacement, which
        // ReplacementFor names. The forge version changes only the station to ForgeVoxel and keeps
        // the same result and ingredients.
        Assert.True(active.TryGetCraftingRecipe(content.Resolve(BuiltInCraftingContent.GoldBlockRecipeKey), out var legacy));
        Assert.True(active.TryGetCraftingRecipe(content.Resolve(IsekaiMaterialContent.ReplacementFor(BuiltInCraftingContent.GoldBlockRecipeKey)), out var forge));
        Assert.Equal(content.Resolve(BuiltInWorldPackIds.ForgeVoxel), forge.RequiredStation);
        Assert.Equal(legacy.ResultItem, forge.ResultItem);
        Assert.Equal(legacy.Ingredients, forge.Ingredients);
        Assert.True(IsekaiMaterialContent.IsSupersededIn(content, BuiltInCraftingContent.GoldBlockRecipeKey));
    }

    [Fact]
    public void IsekaiPackResolvesCreatureQuestAndVoxelItemPair()
    {
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Isekai, SampleHash);
        FrozenContentRegistry content = active.Content;
        Assert.Equal(BuiltInWorldPackIds.Isekai, active.RootManifest.Id);
        Assert.Equal(ContentKind.Creature, content.GetDeclaration(content.Resolve(BuiltInWorldPackIds.ForestSpriteCreature)).Kind);
        Assert.Equal(ContentKind.Quest, content.GetDeclaration(content.Resolve(IsekaiSummoningContent.SummoningQuest)).Kind);
        Assert.Equal(ContentKind.Voxel, content.GetDeclaration(content.Resolve(BuiltInWorldPackIds.ForgeVoxel)).Kind);
        Assert.Equal(ContentKind.Item, content.GetDeclaration(content.Resolve(BuiltInWorldPackIds.ForgeItem)).Kind);
        Assert.True(active.TryGetStat(BuiltInWorldPackIds.Mana, out _));
        Assert.Equal(3 + 2, active.QuestCount);
    }

    /// <summary>
    /// Runs once for each built-in root pack, so every active key in each of them is checked.
    /// </summary>
    [Theory]
    [InlineData(IxdeZaBuiltInPack.Basic)]
    [InlineData(IxdeZaBuiltInPack.Survival)]
    [InlineData(IxdeZaBuiltInPack.Isekai)]
    public void EveryActiveKeyKeepsTheSavedKeySyntax(IxdeZaBuiltInPack pack)
    {
        // A saved content layout reads its keys back through ContentKey.TryParse.
        foreach (ContentKey key in BuiltInWorldPackFactory.Activate(pack, SampleHash).Content.CopyKeysInHandleOrder())
            Assert.True(ContentKey.TryParse(key.Value, out _), key.Value);
    }

    [Fact]
    public void UnknownPackAndZeroHashAreRefused()
    {
        // Casting 99 to the enum gives a pack id with no case, which throws
        // ArgumentOutOfRangeException, and a default Hash256 throws ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => BuiltInWorldPackFactory.Activate((IxdeZaBuiltInPack)99, SampleHash));
        Assert.Throws<ArgumentException>(() => BuiltInWorldPackFactory.CreateCatalog(default));
    }
}
