/*
 * Puts one spare chunk into a VoxelPlay environment's chunk pool by calling its private
 * ReserveChunkMemory through reflection, and holds that chunk's objects until the environment is
 * disposed. Before the call, Begin or BeginAfterClockAdmission checks the pool's shape, reserves
 * storage and registers the instance with the world; ExecuteNative makes the call and Reconcile
 * captures the new child, and PrepareOne runs these in that order. Later stages re-check that the
 * pool and chunk graph are unchanged before taking custody objects.
 * JoinColumnWorkersBeforeNativeDispose and ObserveNativeDisposed must come before Release.
 * PrepareExistingCandidate instead adopts a chunk the pool has already handed out.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// Every lifecycle method requires the thread that constructed the instance, and each stage
    /// checks the boolean flags below so that stages run once and in order.
    /// </summary>
    internal sealed class NativeRootPoolPreload {
        /// <summary>
        /// Binding flags used for all reflective reads of VoxelPlay's instance fields, public or
        /// private, and for finding non-public methods.
        /// </summary>
        private const System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        private VoxelPlay.VoxelPlayEnvironment _environment;
        private VoxelPlay.WorldDefinition _world;
        /// <summary>
        /// _slot is the pool index the spare chunk occupies: chunksPoolLoadIndex at admission, or
        /// chunksPoolCurrentIndex on the adoption path. _thread is fixed at construction for the
        /// thread checks.
        /// </summary>
        private Transform _root; private Transform _worldRoot; private readonly int _thread; private readonly int _slot;
        /// <summary>
        /// _baseline lists the chunk root's children before the native call and lives only until
        /// Reconcile; _storage is the budget reservation, disposed by Release or by the unwind
        /// paths.
        /// </summary>
        private IDisposable _storage; private Transform[] _baseline;
        /// <summary>
        /// Set only for the native-call path and cleared by Reconcile; the adoption path passes
        /// null.
        /// </summary>
        private VoxelPlay.VoxelChunk[] _pool;
        /// <summary>
        /// Filled by Reconcile, or directly by PrepareExistingCandidate; later stages compare the
        /// live chunk graph against these references by identity.
        /// </summary>
        private VoxelPlay.VoxelChunk _chunk; private VoxelPlay.Voxel[] _voxels; private GameObject _child; private Mesh _visual, _collider;
        /// <summary>
        /// _entered is set just before the native call, _reconciled after Reconcile succeeds,
        /// _joined once the native environment reports disposal, and _adoptionInstalled once an
        /// adopted candidate is registered with the world.
        /// </summary>
        private bool _joined, _reconciled, _entered, _adoptionInstalled;
        private INativeRootKnownEmptyCompletionCustody _completion;
        private NativeRootColdHeightColumn _coldHeight;
        private INativeRootEmptyAttemptCustody _emptyAttempt;
        private ChunkCoord _heightCoordinate;
        private NativeRootReadyHeightOutcome _heightOutcome;
        /// <summary>
        /// Height stage, allowed once after a successful entry and reconcile. If the ready-column
        /// cache rejects the profile, it falls back to cold preparation, and `this` is passed so
        /// the cold column can register itself through RequireColdHeightAvailable or
        /// InstallColdHeight. If either path throws a non-profile exception, the outcome stays
        /// None.
        /// </summary>
        internal void TouchReadyHeight(ChunkCoord coordinate, NativeStorageBudget budget) {
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _entered && _reconciled && !_joined && _heightOutcome == NativeRootReadyHeightOutcome.None, "height stage lifetime");
            // The budget must still hold exactly this instance's reservation. The coordinate is
            // recorded before the attempt, so it is set even when the outcome ends as Unsupported.
            if (budget == null) throw new ArgumentNullException(nameof(budget)); budget.RequireExactReservation(_storage); _heightCoordinate = coordinate;
            try { _heightOutcome = NativeRootReadyHeightCacheHit.TouchReadyColumnAfterClockAdmission(_environment, coordinate, budget); }
            catch (NativeRootReadyHeightProfileException) {
                try { NativeRootColdHeightColumn.PrepareAfterClockAdmission(_environment, coordinate, budget, this); _heightOutcome = NativeRootReadyHeightOutcome.ColdPrepared; }
                catch (NativeRootColdHeightProfileException) { _heightOutcome = NativeRootReadyHeightOutcome.Unsupported; }
            }
        }
        /// <summary>
        /// Guards cold-height installation: same thread and environment, after entry and reconcile,
        /// before the native join, and only while no cold column is held.
        /// </summary>
        internal void RequireColdHeightAvailable(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _entered && _reconciled && !_joined && ReferenceEquals(environment, _environment) && _coldHeight == null, "cold height lifetime");
            if (budget == null) throw new ArgumentNullException(nameof(budget)); budget.RequireExactReservation(_storage);
        }
        /// <summary>
        /// The _coldHeight == null check in RequireColdHeightAvailable makes a second install fail.
        /// </summary>
        internal void InstallColdHeight(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, NativeRootColdHeightColumn child) { RequireColdHeightAvailable(environment, budget); _coldHeight = child; }
        /// <summary>
        /// Validates the state between the native call and the environment's fetch of the chunk.
        /// The load index is one past the slot, the current index is one before it, chunksUsed
        /// equals the slot, and fetchNew is still true. Every captured object (voxels, child, root,
        /// worldRoot, meshes) must also be the same instance.
        /// </summary>
        internal VoxelPlay.VoxelChunk RequirePreparedCreateCandidate(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _entered && _reconciled && !_joined && ReferenceEquals(environment, _environment) && ReferenceEquals(environment.world, _world), "creation candidate owner");
            budget.RequireExactReservation(_storage);
            VoxelPlay4RuntimeWorldOwnership.RequireGenerationOpen(_world);
            var pool = (VoxelPlay.VoxelChunk[])Get(environment, "chunksPool");
            Need(pool != null && _slot >= 0 && _slot < pool.Length && environment.chunksUsed == _slot && environment.chunksUsed < pool.Length && (int)Get(environment, "chunksPoolCurrentIndex") == _slot - 1 && (int)Get(environment, "chunksPoolLoadIndex") == _slot + 1 && (bool)Get(environment, "chunksPoolFetchNew") && ReferenceEquals(pool[_slot], _chunk) && _chunk != null && _chunk.poolIndex == _slot, "paid spare profile");
            Need(ReferenceEquals(_chunk.voxels, _voxels) && _voxels != null && _voxels.Length == 4096 && _child != null && ReferenceEquals(_chunk.gameObject, _child) && _root != null && Get(environment, "chunksRoot") == (object)_root && _worldRoot != null && ReferenceEquals(environment.worldRoot, _worldRoot) && _root.parent == _worldRoot && ReferenceEquals(_chunk.transform.parent, _root) && _chunk.mf != null && _chunk.mc != null && ReferenceEquals(_chunk.mf.gameObject, _child) && ReferenceEquals(_chunk.mc.gameObject, _child) && _visual != null && ReferenceEquals(_chunk.mf.sharedMesh, _visual) && _collider != null && Get(_chunk, "preparedColliderMesh") == (object)_collider, "paid spare graph changed before native entry");
            return _chunk;
        }
        /// <summary>
        /// Validates the state after the environment has handed the chunk out. The current index
        /// has advanced to the slot, chunksUsed is slot + 1, the load index is unchanged, and
        /// fetchNew is false. It does not check the budget or the entry flags.
        /// </summary>
        internal void RequireCandidatePaintEntry(VoxelPlay.VoxelChunk chunk) {
            var pool = (VoxelPlay.VoxelChunk[])Get(_environment, "chunksPool");
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && !_joined && ReferenceEquals(chunk, _chunk) && ReferenceEquals(pool[_slot], chunk) && chunk.poolIndex == _slot && (int)Get(_environment, "chunksPoolCurrentIndex") == _slot && _environment.chunksUsed == _slot + 1 && (int)Get(_environment, "chunksPoolLoadIndex") == _slot + 1 && !(bool)Get(_environment, "chunksPoolFetchNew"), "native candidate fetch result");
        }
        /// <summary>
        /// Only one empty attempt may be attached. The candidate must still be in the prepared,
        /// not-yet-fetched state when it is attached.
        /// </summary>
        internal void InstallEmptyAttempt(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, INativeRootEmptyAttemptCustody attempt) {
            Need(_emptyAttempt == null && attempt != null, "empty attempt already installed");
            RequirePreparedCreateCandidate(environment, budget);
            _emptyAttempt = attempt;
        }
        /// <summary>
        /// Used after the chunk has been fetched, for the attempt registered earlier. It requires
        /// an unpopulated, unmodified, non-cloud chunk centred on the coordinate, with no
        /// completion attached yet.
        /// </summary>
        internal VoxelPlay.VoxelChunk RequireExistingAttemptCandidate(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, ChunkCoord coordinate, INativeRootEmptyAttemptCustody attempt) {
            Need(attempt != null && ReferenceEquals(_emptyAttempt, attempt) && ReferenceEquals(environment, _environment) && ReferenceEquals(environment.world, _world), "same-parent completion attempt");
            if (budget == null) throw new ArgumentNullException(nameof(budget));
            budget.RequireExactReservation(_storage);
            VoxelPlay4RuntimeWorldOwnership.RequireGenerationOpen(_world);
            RequireCandidatePaintEntry(_chunk);
            // The chunk centre is coordinate * 16 + 8 on each axis; for example, coordinate (1,
            // -2, 0) must sit at (24, -24, 8).
            Need(_reconciled && _entered && _completion == null && !_chunk.isPopulated && !_chunk.modified && !_chunk.isCloud && ReferenceEquals(_chunk.voxels, _voxels) && _voxels != null && _voxels.Length == 4096 && _root != null && _worldRoot != null && ReferenceEquals(environment.worldRoot, _worldRoot) && _root.parent == _worldRoot && ReferenceEquals(_chunk.transform.parent, _root) && ReferenceEquals(_chunk.gameObject, _child) && _chunk.mf != null && ReferenceEquals(_chunk.mf.sharedMesh, _visual) && Get(_chunk, "preparedColliderMesh") == (object)_collider && _chunk.position.x == coordinate.X * 16d + 8d && _chunk.position.y == coordinate.Y * 16d + 8d && _chunk.position.z == coordinate.Z * 16d + 8d, "same paid candidate graph");
            return _chunk;
        }
        /// <summary>
        /// Because RequireExistingAttemptCandidate demands _completion == null, a completion can be
        /// attached only once.
        /// </summary>
        internal void AttachKnownEmptyCompletion(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, ChunkCoord coordinate, INativeRootEmptyAttemptCustody attempt, INativeRootKnownEmptyCompletionCustody completion) {
            Need(completion != null, "missing same-parent completion custody");
            RequireExistingAttemptCandidate(environment, budget, coordinate, attempt);
            _completion = completion;
        }
        /// <summary>
        /// GetField returns null for an unknown name, so a renamed VoxelPlay field surfaces here as
        /// a NullReferenceException. The (int) and (bool) casts at call sites unbox and throw if a
        /// field's type changes.
        /// </summary>
        private static object Get(object target, string name) { return target.GetType().GetField(name, Fields).GetValue(target); }
        /// <summary>
        /// Internal custody failures throw InvalidOperationException, which callers can tell apart
        /// from the NotSupportedException of RequireProfile.
        /// </summary>
        private static void Need(bool value, string message) { if (!value) throw new InvalidOperationException("Pool preload: " + message); }
        // Pre-mutation shape/policy mismatches are not internal custody failures.
        private static void RequireProfile(bool value, string message) { if (!value) throw new NotSupportedException("UnsupportedGenerationAdmission: pool preload profile: " + message); }
        /// <summary>
        /// The same profile check is reported as unsupported during admission but as internal drift
        /// after admission; ExecuteNative passes false.
        /// </summary>
        private static void ProfileCheck(bool admission, bool value, string message) { if (admission) RequireProfile(value, message); else Need(value, "profile drift: " + message); }
        /// <summary>
        /// Captures world and worldRoot from the environment at construction; later identity checks
        /// compare against these.
        /// </summary>
        private NativeRootPoolPreload(VoxelPlay.VoxelPlayEnvironment environment, Transform root, VoxelPlay.VoxelChunk[] pool, int slot, IDisposable storage) { _environment=environment;_world=environment.world;_root=root;_worldRoot=environment.worldRoot;_pool=pool;_slot=slot;_storage=storage;_thread=System.Threading.Thread.CurrentThread.ManagedThreadId; }
        /// <summary>
        /// Estimates instance size: a 16-byte base plus each declared field rounded up to 8 bytes.
        /// References count 8, bools 1, and other value types use their marshalled size. For
        /// example, one int and one reference give 16 + 8 + 8 = 32.
        /// </summary>
        private static long FieldEnvelope(Type type, int limit) {
            var fields = type.GetFields(Fields|System.Reflection.BindingFlags.DeclaredOnly);
            // Having more declared fields than the limit is rejected as unsupported before any
            // sizes are summed.
            RequireProfile(fields.Length <= limit, "field count drift");
            long total = 16L;
            foreach (var field in fields) {
                Type t = field.FieldType; int size;
                if (!t.IsValueType) size = 8;
                else if (t.IsEnum) size = System.Runtime.InteropServices.Marshal.SizeOf(Enum.GetUnderlyingType(t));
                else if (t.IsPrimitive) size = t == typeof(bool) ? 1 : System.Runtime.InteropServices.Marshal.SizeOf(t);
                else size = System.Runtime.InteropServices.Marshal.SizeOf(t);
                RequireProfile(size <= 256, "inline field shape drift");
                // (size + 7) & ~7 rounds up to a multiple of 8; for example, a bool's 1 becomes 8
                // and a 12-byte struct becomes 16. The checked addition throws on overflow instead
                // of wrapping.
                total = checked(total + ((long)size + 7 & ~7L));
            }
            return total;
        }
        /// <summary>
        /// The reservation grows by 8 bytes per existing child of the chunk root and by 4096 voxels
        /// of the Voxel struct size. For example, with 10 children and a 16-byte Voxel, the total
        /// is 8232 + 80 + 40 + 65536 = 73888.
        /// </summary>
        internal static long Quote(VoxelPlay.VoxelPlayEnvironment environment) { Need(environment != null, "missing environment"); var root=(Transform)Get(environment,"chunksRoot"); Need(root != null, "missing chunks root"); return checked(8232L + 8L * root.childCount + 40L + 4096L * global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay.Voxel>());
        }
        /// <summary>
        /// Outputs the chunk root, pool array and load index, and checks that the pool is poised to
        /// create a fresh chunk: the slot is empty, the current index is just below it and
        /// chunksUsed equals it. It also requires a desktop, non-server, collider-enabled setup and
        /// a bare ChunkGEO prefab.
        /// </summary>
        private static void Profile(VoxelPlay.VoxelPlayEnvironment environment, out Transform root, out VoxelPlay.VoxelChunk[] pool, out int slot, bool admission) {
            ProfileCheck(admission, environment != null && environment.world != null, "missing world");
            root=(Transform)Get(environment,"chunksRoot"); pool=(VoxelPlay.VoxelChunk[])Get(environment,"chunksPool"); slot=(int)Get(environment,"chunksPoolLoadIndex");
            ProfileCheck(admission, root != null && environment.worldRoot != null && root.parent == environment.worldRoot, "root identity");
            ProfileCheck(admission, pool != null && pool.Length == environment.maxChunks && slot >= 0 && slot < pool.Length && (object)pool[slot] == null, "pool capacity");
            ProfileCheck(admission, (int)Get(environment,"chunksPoolCurrentIndex")==slot-1 && (bool)Get(environment,"chunksPoolFetchNew") && environment.chunksUsed==slot, "spare/reuse profile");
            ProfileCheck(admission, !(bool)Get(environment,"isMobilePlatform") && !environment.isServerMode && environment.enableColliders, "platform/collider profile");
            var source=(GameObject)Get(environment,"chunkPlaceholderPrefab"); ProfileCheck(admission, source != null && source.transform.childCount == 0, "prefab children");
            ProfileCheck(admission, ReferenceEquals(source, Resources.Load<GameObject>("VoxelPlay/Prefabs/ChunkGEO")), "authored prefab identity");
            // GetMaterialCount is found reflectively and its signature is checked before Invoke,
            // so a changed signature fails as a profile mismatch rather than an invoke error.
            var materialCount=typeof(Renderer).GetMethod("GetMaterialCount", Fields); ProfileCheck(admission, materialCount != null && materialCount.ReturnType == typeof(int) && materialCount.GetParameters().Length == 0, "renderer material count signature");
            ProfileCheck(admission, (int)materialCount.Invoke(source.GetComponent<MeshRenderer>(), null) == 0, "prefab material payload");
            // Each allowed component type has its own bit. A missing component (type null), an
            // unknown type or a repeat fails; for example, a second Transform finds bit 1 already
            // set. With exactly five components, this means one of each.
            var components=source.GetComponents<Component>(); ProfileCheck(admission, components.Length == 5, "prefab component count"); int set=0; foreach(var component in components){ var type=component==null?null:component.GetType(); int bit=type==typeof(Transform)?1:type==typeof(MeshFilter)?2:type==typeof(MeshRenderer)?4:type==typeof(MeshCollider)?8:type==typeof(VoxelPlay.VoxelChunk)?16:0; ProfileCheck(admission, bit != 0 && (set&bit)==0, "prefab component type"); set |= bit; }
            // Every declared reference-type field on the prefab's chunk must be null, so the
            // created instance carries no shared managed payload.
            var prefabChunk=source.GetComponent<VoxelPlay.VoxelChunk>(); foreach(var field in typeof(VoxelPlay.VoxelChunk).GetFields(Fields|System.Reflection.BindingFlags.DeclaredOnly)) if(!field.FieldType.IsValueType) ProfileCheck(admission, field.GetValue(prefabChunk)==null, "prefab managed reference payload");
            ProfileCheck(admission, source.GetComponent<MeshFilter>().sharedMesh == null && source.GetComponent<MeshCollider>().sharedMesh == null && Get(prefabChunk,"preparedColliderMesh")==null && prefabChunk.voxels==null, "prefab initial graph");
        }
        /// <summary>
        /// Reconcile runs in finally, so even a failed native call records any child it created,
        /// and Release can later destroy that child's meshes.
        /// </summary>
        internal static void PrepareOne(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, NativeDeadline deadline) {
            var preload = Begin(environment, budget, deadline);
            try { preload.ExecuteNative(); }
            finally { preload.Reconcile(); }
        }
        internal void ExecuteNative() {
            // Entry is allowed once and only before Reconcile.
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && !_reconciled && !_entered, "entry lifetime");
            var method = typeof(VoxelPlay.VoxelPlayEnvironment).GetMethod("ReserveChunkMemory", Fields); Need(method != null && method.ReturnType == typeof(void) && method.GetParameters().Length == 0, "native entry signature");
            // Re-runs the profile as drift checks and requires the same root, pool array, slot,
            // world and worldRoot captured at admission.
            Profile(_environment,out var root,out var pool,out var slot,false); Need(_worldRoot != null && ReferenceEquals(_environment.worldRoot,_worldRoot) && ReferenceEquals(root,_root) && pool==_pool && slot==_slot && ReferenceEquals(_environment.world,_world), "preentry identity");
            // _entered is set before the call, so a native exception still counts as entered. An
            // invocation wrapper is unwrapped and the inner exception rethrown with its original
            // stack trace.
            _entered=true; try { method.Invoke(_environment, null); } catch(System.Reflection.TargetInvocationException e) when(e.InnerException != null){ System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            // The call must have appended exactly one child after the baseline. That child holds a
            // 4096-voxel, unpopulated chunk of exactly VoxelChunk type at pool[slot], with both
            // meshes present. Only the load index advanced (to slot + 1); the current index,
            // chunksUsed and fetchNew are unchanged.
            var chunk = pool[slot]; Need(chunk != null && chunk.GetType()==typeof(VoxelPlay.VoxelChunk) && chunk.poolIndex==slot && chunk.voxels!=null && chunk.voxels.Length==4096 && !chunk.isPopulated && root.childCount==_baseline.Length+1 && ReferenceEquals(root.GetChild(_baseline.Length).gameObject,chunk.gameObject) && chunk.mf != null && chunk.mf.sharedMesh != null && Get(chunk,"preparedColliderMesh") is Mesh && (int)Get(_environment,"chunksPoolLoadIndex")==slot+1 && (int)Get(_environment,"chunksPoolCurrentIndex")==slot-1 && _environment.chunksUsed==slot && (bool)Get(_environment,"chunksPoolFetchNew"), "native successful postconditions");
        }
        internal static NativeRootPoolPreload Begin(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, NativeDeadline deadline) {
            // The budget may cap at most 64 MiB and at most 64 reservations, and the deadline must
            // not have passed; the clock is checked only here.
            Need(budget != null && deadline != null && budget.MaximumBytes <= 67108864L && !(budget.MaximumReservations > 64), "original envelope");
            Need(deadline.Remaining > TimeSpan.Zero, "deadline expired");
            return BeginAfterClockAdmission(environment, budget);
        }
        internal static NativeRootPoolPreload BeginAfterClockAdmission(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            Need(budget != null && budget.MaximumBytes <= 67108864L && !(budget.MaximumReservations > 64), "original envelope");
            // The world must accept a pool preload before any storage is reserved.
            VoxelPlay4RuntimeWorldOwnership.RequirePoolPreloadAvailable(environment.world);
            // Storage is reserved at the Quote price before any profile check; the catch below
            // disposes it on every failure.
            var storage=budget.ReserveAuthorityProof(Quote(environment)); NativeRootPoolPreload preload=null;
            try {
                // Admissibility deliberately precedes the retained-field layout test:
                // otherwise a valid world receiving tiny budgets would surface as an
                // internal custody error before the ordinary quote rejection branch.
                RequireProfile(typeof(NativeRootPoolPreload).GetFields(Fields).Length <= 24 && typeof(VoxelPlay.VoxelChunk).GetFields(Fields).Length <= 192 && global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay.Voxel>() <= 128 && global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay.Voxel>() > 0 && FieldEnvelope(typeof(NativeRootPoolPreload),24) <= 256L && FieldEnvelope(typeof(VoxelPlay.VoxelChunk),192) <= 4096L, "paid field/layout envelope");
                // An exact type match is required, so a subclass of the environment is rejected as
                // unsupported.
                RequireProfile(environment.GetType()==typeof(VoxelPlay.VoxelPlayEnvironment), "native environment type");
                var method = typeof(VoxelPlay.VoxelPlayEnvironment).GetMethod("ReserveChunkMemory", Fields); RequireProfile(method != null && method.ReturnType == typeof(void) && method.GetParameters().Length == 0, "native entry signature");
                Profile(environment,out var root,out var pool,out int slot,true);
                preload=new NativeRootPoolPreload(environment,root,pool,slot,storage);
                // Records the root's current children in order, so that Reconcile can confirm they
                // remained in place as a prefix.
                preload._baseline=new Transform[root.childCount]; for(int i=0;i<preload._baseline.Length;i++)preload._baseline[i]=root.GetChild(i);
                // Registration with the world is the last step, so any earlier failure leaves the
                // world without a reference to this instance.
                VoxelPlay4RuntimeWorldOwnership.InstallPoolPreload(environment.world,preload); return preload;
            } catch { if(preload != null){preload._baseline=null;preload._pool=null;preload._storage=null;} storage.Dispose(); throw; }
        }
        /// <summary>
        /// Any mismatch throws and leaves _reconciled false, which blocks every later stage and
        /// Release.
        /// </summary>
        internal void Reconcile() { Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && !_reconciled, "reconciliation lifetime");
            // Encode the original creation state: exactly the admitted child, at the
            // original frontier.
            Need(_root != null && _root.childCount >= _baseline.Length && _root.childCount <= _baseline.Length + 1, "creation prefix inventory"); for(int i=0;i<_baseline.Length;i++) Need(ReferenceEquals(_root.GetChild(i),_baseline[i]), "baseline changed");
            // Exactly one extra child means the native call created the chunk, and its chunk,
            // voxels and meshes are captured. With no extra child, the captured fields stay null.
            if(_root.childCount == _baseline.Length+1){ _child=_root.GetChild(_baseline.Length).gameObject;_chunk=_child.GetComponent<VoxelPlay.VoxelChunk>();Need(_chunk != null, "new child lost chunk");_voxels=_chunk.voxels;var mf=_child.GetComponent<MeshFilter>();_visual=mf==null?null:mf.sharedMesh;_collider=(Mesh)Get(_chunk,"preparedColliderMesh"); }
            // The pool slot must be either still empty or holding the captured chunk. The baseline
            // and pool references are then released.
            Need((object)_pool[_slot]==null || ReferenceEquals(_pool[_slot],_chunk), "published slot changed"); _baseline=null;_pool=null; _reconciled=true;
        }
        /// <summary>
        /// Priced like Quote but without the per-child and 40-byte terms, since adoption captures
        /// no baseline.
        /// </summary>
        internal static long QuoteAdoptExistingCandidate() { return checked(8232L + 4096L * global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay.Voxel>()); }
        /// <summary>
        /// Adoption path: takes the chunk the pool has already handed out at
        /// chunksPoolCurrentIndex, rather than creating one. The instance is built already
        /// reconciled with its completion attached but not entered, so the height and attempt
        /// stages, which require _entered, reject it.
        /// </summary>
        internal static NativeRootPoolPreload PrepareExistingCandidate(VoxelPlay.VoxelPlayEnvironment environment, NativeStorageBudget budget, ChunkCoord coordinate, INativeRootKnownEmptyCompletionCustody completion) {
            Need(completion != null, "missing completion custody");
            VoxelPlay4RuntimeWorldOwnership.RequirePoolPreloadAvailable(environment.world);
            var storage=budget.ReserveAuthorityProof(QuoteAdoptExistingCandidate()); NativeRootPoolPreload preload=null;
            try {
                budget.RequireExactReservation(storage);
                Need(FieldEnvelope(typeof(NativeRootPoolPreload),24) <= 256L, "adoption control layout");
                var root=(Transform)Get(environment,"chunksRoot"); var pool=(VoxelPlay.VoxelChunk[])Get(environment,"chunksPool"); int slot=(int)Get(environment,"chunksPoolCurrentIndex");
                // The handed-out state: the slot is below the load index, fetchNew is false and
                // chunksUsed is slot + 1.
                Need(root != null && root.parent == environment.worldRoot && pool != null && slot >= 0 && slot < pool.Length && slot < (int)Get(environment,"chunksPoolLoadIndex") && !(bool)Get(environment,"chunksPoolFetchNew") && environment.chunksUsed == slot + 1, "existing unused candidate profile");
                var chunk=pool[slot];
                Need(chunk != null && chunk.poolIndex == slot && !chunk.isPopulated && !chunk.modified && !chunk.isCloud && chunk.voxels != null && chunk.voxels.Length == 4096 && chunk.position.x == coordinate.X * 16d + 8d && chunk.position.y == coordinate.Y * 16d + 8d && chunk.position.z == coordinate.Z * 16d + 8d && chunk.mf != null && chunk.mf.sharedMesh != null && Get(chunk,"preparedColliderMesh") is Mesh, "existing candidate graph");
                preload=new NativeRootPoolPreload(environment,root,null,slot,storage){_chunk=chunk,_voxels=chunk.voxels,_child=chunk.gameObject,_visual=chunk.mf.sharedMesh,_collider=(Mesh)Get(chunk,"preparedColliderMesh"),_reconciled=true,_completion=completion};
                return preload;
            } catch { if(preload != null) preload.DropUninstalledCandidate(); else storage.Dispose(); throw; }
        }
        /// <summary>
        /// Registers an adopted candidate with the world once. After this, DropUninstalledCandidate
        /// refuses to unwind it.
        /// </summary>
        internal void InstallExistingCandidate() {
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _completion != null && _reconciled && !_joined && !_adoptionInstalled && ReferenceEquals(_environment.world, _world), "adoption install lifetime");
            VoxelPlay4RuntimeWorldOwnership.InstallPoolPreload(_world, this);
            _adoptionInstalled = true;
        }
        /// <summary>
        /// Unwinds an adopted candidate that was never registered: it drops every reference and
        /// disposes the reservation. A repeated call finds _storage null and disposes nothing.
        /// </summary>
        internal void DropUninstalledCandidate() {
            Need(!_adoptionInstalled && _thread == System.Threading.Thread.CurrentThread.ManagedThreadId, "installed adoption cannot unwind before native join");
            _chunk=null;_voxels=null;_child=null;_visual=null;_collider=null;_root=null;_worldRoot=null;_pool=null;_baseline=null;_completion=null;_environment=null;_world=null;_storage?.Dispose();_storage=null;
        }
        internal void ObserveNativeDisposed(VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world) {
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && ReferenceEquals(environment, _environment) && ReferenceEquals(world, _world), "foreign native join");
            // _joined is set before forwarding, so stages that require !_joined reject further use
            // even if a forwarded call throws.
            _joined = true;
            _completion?.ObserveNativeDisposed(environment, world);
            _coldHeight?.ObserveNativeDisposed(environment, world);
            _emptyAttempt?.ObserveNativeDisposed(environment, world);
        }
        // Joining the column workers before native Dispose acknowledges that ordering
        // without sharing or re-reserving any storage.
        internal void JoinColumnWorkersBeforeNativeDispose(VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.WorldDefinition world) {
            // Requires the same thread, environment and world captured at construction.
            Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && ReferenceEquals(environment, _environment) && ReferenceEquals(world, _world), "foreign pre-dispose join");
            _coldHeight?.JoinBeforeNativeDispose(environment, world);
            _emptyAttempt?.JoinBeforeNativeDispose(environment, world);
        }
        /// <summary>
        /// Requires both the native join and reconciliation. Child custodies are released before
        /// the meshes are destroyed.
        /// </summary>
        internal void Release() { Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _joined && _reconciled, "native join/reconciliation still pending");
            // Each custody is nulled only after its own Release returns.
            if(_emptyAttempt!=null){_emptyAttempt.Release();_emptyAttempt=null;}
            if(_coldHeight!=null){_coldHeight.Release();_coldHeight=null;}
            if(_completion!=null){_completion.Release();_completion=null;}
        // DestroyImmediate frees the visual and collider meshes captured from the chunk. The child
        // GameObject reference is dropped, not destroyed, and the storage reservation is disposed
        // last among owned resources.
        if(_visual!=null)UnityEngine.Object.DestroyImmediate(_visual);if(_collider!=null)UnityEngine.Object.DestroyImmediate(_collider);_visual=_collider=null;_child=null;_chunk=null;_voxels=null;_root=null;_worldRoot=null;_storage?.Dispose();_storage=null;_environment=null;_world=null;
        }
    }
}
