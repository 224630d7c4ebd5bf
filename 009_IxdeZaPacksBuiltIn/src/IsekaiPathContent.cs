/*
 * Defines the dirt path voxel's content key, asset and texture names, drop item and display names,
 * plus the neighbour-join masks used to pick its top textures. Joins walks all 256 combinations of
 * the eight Sides flags and keeps only valid masks. TopTextureFor turns one such mask into a
 * texture name.
 */
namespace IxdeZa.Packs.BuiltIn;

using IxdeZa.Core.Content;

public static class IsekaiPathContent
{
    public static readonly ContentKey DirtPathVoxel = ContentKey.Parse("isekai:voxel/dirt_path");
    public const string DirtPathAssetName = "DirtPath";
    public const string DirtPathConnectedAssetName = "DirtPathConnected";
    public const string DirtPathUntiledAssetName = "DirtPathUntiledTops";
    public const string DirtPathTexture = "isekai_dirt_path";
    public static ContentKey DirtPathDrop => BuiltInWorldPackIds.MossyEarthItem;
    public const string DirtPathVietnameseName = "Đường mòn đất";
    public const string DirtPathEnglishName = "Dirt path";

    [System.Flags]
    public enum Sides
    {
        None = 0,
        North = 1 << 0, East = 1 << 1, South = 1 << 2, West = 1 << 3,
        NorthEast = 1 << 4, SouthEast = 1 << 5, SouthWest = 1 << 6, NorthWest = 1 << 7,
    }

    public static System.Collections.Generic.IEnumerable<Sides> Joins()
    {
        for (var mask = 0; mask < 256; mask++)
        {
            var joins = (Sides)mask;
            // A diagonal counts only when both of its edge neighbours are also set. For example,
            // NorthEast alone (16) is skipped, while North|East|NorthEast (19) is kept.
            if (Has(joins, Sides.NorthEast) && (!Has(joins, Sides.North) || !Has(joins, Sides.East))) continue;
            if (Has(joins, Sides.SouthEast) && (!Has(joins, Sides.South) || !Has(joins, Sides.East))) continue;
            if (Has(joins, Sides.SouthWest) && (!Has(joins, Sides.South) || !Has(joins, Sides.West))) continue;
            if (Has(joins, Sides.NorthWest) && (!Has(joins, Sides.North) || !Has(joins, Sides.West))) continue;
            yield return joins;
        }
    }

    private static bool Has(Sides joins, Sides side) => (joins & side) != 0;
    /// <summary>
    /// The mask is padded to three digits, so North|East (3) gives "isekai_dirt_path_top_003".
    /// </summary>
    public static string TopTextureFor(Sides joins) => DirtPathTexture + "_top_" + ((int)joins).ToString("000");
}
