/*
 * Predicts, prices and then checks how the child's pathfinding chunk index and its pool, cache and
 * tree-ring state change as image chunks are inserted, and throws when live state leaves that
 * prediction. RequirePathfindingCapacity records an empty starting index, and PathGrowthFee
 * replays every insertion prefix through AdvancePath to price each predicted table growth;
 * TargetBytes adds that price to per-chunk, per-column and cave-cache costs. InitializePathPlan
 * fixes the per-prefix plan and history arrays. CapturePathBeforeCall and CapturePathAfterCall
 * bracket each native insertion, and RequirePathPrefix then rechecks every retained table
 * generation node by node. Preflight and CaptureSlotPlan simulate the same pool-fetch sequence so
 * RequirePlannedNext can confirm each next slot, and RequirePathRetired and ClearPathStorage close
 * out the path state.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeOwnedPaintBindingsPreparation
    {
        private sealed partial class TreeRingInstallation
        {
            /// <summary>
            /// Fills the four node accessor fields through QualifyKnownEmptyPathRuntime, then caps
            /// PathPrefix at 24 bytes and PathGeneration at 56 bytes, so a layout change fails here
            /// instead of silently changing the plan and history arrays.
            /// </summary>
            private void QualifyPathRuntime(object dictionary, object table)
            {
                // RequireGenerationNodes and RequirePathTableDead walk nodes through these
                // accessors, so this must run before any generation is checked.
                QualifyKnownEmptyPathRuntime(dictionary, table, out _pathKeyField, out _pathValueField, out _pathHashField, out _pathNextField);
                if (UnsafeUtility.SizeOf<PathPrefix>() > 24 || UnsafeUtility.SizeOf<PathGeneration>() > 56) throw new InvalidOperationException("TREE pathfinding prefix/generation layout changed.");
            }
            /// <summary>
            /// Buckets and locks are passed in, so a stripe can be computed for a planned geometry
            /// that no live table has yet.
            /// </summary>
            private static int Stripe(long key, int buckets, int locks)
            {
                return KnownEmptyPathStripe(key, buckets, locks);
            }
            /// <summary>
            /// Predicts the geometry after inserting the key of chunk prefix-1 into a table shaped
            /// like previous. Next and Sparse flags describe only this one step.
            /// </summary>
            private PathPrefix AdvancePath(PathPrefix previous, int prefix)
            {
                // Copying previous carries Buckets, Locks, Budget and Generation forward; only the
                // per-step flags are cleared.
                var next = previous; next.Grow = false; next.Sparse = false;
                int target = Stripe(NativeTreeRingLayout.Hash(_image.Chunks[prefix - 1].Position), previous.Buckets, previous.Locks);
                int targetCount = 0;
                // The count covers the first prefix chunks, including the new one, and is measured
                // with the previous geometry.
                for (int i = 0; i < prefix; i++) { _image.Check(false); if (Stripe(NativeTreeRingLayout.Hash(_image.Chunks[i].Position), previous.Buckets, previous.Locks) == target) targetCount++; }
                // At or under the budget nothing changes and neither flag is set.
                if (targetCount <= previous.Budget) return next;
                // A table holding fewer keys than a quarter of its buckets only doubles its
                // budget: with 67 buckets and prefix 10, 10 < 16, so a budget of 4 becomes 8.
                // checked traps overflow.
                if (prefix < previous.Buckets / 4) { next.Sparse = true; next.Budget = checked(previous.Budget * 2); return next; }
                // The bucket count becomes 2n+1, then steps by 2 until it is not divisible by 3, 5
                // or 7: from 31, 63 is divisible by 3, 65 by 5, so 67 is chosen.
                int buckets = checked(previous.Buckets * 2 + 1);
                while (buckets % 3 == 0 || buckets % 5 == 0 || buckets % 7 == 0) buckets = checked(buckets + 2);
                // Locks double only when the recorded grow-lock flag is set and fewer than 1024
                // exist; otherwise the count is kept.
                int locks = _pathGrowLocks && previous.Locks < 1024 ? checked(previous.Locks * 2) : previous.Locks;
                if (buckets > Limit || locks > 2048) throw new InvalidOperationException("TREE pathfinding predicted growth exceeds its finite profile.");
                // The new budget is buckets per lock, at least 1: 67 buckets over 16 locks gives
                // 4. Generation counts growths, which InitializePathPlan uses to size the history.
                next.Buckets = buckets; next.Locks = locks; next.Budget = Math.Max(1, buckets / locks); next.Generation = checked(previous.Generation + 1); next.Grow = true;
                return next;
            }
            /// <summary>
            /// Byte price of one table generation, linear in bucket and lock counts plus 64 per
            /// held key: for 0 keys, 31 buckets and 8 locks it is 64 + 280 + 64 + 96 + 256 = 760.
            /// </summary>
            private static long PathGenerationBytes(int prefix, int buckets, int locks)
            {
                return checked(64L + (32L + 8L * buckets) + (32L + 4L * locks) + (32L + 8L * locks) + 32L * locks + 64L * prefix);
            }
            /// <summary>
            /// Charges a fixed base, per-chunk amounts and the initial generation, then one more
            /// generation each time AdvancePath reports Grow; Sparse steps add nothing. Needs
            /// _pathInitial, which RequirePathfindingCapacity sets.
            /// </summary>
            private long PathGrowthFee()
            {
                var state = _pathInitial;
                int maximumLocks = state.Locks;
                long total = checked(4096L + 32L * (_image.Chunks.Length + 1) + 64L * _image.Chunks.Length + PathGenerationBytes(0, state.Buckets, state.Locks));
                for (int prefix = 1; prefix <= _image.Chunks.Length; prefix++) { state = AdvancePath(state, prefix); maximumLocks = Math.Max(maximumLocks, state.Locks); if (state.Grow) total = checked(total + PathGenerationBytes(prefix, state.Buckets, state.Locks)); }
                // The final term, 4 bytes per lock at the largest lock count, matches the
                // int[maximumLocks] scratch array InitializePathPlan allocates. The total is kept
                // in _pathPaidBytes.
                _pathPaidBytes = checked(total + 32L + 4L * maximumLocks);
                return _pathPaidBytes;
            }
            /// <summary>
            /// Checks the index is idle, empty and of a supported initial shape, and records its
            /// tables, arrays, comparer and grow flag as the baseline for all later checks.
            /// </summary>
            private void RequirePathfindingCapacity()
            {
                // Refuses while the child reports pathfinding as running.
                if (NativeTreeRingLayout.Boolean(_child, "pathfindingRunning")) throw new InvalidOperationException("TREE acquisition cannot admit active pathfinding workers.");
                object path = Read(_child, "pathfindingChunks"); object table = Read(path, "_tables");
                // Once InitializePathPlan has run, calls only compare live state with the plan and
                // never reset the baseline.
                if (_pathPlan != null) { RequirePathPrefix(path, table); return; }
                QualifyPathRuntime(path, table);
                Array buckets = Read(table, "_buckets") as Array;
                object[] locks = Read(table, "_locks") as object[]; int[] counts = Read(table, "_countPerLock") as int[];
                int budget = NativeTreeRingLayout.Integer(path, "_budget");
                // Accepted initial shape: 31 to 1024 buckets, 1 to 1024 locks, one count per lock,
                // and a budget equal to max(1, buckets/locks), the same rule AdvancePath applies
                // after growth.
                if (buckets == null || locks == null || counts == null || counts.Length != locks.Length || buckets.Length < 31 || buckets.Length > 1024 || locks.Length < 1 || locks.Length > 1024 || budget != Math.Max(1, buckets.Length / locks.Length)) throw new InvalidOperationException("TREE pathfinding initial backing/budget profile is unsupported.");
                // Zero counts and null buckets mean the index starts empty, so every node later
                // found must come from an admitted chunk.
                foreach (int count in counts) if (count != 0) throw new InvalidOperationException("TREE bounded acquisition requires a fresh native pathfinding index.");
                foreach (var bucket in buckets) if (bucket != null) throw new InvalidOperationException("TREE native pathfinding bucket has hidden initial membership.");
                _path = path; _pathTables = table; _pathBuckets = buckets; _pathLocks = locks; _pathCounts = counts; _pathBudget = budget;
                _pathComparer = Read(path, "_comparer"); _pathGrowLocks = NativeTreeRingLayout.Boolean(path, "_growLockArray");
                // PathGrowthFee is called for its side effect of setting _pathPaidBytes; its
                // return value is unused here.
                _pathInitial = new PathPrefix { Buckets = buckets.Length, Locks = locks.Length, Budget = budget }; PathGrowthFee();
            }
            /// <summary>
            /// Must follow RequirePathfindingCapacity. Entry i of _pathPlan is the predicted
            /// geometry after i insertions, with entry 0 the initial one.
            /// </summary>
            private void InitializePathPlan()
            {
                _pathPlan = new PathPrefix[_image.Chunks.Length + 1];
                _pathPlan[0] = _pathInitial; int maximumLocks = _pathInitial.Locks;
                for (int i = 1; i < _pathPlan.Length; i++) { _pathPlan[i] = AdvancePath(_pathPlan[i - 1], i); maximumLocks = Math.Max(maximumLocks, _pathPlan[i].Locks); }
                // Each growth leaves one more table to retain, so retained is growths plus one;
                // more than 6 is refused.
                int retained = _pathPlan[_pathPlan.Length - 1].Generation + 1;
                if (retained > 6) throw new InvalidOperationException("TREE pathfinding retained generations exceed their bounded payment.");
                // _pathScratch holds per-lock tallies at the largest planned lock count and
                // _pathSeen one flag per chunk; RequireGenerationNodes reuses both.
                _pathHistory = new PathGeneration[retained]; _pathScratch = new int[maximumLocks]; _pathSeen = new bool[_image.Chunks.Length];
                // Records the current table as generation 0 with prefix 0, then verifies it
                // against _pathPlan[_acquired].
                CapturePathGeneration(_pathTables, 0); RequirePathPrefix(_path, _pathTables);
            }
            /// <summary>
            /// If table is already the latest history entry, only that entry's prefix is updated,
            /// so repeated captures of an unchanged table add nothing.
            /// </summary>
            private void CapturePathGeneration(object table, int prefix)
            {
                // PathGeneration is a struct, so the entry is copied, changed and written back.
                if (_pathHistoryCount > 0 && _pathHistory[_pathHistoryCount - 1].Table == table) { var last = _pathHistory[_pathHistoryCount - 1]; last.Prefix = prefix; _pathHistory[_pathHistoryCount - 1] = last; return; }
                // Set before the capacity check so that, if it throws, the unrecorded table stays
                // visible to RequirePathRetired and RequirePathPrefix refuses to continue.
                _pathUnexpectedTable = table;
                if (_pathHistoryCount == _pathHistory.Length) throw new InvalidOperationException("TREE native pathfinding grew beyond its paid generation plan.");
                _pathHistory[_pathHistoryCount++] = new PathGeneration { Table = table, Prefix = prefix };
                // The array references captured here must later be the same objects in
                // RequirePathPrefix. _pathUnexpectedTable is cleared only once the entry is
                // complete.
                var generation = _pathHistory[_pathHistoryCount - 1]; generation.Buckets = Read(table, "_buckets") as Array; generation.Locks = Read(table, "_locks") as object[]; generation.Counts = Read(table, "_countPerLock") as int[]; _pathHistory[_pathHistoryCount - 1] = generation; _pathUnexpectedTable = null;
            }
            /// <summary>
            /// Before a native insertion: remembers the current table, tags it with the present
            /// prefix, and notes _acquired+1 as the insertion's prefix.
            /// </summary>
            private void CapturePathBeforeCall() { _pathPendingOld = Read(_path, "_tables"); _pathPendingPrefix = _acquired + 1; CapturePathGeneration(_pathPendingOld, _acquired); }
            /// <summary>
            /// After the insertion, both the pre-call table and the current table are tagged with
            /// the new prefix, so when the table grew, each generation must hold _acquired+1 keys.
            /// _pathPendingOld is cleared last, because RequirePathPrefix rejects a pending table.
            /// </summary>
            private void CapturePathAfterCall() { if (_pathPendingOld == null) return; CapturePathGeneration(_pathPendingOld, _pathPendingPrefix); CapturePathGeneration(Read(_path, "_tables"), _pathPendingPrefix); _pathPendingOld = null; }
            /// <summary>
            /// Requires the live index to match the plan for exactly _acquired insertions, then
            /// checks every retained generation's arrays, lock objects and nodes.
            /// </summary>
            private void RequirePathPrefix(object dictionary, object table)
            {
                _image.Check(false);
                // The comparer must also be the default long comparer, because
                // RequireGenerationNodes recomputes hashes with long.GetHashCode.
                if (dictionary != _path || Read(dictionary, "_comparer") != _pathComparer || _pathComparer != EqualityComparer<long>.Default || NativeTreeRingLayout.Boolean(dictionary, "_growLockArray") != _pathGrowLocks || _pathUnexpectedTable != null || _pathPendingOld != null) throw new InvalidOperationException("TREE native pathfinding authority/profile changed.");
                var planned = _pathPlan[_acquired]; var latest = _pathHistory[_pathHistoryCount - 1];
                // The history count must equal planned Generation+1, so a missing growth and an
                // extra one both fail, as do size, budget or latest-prefix mismatches.
                if (_pathHistoryCount != planned.Generation + 1 || table != latest.Table || latest.Buckets.Length != planned.Buckets || latest.Locks.Length != planned.Locks || NativeTreeRingLayout.Integer(dictionary, "_budget") != planned.Budget || latest.Prefix != _acquired) throw new InvalidOperationException("TREE native pathfinding growth differs from its exact paid insertion prefix.");
                // Lock objects of the previous generation must keep their index, and each added
                // lock must differ from every earlier lock in the same array.
                for (int generation = 0; generation < _pathHistoryCount; generation++) { var entry = _pathHistory[generation]; if (Read(entry.Table, "_buckets") != entry.Buckets || Read(entry.Table, "_locks") != entry.Locks || Read(entry.Table, "_countPerLock") != entry.Counts) throw new InvalidOperationException("TREE retained pathfinding generation backing changed."); if (generation > 0) { var before = _pathHistory[generation - 1]; for (int i = 0; i < before.Locks.Length; i++) if (entry.Locks[i] != before.Locks[i]) throw new InvalidOperationException("TREE GrowTable replaced an existing lock object."); for (int i = before.Locks.Length; i < entry.Locks.Length; i++) for (int allocated = 0; allocated < i; allocated++) if (entry.Locks[i] == entry.Locks[allocated]) throw new InvalidOperationException("TREE GrowTable new lock objects alias."); } RequireGenerationNodes(entry); }
                _image.Check(false);
            }
            /// <summary>
            /// Requires exactly Prefix nodes in one generation, each carrying a distinct key of the
            /// first Prefix image chunks with a matching hash, bucket and value, then matches
            /// per-lock counts against the tally.
            /// </summary>
            private void RequireGenerationNodes(PathGeneration generation)
            {
                // Both scratch arrays are shared across generations, so they are cleared on every
                // call.
                Array.Clear(_pathScratch, 0, _pathScratch.Length); Array.Clear(_pathSeen, 0, _pathSeen.Length); int nodes = 0;
                // Prefix may not exceed _acquired, so _acquired must already be advanced when
                // checking after an insertion.
                if (generation.Buckets == null || generation.Locks == null || generation.Counts == null || generation.Counts.Length != generation.Locks.Length || generation.Prefix > _acquired) throw new InvalidOperationException("TREE pathfinding generation shape is invalid.");
                // The node bound also ends the walk if next links form a cycle. The bucket must be
                // (hash & 0x7fffffff) % bucket count, and the tally uses bucket % lock count: with
                // 67 buckets and 16 locks, bucket 40 counts toward lock 8. The value must be the
                // same object as _chunks at that index.
                for (int bucket = 0; bucket < generation.Buckets.Length; bucket++) for (object entry = generation.Buckets.GetValue(bucket); entry != null; entry = _pathNextField.GetValue(entry)) { _image.Check(false); if (++nodes > generation.Prefix) throw new InvalidOperationException("TREE pathfinding linked nodes exceed the admitted prefix."); long key = (long)_pathKeyField.GetValue(entry); int hash = (int)_pathHashField.GetValue(entry); int chunk = -1; for (int i = 0; i < generation.Prefix; i++) if (NativeTreeRingLayout.Hash(_image.Chunks[i].Position) == key) { chunk = i; break; } if (chunk < 0 || _pathSeen[chunk] || hash != key.GetHashCode() || ((hash & 0x7fffffff) % generation.Buckets.Length) != bucket || _pathValueField.GetValue(entry) != _chunks[chunk]) throw new InvalidOperationException("TREE pathfinding key/hash/exact chunk membership changed."); _pathSeen[chunk] = true; _pathScratch[bucket % generation.Locks.Length]++; }
                if (nodes != generation.Prefix) throw new InvalidOperationException("TREE pathfinding generation lost a prefix member.");
                // Each lock must be a plain object instance, and each count must equal the nodes
                // found in that lock's buckets.
                for (int lockIndex = 0; lockIndex < generation.Locks.Length; lockIndex++) if (generation.Locks[lockIndex] == null || generation.Locks[lockIndex].GetType() != typeof(object) || generation.Counts[lockIndex] != _pathScratch[lockIndex]) throw new InvalidOperationException("TREE pathfinding lock/count vector changed.");
            }
            /// <summary>
            /// Requires every table seen, whether retained, pending or unrecorded, to hold no node
            /// that still references a chunk.
            /// </summary>
            private void RequirePathRetired()
            {
                if (_pathHistory != null) for (int i = 0; i < _pathHistoryCount; i++) RequirePathTableDead(_pathHistory[i].Table);
                RequirePathTableDead(_pathPendingOld); RequirePathTableDead(_pathUnexpectedTable);
            }
            private void RequirePathTableDead(object table)
            {
                // Null is skipped, so an absent pending or unexpected table passes.
                if (table == null) return;
                Array buckets = Read(table, "_buckets") as Array; if (buckets == null) throw new InvalidOperationException("TREE failed pathfinding table lost its cleanup shape.");
                int count = 0;
                // The walk is bounded by the image chunk count, and each node's value, read as
                // VoxelChunk, must be null.
                foreach (var top in buckets) for (var node = top; node != null; node = _pathNextField.GetValue(node)) { if (++count > _image.Chunks.Length) throw new InvalidOperationException("TREE failed pathfinding graph exceeds its cleanup bound."); if ((VoxelChunk)_pathValueField.GetValue(node) != null) throw new InvalidOperationException("TREE retained pathfinding node still references a live native chunk."); }
            }
            /// <summary>
            /// Drops the plan, history, scratch arrays, comparer and node accessors; _path,
            /// _pathTables and the captured baseline arrays stay set.
            /// </summary>
            private void ClearPathStorage()
            {
                _pathPlan = null; _pathHistory = null; _pathScratch = null; _pathSeen = null; _pathPendingOld = null; _pathUnexpectedTable = null;
                _pathComparer = null; _pathKeyField = null; _pathValueField = null; _pathHashField = null; _pathNextField = null;
            }
            /// <summary>
            /// Child, world and terrain are taken from the owner once; Context later requires the
            /// environment to still use these same objects.
            /// </summary>
            internal TreeRingInstallation(NativeOwnedPaintBindingsPreparation owner, NativeTreeRingImage image)
            { _owner = owner; _image = image; _child = owner._child; _world = owner._world; _terrain = owner._terrain; }
            internal void Retain(IDisposable ticket) => _ticket = ticket;
            internal void RetainConditionalWriteLookup(IDisposable ticket, NativeConditionalWriteLookup witness)
            { _lookupTicket = ticket; _lookupWitness = witness; }
            /// <summary>
            /// Does nothing when the witness is disabled. Otherwise the witness must still be the
            /// image's, keep its shape, and the cache and comparer recorded by Preflight must be
            /// unchanged.
            /// </summary>
            internal void RequireConditionalWriteLookup()
            {
                if (!_lookupWitness.Enabled) return;
                if (!_lookupWitness.Same(_image.ConditionalWriteLookup)) throw new InvalidOperationException("Conditional WRITE lookup witness changed on target.");
                _lookupWitness.RequireShape();
                // RequireState is checked only once _published is set.
                if (_published) RequireState();
                if (_cache == null || _cache.Comparer != _lookupComparer) throw new InvalidOperationException("Conditional WRITE target cache/comparer changed.");
                // State 1 defers to RequireCachedNullWriteLookup; any other state requires the
                // hash to still be absent.
                if (_lookupWitness.State == 1) { RequireCachedNullWriteLookup(); return; }
                if (_cache.TryGetValue(_lookupWitness.Hash, out _)) throw new InvalidOperationException("Conditional WRITE target lookup is no longer missing ENTRY.");
            }
            private static object Read(object value, string name) => NativeTreeRingLayout.Read(value, name);
            /// <summary>
            /// Besides image and owner checks, requires _child to be the current
            /// VoxelPlayEnvironment instance, initialized yet disabled with no pending tasks, and
            /// still tied to the same world and terrain generator.
            /// </summary>
            private void Context()
            {
                _image.Check(false); _owner.CheckExpiry(); _owner.RequireContext();
                if (!ReferenceEquals(VoxelPlayEnvironment.instance, _child) ||
                    !_child.initialized || !_terrain.isInitialized || _child.enabled || _child.executePendingTasks ||
                    !ReferenceEquals(_child.world, _world) || !ReferenceEquals(_world.terrainGenerator, _terrain))
                    throw new InvalidOperationException("TREE acquisition requires the exact disabled native singleton child.");
                // All four creation hooks must be unset; a set one is named in the message.
                foreach (string hook in new[] { "OnChunkCreationRequest", "OnChunkBeforeCreate", "OnChunkAfterCreate", "OnChunkBeforeDetailGeneration" })
                    if (Read(_child, hook) != null) throw new InvalidOperationException("TREE acquisition has an unsupported native creation hook: " + hook);
            }
            /// <summary>
            /// Counts distinct (x, z) columns by comparing each chunk with all earlier ones:
            /// positions (0,0,0), (0,16,0) and (16,0,0) give 2.
            /// </summary>
            private int DistinctColumns()
            {
                int columns = 0;
                for (int i = 0; i < _image.Chunks.Length; i++)
                {
                    bool seen = false;
                    Vector3d position = _image.Chunks[i].Position;
                    for (int previous = 0; previous < i; previous++)
                        if (position.x == _image.Chunks[previous].Position.x && position.z == _image.Chunks[previous].Position.z) { seen = true; break; }
                    if (!seen) columns++;
                }
                return columns;
            }
            /// <summary>
            /// Requires exactly VoxelPlay4LayeredTerrainGenerator, not a subclass, initialized,
            /// using height and moisture, with at most 256 steps.
            /// </summary>
            private void TerrainQuery()
            {
                if (_terrain.GetType() != typeof(VoxelPlay4LayeredTerrainGenerator) ||
                    !_terrain.usesHeightAndMoisture || !_terrain.isInitialized ||
                    _terrain.Steps == null || _terrain.Steps.Length > 256)
                    throw new InvalidOperationException("TREE acquisition terrain query growth is unqualified.");
                foreach (StepData step in _terrain.Steps)
                    if (step.enabled)
                    {
                        // Every enabled step's operation must be a defined TerrainStepType value.
                        if (!Enum.IsDefined(typeof(TerrainStepType), step.operation))
                            throw new InvalidOperationException("TREE acquisition step operation is unsupported.");
                        // && binds tighter than ||, so NOISE_MAP is checked only when it carries
                        // noise values, while REMAP, HEIGHT_MAP and VORONOI are checked whenever
                        // enabled. A size of 64 needs exactly 4096 values, and checked traps an
                        // overflowing square.
                        if ((step.operation == TerrainStepType.REMAP || step.operation == TerrainStepType.HEIGHT_MAP ||
                             step.operation == TerrainStepType.VORONOI ||
                             step.operation == TerrainStepType.NOISE_MAP && step.noiseValues != null && step.noiseValues.Length != 0) &&
                            (step.noiseTextureSize <= 0 || step.noiseTextureSize > Limit || step.noiseValues == null ||
                             step.noiseValues.Length != checked(step.noiseTextureSize * step.noiseTextureSize)))
                            throw new InvalidOperationException("TREE acquisition texture query growth is unqualified.");
                    }
                // The step graph is compared only once _steps has been captured.
                if (_steps != null)
                {
                    if (!ReferenceEquals(_terrain.Steps, _steps) || _steps.Length != _stepFacts.Length)
                        throw new InvalidOperationException("TREE query graph storage changed.");
                    for (int i = 0; i < _steps.Length; i++)
                    {
                        StepData current = _steps[i];
                        StepData original = _stepFacts[i];
                        // StepData is a struct, so this assignment changes only the local copy;
                        // the comparison therefore ignores value and rejects a change in any other
                        // field.
                        original.value = current.value;
                        if (!current.Equals((object)original))
                            throw new InvalidOperationException("TREE query graph operand changed.");
                    }
                }
            }
            /// <summary>
            /// Sums a fixed base, per-chunk voxel storage, per-column height data, a per-column
            /// cave cache when caves apply, and the pathfinding fee. The cast relies on
            /// TerrainQuery's exact type check, and PathGrowthFee relies on _pathInitial.
            /// </summary>
            internal long TargetBytes()
            {
                int columns = DistinctColumns();
                bool hasCaves = false;
                // Caves apply only when the generator has a Caves object and some enabled step is
                // VOXELS_3D.
                if (((VoxelPlay4LayeredTerrainGenerator)(object)_terrain).Caves != null)
                    foreach (StepData step in _terrain.Steps)
                        if (step.enabled && step.operation == TerrainStepType.VOXELS_3D)
                        { hasCaves = true; break; }
                // The cave term scales with columns times the whole step array's struct size,
                // enabled or not.
                long cachesOwnedBytes = hasCaves ? checked(256L * columns * (32L + _terrain.Steps.Length * (long)UnsafeUtility.SizeOf<StepData>())) : 0L;
                return checked(2691072L + _image.Chunks.Length * (2080L + 4096L * UnsafeUtility.SizeOf<Voxel>()) + columns * (1056L + 256L * UnsafeUtility.SizeOf<HeightMapInfo>()) + cachesOwnedBytes + PathGrowthFee());
            }
            /// <summary>
            /// Checks that inserting every image chunk fits: context and terrain, layout, an idle
            /// empty pathfinding index, image bounds, the conditional lookup, a pristine tree ring,
            /// a fresh pool slot per chunk and enough cache capacity.
            /// </summary>
            internal void Preflight()
            {
                Context(); TerrainQuery();
                // RequirePathfindingCapacity sets _pathInitial, which TargetBytes and
                // InitializePathPlan depend on.
                NativeTreeRingLayout.Qualify(); RequirePathfindingCapacity();
                if (_image.Chunks.Length > 256 || _image.Rows.Length != 20000) throw new InvalidOperationException("TREE image shape exceeds bounds.");
                Dictionary<long, CachedChunk> cache = NativeTreeRingLayout.Cache(_child);
                VoxelChunk[] pool = NativeTreeRingLayout.Pool(_child);
                if (_lookupWitness.Enabled)
                {
                    // Only an exact Dictionary with the default comparer is accepted; this case
                    // throws NotSupportedException.
                    if (cache.GetType() != typeof(Dictionary<long, CachedChunk>) || cache.Comparer != EqualityComparer<long>.Default)
                        throw new NotSupportedException("Conditional WRITE target cache comparer/type is unsupported.");
                    _lookupComparer = cache.Comparer;
                    // The witness must be the image's and its hash must not yet be a cache key.
                    if (!_lookupWitness.Same(_image.ConditionalWriteLookup) || cache.ContainsKey(_lookupWitness.Hash))
                        throw new InvalidOperationException("Conditional WRITE target lookup must remain missing ENTRY.");
                }
                if (_lookupWitness.Enabled && _lookupWitness.State == 1)
                    PrepareCachedNullWriteLookup(cache);
                // The pool cursor values are copied into locals, so the simulation below advances
                // only copies.
                int need = _child.chunksUsed;
                int load = NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex");
                int current = NativeTreeRingLayout.Integer(_child, "chunksPoolCurrentIndex");
                bool initialFetchNew = NativeTreeRingLayout.Boolean(_child, "chunksPoolFetchNew");
                // current may be -1 here; the first simulated fetch moves it to 0.
                if (pool == null || pool.Length != _child.maxChunks || load < 0 || load > pool.Length || need < 0 || need > pool.Length || current < -1 || current >= pool.Length) throw new InvalidOperationException("TREE native pool bookkeeping is unsupported or has insufficient capacity.");
                Array ring = NativeTreeRingLayout.Ring(_child);
                int first = (int)NativeTreeRingLayout.First.GetValue(_child);
                int last = (int)NativeTreeRingLayout.Last.GetValue(_child);
                // Pristine means no trees queued and first equal to last.
                if (_child.treesInCreationQueueCount != 0 || first != last)
                    throw new InvalidOperationException("TREE target ring is not pristine.");
                // Every ring entry must have no chunk or model and default original and root
                // positions.
                for (int i = 0; i < ring.Length; i++) { _image.Check(false); object entry = ring.GetValue(i); if ((NativeTreeRingLayout.Chunk.GetValue(entry) == null && NativeTreeRingLayout.Model.GetValue(entry) == null && NativeTreeRingLayout.Same((Vector3d)NativeTreeRingLayout.Original.GetValue(entry), default(Vector3d)) && NativeTreeRingLayout.Same((Vector3d)NativeTreeRingLayout.Root.GetValue(entry), default(Vector3d)))) continue; throw new InvalidOperationException("TREE target has retained inactive native payload."); }
                for (int i = 0; i < _image.Chunks.Length; i++)
                {
                    _image.Check(false);
                    // Any existing key is refused, even one whose cached value is empty.
                    if (cache.ContainsKey(NativeTreeRingLayout.Hash(_image.Chunks[i].Position))) throw new InvalidOperationException("TREE target native cached key already exists, including cached-empty.");
                    // A fetch on the last loaded slot first extends load by one, up to maxChunks.
                    // Example: load 5, current 4 gives load 6, current 5, and slot 5 must then be
                    // null.
                    if (initialFetchNew) {
                        if (need >= pool.Length) throw new InvalidOperationException("TREE pool preflight would enter reuse.");
                        if (current >= load - 1) { if (load >= _child.maxChunks) throw new InvalidOperationException("TREE pool preflight cannot reserve a fresh entry."); load++; }
                        current++; need++;
                    }
                    if (current < 0 || current >= load || current >= pool.Length) throw new InvalidOperationException("TREE preflight selected an unavailable pool slot.");
                    VoxelChunk chunk = pool[current];
                    // A non-null slot must be an unpopulated chunk at its own index with a full
                    // voxel buffer that no cache entry references.
                    if (chunk != null) { if (chunk.poolIndex != current || chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != Limit) throw new InvalidOperationException("TREE planned loaded pool entry is not unused."); foreach (var existing in cache) if (existing.Value != null && ReferenceEquals(existing.Value.chunk, chunk)) throw new InvalidOperationException("TREE planned pool slot already belongs to the native cache."); }
                    else if (current < NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex")) throw new InvalidOperationException("TREE loaded pool contains a missing slot.");
                    // Only the first chunk follows chunksPoolFetchNew; every later one fetches a
                    // new slot.
                    initialFetchNew = true;
                }
                _height = Read(_child, "heightMapCache"); _columns = Read(_height, "columns") as IDictionary;
                int heightCapacity = NativeTreeRingLayout.Integer(_height, "maxColumns"); int columns = DistinctColumns();
                // A maxColumns of 0 skips the column limit. Both dictionaries must already have
                // room for every new key, so no resize happens during acquisition.
                if (_columns == null || (heightCapacity != 0 && heightCapacity < _columns.Count + columns) ||
                    NativeTreeRingLayout.DictionaryCapacity(cache) < cache.Count + _image.Chunks.Length ||
                    NativeTreeRingLayout.DictionaryCapacity(_columns) < _columns.Count + columns)
                    throw new InvalidOperationException("TREE native cache capacity would resize or evict outside its payment.");
                // Every existing height column must be ready and not filling.
                foreach (DictionaryEntry entry in _columns)
                    if (NativeTreeRingLayout.Boolean(entry.Value, "filling") || !NativeTreeRingLayout.Boolean(entry.Value, "ready"))
                        throw new InvalidOperationException("TREE height cache has an unfinished column.");
                // On a repeated preflight, the cache and pool must be the objects already
                // recorded.
                if (_cache != null)
                {
                    if (!ReferenceEquals(cache, _cache) || !ReferenceEquals(pool, _pool))
                        throw new InvalidOperationException("TREE preflight native tables changed.");
                }
                // Context runs again so changes made during these reads are caught.
                Context();
            }
            /// <summary>
            /// Repeats Preflight's fetch simulation against _pool and _initialLoaded, recording per
            /// chunk the slot and, for loaded slots, the chunk, buffer, position, flags and version
            /// that RequirePlannedNext compares.
            /// </summary>
            private void CaptureSlotPlan()
            {
                if (UnsafeUtility.SizeOf<PlannedSlot>() > 128)
                    throw new InvalidOperationException("TREE planned slot metadata exceeds its paid per-alias allowance.");
                _plannedSlots = new PlannedSlot[_image.Chunks.Length];
                int used = _child.chunksUsed;
                int limit = NativeTreeRingLayout.Integer(_child, "chunksPoolLoadIndex");
                int index = NativeTreeRingLayout.Integer(_child, "chunksPoolCurrentIndex");
                bool fetchNew = NativeTreeRingLayout.Boolean(_child, "chunksPoolFetchNew");
                for (int i = 0; i < _plannedSlots.Length; i++)
                {
                    _image.Check(false);
                    if (fetchNew)
                    {
                        if (used >= _pool.Length)
                            throw new InvalidOperationException("TREE slot plan would reuse a native pool entry.");
                        if (index >= limit - 1)
                        {
                            if (limit >= _child.maxChunks) throw new InvalidOperationException("TREE slot plan cannot reserve a new entry.");
                            limit++;
                        }
                        index++;
                        used++;
                    }
                    if (index < 0 || index >= limit || index >= _pool.Length)
                        throw new InvalidOperationException("TREE slot plan index is unavailable.");
                    // Slots below _initialLoaded must hold a genuine unused chunk; slots at or
                    // above it must still be empty.
                    bool loaded = index < _initialLoaded;
                    VoxelChunk chunk = _pool[index];
                    if (!loaded && (object)chunk != null)
                        throw new InvalidOperationException("TREE unreserved pool slot already contains a physical object.");
                    if (loaded && (chunk == null || chunk.poolIndex != index || chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != Limit))
                        throw new InvalidOperationException("TREE loaded planned slot is not a genuine unused pool member.");
                    // Unloaded slots record a null buffer, default position and version 0.
                    _plannedSlots[i] = new PlannedSlot
                    {
                        Index = index,
                        Loaded = loaded,
                        Chunk = chunk,
                        Voxels = loaded ? chunk.voxels : null,
                        Position = loaded ? chunk.position : default(Vector3d),
                        Modified = loaded && chunk.modified,
                        Cloud = loaded && chunk.isCloud,
                        Persisted = loaded && chunk.persisted,
                        Version = loaded ? chunk.contentVersion : 0
                    };
                    // As in Preflight, only the first chunk follows the recorded fetch flag.
                    fetchNew = true;
                }
            }
            /// <summary>
            /// Returns with no plan or once every planned slot is used. Otherwise the slot the pool
            /// will select next must match the plan.
            /// </summary>
            private void RequirePlannedNext()
            {
                if (_plannedSlots == null || _acquired >= _plannedSlots.Length) return;
                var planned = _plannedSlots[_acquired];
                // With _fetch the pool moves past _cursor. Example: cursor 4 gives 5, and if 4 is
                // the last loaded slot (_loaded 5), 5 must equal _loaded and _loaded must be below
                // maxChunks.
                int futureIndex = _fetch ? _cursor + 1 : _cursor;
                if (_child.maxChunks != _pool.Length || futureIndex != planned.Index || futureIndex < 0 || futureIndex >= _pool.Length || (_fetch && (_used >= _pool.Length || (_cursor >= _loaded - 1 && (_loaded >= _child.maxChunks || futureIndex != _loaded)))))
                    throw new InvalidOperationException("TREE next pool selection no longer matches its paid no-reuse plan.");
                VoxelChunk chunk = _pool[futureIndex];
                // The slot must still hold the very object recorded, or null for an unloaded one.
                if (!ReferenceEquals(chunk, planned.Chunk))
                    throw new InvalidOperationException("TREE next loaded pool object changed after the original callback.");
                if (planned.Loaded)
                {
                    // A loaded slot must keep its index, buffer object, position, flags and
                    // version, and stay unpopulated.
                    if (futureIndex >= _loaded || chunk == null || chunk.poolIndex != futureIndex || !ReferenceEquals(chunk.voxels, planned.Voxels) ||
                        chunk.voxels == null || chunk.voxels.Length != Limit || chunk.isPopulated ||
                        !NativeTreeRingLayout.Same(chunk.position, planned.Position) || chunk.modified != planned.Modified || chunk.isCloud != planned.Cloud || chunk.persisted != planned.Persisted || chunk.contentVersion != planned.Version)
                        throw new InvalidOperationException("TREE next loaded pool slot/buffer/unused facts changed after the original callback.");
                    // No cache entry may reference the planned chunk yet.
                    foreach (var entry in _cache)
                        if (entry.Value != null && ReferenceEquals(entry.Value.chunk, chunk))
                            throw new InvalidOperationException("TREE next planned unused pool entry acquired a native cache owner.");
                }
                else if ((object)chunk != null || futureIndex != _loaded)
                    throw new InvalidOperationException("TREE next reserved pool slot is no longer physically absent.");
                // The next chunk's key must still be absent from the cache.
                if (_cache.ContainsKey(NativeTreeRingLayout.Hash(_image.Chunks[_acquired].Position)))
                    throw new InvalidOperationException("TREE next coordinate key appeared after the original callback.");
                _image.Check(false);
            }
        }
    }
}
