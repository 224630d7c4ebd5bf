/*
 * Reads, checks and combines voxel structure blueprints, and holds the settings used to place
 * them. Parse reads the line-based "WNBP1" text into boxes of palette voxels plus named anchors,
 * rejecting malformed lines, out-of-bounds coordinates, overlapping cells and oversize totals. It
 * tracks occupied cells by packing each coordinate into one int. Compose lays shifted part boxes
 * over a grounds blueprint, using the same bounds, cap and overlap checks, and keeps only the
 * grounds' anchors. The ground-fit, area and conditions types are separate immutable values that
 * check their own ranges when built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>One axis-aligned run of a single voxel kind. A structure's volume is composed of boxes.</summary>
public readonly struct WorldStructureBox
{
    /// <summary>
    /// Bounds are inclusive at both ends, so min equal to max on every axis describes one cell.
    /// </summary>
    public WorldStructureBox(ContentKey voxel, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
    {
        if (!voxel.IsValid)
        {
            throw new ArgumentException("A structure box requires a voxel key.", nameof(voxel));
        }

        if (minX > maxX || minY > maxY || minZ > maxZ)
        {
            throw new ArgumentException("Structure box bounds are inverted.");
        }

        Voxel = voxel;
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public ContentKey Voxel { get; }

    public int MinX { get; }

    public int MinY { get; }

    public int MinZ { get; }

    public int MaxX { get; }

    public int MaxY { get; }

    public int MaxZ { get; }

    /// <summary>
    /// Each side counts both ends. For a box from (0,0,0) to (1,0,2) this gives 2 × 1 × 3 = 6
    /// cells.
    /// </summary>
    public int CellCount => (MaxX - MinX + 1) * (MaxY - MinY + 1) * (MaxZ - MinZ + 1);

    public bool Contains(int x, int y, int z)
    {
        return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
    }
}

/// <summary>Where a thing goes, and which way it points, expressed with the structure's own axes.</summary>
public readonly struct WorldStructureAnchor
{
    public WorldStructureAnchor(string name, int x, int y, int z, int yawQuarterTurns)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("A structure anchor requires a name.", nameof(name));
        }

        // Only 0 to 3 quarter turns are allowed; YawDegrees maps these to 0, 90, 180 or 270.
        if (yawQuarterTurns is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));
        }

        Name = name;
        X = x;
        Y = y;
        Z = z;
        YawQuarterTurns = yawQuarterTurns;
    }

    public string Name { get; }

    public int X { get; }

    public int Y { get; }

    public int Z { get; }

    public int YawQuarterTurns { get; }

    /// <summary>The yaw, in degrees.</summary>
    public double YawDegrees => YawQuarterTurns * 90.0;
}

/// <summary>
/// A structure described as boxes of voxels with named anchors.
///
/// The text form is one line per box rather than one line per cell.
/// </summary>
public sealed class WorldStructureBlueprint
{
    /// <summary>The first line of every blueprint.</summary>
    public const string FormatHeader = "WNBP1";
    /// <summary>
    /// Each size axis may be at most this value. It also serves as the base for packing a cell's
    /// coordinates into one int.
    /// </summary>
    public const int MaxAxis = 256;

    /// <summary>
    /// Caps the number of occupied cells across all boxes. Parse and Compose both check it before
    /// adding a box's cells.
    /// </summary>
    public const int MaxCells = 262144;

    private readonly WorldStructureBox[] _boxes;
    private readonly WorldStructureAnchor[] _anchors;
    /// <summary>
    /// Holds distinct voxel keys. Parse adds each key the first time a palette line declares it,
    /// even if no box uses it.
    /// </summary>
    private readonly ContentKey[] _palette;

    /// <summary>
    /// Private, so every instance comes from Parse or Compose, which do all the checking first.
    /// </summary>
    private WorldStructureBlueprint(
        ContentKey key,
        int sizeX,
        int sizeY,
        int sizeZ,
        WorldStructureBox[] boxes,
        WorldStructureAnchor[] anchors,
        ContentKey[] palette,
        int cellCount)
    {
        Key = key;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
        _boxes = boxes;
        _anchors = anchors;
        _palette = palette;
        CellCount = cellCount;
    }

    public ContentKey Key { get; }

    public int SizeX { get; }

    public int SizeY { get; }

    public int SizeZ { get; }

    /// <summary>
    /// The number of distinct occupied cells, counted by the parser or composer rather than by
    /// summing box sizes.
    /// </summary>
    public int CellCount { get; }

    public IReadOnlyList<WorldStructureBox> Boxes => _boxes;

    public IReadOnlyList<WorldStructureAnchor> Anchors => _anchors;

    /// <summary>Every kind of voxel declared, in the order first met.</summary>
    public IReadOnlyList<ContentKey> Palette => _palette;

    /// <summary>
    /// A linear, case-sensitive search. Parse rejects duplicate anchor names, so at most one anchor
    /// can match.
    /// </summary>
    public bool TryGetAnchor(string name, out WorldStructureAnchor anchor)
    {
        for (var i = 0; i < _anchors.Length; i++)
        {
            if (string.Equals(_anchors[i].Name, name, StringComparison.Ordinal))
            {
                anchor = _anchors[i];
                return true;
            }
        }

        anchor = default;
        return false;
    }

    /// <summary>The voxel at a cell, or none if it is air.</summary>
    public bool TryGetVoxel(int x, int y, int z, out ContentKey voxel)
    {
        // Parse and Compose both reject overlapping boxes, so at most one box holds any cell.
        // Coordinates outside the size, like empty cells inside it, return false.
        for (var i = 0; i < _boxes.Length; i++)
        {
            if (_boxes[i].Contains(x, y, z))
            {
                voxel = _boxes[i].Voxel;
                return true;
            }
        }

        voxel = default;
        return false;
    }

    /// <summary>
    /// Reads a blueprint, refusing any text that is malformed or exceeds its bounds.
    /// </summary>
    public static WorldStructureBlueprint Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("Blueprint text is empty.", nameof(text));
        }

        // Lines are split on '\n' only; the Trim below removes a trailing '\r', so CRLF text also
        // parses. Blank lines count toward the four-line minimum.
        var lines = text.Split('\n');
        if (lines.Length < 4 || lines[0].Trim() != FormatHeader)
        {
            throw new FormatException("Unknown blueprint format.");
        }

        // A default key and a zero sizeX stand for "not yet read", since a valid size is at least
        // 1.
        ContentKey key = default;
        var sizeX = 0;
        var sizeY = 0;
        var sizeZ = 0;
        // Maps each palette symbol used on box lines to its voxel key. The "used" list keeps the
        // distinct keys in the order they were first declared.
        var palette = new Dictionary<string, ContentKey>(StringComparer.Ordinal);
        var used = new List<ContentKey>();
        var anchors = new List<WorldStructureAnchor>();
        var anchorNames = new HashSet<string>(StringComparer.Ordinal);
        var boxes = new List<WorldStructureBox>();
        var cells = new HashSet<int>();

        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Words are separated by single spaces. A double space produces an empty word, which
            // changes the word count and usually makes the line malformed.
            var words = line.Split(' ');
            switch (words[0])
            {
                case "key":
                    if (words.Length != 2 || key.IsValid)
                    {
                        throw Malformed(i);
                    }

                    key = ContentKey.Parse(words[1]);
                    break;

                case "size":
                    // A second size line is refused because the first one leaves sizeX at 1 or
                    // more.
                    if (words.Length != 4 || sizeX != 0)
                    {
                        throw Malformed(i);
                    }

                    sizeX = Number(words[1], i);
                    sizeY = Number(words[2], i);
                    sizeZ = Number(words[3], i);
                    if (sizeX is < 1 or > MaxAxis || sizeY is < 1 or > MaxAxis || sizeZ is < 1 or > MaxAxis)
                    {
                        throw Malformed(i);
                    }

                    break;

                case "palette":
                    // Each symbol may be declared only once, but two symbols may name the same
                    // voxel key; the "used" list keeps that key once.
                    if (words.Length != 3 || palette.ContainsKey(words[1]))
                    {
                        throw Malformed(i);
                    }

                    var voxelKey = ContentKey.Parse(words[2]);
                    palette.Add(words[1], voxelKey);
                    if (!used.Contains(voxelKey))
                    {
                        used.Add(voxelKey);
                    }

                    break;

                case "anchor":
                    // The size line must come first so the anchor can be bounds-checked. An empty
                    // name or a yaw outside 0 to 3 is rejected by the anchor constructor with an
                    // ArgumentException, not a FormatException.
                    if (words.Length != 6 || sizeX == 0 || !anchorNames.Add(words[1]))
                    {
                        throw Malformed(i);
                    }

                    var anchor = new WorldStructureAnchor(
                        words[1], Number(words[2], i), Number(words[3], i), Number(words[4], i), Number(words[5], i));
                    if (!InBounds(anchor.X, anchor.Y, anchor.Z, sizeX, sizeY, sizeZ))
                    {
                        throw Malformed(i);
                    }

                    anchors.Add(anchor);
                    break;

                case "box":
                    // The symbol must already be declared by an earlier palette line. Inverted
                    // bounds are rejected by the box constructor with an ArgumentException.
                    if (words.Length != 8 || sizeX == 0 || !palette.TryGetValue(words[1], out var voxel))
                    {
                        throw Malformed(i);
                    }

                    var box = new WorldStructureBox(
                        voxel,
                        Number(words[2], i),
                        Number(words[3], i),
                        Number(words[4], i),
                        Number(words[5], i),
                        Number(words[6], i),
                        Number(words[7], i));
                    // A box is axis-aligned with min at most max, so when both corners are in
                    // bounds, every cell of the box is too.
                    if (!InBounds(box.MinX, box.MinY, box.MinZ, sizeX, sizeY, sizeZ) ||
                        !InBounds(box.MaxX, box.MaxY, box.MaxZ, sizeX, sizeY, sizeZ))
                    {
                        throw Malformed(i);
                    }

                    // The cap is claimed before the cells are, so a file that lies about its size is refused
                    // rather than allocated.
                    if (cells.Count + box.CellCount > MaxCells)
                    {
                        throw new FormatException("Blueprint exceeds its cell bound.");
                    }

                    for (var y = box.MinY; y <= box.MaxY; y++)
                    {
                        for (var z = box.MinZ; z <= box.MaxZ; z++)
                        {
                            for (var x = box.MinX; x <= box.MaxX; x++)
                            {
                                // Each coordinate lies between 0 and 255, so this index is unique
                                // per cell. For example, x=3, y=1, z=2 packs to (256+2)×256+3 =
                                // 66051.
                                if (!cells.Add((y * MaxAxis + z) * MaxAxis + x))
                                {
                                    // Two voxels in one cell would make the composition, and so the structure, depend
                                    // on the order the boxes were written in.
                                    throw new FormatException("Blueprint boxes overlap at line " + (i + 1).ToString() + ".");
                                }
                            }
                        }
                    }

                    boxes.Add(box);
                    break;

                default:
                    throw Malformed(i);
            }
        }

        // The key and size lines and at least one box are required; palette or anchor lines alone
        // do not make a blueprint.
        if (!key.IsValid || sizeX == 0 || boxes.Count == 0)
        {
            throw new FormatException("Blueprint is missing its key, size or cells.");
        }

        // Anchors are checked only after every box has been read, because a box may appear after
        // the anchor it covers.
        for (var i = 0; i < anchors.Count; i++)
        {
            var anchor = anchors[i];
            if (cells.Contains((anchor.Y * MaxAxis + anchor.Z) * MaxAxis + anchor.X))
            {
                throw new FormatException("Blueprint anchor '" + anchor.Name + "' is inside a solid cell.");
            }
        }

        return new WorldStructureBlueprint(key, sizeX, sizeY, sizeZ, boxes.ToArray(), anchors.ToArray(), used.ToArray(), cells.Count);
    }

    /// <summary>
    /// A structure assembled from authored parts on top of its grounds.
    ///
    /// Two parts may not occupy the same cell, and none may reach outside the grounds' box.
    /// Only the grounds' anchors are kept.
    /// </summary>
    public static WorldStructureBlueprint Compose(
        ContentKey key,
        WorldStructureBlueprint grounds,
        IReadOnlyList<(WorldStructureBlueprint Part, int X, int Y, int Z)>? parts)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("A composed blueprint requires a key.", nameof(key));
        }

        if (grounds is null)
        {
            throw new ArgumentNullException(nameof(grounds));
        }

        // The composed structure takes the grounds' size, so every part must fit inside the
        // grounds' box.
        var sizeX = grounds.SizeX;
        var sizeY = grounds.SizeY;
        var sizeZ = grounds.SizeZ;
        var boxes = new List<WorldStructureBox>(grounds._boxes);
        var palette = new List<ContentKey>(grounds._palette);
        // Occupancy is rebuilt from scratch: the grounds' boxes are claimed again below, so they
        // go through the same checks as the parts.
        var occupied = new HashSet<int>();

        // Applies Parse's bounds, cap and overlap checks to one box, reporting failures as
        // FormatException with the composed key in the message.
        void Claim(WorldStructureBox box)
        {
            if (!InBounds(box.MinX, box.MinY, box.MinZ, sizeX, sizeY, sizeZ) ||
                !InBounds(box.MaxX, box.MaxY, box.MaxZ, sizeX, sizeY, sizeZ))
            {
                throw new FormatException("A part of '" + key.ToString() + "' reaches out of its box.");
            }

            if (occupied.Count + box.CellCount > MaxCells)
            {
                throw new FormatException("Blueprint exceeds its cell bound.");
            }

            for (var y = box.MinY; y <= box.MaxY; y++)
            {
                for (var z = box.MinZ; z <= box.MaxZ; z++)
                {
                    for (var x = box.MinX; x <= box.MaxX; x++)
                    {
                        if (!occupied.Add((y * MaxAxis + z) * MaxAxis + x))
                        {
                            throw new FormatException("Parts of '" + key.ToString() + "' overlap at " + x.ToString() + "," + y.ToString() + "," + z.ToString() + ".");
                        }
                    }
                }
            }
        }

        // The grounds are claimed before any part, so a part that lands on a grounds cell is
        // reported as an overlap at that part.
        for (var i = 0; i < grounds._boxes.Length; i++)
        {
            Claim(grounds._boxes[i]);
        }

        if (parts is not null)
        {
            // Parts are placed in list order. Each part box is shifted by the origin, so a box
            // spanning X 0 to 1 placed at X=4 covers 4 to 5. Negative origins are allowed as long
            // as the result stays in bounds.
            foreach (var (part, originX, originY, originZ) in parts)
            {
                if (part is null)
                {
                    throw new ArgumentException("A part is missing.", nameof(parts));
                }

                foreach (var box in part._boxes)
                {
                    var placed = new WorldStructureBox(
                        box.Voxel,
                        box.MinX + originX,
                        box.MinY + originY,
                        box.MinZ + originZ,
                        box.MaxX + originX,
                        box.MaxY + originY,
                        box.MaxZ + originZ);
                    Claim(placed);
                    boxes.Add(placed);
                }

                // Merges the parts' voxel keys after the grounds' keys, keeping each key once in
                // the order first met.
                for (var i = 0; i < part._palette.Length; i++)
                {
                    if (!palette.Contains(part._palette[i]))
                    {
                        palette.Add(part._palette[i]);
                    }
                }
            }
        }

        // Anchors are checked against the final occupancy, so a part placed over a grounds anchor
        // makes the whole composition fail.
        for (var i = 0; i < grounds._anchors.Length; i++)
        {
            var anchor = grounds._anchors[i];
            if (occupied.Contains((anchor.Y * MaxAxis + anchor.Z) * MaxAxis + anchor.X))
            {
                throw new FormatException("Blueprint anchor '" + anchor.Name + "' is inside a solid cell.");
            }
        }

        // The anchors are cloned so the new blueprint and the grounds do not share an array.
        return new WorldStructureBlueprint(key, sizeX, sizeY, sizeZ, boxes.ToArray(), (WorldStructureAnchor[])grounds._anchors.Clone(), palette.ToArray(), occupied.Count);
    }

    private static bool InBounds(int x, int y, int z, int sizeX, int sizeY, int sizeZ)
    {
        // Bounds are half-open per axis: coordinates run from 0 to size − 1.
        return x >= 0 && x < sizeX && y >= 0 && y < sizeY && z >= 0 && z < sizeZ;
    }

    private static int Number(string value, int lineIndex)
    {
        // Only an optional leading sign is allowed. "+5" and "-5" parse; " 5", "5.0" and values
        // past the int range fail and report the line as malformed.
        if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
        {
            throw Malformed(lineIndex);
        }

        return number;
    }

    private static FormatException Malformed(int lineIndex)
    {
        return new FormatException("Malformed blueprint line " + (lineIndex + 1).ToString() + ".");
    }
}

/// <summary>
/// How a structure is fitted to the ground it is raised on.
/// </summary>
public sealed class WorldStructureGroundFit
{
    public WorldStructureGroundFit(
        int searchRadius = 0,
        double levelFraction = 0.7,
        bool levelAtAnchor = false,
        double gapTolerance = 0.0,
        bool carvesBelowGround = false,
        int groundBelowArrival = 0,
        int fallbackAltitude = 0,
        bool standsInAir = false)
    {
        // The radius must be zero or a positive multiple of 8: 0, 8 and 16 pass, while 12 fails.
        if (searchRadius < 0 || searchRadius % 8 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(searchRadius), "Search radius is a multiple of 8.");
        }
        // The NaN test is needed because every comparison with NaN is false, so NaN would
        // otherwise pass the range test.
        if (double.IsNaN(levelFraction) || levelFraction < 0.0 || levelFraction > 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(levelFraction));
        }
        // The upper bound is exclusive: 0.99 is accepted, 1.0 is not.
        if (double.IsNaN(gapTolerance) || gapTolerance < 0.0 || gapTolerance >= 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(gapTolerance));
        }
        if (groundBelowArrival < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(groundBelowArrival));
        }

        SearchRadius = searchRadius;
        LevelFraction = levelFraction;
        LevelAtAnchor = levelAtAnchor;
        GapTolerance = gapTolerance;
        CarvesBelowGround = carvesBelowGround;
        GroundBelowArrival = groundBelowArrival;
        // FallbackAltitude is not checked and may be negative.
        FallbackAltitude = fallbackAltitude;
        StandsInAir = standsInAir;
    }

    /// <summary>How far, in blocks, the surface is searched; a multiple of 8.</summary>
    public int SearchRadius { get; }

    /// <summary>A fraction between zero and one.</summary>
    public double LevelFraction { get; }

    public bool LevelAtAnchor { get; }

    /// <summary>A fraction of at least zero and below one.</summary>
    public double GapTolerance { get; }

    public bool CarvesBelowGround { get; }

    /// <summary>A distance in blocks below the arrival point; never negative.</summary>
    public int GroundBelowArrival { get; }

    public int FallbackAltitude { get; }

    public bool StandsInAir { get; }

    /// <summary>The fit with every setting at its default.</summary>
    public static readonly WorldStructureGroundFit Default = new WorldStructureGroundFit();
}

/// <summary>
/// A rectangle of columns, inclusive at both ends.
/// </summary>
public readonly struct WorldStructureArea : IEquatable<WorldStructureArea>
{
    public WorldStructureArea(int minX, int minZ, int maxX, int maxZ)
    {
        // Both ends are inclusive, so equal minimum and maximum values describe a single column.
        if (minX > maxX || minZ > maxZ)
        {
            throw new ArgumentException("An area runs from its lower to its higher columns.");
        }

        MinX = minX;
        MinZ = minZ;
        MaxX = maxX;
        MaxZ = maxZ;
    }

    public int MinX { get; }

    public int MinZ { get; }

    public int MaxX { get; }

    public int MaxZ { get; }

    public bool Equals(WorldStructureArea other)
    {
        return MinX == other.MinX && MinZ == other.MinZ && MaxX == other.MaxX && MaxZ == other.MaxZ;
    }

    public override bool Equals(object? obj)
    {
        return obj is WorldStructureArea area && Equals(area);
    }

    public override int GetHashCode()
    {
        // Combines the four bounds with a multiplier of 397, so areas equal by Equals also share a
        // hash code.
        return ((MinX * 397 ^ MinZ) * 397 ^ MaxX) * 397 ^ MaxZ;
    }

    public override string ToString()
    {
        // Produces text such as "(1,2)..(3,4)".
        return "(" + MinX.ToString() + "," + MinZ.ToString() + ")..(" + MaxX.ToString() + "," + MaxZ.ToString() + ")";
    }
}

/// <summary>
/// Holds where a structure may be founded: a biome list, a water flag, a non-negative clearance and
/// a list of areas to avoid.
/// </summary>
public sealed class WorldStructureConditions
{
    private readonly ReadOnlyCollection<string> _biomes;
    private readonly ReadOnlyCollection<WorldStructureArea> _avoid;

    public WorldStructureConditions(
        IEnumerable<string>? biomes = null,
        bool avoidWater = true,
        int keepClear = 16,
        IEnumerable<WorldStructureArea>? avoid = null)
    {
        if (keepClear < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keepClear));
        }

        // Copies the avoid areas as given, keeping their order and any duplicates.
        _avoid = (avoid is not null ? new List<WorldStructureArea>(avoid) : new List<WorldStructureArea>()).AsReadOnly();

        var owned = new List<string>();
        if (biomes is not null)
        {
            foreach (var biome in biomes)
            {
                // A null or empty biome name is rejected. Later repeats of a name are dropped
                // using case-sensitive string equality.
                if (string.IsNullOrEmpty(biome))
                {
                    throw new ArgumentException("A biome name is required.", nameof(biomes));
                }

                if (!owned.Contains(biome))
                {
                    owned.Add(biome);
                }
            }
        }

        // Sorted, so the order the biomes were written in does not matter.
        owned.Sort(StringComparer.Ordinal);
        _biomes = owned.AsReadOnly();
        AvoidWater = avoidWater;
        KeepClear = keepClear;
    }

    /// <summary>The biomes this structure may found in, distinct and sorted. Empty means any.</summary>
    public IReadOnlyList<string> Biomes => _biomes;

    public bool AvoidWater { get; }

    public int KeepClear { get; }

    /// <summary>Areas declared off-limits to foundation.</summary>
    public IReadOnlyList<WorldStructureArea> Avoid => _avoid;

    /// <summary>
    /// Matching is case-sensitive, so "Forest" does not allow "forest". An empty biome list allows
    /// every name.
    /// </summary>
    public bool AllowsBiome(string biome)
    {
        if (_biomes.Count == 0)
        {
            return true;
        }

        for (var i = 0; i < _biomes.Count; i++)
        {
            if (string.Equals(_biomes[i], biome, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Any biome, avoiding water, keeping the default clearance.</summary>
    public static readonly WorldStructureConditions Any = new();
}
