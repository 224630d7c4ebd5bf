/*
 * Installs a prebuilt tree ring into a native voxel environment and checks it afterwards. Install
 * acquires one unpopulated pool chunk for each planned position and predicts the pool counters
 * before every native call. It checks the counters after every call, then builds the ring rows
 * from the portable image and publishes them into the environment's tree queue fields.
 * RememberState, RequireState, RequireOriginal and RequireAliases compare snapshots of native
 * bookkeeping and throw InvalidOperationException on any drift. Adoption methods let CURRENT
 * leases or one required group replace voxel buffers per alias after publication, and Release or
 * the deferred checks require a retirement proof first. Initialize is a coroutine that starts the
 * owned child environment and waits until it reports initialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlayEnvironment = VoxelPlay.VoxelPlayEnvironment;
using VoxelPlayFirstPersonController = VoxelPlay.VoxelPlayFirstPersonController;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeOwnedPaintBindingsPreparation
    {
        private sealed partial class TreeRingInstallation
        {
            /// <summary>
            /// Snapshot of one native pool slot taken by the slot plan. Release and
            /// RequireDeferredRetired require every Chunk reference in the planned slots to be null
            /// before storage is dropped.
            /// </summary>
            private struct PlannedSlot
            {
                internal int Index; internal int Version; internal bool Loaded, Modified, Cloud, Persisted;
                internal VoxelPlay.VoxelChunk Chunk; internal VoxelPlay.Voxel[] Voxels; internal VoxelPlay.Vector3d Position;
            }
            /// <summary>
            /// Captured sizing of the pathfinding storage: bucket and lock counts, budget,
            /// generation and growth/sparse flags.
            /// </summary>
            private struct PathPrefix { internal int Buckets, Locks, Budget, Generation; internal bool Grow, Sparse; }
            /// <summary>
            /// One captured generation of pathfinding table storage: the table object, its bucket
            /// array, lock objects, per-lock counts and the prefix index it belongs to.
            /// </summary>
            private struct PathGeneration { internal object Table; internal Array Buckets; internal object[] Locks; internal int[] Counts; internal int Prefix; }

            /// <summary>
            /// Snapshots the pool counters, the fetch flag and the cache and height-column entry
            /// counts. RequireState compares against these values, so this must run again after
            /// every intended native change, as Install does after each acquisition.
            /// </summary>
            private void RememberState()
            {
                _used = _child.chunksUsed;
                _loaded = NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex");
                _cursor = NativeTreeRingLayout.Integer(_child, "chunksPoolCurrentIndex");
                _fetch = NativeTreeRingLayout.Boolean(_child, "chunksPoolFetchNew");
                _cacheCount = _cache.Count;
                _columnCount = _columns.Count;
            }

            /// <summary>
            /// Rechecks context, terrain query and pathfinding capacity first. It then requires
            /// that the pool, cache, height cache and columns are the same objects and that every
            /// remembered counter is unchanged. Comparing the dictionaries' internal _buckets and
            /// _entries references detects a resize or a rebuild even when the counts match.
            /// </summary>
            private void RequireState()
            {
                Context();
                TerrainQuery();
                RequirePathfindingCapacity();
                if (NativeTreeRingLayout.Pool(_child) != _pool || NativeTreeRingLayout.Cache(_child) != _cache ||
                    Read(_child, "heightMapCache") != _height || Read(_height, "columns") != _columns ||
                    _child.chunksUsed != _used || NativeTreeRingLayout.Integer(_child,
                        "chunksPoolLoadIndex") != _loaded || NativeTreeRingLayout.Integer(_child,
                        "chunksPoolCurrentIndex") != _cursor || NativeTreeRingLayout.Boolean(_child,
                        "chunksPoolFetchNew") != _fetch || _cache.Count != _cacheCount || _columns.Count != _columnCount ||
                    Read(_cache, "_buckets") != _cacheBuckets || Read(_cache, "_entries") != _cacheEntries ||
                    Read(_columns, "_buckets") != _heightBuckets || Read(_columns, "_entries") != _heightEntries)
                    throw new InvalidOperationException(
                        "TREE acquisition native bookkeeping/cache storage changed.");
                // The lookup version, alias and next-slot checks run only after the bookkeeping
                // comparison has passed.
                RequireCachedNullCacheVersion();
                RequireAliases();
                RequirePlannedNext();
            }

            /// <summary>
            /// Before publication the environment must still hold the original ring object with its
            /// original first/last indices, and its creation queue count must be zero.
            /// </summary>
            private void RequireOriginal()
            {
                if (!ReferenceEquals(NativeTreeRingLayout.Ring(_child), _original) ||
                    (int)NativeTreeRingLayout.First.GetValue(_child) != _first ||
                    (int)NativeTreeRingLayout.Last.GetValue(_child) != _last ||
                    _child.treesInCreationQueueCount != 0)
                    throw new InvalidOperationException(
                        "TREE original target ring changed before publication.");
            }

            /// <summary>
            /// Walks every chunk acquired so far and checks it against the pool, its planned
            /// position and the voxel buffer currently expected for it.
            /// </summary>
            private void RequireAliases()
            {
                for (int i = 0; i < _acquired; i++)
                {
                    // The image is rechecked on each pass, so a change to the image during the
                    // walk fails at the slot where it is noticed.
                    _image.Check(false);
                    NativeTreeRingLayout.RequireMember(_child, _chunks[i], _image.Chunks[i].Position, _voxels[i]);
                    // The owner of each alias decides its check. A CURRENT lease checks its own
                    // adopted state first, then a required group member. Only an unadopted alias
                    // must still match the image's allowTrees value and stay unpopulated.
                    if (_currentAdoptions != null && _currentAdoptions[i] != null)
                    {
                        _currentAdoptions[i].RequireRingState(_chunks[i], _voxels[i]);
                    }
                    else if (_currentGroupMembers != null && _currentGroupMembers[i] != 0)
                    {
                        // Group membership is stored as row index plus one, so 0 means "not a
                        // member" and the stored value minus one is the member row.
                        _currentGroup.RequireRingState(_currentGroupMembers[i] - 1, _chunks[i], _voxels[i]);
                    }
                    else if (_chunks[i].allowTrees != _image.Chunks[i].AllowTrees ||
                             _chunks[i].isPopulated)
                        throw new InvalidOperationException(
                            "TREE acquired native eligibility/empty creation state changed.");
                    // Pairwise comparison with every earlier slot: two aliases resolving to one
                    // pool chunk would make two ring positions share voxel storage.
                    for (int j = 0; j < i; j++)
                        if (ReferenceEquals(_chunks[j], _chunks[i]))
                            throw new InvalidOperationException(
                                "TREE distinct aliases collapsed onto one native pool chunk.");
                }
                for (int i = 0; i < _heightCount; i++)
                {
                    // Each retained height buffer must still be a HeightMapInfo array of exactly
                    // 256 entries.
                    var buffer = _heightBuffers[i] as VoxelPlay.HeightMapInfo[];
                    if (buffer == null || buffer.Length != 256)
                        throw new InvalidOperationException("TREE retained native height buffer changed.");
                }
            }

            /// <summary>
            /// Records what the native acquisition call left behind, even when that call failed.
            /// Pool entries between the initial load index and the current one are copied in order.
            /// For example, an initial index of 10 and a current index of 12 store pool[10] and
            /// pool[11] at effect positions 0 and 1.
            /// </summary>
            private void CaptureEffects()
            {
                var pool = NativeTreeRingLayout.Pool(_child);
                // The second loop bound stops copying once the effect array is full, so a load
                // index that moves further than planned cannot write past it.
                for (int loadIndex = NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex"), written = _initialLoaded;
                    written < loadIndex && written - _initialLoaded < _effectChunks.Length;
                    written++)
                    _effectChunks[written - _initialLoaded] = pool[written];
                // Every height column's heights buffer not already retained is appended to
                // _heightBuffers. The fixed capacity set in Install turns unexpected height growth
                // into an exception instead of a resize.
                foreach (DictionaryEntry column in _columns)
                {
                    object buffer = Read(column.Value, "heights");
                    bool known = false;
                    for (int i = 0; i < _heightCount; i++)
                        if (ReferenceEquals(_heightBuffers[i], buffer))
                        {
                            known = true;
                            break;
                        }
                    if (!known)
                    {
                        if (_heightCount == _heightBuffers.Length)
                            throw new InvalidOperationException(
                                "TREE native height growth exceeded the admitted bound.");
                        _heightBuffers[_heightCount++] = buffer;
                    }
                }
            }

            /// <summary>
            /// Runs the native GetChunkUnpopulated call and then always runs CaptureEffects and
            /// CapturePathAfterCall, so side effects are recorded even when the call throws. When
            /// both the call and a capture fail, the errors are combined in an AggregateException.
            /// ExceptionDispatchInfo rethrows the single or combined failure with its original
            /// stack trace.
            /// </summary>
            private VoxelPlay.VoxelChunk AcquireNativeChunk(VoxelPlay.Vector3d position)
            {
                VoxelPlay.VoxelChunk chunk = null;
                Exception failure = null;
                try
                {
                    int x, y, z;
                    NativeTreeRingLayout.Coordinates(position, out x, out y, out z);
                    chunk = _child.GetChunkUnpopulated(x, y, z);
                }
                catch (Exception error)
                { failure = error; }

                try
                { CaptureEffects(); }
                catch (Exception error)
                { failure = failure == null ? error : new AggregateException(failure, error); }
                try
                { CapturePathAfterCall(); }
                catch (Exception error)
                { failure = failure == null ? error : new AggregateException(failure, error); }
                if (failure != null)
                    ExceptionDispatchInfo.Capture(failure).Throw();
                return chunk;
            }

            /// <summary>
            /// The order matters. Take the image loan, run the preflight, snapshot the original
            /// ring, pool, cache and load index, plan slots, then size the retained height storage.
            /// Storage identities are captured only after InitializePathPlan. The returned chunk is
            /// left for the caller to verify.
            /// </summary>
            internal void Install()
            {
                _image.Loan();
                _loan = true;
                _image.Check(false);
                Preflight();
                _original = NativeTreeRingLayout.Ring(_child);
                _first = (int)NativeTreeRingLayout.First.GetValue(_child);
                _last = (int)NativeTreeRingLayout.Last.GetValue(_child);
                _pool = NativeTreeRingLayout.Pool(_child);
                _cache = NativeTreeRingLayout.Cache(_child);
                _initialLoaded = NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex");
                _chunks = new VoxelPlay.VoxelChunk[_image.Chunks.Length];
                _voxels = new VoxelPlay.Voxel[_chunks.Length][];
                _effectChunks = new VoxelPlay.VoxelChunk[_chunks.Length];
                CaptureSlotPlan();
                // Capacity is the current column count plus DistinctColumns(), the largest number
                // of new height buffers CaptureEffects may admit during acquisition.
                _heightBuffers = new object[_columns.Count + DistinctColumns()];
                CaptureEffects();
                _steps = _terrain.Steps;
                // The step array is kept by reference and also cloned, so a later in-place change
                // to the native steps can be compared against the captured facts.
                _stepFacts = (VoxelPlay.StepData[])_steps.Clone();
                _chunksRoot = (Transform)Read(_child, "chunksRoot");
                InitializePathPlan();
                _cacheBuckets = Read(_cache, "_buckets");
                _cacheEntries = Read(_cache, "_entries");
                _heightBuckets = Read(_columns, "_buckets");
                _heightEntries = Read(_columns, "_entries");
                RememberState();
                // One native acquisition per image chunk, each bracketed by full state checks. A
                // failure at any index throws with the chunks acquired so far still counted in
                // _acquired for the alias checks and cleanup.
                for (int index = 0; index < _chunks.Length; index++)
                {
                    _image.Check(true);
                    RequireState();
                    RequireOriginal();
                    _owner._modelInstallation.RequireCurrent();
                    var position = _image.Chunks[index].Position;
                    // The target key must be absent so that GetChunkUnpopulated creates a new
                    // entry rather than returning an existing chunk.
                    if (_cache.ContainsKey(NativeTreeRingLayout.Hash(position)))
                        throw new InvalidOperationException(
                            "TREE target key appeared before acquisition.");
                    int usedAfter = _used;
                    int loadAfter = _loaded;
                    int cursorAfter = _cursor;
                    int lookupAfter = _lookupExpectedVersion;
                    // Predicts the pool counters for a fresh fetch. With loaded 7 and cursor 6, 6
                    // >= 6 raises the load index to 8, the cursor goes to 7 and used rises by one.
                    // With cursor 3 the load index stays 7. When _fetch is false all three stay as
                    // remembered.
                    if (_fetch)
                    {
                        if (cursorAfter >= loadAfter - 1) loadAfter++;
                        cursorAfter++;
                        usedAfter++;
                    }
                    RequirePlannedNext();
                    Context();
                    CapturePathBeforeCall();
                    var acquired = AcquireNativeChunk(position);
                    _chunks[index] = acquired;
                    _voxels[index] = acquired == null ? null : acquired.voxels;
                    // The native result must match the prediction exactly. The fetch flag must end
                    // true, the cache must gain exactly one entry and the height columns at most
                    // one. The chunk must exist and be unpopulated, otherwise the no-reuse plan
                    // was broken.
                    if (_child.chunksUsed != usedAfter ||
                        NativeTreeRingLayout.Integer(_child,
                            "chunksPoolLoadIndex") != loadAfter ||
                        NativeTreeRingLayout.Integer(_child, "chunksPoolCurrentIndex") != cursorAfter ||
                        !NativeTreeRingLayout.Boolean(_child, "chunksPoolFetchNew") ||
                        _cache.Count != _cacheCount + 1 ||
                        _columns.Count > _columnCount + 1 ||
                        acquired == null || acquired.isPopulated)
                        throw new InvalidOperationException(
                            "TREE native acquisition departed from its preflight no-reuse plan.");
                    NativeTreeRingLayout.RequireMember(_child, acquired, position, _voxels[index]);
                    // While the lookup witness is in state 1, each acquisition must advance the
                    // cache's version field by exactly one. The new expected version is then
                    // stored for later checks.
                    if (_lookupWitness.State == 1)
                    {
                        if ((int)_lookupVersionField.GetValue(_cache) != lookupAfter + 1)
                            throw new InvalidOperationException(
                                "CachedNULL native physical acquisition cache version changed.");
                        _lookupExpectedVersion = lookupAfter + 1;
                    }
                    // Eligibility is copied from the image only after all checks pass, so
                    // RequireAliases can compare it on later passes.
                    acquired.allowTrees = _image.Chunks[index].AllowTrees;
                    _acquired++;
                    // Re-snapshotting here makes the post-acquisition counters the new baseline
                    // for the next iteration's prediction.
                    RememberState();
                    _image.Check(true);
                    RequireState();
                    RequireOriginal();
                }
                if (_lookupWitness.Enabled && _lookupWitness.State == 1)
                    MaterializeCachedNullWriteLookup();
                // The ring is built with a fixed 20000 rows, and row index i is taken from image
                // row i.
                _rows = Array.CreateInstance(NativeTreeRingLayout.RowType, 20000);
                for (int index = 0; index < _rows.Length; index++)
                {
                    _image.Check(false);
                    var portable = _image.Rows[index];
                    object row = Activator.CreateInstance(NativeTreeRingLayout.RowType);
                    // A negative chunk or model index in a portable row means no reference.
                    // Otherwise the chunk comes from this installation's acquired aliases and the
                    // model is resolved through the model installation.
                    NativeTreeRingLayout.Chunk.SetValue(row, portable.Chunk < 0 ? null : _chunks[portable.Chunk]);
                    NativeTreeRingLayout.Model.SetValue(row, portable.Model < 0 ? null :
                        _owner._modelInstallation.ResolveRingModel(_image.Models, portable.Model));
                    NativeTreeRingLayout.Original.SetValue(row, portable.Original);
                    NativeTreeRingLayout.Root.SetValue(row, portable.Root);
                    _rows.SetValue(row, index);
                }
                _image.Check(true);
                RequireState();
                RequireOriginal();
                _owner._modelInstallation.RequireCurrent();
                RequireRows();
                Context();
                RequireConditionalWriteLookup();
                // The flag is set before the native fields are written. The closing RequireCurrent
                // requires it, and it re-reads the ring identity, header and rows from the
                // environment.
                _published = true;
                NativeTreeRingLayout.Array.SetValue(_child, _rows);
                NativeTreeRingLayout.First.SetValue(_child, _image.First);
                NativeTreeRingLayout.Last.SetValue(_child, _image.Last);
                _child.treesInCreationQueueCount = _image.Count;
                RequireCurrent();
            }

            /// <summary>
            /// Resolves every row again the same way Install built it and requires reference
            /// equality for chunk and model and equal Original and Root vectors.
            /// </summary>
            private void RequireRows()
            {
                for (int index = 0; index < _rows.Length; index++)
                {
                    _image.Check(false);
                    var portable = _image.Rows[index];
                    object row = _rows.GetValue(index);
                    if (!ReferenceEquals(NativeTreeRingLayout.Chunk.GetValue(row),
                            portable.Chunk < 0 ? null : _chunks[portable.Chunk]) ||
                        !ReferenceEquals(NativeTreeRingLayout.Model.GetValue(row), portable.Model < 0 ? null :
                            _owner._modelInstallation.ResolveRingModel(_image.Models, portable.Model)) ||
                        !NativeTreeRingLayout.Same((VoxelPlay.Vector3d)NativeTreeRingLayout.Original.GetValue(row), portable.Original) ||
                        !NativeTreeRingLayout.Same((VoxelPlay.Vector3d)NativeTreeRingLayout.Root.GetValue(row), portable.Root))
                        throw new InvalidOperationException(
                            "TREE staged full-ring row differs from its portable image.");
                }
                Context();
            }

            /// <summary>
            /// Used before an adoption detaches from a retired worker. It needs a non-null proof
            /// accepted for this child, and the child, world and terrain references must already be
            /// cleared. No acquired, effect or planned pool chunk may still be referenced. Unlike
            /// Release it clears nothing itself.
            /// </summary>
            internal void RequireDeferredRetired(NativeWorkerRetirementProof proof)
            {
                if (proof == null)
                    throw new InvalidOperationException("Deferred ring requires exact retirement proof.");
                proof.RequireRetired(_child);
                if (_child != null || _world != null || _terrain != null)
                    throw new InvalidOperationException("Deferred ring native owner remains live.");
                if (_chunks != null)
                    foreach (var chunk in _chunks)
                        if (chunk != null)
                            throw new InvalidOperationException("Deferred mapped chunk remains live.");
                if (_effectChunks != null)
                    foreach (var chunk in _effectChunks)
                        if (chunk != null)
                            throw new InvalidOperationException("Deferred acquisition effect remains live.");
                if (_plannedSlots != null)
                    foreach (var slot in _plannedSlots)
                        if (slot.Chunk != null)
                            throw new InvalidOperationException("Deferred planned native pool chunk remains live.");
            }

            /// <summary>
            /// Group adoption is allowed only after publication, for one group owner at a time and
            /// never alongside CURRENT adoptions. Each member row maps its alias to row index plus
            /// one. An alias outside the acquired chunks, or given twice, throws.
            /// </summary>
            internal void PrepareCurrentGroupAdoption(NativeOwnedPaintBindingsPreparation.CurrentChunkDataGroupInstallation owner,
                NativeRequiredCurrentChunkDataGroupImage image)
            {
                if (!_published || owner == null || _currentGroup != null || _currentAdoptions != null)
                    throw new InvalidOperationException("Required group adoption mode/owner changed.");
                _currentGroup = owner;
                _currentGroupMembers = new int[_chunks.Length];
                for (int rowIndex = 0; rowIndex < image.Members.Length; rowIndex++)
                {
                    int alias = image.Members[rowIndex].Alias;
                    if (alias < 0 || alias >= _chunks.Length || _currentGroupMembers[alias] != 0)
                        throw new InvalidOperationException("Required group alias is outside genuine ring or repeated.");
                    _currentGroupMembers[alias] = rowIndex + 1;
                }
            }

            /// <summary>
            /// Records the group's replacement voxel buffer as the expected buffer for the alias,
            /// after checking that the same owner is committing the member registered for that
            /// alias.
            /// </summary>
            internal void CommitCurrentGroupAdoption(int alias, NativeOwnedPaintBindingsPreparation.CurrentChunkDataGroupInstallation owner,
                int member, VoxelPlay.Voxel[] buffer)
            {
                if (!ReferenceEquals(_currentGroup, owner) || _currentGroupMembers == null ||
                    _currentGroupMembers[alias] != member + 1)
                    throw new InvalidOperationException("Required group adoption owner/member changed.");
                _voxels[alias] = buffer;
            }

            /// <summary>
            /// After the retirement check, a foreign group owner or a changed member mapping is
            /// rejected. Chunk voxels and the expected buffer are cleared only if they still
            /// reference the resident buffer, so a buffer replaced since then is left alone.
            /// </summary>
            internal void DetachCurrentGroupAdoption(int alias, NativeOwnedPaintBindingsPreparation.CurrentChunkDataGroupInstallation owner,
                int member, VoxelPlay.Voxel[] resident, NativeWorkerRetirementProof proof)
            {
                RequireDeferredRetired(proof);
                if (_currentGroup != null && !ReferenceEquals(_currentGroup, owner))
                    throw new InvalidOperationException("Foreign required group cannot detach resident.");
                if (_currentGroupMembers != null && _currentGroupMembers[alias] != 0 &&
                    _currentGroupMembers[alias] != member + 1)
                    throw new InvalidOperationException("Required group member alias changed at retirement.");
                var chunk = _chunks[alias];
                if (resident != null)
                {
                    if (!ReferenceEquals(chunk, null) && ReferenceEquals(chunk.voxels, resident))
                        chunk.voxels = null;
                    if (ReferenceEquals(_voxels[alias], resident))
                        _voxels[alias] = null;
                }
                // The alias leaves the group. When no member remains, group mode ends and
                // PrepareCurrentAdoption is allowed again.
                if (_currentGroupMembers != null)
                {
                    _currentGroupMembers[alias] = 0;
                    var remaining = false;
                    foreach (int value in _currentGroupMembers)
                        if (value != 0) { remaining = true; break; }
                    if (!remaining)
                    {
                        _currentGroupMembers = null;
                        _currentGroup = null;
                    }
                }
            }

            /// <summary>
            /// CURRENT adoptions need a published ring, no group in progress and an alias inside
            /// the acquired range. The lease array is allocated on first use, and each alias
            /// accepts only one lease.
            /// </summary>
            internal void PrepareCurrentAdoption(int alias, NativeOwnedPaintBindingsPreparation.CurrentChunkDataInstallation lease)
            {
                if (_currentGroup != null || !_published || alias < 0 || alias >= _chunks.Length || lease == null)
                    throw new InvalidOperationException(
                        "CURRENT adoption requires an existing published physical alias.");
                if (_currentAdoptions == null)
                    _currentAdoptions = new NativeOwnedPaintBindingsPreparation.CurrentChunkDataInstallation[_chunks.Length];
                if (_currentAdoptions[alias] != null)
                    throw new InvalidOperationException(
                        "CURRENT alias already has an adoption owner.");
                _currentAdoptions[alias] = lease;
            }

            /// <summary>
            /// Only the lease registered for the alias may replace its expected voxel buffer.
            /// </summary>
            internal void CommitCurrentAdoption(int alias, NativeOwnedPaintBindingsPreparation.CurrentChunkDataInstallation lease,
                VoxelPlay.Voxel[] buffer)
            {
                if (_currentAdoptions == null || !ReferenceEquals(_currentAdoptions[alias], lease))
                    throw new InvalidOperationException(
                        "CURRENT adoption owner changed.");
                _voxels[alias] = buffer;
            }

            /// <summary>
            /// Same detach sequence as the group variant. The lease slot is cleared only when this
            /// lease owns it, and an empty slot is accepted, so detach can follow a lease that
            /// never registered.
            /// </summary>
            internal void DetachCurrentAdoption(int alias, NativeOwnedPaintBindingsPreparation.CurrentChunkDataInstallation lease,
                VoxelPlay.Voxel[] resident, NativeWorkerRetirementProof proof)
            {
                RequireDeferredRetired(proof);
                if (_currentAdoptions != null && _currentAdoptions[alias] != null &&
                    !ReferenceEquals(_currentAdoptions[alias], lease))
                    throw new InvalidOperationException(
                        "Foreign CURRENT adoption cannot retire this resident payment.");
                var chunk = _chunks[alias];
                if (resident != null)
                {
                    if (!ReferenceEquals(chunk, null) && ReferenceEquals(chunk.voxels, resident))
                        chunk.voxels = null;
                    if (ReferenceEquals(_voxels[alias], resident))
                        _voxels[alias] = null;
                }
                if (_currentAdoptions != null && ReferenceEquals(_currentAdoptions[alias], lease))
                    _currentAdoptions[alias] = null;
            }

            internal bool UsesImage(NativeTreeRingImage image) => ReferenceEquals(_image, image);
            internal VoxelPlay.VoxelChunk[] ReadyAliases => _chunks;

            /// <summary>
            /// A negative alias yields null, matching the rows' convention for "no chunk". Other
            /// aliases must be in range and pass the pool membership check against the expected
            /// voxel buffer before the chunk is returned.
            /// </summary>
            internal VoxelPlay.VoxelChunk ResolveDeferredChunk(int alias)
            {
                if (alias < 0) return null;
                if (_chunks == null || alias >= _chunks.Length)
                    throw new InvalidOperationException("Unknown deferred physical chunk alias.");
                var chunk = _chunks[alias];
                NativeTreeRingLayout.RequireMember(_child, chunk, _image.Chunks[alias].Position, _voxels[alias]);
                return chunk;
            }

            /// <summary>
            /// Checks the installed ring after publication. The environment's ring must be this
            /// installation's row array, its header must match the image, and every row must
            /// resolve as built. The immediate vegetation ring is checked only once it has been
            /// published.
            /// </summary>
            internal void RequireCurrent()
            {
                RequireState();
                _owner._modelInstallation.RequireCurrent();
                if (!_published ||
                    !ReferenceEquals(NativeTreeRingLayout.Ring(_child), _rows) ||
                    (int)NativeTreeRingLayout.First.GetValue(_child) != _image.First ||
                    (int)NativeTreeRingLayout.Last.GetValue(_child) != _image.Last ||
                    _child.treesInCreationQueueCount != _image.Count)
                    throw new InvalidOperationException(
                        "TREE installed ring header/identity changed.");
                RequireRows();
                RequireConditionalWriteLookup();
                if (_immediatePublished)
                    RequireImmediateVegetationRing();
            }

            /// <summary>
            /// Teardown needs a proof accepted for this child and requires that the child, world,
            /// terrain, chunks root and every chunk reference have already been dropped. Only then
            /// are the path storage, lookup and vegetation target cleared and all references
            /// nulled.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                if (proof == null)
                    throw new InvalidOperationException("TREE pool storage requires exact native retirement proof.");
                proof.RequireRetired(_child);
                if (_child != null || _world != null || _terrain != null || _chunksRoot != null)
                    throw new InvalidOperationException("TREE native target remains live.");
                if (_chunks != null)
                    foreach (var chunk in _chunks)
                        if (chunk != null)
                            throw new InvalidOperationException("TREE mapped chunk remains live.");
                if (_effectChunks != null)
                    foreach (var chunk in _effectChunks)
                        if (chunk != null)
                            throw new InvalidOperationException(
                                "TREE partially allocated native pool chunk remains live.");
                if (_plannedSlots != null)
                    foreach (var slot in _plannedSlots)
                        if (slot.Chunk != null)
                            throw new InvalidOperationException(
                                "TREE retained planned native pool chunk remains live.");
                RequirePathRetired();
                ClearPathStorage();
                ClearCachedNullWriteLookup();
                ClearImmediateVegetationTarget();
                _currentAdoptions = null;
                _currentGroup = null;
                _currentGroupMembers = null;
                _rows = null;
                _original = null;
                _chunks = null;
                _voxels = null;
                _effectChunks = null;
                _pool = null;
                _cache = null;
                _height = null;
                _columns = null;
                _heightBuffers = null;
                _steps = null;
                _stepFacts = null;
                _plannedSlots = null;
                _chunksRoot = null;
                _path = null;
                _pathTables = null;
                _pathBuckets = null;
                _pathLocks = null;
                _pathCounts = null;
                _cacheBuckets = null;
                _cacheEntries = null;
                _heightBuckets = null;
                _heightEntries = null;
                _lookupWitness = default(NativeConditionalWriteLookup);
                _lookupComparer = null;
                // Refunds run after the references above are cleared. The tickets are then
                // disposed, and the image loan is returned only if Install took it.
                RefundCachedNullWriteLookup();
                RefundImmediateVegetationTarget();
                if (_ticket != null)
                {
                    _ticket.Dispose();
                    _ticket = null;
                }
                if (_lookupTicket != null)
                {
                    _lookupTicket.Dispose();
                    _lookupTicket = null;
                }
                if (_loan)
                {
                    _image.Return();
                    _loan = false;
                }
                _image = null;
                _owner = null;
            }
        }
        /// <summary>
        /// Holder for one whole-tree operation's input and scratch envelopes plus the identity
        /// arrays it uses.
        /// </summary>
        private sealed class WholeTreeTarget
        {
            internal NativeWholeTreeEnvelope Input, Scratch;
            internal VoxelPlay.VoxelDefinition[] Definitions;
            internal NativeWholeTreeSkip[] SkipIdentity;
            internal NativeWholeTreeRead[] ReadIdentity;
            internal NativeReadyCell[] CellsIdentity;
            internal NativeReadyMetadata[] MetadataIdentity;
            internal NativeReadyBinding[] BindingsIdentity;
            internal string[] KeysIdentity;
            internal NativeWholeTreeCache[] CacheIdentity;
            internal VoxelPlay.VoxelChunk[] Aliases;
            internal int Stage, Used;
            /// <summary>
            /// Clears only the reference fields. Stage and Used keep their values.
            /// </summary>
            internal void Clear()
            {
                Input = null; Scratch = null; Definitions = null; SkipIdentity = null;
                ReadIdentity = null; CellsIdentity = null; MetadataIdentity = null;
                BindingsIdentity = null; KeysIdentity = null; CacheIdentity = null; Aliases = null;
            }
        }
        /// <summary>
        /// Failure that carries the preparation object still responsible for child retirement
        /// cleanup, with the original error as its inner exception.
        /// </summary>
        internal sealed class PreparationFailure : InvalidOperationException
        { internal readonly NativeOwnedPaintBindingsPreparation CleanupOwner;
          internal PreparationFailure(Exception error, NativeOwnedPaintBindingsPreparation owner)
              : base("Owned paint bindings retain child retirement cleanup ownership.", error)
          { CleanupOwner = owner; } }
        /// <summary>
        /// Coroutine that starts the owned child environment. It runs the pre-initialization checks
        /// twice around the deadline test, then hooks Suspend, enables delayed initialization,
        /// activates the GameObject and starts native initialization. After that it yields once per
        /// frame until the child reports initialized.
        /// </summary>
        internal System.Collections.IEnumerator Initialize()
        {
            RequireBeforeInitialization();
            if (!_prepared)
                throw new InvalidOperationException(
                    "Owned paint bindings did not finish preparation.");
            if (OriginalDeadlineExpired())
                throw new TimeoutException("Original owned paint child deadline expired.");
            RequireBeforeInitialization();
            CheckExpiry();
            _modelInstallation?.RequireCurrent();
            _started = true;
            // The handler is attached before the GameObject is activated and initialization is
            // started.
            _child.OnInitialized += Suspend;
            _child.delayedInitialization = true;
            _child.gameObject.SetActive(true);
            VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(
                _child, false);
            _modelInstallation?.CaptureDefaultInitialization();
            // Each frame checks the original deadline, expiry, context and model installation, so
            // a timeout or context change ends the coroutine with an exception rather than waiting
            // forever.
            while (!_child.initialized)
            {
                if (OriginalDeadlineExpired())
                    throw new TimeoutException("Original owned paint child deadline expired during initialization.");
                CheckExpiry();
                RequireContext();
                _modelInstallation?.RequireCurrent();
                yield return null;
            }
            _modelInstallation?.CaptureDefaultInitialization();
            if (OriginalDeadlineExpired())
                throw new TimeoutException("Original owned paint child deadline expired after initialization.");
            CheckExpiry();
            RequireContext();
            _modelInstallation?.RequireCurrent();
            // Each projected binding definition must belong to this world and have an index above
            // 2 that is inside both the registered count and the array. The registered entry at
            // that index must be the same object, otherwise registration substituted another
            // definition.
            for (int index = 0; index < _bindingRows.Length; index++)
            {
                var portable = _bindingRows[index].Definition;
                if (portable == null || !VoxelPlay4RuntimeWorldOwnership.Owns(_world, portable) ||
                    portable.index <= 2 || portable.index >= _child.voxelDefinitionsCount ||
                    portable.index >= _child.voxelDefinitions.Length ||
                    !ReferenceEquals(_child.voxelDefinitions[portable.index], portable))
                    throw new InvalidOperationException(
                        "Owned child native registration substituted a projected binding.");
            }
            // Initialization counts as suspended only when _initialized is set and the child
            // component is disabled. Only then is _ready set.
            if (!_initialized || _child.enabled)
                throw new InvalidOperationException(
                    "Owned child initialization did not suspend autonomous generation.");
            CheckExpiry();
            _modelInstallation?.RequireCurrent();
            _ready = true;
        }
        /// <summary>
        /// Field layouts for one path node (key, value, hash, next link) and one path table
        /// (buckets, locks, counts).
        /// </summary>
        private struct PathNodePayload { internal long Key; internal object Value; internal int Hash; internal object Next; }
        private struct PathTablePayload { internal object Buckets; internal object Locks; internal object Counts; }
    }
}
