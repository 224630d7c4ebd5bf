/*
 * Describes a sky-island layout and paints it into Voxel Play chunks. A profile validates the
 * island geometry and hashes a canonical text form of it. A policy turns the profile into a rock
 * column per horizontal position, then fills empty voxels of a chunk with those columns. Each
 * column's cell, size, offset and height come from one hash of the world seed and the cell. In
 * captured mode, the profile and policy first check runtime and layout limits. The policy must
 * then be bound to a guard and enabled before use, and once retired it refuses every call.
 */
using System;
using System.Security.Cryptography;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Bounded profile for the Sky Islands script. Ordinary construction hashes with
    /// Hash256.Compute; captured construction hashes with a managed SHA-256 instance.
    /// </summary>
    public sealed class VoxelPlay4SkyIslandProfile
    {
        /// <summary>Ordinary profile constructor.</summary>
        public VoxelPlay4SkyIslandProfile(ContentKey rockKey, ContentKey surfaceKey,
            int minHeight, int maxHeight, int spacing = 384, int radius = 96, int thickness = 64)
            : this(rockKey, surfaceKey, minHeight, maxHeight, spacing, radius, thickness, false)
        {
        }

        /// <summary>
        /// Mirrors the profile's stored fields; it is only measured by size in
        /// RequireCapturedConstructionStorage.
        /// </summary>
        private struct ProfilePayload
        {
            internal ContentKey Rock;
            internal ContentKey Surface;
            internal int Min;
            internal int Max;
            internal int Spacing;
            internal int Radius;
            internal int Thickness;
            internal Hash256 Hash;
        }
        /// <summary>
        /// A field layout that is only measured by size in RequireCapturedConstructionStorage.
        /// </summary>
        private struct ShaPayload
        {
            internal bool Disposed;
            internal int HashSize;
            internal byte[] HashValue;
            internal int State;
            internal byte[] Buffer;
            internal long Count;
            internal uint[] StateWords;
            internal uint[] Work;
        }

        internal static VoxelPlay4SkyIslandProfile CreateCaptured(
            ContentKey rockKey, ContentKey surfaceKey, int minHeight, int maxHeight,
            int spacing, int radius, int thickness)
        {
            // Every limit is checked before construction, so a failed check throws before any
            // hashing happens.
            RequireCapturedConstructionStorage(rockKey, surfaceKey);
            return new VoxelPlay4SkyIslandProfile(rockKey, surfaceKey, minHeight,
                maxHeight, spacing, radius, thickness, true);
        }

        private static void RequireCapturedConstructionStorage(ContentKey rockKey, ContentKey surfaceKey)
        {
            // Captured construction is only admitted when the running Unity version string matches
            // exactly.
            if (UnityEngine.Application.unityVersion != "6000.6.4f1")
                throw new System.NotSupportedException("Captured Sky requires official Unity6000.6.4f1 Mono.");
            VoxelFrozenSkyInputs.RequireStorageModel();
            if (!CapturedKeyFits(rockKey) || !CapturedKeyFits(surfaceKey))
                throw new InvalidOperationException("Captured Sky keys exceed their input bounds.");
            // Requires SHA256Managed to derive directly from SHA256, and SHA256 directly from
            // HashAlgorithm. Each payload's size plus two pointer sizes must not exceed 128 bytes.
            if (typeof(SHA256Managed).BaseType != typeof(SHA256) ||
                typeof(SHA256).BaseType != typeof(HashAlgorithm) ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<ProfilePayload>() +
                2 * IntPtr.Size > 128 ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<ShaPayload>() +
                2 * IntPtr.Size > 128)
                throw new NotSupportedException("Captured Sky requires the pinned profile/SHA payload model.");
            VoxelPlay4SkyIslandPolicy.RequireCapturedPolicyStorage();
        }

        private static bool CapturedKeyFits(ContentKey key)
        {
            // Keys over 512 characters or with any non-ASCII character are refused. WriteAscii
            // then writes each character as exactly one byte.
            if (!key.IsValid || key.Value.Length > 512) return false;
            string value = key.Value;
            for (int i = 0; i < value.Length; i++) if (value[i] > 127) return false;
            return true;
        }

        private static Hash256 CapturedHash(byte[] canonical)
        {
            byte[] digest = null;
            try
            {
                // With both keys at 512 ASCII characters, the canonical length is at most 22 +
                // 1024 + 7 separators + 7 + 7 + 4 + 4 + 4 = 1079 bytes, under this bound.
                if (canonical.Length > 1152)
                    throw new InvalidOperationException("Captured Sky canonical bytes exceed their bound.");
                using (var sha = new SHA256Managed()) digest = sha.ComputeHash(canonical);
                return Hash256.FromBytes(digest);
            }
            finally
            {
                // The digest and the canonical buffer are zeroed after the hash is taken, and also
                // when the length check throws.
                if (digest != null) Array.Clear(digest, 0, digest.Length);
                Array.Clear(canonical, 0, canonical.Length);
            }
        }

        private VoxelPlay4SkyIslandProfile(
            ContentKey rockKey,
            ContentKey surfaceKey,
            int minHeight,
            int maxHeight,
            int spacing,
            int radius,
            int thickness,
            bool captured)
        {
            if (!rockKey.IsValid || !surfaceKey.IsValid)
                throw new ArgumentException("Sky material keys must be valid.");
            // Fields are assigned only after both checks pass, so an invalid profile never exists.
            if (!IsValidGeometry(minHeight, maxHeight, spacing, radius, thickness))
                throw new ArgumentOutOfRangeException(nameof(minHeight), "Sky bounds and island geometry are invalid.");

            RockKey = rockKey;
            SurfaceKey = surfaceKey;
            MinHeight = minHeight;
            MaxHeight = maxHeight;
            Spacing = spacing;
            Radius = radius;
            Thickness = thickness;
            // The hash covers exactly the stored keys and geometry, so two profiles with equal
            // inputs get equal ConfigHash values.
            byte[] canonical = CanonicalBytes(rockKey, surfaceKey, minHeight, maxHeight,
                spacing, radius, thickness);
            if (captured)
            {
                ConfigHash = CapturedHash(canonical);
                return;
            }
            ConfigHash = Hash256.Compute(canonical);
        }

        internal static bool IsValidGeometry(
            int minHeight, int maxHeight, int spacing, int radius, int thickness)
        {
            // A worked check with the defaults spacing 384, radius 96, thickness 64: 96 * 2 + 16 =
            // 208 < 384, and 64 <= 96. The height span must exceed thickness + 16, which keeps the
            // vertical range in TryGetColumnCore positive. Radius * 2 + 16 < spacing keeps an
            // island, plus its offset of up to 8 either way, inside its own cell.
            return minHeight > 0 && (long)maxHeight - minHeight > thickness + 16L &&
                spacing >= 32 && spacing <= 4096 && radius >= 8 && radius * 2L + 16L < spacing &&
                thickness >= 4 && thickness <= radius && maxHeight <= 1048576;
        }

        private static byte[] CanonicalBytes(
            ContentKey rockKey,
            ContentKey surfaceKey,
            int minHeight,
            int maxHeight,
            int spacing,
            int radius,
            int thickness)
        {
            // Changing this tag or the field order changes every ConfigHash.
            const string ScriptVersion = "bounded-sky-islands-v1";
            // The length is computed exactly: the tag, both keys, 7 '|' separators and the digit
            // count of each number. The checked block makes an overflowing total throw instead of
            // wrapping.
            byte[] bytes = new byte[checked(
                ScriptVersion.Length +
                rockKey.Value.Length + surfaceKey.Value.Length + 7 +
                DecimalDigits(minHeight) + DecimalDigits(maxHeight) + DecimalDigits(spacing) +
                DecimalDigits(radius) + DecimalDigits(thickness))];
            int cursor = 0;
            WriteAscii(bytes, ref cursor, ScriptVersion);
            bytes[cursor++] = (byte)'|';
            WriteAscii(bytes, ref cursor, rockKey.Value);
            bytes[cursor++] = (byte)'|';
            WriteAscii(bytes, ref cursor, surfaceKey.Value);
            bytes[cursor++] = (byte)'|';
            WriteDecimal(bytes, ref cursor, minHeight);
            bytes[cursor++] = (byte)'|';
            WriteDecimal(bytes, ref cursor, maxHeight);
            bytes[cursor++] = (byte)'|';
            WriteDecimal(bytes, ref cursor, spacing);
            bytes[cursor++] = (byte)'|';
            WriteDecimal(bytes, ref cursor, radius);
            bytes[cursor++] = (byte)'|';
            WriteDecimal(bytes, ref cursor, thickness);
            return bytes;
        }

        /// <summary>
        /// Counts the decimal digits of a non-negative value. For example, 384 takes two divisions
        /// and gives 3, and 0 gives 1. Geometry validation keeps every value passed here positive.
        /// </summary>
        private static int DecimalDigits(int value)
        {
            int digits = 1;
            while (value >= 10)
            {
                value /= 10;
                digits++;
            }
            return digits;
        }

        private static void WriteAscii(byte[] bytes, ref int cursor, string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i]; bytes[cursor++] = (byte)c;
            }
        }

        /// <summary>
        /// Writes the digits from the last position backwards, so no reversal is needed. For
        /// example, 384 fills end-1 with '4', end-2 with '8' and end-3 with '3'.
        /// </summary>
        private static void WriteDecimal(byte[] bytes, ref int cursor, int value)
        {
            int end = checked(cursor + DecimalDigits(value));
            int at = end;
            do
            {
                bytes[--at] = (byte)('0' + value % 10);
                value /= 10;
            } while (value != 0);
            cursor = end;
        }


        /// <summary>Required material identity.</summary>
        public ContentKey RockKey { get; }

        /// <summary>Required surface material identity.</summary>
        public ContentKey SurfaceKey { get; }

        /// <summary>Minimum Y bound.</summary>
        public int MinHeight { get; }

        /// <summary>Maximum Y bound.</summary>
        public int MaxHeight { get; }

        /// <summary>Square grid spacing; all coordinates are divided toward negative infinity.</summary>
        public int Spacing { get; }

        /// <summary>Island horizontal-size budget.</summary>
        public int Radius { get; }

        /// <summary>Vertical rock shell thickness.</summary>
        public int Thickness { get; }

        /// <summary>Canonical config hash covering the keys and the geometry.</summary>
        public Hash256 ConfigHash { get; }
    }

    /// <summary>
    /// Full-height paint policy for the Sky Islands script. It fills empty, unmodified,
    /// unpopulated chunks inside the profile's height bounds with rock and a surface layer.
    /// </summary>
    public sealed class VoxelPlay4SkyIslandPolicy
    {
        /// <summary>
        /// Set only by construction, through CreateCaptured. It switches TryGetColumn and Paint
        /// onto the guarded path.
        /// </summary>
        private bool _capturedClaimed;
        /// <summary>
        /// Set by EnableCapturedExecution. Without it, captured calls to TryGetColumn and Paint
        /// throw.
        /// </summary>
        private bool _capturedEnabled;
        /// <summary>
        /// Once set by RetireCapturedStorage, every live check throws ObjectDisposedException.
        /// </summary>
        private bool _capturedRetired;
        /// <summary>
        /// Bound at most once, on a claimed policy that has not been retired. It is invoked before
        /// each captured TryGetColumn or Paint.
        /// </summary>
        private Action<VoxelPlay.VoxelPlayEnvironment, int, bool> _capturedGuard;
        /// <summary>
        /// Same text as the profile's canonical tag.
        /// </summary>
        public const string Version = "bounded-sky-islands-v1";
        private VoxelPlay.VoxelDefinition _rock;
        private VoxelPlay.VoxelDefinition _surface;
        private VoxelPlay4SkyIslandProfile _profile;
        /// <summary>
        /// Mirrors the policy's fields; it is only measured by size.
        /// </summary>
        private struct PolicyPayload
        {
            internal VoxelPlay.VoxelDefinition Rock;
            internal VoxelPlay.VoxelDefinition Surface;
            internal VoxelPlay4SkyIslandProfile Profile;
            internal bool Claimed;
            internal bool Enabled;
            internal bool Retired;
            internal Action<VoxelPlay.VoxelPlayEnvironment, int, bool> Guard;
        }

        internal static void RequireCapturedPolicyStorage()
        {
            // The payload size plus two pointer sizes must stay within 64 bytes.
            if (Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<PolicyPayload>() +
                2 * IntPtr.Size > 64)
                throw new InvalidOperationException("Captured Sky policy exceeds its admitted layout.");
        }

        internal static VoxelPlay4SkyIslandPolicy CreateCaptured(
            VoxelPlay4SkyIslandProfile profile,
            VoxelPlay.VoxelDefinition rock,
            VoxelPlay.VoxelDefinition surface)
        {
            return new VoxelPlay4SkyIslandPolicy(profile, rock, surface, true);
        }

        internal void BindCapturedGuard(
            Action<VoxelPlay.VoxelPlayEnvironment, int, bool> guard)
        {
            // A guard can be bound only once, to a claimed policy that has not retired, and must
            // not be null. The caller binds it before EnableCapturedExecution.
            if (!_capturedClaimed || _capturedRetired || _capturedGuard != null || guard == null)
                throw new InvalidOperationException("Fresh captured Sky policy required.");
            _capturedGuard = guard;
        }

        internal void EnableCapturedExecution() { _capturedEnabled = true; }

        private void RequireCapturedLive()
        {
            if (_capturedRetired) throw new ObjectDisposedException(nameof(VoxelPlay4SkyIslandPolicy));
        }

        internal void RequireCapturedFacts(
            VoxelFrozenSkyInputs input, ContentKey rockKey, ContentKey surfaceKey,
            VoxelPlay.VoxelDefinition rock, VoxelPlay.VoxelDefinition surface,
            VoxelPlay4SkyIslandProfile ownedProfile, Hash256 profileHash)
        {
            RequireCapturedLive();
            // Holders and materials are compared by reference. Keys, hash and every geometry value
            // are compared with the frozen input, so any substitution or drift throws.
            if (!_capturedClaimed || _profile == null || !ReferenceEquals(_profile, ownedProfile) ||
                !ReferenceEquals(_rock, rock) || !ReferenceEquals(_surface, surface) ||
                _profile.RockKey != rockKey || _profile.SurfaceKey != surfaceKey ||
                _profile.ConfigHash != profileHash || _profile.MinHeight != input.MinHeight ||
                _profile.MaxHeight != input.MaxHeight || _profile.Spacing != input.Spacing ||
                _profile.Radius != input.Radius || _profile.Thickness != input.Thickness)
                throw new InvalidOperationException("Captured Sky policy/profile/role facts changed.");
        }

        internal void RetireCapturedStorage()
        {
            if (!_capturedClaimed) throw new InvalidOperationException("Only claimed Sky storage can retire.");
            // Drops every held reference. From here on Profile, TryGetColumn, Paint and
            // RequireCapturedFacts throw ObjectDisposedException, and a new guard cannot be bound.
            _capturedRetired = true; _capturedEnabled = false; _rock = null; _surface = null; _profile = null; _capturedGuard = null;
        }

        /// <summary>Owned bounded profile.</summary>
        public VoxelPlay4SkyIslandProfile Profile { get { RequireCapturedLive(); return _profile; } }

        /// <summary>Ordinary full-height policy.</summary>
        public VoxelPlay4SkyIslandPolicy(
            VoxelPlay4SkyIslandProfile profile,
            VoxelPlay.VoxelDefinition rock,
            VoxelPlay.VoxelDefinition surface)
            : this(profile, rock, surface, false) { }
        private VoxelPlay4SkyIslandPolicy(VoxelPlay4SkyIslandProfile profile,
            VoxelPlay.VoxelDefinition rock, VoxelPlay.VoxelDefinition surface, bool captured)
        {
            // Each argument is checked before it is stored, so a null throws before the claim flag
            // is set.
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            if (rock == null) throw new ArgumentNullException(nameof(rock));
            _rock = rock;
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            _surface = surface;
            _capturedClaimed = captured;
        }

        /// <summary>Script-bounded search for an island column.</summary>
        public bool TryGetColumn(int seed, int x, int z, out int bottom, out int top)
        {
            // Runs the live check first, so a retired policy throws even if it was never enabled.
            RequireCapturedLive();
            if (_capturedClaimed)
            {
                if (!_capturedEnabled) throw new InvalidOperationException("Captured Sky preparation is not terminal.");
                // The guard gets a null environment, the seed and true, which marks a column
                // query. Paint passes the environment, 0 and false.
                _capturedGuard(null, seed, true);
            }
            return TryGetColumnCore(seed, x, z, out bottom, out top);
        }

        /// <summary>
        /// The same seed and coordinates always give the same column. Only the cell's hash, not any
        /// neighbour's, decides the result.
        /// </summary>
        private bool TryGetColumnCore(int seed, int x, int z, out int bottom, out int top)
        {
            bottom = top = 0;
            int spacing = _profile.Spacing;
            // Floor division keeps negative coordinates in the right cell. With spacing 384, x =
            // -1 gives cell -1, and x = 383 gives cell 0.
            long cellX = (long)Math.Floor(x / (double)spacing), cellZ = (long)Math.Floor(z / (double)spacing);
            uint hash = Hash(seed, cellX, cellZ);
            // Bit 0 decides whether a cell has an island, so roughly half the cells are empty.
            if ((hash & 1u) == 0u) return false;
            // Bit 1 scales the radius to 3/4 or 4/4. For example, radius 96 gives an island radius
            // of 72 or 96.
            int islandRadius = _profile.Radius * (int)(3u + ((hash >> 1) & 1u)) / 4;
            // The center sits mid-cell, shifted by (hash >> 2) % 17 - 8, which gives an offset
            // from -8 to 8 on this axis.
            double centerX = cellX * spacing + spacing / 2d + ((hash >> 2) % 17u - 8d);
            double centerZ = cellZ * spacing + spacing / 2d + ((hash >> 7) % 17u - 8d);
            double nx = (x + 0.5 - centerX) / islandRadius, nz = (z + 0.5 - centerZ) / islandRadius;
            // cap is 1 at the center and falls to 0 at the island edge. Columns outside that disc
            // are rejected.
            double cap = 1.0 - nx * nx - nz * nz;
            if (cap <= 0.0) return false;
            // Positive by IsValidGeometry, so the modulo never divides by zero.
            int vertical = _profile.MaxHeight - _profile.MinHeight - _profile.Thickness - 16;
            // y lies in [MinHeight + Thickness, MaxHeight - 17], chosen from the bits from 12
            // upward.
            int y = _profile.MinHeight + _profile.Thickness + (int)((hash >> 12) % (uint)vertical);
            // The top rises up to 8 above y, so it is at most MaxHeight - 9.
            top = y + (int)Math.Floor(8.0 * cap);
            // The bottom hangs at most Thickness below y, so it is never below MinHeight. The
            // whole column stays inside the profile's height bounds.
            bottom = y - (int)Math.Ceiling(_profile.Thickness * Math.Sqrt(cap));
            return true;
        }

        /// <summary>Paints island rock and surface voxels into an empty, unmodified chunk.</summary>
        public bool Paint(VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.VoxelChunk chunk)
        {
            RequireCapturedLive();
            if (_capturedClaimed)
            {
                if (!_capturedEnabled) throw new InvalidOperationException("Captured Sky preparation is not terminal.");
                _capturedGuard(environment, 0, false);
            }
            return PaintCore(environment, chunk);
        }

        private bool PaintCore(VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.VoxelChunk chunk)
        {
            if (environment == null || environment.world == null)
                throw new ArgumentNullException(nameof(environment));
            // Null, cloud, modified or already populated chunks are left untouched, and the method
            // returns false.
            if (chunk == null || chunk.voxels == null || chunk.isCloud || chunk.modified || chunk.isPopulated) return false;
            int size = 16;
            // chunk.position is treated as the center of a 16-voxel chunk, so the origin is 8 less
            // on each axis.
            VoxelPlay.Vector3d origin = chunk.position - new VoxelPlay.Vector3d(size / 2f, size / 2f, size / 2f);
            // Chunks entirely below MinHeight or above MaxHeight are skipped without computing any
            // columns.
            if (origin.y + size - 1 < _profile.MinHeight || origin.y > _profile.MaxHeight) return false;
            if (!environment.world.infinite)
            {
                // In a finite world, the chunk center must lie within the world extents on all
                // three axes.
                VoxelPlay.Vector3d delta = chunk.position - environment.world.center;
                UnityEngine.Vector3 extents = environment.world.extents;
                if (Math.Abs(delta.x) > extents.x || Math.Abs(delta.y) > extents.y ||
                    Math.Abs(delta.z) > extents.z) return false;
            }
            int baseX = checked((int)origin.x), baseY = checked((int)origin.y), baseZ = checked((int)origin.z);
            bool any = false;
            for (int z = 0; z < size; z++) for (int x = 0; x < size; x++)
            {
                int bottom, top;
                if (!checked(TryGetColumnCore(environment.world.seed, baseX + x, baseZ + z, out bottom, out top))) continue;
                // Clips the column to the chunk's 0..15 local range. A column wholly above or
                // below the chunk makes from exceed to, so the loop body does not run.
                int from = Math.Max(0, bottom - baseY), to = Math.Min(size - 1, top - baseY);
                for (int y = from; y <= to; y++)
                {
                    // The voxels are laid out y-major, then z, then x. For example, local (x 2, y
                    // 1, z 3) gives index 256 + 48 + 2 = 306.
                    int index = y * size * size + z * size + x;
                    ref var voxel = ref chunk.voxels[index];
                    // Only fully empty voxels are filled. Existing content, water and micro-voxel
                    // entries are kept as they are.
                    if (voxel.typeIndex != 0 || voxel.hasContent || voxel.hasWater) continue;
                    if (chunk.microVoxels != null && chunk.microVoxels.ContainsKey(index)) continue;
                    // Only the column's top voxel gets the surface material, and only when that
                    // top falls inside this chunk. All other painted voxels get rock.
                    voxel.SetFastOpaque(baseY + y == top ? _surface : _rock); any = true;
                }
            }
            // The chunk is flagged as above the surface only when at least one voxel was painted.
            if (any) chunk.isAboveSurface = true;
            return any;
        }

        /// <summary>
        /// Mixes the seed and cell coordinates into 32 bits by multiplying with fixed 64-bit
        /// constants. Three xor-shift steps follow, with a multiply after the first two.
        /// TryGetColumnCore reads separate bit ranges of the result for presence, size, offsets and
        /// height.
        /// </summary>
        private static uint Hash(int seed, long x, long z)
        {
            long v = (uint)seed ^ (x * -7046029254386353131L) ^ (z * -3335678366873096957L);
            v = (v ^ (long)((ulong)v >> 30)) * -4658895280553007687L;
            v = (v ^ (long)((ulong)v >> 27)) * -7723592293110705685L;
            return (uint)(v ^ (long)((ulong)v >> 31));
        }
    }
}
