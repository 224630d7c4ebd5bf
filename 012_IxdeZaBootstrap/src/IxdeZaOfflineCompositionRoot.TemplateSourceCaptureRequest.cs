/*
 * Checks, on a Unity editor main thread, that a template-source capture request may run passive
 * ROOT validation. It also pins the exact private state of a Voxel Play environment so it can be
 * read while nothing changes it. `PreparePassiveValidation` hands out a single
 * `PreparedPassiveValidation`, and `ClosePassiveValidation` releases it along with the writer-cut
 * profile and the seed borrow. `SourceWriterCutProfile` reads native environment fields by
 * reflection, checks their types and values, and records the backing arrays. It then holds the
 * environment's action lock and a prepared mesher scope, and re-checks that nothing has changed.
 * Each failure type carries the object that still owns cleanup, so a partly built owner can still
 * be disposed by whoever catches it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private sealed partial class TemplateSourceCaptureRequest
        {
            internal IDisposable PreparePassiveValidation()
            {
                // Thread ownership is checked before any request state is touched.
                _root.RequireTemplateSourceThread();
                // Only one prepared validation may be owned at a time, so a second call fails
                // until `ClosePassiveValidation` clears the slot.
                if (_preparedValidation != null) throw new InvalidOperationException("Prepared ROOT validation is already owned.");
                PreparedPassiveValidation prepared = new PreparedPassiveValidation(this);
                // The slot is filled before `Initialize` runs, so a failed initialization still
                // leaves the request pointing at the object that needs cleanup.
                _preparedValidation = prepared;
                try
                {
                    prepared.Initialize();
                    return prepared;
                }
                catch (Exception preparedError)
                {
                    try
                    {
                        // If disposing the half-built validation succeeds, the slot is cleared and
                        // the original initialization error is rethrown unchanged.
                        prepared.Dispose();
                        _preparedValidation = null;
                    }
                    catch
                    {
                        // If disposal itself fails, the slot keeps the object, and the thrown
                        // failure carries both the original error and that same owner for later
                        // cleanup.
                        throw new PassivePreparationFailure(preparedError, prepared);
                    }
                    throw;
                }
            }

            internal void ClosePassiveValidation()
            {
                // The writer-cut profile is closed before the prepared validation is disposed. If
                // that dispose throws, the slot stays set and the seed borrow is not dropped.
                CloseSourceWriterCutProfile();
                if (_preparedValidation != null)
                {
                    _preparedValidation.Dispose();
                    _preparedValidation = null;
                }
                // With no retirement handle, no seed borrow is dropped.
                Retirement?.DropRequestSeedBorrow();
            }

            internal void RequireGroupRevisions()
            {
                // Nothing is checked when `Retirement` is null.
                Retirement?.ValidateGroupRevisions(_revisions);
            }

            /// <summary>
            /// Raised when a writer-cut failure and its cleanup both fail; both errors are kept as
            /// an `AggregateException` inner exception.
            /// </summary>
            private sealed class SourceWriterCutFailure : InvalidOperationException
            {
                /// <summary>
                /// The object still owning cleanup after both errors, left for the catcher to
                /// dispose.
                /// </summary>
                internal readonly IDisposable CleanupOwner;
                internal SourceWriterCutFailure(Exception error, Exception cleanup, IDisposable owner)
                    : base("SOURCE writer-cut retains exact cleanup ownership.",
                        new AggregateException(error, cleanup))
                    => CleanupOwner = owner;
            }

            /// <summary>
            /// Pins the environment's private action list, path-request pool and three path maps by
            /// reflection. `Initialize` qualifies them; `TryEnter` and `Exit` hold and release the
            /// action lock and mesher scope; `Dispose` releases every owner.
            /// </summary>
            internal sealed class SourceWriterCutProfile : IDisposable
            {
                /// <summary>
                /// Instance fields of any visibility, so private runtime and library fields can be
                /// read.
                /// </summary>
                private const BindingFlags Fields =
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                private IxdeZaOfflineCompositionRoot _root;
                private TemplateSourceCaptureRequest _request;
                private VoxelPlayEnvironment _environment;
                private WorldDefinition _world;
                private Thread _nativeThread;
                /// <summary>
                /// References read once in `Initialize` and later compared by identity, so replaced
                /// objects or backing arrays are detected.
                /// </summary>
                private object _actionGate, _actions, _actionItems, _actionSync, _pool, _poolItems, _poolSync;
                private int _flags, _lifetime, _actionVersion;
                private FieldInfo[] _tokens;
                private int _tokenCount;
                private FieldInfo[] _env;
                private FieldInfo[] _actionFields, _poolFields;
                /// <summary>
                /// Two layouts: one shared by maps 0 and 2, one for map 1.
                /// </summary>
                private MapLayout[] _layouts;
                private MapPin[] _maps;
                private NativeRootMesherReadScope _mesher;
                private NativeRootMesherReadScope _qualifiedMesher;
                private NativeStorageBudget _budget;
                private IDisposable _metadata, _qualification;
                private IDisposable _qualifiedMetadata, _qualifiedQualification;
                private IDisposable _earlyMesherCleanup;
                /// <summary>
                /// `Stopwatch` timestamp deadline, taken from the retirement's transfer-model end.
                /// `Expiry` compares against it.
                /// </summary>
                private long _finalEnd;
                /// <summary>
                /// Volatile, so it can be read from threads other than the owner.
                /// </summary>
                private volatile bool _entered;
                private bool _actionHeld, _closed, _disposing;
                /// <summary>
                /// Indices into `_env`; each must match the position of its name in the `names`
                /// array in `Initialize`.
                /// </summary>
                private const int Main = 0, Gate = 1, Actions = 2, See = 3, Connected = 4,
                    Running = 5, Pending = 6, Queue = 7, Completed = 8, Signal = 9,
                    Context = 10, Workers = 11, InfoA = 12, InfoB = 13, Pool = 14,
                    Occupancy = 15, Obstacles = 16, Versions = 17, HasObstacles = 18;
                /// <summary>
                /// `OwnerThread` fails on any call from a different thread.
                /// </summary>
                private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
                /// <summary>
                /// `CheckCaller` rejects use in any frame other than the one that built the
                /// profile.
                /// </summary>
                private readonly int _frame = Time.frameCount;
                internal SourceWriterCutProfile(
                    TemplateSourceCaptureRequest request, IDisposable metadata)
                {
                    _request = request; _root = request._root; _environment = _root.environment;
                    _world = _environment.world; _budget = request.Budget;
                    // Both pairs start equal; `TryEnter` fails if either owner is later replaced.
                    _metadata = metadata; _qualifiedMetadata = metadata;
                    // A later change in the root's lifetime counter makes `CheckCaller` fail.
                    _lifetime = _root._templateSourceLifetime;
                }
                private static void Need(bool value, string reason)
                {
                    // Every rule failure becomes an `InvalidOperationException` with a shared
                    // prefix.
                    if (!value) throw new InvalidOperationException("SOURCE writer-cut: " + reason);
                }
                private void OwnerThread() { Need(Thread.CurrentThread.ManagedThreadId == _ownerThread, "owner thread changed"); }
                /// <summary>
                /// Called inside long scans so a slow check stops with a `TimeoutException` instead
                /// of running past the deadline.
                /// </summary>
                private void Expiry() { if (Stopwatch.GetTimestamp() >= _finalEnd) throw new TimeoutException("SOURCE writer-cut FINAL minimum expiry"); }
                private static object Read(FieldInfo field, object owner) { return field.GetValue(owner); }
                private object Native(int index) { return Read(_env[index], _environment); }
                private FieldInfo Token(Type type, string name)
                {
                    FieldInfo field = type.GetField(name, Fields);
                    // Only a runtime-provided field declared directly on `type` is accepted, and
                    // its name may be no longer than `StructureClearanceMaxRise`.
                    Need(field != null && field.DeclaringType == type && field.GetType().FullName == "System.Reflection.RuntimeFieldInfo" && field.Name.Length <= StructureClearanceMaxRise, "unqualified direct native/runtime field " + name);
                    // Repeat lookups return the cached descriptor without using a slot, so a
                    // shared layout counts only once.
                    for (int i = 0; i < _tokenCount; i++) if (_tokens[i].DeclaringType == type && _tokens[i].Name == name) return _tokens[i];
                    // At most 40 distinct descriptors can be cached; the 41st fails.
                    Need(_tokenCount < 40, "descriptor count exceeds separately paid40-token profile"); _tokens[_tokenCount++] = field; return field;
                }

                internal void Initialize()
                {
                    OwnerThread();
                    // The metadata payment must match its reservation exactly before more budget
                    // is reserved.
                    _budget.RequireExactReservation(_metadata);
                    _qualification = _budget.ReserveAuthorityProof(16384);
                    // Snapshot so `TryEnter` can detect a swapped qualification owner.
                    _qualifiedQualification = _qualification;
                    // Fails on anything other than one exact 64-bit Linux editor, engine version
                    // and core-library module id.
                    Need(IntPtr.Size == 8 && Application.platform == RuntimePlatform.LinuxEditor &&
                        Application.unityVersion == "6000.6.4f1" && typeof(object).Assembly.ManifestModule.ModuleVersionId == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"), "runtime profile is unsupported");
                    // 19 environment slots match the 19 names; the list and the stack each expose
                    // 4 header fields.
                    _tokens = new FieldInfo[40]; _env = new FieldInfo[19];
                    _actionFields = new FieldInfo[4]; _poolFields = new FieldInfo[4];
                    _layouts = new MapLayout[2]; _maps = new MapPin[3];
                    string[] names = { "mainThread", "lockObject", "actions", "seeThrough", "usesConnectedVoxels", "pathfindingRunning", "pathfindingPendingCounter", "pathfindingPending", "pathfindingCompleted", "pathfindingSignal", "pathfindingContext", "pathfindingWorkers", "pathVoxelInfoA", "pathVoxelInfoB", "pathfindingRequestPool", "pathfindingOccupancy", "pathfindingObstacles", "pathfindingObstacleVersions", "pathfindingHasObstacles" };
                    for (int i = 0; i < names.Length; i++) _env[i] = Token(typeof(VoxelPlayEnvironment), names[i]);
                    // The native main thread is captured before `CheckCaller`, which requires it
                    // to be the current thread.
                    _nativeThread = Native(Main) as Thread; _finalEnd = _request.Retirement.TransferModels.End;
                    CheckCaller(); Expiry();
                    Need(_env[Main].FieldType == typeof(Thread) && _env[Gate].FieldType == typeof(object) &&
                        _env[Actions].FieldType == typeof(List<Action>) && _env[Pool].FieldType == typeof(Stack<VoxelPathRequest>), "native main-thread/actions/pool types changed");
                    int[] flags = { See, Connected, Running, HasObstacles };
                    foreach (int i in flags) Need(_env[i].FieldType == typeof(bool), "native flag type changed");
                    Need(_env[Pending].FieldType == typeof(int) && _env[Workers].FieldType == typeof(Thread[]), "native PF scalar/worker type changed");
                    _actionGate = Native(Gate); _actions = Native(Actions); _pool = Native(Pool);
                    // Beyond the declared field types, the live objects must be exactly these
                    // concrete types, not subclasses.
                    Need(_actionGate != null && _actionGate.GetType() == typeof(object) && _actions != null && _actions.GetType() == typeof(List<Action>) && _pool != null && _pool.GetType() == typeof(Stack<VoxelPathRequest>), "native actions/pool concrete profile changed");
                    string[] a = { "_items", "_size", "_version", "_syncRoot" }; string[] q = { "_array", "_size", "_version", "_syncRoot" };
                    for (int i = 0; i < 4; i++) { _actionFields[i] = Token(_actions.GetType(), a[i]); _poolFields[i] = Token(_pool.GetType(), q[i]); }
                    Need(_actionFields[0].FieldType == typeof(Action[]) && _actionFields[1].FieldType == typeof(int) &&
                        _actionFields[2].FieldType == typeof(int) && _actionFields[3].FieldType == typeof(object) && _poolFields[0].FieldType == typeof(VoxelPathRequest[]) &&
                        _poolFields[1].FieldType == typeof(int) && _poolFields[2].FieldType == typeof(int) && _poolFields[3].FieldType == typeof(object), "native action/pool header fields changed");
                    // The action list's backing array, version and sync root are snapshotted so
                    // `RequireNativeProfile` can detect growth or replacement.
                    _actionItems = Read(_actionFields[0], _actions); _actionVersion = (int)Read(_actionFields[2], _actions); _actionSync = Read(_actionFields[3], _actions);
                    _poolItems = Read(_poolFields[0], _pool); _poolSync = Read(_poolFields[3], _pool);
                    // Producer flags are recorded here and must stay equal on every later check.
                    _flags = NativeCurrentChunkLayout.Flags(_environment);
                    for (int i = 0; i < 3; i++) CaptureMap(i);
                    // The first full check runs before the mesher is prepared, so a busy
                    // environment is rejected before mesher resources are taken.
                    RequireNativeProfile();
                    try
                    {
                        string reason;
                        if (!NativeRootMesherReadScope.TryPrepare(_environment, _budget, out _mesher, out reason)) throw new InvalidOperationException(reason);
                    }
                    catch (NativeRootMesherReadScope.CaptureCleanupFailure meshFailure)
                    {
                        // On a mesher capture failure, its cleanup owner is kept in `_mesher` or
                        // `_earlyMesherCleanup` so `Dispose` can still release it, then the error
                        // is rethrown.
                        NativeRootMesherReadScope mesher = meshFailure.CleanupOwner as NativeRootMesherReadScope;
                        if (mesher != null) _mesher = mesher; else _earlyMesherCleanup = meshFailure.CleanupOwner;
                        throw;
                    }
                    // Recorded only after successful preparation; `TryEnter` and `RequireCurrent`
                    // require `_mesher` to still be this object.
                    _qualifiedMesher = _mesher;
                    // Expected count: 19 environment + 4 list + 4 stack + 2 layouts × (3 map + 3
                    // table) = 39. If both layouts had the same map type, deduplication would give
                    // 33 and this check would fail.
                    Need(_tokenCount == 39, "closed constructed native layouts did not produce exact39 descriptors");
                }
                private void CaptureMap(int index)
                {
                    // `index` 0..2 selects `Occupancy`, `Obstacles` or `Versions`.
                    object map = Native(Occupancy + index);
                    Type type = _env[Occupancy + index].FieldType;
                    Need(map != null && map.GetType() == type && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ConcurrentDictionary<,>) && type.GetGenericArguments()[0] == typeof(long), "SOURCE path map runtime type differs");
                    // Maps 0 and 2 share layout 0, and the check after the `if` requires them to
                    // have the same constructed type.
                    int layoutIndex = index == 1 ? 1 : 0; MapLayout layout = _layouts[layoutIndex];
                    if (layout == null)
                    {
                        layout = new MapLayout();
                        layout.MapType = type;
                        layout.Tables = Token(type, "_tables");
                        layout.Budget = Token(type, "_budget");
                        layout.Comparer = Token(type, "_comparer");
                        layout.TableType = layout.Tables.FieldType;
                        layout.Buckets = Token(layout.TableType, "_buckets"); layout.Locks = Token(layout.TableType, "_locks"); layout.Counts = Token(layout.TableType, "_countPerLock");
                        Need(layout.Budget.FieldType == typeof(int) && layout.Comparer.FieldType == typeof(IEqualityComparer<long>) && layout.Buckets.FieldType.IsArray &&
                            layout.Locks.FieldType == typeof(object[]) && layout.Counts.FieldType == typeof(int[]), "SOURCE path map concrete fields changed");
                        _layouts[layoutIndex] = layout;
                    }
                    Need(type == layout.MapType, "SOURCE path map constructed type mismatch");
                    MapPin pin = new MapPin(); pin.Map = map; pin.Layout = layout;
                    pin.Table = Read(layout.Tables, pin.Map); pin.Comparer = Read(layout.Comparer, pin.Map);
                    pin.Budget = (int)Read(layout.Budget, pin.Map);
                    // The comparer must be the default `long` comparer by reference; any custom
                    // comparer fails.
                    Need(pin.Table != null && pin.Table.GetType() == layout.TableType && pin.Comparer == (object)EqualityComparer<long>.Default, "SOURCE path map table/comparer changed");
                    pin.Buckets = (Array)Read(layout.Buckets, pin.Table); pin.Locks = (object[])Read(layout.Locks, pin.Table); pin.Counts = (int[])Read(layout.Counts, pin.Table);
                    // Bounds: at most 65536 buckets, 1 to 256 locks, one count per lock, and
                    // budget equal to `max(1, buckets / locks)`. For example, 64 buckets / 8 locks
                    // needs 8, and 4 / 8 needs 1.
                    Need(pin.Buckets != null && pin.Buckets.Length <= 65536 && pin.Locks != null && pin.Locks.Length >= 1 && pin.Locks.Length <= 256 &&
                        pin.Counts != null && pin.Counts.Length == pin.Locks.Length && pin.Budget == Math.Max(1, pin.Buckets.Length / pin.Locks.Length), "SOURCE path map finite backing shape differs");
                    _maps[index] = pin;
                }
                private void CheckCaller()
                {
                    OwnerThread();
                    // The request must be in its cleaning phase: not active, with no core, proof
                    // or phase. Root, environment, world and lifetime must be unchanged, and the
                    // caller must be the native main thread.
                    Need(_root != null && _request != null && ReferenceEquals(_root._templateSourceRequest, _request) &&
                        _root._templateRootUpdateExecuting && _root._templateSourceThread == _ownerThread && _root._templateSourceLifetime == _lifetime &&
                        _request.Cleaning && !_request.Active && (object)_request.Core == null && _request.Proof == null && _request.Phase == null &&
                        _frame == Time.frameCount && _environment != null && _environment.initialized && ReferenceEquals(_root.environment, _environment) &&
                        _world != null && ReferenceEquals(_environment.world, _world) && Native(Main) == _nativeThread && ReferenceEquals(_nativeThread, Thread.CurrentThread), "exact Cleaning/native-main-thread Root caller changed");
                }
                private void RequireNativeProfile()
                {
                    CheckCaller(); Expiry();
                    // See-through and connected-voxel features must be off, and producer flags
                    // must equal the `Initialize` snapshot.
                    Need(!(bool)Native(See) && !(bool)Native(Connected) && NativeCurrentChunkLayout.Flags(_environment) == _flags,
                        "unsupported source feature/producer flag drift");
                    // Pathfinding must never have run: not running, zero pending, no obstacles.
                    Need(!(bool)Native(Running) && (int)Native(Pending) == 0 && !(bool)Native(HasObstacles),
                        "SOURCE path workers/counter/obstacle history is active");
                    // Covers indices 7 through 13 (`Queue` to `InfoB`); every one must still be
                    // null.
                    for (int i = Queue; i <= InfoB; i++) Need(Native(i) == null, "SOURCE path native history is not virgin");
                    // The request pool must be empty, with version 0 and the same zero-length
                    // backing array captured at `Initialize`.
                    Need(Native(Pool) == _pool && (int)Read(_poolFields[1], _pool) == 0 && (int)Read(_poolFields[2], _pool) == 0 &&
                        ReferenceEquals(Read(_poolFields[0], _pool), _poolItems) && _poolItems is VoxelPathRequest[] && ((VoxelPathRequest[])_poolItems).Length == 0 && ReferenceEquals(Read(_poolFields[3], _pool), _poolSync), "SOURCE path pool history/backing changed");
                    Need(ReferenceEquals(Native(Gate), _actionGate) && ReferenceEquals(Native(Actions), _actions), "SOURCE native action owner changed");
                    // A pending queued action fails here before the backing-array and version
                    // checks.
                    Need((int)Read(_actionFields[1], _actions) == 0, "SOURCE native action queue is pending");
                    Need(ReferenceEquals(Read(_actionFields[0], _actions), _actionItems) && (int)Read(_actionFields[2], _actions) == _actionVersion &&
                        ReferenceEquals(Read(_actionFields[3], _actions), _actionSync), "SOURCE native action header/backing changed");
                    for (int index = 0; index < 3; index++)
                    {
                        Expiry(); MapPin pin = _maps[index]; MapLayout layout = pin.Layout;
                        // Each map, its table and that table's arrays must be the exact objects
                        // pinned in `CaptureMap`.
                        Need(ReferenceEquals(Native(Occupancy + index), pin.Map) && ReferenceEquals(Read(layout.Tables, pin.Map), pin.Table) && ReferenceEquals(Read(layout.Comparer, pin.Map), pin.Comparer) && (int)Read(layout.Budget, pin.Map) == pin.Budget && ReferenceEquals(Read(layout.Buckets, pin.Table), pin.Buckets) && ReferenceEquals(Read(layout.Locks, pin.Table), pin.Locks) && ReferenceEquals(Read(layout.Counts, pin.Table), pin.Counts), "SOURCE path map owner/header changed");
                        // Every lock count must be zero, and every bucket must be null below; each
                        // element also checks the deadline.
                        foreach (int count in pin.Counts) { Expiry(); Need(count == 0, "SOURCE path map has active count"); }
                        for (int i = 0; i < pin.Buckets.Length; i++) { Expiry(); Need(pin.Buckets.GetValue(i) == null, "SOURCE path map has retained node"); }
                    }
                }
                internal bool TryEnter(out string failure)
                {
                    // Single use: a profile already entered, holding the lock, or closed cannot be
                    // entered.
                    OwnerThread(); failure = null; Need(!_closed && !_entered && !_actionHeld, "profile already entered/closed");
                    Need(ReferenceEquals(_metadata, _qualifiedMetadata) && ReferenceEquals(_qualification, _qualifiedQualification) &&
                        ReferenceEquals(_mesher, _qualifiedMesher), "qualified payment/mesher owner changed");
                    _budget.RequireExactReservation(_metadata);
                    _budget.RequireExactReservation(_qualification);
                    // The deadline is re-read here, so a retirement end updated since `Initialize`
                    // is used.
                    _finalEnd = _request.Retirement.TransferModels.End;
                    try
                    {
                        RequireNativeProfile();
                        // Monitors are reentrant, so the `IsEntered` check turns a lock already
                        // held by this thread into a failure. `TryEnter` never waits on a
                        // contended lock.
                        if (Monitor.IsEntered(_actionGate) || !Monitor.TryEnter(_actionGate)) { failure = "SOURCE native action gate is reentrant/contended"; return false; }
                        _actionHeld = true;
                        if (!_mesher.TryEnterPrepared(out failure)) return false;
                        // The state is re-checked after both the lock and the mesher scope are
                        // held, so the accepted state is the one seen under them.
                        RequireNativeProfile(); _mesher.RequireCurrent(); _entered = true; return true;
                    }
                    finally { if (!_entered) Exit(); }
                }
                internal void RequireCurrent()
                {
                    // Besides the checks, the calling thread must still hold the action lock
                    // itself.
                    Need(_entered && _actionHeld && Monitor.IsEntered(_actionGate) && ReferenceEquals(_mesher, _qualifiedMesher), "exact native action/mesher cut ownership changed");
                    RequireNativeProfile(); _mesher.RequireCurrent();
                }
                internal void Exit()
                {
                    // Cleared first, so the profile counts as not entered even if releasing the
                    // mesher throws.
                    OwnerThread(); _entered = false;
                    try { NativeRootMesherReadScope mesher = _mesher; if (mesher != null) mesher.ExitPrepared(); }
                    finally { if (_actionHeld) { Monitor.Exit(_actionGate); _actionHeld = false; } }
                }
                public void Dispose()
                {
                    // Guards against nested disposal; `_closed` stays true, so the profile can
                    // never be entered again.
                    OwnerThread(); Need(!_disposing, "cleanup already active"); _disposing = true; _closed = true;
                    try
                    {
                        // The lock and mesher scope are released before any reference is dropped.
                        Exit();
                        _root = null; _request = null; _environment = null; _world = null; _nativeThread = null; _actionGate = _actions = _actionItems = _actionSync = _pool = _poolItems = _poolSync = null;
                        if (_maps != null) foreach (MapPin pin in _maps) if (pin != null) pin.Clear();
                        _maps = null;
                        if (_layouts != null) foreach (MapLayout layout in _layouts) if (layout != null) layout.Clear();
                        _layouts = null;
                        if (_tokens != null) Array.Clear(_tokens, 0, _tokens.Length);
                        _tokens = null; _env = null; _actionFields = _poolFields = null;
                        _budget = null; _qualifiedMetadata = null; _qualifiedQualification = null;
                        _qualifiedMesher = null;
                        // Owners are disposed mesher first, then early mesher cleanup,
                        // qualification and metadata. A throw stops the rest, leaving those fields
                        // set for a later `Dispose`.
                        if (_mesher != null) { _mesher.Dispose(); _mesher = null; }
                        if (_earlyMesherCleanup != null) { _earlyMesherCleanup.Dispose(); _earlyMesherCleanup = null; }
                        if (_qualification != null) { _qualification.Dispose(); _qualification = null; }
                        if (_metadata != null) { _metadata.Dispose(); _metadata = null; }
                    }
                    finally { _disposing = false; }
                }
                private sealed class MapLayout
                {
                    /// <summary>
                    /// Reflection descriptors for one constructed map type and its inner table
                    /// type.
                    /// </summary>
                    internal Type MapType, TableType; internal FieldInfo Tables, Budget, Comparer, Buckets, Locks, Counts;
                    internal void Clear() { MapType = TableType = null; Tables = Budget = Comparer = Buckets = Locks = Counts = null; }
                }
                private sealed class MapPin
                {
                    /// <summary>
                    /// Live objects and scalars read from one map, kept for identity comparison.
                    /// </summary>
                    internal object Map, Table, Comparer; internal Array Buckets; internal object[] Locks; internal int[] Counts; internal int Budget;
                    internal MapLayout Layout;
                    internal void Clear() { Map = Table = Comparer = null; Buckets = null; Locks = null; Counts = null; Layout = null; }
                }
            }

            /// <summary>
            /// Raised when both preparation and its cleanup fail; the original error is the inner
            /// exception.
            /// </summary>
            private sealed class PassivePreparationFailure : InvalidOperationException
            {
                /// <summary>
                /// The validation still owning resources; the request slot also keeps it.
                /// </summary>
                internal readonly IDisposable CleanupOwner;
                internal PassivePreparationFailure(Exception error, IDisposable owner)
                    : base("Prepared ROOT validation cleanup remains owned.", error)
                    => CleanupOwner = owner;
            }
            internal sealed partial class PreparedPassiveValidation : IDisposable
            {
                private TemplateSourceCaptureRequest _request;
                private VoxelPlay4WorldGenerationPreset _preset;
                private IxdeZaPackBindingRegistry _bindingRegistry;
                private VoxelPlay4WorldContentRegistry _registry;
                private IxdeZaPackRuntimeBindings _bindings;
                private FrozenContentRegistry _content;
                private object _nativeExecution;
                private Hash256 _executionDigest;
                private NativeRootModelInputFence _model;
                private NativeRootSeedInputs _seed;
                private NativeRootColumnInputs _columnSource;
                private NativeRootBiomeMaterialInputs _materialSource;
                private NativeRootProducerInputs _producerSource;
                /// <summary>
                /// Disposable validation handles returned by the three input sources, or the
                /// cleanup owners from their construction failures.
                /// </summary>
                private IDisposable _column, _material, _producer;
                private bool _closed, _busy;
                private CleanupFact[] _cleanupFacts;
                private int _cleanupCount;
                private IDisposable _cleanupTicket;
                private IDisposable _compositionCleanupTicket;
                private NativeRootSourceRetirementHandle.CombinedFacts _compositionFacts;
                private NativeRootSourceRetirementHandle.CombinedFacts _qualifiedCompositionFacts;
                private NativeRootCurrentChunkDataGroupInputFence.GraphFamilyFacts _graphFacts;
                private NativeRootCurrentChunkDataGroupInputFence _graphSourceCleanup;
                private SHA256Managed _payloadHash; private byte[] _payload, _payloadDigest;
                private NativeStorageBudget.PayloadAllocation _payloadOwner;
                private NativeTreeModelImage _imageModels; private NativeTreeRingImage _imageRing;
                private NativeVegetationOrientationHeader _orientationHeader;
                private NativeExplicitVegetationGrowthHeader _growthSourceHeader, _growthImageHeader;
                private NativeVegetationOrientationSource _growthHolder;
                private bool _growthOption;
                private GrowthLutReceipt _growthLut;
                private int _nativeGrowthProfile;
                private NativeDerivedGrowthWitness _nativeSourceWitness, _nativeImageWitness;
                private NativeRootSeedInputs _nativeSeedBorrow;
                private WholeTreeTransferReceipt _wholeTreeReceipt;
                private ReadyTransferReceipt _readyReceipt;
                private NativeCurrentChunkDataImage _imageCurrent;
                private NativeRequiredCurrentChunkDataGroupImage _imageGroup;
                private byte[][] _groupPayloads, _groupDigests;
                private NativeStorageBudget.PayloadAllocation[] _groupOwners;
                private Type _runtimeFieldType;
                /// <summary>
                /// Thread that created the validation.
                /// </summary>
                private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
                internal PreparedPassiveValidation(TemplateSourceCaptureRequest request) { _request = request; }
                internal void Initialize()
                {
                    // `_busy` is raised for the whole loading step and cleared in `finally`, even
                    // on failure.
                    RequireThread(); _busy = true;
                    try
                    {
                        TemplateSourceCaptureRequest request = _request; IxdeZaOfflineCompositionRoot root = request._root;
                        _bindingRegistry = IxdeZaWorldSelection.LoadedPackBindingRegistry;
                        _registry = _bindingRegistry?.WorldContentRegistry;
                        // The preset is looked up by the request's template key; a missing
                        // registry or preset fails.
                        if ((object)_registry == null || !_registry.TryGetLoadedPreset(request.ModelProvenance.TemplateKey, out _preset)) throw new InvalidOperationException("Prepared ROOT loaded preset changed");
                        _nativeExecution = _bindingRegistry.NativeExecution; _executionDigest = NativeExecutionContractV1.Instance.Digest;
                        _bindings = root._packBindings; _content = root._content;
                        _model = request.ModelFence; _seed = request.SeedInputs;
                        _columnSource = request.ColumnInputs; _materialSource = request.MaterialInputs; _producerSource = request.ProducerInputs;
                        // Every native input must be present, and height-cache capture must be
                        // off.
                        if (_model == null || _seed == null || _columnSource == null || _materialSource == null || _producerSource == null || request.CaptureHeightCache) throw new InvalidOperationException("Prepared ROOT requires the closed plain native source profile.");
                        // On a construction failure, the failure's cleanup owner is kept in the
                        // matching field before rethrowing, so disposal can release it. Later
                        // sources are then not prepared.
                        try { _column = _columnSource.PrepareCurrentValidation(); }
                        catch (NativeRootColumnInputs.PreparedConstructionFailure columnFailure) { _column = columnFailure.CleanupOwner; throw; }
                        try { _material = _materialSource.PrepareCurrentValidation(); }
                        catch (NativeRootBiomeMaterialInputs.PreparedConstructionFailure materialFailure) { _material = materialFailure.CleanupOwner; throw; }
                        try { _producer = _producerSource.PrepareCurrentValidation(); }
                        catch (NativeRootProducerInputs.PreparedConstructionFailure producerFailure) { _producer = producerFailure.CleanupOwner; throw; }
                    }
                    finally { _busy = false; }
                    // This validation's own current-state check runs after `_busy` is cleared.
                    RequireCurrent();
                }
            }
            internal void Cancel()
            {
                // Only the first transition from 0 wins, so `Completion` is canceled at most once,
                // and never after a result claim has set 2.
                if (Interlocked.CompareExchange(ref _outcome, 1, 0) == 0)
                    Completion.TrySetCanceled();
            }

            internal void TryClaimResult()
            {
                // Moves 0 to 2, claiming the result and blocking a later `Cancel`; it does nothing
                // if an outcome is already set.
                Interlocked.CompareExchange(ref _outcome, 2, 0);
            }
            /// <summary>
            /// The two entry points differ only in the flag passed to `RequireCurrentCore`: `true`
            /// here, `false` after clock admission.
            /// </summary>
            internal void RequireCurrent() { RequireCurrentCore(true); }
            internal void RequireCurrentAfterClockAdmission() { RequireCurrentCore(false); }
        }
    }
}
