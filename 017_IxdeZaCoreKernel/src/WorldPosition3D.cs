/*
 * A double-precision position with component-wise equality and no ordering. Equality goes through
 * double.Equals, so NaN equals NaN and 0.0 equals -0.0, unlike the == operator on doubles.
 */
namespace IxdeZa.Core.Kernel;

/// <summary>A position in world space, in blocks.</summary>
public readonly struct WorldPosition3D : IEquatable<WorldPosition3D>
{
    public WorldPosition3D(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    /// <summary>
    /// False when any axis is NaN or positive or negative infinity.
    /// </summary>
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

    public bool Equals(WorldPosition3D other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is WorldPosition3D other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(WorldPosition3D left, WorldPosition3D right) => left.Equals(right);
    public static bool operator !=(WorldPosition3D left, WorldPosition3D right) => !left.Equals(right);
}
