using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Furniture and containers, made at the carpenter bench.
///
/// There is one piece per kind and timber species: every <see cref="Kind"/> in every
/// species of <see cref="BuiltInTimberCatalog"/>. Adding a kind of furniture is a
/// <see cref="Kind"/> plus its rules; adding a wood is one appended species. Each piece
/// has an item, a recipe and a placed voxel for each of the four facings.
/// </summary>
public static class IsekaiFurnitureContent
{
  /// Slots in a chest.
  public const int ChestSlots = 27;
  /// Slots in a wardrobe.
  public const int WardrobeSlots = 18;
  /// How far an item stacks in a container slot.
  public const int MaximumStack = 16;
  /// Slots in a crate, a barrel and a shelf.
  public const int CrateSlots = 18;
  public const int BarrelSlots = 9;
  public const int ShelfSlots = 9;

  /// Ordered, because the pieces are listed in this order. New kinds go on the end.
  public enum Kind
  {
    Bed,
    Chest,
    Wardrobe,
    Table,
    Chair,
    Shelf,
    Barrel,
    Crate,
    FlowerBox,
    // Other names callers use: the wardrobe is the container clothes are put away in and worn
    // from.
    Container = Wardrobe,
    WearableDisplay = Wardrobe,
  }

  /// <summary>
  /// Must hold every Kind, in declaration order. Pieces follows this array, not the enum, so a kind
  /// left out here gets no item, recipe or voxel.
  /// </summary>
  private static readonly Kind[] AllKinds =
  {
    Kind.Bed, Kind.Chest, Kind.Wardrobe, Kind.Table, Kind.Chair, Kind.Shelf,
    Kind.Barrel, Kind.Crate, Kind.FlowerBox,
  };

  /// <summary>
  /// A furniture piece: one kind in one timber species.
  /// </summary>
  public readonly struct Piece
  {
    /// <summary>
    /// Only CreatePieces builds pieces. A default Piece, as TryGetByVoxel gives on a miss, has a
    /// null Species, so its name and key members must not be read.
    /// </summary>
    internal Piece(Kind kind, string species)
    {
      PieceKind = kind;
      Species = species;
    }

    public Kind PieceKind { get; }
    public string Species { get; }

    /// <summary>Wire token - item and recipe ids.</summary>
    public string KindToken => TokenOf(PieceKind);

    /// <summary>
    /// The prop the piece takes: the kind's name, or StorageChest for a chest.
    /// </summary>
    public string PropName => PropOf(PieceKind);

    /// <summary>The species' asset name, with its first letter upper case.</summary>
    public string SpeciesAssetName => char.ToUpperInvariant(Species[0]) + Species.Substring(1);

    /// <summary>
    /// The variant stem: PropName + SpeciesAssetName.
    /// </summary>
    public string VariantName => PropName + SpeciesAssetName;

    /// <summary>
    /// Item and Recipe share one stem. A forest chest is isekai:item/chest_forest and
    /// isekai:recipe/chest_forest, and a flower box keeps its underscore, as flower_box_forest.
    /// </summary>
    public ContentKey Item => ContentKey.Parse("isekai:item/" + KindToken + "_" + Species);
    public ContentKey Recipe => ContentKey.Parse("isekai:recipe/" + KindToken + "_" + Species);
    /// <summary>The plank this piece is made of.</summary>
    public ContentKey Plank => ContentKey.Parse("built_in:item/timber/" + Species + "/plank");

    /// <summary>The placed piece at a facing (an index into <see cref="Directions"/>).</summary>
    public ContentKey Voxel(int turn) => ContentKey.Parse("isekai:voxel/" + KindToken + "_" + Species + "_" + Directions[turn]);

    /// <summary>The asset name of the placed piece at a facing.</summary>
    public string VoxelAssetName(int turn) => VariantName + DirectionNames[turn];

    /// <summary>The key of the item and recipe assets.</summary>
    public string ItemAssetKey => KindToken + "_" + Species;

    /// <summary>
    /// Each word from VietnameseOf carries its own trailing space, so nothing is put between the
    /// kind and the material here.
    /// </summary>
    public string VietnameseName => VietnameseOf(PieceKind) + BuiltInTimberCatalog.MaterialTitle("timber/" + Species);

    /// <summary>
    /// The species name comes first and underscores become spaces, as in "Forest wood flower box".
    /// </summary>
    public string EnglishName => SpeciesEnglish(Species) + " " + KindToken.Replace('_', ' ');

    public int Slots => SlotsOf(PieceKind);
    public bool IsContainer => Slots > 0;
    public ushort PlankCost => PlankCostOf(PieceKind);

    /// <summary>Whether using the piece does anything: a bed sleeps, a container stores.</summary>
    public bool IsUsable => PieceKind == Kind.Bed || IsContainer;
  }

  /// <summary>Cardinal directions, in facing order; the index of <see cref="Piece.Voxel"/>.</summary>
  public static readonly string[] Directions = { "north", "east", "south", "west" };
  /// <summary>
  /// Index-aligned with Directions. Facing 1 of a forest bed is voxel bed_forest_east and asset
  /// BedForestEast.
  /// </summary>
  private static readonly string[] DirectionNames = { "North", "East", "South", "West" };

  /// <summary>
  /// Every piece: each kind, in <see cref="Kind"/> order, in each timber species.
  /// </summary>
  public static IReadOnlyList<Piece> Pieces { get; } = CreatePieces();

  /// <summary>Every voxel a piece has, at each facing.</summary>
  public static IEnumerable<ContentKey> Voxels()
  {
    foreach (Piece piece in Pieces)
    {
      for (int turn = 0; turn < Directions.Length; turn++)
      {
        yield return piece.Voxel(turn);
      }
    }
  }

  /// <summary>
  /// The piece a placed voxel is, if it is one of ours. Asked about an arbitrary voxel,
  /// so a miss is normal.
  /// </summary>
  public static bool TryGetByVoxel(ContentKey voxel, out Piece piece, out int turn)
  {
    if (voxel.IsValid && ByVoxel.TryGetValue(voxel, out (Piece Piece, int Turn) found))
    {
      piece = found.Piece;
      turn = found.Turn;
      return true;
    }

    // On a miss the piece is default, with a null Species, so the caller must check the return
    // value first.
    piece = default;
    turn = 0;
    return false;
  }

  /// <summary>Whether an item is one of the wearable garments.</summary>
  public static bool IsWearable(ContentKey item)
  {
    return item == BuiltInWorldPackIds.HeroMantleItem
        || item == BuiltInWorldPackIds.AbyssRegaliaItem
        || item == BuiltInWorldPackIds.WandererCloakItem;
  }

  /// <summary>
  /// The second cell a placed piece fills, as an offset from its placement cell: a bed's
  /// head cell lies in the direction it faces, a wardrobe's upper cell above it. Every
  /// other kind fills one cell.
  /// </summary>
  public static bool TryGetExtraCell(Piece piece, int turn, out int dx, out int dy, out int dz)
  {
    // A one-cell piece returns false with all three offsets zero.
    dx = dy = dz = 0;
    // A bed's head cell is one step along its facing. At facing 1 (east) the offset is (1, 0, 0),
    // and dy stays zero.
    if (piece.PieceKind == Kind.Bed)
    {
      (int cellX, int cellZ) = LookOf(turn);
      dx = cellX;
      dz = cellZ;
      return true;
    }

    // A wardrobe is two cells high: the base cell and the cell above it.
    if (piece.PieceKind == Kind.Wardrobe)
    {
      dy = 1;
      return true;
    }

    return false;
  }

  /// Each piece's north voxel with its voxels at all four facings.
  internal static IEnumerable<KeyValuePair<ContentKey, IReadOnlyList<ContentKey>>> Facings()
  {
    foreach (Piece piece in Pieces)
    {
      // The key is the north voxel (facing 0), and the list holds facings 0 to 3 in order, so
      // list[turn] is Voxel(turn).
      yield return new KeyValuePair<ContentKey, IReadOnlyList<ContentKey>>(
        piece.Voxel(0),
        Array.AsReadOnly(new[] { piece.Voxel(0), piece.Voxel(1), piece.Voxel(2), piece.Voxel(3) }));
    }
  }

  /// <summary>The horizontal direction a facing looks toward.</summary>
  public static (int DirX, int DirZ) LookOf(int turn)
      => (turn & 3) switch
      {
        0 => (0, 1),  // north = toward +z
        1 => (1, 0),  // east = toward +x
        2 => (0, -1), // south = toward -z
        _ => (-1, 0), // west = toward -x
      };

  /// <summary>
  /// This is the same id as IsekaiHandCraftPolicy.CarpenterBench, parsed separately, so renaming
  /// the bench means changing both.
  /// </summary>
  public static readonly ContentKey Station = ContentKey.Parse("isekai:voxel/carpenter_bench");

  /// <summary>
  /// Must stay below Pieces and Directions. Static initializers run in text order, and this one
  /// reads both while the type initializes.
  /// </summary>
  private static readonly Dictionary<ContentKey, (Piece Piece, int Turn)> ByVoxel = CreateByVoxel();

  private static IReadOnlyList<Piece> CreatePieces()
  {
    List<Piece> pieces = new List<Piece>();
    // Kind is the outer loop, so Pieces is grouped by kind. With n species, kind k's pieces sit at
    // indices k*n to k*n+n-1.
    foreach (Kind kind in AllKinds)
    {
      // Every species here needs a case in SpeciesEnglish, or reading that piece's EnglishName
      // throws.
      foreach (string species in BuiltInTimberCatalog.Species)
      {
        pieces.Add(new Piece(kind, species));
      }
    }

    return pieces.AsReadOnly();
  }

  private static Dictionary<ContentKey, (Piece Piece, int Turn)> CreateByVoxel()
  {
    Dictionary<ContentKey, (Piece, int)> map = new Dictionary<ContentKey, (Piece, int)>();
    foreach (Piece piece in Pieces)
    {
      for (int turn = 0; turn < Directions.Length; turn++)
      {
        // Add throws on a repeated key. Two pieces with the same voxel id, such as a species
        // listed twice in the catalog, fail the type's initialization rather than one hiding the
        // other.
        map.Add(piece.Voxel(turn), (piece, turn));
      }
    }

    return map;
  }

  // ── token forms ──

  public static string TokenOf(Kind kind) => kind switch
  {
    Kind.Bed => "bed",
    Kind.Chest => "chest",
    Kind.Wardrobe => "wardrobe",
    Kind.Table => "table",
    Kind.Chair => "chair",
    Kind.Shelf => "shelf",
    Kind.Barrel => "barrel",
    Kind.Crate => "crate",
    Kind.FlowerBox => "flower_box",
    _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
  };

  /// <summary>
  /// Apart from the chest, the prop is the enum member's name, so renaming a Kind member renames
  /// its assets.
  /// </summary>
  private static string PropOf(Kind kind) => kind == Kind.Chest ? "StorageChest" : kind.ToString();

  /// <summary>
  /// Crate is the only kind without a case, so it takes the fallback word.
  /// </summary>
  private static string VietnameseOf(Kind kind) => kind switch
  {
    Kind.Bed => "Giường ",
    Kind.Chest => "Rương ",
    Kind.Wardrobe => "Tủ quần áo ",
    Kind.Table => "Bàn ",
    Kind.Chair => "Ghế tựa ",
    Kind.Shelf => "Kệ bếp ",
    Kind.Barrel => "Thùng ",
    Kind.FlowerBox => "Bồn hoa ",
    _ => "Hòm ",
  };

  /// <summary>
  /// Planks a piece of each kind costs.
  /// </summary>
  private static ushort PlankCostOf(Kind kind) => kind switch
  {
    Kind.Bed => 6,
    Kind.Chest => 8,
    Kind.Wardrobe => 10,
    Kind.Table => 4,
    Kind.Chair => 3,
    Kind.Shelf => 6,
    Kind.Barrel => 5,
    Kind.FlowerBox => 3,
    _ => 4,
  };

  /// <summary>
  /// Container slots per kind; zero for a piece that holds nothing.
  /// </summary>
  public static int SlotsOf(Kind kind) => kind switch
  {
    Kind.Chest => ChestSlots,
    Kind.Wardrobe => WardrobeSlots,
    Kind.Crate => CrateSlots,
    Kind.Barrel => BarrelSlots,
    Kind.Shelf => ShelfSlots,
    _ => 0,
  };

  /// <summary>
  /// Throws for any species not listed here, so an appended timber species needs its English name
  /// added.
  /// </summary>
  private static string SpeciesEnglish(string species) => species switch
  {
    "forest" => "Forest wood",
    "grassforest" => "Grassland wood",
    "savannah" => "Savanna wood",
    "snow" => "Snowland wood",
    "ancient" => "Ancient wood",
    "moss" => "Mossy wood",
    "hqforest" => "Deep forest wood",
    "hqforest2" => "Pale deep forest wood",
    _ => throw new ArgumentOutOfRangeException(nameof(species), species, "Unknown timber species."),
  };
}
