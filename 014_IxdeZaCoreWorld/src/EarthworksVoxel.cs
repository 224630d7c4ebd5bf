/*
 * Integer cell coordinate with value equality over X, Y and Z, so it can serve as a HashSet key in
 * the tidy scans.
 */
using System;

namespace IxdeZa.Core.World
{
    /// <summary>One world cell found by the earthworks tidy.</summary>
    public readonly struct EarthworksVoxel : IEquatable<EarthworksVoxel>
    {
        public EarthworksVoxel(int x, int y, int z) { X = x; Y = y; Z = z; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public bool Equals(EarthworksVoxel other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is EarthworksVoxel other && Equals(other);
        /// <summary>
        /// The hash mixes all three axes, matching Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }
}
