/*
 * Names a voxel by its chunk and an index inside that chunk; equality, hashing and ordering all
 * use both parts. Chunk decides the order first, so every voxel of chunk (0, 0, 0) sorts before
 * any voxel of (0, 0, 1), whatever its index.
 */
namespace IxdeZa.Core.Kernel;

/// <summary>A voxel as its chunk plus its local index; ordered by chunk, then index.</summary>
public readonly struct VoxelAddress : IEquatable<VoxelAddress>, IComparable<VoxelAddress>
{
    public VoxelAddress(ChunkCoord chunk, int localIndex)
    {
        Chunk = chunk;
        // No range is enforced on the index; a negative one is kept and sorts before zero.
        LocalIndex = localIndex;
    }

    public ChunkCoord Chunk { get; }
    public int LocalIndex { get; }

    public int CompareTo(VoxelAddress other)
    {
        int result = Chunk.CompareTo(other.Chunk);
        return result != 0 ? result : LocalIndex.CompareTo(other.LocalIndex);
    }

    public bool Equals(VoxelAddress other) => Chunk.Equals(other.Chunk) && LocalIndex == other.LocalIndex;
    public override bool Equals(object? obj) => obj is VoxelAddress other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Chunk, LocalIndex);
    /// <summary>
    /// Prints as chunk#index, for example "(1, 2, 3)#17".
    /// </summary>
    public override string ToString() => $"{Chunk}#{LocalIndex}";
    public static bool operator ==(VoxelAddress left, VoxelAddress right) => left.Equals(right);
    public static bool operator !=(VoxelAddress left, VoxelAddress right) => !left.Equals(right);
}
