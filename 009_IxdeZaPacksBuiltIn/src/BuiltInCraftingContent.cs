/*
 * Publishes fixed keys for the built-in crafting recipes and items, builds the house-construction
 * recipe key list from the timber species catalog, and turns a crafting recipe into a content
 * declaration. Recipe data comes from the gameplay data tables through CreateRecipes.
 * CreateDeclaration writes every recipe field in a fixed order with a BinaryWriter and hashes
 * those bytes. It also gathers each valid item, tool, station, knowledge and mastery key it wrote
 * into a distinct, ordinally sorted dependency list for the declaration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

public static class BuiltInCraftingContent
{
    public static readonly ContentKey GoldBlockRecipeKey = ContentKey.Parse("built_in:recipe/gold_block");
    public static readonly ContentKey PickaxeRecipeKey = ContentKey.Parse("built_in:recipe/basic_pickaxe");
    public static readonly ContentKey HouseBlueprintRecipeKey = ContentKey.Parse("ixdeza:recipe/house1_blueprint");
    /// <summary>
    /// Built once during static initialization and wrapped read-only, so callers share one array
    /// and cannot change it.
    /// </summary>
    public static IReadOnlyList<ContentKey> HouseConstructionRecipeKeys { get; } = Array.AsReadOnly(CreateHouseConstructionRecipeKeys());
    public static readonly ContentKey GoldOreItemKey = ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/ores/voxeloregold");
    public static readonly ContentKey CoalItemKey = ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/ores/voxelorecoal");
    public static readonly ContentKey GoldBlockItemKey = ContentKey.Parse("built_in:item/vp/worlds/hqforest/voxels/pbr/gold/gold");
    public static readonly ContentKey ForestPlankItemKey = ContentKey.Parse("built_in:item/timber/forest/plank");
    public static readonly ContentKey StoneBlockItemKey = ContentKey.Parse("built_in:item/stone/block");
    public static readonly ContentKey PickaxeItemKey = ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/tools/pickaxe");

    private static ContentKey[] CreateHouseConstructionRecipeKeys()
    {
        var species = BuiltInTimberCatalog.Species;
        var pieces = new[] { "floor", "woodwall", "roof" };
        var soils = new[] { "forest_dirt", "forest_top", "grassland_dirt", "grassland_top" };
        // The capacity is exact: one key per species and piece, the four soil keys, and the single
        // stone brick wall. For example, 8 species would give 8 × 3 + 4 + 1 = 29 keys.
        var keys = new List<ContentKey>(species.Count * pieces.Length + soils.Length + 1);
        // Species is the outer loop, so keys come grouped by species: floor, woodwall and roof for
        // the first species, then the same three for the next.
        for (var speciesIndex = 0; speciesIndex < species.Count; speciesIndex++)
        for (var pieceIndex = 0; pieceIndex < pieces.Length; pieceIndex++)
            keys.Add(ContentKey.Parse("ixdeza:recipe/house1/" + pieces[pieceIndex] + "/" + species[speciesIndex]));
        for (var index = 0; index < soils.Length; index++) keys.Add(ContentKey.Parse("ixdeza:recipe/house1/soil/" + soils[index]));
        keys.Add(ContentKey.Parse("ixdeza:recipe/house1/brickwall/stone"));
        return keys.ToArray();
    }

    /// <summary>Shared crafting recipes from the gameplay data tables.</summary>
    public static IReadOnlyList<CraftingRecipeDefinition> CreateRecipes() => BuiltInGameplayDataTables.CreateSharedCraftingRecipes();
    /// <summary>
    /// Any change to a recipe field changes the hash. The dependency list depends only on which
    /// keys are referenced, not on their order.
    /// </summary>
    public static ContentDeclaration CreateDeclaration(CraftingRecipeDefinition recipe)
    {
        if (recipe is null) throw new ArgumentNullException(nameof(recipe));
        var references = new List<ContentKey>();
        Hash256 hash;
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // The version tag is hashed first. BinaryWriter length-prefixes strings, so
            // neighbouring string fields cannot blur into one another.
            writer.Write("ixdeza.basic.crafting.v1");
            writer.Write(recipe.Key.Value);
            // Writing the count before the pairs keeps the byte stream unambiguous. Ingredients
            // are hashed in list order, so reordering them changes the hash but not the sorted
            // references.
            writer.Write(recipe.Ingredients.Count);
            foreach (var ingredient in recipe.Ingredients) { writer.Write(ingredient.ItemKey.Value); writer.Write(ingredient.Quantity); references.Add(ingredient.ItemKey); }
            // Result, tool, station, knowledge and mastery keys are optional. WriteReference keeps
            // a slot for each one, so the field positions stay fixed.
            WriteReference(writer, references, recipe.ResultItemKey); writer.Write(recipe.ResultQuantity);
            WriteReference(writer, references, recipe.RequiredToolKey); writer.Write(recipe.RequiredToolTier);
            WriteReference(writer, references, recipe.RequiredStationKey); writer.Write(recipe.RequiredStationTier);
            WriteReference(writer, references, recipe.RequiredKnowledgeKey); WriteReference(writer, references, recipe.AssociatedMasteryKey);
            writer.Write(recipe.Difficulty); writer.Write(recipe.QualityThresholdHigh); writer.Write(recipe.QualityThresholdMasterwork); writer.Write(recipe.MaxStationDistance);
            // Flush pushes the buffered bytes into the stream before it is read. The writer leaves
            // the stream open.
            writer.Flush(); hash = Hash256.Compute(stream.ToArray());
        }
        // The set removes repeats, so an item used both as an ingredient and as the result appears
        // once. Sorting by ordinal key value gives a stable order regardless of how the set
        // enumerates.
        var distinct = new HashSet<ContentKey>(references); var sorted = new ContentKey[distinct.Count]; distinct.CopyTo(sorted);
        Array.Sort(sorted, static (a, b) => StringComparer.Ordinal.Compare(a.Value, b.Value));
        return new ContentDeclaration(recipe.Key, ContentKind.Configuration, 1, hash, sorted);
    }
    /// <summary>
    /// An invalid key, such as a recipe with no required tool, is written as an empty string and
    /// left out of the references.
    /// </summary>
    private static void WriteReference(BinaryWriter writer, List<ContentKey> references, ContentKey key) { writer.Write(key.IsValid ? key.Value : string.Empty); if (key.IsValid) references.Add(key); }
}
