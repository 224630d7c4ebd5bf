/*
 * Provides chunk-local voxel addressing and the fixed variant tables of a shape family.
 * VoxelGridLayout stores each voxel as one linear index inside a cubic chunk, with x varying
 * fastest, then z, then y. It converts between that index and coordinates and steps to neighbors,
 * carrying across chunk boundaries by changing the chunk coordinate. VoxelShapeVariantFamily keeps
 * the stair, fence and wall handles in position-encoded arrays, so a state maps to a handle by
 * index arithmetic and a handle maps back by linear search. Two small structs validate the handles
 * and face bits used to describe connections.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>Deterministic interior helper for discrete shape adjacency.</summary>
public sealed class VoxelGridLayout
{
    /// <summary>
    /// With chunkEdge 16, PlaneSize is 256 and Volume 4096. Any edge whose cube exceeds
    /// int.MaxValue fails: 1290 is accepted, while 1291 overflows and is reported as an
    /// out-of-range argument.
    /// </summary>
    public VoxelGridLayout(int chunkEdge)
    {
        if (chunkEdge <= 0) throw new ArgumentOutOfRangeException(nameof(chunkEdge));
        try
        {
            PlaneSize = checked(chunkEdge * chunkEdge);
            Volume = checked(PlaneSize * chunkEdge);
        }
        catch (OverflowException exception) { throw new ArgumentOutOfRangeException(nameof(chunkEdge), exception.Message); }
        ChunkEdge = chunkEdge;
    }

    public int ChunkEdge { get; }
    public int PlaneSize { get; }
    public int Volume { get; }

    /// <summary>
    /// Only the local index is checked; the chunk coordinate is not part of this test.
    /// </summary>
    public bool Contains(VoxelAddress address) => address.LocalIndex >= 0 && address.LocalIndex < Volume;

    /// <summary>
    /// Example with edge 16 and index 1000: x = 1000 % 16 = 8, z = (1000 / 16) % 16 = 14, y = 1000
    /// / 256 = 3, and 8 + 16·14 + 256·3 gives back 1000.
    /// </summary>
    public void ToCoordinates(VoxelAddress address, out int x, out int y, out int z)
    {
        if (!Contains(address)) throw new ArgumentOutOfRangeException(nameof(address));
        x = address.LocalIndex % ChunkEdge;
        z = (address.LocalIndex / ChunkEdge) % ChunkEdge;
        y = address.LocalIndex / PlaneSize;
    }

    public VoxelAddress FromCoordinates(ChunkCoord chunk, int x, int y, int z)
    {
        // Casting to uint turns negative values into large ones, so one comparison per axis
        // rejects both below zero and beyond the edge.
        if ((uint)x >= (uint)ChunkEdge || (uint)y >= (uint)ChunkEdge || (uint)z >= (uint)ChunkEdge)
            throw new ArgumentOutOfRangeException($"Coordinates must be within chunk bounds [0, {ChunkEdge - 1}].");
        int index = checked(x + (ChunkEdge * z) + (PlaneSize * y));
        return new VoxelAddress(chunk, index);
    }

    public bool TryStep(VoxelAddress source, int dx, int dy, int dz, out VoxelAddress destination)
    {
        if (!Contains(source)) { destination = default; return false; }
        // Same decomposition as ToCoordinates, repeated inline.
        int localX = source.LocalIndex % ChunkEdge, localZ = (source.LocalIndex / ChunkEdge) % ChunkEdge, localY = source.LocalIndex / PlaneSize;
        // Each axis may cross into another chunk independently, so a diagonal or long step can
        // change several chunk coordinates at once.
        if (!TryResolveAxis(localX, dx, ChunkEdge, source.Chunk.X, out int nextX, out int chunkX)
            || !TryResolveAxis(localY, dy, ChunkEdge, source.Chunk.Y, out int nextY, out int chunkY)
            || !TryResolveAxis(localZ, dz, ChunkEdge, source.Chunk.Z, out int nextZ, out int chunkZ))
        {
            destination = default;
            return false;
        }

        // The resolved locals are all within [0, ChunkEdge), so this recombines them into an index
        // inside the volume.
        int index = checked(nextX + (ChunkEdge * nextZ) + (PlaneSize * nextY));
        destination = new VoxelAddress(new ChunkCoord(chunkX, chunkY, chunkZ), index);
        return true;
    }

    public bool TryStepVertical(VoxelAddress source, int deltaY, out VoxelAddress destination)
        => TryStep(source, 0, deltaY, 0, out destination);

    public bool TryStepBelow(VoxelAddress source, out VoxelAddress destination)
        => TryStepVertical(source, -1, out destination);

    public bool TryStepAbove(VoxelAddress source, out VoxelAddress destination)
        => TryStepVertical(source, 1, out destination);

    /// <summary>
    /// Fills up, down, +X, −X, +Z, −Z in that order and returns how many were written. The count is
    /// below 6 only when a step fails, for example at a chunk coordinate limit, and 0 when the
    /// source index is outside the volume.
    /// </summary>
    public int GetCardinalNeighbors(VoxelAddress source, VoxelAddress[] buffer)
    {
        if (buffer is null) throw new ArgumentNullException(nameof(buffer));
        if (buffer.Length < 6) throw new ArgumentException("Buffer must have length of at least 6.", nameof(buffer));
        int count = 0;
        if (TryStepAbove(source, out VoxelAddress up)) buffer[count++] = up;
        if (TryStepBelow(source, out VoxelAddress down)) buffer[count++] = down;
        if (TryStep(source, 1, 0, 0, out VoxelAddress xPlus)) buffer[count++] = xPlus;
        if (TryStep(source, -1, 0, 0, out VoxelAddress xMinus)) buffer[count++] = xMinus;
        if (TryStep(source, 0, 0, 1, out VoxelAddress zPlus)) buffer[count++] = zPlus;
        if (TryStep(source, 0, 0, -1, out VoxelAddress zMinus)) buffer[count++] = zMinus;
        return count;
    }

    /// <summary>
    /// Splits local + delta into a new local in [0, chunkEdge) and a chunk shift, using floor
    /// division. With edge 16, local 15 + 1 gives 16, shift +1 and local 0. Local 3 − 20 gives −17,
    /// shift (−17 − 15) / 16 = −2 and local −17 + 32 = 15. The sum is computed in long so a huge
    /// delta cannot overflow.
    /// </summary>
    private static bool TryResolveAxis(int local, int delta, int chunkEdge, int chunkCoord, out int newLocal, out int newChunkCoord)
    {
        long raw = (long)local + delta;
        long chunkDelta;
        if (raw >= 0)
        {
            chunkDelta = raw / chunkEdge;
            newLocal = (int)(raw % chunkEdge);
        }
        else
        {
            // Subtracting chunkEdge − 1 before dividing turns C#'s truncating division into floor
            // division for negative values.
            chunkDelta = ((raw - chunkEdge + 1) / chunkEdge);
            newLocal = (int)(raw - (chunkDelta * chunkEdge));
        }

        long candidate = chunkCoord + chunkDelta;
        // A step that would push the chunk coordinate past the int range fails instead of wrapping
        // around.
        if (candidate < int.MinValue || candidate > int.MaxValue) { newLocal = 0; newChunkCoord = 0; return false; }
        newChunkCoord = (int)candidate;
        return true;
    }

    public bool TryStepHorizontal(VoxelAddress source, VoxelFenceMask direction, out VoxelAddress destination)
    {
        // Only exactly one of the four horizontal direction flags is accepted; combined masks and
        // None return false.
        if (!Contains(source) || !IsSingleDirection(direction)) { destination = default; return false; }
        int localX = source.LocalIndex % ChunkEdge, localZ = (source.LocalIndex / ChunkEdge) % ChunkEdge, localY = source.LocalIndex / PlaneSize;
        int chunkX = source.Chunk.X, chunkZ = source.Chunk.Z;
        switch (direction)
        {
            case VoxelFenceMask.NegativeX:
                // Inside the chunk the local coordinate moves by one. At the edge the walk moves
                // into the neighboring chunk's far side, unless the chunk coordinate is already at
                // its limit.
                if (localX > 0) localX--; else if (chunkX == int.MinValue) { destination = default; return false; } else { chunkX--; localX = ChunkEdge - 1; }
                break;
            case VoxelFenceMask.PositiveX:
                if (localX < ChunkEdge - 1) localX++; else if (chunkX == int.MaxValue) { destination = default; return false; } else { chunkX++; localX = 0; }
                break;
            case VoxelFenceMask.NegativeZ:
                if (localZ > 0) localZ--; else if (chunkZ == int.MinValue) { destination = default; return false; } else { chunkZ--; localZ = ChunkEdge - 1; }
                break;
            case VoxelFenceMask.PositiveZ:
                if (localZ < ChunkEdge - 1) localZ++; else if (chunkZ == int.MaxValue) { destination = default; return false; } else { chunkZ++; localZ = 0; }
                break;
            default:
                destination = default; return false;
        }
        // Y and the chunk Y coordinate are unchanged by a horizontal step.
        int index = checked(localX + (ChunkEdge * localZ) + (PlaneSize * localY));
        destination = new VoxelAddress(new ChunkCoord(chunkX, source.Chunk.Y, chunkZ), index);
        return true;
    }

    /// <summary>
    /// The cast reinterprets the wall direction as the fence flag with the same value, and
    /// IsSingleDirection then decides whether it is accepted.
    /// </summary>
    public bool TryStepHorizontal(VoxelAddress source, VoxelWallMask direction, out VoxelAddress destination)
        => TryStepHorizontal(source, (VoxelFenceMask)direction, out destination);

    internal static bool IsSingleDirection(VoxelFenceMask direction)
        => direction is VoxelFenceMask.NegativeX or VoxelFenceMask.PositiveX or VoxelFenceMask.NegativeZ or VoxelFenceMask.PositiveZ;
}

/// <summary>Exact variant collection authored by one shape content family.</summary>
public sealed class VoxelShapeVariantFamily
{
    /// <summary>
    /// Stairs hold 5 shapes × 8 variants. Within each shape, codes 0–3 are the upright yaws and
    /// codes 4–7 are the inverted yaws.
    /// </summary>
    public const int StairVariantsPerShape = 8;
    public const int StairShapeCount = 5, StairVariantCount = 40, FenceVariantCount = 16, WallVariantCount = 16;
    private readonly ContentHandle[] _stairs, _fences, _walls;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContentHandle> _stairView, _fenceView, _wallView;

    public VoxelShapeVariantFamily(
        ContentHandle defaultContent,
        ContentHandle lowerSlab,
        ContentHandle upperSlab,
        System.Collections.Generic.IReadOnlyList<ContentHandle> stairs,
        System.Collections.Generic.IReadOnlyList<ContentHandle> fences,
        System.Collections.Generic.IReadOnlyList<ContentHandle>? walls = null)
    {
        if (stairs is null) throw new ArgumentNullException(nameof(stairs));
        if (fences is null) throw new ArgumentNullException(nameof(fences));
        if (stairs.Count != StairVariantCount)
            throw new ArgumentException("A shape family requires exactly forty stair variants.", nameof(stairs));
        if (fences.Count != FenceVariantCount)
            throw new ArgumentException("A shape family requires exactly sixteen fence variants.", nameof(fences));
        // Walls are optional; when given, the count must be exact.
        if (walls is not null && walls.Count != WallVariantCount)
            throw new ArgumentException("A wall-enabled shape family requires exactly sixteen wall variants.", nameof(walls));

        DefaultContent = defaultContent; LowerSlab = lowerSlab; UpperSlab = upperSlab;
        _stairs = ChunkRevisionStore.CopyToArray(stairs); _fences = ChunkRevisionStore.CopyToArray(fences);
        // A family without walls gets an empty table, which makes HasWalls false and ResolveWall
        // throw.
        _walls = walls is null ? Array.Empty<ContentHandle>() : ChunkRevisionStore.CopyToArray(walls);
        _stairView = Array.AsReadOnly(_stairs); _fenceView = Array.AsReadOnly(_fences); _wallView = Array.AsReadOnly(_walls);
        // Every handle in the family, from the default and both slabs through all stairs, fences
        // and walls, must be valid and appear only once, which lets the reverse lookups below stop
        // at the first match.
        HashSet<ContentHandle> unique = new();
        AddUnique(DefaultContent, unique, nameof(defaultContent)); AddUnique(LowerSlab, unique, nameof(lowerSlab)); AddUnique(UpperSlab, unique, nameof(upperSlab));
        for (int index = 0; index < _stairs.Length; index++) AddUnique(_stairs[index], unique, nameof(stairs));
        for (int index = 0; index < _fences.Length; index++) AddUnique(_fences[index], unique, nameof(fences));
        for (int index = 0; index < _walls.Length; index++) AddUnique(_walls[index], unique, nameof(walls));
    }

    public ContentHandle DefaultContent { get; }
    public ContentHandle LowerSlab { get; }
    public ContentHandle UpperSlab { get; }
    public System.Collections.Generic.IReadOnlyList<ContentHandle> Stairs => _stairView;
    public System.Collections.Generic.IReadOnlyList<ContentHandle> Fences => _fenceView;
    public System.Collections.Generic.IReadOnlyList<ContentHandle> Walls => _wallView;
    public bool HasWalls => _walls.Length == WallVariantCount;

    public ContentHandle ResolveSlab(VoxelSlabHalf half) => half switch
    {
        VoxelSlabHalf.Lower => LowerSlab,
        VoxelSlabHalf.Upper => UpperSlab,
        _ => throw new ArgumentOutOfRangeException(nameof(half))
    };

    public ContentHandle ResolveStair(int yawQuarterTurns, bool inverted, VoxelStairShape shape = VoxelStairShape.Straight)
    {
        if (yawQuarterTurns is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));
        int shapeIndex = (int)shape;
        if (shapeIndex is < 0 or >= StairShapeCount) throw new ArgumentOutOfRangeException(nameof(shape));
        // Example: shape index 2, inverted, yaw 3 gives 2·8 + 4 + 3 = 23.
        return _stairs[(shapeIndex * StairVariantsPerShape) + (inverted ? 4 : 0) + yawQuarterTurns];
    }

    public ContentHandle ResolveFence(VoxelFenceMask mask)
    {
        int index = (int)mask;
        // The mask value is the table index, so only the 16 combinations of the four low bits are
        // accepted.
        if (index is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(mask));
        return _fences[index];
    }

    public ContentHandle ResolveWall(VoxelWallMask mask)
    {
        if (!HasWalls) throw new InvalidOperationException("This shape family does not declare wall variants.");
        int index = (int)mask;
        if (index is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(mask));
        return _walls[index];
    }

    /// <summary>Fence and wall masks share their bits, so a fence mask names the same wall variant.</summary>
    public ContentHandle ResolveWall(VoxelFenceMask mask) => ResolveWall((VoxelWallMask)mask);

    /// <summary>
    /// Yields handles in the same order the constructor checks them: default, lower slab, upper
    /// slab, stairs, fences, then walls.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<ContentHandle> EnumerateHandles()
    {
        yield return DefaultContent; yield return LowerSlab; yield return UpperSlab;
        for (int index = 0; index < _stairs.Length; index++) yield return _stairs[index];
        for (int index = 0; index < _fences.Length; index++) yield return _fences[index];
        for (int index = 0; index < _walls.Length; index++) yield return _walls[index];
    }

    /// <summary>
    /// Linear search; the matching index is the mask because fences are stored by mask value.
    /// </summary>
    internal bool TryGetFenceMask(ContentHandle content, out VoxelFenceMask mask)
    {
        for (int index = 0; index < _fences.Length; index++)
            if (_fences[index] == content) { mask = (VoxelFenceMask)index; return true; }
        mask = VoxelFenceMask.None; return false;
    }

    internal bool TryGetStairState(ContentHandle content, out VoxelStairShape shape, out int yawQuarterTurns, out bool inverted)
    {
        for (int index = 0; index < _stairs.Length; index++)
            if (_stairs[index] == content)
            {
                // Reverses the ResolveStair index: 23 gives shape 23 / 8 = 2, code 7, so inverted
                // is true and yaw is 7 & 3 = 3.
                shape = (VoxelStairShape)(index / StairVariantsPerShape);
                int code = index % StairVariantsPerShape;
                inverted = code >= 4;
                yawQuarterTurns = code & 3;
                return true;
            }
        // On no match the outputs fall back to Straight, yaw 0 and upright, and the method returns
        // false.
        shape = VoxelStairShape.Straight; yawQuarterTurns = 0; inverted = false; return false;
    }

    internal bool TryGetWallMask(ContentHandle content, out VoxelWallMask mask)
    {
        for (int index = 0; index < _walls.Length; index++)
            if (_walls[index] == content) { mask = (VoxelWallMask)index; return true; }
        mask = VoxelWallMask.None; return false;
    }

    private static void AddUnique(ContentHandle handle, HashSet<ContentHandle> unique, string parameter)
    {
        if (!handle.IsValid) throw new ArgumentException("Every shape variant requires a valid content handle.", parameter);
        if (!unique.Add(handle)) throw new ArgumentException("Shape variant handles must be unique within a family.", parameter);
    }
}

/// <summary>
/// Pairs a fence family's default content with content it may connect to; both handles must be
/// valid.
/// </summary>
public readonly struct VoxelFenceConnection
{
    public VoxelFenceConnection(ContentHandle fenceFamilyDefault, ContentHandle compatibleContent)
    {
        if (!fenceFamilyDefault.IsValid) throw new ArgumentException("Fence family content must be valid.", nameof(fenceFamilyDefault));
        if (!compatibleContent.IsValid) throw new ArgumentException("Compatible content must be valid.", nameof(compatibleContent));
        FenceFamilyDefault = fenceFamilyDefault; CompatibleContent = compatibleContent;
    }
    public ContentHandle FenceFamilyDefault { get; }
    public ContentHandle CompatibleContent { get; }
}

public readonly struct VoxelShapeConnectionSurface
{
    public VoxelShapeConnectionSurface(ContentHandle content, VoxelFenceMask faces)
    {
        if (!content.IsValid) throw new ArgumentException("Surface content must be valid.", nameof(content));
        // Only the four low bits may be set, matching the sixteen mask values the fence and wall
        // tables accept.
        if (((byte)faces & ~0x0F) != 0) throw new ArgumentOutOfRangeException(nameof(faces));
        Content = content; Faces = faces;
    }
    public ContentHandle Content { get; }
    public VoxelFenceMask Faces { get; }
}
