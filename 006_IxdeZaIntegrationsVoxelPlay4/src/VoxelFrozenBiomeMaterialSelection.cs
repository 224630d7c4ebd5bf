/*
 * Holds one biome's frozen material tables as indices into a strictly sorted key array and turns
 * them into content keys, cell records or VoxelPlay definitions. Select samples world noise at a
 * position to pick the top and dirt entries, and SelectPrimitive applies the matching primitive
 * descriptor to a cell. Sky inputs, Strata inputs and Strata ore bands can each be adopted once.
 * The preflight methods then re-check them and resolve them through the chunk codec's paint
 * bindings. Every index is either -1, meaning no material, or a slot in the key array. Dispose
 * clears all tables, and every later call to a guarded member throws ObjectDisposedException.
 */
using System;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// Index -1 stands for "no material" throughout: Decode turns it into a default key and
    /// ResolvePaintRowIndex turns it into a null definition. Every other index must point into
    /// _keys, and into a present descriptor whenever descriptors exist.
    /// </summary>
    internal sealed class VoxelFrozenBiomeMaterialSelection : IDisposable {
        /// <summary>
        /// Tells whether _capturedSky holds adopted input, because the default struct value cannot
        /// be told apart from a real capture.
        /// </summary>
        private bool _hasCapturedSky;
        private VoxelFrozenSkyInputs _capturedSky;
        /// <summary>
        /// Ore bands kept in strictly ascending key-ordinal order. Their count equals the captured
        /// Strata UnsupportedOreCount.
        /// </summary>
        private VoxelFrozenStrataOreBand[] _strataOreBands;
        private bool _hasStrataOreBands;
        /// <summary>
        /// Reading the flag has the same rule as the value: it must come from the constructing
        /// thread and the object must still be open.
        /// </summary>
        internal bool HasCapturedSky { get { RequireSkyOpen(); return _hasCapturedSky; } }
        /// <summary>
        /// Throws if no Sky input has been adopted, so callers must check HasCapturedSky first or
        /// rely on an earlier WithCapturedSky.
        /// </summary>
        internal VoxelFrozenSkyInputs CapturedSky { get { RequireSkyOpen(); if (!_hasCapturedSky) throw new InvalidOperationException("Captured Sky scalar required."); return _capturedSky; } }
        /// <summary>
        /// Sky state is tied to the managed thread that built this object. Strata state has no such
        /// check.
        /// </summary>
        private void RequireSkyOpen() { if (_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection)); if (_skyThread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Sky scalar belongs to its capture thread."); }
        /// <summary>
        /// Takes the Sky input only once, and only after descriptor rows exist. With a policy, Rock
        /// and Surface must both be non-negative ordinals with present descriptors. Without a
        /// policy, both must be -1. The hash is stored as a fresh string through string.Copy so the
        /// stored value is a separate string instance.
        /// </summary>
        internal void WithCapturedSky(VoxelFrozenSkyInputs input) { RequireSkyOpen(); RequireRowsOpen(); VoxelFrozenSkyInputs.RequireStorageModel(); if (_hasCapturedSky || input.InputsHash == null || input.InputsHash.Length != 64) throw new InvalidOperationException("Malformed once-adopted Sky scalar."); if (input.PolicyPresent) { Validate(input.Rock); Validate(input.Surface); if (input.Rock < 0 || input.Surface < 0 || _definitions == null || !_definitions[input.Rock].IsPresent || !_definitions[input.Surface].IsPresent) throw new InvalidOperationException("Captured Sky roles require present primitive descriptors."); } else if (input.Rock != -1 || input.Surface != -1) throw new InvalidOperationException("Absent Sky has no material ordinals."); _capturedSky = input.WithHash(string.Copy(input.InputsHash)); _hasCapturedSky = true; }
        /// <summary>
        /// Checks the adopted Sky input in full before use. It requires finite center, extents and
        /// branch height, a 64-character lowercase hex hash and valid island geometry. It then
        /// resolves both roles to opaque VoxelPlay definitions and returns their canonical binding
        /// keys. With no policy it returns right after the hash check, and all outputs stay default
        /// or null.
        /// </summary>
        internal void PreflightCapturedSky(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out VoxelFrozenSkyInputs input, out ContentKey rockKey, out ContentKey surfaceKey, out VoxelPlay.VoxelDefinition rock, out VoxelPlay.VoxelDefinition surface, out VoxelFrozenPrimitiveDefinition rockDescriptor, out VoxelFrozenPrimitiveDefinition surfaceDescriptor) { input = CapturedSky; RequireRowsOpen(); rockKey = surfaceKey = default; rock = surface = null; rockDescriptor = surfaceDescriptor = default; if (codec == null || input.InputsHash == null || input.InputsHash.Length != 64 || !SkyFinite(input.MaxHeightBranch) || !SkyFinite(input.Center.x) || !SkyFinite(input.Center.y) || !SkyFinite(input.Center.z) || !SkyFinite(input.Extents.x) || !SkyFinite(input.Extents.y) || !SkyFinite(input.Extents.z)) throw new InvalidOperationException("Malformed captured Sky scalar/hash/world inputs."); foreach (char c in input.InputsHash) if ((c<'0'||c>'9')&&(c<'a'||c>'f')) throw new InvalidOperationException("Malformed captured Sky hash."); if (!input.PolicyPresent) { if (input.Rock != -1 || input.Surface != -1) throw new InvalidOperationException("Absent Sky has no role ordinals."); return; } if (!VoxelPlay4SkyIslandProfile.IsValidGeometry(input.MinHeight,input.MaxHeight,input.Spacing,input.Radius,input.Thickness)) throw new InvalidOperationException("Malformed captured Sky geometry."); CheckSkyRoleOrdinal(input.Rock); CheckSkyRoleOrdinal(input.Surface); rock=ResolvePaintRowIndex(input.Rock,codec,environment,world); surface=ResolvePaintRowIndex(input.Surface,codec,environment,world); if(rock==null||surface==null||rock.renderType!=VoxelPlay.RenderType.Opaque||surface.renderType!=VoxelPlay.RenderType.Opaque) throw new InvalidOperationException("Captured Sky requires two hydrated owned opaque roles."); rockKey=codec.RequirePaintBindingKey(_keys[input.Rock]); surfaceKey=codec.RequirePaintBindingKey(_keys[input.Surface]); if(!SkyKeyFits(rockKey)||!SkyKeyFits(surfaceKey)) throw new InvalidOperationException("Captured Sky canonical target keys exceed their bound."); rockDescriptor=_definitions[input.Rock]; surfaceDescriptor=_definitions[input.Surface]; }
        /// <summary>
        /// A key fits if it is valid, at most 512 characters long, and every character is at or
        /// below 127, so only ASCII passes.
        /// </summary>
        private static bool SkyKeyFits(ContentKey key){ if(!key.IsValid||key.Value.Length>512)return false; foreach(char c in key.Value)if(c>127)return false; return true; }
        /// <summary>
        /// Unlike Validate, this rejects -1 and also checks the ordinal against the descriptor
        /// array length.
        /// </summary>
        private void CheckSkyRoleOrdinal(int ordinal) { if (ordinal < 0 || ordinal >= _keys.Length || _definitions == null || ordinal >= _definitions.Length || !_definitions[ordinal].IsPresent) throw new InvalidOperationException("Captured Sky role ordinal/descriptor is absent or malformed."); }
        private static bool SkyFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private void ClearCapturedSky() { _capturedSky = default; _hasCapturedSky = false; }
        /// <summary>
        /// Reports whether bands were adopted. Unlike the accessors below, it does not throw when
        /// there are none.
        /// </summary>
        internal bool HasCapturedStrataOreBands { get { RequireRowsOpen(); return _hasStrataOreBands; } }
        internal int StrataOreBandCount { get { RequireOreBandsOpen(); return _strataOreBands.Length; } }
        /// <summary>
        /// The unsigned cast makes a negative index wrap to a large value, so a single comparison
        /// rejects both negative and too-large indices.
        /// </summary>
        internal VoxelFrozenStrataOreBand StrataOreBandAt(int index) { RequireOreBandsOpen(); if ((uint)index >= (uint)_strataOreBands.Length) throw new ArgumentOutOfRangeException(nameof(index)); return _strataOreBands[index]; }
        private void RequireOreBandsOpen() { RequireRowsOpen(); if (!_hasStrataOreBands || _strataOreBands == null) throw new InvalidOperationException("Explicit captured Strata band transport required."); }
        /// <summary>
        /// Needs Strata to be captured first, because the band count must equal its
        /// UnsupportedOreCount and can be at most 65535 and at most the key count. Ordinals must
        /// rise strictly and must never equal the stone ordinal. For example, with stone 3, bands
        /// with ordinals 1, 4, 7 are accepted, while 1, 3 or 4, 4 throw.
        /// </summary>
        internal void AdoptStrataOreBands(VoxelFrozenStrataOreBand[] bands) { RequireRowsOpen(); VoxelFrozenStrataOreBand.RequireStorageModel(); if (_hasStrataOreBands || bands == null || !_capturedStrata.IsPresent || bands.Length > 65535 || bands.Length != _capturedStrata.UnsupportedOreCount || bands.Length > _keys.Length) throw new InvalidOperationException("Invalid once-adopted Strata band vector."); int previous = -1; foreach (var band in bands) { Validate(band.KeyOrdinal); if (band.KeyOrdinal <= previous || band.KeyOrdinal < 0 || band.KeyOrdinal == _capturedStrata.Stone || band.Min < 0 || band.Max < band.Min || _definitions == null || !_definitions[band.KeyOrdinal].IsPresent) throw new InvalidOperationException("Malformed canonical Strata band entry."); previous = band.KeyOrdinal; } _strataOreBands = bands; _hasStrataOreBands = true; }
        /// <summary>
        /// Runs the shared Strata preflight with ore bands allowed, then re-checks the adopted
        /// bands against the inputs. Each band is resolved with its outputs discarded, so any band
        /// with a missing or non-opaque binding makes the whole preflight throw before any band is
        /// used.
        /// </summary>
        internal void PreflightCapturedStrataWithOreBands(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out VoxelPlay.VoxelDefinition stone, out ContentKey stoneKey, out VoxelFrozenStrataInputs inputs, out VoxelFrozenPrimitiveDefinition descriptor) { PreflightCapturedStrataCore(codec, environment, world, true, out stone, out stoneKey, out inputs, out descriptor); RequireOreBandsOpen(); if (_strataOreBands.Length > 65535 || _strataOreBands.Length > _keys.Length || _strataOreBands.Length != inputs.UnsupportedOreCount) throw new InvalidOperationException("Captured Strata band count mismatch."); int previous = -1; for (int i = 0; i < _strataOreBands.Length; i++) { var band = _strataOreBands[i]; if (band.KeyOrdinal <= previous || band.KeyOrdinal == inputs.Stone) throw new InvalidOperationException("Strata ore ordinals must be canonical and distinct from substrate."); ResolveCapturedStrataOreBand(i, codec, environment, world, out _, out _, out _, out _, out _); previous = band.KeyOrdinal; } }
        /// <summary>
        /// Re-validates the band at this position, then resolves its ordinal to an opaque
        /// definition and canonical binding key. Min and max are passed through as stored, with Min
        /// &gt;= 0 and Max &gt;= Min.
        /// </summary>
        internal void ResolveCapturedStrataOreBand(int index, VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out ContentKey key, out VoxelPlay.VoxelDefinition target, out VoxelFrozenPrimitiveDefinition descriptor, out int min, out int max) { RequireOreBandsOpen(); var band = _strataOreBands[index]; if (band.KeyOrdinal < 0 || band.KeyOrdinal >= _keys.Length || _definitions == null || band.KeyOrdinal >= _definitions.Length || !_definitions[band.KeyOrdinal].IsPresent || band.KeyOrdinal == _capturedStrata.Stone || band.Min < 0 || band.Max < band.Min) throw new InvalidOperationException("Invalid captured ore interval/ordinal/descriptor."); target = ResolvePaintRowIndex(band.KeyOrdinal, codec, environment, world); if (target == null || target.renderType != VoxelPlay.RenderType.Opaque) throw new InvalidOperationException("Finite Strata ore must be an owned hydrated opaque primitive."); key = codec.RequirePaintBindingKey(_keys[band.KeyOrdinal]); descriptor = _definitions[band.KeyOrdinal]; min = band.Min; max = band.Max; }
        /// <summary>
        /// Zeroes the array before dropping it, which clears the band data held in that array.
        /// </summary>
        private void ClearCapturedStrataOreBands() { if (_strataOreBands != null) { Array.Clear(_strataOreBands, 0, _strataOreBands.Length); _strataOreBands = null; } _hasStrataOreBands = false; }
        internal ContentKey BiomeKey => _biomeKey;
        /// <summary>
        /// Readable after construction on any thread. Unlike the row methods, it only checks that
        /// the object is not disposed.
        /// </summary>
        internal VoxelFrozenStrataInputs CapturedStrata { get { if (_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection)); return _capturedStrata; } }
        /// <summary>
        /// When Strata is absent it returns the default inputs and a default stone key without any
        /// checks. When present, it re-checks the stone ordinal, the non-negative counts and the
        /// 64-character hash.
        /// </summary>
        internal void ReadCapturedStrataForRows(out VoxelFrozenStrataInputs inputs, out ContentKey stoneKey) { RequireRowsOpen(); inputs = _capturedStrata; stoneKey = default; if (!inputs.IsPresent) return; Validate(inputs.Stone); if (inputs.Stone < 0 || _definitions == null || !_definitions[inputs.Stone].IsPresent || inputs.SoilDepth < 0 || inputs.UnsupportedOreCount < 0 || inputs.InputsHash == null || inputs.InputsHash.Length != 64) throw new InvalidOperationException("Malformed captured Strata row metadata."); stoneKey = _keys[inputs.Stone]; }
        internal void PreflightCapturedStrata(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out VoxelPlay.VoxelDefinition stone, out ContentKey stoneKey, out VoxelFrozenStrataInputs inputs, out VoxelFrozenPrimitiveDefinition descriptor) { PreflightCapturedStrataCore(codec, environment, world, false, out stone, out stoneKey, out inputs, out descriptor); }
        /// <summary>
        /// Both Strata preflights go through here. The Strata input must be present,
        /// dirt-additional must be false, and ore count must be zero unless ore bands are allowed.
        /// The hash must be lowercase hex, and the stone must resolve to an opaque bound
        /// definition.
        /// </summary>
        private void PreflightCapturedStrataCore(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, bool allowOreBands, out VoxelPlay.VoxelDefinition stone, out ContentKey stoneKey, out VoxelFrozenStrataInputs inputs, out VoxelFrozenPrimitiveDefinition descriptor) { ReadCapturedStrataForRows(out inputs, out stoneKey); if (!inputs.IsPresent || (!allowOreBands && inputs.UnsupportedOreCount != 0) || inputs.UnsupportedOreCount < 0 || inputs.HasDirtAdditional || codec == null) throw new InvalidOperationException("Finite Strata requires captured empty ores and false dirt-additional predicate."); foreach (char c in inputs.InputsHash) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new InvalidOperationException("Captured Strata hash must be lowercase hexadecimal."); stone = ResolvePaintRowIndex(inputs.Stone, codec, environment, world); if (stone == null || stone.renderType != VoxelPlay.RenderType.Opaque) throw new InvalidOperationException("Finite Strata substrate must be an opaque owned primitive."); descriptor = _definitions[inputs.Stone]; }
        /// <summary>
        /// Takes Strata input only once: a second call throws because _capturedStrata is then
        /// present. Unlike the Sky and ore-band paths, bad input here throws ArgumentException.
        /// </summary>
        internal void WithCapturedStrata(VoxelFrozenStrataInputs inputs) { RequireRowsOpen(); VoxelFrozenStrataInputs.RequireStorageModel(); if (_capturedStrata.IsPresent || !inputs.IsPresent || inputs.Stone < 0 || inputs.SoilDepth < 0 || inputs.UnsupportedOreCount < 0 || string.IsNullOrEmpty(inputs.InputsHash) || inputs.InputsHash.Length != 64) throw new ArgumentException("Malformed captured Strata scalar."); Validate(inputs.Stone); if (_definitions == null || !_definitions[inputs.Stone].IsPresent) throw new ArgumentException("Captured Strata stone requires a primitive descriptor."); _capturedStrata = inputs; }
        /// <summary>
        /// Each role accepts only particular write routes; see the check in SelectPrimitive.
        /// </summary>
        internal enum MaterialRole { Top, Dirt, LakeBed, Shore, Water }
        /// <summary>
        /// Must be strictly ascending by ordinal string comparison, which lets FindKey use binary
        /// search.
        /// </summary>
        private ContentKey[] _keys;
        /// <summary>
        /// Either null or one entry per key. The descriptor, paint and Sky/Strata paths require it
        /// to be non-null.
        /// </summary>
        private VoxelFrozenPrimitiveDefinition[] _definitions;
        /// <summary>
        /// Either null, in which case _topFallback is used, or exactly 100 indices chosen by noise.
        /// </summary>
        private int[] _top;
        /// <summary>
        /// Either null or 1000 rows, one per shifted height. A row may be null, in which case the
        /// dirt fallback is used at that height.
        /// </summary>
        private int[][] _dirt;
        private int _topFallback, _dirtFallback, _lake, _shore, _water;
        /// <summary>
        /// Captured once at construction. RequireSkyOpen compares against it.
        /// </summary>
        private readonly int _skyThread = Thread.CurrentThread.ManagedThreadId;
        private bool _closed;
        private ContentKey _biomeKey;
        private VoxelFrozenTerrainPaintRoles _terrainPaintRoles;
        private VoxelFrozenStrataInputs _capturedStrata;
        /// <summary>
        /// The shorter constructors pass null descriptors, a default biome key and absent terrain
        /// roles on to the full constructor.
        /// </summary>
        internal VoxelFrozenBiomeMaterialSelection(ContentKey[] keys, int[] top, int[][] dirt, int topFallback, int dirtFallback, int lake, int shore, int water) : this(keys, top, dirt, topFallback, dirtFallback, lake, shore, water, null) { }
        internal VoxelFrozenBiomeMaterialSelection(ContentKey[] keys, int[] top, int[][] dirt, int topFallback, int dirtFallback, int lake, int shore, int water, VoxelFrozenPrimitiveDefinition[] definitions) : this(keys, top, dirt, topFallback, dirtFallback, lake, shore, water, definitions, default) { }
        internal VoxelFrozenBiomeMaterialSelection(ContentKey[] keys, int[] top, int[][] dirt, int topFallback, int dirtFallback, int lake, int shore, int water, VoxelFrozenPrimitiveDefinition[] definitions, ContentKey biomeKey) : this(keys, top, dirt, topFallback, dirtFallback, lake, shore, water, definitions, biomeKey, default) { }
        internal VoxelFrozenBiomeMaterialSelection(ContentKey[] keys, int[] top, int[][] dirt, int topFallback, int dirtFallback, int lake, int shore, int water, VoxelFrozenPrimitiveDefinition[] definitions, ContentKey biomeKey, VoxelFrozenTerrainPaintRoles terrainPaintRoles) {
            if (keys == null) throw new ArgumentNullException(nameof(keys));
            // Requires valid keys in strictly ascending ordinal order, so duplicates are rejected.
            // For example, "a", "b", "b" fails at the third key.
            for (int i = 0; i < keys.Length; i++) if (!keys[i].IsValid || (i>0 && StringComparer.Ordinal.Compare(keys[i-1].Value,keys[i].Value)>=0)) throw new ArgumentException("Invalid sorted material header.");
            if (definitions != null && definitions.Length != keys.Length) throw new ArgumentException("Invalid primitive descriptor shape.");
            // Fields are assigned before Validate runs because Validate reads _keys and
            // _definitions.
            _keys=keys; _definitions=definitions; _biomeKey=biomeKey; Validate(topFallback); Validate(dirtFallback); Validate(lake); Validate(shore); Validate(water);
            // With no descriptors, captured terrain roles may only be -1. A real ordinal would
            // have nothing to resolve against.
            if (terrainPaintRoles.IsPresent) { Validate(terrainPaintRoles.Water); Validate(terrainPaintRoles.Shore); Validate(terrainPaintRoles.Bedrock); if (definitions==null && (terrainPaintRoles.Water>=0||terrainPaintRoles.Shore>=0||terrainPaintRoles.Bedrock>=0)) throw new ArgumentException("Captured terrain roles require present primitive descriptors."); }
            _terrainPaintRoles=terrainPaintRoles; Row(top);
            // The dirt table must have exactly 1000 rows, matching the 0..999 height clamp in
            // Select. Each row must be null or have exactly 100 entries.
            if (dirt != null) { if (dirt.Length != 1000) throw new ArgumentException("Invalid dirt shape."); foreach (var row in dirt) Row(row); }
            _top=top; _dirt=dirt; _topFallback=topFallback; _dirtFallback=dirtFallback; _lake=lake; _shore=shore; _water=water;
        }
        /// <summary>
        /// Holds the decoded key for each role. A role whose index was -1 holds a default, invalid
        /// key.
        /// </summary>
        internal readonly struct Selection {
            internal readonly ContentKey Top, Dirt, LakeBed, Shore, Water;
            internal Selection(ContentKey top, ContentKey dirt, ContentKey lake, ContentKey shore, ContentKey water) { Top=top; Dirt=dirt; LakeBed=lake; Shore=shore; Water=water; }
        }
        private void Validate(int index) {
            if (index < -1 || index >= _keys.Length) throw new ArgumentException("Invalid material index.");
            if (index >= 0 && _definitions != null && !_definitions[index].IsPresent) throw new ArgumentException("Referenced primitive descriptor is absent.");
        }
        /// <summary>
        /// A null row is allowed and means the fallback is used. Otherwise it needs exactly 100
        /// entries, one per value of RandomIndex.
        /// </summary>
        private void Row(int[] row) { if (row == null) return; if (row.Length != 100) throw new ArgumentException("Invalid material row."); foreach (var index in row) Validate(index); }
        /// <summary>
        /// Each coordinate must be finite and within ±1048576. The y + 500 result is checked too,
        /// because Select shifts y by that amount for the dirt lookup.
        /// </summary>
        internal static void ValidatePosition(Vector3 point) { if (!Safe(point.x) || !Safe(point.y) || !Safe(point.z) || float.IsNaN(point.y+500f) || float.IsInfinity(point.y+500f)) throw new ArgumentOutOfRangeException(nameof(point)); }
        private static bool Safe(float n) => !float.IsNaN(n) && !float.IsInfinity(n) && n >= -1048576f && n <= 1048576f;
        /// <summary>
        /// Uses VoxelPlay's stateless noise at the point. The result must be a finite value in [0,
        /// 1) and is scaled by 100 and truncated; for example, r = 0.537 gives slot 53.
        /// </summary>
        private static int RandomIndex(Vector3 point) { var r = VoxelPlay.WorldRand.GetValueNoState(point); if (float.IsNaN(r) || float.IsInfinity(r) || r < 0f || r >= 1f) throw new InvalidOperationException("Invalid native random value."); return (int)(r * 100f); }
        private ContentKey Decode(int n) => n < 0 ? default : _keys[n];
        /// <summary>
        /// The top slot and the dirt slot come from separate noise samples, because the dirt sample
        /// is taken at the point shifted up by 500.
        /// </summary>
        internal Selection Select(Vector3 point) {
            if (_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection));
            ValidatePosition(point); int t = _top == null ? _topFallback : _top[RandomIndex(point)]; int d = _dirtFallback;
            // Shifts y by 500 to pick the dirt row and clamps the row to 0..999. For example, y =
            // -12.7 becomes 487.3 and selects row 487, y = -600 selects row 0, and y = 600 selects
            // row 999.
            if (_dirt != null) { point.y += 500f; int di = RandomIndex(point); int y = point.y < 0 ? 0 : (point.y > 999 ? 999 : (int)point.y); var row = _dirt[y]; if (row != null) d = row[di]; }
            return new Selection(Decode(t), Decode(d), Decode(_lake), Decode(_shore), Decode(_water));
        }
        /// <summary>
        /// Returns the cell record that the selected material's descriptor produces from the given
        /// previous cell, route and optional tint.
        /// </summary>
        internal VoxelPlay4ChunkCodec.CellRecord SelectPrimitive(Vector3 point, MaterialRole role, VoxelPrimitiveWriteRoute route, VoxelPlay4ChunkCodec.CellRecord before, Color32? explicitTint) {
            if (_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection));
            if (role < MaterialRole.Top || role > MaterialRole.Water) throw new ArgumentOutOfRangeException(nameof(role));
            VoxelFrozenPrimitiveDefinition.ValidateRoute(route, explicitTint);
            // Allowed routes by role: Water only FastWater, Shore only Set, Top FastOpaque or
            // SetTinted, and Dirt and LakeBed only FastOpaque.
            if (role == MaterialRole.Water ? route != VoxelPrimitiveWriteRoute.FastWater : role == MaterialRole.Shore ? route != VoxelPrimitiveWriteRoute.Set : role == MaterialRole.Top ? route != VoxelPrimitiveWriteRoute.FastOpaque && route != VoxelPrimitiveWriteRoute.SetTinted : route != VoxelPrimitiveWriteRoute.FastOpaque) throw new ArgumentException("Primitive route is incompatible with the selected material role.", nameof(route));
            Selection selection = Select(point);
            ContentKey key = role == MaterialRole.Shore ? selection.Shore : role == MaterialRole.LakeBed ? selection.LakeBed : role == MaterialRole.Dirt ? selection.Dirt : role == MaterialRole.Top ? selection.Top : selection.Water;
            if (!key.IsValid || _definitions == null) throw new InvalidOperationException("Selected primitive material is absent.");
            // Maps the key back to its slot so the parallel descriptor entry can be found.
            int index = FindKey(key); if (index < 0 || !_definitions[index].IsPresent) throw new InvalidOperationException("Selected primitive descriptor is absent.");
            return _definitions[index].Apply(before, key, route, explicitTint);
        }
        /// <summary>
        /// Ordinal binary search over the sorted keys. It returns the slot or -1; for example, with
        /// keys "a", "c", "e", the key "c" gives 1.
        /// </summary>
        private int FindKey(ContentKey key) { int low=0, high=_keys.Length-1; while(low<=high){int mid=low+(high-low)/2;int c=StringComparer.Ordinal.Compare(_keys[mid].Value,key.Value);if(c==0)return mid;if(c<0)low=mid+1;else high=mid-1;} return -1; }
        /// <summary>
        /// Pass apply = false to only check that every present descriptor has a matching paint
        /// target. Pass apply = true to also write the operands to each binding.
        /// </summary>
        internal void PaintOperandsPass(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, bool apply) {
            if (_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection));
            if (codec == null || _keys == null || _definitions == null || _keys.Length != _definitions.Length) throw new InvalidOperationException("Paid captured primitive operands and child bindings required.");
            for (int i=0;i<_keys.Length;i++) {
                var d=_definitions[i]; if(!d.IsPresent) continue;
                // Descriptors marked absent are skipped, so only keys with present descriptors
                // need a codec binding.
                var definition=codec.RequirePaintBinding(_keys[i]); d.RequirePaintTarget(definition,environment,world);
                if(apply) d.ApplyPaintOperands(definition);
            }
        }
        /// <summary>
        /// Used as the entry guard for row, Sky and Strata work: the object must be open, and the
        /// keys and descriptors must exist and line up one to one.
        /// </summary>
        private void RequireRowsOpen(){ if(_closed) throw new ObjectDisposedException(nameof(VoxelFrozenBiomeMaterialSelection)); if(_keys==null||_definitions==null||_keys.Length!=_definitions.Length) throw new InvalidOperationException("Paid selected-biome primitive rows required."); }
        /// <summary>
        /// Returns null for -1. Otherwise it fetches the codec binding for the key and requires the
        /// descriptor's paint operands to match it. Callers first ensure that descriptors exist
        /// through RequireRowsOpen.
        /// </summary>
        private VoxelPlay.VoxelDefinition ResolvePaintRowIndex(int index, VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world) { Validate(index); if(index==-1) return null; var definition=codec.RequirePaintBinding(_keys[index]); _definitions[index].RequirePaintOperandsMatch(definition,environment,world); return definition; }
        /// <summary>
        /// Reports 1000 dirt row slots when a dirt table exists and 0 otherwise. Cell slots count
        /// 100 for each non-null row, so the most possible is 100 top + 1000 × 100 dirt = 100100.
        /// The fallback, lake, shore and water indices are resolved last, so a bad binding anywhere
        /// throws before staging.
        /// </summary>
        internal void PreflightPaintRows(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out long cellSlots, out long dirtRowSlots){ RequireRowsOpen(); if(codec==null)throw new ArgumentNullException(nameof(codec)); cellSlots=0;dirtRowSlots=_dirt==null?0:1000; if(_dirt!=null&&_dirt.Length!=1000)throw new InvalidOperationException("Invalid captured dirt outer shape."); CheckPaintRow(_top,codec,environment,world,ref cellSlots); if(_dirt!=null)foreach(var row in _dirt)CheckPaintRow(row,codec,environment,world,ref cellSlots); if(cellSlots>100100)throw new InvalidOperationException("Captured native row bound exceeded."); ResolvePaintRowIndex(_topFallback,codec,environment,world); ResolvePaintRowIndex(_dirtFallback,codec,environment,world); ResolvePaintRowIndex(_lake,codec,environment,world); ResolvePaintRowIndex(_shore,codec,environment,world); ResolvePaintRowIndex(_water,codec,environment,world); }
        /// <summary>
        /// The checked block throws on overflow instead of letting the running cell total wrap.
        /// </summary>
        private void CheckPaintRow(int[] row, VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, ref long cells){ if(row==null)return; if(row.Length!=100)throw new InvalidOperationException("Invalid captured native row shape."); checked{cells+=row.Length;} foreach(var index in row)ResolvePaintRowIndex(index,codec,environment,world); }
        /// <summary>
        /// Fills the node with definition arrays shaped like the index tables. A null dirt row
        /// stays null and a -1 entry becomes a null definition, so only the same resolution as
        /// PreflightPaintRows runs.
        /// </summary>
        internal void StagePaintRows(VoxelFrozenColumnInputs.PaintNumericInstallation.BiomeRows node, VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world){ RequireRowsOpen(); if(_top!=null){node.Top=new VoxelPlay.VoxelDefinition[_top.Length];for(int i=0;i<_top.Length;i++)node.Top[i]=ResolvePaintRowIndex(_top[i],codec,environment,world);} if(_dirt!=null){node.Dirt=new VoxelPlay.VoxelDefinition[_dirt.Length][];for(int y=0;y<_dirt.Length;y++){var row=_dirt[y];if(row!=null){node.Dirt[y]=new VoxelPlay.VoxelDefinition[row.Length];for(int x=0;x<row.Length;x++)node.Dirt[y][x]=ResolvePaintRowIndex(row[x],codec,environment,world);}}} node.TopFallback=ResolvePaintRowIndex(_topFallback,codec,environment,world);node.DirtFallback=ResolvePaintRowIndex(_dirtFallback,codec,environment,world);node.Lake=ResolvePaintRowIndex(_lake,codec,environment,world);node.Shore=ResolvePaintRowIndex(_shore,codec,environment,world);node.Water=ResolvePaintRowIndex(_water,codec,environment,world); }
        /// <summary>
        /// Any role captured as -1 comes back null. Shore may be null only if shore painting is
        /// off.
        /// </summary>
        internal void ResolveTerrainPaintRoles(VoxelPlay4ChunkCodec codec, VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world, out VoxelPlay.VoxelDefinition water, out VoxelPlay.VoxelDefinition shore, out VoxelPlay.VoxelDefinition bedrock, out bool paintShore){ RequireRowsOpen(); if(!_terrainPaintRoles.IsPresent)throw new InvalidOperationException("Terrain-direct paint roles were not captured."); if(codec==null)throw new ArgumentNullException(nameof(codec)); water=ResolvePaintRowIndex(_terrainPaintRoles.Water,codec,environment,world);shore=ResolvePaintRowIndex(_terrainPaintRoles.Shore,codec,environment,world);bedrock=ResolvePaintRowIndex(_terrainPaintRoles.Bedrock,codec,environment,world);paintShore=_terrainPaintRoles.PaintShore; if(paintShore&&shore==null)throw new InvalidOperationException("Captured shore painting requires a present own shore binding."); }
        /// <summary>
        /// Can be called more than once, because each array is null-checked before clearing. Arrays
        /// are zeroed before being dropped, and all role indices are set to -1.
        /// </summary>
        public void Dispose() { _closed=true; ClearCapturedStrataOreBands(); ClearCapturedSky(); _biomeKey=default; _terrainPaintRoles=default; _capturedStrata=default; if(_keys!=null)Array.Clear(_keys,0,_keys.Length);if(_definitions!=null)Array.Clear(_definitions,0,_definitions.Length); if(_top!=null)Array.Clear(_top,0,_top.Length);if(_dirt!=null){foreach(var row in _dirt){if(row!=null)Array.Clear(row,0,row.Length);}Array.Clear(_dirt,0,_dirt.Length);}_keys=null;_definitions=null;_top=null;_dirt=null;_topFallback=_dirtFallback=_lake=_shore=_water=-1; }
    }
}
