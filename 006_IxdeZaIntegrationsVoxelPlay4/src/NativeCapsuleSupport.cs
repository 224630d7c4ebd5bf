/*
 * NativeArrivalIntent validates an upright capsule pose and derives two canonical encodings with
 * their digests. NativeArrivalQueryEvidence holds two bounded witness byte arrays with their
 * digests. The intent's constructor checks finiteness and size limits, maps the pose and its
 * bounding-box corners to chunk coordinates, and hashes a shape encoding (profile key, offset,
 * radius, height). It also hashes a full intent encoding that adds the position. RequireCoveredBy
 * then checks that every chunk touched by the capsule's axis-aligned box is in a given closure.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Deliberately upright axis-aligned capsule used by supervisor arrival.  Its executable effect is this exact
    /// finite-horizontal AABB and total height.
    /// </summary>
    public sealed class NativeArrivalIntent
    {
        /// <summary>
        /// Full intent encoding. CanonicalBytes hands out clones, and only the internal
        /// CanonicalBytesOwned exposes the array itself.
        /// </summary>
        private readonly byte[] _canonical;

        public NativeArrivalIntent(ContentKey capsuleProfileKey, AbilityVector position,
            AbilityVector centerOffset, double radius, double height)
        {
            if (!capsuleProfileKey.IsValid) throw new ArgumentException("A stable own capsule profile is required.", nameof(capsuleProfileKey));
            NativeProcessCanonical.ValidateKey(capsuleProfileKey.Value, nameof(capsuleProfileKey));
            // The offset must be within ±16 on each axis and the radius in (0, 8]. The height runs
            // from twice the radius up to 32, so the end caps fit; radius 0.5 needs a height of at
            // least 1.
            if (!position.IsFinite || !centerOffset.IsFinite || Math.Abs(centerOffset.X) > 16 || Math.Abs(centerOffset.Y) > 16 || Math.Abs(centerOffset.Z) > 16 ||
                !Finite(radius) || radius <= 0 || radius > 8 || !Finite(height) || height < radius * 2 || height > 32)
                throw new ArgumentException("Arrival capsule values are non-finite or outside their supported bounds.");
            CapsuleProfileKey = capsuleProfileKey;
            Position = position;
            CenterOffset = centerOffset;
            Radius = radius;
            Height = height;
            Coordinate(position); // validates supported chunk-space bounds without requiring loaded content.
            ChunkCoord minimum, maximum;
            // Called only so that bounding-box corners outside the chunk range throw here; the
            // results are not used.
            Bounds(out minimum, out maximum);

            // Position is left out, so the same capsule at different positions shares one
            // ShapeDigest while Digest differs.
            byte[] shape = NativeProcessCanonical.Build(writer =>
            {
                writer.String("ixdeza.native-upright-capsule.v1");
                WriteShape(writer);
            });
            ShapeDigest = Hash256.Compute(shape);
            _canonical = NativeProcessCanonical.Build(writer =>
            {
                writer.String("ixdeza.native-arrival-intent.v1");
                writer.Double(Position.X);
                writer.Double(Position.Y);
                writer.Double(Position.Z);
                WriteShape(writer);
            });
            Digest = Hash256.Compute(_canonical);
        }

        public ContentKey CapsuleProfileKey { get; }
        public AbilityVector Position { get; }
        public AbilityVector CenterOffset { get; }
        public double Radius { get; }
        public double Height { get; }
        public Hash256 ShapeDigest { get; }
        public Hash256 Digest { get; }

        public byte[] CanonicalBytes() => (byte[])_canonical.Clone();
        internal byte[] CanonicalBytesOwned => _canonical;

        /// <summary>Horizontal chunk-index range accepted for arrival geometry.</summary>
        private const int MaximumArrivalWorldCoordinateChunk = (1 << 23) - 1;
        private const int MinimumArrivalWorldCoordinateChunk = -(1 << 23);

        /// <summary>
        /// Accepts a closure of at most 256 distinct, in-bounds chunks. It then requires the pose
        /// chunk and every chunk in the capsule's inclusive box to be present.
        /// </summary>
        public void RequireCoveredBy(IEnumerable<ChunkCoord> closure)
        {
            if (closure == null) throw new ArgumentNullException(nameof(closure));
            HashSet<ChunkCoord> covered = new HashSet<ChunkCoord>();
            foreach (ChunkCoord coordinate in closure)
            {
                NativeChunkTopology.ValidateCoordinateBounds(coordinate);
                // The count is checked before adding, so a 257th distinct chunk throws, and a
                // repeated chunk throws as well.
                if (covered.Count >= 256 || !covered.Add(coordinate))
                    throw new ArgumentException("Arrival closure must contain at most256 unique chunks.", nameof(closure));
            }
            if (!covered.Contains(Coordinate(Position))) throw new ArgumentException("Arrival pose is outside the declared closure.", nameof(closure));
            ChunkCoord minimum, maximum;
            Bounds(out minimum, out maximum);
            // Inclusive box walk. A center at x 15.5 with radius 1 spans x 14.5 to 16.5 and so
            // needs chunks 0 and 1.
            for (int x = minimum.X; x <= maximum.X; x++)
                for (int y = minimum.Y; y <= maximum.Y; y++)
                    for (int z = minimum.Z; z <= maximum.Z; z++)
                        if (!covered.Contains(new ChunkCoord(x, y, z)))
                            throw new ArgumentException("The full arrival capsule extends outside the declared closure.", nameof(closure));
        }

        /// <summary>
        /// Compares raw bits, so 0.0 and -0.0 count as different positions, unlike ==.
        /// </summary>
        internal bool HasExactPosition(AbilityVector position)
            => BitConverterDouble(Position.X) == BitConverterDouble(position.X) &&
                BitConverterDouble(Position.Y) == BitConverterDouble(position.Y) &&
                BitConverterDouble(Position.Z) == BitConverterDouble(position.Z);
        private static long BitConverterDouble(double value) => BitConverter.DoubleToInt64Bits(value);

        private void WriteShape(NativeProcessCanonical.Writer writer)
        {
            writer.String(CapsuleProfileKey.Value);
            writer.Double(CenterOffset.X);
            writer.Double(CenterOffset.Y);
            writer.Double(CenterOffset.Z);
            writer.Double(Radius);
            writer.Double(Height);
        }

        /// <summary>
        /// Box corners are center ± radius horizontally and center ± height/2 vertically, with the
        /// center being position plus offset.
        /// </summary>
        private void Bounds(out ChunkCoord minimum, out ChunkCoord maximum)
        {
            AbilityVector center = new AbilityVector(Position.X + CenterOffset.X, Position.Y + CenterOffset.Y,
                Position.Z + CenterOffset.Z);
            minimum = Coordinate(new AbilityVector(center.X - Radius, center.Y - Height / 2.0, center.Z - Radius));
            maximum = Coordinate(new AbilityVector(center.X + Radius, center.Y + Height / 2.0, center.Z + Radius));
        }

        /// <summary>
        /// Floor division by 16 maps negative positions downward: -0.5 gives floor(-0.03125) = -1,
        /// so chunk -1. The range is checked before the casts, so the int conversion cannot
        /// overflow.
        /// </summary>
        private static ChunkCoord Coordinate(AbilityVector position)
        {
            double x = Math.Floor(position.X / 16d);
            double y = Math.Floor(position.Y / 16d);
            double z = Math.Floor(position.Z / 16d);
            if (!position.IsFinite || x < MinimumArrivalWorldCoordinateChunk || x > MaximumArrivalWorldCoordinateChunk ||
                y < short.MinValue || y > short.MaxValue ||
                z < MinimumArrivalWorldCoordinateChunk || z > MaximumArrivalWorldCoordinateChunk)
                throw new ArgumentException("Arrival capsule exceeds native coordinate bounds.");
            return new ChunkCoord((int)x, (int)y, (int)z);
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>Retained full positive and conservative definite-negative query witnesses.</summary>
    public sealed class NativeArrivalQueryEvidence
    {
        private readonly byte[] support;
        private readonly byte[] clearance;
        public NativeArrivalQueryEvidence(byte[] support, byte[] clearance)
            : this(support, clearance, false)
        {
        }
        /// <summary>
        /// Keeps the caller's arrays without copying; the public constructor clones them.
        /// </summary>
        internal static NativeArrivalQueryEvidence AdoptPayloads(byte[] support, byte[] clearance)
            => new NativeArrivalQueryEvidence(support, clearance, true);
        private NativeArrivalQueryEvidence(byte[] support, byte[] clearance, bool adopt)
        {
            if (support == null) throw new ArgumentNullException(nameof(support));
            if (clearance == null) throw new ArgumentNullException(nameof(clearance));
            // Each witness must hold 1 to 1048576 bytes.
            if (support.Length == 0 || clearance.Length == 0 ||
                support.Length > 1048576 ||
                clearance.Length > 1048576)
                throw new ArgumentException("Full query evidence must contain two bounded nonempty witnesses.");
            this.support = adopt ? support : (byte[])support.Clone();
            this.clearance = adopt ? clearance : (byte[])clearance.Clone();
            SupportDigest = Hash256.Compute(this.support);
            ClearanceDigest = Hash256.Compute(this.clearance);
        }
        internal byte[] SupportOwned => support;
        internal byte[] ClearanceOwned => clearance;
        /// <summary>
        /// At most 2097152 bytes given the constructor bounds; checked would throw on overflow.
        /// </summary>
        internal int ByteLength => checked(support.Length + clearance.Length);
        public byte[] Support => (byte[])support.Clone();
        public byte[] Clearance => (byte[])clearance.Clone();
        public Hash256 SupportDigest { get; }
        public Hash256 ClearanceDigest { get; }
    }
}
