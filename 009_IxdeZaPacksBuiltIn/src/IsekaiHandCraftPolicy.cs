using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The station that performs each hand-craft recipe: the forge, the apothecary table
/// or the carpenter bench.
/// </summary>
public static class IsekaiHandCraftPolicy
{
  public static readonly ContentKey CarpenterBench = ContentKey.Parse("isekai:voxel/carpenter_bench");
  public static readonly ContentKey Forge = ContentKey.Parse("isekai:voxel/forge");
  public static readonly ContentKey ApothecaryTable = ContentKey.Parse("isekai:voxel/apothecary_table");

  /// <summary>The recipe that makes the carpenter bench itself; it needs no station.</summary>
  public static readonly ContentKey CarpenterBenchRecipe =
      ContentKey.Parse("isekai:recipe/carpenter_bench");

  /// <summary>
  /// These are ordinal, case-sensitive substring matches anywhere in the key's value, so "_ore"
  /// matches any id containing it.
  /// </summary>
  private static readonly string[] ForgeWords = { "/weapons/", "/tools/", "/ammunition/", "voxelore", "_ore", "/gold", "iron_" };
  private static readonly string[] HerbWords = { "spirit_herb", "salve", "bamboo_culm" };

  /// <summary>Where a hand craft is performed, or the default bench when nothing
  /// mentions a metal or an herb. The bench's own recipe and processing recipes need
  /// no station.</summary>
  public static ContentKey StationFor(ContentKey recipe, ContentKey product, IEnumerable<ContentKey> ingredients)
  {
    // Checked first, so a processing recipe gets no station even when its keys name an ore or an
    // herb. The default key stands for no station.
    if (recipe == CarpenterBenchRecipe || recipe.Value.Contains("/process/"))
    {
      return default;
    }

    // Herbs and salves, as product or ingredient, go to the apothecary table.
    if (Mentions(product, HerbWords))
    {
      return ApothecaryTable;
    }

    foreach (ContentKey item in ingredients)
    {
      if (Mentions(item, HerbWords))
      {
        return ApothecaryTable;
      }
    }

    // Herb words are tested across the product and every ingredient before any forge word, so a
    // recipe mentioning both goes to the apothecary table.
    if (Mentions(product, ForgeWords))
    {
      return Forge;
    }

    foreach (ContentKey item in ingredients)
    {
      if (Mentions(item, ForgeWords))
      {
        return Forge;
      }
    }

    return CarpenterBench;
  }

  private static bool Mentions(ContentKey key, string[] words)
  {
    // An invalid key mentions nothing, and its Value is never read.
    if (!key.IsValid)
    {
      return false;
    }

    foreach (string word in words)
    {
      if (key.Value.Contains(word))
      {
        return true;
      }
    }

    return false;
  }
}
