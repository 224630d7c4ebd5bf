using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// A site the engine was shown: the placement it came from, the blueprint that
/// was cut, and the column its arrival anchor fell on.
///
/// The origin is the arrival column less the arrival anchor's offset inside the
/// blueprint.
/// </summary>
public readonly struct WorldStructureSite
{
    /// <summary>
    /// The arrival column is passed in, and the origin and ground height are worked out from the
    /// anchor.
    /// </summary>
    internal WorldStructureSite(ContentKey key, WorldStructurePlacement placement,
        WorldStructureBlueprint blueprint, WorldStructureAnchor arrival,
        int arrivalX, int arrivalZ, int cellX, int cellZ)
    {
        Key = key;
        Placement = placement;
        Blueprint = blueprint;
        ArrivalX = arrivalX;
        ArrivalZ = arrivalZ;
        CellX = cellX;
        CellZ = cellZ;
        // An arrival at column (100, 40) with the anchor at (3, 5) inside the blueprint puts the
        // origin at (97, 35).
        OriginX = arrivalX - arrival.X;
        OriginZ = arrivalZ - arrival.Z;
        // This is the ground height in blueprint-local terms: anchor Y 4 with GroundBelowArrival 1
        // gives 3. The registry refuses any placement where this would drop below zero.
        GroundLocalY = arrival.Y - placement.Ground.GroundBelowArrival;
    }

    public ContentKey Key { get; }
    public WorldStructurePlacement Placement { get; }
    public WorldStructureBlueprint Blueprint { get; }
    public int ArrivalX { get; }
    public int ArrivalZ { get; }
    public int OriginX { get; }
    public int OriginZ { get; }
    public int GroundLocalY { get; }
    public int CellX { get; }
    public int CellZ { get; }
    /// <summary>
    /// A default site has no placement, and TryFindNearest uses that to report that nothing
    /// matched.
    /// </summary>
    public bool IsValid => Placement != null;

    /// <summary>Horizontal distance from a column to the footprint, zero inside it.</summary>
    public double FootprintDistance(double x, double z)
    {
        // Each axis measures against the span OriginX to OriginX + SizeX as continuous
        // coordinates. With origin 10, size 5 and x at 17.5, dx is 2.5.
        double dx = x < OriginX ? OriginX - x : x > OriginX + Blueprint.SizeX ? x - (OriginX + Blueprint.SizeX) : 0.0;
        double dz = z < OriginZ ? OriginZ - z : z > OriginZ + Blueprint.SizeZ ? z - (OriginZ + Blueprint.SizeZ) : 0.0;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>
/// The seed's roll for whether, and where, a spreading structure stands. Everything here is a
/// pure function of the seed, a structure's own salt and a cell's coordinates —
/// no random source, no accessor — so every process that holds the seed agrees
/// on the spread without looking at the world. A cell's site is independent of
/// every other cell's.
/// </summary>
public static class WorldStructureSeedGrid
{
    /// <summary>The chunk edge a site's footprint picks its offset inside.</summary>
    public const int ChunkEdge = 16;

    /// <summary>
    /// FNV-1a over the key text, never zero.
    /// </summary>
    public static uint SaltOf(ContentKey key)
    {
        // These are the FNV-1a 32-bit offset basis and prime. Each UTF-16 code unit is folded in
        // whole, not byte by byte.
        uint hash = 0x811C9DC5u;
        string text = key.Value;
        for (int index = 0; index < text.Length; index++)
        {
            hash ^= text[index];
            hash = unchecked(hash * 0x01000193u);
        }
        // SeedGrid reads zero as "no salt given", so zero is remapped to keep a derived salt from
        // looking unset.
        return hash == 0u ? 1u : hash;
    }

    /// <summary>Floor division, exact for negative coordinates and any positive divisor.</summary>
    public static int FloorDiv(int value, int divisor)
    {
        // Division truncates toward zero, so a negative value with a remainder is stepped down by
        // one. FloorDiv(-1, 32) is -1, FloorDiv(-32, 32) is -1 and FloorDiv(-33, 32) is -2. A zero
        // divisor throws.
        int quotient = value / divisor;
        return value % divisor != 0 && (value < 0) != (divisor < 0) ? quotient - 1 : quotient;
    }

    /// <summary>
    /// This is the SplitMix64 step: add the golden-ratio increment, then apply two
    /// xor-shift-multiply rounds.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value += 0x9E3779B97F4A7C15UL;
        value = unchecked((value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL);
        value = unchecked((value ^ (value >> 27)) * 0x94D049BB133111EBUL);
        return value ^ (value >> 31);
    }

    /// <summary>
    /// Where a cell asks for its site. The roll is a hash of the seed, the salt
    /// and the cell address, so it is constant per cell and independent of
    /// every other cell — and two different cells can never name the same chunk
    /// — and it changes with the seed. <paramref name="frequency"/> thins the
    /// answer to a probability of the seed and the cell address: a thinned-out
    /// cell holds no site.
    /// </summary>
    public static bool TryGetCellSite(ulong seed, uint salt, int spacingChunks, int separationChunks,
        double frequency, int cellX, int cellZ, out int chunkX, out int chunkZ)
    {
        // cellX is widened through uint so that a negative cell fills only the low 32 bits instead
        // of sign-extending. cellZ is shifted into the high 32 bits.
        ulong cell = Mix(Mix(Mix(seed ^ (salt * 0xD6E8FEB86659FD93UL)) ^ (uint)cellX) ^ ((ulong)(uint)cellZ << 32));
        // This is at least 1, because separation is below spacing. Offsets fall in [0, range), so
        // where two cells are adjacent along an axis, their sites are at least separation + 1
        // chunks apart on that axis.
        int range = spacingChunks - separationChunks;
        ulong x = Mix(cell);
        ulong z = Mix(x);
        ulong draw = Mix(z);
        // The offset stays under spacingChunks, so the chunk stays inside its own cell and two
        // cells cannot name the same chunk.
        chunkX = cellX * spacingChunks + (int)(x % (ulong)range);
        chunkZ = cellZ * spacingChunks + (int)(z % (ulong)range);
        // At full frequency the draw is skipped, so every cell holds a site.
        if (frequency >= 1.0)
        {
            return true;
        }
        // The top 53 bits are scaled into [0, 1). A frequency of 0.25 keeps about a quarter of the
        // cells.
        return ((draw >> 11) * (1.0 / (1UL << 53))) < frequency;
    }

    /// <summary>
    /// A spreading site's key: its placement and the cell it came from, said
    /// identically at every compositing. Invariant-culture numbers and a single
    /// separator, so the key is the same string everywhere.
    /// </summary>
    public static ContentKey SiteKey(ContentKey placement, int cellX, int cellZ)
        => ContentKey.Parse(placement.Value + "/c." + cellX.ToString(CultureInfo.InvariantCulture) + "."
            + cellZ.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// The sites a world holds, derived.
///
/// Holds nothing mutable: the blueprints and placements come from the packs, and
/// the answers are pure functions of the seed built on top of them, so every
/// process agrees on where every structure stands.
///
/// A <em>fixed</em> site is resolved once, when the registry is built, and every
/// later question is answered against the resolved footprint. A <em>spreading</em>
/// site is derived from the seed and its grid cell whenever it is asked for.
///
/// A <em>hosted</em> placement is resolved against its host's footprint and lives
/// in its host's dimension.
/// </summary>
public sealed class WorldStructureRegistry
{
    /// <summary>
    /// Both arrays are sorted by key, and the hash and CollectSites rely on that order.
    /// </summary>
    private readonly WorldStructureBlueprint[] _blueprints;
    private readonly WorldStructurePlacement[] _placements;
    private readonly Dictionary<ContentKey, WorldStructureBlueprint> _blueprintsByKey;
    private readonly Dictionary<ContentKey, WorldStructurePlacement> _placementsByKey;
    /// <summary>
    /// This holds resolved sites for Fixed and Hosted placements only. Spreading placements have no
    /// entry.
    /// </summary>
    private readonly Dictionary<ContentKey, WorldStructureSite> _anchored;

    public static readonly WorldStructureRegistry Empty
        = new WorldStructureRegistry(Array.Empty<WorldStructureBlueprint>(), Array.Empty<WorldStructurePlacement>());

    public WorldStructureRegistry(IEnumerable<WorldStructureBlueprint> blueprints, IEnumerable<WorldStructurePlacement> placements)
    {
        if (blueprints is null)
            throw new ArgumentNullException(nameof(blueprints));
        if (placements is null)
            throw new ArgumentNullException(nameof(placements));

        // Blueprints are indexed first because every placement is checked against them.
        _blueprintsByKey = new Dictionary<ContentKey, WorldStructureBlueprint>();
        foreach (var blueprint in blueprints)
        {
            if (blueprint is null)
                throw new ArgumentException("A structure blueprint is missing.", nameof(blueprints));
            if (_blueprintsByKey.ContainsKey(blueprint.Key))
                throw new ArgumentException($"Structure blueprint '{blueprint.Key}' is declared more than once.", nameof(blueprints));
            _blueprintsByKey.Add(blueprint.Key, blueprint);
        }

        _placementsByKey = new Dictionary<ContentKey, WorldStructurePlacement>();
        foreach (var placement in placements)
        {
            if (placement is null)
                throw new ArgumentException("A structure placement is missing.", nameof(placements));
            if (_placementsByKey.ContainsKey(placement.Key))
                throw new ArgumentException($"Structure placement '{placement.Key}' is declared more than once.", nameof(placements));
            if (!_blueprintsByKey.TryGetValue(placement.Structure, out var structure))
                throw new ArgumentException($"Structure placement '{placement.Key}' names the unknown blueprint '{placement.Structure}'.", nameof(placements));
            // Because of this check, later TryGetAnchor calls can ignore their result.
            if (!structure.TryGetAnchor(placement.ArrivalAnchor, out var placementArrival))
                throw new ArgumentException(
                    $"Blueprint '{structure.Key}' lacks the anchor '{placement.ArrivalAnchor}' its placement '{placement.Key}' needs.", nameof(placements));
            // This is the same name as WorldStructurePlacement.WardAnchor.
            if (placement.Warded && !structure.TryGetAnchor("ward", out _))
                throw new ArgumentException(
                    $"Blueprint '{structure.Key}' lacks the ward anchor its warded placement '{placement.Key}' needs.", nameof(placements));
            // This keeps every site's GroundLocalY at zero or above.
            if (placement.Ground.GroundBelowArrival > placementArrival.Y)
                throw new ArgumentException(
                    $"Placement '{placement.Key}' sets its ground below the bottom of blueprint '{structure.Key}'.", nameof(placements));
            // Hosts are not checked here, since a host may come later in the sequence.
            // ResolveAnchored checks them instead.
            _placementsByKey.Add(placement.Key, placement);
        }

        _blueprints = new WorldStructureBlueprint[_blueprintsByKey.Count];
        _blueprintsByKey.Values.CopyTo(_blueprints, 0);
        // Sorting makes the hash and the site order independent of pack order.
        Array.Sort(_blueprints, (left, right) => left.Key.CompareTo(right.Key));
        _placements = new WorldStructurePlacement[_placementsByKey.Count];
        _placementsByKey.Values.CopyTo(_placements, 0);
        Array.Sort(_placements, (left, right) => left.Key.CompareTo(right.Key));

        _anchored = new Dictionary<ContentKey, WorldStructureSite>();
        // The loop runs in key order, but a hosted placement resolves its host first by recursion.
        // The lookup at the top of ResolveAnchored keeps a host that was resolved early from being
        // added twice.
        for (int index = 0; index < _placements.Length; index++)
        {
            var placement = _placements[index];
            if (placement.Kind != WorldStructurePlacementKind.SeedGrid)
            {
                ResolveAnchored(placement, 0);
            }
        }

        // The hash is computed last, over the sorted and validated contents.
        Hash = ComputeHash();
    }

    /// <summary>
    /// The registry of every structure the packs declare; the empty registry when
    /// none declares any.
    /// </summary>
    public static WorldStructureRegistry FromPacks(IEnumerable<WorldPackDefinition> packs)
    {
        if (packs is null)
            throw new ArgumentNullException(nameof(packs));
        var blueprints = new List<WorldStructureBlueprint>();
        var placements = new List<WorldStructurePlacement>();
        foreach (var pack in packs)
        {
            if (pack is null)
                continue;
            blueprints.AddRange(pack.Structures);
            placements.AddRange(pack.StructurePlacements);
        }
        // When nothing is declared, the shared Empty instance comes back. A key declared in two
        // packs throws from the constructor.
        return blueprints.Count == 0 && placements.Count == 0 ? WorldStructureRegistry.Empty
            : new WorldStructureRegistry(blueprints, placements);
    }

    public static WorldStructureRegistry Combine(params WorldStructureRegistry[] parts)
    {
        if (parts is null)
            throw new ArgumentNullException(nameof(parts));
        var blueprints = new List<WorldStructureBlueprint>();
        var placements = new List<WorldStructurePlacement>();
        for (int index = 0; index < parts.Length; index++)
        {
            if (parts[index] is null)
                continue;
            // The parts are revalidated as one set, so a key present in two parts throws.
            blueprints.AddRange(parts[index]._blueprints);
            placements.AddRange(parts[index]._placements);
        }
        return blueprints.Count == 0 && placements.Count == 0 ? WorldStructureRegistry.Empty
            : new WorldStructureRegistry(blueprints, placements);
    }

    public IReadOnlyList<WorldStructureBlueprint> Blueprints => _blueprints;
    public IReadOnlyList<WorldStructurePlacement> Placements => _placements;
    public Hash256 Hash { get; }

    public bool TryGetBlueprint(ContentKey key, out WorldStructureBlueprint blueprint)
        => _blueprintsByKey.TryGetValue(key, out blueprint);

    public bool TryGetPlacement(ContentKey key, out WorldStructurePlacement placement)
        => _placementsByKey.TryGetValue(key, out placement);

    /// <summary>
    /// The dimension a placement is anchored in. A hosted placement answers with
    /// its host's: it has no dimension of its own, only the host it lives in.
    /// </summary>
    public ContentKey DimensionOf(WorldStructurePlacement placement)
    {
        if (placement is null)
            throw new ArgumentNullException(nameof(placement));
        // HostRoot follows the host chain to the Fixed placement at its end, and the whole chain
        // shares that placement's dimension.
        return placement.Kind == WorldStructurePlacementKind.Hosted
            ? _placementsByKey[HostRoot(placement)].Dimension
            : placement.Dimension;
    }

    /// <summary>
    /// The resolved footprint of an anchored placement: where its blueprint
    /// landed. Fails for a spreading placement, which has no site of its own.
    /// </summary>
    public bool TryGetSite(ContentKey placement, out WorldStructureSite site)
        => _anchored.TryGetValue(placement, out site);

    /// <summary>
    /// Whether a cell of a dimension's seed grid holds this spreading site. The
    /// roll depends only on the seed, the placement, its spacing and the cell, so
    /// every process holding the seed agrees on it without consulting the world.
    /// A site that would crowd an anchored site or touch an avoided area is none.
    /// </summary>
    public bool TryGetCellSite(WorldStructurePlacement placement, ulong seed, int cellX, int cellZ, out WorldStructureSite site)
    {
        site = default;
        if (placement is null || placement.Kind != WorldStructurePlacementKind.SeedGrid)
            return false;
        if (!WorldStructureSeedGrid.TryGetCellSite(seed, placement.Salt, placement.SpacingChunks,
                placement.SeparationChunks, placement.Frequency, cellX, cellZ, out int chunkX, out int chunkZ))
            return false;
        var blueprint = _blueprintsByKey[placement.Structure];
        // The constructor has already proved that the anchor exists.
        blueprint.TryGetAnchor(placement.ArrivalAnchor, out var arrival);
        // The arrival lands on the centre column of its chunk: chunk -3 gives -48 + 8 = -40.
        int arrivalX = chunkX * WorldStructureSeedGrid.ChunkEdge + WorldStructureSeedGrid.ChunkEdge / 2;
        int arrivalZ = chunkZ * WorldStructureSeedGrid.ChunkEdge + WorldStructureSeedGrid.ChunkEdge / 2;
        var candidate = new WorldStructureSite(WorldStructureSeedGrid.SiteKey(placement.Key, cellX, cellZ),
            placement, blueprint, arrival, arrivalX, arrivalZ, cellX, cellZ);
        if (!KeepsClearOfAnchored(candidate) || !KeepsOutOfAvoided(candidate))
            return false;
        site = candidate;
        return true;
    }

    /// <summary>
    /// All of a dimension's structure sites whose footprint (grown by each
    /// placement's ground-fit radius) touches the column bounds: anchored sites
    /// in key order, then spreading sites by placement and cell.
    /// </summary>
    public void CollectSites(ContentKey dimension, ulong seed, int minX, int minZ, int maxX, int maxZ,
        List<WorldStructureSite> into)
    {
        if (into is null)
            throw new ArgumentNullException(nameof(into));
        // Inverted bounds collect nothing.
        if (minX > maxX || minZ > maxZ)
            return;
        // Anchored sites first, in key order, then spreading sites by cell.
        for (int index = 0; index < _placements.Length; index++)
        {
            var placement = _placements[index];
            if (placement.Kind == WorldStructurePlacementKind.SeedGrid)
                continue;
            var site = _anchored[placement.Key];
            if (DimensionOf(placement) != dimension)
                continue;
            if (Touches(site, minX, minZ, maxX, maxZ))
                into.Add(site);
        }
        for (int index = 0; index < _placements.Length; index++)
        {
            var placement = _placements[index];
            if (placement.Kind != WorldStructurePlacementKind.SeedGrid || placement.Dimension != dimension)
                continue;
            var blueprint = _blueprintsByKey[placement.Structure];
            // The arrival column lies in the drawn chunk, and the footprint can reach as far from
            // it as its longer side plus the search radius. Cells that far beyond the bounds are
            // therefore scanned, and Touches then filters exactly. Using long keeps the widening
            // from overflowing.
            long reach = (long)System.Math.Max(blueprint.SizeX, blueprint.SizeZ) + placement.Ground.SearchRadius;
            int spacing = placement.SpacingChunks;
            // ChunkOf clamps to about ±2^30 chunks, which keeps the cell indices within int range.
            int minCellX = WorldStructureSeedGrid.FloorDiv(ChunkOf(minX - reach, WorldStructureSeedGrid.ChunkEdge), spacing);
            int maxCellX = WorldStructureSeedGrid.FloorDiv(ChunkOf(maxX + reach, WorldStructureSeedGrid.ChunkEdge), spacing);
            int minCellZ = WorldStructureSeedGrid.FloorDiv(ChunkOf(minZ - reach, WorldStructureSeedGrid.ChunkEdge), spacing);
            int maxCellZ = WorldStructureSeedGrid.FloorDiv(ChunkOf(maxZ + reach, WorldStructureSeedGrid.ChunkEdge), spacing);
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
            {
                for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    if (TryGetCellSite(placement, seed, cellX, cellZ, out var site) && Touches(site, minX, minZ, maxX, maxZ))
                        into.Add(site);
                }
            }
        }
    }

    /// <summary>
    /// The nearest site of one dimension to a column, within
    /// <paramref name="maxDistance"/>, measured to the footprint so a listener
    /// standing in a structure finds it even when its arrival anchor lies
    /// outside. Matches either the placement's key or the blueprint's. Ties break
    /// by key so every engine answers the same way, and a site's distance is zero
    /// anywhere within its footprint. Spreading sites are derived from
    /// <paramref name="seed"/>.
    /// </summary>
    public bool TryFindNearest(ContentKey dimension, ulong seed, ContentKey structureOrPlacement, int fromX, int fromZ,
        int maxDistance, out WorldStructureSite nearest)
    {
        nearest = default;
        // A negative range finds nothing.
        if (maxDistance < 0)
            return false;
        var sites = new List<WorldStructureSite>();
        // Clamping the long sums keeps the bounds in int range when fromX is near the int limits.
        CollectSites(dimension, seed, Clamp((long)fromX - maxDistance), Clamp((long)fromZ - maxDistance),
            Clamp((long)fromX + maxDistance), Clamp((long)fromZ + maxDistance), sites);
        double best = double.MaxValue;
        for (int index = 0; index < sites.Count; index++)
        {
            var site = sites[index];
            if (site.Placement.Key != structureOrPlacement && site.Blueprint.Key != structureOrPlacement)
                continue;
            // Distance is measured from the centre of the column.
            double distance = site.FootprintDistance(fromX + 0.5, fromZ + 0.5);
            // The collected box is square, so this step keeps only the sites within the circular
            // distance.
            if (distance > maxDistance)
                continue;
            // When distances are equal, the lower key wins, so the answer does not depend on
            // collection order.
            if (distance < best || (distance == best && site.Key.CompareTo(nearest.Key) < 0))
            {
                best = distance;
                nearest = site;
            }
        }
        return nearest.IsValid;
    }

    private WorldStructureSite ResolveAnchored(WorldStructurePlacement placement, int depth)
    {
        if (_anchored.TryGetValue(placement.Key, out var resolved))
            return resolved;
        // A chain deeper than the number of placements must revisit one of them, so the hosting
        // forms a circle.
        if (depth > _placementsByKey.Count)
            throw new ArgumentException($"Structure placement '{placement.Key}' is hosted in a circle.");

        var blueprint = _blueprintsByKey[placement.Structure];
        blueprint.TryGetAnchor(placement.ArrivalAnchor, out var arrival);
        int originX = placement.ArrivalX;
        int originZ = placement.ArrivalZ;
        if (placement.Kind == WorldStructurePlacementKind.Hosted)
        {
            if (!_placementsByKey.TryGetValue(placement.Host, out var host))
                throw new ArgumentException($"Structure placement '{placement.Key}' names the unknown host '{placement.Host}'.");
            // A host spread by the seed has no single site to fold into.
            if (host.Kind == WorldStructurePlacementKind.SeedGrid)
                throw new ArgumentException(
                    $"Structure placement '{placement.Key}' is hosted by '{host.Key}', which the seed spreads.");
            var hostSite = ResolveAnchored(host, depth + 1);
            // The value computed here is an arrival column. Adding arrival.X cancels the
            // subtraction in the site constructor, so the hosted origin is the host origin less
            // HostOriginX. For example, host origin 100 with HostOriginX 4 gives 96.
            originX = hostSite.OriginX - placement.HostOriginX + arrival.X;
            originZ = hostSite.OriginZ - placement.HostOriginZ + arrival.Z;
        }
        // Anchored sites carry cell (0, 0).
        var site = new WorldStructureSite(placement.Key, placement, blueprint, arrival, originX, originZ, 0, 0);
        _anchored.Add(placement.Key, site);
        return site;
    }

    /// <summary>A hosted placement lives where its host lives.</summary>
    private ContentKey HostRoot(WorldStructurePlacement placement)
    {
        // This loop ends because the constructor rejected circles and unknown hosts.
        while (placement.Kind == WorldStructurePlacementKind.Hosted)
            placement = _placementsByKey[placement.Host];
        return placement.Key;
    }

    /// <summary>
    /// A spreading site keeps clear of every anchored site of its dimension, by
    /// its own keep-clear distance and both sites' ground-fit radii. Anchored
    /// sites never keep out of anything.
    /// </summary>
    private bool KeepsClearOfAnchored(WorldStructureSite candidate)
    {
        var dimension = candidate.Placement.Dimension;
        // The candidate is grown by its own keep-clear distance and search radius, then by the
        // anchored site's radius. KeepClear 10 with radii 4 and 2 widens the candidate by 16 on
        // every side.
        long clearance = (long)candidate.Placement.Conditions.KeepClear + candidate.Placement.Ground.SearchRadius;
        for (int index = 0; index < _placements.Length; index++)
        {
            var anchoredPlacement = _placements[index];
            if (anchoredPlacement.Kind == WorldStructurePlacementKind.SeedGrid || DimensionOf(anchoredPlacement) != dimension)
                continue;
            var anchored = _anchored[anchoredPlacement.Key];
            long reach = clearance + anchored.Placement.Ground.SearchRadius;
            // The comparisons are strict, so grown boxes that only share an edge do not count as
            // overlapping.
            bool overlaps = candidate.OriginX - reach < (long)anchored.OriginX + anchored.Blueprint.SizeX
                && (long)candidate.OriginX + candidate.Blueprint.SizeX + reach > anchored.OriginX
                && candidate.OriginZ - reach < (long)anchored.OriginZ + anchored.Blueprint.SizeZ
                && (long)candidate.OriginZ + candidate.Blueprint.SizeZ + reach > anchored.OriginZ;
            if (overlaps)
                return false;
        }
        return true;
    }

    private static bool KeepsOutOfAvoided(WorldStructureSite candidate)
    {
        var avoid = candidate.Placement.Conditions.Avoid;
        for (int index = 0; index < avoid.Count; index++)
        {
            var area = avoid[index];
            // Avoided areas are inclusive column bounds, and the candidate is tested grown by its
            // search radius.
            if (Touches(candidate, area.MinX, area.MinZ, area.MaxX, area.MaxZ))
                return false;
        }
        return true;
    }

    /// <summary>Whether a footprint, grown by its ground-fit radius, touches the column bounds.</summary>
    private static bool Touches(WorldStructureSite site, int minX, int minZ, int maxX, int maxZ)
    {
        long reach = site.Placement.Ground.SearchRadius;
        // A footprint covers columns OriginX to OriginX + SizeX - 1, both inclusive, and then
        // grows by the radius. The long arithmetic avoids overflow.
        return site.OriginX - reach <= maxX && site.OriginX + (long)site.Blueprint.SizeX - 1 + reach >= minX
            && site.OriginZ - reach <= maxZ && site.OriginZ + (long)site.Blueprint.SizeZ - 1 + reach >= minZ;
    }

    private static int ChunkOf(long column, int edge)
    {
        // This is floor division by the chunk edge: -1 gives -1, -16 gives -1 and -17 gives -2.
        long chunk = column >= 0 ? column / edge : -(((long)-column + edge - 1) / edge);
        // The result is clamped to ±2^30 so that the cell arithmetic which follows stays within
        // int.
        return (int)Math.Max(-(1 << 30), Math.Min((1 << 30) - 1, chunk));
    }

    private static int Clamp(long value) => (int)Math.Max(-(1 << 30), Math.Min((1 << 30) - 1, value));

    private Hash256 ComputeHash()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // This is the format tag. Every field below is written in a fixed order, so changing
            // any field, or the order, changes the hash.
            writer.Write("ixdeza.structure-registry.v1");
            // A count comes before each list, and BinaryWriter length-prefixes strings, so
            // adjacent entries cannot run together.
            writer.Write(_blueprints.Length);
            for (int index = 0; index < _blueprints.Length; index++)
            {
                var blueprint = _blueprints[index];
                writer.Write(blueprint.Key.Value);
                writer.Write(blueprint.SizeX);
                writer.Write(blueprint.SizeY);
                writer.Write(blueprint.SizeZ);
                writer.Write(blueprint.CellCount);
            }
            writer.Write(_placements.Length);
            for (int index = 0; index < _placements.Length; index++)
            {
                var placement = _placements[index];
                writer.Write(placement.Key.Value);
                writer.Write(placement.Structure.Value);
                writer.Write(placement.Dimension.Value);
                writer.Write((byte)placement.Kind);
                writer.Write(placement.ArrivalX);
                writer.Write(placement.ArrivalZ);
                writer.Write(placement.SpacingChunks);
                writer.Write(placement.SeparationChunks);
                writer.Write(placement.Salt);
                // Doubles are written by bit pattern, so any difference in value changes the hash.
                writer.Write(BitConverter.DoubleToInt64Bits(placement.Frequency));
                writer.Write(placement.Host.Value);
                writer.Write(placement.HostOriginX);
                writer.Write(placement.HostOriginZ);
                writer.Write(placement.ArrivalAnchor);
                writer.Write(placement.Warded);
                writer.Write(placement.SnapsArrival);
                writer.Write(placement.LocalTimber);
                var ground = placement.Ground;
                writer.Write(ground.SearchRadius);
                writer.Write(BitConverter.DoubleToInt64Bits(ground.LevelFraction));
                writer.Write(ground.LevelAtAnchor);
                writer.Write(BitConverter.DoubleToInt64Bits(ground.GapTolerance));
                writer.Write(ground.CarvesBelowGround);
                writer.Write(ground.GroundBelowArrival);
                writer.Write(ground.FallbackAltitude);
                writer.Write(ground.StandsInAir);
                var conditions = placement.Conditions;
                writer.Write(conditions.AvoidWater);
                writer.Write(conditions.KeepClear);
                writer.Write(conditions.Biomes.Count);
                for (int biome = 0; biome < conditions.Biomes.Count; biome++)
                {
                    writer.Write(conditions.Biomes[biome]);
                }
                writer.Write(conditions.Avoid.Count);
                for (int region = 0; region < conditions.Avoid.Count; region++)
                {
                    writer.Write(conditions.Avoid[region].MinX);
                    writer.Write(conditions.Avoid[region].MinZ);
                    writer.Write(conditions.Avoid[region].MaxX);
                    writer.Write(conditions.Avoid[region].MaxZ);
                }
            }
            // Buffered writes are flushed into the stream before its bytes are read.
            writer.Flush();
            return Hash256.Compute(stream.ToArray());
        }
    }
}
