/*
 * For each root pack, activates the pack, builds its runtime bindings and collects the
 * "ixdeza.contentKey" value of every native item. Every result key and ingredient key named by the
 * root pack's own crafting recipes must be in that set.
 */
using System.Linq;
using System.Text;
using IxdeZa.Bootstrap;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using Xunit;

namespace IxdeZa.Tests.Recipes;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with one another.
/// </summary>
[Collection("UnityEngine")]
public sealed class PackRecipeBindingTests
{
    [Theory]
    [InlineData(IxdeZaBuiltInPack.Survival)]
    [InlineData(IxdeZaBuiltInPack.Isekai)]
    public void EveryItemTheRootPacksRecipesNameBindsToANativeItem(IxdeZaBuiltInPack pack)
    {
        var hash = Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel|SampleVoxel"));
        ActiveWorldPackSet active = BuiltInWorldPackFactory.Activate(pack, hash);
        IxdeZaPackRuntimeBindings bindings = IxdeZaWorldSelection.PackBindingRegistry.Build(active);
        // Items without the property add a null entry to the set rather than being skipped.
        var bound = bindings.NativeItems.Select(item => item.GetPropertyValue("ixdeza.contentKey", (string)null)).ToHashSet();
        // Single throws unless exactly one definition carries the root manifest's id. Recipes from
        // the other active definitions are not checked.
        var root = active.Definitions.Single(definition => definition.Manifest.Id == active.RootManifest.Id);
        foreach (CraftingRecipeDefinition recipe in root.CraftingRecipes)
        {
            Assert.Contains(recipe.ResultItemKey.Value, bound);
            foreach (CraftingIngredient ingredient in recipe.Ingredients) Assert.Contains(ingredient.ItemKey.Value, bound);
        }
    }
}
