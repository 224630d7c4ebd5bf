/*
 * Captures a snapshot of terrain-generation inputs and checks it against live generator state
 * before numeric paint data is installed into a terrain. The snapshot holds biome inputs and a
 * config hash for the initialized full 2D column, an optional native biome context, an optional
 * Caves mask image and an attachable parent height-cache image. Each of those parts is tied to the
 * thread that captured it and is closed separately. The usual order is
 * CaptureInitializedFullColumn, then AttachParentHeightImage, then ReadPaintInitializationContext
 * or RequireInitializedBeforePaintHistory, then InstallInitializedPaintNumericInputs.
 * CloseNativeBiomeContext closes the parent height-cache image as well.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Immutable source-derived inputs for the feature-uncached generic 2D column.
    /// </summary>
    public sealed partial class VoxelFrozenColumnInputs
    {
        /// <summary>
        /// Version tag for the column query built from this snapshot.
        /// </summary>
        public const string QueryVersion = "owned-native-column-v1";

        private readonly StepData[] _steps2D;
        private readonly Terrain3DStepData[] _steps3D;
        /// <summary>
        /// Captured scalar values keyed by the field they were read from; PaintScalar finds them by
        /// field name.
        /// </summary>
        private readonly KeyValuePair<FieldInfo, object>[] _scalars;
        private readonly BiomeInput[] _biomes;
        private readonly BiomeInput _defaultBiome;
        private readonly float[] _moisture;
        private readonly int _moistureSize;
        private readonly bool _tint;
        /// <summary>
        /// Snapshot kind; the initialized full-column constructor sets "post-init-full-column-2d",
        /// and the checks below compare against that literal text.
        /// </summary>
        private readonly string _kind;
        /// <summary>
        /// Caves image state, filled once by CaptureOwnedCavesImage and wiped by
        /// CloseCapturedCaves.
        /// </summary>
        private bool _hasCapturedCaves;
        private bool _capturedCavesClosed;
        private VoxelFrozenCavesInputs _capturedCavesInputs;
        private byte[] _capturedCavesIdentity;
        private VoxelFrozenCavesMask[] _capturedCavesOrder;
        private bool[][] _capturedCavesMasks;
        private string _capturedCavesHash;
        private readonly float _fullTransitionWidth;
        private readonly int? _fullInitialCursor;
        /// <summary>
        /// Native biome context state, copied by CaptureNativeBiomeContext. It is read only on the
        /// thread recorded in _nativeContextThread.
        /// </summary>
        private bool _nativeContextPresent;
        private bool _nativeContextEnabled;
        private bool _nativeContextClosed;
        private int _nativeContextWorldSeed;
        private int _nativeContextThread;
        private string _nativeContextSeedContextHash;
        private VoxelFrozenUndergroundZone[] _nativeContextEntries;
        /// <summary>
        /// Parent height-cache image and the thread that attached it. The reference is kept after
        /// closing, so a second attach still fails.
        /// </summary>
        private ParentHeightImage _parentHeightImage;
        private int _parentHeightThread;
        private readonly VoxelPostInit2DQueryCaches.Values _paintNumericCaches;
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Throws when any numeric installation is already registered for this terrain.
        /// </summary>
        internal static void RequireNoCapturedPaintSource(TerrainDefaultGenerator terrain)
        {
            PaintNumericInstallation ignored;
            if (PaintInstallations.TryGetValue(terrain, out ignored))
                throw new InvalidOperationException("A reconstructed child cannot provide fresh source lineage.");
        }

        /// <summary>
        /// Unlike the other Caves members, this property does not need a captured image, so callers
        /// can probe it before capturing. It still checks the thread and whether the image is
        /// closed.
        /// </summary>
        internal bool HasCapturedCaves { get { RequireCavesAccess(false); return _hasCapturedCaves; } }
        internal VoxelFrozenCavesInputs CapturedCavesInputs { get { RequireCavesAccess(true); return _capturedCavesInputs; } }
        internal string CavesInputsHash { get { RequireCavesAccess(true); return _capturedCavesHash; } }
        internal int CavesMaskCount { get { RequireCavesAccess(true); return _capturedCavesOrder.Length; } }
        internal int CavesUniqueMaskCount { get { RequireCavesAccess(true); return _capturedCavesMasks.Length; } }
        /// <summary>
        /// Returns the FIFO entry at the given position. The index is range-checked as unsigned, so
        /// a negative value also fails.
        /// </summary>
        internal VoxelFrozenCavesMask CavesMaskAt(int index)
        {
            RequireCavesAccess(true);
            if ((uint)index >= (uint)_capturedCavesOrder.Length) throw new ArgumentOutOfRangeException("index");
            return _capturedCavesOrder[index];
        }
        /// <summary>
        /// Reads one bit of a unique mask. aliasId picks the deduplicated mask, and bitIndex must
        /// be in 0..4095 because every mask holds 4096 entries.
        /// </summary>
        internal bool CavesMaskValueAt(int aliasId, int bitIndex)
        {
            RequireCavesAccess(true);
            if ((uint)aliasId >= (uint)_capturedCavesMasks.Length) throw new ArgumentOutOfRangeException("aliasId");
            if ((uint)bitIndex >= 4096u) throw new ArgumentOutOfRangeException("bitIndex");
            return _capturedCavesMasks[aliasId][bitIndex];
        }
        /// <summary>
        /// Checks run in order: capture thread, then closed, then captured only when requested. A
        /// wrong-thread call therefore fails before any other state is read.
        /// </summary>
        private void RequireCavesAccess(bool captured)
        {
            if (_capturedCavesThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Caves image belongs to its capture thread.");
            if (_capturedCavesClosed) throw new ObjectDisposedException("VoxelFrozenColumnInputs");
            if (captured && !_hasCapturedCaves) throw new InvalidOperationException("Captured Caves image required.");
        }
        /// <summary>
        /// Copies a Caves image from the supplied accessors into private arrays, then rehashes the
        /// copy and compares it to expectedHash. Any mismatch throws.
        /// </summary>
        internal void CaptureOwnedCavesImage(
            VoxelFrozenCavesInputs input, int count, int unique,
            Func<int, VoxelFrozenCavesMask> entry, Func<int, bool[]> mask, string expectedHash)
        {
            RequireCavesAccess(false);
            // RetainedBytes is called for its checks on count and unique before any state changes;
            // its return value is discarded.
            VoxelFrozenCavesImage.RetainedBytes(count, unique);
            if (_hasCapturedCaves) throw new InvalidOperationException("Caves image already captured.");
            // The flag is set before validation, so a capture that throws later still counts as
            // captured and cannot be retried.
            _hasCapturedCaves = true;
            if (input.ProfileIdentity != null)
            {
                // The strict encoder throws on invalid UTF-16 such as lone surrogates. The
                // identity is capped at 512 encoded bytes, and input is rebuilt from the decoded
                // copy so it holds only the privately stored text.
                var strict = new System.Text.UTF8Encoding(false, true);
                if (strict.GetByteCount(input.ProfileIdentity) > 512)
                    throw new InvalidOperationException("Caves identity encoding exceeds its bound.");
                _capturedCavesIdentity = strict.GetBytes(input.ProfileIdentity);
                input = input.WithIdentity(strict.GetString(_capturedCavesIdentity));
            }
            _capturedCavesInputs = input;
            _capturedCavesOrder = new VoxelFrozenCavesMask[count];
            _capturedCavesMasks = new bool[unique][];
            int expectedAlias = 0;
            // Every origin must be a multiple of 16 on each axis (40 & 15 = 8 fails, 32 passes).
            // Alias ids must first appear in ascending order: [0,0,1,0,2] passes, but [0,2] fails
            // because 2 exceeds the next expected alias, 1.
            for (int i = 0; i < count; i++)
            {
                var item = entry(i);
                if ((uint)item.AliasId >= (uint)unique || item.AliasId > expectedAlias ||
                    (item.Origin.x & 15) != 0 || (item.Origin.y & 15) != 0 || (item.Origin.z & 15) != 0)
                    throw new InvalidOperationException("Malformed Caves FIFO alias/origin.");
                if (item.AliasId == expectedAlias) expectedAlias++;
                // Quadratic scan that rejects two entries with the same origin.
                for (int previous = 0; previous < i; previous++)
                    if (_capturedCavesOrder[previous].Origin == item.Origin)
                        throw new InvalidOperationException("Duplicate Caves FIFO origin.");
                _capturedCavesOrder[i] = item;
            }
            // Every alias from 0 to unique-1 must be referenced by at least one entry.
            if (expectedAlias != unique) throw new InvalidOperationException("Incomplete Caves alias inventory.");
            for (int i = 0; i < unique; i++)
            {
                var source = mask(i);
                if (source == null || source.Length != 4096) throw new InvalidOperationException("Malformed Caves mask.");
                // Each mask is copied, so later edits to the caller's arrays cannot change the
                // captured image.
                _capturedCavesMasks[i] = new bool[4096];
                Array.Copy(source, _capturedCavesMasks[i], 4096);
            }
            _capturedCavesHash = VoxelFrozenCavesImage.Hash(_capturedCavesInputs, count, unique,
                i => _capturedCavesOrder[i], (a, b) => _capturedCavesMasks[a][b]);
            if (_capturedCavesHash != expectedHash)
                throw new InvalidOperationException("Private Caves image differs from the captured source hash.");
        }
        /// <summary>
        /// Recomputes the hash over the private copy and compares it to the hash recorded at
        /// capture.
        /// </summary>
        internal void RequireCapturedCavesImageCurrent()
        {
            RequireCavesAccess(true);
            if (VoxelFrozenCavesImage.Hash(_capturedCavesInputs, _capturedCavesOrder.Length, _capturedCavesMasks.Length,
                    i => _capturedCavesOrder[i], (a, b) => _capturedCavesMasks[a][b]) != _capturedCavesHash)
                throw new InvalidOperationException("Captured Caves image changed.");
        }
        /// <summary>
        /// Works even when nothing was captured, and can be called again, because every array is
        /// null-checked. Nested masks, the order and the identity bytes are zeroed before their
        /// references are dropped.
        /// </summary>
        internal void CloseCapturedCaves()
        {
            if (_capturedCavesThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Caves close belongs to its capture thread.");
            // Closed is set first, so every later RequireCavesAccess call fails, including reads
            // of HasCapturedCaves.
            _capturedCavesClosed = true;
            if (_capturedCavesMasks != null)
            {
                foreach (var mask in _capturedCavesMasks)
                    if (mask != null) Array.Clear(mask, 0, mask.Length);
                Array.Clear(_capturedCavesMasks, 0, _capturedCavesMasks.Length);
                _capturedCavesMasks = null;
            }
            if (_capturedCavesOrder != null) { Array.Clear(_capturedCavesOrder, 0, _capturedCavesOrder.Length); _capturedCavesOrder = null; }
            if (_capturedCavesIdentity != null) { Array.Clear(_capturedCavesIdentity, 0, _capturedCavesIdentity.Length); _capturedCavesIdentity = null; }
            _capturedCavesInputs = default(VoxelFrozenCavesInputs);
            _capturedCavesHash = null;
        }
        internal int? FullInitialCursor { get { return _fullInitialCursor; } }
        /// <summary>
        /// Overload for callers without a native biome context. It passes a default context, which
        /// CaptureNativeBiomeContext treats as absent as long as IsPresent is false for it.
        /// </summary>
        internal static VoxelFrozenColumnInputs CaptureInitializedFullColumn(
            TerrainDefaultGenerator source, WorldDefinition world, bool tint, float transitionWidth,
            int? initialCursor, System.Collections.Generic.IReadOnlyDictionary<BiomeDefinition, ContentKey> keys,
            string numericDigest)
        {
            return CaptureInitializedFullColumn(source, world, tint, transitionWidth, initialCursor, keys, numericDigest,
                default(VoxelFrozenNativeBiomeContext));
        }
        internal static VoxelFrozenColumnInputs CaptureInitializedFullColumn(
            TerrainDefaultGenerator source, WorldDefinition world, bool tint, float transitionWidth,
            int? initialCursor, System.Collections.Generic.IReadOnlyDictionary<BiomeDefinition, ContentKey> keys,
            string numericDigest, VoxelFrozenNativeBiomeContext nativeContext)
        {
            // The native context is validated against the biome inputs built by the constructor,
            // so it must be captured after construction.
            var result = new VoxelFrozenColumnInputs(source, world, tint, transitionWidth, initialCursor, keys, numericDigest);
            result.CaptureNativeBiomeContext(nativeContext);
            return result;
        }
        private VoxelFrozenColumnInputs(
            TerrainDefaultGenerator source, WorldDefinition world, bool tint, float width,
            int? cursor, System.Collections.Generic.IReadOnlyDictionary<BiomeDefinition, ContentKey> keys, string numericDigest)
            : this(source, numericDigest)
        {
            // Tint and cursor are exclusive: with tint on the cursor must be absent, and with tint
            // off it must be present.
            if (world == null || keys == null || world.biomes == null || float.IsNaN(width) || float.IsInfinity(width) ||
                (tint ? cursor.HasValue : !cursor.HasValue))
                throw new InvalidOperationException("Malformed initialized full-column context.");
            // The cursor must leave room for 65536 steps per biome. With 3 biomes that is 196608,
            // so the cursor may be at most 2147287039.
            if (cursor.HasValue && (cursor.Value < 0 || (long)cursor.Value + 65536L * world.biomes.Length > int.MaxValue))
                    throw new InvalidOperationException("Native biome history cannot execute the bounded query lifetime.");
            _tint = tint; _fullTransitionWidth = width; _fullInitialCursor = cursor; _kind = "post-init-full-column-2d";
            var byReference = new System.Collections.Generic.Dictionary<BiomeDefinition, BiomeInput>();
            var byKey = new System.Collections.Generic.Dictionary<ContentKey, BiomeDefinition>();
            // Builds one BiomeInput per distinct biome reference, so a biome placed in several
            // slots shares one input. Two different biome objects that produce the same stable key
            // throw.
            Func<BiomeDefinition, BiomeInput> item = biome =>
            {
                if (biome == null) return null;
                BiomeInput existing; if (byReference.TryGetValue(biome, out existing)) return existing;
                var keyed = new BiomeInput(biome, keys); BiomeDefinition owner;
                if (byKey.TryGetValue(keyed.Key, out owner) && !ReferenceEquals(owner, biome))
                    throw new InvalidOperationException("Different runtime biomes share one stable key.");
                byReference.Add(biome, keyed); byKey.Add(keyed.Key, biome); return keyed;
            };
            _biomes = new BiomeInput[world.biomes.Length];
            for (int i = 0; i < _biomes.Length; i++)
                _biomes[i] = item(world.biomes[i]) ?? throw new InvalidOperationException("Null runtime biome slot.");
            _defaultBiome = item(world.defaultBiome);
            // ConfigHash is computed over a fixed text layout: header, numeric digest,
            // cache-policy line, tint, width, cursor or "absent", biome count, each biome, then
            // the default biome. Changing any part or its order changes the hash.
            var h = new System.Text.StringBuilder("IxdeZa.POST-native-Init.FullColumnQueryContext.v1\n");
            h.Append(numericDigest).Append('\n')
             .Append("ordered-uncached16x16:fresh256:maximum256:cache-hit-no-history\n");
            h.Append(tint ? "tint:1\n" : "tint:0\n"); WriteValue(h, width);
            h.Append(cursor == null ? "absent" : cursor.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            h.Append(_biomes.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var biome in _biomes) WriteBiome(h, biome); h.Append("default\n"); WriteBiome(h, _defaultBiome);
            ConfigHash = VoxelNativeTreeGeometryManifest.Hash(h.ToString());
        }
        /// <summary>
        /// Only a full-column snapshot can create this query. The environment made by CreateQuery
        /// has its transition width replaced with the captured one.
        /// </summary>
        internal VoxelPlayTerrainGenerator CreateInitializedFullColumnQuery(
            System.Collections.Generic.List<UnityEngine.Object> owned,
            out System.Collections.Generic.Dictionary<VoxelPlay.BiomeDefinition, ContentKey> keys)
        {
            if (_kind != "post-init-full-column-2d") throw new InvalidOperationException("Initialized full-column snapshot required.");
            VoxelPlayEnvironment environment;
            var query = CreateQuery(owned, out environment, out keys);
            environment.biomeTransitionWidth = _fullTransitionWidth;
            return query;
        }
        /// <summary>
        /// Estimates memory kept alive by a full-column query. Biomes (including a non-null
        /// default) cost 2048 bytes each and zones 512 each, plus a fixed 9 MiB. For 2 biomes, a
        /// default, and 3+4+5 zones: 6144 + 6144 + 9437184 bytes, plus
        /// Initialized2DQueryRetainedBytes.
        /// </summary>
        internal static long InitializedFullColumnRetainedBytes(TerrainDefaultGenerator terrain, WorldDefinition world)
        {
            long biomes = world.biomes.Length + (world.defaultBiome == null ? 0 : 1), zones = 0;
            foreach (var b in world.biomes) zones = checked(zones + b.zones.Length);
            if (world.defaultBiome != null) zones = checked(zones + world.defaultBiome.zones.Length);
            return checked(Initialized2DQueryRetainedBytes(terrain) + 2048L * biomes + 512L * zones + 8L * 1024L * 1024L + 1024L * 1024L);
        }

        /// <summary>
        /// Caps the size of T plus two underground-zone entries at 128 bytes.
        /// </summary>
        internal static void RequireNativeBiomeEntryStorage<T>() where T : struct
        {
            if (UnsafeUtility.SizeOf<T>() + 2 * UnsafeUtility.SizeOf<VoxelFrozenUndergroundZone>() > 128)
                throw new InvalidOperationException("Native biome context entries exceed their admitted storage model.");
        }

        private static bool NativeFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// The thread id is recorded even when the context is absent. An absent context leaves
        /// _nativeContextPresent false, so RequireNativeBiomeContextOpen rejects every later use.
        /// </summary>
        private void CaptureNativeBiomeContext(VoxelFrozenNativeBiomeContext context)
        {
            _nativeContextThread = Thread.CurrentThread.ManagedThreadId;
            if (!context.IsPresent) return;
            if (_biomes.Length < 1 || _biomes.Length > 256 || context.Count > 4096 ||
                string.IsNullOrEmpty(context.SeedContextHash))
                throw new InvalidOperationException("Bounded native biome context required.");
            // With tint off the constructor guarantees a cursor, so .Value is safe here. The bound
            // is the same cursor lifetime rule checked at construction.
            if (!_tint && (long)_fullInitialCursor.Value + 65536L * _biomes.Length > int.MaxValue)
                throw new InvalidOperationException("Native biome cursor exceeds its bounded context lifetime.");
            long zones = 0;
            // The loop runs one step past the biome array to include the default biome. A null
            // default is skipped.
            for (int i = 0; i <= _biomes.Length; i++)
            {
                var input = i == _biomes.Length ? _defaultBiome : _biomes[i]; if (input == null) continue;
                zones = checked(zones + input.Zones.Length);
                // Zones must already have their biome reference cleared and every range bound
                // finite. Together all zones are limited to 4096.
                foreach (var zone in input.Zones)
                    if (!ReferenceEquals(zone.biome, null) || !NativeFinite(zone.altitudeMin) || !NativeFinite(zone.altitudeMax) ||
                        !NativeFinite(zone.moistureMin) || !NativeFinite(zone.moistureMax) ||
                        !NativeFinite(zone.temperatureMin) || !NativeFinite(zone.temperatureMax))
                        throw new InvalidOperationException("Sanitized finite biome zones required.");
            }
            if (zones > 4096) throw new InvalidOperationException("Native biome zones exceed the bounded context.");
            // Every entry is validated before any state is stored, so a bad entry leaves the
            // context absent. Entries are then copied into a private array.
            for (int i = 0; i < context.Count; i++) ValidateNativeEntry(context.EntryAt(i));
            _nativeContextPresent = true;
            _nativeContextEnabled = context.Enabled;
            _nativeContextWorldSeed = context.WorldSeed;
            _nativeContextSeedContextHash = context.SeedContextHash;
            _nativeContextEntries = new VoxelFrozenUndergroundZone[context.Count];
            for (int i = 0; i < context.Count; i++) _nativeContextEntries[i] = context.EntryAt(i);
        }
        /// <summary>
        /// BiomeIndex must point into the biome slots; the default biome has no index here.
        /// </summary>
        private void ValidateNativeEntry(VoxelFrozenUndergroundZone entry)
        {
            if (!NativeFinite(entry.YMin) || !NativeFinite(entry.YMax) || !NativeFinite(entry.MoistureMin) ||
                !NativeFinite(entry.MoistureMax) || entry.BiomeIndex < 0 || entry.BiomeIndex >= _biomes.Length)
                throw new InvalidOperationException("Malformed effective native biome entry.");
        }
        /// <summary>
        /// Requires the capture thread, a present and unclosed context, and a full-column snapshot.
        /// </summary>
        private void RequireNativeBiomeContextOpen()
        {
            if (Thread.CurrentThread.ManagedThreadId != _nativeContextThread ||
                !_nativeContextPresent || _nativeContextClosed ||
                _kind != "post-init-full-column-2d")
                throw new InvalidOperationException("Open native biome context on its capture thread required.");
        }
        internal void CloseNativeBiomeContext()
        {
            if (Thread.CurrentThread.ManagedThreadId != _nativeContextThread)
                throw new InvalidOperationException("Native biome context close belongs to its capture thread.");
            // The parent height-cache image is cleared before the context closes.
            // RequireParentHeightImage also needs an open context, so the image cannot be used
            // after this call.
            CloseCapturedParentHeightCache();
            _nativeContextClosed = true;
            if (_nativeContextEntries != null)
            {
                Array.Clear(_nativeContextEntries, 0, _nativeContextEntries.Length);
                _nativeContextEntries = null;
            }
        }
        /// <summary>
        /// Builds the paint initialization context from captured scalars after checking that seed,
        /// max height and ground-offset Y match the sky inputs.
        /// </summary>
        internal VoxelFrozenPaintInitializationContext ReadPaintInitializationContext(VoxelFrozenSkyInputs sky)
        {
            RequireNativeBiomeContextOpen();
            RequireParentHeightImage();
            float minHeight = PaintScalar<float>("minHeight");
            float maxHeight = PaintScalar<float>("maxHeight");
            var offset = PaintScalar<UnityEngine.Vector3Int>("groundOffset");
            if (sky.Seed != _nativeContextWorldSeed ||
                BitConverter.SingleToInt32Bits(maxHeight) != BitConverter.SingleToInt32Bits(sky.MaxHeightBranch) ||
                offset.y != sky.GroundOffsetY)
                throw new InvalidOperationException("Captured paint initialization contexts disagree.");
            return new VoxelFrozenPaintInitializationContext(sky, PaintScalar<int>("waterLevel"),
                PaintScalar<bool>("addWater"), offset, minHeight, maxHeight);
        }
        /// <summary>
        /// Registers a new installation for the target, reserves budget, stages data from this
        /// snapshot, checks the environment again, then applies it. One terrain can hold only one
        /// installation.
        /// </summary>
        internal VoxelFrozenColumnInputs.PaintNumericInstallation InstallInitializedPaintNumericInputs(
            TerrainDefaultGenerator target, NativeStorageBudget budget)
        {
            if (budget == null) throw new ArgumentNullException("budget");
            var environment = RequirePaintNumericTarget(target);
            PaintNumericInstallation existing;
            if (PaintInstallations.TryGetValue(target, out existing))
                throw new InvalidOperationException("A numeric installation already owns this terrain.");
            long hostFloats = _moisture == null ? 0L : _moisture.Length;
            foreach (var step in _steps2D)
                hostFloats = checked(hostFloats + (step.noiseValues == null ? 0 : step.noiseValues.Length));
            // The reservation is 256 KiB fixed, 4096 bytes per 2D step, and 8 bytes per host
            // float. With 65536 moisture floats and two steps of 4096 noise values: 270336 +
            // 589824 = 860160 bytes.
            long required = checked(128L * 1024L + 128L * 1024L + 4096L * (long)_steps2D.Length + 8L * hostFloats);
            var installation = new PaintNumericInstallation(target, environment, budget);
            // The installation is registered before the try block, so failure handling below works
            // on an installation that is already recorded.
            PaintInstallations.Add(target, installation);
            try
            {
                installation.Retain(budget.ReserveAuthorityProof(required));
                installation.Stage(this);
                // Staging can run arbitrary code, so the target is validated again and must still
                // resolve to the same environment object.
                if (!ReferenceEquals(RequirePaintNumericTarget(target), environment))
                    throw new InvalidOperationException("Native paint environment changed during staging.");
                installation.Apply(this);
                return installation;
            }
            catch (Exception ex)
            {
                // If the installation may still reference copies, it is handed to the caller
                // inside PaintNumericConstructionFailure rather than released here. Otherwise it
                // is released and the original exception is rethrown; if release also fails, both
                // errors are wrapped.
                if (installation.MayReferenceCopies)
                    throw new PaintNumericConstructionFailure(ex, installation);
                try { installation.Release(null); }
                catch (Exception cleanup)
                {
                    throw new PaintNumericConstructionFailure(
                        new AggregateException(ex, cleanup), installation);
                }
                throw;
            }
        }
        /// <summary>
        /// Accepts height-moisture or full-column snapshots that hold 2D steps, checks the target
        /// is pristine, and checks that captured water settings match the target and its
        /// environment.
        /// </summary>
        private VoxelPlayEnvironment RequirePaintNumericTarget(TerrainDefaultGenerator target)
        {
            if ((_kind != "post-init-height-moisture-2d" && _kind != "post-init-full-column-2d") || _steps2D == null)
                throw new InvalidOperationException("Initialized captured 2D numeric inputs required.");
            if (_parentHeightImage != null) RequireParentHeightImage();
            var environment = RequirePristinePaintTarget(target);
            int water = PaintScalar<int>("waterLevel");
            bool add = PaintScalar<bool>("addWater");
            var offset = PaintScalar<UnityEngine.Vector3Int>("groundOffset");
            // Effective water level is waterLevel plus groundOffset.y when water is added, for
            // example 10 + (-3) = 7 with hasWater true. Otherwise it is the -1000000 sentinel with
            // hasWater false. Long arithmetic keeps the sum from overflowing before the int range
            // check.
            long level = add ? (long)water + offset.y : -1000000L;
            if (water != target.waterLevel || add != target.addWater || offset.y != target.groundOffset.y ||
                level < int.MinValue || level > int.MaxValue ||
                (long)environment.waterLevel != level || environment.hasWater != (level > -1000000L))
                    throw new InvalidOperationException("Captured numeric water context differs from the initialized target.");
            return environment;
        }
        private static VoxelPlayEnvironment RequirePristinePaintTarget(TerrainDefaultGenerator target)
        {
            // ReferenceEquals checks for a real null before any reflection read. The later target
            // == null goes through the type's own equality operator.
            if (ReferenceEquals(target, null)) throw new InvalidOperationException("Owned native paint target required.");
            var environment = PaintEnvironment.GetValue(target) as VoxelPlayEnvironment;
            // The environment's recorded main thread must be the current thread.
            if (ReferenceEquals(environment, null) || !ReferenceEquals(PaintMainThread.GetValue(environment), Thread.CurrentThread))
                    throw new InvalidOperationException("Numeric installation requires the initialized native main thread.");
            // Subclasses are rejected; only the exact Default or Layered generator types pass.
            if (target == null || (target.GetType() != typeof(TerrainDefaultGenerator) &&
                target.GetType() != typeof(VoxelPlay4LayeredTerrainGenerator)))
                throw new InvalidOperationException("Exact native Default or Layered paint target required.");
            var world = PaintWorld.GetValue(target) as WorldDefinition;
            // The target must be fully initialized and owned, with its environment as the active
            // instance, disabled and single-threaded. Tree, vegetation, ore and detail generation
            // must be off. Queues, ring indices, pending writes, refresh sets, generation counter
            // and height-map cache must all be empty or zero.
            if (environment == null || world == null || !target.isInitialized || !environment.initialized ||
                !ReferenceEquals(environment.world, world) ||
                !ReferenceEquals(world.terrainGenerator, target) ||
                !ReferenceEquals(VoxelPlayEnvironment.instance, environment) || environment.enabled ||
                environment.multiThreadGeneration ||
                !VoxelPlay4RuntimeWorldOwnership.Owns(world, environment) ||
                !VoxelPlay4RuntimeWorldOwnership.Owns(world, target) ||
                environment.enableTrees || environment.enableVegetation ||
                environment.enableOres || environment.enableDetailGenerators ||
                environment.treesInCreationQueueCount != 0 ||
                environment.vegetationInCreationQueueCount != 0 ||
                (int)PaintTreeFirst.GetValue(environment) != (int)PaintTreeLast.GetValue(environment) ||
                (int)PaintVegetationFirst.GetValue(environment) != (int)PaintVegetationLast.GetValue(environment) ||
                (int)PaintDeferredVegetation.GetValue(environment) != 0 ||
                ((System.Collections.IDictionary)PaintPendingWrites.GetValue(environment))?.Count > 0 ||
                ((System.Collections.Generic.HashSet<VoxelChunk>)PaintTreeRefresh.GetValue(environment))?.Count > 0 ||
                ((System.Collections.Generic.HashSet<VoxelChunk>)PaintVegetationRefresh.GetValue(environment))?.Count > 0 ||
                (int)PaintGeneration.GetValue(target) != 0 ||
                environment.heightMapCacheCount != 0)
                    throw new InvalidOperationException(
                        "Numeric installation requires a pristine initialized owned synchronous paint world.");
            return environment;
        }
        /// <summary>
        /// Linear search by field name. The first entry whose name matches and whose boxed value is
        /// a T wins. An entry of another type is treated as missing.
        /// </summary>
        private T PaintScalar<T>(string name)
        {
            foreach (var entry in _scalars)
                if (entry.Key.Name == name && entry.Value is T) return (T)entry.Value;
            throw new InvalidOperationException("Captured numeric water scalar unavailable: " + name);
        }
        /// <summary>
        /// True only while an attached image has not reported Closed.
        /// </summary>
        internal bool HasCapturedParentHeightCache { get { return _parentHeightImage != null && !_parentHeightImage.Closed; } }
        /// <summary>
        /// Checks that nothing that feeds the copied parent height image has changed since the
        /// copy. This covers tinting, transition width, terrain generation, every biome role's
        /// generation, and (with tint off) the static biome history cursor.
        /// </summary>
        internal void RequireInitializedBeforePaintHistory(
            TerrainDefaultGenerator terrain, VoxelPlayEnvironment environment)
        {
            var image = RequireParentHeightImage();
            var world = environment == null ? null : environment.world;
            if (terrain == null || world == null || world.biomes == null || image.Roles == null ||
                image.Roles.Length != world.biomes.Length + 1 ||
                _tint != environment.enableBiomeTinting ||
                BitConverter.SingleToInt32Bits(_fullTransitionWidth) != BitConverter.SingleToInt32Bits(environment.biomeTransitionWidth) ||
                (int)PaintGeneration.GetValue(terrain) != image.Generation || image.Generation < 0 ||
                image.Generation + 1L >= int.MaxValue ||
                (!_tint && (!_fullInitialCursor.HasValue ||
                    _fullInitialCursor.Value != (int)BiomeHistoryCursor.GetValue(null))))
                throw new InvalidOperationException("Before-paint source generation or biome history changed after copy.");
            for (int i = 0; i < image.Roles.Length; i++)
            {
                var biome = i < world.biomes.Length ? world.biomes[i] : world.defaultBiome;
                // A null default biome counts as generation 0.
                if ((ReferenceEquals(biome, null) ? 0 : biome.biomeGeneration) != image.Roles[i].Generation)
                    throw new InvalidOperationException("Before-paint source role generation changed after copy.");
            }
        }
        /// <summary>
        /// Requires a 64-bit process and fixed size caps for the image structs. ParentHeightCell
        /// must be exactly 20 bytes.
        /// </summary>
        internal static void RequireParentHeightStorage()
        {
            if (IntPtr.Size != 8 ||
                UnsafeUtility.SizeOf<ParentHeightSlot>() > 24 ||
                UnsafeUtility.SizeOf<ParentHeightNode>() > 40 ||
                UnsafeUtility.SizeOf<ParentHeightArray>() > 8 ||
                UnsafeUtility.SizeOf<ParentHeightCell>() != 20 ||
                UnsafeUtility.SizeOf<ParentHeightRole>() > 32 ||
                UnsafeUtility.SizeOf<ParentHeightImagePayload>() + 32 > 512)
                throw new InvalidOperationException("Parent height-cache image exceeds its qualified storage model.");
        }
        /// <summary>
        /// Validates the image shape, then estimates memory. Cells must be exactly 256 per array,
        /// and owner rows and roles are capped at 257. For 10 attempts, 4 buckets, 2 arrays, 512
        /// cells, 1 owner row and 3 roles: 65536 + 640 + 512 + 128 + 12288 + 128 + 384 = 79616
        /// bytes.
        /// </summary>
        internal static long ParentHeightImageRetainedBytes(
            int attempts, int buckets, int arrays, int cells, int ownerRows, int roles)
        {
            RequireParentHeightStorage();
            if (attempts < 0 || buckets < 0 || buckets > attempts ||
                arrays < 0 || arrays > buckets ||
                cells != checked(arrays * 256) || ownerRows < 1 || ownerRows > 257 ||
                roles < 0 || roles > 257)
                throw new InvalidOperationException("Parent height-cache shape is unsupported.");
            return checked(64L * 1024L + 64L * attempts + 128L * buckets + 64L * arrays +
                24L * cells + 128L * ownerRows + 128L * roles);
        }
        /// <summary>
        /// Only one image can be attached, and only while the native biome context is open. The
        /// attaching thread becomes the image's owner.
        /// </summary>
        internal ParentHeightImage AttachParentHeightImage()
        {
            if (_parentHeightImage != null) throw new InvalidOperationException("Parent height-cache image already attached.");
            RequireNativeBiomeContextOpen();
            RequireParentHeightStorage();
            _parentHeightThread = Thread.CurrentThread.ManagedThreadId;
            _parentHeightImage = new ParentHeightImage();
            return _parentHeightImage;
        }
        private ParentHeightImage RequireParentHeightImage()
        {
            // Checks thread ownership and closed state before context openness.
            if (_parentHeightThread != Thread.CurrentThread.ManagedThreadId || !HasCapturedParentHeightCache)
                throw new InvalidOperationException("An open parent height-cache image on its capture thread is required.");
            RequireNativeBiomeContextOpen();
            return _parentHeightImage;
        }
        /// <summary>
        /// Does nothing if no image was ever attached. The image is cleared but the reference is
        /// kept, so AttachParentHeightImage cannot attach a new one.
        /// </summary>
        internal void CloseCapturedParentHeightCache()
        {
            if (_parentHeightImage == null) return;
            if (_parentHeightThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Parent height-cache image belongs to its capture thread.");
            _parentHeightImage.Clear();
        }
    }
}
