using System;

namespace IxdeZa.Core.Content;

/// <summary>
/// Where a blueprint is allowed to stand, and the conditions that decide it.
///
/// The blueprint says what the thing is made of; the placement says where that
/// kind of thing turns up. There are three kinds:
///
///  - Hosted   the structure is folded into another structure's cells at a
///             fixed offset. It has no dimension of its own; it lives where
///             its host lives.
///  - Fixed    the structure is anchored on a named column of its dimension.
///  - SeedGrid the structure is spread across the dimension from the world
///             seed on a regular grid of cells, at most one site per cell, so
///             every process holding the seed derives the same sites.
///
/// The ground fit and the conditions are fields, so each placement decides
/// for itself how it meets the ground and what it keeps clear of.
/// </summary>
public sealed class WorldStructurePlacement
{
    /// <summary>
    /// The arrival anchor a structure is put on when its placement names none.
    /// </summary>
    public const string DefaultArrivalAnchor = "arrival";

    /// <summary>The anchor a warding field is grown from, named so nothing has to guess at a string.</summary>
    public const string WardAnchor = "ward";

    /// <summary>The widest grid cell, in chunks, a spreading placement may ask for.</summary>
    public const int MaxSpacingChunks = 4096;

    /// <summary>
    /// Every factory funnels through here, so these checks hold for every placement. Only a Hosted
    /// placement may carry no dimension, because the registry reads its dimension off the end of
    /// its host chain.
    /// </summary>
    private WorldStructurePlacement(ContentKey key, ContentKey structure, ContentKey dimension,
        WorldStructurePlacementKind kind, int arrivalX, int arrivalZ,
        int spacingChunks, int separationChunks, uint salt, double frequency,
        ContentKey host, int hostOriginX, int hostOriginZ,
        string arrivalAnchor, bool warded, bool snapsArrival, bool localTimber,
        WorldStructureGroundFit? ground, WorldStructureConditions? conditions)
    {
        if (!key.IsValid)
            throw new ArgumentException("A structure placement requires a key.", nameof(key));
        if (!structure.IsValid)
            throw new ArgumentException("A structure placement requires a blueprint key.", nameof(structure));
        if (kind != WorldStructurePlacementKind.Hosted && !dimension.IsValid)
            throw new ArgumentException("A structure placement requires a dimension.", nameof(dimension));
        // The registry looks this name up on the blueprint, so null or empty is refused before it
        // can get that far.
        if (string.IsNullOrEmpty(arrivalAnchor))
            throw new ArgumentException("An arrival anchor name is required.", nameof(arrivalAnchor));

        Key = key;
        Structure = structure;
        Dimension = dimension;
        Kind = kind;
        ArrivalX = arrivalX;
        ArrivalZ = arrivalZ;
        SpacingChunks = spacingChunks;
        SeparationChunks = separationChunks;
        Salt = salt;
        Frequency = frequency;
        Host = host;
        HostOriginX = hostOriginX;
        HostOriginZ = hostOriginZ;
        ArrivalAnchor = arrivalAnchor;
        Warded = warded;
        SnapsArrival = snapsArrival;
        LocalTimber = localTimber;
        // A null ground fit or null conditions fall back to shared defaults, so the registry and
        // its hash never meet a null here.
        Ground = ground ?? WorldStructureGroundFit.Default;
        Conditions = conditions ?? WorldStructureConditions.Any;
    }

    /// <summary>
    /// Stands a structure on a named column of its dimension: a community's arrival,
    /// or a landmark somebody already decided belongs there.
    /// </summary>
    public static WorldStructurePlacement Fixed(ContentKey key, ContentKey structure, ContentKey dimension,
        int arrivalX, int arrivalZ, WorldStructureGroundFit? ground = null, bool warded = false,
        bool snapsArrival = false, bool localTimber = false, string arrivalAnchor = WorldStructurePlacement.DefaultArrivalAnchor,
        WorldStructureConditions? conditions = null)
        => new(key, structure, dimension, WorldStructurePlacementKind.Fixed, arrivalX, arrivalZ,
            0, 0, 0, 1.0, default, 0, 0, arrivalAnchor, warded, snapsArrival, localTimber, ground, conditions);

    /// <summary>
    /// Spreads a structure across a dimension from the world seed. A cell holds at
    /// most one site, and every site shares a regular grid. The grid is the seed's,
    /// so it is the same in every world that holds it and the engine can say which
    /// structure stands where before any chunk is generated.
    /// </summary>
    public static WorldStructurePlacement SeedGrid(ContentKey key, ContentKey structure, ContentKey dimension,
        int spacingChunks, int separationChunks, uint salt = 0u, double frequency = 1.0,
        WorldStructureGroundFit? ground = null, bool warded = false, bool snapsArrival = false,
        bool localTimber = false, string arrivalAnchor = WorldStructurePlacement.DefaultArrivalAnchor,
        WorldStructureConditions? conditions = null)
    {
        // Spacing is at least 2 so a cell has room for an offset. Keeping separation below spacing
        // keeps spacing minus separation at least 1, and the grid uses that value as the modulus
        // for its offsets. Spacing 32 with separation 8 leaves offsets 0 to 23 chunks.
        if (spacingChunks < 2 || spacingChunks > WorldStructurePlacement.MaxSpacingChunks)
            throw new ArgumentOutOfRangeException(nameof(spacingChunks));
        if (separationChunks < 0 || separationChunks >= spacingChunks)
            throw new ArgumentOutOfRangeException(nameof(separationChunks));
        // NaN fails both comparisons, so it is checked on its own. A frequency of 1 keeps every
        // cell.
        if (double.IsNaN(frequency) || frequency <= 0.0 || frequency > 1.0)
            throw new ArgumentOutOfRangeException(nameof(frequency));
        // The key is its own salt when none is asked for.
        if (salt == 0u)
            salt = WorldStructureSeedGrid.SaltOf(key);
        // SaltOf never returns zero, so a stored SeedGrid salt is never zero, and zero cannot be
        // chosen as an explicit salt.
        return new WorldStructurePlacement(key, structure, dimension, WorldStructurePlacementKind.SeedGrid,
            0, 0, spacingChunks, separationChunks, salt, frequency, default, 0, 0, arrivalAnchor, warded, snapsArrival, localTimber, ground, conditions);
    }

    /// <summary>
    /// Folds a structure into another structure's cells, offset from the host's
    /// origin by <paramref name="hostOriginX"/> and <paramref name="hostOriginZ"/>.
    /// </summary>
    public static WorldStructurePlacement Hosted(ContentKey key, ContentKey structure, ContentKey host,
        int hostOriginX = 0, int hostOriginZ = 0, WorldStructureGroundFit? ground = null,
        bool warded = false, bool snapsArrival = false, bool localTimber = false,
        string arrivalAnchor = WorldStructurePlacement.DefaultArrivalAnchor)
    {
        if (!host.IsValid)
            throw new ArgumentException("A hosted placement requires its host.", nameof(host));
        // Only a placement naming itself is caught here. Longer host circles are caught when the
        // registry resolves hosts.
        if (host == key)
            throw new ArgumentException("A placement cannot host itself.", nameof(host));
        // No conditions are passed, so a hosted placement always gets the default conditions.
        return new WorldStructurePlacement(key, structure, default, WorldStructurePlacementKind.Hosted, 0, 0,
            0, 0, 0, 1.0, host, hostOriginX, hostOriginZ, arrivalAnchor, warded, snapsArrival, localTimber, ground, null);
    }

    public ContentKey Key { get; }
    public ContentKey Structure { get; }
    public ContentKey Dimension { get; }
    public WorldStructurePlacementKind Kind { get; }
    /// <summary>
    /// Only a Fixed placement sets these. The other kinds leave them at zero.
    /// </summary>
    public int ArrivalX { get; }
    public int ArrivalZ { get; }
    /// <summary>
    /// Zero unless the placement is SeedGrid.
    /// </summary>
    public int SpacingChunks { get; }
    public int SeparationChunks { get; }
    public uint Salt { get; }
    public double Frequency { get; }
    public ContentKey Host { get; }
    public int HostOriginX { get; }
    public int HostOriginZ { get; }

    /// <summary>
    /// The name of the blueprint anchor the structure's arrival column falls on.
    /// </summary>
    public string ArrivalAnchor { get; }
    public bool Warded { get; }
    public bool SnapsArrival { get; }
    public bool LocalTimber { get; }
    public WorldStructureGroundFit Ground { get; }
    public WorldStructureConditions Conditions { get; }
}
