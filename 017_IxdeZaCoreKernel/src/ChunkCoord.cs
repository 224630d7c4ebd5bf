/*
 * Integer chunk coordinate with value equality and a lexicographic order: X decides first, then Y,
 * then Z, so (0, 9, 9) sorts before (1, 0, 0). ToString prints "(x, y, z)", which VoxelAddress
 * includes in its own text.
 */
namespace IxdeZa.Core.Kernel;

/// <summary>Chunk coordinate; ordered by X, then Y, then Z.</summary>
public readonly struct ChunkCoord : IEquatable<ChunkCoord>, IComparable<ChunkCoord>
{
    public ChunkCoord(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public int X { get; }
    public int Y { get; }
    public int Z { get; }

    public int CompareTo(ChunkCoord other)
    {
        // Each axis is compared with int.CompareTo rather than by subtraction, so extreme values
        // cannot overflow the result.
        int result = X.CompareTo(other.X);
        if (result != 0) return result;
        result = Y.CompareTo(other.Y);
        return result != 0 ? result : Z.CompareTo(other.Z);
    }

    public bool Equals(ChunkCoord other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is ChunkCoord other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
    public static bool operator ==(ChunkCoord left, ChunkCoord right) => left.Equals(right);
    public static bool operator !=(ChunkCoord left, ChunkCoord right) => !left.Equals(right);
}
