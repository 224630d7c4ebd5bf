/*
 * Generates deterministic cave tunnels for VoxelPlay chunks from a validated profile.
 * VoxelPlay4CaveProfile checks each parameter's range and hashes a canonical text form of all of
 * them into ConfigHash. VoxelPlay4CaveCandidates treats each 16x16 column of cells as an owner
 * that may seed one tunnel: a seeded xorshift walk that starts below the surface and stays inside
 * a box around the owner. A chunk asks OwnersForChunk for the owners whose walks can reach it,
 * then calls RasterizeOwner for each one, which marks every cell within Radius of each walk center
 * in a 16-cubed mask. Neighbouring chunks replay the same walks, so they carve the same spheres
 * without sharing any state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Data-only, bounded coherent-cave configuration for Integration.</summary>
    public sealed class VoxelPlay4CaveProfile
    {
        /// <summary>
        /// Version heads the hashed parameter string, so changing it changes every ConfigHash.
        /// </summary>
        public const string Version = "bounded-cardinal-tunnels-v1";

        public ContentKey Identity { get; }
        public double SpawnProbability { get; }
        public int MinLength { get; }
        public int MaxLength { get; }
        public double Linearity { get; }
        public double Verticality { get; }
        public int SurfaceOffset { get; }
        public int MinimumCover { get; }
        public int HorizontalReach { get; }
        public int VerticalReach { get; }
        public int Radius { get; }
        public Hash256 ConfigHash { get; }

        public VoxelPlay4CaveProfile(ContentKey identity, double spawnProbability,
            int minLength, int maxLength, double linearity, double verticality,
            int surfaceOffset, int minimumCover, int horizontalReach,
            int verticalReach, int radius)
        {
            if (!identity.IsValid)
                throw new ArgumentException("Cave profile identity is required.", nameof(identity));
            // Each double is checked for NaN and infinity first, because every comparison with NaN
            // is false and NaN would otherwise pass the range tests.
            if (!Finite(spawnProbability) || spawnProbability < 0.0 || spawnProbability > 1.0)
                throw new ArgumentOutOfRangeException(nameof(spawnProbability));
            // Lengths count walk centers, so the 4096 cap bounds how many spheres one owner can
            // produce.
            if (minLength < 1 || maxLength < minLength || maxLength > 4096)
                throw new ArgumentOutOfRangeException(nameof(maxLength));
            // Linearity is later divided by 3 to give the chance of keeping the current direction.
            // A value of 3 gives a straight tunnel, and 0 re-chooses the direction on every step.
            if (!Finite(linearity) || linearity < 0.0 || linearity > 3.0)
                throw new ArgumentOutOfRangeException(nameof(linearity));
            if (!Finite(verticality) || verticality < 0.0 || verticality > 1.0)
                throw new ArgumentOutOfRangeException(nameof(verticality));
            if (surfaceOffset < -10 || surfaceOffset > 10)
                throw new ArgumentOutOfRangeException(nameof(surfaceOffset));
            if (minimumCover < 0 || minimumCover > 32)
                throw new ArgumentOutOfRangeException(nameof(minimumCover));
            if (horizontalReach < 1 || horizontalReach > 256)
                throw new ArgumentOutOfRangeException(nameof(horizontalReach));
            if (verticalReach < 1 || verticalReach > 256)
                throw new ArgumentOutOfRangeException(nameof(verticalReach));
            // Radius is capped at 6, so one sphere spans at most 13 cells and OwnerRadius stays
            // small.
            if (radius < 1 || radius > 6)
                throw new ArgumentOutOfRangeException(nameof(radius));

            Identity = identity;
            SpawnProbability = spawnProbability;
            MinLength = minLength;
            MaxLength = maxLength;
            Linearity = linearity;
            Verticality = verticality;
            SurfaceOffset = surfaceOffset;
            MinimumCover = minimumCover;
            HorizontalReach = horizontalReach;
            VerticalReach = verticalReach;
            Radius = radius;

            // The hash input is Version, the identity, the three doubles in round-trip "R" form
            // and the seven integers, all '|'-separated and culture-invariant, so equal parameters
            // hash equally on any machine. Reordering these appends changes every hash.
            var invariant = CultureInfo.InvariantCulture;
            var parameters = new StringBuilder(Version).Append('|').Append(identity.Value);
            foreach (double f in new[] { spawnProbability, linearity, verticality })
                parameters.Append('|').Append(f.ToString("R", invariant));
            foreach (int integer in new[] {
                minLength, maxLength, surfaceOffset, minimumCover,
                horizontalReach, verticalReach, radius,
            })
                parameters.Append('|').Append(integer.ToString(invariant));
            ConfigHash = Hash256.Compute(Encoding.UTF8.GetBytes(parameters.ToString()));
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Unity-side coherent candidates. Exact 16-block seed space owns a fixed
    /// surface-referenced walk; nearby chunks rasterize the same world spheres.
    /// </summary>
    public sealed class VoxelPlay4CaveCandidates
    {
        private readonly VoxelPlay4CaveProfile _profile;
        private readonly uint _identity;

        /// <summary>
        /// Owner columns to scan on each side of a chunk, derived from how far a walk may stray
        /// from its owner's centre (offset 8) plus the sphere radius. Example: reach 24 and radius
        /// 3 give (24+3+8)/16 = 2, so OwnersForChunk yields a 5x5 block.
        /// </summary>
        public int OwnerRadius => (_profile.HorizontalReach + _profile.Radius + 8) / 16;

        public VoxelPlay4CaveCandidates(VoxelPlay4CaveProfile profile)
        {
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            // Hashes the low byte and then the high byte of each UTF-16 character of the identity
            // with the same xor-then-multiply step that Mix uses. This makes the profile identity
            // part of every owner's random stream.
            uint basis = 2166136261u;
            string value = profile.Identity.Value;
            for (int item = 0; item < value.Length; item++)
            {
                char character = value[item];
                basis = (basis ^ (byte)character) * 16777619u;
                basis = (basis ^ (byte)(character >> 8)) * 16777619u;
            }
            _identity = basis;
        }

        /// <summary>
        /// True only for the exact instance this object was built from together with the identity
        /// hash computed here.
        /// </summary>
        internal bool MatchesCapturedProfile(VoxelPlay4CaveProfile profile, uint identity) =>
            ReferenceEquals(_profile, profile) && _identity == identity;

        /// <summary>
        /// Yields owners row by row, z outer and x inner. The checked additions throw
        /// OverflowException near int limits instead of wrapping.
        /// </summary>
        public IEnumerable<Vector2Int> OwnersForChunk(Vector3Int origin)
        {
            GetOwnerBounds(origin, out int radius, out int ox, out int oz);
            for (int z = -radius; z <= radius; z++)
                for (int x = -radius; x <= radius; x++)
                    yield return new Vector2Int(checked(ox + x), checked(oz + z));
        }

        internal void GetOwnerBounds(Vector3Int origin, out int radius, out int ox, out int oz)
        {
            ValidateOrigin(origin);
            radius = OwnerRadius;
            // Division by 16 is exact because ValidateOrigin ran first, so a negative origin such
            // as -32 maps cleanly to owner -2.
            ox = origin.x / 16;
            oz = origin.z / 16;
        }

        public void VisitOwner(Vector2Int owner, int seed, int surfaceHeight,
            int waterLevel, Action<Vector3Int> visit)
        {
            if (visit == null) throw new ArgumentNullException(nameof(visit));
            var walk = new OwnerWalk(_profile, _identity, owner, seed, surfaceHeight, waterLevel);
            while (walk.MoveNext(out var center))
                visit(center);
        }

        /// <summary>
        /// Only ever sets mask entries to true, so several owners can be ORed into one mask; the
        /// caller must clear it. The index is y*256 + z*16 + x in chunk-local cells.
        /// </summary>
        public void RasterizeOwner(Vector2Int owner, int seed, int surfaceHeight,
            int waterLevel, Vector3Int chunkOrigin, bool[] mask)
        {
            ValidateOrigin(chunkOrigin);
            if (mask == null || mask.Length != 16 * 16 * 16)
                throw new ArgumentException("A 16-cubed mask is required.", nameof(mask));
            int radius = _profile.Radius;
            var walk = new OwnerWalk(_profile, _identity, owner, seed, surfaceHeight, waterLevel);
            while (walk.MoveNext(out var center))
                RasterizeSphere(center, chunkOrigin, radius, mask);
        }

        private static void RasterizeSphere(Vector3Int center, Vector3Int chunkOrigin,
            int radius, bool[] mask)
        {
            // The offsets are computed in long, so subtracting far-apart coordinates cannot
            // overflow.
            long cx = (long)center.x - chunkOrigin.x;
            long cy = (long)center.y - chunkOrigin.y;
            long cz = (long)center.z - chunkOrigin.z;
            // Returns early when the sphere's bounding cube misses the 0..15 chunk range on any
            // axis.
            if (cx + radius < 0 || cx - radius > 15 || cy + radius < 0 ||
                cy - radius > 15 || cz + radius < 0 || cz - radius > 15)
                return;

            // Clamps each loop to the part of the bounding cube inside 0..15. Example: cx = -2
            // with radius 3 gives x from 0 to 1.
            int yoffset = (int)Math.Max(0, cy - radius), yend = (int)Math.Min(15, cy + radius);
            int zoffset = (int)Math.Max(0, cz - radius), zend = (int)Math.Min(15, cz + radius);
            int xoffset = (int)Math.Max(0, cx - radius), xend = (int)Math.Min(15, cx + radius);
            for (int y = yoffset; y <= yend; y++)
            for (int z = zoffset; z <= zend; z++)
            for (int x = xoffset; x <= xend; x++)
            {
                long dx = x - cx, dy = y - cy, dz = z - cz;
                // The distance test is inclusive, so radius 1 marks the centre plus its six face
                // neighbours.
                if (dx * dx + dy * dy + dz * dz <= (long)radius * radius)
                    mask[y * 256 + z * 16 + x] = true;
            }
        }

        private static void ValidateOrigin(Vector3Int origin)
        {
            // Masking with 15 also works for negative values in two's complement: -16 & 15 is 0,
            // but -8 & 15 is 8 and is rejected.
            if ((origin.x & 15) != 0 || (origin.y & 15) != 0 || (origin.z & 15) != 0)
                throw new ArgumentException("Chunk origin must align to the signed 16-cell grid.", nameof(origin));
        }

        private static uint Mix(uint hash, uint value)
        {
            // Folds in the four bytes of value, low byte first, with one xor-multiply per byte.
            for (int item = 0; item < 4; item++)
            {
                hash = (hash ^ (byte)value) * 16777619u;
                value >>= 8;
            }
            return hash;
        }

        private static uint Next(ref uint random)
        {
            // One xorshift step. A zero state stays zero forever, which is why OwnerWalk replaces
            // a zero seed.
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            return random;
        }

        /// <summary>
        /// Reduces the next draw modulo count, so count must be positive.
        /// </summary>
        private static int Range(ref uint random, int count) =>
            (int)(Next(ref random) % (uint)count);

        private struct OwnerWalk
        {
            private readonly VoxelPlay4CaveProfile _profile;
            private uint _random;
            private Vector3Int _cell;
            /// <summary>
            /// Direction codes are 0 +x, 1 -x, 2 +z, 3 -z, 4 +y and 5 -y. _length stays 0 for an
            /// owner that spawns nothing.
            /// </summary>
            private int _direction, _length, _step;
            private int _minX, _maxX, _minY, _maxY, _minZ, _maxZ;
            private bool _started;

            internal OwnerWalk(VoxelPlay4CaveProfile profile, uint identity, Vector2Int owner,
                int seed, int surfaceHeight, int waterLevel)
            {
                // Clears every field first, so any early return leaves _length at 0 and MoveNext
                // yields nothing.
                this = default;
                _profile = profile;
                // Owners whose surface is at or below the water level never spawn, and a zero
                // probability skips hashing altogether.
                if (surfaceHeight <= waterLevel || profile.SpawnProbability == 0.0) return;

                // The stream depends only on the identity, the world seed and the owner, so any
                // chunk replaying this owner gets the same walk.
                _random = Mix(Mix(Mix(identity, (uint)seed), (uint)owner.x), (uint)owner.y);
                if (_random == 0) _random = 0x9E3779B9;
                // Dividing by 2^32 maps the draw into [0,1), so a probability of 1.0 always
                // passes.
                if (Next(ref _random) / 4294967296.0 >= profile.SpawnProbability) return;

                int cellX = checked(owner.x * 16 + 8), cellZ = checked(owner.y * 16 + 8);
                // The start height is the lower of the requested offset and the cover limit.
                // Example: surface 64, offset -2, cover 4 and radius 2 give min(60, 58) = 58.
                int requestedCeiling = checked(surfaceHeight + profile.SurfaceOffset - profile.Radius);
                int coverCeiling = checked(surfaceHeight - profile.MinimumCover - profile.Radius);
                int ceiling = checked(Math.Min(requestedCeiling, coverCeiling));
                _minX = checked(cellX - profile.HorizontalReach);
                _maxX = checked(cellX + profile.HorizontalReach);
                _minZ = checked(cellZ - profile.HorizontalReach);
                _maxZ = checked(cellZ + profile.HorizontalReach);
                _minY = checked(ceiling - profile.VerticalReach);
                // maxY never exceeds coverCeiling, so the topmost carved cell is at most
                // surfaceHeight - MinimumCover. maxY is also never below the start height.
                _maxY = checked(Math.Min(ceiling + profile.VerticalReach, coverCeiling));
                _cell = new Vector3Int(cellX, ceiling, cellZ);
                _direction = Range(ref _random, 4);
                // The length is uniform over MinLength..MaxLength inclusive and is always at least
                // 1, which keeps it distinct from the no-spawn value 0.
                _length = profile.MinLength + Range(ref _random, profile.MaxLength - profile.MinLength + 1);
            }

            internal bool MoveNext(out Vector3Int center)
            {
                center = default;
                if (_length == 0) return false;
                // The first call returns the start cell without moving.
                if (!_started)
                {
                    _started = true;
                    center = _cell;
                    return true;
                }
                // Stops after _length centers in total, the start included. Example: length 3
                // yields the start and then two steps.
                if (_step + 1 == _length) return false;

                // Keeps the direction with probability Linearity/3. Otherwise it picks a vertical
                // direction with probability Verticality, and a horizontal one the rest of the
                // time.
                if (Next(ref _random) / 4294967296.0 >= _profile.Linearity / 3.0)
                {
                    _direction = Next(ref _random) / 4294967296.0 < _profile.Verticality
                        ? 4 + Range(ref _random, 2) : Range(ref _random, 4);
                }
                // At a face of the box, a move outward is turned into its opposite, so with one
                // move per step the cell never leaves the min/max box.
                if (_direction == 0 && _cell.x == _maxX) _direction = 1;
                else if (_direction == 1 && _cell.x == _minX) _direction = 0;
                else if (_direction == 2 && _cell.z == _maxZ) _direction = 3;
                else if (_direction == 3 && _cell.z == _minZ) _direction = 2;
                else if (_direction == 4 && _cell.y == _maxY) _direction = 5;
                else if (_direction == 5 && _cell.y == _minY) _direction = 4;

                switch (_direction)
                {
                    case 0: _cell.x++; break;
                    case 1: _cell.x--; break;
                    case 2: _cell.z++; break;
                    case 3: _cell.z--; break;
                    case 4: _cell.y++; break;
                    default: _cell.y--; break;
                }
                _step++;
                center = _cell;
                return true;
            }
        }
    }
}
