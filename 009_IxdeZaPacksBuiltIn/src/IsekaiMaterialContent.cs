using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Shared content keys of the Isekai material and fuel items, independent of the pack
/// that registers them.
/// </summary>
public static class IsekaiMaterialContent
{
    /// <summary>
    /// These keys are parsed once, when the type is first used. Each becomes a shared static
    /// instance.
    /// </summary>
    public static readonly ContentKey Coal = ContentKey.Parse("isekai:item/coal");
    public static readonly ContentKey Charcoal = ContentKey.Parse("isekai:item/charcoal");
    public static readonly ContentKey GoldIngot = ContentKey.Parse("isekai:item/gold_ingot");
    public static readonly ContentKey Stick = ContentKey.Parse("isekai:item/stick");
    public static readonly ContentKey Bowstring = ContentKey.Parse("isekai:item/bowstring");
    public static readonly ContentKey IronIngot = ContentKey.Parse("isekai:item/iron_ingot");
    public static readonly ContentKey Gunpowder = ContentKey.Parse("isekai:item/gunpowder");
    public static readonly ContentKey Diamond = ContentKey.Parse("isekai:item/diamond");

    /// <summary>The group key shared by all fuel items.</summary>
    public static readonly ContentKey GroupFuel = ContentKey.Parse("ixdeza:group/fuel");

    /// <summary>
    /// Lists every material once. FuelItemKeys must stay a subset of this list, so a new fuel item
    /// has to be added to both.
    /// </summary>
    public static IReadOnlyList<ContentKey> Items { get; } =
    [
        Coal, Charcoal, GoldIngot, Stick, Bowstring, IronIngot, Gunpowder, Diamond,
    ];

    /// <summary>The subset of <see cref="Items"/> that are also fuel sources.</summary>
    public static IReadOnlyList<ContentKey> FuelItemKeys { get; } = [Coal, Charcoal];

    /// <summary>Legacy built-in recipe keys, each mapped to the key of the recipe that
    /// replaces it.</summary>
    private static readonly Dictionary<ContentKey, string> Superseded = new()
    {
        [ContentKey.Parse("built_in:recipe/gold_block")] = "isekai:recipe/forge/gold_block",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe")] = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/grassforest")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/savannah")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/snow")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/ancient")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/moss")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/hqforest")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/basic_pickaxe/timber/hqforest2")]
            = "isekai:recipe/pickaxe",
        [ContentKey.Parse("built_in:recipe/glass")] = "isekai:recipe/forge/glass",
        [ContentKey.Parse("built_in:recipe/torch")] = "isekai:recipe/carpenter/torch",
        [ContentKey.Parse("built_in:recipe/torch_red")] = "isekai:recipe/carpenter/torch_red",
        [ContentKey.Parse("built_in:recipe/brick/block")] = "isekai:recipe/forge/brick",
        [ContentKey.Parse("built_in:recipe/brown_porcelain")]
            = "isekai:recipe/forge/brown_porcelain",
    };

    /// <summary>
    /// True when <paramref name="recipe"/> is a legacy recipe key whose replacement recipe
    /// resolves to a valid handle in <paramref name="content"/>; false when the content is
    /// null, the key is invalid or unknown, or the replacement does not resolve.
    /// </summary>
    public static bool IsSupersededIn(FrozenContentRegistry content, ContentKey recipe)
    {
        // Order matters: the null and validity checks run before any lookup, and the resolved
        // handle is checked as well because a successful resolve alone does not count. A legacy
        // recipe is superseded only when its replacement is actually loaded.
        return content is not null
            && recipe.IsValid
            && Superseded.TryGetValue(recipe, out string? replacement)
            && content.TryResolve(ContentKey.Parse(replacement), out ContentHandle handle)
            && handle.IsValid;
    }

    /// <summary>Replacement recipe key for a legacy recipe key, or the default key when
    /// there is none.</summary>
    public static ContentKey ReplacementFor(ContentKey recipe)
    {
        // Unlike IsSupersededIn, this never checks whether the replacement is loaded. Several
        // legacy keys share one replacement, so the mapping cannot be reversed. For example, the
        // basic pickaxe and all seven timber variants return isekai:recipe/pickaxe.
        return recipe.IsValid && Superseded.TryGetValue(recipe, out string? replacement)
            ? ContentKey.Parse(replacement)
            : default;
    }

    /// <summary>Legacy recipe keys that have a replacement recipe.</summary>
    public static IEnumerable<ContentKey> SupersededRecipes => Superseded.Keys;
}
