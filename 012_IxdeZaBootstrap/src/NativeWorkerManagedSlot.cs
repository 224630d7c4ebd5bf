/*
 * Reserves and guards the managed mesh-job ring of a voxel mesher so that one ring slot can be
 * handed to a worker for a batch of candidate chunks. Create charges an estimated byte budget,
 * checks the runtime profile, resolves private fields by reflection and sizes an alias set.
 * Prepare scans the candidates, fixes a material bucket and a face bound, picks the slot after the
 * mesher's last index and pre-grows that slot's lists. Enter or EnterGeneration then re-verifies
 * everything, TryConsume binds one chunk to the prepared slot, and Exit closes the window. An
 * exception from Prepare, Enter, EnterGeneration or Exit sets a fault flag that nothing resets.
 */
namespace IxdeZa.Bootstrap {
    using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Reflection; using System.Runtime.ExceptionServices;
    using System.Runtime.CompilerServices; using Unity.Collections.LowLevel.Unsafe; using UnityEngine;
    using IxdeZa.Integrations.VoxelPlay4; using VoxelPlay;
    /// <summary>
    /// Calls must run in this order: Create, then Prepare, then Enter or EnterGeneration, then
    /// TryConsume and Exit. Clear drops every held reference at the end.
    /// </summary>
    internal sealed class NativeWorkerManagedSlot {
        /// <summary>
        /// One record per ring slot, made once by CreateCustody and reused by later Prepare calls.
        /// Directory, Models and ModelValues hold the job's index-buffer array, mivs list and its
        /// values array, so that a replacement can be caught by reference. Chunk, Voxels and
        /// Revision stay empty until TryConsume binds a chunk.
        /// </summary>
        sealed class Custody { internal Stream[] Streams; internal int Bucket, FaceBound; internal bool Complete; internal VoxelChunk Chunk;
            internal Voxel[] Voxels; internal uint Revision;
            internal List<int>[] Directory; internal FastList<MivEntry> Models; internal MivEntry[] ModelValues; }
        /// <summary>
        /// A snapshot of one of the 28 job lists. OldBacking is the internal array seen before
        /// growth and Backing is the array after it. Limit is the larger of the current and the
        /// required capacity, so a list that is already larger is never shrunk.
        /// </summary>
        struct Stream { internal object List; internal Array Backing, OldBacking; internal int Kind, Capacity, Limit; }
        /// <summary>
        /// Holds the chunk's voxel array reference and geometry revision as read during Prepare.
        /// TryConsume accepts the chunk only if both still match.
        /// </summary>
        struct Candidate { internal VoxelChunk Chunk; internal Voxel[] Voxels; internal uint Revision; }
        /// <summary>
        /// Keeps a definition, its two biome counterparts and their textureSideIndices arrays.
        /// RowFits compares all of them by reference to catch any later replacement.
        /// </summary>
        struct Row { internal VoxelDefinition Definition, Dirt, Surface; internal object Side, DirtSide, SurfaceSide; }
        /// <summary>
        /// There are 28 streams: ListAt maps indices 0–11 to the job's named lists and 12–27 to the
        /// 16 entries of indexBuffers.
        /// </summary>
        const int Streams = 28; NativeStorageBudget.GrowingReservation _parent; NativeWorkerWaterNoOp _water;
        NativeWorkerColliderOutputCustody _colliderOutputs;
        VoxelPlayEnvironment _environment; WorldDefinition _world; MeshingThread _mesher; MeshJobData[] _ring; Candidate[] _candidates;
        /// <summary>
        /// A value of -1 means unset. _bucket is the material bucket found in the current Prepare,
        /// _sessionBucket pins the first bucket across all Prepare calls, and _prepared is the ring
        /// slot TryConsume may fill.
        /// </summary>
        int _count, _bucket = -1, _maxFaces, _definitionCount, _sessionBucket = -1, _prepared = -1;
        Row[] _rows; VoxelDefinition[] _table;
        Custody[] _custody; FieldInfo[] _items; FieldInfo _revision, _render, _firstRender, _colliderFlag, _navFlag;
        FieldInfo _erosionField, _erosionCount, _connected, _seeThrough, _jobRevision; ICollection _erosion;
        /// <summary>
        /// _window is set only by Enter, while _entered is set by both Enter and EnterGeneration.
        /// _consumed allows a single TryConsume per Prepare. The expiries are Stopwatch timestamps.
        /// </summary>
        bool _colliders, _navigation, _window, _entered, _consumed, _faulted; long _sourceExpiry, _boundaryExpiry, _scanExpiry;
        /// <summary>
        /// _aliasBuckets and _aliasSlots hold the set's internal arrays as they were at
        /// construction; RequireAliasIndexStorage uses them to prove the set was never resized.
        /// </summary>
        HashSet<object> _aliasIndex; FieldInfo _aliasBucketsField, _aliasSlotsField; Array _aliasBuckets, _aliasSlots;
        int _aliasCapacity; long[] _slotTiming;
        /// <summary>
        /// Charges the budget before any check, so a failing profile still costs the estimate. The
        /// estimate is 256×512 bytes plus arrays for the 256 candidates, the ring and the
        /// definition rows.
        /// </summary>
        internal static NativeWorkerManagedSlot Create(NativeStorageBudget.GrowingReservation parent, VoxelPlayEnvironment environment,
            MeshingThread mesher, long sourceExpiry, long operationExpiry, NativeWorkerWaterNoOp water,
            NativeWorkerColliderOutputCustody colliderOutputs, long[] slotTiming) {
            // The deadline is tested both before and after the budget charge, so an expiry during
            // the charge aborts before any instance is built.
            if (Stopwatch.GetTimestamp() >= operationExpiry) throw new TimeoutException(
                "Managed slot preparation expired before factory construction."); parent.Add(checked(
                256L * 512L + ArrayBytes(32, 256) + ArrayBytes(8, unchecked(mesher.meshJobs.Length)) +
                ArrayBytes(48, unchecked(environment.voxelDefinitions.Length))));
            // This profile gate requires a 64-bit process, an exact engine version string, a ring
            // of 2 to 2000 jobs, at most 65536 definitions and a MeshJobData of no more than 384
            // bytes.
            if (IntPtr.Size != 8 || Application.unityVersion != "6000.6.4f1" || mesher.meshJobs.Length < 2 ||
                mesher.meshJobs.Length > 2000 || environment.voxelDefinitions.Length > 65536 || UnsafeUtility.SizeOf<MeshJobData>() > 384)
                throw new NotSupportedException("Managed mesh-slot profile/layout is not qualified.");
            if (Stopwatch.GetTimestamp() >= operationExpiry) throw new TimeoutException(
                "Managed slot preparation expired after metadata payment.");
            NativeWorkerManagedSlot slot = new NativeWorkerManagedSlot(); slot._slotTiming = slotTiming; slot._parent = parent; slot._water = water;
            slot._colliderOutputs = colliderOutputs; slot._sourceExpiry = sourceExpiry;
            slot._environment = environment; slot._world = environment.world; slot._mesher = mesher;
            // There is one custody entry per ring job. The candidate buffer is fixed at 256
            // entries, which matches the Prepare limit.
            slot._ring = mesher.meshJobs; slot._candidates = new Candidate[256]; slot._custody = new Custody[mesher.meshJobs.Length];
            slot._table = environment.voxelDefinitions; slot._definitionCount = environment.voxelDefinitionsCount;
            slot._rows = new Row[environment.voxelDefinitions.Length];
            // These are the private _items array fields of List<T>. Their order (Vector3, Vector4,
            // Color32, int) matches the kind numbers 0–3 returned by Kind.
            slot._items = new[] {
                typeof(List<Vector3>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(List<Vector4>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(List<Color32>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(List<int>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic) };
            slot._revision = typeof(VoxelChunk).GetField("geometryRevisionRequested", BindingFlags.Instance | BindingFlags.NonPublic);
            slot._render = NativeBoundaryLayout.ContextField("OnChunkRender", typeof(VoxelChunkEvent));
            slot._firstRender = NativeBoundaryLayout.ContextField("OnChunkAfterFirstRender", typeof(VoxelChunkEvent));
            slot._colliderFlag = typeof(MeshingThread).GetField("enableColliders", BindingFlags.Instance | BindingFlags.NonPublic);
            slot._navFlag = typeof(MeshingThread).GetField("enableNavMesh", BindingFlags.Instance | BindingFlags.NonPublic);
            slot._erosionField = typeof(VoxelPlayEnvironment).GetField("hitErosionOverlays", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            slot._erosionCount = typeof(VoxelPlayEnvironment).GetField("hitErosionOverlayCount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            slot._connected = NativeBoundaryLayout.ContextField("usesConnectedVoxels", typeof(bool));
            slot._seeThrough = NativeBoundaryLayout.ContextField("seeThrough", typeof(bool));
            slot._jobRevision = typeof(MeshJobData).GetField("geometryRevision", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each reflected field must be array-typed and a runtime field, because Backing reads
            // it with GetValue on every check.
            foreach (FieldInfo item in slot._items) NativeWorkerManagedSlot.Need(item != null && item.FieldType.IsArray && item.GetType().FullName ==
                "System.Reflection.RuntimeFieldInfo");
            // Both revision fields must be uint, because the code unboxes them directly with
            // (uint) casts later on.
            NativeWorkerManagedSlot.Need(slot._revision != null && slot._revision.FieldType == typeof(uint) &&
                slot._colliderFlag != null && slot._navFlag != null && slot._erosionField != null && slot._erosionCount != null &&
                slot._jobRevision != null && slot._jobRevision.FieldType == typeof(uint));
            // The collider and nav-mesh flags are captured once here; RequireContext later fails
            // if the mesher or environment changes them.
            slot._colliders = (bool)slot._colliderFlag.GetValue(mesher); slot._navigation = (bool)slot._navFlag.GetValue(mesher);
            slot._boundaryExpiry = Math.Min(sourceExpiry, operationExpiry);
            // InitializeAliasIndex runs last because it needs _ring, _parent and _scanExpiry,
            // which are set above.
            slot._scanExpiry = slot._boundaryExpiry; slot.InitializeAliasIndex(); return slot;
        }
        /// <summary>
        /// Adds a 32-byte header to stride×length rounded up to a multiple of 8. For example,
        /// ArrayBytes(4, 3) gives 32 + (19 &amp; ~7) = 32 + 16 = 48.
        /// </summary>
        static long ArrayBytes(int stride, int length) { return checked(32L + ((long)stride * length + 7L & ~7L)); }
        /// <summary>
        /// All rule checks go through this helper, and the detail text names which rule failed.
        /// </summary>
        static void Need(bool condition, string detail = "storage") { if (!condition) throw new NotSupportedException(
            "Managed mesh-slot custody/profile unsupported: " + detail); }
        /// <summary>
        /// The scan deadline is the earliest of the source expiry, the given boundary and two
        /// seconds from now. With a Frequency of 10,000,000 the two-second cap is now + 20,000,000
        /// ticks.
        /// </summary>
        void BeginScan(long boundaryExpiry, bool generation = false) { _boundaryExpiry = Math.Min(_sourceExpiry, boundaryExpiry);
            long now = Stopwatch.GetTimestamp(); _scanExpiry = Math.Min(_boundaryExpiry, checked(now + 2L * Stopwatch.Frequency));
            if (generation) NativeSlotTiming.Begin(_slotTiming, now, _boundaryExpiry, _scanExpiry, _count, _ring.Length, 2);
            RequireTime(); }
        /// <summary>
        /// Logs the expiry to the slot timing before throwing, so the timing record shows which
        /// deadline ran out.
        /// </summary>
        void RequireTime() { long now = Stopwatch.GetTimestamp(); if (now >= _scanExpiry) {
            NativeSlotTiming.Expired(_slotTiming, now, _boundaryExpiry, _scanExpiry);
            throw new TimeoutException("Managed mesh-slot original deadline or two-second operation ceiling elapsed."); } }
        /// <summary>
        /// Checks that the environment still matches what Create captured: the same world, ring,
        /// definition table and count. It also requires a disabled server-mode environment with
        /// single-threaded generation and no live mesh thread.
        /// </summary>
        void RequireContext() { RequireTime();
            Need(_environment.world == _world && _mesher.meshJobs == _ring && _environment.voxelDefinitions == _table &&
                _environment.voxelDefinitionsCount == _definitionCount && !_environment.enabled && _environment.isServerMode &&
                !_environment.multiThreadGeneration && (_mesher.meshGenerationThread == null || !_mesher.meshGenerationThread.IsAlive),
                "context");
            // The first-render callback must be empty. The render callback must be empty too,
            // except when water handling is present, in which case it must be exactly the water
            // callback.
            Need(_firstRender.GetValue(_environment) == null && (_water == null ? _render.GetValue(_environment) == null :
                _render.GetValue(_environment) == _water.Callback), "upload-delegate");
            _water?.Require();
            Need(!(bool)_connected.GetValue(_environment) && !(bool)_seeThrough.GetValue(_environment), "hidden-or-connected-mutation");
            Need((bool)_colliderFlag.GetValue(_mesher) == _colliders && (bool)_navFlag.GetValue(_mesher) == _navigation &&
                _environment.enableColliders == _colliders && _environment.enableNavMesh == _navigation, "storage");
            Terrain3DGenerator terrain = _world.terrainGenerator as Terrain3DGenerator; Need(terrain == null || !terrain.enableSmoothTerrain, "storage");
            // The erosion overlays must be an ICollection of the declared type and must be empty,
            // and the stored overlay count must be zero. TryConsume later reads _erosion.Count
            // again.
            object erosions = _erosionField.GetValue(_environment); Need(erosions != null && erosions.GetType() == _erosionField.FieldType &&
                erosions is ICollection, "storage"); _erosion = (ICollection)erosions; Need(_erosion.Count == 0 && (int)_erosionCount.GetValue(_environment) == 0, "storage");
            // The mask (slot & 31) limits the time check to one in every 32 iterations. The same
            // pattern with 255 is used in the voxel loops.
            for (int slot = 0; slot < _ring.Length; slot++) { if ((slot & 31) == 0) RequireTime(); MeshJobData job = _ring[slot];
                Need(job.mivs != null && job.mivs.count == 0, "storage");
                VoxelChunk chunk = job.chunk; if (chunk != null) Need(!chunk.usesMicroVoxels && (chunk.placeholders == null || chunk.placeholders.Count == 0), "storage"); } }
        /// <summary>
        /// Marks the instance faulted and drops the prepared slot. The collider validation window
        /// is aborted only when the failure happened before entry finished.
        /// </summary>
        void Fault() { bool beforeEntry = !_entered; _faulted = true; _window = _entered = false; _prepared = -1;
            if (beforeEntry) _colliderOutputs?.AbortValidationWindow(); }
        /// <summary>
        /// Wraps PrepareCore: any exception, including the refusal of an already faulted instance,
        /// is recorded in the slot timing, faults the instance and is rethrown.
        /// </summary>
        internal void Prepare(VoxelChunk[] candidates, long boundaryExpiry, long operationExpiry,
            ref NativePublicationCost.Timer prelude) {
            try { Need(!_faulted, "faulted-source"); PrepareCore(candidates, boundaryExpiry, operationExpiry, ref prelude); }
            catch { NativeSlotTiming.ObservedFailure(_slotTiming, Stopwatch.GetTimestamp()); Fault(); throw; }
        }
        void PrepareCore(VoxelChunk[] candidates, long boundaryExpiry, long operationExpiry,
            ref NativePublicationCost.Timer prelude) {
            // The scan deadline is also capped by this call's operation expiry.
            BeginScan(boundaryExpiry); _scanExpiry = Math.Min(_scanExpiry, operationExpiry); RequireTime();
            NativeSlotTiming.Phase(_slotTiming, 2);
            // Prepare is refused between Enter and Exit and takes 1 to 256 candidates. _prepared
            // is reset first, so a failed or early-returning Prepare leaves no slot open.
            Need(!_entered && candidates != null && candidates.Length != 0 && candidates.Length <= 256, "candidate-count/window"); _prepared = -1;
            _parent.Add(256L * 32L); RequireContext();
            // Once the checks above pass, the caller's prelude timer is completed and disposed
            // here.
            prelude.Complete(); prelude.Dispose(); NativePublicationCost.Timer candidateTiming = NativePublicationCost.Measure(_slotTiming, 2);
            try {
            // Old candidates are wiped so that no entry beyond the new _count keeps a stale chunk.
            Array.Clear(_candidates, 0, _candidates.Length);
            _count = candidates.Length; _bucket = -1; _maxFaces = 0;
            for (int i = 0; i < _count; i++) {
                RequireTime();
                // Each candidate needs exactly 4096 voxels, no micro voxels and no placeholders.
                VoxelChunk chunk = candidates[i]; Need(chunk != null && chunk.voxels != null && chunk.voxels.Length == 4096 && !chunk.usesMicroVoxels &&
                    (chunk.placeholders == null || chunk.placeholders.Count == 0), "storage");
                // The duplicate check is quadratic, which comes to at most 32,640 comparisons for
                // 256 chunks.
                for (int j = 0; j < i; j++) Need(_candidates[j].Chunk != chunk, "storage");
                _candidates[i] = new Candidate { Chunk = chunk, Voxels = chunk.voxels, Revision = (uint)_revision.GetValue(chunk) };
                foreach (Voxel voxel in chunk.voxels) {
                    // Voxels with type index 0–2 skip all definition checks. Any higher index must
                    // fall inside the table and have a non-null definition that fits.
                    Need(voxel.GetWaterLevel() == 0, "voxel-water"); int type = voxel.typeIndex;
                    if (type > 2) { Need(type < _table.Length, "storage");
                        VoxelDefinition row = _table[type]; Need(row != null, "storage");
                        // The first definition above index 2 sets the bucket, and DefinitionFits
                        // then requires every later definition and counterpart to share it.
                        if (_bucket < 0) _bucket = row.materialBufferIndex;
                        if (!DefinitionFits(row) || !CounterpartFits(row.biomeDirtCounterpart) || !CounterpartFits(row.biomeSurfaceCounterpart))
                            throw new NotSupportedException("Managed mesh-slot cube row unsupported: index=" + type +
                                "; render=" + row.renderType + "; bucket=" + row.materialBufferIndex + "; common=" + _bucket +
                                "; opaque=" + row.opaque + "; sideCount=" + (row.textureSideIndices == null ? -1 : row.textureSideIndices.Length));
                        // A row retained by an earlier Prepare must be unchanged by reference; a
                        // new type index is recorded the first time it is seen.
                        if (_rows[type].Definition != null) Need(RowFits(type), "retained-row-drift");
                        else _rows[type] = new Row { Definition = row, Dirt = row.biomeDirtCounterpart, Surface = row.biomeSurfaceCounterpart,
                            Side = row.textureSideIndices, DirtSide = row.biomeDirtCounterpart == null ? null : row.biomeDirtCounterpart.textureSideIndices,
                            SurfaceSide = row.biomeSurfaceCounterpart == null ? null : row.biomeSurfaceCounterpart.textureSideIndices }; } } }
            candidateTiming.Complete(); } finally { candidateTiming.Dispose(); }
            NativePublicationCost.Timer faceTiming = NativePublicationCost.Measure(_slotTiming, 3);
            try {
            for (int i = 0; i < _count; i++) { RequireTime();
                // _maxFaces is the largest conservative face count among the candidates, and
                // CreateCustody sizes the lists from it.
                _maxFaces = Math.Max(_maxFaces, NativeWorkerCubeFaces.CountConservative(_candidates[i].Voxels)); } faceTiming.Complete();
            } finally { faceTiming.Dispose(); }
            NativePublicationCost.Timer customTiming = NativePublicationCost.Measure(_slotTiming, 4);
            try {
            // If no voxel above type 2 was seen, the bucket falls back to the session bucket, or
            // to 0 for the first Prepare.
            if (_bucket < 0) _bucket = _sessionBucket < 0 ? 0 : _sessionBucket;
            // The first Prepare fixes the session bucket, and every later Prepare must land in the
            // same one.
            if (_sessionBucket < 0) _sessionBucket = _bucket; Need(_bucket == _sessionBucket, "source-material-bucket");
            // Picks the ring slot after the mesher's last index. For a ring of 8 with a last index
            // of 7, that is (7 + 1) % 8 = 0.
            int candidate = (_mesher.meshJobMeshLastIndex + 1) % _ring.Length;
            // If that slot is currently being generated or uploaded, Prepare returns without error
            // and _prepared stays -1, so TryConsume rejects everything.
            if (candidate == _mesher.meshJobMeshDataGenerationIndex || candidate == _mesher.meshJobMeshUploadIndex) {
                customTiming.Complete();
                return;
            }
            // Custody is made once per slot and then reused. Its stored bucket and face bound must
            // still cover this Prepare: a slot created with a bound of 500 rejects a later batch
            // needing 600.
            if (_custody[candidate] == null) CreateCustody(candidate);
            Need(_custody[candidate].Bucket == _bucket && _custody[candidate].FaceBound >= _maxFaces, "resident-material-bucket-or-face-bound");
            // Every created custody is re-verified before the slot is armed for exactly one
            // consume.
            RequireCustody(); RequireTime(); _prepared = candidate; _consumed = false; customTiming.Complete();
            } finally { customTiming.Dispose(); }
        }
        /// <summary>
        /// A missing counterpart is accepted; a present one must pass the same test as the main
        /// definition.
        /// </summary>
        bool CounterpartFits(VoxelDefinition value) { return value == null || DefinitionFits(value); }
        /// <summary>
        /// The result depends on the current _bucket, which must lie in 0–15 and equal the
        /// definition's bucket. A definition fits only with one of three render types, opaque equal
        /// to 15, no liquid, no micro voxels, at least four side indices and no custom rendering or
        /// texture providers.
        /// </summary>
        bool DefinitionFits(VoxelDefinition value) { return value != null && (value.renderType == (RenderType)0 ||
            value.renderType == (RenderType)6 || value.renderType == (RenderType)9) &&
            value.materialBufferIndex == _bucket && _bucket >= 0 && _bucket < 16 && value.opaque == 15 && !value.isLiquid && !value.usesMicroVoxels &&
            value.textureSideIndices != null && value.textureSideIndices.Length >= 4 && value.customVoxelDefinitionForRendering == null &&
            value.customTextureProviderTop == null && value.customTextureProviderBottom == null && value.customTextureProviderLeft == null &&
            value.customTextureProviderRight == null && value.customTextureProviderForward == null && value.customTextureProviderBack == null &&
            value.customTextureVariationsProviderTop == null && value.customTextureVariationsProviderBottom == null &&
            value.customTextureVariationsProviderLeft == null && value.customTextureVariationsProviderRight == null &&
            value.customTextureVariationsProviderForward == null && value.customTextureVariationsProviderBack == null; }
        /// <summary>
        /// Indices 0–11 select the named job lists. Indices 12–27 select indexBuffers[0–15], and an
        /// index past 27 would go beyond that array.
        /// </summary>
        static object ListAt(in MeshJobData job, int stream) { switch (stream) {
            case 0: return job.vertices; case 1: return job.normals; case 2: return job.uv0; case 3: return job.colors;
            case 4: return job.uv1; case 5: return job.uv2; case 6: return job.uv3; case 7: return job.uv4;
            case 8: return job.colliderVertices; case 9: return job.colliderIndices; case 10: return job.navMeshVertices;
            case 11: return job.navMeshIndices; default: return job.indexBuffers[stream - 12]; } }
        /// <summary>
        /// Kind 0 (Vector3) covers streams 0, 1, 8 and 10; kind 2 (Color32) covers stream 3. Kind 3
        /// (int) covers streams 9, 11 and 12 and up, and the remaining uv streams are kind 1
        /// (Vector4).
        /// </summary>
        static int Kind(int stream) { return stream == 0 || stream == 1 || stream == 8 || stream == 10 ? 0 : stream == 3 ? 2 : stream >=
            12 || stream == 9 || stream == 11 ? 3 : 1; }
        /// <summary>
        /// A null list reports a capacity of 0. Otherwise the cast follows the kind, so callers
        /// check the list's runtime type first.
        /// </summary>
        static int Capacity(object list, int kind) { return list == null ? 0 : kind == 0 ? ((List<Vector3>)list).Capacity :
            kind == 1 ? ((List<Vector4>)list).Capacity : kind == 2 ? ((List<Color32>)list).Capacity : ((List<int>)list).Capacity; }
        static void SetCapacity(object list, int kind, int capacity) { if (kind == 0) ((List<Vector3>)list).Capacity = capacity;
            else if (kind == 1) ((List<Vector4>)list).Capacity = capacity; else if (kind == 2) ((List<Color32>)list).Capacity = capacity;
            else ((List<int>)list).Capacity = capacity; }
        /// <summary>
        /// Reads the list's private internal array through the reflected _items field for its kind.
        /// </summary>
        Array Backing(object list, int kind) { return list == null ? null : (Array)_items[kind].GetValue(list); }
        static Type ListType(int kind) { return kind == 0 ? typeof(List<Vector3>) : kind == 1 ? typeof(List<Vector4>) : kind == 2 ? typeof(List<Color32>) : typeof(List<int>); }
        /// <summary>
        /// Snapshots all 28 streams of one job, charges their current and grown sizes, grows the
        /// lists that need it and re-captures their arrays. Alias checks run before and after the
        /// growth.
        /// </summary>
        void CreateCustody(int slot) {
            MeshJobData job = _ring[slot]; Need(job.indexBuffers != null && job.indexBuffers.Length == 16 && job.mivs != null &&
                job.mivs.GetType() == typeof(FastList<MivEntry>) && job.mivs.count == 0, "storage");
            // Charges the record itself, the stream snapshots, the 16-entry directory and the
            // job's existing mivs values array.
            _parent.Add(checked(4096L + ArrayBytes(48, Streams) + ArrayBytes(8, 16) + ArrayBytes(UnsafeUtility.SizeOf<MivEntry>(), unchecked(job.mivs.values.Length))));
            Custody custody = new Custody { Streams = new Stream[Streams], Bucket = _bucket, FaceBound = _maxFaces,
                Directory = job.indexBuffers, Models = job.mivs, ModelValues = job.mivs.values }; _custody[slot] = custody;
            // Vertex-like streams get 4 entries per face and index streams get 6. With _maxFaces
            // of 1000, that is 4000 and 6000.
            long oldBackingBytes = 0; int directionCapacity = checked(_maxFaces * 4), indexCapacity = checked(_maxFaces * 6);
            // The stride is 12 bytes for Vector3, 16 for Vector4 and 4 for Color32 and int.
            for (int stream = 0; stream < Streams; stream++) { RequireTime(); int kind = Kind(stream), stride = kind >= 2 ? 4 : kind == 1 ? 16 : 12;
                object list = ListAt(job, stream); Need(list == null || list.GetType() == ListType(kind), "list-runtime-type");
                // Streams 0–3 always need room. Collider streams 8 and 9 need it only when
                // colliders are enabled, and nav-mesh streams 10 and 11 only when nav meshes are.
                // Of the 16 index buffers, only 12 + _bucket is sized (stream 15 for bucket 3);
                // the others keep their current capacity.
                int actual = Capacity(list, kind), limit = stream <= 3 ? directionCapacity : stream == 8 ? _colliders ? directionCapacity : 0 :
                    stream == 10 ? _navigation ? directionCapacity : 0 : stream == 9 ? _colliders ? indexCapacity : 0 :
                    stream == 11 ? _navigation ? indexCapacity : 0 : stream == 12 + _bucket ? indexCapacity : actual;
                // A missing list is allowed only when it has nothing to reserve.
                Need(list != null || limit == 0, "storage"); Array backing = Backing(list, kind);
                if (list != null) { Need(backing != null && backing.Length == actual, "storage");
                    // Each existing list is charged 64 bytes plus its current array. The size of a
                    // larger replacement array is summed separately and charged only after the
                    // alias check.
                    _parent.Add(checked(64L + ArrayBytes(stride, actual))); if (actual < limit) oldBackingBytes = checked(oldBackingBytes + ArrayBytes(stride, limit)); }
                custody.Streams[stream] = new Stream { List = list, OldBacking = backing, Backing = backing, Kind = kind, Capacity = actual, Limit = Math.Max(actual, limit) };
            }
            // Sharing is rejected before any list is grown, so a list shared between jobs is never
            // resized by this code.
            RequireNoAliases();
            if (oldBackingBytes != 0) _parent.Add(oldBackingBytes);
            for (int stream = 0; stream < Streams; stream++) { RequireTime();
                Stream row = custody.Streams[stream];
                // Setting Capacity replaces the internal array, so Backing and Capacity are read
                // again. Later checks then compare against the grown storage.
                if (row.List != null && row.Capacity < row.Limit) SetCapacity(row.List, row.Kind, row.Limit);
                row.Backing = Backing(row.List, row.Kind);
                row.Capacity = Capacity(row.List, row.Kind);
                custody.Streams[stream] = row; RequireTime(); }
            // Complete is set only after the second alias check. An exception earlier leaves the
            // record stored with Complete false, and RequireCustody refuses it from then on.
            RequireNoAliases(); custody.Complete = true;
        }
        /// <summary>
        /// Builds a reference-comparing HashSet sized so that it can hold every list and backing of
        /// the ring without resizing. Before trusting it, the code checks the set's internal layout
        /// and the runtime's prime table.
        /// </summary>
        void InitializeAliasIndex() {
            RequireTime(); _aliasBucketsField = typeof(HashSet<object>).GetField("_buckets",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); _aliasSlotsField = typeof(HashSet<object>).GetField("_slots",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            Need(_aliasBucketsField != null && _aliasBucketsField.FieldType == typeof(int[]) && _aliasSlotsField != null && _aliasSlotsField.FieldType.IsArray &&
                typeof(HashSet<object>).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).Length <= 12, "alias-index-layout");
            Type slot = _aliasSlotsField.FieldType.GetElementType(); FieldInfo[] slotFields = slot.GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // The slot entry must be a 16-byte struct with exactly hashCode, next and value.
            Need(slotFields.Length == 3 && NativeDeferredLayout.Size(slot) == 16, "alias-index-slot-layout");
            foreach (FieldInfo field in slotFields) Need(
                field.Name == "hashCode" && field.FieldType == typeof(int) || field.Name == "next" && field.FieldType == typeof(int) ||
                field.Name == "value" && field.FieldType == typeof(object), "alias-index-slot-field");
            // Each ring job contributes at most one list and one backing per stream. A ring of 4
            // jobs needs room for 2 × 4 × 28 = 224 entries.
            int minimum = checked(2 * unchecked(_ring.Length) * Streams);
            Type helpers = typeof(object).Assembly.GetType("System.Collections.HashHelpers", true);
            FieldInfo primes = helpers.GetField("primes", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            Need(primes != null && primes.FieldType == typeof(int[]), "alias-index-primes");
            int[] table = (int[])primes.GetValue(null); Need(table != null && table.Length != 0 && table.Length <= 256, "alias-index-prime-table");
            int expected = 0, previous = 0;
            // The primes must be strictly increasing, and the first one at or above the minimum
            // becomes the expected capacity.
            foreach (int prime in table) { RequireTime(); Need(prime > previous, "alias-index-prime-order");
                if (expected == 0 && prime >= minimum) expected = prime; previous = prime; }
            // The runtime's GetPrime must choose the same prime, so the constructor's array
            // lengths equal _aliasCapacity.
            Need(expected != 0, "alias-index-bound"); MethodInfo getPrime = helpers.GetMethod("GetPrime", BindingFlags.Static |
                BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(int) }, null); Need(getPrime != null && (int)getPrime.Invoke(null, new object[] { minimum }) == expected, "alias-index-runtime-prime");
            // The bucket array (4-byte ints) and the slot array (16-byte entries) are charged at
            // the expected prime length before the set is built.
            _parent.Add(checked(128L + ArrayBytes(4, expected) + ArrayBytes(16, expected)));
            RequireTime(); _aliasIndex = new HashSet<object>(minimum, NativeDeferredReferenceComparer.Instance);
            _aliasBuckets = (Array)_aliasBucketsField.GetValue(_aliasIndex); _aliasSlots = (Array)_aliasSlotsField.GetValue(_aliasIndex);
            _aliasCapacity = expected; RequireAliasIndexStorage(); RequireTime();
        }
        /// <summary>
        /// Holding the same bucket and slot arrays at the expected length shows the set has never
        /// been resized since construction.
        /// </summary>
        void RequireAliasIndexStorage() { Need(_aliasIndex != null && _aliasIndex.GetType() == typeof(HashSet<object>) && _aliasIndex.Comparer == NativeDeferredReferenceComparer.Instance &&
            _aliasBuckets != null && _aliasSlots != null && _aliasBuckets.Length == _aliasCapacity && _aliasSlots.Length == _aliasCapacity &&
            _aliasBucketsField.GetValue(_aliasIndex) == _aliasBuckets && _aliasSlotsField.GetValue(_aliasIndex) == _aliasSlots, "alias-index-storage"); }
        /// <summary>
        /// Adds every non-null list and every non-empty backing array of every ring job to the
        /// reference set. A failed Add means two streams share an object. Zero-length backings are
        /// skipped, so empty lists may share one array.
        /// </summary>
        void RequireNoAliases() {
            NativePublicationCost.Timer noAliases = NativePublicationCost.Measure(_slotTiming, 5);
            try {
            // The set is cleared before the scan, and the finally block clears it again, so no
            // references stay held afterwards.
            NativeSlotTiming.Phase(_slotTiming, 4); RequireTime(); RequireAliasIndexStorage(); _aliasIndex.Clear();
            try { RequireTime();
                for (int slot = 0; slot < _ring.Length; slot++) { RequireTime(); MeshJobData job = _ring[slot]; Need(job.indexBuffers != null && job.indexBuffers.Length == 16, "alias-directory");
                    for (int stream = 0; stream < Streams; stream++) { object list = ListAt(job, stream); if (list == null) continue;
                        int kind = Kind(stream); Need(list.GetType() == ListType(kind), "alias-list-type"); Need(_aliasIndex.Add(list), "shared-list");
                        Array backing = Backing(list, kind); Need(backing != null, "alias-list-backing"); if (backing.Length != 0) Need(_aliasIndex.Add(backing), "shared-backing"); } }
                // The count can never exceed the sized minimum, and the storage is re-checked to
                // confirm no resize happened during the scan.
                Need(_aliasIndex.Count <= checked(2 * unchecked(_ring.Length) * Streams), "alias-reference-bound"); RequireAliasIndexStorage(); RequireTime(); }
            finally { _aliasIndex.Clear(); } RequireTime(); noAliases.Complete();
            } finally { noAliases.Dispose(); }
        }
        /// <summary>
        /// Fault handling matches Prepare: any exception is recorded, faults the instance and is
        /// rethrown.
        /// </summary>
        internal void Enter() {
            try { Need(!_faulted, "faulted-source"); EnterCore(); } catch { NativeSlotTiming.ObservedFailure(_slotTiming, Stopwatch.GetTimestamp()); Fault(); throw; }
        }
        /// <summary>
        /// Does not call BeginScan, so it keeps the scan deadline set by the preceding Prepare.
        /// </summary>
        void EnterCore() {
            NativeSlotTiming.Boundary(_slotTiming, 5, 18, 4);
            Need(_bucket == _sessionBucket && _sessionBucket >= 0, "stable-source-bucket");
            // When water handling is present, an extra 96×16 bytes is charged before the context
            // checks.
            Need(!_entered, "storage"); RequireTime(); if (_water != null) _parent.Add(96L * 16L); RequireContext(); RequireCustody();
            RequireNoAliases(); Need(_colliderOutputs != null, "collider-output-custody");
            // Uploads must begin before RequireReadyOutputs, because that step admits pending
            // chunks to the collider outputs.
            _parent.Add(256L * 32L); _colliderOutputs.BeginUploads(_scanExpiry);
            // Only this path opens _window, which TryConsume requires.
            RequireReadyOutputs(); RequireTime(); _window = true; _entered = true; NativeSlotTiming.Phase(_slotTiming, 5);
        }
        /// <summary>
        /// Checks every slot between the upload index and the ready index. Each one must hold a
        /// chunk bound earlier by TryConsume, with the same voxel array and an unchanged chunk and
        /// job revision. The pair of indices is read under the mesher's lock.
        /// </summary>
        void RequireReadyOutputs() {
            int upload, ready; lock (_mesher.indicesUpdating) { upload = _mesher.meshJobMeshUploadIndex; ready = _mesher.meshJobMeshDataGenerationReadyIndex; }
            Need(upload >= 0 && upload < _ring.Length && ready >= 0 && ready < _ring.Length, "water-ready-range");
            // With a ring of 8, an upload index of 6 and a ready index of 1, the distance is (1 -
            // 6 + 8) % 8 = 3, so slots 7, 0 and 1 are checked.
            int distance = (ready - upload + _ring.Length) % _ring.Length;
            if (distance != 0) _parent.Add(checked(256L * 2L * distance));
            for (int d = 1; d <= distance; d++) { RequireTime(); int slot = (upload + d) % _ring.Length;
                MeshJobData job = _ring[slot]; Custody custody = _custody[slot];
                Need(custody != null && custody.Complete && custody.Chunk != null && job.chunk == custody.Chunk &&
                    job.chunk.voxels == custody.Voxels && custody.Voxels != null && custody.Voxels.Length == 4096 &&
                    (uint)_revision.GetValue(job.chunk) == custody.Revision && (uint)_jobRevision.GetValue(job) == custody.Revision,
                    "water-pending-job-binding");
                // Each bound chunk is admitted to the collider outputs, along with whether its job
                // is still waiting for upload.
                _colliderOutputs.AdmitReadyChunk(job.chunk, !job.uploaded);
                if (_water != null) for (int voxel = 0; voxel < 4096; voxel++) { if ((voxel & 255) == 0) RequireTime();
                        Need(custody.Voxels[voxel].GetWaterLevel() == 0, "water-pending-voxel"); }
            }
            // Both indices must be unchanged after the walk, or the slots checked may not be the
            // ones pending.
            Need(_mesher.meshJobMeshUploadIndex == upload && _mesher.meshJobMeshDataGenerationReadyIndex == ready, "water-ready-drift");
            _water?.Require();
        }
        /// <summary>
        /// Fault handling matches Prepare and Enter.
        /// </summary>
        internal void EnterGeneration(long boundaryExpiry) {
            try { Need(!_faulted, "faulted-source"); EnterGenerationCore(boundaryExpiry); }
            catch { NativeSlotTiming.ObservedFailure(_slotTiming, Stopwatch.GetTimestamp()); Fault(); throw; }
        }
        /// <summary>
        /// Checks the slots pending between the generation index and the last index, and confirms
        /// that the candidates still hold their voxel arrays. It also requires every pending slot
        /// to still fit its face bound and its retained rows.
        /// </summary>
        void EnterGenerationCore(long boundaryExpiry) {
            Need(_bucket == _sessionBucket && _sessionBucket >= 0, "stable-source-bucket");
            // BeginScan runs here with generation timing, so this path gets a fresh deadline,
            // unlike Enter.
            Need(!_entered, "storage"); BeginScan(boundaryExpiry, generation: true); NativeSlotTiming.Boundary(_slotTiming, 5, 18, 4); int upload = _mesher.meshJobMeshDataGenerationIndex, ready = _mesher.meshJobMeshLastIndex;
            Need(upload >= 0 && upload < _ring.Length && ready >= 0 && ready < _ring.Length, "storage"); int distance = (ready - upload + _ring.Length) % _ring.Length;
            // This charge covers the candidates plus 512 bytes per pending slot.
            _parent.Add(checked(256L * 32L + 256L * 2L * distance)); RequireContext(); RequireCustody(); RequireNoAliases();
            for (int i = 0; i < _count; i++) { RequireTime(); Candidate candidate = _candidates[i]; Need(candidate.Chunk != null && candidate.Chunk.voxels == candidate.Voxels && !candidate.Chunk.usesMicroVoxels, "generation-directory"); }
            for (int d = 1; d <= distance; d++) {
                RequireTime();
                int slot = (upload + d) % _ring.Length; Custody custody = _custody[slot]; MeshJobData job = _ring[slot];
                Need(custody != null && custody.Complete && custody.Bucket == _sessionBucket && custody.Chunk != null && job.chunk == custody.Chunk && job.chunk.voxels ==
                    custody.Voxels && (uint)_revision.GetValue(job.chunk) == custody.Revision && (uint)_jobRevision.GetValue(job) == custody.Revision,
                    "pending-job-binding"); Need(NativeWorkerCubeFaces.CountConservative(custody.Voxels) <= custody.FaceBound, "pending-job-face-bound");
                for (int voxel = 0; voxel < 4096; voxel++) { if ((voxel & 255) == 0) RequireTime();
                    Voxel value = custody.Voxels[voxel]; Need(value.GetWaterLevel() == 0 && (value.typeIndex <= 2 || RowFits(value.typeIndex)), "pending-job-profile"); } }
            // _entered is set without opening _window, so TryConsume returns false in generation
            // mode.
            RequireTime(); _window = false; _entered = true;
        }
        /// <summary>
        /// Does nothing unless Enter or EnterGeneration succeeded. The verification failure and the
        /// upload-completion failure are collected separately, so EndUploads still runs when
        /// verification fails.
        /// </summary>
        internal void Exit() {
            if (!_entered) return; NativeSlotTiming.Phase(_slotTiming, 6);
            Exception observed = null; Exception completionFailure = null;
            try { RequireTime(); RequireCustody();
                if (_water != null) {
                    Need(_render.GetValue(_environment) == _water.Callback && _firstRender.GetValue(_environment) == null,
                        "water-exit-callback");
                    _water.Require();
                }
            } catch (Exception error) { observed = error; }
            try { _colliderOutputs?.EndUploads(); } catch (Exception error) { completionFailure = error; }
            finally { _window = _entered = false; }
            if (observed != null || completionFailure != null) {
                NativeSlotTiming.ObservedFailure(_slotTiming, Stopwatch.GetTimestamp());
                // Sets the fault flag directly rather than through Fault, so no validation-window
                // abort happens here. Two failures are rethrown together as an AggregateException.
                _faulted = true; _prepared = -1; if (observed != null && completionFailure != null)
                    throw new AggregateException(observed, completionFailure);
                // A single failure is rethrown with its original stack trace.
                ExceptionDispatchInfo.Capture(observed ?? completionFailure).Throw();
            }
            NativeSlotTiming.Complete(_slotTiming);
        }
        /// <summary>
        /// For each created custody, the job must still hold the same directory, mivs list and
        /// values array, with mivs empty. Each stream must keep the same list, backing array and
        /// capacity, with its count within Limit.
        /// </summary>
        void RequireCustody() { for (int slot = 0; slot < _custody.Length; slot++) {
            if ((slot & 31) == 0) RequireTime(); Custody custody = _custody[slot];
            if (custody == null) continue; Need(custody.Complete, "storage"); MeshJobData job = _ring[slot];
            Need(job.indexBuffers == custody.Directory && job.mivs == custody.Models && job.mivs.values == custody.ModelValues &&
                job.mivs.count == 0, "storage");
            for (int stream = 0; stream < Streams; stream++) { Stream row = custody.Streams[stream];
                Need(ListAt(job, stream) == row.List && Backing(row.List, row.Kind) == row.Backing && Capacity(row.List, row.Kind) == row.Capacity &&
                    (row.List == null || ((ICollection)row.List).Count <= row.Limit), "storage"); } } }
        /// <summary>
        /// Returns false rather than throwing when any condition fails. On success it binds one
        /// chunk to the prepared slot, at most once per Prepare and only while the Enter window is
        /// open before the scan deadline.
        /// </summary>
        internal bool TryConsume(int slot, VoxelChunk chunk, uint revision) {
            if (_faulted || !_window || !_entered || _consumed || slot != _prepared || slot < 0 || _erosion.Count != 0 ||
                Stopwatch.GetTimestamp() >= _scanExpiry || _environment.world != _world || _environment.multiThreadGeneration ||
                !_environment.isServerMode || _environment.voxelDefinitions != _table || chunk.usesMicroVoxels) return false;
            // The chunk must be one of the candidates, with the same voxel array and the revision
            // passed in by the caller.
            bool candidate = false; for (int i = 0; i < _count; i++) if (_candidates[i].Chunk == chunk) { candidate = _candidates[i].Voxels ==
                chunk.voxels && _candidates[i].Revision == revision; break; } if (!candidate) return false;
            Custody custody = _custody[slot]; MeshJobData job = _ring[slot];
            // This repeats the RequireCustody storage checks for the one slot, but reports a
            // mismatch as false.
            if (job.indexBuffers != custody.Directory || job.mivs != custody.Models || job.mivs.values != custody.ModelValues ||
                job.mivs.count != 0) return false;
            for (int stream = 0; stream < Streams; stream++) { Stream row = custody.Streams[stream];
                if (ListAt(job, stream) != row.List || Capacity(row.List, row.Kind) != row.Capacity || (row.List != null && ((ICollection)row.List).Count > row.Limit)) return false; }
            // Every voxel must be free of water, and every type above 2 must still fit its
            // retained row.
            for (int voxel = 0; voxel < 4096; voxel++) { if (chunk.voxels[voxel].GetWaterLevel() != 0) return false; int type = chunk.voxels[voxel].typeIndex;
                if (type > 2 && !RowFits(type)) return false; }
            // The chunk's conservative face count must not exceed the bound the slot was grown
            // for.
            if (NativeWorkerCubeFaces.CountConservative(chunk.voxels) > custody.FaceBound) return false;
            // The binding stored here is what RequireReadyOutputs and EnterGenerationCore later
            // check for pending slots.
            custody.Chunk = chunk; custody.Voxels = chunk.voxels; custody.Revision = revision; _consumed = true; return true; }
        /// <summary>
        /// An index with no retained row fails, because DefinitionFits rejects a null definition.
        /// </summary>
        bool RowFits(int type) {
            if (type < 0 || type >= _rows.Length) return false;
            Row row = _rows[type]; VoxelDefinition definition = row.Definition;
            // Beyond fitting, the table entry, its side indices and both counterparts with their
            // side indices must be the same objects recorded during Prepare.
            return _table[type] == definition && DefinitionFits(definition) && definition.textureSideIndices == row.Side &&
                definition.biomeDirtCounterpart == row.Dirt && definition.biomeSurfaceCounterpart == row.Surface && CounterpartFits(row.Dirt) &&
                CounterpartFits(row.Surface) && (row.Dirt == null || row.Dirt.textureSideIndices == row.DirtSide) && (row.Surface == null || row.Surface.textureSideIndices == row.SurfaceSide);
        }
        /// <summary>
        /// Releases every held array and reference. The fault flag and the bucket fields are left
        /// as they are, and Prepare and Enter need the cleared fields, so the instance cannot be
        /// prepared again afterwards.
        /// </summary>
        internal void Clear() {
            _window = _entered = false; _prepared = -1; if (_candidates != null) Array.Clear(_candidates, 0, _candidates.Length);
            if (_rows != null) Array.Clear(_rows, 0, _rows.Length); if (_custody != null) Array.Clear(_custody, 0, _custody.Length);
            _candidates = null; _rows = null; _custody = null; _table = null; _ring = null; _aliasIndex?.Clear();
            _aliasIndex = null; _aliasBuckets = _aliasSlots = null; _aliasBucketsField = _aliasSlotsField = null; _slotTiming = null; _colliderOutputs = null; _water = null; _parent = null; _environment = null; _world = null; _mesher = null; _items = null; _erosion = null; _revision = _render = _firstRender = _colliderFlag = _navFlag = _erosionField = _erosionCount = _connected = _seeThrough = _jobRevision = null;
        }
    }
}
