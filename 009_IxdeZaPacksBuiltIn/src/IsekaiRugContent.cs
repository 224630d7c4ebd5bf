using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Rugs: woven floor coverings made in the loom hall and laid down tile by tile.
///
/// One rug item per design (royal crimson, azure cloud, woven country), each laid as nine
/// parts.
/// </summary>
public static class IsekaiRugContent
{
    /// <summary>How many rug items stack together in a slot or chest.</summary>
    public const int MaximumStack = 64;

    /// <summary>The three woven designs; each yields its own rug item and recipe.</summary>
    public static readonly string[] Designs = ["royal", "azure", "woven"];

    /// <summary>The nine path suffixes of a laid rug, in part-index order.</summary>
    public static readonly string[] Parts =
    [
        "center", "edge_north", "edge_east", "edge_south", "edge_west",
        "corner_northeast", "corner_southeast", "corner_southwest", "corner_northwest",
    ];

    /// <summary>One design's laid part voxel: the key to publish, its item, both names.</summary>
    public readonly struct Piece
    {
        /// <summary>
        /// Internal: outside this assembly, pieces come only from Pieces, Laid or TryGetPiece.
        /// </summary>
        internal Piece(string design, string part)
        {
            Design = design;
            Part = part;
        }

        public string Design { get; }
        public string Part { get; }

        /// <summary>
        /// Design royal with part edge_north gives isekai:voxel/rug_royal_edge_north.
        /// </summary>
        public ContentKey Voxel => ContentKey.Parse($"isekai:voxel/rug_{Design}_{Part}");
        /// <summary>
        /// All nine parts of a design share one carriable item.
        /// </summary>
        public ContentKey Item => ItemOf(Design);
        /// <summary>
        /// True only for the centre part, the same piece Laid returns.
        /// </summary>
        public bool IsLaid => Part == "center";

        /// <summary>The shape prefab's name.</summary>
        public string AssetName => $"Rug{Pascal(Design)}{Pascal(Part)}";

        /// <summary>The per-part texture file name.</summary>
        public string Texture => $"isekai_rug_{Design}_{Part}.png";

        public string VietnameseName => $"{DesignVietnamese(Design)} ({PartVietnamese(Part)})";
        /// <summary>
        /// Design then part, for example "Royal rug (corner northeast)".
        /// </summary>
        public string EnglishName => $"{DesignEnglish(Design)} ({Part.Replace('_', ' ')})";
    }

    /// <summary>Every voxel part: three designs × nine.</summary>
    public static IReadOnlyList<Piece> Pieces { get; } = CreatePieces();

    /// <summary>The carriable rug item of one design.</summary>
    public static ContentKey ItemOf(string design) => ContentKey.Parse($"isekai:item/rug_{design}");

    /// <summary>The loom hall's recipe that yields one design's rug item.</summary>
    public static ContentKey RecipeOf(string design) => ContentKey.Parse($"isekai:recipe/rug_{design}");

    /// <summary>The asset key of one design's rug item.</summary>
    public static string ItemAssetKey(string design) => $"rug_{design}";

    /// <summary>A design's display names.</summary>
    public static string DesignVietnameseName(string design) => DesignVietnamese(design);
    public static string DesignEnglishName(string design) => DesignEnglish(design);

    /// <summary>The centre piece of one design.</summary>
    public static Piece Laid(string design) => new(design, "center");

    /// <summary>The voxel a rug part is for the one-cell-wide north/east/south/west mask of its neighbours.</summary>
    public static string PartFromNeighbours(bool north, bool east, bool south, bool west)
    {
        // A side with no neighbour is that end of the run. With only an east neighbour, sizeX is 3
        // and x is 0; sizeZ stays 1, so PartAt(0, 0, 3, 1) gives edge_west. Neighbours on both
        // sides give the middle index 1, and no neighbour on an axis leaves it one cell wide.
        var sizeX = west || east ? 3 : 1;
        var sizeZ = south || north ? 3 : 1;
        var x = sizeX == 1 ? 0 : !west ? 0 : !east ? 2 : 1;
        var z = sizeZ == 1 ? 0 : !south ? 0 : !north ? 2 : 1;
        return PartAt(x, z, sizeX, sizeZ);
    }

    /// <summary>Parses a rug voxel key back into its design and part.</summary>
    public static bool TryGetPiece(ContentKey voxel, out Piece piece)
    {
        // Set first so every false return leaves a default piece.
        piece = default;
        var key = voxel.Value;
        const string prefix = "isekai:voxel/rug_";
        if (!key.StartsWith(prefix, System.StringComparison.Ordinal)) { return false; }
        foreach (var design in Designs)
        {
            // The trailing underscore separates design from part, so the remainder is the bare
            // part suffix.
            var head = prefix + design + "_";
            if (!key.StartsWith(head, System.StringComparison.Ordinal)) { continue; }
            var part = key[head.Length..];
            // A known design with an unknown part fails at once without trying the other designs.
            // No design head here begins another's, so none is skipped.
            if (System.Array.IndexOf(Parts, part) < 0) { return false; }
            piece = new Piece(design, part);
            return true;
        }

        return false;
    }

    /// <summary>Every authored voxel, enumerated, for rules that generate themselves.</summary>
    public static IEnumerable<ContentKey> Voxels()
    {
        // Same design-major order as Pieces.
        foreach (var piece in Pieces) { yield return piece.Voxel; }
    }

    /// <summary>The laid part a rug cell shows for its spot.</summary>
    public static string PartAt(int x, int z, int sizeX, int sizeZ)
    {
        if (sizeX < 1 || sizeZ < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(sizeX), "A rug covers at least one cell.");
        }

        var west = x == 0;
        var east = x == sizeX - 1;
        var south = z == 0;
        var north = z == sizeZ - 1;
        // An axis one cell wide has no sides. A 1×1 rug is all centre, and a 1×3 strip along z
        // reads edge_south, center, edge_north.
        if (sizeX == 1) { west = east = false; }
        if (sizeZ == 1) { south = north = false; }

        // Corners are tested before edges so a cell on two sides gets the corner. North and south
        // can never both hold here, since that needs sizeZ 1, which cleared them.
        if (north && east) { return "corner_northeast"; }
        if (south && east) { return "corner_southeast"; }
        if (south && west) { return "corner_southwest"; }
        if (north && west) { return "corner_northwest"; }
        if (north) { return "edge_north"; }
        if (south) { return "edge_south"; }
        if (east) { return "edge_east"; }
        if (west) { return "edge_west"; }
        return "center";
    }

    private static string Pascal(string token)
    {
        var words = token.Split('_');
        // Capitalises each underscore-separated word, so corner_northeast becomes CornerNortheast.
        // Every word must be non-empty, or [0] throws.
        for (var i = 0; i < words.Length; i += 1) { words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..]; }
        return string.Concat(words);
    }

    /// <summary>
    /// Any design other than royal and azure falls to the last arm, woven included.
    /// </summary>
    private static string DesignVietnamese(string design) => design switch
    {
        "royal" => "Thảm hoàng gia",
        "azure" => "Thảm mây chàm",
        _ => "Thảm dệt làng",
    };

    private static string DesignEnglish(string design) => design switch
    {
        "royal" => "Royal rug",
        "azure" => "Azure cloud rug",
        _ => "Woven country rug",
    };

    /// <summary>
    /// Any part not listed reads as the north-west corner.
    /// </summary>
    private static string PartVietnamese(string part) => part switch
    {
        "center" => "giữa",
        "edge_north" => "viền bắc",
        "edge_east" => "viền đông",
        "edge_south" => "viền nam",
        "edge_west" => "viền tây",
        "corner_northeast" => "góc đông bắc",
        "corner_southeast" => "góc đông nam",
        "corner_southwest" => "góc tây nam",
        _ => "góc tây bắc",
    };

    /// <summary>
    /// Design-major: 27 pieces, where a piece's index is design index × 9 + part index, so azure
    /// edge_east is 1 × 9 + 2 = 11. Pieces must stay declared below Designs and Parts, which this
    /// reads during static initialisation.
    /// </summary>
    private static IReadOnlyList<Piece> CreatePieces()
    {
        var pieces = new List<Piece>();
        foreach (var design in Designs)
        {
            foreach (var part in Parts)
            {
                pieces.Add(new Piece(design, part));
            }
        }

        return pieces.AsReadOnly();
    }
}
