/*
 * Captures a read-only image of a voxel engine's tree creation ring and the chunks it reaches, and
 * later re-proves that none of that native state has changed. This image is only valid in the
 * frame it was taken. A static entry point chooses which optional facts to add. The shared Capture
 * method reserves budget, aliases every reached chunk into a table of at most 256 entries, runs
 * the chosen capture steps in a fixed order and validates everything before handing the fence out.
 * Most fields are reflected references to the engine's private containers plus snapshots of their
 * headers and contents, and the Require and Validate methods re-read them and throw on any
 * difference. ExportTreeRing copies the snapshot into a portable image once; the Transfer and
 * Alias methods then check that image against the live source, and Dispose releases every
 * reservation on the owner thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Owns several budget reservations. If capture fails partway, Capture disposes the partly
    /// built fence itself; a fence that is returned must be disposed by its receiver once every
    /// deferred borrow has been returned.
    /// </summary>
    internal sealed class NativeRootTreeRingInputFence : IDisposable
    {
        /// <summary>
        /// Recorded at construction. Validation, borrow return, both retirement paths and Dispose
        /// compare the calling thread with it and throw on any other thread.
        /// </summary>
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// ValidateSource rejects any check made in a later frame, so a fence only proves engine
        /// state inside the frame in which it was built.
        /// </summary>
        private readonly int _frame = Time.frameCount;
        private bool _lookupEnabled;
        /// <summary>
        /// 1 selects the cached-null variant, where the lookup key must map to a cache record whose
        /// chunk and octree are both null; 0 requires the key to be absent from the chunk cache.
        /// </summary>
        private int _lookupState;
        private CachedChunk _lookupSourceEntry;
        private NativeConditionalWriteLookup _lookupWitness;
        private NativeDeferredWriteRow _lookupWrite;
        private int _lookupWriteType;
        /// <summary>
        /// Header values of the chunk cache dictionary plus the pool load index. They are captured
        /// once, and both the conditional lookup checks and the next-vegetation checks compare
        /// against them.
        /// </summary>
        private int _lookupCacheCount, _lookupCacheFree, _lookupCacheVersion, _lookupPoolLoaded;
        private object _lookupEntries, _lookupBuckets, _lookupReady, _lookupCreation;
        private IDictionary _lookupPending;
        private FieldInfo[] _lookupCacheFields;
        private IDisposable _lookupQualification;
        /// <summary>
        /// _immediateNative is the live immediate vegetation ring array and _immediateSnapshot the
        /// clone made at capture. Row checks and exports read from the snapshot and compare it with
        /// the live array.
        /// </summary>
        private Array _immediateNative, _immediateSnapshot;
        private FieldInfo[] _immediateFields;
        /// <summary>
        /// Parallel arrays: slot i holds an admitted vegetation definition and its content key, and
        /// i is the definition alias used in exported rows. _immediateKeyCount says how many slots
        /// are filled.
        /// </summary>
        private VoxelDefinition[] _immediateDefinitions;
        private string[] _immediateKeys;
        private int _immediateFirst, _immediateLast, _immediateCount, _immediateKeyCount;
        private IDisposable _immediateMetadata, _immediateStorage;
        private NativeNextVegetationDestination _nextVegetation;
        private NativeReadyWriteSource _ready;
        private NativeVegetationOrientationSource _orientation;
        private IDisposable _orientationPreparation;
        private NativeWholeTreeSource _wholeTree;
        private VoxelPlayEnvironment _source;
        private WorldDefinition _world;
        private NativeRootModelInputFence _modelFence;
        private NativeTreeModelImage _models;
        private NativeStorageBudget _budget;
        /// <summary>
        /// _native is the live tree ring array of 20000 rows; _snapshot is the clone taken after
        /// the first full validation pass and is the source of every exported row.
        /// </summary>
        private Array _native, _snapshot;
        private ModelDefinition[] _modelAliases;
        /// <summary>
        /// Parallel alias tables filled by IncludeChunk: the chunk reference, its voxel array as
        /// seen at admission, and a fact record holding position and allowTrees. Index i in each
        /// table is the chunk alias.
        /// </summary>
        private VoxelChunk[] _chunks;
        private Voxel[][] _voxels;
        private NativeTreeChunkFact[] _facts;
        private VoxelChunk[] _pool;
        private Dictionary<long, CachedChunk> _cache;
        private int _first, _last, _count, _chunkCount;
        /// <summary>
        /// _metadata is the base reservation made in Capture. _ticket is the per-chunk reservation,
        /// taken only after every alias is known.
        /// </summary>
        private IDisposable _metadata, _ticket;
        private bool _closed, _exported;
        private NativeTreeRingImage _exportedImage;
        /// <summary>
        /// Number of outstanding RetainDeferredSource calls, capped at 64. Dispose requires zero,
        /// and the retirement methods require it to equal the count the caller declares.
        /// </summary>
        private int _deferredSourceBorrows;

        /// <summary>
        /// True for every entry point except CaptureForTreeRingImage. It enables the refresh
        /// HashSet manifest, its snapshot, and the structural checks in ValidateRefresh.
        /// </summary>
        private bool _includeRefresh;
        private object _refreshOwner;
        private Array _refreshSlots, _refreshSnapshot;
        /// <summary>
        /// Bucket heads and their snapshot. A head stores a slot index plus one, so a value of 0
        /// marks an empty bucket.
        /// </summary>
        private int[] _refreshBuckets, _refreshBucketSnapshot;
        private int _refreshCount, _refreshLast, _refreshFree, _refreshVersion, _refreshCapacity, _refreshBucketCapacity;
        private IDisposable _refreshMetadata, _refreshTicket;
        private IDisposable _requiredMetadata;
        /// <summary>
        /// Sorted, duplicate-free list of chunk coordinates that must be read. Each coordinate is
        /// paired with its chunk alias once AppendRequiredAliases has run.
        /// </summary>
        private RequiredAlias[] _required;

        /// <summary>
        /// Entry point for required-read capture plus a conditional write lookup whose chunk key
        /// must be absent from the chunk cache.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithConditionalWriteLookup(
            VoxelPlayEnvironment source,
            NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,
            VoxelTemplatePlan borrowedPlan,
            NativeStorageBudget budget,
            NativeDeadline originalDeadline,
            long sharedCeiling)
        {
            if (borrowedPlan == null)
                throw new ArgumentNullException("borrowedPlan");
            // Positional flags turn on refresh, the required plan and the conditional lookup, and
            // keep cached-null off. Every other optional capture stays disabled.
            return Capture(source, modelFence, models, budget, originalDeadline, sharedCeiling,
                true, borrowedPlan, true, false, false, false, false, false, false, null, false);
        }

        /// <summary>
        /// Same as the conditional lookup entry point, except that the selected key must map to a
        /// cache record whose chunk and octree are both null.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithCachedNullWriteLookup(
            VoxelPlayEnvironment source,
            NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,
            VoxelTemplatePlan borrowedPlan,
            NativeStorageBudget budget,
            NativeDeadline originalDeadline,
            long sharedCeiling)
        {
            if (borrowedPlan == null)
                throw new ArgumentNullException("borrowedPlan");
            // The second true sets _lookupState to 1, which switches RequireLookupState to the
            // cached-null rule.
            return Capture(source, modelFence, models, budget, originalDeadline, sharedCeiling,
                true, borrowedPlan, true, true, false, false, false, false, false, null, false);
        }

        /// <summary>
        /// Runs last among the optional captures in Capture. It qualifies the runtime, binds the
        /// three deferred write containers, snapshots the cache headers, picks the pending write
        /// with the lowest chunk hash, and records a witness that later validation must reproduce
        /// exactly.
        /// </summary>
        private void CaptureConditionalWriteLookup()
        {
            // The reservation is stored on the fence before any check below can throw, so
            // Capture's cleanup of the partly built fence still releases it in Dispose.
            _lookupQualification = _budget.ReserveAuthorityProof(4096L);
            // Reflection over private layouts is accepted only on one pinned editor version, the
            // Linux editor platform, a 64-bit process and a pinned core-library module identity,
            // and only while both witness structs stay within 64 bytes.
            if (UnityEngine.Application.unityVersion != "6000.6.4f1" ||
                UnityEngine.Application.platform != RuntimePlatform.LinuxEditor || IntPtr.Size != 8 ||
                typeof(object).Assembly.ManifestModule.ModuleVersionId != new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb") ||
                UnsafeUtility.SizeOf<NativeConditionalWriteLookup>() > 64 ||
                UnsafeUtility.SizeOf<NativeDeferredWriteRow>() > 64)
                throw new NotSupportedException("Conditional WRITE lookup layout/runtime is unqualified.");
            // The engine's pending-write map, ready hash queue and pending creation queue are read
            // by field name. Each must have its exact concrete type, or capture stops.
            _lookupPending = NativeDeferredLayout.Read(_source, "pendingDeferredVoxelWrites") as IDictionary;
            _lookupReady = NativeDeferredLayout.Read(_source, "readyDeferredVoxelWriteHashes");
            _lookupCreation = NativeDeferredLayout.Read(_source, "pendingDeferredVoxelWriteChunks");
            if (_lookupPending == null || _lookupPending.GetType() != NativeDeferredLayout.Map ||
                _lookupReady == null || _lookupReady.GetType() != typeof(Queue<long>) ||
                _lookupCreation == null || _lookupCreation.GetType() != NativeDeferredLayout.Types[2] ||
                _cache == null || _cache.GetType() != typeof(Dictionary<long, CachedChunk>))
                throw new NotSupportedException("Conditional WRITE lookup requires exact native container types.");
            // Must run before selection, because RequireLookupState and every later validation
            // compare against the cache headers it stores.
            PrepareLookupCacheFields();
            long hash;
            // Only the first row of the chosen list is recorded. Its type index and row contents
            // become part of the witness that later reselection must match.
            object represented = SelectConditionalWrite(out hash);
            _lookupWrite = NativeDeferredLayout.WriteRow(represented, 0);
            _lookupWriteType = (ushort)NativeDeferredLayout.Read(represented, "typeIndex");
            _lookupWitness = new NativeConditionalWriteLookup{
                Enabled = true, Hash = hash, Coordinate = NativeConditionalWriteLookup.Decode(hash),
                VoxelIndex = _lookupWrite.Index, State = _lookupState
            };
            _lookupWitness.RequireShape();
            // In the cached-null variant the record object itself is kept, so later checks can
            // prove it is the same object rather than merely an equal one.
            if (_lookupState == 1)
            {
                if (!_cache.TryGetValue(hash, out _lookupSourceEntry) || _lookupSourceEntry == null ||
                    _lookupSourceEntry.GetType() != typeof(CachedChunk) ||
                    (object)_lookupSourceEntry.chunk != null || _lookupSourceEntry.octree != null)
                    throw new InvalidOperationException("INCOMPLETE: cachedNULL WRITE lookup requires exact native CachedChunk with chunk AND octree CLRNULL.");
            }
            // Runs the same state rule that validation repeats, so a capture that would fail its
            // first validation is rejected here.
            RequireLookupState();
        }

        /// <summary>
        /// Looks up nine private fields of the cache dictionary and of the environment, checks
        /// their declared types, and stores the values that later checks compare by reference or by
        /// value.
        /// </summary>
        private void PrepareLookupCacheFields()
        {
            _lookupCacheFields = new FieldInfo[9];
            _lookupCacheFields[0] = NativeTreeRingLayout.Field(_cache.GetType(), "_entries");
            _lookupCacheFields[1] = NativeTreeRingLayout.Field(_cache.GetType(), "_buckets");
            _lookupCacheFields[2] = NativeTreeRingLayout.Field(_cache.GetType(), "_count");
            _lookupCacheFields[3] = NativeTreeRingLayout.Field(_cache.GetType(), "_freeCount");
            _lookupCacheFields[4] = NativeTreeRingLayout.Field(_cache.GetType(), "_version");
            _lookupCacheFields[5] = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "cachedChunks");
            _lookupCacheFields[6] = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "chunksPool");
            _lookupCacheFields[7] = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "chunksPoolLoadIndex");
            _lookupCacheFields[8] = NativeTreeRingLayout.Field(_cache.GetType(), "_comparer");
            // Slots 0 and 1 must be arrays. Slots 2 to 4 and slot 7 must be int. Slot 5 must be
            // the exact cache dictionary type, slot 6 the pool array type, and slot 8 the long
            // comparer interface. Any other shape means the private layout differs.
            for (int i = 0; i < _lookupCacheFields.Length; i++)
            {
                FieldInfo field = _lookupCacheFields[i];
                if (field.Name.Length > 64 ||
                    (i < 2 && !field.FieldType.IsArray) ||
                    (i >= 5 && i != 7 && (i == 5
                        ? field.FieldType != typeof(Dictionary<long, CachedChunk>)
                        : (i == 6 ? field.FieldType != typeof(VoxelChunk[])
                            : field.FieldType != typeof(IEqualityComparer<long>)))) ||
                    (i == 7 && field.FieldType != typeof(int)) ||
                    (i >= 2 && i < 5 && field.FieldType != typeof(int)))
                    throw new NotSupportedException("Conditional WRITE lookup cache layout changed.");
            }
            _lookupEntries = _lookupCacheFields[0].GetValue(_cache);
            _lookupBuckets = _lookupCacheFields[1].GetValue(_cache);
            _lookupCacheCount = (int)_lookupCacheFields[2].GetValue(_cache);
            _lookupCacheFree = (int)_lookupCacheFields[3].GetValue(_cache);
            _lookupCacheVersion = (int)_lookupCacheFields[4].GetValue(_cache);
            // Entries and buckets must be non-null and of equal length before their references are
            // trusted as the cache's backing.
            if (_lookupEntries == null || _lookupBuckets == null || ((Array)_lookupEntries).Length != ((Array)_lookupBuckets).Length)
                throw new NotSupportedException("Conditional WRITE lookup cache backing is unsupported.");
            _lookupPoolLoaded = (int)_lookupCacheFields[7].GetValue(_source);
            // A null comparer field means the dictionary hashes keys with its implicit default,
            // which this code requires.
            if (_lookupCacheFields[8].GetValue(_cache) != null)
                throw new NotSupportedException("Conditional WRITE lookup cache requires pinned implicit default comparer.");
        }

        /// <summary>
        /// Returns the first row of the non-empty pending list with the smallest key. For example,
        /// if keys 7 and -3 both have rows, hash becomes -3. Empty lists are skipped, and a list of
        /// any other type aborts.
        /// </summary>
        private object SelectConditionalWrite(out long hash)
        {
            _models.Check(false);
            // Both queues must be empty, so the chosen write is still only pending and has not yet
            // been scheduled for dispatch or creation.
            if (NativeDeferredLayout.Int(_lookupReady, "_size") != 0 || NativeDeferredLayout.Int(_lookupCreation, "_size") != 0)
                throw new InvalidOperationException("Conditional WRITE lookup requires empty ready/creation queues, not scheduled work.");
            bool any = false;
            hash = 0L;
            object represented = null;
            foreach (DictionaryEntry entry in _lookupPending)
            {
                _models.Check(false);
                if (entry.Value == null || entry.Value.GetType() != NativeDeferredLayout.List)
                    throw new NotSupportedException("Conditional WRITE lookup list type changed.");
                IList list = (IList)entry.Value;
                if (list.Count == 0)
                    continue;
                long key = (long)entry.Key;
                // The any flag lets the first non-empty key win outright, so a negative key is
                // never compared against the initial zero.
                if (!any || key < hash)
                {
                    any = true;
                    hash = key;
                    represented = list[0];
                }
            }
            // Throws when the map is empty or every list in it is empty.
            if (!any)
                throw new InvalidOperationException("Conditional WRITE lookup has no actual pending operand.");
            return represented;
        }

        /// <summary>
        /// In state 1 the cache must still hold the very same record object with both chunk and
        /// octree null. In state 0 the key must still be missing from the cache.
        /// </summary>
        private void RequireLookupState()
        {
            if (_lookupState == 1)
            {
                if (!_cache.TryGetValue(_lookupWitness.Hash, out CachedChunk value) || !ReferenceEquals(value, _lookupSourceEntry) ||
                    value == null || value.GetType() != typeof(CachedChunk) || (object)value.chunk != null || value.octree != null)
                    throw new InvalidOperationException("CachedNULL WRITE source record identity or raw references changed.");
            }
            else if (_cache.TryGetValue(_lookupWitness.Hash, out _))
                throw new InvalidOperationException("Conditional WRITE lookup requires missing ENTRY; cached NULL/destroyed/present are distinct unsupported states.");
        }

        /// <summary>
        /// Re-proves the lookup capture. Every container and cache header must be unchanged,
        /// reselection must give the same key, type index and row, and the cache state rule must
        /// still hold.
        /// </summary>
        private void ValidateConditionalWriteLookup()
        {
            if (NativeDeferredLayout.Read(_source, "pendingDeferredVoxelWrites") != _lookupPending ||
                NativeDeferredLayout.Read(_source, "readyDeferredVoxelWriteHashes") != _lookupReady ||
                NativeDeferredLayout.Read(_source, "pendingDeferredVoxelWriteChunks") != _lookupCreation ||
                !ReferenceEquals(_lookupCacheFields[5].GetValue(_source), _cache) || !ReferenceEquals(_lookupCacheFields[6].GetValue(_source), _pool) ||
                (int)_lookupCacheFields[7].GetValue(_source) != _lookupPoolLoaded || _lookupCacheFields[8].GetValue(_cache) != null ||
                !ReferenceEquals(_lookupCacheFields[0].GetValue(_cache), _lookupEntries) ||
                !ReferenceEquals(_lookupCacheFields[1].GetValue(_cache), _lookupBuckets) ||
                (int)_lookupCacheFields[2].GetValue(_cache) != _lookupCacheCount ||
                (int)_lookupCacheFields[3].GetValue(_cache) != _lookupCacheFree ||
                (int)_lookupCacheFields[4].GetValue(_cache) != _lookupCacheVersion)
                throw new InvalidOperationException("Conditional WRITE lookup cache/pool/container headers changed.");
            long hash;
            object represented = SelectConditionalWrite(out hash);
            if (hash != _lookupWitness.Hash || (ushort)NativeDeferredLayout.Read(represented, "typeIndex") != _lookupWriteType ||
                !NativeDeferredLayout.WriteRow(represented, 0).Same(_lookupWrite))
                throw new InvalidOperationException("Conditional WRITE lookup selected conditional row changed.");
            _lookupWitness.RequireShape();
            RequireLookupState();
        }

        /// <summary>
        /// Drops references only. The qualification reservation is released separately in Dispose.
        /// </summary>
        private void ClearConditionalWriteLookup()
        {
            _lookupSourceEntry = null;
            _lookupWitness = default(NativeConditionalWriteLookup);
            _lookupWrite = default(NativeDeferredWriteRow);
            _lookupPending = null;
            _lookupReady = null;
            _lookupCreation = null;
            _lookupEntries = null;
            _lookupBuckets = null;
            if (_lookupCacheFields != null)
                Array.Clear(_lookupCacheFields, 0, _lookupCacheFields.Length);
            _lookupCacheFields = null;
        }

        /// <summary>
        /// Entry point for growth with an explicit nonnegative count. It also enables the immediate
        /// ring, next destination and orientation flags that this step depends on.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithExplicitGrowth(
            VoxelPlayEnvironment source, NativeRootModelInputFence models, NativeTreeModelImage image,
            VoxelTemplatePlan plan, NativeStorageBudget budget, NativeDeadline deadline, long end)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return Capture(source, models, image, budget, deadline, end, true, plan,
                false, false, true, true, true, true, false, null, false);
        }

        /// <summary>
        /// Replays explicit vegetation growth from the next destination. It reads the selected
        /// row's count and direction, walks each addressed voxel in order, and records one read per
        /// reached voxel until the first stop reason.
        /// </summary>
        private void CaptureExplicitGrowth()
        {
            // Growth qualification is requested, and the orientation owner created here also holds
            // the growth header and reads.
            PrepareOrientationOwner(true);
            VoxelDefinition definition = OrientationDefinition();
            object selected = _immediateSnapshot.GetValue(_nextVegetation.Slot);
            int raw = (int)_immediateFields[5].GetValue(selected);
            int direction = (int)_immediateFields[6].GetValue(selected);
            // Only a nonnegative count together with a direction of exactly 1 or -1 is handled.
            if (raw < 0 || (direction != 1 && direction != -1))
                throw new InvalidOperationException("INCOMPLETE actual first vegetation row outside explicit nonnegative/unit-direction profile.");
            NativeExplicitVegetationGrowthHeader header = new NativeExplicitVegetationGrowthHeader
            {
                Enabled = true, Slot = _nextVegetation.Slot, DefinitionKey = FindImmediateDefinition(definition),
                Remaining = raw, Direction = direction, AllowModified = (bool)_immediateFields[7].GetValue(selected),
                EnableVegetation = _source.enableVegetation, IsVegetation = definition.isVegetation,
                Potential = NativeExplicitVegetationGrowth.MeasurePotential(raw, direction), RefreshTrue = true
            };
            // Storage is reserved before the read array is allocated: 32 bytes plus 32 per
            // potential read, so a potential of 5 reserves 192 bytes.
            _orientation.GrowthStorage = _budget.ReserveAuthorityProof(checked(32L + 32L * header.Potential));
            if (header.Potential > int.MaxValue)
                throw new NotSupportedException("Explicit growth potential exceeds managed array length.");
            _orientation.GrowthReads = new NativeExplicitVegetationGrowthRead[(int)header.Potential];
            // With vegetation disabled nothing is read, stop reason 1 is recorded, and
            // ReachedCount stays 0.
            if (!header.EnableVegetation) header.StopReason = 1;
            else for (long ordinal = 0; ordinal < header.Potential; ordinal++)
            {
                _models.Check(false);
                var address = NativeExplicitVegetationGrowth.Address(_nextVegetation.Coordinate, _nextVegetation.VoxelIndex, raw, ordinal, direction);
                // Each reached chunk is admitted to the alias table so that later validation and
                // export cover it.
                VoxelChunk chunk = GrowthPhysical(address.Coordinate); IncludeChunk(chunk, -1);
                var record = new NativeExplicitVegetationGrowthRead { Coordinate = address.Coordinate, VoxelIndex = address.VoxelIndex, Alias = FindChunk(chunk), Remaining = checked(raw - (int)ordinal) };
                // Stop reasons, in check order: 3 when the chunk forbids trees, 4 when the chunk
                // is modified and the row does not allow that, 5 when voxel opacity is 15 or more,
                // 6 when the definition is not vegetation.
                if (!chunk.allowTrees) record.StopReason = 3;
                else if (!header.AllowModified && chunk.modified) record.StopReason = 4;
                else
                {
                    Voxel voxel = chunk.voxels[address.VoxelIndex]; record.Opaque = voxel.opaque;
                    if (voxel.opaque >= 15) record.StopReason = 5;
                    else { RequireGrowthWriteProfile(chunk, definition, voxel, true); if (!header.IsVegetation) record.StopReason = 6; }
                }
                // ReachedCount doubles as the write index, so reads form a contiguous prefix and
                // the rest of the array stays default.
                _orientation.GrowthReads[header.ReachedCount++] = record;
                if (record.StopReason != 0) { header.StopReason = record.StopReason; break; }
            }
            _orientation.GrowthHeader = header;
            // The replay check runs once at capture, so a mismatch surfaces before the fence is
            // returned.
            RequireExplicitGrowth();
        }

        /// <summary>
        /// Reads one growth step for native growth. It looks up the physical chunk, optionally
        /// admits it, and applies the same stop checks as explicit growth. With capture false it
        /// only verifies, and it requires the chunk to already have an alias.
        /// </summary>
        private NativeExplicitVegetationGrowthRead ReadGrowthFact(
            NativeExplicitVegetationAddress address, int remaining, VoxelDefinition definition,
            bool allowModified, bool capture)
        {
            VoxelChunk chunk = GrowthPhysical(address.Coordinate);
            if (capture) IncludeChunk(chunk, -1);
            int alias = FindChunk(chunk);
            // During verification, an unadmitted chunk means the set of reached chunks differs
            // from capture.
            if (alias < 0) throw new InvalidOperationException("Growth reached alias is not admitted.");
            NativeExplicitVegetationGrowthRead record = new NativeExplicitVegetationGrowthRead
            {
                Coordinate = address.Coordinate, VoxelIndex = address.VoxelIndex, Alias = alias, Remaining = remaining
            };
            // Stop codes match the explicit growth loop, so both paths produce comparable records
            // of the same type.
            if (!chunk.allowTrees) record.StopReason = 3;
            else if (!allowModified && chunk.modified) record.StopReason = 4;
            else
            {
                Voxel voxel = chunk.voxels[address.VoxelIndex]; record.Opaque = voxel.opaque;
                if (voxel.opaque >= 15)
                    record.StopReason = 5;
                else
                {
                    RequireGrowthWriteProfile(chunk, definition, voxel, capture);
                    if (!definition.isVegetation) record.StopReason = 6;
                }
            }
            return record;
        }

        /// <summary>
        /// Returns the cached chunk at a coordinate after checking the orientation profile and the
        /// engine's chunk membership. A missing key, or a null or destroyed chunk, throws.
        /// </summary>
        private VoxelChunk GrowthPhysical(ChunkCoord coordinate)
        {
            if (!_cache.TryGetValue(RequiredHash(coordinate), out CachedChunk entry) || entry == null || entry.chunk == null || entry.chunk == null)
                throw new InvalidOperationException("INCOMPLETE actually reached growth physical destination missing/cachedNULL/destroyed.");
            VoxelChunk chunk = entry.chunk;
            RequireOrientationProfile(chunk);
            NativeTreeRingLayout.RequireMember(_source, chunk, NativeConditionalWriteLookup.Center(coordinate), chunk.voxels);
            return chunk;
        }

        /// <summary>
        /// Rejects micro voxels, emitting definitions, and chunks whose lightmap is already built
        /// under global illumination. For target type indexes above 2 it also requires the engine's
        /// light lookup table to exist, be current, and hold 0 for that type.
        /// </summary>
        private void RequireGrowthWriteProfile(
            VoxelChunk chunk, VoxelDefinition definition, Voxel raw, bool capture)
        {
            if (definition.usesMicroVoxels || definition.lightIntensity != 0 || (_source.globalIllumination && chunk.isPopulated && !chunk.needsLightmapRebuild))
                throw new InvalidOperationException("INCOMPLETE growth micro/emission/lighting side effects unsupported.");
            // Type indexes 0 to 2 skip the lookup table checks.
            if (raw.typeIndex <= 2) return;
            // The table descriptors and values are captured only once, by the first capture call
            // that reaches a type above 2. Every later call compares against them.
            if (capture && _orientation.LookupFields == null)
            {
                _orientation.LookupFields = new[]
                {
                    NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "lightIntensityByType"),
                    NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "lightIntensityLookupVersion"),
                    NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "voxelDefinitionsVersion")
                };
                foreach (FieldInfo field in _orientation.LookupFields)
                    if (field.Name.Length > 64 || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo")
                        throw new NotSupportedException("Growth LUT descriptor profile changed.");
                if (_orientation.LookupFields[0].FieldType != typeof(byte[]) || _orientation.LookupFields[1].FieldType != typeof(int) || _orientation.LookupFields[2].FieldType != typeof(int))
                    throw new NotSupportedException("Growth LUT native field types changed.");
                _orientation.Lookup = (byte[])_orientation.LookupFields[0].GetValue(_source);
                _orientation.LookupVersion = (int)_orientation.LookupFields[1].GetValue(_source);
            }
            FieldInfo[] fields = _orientation.LookupFields;
            // Re-verifies each stored descriptor's runtime type, declaring type, name and field
            // type on every call.
            if (fields != null)
            {
                if (fields.Length != 3)
                    throw new InvalidOperationException("Growth LUT descriptor vector shape changed.");
                for (int i = 0; i < 3; i++)
                {
                    FieldInfo field = fields[i];
                    string name = i == 0 ? "lightIntensityByType" : (i == 1 ? "lightIntensityLookupVersion" : "voxelDefinitionsVersion");
                    if (field == null || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" ||
                        field.DeclaringType != typeof(VoxelPlayEnvironment) || field.Name != name ||
                        field.FieldType != (i == 0 ? typeof(byte[]) : typeof(int)))
                        throw new InvalidOperationException("Growth LUT closed descriptor profile changed.");
                }
            }
            // Both version fields must equal the captured lookup version, the table must cover
            // every defined voxel type, and the entry for the target type must be 0.
            if (fields == null || _orientation.Lookup == null || !ReferenceEquals(fields[0].GetValue(_source), _orientation.Lookup) ||
                _orientation.Lookup.Length < _source.voxelDefinitionsCount || (int)fields[1].GetValue(_source) != _orientation.LookupVersion ||
                (int)fields[2].GetValue(_source) != _orientation.LookupVersion || raw.typeIndex >= _orientation.Lookup.Length ||
                _orientation.Lookup[(int)raw.typeIndex] != 0)
                throw new InvalidOperationException("INCOMPLETE growth actual emitter LUT missing/stale/nonzero or changed.");
        }

        /// <summary>
        /// Re-proves explicit growth. It recomputes the header from the live ring row and
        /// definition, re-walks every address up to the first stop, and checks that each unreached
        /// record is still default.
        /// </summary>
        private void RequireExplicitGrowth()
        {
            if (_orientation == null || !_orientation.GrowthHeader.Enabled) return;
            // Explicit growth and plain orientation facts never coexist in one owner.
            if (_orientation.Header.Enabled || _orientation.Reads != null)
                throw new InvalidOperationException("Growth request acquired orientation-only branch facts.");
            RequireNextVegetationDestination();
            VoxelDefinition definition = OrientationDefinition();
            NativeExplicitVegetationGrowthHeader header = _orientation.GrowthHeader;
            object selected = _immediateNative.GetValue(_nextVegetation.Slot);
            if (header.Slot != _nextVegetation.Slot || header.DefinitionKey != FindImmediateDefinition(definition) ||
                header.Remaining != (int)_immediateFields[5].GetValue(selected) ||
                header.Direction != (int)_immediateFields[6].GetValue(selected) ||
                header.AllowModified != (bool)_immediateFields[7].GetValue(selected) ||
                header.EnableVegetation != _source.enableVegetation || header.IsVegetation != definition.isVegetation || !header.RefreshTrue ||
                header.Potential != NativeExplicitVegetationGrowth.MeasurePotential(header.Remaining, header.Direction) ||
                _orientation.GrowthReads == null || _orientation.GrowthReads.Length != header.Potential)
                throw new InvalidOperationException("Explicit growth selected row/VD/header changed.");
            // stop starts at 1 when vegetation is disabled, matching the capture path that reads
            // nothing.
            int count = 0, stop = header.EnableVegetation ? 0 : 1;
            if (header.EnableVegetation) for (long ordinal = 0; ordinal < header.Potential; ordinal++)
            {
                _models.Check(false);
                var address = NativeExplicitVegetationGrowth.Address(_nextVegetation.Coordinate, _nextVegetation.VoxelIndex, header.Remaining, ordinal, header.Direction);
                VoxelChunk chunk = GrowthPhysical(address.Coordinate); var record = _orientation.GrowthReads[ordinal]; byte readStop = 0, opaque = 0;
                // The stored alias must still name the same chunk object and the same voxel array
                // as at capture.
                if (record.Coordinate != address.Coordinate || record.VoxelIndex != address.VoxelIndex || record.Remaining != header.Remaining - ordinal ||
                    record.Alias < 0 || record.Alias >= _chunkCount || !ReferenceEquals(_chunks[record.Alias], chunk) || !ReferenceEquals(_voxels[record.Alias], chunk.voxels))
                    throw new InvalidOperationException("Explicit growth reached physical address/alias changed.");
                if (!chunk.allowTrees) readStop = 3;
                else if (!header.AllowModified && chunk.modified) readStop = 4;
                else
                {
                    Voxel voxel = chunk.voxels[address.VoxelIndex]; opaque = voxel.opaque;
                    if (opaque >= 15) readStop = 5;
                    else { RequireGrowthWriteProfile(chunk, definition, voxel, false); if (!header.IsVegetation) readStop = 6; }
                }
                if (record.Opaque != opaque || record.StopReason != readStop) throw new InvalidOperationException("Explicit growth native guard/read changed.");
                count++; if (readStop != 0) { stop = readStop; break; }
            }
            // Both the number of reached reads and the stop code must equal the header values.
            if (count != header.ReachedCount || stop != header.StopReason)
                throw new InvalidOperationException("Explicit growth reached prefix/stop changed.");
            // Entries past the reached prefix must still be default.
            for (int i = count; i < _orientation.GrowthReads.Length; i++)
            {
                _models.Check(false);
                if (!_orientation.GrowthReads[i].Same(default(NativeExplicitVegetationGrowthRead)))
                    throw new InvalidOperationException("Explicit growth inactive/default record changed.");
            }
        }

        /// <summary>
        /// Checks the exported image against the live growth facts. Without growth, the image must
        /// carry no growth data at all.
        /// </summary>
        private void RequireGrowthTransfer(NativeTreeRingImage image)
        {
            if (_orientation == null || !_orientation.GrowthHeader.Enabled)
            {
                if (image.GrowthHeader.Enabled || image.GrowthReads != null)
                    throw new InvalidOperationException("Orientation-only request acquired growth facts.");
                return;
            }
            RequireExplicitGrowth();
            NativeExplicitVegetationGrowthHeader header = _orientation.GrowthHeader;
            // A growth image must not also carry orientation-only data.
            if (!header.Same(image.GrowthHeader) || image.OrientationHeader.Enabled || image.OrientationReads != null ||
                image.OrientationResult || image.GrowthReads == null || image.GrowthReads.Length != header.Potential)
                throw new InvalidOperationException("Explicit growth portable header/profile/shape changed.");
            for (int i = 0; i < image.GrowthReads.Length; i++)
            {
                _models.Check(false);
                if (!_orientation.GrowthReads[i].Same(image.GrowthReads[i]))
                    throw new InvalidOperationException("Explicit growth portable full record changed.");
            }
        }

        /// <summary>
        /// Entry point that adds only the immediate vegetation ring capture on top of the
        /// required-read capture.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithImmediateVegetation(
            VoxelPlayEnvironment source, NativeRootModelInputFence modelFence, NativeTreeModelImage models,
            VoxelTemplatePlan borrowedPlan, NativeStorageBudget budget, NativeDeadline deadline, long end)
        {
            if (borrowedPlan == null) throw new ArgumentNullException("borrowedPlan");
            return Capture(source, modelFence, models, budget, deadline, end, true, borrowedPlan,
                false, false, true, false, false, false, false, null, false);
        }

        /// <summary>
        /// Binds the engine's 20000-row immediate vegetation ring and clones it. It then builds a
        /// table of each distinct non-null definition in the ring, together with the single content
        /// key bound to that definition.
        /// </summary>
        private void CaptureImmediateVegetation()
        {
            _immediateMetadata = _budget.ReserveAuthorityProof(8192L);
            _immediateFields = NativeImmediateVegetationLayout.Prepare();
            _immediateNative = _immediateFields[0].GetValue(_source) as Array;
            if (_immediateNative == null || _immediateNative.GetType() != _immediateFields[0].FieldType || _immediateNative.Length != 20000)
                throw new InvalidOperationException("Immediate vegetation native backing changed.");
            _immediateFirst = (int)_immediateFields[1].GetValue(_source);
            _immediateLast = (int)_immediateFields[2].GetValue(_source);
            _immediateCount = _source.vegetationInCreationQueueCount;
            // Validation of the first and last indexes and the count is delegated to the layout
            // helper.
            NativeImmediateVegetationLayout.Header(_immediateFirst, _immediateLast, _immediateCount);
            IxdeZaPackRuntimeBindings deferredBindings = _modelFence.RequireDeferredBindings(_source.world);
            int bindingCount = deferredBindings.VoxelBindings.Count;
            long keyBytes = 0L;
            // Sums the UTF-8 byte counts of all binding keys to size the storage reservation.
            foreach (VoxelPlay4Binding binding in deferredBindings.VoxelBindings)
            {
                _models.Check(false);
                keyBytes = checked(keyBytes + Encoding.UTF8.GetByteCount(_models.Content.GetDeclaration(binding.Content).Key.Value));
            }
            // Reservation is 1280000 bytes plus 512 per binding plus 4 per key byte. With 3
            // bindings and 30 key bytes that is 1281656.
            _immediateStorage = _budget.ReserveAuthorityProof(checked(
                1280000L + 512L * bindingCount + 4L * keyBytes));
            _immediateDefinitions = new VoxelDefinition[bindingCount];
            _immediateKeys = new string[bindingCount];
            // Later checks compare the live rows with this clone, so any row change after this
            // point is detected.
            _immediateSnapshot = (Array)_immediateNative.Clone();
            for (int i = 0; i < _immediateSnapshot.Length; i++)
            {
                _models.Check(false);
                VoxelDefinition definition = (VoxelDefinition)_immediateFields[4].GetValue(_immediateSnapshot.GetValue(i));
                // A true null definition marks an empty row and is skipped. The Unity null test
                // that follows catches a destroyed object that is not a true null.
                if ((object)definition == null) continue;
                if (definition == null) throw new InvalidOperationException("Immediate vegetation contains destroyed VD, not NULL.");
                // Definitions already admitted are not examined again.
                if (FindImmediateDefinition(definition) >= 0) continue;
                string key = null;
                // Every binding to this definition must share one key; two different keys for the
                // same definition are rejected.
                foreach (VoxelPlay4Binding binding in deferredBindings.VoxelBindings)
                {
                    if (!ReferenceEquals(binding.Definition, definition)) continue;
                    string declaration = _models.Content.GetDeclaration(binding.Content).Key.Value;
                    if (key != null && !string.Equals(key, declaration, StringComparison.Ordinal))
                        throw new InvalidOperationException("Immediate vegetation VD aliases different keys.");
                    key = declaration;
                }
                // The definition must also sit at its own index in the engine's definition array,
                // within the defined count.
                if (key == null || definition.index >= _source.voxelDefinitionsCount || definition.index >= _source.voxelDefinitions.Length || !ReferenceEquals(_source.voxelDefinitions[definition.index], definition))
                    throw new InvalidOperationException("Immediate vegetation nonNULL VD lacks exact stable native binding.");
                // A key already taken by another definition is rejected, so keys and definitions
                // map one to one.
                for (int j = 0; j < _immediateKeyCount; j++) if (string.Equals(_immediateKeys[j], key, StringComparison.Ordinal))
                    throw new InvalidOperationException("Immediate vegetation key aliases different native definitions.");
                // The table can never hold more entries than there are bindings.
                if (_immediateKeyCount >= bindingCount) throw new InvalidOperationException("Immediate vegetation key map exceeds admitted binding count.");
                _immediateDefinitions[_immediateKeyCount] = definition; _immediateKeys[_immediateKeyCount++] = key;
            }
            RequireImmediateVegetationCurrent();
        }

        /// <summary>
        /// Returns the alias index for an admitted definition, -1 for a true null, and -2 for a
        /// definition outside the table. Callers treat -2 as a change.
        /// </summary>
        private int FindImmediateDefinition(VoxelDefinition definition)
        {
            if ((object)definition == null) return -1;
            for (int i = 0; i < _immediateKeyCount; i++) if (ReferenceEquals(definition, _immediateDefinitions[i])) return i;
            return -2;
        }

        /// <summary>
        /// Re-checks the ring array reference and length, the head indexes and count, every row
        /// against its clone, and each admitted definition's index slot and key binding.
        /// </summary>
        private void RequireImmediateVegetationCurrent()
        {
            if (_immediateFields[0].GetValue(_source) != _immediateNative || _immediateNative.Length != 20000 ||
                (int)_immediateFields[1].GetValue(_source) != _immediateFirst || (int)_immediateFields[2].GetValue(_source) != _immediateLast ||
                _source.vegetationInCreationQueueCount != _immediateCount)
                throw new InvalidOperationException("Immediate vegetation native backing/header changed.");
            for (int i = 0; i < _immediateNative.Length; i++)
            {
                _models.Check(false);
                object current = _immediateNative.GetValue(i), snapshot = _immediateSnapshot.GetValue(i);
                // Definition references are compared by reference, and the rest of each row
                // through the layout helper with alias 0 on both sides.
                if (_immediateFields[4].GetValue(current) != _immediateFields[4].GetValue(snapshot) ||
                    !NativeImmediateVegetationLayout.Read(current, 0, _immediateFields).Same(NativeImmediateVegetationLayout.Read(snapshot, 0, _immediateFields)))
                    throw new InvalidOperationException("Immediate vegetation raw row changed.");
            }
            IxdeZaPackRuntimeBindings deferredBindings = _modelFence.RequireDeferredBindings(_source.world);
            for (int i = 0; i < _immediateKeyCount; i++)
            {
                _models.Check(false);
                VoxelDefinition definition = _immediateDefinitions[i]; bool bound = false;
                if (definition == null || definition.index >= _source.voxelDefinitionsCount || definition.index >= _source.voxelDefinitions.Length || !ReferenceEquals(_source.voxelDefinitions[definition.index], definition))
                    throw new InvalidOperationException("Immediate vegetation VD native identity changed.");
                foreach (VoxelPlay4Binding binding in deferredBindings.VoxelBindings) if (ReferenceEquals(binding.Definition, definition) &&
                    string.Equals(_models.Content.GetDeclaration(binding.Content).Key.Value, _immediateKeys[i], StringComparison.Ordinal))
                { bound = true; break; }
                if (!bound) throw new InvalidOperationException("Immediate vegetation stable key binding changed.");
            }
        }

        /// <summary>
        /// Export cost for the vegetation rows: 1288192 bytes plus 512 per admitted key plus 4 per
        /// key byte. It is zero when the ring was not captured.
        /// </summary>
        private long ImmediateVegetationImageBytes()
        {
            if (_immediateNative == null) return 0L;
            long keyBytes = 0L; for (int i = 0; i < _immediateKeyCount; i++) keyBytes = checked(keyBytes + Encoding.UTF8.GetByteCount(_immediateKeys[i]));
            return checked(1288192L + 512L * _immediateKeyCount + 4L * keyBytes);
        }

        /// <summary>
        /// Copies the captured keys, head indexes and all 20000 snapshot rows into the image,
        /// replacing each definition reference with its alias.
        /// </summary>
        private void ExportImmediateVegetation(NativeTreeRingImage image)
        {
            if (_immediateNative == null) return;
            image.PlantRows = new NativeDeferredVegetationRow[20000];
            image.PlantKeys = new string[_immediateKeyCount]; Array.Copy(_immediateKeys, image.PlantKeys, _immediateKeyCount);
            image.PlantFirst = _immediateFirst; image.PlantLast = _immediateLast; image.PlantCount = _immediateCount;
            for (int i = 0; i < image.PlantRows.Length; i++)
            {
                _models.Check(false);
                object row = _immediateSnapshot.GetValue(i);
                int definitionAlias = FindImmediateDefinition((VoxelDefinition)_immediateFields[4].GetValue(row));
                // -1 is allowed for empty rows; -2 means the snapshot holds an unadmitted
                // definition.
                if (definitionAlias < -1) throw new InvalidOperationException("Immediate vegetation snapshot VD map changed.");
                image.PlantRows[i] = NativeImmediateVegetationLayout.Read(row, definitionAlias, _immediateFields);
            }
        }

        /// <summary>
        /// Without an immediate capture the image must carry none of the plant fields. Otherwise
        /// its keys, header and every row must equal a fresh read of the snapshot.
        /// </summary>
        private void RequireImmediateVegetationTransfer(NativeTreeRingImage image)
        {
            if (_immediateNative == null)
            {
                if (image.PlantRows != null || image.PlantKeys != null || image.PlantFirst != 0 || image.PlantLast != 0 || image.PlantCount != 0)
                    throw new InvalidOperationException("Immediate vegetation image mode changed.");
                return;
            }
            RequireImmediateVegetationCurrent();
            if (image.PlantRows == null || image.PlantRows.Length != 20000 || image.PlantKeys == null || image.PlantKeys.Length != _immediateKeyCount ||
                image.PlantFirst != _immediateFirst || image.PlantLast != _immediateLast || image.PlantCount != _immediateCount)
                throw new InvalidOperationException("Immediate vegetation portable shape/header changed.");
            for (int i = 0; i < _immediateKeyCount; i++) if (!string.Equals(image.PlantKeys[i], _immediateKeys[i], StringComparison.Ordinal))
                throw new InvalidOperationException("Immediate vegetation portable key changed.");
            for (int i = 0; i < image.PlantRows.Length; i++)
            {
                _models.Check(false);
                object row = _immediateSnapshot.GetValue(i);
                if (!image.PlantRows[i].Same(NativeImmediateVegetationLayout.Read(row, FindImmediateDefinition((VoxelDefinition)_immediateFields[4].GetValue(row)), _immediateFields)))
                    throw new InvalidOperationException("Immediate vegetation portable raw row changed.");
            }
        }

        /// <summary>
        /// Drops references and clears the alias arrays. Both storage reservations are disposed in
        /// Dispose.
        /// </summary>
        private void ClearImmediateVegetation()
        {
            _immediateNative = null; _immediateSnapshot = null;
            if (_immediateDefinitions != null) Array.Clear(_immediateDefinitions, 0, _immediateDefinitions.Length);
            _immediateDefinitions = null;
            _immediateKeys = null;
            if (_immediateFields != null) Array.Clear(_immediateFields, 0, _immediateFields.Length);
            _immediateFields = null;
        }

        /// <summary>
        /// Entry point for growth whose count may be derived. The seed is checked against the world
        /// seed before capture and stays borrowed for later sampling.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithNativeGrowth(
            VoxelPlayEnvironment source, NativeRootModelInputFence models, NativeTreeModelImage image,
            VoxelTemplatePlan plan, NativeStorageBudget budget, NativeDeadline deadline, long end, NativeRootSeedInputs seed)
        {
            if (plan == null || seed == null) throw new ArgumentNullException();
            // Checks that the seed is bound to this environment and world seed before any budget
            // is reserved.
            seed.RequireBoundOwner(source, (uint)source.world.seed);
            // Every growth-related flag is set. Capture's if-chain then runs native growth instead
            // of the explicit growth or orientation steps.
            return Capture(source, models, image, budget, deadline, end, true, plan, false, false,
                true, true, true, true, true, seed, false);
        }

        /// <summary>
        /// Lets the caller end the seed borrow. Derived growth that needs a random sample throws
        /// when no borrow is attached.
        /// </summary>
        internal void DetachNativeGrowthSeedBorrow()
        {
            if (_orientation != null) _orientation.SeedBorrow = null;
        }

        /// <summary>
        /// Captures native growth. It resolves a witness for the next destination, builds a header
        /// from it, reads each growth step from the destination onward until a stop, and stores the
        /// witness for later comparison.
        /// </summary>
        private void CaptureNativeGrowth(NativeRootSeedInputs seed)
        {
            PrepareOrientationOwner(true, true);
            _orientation.SeedBorrow = seed;
            // A negative count reserves for at most 26 reads; a count of 4 reserves for 5.
            int rawMinimum = (int)_immediateFields[5].GetValue(_immediateSnapshot.GetValue(_nextVegetation.Slot));
            long maximumPotential = rawMinimum < 0
                ? 26L
                : checked((long)rawMinimum + 1L);
            _orientation.GrowthStorage = _budget.ReserveAuthorityProof(checked(
                32L + 32L * maximumPotential));
            NativeDerivedGrowthWitness witness = ResolveNativeGrowth(true);
            VoxelDefinition definition = OrientationDefinition();
            NativeExplicitVegetationGrowthHeader header = MakeNativeGrowthHeader(witness);
            // The header computed after resolution may not exceed what was reserved, nor the
            // largest managed array length.
            if (header.Potential > maximumPotential || header.Potential > int.MaxValue)
                throw new NotSupportedException("Native growth potential exceeds its admitted storage.");
            _orientation.GrowthReads = new NativeExplicitVegetationGrowthRead[(int)header.Potential];
            if (!header.EnableVegetation) header.StopReason = 1;
            else for (long ordinal = 0; ordinal < header.Potential; ordinal++)
            {
                _models.Check(false);
                // Ordinal 0 is the destination voxel itself.
                var address = NativeGrowthAddress(header, ordinal);
                var record = ReadGrowthFact(address, checked(header.Remaining - (int)ordinal), definition, header.AllowModified, true);
                _orientation.GrowthReads[header.ReachedCount++] = record;
                if (record.StopReason != 0) { header.StopReason = record.StopReason; break; }
            }
            _orientation.GrowthHeader = header;
            _orientation.Derived = new NativeDerivedGrowthValue(witness);
            RequireNativeGrowth();
        }

        /// <summary>
        /// Builds the witness step by step and returns as soon as growth ends: vegetation off,
        /// trees forbidden, a modified chunk that is not allowed, an opaque target, or a
        /// non-vegetation definition. With capture true it admits the facts it reaches; with false
        /// it only verifies them.
        /// </summary>
        private NativeDerivedGrowthWitness ResolveNativeGrowth(bool capture)
        {
            VoxelDefinition definition = OrientationDefinition();
            object selected = _immediateNative.GetValue(_nextVegetation.Slot);
            int raw = (int)_immediateFields[5].GetValue(selected);
            int direction = (int)_immediateFields[6].GetValue(selected);
            bool allowModified = (bool)_immediateFields[7].GetValue(selected);
            var witness = new NativeDerivedGrowthWitness
            {
                Profile = 2, OriginalRemaining = raw
            };
            // Early returns leave RootWritable false and ResolvedRemaining 0, which
            // MakeNativeGrowthHeader treats as inactive.
            if (!_source.enableVegetation) return witness;
            VoxelChunk chunk = _chunks[_nextVegetation.Alias];
            if (!chunk.allowTrees || (!allowModified && chunk.modified)) return witness;
            Voxel target = chunk.voxels[_nextVegetation.VoxelIndex];
            if (target.opaque >= 15) return witness;
            RequireGrowthWriteProfile(chunk, definition, target, capture); witness.RootWritable = true;
            if (!definition.isVegetation) return witness;
            // A nonnegative count is used as is. Its direction is kept only when both the count
            // and the direction are nonzero, and then it must be 1 or -1.
            if (raw >= 0)
            {
                witness.ResolvedRemaining = raw;
                if (raw > 0 && direction != 0)
                {
                    if (direction != 1 && direction != -1)
                        throw new InvalidOperationException("INCOMPLETE native explicit continuation direction outside unit profile.");
                    witness.ResolvedDirection = direction;
                }
                return witness;
            }
            witness.MinRaw = definition.vegetationMinGrow; witness.MaxRaw = definition.vegetationMaxGrow;
            // A first resolution with sample 0 shows whether a random sample is needed and gives
            // the clamped bounds.
            var derived = NativeDerivedVegetationGrowth.ResolveDerivedRemaining(
                witness.MinRaw, witness.MaxRaw, 0f);
            witness.MinClamped = derived.MinClamped; witness.MaxClamped = derived.MaxClamped;
            // No growth is possible when the clamped maximum is 0 or less.
            if (derived.MaxClamped <= 0) return witness;
            int index = _nextVegetation.VoxelIndex;
            // Voxel center in world units. For a chunk centered at (8, 8, 8) and index 273 (x 1, y
            // 1, z 1), the anchor is (1.5, 1.5, 1.5).
            witness.Anchor = new Vector3d(chunk.position.x - 8.0 + 0.5 + index % 16,
                chunk.position.y - 8.0 + 0.5 + index / 256,
                chunk.position.z - 8.0 + 0.5 + (index / 16) % 16);
            if (derived.RandomUsed)
            {
                // Sampling requires the seed borrow to still be attached.
                NativeRootSeedInputs seed = _orientation.SeedBorrow;
                if (seed == null) throw new InvalidOperationException("Native growth source seed borrow unavailable.");
                witness.Seed = (uint)_source.world.seed;
                seed.RequireBoundOwner(_source, witness.Seed); witness.RandomIndex = NativeDerivedVegetationGrowth.StatelessIndex(witness.Anchor);
                float value = seed.ReadBoundSample(witness.RandomIndex);
                // NaN samples and samples outside [0,1) are rejected before use.
                if (float.IsNaN(value) || value < 0f || value >= 1f) throw new InvalidOperationException("Native derived vegetation sample provenance outside [0,1).");
                // The float is stored as its raw bits through the overlay struct, so later
                // comparison is exact.
                witness.RandomBits = new DerivedFloatBits{Value=value}.Bits;
                witness.SeedContextHash=seed.ContextHash;
                if (witness.SeedContextHash == null || witness.SeedContextHash.Length != 64)
                    throw new NotSupportedException("Native growth context hash exceeds paid160-byte string.");
                // The second resolution uses the real sample to give the final count.
                derived = NativeDerivedVegetationGrowth.ResolveDerivedRemaining(witness.MinRaw, witness.MaxRaw, value);
                witness.RandomUsed = true;
            }
            witness.ResolvedRemaining = derived.Remaining;
            if (!derived.NeedsOrientation) return witness;
            witness.IsUpsideDown = definition.isUpsideDown;
            // Only a derived count that needs orientation reaches the neighbor reads. Capture
            // collects those reads; verification re-proves them.
            if (capture) CaptureOrientationFacts(); else RequireOrientationFacts();
            witness.OrientationCount = _orientation.Header.Count;
            // An orientation result of true means growth points down (-1); otherwise it points up
            // (1).
            witness.ResolvedDirection = _orientation.Header.Result ? -1 : 1;
            return witness;
        }

        /// <summary>
        /// Growth is active only when the root is writable, the definition is vegetation, and both
        /// count and direction are nonzero. Otherwise Potential is 1, so only the destination voxel
        /// is recorded.
        /// </summary>
        private NativeExplicitVegetationGrowthHeader MakeNativeGrowthHeader(NativeDerivedGrowthWitness witness)
        {
            object selected = _immediateNative.GetValue(_nextVegetation.Slot);
            bool active = witness.RootWritable && OrientationDefinition().isVegetation &&
                witness.ResolvedRemaining > 0 && witness.ResolvedDirection != 0;
            return new NativeExplicitVegetationGrowthHeader
            {
                Enabled = true, Slot = _nextVegetation.Slot, DefinitionKey = FindImmediateDefinition(OrientationDefinition()),
                Remaining = witness.ResolvedRemaining, Direction = witness.ResolvedDirection,
                AllowModified = (bool)_immediateFields[7].GetValue(selected),
                EnableVegetation = _source.enableVegetation, IsVegetation = OrientationDefinition().isVegetation,
                Potential = active ? NativeExplicitVegetationGrowth.MeasurePotential(witness.ResolvedRemaining, witness.ResolvedDirection) : 1L,
                RefreshTrue = true
            };
        }

        /// <summary>
        /// Ordinal 0 addresses the destination directly; later ordinals are derived from the count
        /// and direction.
        /// </summary>
        private NativeExplicitVegetationAddress NativeGrowthAddress(
            NativeExplicitVegetationGrowthHeader header, long ordinal)
        {
            return ordinal == 0L ? new NativeExplicitVegetationAddress(_nextVegetation.Coordinate, _nextVegetation.VoxelIndex) :
                NativeExplicitVegetationGrowth.Address(_nextVegetation.Coordinate, _nextVegetation.VoxelIndex, header.Remaining, ordinal, header.Direction);
        }

        /// <summary>
        /// Re-proves native growth, then compares the witness, growth header, every growth read and
        /// every orientation read with the exported image.
        /// </summary>
        private void RequireNativeGrowthTransfer(NativeTreeRingImage image)
        {
            RequireNativeGrowth();
            NativeDerivedGrowthValue value = _orientation.Derived;
            if (image.DerivedGrowth == null || !value.Witness.Same(image.DerivedGrowth.Witness) ||
                !_orientation.GrowthHeader.Same(image.GrowthHeader) || image.GrowthReads == null ||
                image.GrowthReads.Length != _orientation.GrowthReads.Length ||
                !_orientation.Header.Same(image.OrientationHeader) || image.OrientationResult != _orientation.Header.Result ||
                (_orientation.Header.Count == 0 && image.OrientationReads != null) ||
                (_orientation.Header.Count > 0 && (image.OrientationReads == null || image.OrientationReads.Length != _orientation.Header.Count)))
                throw new InvalidOperationException("Native derived vegetation portable header/profile changed.");
            for (int i = 0; i < image.GrowthReads.Length; i++)
            {
                _models.Check(false);
                if (!_orientation.GrowthReads[i].Same(image.GrowthReads[i]))
                    throw new InvalidOperationException("Native derived vegetation portable record changed.");
            }
            for (int i = 0; i < _orientation.Header.Count; i++)
                if (!_orientation.Reads[i].Same(image.OrientationReads[i]))
                    throw new InvalidOperationException("Native derived vegetation orientation record changed.");
        }

        /// <summary>
        /// Recomputes the witness from live state and requires it to equal the stored one. It then
        /// rebuilds the header and replays each growth read up to the first stop.
        /// </summary>
        private void RequireNativeGrowth()
        {
            if (_orientation?.Derived == null) return;
            NativeDerivedGrowthWitness resolved = ResolveNativeGrowth(false);
            NativeDerivedGrowthWitness witness = _orientation.Derived.Witness;
            if (!witness.Same(resolved))
                throw new InvalidOperationException("Native derived vegetation inputs changed.");
            // Orientation facts may only exist when the count was derived, the root was writable,
            // the definition is vegetation, and a positive count resulted.
            if (witness.OriginalRemaining >= 0 || !witness.RootWritable ||
                !OrientationDefinition().isVegetation || witness.ResolvedRemaining <= 0)
            {
                if (_orientation.Header.Enabled || _orientation.Reads != null)
                    throw new InvalidOperationException("Native derived vegetation unreached orientation facts present.");
            }
            NativeExplicitVegetationGrowthHeader header = MakeNativeGrowthHeader(witness);
            NativeExplicitVegetationGrowthHeader observed = _orientation.GrowthHeader;
            int count = 0, stop = header.EnableVegetation ? 0 : 1;
            if (_orientation.GrowthReads == null || _orientation.GrowthReads.Length != header.Potential)
                throw new InvalidOperationException("Native growth backing shape changed.");
            if (header.EnableVegetation) for (long ordinal = 0; ordinal < header.Potential; ordinal++)
            {
                _models.Check(false);
                var expected = ReadGrowthFact(NativeGrowthAddress(header, ordinal), checked(header.Remaining - (int)ordinal), OrientationDefinition(), header.AllowModified, false);
                if (!_orientation.GrowthReads[ordinal].Same(expected))
                    throw new InvalidOperationException("Native derived vegetation reached record changed.");
                count++; if (expected.StopReason != 0) { stop = expected.StopReason; break; }
            }
            // The rebuilt header receives the replayed count and stop reason before it is compared
            // with the stored header.
            header.ReachedCount = count; header.StopReason = stop;
            if (!header.Same(observed)) throw new InvalidOperationException("Native derived vegetation header changed.");
            for (int i = count; i < _orientation.GrowthReads.Length; i++)
            {
                _models.Check(false);
                if (!_orientation.GrowthReads[i].Same(default(NativeExplicitVegetationGrowthRead)))
                    throw new InvalidOperationException("Native growth default tail changed.");
            }
        }

        /// <summary>
        /// Entry point that adds the next immediate vegetation row's destination on top of the
        /// immediate ring capture.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithNextVegetationDestination(
            VoxelPlayEnvironment source, NativeRootModelInputFence models, NativeTreeModelImage image,
            VoxelTemplatePlan plan, NativeStorageBudget budget, NativeDeadline deadline, long end)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return Capture(source, models, image, budget, deadline, end, true, plan,
                false, false, true, true, false, false, false, null, false);
        }

        /// <summary>
        /// Takes the ring slot after the first index, wrapping to 0 after the last slot, and
        /// requires its definition to be admitted. It maps the row's position to a chunk and voxel
        /// index and requires that chunk to be cached, populated and in a simple profile.
        /// </summary>
        private void CaptureNextVegetationDestination()
        {
            // Equal first and last indexes mean the ring is empty.
            if (_immediateNative == null || _immediateFirst == _immediateLast)
                throw new InvalidOperationException("INCOMPLETE: no actual next immediate vegetation row; no later-row selection.");
            if (UnsafeUtility.SizeOf<NativeNextVegetationDestination>() > 32)
                throw new NotSupportedException("Next vegetation fact exceeds32 bytes.");
            // The cache header fields are shared with the conditional lookup. Here they give the
            // baseline that RequireNextVegetationDestination compares against.
            PrepareLookupCacheFields();
            // With the first index at 19999, the next slot is 0.
            int next = _immediateFirst + 1; if (next == _immediateNative.Length) next = 0;
            object row = _immediateSnapshot.GetValue(next);
            VoxelDefinition definition = (VoxelDefinition)_immediateFields[4].GetValue(row);
            if (definition == null || definition == null || FindImmediateDefinition(definition) < 0)
                throw new InvalidOperationException("INCOMPLETE: selected next vegetation VD must be physically nonNULL and admitted; NULL transport rows are not operand coverage.");
            NativeNextVegetationDestination.Address((Vector3d)_immediateFields[3].GetValue(row), out ChunkCoord coordinate, out int index);
            long hash = RequiredHash(coordinate);
            if (!_cache.TryGetValue(hash, out CachedChunk entry) || entry == null || entry.chunk == null || entry.chunk == null)
                throw new InvalidOperationException("INCOMPLETE: next vegetation lookup missing/cachedNULL/destroyed is conditional, not CURRENT data.");
            VoxelChunk chunk = entry.chunk;
            // Cloud, persisted, micro-voxel and voxel-property chunks are not handled.
            if (!chunk.isPopulated || chunk.isCloud || chunk.persisted || chunk.usesMicroVoxels ||
                chunk.voxelsProperties != null || chunk.microVoxels != null)
                throw new InvalidOperationException("INCOMPLETE: next vegetation destination unsupported present CURRENT profile.");
            NativeTreeRingLayout.RequireMember(_source, chunk, NativeConditionalWriteLookup.Center(coordinate), chunk.voxels);
            IncludeChunk(chunk, -1);
            _nextVegetation = new NativeNextVegetationDestination
            {
                Enabled = true, Coordinate = coordinate, Slot = next, VoxelIndex = index,
                Alias = FindChunk(chunk)
            };
            RequireNextVegetationDestination();
        }

        /// <summary>
        /// Re-checks the cache and pool headers and the same slot's definition in both the live and
        /// snapshot rows. It also re-checks the recomputed address, the alias's cache entry and the
        /// chunk's profile.
        /// </summary>
        private void RequireNextVegetationDestination()
        {
            _models.Check(false);
            if (!ReferenceEquals(_lookupCacheFields[5].GetValue(_source), _cache) || !ReferenceEquals(_lookupCacheFields[6].GetValue(_source), _pool) ||
                (int)_lookupCacheFields[7].GetValue(_source) != _lookupPoolLoaded || _lookupCacheFields[8].GetValue(_cache) != null ||
                !ReferenceEquals(_lookupCacheFields[0].GetValue(_cache), _lookupEntries) || !ReferenceEquals(_lookupCacheFields[1].GetValue(_cache), _lookupBuckets) ||
                (int)_lookupCacheFields[2].GetValue(_cache) != _lookupCacheCount || (int)_lookupCacheFields[3].GetValue(_cache) != _lookupCacheFree ||
                (int)_lookupCacheFields[4].GetValue(_cache) != _lookupCacheVersion)
                throw new InvalidOperationException("Next vegetation cache/pool header changed.");
            int next = _immediateFirst + 1; if (next == _immediateNative.Length) next = 0;
            object row = _immediateNative.GetValue(next);
            VoxelDefinition definition = (VoxelDefinition)_immediateFields[4].GetValue(row);
            VoxelDefinition snapshotDefinition = (VoxelDefinition)_immediateFields[4].GetValue(_immediateSnapshot.GetValue(next));
            if (definition == null || definition == null || !ReferenceEquals(definition, snapshotDefinition) || FindImmediateDefinition(definition) < 0 ||
                definition.index >= _source.voxelDefinitionsCount || definition.index >= _source.voxelDefinitions.Length || !ReferenceEquals(_source.voxelDefinitions[definition.index], definition))
                throw new InvalidOperationException("Next vegetation selected VD admitted identity changed.");
            NativeNextVegetationDestination.Address((Vector3d)_immediateFields[3].GetValue(row), out ChunkCoord coordinate, out int index);
            if (_immediateFirst == _immediateLast || next != _nextVegetation.Slot || coordinate != _nextVegetation.Coordinate ||
                index != _nextVegetation.VoxelIndex || _nextVegetation.Alias < 0 || _nextVegetation.Alias >= _chunkCount ||
                !_cache.TryGetValue(RequiredHash(coordinate), out CachedChunk entry) || entry == null || !ReferenceEquals(entry.chunk, _chunks[_nextVegetation.Alias]))
                throw new InvalidOperationException("Next vegetation row/address/alias changed.");
            VoxelChunk chunk = _chunks[_nextVegetation.Alias];
            NativeTreeRingLayout.RequireMember(_source, chunk, NativeConditionalWriteLookup.Center(coordinate), _voxels[_nextVegetation.Alias]);
            if (!chunk.isPopulated || chunk.isCloud || chunk.persisted || chunk.usesMicroVoxels || chunk.voxelsProperties != null || chunk.microVoxels != null)
                throw new InvalidOperationException("Next vegetation CURRENT profile changed.");
        }

        /// <summary>
        /// Used by deferred consumers. It proves authority and current state, then returns the
        /// destination alias, but only for the destination's own coordinate.
        /// </summary>
        internal int RequireNextVegetationCurrentAlias(VoxelPlayEnvironment source,
            NativeRootModelInputFence models, NativeTreeRingImage image, ChunkCoord coordinate)
        {
            RequireDeferredAuthority(source, models, image);
            RequireNextVegetationDestination();
            if (!_nextVegetation.Enabled || !_nextVegetation.Same(image.NextPlantDestination) ||
                coordinate != _nextVegetation.Coordinate)
                throw new InvalidOperationException("Next vegetation CURRENT producer authority differs.");
            return _nextVegetation.Alias;
        }

        internal NativeReadyWriteSource ReadySource { get { return _ready; } }
        /// <summary>
        /// Admits a chunk for the ready-write projection and returns its alias; an already admitted
        /// chunk returns its existing alias.
        /// </summary>
        internal int IncludeReadyAlias(VoxelChunk chunk){ IncludeChunk(chunk,-1); return FindChunk(chunk); }

        /// <summary>
        /// Entry point for the ready-write capture. The trailing true enables it on top of the
        /// required-read capture and nothing else.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithReadyWrite(
            VoxelPlayEnvironment source, NativeRootModelInputFence models, NativeTreeModelImage image,
            VoxelTemplatePlan plan, NativeStorageBudget budget, NativeDeadline deadline, long end)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return Capture(source,models,image,budget,deadline,end,true,plan,false,false,false,false,false,
                false,false,null,true);
        }

        /// <summary>
        /// Captures the first eligible ready deferred write. It binds the engine's ready queue,
        /// creation queue, write map, cache and pool, and walks the ready queue to the first hash
        /// whose chunk is cached and populated. It records every queue entry up to that point,
        /// copies that write list's rows, and runs a projection over the reached cells.
        /// </summary>
        private void CaptureReadyWrite()
        {
            // The qualification reservation is moved into the holder and released at the end of
            // this method once capture succeeds.
            _orientationPreparation=_budget.ReserveAuthorityProof(32768L);
            NativeReadyLayout.Qualify(false);
            NativeImmediateVegetationLayout.QualifySourceOwner();
            Type holder=typeof(NativeReadyWriteSource);
            // Audits the holder type's own fields. On a base of 16 bytes, ints cost 4 and all
            // other fields 8; inline value types other than int and long are rejected, and the
            // total must stay within 192 with exactly 25 fields.
            var fields=holder.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
            int bytes=16;
            foreach(FieldInfo field in fields)
            {
                if(field.FieldType.IsValueType&&field.FieldType!=typeof(int)&&field.FieldType!=typeof(long))
                    throw new NotSupportedException("READY unpriced holder inline field.");
                bytes+=field.FieldType==typeof(int)?4:8;
            }
            if(bytes>192||fields.Length!=25)
                throw new NotSupportedException("READY source holder field count changed.");
            Array.Clear(fields,0,fields.Length);
            _ready=new NativeReadyWriteSource{Environment=_source,QualReceipt=_orientationPreparation};
            _orientationPreparation=null;
            var ready=_ready;
            object queue=NativeReadyLayout.ReadyRoot.GetValue(_source);
            object creation=NativeReadyLayout.CreateRoot.GetValue(_source);
            object map=NativeReadyLayout.MapRoot.GetValue(_source);
            NativeReadyWriteEnvelope.Need(
                queue!=null&&queue.GetType()==typeof(Queue<long>)&&creation!=null&&
                creation.GetType()==NativeReadyLayout.CreateRoot.FieldType&&map!=null&&
                map.GetType()==NativeDeferredLayout.Map,
                "unsupported concrete queues/map");
            NativeReadyWriteEnvelope.Need(NativeReadyLayout.MapComparer.GetValue(map)==null,
                "custom map comparer");
            ready.Ready=(Queue<long>)queue;
            ready.Creation=creation;
            ready.Map=(IDictionary)map;
            ready.Cache=(Dictionary<long,CachedChunk>)NativeReadyLayout.Cache.GetValue(_source);
            ready.Pool=(VoxelChunk[])NativeReadyLayout.Pool.GetValue(_source);
            NativeReadyWriteEnvelope.Need(ready.Cache!=null&&
                ready.Cache.GetType()==typeof(Dictionary<long,CachedChunk>)&&
                NativeReadyLayout.CacheComparer.GetValue(ready.Cache)==null,
                "unsupported cache comparer/profile");
            // The creation queue must be empty before any ready write is selected.
            NativeReadyWriteEnvelope.Need(NativeReadyLayout.Int(NativeReadyLayout.CreateSize,creation)==0,
                "INCOMPLETE creation queue precedes READY");
            // The queue's backing array, head, tail, size and version are recorded so later checks
            // can prove the queue was not touched.
            ready.ReadyBacking=(long[])NativeReadyLayout.ReadyArray.GetValue(queue);
            ready.ReadyHead=NativeReadyLayout.Int(NativeReadyLayout.ReadyHead,queue);
            ready.ReadyTail=NativeReadyLayout.Int(NativeReadyLayout.ReadyTail,queue);
            ready.ReadySize=NativeReadyLayout.Int(NativeReadyLayout.ReadySize,queue);
            ready.ReadyVersion=NativeReadyLayout.Int(NativeReadyLayout.ReadyVersion,queue);
            int snapshot=0; VoxelChunk selectedChunk=null;
            // snapshot counts the hashes scanned, up to and including the first one with outcome
            // 6.
            foreach(long hash in ready.Ready)
            {
                _models.Check(false);
                snapshot++;
                int listCount;VoxelChunk candidateChunk;
                if(ReadyOutcome(hash,out listCount,out candidateChunk)==6)
                {ready.SelectedHash=hash;ready.SelectedList=ready.Map[hash];
                ready.ListCount=listCount;selectedChunk=candidateChunk;break;}
            }
            // Only the first eligible list is ever used; a missing or empty one stops capture.
            NativeReadyWriteEnvelope.Need(ready.SelectedList!=null&&ready.ListCount>0,
                "INCOMPLETE first eligible READY list missing/empty; no later selection");
            ready.ListVersion=NativeReadyLayout.Int(NativeReadyLayout.ListVersion,ready.SelectedList);
            ready.SelectedItems=(Array)NativeReadyLayout.ListItems.GetValue(ready.SelectedList);
            IxdeZaPackRuntimeBindings bindings=_modelFence.RequireDeferredBindings(_source.world);
            int bindingCount=bindings.VoxelBindings.Count;
            long keyBytes=0;
            foreach(VoxelPlay4Binding candidate in bindings.VoxelBindings)
            {
                _models.Check(false);string key=_models.Content.GetDeclaration(candidate.Content).Key.Value;
                // Each key is charged an aligned cost of 24 bytes plus 2 per character, counting
                // one extra character.
                keyBytes=checked(keyBytes+NativeReadyWriteEnvelope.Align(24L+2L*(key.Length+1L)));
            }
            ready.SourceReceipt=_budget.ReserveAuthorityProof(NativeReadyWriteEnvelope.Variable(snapshot,
                ready.ListCount,bindingCount,keyBytes));
            // Two overlay cells per row in the selected list; metadata is capped at 256 entries.
            int cells=checked(2*ready.ListCount);
            var envelope=new NativeReadyWriteEnvelope{Header=new NativeReadyHeader{Version=1,
                SelectedHash=ready.SelectedHash,H=snapshot,L=ready.ListCount,K=bindingCount,ReadyRoot=-2,
                CreateRoot=NativeReadyLayout.Int(NativeReadyLayout.CreateVersion,ready.Creation)},
                Skip=new NativeReadySkip[snapshot],Rows=new NativeDeferredWriteRow[ready.ListCount],
                Cells=new NativeReadyCell[cells],Metadata=new NativeReadyMetadata[Mathf.Min(256,cells)],
                Bindings=new NativeReadyBinding[bindingCount],Keys=new string[bindingCount]};
            ready.Envelope=envelope;ready.EarlyRows=envelope.Rows;
            for(int i=0;i<bindingCount;i++)
            {
                _models.Check(false);VoxelPlay4Binding binding=bindings.VoxelBindings[i];VoxelDefinition def=binding.Definition;
                // A bound definition must have an index above 2 and sit at its own index in the
                // engine's definition array.
                NativeReadyWriteEnvelope.Need(def!=null&&def.index>2&&def.index<_source.voxelDefinitionsCount&&
                    ReferenceEquals(_source.voxelDefinitions[def.index],def),"unbound native definition");
                envelope.Keys[i]=string.Copy(_models.Content.GetDeclaration(binding.Content).Key.Value);
                envelope.Bindings[i]=new NativeReadyBinding{Key=i,Facts=NativeReadyWriteEnvelope.Facts(def)};
            }
            // The selected hash must equal the hash of the chunk's position, which ties the queue
            // key to the physical chunk.
            NativeReadyWriteEnvelope.Need(NativeTreeRingLayout.Hash(selectedChunk.position)==ready.SelectedHash,
                "selected hash/physical coordinate mismatch");
            envelope.Header.SelectedAlias=IncludeReadyAlias(selectedChunk);
            int outcome=0;
            // The second pass records the outcome, list count, alias and pool index for exactly
            // snapshot entries. Only outcomes 5 and 6 carry an alias.
            foreach(long hash in ready.Ready)
            {
                _models.Check(false);if(outcome==snapshot)break;
                int count;VoxelChunk chunk;int branch=ReadyOutcome(hash,out count,out chunk);
                int alias=-1,pool=-1;
                if(branch==5){alias=IncludeReadyAlias(chunk);pool=chunk.poolIndex;}
                if(branch==6){alias=envelope.Header.SelectedAlias;pool=chunk.poolIndex;}
                envelope.Skip[outcome++]=new NativeReadySkip{Hash=hash,Outcome=branch,ListCount=count,Alias=alias,PoolIndex=pool};
            }
            // Light table descriptors and values are taken once; ValidReadyLookup compares against
            // them.
            ready.Fields=new[]{NativeReadyLayout.Lookup,NativeReadyLayout.LookupVersion,NativeReadyLayout.DefinitionsVersion};
            ready.Lookup=(byte[])ready.Fields[0].GetValue(_source);
            ready.LookupVersion=(int)ready.Fields[1].GetValue(_source);
            ready.DefinitionVersion=(int)ready.Fields[2].GetValue(_source);
            for(int i=0;i<envelope.Rows.Length;i++)
            {
                _models.Check(false);object represented=ready.SelectedItems.GetValue(i);
                int definition=(ushort)NativeReadyLayout.Type.GetValue(represented);
                // Each active row's definition must resolve to a bound key alias.
                int keyAlias=envelope.Key(definition,null,_models);
                NativeReadyWriteEnvelope.Need(keyAlias>=0,"active write definition must have a stable key");
                envelope.Rows[i]=NativeReadyLayout.Row(represented,keyAlias);
            }
            // Runs the projection in capture mode, marked by the final true, over the admitted
            // chunks with the light table when it is current.
            NativeReadyProjectionWork.Project(envelope,_source,_chunks,null,_models,ValidReadyLookup(),this,true);
            // A capture that reaches no cell is not supported.
            NativeReadyWriteEnvelope.Need(envelope.Header.A>0,"INCOMPLETE no reached READY dependencies");
            ready.Stage=1; RequireReadyCurrent();
            // The qualification reservation is released once the holder is fully built and
            // validated.
            ready.QualReceipt.Dispose();ready.QualReceipt=null;
        }

        /// <summary>
        /// Classifies one ready hash. 0 means not in the write map, 1 in the map but not cached, 5
        /// cached but not populated, 6 cached and populated. count is the list size whenever the
        /// map has the hash, else -1, and chunk is set only for 5 and 6.
        /// </summary>
        private int ReadyOutcome(long hash,out int count,out VoxelChunk chunk)
        {
            NativeReadyWriteSource ready=_ready;count=-1;chunk=null;
            if(!ready.Map.Contains(hash))return 0;
            object represented=ready.Map[hash];
            NativeReadyWriteEnvelope.Need(represented!=null&&represented.GetType()==NativeReadyLayout.ListType,
                "unsupported list runtime");
            count=NativeReadyLayout.Int(NativeReadyLayout.ListSize,represented);
            if(!ready.Cache.TryGetValue(hash,out CachedChunk value))
                return 1;
            // A cache entry with a null or destroyed chunk is rejected rather than classified.
            NativeReadyWriteEnvelope.Need(value!=null&&value.chunk!=null&&value.chunk!=null,
                "unsupported null/destroyed cache state");
            chunk=value.chunk;
            if(!chunk.isPopulated)
                return 5;
            return 6;
        }

        /// <summary>
        /// Returns the light table only when its descriptors and values match capture, it covers
        /// every definition, and its version equals the definition version. A stale table yields
        /// null instead of throwing, but changed identities throw.
        /// </summary>
        private byte[] ValidReadyLookup()
        {
            NativeReadyWriteSource ready=_ready;
            NativeReadyWriteEnvelope.Need(ready.Fields!=null&&ready.Fields.Length==3&&
                ready.Fields[0]==NativeReadyLayout.Lookup&&ready.Fields[1]==NativeReadyLayout.LookupVersion&&
                ready.Fields[2]==NativeReadyLayout.DefinitionsVersion,"LUT descriptor identity changed");
            NativeReadyWriteEnvelope.Need(ready.Fields[0].GetValue(_source)==ready.Lookup&&
                (int)ready.Fields[1].GetValue(_source)==ready.LookupVersion&&
                (int)ready.Fields[2].GetValue(_source)==ready.DefinitionVersion,"LUT identity/version changed");
            if(ready.Lookup==null||ready.Lookup.Length<_source.voxelDefinitionsCount||
                ready.LookupVersion!=ready.DefinitionVersion)return null;
            return ready.Lookup;
        }

        /// <summary>
        /// Re-proves the whole ready capture: container types and identities, queue headers, the
        /// selected list, envelope shape, each dispatch outcome, bindings, raw rows, and initial
        /// cells and metadata. It then reruns the projection in check mode.
        /// </summary>
        private void RequireReadyCurrent()
        {
            if(_ready==null)return;
            NativeReadyWriteSource ready=_ready;NativeReadyWriteEnvelope envelope=ready.Envelope;
            NativeReadyWriteEnvelope.Need(
                ready.Ready!=null&&ready.Ready.GetType()==typeof(Queue<long>)&&
                ready.Creation!=null&&ready.Creation.GetType()==NativeReadyLayout.CreateRoot.FieldType&&
                ready.Map!=null&&ready.Map.GetType()==NativeDeferredLayout.Map&&
                ready.Cache!=null&&ready.Cache.GetType()==typeof(Dictionary<long,CachedChunk>)&&
                ready.SelectedList!=null&&ready.SelectedList.GetType()==NativeReadyLayout.ListType,
                "native runtime profile changed");
            // Shape is checked against the current alias count, because cell aliases must index
            // the chunk table.
            NativeReadyWriteEnvelope.RequireShape(envelope,_chunkCount);
            NativeReadyWriteEnvelope.Need(
                ReferenceEquals(ready.Environment,_source)&&NativeReadyLayout.ReadyRoot.GetValue(_source)==ready.Ready&&
                NativeReadyLayout.CreateRoot.GetValue(_source)==ready.Creation&&
                NativeReadyLayout.MapRoot.GetValue(_source)==ready.Map&&
                NativeReadyLayout.Cache.GetValue(_source)==ready.Cache&&
                NativeReadyLayout.Pool.GetValue(_source)==ready.Pool,"native roots changed");
            NativeReadyWriteEnvelope.Need(
                NativeReadyLayout.Int(NativeReadyLayout.CreateSize,ready.Creation)==0&&
                NativeReadyLayout.Int(NativeReadyLayout.CreateVersion,ready.Creation)==envelope.Header.CreateRoot&&
                NativeReadyLayout.ReadyArray.GetValue(ready.Ready)==ready.ReadyBacking&&
                NativeReadyLayout.Int(NativeReadyLayout.ReadyHead,ready.Ready)==ready.ReadyHead&&
                NativeReadyLayout.Int(NativeReadyLayout.ReadyTail,ready.Ready)==ready.ReadyTail&&
                NativeReadyLayout.Int(NativeReadyLayout.ReadySize,ready.Ready)==ready.ReadySize&&
                NativeReadyLayout.Int(NativeReadyLayout.ReadyVersion,ready.Ready)==ready.ReadyVersion,
                "creation/ready queue changed");
            NativeReadyWriteEnvelope.Need(
                NativeReadyLayout.MapComparer.GetValue(ready.Map)==null&&
                NativeReadyLayout.CacheComparer.GetValue(ready.Cache)==null&&
                ready.Map.Contains(ready.SelectedHash)&&ready.Map[ready.SelectedHash]==ready.SelectedList&&
                NativeReadyLayout.Int(NativeReadyLayout.ListSize,ready.SelectedList)==ready.ListCount&&
                NativeReadyLayout.Int(NativeReadyLayout.ListVersion,ready.SelectedList)==ready.ListVersion&&
                NativeReadyLayout.ListItems.GetValue(ready.SelectedList)==ready.SelectedItems,
                "selected list changed");
            NativeReadyWriteEnvelope.Need(
                envelope!=null&&envelope.Header.Version==1&&
                envelope.Header.SelectedHash==ready.SelectedHash&&
                envelope.Header.L==ready.ListCount&&envelope.Rows.Length==ready.ListCount&&
                envelope.Header.H==envelope.Skip.Length&&envelope.Header.K==envelope.Keys.Length&&
                envelope.Bindings.Length==envelope.Keys.Length&&
                envelope.Cells.Length==checked(2*envelope.Header.L)&&
                envelope.Metadata.Length==Mathf.Min(256,checked(2*envelope.Header.L))&&
                envelope.Header.A>=0&&envelope.Header.A<=envelope.Cells.Length&&
                envelope.Header.U>=0&&envelope.Header.U<=envelope.Metadata.Length,
                "source shape changed");
            // Only the first H hashes are replayed; later queue entries do not affect the
            // selection.
            int skip=0;
            foreach(long hash in ready.Ready)
            {
                _models.Check(false);
                if(skip==envelope.Header.H)break;
                int count;VoxelChunk chunk;int outcome=ReadyOutcome(hash,out count,out chunk);
                NativeReadySkip expected=envelope.Skip[skip++];
                NativeReadyWriteEnvelope.Need(hash==expected.Hash&&count==expected.ListCount&&outcome==expected.Outcome,
                    "dispatch branch changed");
                if(outcome==5||outcome==6)
                    NativeReadyWriteEnvelope.Need(expected.Alias==FindChunk(chunk)&&expected.PoolIndex==chunk.poolIndex,
                        "dispatch physical alias changed");
                // Outcome 6 may appear only at the last recorded position, and there it must be
                // the selected hash and alias.
                if(outcome==6)
                    NativeReadyWriteEnvelope.Need(skip==envelope.Header.H&&hash==ready.SelectedHash&&
                        FindChunk(chunk)==envelope.Header.SelectedAlias,
                        "first eligible selection changed");
            }
            // Fails when the queue now yields fewer than H entries, or when the last recorded
            // outcome is not the selected one.
            NativeReadyWriteEnvelope.Need(skip==envelope.Header.H&&
                envelope.Skip[skip-1].Outcome==6,
                "selected READY receipt missing");
            IxdeZaPackRuntimeBindings bindings=_modelFence.RequireDeferredBindings(_source.world);
            NativeReadyWriteEnvelope.Need(bindings.VoxelBindings.Count==envelope.Header.K,
                "binding count changed");
            for(int i=0;i<envelope.Header.K;i++)
            {
                _models.Check(false);VoxelPlay4Binding binding=bindings.VoxelBindings[i];VoxelDefinition def=binding.Definition;
                NativeReadyWriteEnvelope.Need(def!=null&&ReferenceEquals(_source.voxelDefinitions[def.index],def)&&
                    envelope.Keys[i]==_models.Content.GetDeclaration(binding.Content).Key.Value&&
                    NativeReadyWriteEnvelope.SameFacts(envelope.Bindings[i].Facts,
                        NativeReadyWriteEnvelope.Facts(def),true),
                    "definition/key fields changed");
            }
            // Each selected row is re-read with its key alias and compared with the stored row.
            for(int i=0;i<ready.ListCount;i++)
            {
                _models.Check(false);object represented=ready.SelectedItems.GetValue(i);
                int keyAlias=envelope.Key((ushort)NativeReadyLayout.Type.GetValue(represented),null,_models);
                NativeReadyWriteEnvelope.Need(NativeReadyLayout.Row(represented,keyAlias).Same(envelope.Rows[i]),
                    "selected raw row changed");
            }
            // Reached cells must still hold their initial raw voxel and key. Projected is reset to
            // Initial so that the check-mode projection starts from the same state capture did.
            for(int i=0;i<envelope.Header.A;i++)
            {
                _models.Check(false);NativeReadyCell cell=envelope.Cells[i];
                NativeReadyWriteEnvelope.Need(cell.Alias>=0&&cell.Alias<_chunkCount&&cell.Index>=0&&
                    cell.Index<4096&&
                    NativeCurrentChunkLayout.RawSame(_chunks[cell.Alias].voxels[cell.Index],cell.Initial)&&
                    envelope.Key(cell.Initial.typeIndex,null,_models)==cell.InitialKey,"initial raw/key changed");
                cell.Projected=cell.Initial;cell.ProjectedKey=cell.InitialKey;envelope.Cells[i]=cell;
            }
            // Reached metadata is compared with a fresh read and its projection is reset for the
            // same reason; micro voxels must still be absent.
            for(int i=0;i<envelope.Header.U;i++)
            {
                _models.Check(false);NativeReadyMetadata meta=envelope.Metadata[i];VoxelChunk chunk=_chunks[meta.Alias];
                NativeReadyWriteEnvelope.Need(NativeReadyWriteEnvelope.SameMeta(meta.Initial,
                    NativeReadyWriteEnvelope.Meta(chunk,meta.Alias))&&!chunk.usesMicroVoxels&&chunk.microVoxels==null,
                    "initial metadata/micro changed");
                meta.Projected=meta.Initial;envelope.Metadata[i]=meta;
            }
            // Cells and metadata past the reached counts must stay default.
            for(int i=envelope.Header.A;i<envelope.Cells.Length;i++)
            {
                _models.Check(false);NativeReadyCell cell=envelope.Cells[i];
                NativeReadyWriteEnvelope.Need(cell.Alias==0&&cell.Index==0&&cell.InitialKey==0&&cell.ProjectedKey==0&&
                    NativeCurrentChunkLayout.RawSame(cell.Initial,default(Voxel))&&
                    NativeCurrentChunkLayout.RawSame(cell.Projected,default(Voxel)),"unused overlay value changed");
            }
            for(int i=envelope.Header.U;i<envelope.Metadata.Length;i++)
            {
                _models.Check(false);NativeReadyMetadata meta=envelope.Metadata[i];
                NativeReadyWriteEnvelope.Need(meta.Alias==0&&
                    NativeReadyWriteEnvelope.SameMeta(meta.Initial,default(NativeReadyWriteMetadata))&&
                    NativeReadyWriteEnvelope.SameMeta(meta.Projected,default(NativeReadyWriteMetadata)),
                    "unused metadata value changed");
            }
            NativeReadyProjectionWork.Project(envelope,_source,_chunks,null,_models,ValidReadyLookup(),this,false);
        }

        /// <summary>
        /// Export cost: 512 bytes plus the variable envelope cost, recomputed from the stored
        /// counts and keys.
        /// </summary>
        private long ReadyImageBytes()
        {
            if(_ready==null)return 0L;
            NativeReadyWriteEnvelope envelope=_ready.Envelope;long keyBytes=0L;
            foreach(string key in envelope.Keys){_models.Check(false);keyBytes=checked(keyBytes+NativeReadyWriteEnvelope.Align(24L+2L*(key.Length+1L)));}
            return checked(512L+NativeReadyWriteEnvelope.Variable(envelope.Header.H,
                envelope.Header.L,envelope.Header.K,keyBytes));
        }

        /// <summary>
        /// Copies every envelope array and key string into the image, then checks the copy's shape
        /// and its equality with the source.
        /// </summary>
        private void ExportReadyWrite(NativeTreeRingImage image)
        {
            if(_ready==null)return;
            RequireReadyCurrent();NativeReadyWriteEnvelope source=_ready.Envelope;
            image.ReadyWrite=new NativeReadyWriteEnvelope{Header=source.Header,
                Skip=(NativeReadySkip[])source.Skip.Clone(),Rows=(NativeDeferredWriteRow[])source.Rows.Clone(),
                Cells=(NativeReadyCell[])source.Cells.Clone(),Metadata=(NativeReadyMetadata[])source.Metadata.Clone(),
                Bindings=(NativeReadyBinding[])source.Bindings.Clone(),Keys=new string[source.Keys.Length]};
            for(int i=0;i<source.Keys.Length;i++){_models.Check(false);image.ReadyWrite.Keys[i]=string.Copy(source.Keys[i]);}
            NativeReadyWriteEnvelope.RequireShape(image.ReadyWrite,_chunkCount);
            source.RequireSame(image.ReadyWrite,_models);
        }

        /// <summary>
        /// A fence without ready capture requires an image without a ready envelope.
        /// </summary>
        private void RequireReadyTransfer(NativeTreeRingImage image)
        {
            if(_ready==null){NativeReadyWriteEnvelope.Need(image.ReadyWrite==null,"foreign READY profile");return;}
            RequireReadyCurrent();_ready.Envelope.RequireSame(image.ReadyWrite,_models);
        }

        /// <summary>
        /// Resolves the declared alias in both the source facts and the image chunks. Both must
        /// agree, be in range, and lie at the coordinate's center before membership is rechecked.
        /// </summary>
        internal int RequireReadyCurrentAlias(VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeTreeRingImage image,ChunkCoord coordinate,int origin)
        {
            RequireDeferredAuthority(source,models,image);RequireReadyTransfer(image);
            NativeReadyWriteEnvelope.Need(_ready!=null&&image.ReadyWrite!=null,"genuine declared READY source unavailable");
            int sourceAlias=_ready.Envelope.ResolveDeclaredAlias(_facts,coordinate,origin);
            int imageAlias=image.ReadyWrite.ResolveDeclaredAlias(image.Chunks,coordinate,origin);
            NativeReadyWriteEnvelope.Need(sourceAlias==imageAlias&&sourceAlias>=0&&sourceAlias<_chunkCount&&
                NativeTreeRingLayout.Same(_facts[sourceAlias].Position,image.Chunks[sourceAlias].Position)&&
                NativeTreeRingLayout.Same(_facts[sourceAlias].Position,NativeConditionalWriteLookup.Center(coordinate)),
                "declared source/image physical coordinate differs");
            NativeTreeRingLayout.RequireMember(source,_chunks[sourceAlias],_facts[sourceAlias].Position,_voxels[sourceAlias]);
            return sourceAlias;
        }

        /// <summary>
        /// Checks a deferred graph against the envelope, then marks the holder as stage 2.
        /// </summary>
        internal void RequireReadyGraph(NativeDeferredGraph graph)
        {
            if(_ready==null)return;
            NativeReadyGraphProof.Require(_ready.Envelope,graph,_models);
            _ready.Stage=2;
        }

        internal NativeVegetationOrientationSource OrientationSource { get { return _orientation; } }

        /// <summary>
        /// Entry point for orientation only. It also enables the immediate ring and next
        /// destination captures that orientation reads from.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithVegetationOrientation(
            VoxelPlayEnvironment source, NativeRootModelInputFence models, NativeTreeModelImage image,
            VoxelTemplatePlan plan, NativeStorageBudget budget, NativeDeadline deadline, long end)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return Capture(source, models, image, budget, deadline, end, true, plan,
                false, false, true, true, true, false, false, null, false);
        }

        /// <summary>
        /// Creates the orientation owner, which references the base reservation and briefly holds a
        /// qualification reservation: 8192 bytes for growth, 4704 otherwise. That reservation is
        /// released as soon as qualification passes.
        /// </summary>
        private void PrepareOrientationOwner(bool growth, bool nativeGrowth = false)
        {
            _orientationPreparation = _budget.ReserveAuthorityProof(growth ? 8192L : 4704L);
            NativeVegetationOrientationSource.Qualify(growth, nativeGrowth);
            _orientation = new NativeVegetationOrientationSource
            {
                SourcePayment = _metadata, Qualification = _orientationPreparation
            };
            _orientationPreparation = null;
            _orientation.Qualification.Dispose();
            _orientation.Qualification = null;
        }

        private void CaptureVegetationOrientation()
        {
            PrepareOrientationOwner(false);
            CaptureOrientationFacts();
        }

        /// <summary>
        /// Records the orientation header for the next destination and, for upright vegetation, the
        /// neighbor reads that decide the result.
        /// </summary>
        private void CaptureOrientationFacts()
        {
            VoxelDefinition definition = OrientationDefinition();
            NativeVegetationOrientationHeader header = new NativeVegetationOrientationHeader
            {
                Enabled=true,
                Slot=_nextVegetation.Slot,
                DefinitionKey=FindImmediateDefinition(definition),
                IsVegetation=definition.isVegetation,
                IsUpsideDown=definition.isUpsideDown
            };
            // Upright vegetation reads the voxel above. Only when that voxel has opacity 15 is the
            // voxel below read, and the result is true when the lower voxel is not 15. Upside-down
            // vegetation gives true with no reads; non-vegetation gives false.
            if(header.IsVegetation && !header.IsUpsideDown)
            {
                VoxelChunk target=_chunks[_nextVegetation.Alias];
                // A lit target chunk under global illumination is not handled.
                if(_source.globalIllumination && target.isPopulated && !target.needsLightmapRebuild)
                    throw new InvalidOperationException("INCOMPLETE orientation lighting-active profile.");
                // Two slots are allocated whenever any read happens; Count says how many are used.
                _orientation.Reads=new NativeVegetationOrientationOperand[2];
                _orientation.Reads[0]=CaptureOrientationOperand(1);
                header.Count=1;
                if(_orientation.Reads[0].Opaque==15)
                {
                    _orientation.Reads[1]=CaptureOrientationOperand(-1);
                    header.Count=2;
                    header.Result=_orientation.Reads[1].Opaque!=15;
                }
            }else header.Result=header.IsVegetation && header.IsUpsideDown;
            _orientation.Header=header;
            RequireOrientationFacts();
        }

        /// <summary>
        /// Returns the selected row's definition after checks on the destination, equal live and
        /// snapshot references, its alias entry, and its slot in the engine's definition array.
        /// </summary>
        private VoxelDefinition OrientationDefinition()
        {
            RequireNextVegetationDestination();
            VoxelDefinition definition=
                (VoxelDefinition)_immediateFields[4].GetValue(_immediateNative.GetValue(_nextVegetation.Slot));
            VoxelDefinition snapshot=
                (VoxelDefinition)_immediateFields[4].GetValue(_immediateSnapshot.GetValue(_nextVegetation.Slot));
            int alias=FindImmediateDefinition(definition);
            if(definition==null || definition==null || !ReferenceEquals(definition,snapshot) ||
                    alias<0 ||
                    alias>=_immediateKeyCount || !ReferenceEquals(_immediateDefinitions[alias],definition) ||
                    definition.index>=_source.voxelDefinitionsCount ||
                    definition.index>=_source.voxelDefinitions.Length ||
                    !ReferenceEquals(_source.voxelDefinitions[definition.index],definition))
                throw new InvalidOperationException("Orientation selected VD identity/binding changed.");
            return definition;
        }

        /// <summary>
        /// Reads the opacity of the neighbor one voxel above (1) or below (-1) and admits its
        /// chunk.
        /// </summary>
        private NativeVegetationOrientationOperand CaptureOrientationOperand(int direction)
        {
            OrientationAddress(direction,out ChunkCoord coordinate,out int index);
            if(!_cache.TryGetValue(RequiredHash(coordinate),out CachedChunk entry) ||
                    entry==null || entry.chunk==null || entry.chunk==null)
                throw new InvalidOperationException("INCOMPLETE reached orientation neighbor is not physically present.");
            VoxelChunk chunk=entry.chunk;
            RequireOrientationProfile(chunk);
            NativeTreeRingLayout.RequireMember(_source,chunk,NativeConditionalWriteLookup.Center(coordinate),chunk.voxels);
            IncludeChunk(chunk,-1);return new NativeVegetationOrientationOperand{Coordinate=coordinate,VoxelIndex=index,
                Alias=FindChunk(chunk),Direction=direction,Opaque=chunk.voxels[index].opaque};
        }

        /// <summary>
        /// Voxel indexes are the level times 256 plus the in-level offset. Stepping past level 15
        /// or below level 0 moves to the next chunk on Y. For example, index 3845 at level 15
        /// stepping up gives chunk Y+1 and index 5.
        /// </summary>
        private void OrientationAddress(int direction,out ChunkCoord coordinate,out int index)
        {
            if(direction!=1&&
                    direction!=-1)
                throw new InvalidOperationException("Orientation direction changed.");
            int level=_nextVegetation.VoxelIndex / 256;int localLevel=level+direction;
            coordinate=_nextVegetation.Coordinate;
            if(localLevel<0 || localLevel>=16)
            {coordinate=new ChunkCoord(coordinate.X,checked(coordinate.Y+(localLevel<0?-1:1)),coordinate.Z);
                localLevel=localLevel<0?15:0;}
            // The resulting chunk Y must fit in a short.
            if(coordinate.Y<short.MinValue || coordinate.Y>short.MaxValue)
                throw new InvalidOperationException("Orientation physical address outside native domain.");
            index=localLevel*256+(_nextVegetation.VoxelIndex % 256);
        }

        private static void RequireOrientationProfile(VoxelChunk chunk)
        {
            if(chunk==null || chunk==null || !chunk.isPopulated || chunk.isCloud || chunk.persisted ||
                    chunk.usesMicroVoxels || chunk.microVoxels!=null || chunk.voxelsProperties!=null)
                throw new InvalidOperationException("INCOMPLETE reached orientation neighbor unsupported CURRENT profile.");
        }

        /// <summary>
        /// Dispatches to the native growth, explicit growth or orientation-only check, in that
        /// order of precedence.
        /// </summary>
        private void RequireVegetationOrientation()
        {
            if(_orientation==null)return;
            if(_orientation.Derived!=null){RequireNativeGrowth();return;}
            if(_orientation.GrowthHeader.Enabled){RequireExplicitGrowth();return;}
            RequireOrientationFacts();
        }

        /// <summary>
        /// Replays the orientation decision from live definition flags and neighbor reads, then
        /// compares count, result and the read array's shape.
        /// </summary>
        private void RequireOrientationFacts()
        {
            NativeVegetationOrientationHeader header=_orientation.Header;
            VoxelDefinition definition=OrientationDefinition();
            if(!header.Enabled || header.Slot!=_nextVegetation.Slot ||
                    header.DefinitionKey!=FindImmediateDefinition(definition) ||
                    header.IsVegetation!=definition.isVegetation ||
                    header.IsUpsideDown!=definition.isUpsideDown)
                throw new InvalidOperationException("Orientation selected VD flags/header changed.");
            int count=0;bool result=header.IsVegetation && header.IsUpsideDown;
            if(header.IsVegetation && !header.IsUpsideDown)
            {
                VoxelChunk target=_chunks[_nextVegetation.Alias];
                if(_source.globalIllumination && target.isPopulated && !target.needsLightmapRebuild)
                    throw new InvalidOperationException("INCOMPLETE orientation lighting-active profile.");
                RequireOrientationOperand(0,1);count=1;result=false;
                if(_orientation.Reads[0].Opaque==15)
                {RequireOrientationOperand(1,-1);count=2;
                    result=_orientation.Reads[1].Opaque!=15;}
            }
            if(header.Count!=count || header.Result!=result ||
                    (count==0 && _orientation.Reads!=null) ||
                    (count>0 && (_orientation.Reads==null || _orientation.Reads.Length!=2)))
                throw new InvalidOperationException("Orientation reached branch/result changed.");
        }

        /// <summary>
        /// Checks one stored neighbor read: same address and direction, an alias that still names
        /// the cached chunk, unchanged profile and membership, and the same opacity.
        /// </summary>
        private void RequireOrientationOperand(int ordinal,int direction)
        {
            if(_orientation.Reads==null || ordinal>=_orientation.Reads.Length)
                throw new InvalidOperationException("Orientation reached record missing.");
            OrientationAddress(direction,out ChunkCoord coordinate,out int index);
            NativeVegetationOrientationOperand value=_orientation.Reads[ordinal];
            if(value.Coordinate!=coordinate || value.VoxelIndex!=index || value.Direction!=direction ||
                    value.Alias<0 || value.Alias>=_chunkCount || !_cache.TryGetValue(RequiredHash(coordinate),out CachedChunk entry) ||
                    entry==null || !ReferenceEquals(entry.chunk,_chunks[value.Alias]))
                throw new InvalidOperationException("Orientation physical alias/address changed.");
            VoxelChunk chunk=_chunks[value.Alias];
            RequireOrientationProfile(chunk);
            NativeTreeRingLayout.RequireMember(_source,chunk,NativeConditionalWriteLookup.Center(coordinate),_voxels[value.Alias]);
            if(chunk.voxels[index].opaque!=value.Opaque)
                throw new InvalidOperationException("Orientation reached native opacity changed.");
        }

        /// <summary>
        /// Matches the image to the fence's mode. Without orientation the image must carry none.
        /// Native growth, explicit growth and orientation-only images are each compared by their
        /// own method, and data from another mode is rejected.
        /// </summary>
        internal void RequireOrientationTransfer(NativeTreeRingImage image)
        {
            if(_orientation==null)
            {
                if(image.OrientationHeader.Enabled||image.OrientationReads!=null||image.OrientationResult||
                    image.GrowthHeader.Enabled||image.GrowthReads!=null||image.DerivedGrowth!=null)
                    throw new InvalidOperationException("Legacy ring acquired orientation authority.");
                return;
            }
            if(_orientation.Derived!=null){RequireNativeGrowthTransfer(image);return;}
            if(image.DerivedGrowth!=null)
                throw new InvalidOperationException("Old growth/orientation request acquired native witness.");
            if(_orientation.GrowthHeader.Enabled){RequireGrowthTransfer(image);return;}
            if(image.GrowthHeader.Enabled||image.GrowthReads!=null)
                throw new InvalidOperationException("Orientation-only growth profile drift.");
            RequireVegetationOrientation();
            NativeVegetationOrientationHeader header=_orientation.Header;
            if(!header.Same(image.OrientationHeader) || image.OrientationResult!=header.Result ||
                    (header.Count==0 && image.OrientationReads!=null) ||
                    (header.Count>0 && (image.OrientationReads==null ||
                    image.OrientationReads.Length!=header.Count)))
                throw new InvalidOperationException("Orientation portable header/shape changed.");
            for(int i=0;i<header.Count;i++)
                if(!_orientation.Reads[i].Same(image.OrientationReads[i]))
                    throw new InvalidOperationException("Orientation portable operand changed.");
        }

        /// <summary>
        /// Returns an alias for a coordinate only if growth or an orientation read reached it;
        /// growth reads are searched first.
        /// </summary>
        internal int RequireOrientationCurrentAlias(VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeTreeRingImage image,ChunkCoord coordinate)
        {
            RequireDeferredAuthority(source,models,image);RequireOrientationTransfer(image);
            if(_orientation!=null && _orientation.GrowthHeader.Enabled)
                for(int i=0;i<_orientation.GrowthHeader.ReachedCount;i++)
                    if(_orientation.GrowthReads[i].Coordinate==coordinate)
                        return _orientation.GrowthReads[i].Alias;
            if(_orientation!=null)
                for(int i=0;i<_orientation.Header.Count;i++)
                    if(_orientation.Reads[i].Coordinate==coordinate)return _orientation.Reads[i].Alias;
            throw new InvalidOperationException("CURRENT coordinate lacks reached orientation authority.");
        }

        internal NativeWholeTreeSource WholeTreeSource { get { return _wholeTree; } }
        /// <summary>
        /// Admits a chunk for the whole-tree projection and returns its alias.
        /// </summary>
        internal int IncludeWholeTreeAlias(VoxelChunk chunk)
        {
            IncludeChunk(chunk,-1);
            return FindChunk(chunk);
        }

        /// <summary>
        /// Entry point for one whole-tree placement. It needs the plan, the seed and the model
        /// image's default binding.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithWholeTree(
            VoxelPlayEnvironment source,NativeRootModelInputFence models,NativeTreeModelImage image,
            VoxelTemplatePlan plan,NativeStorageBudget budget,NativeDeadline deadline,long end,
            NativeRootSeedInputs seed)
        {
            if(plan==null||seed==null||image.DefaultBinding==null)
                throw new InvalidOperationException("WholeTREE requires original plan/seed/default context.");
            return Capture(source,models,image,budget,deadline,end,true,plan,false,false,false,false,false,
                false,false,seed,false,true);
        }

        /// <summary>
        /// Captures the first eligible tree in the tree ring. It checks that the dispatch queues
        /// are idle, scans up to 10000 queued rows, and resolves rotation and stamp. It then
        /// snapshots the engine's 128-slot chunk cache and light table, records bindings and
        /// per-row outcomes, and runs the placement projection.
        /// </summary>
        private void CaptureWholeTree(NativeRootSeedInputs seed)
        {
            _orientationPreparation=_budget.ReserveAuthorityProof(40960L);
            NativeWholeTreeLayout.Qualify(false);
            NativeImmediateVegetationLayout.QualifySourceOwner();
            NativeWholeTreeLayout.Check(typeof(NativeWholeTreeSource),22,160);
            _wholeTree=new NativeWholeTreeSource{QualReceipt=_orientationPreparation,SeedBorrow=seed};
            _orientationPreparation=null;var wholeTree=_wholeTree;
            wholeTree.Fields=new[]{NativeWholeTreeLayout.Stamp,NativeWholeTreeLayout.Stamps,
                NativeWholeTreeLayout.Hashes,NativeWholeTreeLayout.Chunks,NativeWholeTreeLayout.Lookup,
                NativeWholeTreeLayout.LookupVersion,NativeWholeTreeLayout.DefinitionVersion,
                NativeWholeTreeLayout.Before,NativeWholeTreeLayout.After,NativeWholeTreeLayout.Defer,
                NativeWholeTreeLayout.Creation,NativeWholeTreeLayout.Ready,NativeWholeTreeLayout.ReadyArray,
                NativeWholeTreeLayout.ReadyHead,NativeWholeTreeLayout.ReadyTail,NativeWholeTreeLayout.ReadyCount,
                NativeWholeTreeLayout.ReadyVersion,NativeWholeTreeLayout.CreationCount,NativeWholeTreeLayout.CreationVersion};
            wholeTree.Creation=NativeWholeTreeLayout.Creation.GetValue(_source);
            object ready=NativeWholeTreeLayout.Ready.GetValue(_source);
            NativeWholeTreeEnvelope.Need(wholeTree.Creation!=null&&
                wholeTree.Creation.GetType()==NativeWholeTreeLayout.Creation.FieldType&&
                ready!=null&&ready.GetType()==typeof(Queue<long>),
                "unsupported exact dispatch queues");
            wholeTree.Ready=(Queue<long>)ready;
            wholeTree.ReadyBacking=(long[])NativeWholeTreeLayout.ReadyArray.GetValue(ready);
            wholeTree.ReadyHead=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyHead,ready);
            wholeTree.ReadyTail=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyTail,ready);
            wholeTree.ReadyCount=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyCount,ready);
            wholeTree.ReadyVersion=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyVersion,ready);
            wholeTree.CreationVersion=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.CreationVersion,wholeTree.Creation);
            // Queues are checked immediately after their headers are recorded.
            RequireWholeQueues();
            // Number of queued rows between the indexes. First 19998 and last 2 give 4, covering
            // slots 19999, 0, 1 and 2.
            int total=_last>=_first?_last-_first:20000-_first+_last;
            int snapshot=0,selected=-1;ModelDefinition selectedModel=null;Vector3d selectedRoot=default(Vector3d);
            // At most 10000 rows are scanned, each paid for at 256 bytes.
            int prefix=Mathf.Min(10000,total);
            wholeTree.PrefixReceipt=_budget.ReserveAuthorityProof(checked(
                32L+256L*(long)prefix));
            int source=_first;
            for(int scan=0;scan<prefix;scan++)
            {
                _models.Check(false);
                // The pre-increment starts at the slot after the first index and wraps at 20000.
                if(++source==20000)source=0;
                object entry=_native.GetValue(source);snapshot++;
                VoxelChunk chunk=(VoxelChunk)NativeTreeRingLayout.Chunk.GetValue(entry);
                if((object)chunk!=null)
                {
                    NativeWholeTreeEnvelope.Need(chunk!=null,
                        "INCOMPLETE destroyed TREE dispatch chunk");
                    // A row is eligible when its chunk allows trees and the chunk's position still
                    // equals the row's recorded original position.
                    if(chunk.allowTrees && chunk.position==(Vector3d)NativeTreeRingLayout.Original.GetValue(entry))
                    {
                        selected=source;
                        selectedModel=(ModelDefinition)NativeTreeRingLayout.Model.GetValue(entry);
                        selectedRoot=(Vector3d)NativeTreeRingLayout.Root.GetValue(entry);
                        break;
                    }
                }
            }
            // The model must have between 1 and 65536 bits.
            NativeWholeTreeEnvelope.Need(selected>=0&&selectedModel!=null&&selectedModel.bits!=null&&
                selectedModel.bits.Length!=0&&
                65536>=selectedModel.bits.Length,
                "INCOMPLETE first eligible whole TREE missing/empty/unsupported");
            // Terrain-fitting models and models with torches are not handled.
            NativeWholeTreeEnvelope.Need(!selectedModel.fitToTerrain&&
                (selectedModel.torches==null||selectedModel.torches.Length==0),
                "INCOMPLETE whole TREE terrain/torch branch");
            // The model image's default binding must exist at version 1.
            NativeTreeDefaultValue defaultValue=_models.DefaultBinding;
            NativeWholeTreeEnvelope.Need(defaultValue != null && defaultValue.Version == 1,
                "original default context missing");
            int bits=selectedModel.bits.Length;int model=ModelAlias(selectedModel);
            int rotation=0;int randomIndex=0;int randomBits=0;uint seedValue=0;string context=null;
            // Random rotation draws a bound sample at an index derived from the root and masked to
            // 0..8191. Scaling by 3.99996 maps [0,1) onto 0..3, so a sample of 0.5 gives rotation
            // 1.
            if(selectedModel.treeRandomRotation)
            {
                seed.RequireBoundOwner(_source,(uint)_source.world.seed);
                randomIndex=(NativeDerivedVegetationGrowth.StatelessIndex(selectedRoot)+1)&8191;
                float sample=seed.ReadBoundSample(randomIndex);
                NativeWholeTreeEnvelope.Need(sample>=0f&&sample<1f,
                    "native bound rotation sample out of range");
                rotation=(int)(3.99996f*sample);
                randomBits=BitConverter.SingleToInt32Bits(sample);context=seed.ContextHash;
                seedValue=(uint)_source.world.seed;
            }
            // Records the cache stamp and the next stamp the projection computes from it. Every
            // cache slot's stamp must be between 0 and this initial value.
            int initial=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.Stamp,_source);
            var projection=NativeTreePlacementProjection.NextStamp(initial);
            wholeTree.CacheStamp=initial;
            wholeTree.CacheStamps=(int[])NativeWholeTreeLayout.Stamps.GetValue(_source);
            wholeTree.CacheHashes=(long[])NativeWholeTreeLayout.Hashes.GetValue(_source);
            wholeTree.CacheChunks=(VoxelChunk[])NativeWholeTreeLayout.Chunks.GetValue(_source);
            // The engine's recent-chunk cache arrays must each have exactly 128 slots.
            NativeWholeTreeEnvelope.Need(wholeTree.CacheStamps!=null&&
                wholeTree.CacheStamps.Length==128&&
                wholeTree.CacheHashes!=null&&wholeTree.CacheHashes.Length==128&&
                wholeTree.CacheChunks!=null&&wholeTree.CacheChunks.Length==128,
                "native cache array shape");
            wholeTree.Lookup=(byte[])NativeWholeTreeLayout.Lookup.GetValue(_source);
            wholeTree.LookupVersion=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.LookupVersion,_source);
            wholeTree.DefinitionVersion=NativeWholeTreeLayout.Int(NativeWholeTreeLayout.DefinitionVersion,_source);
            IxdeZaPackRuntimeBindings bindings=_modelFence.RequireDeferredBindings(_world);
            int bindingCount=bindings.VoxelBindings.Count;
            long keyBytes=0L;
            foreach(VoxelPlay4Binding candidate in bindings.VoxelBindings)
            {
                _models.Check(false);
                keyBytes=checked(keyBytes+NativeWholeTreeEnvelope.KeyBytes(
                    _models.Content.GetDeclaration(candidate.Content).Key.Value));
            }
            // Reserves the variable envelope cost plus 2080 fixed bytes.
            wholeTree.SourceReceipt=_budget.ReserveAuthorityProof(checked(
                NativeWholeTreeEnvelope.Variable(snapshot,bits,bindingCount,keyBytes,
                    context==null?0L:NativeWholeTreeEnvelope.KeyBytes(context))+
                32L+
                2048L));
            var envelope=new NativeWholeTreeEnvelope{Header=new NativeWholeTreeHeader{Version=1,
                SelectedSlot=selected,SelectedModel=model,H=snapshot,B=bits,K=bindingCount,Rotation=rotation,
                InitialStamp=initial,FinalStamp=projection.Stamp,RootPosition=selectedRoot,
                RandomUsed=selectedModel.treeRandomRotation,RandomIndex=randomIndex,RandomBits=randomBits,
                Seed=seedValue,SeedContextHash=context==null?null:string.Copy(context)},
                Skip=new NativeWholeTreeSkip[snapshot],Reads=new NativeWholeTreeRead[bits],
                Cells=new NativeReadyCell[checked(1+2*bits)],
                Metadata=new NativeReadyMetadata[Mathf.Min(256,checked(1+2*bits))],
                Bindings=new NativeReadyBinding[bindingCount],Keys=new string[bindingCount],
                Cache=new NativeWholeTreeCache[128]};
            // The cache chunk array is cloned so later checks can compare each slot by reference.
            wholeTree.Envelope=envelope;wholeTree.CacheSnapshot=(VoxelChunk[])wholeTree.CacheChunks.Clone();
            for(int i=0;i<128;i++)
            {
                _models.Check(false);
                NativeWholeTreeEnvelope.Need(wholeTree.CacheStamps[i]>=0&&wholeTree.CacheStamps[i]<=initial,
                    "corrupt future native cache stamp");
                envelope.Cache[i]=new NativeWholeTreeCache{Hash=wholeTree.CacheHashes[i],
                    Stamp=wholeTree.CacheStamps[i],Alias=-1};
            }
            for(int i=0;i<bindingCount;i++)
            {
                _models.Check(false);VoxelPlay4Binding binding=bindings.VoxelBindings[i];VoxelDefinition def=binding.Definition;
                NativeWholeTreeEnvelope.Need(def!=null&&def.index>2&&def.index<_source.voxelDefinitionsCount&&
                    ReferenceEquals(_source.voxelDefinitions[def.index],def),"unbound source definition");
                envelope.Keys[i]=string.Copy(_models.Content.GetDeclaration(binding.Content).Key.Value);
                // CachedLight is the light table byte for the definition, or 255 when the table is
                // missing or too short.
                envelope.Bindings[i]=new NativeReadyBinding{Key=i,Facts=NativeReadyWriteEnvelope.Facts(def),
                    CachedLight=wholeTree.Lookup != null && def.index < wholeTree.Lookup.Length
                        ? wholeTree.Lookup[def.index]
                        : (byte)255};
            }
            // A second scan over the same rows records outcome 0 for a null chunk, 1 when trees
            // are not allowed, 2 when the chunk has moved, and 3 when the row is eligible.
            int outcome=0;source=_first;
            for(int i=0;i<snapshot;i++)
            {
                _models.Check(false);
                if(++source==20000)source=0;
                object entry=_native.GetValue(source);VoxelChunk chunk=(VoxelChunk)NativeTreeRingLayout.Chunk.GetValue(entry);
                int branch=(object)chunk==null?0:
                    !chunk.allowTrees?1:
                    chunk.position!=(Vector3d)NativeTreeRingLayout.Original.GetValue(entry)?
                        2:3;
                // Capture admitted every ring chunk before this step, so any non-null chunk here
                // has an alias.
                envelope.Skip[outcome++]=new NativeWholeTreeSkip{Slot=source,Outcome=branch,
                    Alias=(object)chunk==null?-1:FindChunk(chunk),Model=ModelAlias((ModelDefinition)NativeTreeRingLayout.Model.GetValue(entry))};
            }
            // The root chunk comes from the root position, not from the ring row's chunk.
            var selectedChunk=WholeChunk(selectedRoot);
            envelope.Header.RootAlias=IncludeWholeTreeAlias(selectedChunk);
            envelope.Header.Above=selectedChunk.isAboveSurface;
            int x=(int)System.Math.Floor(selectedRoot.x),y=(int)System.Math.Floor(selectedRoot.y),
                z=(int)System.Math.Floor(selectedRoot.z);
            // Index inside the chunk from the floored root. Root (-1.5, 20.2, 33.9) floors to (-2,
            // 20, 33), giving 4*256 + 1*16 + 14 = 1054.
            envelope.Header.RootIndex=(y&15)*256+(z&15)*16+(x&15);
            // The projection runs in capture mode over the admitted chunks; RequireShape then
            // checks the filled envelope against the alias count.
            NativeWholeTreeWork.Project(envelope,_source,_chunks,null,_models,wholeTree.Lookup,this,true);
            NativeWholeTreeEnvelope.RequireShape(envelope,_chunkCount);
            RequireWholeTreeCurrent();
        }

        /// <summary>
        /// Finds the cached chunk that contains a world position by flooring each axis over 16. The
        /// chunk must be present and positioned at that chunk's center; it is admitted and
        /// returned.
        /// </summary>
        private VoxelChunk WholeChunk(Vector3d position)
        {
            double ax=System.Math.Floor(position.x/16d);
            double ay=System.Math.Floor(position.y/16d);
            double az=System.Math.Floor(position.z/16d);
            // NaN and out-of-range chunk coordinates are rejected before the conversion to int, so
            // the cast cannot wrap.
            NativeWholeTreeEnvelope.Need(!double.IsNaN(ax)&&!double.IsNaN(ay)&&!double.IsNaN(az)&&
                ax>=-8388608d&&ax<=8388607d&&
                az>=-8388608d&&az<=8388607d&&
                ay>=short.MinValue&&ay<=short.MaxValue,"root native coordinate domain");
            int cx=(int)ax,cy=(int)ay,cz=(int)az;
            Vector3d center=NativeConditionalWriteLookup.Center(new ChunkCoord(cx,cy,cz));
            NativeWholeTreeEnvelope.Need(_cache.TryGetValue(NativeTreeRingLayout.Hash(center),out CachedChunk entry)&&
                entry!=null&&entry.chunk!=null&&entry.chunk!=null&&
                NativeTreeRingLayout.Same(entry.chunk.position,center),
                "INCOMPLETE reached TREE destination physically missing");
            IncludeWholeTreeAlias(entry.chunk);
            return entry.chunk;
        }

        internal VoxelChunk WholeAddressChunk(ChunkCoord coordinate)
        {
            return WholeChunk(NativeConditionalWriteLookup.Center(coordinate));
        }

        /// <summary>
        /// Requires the creation and ready queues to be unchanged and empty, and the before, after
        /// and defer fields to be unset.
        /// </summary>
        private void RequireWholeQueues()
        {
            NativeWholeTreeSource source=_wholeTree;
            NativeWholeTreeEnvelope.Need(NativeWholeTreeLayout.Creation.GetValue(_source)==source.Creation &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.CreationCount,source.Creation)==0 &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.CreationVersion,source.Creation)==source.CreationVersion &&
                NativeWholeTreeLayout.Ready.GetValue(_source)==source.Ready &&
                NativeWholeTreeLayout.ReadyArray.GetValue(source.Ready)==source.ReadyBacking &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyHead,source.Ready)==source.ReadyHead &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyTail,source.Ready)==source.ReadyTail &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyCount,source.Ready)==0 && source.ReadyCount==0 &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyVersion,source.Ready)==source.ReadyVersion &&
                NativeWholeTreeLayout.Before.GetValue(_source)==null &&
                NativeWholeTreeLayout.After.GetValue(_source)==null &&
                !(bool)NativeWholeTreeLayout.Defer.GetValue(_source),
                "INCOMPLETE preceding dispatch/callback/header changed");
        }

        /// <summary>
        /// Re-proves the whole-tree capture: idle queues, envelope shape, cache and light table
        /// identities and versions, and each cache slot. It also re-proves the seed sample, the
        /// bindings and their light bytes, and each reached cell and metadata value.
        /// </summary>
        private void RequireWholeTreeCurrent()
        {
            NativeWholeTreeSource source=_wholeTree;
            if(source==null) return;
            RequireWholeQueues();
            NativeWholeTreeEnvelope envelope=source.Envelope;
            NativeWholeTreeEnvelope.RequireShape(envelope,_chunkCount);
            NativeWholeTreeEnvelope.Need(NativeWholeTreeLayout.Stamps.GetValue(_source)==source.CacheStamps &&
                NativeWholeTreeLayout.Hashes.GetValue(_source)==source.CacheHashes &&
                NativeWholeTreeLayout.Chunks.GetValue(_source)==source.CacheChunks &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.Stamp,_source)==source.CacheStamp &&
                NativeWholeTreeLayout.Lookup.GetValue(_source)==source.Lookup &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.LookupVersion,_source)==source.LookupVersion &&
                NativeWholeTreeLayout.Int(NativeWholeTreeLayout.DefinitionVersion,_source)==source.DefinitionVersion,
                "source cache/LUT header changed");
            for(int i=0;i<128;i++) { _models.Check(false); NativeWholeTreeEnvelope.Need(
                envelope.Cache[i].Hash==source.CacheHashes[i]&&envelope.Cache[i].Stamp==source.CacheStamps[i]&&
                ReferenceEquals(source.CacheSnapshot[i],source.CacheChunks[i]),"source cache slot changed"); }
            // The seed sample is re-read and compared by its raw bits, together with the context
            // hash.
            if(envelope.Header.RandomUsed){source.SeedBorrow.RequireBoundOwner(_source,envelope.Header.Seed);
                NativeWholeTreeEnvelope.Need(string.Equals(
                    source.SeedBorrow.ContextHash,envelope.Header.SeedContextHash,
                    StringComparison.Ordinal)&&
                    BitConverter.SingleToInt32Bits(source.SeedBorrow.ReadBoundSample(envelope.Header.RandomIndex))==
                    envelope.Header.RandomBits,"source original bound seed changed");}
            IxdeZaPackRuntimeBindings bindings=_modelFence.RequireDeferredBindings(_world);
            NativeWholeTreeEnvelope.Need(bindings.VoxelBindings.Count==envelope.Header.K,"source bindings shape changed");
            for(int i=0;i<envelope.Header.K;i++){ _models.Check(false); VoxelPlay4Binding binding=bindings.VoxelBindings[i];VoxelDefinition def=binding.Definition;
                NativeWholeTreeEnvelope.Need(def!=null&&ReferenceEquals(_source.voxelDefinitions[def.index],def)&&
                    _models.Content.GetDeclaration(binding.Content).Key.Value==envelope.Keys[i]&&
                    NativeReadyWriteEnvelope.SameFacts(NativeReadyWriteEnvelope.Facts(def),
                        envelope.Bindings[i].Facts,true) &&
                    envelope.Bindings[i].CachedLight==
                        (source.Lookup==null||def.index>=source.Lookup.Length
                        ? 255:source.Lookup[def.index]),
                    "source definition/key/LUT byte changed"); }
            for(int i=0;i<envelope.Header.A;i++){ _models.Check(false); NativeReadyCell cell=envelope.Cells[i];
                NativeWholeTreeEnvelope.Need(cell.Alias>=0&&cell.Alias<_chunkCount&&cell.Index>=0&&
                    cell.Index<4096&&NativeCurrentChunkLayout.RawSame(
                    _chunks[cell.Alias].voxels[cell.Index],cell.Initial)&&
                    envelope.Key(cell.Initial.typeIndex,null,_models)==cell.InitialKey,
                    "initial raw/key changed"); }
            for(int i=0;i<envelope.Header.U;i++){ _models.Check(false); NativeReadyMetadata meta=envelope.Metadata[i];
                NativeWholeTreeEnvelope.Need(NativeReadyWriteEnvelope.SameMeta(meta.Initial,
                    NativeReadyWriteEnvelope.Meta(_chunks[meta.Alias],meta.Alias)),
                    "source initial metadata changed");}
        }

        /// <summary>
        /// Export cost: 512 bytes plus the variable envelope cost from the stored counts, the keys
        /// and the seed context hash.
        /// </summary>
        private long WholeTreeImageBytes()
        {
            if(_wholeTree==null)return 0L;
            NativeWholeTreeEnvelope envelope=_wholeTree.Envelope;long keyBytes=0L;
            foreach(string key in envelope.Keys)keyBytes=checked(keyBytes+NativeWholeTreeEnvelope.KeyBytes(key));
            return checked(512L+NativeWholeTreeEnvelope.Variable(envelope.Header.H,envelope.Header.B,
                envelope.Header.K,keyBytes,envelope.Header.SeedContextHash==null?0L:
                    NativeWholeTreeEnvelope.KeyBytes(envelope.Header.SeedContextHash)));
        }

        /// <summary>
        /// Copies the envelope arrays and strings into the image and checks that the copy equals
        /// the source.
        /// </summary>
        private void ExportWholeTree(NativeTreeRingImage image)
        {
            if(_wholeTree==null)return;
            RequireWholeTreeCurrent();NativeWholeTreeEnvelope envelope=_wholeTree.Envelope;
            image.WholeTree=new NativeWholeTreeEnvelope{Header=envelope.Header,
                Skip=(NativeWholeTreeSkip[])envelope.Skip.Clone(),Reads=(NativeWholeTreeRead[])envelope.Reads.Clone(),
                Cells=(NativeReadyCell[])envelope.Cells.Clone(),
                Metadata=(NativeReadyMetadata[])envelope.Metadata.Clone(),
                Bindings=(NativeReadyBinding[])envelope.Bindings.Clone(),Keys=new string[envelope.Keys.Length],
                Cache=(NativeWholeTreeCache[])envelope.Cache.Clone()};
            for(int i=0;i<envelope.Keys.Length;i++){_models.Check(false);image.WholeTree.Keys[i]=string.Copy(envelope.Keys[i]);}
            if(envelope.Header.SeedContextHash!=null)
                image.WholeTree.Header.SeedContextHash=string.Copy(envelope.Header.SeedContextHash);
            NativeWholeTreeEnvelope.RequireShape(image.WholeTree,_chunkCount);
            envelope.RequireSame(image.WholeTree,_models,true);
        }

        private void RequireWholeTreeTransfer(NativeTreeRingImage image)
        {
            if(_wholeTree==null){NativeWholeTreeEnvelope.Need(image.WholeTree==null,"foreign whole TREE profile");return;}
            RequireWholeTreeCurrent();_wholeTree.Envelope.RequireSame(image.WholeTree,_models,true);
        }

        /// <summary>
        /// Like the ready alias check: resolves the declared alias on both sides and requires
        /// agreement before membership is rechecked.
        /// </summary>
        internal int RequireWholeTreeAlias(VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeTreeRingImage image,ChunkCoord coordinate,int origin)
        {
            RequireDeferredAuthority(source,models,image);RequireWholeTreeTransfer(image);
            NativeWholeTreeEnvelope.Need(_wholeTree!=null,"missing whole TREE source");
            int sourceAlias=_wholeTree.Envelope.ResolveDeclaredAlias(_facts,coordinate,origin,_models);
            int imageAlias=image.WholeTree.ResolveDeclaredAlias(image.Chunks,coordinate,origin,_models);
            NativeWholeTreeEnvelope.Need(sourceAlias==imageAlias&&sourceAlias>=0&&sourceAlias<_chunkCount&&NativeTreeRingLayout.Same(_facts[sourceAlias].Position,
                image.Chunks[sourceAlias].Position)&&NativeTreeRingLayout.Same(_facts[sourceAlias].Position,
                NativeConditionalWriteLookup.Center(coordinate)),"source/image whole TREE alias changed");
            NativeTreeRingLayout.RequireMember(source,_chunks[sourceAlias],_facts[sourceAlias].Position,_voxels[sourceAlias]);
            return sourceAlias;
        }

        internal void DetachWholeTreeSeedBorrow()
        {
            if(_wholeTree != null)
                _wholeTree.SeedBorrow = null;
        }

        /// <summary>
        /// Ring-only capture without the refresh manifest or any optional step.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForTreeRingImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,NativeStorageBudget budget,NativeDeadline originalDeadline,
            long sharedCeiling)
        {
            return Capture(source,modelFence,models,budget,originalDeadline,sharedCeiling,false);
        }

        /// <summary>
        /// Ring capture with the refresh manifest.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForDeferredTreeRingImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,NativeStorageBudget budget,NativeDeadline originalDeadline,
            long sharedCeiling)
        {
            return Capture(source,modelFence,models,budget,originalDeadline,sharedCeiling,true);
        }

        /// <summary>
        /// Ring and refresh capture, plus the plan's required read coordinates.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,VoxelTemplatePlan borrowedPlan,NativeStorageBudget budget,
            NativeDeadline originalDeadline,long sharedCeiling)
        {
            if(borrowedPlan==null)throw new ArgumentNullException("borrowedPlan");
            return Capture(source,modelFence,models,budget,originalDeadline,sharedCeiling,true,borrowedPlan);
        }

        /// <summary>
        /// Adds a directory of source read coordinates. The transfer capability is checked here,
        /// then again inside Capture both before and after everything is built.
        /// </summary>
        internal static NativeRootTreeRingInputFence CaptureForRequiredReadTreeRingImageWithSourceReadDependencies(
            VoxelPlayEnvironment source,NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,VoxelTemplatePlan plan,
            NativeTemplatePotentialReadDirectory directory,NativeCurrentValueTransfer transfer,
            NativeStorageBudget budget,NativeDeadline deadline,long end)
        {
            if(plan==null||directory==null||transfer==null)throw new ArgumentNullException();
            transfer.RequireSourceDependencyCapture(source,directory,budget);
            return Capture(source,modelFence,models,budget,deadline,end,true,plan,false,false,false,false,
                false,false,false,null,false,false,directory,transfer);
        }

        /// <summary>
        /// Shared builder. It checks that the model image owns this budget and deadline, reserves
        /// the base budget, creates the fence and admits every ring chunk. It then runs the
        /// optional captures in a fixed dependency order before the final validation and snapshot.
        /// </summary>
        private static NativeRootTreeRingInputFence Capture(
            VoxelPlayEnvironment source,NativeRootModelInputFence modelFence,
            NativeTreeModelImage models,NativeStorageBudget budget,NativeDeadline originalDeadline,
            long sharedCeiling,bool includeRefresh,VoxelTemplatePlan requiredPlan=null,
            bool conditionalWriteLookup=false,bool cachedNullWriteLookup=false,
            bool immediateVegetationRing=false,bool nextVegetationDestination=false,
            bool orientation=false,bool explicitGrowth=false,bool nativeGrowth=false,
            NativeRootSeedInputs seed=null,bool readyWrite=false,bool wholeTree=false,
            NativeTemplatePotentialReadDirectory sourceDirectory=null,
            NativeCurrentValueTransfer sourceCapability=null)
        {
            // The model image must use the same budget and deadline objects that were passed in.
            if(modelFence==null||models==null||budget==null||originalDeadline==null||
                    !ReferenceEquals(models.Budget,budget)||!ReferenceEquals(models.Deadline,originalDeadline))
                throw new InvalidOperationException("TREE source requires its exact model image/budget/deadline.");
            models.Check(false);
            if(source==null)throw new InvalidOperationException("TREE source environment is absent.");
            // The deadline is clamped to the shared ceiling before the model image is checked.
            models.ClampEnd(sharedCeiling);models.Check(true);
            // The base reservation is 131072 bytes plus an amount per option. The orientation
            // entry point, with next destination and orientation on, reserves 131072 + 8192 + 2048
            // = 141312.
            IDisposable payment=budget.ReserveAuthorityProof(131072L+(conditionalWriteLookup?512:0)+
                (nextVegetationDestination?8192:0)+
                (orientation?explicitGrowth?4096:2048:0)+(nativeGrowth?8192:0)+
                (readyWrite?16384:0)+(wholeTree?8192:0));
            NativeRootTreeRingInputFence result=null;
            try
            {
                if(immediateVegetationRing||readyWrite||wholeTree)NativeImmediateVegetationLayout.QualifySourceOwner();
                // Ownership of the base reservation moves into the fence here, so from this point
                // cleanup disposes the fence instead of the payment.
                result=new NativeRootTreeRingInputFence{_source=source,_modelFence=modelFence,
                    _models=models,_budget=budget,_metadata=payment,_includeRefresh=includeRefresh,
                    _lookupEnabled=conditionalWriteLookup,
                    _lookupState=cachedNullWriteLookup?1:0};
                payment=null;
                NativeTreeRingLayout.Qualify();
                result._world=source.world;
                // The immediate ring is captured first, because the next destination and growth
                // steps read its tables.
                if(immediateVegetationRing)result.CaptureImmediateVegetation();
                result._modelAliases=modelFence.RequireTreeRingModels(source,models,budget,originalDeadline);
                if(sourceDirectory!=null)sourceCapability.RequireSourceDependencyCapture(source,sourceDirectory,budget);
                // Required coordinates are collected and sorted here, but receive aliases only
                // after the ring and refresh chunks are admitted.
                if(requiredPlan!=null)result.CaptureRequiredCoordinates(requiredPlan,sourceDirectory);
                result._native=NativeTreeRingLayout.Ring(source);
                result._first=(int)NativeTreeRingLayout.First.GetValue(source);
                result._last=(int)NativeTreeRingLayout.Last.GetValue(source);
                result._count=source.treesInCreationQueueCount;
                // Validation of the ring indexes and count is delegated to the layout helper.
                NativeTreeRingLayout.Header(result._first,result._last,result._count);
                result._chunks=new VoxelChunk[256];
                result._voxels=new Voxel[256][];
                result._facts=new NativeTreeChunkFact[256];
                result._pool=NativeTreeRingLayout.Pool(source);
                result._cache=NativeTreeRingLayout.Cache(source);
                // Every ring row's model must be in the alias inventory. Its chunk is admitted
                // with its slot number, which appears in error messages.
                for(int i=0;i<20000;i++)
                {
                    models.Check(false);object represented=result._native.GetValue(i);
                    result.ModelAlias((ModelDefinition)NativeTreeRingLayout.Model.GetValue(represented));
                    result.IncludeChunk((VoxelChunk)NativeTreeRingLayout.Chunk.GetValue(represented),i);
                }
                if(includeRefresh)
                {
                    result._refreshMetadata=budget.ReserveAuthorityProof(65536L);
                    result.CaptureRefreshManifest();
                }
                // Required aliases, whole tree, ready write, destination, growth or orientation,
                // and the lookup run in this order. Later steps depend on the aliases and tables
                // that earlier ones create.
                result.AppendRequiredAliases();
                if(wholeTree)result.CaptureWholeTree(seed);
                if(readyWrite)result.CaptureReadyWrite();
                if(nextVegetationDestination)result.CaptureNextVegetationDestination();
                // Native growth takes precedence over explicit growth, which takes precedence over
                // orientation only.
                if(nativeGrowth)result.CaptureNativeGrowth(seed);
                else if(explicitGrowth)result.CaptureExplicitGrowth();
                else if(orientation)result.CaptureVegetationOrientation();
                if(conditionalWriteLookup)
                {
                    result.CaptureConditionalWriteLookup();
                }
                // The per-chunk reservation is made once the alias count is final: 2560000 bytes
                // plus, per alias, 544 bytes and the size of 4096 voxels.
                long ticketBytes=checked(2560000L+result._chunkCount*(
                    544L+4096L*UnsafeUtility.SizeOf<Voxel>()));
                result._ticket=budget.ReserveAuthorityProof(ticketBytes);
                if(!includeRefresh)models.Check(true);
                // This first validation skips row comparison because no snapshot exists yet. The
                // snapshot is taken next, and RequireCurrent then compares against it.
                result.ValidateSource(false);
                result._snapshot=(Array)result._native.Clone();
                result.CopyRefreshSnapshot();
                if(includeRefresh)models.Check(true);
                result.RequireCurrent(source);
                if(sourceDirectory!=null)
                    sourceCapability.RequireSourceDependencyCapture(source,sourceDirectory,budget);
                // result is cleared before returning, so the catch block can never dispose a fence
                // that has been handed out.
                NativeRootTreeRingInputFence value=result;result=null;return value;
            }
            catch(Exception error)
            {
                // A failed capture disposes whichever object holds the base reservation. If that
                // cleanup throws, both errors and the owner are wrapped together.
                if(result!=null)
                {
                    try{result.Dispose();}
                    catch(Exception cleanupError)
                    {throw new CaptureCleanupFailure(error,cleanupError,result);}
                }
                else if(payment!=null)
                {IDisposable preBindingPayment=payment;payment=null;
                    try{preBindingPayment.Dispose();}
                    catch(Exception cleanupError){throw new CaptureCleanupFailure(
                        error,cleanupError,preBindingPayment);}}
                throw;
            }
        }

        /// <summary>
        /// Carries the original and cleanup errors in an AggregateException and exposes the owner
        /// that may still hold budget.
        /// </summary>
        internal sealed class CaptureCleanupFailure : InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;
            internal CaptureCleanupFailure(Exception error,Exception cleanup,IDisposable owner)
                : base("TREE capture retains its exact paid cleanup owner.",
                    new AggregateException(error,cleanup)) { CleanupOwner=owner; }
        }

        /// <summary>
        /// Overlays an int and a float at the same offset so a float's raw bits can be read without
        /// conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DerivedFloatBits
        {
            [FieldOffset(0)]internal int Bits;
            [FieldOffset(0)]internal float Value;
        }

        /// <summary>
        /// Builds the required coordinate vector: the plan's read coordinates plus any directory
        /// coordinates not already in the plan, capped at 256, sorted and duplicate-free. For
        /// example, plan {A, B} and directory {B, C} give three entries.
        /// </summary>
        private void CaptureRequiredCoordinates(VoxelTemplatePlan plan,
            NativeTemplatePotentialReadDirectory directory=null)
        {
            if(!ReferenceEquals(plan.Content,_models.Content) ||
                UnsafeUtility.SizeOf<RequiredAlias>()>16)
                throw new InvalidOperationException("Required-read content/vector profile differs from its model authority.");
            int count=plan.ReadRevisions.Count,directoryCount=directory==null?0:directory.Count,capacity=count;
            for(int i=0;i<directoryCount;i++)if(!plan.ReadRevisions.ContainsKey(directory.GetCoordinate(i)))capacity=checked(capacity+1);
            if(capacity>256)
                throw new InvalidOperationException("Required-read coordinate vector exceeds256.");
            // Reserves 8224 bytes plus 16 per entry.
            _requiredMetadata=_budget.ReserveAuthorityProof(checked(8224L+
                16L*(long)capacity));
            _required=new RequiredAlias[capacity];
            int filled=0;
            foreach(KeyValuePair<ChunkCoord,uint> pair in
                plan.ReadRevisions)
            {
                _models.Check(false);
                if(filled>=capacity)
                    throw new InvalidOperationException("Required-read inventory grew during capture.");
                _required[filled++]=new RequiredAlias{Coordinate=pair.Key,Alias=-1};
            }
            // Counts are rechecked to catch a plan that changed during the loop.
            if(filled!=count||plan.ReadRevisions.Count!=count)
                throw new InvalidOperationException("Required-read count changed during capture.");
            for(int i=0;i<directoryCount;i++)
            {
                _models.Check(false);ChunkCoord coordinate=directory.GetCoordinate(i);
                if(!plan.ReadRevisions.ContainsKey(coordinate))
                {
                    if(filled>=capacity)throw new InvalidOperationException("Source dependency directory grew during capture.");
                    _required[filled++]=new RequiredAlias{Coordinate=coordinate,Alias=-1};
                }
            }
            if(filled!=capacity||(directory!=null&&directory.Count!=directoryCount))
                throw new InvalidOperationException("Source dependency complete union changed during capture.");
            // Insertion sort by the coordinate's CompareTo.
            for(int i=1;i<capacity;i++)
            {
                _models.Check(false);
                RequiredAlias value=_required[i];int j=i-1;
                while(j>=0 && _required[j].Coordinate.CompareTo(value.Coordinate)>0)
                { _models.Check(false);_required[j+1]=_required[j];j--;}
                _required[j+1]=value;
            }
            // After sorting, equal neighbors mean a repeated coordinate, which can come from a
            // directory that lists the same coordinate twice.
            for(int i=1;i<capacity;i++)
                if(_required[i-1].Coordinate==_required[i].Coordinate)
                    throw new InvalidOperationException("Duplicate required-read coordinate.");
        }

        /// <summary>
        /// Hashes the center of a chunk. Coordinate (1, -2, 0) hashes position (24, -24, 8).
        /// </summary>
        private static long RequiredHash(ChunkCoord coordinate)
        {
            return NativeTreeRingLayout.Hash(new Vector3d(
                coordinate.X*16d+8d,
                coordinate.Y*16d+8d,
                coordinate.Z*16d+8d));
        }

        /// <summary>
        /// True when flooring each position axis over 16 gives the coordinate; position (24, -24,
        /// 8) gives (1, -2, 0).
        /// </summary>
        private static bool RequiredPosition(ChunkCoord coordinate,Vector3d position)
        {
            return System.Math.Floor(position.x/16d)==coordinate.X &&
                System.Math.Floor(position.y/16d)==coordinate.Y &&
                System.Math.Floor(position.z/16d)==coordinate.Z;
        }

        /// <summary>
        /// Each required coordinate must be cached with a live chunk located in that coordinate.
        /// The chunk is admitted and its alias stored.
        /// </summary>
        private void AppendRequiredAliases()
        {
            if(_required==null)return;
            for(int i=0;i<_required.Length;i++)
            {
                _models.Check(false);
                RequiredAlias required=_required[i];
                if(!_cache.TryGetValue(RequiredHash(required.Coordinate),out CachedChunk value) ||
                        value.chunk==null || value.chunk==null ||
                        !RequiredPosition(required.Coordinate,value.chunk.position))
                    throw new InvalidOperationException("Required-read physical cache member is unavailable or incoherent.");
                IncludeChunk(value.chunk,-1);required.Alias=FindChunk(value.chunk);
                _required[i]=required;
            }
            ValidateRequiredAliases();
        }

        /// <summary>
        /// Rechecks each required alias: in range, still the cached chunk for its coordinate, fact
        /// position inside that coordinate, and engine membership unchanged.
        /// </summary>
        private void ValidateRequiredAliases()
        {
            if(_required==null)return;
            for(int i=0;i<_required.Length;i++)
            {
                _models.Check(false);
                RequiredAlias required=_required[i];
                if(required.Alias<0||required.Alias>=_chunkCount||
                    !_cache.TryGetValue(RequiredHash(required.Coordinate),out CachedChunk value)||
                        !ReferenceEquals(value.chunk,_chunks[required.Alias])||
                        !RequiredPosition(required.Coordinate,_facts[required.Alias].Position))
                    throw new InvalidOperationException("Required-read coordinate/physical alias mapping changed.");
                NativeTreeRingLayout.RequireMember(_source,_chunks[required.Alias],
                    _facts[required.Alias].Position,_voxels[required.Alias]);
            }
            _models.Check(false);
        }

        private struct RequiredAlias { internal ChunkCoord Coordinate;internal int Alias; }

        /// <summary>
        /// Admits a chunk into the alias tables. A true null is ignored, a destroyed object throws,
        /// an already admitted reference is skipped, a 257th distinct chunk throws, and two chunks
        /// whose positions hash alike are rejected.
        /// </summary>
        private void IncludeChunk(VoxelChunk chunk,int treeSlot)
        {
            if((object)chunk==null)return;
            if(chunk==null)
                throw new InvalidOperationException(
                    "TREE source chunk is a destroyed physical reference; slot="+treeSlot);
            if(FindChunk(chunk)>=0)return;
            if(_chunkCount==256)
                throw new InvalidOperationException("TREE source exceeds256 distinct chunks.");
            NativeTreeRingLayout.RequireMember(_source,chunk,chunk.position,chunk.voxels);
            for(int i=0;i<_chunkCount;i++) if(NativeTreeRingLayout.Hash(_facts[i].Position)==
                NativeTreeRingLayout.Hash(chunk.position))
                throw new InvalidOperationException("TREE physical aliases share a current coordinate.");
            // The voxel array reference is stored so that validation can detect a replaced array.
            int alias=_chunkCount++;
            _chunks[alias]=chunk;
            _voxels[alias]=chunk.voxels;
            _facts[alias]=new NativeTreeChunkFact(chunk);
        }

        /// <summary>
        /// Binds the engine's refresh HashSet of chunks and records its private slots, buckets and
        /// header values. It reserves 128 bytes per slot and bucket, admits every slot's chunk, and
        /// validates the structure.
        /// </summary>
        private void CaptureRefreshManifest()
        {
            NativeDeferredLayout.Qualify();
            _refreshOwner=NativeDeferredLayout.Root(_source,5);
            NativeDeferredLayout.Need(_refreshOwner!=null &&
                _refreshOwner.GetType()==typeof(HashSet<VoxelChunk>),"missing qualified refresh HashSet");
            NativeDeferredLayout.External(_refreshOwner,5);
            _refreshSlots=NativeDeferredLayout.Read(_refreshOwner,"_slots") as Array;
            _refreshBuckets=NativeDeferredLayout.Read(_refreshOwner,"_buckets") as int[];
            _refreshCapacity=_refreshSlots?.Length??0;
            _refreshBucketCapacity=_refreshBuckets?.Length??0;
            _refreshCount=NativeDeferredLayout.Int(_refreshOwner,"_count");
            _refreshLast=NativeDeferredLayout.Int(_refreshOwner,"_lastIndex");
            _refreshFree=NativeDeferredLayout.Int(_refreshOwner,"_freeList");
            _refreshVersion=NativeDeferredLayout.Int(_refreshOwner,"_version");
            RequireRefreshHeader();
            // With 16 slots and 16 buckets the payment is 4096 bytes; nothing is reserved when
            // both arrays are unallocated.
            long payment=checked(128L*((long)_refreshCapacity+(long)_refreshBucketCapacity));
            if(payment!=0L)
            { _refreshTicket=_budget.ReserveAuthorityProof(payment); }
            for(int i=0;i<_refreshCapacity;i++)
            {
                _models.Check(false);
                // Every slot is admitted, free ones included, because ValidateRefresh rejects any
                // non-null value that has no alias.
                IncludeChunk((VoxelChunk)NativeDeferredLayout.Read(_refreshSlots.GetValue(i),"value"),-1);
            }
            ValidateRefresh(false);
        }

        /// <summary>
        /// Requires the set object, its arrays and its four header values to be unchanged, slot and
        /// bucket capacity to be equal, at most 256 entries, and a high-water index between the
        /// count and the capacity.
        /// </summary>
        private void RequireRefreshHeader()
        {
            _models.Check(false);
            NativeDeferredLayout.Need(
                NativeDeferredLayout.Root(_source,5)==_refreshOwner &&
                NativeDeferredLayout.Read(_refreshOwner,"_slots")==_refreshSlots &&
                NativeDeferredLayout.Read(_refreshOwner,"_buckets")==_refreshBuckets &&
                (_refreshSlots==null)==(_refreshBuckets==null) &&
                (_refreshSlots==null || _refreshSlots.GetType()==NativeDeferredLayout.ChunkSlot.MakeArrayType()) &&
                (_refreshSlots?.Length??0)==_refreshCapacity &&
                (_refreshBuckets?.Length??0)==_refreshBucketCapacity &&
                _refreshCapacity==_refreshBucketCapacity &&
                _refreshCount>=0 && _refreshCount<=256 &&
                _refreshLast>=_refreshCount && _refreshLast<=_refreshCapacity &&
                NativeDeferredLayout.Int(_refreshOwner,"_count")==_refreshCount &&
                NativeDeferredLayout.Int(_refreshOwner,"_lastIndex")==_refreshLast &&
                NativeDeferredLayout.Int(_refreshOwner,"_freeList")==_refreshFree &&
                NativeDeferredLayout.Int(_refreshOwner,"_version")==_refreshVersion,
                "refresh owner/header/capacity changed or exceeds the existing256-alias bound");
            NativeDeferredLayout.External(_refreshOwner,5);
        }

        /// <summary>
        /// Clones slots and buckets once the fence is otherwise complete; ValidateRefresh(true)
        /// compares against these clones.
        /// </summary>
        private void CopyRefreshSnapshot()
        {
            if(!_includeRefresh)return;
            RequireRefreshHeader();
            _refreshSnapshot=_refreshSlots==null?null:(Array)_refreshSlots.Clone();
            _refreshBucketSnapshot=_refreshBuckets==null?null:(int[])_refreshBuckets.Clone();
        }

        /// <summary>
        /// Walks the set's private structure. It counts active slots, rejects duplicate references,
        /// follows every bucket chain, requires each active slot to be reached exactly once from
        /// its own bucket, and walks the free chain. With compare true, every slot and bucket must
        /// also equal the snapshot.
        /// </summary>
        private void ValidateRefresh(bool compare)
        {
            if(!_includeRefresh)return;
            RequireRefreshHeader();
            if(_refreshSlots==null)
            {
                NativeDeferredLayout.Need(!compare || (_refreshSnapshot==null && _refreshBucketSnapshot==null),
                    "unallocated refresh snapshot changed");
                return;
            }
            NativeDeferredLayout.Need(!compare || (_refreshSnapshot!=null &&
                _refreshSnapshot.Length==_refreshCapacity && _refreshBucketSnapshot!=null &&
                _refreshBucketSnapshot.Length==_refreshBucketCapacity),"refresh snapshot capacity changed");
            int active=0;
            for(int i=0;i<_refreshCapacity;i++)
            {
                _models.Check(false);
                object entry=_refreshSlots.GetValue(i);int hash=NativeDeferredLayout.Int(entry,"hashCode");
                int next=NativeDeferredLayout.Int(entry,"next");
                VoxelChunk value=(VoxelChunk)NativeDeferredLayout.Read(entry,"value");
                if((object)value!=null)
                    NativeDeferredLayout.Need(FindChunk(value)>=0 && value!=null,
                        "refresh acquired an unadmitted physical alias");
                // A slot is active when it lies below the high-water index and its hash is not
                // negative.
                if(i<_refreshLast && hash>=0)
                {
                    active++;
                    NativeDeferredLayout.Need(value!=null && value!=null,"active refresh value is unavailable");
                    for(int j=0;j<i;j++)
                    {
                        _models.Check(false);
                        object previous=_refreshSlots.GetValue(j);
                        if(NativeDeferredLayout.Int(previous,"hashCode")>=0)
                            NativeDeferredLayout.Need(NativeDeferredLayout.Read(previous,"value")!=(object)value,
                                "duplicate active refresh reference");
                    }
                }
                if(compare)
                {
                    object original=_refreshSnapshot.GetValue(i);
                    NativeDeferredLayout.Need(hash==NativeDeferredLayout.Int(original,"hashCode") &&
                        next==NativeDeferredLayout.Int(original,"next") &&
                        (object)value==NativeDeferredLayout.Read(original,"value"),"full refresh physical slot changed");
                }
            }
            NativeDeferredLayout.Need(active==_refreshCount,"refresh count/high-water mismatch");
            int reachable=0;
            for(int bucket=0;bucket<_refreshBucketCapacity;bucket++)
            {
                _models.Check(false);
                int first=_refreshBuckets[bucket];
                NativeDeferredLayout.Need(first>=0,"negative refresh bucket");
                if(compare)
                    NativeDeferredLayout.Need(first==_refreshBucketSnapshot[bucket],
                        "refresh bucket changed");
                // Bucket values store the slot plus one, so a head of 0 gives index -1 and an
                // empty chain. Each step is bounded by the high-water index so that a cycle is
                // rejected.
                int index=first-1;int seen=0;
                while(index!=-1)
                {
                    _models.Check(false);
                    NativeDeferredLayout.Need(
                        index>=0 && index<_refreshLast && ++seen<=_refreshLast,
                        "cyclic/outside refresh bucket chain");
                    object entry=_refreshSlots.GetValue(index);
                    int hash=NativeDeferredLayout.Int(entry,"hashCode");
                    // A chained slot must hash into that bucket: with 16 buckets, a hash of 37
                    // belongs to bucket 5.
                    NativeDeferredLayout.Need(hash>=0 && hash%_refreshBucketCapacity==bucket,
                        "refresh bucket/hash mismatch");
                    reachable++;index=NativeDeferredLayout.Int(entry,"next");
                }
            }
            NativeDeferredLayout.Need(reachable==_refreshCount,"refresh reachability count mismatch");
            // Each active slot must appear exactly once in its own bucket's chain.
            for(int slot=0;slot<_refreshLast;slot++)
            {
                _models.Check(false);
                int hash=NativeDeferredLayout.Int(_refreshSlots.GetValue(slot),"hashCode");
                if(hash<0)continue;
                int index=_refreshBuckets[hash%_refreshBucketCapacity]
                    -1,guard=0,matches=0;
                while(index!=-1)
                {
                    _models.Check(false);
                    NativeDeferredLayout.Need(
                        index>=0 && index<_refreshLast && ++guard<=_refreshLast,
                        "cyclic refresh active reachability");
                    if(index==slot)matches++;
                    index=NativeDeferredLayout.Int(_refreshSlots.GetValue(index),"next");
                }
                NativeDeferredLayout.Need(matches==1,"refresh active slot is not uniquely reachable");
            }
            // Free slots number the high-water index minus the count. That many steps from the
            // free head must land only on negative hashes and end at -1.
            int freeEntries=_refreshLast-_refreshCount,free=_refreshFree;
            for(int i=0;i<freeEntries;i++)
            {
                _models.Check(false);
                NativeDeferredLayout.Need(free>=0 && free<_refreshLast,"refresh free-chain index changed");
                object entry=_refreshSlots.GetValue(free);
                NativeDeferredLayout.Need(
                    NativeDeferredLayout.Int(entry,"hashCode")<0,"active refresh entry in free chain");
                free=NativeDeferredLayout.Int(entry,"next");
            }
            NativeDeferredLayout.Need(freeEntries==0 || free==-1,"refresh free-chain termination mismatch");
            _models.Check(false);
        }

        /// <summary>
        /// Linear search of the alias table by reference; returns -1 when the chunk is not
        /// admitted.
        /// </summary>
        private int FindChunk(VoxelChunk chunk)
        {
            for(int i=0;i<_chunkCount;i++)if(ReferenceEquals(_chunks[i],chunk))return i;
            return -1;
        }

        /// <summary>
        /// Accepts only the exact model fence, exported image, model image and budget this fence
        /// exported with, then re-proves current state.
        /// </summary>
        internal void RequireDeferredAuthority(VoxelPlayEnvironment source,
            NativeRootModelInputFence models,NativeTreeRingImage image)
        {
            if(!ReferenceEquals(models,_modelFence)||!ReferenceEquals(image,_exportedImage)||
                    !ReferenceEquals(image.Models,_models)||!ReferenceEquals(image.Budget,_budget))
                throw new InvalidOperationException("Deferred source differs from its exact exported model/ring authority.");
            RequireCurrent(source);
        }

        /// <summary>
        /// Counts one borrow after the authority check; at most 64 may be outstanding.
        /// </summary>
        internal void RetainDeferredSource(VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeTreeRingImage image)
        {
            RequireDeferredAuthority(source,models,image);
            if(_deferredSourceBorrows>=64)
                throw new InvalidOperationException("TREE deferred source borrow capacity exhausted.");
            _deferredSourceBorrows++;
        }

        /// <summary>
        /// Must be called on the owner thread, once for each earlier retain.
        /// </summary>
        internal void ReturnDeferredSource()
        {
            if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("TREE source belongs to its owner thread.");
            if(_deferredSourceBorrows<1)
                throw new InvalidOperationException("TREE deferred source borrow underflow.");
            _deferredSourceBorrows--;
        }

        /// <summary>
        /// Finds the alias recorded for a required coordinate and re-proves it; a coordinate
        /// outside the manifest throws.
        /// </summary>
        internal int RequireRequiredCurrentAlias(VoxelPlayEnvironment source,
            NativeRootModelInputFence models,NativeTreeRingImage image,ChunkCoord coordinate)
        {
            if(_required==null)
                throw new InvalidOperationException("Required CURRENT group needs the exact required-read manifest.");
            for(int i=0;i<_required.Length;i++) if(_required[i].Coordinate==coordinate)
            {
                int alias=_required[i].Alias;
                RequireCurrentDataAlias(source,models,image,alias);
                return alias;
            }
            throw new InvalidOperationException("Required CURRENT coordinate is absent from exact manifest.");
        }

        /// <summary>
        /// Re-proves authority and the membership of one alias, then returns its chunk.
        /// </summary>
        internal VoxelChunk RequireCurrentDataAlias(VoxelPlayEnvironment source,
            NativeRootModelInputFence models,NativeTreeRingImage image,int alias)
        {
            RequireDeferredAuthority(source,models,image);
            if(alias<0||alias>=_chunkCount)
                throw new InvalidOperationException("CURRENT data alias is outside the exact genuine manifest.");
            NativeTreeRingLayout.RequireMember(source,_chunks[alias],_facts[alias].Position,_voxels[alias]);
            return _chunks[alias];
        }

        /// <summary>
        /// Checks every part of an exported image against the fence: header and sizes, each
        /// optional section, the destination and lookup witnesses, all ring rows against the
        /// snapshot, and each chunk fact.
        /// </summary>
        internal void RequireTransferredValues(NativeTreeRingImage image)
        {
            if(!ReferenceEquals(image,_exportedImage)||image.First!=_first||image.Last!=_last||
                    image.Count!=_count||image.Rows==null||image.Rows.Length!=20000||
                    image.Chunks==null||image.Chunks.Length!=_chunkCount)
                throw new InvalidOperationException("Transfer ring exported owner/header changed.");
            RequireWholeTreeTransfer(image);
            RequireReadyTransfer(image);
            RequireImmediateVegetationTransfer(image);
            RequireOrientationTransfer(image);
            if(!_nextVegetation.Same(image.NextPlantDestination))
                throw new InvalidOperationException("Next vegetation destination witness changed.");
            if(!_lookupWitness.Same(image.ConditionalWriteLookup))
                throw new InvalidOperationException("Conditional WRITE lookup witness changed.");
            for(int i=0;i<image.Rows.Length;i++)
            {
                _models.Check(false);
                if(!image.Rows[i].Same(Row(_snapshot.GetValue(i))))
                    throw new InvalidOperationException("Transfer full ring rows changed.");
            }
            for(int i=0;i<image.Chunks.Length;i++)
            {
                _models.Check(false);
                if(image.Chunks[i].Position!=_facts[i].Position||
                        image.Chunks[i].AllowTrees!=_facts[i].AllowTrees)
                    throw new InvalidOperationException("Transfer physical alias facts changed.");
            }
        }

        internal void RetireClockForTransfer(NativeRootModelInputFence models,
            NativeTreeRingImage image,NativeTreeModelImage modelImage,
            int modelBorrows,int ringBorrows)
        {
            // Single-transfer retirement: the transfer check is run, then the model clock is
            // retired.
            RetireTransferClock(models,image,modelImage,modelBorrows,ringBorrows,1);
        }

        internal void RetireClockForCombinedTransfer(NativeRootModelInputFence models,
            NativeTreeRingImage image,NativeTreeModelImage modelImage,
            int modelBorrows,int ringBorrows)
        {
            // Combined-transfer retirement, selected by passing 3.
            RetireTransferClock(models,image,modelImage,modelBorrows,ringBorrows,3);
        }

        /// <summary>
        /// Requires the owner thread, an open fence, the same model fence and images, and a ring
        /// borrow count equal to the one declared. Passing 3 selects the combined transfer check.
        /// </summary>
        private void RetireTransferClock(NativeRootModelInputFence models,
            NativeTreeRingImage image,NativeTreeModelImage modelImage,
            int modelBorrows,int ringBorrows,int children)
        {
            if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId || _closed ||
                !ReferenceEquals(models,_modelFence) || !ReferenceEquals(image,_exportedImage) ||
                !ReferenceEquals(modelImage,_models) || _deferredSourceBorrows!=ringBorrows)
                throw new InvalidOperationException("Transfer ring issuer or source loans changed.");
            if(children==3)
                image.RequireCombinedTransfer();
            else
                image.RequireTransfer();
            models.RetireTreeClock(modelImage,modelBorrows,1);
        }

        /// <summary>
        /// Root retirement. It makes the same ownership checks and requires the image to be
        /// exclusively retired together with the model image.
        /// </summary>
        internal void RetireClockForRoot(NativeRootModelInputFence models,
            NativeTreeRingImage image,NativeTreeModelImage modelImage,
            int expectedModelBorrows,int expectedRingBorrows)
        {
            if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId || _closed ||
                !ReferenceEquals(models,_modelFence) || !ReferenceEquals(image,_exportedImage) ||
                !ReferenceEquals(modelImage,_models) || _deferredSourceBorrows!=expectedRingBorrows)
                throw new InvalidOperationException(
                    "Ring retirement graph/loans differ from exact opt-in ownership.");
            image.RequireExclusiveRetirement(modelImage);
            models.RetireTreeClock(modelImage,expectedModelBorrows,
                1);
        }

        /// <summary>
        /// Maps a refresh chunk to its alias. A true null gives -1, and an unadmitted chunk throws.
        /// </summary>
        internal int ResolveDeferredAlias(VoxelChunk chunk)
        {
            _models.Check(false);
            if((object)chunk==null)return -1;
            int alias=FindChunk(chunk);
            if(alias<0)
                throw new InvalidOperationException("Deferred refresh chunk is outside the exported physical ring aliases.");
            NativeTreeRingLayout.RequireMember(_source,chunk,_facts[alias].Position,_voxels[alias]);
            return alias;
        }

        /// <summary>
        /// Returns the model's position in the alias inventory, or -1 for a true null.
        /// </summary>
        private int ModelAlias(ModelDefinition model)
        {
            if((object)model==null)return -1;
            for(int i=0;i<_models.Models.Length;i++)if(ReferenceEquals(_modelAliases[i],model))return i;
            throw new InvalidOperationException("TREE model lies outside the exact exported role alias inventory.");
        }

        /// <summary>
        /// Converts a raw ring row into a portable row of chunk alias, model alias and both
        /// positions. A chunk without an alias throws.
        /// </summary>
        private NativeTreeRingRow Row(object row)
        {
            VoxelChunk chunk=(VoxelChunk)NativeTreeRingLayout.Chunk.GetValue(row);
            int alias=(object)chunk==null?-1:FindChunk(chunk);
            if((object)chunk!=null && alias<0)
                throw new InvalidOperationException("TREE source acquired a new physical chunk alias.");
            return new NativeTreeRingRow(alias,ModelAlias((ModelDefinition)NativeTreeRingLayout.Model.GetValue(row)),
                (Vector3d)NativeTreeRingLayout.Original.GetValue(row),
                (Vector3d)NativeTreeRingLayout.Root.GetValue(row));
        }

        /// <summary>
        /// Full check, run by capture and by RequireCurrent: same thread and frame, open fence,
        /// same world, initialized engine, and identical ring, pool and cache references and
        /// header. It then checks every alias, every ring row, the refresh set, the required
        /// aliases and each enabled optional capture.
        /// </summary>
        private void ValidateSource(bool compareRows)
        {
            if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId || _closed ||
                _frame!=Time.frameCount || _source==null ||
                !ReferenceEquals(_source.world,_world) ||
                !_source.initialized ||
                !ReferenceEquals(NativeTreeRingLayout.Ring(_source),_native) ||
                !ReferenceEquals(NativeTreeRingLayout.Pool(_source),_pool) ||
                !ReferenceEquals(NativeTreeRingLayout.Cache(_source),_cache) ||
                (int)NativeTreeRingLayout.First.GetValue(_source)!=_first ||
                (int)NativeTreeRingLayout.Last.GetValue(_source)!=_last ||
                _source.treesInCreationQueueCount!=_count)
                throw new InvalidOperationException("TREE source ring owner/header changed.");
            _models.Check(false);
            _modelFence.RequireTreeRingCurrent(_source);
            for(int i=0;i<_chunkCount;i++)
            {
                _models.Check(false);
                NativeTreeRingLayout.RequireMember(_source,_chunks[i],_facts[i].Position,_voxels[i]);
                if(_chunks[i].allowTrees!=_facts[i].AllowTrees)
                    throw new InvalidOperationException("TREE source allowTrees changed.");
            }
            for(int i=0;i<20000;i++)
            {
                _models.Check(false);
                NativeTreeRingRow row=Row(_native.GetValue(i));
                // Every row is converted, which re-verifies its aliases, but rows are compared
                // only when a snapshot exists.
                if(compareRows&&!row.Same(Row(_snapshot.GetValue(i))))
                    throw new InvalidOperationException("TREE full physical slot changed.");
            }
            ValidateRefresh(compareRows);
            ValidateRequiredAliases();
            if(_lookupEnabled)ValidateConditionalWriteLookup();
            if(_immediateNative!=null)RequireImmediateVegetationCurrent();
            if(_nextVegetation.Enabled)RequireNextVegetationDestination();
            RequireVegetationOrientation();
            RequireReadyCurrent();
            RequireWholeTreeCurrent();
            _models.Check(false);
        }

        internal void RequireCurrent(VoxelPlayEnvironment source)
        {
            if(!ReferenceEquals(source,_source))
                throw new InvalidOperationException("TREE source is foreign.");
            ValidateSource(true);
        }

        /// <summary>
        /// Exports exactly once. It reserves the image cost, fills the portable image from the
        /// snapshot and the captured sections, revalidates, and marks the fence as exported.
        /// </summary>
        internal NativeTreeRingImage ExportTreeRing()
        {
            if(_exported||_closed)
                throw new InvalidOperationException("TREE export is closed or already consumed.");
            _models.Check(true);
            RequireCurrent(_source);
            // Cost is 1411072 bytes plus 256 per alias plus each section's share. Growth adds 4128
            // plus 32 per potential read, and 8192 more with a derived witness; orientation alone
            // adds 2048.
            IDisposable payment=_budget.ReserveAuthorityProof(checked(
                1411072L+256L*_chunkCount+(_lookupEnabled?512:0)+WholeTreeImageBytes()+ReadyImageBytes()+ImmediateVegetationImageBytes()+(_nextVegetation.Enabled?8192:0)+(_orientation!=null?_orientation.GrowthHeader.Enabled?4128L+32L*_orientation.GrowthHeader.Potential+(_orientation.Derived!=null?8192L:0L):2048L:0L)));
            NativeTreeRingImage image=null;
            try
            {
                image=new NativeTreeRingImage(_budget,_models,_first,_last,_count,payment,null);
                // The image now owns the payment, so on failure only the image needs disposing.
                payment=null;
                image.ConditionalWriteLookup=_lookupWitness;
                image.NextPlantDestination=_nextVegetation;
                if(_orientation!=null&&_orientation.GrowthHeader.Enabled)
                {
                    image.GrowthHeader=_orientation.GrowthHeader;
                    if(_orientation.Derived!=null)
                        image.DerivedGrowth=new NativeDerivedGrowthValue(_orientation.Derived.Witness);
                    image.GrowthReads=(NativeExplicitVegetationGrowthRead[])_orientation.GrowthReads.Clone();
                }
                if(_orientation!=null)
                {
                    image.OrientationHeader=_orientation.Header;
                    image.OrientationResult=_orientation.Header.Result;
                    if(_orientation.Header.Count>0)
                    {
                        image.OrientationReads=new NativeVegetationOrientationOperand[_orientation.Header.Count];
                        Array.Copy(_orientation.Reads,image.OrientationReads,image.OrientationReads.Length);
                    }
                }
                // With immediate vegetation, the exported image is recorded before the sections
                // are exported.
                if(_immediateNative!=null)_exportedImage=image;
                ExportWholeTree(image);
                ExportReadyWrite(image);
                ExportImmediateVegetation(image);
                image.Rows=new NativeTreeRingRow[20000];
                image.Chunks=new NativeTreeChunkFact[_chunkCount];
                Array.Copy(_facts,image.Chunks,_chunkCount);
                // Rows come from the snapshot, not from the live ring.
                for(int i=0;i<image.Rows.Length;i++){ image.Check(false);image.Rows[i]=Row(_snapshot.GetValue(i));}
                // After filling, both the image and the live source are checked again.
                image.Check(true);RequireCurrent(_source);image.Check(false);
                _exported=true;_exportedImage=image;
                NativeTreeRingImage value=image;image=null;return value;
            }
            catch(Exception error) when(_immediateNative != null)
            {
                // In immediate-vegetation mode, a failure disposes the image or the payment here
                // and wraps a failing cleanup. In other modes the finally block disposes them.
                IDisposable cleanup=image==null?payment:image;image=null;payment=null;
                if(cleanup!=null)try{cleanup.Dispose();}
                    catch(Exception cleanupError)
                    {throw new CaptureCleanupFailure(error,cleanupError,cleanup);}
                throw;
            }
            finally{try{if(image!=null)image.Dispose();}finally{if(payment!=null)payment.Dispose();}}
        }

        /// <summary>
        /// Refuses to close on another thread or while borrows remain. Otherwise it clears every
        /// owner and reference and then disposes all budget reservations.
        /// </summary>
        public void Dispose()
        {
            if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("TREE source belongs to its owner thread.");
            if(_deferredSourceBorrows!=0)
                throw new InvalidOperationException("Deferred source still borrows TREE pins/admission.");
            // Marks the fence closed first, so validation and retirement reject it from then on.
            _closed=true;
            if(_wholeTree!=null)
            {
                _wholeTree.Clear();
                _wholeTree=null;
            }
            if(_ready!=null)
            {
                _ready.Clear();
                _ready=null;
            }
            if(_orientation!=null)
            {
                _orientation.Clear();
                _orientation=null;
            }
            _nextVegetation=default(NativeNextVegetationDestination);
            ClearImmediateVegetation();
            ClearConditionalWriteLookup();
            _refreshOwner=null;_refreshSlots=null;_refreshSnapshot=null;_refreshBuckets=null;
            _refreshBucketSnapshot=null;
            _required=null;_source=null;_world=null;_native=null;_snapshot=null;
            _modelAliases=null;_chunks=null;_voxels=null;_facts=null;_pool=null;_cache=null;
            _modelFence=null;_models=null;_exportedImage=null;
            // Reservations are disposed only after all references have been dropped.
            if(_ticket!=null){_ticket.Dispose();_ticket=null;}
            if(_refreshTicket!=null){_refreshTicket.Dispose();_refreshTicket=null;}
            if(_refreshMetadata!=null){_refreshMetadata.Dispose();_refreshMetadata=null;}
            if(_requiredMetadata!=null){_requiredMetadata.Dispose();_requiredMetadata=null;}
            if(_lookupQualification!=null){_lookupQualification.Dispose();_lookupQualification=null;}
            if(_immediateStorage!=null){_immediateStorage.Dispose();_immediateStorage=null;}
            if(_immediateMetadata!=null){_immediateMetadata.Dispose();_immediateMetadata=null;}
            if(_orientationPreparation!=null){_orientationPreparation.Dispose();_orientationPreparation=null;}
            if(_metadata!=null){_metadata.Dispose();_metadata=null;}
            _budget=null;
        }
    }
}
