/*
 * Takes a snapshot of the VoxelPlay environment at one frame: its world, terrain generator, biomes
 * and bound voxel definitions. It reduces them to a SHA-256 digest and, before any read, proves
 * that none of them changed, then copies biome material tables into frozen selections. Every
 * capture entry point goes through CaptureCore. CaptureCore reserves budget, sorts the voxel
 * bindings into an ordinal key table and runs Scan, which records pinned object references and the
 * digest. Optional strata and sky captures each add a separate digest. Each later read re-runs the
 * scan through RequireCurrent and compares digest bytes, pin identities and the strata and sky
 * digests, throwing InvalidOperationException on any difference. All use is tied to the
 * constructing thread and frame, and Dispose clears state and releases the budget reservations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// An instance is only usable on the thread and in the frame that built it. Its key ordinals,
    /// which are positions in the sorted _keys table, are the material identifiers that every
    /// frozen output carries.
    /// </summary>
    internal sealed class NativeRootBiomeMaterialInputs : IDisposable
    {
        /// <summary>
        /// Set as CaptureSky starts; SkyInputsHash and RequireSkyCurrent reject until it is true,
        /// and RequireCurrentCore re-checks the sky digest only when it is set.
        /// </summary>
        private bool _skyCaptured;
        private VoxelPlay4SkyIslandPolicy _skyPolicy;
        private VoxelPlay4SkyIslandProfile _skyProfile;
        private VoxelDefinition _skyRock;
        private VoxelDefinition _skySurface;
        /// <summary>
        /// Positions of the sky rock and surface definitions in _keys, or -1 when the terrain has
        /// no sky policy; the -1 values are hashed as they are.
        /// </summary>
        private int _skyRockOrdinal;
        private int _skySurfaceOrdinal;
        /// <summary>
        /// Bitset with one bit per key ordinal and 64 ordinals per word; it marks which definitions
        /// the sky scan observes.
        /// </summary>
        private ulong[] _skyReached;
        private string _skyHash;
        /// <summary>
        /// For sky captures this holds the construction scratch reservation until construction
        /// finishes, so that Dispose can release it if a later step throws.
        /// </summary>
        private IDisposable _skyConstructionScratch;
        private VoxelPlay4StrataPolicy _strataPolicy;
        /// <summary>
        /// The live ore dictionary object read from the strata policy; each rescan requires the
        /// same object reference and count.
        /// </summary>
        private Dictionary<VoxelDefinition, (int, int)> _strataOres;
        private VoxelDefinition _strataStone;
        /// <summary>
        /// Non-null exactly when strata were captured; many methods use it as the strata-enrolled
        /// flag, and it marks the ordinals the strata scan reached.
        /// </summary>
        private bool[] _strataReached;
        private byte[] _strataDigest;
        private string _strataHash;
        private string _strataProfileHash;
        private int _strataStoneOrdinal;
        private int _strataSoilDepth;
        private int _strataOreCount;
        /// <summary>
        /// 64 KiB reserved around every rescan by RequireCurrent and during construction; it is
        /// also the fixed base of the selection byte counts.
        /// </summary>
        private const long ScratchBytes = 65536L;
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        private VoxelPlayTerrainGenerator _terrain;
        /// <summary>
        /// The native definition array and count are kept by reference and value so that
        /// RequireNativeRegistry can detect the environment swapping or resizing its registry.
        /// </summary>
        private VoxelDefinition[] _nativeDefinitions;
        private int _nativeDefinitionCount;
        private IxdeZaPackRuntimeBindings _bindingOwner;
        private IReadOnlyList<VoxelPlay4Binding> _sourceBindings;
        private FrozenContentRegistry _content;
        private NativeStorageBudget _budget;
        private VoxelPlay4Binding[] _bindings;
        /// <summary>
        /// Sorted ordinally by key string during construction, so an ordinal depends only on the
        /// set of keys and not on binding order.
        /// </summary>
        private KeyFact[] _keys;
        /// <summary>
        /// Maps a definition reference to its ordinal in _keys, using the identity comparer below.
        /// </summary>
        private Dictionary<VoxelDefinition, int> _resolver;
        /// <summary>
        /// Object references recorded in the order the first scan met them; every later scan must
        /// meet the same references in the same order.
        /// </summary>
        private object[] _pins;
        /// <summary>
        /// Exact number of pins a scan must produce, computed by Count; ScanCore rejects if the
        /// count differs.
        /// </summary>
        private int _pinLimit;
        private byte[] _digest;
        private string _hex;
        /// <summary>
        /// Budget reservation sized in CaptureCore for everything this instance keeps; Dispose
        /// releases it.
        /// </summary>
        private IDisposable _retained;
        private bool _closed;
        private bool _disposing;

        /// <summary>
        /// Thread and frame are fixed at construction; CheckAlive rejects calls from another thread
        /// or from any later frame.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        /// <summary>
        /// Private BiomeDefinition and generator fields read by reflection; TopAt and DirtAt cast
        /// the values, so a field of another type throws there, and TerrainWaterContext checks that
        /// PaintShore exists and is a bool before it is read.
        /// </summary>
        private static readonly FieldInfo Top = typeof(BiomeDefinition).GetField("allTopVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Dirt = typeof(BiomeDefinition).GetField("allDirtVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PaintShore = typeof(TerrainDefaultGenerator).GetField("paintShore", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Resolves the sky policy's private material fields once, on first use; a Reject during
        /// this static initialization surfaces as a TypeInitializationException that wraps the
        /// InvalidOperationException.
        /// </summary>
        private static class SkyMetadata
        {
            private static FieldInfo Field(string name)
            {
                var field = typeof(VoxelPlay4SkyIslandPolicy).GetField(
                    name,
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // Requiring the exact VoxelDefinition field type lets CaptureSky cast the
                // reflected values without further checks.
                if (field == null || field.FieldType != typeof(VoxelDefinition))
                    Reject();
                return field;
            }

            internal static readonly FieldInfo Rock = Field("_rock");
            internal static readonly FieldInfo Surface = Field("_surface");
        }

        /// <summary>
        /// Buffered SHA-256 encoder used only for the sky digest. Unlike StreamHash it uses strict
        /// UTF-8, caps text at 512 bytes, encodes null text as -1, and returns lowercase hex
        /// instead of raw bytes.
        /// </summary>
        private sealed class SkyWriter : IDisposable
        {
            private readonly SHA256Managed _hash;
            private readonly byte[] _buffer;
            private readonly UTF8Encoding _encoding;
            private int _used;

            internal SkyWriter()
            {
                // The storage models are checked before the hash object and buffer are allocated,
                // so an unsupported model throws before anything needs disposing.
                RequireSkyShaStorage();
                _hash = new SHA256Managed();
                _buffer = new byte[4096];
                _encoding = new UTF8Encoding(false, true);
            }

            private static void RequireSkyShaStorage()
            {
                VoxelFrozenSkyInputs.RequireStorageModel();
                VoxelFrozenSkyInputs.RequireSupplementStorage<SkyShaModel>();
            }

            /// <summary>
            /// Writes four bytes, least significant first: 0x01020304 becomes 04 03 02 01.
            /// </summary>
            internal void Int(int value)
            {
                for (int i = 0; i < 4; i++)
                    Byte(unchecked((byte)(value >> 8 * i)));
            }

            private void Byte(byte value)
            {
                if (_used == _buffer.Length) Flush();
                _buffer[_used++] = value;
            }

            /// <summary>
            /// Hashes the IEEE bit pattern, so 0.0 and -0.0 give different digests.
            /// </summary>
            internal void Float(float value)
            {
                Int(BitConverter.SingleToInt32Bits(value));
            }

            internal void Point(Vector3 value)
            {
                Float(value.x);
                Float(value.y);
                Float(value.z);
            }

            /// <summary>
            /// Encodes null as a single -1 length; otherwise writes the UTF-8 byte count followed
            /// by the bytes. The strict encoder throws on unpaired surrogates.
            /// </summary>
            internal void Text(string value)
            {
                if (value == null)
                {
                    Int(-1);
                    return;
                }
                var count = _encoding.GetByteCount(value);
                // The 512-byte cap keeps every text well under the 4096-byte buffer, so after one
                // flush the whole string fits in place.
                if (count > 512) Reject();
                Int(count);
                // Flushes only when the free space is too small; GetBytes then writes straight
                // into the buffer at _used.
                if (_buffer.Length - _used < count) Flush();
                _used += _encoding.GetBytes(value, 0, value.Length, _buffer, _used);
            }

            /// <summary>
            /// Length-prefixed raw bytes; a null array throws on its Length.
            /// </summary>
            internal void Bytes(byte[] value)
            {
                Int(value.Length);
                foreach (var b in value) Byte(b);
            }

            /// <summary>
            /// Feeds the buffered bytes to the hash and empties the buffer; the hash keeps its
            /// running state between flushes.
            /// </summary>
            private void Flush()
            {
                if (_used > 0)
                    _hash.TransformBlock(_buffer, 0, _used, _buffer, 0);
                _used = 0;
            }

            /// <summary>
            /// Flushes the rest, closes the hash with an empty final block and formats the 32-byte
            /// result as 64 lowercase hex characters; each writer is finished once.
            /// </summary>
            internal string Finish()
            {
                Flush();
                _hash.TransformFinalBlock(_buffer, 0, 0);
                return BitConverter.ToString(_hash.Hash).Replace("-", "").ToLowerInvariant();
            }

            public void Dispose()
            {
                _hash.Dispose();
            }
        }

        /// <summary>
        /// Budget added for sky data: a fixed 16384 bytes plus 8 bytes per bitset word. For 100
        /// bindings that is (100+63)/64 = 2 words, giving 16400.
        /// </summary>
        private static long SkyRetainedIncrement(int count)
        {
            return checked(16384L + 8L * ((count + 63L) / 64L));
        }

        /// <summary>
        /// Requires the exact layered generator type, not a subclass. The SkyIslands value it
        /// returns may be null, and callers treat null as no sky.
        /// </summary>
        private VoxelPlay4SkyIslandPolicy CurrentSkyPolicy()
        {
            if (_terrain == null ||
                _terrain.GetType() != typeof(VoxelPlay4LayeredTerrainGenerator))
                Reject();
            return ((VoxelPlay4LayeredTerrainGenerator)_terrain).SkyIslands;
        }

        /// <summary>
        /// NaN and infinity are rejected before hashing because their bit patterns would not
        /// describe a usable world geometry.
        /// </summary>
        private static bool SkyFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Thrown from CaptureCore when a sky capture fails and disposing the partial instance also
        /// fails. It carries both exceptions and the instance, so the caller still owns its
        /// cleanup.
        /// </summary>
        internal sealed class ConstructionFailure : Exception
        {
            internal NativeRootBiomeMaterialInputs CleanupOwner
            { get; }

            internal ConstructionFailure(
                Exception original,
                Exception cleanup,
                NativeRootBiomeMaterialInputs owner)
                : base(
                    "Sky source construction retains cleanup ownership.",
                    new AggregateException(original, cleanup))
            {
                CleanupOwner = owner;
            }
        }

        /// <summary>
        /// Needs _keys and _resolver already built. It checks the live sky policy against the
        /// expected profile field by field, resolves both materials to ordinals, sizes the bitset
        /// and stores the first ScanSky hash. A null policy is accepted only when no profile is
        /// expected.
        /// </summary>
        private void CaptureSky(VoxelPlay4SkyIslandProfile expected)
        {
            VoxelFrozenSkyInputs.RequireStorageModel();
            // Set before any check; if a check throws, CaptureCore disposes the instance, and
            // ClearSky resets the remaining sky fields.
            _skyCaptured = true;
            _skyPolicy = CurrentSkyPolicy();
            _skyRockOrdinal = _skySurfaceOrdinal = -1;
            if (_skyPolicy == null)
            {
                if (expected != null) Reject();
            }
            else
            {
                // An exact policy type and a non-null expected profile are required whenever the
                // terrain has a sky policy.
                if (_skyPolicy.GetType() !=
                        typeof(VoxelPlay4SkyIslandPolicy) ||
                    expected == null)
                    Reject();
                _skyProfile = _skyPolicy.Profile;
                if (_skyProfile == null ||
                    _skyProfile.GetType() !=
                        typeof(VoxelPlay4SkyIslandProfile) ||
                    _skyProfile.RockKey != expected.RockKey ||
                    _skyProfile.SurfaceKey != expected.SurfaceKey ||
                    _skyProfile.MinHeight != expected.MinHeight ||
                    _skyProfile.MaxHeight != expected.MaxHeight ||
                    _skyProfile.Spacing != expected.Spacing ||
                    _skyProfile.Radius != expected.Radius ||
                    _skyProfile.Thickness != expected.Thickness ||
                    _skyProfile.ConfigHash != expected.ConfigHash)
                    Reject();
                _skyRock = (VoxelDefinition)SkyMetadata.Rock.GetValue(_skyPolicy);
                _skySurface = (VoxelDefinition)SkyMetadata.Surface.GetValue(_skyPolicy);
                // Resolve returns -1 for a null material and rejects a definition that is not
                // bound, so a negative ordinal here means the policy holds a null material.
                _skyRockOrdinal = Resolve(_skyRock);
                _skySurfaceOrdinal = Resolve(_skySurface);
                if (_skyRockOrdinal < 0 || _skySurfaceOrdinal < 0 ||
                    _keys[_skyRockOrdinal].Key != expected.RockKey ||
                    _keys[_skySurfaceOrdinal].Key != expected.SurfaceKey)
                    Reject();
            }
            // One ulong per 64 keys, rounded up; 130 keys need (130+63)/64 = 3 words.
            _skyReached = new ulong[checked((int)((_keys.Length + 63L) / 64L))];
            _skyHash = ScanSky();
        }

        /// <summary>
        /// Returns false when no sky was captured, which lets CopySelected call it on any instance.
        /// </summary>
        private bool SkyReached(int index)
        {
            return _skyReached != null &&
                (_skyReached[index >> 6] & (1UL << (index & 63))) != 0;
        }

        private void MarkSky(int index)
        {
            _skyReached[index >> 6] |= 1UL << (index & 63);
        }

        internal string SkyInputsHash
        {
            get
            {
                CheckAlive();
                if (!_skyCaptured) Reject();
                return _skyHash;
            }
        }

        /// <summary>
        /// RequireCurrent rescans everything, including CheckSkyCurrentCore, under a scratch
        /// reservation.
        /// </summary>
        internal void RequireSkyCurrent()
        {
            CheckAlive();
            if (!_skyCaptured) Reject();
            RequireCurrent();
        }

        /// <summary>
        /// Compares the fresh hex hash with the stored one; any changed hashed input rejects.
        /// </summary>
        private void CheckSkyCurrentCore()
        {
            if (ScanSky() != _skyHash) Reject();
        }

        /// <summary>
        /// Checks that the policy, profile and material references are the same objects with the
        /// same ordinals and that the profile values are in range. It then marks the reached
        /// ordinals and hashes a fixed record. CaptureSky and CheckSkyCurrentCore both call it, so
        /// the record layout is shared.
        /// </summary>
        private string ScanSky()
        {
            RequireNativeRegistry();
            if (!ReferenceEquals(CurrentSkyPolicy(), _skyPolicy))
                Reject();
            if (_skyPolicy != null)
            {
                if (!ReferenceEquals(_skyPolicy.Profile, _skyProfile) ||
                    !ReferenceEquals(SkyMetadata.Rock.GetValue(_skyPolicy), _skyRock) ||
                    !ReferenceEquals(SkyMetadata.Surface.GetValue(_skyPolicy), _skySurface) ||
                    Resolve(_skyRock) != _skyRockOrdinal ||
                    Resolve(_skySurface) != _skySurfaceOrdinal)
                    Reject();
                var profile = _skyProfile;
                // Range rules, computed in long to avoid int overflow. For MinHeight 10 and
                // Thickness 8, MaxHeight must exceed 10 + 24, so 35 or more. For Spacing 64,
                // Radius 20 passes (56 < 64) but Radius 24 rejects (64 >= 64).
                if (!profile.RockKey.IsValid || !profile.SurfaceKey.IsValid ||
                    profile.MinHeight <= 0 ||
                    profile.MaxHeight - (long)profile.MinHeight <=
                        profile.Thickness + 16L ||
                    profile.Spacing < 32 ||
                    profile.Spacing > 4096 ||
                    profile.Radius < 8 ||
                    profile.Radius * 2L + 16L >= profile.Spacing ||
                    profile.Thickness < 4 ||
                    profile.Thickness > profile.Radius ||
                    profile.MaxHeight > 1048576 ||
                    _keys[_skyRockOrdinal].Key != profile.RockKey ||
                    _keys[_skySurfaceOrdinal].Key != profile.SurfaceKey)
                    Reject();
            }
            // The world center and extents and the terrain maxHeight are hashed by bit pattern, so
            // they must be finite.
            if (!SkyFinite(_terrain.maxHeight) ||
                !SkyFinite(_world.center.x) || !SkyFinite(_world.center.y) ||
                !SkyFinite(_world.center.z) || !SkyFinite(_world.extents.x) ||
                !SkyFinite(_world.extents.y) || !SkyFinite(_world.extents.z))
                Reject();

            // Cleared and re-marked on every scan, so the bitset reflects only the current
            // policy's two materials.
            Array.Clear(_skyReached, 0, _skyReached.Length);
            if (_skyPolicy != null)
            {
                MarkSky(_skyRockOrdinal);
                MarkSky(_skySurfaceOrdinal);
            }
            using (var stream = new SkyWriter())
            {
                // The order and tags of these fields are part of the digest; reordering them
                // changes every stored sky hash.
                stream.Text("IxdeZa.POST-native-Init.SkyInputs.v1");
                stream.Int(1);
                stream.Int(_skyPolicy != null ? 1 : 0);
                stream.Text("bounded-sky-islands-v1");
                stream.Int(_keys.Length);
                foreach (var key in _keys) stream.Bytes(key.Bytes);
                stream.Int(_skyRockOrdinal);
                stream.Int(_skySurfaceOrdinal);
                stream.Int(_skyProfile?.MinHeight ?? 0);
                stream.Int(_skyProfile?.MaxHeight ?? 0);
                stream.Int(_skyProfile?.Spacing ?? 0);
                stream.Int(_skyProfile?.Radius ?? 0);
                stream.Int(_skyProfile?.Thickness ?? 0);
                stream.Text(_skyProfile?.ConfigHash.ToString());
                stream.Int(_world.seed);
                stream.Int(_world.infinite ? 1 : 0);
                stream.Point(_world.center);
                stream.Point(_world.extents);
                // The cast gives access to groundOffset, in the same way TerrainWaterContext
                // treats the layered generator as a TerrainDefaultGenerator.
                var terrain = (TerrainDefaultGenerator)_terrain;
                stream.Float(terrain.maxHeight);
                stream.Int(terrain.groundOffset.y);
                stream.Int(_keys.Length);
                // One presence flag per ordinal, followed by definition fields only for the
                // ordinals the sky marked.
                for (int i = 0; i < _keys.Length; i++)
                {
                    var reached = SkyReached(i);
                    stream.Int(reached ? 1 : 0);
                    if (!reached) continue;
                    ObserveSkyFields(stream, i);
                }
                // The registry is checked again after reading, so a swap during the scan still
                // rejects.
                RequireNativeRegistry();
                return stream.Finish();
            }
        }

        /// <summary>
        /// Applies the same identity and shape checks as ObserveFields: the definition must sit at
        /// its recorded native index, which must be above 2 and inside the registry, with no
        /// micro-voxels and a render type from 0 to 11. Unlike ObserveFields it does not track the
        /// Observed flag.
        /// </summary>
        private void ObserveSkyFields(SkyWriter hash, int index)
        {
            var definition = _keys[index].Definition;
            Live(definition);
            if (definition == null ||
                definition.GetType() != typeof(VoxelDefinition)) Reject();
            var local = definition.index;
            if (local != _keys[index].LocalIndex ||
                local <= 2 || local >= _nativeDefinitionCount ||
                local >= _nativeDefinitions.Length ||
                !ReferenceEquals(_nativeDefinitions[local], definition)) Reject();
            var render = (int)definition.renderType;
            if (render < 0 || render > 11 ||
                (definition.microVoxels != null && definition.microVoxels.count != 0))
                Reject();
            hash.Int(render);
            hash.Int(definition.opaque);
            hash.Int(definition.height);
            var tint = definition.tintColor;
            hash.Int(tint.r);
            hash.Int(tint.g);
            hash.Int(tint.b);
            hash.Int(tint.a);
            hash.Int(definition.lightIntensity);
            hash.Int((int)definition.smoothGeometry);
            hash.Int(definition.placeOnWall ? 1 : 0);
        }

        /// <summary>
        /// Adds a fixed 384 bytes for the frozen sky record to the base selection cost; the other
        /// two outputs come unchanged from SelectedRetainedBytes.
        /// </summary>
        internal long SelectedRetainedBytesWithSky(
            BiomeDefinition biome,
            out long cellSlots,
            out long dirtRowSlots)
        {
            RequireSkyCurrent();
            VoxelFrozenSkyInputs.RequireStorageModel();
            return checked(SelectedRetainedBytes(
                biome,
                out cellSlots,
                out dirtRowSlots) + 384L);
        }

        /// <summary>
        /// Recomputes the cost and slot counts and rejects if the caller's values differ. It then
        /// copies the base selection, attaches the captured sky record and re-verifies before
        /// returning. On any failure the partial selection is disposed.
        /// </summary>
        internal VoxelFrozenBiomeMaterialSelection CopySelectedWithSky(
            BiomeDefinition biome,
            long paidBytes,
            long cellSlots,
            long dirtRowSlots,
            ContentKey selectedBiomeKey)
        {
            RequireSkyCurrent();
            if (SelectedRetainedBytesWithSky(biome, out var expectedCells,
                    out var expectedRows) != paidBytes ||
                expectedCells != cellSlots || expectedRows != dirtRowSlots)
                Reject();
            VoxelFrozenBiomeMaterialSelection selected = null;
            try
            {
                // The base copy receives the payment minus the 384-byte sky share, which equals
                // what SelectedRetainedBytes returned for the same biome.
                selected = CopySelected(
                    biome,
                    checked(paidBytes - 384L),
                    cellSlots,
                    dirtRowSlots,
                    selectedBiomeKey);
                AppendCapturedSky(selected);
                RequireSkyCurrent();
                return selected;
            }
            catch
            {
                selected?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds the frozen sky record from values stored at capture time rather than reading the
        /// live objects again; the RequireSkyCurrent calls around it prove those values still
        /// match.
        /// </summary>
        private void AppendCapturedSky(
            VoxelFrozenBiomeMaterialSelection result)
        {
            var terrain = (TerrainDefaultGenerator)_terrain;
            result.WithCapturedSky(new VoxelFrozenSkyInputs(
                _skyPolicy != null,
                _skyRockOrdinal,
                _skySurfaceOrdinal,
                _skyProfile?.MinHeight ?? 0,
                _skyProfile?.MaxHeight ?? 0,
                _skyProfile?.Spacing ?? 0,
                _skyProfile?.Radius ?? 0,
                _skyProfile?.Thickness ?? 0,
                _world.seed,
                _world.infinite,
                _world.center,
                _world.extents,
                terrain.maxHeight,
                terrain.groundOffset.y,
                _skyHash));
        }

        /// <summary>
        /// Cost of a selection with strata ore bands and sky: the strata-band cost plus the
        /// 384-byte sky record.
        /// </summary>
        internal long SelectedRetainedBytesWithStrataOreBandsAndSky(
            BiomeDefinition biome,
            out long cellSlots,
            out long dirtRowSlots,
            out long oreBandSlots)
        {
            RequireSkyCurrent();
            VoxelFrozenSkyInputs.RequireStorageModel();
            return checked(SelectedRetainedBytesWithStrataOreBands(
                biome,
                out cellSlots,
                out dirtRowSlots,
                out oreBandSlots) + 384L);
        }

        /// <summary>
        /// Same pattern as CopySelectedWithSky, but the base is the strata-band copy, and both the
        /// strata and sky digests are re-verified after the record is attached.
        /// </summary>
        internal VoxelFrozenBiomeMaterialSelection CopySelectedWithStrataOreBandsAndSky(
            BiomeDefinition biome,
            long paidBytes,
            long cellSlots,
            long dirtRowSlots,
            long oreBandSlots,
            ContentKey selectedBiomeKey)
        {
            if (paidBytes != SelectedRetainedBytesWithStrataOreBandsAndSky(
                    biome, out var expectedCells, out var expectedRows,
                    out var expectedBands) || cellSlots != expectedCells ||
                dirtRowSlots != expectedRows || oreBandSlots != expectedBands)
                Reject();
            VoxelFrozenBiomeMaterialSelection selected = null;
            try
            {
                // The inner call re-derives its own cost and checks it against paid minus 384, so
                // a wrong sky share also rejects there.
                selected = CopySelectedWithStrataOreBands(
                    biome,
                    checked(paidBytes - 384L),
                    cellSlots,
                    dirtRowSlots,
                    oreBandSlots,
                    selectedBiomeKey);
                AppendCapturedSky(selected);
                RequireStrataCurrent();
                RequireSkyCurrent();
                return selected;
            }
            catch
            {
                selected?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clears the bitset before dropping it and restores the ordinals to -1; Dispose calls it.
        /// </summary>
        private void ClearSky()
        {
            if (_skyReached != null)
            {
                Array.Clear(_skyReached, 0, _skyReached.Length);
                _skyReached = null;
            }
            _skyPolicy = null;
            _skyProfile = null;
            _skyRock = null;
            _skySurface = null;
            _skyHash = null;
            _skyRockOrdinal = _skySurfaceOrdinal = -1;
        }

        /// <summary>
        /// Reflected strata policy fields, each with its exact type checked once at first use; a
        /// mismatch throws from the type initializer.
        /// </summary>
        private static class StrataMetadata
        {
            internal static readonly FieldInfo Stone =
                StrataField("_stone", typeof(VoxelDefinition));
            internal static readonly FieldInfo Depth =
                StrataField("_soilDepth", typeof(int));
            internal static readonly FieldInfo Ores =
                StrataField(
                    "_ores",
                    typeof(IReadOnlyDictionary<VoxelDefinition, (int, int)>));
        }

        private static FieldInfo StrataField(string name, Type expected)
        {
            var field = typeof(VoxelPlay4StrataPolicy).GetField(
                name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null || field.FieldType != expected) Reject();
            return field;
        }

        /// <summary>
        /// Unlike the sky policy, a missing strata policy always rejects.
        /// </summary>
        private static VoxelPlay4StrataPolicy StrataPolicy(
            VoxelPlayTerrainGenerator terrain)
        {
            if (terrain == null ||
                terrain.GetType() !=
                    typeof(VoxelPlay4LayeredTerrainGenerator))
                Reject();
            var policy = ((VoxelPlay4LayeredTerrainGenerator)terrain).Strata;
            if (policy == null) Reject();
            return policy;
        }

        /// <summary>
        /// Requires the stored ore map to be exactly a Dictionary, not a subclass, so enumeration
        /// and TryGetValue behave as that class defines them.
        /// </summary>
        private static Dictionary<VoxelDefinition, (int, int)> StrataDictionary(
            VoxelPlay4StrataPolicy policy)
        {
            if (!(StrataMetadata.Ores.GetValue(policy) is
                    Dictionary<VoxelDefinition, (int, int)> ores) ||
                ores.GetType() !=
                    typeof(Dictionary<VoxelDefinition, (int, int)>))
            {
                Reject();
                return null;
            }
            return ores;
        }

        /// <summary>
        /// Strata budget: scratch plus 64 bytes per biome role, 32 per binding and 32 per ore. With
        /// 3 biomes, 10 bindings and 2 ores that is 65536 + 192 + 320 + 64 = 66112. CaptureCore
        /// passes the biome count as roles.
        /// </summary>
        private static long CountStrata(
            VoxelPlayTerrainGenerator terrain,
            VoxelPlay4StrataProfile expected,
            int roles,
            int bindings)
        {
            VoxelFrozenStrataInputs.RequireStorageModel();
            var ores = StrataDictionary(StrataPolicy(terrain));
            if (ores.Count > bindings ||
                expected.OreBands.Count != ores.Count ||
                roles > 256)
                Reject();
            return checked(ScratchBytes + 64L * roles + 32L * bindings +
                32L * ores.Count);
        }

        /// <summary>
        /// Reads the live strata policy, checks the stone, the soil depth and each ore band against
        /// the expected profile by content key, then stores the first strata digest and its hex
        /// form.
        /// </summary>
        private void CaptureStrata(VoxelPlay4StrataProfile expected)
        {
            _strataPolicy = StrataPolicy(_terrain);
            _strataOres = StrataDictionary(_strataPolicy);
            _strataStone = (VoxelDefinition)StrataMetadata.Stone.GetValue(_strataPolicy);
            _strataStoneOrdinal = Resolve(_strataStone);
            _strataSoilDepth = (int)StrataMetadata.Depth.GetValue(_strataPolicy);
            _strataOreCount = _strataOres.Count;
            if (_strataStoneOrdinal < 0 ||
                _keys[_strataStoneOrdinal].Key != expected.StoneKey ||
                _strataSoilDepth < 0 || _strataSoilDepth != expected.SoilDepth ||
                _strataOreCount > _keys.Length ||
                _strataOreCount != expected.OreBands.Count)
                Reject();
            foreach (var row in _strataOres)
            {
                var ordinal = Resolve(row.Key);
                // Each band is a (low, high) pair with 0 <= low <= high, and it must equal the
                // expected band for that ore's key.
                if (ordinal < 0 || row.Value.Item1 < 0 ||
                    row.Value.Item2 < row.Value.Item1 ||
                    !expected.OreBands.TryGetValue(
                        _keys[ordinal].Key, out var expectedBand) ||
                    row.Value.Item1 != expectedBand.Item1 ||
                    row.Value.Item2 != expectedBand.Item2)
                    Reject();
            }
            // The profile hash string must be 64 characters long; it is hashed as text into every
            // strata digest.
            _strataProfileHash = expected.ConfigHash.ToString();
            if (_strataProfileHash.Length != 64) Reject();
            _strataReached = new bool[_keys.Length];
            _strataDigest = ScanStrata();
            _strataHash = BitConverter.ToString(_strataDigest)
                .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when strata were not captured.
        /// </summary>
        internal string StrataInputsHash
        {
            get { CheckAlive(); return _strataHash; }
        }

        internal void RequireStrataCurrent()
        {
            CheckAlive();
            if (_strataReached == null) Reject();
            RequireCurrent();
        }

        /// <summary>
        /// Compares the new strata digest byte by byte with the stored one; a missing or
        /// different-length digest rejects.
        /// </summary>
        private void CheckStrataCurrentCore()
        {
            var next = ScanStrata();
            if (_strataDigest == null || next.Length != _strataDigest.Length)
                Reject();
            for (int i = 0; i < next.Length; i++)
                if (next[i] != _strataDigest[i]) Reject();
        }

        /// <summary>
        /// Checks that the policy, ore map, stone and soil depth are the same as at capture, marks
        /// the stone and the ores as reached, and then hashes the profile hash, ordinals, bands,
        /// biome presence and the fields of the reached definitions.
        /// </summary>
        private byte[] ScanStrata()
        {
            RequireNativeRegistry();
            if (!ReferenceEquals(StrataPolicy(_terrain), _strataPolicy) ||
                !ReferenceEquals(StrataDictionary(_strataPolicy), _strataOres) ||
                !ReferenceEquals(
                    StrataMetadata.Stone.GetValue(_strataPolicy),
                    _strataStone) ||
                (int)StrataMetadata.Depth.GetValue(_strataPolicy) !=
                    _strataSoilDepth ||
                _strataSoilDepth < 0 ||
                _strataOres.Count != _strataOreCount ||
                _strataOreCount > _keys.Length)
                Reject();
            if (Resolve(_strataStone) != _strataStoneOrdinal ||
                _strataStoneOrdinal < 0)
                Reject();
            Array.Clear(_strataReached, 0, _strataReached.Length);
            _strataReached[_strataStoneOrdinal] = true;
            foreach (var row in _strataOres)
            {
                var ordinal = Resolve(row.Key);
                // An ore that resolves to the stone's ordinal, or a band with low above high,
                // rejects.
                if (ordinal < 0 || ordinal == _strataStoneOrdinal ||
                    row.Value.Item1 < 0 || row.Value.Item2 < row.Value.Item1)
                    Reject();
                _strataReached[ordinal] = true;
            }

            using (var hash = new StreamHash(false))
            {
                hash.Text("IxdeZa.POST-native-Init.StrataInputs.v1");
                hash.Text(_strataProfileHash);
                hash.Int(_strataStoneOrdinal);
                hash.Int(_strataSoilDepth);
                hash.Int(_strataOreCount);
                int observedOres = 0;
                // Bands are hashed in key-ordinal order rather than dictionary order, so the
                // digest does not depend on how the dictionary enumerates.
                for (int i = 0; i < _keys.Length; i++)
                {
                    if (!_strataOres.TryGetValue(_keys[i].Definition, out var band))
                        continue;
                    hash.Int(i);
                    hash.Int(band.Item1);
                    hash.Int(band.Item2);
                    observedOres++;
                }
                if (observedOres != _strataOreCount) Reject();
                var biomes = _world.biomes;
                // At most 256 biomes, counting the default biome when it is present.
                if (biomes == null ||
                    biomes.LongLength + (_world.defaultBiome == null ? 0 : 1) > 256)
                    Reject();
                hash.Int(biomes.Length);
                // Runs once past the end: slot biomes.Length is the default biome, tagged 2 and
                // allowed to be null, while declared biomes are tagged 1 and must not be null.
                for (int b = 0; b <= biomes.Length; b++)
                {
                    var biome = b == biomes.Length ? _world.defaultBiome : biomes[b];
                    Live(biome);
                    if (b < biomes.Length && biome == null) Reject();
                    hash.Int(b < biomes.Length ? 1 : 2);
                    hash.Int(b);
                    hash.Int(biome != null ? 1 : 0);
                    if (biome != null) hash.Int(HasDirtAdditional(biome) ? 1 : 0);
                }
                hash.Int(_keys.Length);
                for (int i = 0; i < _keys.Length; i++)
                {
                    hash.Int(_strataReached[i] ? 1 : 0);
                    if (_strataReached[i]) ObserveStrataFields(hash, i);
                }
                RequireNativeRegistry();
                return hash.Finish();
            }
        }

        private void ObserveStrataFields(StreamHash hash, int index)
        {
            var definition = _keys[index].Definition;
            Live(definition);
            if (definition == null ||
                definition.GetType() != typeof(VoxelDefinition)) Reject();
            var local = definition.index;
            if (local != _keys[index].LocalIndex || local <= 2 ||
                local >= _nativeDefinitionCount ||
                local >= _nativeDefinitions.Length ||
                !ReferenceEquals(_nativeDefinitions[local], definition)) Reject();
            var render = (int)definition.renderType;
            if (render < 0 || render > 11) Reject();
            if (definition.microVoxels != null && definition.microVoxels.count != 0)
                Reject();
            hash.Int(render);
            hash.Int(definition.opaque);
            hash.Int(definition.height);
            var tint = definition.tintColor;
            hash.Int(tint.r);
            hash.Int(tint.g);
            hash.Int(tint.b);
            hash.Int(tint.a);
            hash.Int(definition.lightIntensity);
            hash.Int((int)definition.smoothGeometry);
            hash.Int(definition.placeOnWall ? 1 : 0);
        }

        /// <summary>
        /// True only when the biome has a non-empty additional dirt array.
        /// </summary>
        private static bool HasDirtAdditional(BiomeDefinition biome)
        {
            return biome.voxelDirtAdditional != null &&
                biome.voxelDirtAdditional.Length != 0;
        }

        /// <summary>
        /// The biome must be live and either the default biome or reference-equal to one of the
        /// declared biomes; null rejects.
        /// </summary>
        private void RequireStrataSelected(BiomeDefinition biome)
        {
            Live(biome);
            if (biome == null) Reject();
            var member = ReferenceEquals(biome, _world.defaultBiome);
            foreach (var declared in _world.biomes)
                if (ReferenceEquals(declared, biome)) member = true;
            if (!member) Reject();
        }

        /// <summary>
        /// Builds the frozen strata record from the capture-time values plus the selected biome's
        /// dirt flag.
        /// </summary>
        private VoxelFrozenStrataInputs CopyStrata(BiomeDefinition biome)
        {
            RequireStrataSelected(biome);
            return new VoxelFrozenStrataInputs(
                _strataStoneOrdinal,
                _strataSoilDepth,
                _strataOreCount,
                HasDirtAdditional(biome),
                _strataHash);
        }

        /// <summary>
        /// Adds 64 bytes plus 16 per ore band to the base selection cost; with 3 ores that is 112
        /// extra bytes. oreBandSlots equals the captured ore count.
        /// </summary>
        internal long SelectedRetainedBytesWithStrataOreBands(
            BiomeDefinition biome,
            out long cellSlots,
            out long dirtRowSlots,
            out long oreBandSlots)
        {
            RequireStrataCurrent();
            RequireStrataSelected(biome);
            VoxelFrozenStrataOreBand.RequireStorageModel();
            var baseBytes = SelectedRetainedBytes(
                biome,
                out cellSlots,
                out dirtRowSlots);
            oreBandSlots = _strataOreCount;
            if (oreBandSlots < 0 ||
                oreBandSlots > 65535L ||
                oreBandSlots > _keys.Length || _strataOres.Count != oreBandSlots)
                Reject();
            return checked(baseBytes + 64L +
                16L * oreBandSlots);
        }

        internal VoxelFrozenBiomeMaterialSelection CopySelectedWithStrataOreBands(
            BiomeDefinition biome,
            long paidBytes,
            long cellSlots,
            long dirtRowSlots,
            long oreBandSlots,
            ContentKey selectedBiomeKey)
        {
            RequireStrataCurrent();
            RequireStrataSelected(biome);
            VoxelFrozenStrataOreBand.RequireStorageModel();
            if (paidBytes != SelectedRetainedBytesWithStrataOreBands(
                    biome, out var expectedCells, out var expectedRows,
                    out var expectedBands) || cellSlots != expectedCells ||
                dirtRowSlots != expectedRows || oreBandSlots != expectedBands)
                Reject();
            // Removes the band share again to recover the base payment that CopySelected checks.
            var baseBytes = checked(paidBytes -
                64L - 16L * oreBandSlots);
            VoxelFrozenBiomeMaterialSelection selected = null;
            VoxelFrozenStrataOreBand[] bands = null;
            try
            {
                selected = CopySelected(
                    biome, baseBytes, cellSlots, dirtRowSlots, selectedBiomeKey);
                bands = new VoxelFrozenStrataOreBand[checked((int)oreBandSlots)];
                int observed = 0;
                // Bands are emitted in key-ordinal order, matching the order ScanStrata hashes
                // them.
                for (int i = 0; i < _keys.Length; i++)
                {
                    if (!_strataOres.TryGetValue(_keys[i].Definition, out var band))
                        continue;
                    if (observed >= bands.Length || i == _strataStoneOrdinal ||
                        band.Item1 < 0 || band.Item2 < band.Item1)
                        Reject();
                    bands[observed++] =
                        new VoxelFrozenStrataOreBand(i, band.Item1, band.Item2);
                }
                if (observed != bands.Length) Reject();
                // Once adopted, the array belongs to the selection; clearing the local keeps the
                // catch block from wiping it.
                selected.AdoptStrataOreBands(bands);
                bands = null;
                RequireStrataCurrent();
                return selected;
            }
            catch
            {
                // The nested finally clears the band array even if disposing the selection throws.
                try { selected?.Dispose(); }
                finally { if (bands != null) Array.Clear(bands, 0, bands.Length); }
                throw;
            }
        }

        /// <summary>
        /// Zeroes and drops the strata buffers; a null _strataReached afterwards reads as not
        /// enrolled.
        /// </summary>
        private void ClearStrata()
        {
            if (_strataReached != null)
            {
                Array.Clear(_strataReached, 0, _strataReached.Length);
                _strataReached = null;
            }
            if (_strataDigest != null)
            {
                Array.Clear(_strataDigest, 0, _strataDigest.Length);
                _strataDigest = null;
            }
            _strataPolicy = null;
            _strataOres = null;
            _strataStone = null;
            _strataHash = null;
            _strataProfileHash = null;
            _strataStoneOrdinal = 0;
            _strataSoilDepth = 0;
            _strataOreCount = 0;
        }

        /// <summary>
        /// Every mismatch or unavailable input throws this one exception type with a fixed message.
        /// </summary>
        private static void Reject()
        {
            throw new InvalidOperationException(
                "Native biome material observation is unavailable or changed.");
        }
        private static VoxelDefinition[] TopAt(BiomeDefinition biome)
        {
            return (VoxelDefinition[])Top.GetValue(biome);
        }
        private static VoxelDefinition[][] DirtAt(BiomeDefinition biome)
        {
            return (VoxelDefinition[][])Dirt.GetValue(biome);
        }
        /// <summary>
        /// Rejects a Unity object that is destroyed but still referenced, which the overloaded ==
        /// reports as null; a true null reference passes, and callers decide what null means.
        /// </summary>
        private static void Live(UnityEngine.Object value)
        {
            if ((object)value != null && value == null) Reject();
        }
        /// <summary>
        /// Accepts only the default generator and the layered generator, by exact type, and
        /// requires a finite minHeight, which ReadWaterOperands passes out.
        /// </summary>
        private static TerrainDefaultGenerator TerrainWaterContext(
            VoxelPlayTerrainGenerator generator)
        {
            if (generator == null ||
                (generator.GetType() != typeof(TerrainDefaultGenerator) &&
                 generator.GetType() != typeof(VoxelPlay4LayeredTerrainGenerator)) ||
                PaintShore == null || PaintShore.FieldType != typeof(bool)) Reject();
            var concrete = (TerrainDefaultGenerator)generator;
            if (float.IsNaN(concrete.minHeight) || float.IsInfinity(concrete.minHeight))
                Reject();
            return concrete;
        }

        /// <summary>
        /// Entry checks shared by construction and every rescan: an initialized environment, an
        /// initialized terrain generator, biome and definition arrays present, and a definition
        /// count inside the array.
        /// </summary>
        private static void Context(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content)
        {
            if (environment == null || !environment.initialized ||
                environment.world == null || bindings == null || content == null ||
                environment.world.terrainGenerator == null ||
                !environment.world.terrainGenerator.isInitialized ||
                environment.world.biomes == null ||
                environment.voxelDefinitions == null ||
                environment.voxelDefinitionsCount < 0 ||
                environment.voxelDefinitionsCount > environment.voxelDefinitions.Length)
                Reject();
            TerrainWaterContext(environment.world.terrainGenerator);
        }

        /// <summary>
        /// Validates biome and binding shapes and computes the sizes that construction reserves
        /// for, including the exact pin count ScanCore must produce.
        /// </summary>
        private static void Count(
            WorldDefinition world,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            out int biomes,
            out int arrays,
            out long keyBytes,
            out int pins)
        {
            Live(world.defaultBiome);
            biomes = checked(world.biomes.Length + (world.defaultBiome != null ? 1 : 0));
            if (biomes > 256 || bindings.VoxelBindings.Count > content.Count)
                Reject();
            arrays = 0;
            keyBytes = 0;
            // Matches ScanCore: 8 fixed pins plus one per declared biome and one per binding, then
            // 7 per present biome and one per dirt row. With 2 declared biomes, no default, 3
            // bindings and one biome with 1000 dirt rows, that is 8+2+3+14+1000 = 1027.
            pins = checked(8 + world.biomes.Length + bindings.VoxelBindings.Count);
            var terrain = TerrainWaterContext(world.terrainGenerator);
            Live(terrain.waterVoxel);
            Live(terrain.shoreVoxel);
            Live(terrain.bedrockVoxel);
            for (int b = 0; b < biomes; b++)
            {
                var biome = b < world.biomes.Length ? world.biomes[b] : world.defaultBiome;
                Live(biome);
                if (biome == null) Reject();
                Live(biome.voxelTop);
                Live(biome.voxelDirt);
                Live(biome.voxelLakeBed);
                Live(biome.voxelShore);
                Live(biome.voxelWater);
                pins = checked(pins + 7);
                var top = TopAt(biome);
                var dirt = DirtAt(biome);
                if (top != null)
                {
                    // A top array must hold 100 cells and a dirt array 1000 rows of 100 cells;
                    // null rows are allowed.
                    if (top.Length != 100) Reject();
                    arrays++;
                }
                if (dirt != null)
                {
                    if (dirt.Length != 1000) Reject();
                    arrays = checked(arrays + 1 + dirt.Length);
                    pins = checked(pins + dirt.Length);
                    for (int row = 0; row < dirt.Length; row++)
                        if (dirt[row] != null && dirt[row].Length != 100) Reject();
                }
            }
            for (int i = 0; i < bindings.VoxelBindings.Count; i++)
            {
                var binding = bindings.VoxelBindings[i];
                if (binding.Definition == null || !binding.Content.IsValid) Reject();
                var declaration = content.GetDeclaration(binding.Content);
                if (declaration.Kind != ContentKind.Voxel || !declaration.Key.IsValid)
                    Reject();
                // UTF-8 key sizes feed the retained budget; each key is limited to 512 bytes.
                var length = Encoding.UTF8.GetByteCount(declaration.Key.Value);
                if (length > 512) Reject();
                keyBytes = checked(keyBytes + length);
            }
            if (keyBytes > 512L * bindings.VoxelBindings.Count) Reject();
        }

        /// <summary>
        /// Captures only the base material snapshot, with no strata and no sky.
        /// </summary>
        internal static NativeRootBiomeMaterialInputs Capture(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            NativeStorageBudget budget)
        {
            return CaptureCore(environment, bindings, content, budget, null, false, null);
        }

        internal static NativeRootBiomeMaterialInputs CaptureWithStrata(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            NativeStorageBudget budget,
            VoxelPlay4StrataProfile expectedProfile)
        {
            // A strata capture needs an expected profile; the sky variants accept a null sky
            // profile, which means the terrain must have no sky policy.
            if (expectedProfile == null)
                throw new ArgumentNullException(nameof(expectedProfile));
            return CaptureCore(environment, bindings, content, budget, expectedProfile, false, null);
        }

        internal static NativeRootBiomeMaterialInputs CaptureWithSky(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            NativeStorageBudget budget,
            VoxelPlay4SkyIslandProfile expectedSky)
        {
            return CaptureCore(environment, bindings, content, budget, null, true, expectedSky);
        }

        internal static NativeRootBiomeMaterialInputs CaptureWithStrataAndSky(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            NativeStorageBudget budget,
            VoxelPlay4StrataProfile expectedStrata,
            VoxelPlay4SkyIslandProfile expectedSky)
        {
            if (expectedStrata == null)
                throw new ArgumentNullException(nameof(expectedStrata));
            return CaptureCore(environment, bindings, content, budget, expectedStrata, true, expectedSky);
        }

        /// <summary>
        /// Order matters. Scratch is reserved, the context is validated and counted, retained
        /// storage is reserved, the instance is built, keys are sorted and indexed, Scan fills the
        /// pins and digest, and then strata and sky are captured. Scratch is released only at the
        /// end.
        /// </summary>
        private static NativeRootBiomeMaterialInputs CaptureCore(
            VoxelPlayEnvironment environment,
            IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content,
            NativeStorageBudget budget,
            VoxelPlay4StrataProfile expectedProfile,
            bool captureSky = false,
            VoxelPlay4SkyIslandProfile expectedSky = null)
        {
            if (budget == null) throw new ArgumentNullException(nameof(budget));
            IDisposable scratch = null;
            IDisposable retained = null;
            NativeRootBiomeMaterialInputs result = null;
            try
            {
                scratch = budget.ReserveAuthorityProof(ScratchBytes);
                Context(environment, bindings, content);
                Count(environment.world, bindings, content,
                    out var biomes, out var arrays, out var keyBytes, out var pins);
                var bindingCount = bindings.VoxelBindings.Count;
                var extra = expectedProfile == null
                    ? 0L
                    : CountStrata(environment.world.terrainGenerator, expectedProfile, biomes, bindingCount);
                if (captureSky)
                    extra = checked(extra + SkyRetainedIncrement(bindingCount));
                // Example with 2 biomes, 3 arrays, 4 bindings, 40 key bytes and no extra: 16448 +
                // 2048 + 192 + 1120 + 160 = 19968 bytes.
                retained = budget.ReserveAuthorityProof(checked(16448L + 1024L * biomes +
                    64L * arrays + 280L * bindingCount + 4L * keyBytes + extra));
                result = new NativeRootBiomeMaterialInputs
                {
                    _environment = environment,
                    _world = environment.world,
                    _nativeDefinitions = environment.voxelDefinitions,
                    _nativeDefinitionCount = environment.voxelDefinitionsCount,
                    _terrain = environment.world.terrainGenerator,
                    _bindingOwner = bindings,
                    _sourceBindings = bindings.VoxelBindings,
                    _content = content,
                    _budget = budget,
                    _retained = retained,
                    _pinLimit = pins
                };
                // The reservation now belongs to the instance, so the catch block must not release
                // it a second time.
                retained = null;
                if (captureSky)
                {
                    // For sky captures the scratch moves into the instance, so a failure in the
                    // final verification is released through result.Dispose.
                    result._skyConstructionScratch = scratch;
                    scratch = null;
                }
                result._bindings = new VoxelPlay4Binding[bindingCount];
                result._keys = new KeyFact[bindingCount];
                result._resolver = new Dictionary<VoxelDefinition, int>(
                    bindingCount, DefinitionComparer.Instance);

                var seen = new HashSet<ContentHandle>();
                for (int i = 0; i < bindingCount; i++)
                {
                    var binding = bindings.VoxelBindings[i];
                    var key = content.GetDeclaration(binding.Content).Key;
                    // A content handle bound twice rejects.
                    if (!seen.Add(binding.Content)) Reject();
                    result._bindings[i] = binding;
                    result._keys[i] = new KeyFact
                    {
                        Key = key,
                        Bytes = Encoding.UTF8.GetBytes(key.Value),
                        Definition = binding.Definition,
                        LocalIndex = binding.Definition.index
                    };
                }
                // After an ordinal string sort, equal keys sit next to each other and the
                // neighbour comparison catches them; TryAdd catches one definition bound under two
                // keys.
                Array.Sort(result._keys,
                    (left, right) => StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value));
                for (int i = 0; i < bindingCount; i++)
                {
                    if ((i > 0 && result._keys[i - 1].Key == result._keys[i].Key) ||
                        !result._resolver.TryAdd(result._keys[i].Definition, i))
                        Reject();
                }
                var captured = new List<object>(pins);
                // The first scan runs in capture mode: it records pins in order and sets the
                // Reached flags that CopySelected uses.
                result._digest = result.Scan(captured);
                result._pins = captured.ToArray();
                result._hex = BitConverter.ToString(result._digest)
                    .Replace("-", "").ToLowerInvariant();
                if (expectedProfile != null) result.CaptureStrata(expectedProfile);
                if (captureSky)
                {
                    result.CaptureSky(expectedSky);
                    // Calls the core check directly because the construction scratch is still
                    // held, so no second scratch reservation is made.
                    result.RequireCurrentCore(null);
                    result._skyConstructionScratch.Dispose();
                    result._skyConstructionScratch = null;
                }
                else
                {
                    scratch.Dispose();
                    scratch = null;
                }
                return result;
            }
            catch (Exception original)
            {
                // On a sky capture, disposing the instance also releases the scratch it holds. If
                // that disposal throws, ConstructionFailure returns the instance to the caller for
                // another attempt.
                if (captureSky && result != null)
                {
                    try { result.Dispose(); }
                    catch (Exception cleanup)
                    {
                        throw new ConstructionFailure(original, cleanup, result);
                    }
                    throw;
                }
                // Nested finally blocks ensure that the instance, the scratch and the retained
                // reservation are each attempted even if an earlier disposal throws.
                try { result?.Dispose(); }
                finally
                {
                    try { scratch?.Dispose(); }
                    finally { retained?.Dispose(); }
                }
                throw;
            }
        }

        /// <summary>
        /// Only for instances without strata or sky. It reserves 128 KiB, hands the ticket to a
        /// PreparedValidation that reuses one hash object, and on failure disposes whichever of the
        /// two currently owns the ticket.
        /// </summary>
        internal IDisposable PrepareCurrentValidation()
        {
            CheckAlive();
            if (_strataReached != null || _skyCaptured)
                throw new InvalidOperationException(
                    "Prepared MATERIAL profile excludes strata/sky enrollment.");
            var ticket = _budget.ReserveAuthorityProof(131072L);
            PreparedValidation validation = null;
            try
            {
                validation = new PreparedValidation(this, ticket);
                ticket = null;
                validation.Initialize();
                return validation;
            }
            catch (Exception error)
            {
                var owner = (IDisposable)validation ?? ticket;
                try { owner?.Dispose(); }
                catch { throw new PreparedConstructionFailure(error, owner); }
                throw;
            }
        }

        internal string Digest
        {
            get { CheckAlive(); return _hex; }
        }

        /// <summary>
        /// Holds a scratch reservation for the length of the full rescan and releases it
        /// afterwards.
        /// </summary>
        internal void RequireCurrent()
        {
            CheckAlive();
            using (_budget.ReserveAuthorityProof(ScratchBytes))
                RequireCurrentCore(null);
        }

        /// <summary>
        /// Checks that the environment, world, terrain and binding list are the same objects, that
        /// the bindings still match at every index, recounts, rescans in verify mode, compares the
        /// digest, and then checks the strata and sky digests when they were captured.
        /// </summary>
        private void RequireCurrentCore(StreamHash prepared = null)
        {
            CheckAlive();
            Context(_environment, _bindingOwner, _content);
            if (!ReferenceEquals(_environment.world, _world) ||
                !ReferenceEquals(_world.terrainGenerator, _terrain) ||
                !ReferenceEquals(_bindingOwner.VoxelBindings, _sourceBindings) ||
                _sourceBindings.Count != _bindings.Length)
                Reject();
            for (int i = 0; i < _bindings.Length; i++)
            {
                var binding = _sourceBindings[i];
                if (binding.Definition == null ||
                    binding.Content != _bindings[i].Content ||
                    !ReferenceEquals(binding.Definition, _bindings[i].Definition))
                    Reject();
            }
            Count(_world, _bindingOwner, _content, out _, out _, out _, out _);
            // Verify mode: a null capture list makes Pin compare each reference with the recorded
            // one.
            var digest = ScanCore(null, prepared);
            for (int i = 0; i < digest.Length; i++)
                if (digest[i] != _digest[i]) Reject();
            if (_strataReached != null) CheckStrataCurrentCore();
            if (_skyCaptured) CheckSkyCurrentCore();
        }

        /// <summary>
        /// Cost of freezing one biome: scratch plus 4 bytes per cell, 64 per dirt row and 32 per
        /// key. With a top row, 1000 dirt rows of which 3 are non-null, and 5 keys: cells 400, rows
        /// 1000, giving 65536+1600+64000+160 = 131296.
        /// </summary>
        internal long SelectedRetainedBytes(
            BiomeDefinition biome,
            out long cellSlots,
            out long dirtRowSlots)
        {
            RequireCurrent();
            var top = TopAt(biome);
            var dirt = DirtAt(biome);
            long cells = top == null ? 0 : top.Length;
            if (top != null && top.Length != 100) Reject();
            if (dirt != null)
            {
                if (dirt.Length != 1000) Reject();
                foreach (var row in dirt)
                {
                    if (row == null) continue;
                    if (row.Length != 100) Reject();
                    cells = checked(cells + row.Length);
                }
            }
            cellSlots = cells;
            dirtRowSlots = dirt == null ? 0 : dirt.Length;
            return checked(ScratchBytes + 4L * cellSlots + 64L * dirtRowSlots +
                32L * _keys.Length);
        }

        /// <summary>
        /// Re-checks the payment, then resolves the biome's top and dirt cells to ordinals, freezes
        /// the fields of every reached definition and the terrain paint roles, and builds the
        /// selection. The environment is verified again before the result is returned.
        /// </summary>
        internal VoxelFrozenBiomeMaterialSelection CopySelected(
            BiomeDefinition biome,
            long paidBytes,
            long cellSlots,
            long dirtRowSlots,
            ContentKey selectedBiomeKey)
        {
            RequireCurrent();
            VoxelFrozenPrimitiveDefinition.RequireBindingStorageModel();
            if (_strataReached != null) RequireStrataSelected(biome);
            // 100100 cells is the maximum: 100 for the top row plus 1000 dirt rows of 100.
            if (cellSlots < 0 || cellSlots > 100100L ||
                (dirtRowSlots != 0 && dirtRowSlots != 1000) ||
                checked(ScratchBytes + 4L * cellSlots + 64L * dirtRowSlots +
                    32L * _keys.Length) != paidBytes)
                Reject();
            ContentKey[] keys = null;
            int[] top = null;
            int[][] dirt = null;
            VoxelFrozenPrimitiveDefinition[] definitions = null;
            VoxelFrozenBiomeMaterialSelection selected = null;
            try
            {
                keys = new ContentKey[_keys.Length];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = _keys[i].Key;
                definitions = new VoxelFrozenPrimitiveDefinition[_keys.Length];
                for (int i = 0; i < definitions.Length; i++)
                {
                    // Only definitions reached by the base, strata or sky scans are frozen; other
                    // entries stay null.
                    if (!_keys[i].Reached &&
                        !(_strataReached != null && _strataReached[i]) &&
                        !SkyReached(i))
                        continue;
                    var definition = _keys[i].Definition;
                    definitions[i] = new VoxelFrozenPrimitiveDefinition(
                        definition.renderType,
                        definition.opaque,
                        definition.height,
                        definition.tintColor,
                        definition.lightIntensity,
                        definition.smoothGeometry,
                        definition.placeOnWall,
                        definition.microVoxels == null || definition.microVoxels.isEmpty);
                }
                var sourceTop = TopAt(biome);
                var sourceDirt = DirtAt(biome);
                // Each copied row deducts 100 from the paid counts, which must end at exactly
                // zero, so the payment matches the data copied.
                var remainingCells = cellSlots;
                var remainingRows = dirtRowSlots;
                top = CopyRow(sourceTop, ref remainingCells);
                if (sourceDirt != null)
                {
                    if (sourceDirt.Length != 1000) Reject();
                    AdmitSlots(ref remainingRows, 1000);
                    dirt = new int[1000][];
                    for (int row = 0; row < dirt.Length; row++)
                        dirt[row] = CopyRow(sourceDirt[row], ref remainingCells);
                }
                if (remainingCells != 0 || remainingRows != 0) Reject();
                var terrain = TerrainWaterContext(_terrain);
                var roles = new VoxelFrozenTerrainPaintRoles(
                    Resolve(terrain.waterVoxel),
                    Resolve(terrain.shoreVoxel),
                    Resolve(terrain.bedrockVoxel),
                    (bool)PaintShore.GetValue(terrain));
                selected = new VoxelFrozenBiomeMaterialSelection(
                    keys,
                    top,
                    dirt,
                    Resolve(biome.voxelTop),
                    Resolve(biome.voxelDirt),
                    Resolve(biome.voxelLakeBed),
                    Resolve(biome.voxelShore),
                    Resolve(biome.voxelWater),
                    definitions,
                    selectedBiomeKey,
                    roles);
                if (_strataReached != null)
                    selected.WithCapturedStrata(CopyStrata(biome));
                // Ownership has moved into the selection, so the locals are cleared to keep the
                // catch block from wiping the arrays.
                keys = null;
                top = null;
                dirt = null;
                definitions = null;
                RequireCurrent();
                return selected;
            }
            catch
            {
                selected?.Dispose();
                if (definitions != null) Array.Clear(definitions, 0, definitions.Length);
                if (keys != null) Array.Clear(keys, 0, keys.Length);
                if (top != null) Array.Clear(top, 0, top.Length);
                if (dirt != null)
                {
                    foreach (var row in dirt)
                        if (row != null) Array.Clear(row, 0, row.Length);
                    Array.Clear(dirt, 0, dirt.Length);
                }
                throw;
            }
        }

        /// <summary>
        /// A null definition gives the default key, and a definition that is not bound rejects
        /// through Resolve.
        /// </summary>
        private ContentKey WaterKey(VoxelDefinition definition)
        {
            var ordinal = Resolve(definition);
            return ordinal >= 0 ? _keys[ordinal].Key : default(ContentKey);
        }

        /// <summary>
        /// A null biome, or a biome without its own water voxel, falls back to the terrain's water.
        /// The finally block verifies the environment again on both the success and the failure
        /// path.
        /// </summary>
        internal WaterOperands ReadWaterOperands(BiomeDefinition selectedBiomeOrNull)
        {
            RequireCurrent();
            WaterOperands operands;
            try
            {
                if (!ReferenceEquals(selectedBiomeOrNull, null))
                {
                    Live(selectedBiomeOrNull);
                    var member = ReferenceEquals(selectedBiomeOrNull, _world.defaultBiome);
                    foreach (var declared in _world.biomes)
                        if (ReferenceEquals(declared, selectedBiomeOrNull)) member = true;
                    if (!member) Reject();
                }
                var terrain = TerrainWaterContext(_terrain);
                var water = ReferenceEquals(selectedBiomeOrNull, null) ||
                    ReferenceEquals(selectedBiomeOrNull.voxelWater, null)
                        ? terrain.waterVoxel
                        : selectedBiomeOrNull.voxelWater;
                operands = new WaterOperands(
                    terrain.minHeight,
                    terrain.groundOffset,
                    _environment.waterLevel,
                    _environment.hasWater,
                    (bool)PaintShore.GetValue(terrain),
                    terrain.GetType() == typeof(VoxelPlay4LayeredTerrainGenerator),
                    WaterKey(terrain.waterVoxel),
                    WaterKey(water),
                    WaterKey(terrain.shoreVoxel),
                    WaterKey(terrain.bedrockVoxel));
            }
            finally
            {
                RequireCurrent();
            }
            return operands;
        }

        /// <summary>
        /// Returns -1 for null, rejects destroyed or unbound definitions, and otherwise returns the
        /// key ordinal.
        /// </summary>
        private int Resolve(VoxelDefinition definition)
        {
            Live(definition);
            if (definition == null) return -1;
            if (!_resolver.TryGetValue(definition, out var ordinal)) Reject();
            return ordinal;
        }

        /// <summary>
        /// Deducts the requested slots and rejects when fewer remain than requested.
        /// </summary>
        private static void AdmitSlots(ref long remaining, int requested)
        {
            if (remaining < 0 || requested < 0 || requested > remaining) Reject();
            remaining = checked(remaining - requested);
        }

        /// <summary>
        /// Null rows stay null and cost nothing; a present row costs 100 slots. A partially filled
        /// row is cleared if a cell fails to resolve.
        /// </summary>
        private int[] CopyRow(VoxelDefinition[] source, ref long remaining)
        {
            if (source == null) return null;
            if (source.Length != 100) Reject();
            AdmitSlots(ref remaining, 100);
            var row = new int[100];
            try
            {
                for (int i = 0; i < row.Length; i++)
                    row[i] = Resolve(source[i]);
                return row;
            }
            catch
            {
                Array.Clear(row, 0, row.Length);
                throw;
            }
        }

        private byte[] Scan(List<object> capture)
        {
            return ScanCore(capture, null);
        }

        /// <summary>
        /// Resets the Reached and Observed flags and hashes the key bytes, environment water
        /// settings, terrain roles and every biome's materials and rows, pinning objects as it
        /// goes. It then hashes the fields of each definition reached. A supplied prepared hash is
        /// reset and reused but not disposed.
        /// </summary>
        private byte[] ScanCore(List<object> capture, StreamHash prepared)
        {
            int pin = 0;
            RequireNativeRegistry();
            for (int i = 0; i < _keys.Length; i++)
            {
                _keys[i].Reached = false;
                _keys[i].Observed = false;
            }
            var biomes = _world.biomes;
            var fallback = _world.defaultBiome;
            Live(fallback);
            if (biomes == null || biomes.LongLength + (fallback != null ? 1 : 0) > 256)
                Reject();
            var hash = prepared ?? new StreamHash(false);
            try
            {
                if (prepared != null) hash.Reset();
                hash.Text("IxdeZa.POST-native-Init.BiomeMaterialDefinitionData.v3");
                hash.Int(_keys.Length);
                foreach (var key in _keys) hash.Bytes(key.Bytes);
                Pin(_world, capture, ref pin);
                Pin(_terrain, capture, ref pin);
                Pin(biomes, capture, ref pin);
                Pin(_nativeDefinitions, capture, ref pin);
                for (int i = 0; i < _keys.Length; i++)
                {
                    var definition = _keys[i].Definition;
                    Live(definition);
                    if (definition == null) Reject();
                    Pin(definition.microVoxels, capture, ref pin);
                }
                var terrain = TerrainWaterContext(_terrain);
                hash.Int(_environment.waterLevel);
                hash.Int(_environment.hasWater ? 1 : 0);
                hash.Int(BitConverter.SingleToInt32Bits(terrain.minHeight));
                hash.Int(terrain.groundOffset.x);
                hash.Int(terrain.groundOffset.y);
                hash.Int(terrain.groundOffset.z);
                hash.Int(terrain.waterLevel);
                hash.Int(terrain.addWater ? 1 : 0);
                hash.Int((bool)PaintShore.GetValue(terrain) ? 1 : 0);
                Pin(terrain.waterVoxel, capture, ref pin);
                Pin(terrain.shoreVoxel, capture, ref pin);
                Pin(terrain.bedrockVoxel, capture, ref pin);
                // Numeric tags (10–12 terrain, 3, 4, 7, 8, 9 biome roles, 5 top, 6 dirt) separate
                // the fields in the hashed stream; changing them changes every digest.
                hash.Int(10);
                Definition(hash, terrain.waterVoxel);
                hash.Int(11);
                Definition(hash, terrain.shoreVoxel);
                hash.Int(12);
                Definition(hash, terrain.bedrockVoxel);
                hash.Int(biomes.Length);
                for (int b = 0; b <= biomes.Length; b++)
                {
                    hash.Int(b < biomes.Length ? 1 : 2);
                    hash.Int(b);
                    var biome = b < biomes.Length ? biomes[b] : fallback;
                    Live(biome);
                    if (b < biomes.Length && biome == null) Reject();
                    Pin(biome, capture, ref pin);
                    hash.Int(biome != null ? 1 : 0);
                    if (biome == null) continue;
                    Pin(biome.voxelTop, capture, ref pin);
                    Pin(biome.voxelDirt, capture, ref pin);
                    Pin(biome.voxelLakeBed, capture, ref pin);
                    Pin(biome.voxelShore, capture, ref pin);
                    Pin(biome.voxelWater, capture, ref pin);
                    hash.Int(3);
                    Definition(hash, biome.voxelTop);
                    hash.Int(4);
                    Definition(hash, biome.voxelDirt);
                    hash.Int(7);
                    Definition(hash, biome.voxelLakeBed);
                    hash.Int(8);
                    Definition(hash, biome.voxelShore);
                    hash.Int(9);
                    Definition(hash, biome.voxelWater);
                    var top = TopAt(biome);
                    var dirt = DirtAt(biome);
                    hash.Int(5);
                    Row(hash, top, capture, ref pin);
                    if (dirt != null && dirt.Length != 1000) Reject();
                    hash.Int(6);
                    Pin(dirt, capture, ref pin);
                    hash.Int(dirt == null ? -1 : dirt.Length);
                    if (dirt != null)
                    {
                        for (int row = 0; row < dirt.Length; row++)
                        {
                            hash.Int(row);
                            Row(hash, dirt[row], capture, ref pin);
                        }
                    }
                }
                hash.Int(_keys.Length);
                for (int i = 0; i < _keys.Length; i++)
                {
                    hash.Int(_keys[i].Reached ? 1 : 0);
                    if (_keys[i].Reached) ObserveFields(hash, i);
                }
                RequireNativeRegistry();
                // A scan must produce exactly the counted pin total, and in verify mode exactly
                // the recorded one.
                if (pin != _pinLimit || (capture == null && pin != _pins.Length))
                    Reject();
                return hash.Finish();
            }
            finally
            {
                if (prepared == null) hash.Dispose();
            }
        }

        private void Row(StreamHash hash, VoxelDefinition[] row, List<object> capture, ref int pin)
        {
            if (row != null && row.Length != 100) Reject();
            Pin(row, capture, ref pin);
            hash.Int(row == null ? -1 : row.Length);
            if (row == null) return;
            for (int i = 0; i < row.Length; i++)
                Definition(hash, row[i]);
        }

        /// <summary>
        /// Writes -1 for null or the definition's ordinal, marking it reached for the field pass
        /// that follows.
        /// </summary>
        private void Definition(StreamHash hash, VoxelDefinition definition)
        {
            Live(definition);
            if (definition == null)
            {
                hash.Int(-1);
                return;
            }
            if (!_resolver.TryGetValue(definition, out var ordinal)) Reject();
            _keys[ordinal].Reached = true;
            hash.Int(ordinal);
        }

        /// <summary>
        /// The registry array must be the same object with the same count as at capture.
        /// </summary>
        private void RequireNativeRegistry()
        {
            var definitions = _environment.voxelDefinitions;
            var count = _environment.voxelDefinitionsCount;
            if (definitions != _nativeDefinitions || definitions == null ||
                count != _nativeDefinitionCount || count < 0 ||
                count > definitions.Length)
                Reject();
        }

        /// <summary>
        /// The Observed flag rejects a second field observation of the same ordinal within one
        /// scan. The native index must match the recorded one, lie above 2 and inside the registry,
        /// and point back to this same definition.
        /// </summary>
        private void ObserveFields(StreamHash hash, int index)
        {
            if (_keys[index].Observed) Reject();
            var definition = _keys[index].Definition;
            Live(definition);
            if (definition == null ||
                definition.GetType() != typeof(VoxelDefinition)) Reject();
            var local = definition.index;
            if (local != _keys[index].LocalIndex || local <= 2 ||
                local >= _nativeDefinitionCount ||
                local >= _nativeDefinitions.Length ||
                !ReferenceEquals(_nativeDefinitions[local], definition)) Reject();
            var render = (int)definition.renderType;
            if (render < 0 || render > 11) Reject();
            var micro = definition.microVoxels;
            if (micro != null && micro.count != 0) Reject();
            _keys[index].Observed = true;
            hash.Int(render);
            hash.Int(definition.opaque);
            hash.Int(definition.height);
            var tint = definition.tintColor;
            hash.Int(tint.r);
            hash.Int(tint.g);
            hash.Int(tint.b);
            hash.Int(tint.a);
            hash.Int(definition.lightIntensity);
            hash.Int((int)definition.smoothGeometry);
            hash.Int(definition.placeOnWall ? 1 : 0);
        }

        /// <summary>
        /// In capture mode it appends the value, up to _pinLimit. In verify mode it requires the
        /// reference recorded at the same position.
        /// </summary>
        private void Pin(object value, List<object> capture, ref int index)
        {
            if (index >= _pinLimit) Reject();
            if (capture != null)
            {
                if (capture.Count >= _pinLimit) Reject();
                capture.Add(value);
            }
            else if (index >= _pins.Length || !ReferenceEquals(value, _pins[index]))
            {
                Reject();
            }
            index++;
        }

        private void CheckAlive()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(
                "NativeRootBiomeMaterialInputs");
            if (_frame != Time.frameCount) Reject();
        }

        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId) Reject();
        }

        /// <summary>
        /// Must run on the owner thread, and a nested Dispose during cleanup rejects. A Dispose
        /// after a completed one only clears the fields again.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (_disposing) Reject();
            _disposing = true;
            _closed = true;
            try
            {
                ClearStrata();
                ClearSky();
                _environment = null;
                _world = null;
                _terrain = null;
                _nativeDefinitions = null;
                _nativeDefinitionCount = 0;
                _bindingOwner = null;
                _sourceBindings = null;
                _content = null;
                _budget = null;
                _bindings = null;
                _keys = null;
                _resolver = null;
                _pins = null;
                _digest = null;
                _hex = null;
                if (_skyConstructionScratch != null)
                {
                    _skyConstructionScratch.Dispose();
                    _skyConstructionScratch = null;
                }
                if (_retained != null)
                {
                    _retained.Dispose();
                    _retained = null;
                }
            }
            finally
            {
                _disposing = false;
            }
        }

        /// <summary>
        /// Water-related terrain values and material keys read by ReadWaterOperands at one point in
        /// time.
        /// </summary>
        internal readonly struct WaterOperands
        {
            public readonly float MinHeight;
            public readonly Vector3Int GroundOffset;
            public readonly int WaterLevel;
            public readonly bool HasWater;
            public readonly bool PaintShore;
            public readonly bool IsLayered;
            public readonly ContentKey TerrainWater;
            public readonly ContentKey EffectiveWater;
            public readonly ContentKey Shore;
            public readonly ContentKey Bedrock;
            internal WaterOperands(float min, Vector3Int offset, int water, bool hasWater,
                bool paint, bool layered, ContentKey terrainWater, ContentKey effective,
                ContentKey shore, ContentKey bedrock)
            {
                MinHeight = min; GroundOffset = offset; WaterLevel = water;
                HasWater = hasWater; PaintShore = paint; IsLayered = layered;
                TerrainWater = terrainWater; EffectiveWater = effective;
                Shore = shore; Bedrock = bedrock;
            }
        }
        /// <summary>
        /// Compares by reference and hashes by object identity, ignoring Unity's overloaded
        /// equality, so each distinct instance is its own key.
        /// </summary>
        private sealed class DefinitionComparer : IEqualityComparer<VoxelDefinition>
        {
            internal static readonly DefinitionComparer Instance =
                new DefinitionComparer();
            public bool Equals(VoxelDefinition a, VoxelDefinition b)
            {
                return ReferenceEquals(a, b);
            }
            public int GetHashCode(VoxelDefinition value)
            {
                return RuntimeHelpers.GetHashCode(value);
            }
        }
        /// <summary>
        /// Thrown when prepared-validation setup fails and disposing its owner also fails;
        /// CleanupOwner is still undisposed.
        /// </summary>
        internal sealed class PreparedConstructionFailure :
            InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;

            internal PreparedConstructionFailure(
                Exception error,
                IDisposable cleanup)
                : base(
                    "Prepared MATERIAL construction cleanup remains owned.",
                    error)
            {
                CleanupOwner = cleanup;
            }
        }

        /// <summary>
        /// Reuses one SHA256Managed-based stream hash for repeated rescans of its source and holds
        /// the 128 KiB ticket. The busy flag rejects a nested RequireCurrent or Dispose.
        /// </summary>
        internal sealed class PreparedValidation : IDisposable
        {
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            private NativeRootBiomeMaterialInputs _source;
            private StreamHash _hash;
            private IDisposable _ticket;
            private bool _closed;
            private bool _busy;

            internal PreparedValidation(
                NativeRootBiomeMaterialInputs source,
                IDisposable ticket)
            {
                _source = source;
                _ticket = ticket;
            }

            /// <summary>
            /// Refuses to run unless the editor version, platform, 64-bit process, core library
            /// module identity and SHA-256 class chain all equal fixed expected values. It then
            /// creates the reusable hash and performs a first verification.
            /// </summary>
            internal void Initialize()
            {
                if (UnityEngine.Application.unityVersion != "6000.6.4f1" ||
                    UnityEngine.Application.platform != RuntimePlatform.LinuxEditor ||
                    IntPtr.Size != 8 ||
                    typeof(object).Assembly.ManifestModule.ModuleVersionId !=
                        new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb") ||
                    typeof(SHA256Managed).BaseType != typeof(SHA256) ||
                    typeof(SHA256).BaseType != typeof(HashAlgorithm))
                    throw new NotSupportedException(
                        "Prepared MATERIAL hash runtime is not qualified.");
                _hash = new StreamHash(true);
                RequireCurrent();
            }

            internal void RequireCurrent()
            {
                RequireThread();
                if (_closed) throw new ObjectDisposedException(
                    "PreparedValidation");
                if (_busy) throw new InvalidOperationException(
                    "Prepared MATERIAL validation is busy.");
                _busy = true;
                try
                {
                    if (_source._strataReached != null || _source._skyCaptured)
                        throw new InvalidOperationException(
                            "Prepared MATERIAL profile excludes strata/sky enrollment.");
                    _source.RequireCurrentCore(_hash);
                }
                finally { _busy = false; }
            }

            private void RequireThread()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException(
                        "Prepared MATERIAL belongs to its owner thread.");
            }

            /// <summary>
            /// Marks the object closed and releases the hash and the ticket; any later
            /// RequireCurrent throws ObjectDisposedException.
            /// </summary>
            public void Dispose()
            {
                RequireThread();
                if (_busy) throw new InvalidOperationException(
                    "Prepared MATERIAL validation is busy.");
                _closed = true;
                _source = null;
                if (_hash != null) { _hash.Dispose(); _hash = null; }
                if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            }
        }
        /// <summary>
        /// One bound voxel per ordinal. Reached and Observed are reset at the start of every
        /// ScanCore.
        /// </summary>
        private struct KeyFact
        {
            internal ContentKey Key;
            internal byte[] Bytes;
            internal VoxelDefinition Definition;
            internal ushort LocalIndex;
            internal bool Reached;
            internal bool Observed;
        }
        /// <summary>
        /// Buffered SHA-256 encoder for the base and strata digests. Integers are little-endian,
        /// and text and bytes are length-prefixed. Reset allows one instance to be reused.
        /// </summary>
        private sealed class StreamHash : IDisposable
        {
            private readonly HashAlgorithm _hash;
            private readonly byte[] _buffer;
            private int _used;
            internal StreamHash(bool prepared = false)
            {
                _hash = prepared ? (HashAlgorithm)new SHA256Managed() : SHA256.Create();
                _buffer = new byte[4096];
            }
            internal void Reset()
            {
                _used = 0;
                _hash.Initialize();
            }
            internal void Int(int value)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (_used == _buffer.Length) Flush();
                    _buffer[_used++] = unchecked((byte)(value >> 8 * i));
                }
            }
            internal void Text(string value)
            {
                Bytes(Encoding.UTF8.GetBytes(value));
            }
            internal void Bytes(byte[] value)
            {
                Int(value.Length);
                foreach (var b in value)
                {
                    if (_used == _buffer.Length) Flush();
                    _buffer[_used++] = b;
                }
            }
            private void Flush()
            {
                if (_used > 0) _hash.TransformBlock(_buffer, 0, _used, _buffer, 0);
                _used = 0;
            }
            internal byte[] Finish()
            {
                Flush();
                _hash.TransformFinalBlock(_buffer, 0, 0);
                // Returns the raw 32-byte digest rather than hex.
                return _hash.Hash;
            }
            public void Dispose() { _hash.Dispose(); }
        }
        /// <summary>
        /// Used here only as the type argument that SkyWriter passes to RequireSupplementStorage.
        /// </summary>
        private struct SkyShaModel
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
    }
}
