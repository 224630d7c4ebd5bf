/*
 * Carves cave space into freshly generated VoxelPlay chunks from 16×16×16 boolean masks, one per
 * chunk origin, built by rasterizing nearby cave candidates and kept in a FIFO cache of at most 64
 * entries. Prepare checks the chunk, resets the cache when the seed, world or water level changes,
 * builds or reuses the mask, then writes type 2 into empty voxels with enough ground cover above
 * bedrock. A captured instance has a strict call order: CreateCaptured, ClaimCapturedStorage,
 * optionally RestoreCapturedState and RequireInitialCapturedImage, then EnableCapturedExecution
 * before Prepare, and finally RetireCapturedStorage. Captured collections are pre-sized and
 * checked by reflection so their internal arrays never grow.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;

using UnityEngine;

using VoxelPlay;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>Stable designer-facing identities mapped to shipped VoxelPlay 4 runtime slots.</summary>
    public readonly struct VoxelPlay4PropertyBinding {
        /// <summary>
        /// Rejects invalid keys up front so every binding carries a usable key; the runtime id is
        /// stored without any range check.
        /// </summary>
        public VoxelPlay4PropertyBinding(ContentKey key, int runtimeId) {
            if (!key.IsValid) throw new ArgumentException("A property binding requires a valid stable content key.", nameof(key));
            Key = key; RuntimeId = runtimeId;
        }

        public ContentKey Key { get; }
        public int RuntimeId { get; }
    }

    /// <summary>
    /// Holds one profile, its candidate generator and a mask cache; the captured-mode flags decide
    /// whether Prepare runs freely or only after claim and enable.
    /// </summary>
    public sealed class VoxelPlay4CavePolicy {
        private bool _capturedClaimed;
        private bool _capturedEnabled;
        private bool _capturedRetired;
        private bool _capturedBusy;
        private Action<VoxelPlayEnvironment> _capturedGuard;
        public const string Version = "native-2d-cave-mask-v2";
        /// <summary>
        /// Both the FIFO eviction in PrepareCore and the queue capacity check in
        /// RequireCapturedBackingStorage depend on this bound.
        /// </summary>
        public const int MaximumCachedMasks = 64;

        private VoxelPlay4CaveProfile _profile;
        private VoxelPlay4CaveCandidates _candidates;
        /// <summary>
        /// Each mask has 4096 entries indexed y*256 + z*16 + x; after RestoreCapturedState several
        /// origins may share one array.
        /// </summary>
        private Dictionary<Vector3Int, bool[]> _masks;
        private Queue<Vector3Int> _order;
        /// <summary>
        /// Nullable so the first Prepare always sees a mismatch and records the seed, world and
        /// water level.
        /// </summary>
        private int? _seed;
        private WorldDefinition _world;
        private int _waterLevel;

        internal static VoxelPlay4CavePolicy CreateCaptured(VoxelPlay4CaveProfile profile) {
            return new VoxelPlay4CavePolicy(profile, true);
        }
        /// <summary>
        /// Needs a captured instance whose guard is still unset and which is not retired; a second
        /// claim throws because the guard is already present.
        /// </summary>
        internal void ClaimCapturedStorage(Action<VoxelPlayEnvironment> guard) {
            if (!_capturedClaimed || _capturedGuard != null || _capturedRetired || guard == null)
                throw new InvalidOperationException("Fresh Caves policy and owner guard required.");
            _capturedGuard = guard;
            _capturedClaimed = true;
        }
        /// <summary>
        /// Sets the flag without further checks; Prepare then accepts calls and
        /// RestoreCapturedState is rejected.
        /// </summary>
        internal void EnableCapturedExecution() { _capturedEnabled = true; }
        private void RequireCapturedNotRetired() {
            if (_capturedRetired) throw new ObjectDisposedException(nameof(VoxelPlay4CavePolicy));
        }
        /// <summary>
        /// Only valid on a claimed, not yet enabled, still empty instance. The world is kept only
        /// when the input says it was bound, and masks are re-added in saved FIFO order, with
        /// entries sharing an AliasId receiving the same array. A repeated origin makes
        /// Dictionary.Add throw, and the final check confirms nothing outgrew the pre-sized
        /// storage.
        /// </summary>
        internal void RestoreCapturedState(VoxelFrozenCavesInputs input, WorldDefinition world, VoxelFrozenCavesMask[] order, bool[][] aliases) {
            RequireCapturedNotRetired();
            if (!_capturedClaimed || _capturedEnabled || _masks.Count != 0 || _order.Count != 0)
                throw new InvalidOperationException("Pending empty captured Caves policy required.");
            _seed = input.SavedSeed; _world = input.WorldBound ? world : null; _waterLevel = input.SavedWaterLevel;
            foreach (VoxelFrozenCavesMask c in order) { _masks.Add(c.Origin, aliases[c.AliasId]); _order.Enqueue(c.Origin); }
            RequireCapturedBackingStorage();
        }
        /// <summary>
        /// Confirms the restored state still matches the saved inputs: scalar state, profile, FIFO
        /// order, 4096-entry masks and the aliasing pattern, then compares a recomputed image hash
        /// with expectedHash.
        /// </summary>
        internal void RequireInitialCapturedImage(VoxelFrozenCavesInputs input, WorldDefinition world,
            VoxelFrozenCavesMask[] order, int[] first, string expectedHash) {
            RequireCapturedNotRetired(); RequireCapturedBackingStorage();
            if (!_capturedClaimed || _capturedEnabled || _seed != input.SavedSeed ||
                _waterLevel != input.SavedWaterLevel || !ReferenceEquals(_world, input.WorldBound ? world : null) ||
                order == null || first == null || _masks.Count != order.Length ||
                _order.Count != order.Length || !ProfileMatches(input))
                throw new InvalidOperationException("Initial captured Caves policy changed.");
            int i = 0; foreach (Vector3Int p in _order) {
                if (p != order[i].Origin || !_masks.TryGetValue(p, out bool[] m) || m == null || m.Length != 4096)
                    throw new InvalidOperationException("Initial captured Caves FIFO/mask changed.");
                // Two masks must be the same array reference exactly when their saved AliasIds are
                // equal, so a split or merged alias is caught.
                for (int j = 0; j < i; j++) if ((m == _masks[order[j].Origin]) !=
                    (order[i].AliasId == order[j].AliasId)) throw new InvalidOperationException("Initial captured Caves aliases changed.");
                i++;
            }
            // The hash reads, for alias a, bit b of the mask at order[first[a]], using the inputs
            // re-stamped with this profile's identity.
            if (VoxelFrozenCavesImage.Hash(input.WithIdentity(_profile.Identity.Value), order.Length, first.Length,
                j => order[j], (a, b) => _masks[order[first[a]].Origin][b]) != expectedHash)
                throw new InvalidOperationException("Initial target Caves image differs from captured data.");
        }
        /// <summary>
        /// Doubles are compared by their 64-bit patterns, so equality is exact, including signed
        /// zero and NaN payloads.
        /// </summary>
        private bool ProfileMatches(VoxelFrozenCavesInputs input) {
            return _profile != null && _candidates != null &&
                _profile.Identity.Value == input.ProfileIdentity &&
                _profile.ConfigHash.ToString() == input.ProfileConfigHash &&
                _candidates.MatchesCapturedProfile(_profile, input.CandidateIdentity) &&
                BitConverter.DoubleToInt64Bits(_profile.SpawnProbability) == input.SpawnProbabilityBits &&
                BitConverter.DoubleToInt64Bits(_profile.Linearity) == input.LinearityBits &&
                BitConverter.DoubleToInt64Bits(_profile.Verticality) == input.VerticalityBits &&
                _profile.MinLength == input.MinLength && _profile.MaxLength == input.MaxLength &&
                _profile.SurfaceOffset == input.SurfaceOffset && _profile.MinimumCover == input.MinimumCover &&
                _profile.HorizontalReach == input.HorizontalReach && _profile.VerticalReach == input.VerticalReach &&
                _profile.Radius == input.Radius;
        }
        /// <summary>
        /// Zeroes every mask array before dropping it; aliased arrays are just cleared more than
        /// once. Afterwards every member guarded by RequireCapturedNotRetired throws
        /// ObjectDisposedException, while a second retire passes because the collections are
        /// already null.
        /// </summary>
        internal void RetireCapturedStorage() {
            if (!_capturedClaimed) throw new InvalidOperationException("Only captured Caves storage can retire.");
            _capturedRetired = true; _capturedEnabled = false;
            if (_masks != null) {
                foreach (KeyValuePair<Vector3Int,bool[]> kv in _masks) if (kv.Value != null) Array.Clear(kv.Value,0,kv.Value.Length);
                _masks.Clear(); _masks = null;
            }
            if (_order != null) { _order.Clear(); _order = null; }
            _profile = null; _candidates = null; _world = null; _seed = null; _capturedGuard = null;
        }
        /// <summary>
        /// Reading Entries runs the CapturedMetadata static initializer, so a missing private field
        /// shows up here, wrapped by the runtime in a TypeInitializationException.
        /// </summary>
        internal static void RequireCapturedStorageModel() {
            VoxelFrozenCavesImage.RequireStorageModel();
            _ = CapturedMetadata.Entries;
            // Caps the byte sizes of the model structs, the last three with two pointer sizes
            // added, and requires Vector3Int to be exactly 12 bytes.
            if (UnsafeUtility.SizeOf<EntryModel>() > 0x20 || UnsafeUtility.SizeOf<Vector3Int>() != 12 ||
                UnsafeUtility.SizeOf<PolicyModel>() + 2*IntPtr.Size > 0x200 ||
                UnsafeUtility.SizeOf<ProfileModel>() + 2*IntPtr.Size > 0x200 ||
                UnsafeUtility.SizeOf<CandidateModel>() + 2*IntPtr.Size > 0x80)
                throw new NotSupportedException("Unsupported captured Caves collection layout.");
        }
        /// <summary>
        /// Checks through private fields that the dictionary still has the 89 bucket and entry
        /// slots requested at construction and the queue still has 64 slots, so no resize has taken
        /// place.
        /// </summary>
        internal void RequireCapturedBackingStorage() {
            RequireCapturedNotRetired();
            if (_masks == null || _order == null || _masks.Count > MaximumCachedMasks || _masks.Count != _order.Count ||
                ((int[])CapturedMetadata.Buckets.GetValue(_masks))?.Length != 89 ||
                ((Array)CapturedMetadata.Entries.GetValue(_masks))?.Length != 89 ||
                ((Vector3Int[])CapturedMetadata.QueueArray.GetValue(_order))?.Length != MaximumCachedMasks)
                throw new InvalidOperationException("Captured Caves collections exceed their prepaid capacities.");
        }

        /// <summary>
        /// Resolves private fields of Dictionary and Queue once and throws NotSupportedException if
        /// their names or types differ from the expected layout.
        /// </summary>
        private static class CapturedMetadata {
            private static FieldInfo Field(Type type, string name, Type expected) {
                FieldInfo f = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (f == null || f.FieldType != expected)
                    throw new NotSupportedException("Pinned Caves storage field unavailable: " + name);
                return f;
            }
            /// <summary>
            /// Besides the entry array, this checks that the Entry struct has exactly four instance
            /// fields of the expected names and types, and that Queue has its int head, tail, size
            /// and version fields.
            /// </summary>
            private static FieldInfo EntryField() {
                FieldInfo f = typeof(Dictionary<Vector3Int, bool[]>).GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f == null || !f.FieldType.IsArray || f.FieldType.GetArrayRank() != 1)
                    throw new NotSupportedException("Pinned Caves dictionary entries unavailable.");
                Type e = f.FieldType.GetElementType();
                if (!e.IsValueType || e.StructLayoutAttribute.Value != LayoutKind.Sequential ||
                    e.Name != "Entry" || e.DeclaringType != typeof(Dictionary<,>) ||
                    e.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length != 4 ||
                    e.GetField("hashCode")?.FieldType != typeof(int) ||
                    e.GetField("next")?.FieldType != typeof(int) ||
                    e.GetField("key")?.FieldType != typeof(Vector3Int) ||
                    e.GetField("value")?.FieldType != typeof(bool[]))
                    throw new NotSupportedException("Pinned Caves dictionary entry layout unavailable.");
                Field(typeof(Queue<Vector3Int>), "_head", typeof(int));
                Field(typeof(Queue<Vector3Int>), "_tail", typeof(int));
                Field(typeof(Queue<Vector3Int>), "_size", typeof(int));
                Field(typeof(Queue<Vector3Int>), "_version", typeof(int));
                return f;
            }
            /// <summary>
            /// Static fields initialize in textual order, so Buckets resolves before Entries and
            /// QueueArray.
            /// </summary>
            internal static readonly FieldInfo Buckets = Field(typeof(Dictionary<Vector3Int, bool[]>), "_buckets", typeof(int[]));
            internal static readonly FieldInfo Entries = EntryField();
            internal static readonly FieldInfo QueueArray = Field(typeof(Queue<Vector3Int>), "_array", typeof(Vector3Int[]));
        }

        /// <summary>
        /// Like CachedMasks, this throws once the captured storage has been retired.
        /// </summary>
        public VoxelPlay4CaveProfile Profile { get { RequireCapturedNotRetired(); return _profile; } }
        public int CachedMasks { get { RequireCapturedNotRetired(); return _masks.Count; } }

        /// <summary>
        /// A non-captured instance has default-capacity collections and no guard, so Prepare goes
        /// straight to PrepareCore.
        /// </summary>
        public VoxelPlay4CavePolicy(VoxelPlay4CaveProfile profile) : this(profile, false) { }
        private VoxelPlay4CavePolicy(VoxelPlay4CaveProfile profile, bool captured) {
            // Captured mode pre-sizes both collections to the capacities that
            // RequireCapturedBackingStorage later checks.
            _masks = captured ? new Dictionary<Vector3Int, bool[]>(89) : new Dictionary<Vector3Int, bool[]>();
            _order = captured ? new Queue<Vector3Int>(MaximumCachedMasks) : new Queue<Vector3Int>();
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _candidates = new VoxelPlay4CaveCandidates(profile);
            _capturedClaimed = captured;
        }

        /// <summary>
        /// In captured mode the guard runs on the environment first, and only then is the busy flag
        /// set. A nested Prepare during generation throws instead of changing the cache, and
        /// finally always clears the flag, even when generation throws.
        /// </summary>
        public int Prepare(VoxelPlayEnvironment environment, VoxelChunk chunk, float bedrockHeight) {
            RequireCapturedNotRetired();
            if (!_capturedClaimed) return PrepareCore(environment, chunk, bedrockHeight);
            if (!_capturedEnabled || _capturedBusy)
                throw new InvalidOperationException("Captured Caves execution is pending or reentrant.");
            _capturedGuard(environment); _capturedBusy = true;
            try { return PrepareCore(environment, chunk, bedrockHeight); }
            finally { _capturedBusy = false; }
        }
        /// <summary>
        /// Returns the number of voxels changed; chunks that are cloud, modified, already
        /// populated, voxel-less or outside a finite world give 0.
        /// </summary>
        private int PrepareCore(VoxelPlayEnvironment environment, VoxelChunk chunk, float bedrockHeight) {
            if (environment == null || environment.world == null) throw new ArgumentNullException(nameof(environment));
            if (float.IsNaN(bedrockHeight) || float.IsInfinity(bedrockHeight)) throw new ArgumentOutOfRangeException(nameof(bedrockHeight));
            if (chunk == null || chunk.isCloud || chunk.voxels == null || chunk.modified || chunk.isPopulated) return 0;
            if (!environment.world.infinite) { var q=chunk.position-environment.world.center; var e=environment.world.extents; if (Math.Abs(q.x)>e.x||Math.Abs(q.y)>e.y||Math.Abs(q.z)>e.z) return 0; }
            if (Profile.SpawnProbability == 0.0) return 0;
            // chunk.position is treated as the chunk centre, so (24, 8, -8) gives origin (16, 0,
            // -16); the checked cast throws if a coordinate does not fit in an int.
            Vector3Int origin = checked(new Vector3Int((int)(chunk.position.x - 8.0), (int)(chunk.position.y - 8.0), (int)(chunk.position.z - 8.0)));
            int seed = environment.world.seed;
            // Any change of seed, world reference or water level drops the whole cache, since
            // masks built under the old values would be stale.
            if (_seed != seed || _world != environment.world || _waterLevel != environment.waterLevel) { _masks.Clear(); _order.Clear(); _seed = seed; _world = environment.world; _waterLevel = environment.waterLevel; }
            if (!_masks.TryGetValue(origin, out var mask)) {
                mask = BuildMaskCore(seed, origin, environment.waterLevel, null, environment);
                // When 64 masks are cached, the oldest origin is evicted before the new one is
                // added, so the count never exceeds the queue's pre-sized capacity.
                if (_masks.Count == MaximumCachedMasks) _masks.Remove(_order.Dequeue());
                _masks.Add(origin, mask); _order.Enqueue(origin);
            }
            int edited = 0;
            for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++) {
                // Ground is sampled once per column; for example x=3, z=1, y=2 gives index 2*256 +
                // 1*16 + 3 = 531.
                int ground = SampleGround(environment.world.terrainGenerator, origin.x + x, origin.z + z);
                for (int y = 0; y < 16; y++) {
                    int index = y * 256 + z * 16 + x;
                    // Cover is computed in long to avoid overflow: ground 40, origin.y 16, y 5
                    // gives cover 19, which is carved only if MinimumCover is at most 19 and 21
                    // lies above bedrock.
                    if (!mask[index] || ground - ((long)origin.y + y) < Profile.MinimumCover || origin.y + (double)y <= bedrockHeight) continue;
                    if (chunk.microVoxels != null && chunk.microVoxels.ContainsKey(index)) continue;
                    ref Voxel voxel = ref chunk.voxels[index];
                    // Only fully empty voxels (type 0, no content, no water) are rewritten, so
                    // existing terrain and water are never touched.
                    if (voxel.typeIndex == 0 && !voxel.hasContent && !voxel.hasWater) { voxel.typeIndex = 2; edited++; }
                }
            }
            return edited;
        }
        /// <summary>
        /// Clamps the normalized height to [0,1], scales it and floors it: 0.5 with maxHeight 100
        /// and ground offset 10 gives 60.
        /// </summary>
        private static int SampleGround(VoxelPlayTerrainGenerator generator, int x, int z) {
            generator.GetHeightAndMoisture(x, z, out float normalized, out _);
            return Mathf.FloorToInt(Mathf.Clamp01(normalized) * generator.maxHeight + generator.groundOffset.y);
        }
        /// <summary>
        /// Builds a mask with a caller-supplied surface and does not touch the cache; claimed
        /// instances refuse because the array would sit outside captured storage.
        /// </summary>
        internal bool[] BuildMask(int seed, Vector3Int origin, int waterLevel, Func<Vector2Int,int> surface) {
            RequireCapturedNotRetired();
            if (_capturedClaimed) throw new InvalidOperationException("Claimed Caves cannot export independent mask allocations.");
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            return BuildMaskCore(seed, origin, waterLevel, surface, null);
        }
        /// <summary>
        /// Visits owners in a (2*bound+1)² square, skips those whose surface is at or below water,
        /// and rasterizes only owners whose vertical band can reach this chunk.
        /// </summary>
        private bool[] BuildMaskCore(int seed, Vector3Int origin, int waterLevel, Func<Vector2Int,int> surface,
            VoxelPlayEnvironment environment) {
            bool[] mask = new bool[4096];
            _candidates.GetOwnerBounds(origin, out int bound, out int centerX, out int centerZ);
            for (int z = -bound; z <= bound; z++) for (int x = -bound; x <= bound; x++) {
                var owner = checked(new Vector2Int(centerX + x, centerZ + z));
                // Without a surface callback, ground is sampled at the owner cell's centre,
                // owner*16 + 8.
                int surfY = surface != null ? surface(owner) : checked(SampleGround(environment.world.terrainGenerator,
                    owner.x * 16 + 8, owner.y * 16 + 8));
                if (surfY <= waterLevel) continue;
                long afterColumn = Math.Min(surfY + (long)Profile.SurfaceOffset - Profile.Radius,
                    surfY - (long)Profile.MinimumCover - Profile.Radius);
                long afterReach = Math.Min(afterColumn + Profile.VerticalReach, surfY - (long)Profile.MinimumCover - Profile.Radius);
                // Example: surface 60, SurfaceOffset -5, MinimumCover 8, Radius 2, VerticalReach
                // 10 give afterColumn 50 and afterReach 50, so the band is [38, 52]; a chunk at
                // y=32 overlaps it, and one at y=64 is skipped.
                if (!(origin.y + 15L >= afterColumn - Profile.VerticalReach - Profile.Radius && origin.y <= afterReach + Profile.Radius)) continue;
                _candidates.RasterizeOwner(owner, seed, surfY, waterLevel, origin, mask);
            }
            return mask;
        }

        /// <summary>
        /// These model structs are never instantiated; RequireCapturedStorageModel uses them only
        /// to measure sizes.
        /// </summary>
        private struct CandidateModel {
            internal VoxelPlay4CaveProfile Profile;
            internal uint Identity;
        }
        /// <summary>
        /// Mirrors the four-field Entry layout that EntryField checks, measured against a 32-byte
        /// limit.
        /// </summary>
        private struct EntryModel {
            internal int Hash;
            internal int Next;
            internal Vector3Int Key;
            internal bool[] Value;
        }
        /// <summary>
        /// Has one field per instance field of the policy, in declaration order, and is measured
        /// against a 512-byte limit together with two pointer sizes.
        /// </summary>
        private struct PolicyModel {
            internal VoxelPlay4CaveProfile Profile;
            internal VoxelPlay4CaveCandidates Candidates;
            internal Dictionary<Vector3Int, bool[]> Masks;
            internal Queue<Vector3Int> Order;
            internal int? Seed;
            internal WorldDefinition World;
            internal int Water;
            internal bool Claimed;
            internal bool Enabled;
            internal bool Retired;
            internal bool Busy;
            internal Action<VoxelPlayEnvironment> Guard;
        }
        private struct ProfileModel {
            internal ContentKey Identity;
            internal double Spawn;
            internal double Linearity;
            internal double Verticality;
            internal int Min;
            internal int Max;
            internal int Offset;
            internal int Cover;
            internal int Horizontal;
            internal int Vertical;
            internal int Radius;
            internal Hash256 Hash;
        }
    }
}
