/*
 * Plans where authored voxel designs go and expands a placement into world-space cells. PlanChunk
 * gives each 128-by-128 region of XZ columns at most one candidate design, chosen from a hash of
 * the seed and the region coordinates. It returns that candidate to a chunk only when the design's
 * rotated footprint fits the region, stays within the int range and overlaps the chunk.
 * ExpandCells and ExpandCellsInChunk find the rule by design key and rotate the document's cells
 * around its pivot. The profile class turns sorted registrations into a SHA-256 identity string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>
/// One expanded design cell at a world position. When IsEmpty is true it is included air to be
/// carved, and the key, colour and yaw are all default or zero. Otherwise Yaw holds the cell's yaw
/// plus the placement's quarter turns, wrapped into 0..3.
/// </summary>
public readonly struct VoxelAuthoredDesignPlannedCell(VoxelDesignPoint position, bool isEmpty, ContentKey voxelKey, byte r, byte g, byte b, byte a, byte yaw)
{
    public VoxelDesignPoint Position { get; } = position;
    public bool IsEmpty { get; } = isEmpty;
    public ContentKey VoxelKey { get; } = voxelKey;
    public byte R { get; } = r; public byte G { get; } = g; public byte B { get; } = b; public byte A { get; } = a; public byte Yaw { get; } = yaw;
}

/// <summary>Deterministic host-neutral region planner for validated authored designs.</summary>
public sealed class VoxelAuthoredDesignPlanner
{
    /// <summary>
    /// Regions span XZ only: 128 world units, which is 8 chunks of 16, along each horizontal axis.
    /// </summary>
    private const int RegionSize = 128;
    private const int ChunkSize = 16;
    private const int ChunksPerRegion = RegionSize / ChunkSize;
    /// <summary>
    /// Folded into every region hash, so changing this text moves every placement for every seed.
    /// </summary>
    private const string HashDomain = "IxdeZa.VoxelAuthoredDesignPlanner.v1";
    private static readonly byte[] HashDomainBytes = Encoding.UTF8.GetBytes(HashDomain);
    /// <summary>
    /// Sorted by design key, so the input order never affects which rule wins in PlanChunk.
    /// </summary>
    private readonly VoxelAuthoredDesignRule[] _rules;
    private readonly ReadOnlyCollection<VoxelAuthoredDesignRule> _ruleView;
    /// <summary>
    /// Called with world x and z; the column's BiomeKey and SurfaceHeight drive selection and the
    /// flat-surface test.
    /// </summary>
    private readonly Func<int, int, VoxelAuthoredDesignColumn> _columnSampler;

    public VoxelAuthoredDesignPlanner(IEnumerable<VoxelAuthoredDesignRule> rules, Func<int, int, VoxelAuthoredDesignColumn> columnSampler)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        _columnSampler = columnSampler ?? throw new ArgumentNullException(nameof(columnSampler));
        _rules = rules.ToArray();
        if (_rules.Any(rule => rule is null)) throw new ArgumentException("Rules cannot contain null entries.", nameof(rules));
        // Sorting first means an adjacent-pair scan is enough to catch duplicate keys.
        Array.Sort(_rules, (a, b) => a.DesignKey.CompareTo(b.DesignKey));
        for (int i = 1; i < _rules.Length; i++) if (_rules[i - 1].DesignKey == _rules[i].DesignKey) throw new ArgumentException("Design keys must be unique.", nameof(rules));
        _ruleView = Array.AsReadOnly(_rules);
    }

    public IReadOnlyList<VoxelAuthoredDesignRule> Rules => _ruleView;

    /// <summary>
    /// Every chunk in a region computes the same region hash, anchor and rule. So the same
    /// placement is returned from each chunk it overlaps, and an empty list is returned elsewhere.
    /// </summary>
    public IReadOnlyList<VoxelAuthoredDesignPlacement> PlanChunk(ChunkCoord chunk, uint seed)
    {
        // Chunk coordinates whose world bounds leave the int range throw OverflowException instead
        // of wrapping.
        int minChunkX = checked(chunk.X * ChunkSize), minChunkY = checked(chunk.Y * ChunkSize), minChunkZ = checked(chunk.Z * ChunkSize);
        int maxChunkX = checked(minChunkX + ChunkSize - 1), maxChunkY = checked(minChunkY + ChunkSize - 1), maxChunkZ = checked(minChunkZ + ChunkSize - 1);
        // Floor division keeps negative chunks in the correct region; chunk -1 maps to region -1,
        // not 0.
        int regionX = FloorDiv(chunk.X, ChunksPerRegion), regionZ = FloorDiv(chunk.Z, ChunksPerRegion);
        var placements = new List<VoxelAuthoredDesignPlacement>(1);
        uint regionHash = RegionHash(seed, regionX, regionZ);
        // The anchor offset inside the region lies between 32 and 95. For example, region X -1
        // with hash bits 10 gives -128 + 32 + 10 = -86.
        int anchorX = checked(regionX * RegionSize + RegionSize / 4 + (int)(regionHash & 63u));
        // Z takes its bits from a differently mixed value so the two offsets do not repeat each
        // other.
        int anchorZ = checked(regionZ * RegionSize + RegionSize / 4 + (int)(Mix(regionHash ^ 0x9E3779B9u) & 63u));
        // An anchor column with an invalid biome yields no placement at all.
        VoxelAuthoredDesignColumn anchor = _columnSampler(anchorX, anchorZ); if (!anchor.BiomeKey.IsValid) return placements.AsReadOnly();

        VoxelAuthoredDesignRule? selected = null; uint selectedHash = 0u;
        // The first rule in key order that passes both tests wins, so a later rule is only rolled
        // when every earlier rule fails.
        foreach (var candidate in _rules)
        {
            // Mixing the design key into the region hash gives each rule its own density roll in
            // each region.
            uint hash = RuleHash(regionHash, candidate.DesignKey);
            if (Contains(candidate.BiomeKeys, anchor.BiomeKey) && PassesDensity(hash, candidate.Density)) { selected = candidate; selectedHash = hash; break; }
        }
        if (selected is null) return placements.AsReadOnly();
        // The rotation is picked from the rule's allowed turns; with allowed turns {0, 2}, the
        // mixed hash modulo 2 selects between them.
        byte turns = selected.QuarterTurns[(int)(Mix(selectedHash ^ 0x85EBCA6Bu) % (uint)selected.QuarterTurns.Count)];
        int anchorY;
        // Absolute designs sit at the document pivot's Y. Other designs start one block above the
        // anchor surface, and a surface at int.MaxValue is skipped through the overflow catch.
        try { anchorY = selected.Foundation == VoxelAuthoredDesignFoundation.Absolute ? selected.Document.Pivot.Y : checked(anchor.SurfaceHeight + 1); }
        catch (OverflowException) { return placements.AsReadOnly(); }
        var placement = new VoxelAuthoredDesignPlacement(selected.DesignKey, new VoxelDesignPoint(anchorX, anchorY, anchorZ), turns);
        // Bounds are offsets from the anchor after rotation, so adding the anchor gives the
        // occupied world box.
        GetBounds(selected.Document, turns, out int minX, out int maxX, out int minY, out int maxY, out int minZ, out int maxZ);
        // The sums use long so that extreme anchors and extents cannot wrap before they are
        // range-checked.
        long occupiedMinX = (long)anchorX + minX, occupiedMaxX = (long)anchorX + maxX, occupiedMinY = (long)anchorY + minY, occupiedMaxY = (long)anchorY + maxY;
        long occupiedMinZ = (long)anchorZ + minZ, occupiedMaxZ = (long)anchorZ + maxZ;
        long regionMinX = (long)regionX * RegionSize, regionMaxX = regionMinX + RegionSize - 1;
        long regionMinZ = (long)regionZ * RegionSize, regionMaxZ = regionMinZ + RegionSize - 1;
        // The footprint must lie wholly inside its own region in X and Z. Because each region
        // holds at most one design, placements from different regions never overlap horizontally.
        if (occupiedMinX < regionMinX || occupiedMaxX > regionMaxX || occupiedMinZ < regionMinZ || occupiedMaxZ > regionMaxZ) return placements.AsReadOnly();
        if (occupiedMinX < int.MinValue || occupiedMaxX > int.MaxValue || occupiedMinY < int.MinValue || occupiedMaxY > int.MaxValue || occupiedMinZ < int.MinValue || occupiedMaxZ > int.MaxValue) return placements.AsReadOnly();
        // The box is tested against all three chunk axes, including Y, so chunks above or below
        // the design get nothing.
        if (occupiedMaxX < minChunkX || occupiedMinX > maxChunkX || occupiedMaxY < minChunkY || occupiedMinY > maxChunkY || occupiedMaxZ < minChunkZ || occupiedMinZ > maxChunkZ) return placements.AsReadOnly();
        // Flat fit samples every footprint column, (maxX - minX + 1) × (maxZ - minZ + 1) calls.
        // Each column must have exactly the anchor's surface height and one of the rule's biomes.
        if (selected.Fit == VoxelAuthoredDesignFit.RequireFlatSurface)
            for (long x = occupiedMinX; x <= occupiedMaxX; x++)
                for (long z = occupiedMinZ; z <= occupiedMaxZ; z++)
                {
                    VoxelAuthoredDesignColumn c = _columnSampler((int)x, (int)z);
                    if (c.SurfaceHeight != anchor.SurfaceHeight || !Contains(selected.BiomeKeys, c.BiomeKey)) return placements.AsReadOnly();
                }
        placements.Add(placement);
        return placements.AsReadOnly();
    }

    /// <summary>Expands the canonical sparse cells into absolute world coordinates.</summary>
    public IReadOnlyList<VoxelAuthoredDesignPlannedCell> ExpandCells(VoxelAuthoredDesignPlacement placement)
    {
        // A linear search by key; a placement from another planner whose key is unknown here
        // throws.
        var rule = Array.Find(_rules, item => item.DesignKey == placement.DesignKey) ?? throw new ArgumentException("Placement design key is not registered in this planner.", nameof(placement));
        var document = rule.Document;
        // Dictionary.Add throws if two cells share a grid index.
        var cellByIndex = new Dictionary<int, VoxelDesignCell>(document.Cells.Count);
        foreach (var cell in document.Cells) cellByIndex.Add(Index(cell.Local, document.Size), cell);
        var planned = new List<VoxelAuthoredDesignPlannedCell>(document.Cells.Count);
        // Indices run with X fastest, then Y, then Z, so the output follows grid index order.
        int cellCount = document.Size.X * document.Size.Y * document.Size.Z;
        for (int index = 0; index < cellCount; index++)
        {
            // Excluded cells are skipped. An included cell without a voxel is emitted as air only
            // when it is marked empty and the rule carves included air.
            if (!document.IncludedCells[index]) continue;
            cellByIndex.TryGetValue(index, out var cell);
            bool hasVoxel = cellByIndex.ContainsKey(index);
            if (!hasVoxel && (!document.EmptyCells[index] || !rule.CarveIncludedAir)) continue;
            // Decoding inverts Index. With size 4×3×2, index 17 gives x = 1, remainder 4, y = 1
            // and z = 1, and 1 + 4·(1 + 3·1) = 17.
            int x = index % document.Size.X;
            int remainder = index / document.Size.X;
            int y = remainder % document.Size.Y;
            int z = remainder / document.Size.Y;
            // Coordinates are made relative to the pivot, so rotation turns the design about its
            // pivot.
            int localX = checked(document.Origin.X - document.Pivot.X + x);
            int localY = checked(document.Origin.Y - document.Pivot.Y + y);
            int localZ = checked(document.Origin.Z - document.Pivot.Z + z);
            // Each turn maps (x, z) to (z, -x), and this method does not range-check the turn
            // count.
            Rotate(ref localX, ref localZ, placement.QuarterTurns);
            // Yaw wraps modulo 4; for example, yaw 3 plus 2 turns stores 1.
            planned.Add(new VoxelAuthoredDesignPlannedCell(
                new VoxelDesignPoint(checked(placement.Anchor.X + localX), checked(placement.Anchor.Y + localY), checked(placement.Anchor.Z + localZ)),
                !hasVoxel,
                hasVoxel ? cell.Voxel : default,
                hasVoxel ? cell.R : (byte)0, hasVoxel ? cell.G : (byte)0, hasVoxel ? cell.B : (byte)0, hasVoxel ? cell.A : (byte)0,
                hasVoxel ? (byte)((cell.Yaw + placement.QuarterTurns) & 3) : (byte)0));
        }
        return planned.AsReadOnly();
    }

    /// <summary>
    /// Gives the same cells as ExpandCells restricted to one chunk. The chunk box is mapped back
    /// into the document grid, so only overlapping grid cells are visited, in the same index order.
    /// The voxel lookup is a binary search, so document.Cells must be sorted by grid index.
    /// </summary>
    public IReadOnlyList<VoxelAuthoredDesignPlannedCell> ExpandCellsInChunk(VoxelAuthoredDesignPlacement placement, ChunkCoord chunk)
    {
        var rule = Array.Find(_rules, item => item.DesignKey == placement.DesignKey) ?? throw new ArgumentException("Placement design key is not registered in this planner.", nameof(placement));
        // Turns above 3 are rejected here because the inverse switch below treats every other
        // value as three turns.
        if (placement.QuarterTurns > 3) throw new ArgumentOutOfRangeException(nameof(placement));
        var document = rule.Document;
        // Long bounds are clamped to the int range. A chunk lying entirely outside that range then
        // has min above max and returns empty.
        long minWorldX = (long)chunk.X * ChunkSize, minWorldY = (long)chunk.Y * ChunkSize, minWorldZ = (long)chunk.Z * ChunkSize;
        long maxWorldX = minWorldX + ChunkSize - 1, maxWorldY = minWorldY + ChunkSize - 1, maxWorldZ = minWorldZ + ChunkSize - 1;
        minWorldX = Math.Max(minWorldX, int.MinValue); maxWorldX = Math.Min(maxWorldX, int.MaxValue);
        minWorldY = Math.Max(minWorldY, int.MinValue); maxWorldY = Math.Min(maxWorldY, int.MaxValue);
        minWorldZ = Math.Max(minWorldZ, int.MinValue); maxWorldZ = Math.Min(maxWorldZ, int.MaxValue);
        if (minWorldX > maxWorldX || minWorldY > maxWorldY || minWorldZ > maxWorldZ) return Array.Empty<VoxelAuthoredDesignPlannedCell>();
        long pivotX = (long)document.Origin.X - document.Pivot.X, pivotY = (long)document.Origin.Y - document.Pivot.Y, pivotZ = (long)document.Origin.Z - document.Pivot.Z;
        // Raw values are world offsets from the anchor, which means they are still rotated.
        long rawMinX = minWorldX - placement.Anchor.X, rawMaxX = maxWorldX - placement.Anchor.X;
        long rawMinZ = minWorldZ - placement.Anchor.Z, rawMaxZ = maxWorldZ - placement.Anchor.Z;
        long minLocalX, maxLocalX, minLocalZ, maxLocalZ;
        // Each case applies the inverse rotation to the offset box, then subtracts the pivot
        // offset to reach grid coordinates. A forward single turn sends local (x, z) to (z, -x),
        // so local X = -rawZ and the X range becomes -rawMaxZ..-rawMinZ.
        switch (placement.QuarterTurns)
        {
            case 0: minLocalX = rawMinX - pivotX; maxLocalX = rawMaxX - pivotX; minLocalZ = rawMinZ - pivotZ; maxLocalZ = rawMaxZ - pivotZ; break;
            case 1: minLocalX = -rawMaxZ - pivotX; maxLocalX = -rawMinZ - pivotX; minLocalZ = rawMinX - pivotZ; maxLocalZ = rawMaxX - pivotZ; break;
            case 2: minLocalX = -rawMaxX - pivotX; maxLocalX = -rawMinX - pivotX; minLocalZ = -rawMaxZ - pivotZ; maxLocalZ = -rawMinZ - pivotZ; break;
            default: minLocalX = rawMinZ - pivotX; maxLocalX = rawMaxZ - pivotX; minLocalZ = -rawMaxX - pivotZ; maxLocalZ = -rawMinX - pivotZ; break;
        }
        long minLocalY = minWorldY - placement.Anchor.Y - pivotY, maxLocalY = maxWorldY - placement.Anchor.Y - pivotY;
        // Any axis with no overlap against the document grid means the chunk misses the design
        // entirely.
        if (!ClipAxis(ref minLocalX, ref maxLocalX, document.Size.X) || !ClipAxis(ref minLocalY, ref maxLocalY, document.Size.Y) || !ClipAxis(ref minLocalZ, ref maxLocalZ, document.Size.Z))
            return Array.Empty<VoxelAuthoredDesignPlannedCell>();
        int localMinX = (int)minLocalX, localMaxX = (int)maxLocalX, localMinY = (int)minLocalY;
        int localMaxY = (int)maxLocalY, localMinZ = (int)minLocalZ, localMaxZ = (int)maxLocalZ;
        // The capacity is the clipped box volume, an upper bound on the cells emitted.
        var planned = new List<VoxelAuthoredDesignPlannedCell>((localMaxX - localMinX + 1) * (localMaxY - localMinY + 1) * (localMaxZ - localMinZ + 1));
        for (int z = localMinZ; z <= localMaxZ; z++)
            for (int y = localMinY; y <= localMaxY; y++)
                for (int x = localMinX; x <= localMaxX; x++)
                {
                    int index = Index(new VoxelDesignPoint(x, y, z), document.Size);
                    if (!document.IncludedCells[index]) continue;
                    bool hasVoxel = TryFindCell(document.Cells, index, document.Size, out var cell);
                    if (!hasVoxel && (!document.EmptyCells[index] || !rule.CarveIncludedAir)) continue;
                    // Grid coordinates are converted back to pivot-relative values before the
                    // forward rotation.
                    long localX = pivotX + x, localY = pivotY + y, localZ = pivotZ + z;
                    // These are the closed forms of repeated Rotate: two turns give (-x, -z) and
                    // three give (-z, x).
                    switch (placement.QuarterTurns)
                    {
                        case 1: (localX, localZ) = (localZ, -localX); break;
                        case 2: localX = -localX; localZ = -localZ; break;
                        case 3: (localX, localZ) = (-localZ, localX); break;
                    }
                    // Positions outside the int range throw OverflowException.
                    var point = new VoxelDesignPoint(checked((int)(placement.Anchor.X + localX)), checked((int)(placement.Anchor.Y + localY)), checked((int)(placement.Anchor.Z + localZ)));
                    planned.Add(new VoxelAuthoredDesignPlannedCell(point, !hasVoxel,
                        hasVoxel ? cell.Voxel : default,
                        hasVoxel ? cell.R : (byte)0, hasVoxel ? cell.G : (byte)0, hasVoxel ? cell.B : (byte)0, hasVoxel ? cell.A : (byte)0,
                        hasVoxel ? (byte)((cell.Yaw + placement.QuarterTurns) & 3) : (byte)0));
                }
        return planned.AsReadOnly();
    }

    /// <summary>
    /// Clamps a range to the grid, so -3..12 with size 10 becomes 0..9. It returns false when
    /// nothing overlaps.
    /// </summary>
    private static bool ClipAxis(ref long min, ref long max, int size)
    {
        min = Math.Max(min, 0); max = Math.Min(max, size - 1);
        return min <= max;
    }

    /// <summary>
    /// A binary search over cells ordered by ascending grid index; any other order can miss cells
    /// that exist.
    /// </summary>
    private static bool TryFindCell(IReadOnlyList<VoxelDesignCell> cells, int index, VoxelDesignPoint size, out VoxelDesignCell cell)
    {
        int low = 0, high = cells.Count - 1;
        while (low <= high)
        {
            int middle = low + ((high - low) >> 1), candidate = Index(cells[middle].Local, size);
            if (candidate == index) { cell = cells[middle]; return true; }
            if (candidate < index) low = middle + 1; else high = middle - 1;
        }
        cell = default;
        return false;
    }

    /// <summary>
    /// X varies fastest: index = x + sizeX·(y + sizeY·z).
    /// </summary>
    private static int Index(VoxelDesignPoint p, VoxelDesignPoint size) => p.X + size.X * (p.Y + size.Y * p.Z);
    private static void Rotate(ref int x, ref int z, byte turns) { for (int i = 0; i < turns; i++) { int old = x; x = z; z = -old; } }
    /// <summary>
    /// A binary search using ContentKey.CompareTo, so keys must be sorted ascending by that
    /// comparison.
    /// </summary>
    private static bool Contains(IReadOnlyList<ContentKey> keys, ContentKey value)
    {
        int low = 0, high = keys.Count - 1; while (low <= high) { int m = low + ((high - low) >> 1), c = keys[m].CompareTo(value); if (c == 0) return true; if (c < 0) low = m + 1; else high = m - 1; }
        return false;
    }
    /// <summary>
    /// hash / 2^32 falls in [0, 1). Density 0.25 passes when the hash is below 1073741824; 0 never
    /// passes and 1 always does.
    /// </summary>
    private static bool PassesDensity(uint hash, double density) => density >= 1.0 || (density > 0.0 && hash / 4294967296.0 < density);
    /// <summary>
    /// Rounds toward negative infinity for positive divisors: -1 gives -1, -8 gives -1 and -9 gives
    /// -2 with divisor 8.
    /// </summary>
    private static int FloorDiv(int value, int divisor) => value >= 0 ? value / divisor : -(((-value) + divisor - 1) / divisor);
    /// <summary>
    /// The xor-shift and multiply rounds spread every input bit across the result, so nearby
    /// regions and seeds give unrelated values.
    /// </summary>
    private static uint Mix(uint value)
    {
        value ^= value >> 16; value *= 0x7FEB352Du; value ^= value >> 15; value *= 0x846CA68Bu; value ^= value >> 16; return value;
    }
    /// <summary>
    /// Uses 32-bit FNV-1a over the domain bytes, then the seed, X and Z, then Mix. Negative
    /// coordinates are hashed through their two's-complement bit pattern.
    /// </summary>
    private static uint RegionHash(uint seed, int regionX, int regionZ)
    {
        const uint offset = 2166136261u;
        uint hash = offset;
        foreach (var b in HashDomainBytes) { hash ^= b; hash *= 16777619u; }
        AddInt(ref hash, seed); AddInt(ref hash, unchecked((uint)regionX)); AddInt(ref hash, unchecked((uint)regionZ));
        return Mix(hash);
    }
    /// <summary>
    /// Hashes the region hash followed by the UTF-8 bytes of the key text.
    /// </summary>
    private static uint RuleHash(uint regionHash, ContentKey designKey)
    {
        uint hash = 2166136261u;
        AddInt(ref hash, regionHash);
        foreach (var b in Encoding.UTF8.GetBytes(designKey.Value)) { hash ^= b; hash *= 16777619u; }
        return Mix(hash);
    }
    /// <summary>
    /// Feeds the four bytes least-significant first, so the result does not depend on platform byte
    /// order.
    /// </summary>
    private static void AddInt(ref uint hash, uint value)
    {
        for (int i = 0; i < 4; i++) { hash ^= unchecked((byte)(value >> (i * 8))); hash *= 16777619u; }
    }
    /// <summary>
    /// Returns the document's box relative to the anchor, rotated the same way as Rotate, with Y
    /// unchanged. For an X range 0..3 and Z range 0..1, one turn gives X 0..1 and Z -3..0.
    /// </summary>
    private static void GetBounds(VoxelDesignDocument doc, byte turns, out int minX, out int maxX, out int minY, out int maxY, out int minZ, out int maxZ)
    {
        int ox = doc.Origin.X - doc.Pivot.X, ex = ox + doc.Size.X - 1;
        int oy = doc.Origin.Y - doc.Pivot.Y; maxY = oy + doc.Size.Y - 1;
        int oz = doc.Origin.Z - doc.Pivot.Z, ez = oz + doc.Size.Z - 1;
        switch (turns)
        {
            case 1: minX = oz; maxX = ez; minZ = -ex; maxZ = -ox; break;
            case 2: minX = -ex; maxX = -ox; minZ = -ez; maxZ = -oz; break;
            case 3: minX = -ez; maxX = -oz; minZ = ox; maxZ = ex; break;
            default: minX = ox; maxX = ex; minZ = oz; maxZ = ez; break;
        }
        minY = oy;
    }
}

/// <summary>Immutable compatibility profile bound to one or more source digests and planning settings.</summary>
public sealed class VoxelAuthoredDesignProfile
{
    /// <summary>
    /// The domain prefixes the hashed text, so a different domain yields a different identity for
    /// the same registrations.
    /// </summary>
    private const string IdentityDomain = "IxdeZa.VoxelAuthoredDesignProfile.v1";
    private readonly IReadOnlyList<VoxelAuthoredDesignRegistration> _registrations;

    /// <summary>
    /// Registrations are sorted by key before hashing, so the identity does not depend on input
    /// order; duplicate keys are rejected.
    /// </summary>
    public VoxelAuthoredDesignProfile(IEnumerable<VoxelAuthoredDesignRegistration> registrations)
    {
        var ordered = (registrations ?? throw new ArgumentNullException(nameof(registrations))).ToList();
        if (ordered.Any(item => item is null)) throw new ArgumentException("Registrations cannot contain null entries.", nameof(registrations));
        ordered.Sort((left, right) => left.DesignKey.CompareTo(right.DesignKey));
        if (ordered.Select(item => item.DesignKey).Distinct().Count() != ordered.Count) throw new ArgumentException("Design keys must be unique within a profile.", nameof(registrations));
        _registrations = new ReadOnlyCollection<VoxelAuthoredDesignRegistration>(ordered);
        ConfigIdentity = ComputeIdentity(ordered);
    }

    public IReadOnlyList<VoxelAuthoredDesignRegistration> Registrations => _registrations;
    public string ConfigIdentity { get; }

    /// <summary>
    /// Builds a canonical newline-separated text and returns its SHA-256 as 64 lowercase hex
    /// digits. Strings are length-prefixed, so values containing newlines or colons cannot blur
    /// field boundaries.
    /// </summary>
    private static string ComputeIdentity(IReadOnlyList<VoxelAuthoredDesignRegistration> registrations)
    {
        var builder = new StringBuilder(IdentityDomain).Append('\n');
        foreach (var item in registrations)
        {
            AppendField(builder, item.DesignKey.Value);
            AppendField(builder, item.SourceDigest);
            // Round-trip formatting with the invariant culture gives the same text for the same
            // double on any machine.
            builder.Append(item.Density.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            builder.Append((byte)item.Foundation).Append('\n').Append((byte)item.Fit).Append('\n');
            builder.Append(item.CarveIncludedAir ? '1' : '0').Append('\n');
            builder.Append(item.BiomeKeys.Count).Append('\n');
            foreach (var key in item.BiomeKeys) AppendField(builder, key.Value);
            builder.Append(item.QuarterTurns.Count).Append('\n');
            foreach (var turn in item.QuarterTurns) builder.Append(turn).Append('\n');
            // Only the exclusion mode adds a line, so NativeOrder registrations hash as if the
            // field did not exist.
            if (item.TreeAdmission == VoxelAuthoredTreeAdmissionMode.ExcludeIntersectingTreesV1)
                AppendField(builder, "IxdeZa.AuthoredTreeAdmission.ExcludeIntersectingTreesV1");
        }
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
        var result = new StringBuilder(bytes.Length * 2);
        foreach (var value in bytes) result.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        return result.ToString();
    }

    /// <summary>
    /// For example, "ab" is written as "2:ab" followed by a newline.
    /// </summary>
    private static void AppendField(StringBuilder builder, string value)
    {
        builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');
    }
}
