using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelPlay4WaterAwareTerrain3DGenerator : Terrain3DGenerator
    {
        /// <summary>
        /// The active exclusive borrow, or null. When set, GetColumnInfo, DispatchPaintHalo and
        /// CompleteGraphWater route through it, and the column cache, prefetch, chunk pipeline and
        /// halo reuse all stand aside. It is volatile so other threads see it published and
        /// cleared.
        /// </summary>
        [NonSerialized]
        private volatile BoundedParallelColumnBorrow _boundedParallelColumn;
        /// <summary>
        /// Reader gate shared by every native terrain entry point: 0 means idle, a positive value
        /// counts open ColumnRead scopes, and -1 means a bounded borrow holds the generator
        /// exclusively. Borrowing swaps 0 to -1 by compare-exchange, and the borrow's Dispose swaps
        /// -1 back to 0.
        /// </summary>
        [NonSerialized]
        private int _columnReaders;
        /// <summary>
        /// Stack size in bytes (1 MiB) given to each dedicated worker thread a bounded borrow
        /// creates.
        /// </summary>
        internal const int BoundedColumnStackBytes = 1048576;

        /// <summary>
        /// One chunk column is 16 by 16 cells. The same bound also caps the step, biome and zone
        /// counts the bounded path admits.
        /// </summary>
        private const int ColumnCells = 256;
        /// <summary>
        /// Halo edge: the 16 chunk cells plus one border cell on each side.
        /// </summary>
        private const int HaloEdge = 18;
        /// <summary>
        /// Cells in one halo z-slice, 18 × 18. A flat halo index is z*324 + y*18 + x.
        /// </summary>
        private const int HaloSliceSize = 324;
        /// <summary>
        /// Cells in the whole halo, 18³. Every halo array handled here must have exactly this
        /// length.
        /// </summary>
        private const int HaloVolume = 5832;

        /// <summary>
        /// Step operation codes compared against Terrain3DStepData.operation. ClimateBiomeStep
        /// marks the steps whose lookups are recorded and replayed; RangeStep gates the early exit
        /// in CompleteGraphWater.
        /// </summary>
        private const Terrain3DStepType ClimateBiomeStep = (Terrain3DStepType)450;
        private const Terrain3DStepType RangeStep = (Terrain3DStepType)308;

        /// <summary>
        /// Scope token returned by EnterColumnRead (owner set) or by a borrow's EnterPaint (paint
        /// set). Disposing it releases whichever one it holds, so `using` blocks end reader and
        /// paint scopes even when an exception unwinds.
        /// </summary>
        private readonly struct ColumnRead : IDisposable
        {
            private readonly VoxelPlay4WaterAwareTerrain3DGenerator _owner;
            private readonly BoundedParallelColumnBorrow _paint;
            internal ColumnRead(VoxelPlay4WaterAwareTerrain3DGenerator owner)
            {
                _owner = owner;
                _paint = null;
            }
            internal ColumnRead(BoundedParallelColumnBorrow paint)
            {
                _owner = null;
                _paint = paint;
            }
            public void Dispose()
            {
                // A paint token ends the borrow's active paint call. A reader token gives back the
                // one count EnterColumnRead added.
                if (_paint != null) _paint.FinishPaint();
                else Interlocked.Decrement(ref _owner._columnReaders);
            }
        }

        /// <summary>
        /// Adds one reader with a compare-exchange loop. Example: it observes 2 and tries to swap
        /// in 3; if another thread moved the count in between, the swap fails and the loop retries
        /// with the fresh value.
        /// </summary>
        private ColumnRead EnterColumnRead()
        {
            while (true)
            {
                int observed = Volatile.Read(ref _columnReaders);
                // A negative count means a bounded borrow owns the generator, so no native read
                // may start alongside it.
                if (observed < 0) throw new InvalidOperationException("Native terrain operation cannot overlap a bounded column borrow.");
                // Refuses before the increment would wrap past int.MaxValue into the negative
                // range that the exclusive borrow uses.
                if (observed == int.MaxValue) throw new InvalidOperationException("Native terrain reader capacity exhausted.");
                if (Interlocked.CompareExchange(ref _columnReaders, observed + 1, observed) == observed)
                    return new ColumnRead(this);
            }
        }

        /// <summary>
        /// Tears down the chunk pipeline and the column prefetch first, which destroys their worker
        /// clones and waits for running prefetch jobs. The base invalidation then runs inside a
        /// reader scope, so it throws instead of running while a bounded borrow is active.
        /// </summary>
        public override void InvalidateRuntimeCaches()
        {
            DisposeChunkPipeline();
            DisposeColumnPrefetch();
            using (EnterColumnRead()) base.InvalidateRuntimeCaches();
        }

        /// <summary>
        /// Stripe bounds for the height-map case, which always divides 16 rows.
        /// </summary>
        internal static void BoundedParallelStripe(int stripe, int count, out int start, out int end)
        {
            BoundedNativeStripe(stripe, count, 16, out start, out end);
        }

        /// <summary>
        /// Splits `rows` into `count` contiguous ranges whose sizes differ by at most one, giving
        /// the first `remainder` stripes one extra row. Example: 18 rows over 4 stripes gives share
        /// 4 and remainder 2, so the ranges are [0,5), [5,10), [10,14), [14,18). `count` must be at
        /// least 1.
        /// </summary>
        private static void BoundedNativeStripe(int stripe, int count, int rows, out int start, out int end)
        {
            int share = rows / count;
            int remainder = rows % count;
            start = stripe * share + Math.Min(stripe, remainder);
            end = start + share + (stripe < remainder ? 1 : 0);
        }

        /// <summary>
        /// Post-use check for callers holding the borrow as IDisposable. It requires a joined
        /// borrow whose completed-stripe counter equals its stripe count, then reports the stripe
        /// and dedicated-thread counts.
        /// </summary>
        internal static void RequireBoundedParallelCompletion(IDisposable value, out int stripes, out int threads)
        {
            BoundedParallelColumnBorrow borrow = value as BoundedParallelColumnBorrow;
            if (borrow == null || !borrow.WorkersJoined || borrow.StripesCompleted != borrow.NativeStripeCount)
                throw new InvalidOperationException("Bounded parallel column completion is not joined.");
            stripes = borrow.NativeStripeCount;
            threads = borrow.DedicatedThreadCount;
        }

        /// <summary>
        /// Post-use check for an all-air paint borrow. The halo hook must have run over 18 rows,
        /// the paint call must have returned, the workers must be joined and every stripe must be
        /// counted.
        /// </summary>
        internal static void RequireBoundedAllAirPaintCompletion(IDisposable value)
        {
            BoundedParallelColumnBorrow borrow = value as BoundedParallelColumnBorrow;
            if (borrow == null || !borrow.HookEntered || borrow.NativeRowCount != HaloEdge || borrow.PaintCallActive ||
                !borrow.WorkersJoined || borrow.StripesCompleted != borrow.NativeStripeCount)
                throw new InvalidOperationException("Bounded all-air native paint did not complete through its joined hook.");
        }

        /// <summary>
        /// Releases any live borrow before the native side is torn down. The environment, its world
        /// and that world's generator must still form the chain this generator belongs to;
        /// otherwise it throws rather than disposing under a different owner.
        /// </summary>
        internal void JoinBoundedColumnBeforeNativeDispose(VoxelPlayEnvironment environment, WorldDefinition world)
        {
            BoundedParallelColumnBorrow borrow = _boundedParallelColumn;
            if (borrow == null) return;
            if ((object)env != environment || (object)environment.world != world || (object)world.terrainGenerator != this)
                throw new InvalidOperationException("Bounded column pre-dispose owner changed.");
            borrow.Dispose();
        }

        /// <summary>
        /// Byte quote reserved for a column borrow: fixed terms, plus the water-state owner quote,
        /// plus 4 bytes per step. `checked` turns an overflow into an OverflowException instead of
        /// a wrapped quote.
        /// </summary>
        internal static long BoundedParallelColumnQuote(int steps)
        {
            return checked(8352L + WaterOwnerQuote + 40L + 4L * steps + 3194880L);
        }

        /// <summary>
        /// Admission guard used by every bounded check. A false condition throws
        /// NotSupportedException tagged UnsupportedGenerationAdmission with the given reason.
        /// </summary>
        private static void ColumnProfile(bool condition, string reason)
        {
            if (!condition) throw new NotSupportedException("UnsupportedGenerationAdmission: bounded column " + reason);
        }

        /// <summary>
        /// Reflective field lookup at any visibility, instance or static. A missing field, or a
        /// field type that differs from `expected` when one is given, fails admission with the
        /// field name as the reason.
        /// </summary>
        private static FieldInfo ColumnField(Type type, string name, Type expected = null)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            ColumnProfile(field != null && (expected == null || field.FieldType == expected), "field " + name);
            return field;
        }

        /// <summary>
        /// True only for ordinary numbers, so NaN and both infinities are rejected.
        /// </summary>
        private static bool ColumnFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private sealed partial class BoundedParallelColumnBorrow : IDisposable
        {
            /// <summary>
            /// Generator this borrow holds exclusively. Dispose clears it last, after releasing the
            /// reader gate.
            /// </summary>
            private VoxelPlay4WaterAwareTerrain3DGenerator _generator;
            /// <summary>
            /// Budget reservation owned by the borrow. It is non-null until Dispose, and Dispose
            /// returns at once when it is null, so a second Dispose does nothing.
            /// </summary>
            private IDisposable _storage;
            private VoxelPlayEnvironment _environment;
            private WorldDefinition _world;
            /// <summary>
            /// Step array and paint context captured by Initialize. The step array must be the same
            /// one Init stored as _waterSteps.
            /// </summary>
            private Terrain3DStepData[] _steps;
            private PaintChunkContext _context;
            /// <summary>
            /// Default context step values, plus a private scratch buffer that only column mode
            /// allocates for CorrectColumn.
            /// </summary>
            private float[] _stepValues;
            private float[] _scratch;
            /// <summary>
            /// Native paint dispatcher and its reflected fields. The worker arrays captured from it
            /// are passed to validation calls during the borrow.
            /// </summary>
            private object _dispatcher;
            private FieldInfo _dispatching;
            private FieldInfo _output;
            private FieldInfo _cursor;
            /// <summary>
            /// Per-worker queue flags and states read from the dispatcher, with lengths checked
            /// against the worker count.
            /// </summary>
            private int[] _queued;
            private int[] _states;
            /// <summary>
            /// Base-class slice method bound to the generator. It is called as (stripe, startRow,
            /// endRow, scratch) by every thread running stripes.
            /// </summary>
            private Action<int, int, int, float[]> _kernel;
            /// <summary>
            /// Reflected base fields for the column's minimum corner, written by Execute before the
            /// kernel runs.
            /// </summary>
            private FieldInfo _minX;
            private FieldInfo _minZ;
            /// <summary>
            /// Dispatcher scratch buffers, one per dispatcher worker. Stripe i uses entry i, which
            /// exists because the stripe count never exceeds the worker count.
            /// </summary>
            private float[][] _nativeScratch;
            private Worker[] _workers;
            private Exception[] _errors;
            /// <summary>
            /// Shared claim counter. Each runner takes the next stripe with an interlocked
            /// increment.
            /// </summary>
            private int _nextStripe;
            /// <summary>
            /// Count of finished stripes, incremented even when a stripe throws, so completion
            /// checks see every stripe that ran.
            /// </summary>
            private int _completed;
            /// <summary>
            /// Managed id of the creating thread. Dispose and ExecutePaintHalo refuse to run on any
            /// other thread.
            /// </summary>
            private readonly int _thread;
            /// <summary>
            /// Set when the kernel first starts, which makes each borrow single-use.
            /// </summary>
            private bool _used;
            /// <summary>
            /// True while worker threads may still be running. Execute keeps the output field set
            /// and Dispose joins again while it is true.
            /// </summary>
            private bool _executing;
            /// <summary>
            /// Null for a height-column borrow; otherwise the chunk an all-air paint runs on. It
            /// selects 16 or 18 rows and the height-map or halo slice method.
            /// </summary>
            private VoxelPlay.VoxelChunk _paint;
            /// <summary>
            /// True only while the borrowed paint call is in progress; FinishPaint clears it.
            /// </summary>
            private bool _paintActive;
            /// <summary>
            /// Flags each set to 1 before the halo kernel runs. Any flag no longer 1 afterwards
            /// means the native paint found solid cells.
            /// </summary>
            private int[] _allAirFlags;
            /// <summary>
            /// Optional expected chunk coordinate and prepaid candidate owner supplied by the
            /// expected-paint borrow.
            /// </summary>
            private readonly IxdeZa.Core.Kernel.ChunkCoord _expected;
            private readonly bool _hasExpected;
            private NativeRootPoolPreload _candidateOwner;
            /// <summary>
            /// Tint snapshot captured at Initialize and revalidated around the halo kernel. Its row
            /// layouts are checked by RequireTintLayout.
            /// </summary>
            private TintBiomeRow[] _tintBiomes;
            private TintZoneRow[] _tintZones;
            private BiomeDefinition[] _tintSource;
            private BiomeDefinition _tintDefault;
            private Color32[] _tintDestination;
            private float _tintMaxHeight;
            private float _tintWidth;
            private int _tintAltitude;
            private int _tintMoisture;
            private bool _tintEnabled;
            /// <summary>
            /// Water snapshot captured at Initialize and compared on each water phase.
            /// DropWaterSnapshot resets it to a default struct.
            /// </summary>
            private BoundedWaterState _water;

            /// <summary>
            /// Number of stripes: the dispatcher worker count capped by the row count.
            /// </summary>
            internal int NativeStripeCount { get; private set; }
            internal int StripesCompleted { get { return Volatile.Read(ref _completed); } }
            internal int DedicatedThreadCount { get { return _workers == null ? 0 : _workers.Length; } }
            internal bool PaintCallActive { get { return _paintActive; } }
            internal bool HookEntered { get; private set; }
            /// <summary>
            /// 16 rows for a height column, 18 (HaloEdge) for a paint halo.
            /// </summary>
            internal int NativeRowCount { get { return _paint == null ? 16 : HaloEdge; } }
            /// <summary>
            /// Starts true, so a borrow that never started threads counts as joined.
            /// RunJoinedKernel sets it false until JoinAll succeeds.
            /// </summary>
            internal bool WorkersJoined { get; private set; } = true;

            /// <summary>
            /// Only records ownership and inputs. All admission checks and reflection happen in
            /// Initialize, which BorrowBoundedNativeAfterClockAdmission calls right after
            /// construction.
            /// </summary>
            internal BoundedParallelColumnBorrow(VoxelPlay4WaterAwareTerrain3DGenerator generator, IDisposable storage, VoxelPlay.VoxelChunk paint, IxdeZa.Core.Kernel.ChunkCoord? expected, NativeRootPoolPreload parent)
            {
                _generator = generator;
                _storage = storage;
                _paint = paint;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _hasExpected = expected.HasValue;
                if (_hasExpected) _expected = expected.Value;
                _candidateOwner = parent;
            }

            internal void Initialize()
            {
                // Admits only one exact runtime profile: Linux editor, 64-bit pointers, this
                // engine version string and 4 KiB pages. Anything else fails admission before any
                // reflection into runtime internals.
                ColumnProfile(Application.platform == RuntimePlatform.LinuxEditor &&
                    IntPtr.Size == 8 && Application.unityVersion == "6000.6.4f1" && Environment.SystemPageSize == 4096, "runtime");
                // Requires the core library to be one exact build, checked by assembly version and
                // by module version id, because later checks read private fields of its threading
                // types.
                Assembly corlib = typeof(object).Assembly;
                ColumnProfile(typeof(Thread).Assembly == corlib && corlib.GetName().Version == new Version(4, 0, 0, 0) &&
                    corlib.ManifestModule.ModuleVersionId == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"), "corlib identity");
                // Estimates this object's size: 16 bytes of header, then 8 bytes per field, 16 for
                // ChunkCoord, and the water owner quote minus 8 for the water state. Only
                // references and narrow value types are admitted, so the estimate bounds the real
                // size, and the total must stay within the reserved budget.
                long ownerQuote = 16L;
                FieldInfo[] ownerFields = typeof(BoundedParallelColumnBorrow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
                ColumnProfile(ownerFields.Length <= 51, "owner fields");
                foreach (FieldInfo field in ownerFields)
                {
                    ColumnProfile(!field.FieldType.IsValueType || field.FieldType == typeof(int) ||
                        field.FieldType == typeof(bool) || field.FieldType == typeof(float) ||
                        field.FieldType == typeof(BoundedWaterState) ||
                        (field.FieldType == typeof(IxdeZa.Core.Kernel.ChunkCoord) &&
                         Marshal.SizeOf<IxdeZa.Core.Kernel.ChunkCoord>() <= 16), "owner width");
                    ownerQuote += field.FieldType == typeof(BoundedWaterState)
                        ? WaterOwnerQuote - 8L
                        : field.FieldType == typeof(IxdeZa.Core.Kernel.ChunkCoord) ? 16 : 8;
                }
                ColumnProfile(ownerQuote <= 464L + WaterOwnerQuote, "owner size");
                // Same estimate for the kernel delegate: each instance field declared along its
                // type chain up to object counts 8 bytes on top of a 16-byte header, and the total
                // must not exceed 128.
                long delegateQuote = 16L;
                for (Type type = typeof(Action<int, int, int, float[]>); type != typeof(object); type = type.BaseType)
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    ColumnProfile(fields.Length <= 16, "delegate fields");
                    foreach (FieldInfo field in fields)
                    {
                        ColumnProfile(!field.FieldType.IsValueType || field.FieldType == typeof(IntPtr) ||
                            field.FieldType == typeof(UIntPtr) || field.FieldType == typeof(int) ||
                            field.FieldType == typeof(bool), "delegate field width");
                        delegateQuote += 8L;
                    }
                }
                ColumnProfile(delegateQuote <= 128L, "delegate size");
                // The environment comes from the base generator's private field. It must be
                // initialized and its world's generator must be this generator.
                _environment = (VoxelPlayEnvironment)ColumnField(typeof(VoxelPlayTerrainGenerator), "env", typeof(VoxelPlayEnvironment)).GetValue(_generator);
                ColumnProfile(_environment != null && _environment.world != null && _environment.initialized &&
                    (object)_environment.world.terrainGenerator == _generator, "initialized environment");
                _world = _environment.world;
                VoxelPlay4RuntimeWorldOwnership.RequireGenerationOpen(_world);
                // The world must own itself and this generator, the environment must be the global
                // instance, and its height-map cache must exist.
                ColumnProfile(VoxelPlay4RuntimeWorldOwnership.Owns(_world, _world) &&
                    VoxelPlay4RuntimeWorldOwnership.Owns(_world, _generator) &&
                    ColumnField(typeof(VoxelPlayEnvironment), "_instance", typeof(VoxelPlayEnvironment)).GetValue(null) == _environment &&
                    ColumnField(typeof(VoxelPlayEnvironment), "heightMapCache", typeof(HeightMapCache)).GetValue(_environment) is HeightMapCache,
                    "owned initialization");
                if (VoxelAuthoredTreeRuntime.TryGet(_environment, out VoxelAuthoredTreeRuntime health))
                    health.RequireBoundHealthReadOnly();
                // The native step graph must already be initialized.
                ColumnProfile((bool)ColumnField(typeof(Terrain3DGenerator), "isInitialized", typeof(bool)).GetValue(_generator), "initialized graph");
                _steps = _generator.Steps;
                // The step array must be the same object Init stored, and the invariant mask must
                // match it in length. This proves Init ran on the current graph.
                ColumnProfile(_steps == _generator._waterSteps && _generator._columnInvariantSteps != null &&
                    _generator._columnInvariantSteps.Length == _steps.Length, "correction graph");
                // The default paint context must exist and its step-value array must match the
                // step count.
                _context = (PaintChunkContext)NativePaintContext.GetValue(_generator);
                _stepValues = _context == null ? null : _context.stepValues;
                ColumnProfile(_stepValues != null && _stepValues.Length == _steps.Length, "default context");
                // The dispatcher must have exactly the expected type and have no current executor.
                // Its per-worker arrays must all match a worker count between 1 and 1024.
                _dispatcher = ColumnField(typeof(Terrain3DGenerator), "paintDispatcher", null).GetValue(_generator);
                ColumnProfile(_dispatcher != null && _dispatcher.GetType().FullName == "VoxelPlay.Terrain3DPaintDispatcher", "dispatcher type");
                Type dt = _dispatcher.GetType();
                _dispatching = ColumnField(dt, "dispatching", typeof(int));
                _queued = (int[])ColumnField(dt, "callbackQueued", typeof(int[])).GetValue(_dispatcher);
                _states = (int[])ColumnField(dt, "workerStates", typeof(int[])).GetValue(_dispatcher);
                int count = (int)ColumnField(dt, "workerCount", typeof(int)).GetValue(_dispatcher);
                ColumnProfile(count >= 1 && count <= 1024 && _queued.Length == count &&
                              _states.Length == count &&
                              ColumnField(dt, "currentExecutor", null).GetValue(_dispatcher) == null, "worker layout");
                // Fields written by Execute and read by the native slice: the output array, plus
                // the biome cursor field of the environment type.
                _output = ColumnField(typeof(Terrain3DGenerator), "currentHeightMapOutput", typeof(HeightMapInfo[]));
                _cursor = ColumnField(typeof(VoxelPlayEnvironment), "biomeStartLoop", typeof(int));
                // Example: 8 dispatcher workers over 16 rows gives 8 stripes; 32 workers painting
                // 18 halo rows gives 18.
                NativeStripeCount = Math.Min(count, NativeRowCount);
                // Every dispatcher scratch buffer must hold at least one value per step, because
                // each stripe evaluates the full graph into its own buffer.
                _nativeScratch = (float[][])ColumnField(dt, "workerStepValues", typeof(float[][])).GetValue(_dispatcher);
                ColumnProfile(_nativeScratch != null && _nativeScratch.Length == count, "worker scratch shape");
                for (int worker = 0; worker < count; worker++)
                    ColumnProfile(_nativeScratch[worker] != null && _nativeScratch[worker].Length >= _steps.Length, "worker scratch capacity");
                _minX = ColumnField(typeof(Terrain3DGenerator), "currentHeightMapMinX", typeof(double));
                _minZ = ColumnField(typeof(Terrain3DGenerator), "currentHeightMapMinZ", typeof(double));
                // Chooses the base slice by mode, then checks it is a non-virtual, non-static void
                // method declared on the base type before binding a delegate to it.
                MethodInfo columnSlice = typeof(Terrain3DGenerator).GetMethod(
                    _paint == null ? "ExecuteHeightMapSlice" : "ExecuteHaloSlice", BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(int), typeof(int), typeof(int), typeof(float[]) }, null);
                ColumnProfile(columnSlice != null && columnSlice.DeclaringType == typeof(Terrain3DGenerator) &&
                              !columnSlice.IsStatic && !columnSlice.IsVirtual && columnSlice.ReturnType == typeof(void),
                              "native slice signature");
                _kernel = (Action<int, int, int, float[]>)Delegate.CreateDelegate(typeof(Action<int, int, int, float[]>), _generator, columnSlice);
                // The creating thread must pass the thread-start profile before any worker thread
                // object is built.
                RequireThreadStartProfile();
                // One error slot per stripe. The calling thread also runs stripes, so at most 3
                // extra threads are created: 8 stripes give 3 workers plus the caller, and a
                // single stripe gives none.
                _errors = new Exception[NativeStripeCount];
                _workers = new Worker[Math.Min(3, NativeStripeCount - 1)];
                for (int worker = 0; worker < _workers.Length; worker++)
                {
                    Worker item = new Worker { Owner = this };
                    item.Entry = item.Run;
                    // Threads are built here but only started in RunJoinedKernel. Background
                    // threads do not keep the process alive.
                    item.Thread = new Thread(item.Entry, BoundedColumnStackBytes) { IsBackground = true };
                    _workers[worker] = item;
                }
                // Requires these static noise and random tables to be populated already, at their
                // expected lengths, before any worker thread reads them.
                ColumnProfile(((float[])ColumnField(typeof(WorldRand), "rnd", typeof(float[])).GetValue(null))?.Length == 8192 &&
                              ((int[])ColumnField(typeof(NoiseTools), "perm3D", typeof(int[])).GetValue(null))?.Length == 512 &&
                              ((int[])ColumnField(typeof(NoiseTools), "grad3", typeof(int[])).GetValue(null))?.Length == 12 * 3 &&
                              ((byte[])ColumnField(typeof(NoiseTools), "perm", typeof(byte[])).GetValue(null))?.Length == 512,
                              "warmed static tables");
                // Phase 0 validation runs at admission, before anything is captured.
                Validate(0);
                // Column mode only needs a scratch buffer for CorrectColumn. Paint mode captures
                // the tint and water snapshots and then checks the paint profile.
                if (_paint == null)
                {
                    _scratch = new float[_steps.Length];
                    return;
                }
                CaptureTintSnapshot();
                CaptureWaterSnapshot();
                RequirePaintProfile();
            }

            /// <summary>
            /// Called by ColumnRead.Dispose when the paint `using` scope in PaintChunkCore ends.
            /// </summary>
            internal void FinishPaint() { _paintActive = false; }

            /// <summary>
            /// Replaces the native halo dispatch while a paint borrow is active. It must run on the
            /// owner thread, inside the active paint call, and only once.
            /// </summary>
            internal void ExecutePaintHalo()
            {
                if (_paint == null || !_paintActive || _used ||
                    Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Bounded halo requires its active paint call.");
                Validate(0);
                ValidateTintSnapshot();
                HookEntered = true;
                // Marks every flag as air before the kernel, so any flag the native slice changes
                // shows up after the join.
                for (int i = 0; i < _allAirFlags.Length; i++) _allAirFlags[i] = 1;
                Exception hookFailure = null;
                try { RunJoinedKernel(); }
                catch (Exception failure) { hookFailure = failure; throw; }
                finally
                {
                    // The tint snapshot is revalidated only when the workers are joined. After a
                    // kernel failure, a second failure from that check is swallowed so the
                    // original exception keeps propagating.
                    if (WorkersJoined)
                    {
                        if (hookFailure == null) ValidateTintSnapshot();
                        else try { ValidateTintSnapshot(); } catch {}
                    }
                }
                // An all-air borrow may not find solid cells; any flag changed from 1 refuses the
                // paint.
                for (int i = 0; i < _allAirFlags.Length; i++)
                    if (_allAirFlags[i] != 1) throw new NotSupportedException("UnsupportedGenerationAdmission: bounded paint native interior flag contains solid cells.");

                // Decodes each halo index into (x, y, z). Example: 343 gives x = 1, y = 1, z = 1,
                // the first interior cell. Every density must be finite, and every interior cell
                // (1..16 on each axis) must be air, meaning density at or below 0.
                for (int i = 0; i < _context.densityHalo.Length; i++)
                {
                    float density = _context.densityHalo[i];
                    ColumnProfile(ColumnFinite(density), "nonfinite halo density");
                    int x = i % HaloEdge;
                    int y = (i / HaloEdge) % HaloEdge;
                    int z = i / HaloSliceSize;
                    if (x >= 1 && x <= 16 && y >= 1 && y <= 16 && z >= 1 && z <= 16 && density > 0f)
                        throw new NotSupportedException("UnsupportedGenerationAdmission: bounded paint interior density contains solid cells.");
                }
            }

            /// <summary>
            /// Checks the calling thread's execution-context state and the runtime's internal
            /// thread object. It then bounds the field counts and estimated sizes of the thread
            /// helper, Thread and runtime thread types: 16 bytes plus 8 per field, at most 2048.
            /// </summary>
            private static void RequireThreadStartProfile()
            {
                Thread current = Thread.CurrentThread;
                Type threadType = typeof(Thread);
                object execution = ColumnField(threadType, "m_ExecutionContext", typeof(ExecutionContext)).GetValue(current);
                bool owned = (bool)ColumnField(threadType, "m_ExecutionContextBelongsToOuterScope", typeof(bool)).GetValue(current);
                ColumnProfile(execution == null || !owned, "outer execution context");
                object runtime = ColumnField(threadType, "internal_thread", null).GetValue(current);
                ColumnProfile(runtime != null && ColumnField(runtime.GetType(), "_serialized_principal", typeof(byte[])).GetValue(runtime) == null,
                              "serialized principal");
                Type helper = typeof(Thread).Assembly.GetType("System.Threading.ThreadHelper", false);
                ColumnProfile(helper != null, "thread helper type");
                FieldInfo[] helperFields = helper.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ColumnProfile(helperFields.Length == 3, "thread helper fields");
                foreach (FieldInfo field in helperFields) ColumnProfile(!field.FieldType.IsValueType, "thread helper width");
                foreach (Type type in new[] { typeof(Thread), runtime.GetType() })
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    ColumnProfile(fields.Length <= 128, "thread runtime fields");
                    long quote = 16;
                    foreach (FieldInfo field in fields)
                    {
                        Type fieldType = field.FieldType;
                        ColumnProfile(!fieldType.IsValueType || fieldType.IsPrimitive || fieldType.IsEnum ||
                                      fieldType == typeof(IntPtr) || fieldType == typeof(UIntPtr), "thread runtime width");
                        quote += 8;
                    }
                    ColumnProfile(quote <= 2048, "thread runtime size");
                }
            }

            /// <summary>
            /// Runs on the caller and on each worker. Each pass claims the next stripe index
            /// atomically and runs the kernel on that stripe's rows and scratch. A failure is
            /// stored in the stripe's slot instead of stopping the loop, and the completion counter
            /// rises in `finally`. A runner exits once its claimed index reaches the stripe count.
            /// </summary>
            private void RunStripes()
            {
                while (true)
                {
                    int stripe = Interlocked.Increment(ref _nextStripe) - 1;
                    if (stripe >= NativeStripeCount) return;
                    int start, end;
                    BoundedNativeStripe(stripe, NativeStripeCount, NativeRowCount, out start, out end);
                    try { _kernel(stripe, start, end, _nativeScratch[stripe]); }
                    catch (Exception failure) { _errors[stripe] = failure; }
                    finally { Interlocked.Increment(ref _completed); }
                }
            }

            /// <summary>
            /// Joins every worker thread that was actually started; unstarted threads are skipped.
            /// If any join throws, WorkersJoined stays false and the method throws, so callers know
            /// threads may still be running.
            /// </summary>
            private void JoinAll()
            {
                bool complete = true;
                foreach (Worker item in _workers)
                    if (item != null && item.Thread != null && (item.Thread.ThreadState & ThreadState.Unstarted) == 0)
                    {
                        try { item.Thread.Join(); }
                        catch { complete = false; }
                    }
                WorkersJoined = complete;
                if (!complete) throw new InvalidOperationException("Bounded parallel column worker join remains pending.");
            }

            /// <summary>
            /// Bounded height-column fill, reached from GetColumnInfo. Preconditions: column mode,
            /// first use, and this borrow still published with the gate at -1.
            /// </summary>
            internal void Execute(double x, double z, HeightMapInfo[] output)
            {
                if (_paint != null) throw new InvalidOperationException("Bounded paint cannot generate a cold height column.");
                if (_used || _executing) throw new InvalidOperationException("Bounded parallel column borrow is single use.");
                if (_generator == null || _generator._boundedParallelColumn != this ||
                    Volatile.Read(ref _generator._columnReaders) != -1) throw new InvalidOperationException("Bounded parallel column ownership changed.");
                Validate(0);
                // Coordinates must be finite and within ±1048576, and the output must hold exactly
                // 256 cells.
                ColumnProfile(!double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(z) && !double.IsInfinity(z) &&
                              Math.Abs(x) <= 1048576 && Math.Abs(z) <= 1048576 && output != null && output.Length == ColumnCells, "column shape");
                // The native slice reads the column corner and the output array from these base
                // fields, so they must be set before the kernel starts.
                _minX.SetValue(_generator, x);
                _minZ.SetValue(_generator, z);
                _output.SetValue(_generator, output);
                try { RunJoinedKernel(); }
                finally { if (!_executing) _output.SetValue(_generator, null); }
                // After the native heights are filled, the missed-surface correction runs serially
                // on the caller using the borrow's own scratch.
                _generator.CorrectColumn(x, z, output, _scratch);
            }

            /// <summary>
            /// Marks the borrow used and not joined, starts the dedicated workers, and runs stripes
            /// on the caller too. Context flow is suppressed for the starts; SuppressFlow throws if
            /// flow is already suppressed, hence the branch.
            /// </summary>
            private void RunJoinedKernel()
            {
                RequireThreadStartProfile();
                _used = true;
                _executing = true;
                WorkersJoined = false;
                Exception failure = null;
                try
                {
                    if (ExecutionContext.IsFlowSuppressed())
                        foreach (Worker item in _workers) item.Thread.Start();
                    else
                        using (ExecutionContext.SuppressFlow()) foreach (Worker item in _workers) item.Thread.Start();
                    RunStripes();
                }
                catch (Exception chainedFailure) { failure = chainedFailure; }
                finally { JoinAll(); _executing = false; }
                // The caller's own failure is rethrown first, then the first stripe error in
                // stripe order. ExceptionDispatchInfo keeps the original stack trace.
                if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                for (int i = 0; i < _errors.Length; i++)
                    if (_errors[i] != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_errors[i]).Throw();
                ColumnProfile(StripesCompleted == NativeStripeCount, "stripe completion");
            }

            /// <summary>
            /// Ends the borrow. After _storage becomes null, further calls return at once. It
            /// requires the owner thread, the gate still at -1 and no paint call in progress.
            /// </summary>
            public void Dispose()
            {
                if (_storage == null) return;
                if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Bounded column cleanup requires its owner thread.");
                if (_generator == null || Volatile.Read(ref _generator._columnReaders) != -1) throw new InvalidOperationException("Bounded column cleanup lost its exclusive generator.");
                if (_paintActive) throw new InvalidOperationException("Bounded paint cleanup requires the paint call to return.");
                // Only a failed join leaves _executing set. Joining again here ensures no worker
                // still writes through the output field before it is cleared.
                if (_executing)
                {
                    JoinAll();
                    _output.SetValue(_generator, null);
                    _executing = false;
                }
                DropWaterSnapshot();
                DropTintSnapshot();
                _environment = null; _world = null; _steps = null; _context = null; _stepValues = null; _scratch = null;
                _dispatcher = null; _queued = null; _states = null; _kernel = null;
                _paint = null; _allAirFlags = null;
                _candidateOwner = null;
                if (_workers != null) foreach (Worker worker in _workers)
                    if (worker != null) { worker.Owner = null; worker.Entry = null; worker.Thread = null; }
                _workers = null; _errors = null; _nativeScratch = null; _minX = null; _minZ = null;
                _dispatching = null; _output = null; _cursor = null;
                // The reservation is released after every reference the borrow held is dropped, so
                // a worker and its delegate no longer point back at this object.
                _storage.Dispose();
                _storage = null;
                if (_generator != null)
                {
                    // Unpublishes this borrow and returns the gate from -1 to 0. The
                    // compare-exchange leaves any other value alone.
                    if (_generator._boundedParallelColumn == this) _generator._boundedParallelColumn = null;
                    Interlocked.CompareExchange(ref _generator._columnReaders, 0, -1);
                    _generator = null;
                }
            }

            private void DropTintSnapshot()
            {
                _tintBiomes = null; _tintZones = null; _tintSource = null; _tintDefault = null; _tintDestination = null;
            }

            /// <summary>
            /// Each bounded water call must target the exact borrowed chunk while its paint call is
            /// active. The phase number is forwarded to validation: 1 on entry, 2 before writes and
            /// on return.
            /// </summary>
            internal void RequireWaterCall(VoxelPlay.VoxelChunk chunk, int phase)
            {
                if ((object)chunk != _paint || !_paintActive) throw new InvalidOperationException("Bounded water requires its active exact paint chunk.");
                Validate(phase);
                ValidateWaterSnapshot();
            }

            /// <summary>
            /// Raised by CompleteGraphWater when a scanned cell has positive density, which an
            /// all-air bounded paint does not allow.
            /// </summary>
            internal void RejectBoundedWaterDensity()
            {
                throw new NotSupportedException("UnsupportedGenerationAdmission: bounded water scan encountered solid density.");
            }

            /// <summary>
            /// A bounded paint may not find any graph water to write; finding some refuses the
            /// paint.
            /// </summary>
            internal void CheckWaterBeforeWrite(VoxelPlay.VoxelChunk chunk, bool hasWater)
            {
                RequireWaterCall(chunk, 2);
                if (hasWater) throw new NotSupportedException("UnsupportedGenerationAdmission: bounded water scan found water before writes.");
            }

            internal void ValidateWaterReturn()
            {
                Validate(2);
                ValidateWaterSnapshot();
            }

            private void DropWaterSnapshot() { _water = new BoundedWaterState(); }

            /// <summary>
            /// Dedicated thread body. Entry holds the delegate passed to the Thread constructor,
            /// and Run drains stripes for the owning borrow.
            /// </summary>
            private sealed class Worker
            {
                internal BoundedParallelColumnBorrow Owner;
                internal Thread Thread;
                internal ThreadStart Entry;
                internal void Run() { Owner.RunStripes(); }
            }
        }

        /// <summary>
        /// Captured water-graph state for bounded paint validation. UnsafeUtility.SizeOf of this
        /// struct feeds WaterOwnerQuote, so adding fields changes the reserved budget.
        /// </summary>
        private struct BoundedWaterState
        {
            internal Terrain3DStepData[] Graph;
            internal float[] Scratch;
            internal VoxelDefinition[] Cells;
            internal BiomeDefinition[] Biomes;
            internal WaterBiomeRow[] Rows;
            internal VoxelDefinition Fallback;
            internal Vector3Int Offset;
            internal float Min;
            internal float Max;
            internal float MaskMin;
            internal float MaskMax;
            internal float MaskOutside;
            internal int Terminal;
            internal int Density;
            internal int Operation;
            internal bool Add;
            internal bool Enabled;
            internal bool DensityEnabled;
        }
        /// <summary>
        /// Per-biome tint row. RequireTintLayout requires this exact field order and a 32-byte
        /// stride, matching the 32 bytes per biome in the tint quote.
        /// </summary>
        private struct TintBiomeRow
        {
            internal BiomeDefinition Biome;
            internal BiomeZone[] Zones;
            internal Color32 Tint;
            internal int Start, Count;
        }
        /// <summary>
        /// Per-zone tint row. It must be 20 bytes, matching the 20 bytes per zone in the tint
        /// quote.
        /// </summary>
        private struct TintZoneRow
        {
            internal float MinY, MaxY, MinM, MaxM;
            internal bool Underground;
        }
        private struct WaterBiomeRow
        {
            internal BiomeDefinition Biome;
            internal VoxelDefinition Water;
        }

        /// <summary>
        /// One prefetch slot. State moves Free → Queued → Running → Done → Free: the pump queues,
        /// RunColumnJob runs, and a serve or age-out frees. Native holds the clone's base column,
        /// Heights the recovered surface per cell, and Arguments the recorded climate lookups,
        /// addressed per cell by ArgumentOffset and ArgumentCount.
        /// </summary>
        private sealed class ColumnJob
        {
            public VoxelPlay4WaterAwareTerrain3DGenerator Clone;
            public readonly HeightMapInfo[] Native = new HeightMapInfo[256];
            public readonly float[] Heights = new float[256];
            public double MinX, MinZ;
            public long Key;
            public int State;
            public int Age;
            public float[] Scratch;
            public readonly int[] ArgumentOffset = new int[256];
            public readonly int[] ArgumentCount = new int[256];
            /// <summary>
            /// Starts at 4096 floats and is replaced with a larger array when a column needs more.
            /// </summary>
            public float[] Arguments = new float[4096];
            public Exception Failure;
            public WaitCallback Callback;
        }
        /// <summary>
        /// Private copy of one chunk's density, voxel-id and water-id halos. Min* is the chunk's
        /// minimum corner. InUse and Previous form a stack, so a nested paint can open its own
        /// scope.
        /// </summary>
        private sealed class HaloSnapshot
        {
            public readonly float[] Density = new float[18 * 18 * 18];
            public readonly float[] VoxelId = new float[18 * 18 * 18];
            public readonly float[] WaterId = new float[18 * 18 * 18];
            public int MinX, MinY, MinZ;
            public bool InUse;
            public HaloSnapshot Previous;
        }

        /// <summary>
        /// Shared state for one split recovery. State holds, per cell, 0 unclaimed, 1 claimed or 2
        /// done. Next hands out indices to pool workers, and Failure keeps the first exception from
        /// any cell.
        /// </summary>
        private sealed class ColumnScan
        {
            public VoxelPlay4WaterAwareTerrain3DGenerator Owner;
            public double MinX, MinZ;
            public float[] Native;
            public float[] Heights;
            public int[] State;
            public bool[] PrimeSkip, ScanSkip;
            public int StepCount;
            public int Next;
            public Exception Failure;
            public bool RecordArguments;
            public int Top;
            public float[] Arguments;
            public int[] ArgumentOffset, ArgumentCount;

            /// <summary>
            /// Pool worker loop. It takes indices in order, but scans a cell only if its own
            /// compare-exchange from 0 to 1 wins, because the main thread may already have claimed
            /// it in Await.
            /// </summary>
            public void Run(object unused)
            {
                try
                {
                    while (true)
                    {
                        int index = Interlocked.Increment(ref Next) - 1;
                        if (index >= State.Length) return;
                        if (Interlocked.CompareExchange(ref State[index], 1, 0) == 0) Scan(index);
                    }
                }
                catch (Exception failure) { Interlocked.CompareExchange(ref Failure, failure, null); }
            }

            /// <summary>
            /// Each thread reuses its own thread-static scratch, resized to StepCount. Example:
            /// index 37 gives wx = MinX + 5 and wz = MinZ + 2.
            /// </summary>
            public void Scan(int index)
            {
                try
                {
                    float[] scratch = _recoveryScratch;
                    if (scratch == null || scratch.Length != StepCount) _recoveryScratch = scratch = new float[StepCount];
                    double wx = MinX + index % 16;
                    double wz = MinZ + index / 16;
                    // With replay on, the scan also records the climate arguments of every air row
                    // above the surface; otherwise it runs the plain recovery scan with the given
                    // skip masks.
                    if (RecordArguments)
                    {
                        int count;
                        Heights[index] = Owner.ScanAndRecordColumn(wx, wz, Native[index], scratch, Top,
                                                                   Arguments, ArgumentOffset[index], out count);
                        ArgumentCount[index] = count;
                    }
                    else Heights[index] = Owner.ScanMissedSurface(wx, wz, Native[index], scratch, PrimeSkip, ScanSkip);
                }
                catch (Exception failure) { Interlocked.CompareExchange(ref Failure, failure, null); }
                finally { Volatile.Write(ref State[index], 2); }
            }

            /// <summary>
            /// Returns the corrected height of one cell, scanning it on the main thread if no
            /// worker has claimed it yet.
            /// </summary>
            public float Await(int index)
            {
                // Main runs the same deterministic scan when it reaches a chunk a worker
                // has not claimed yet, instead of waiting behind busy workers.
                if (Interlocked.CompareExchange(ref State[index], 1, 0) == 0) Scan(index);
                else
                {
                    // Spins, yielding the time slice every 64th round, until the claiming worker
                    // writes state 2. Scan writes 2 in `finally`, so a failing cell still releases
                    // this wait.
                    int spins = 0;
                    while (Volatile.Read(ref State[index]) != 2)
                    {
                        if ((spins & 63) == 63) Thread.Yield();
                        else Thread.SpinWait(30);
                        spins++;
                    }
                }
                // Any failure, even from another cell, aborts the whole column fill.
                Exception failure = Volatile.Read(ref Failure);
                if (failure != null) throw new InvalidOperationException("Column recovery worker failed.", failure);
                return Heights[index];
            }
        }
        /// <summary>
        /// Read once when the type initializes. Tests can change it directly, because only
        /// TryPaintCertainAir reads it.
        /// </summary>
        public static CertainAirMode CertainAir = ReadCertainAirMode();
        public const string CertainAirVariable = "IXDEZA_TERRAIN_AIR_SKIP";

        /// <summary>
        /// Process-wide counters, updated and read with Interlocked.
        /// </summary>
        private static long _certainAirTaken;
        private static long _certainAirMismatches;

        public enum CertainAirMode { Off, On, Check }

        public static long CertainAirTaken { get { return Interlocked.Read(ref _certainAirTaken); } }
        public static long CertainAirMismatches { get { return Interlocked.Read(ref _certainAirMismatches); } }

        public static void ResetCertainAirCounters()
        {
            Interlocked.Exchange(ref _certainAirTaken, 0);
            Interlocked.Exchange(ref _certainAirMismatches, 0);
        }

        /// <summary>
        /// Unset or empty gives On; "0" or "off" (any case) gives Off; "check" gives Check; any
        /// other value falls back to On.
        /// </summary>
        private static CertainAirMode ReadCertainAirMode()
        {
            string value = Environment.GetEnvironmentVariable(CertainAirVariable);
            if (string.IsNullOrEmpty(value)) return CertainAirMode.On;
            value = value.Trim();
            if (value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return CertainAirMode.Off;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return CertainAirMode.Check;
            return CertainAirMode.On;
        }

        /// <summary>
        /// A chunk lying wholly above every column's ground level is certainly all air, so the
        /// native paint is skipped. Falls back to native paint whenever any ingredient is
        /// unproven. Under Check the native paint runs and must agree exactly.
        /// </summary>
        private bool TryPaintCertainAir(VoxelPlay.VoxelChunk chunk, out bool populated)
        {
            // Returning false always means native paint must run; populated matters only when the
            // method returns true.
            populated = false;
            CertainAirMode mode = CertainAir;
            // Needs an initialized graph that uses the height map; otherwise nothing is skipped.
            if (mode == CertainAirMode.Off || chunk == null || env == null || !isInitialized || !usesHeightAndMoisture)
            {
                return false;
            }
            // chunk.position is the chunk centre, so the minimum row is y - 8. It must be a whole
            // number, or the chunk is not row-aligned and is left to native paint.
            VoxelPlay.Vector3d position = chunk.position;
            double chunkMinY = position.y - 8.0;
            int chunkMinYInt = (int)Math.Floor(chunkMinY);
            if (chunkMinYInt != chunkMinY) return false;
            // Example: centre y 40 gives rows 32 to 47. The chunk must not rise above the floored
            // graph maximum and must reach the graph minimum; otherwise the skip is refused.
            int topY = chunkMinYInt + 16 - 1;
            if (topY > Mathf.FloorToInt(maxHeight + groundOffset.y)) return false;
            if (position.y + 8.0 < minHeight + groundOffset.y) return false;

            HeightMapInfo[] heights;
            // Any missing or short height map refuses the skip.
            GetPaintHeights(position.x - 8.0, position.z - 8.0, out heights);
            if (heights == null || heights.Length < ColumnCells) return false;
            int waterLevel = env.waterLevel;
            int chunkMaxY = (int)position.y + 8 - 1;
            bool aboveSurface = false;
            for (int i = 0; i < ColumnCells; i++)
            {
                int groundLevel = heights[i].groundLevel;
                // Any column whose ground level is at or above the chunk's bottom row could put
                // solid cells in the chunk, so native paint runs.
                if (chunkMinYInt <= groundLevel)
                {
                    return false;
                }
                // A column's surface is the water level when its ground lies below water, else its
                // ground. Example: ground 20, water 30 and a chunk spanning 32–47 gives 47 ≥ 30,
                // so aboveSurface is true.
                if (chunkMaxY >= (groundLevel < waterLevel ? waterLevel : groundLevel))
                {
                    aboveSurface = true;
                }
            }
            // Check mode runs native paint anyway and counts a mismatch if it populated, disagreed
            // on aboveSurface, or marked a smooth candidate. It returns true because the chunk is
            // already painted, and populated carries the native result.
            if (mode == CertainAirMode.Check)
            {
                populated = base.PaintChunk(chunk);
                if (populated || chunk.isAboveSurface != aboveSurface || chunk.hasSmoothCandidate)
                {
                    Interlocked.Increment(ref _certainAirMismatches);
                    Debug.LogError(CertainAirVariable + " mismatch at chunk " + position.x + "," + position.y + "," + position.z +
                                   ": native populated=" + populated + " aboveSurface=" + chunk.isAboveSurface +
                                   " predicted=" + aboveSurface);
                }
                else
                {
                    Interlocked.Increment(ref _certainAirTaken);
                }
                return true;
            }
            // Skip path: no voxel is written. Only the two chunk flags are set to the predicted
            // values.
            chunk.isAboveSurface = aboveSurface;
            chunk.hasSmoothCandidate = false;
            Interlocked.Increment(ref _certainAirTaken);
            return true;
        }
        /// <summary>
        /// Column cache mode and its process-wide diagnostic counters, all reset by
        /// ResetColumnStore. They are updated without Interlocked because only the thread that owns
        /// the store reaches them.
        /// </summary>
        public const string ColumnCacheVariable = "IXDEZA_TERRAIN_COLUMN_CACHE";
        public enum ColumnCacheMode { Off, On, Check }
        public static ColumnCacheMode ColumnCache = ReadColumnCacheMode();
        public static long ColumnCacheServed;
        public static long ColumnCacheStored;
        public static long ColumnCacheMissing;
        public static long ColumnCacheRejected;
        public static long ColumnCacheChecked;
        public static long ColumnCacheMismatches;
        public static long ColumnCacheIneligible;
        public static long ColumnCacheMicros;

        /// <summary>
        /// World identity string → (column key → slab slot). At most four identities are kept;
        /// ColumnStoreAge lists them oldest first for eviction.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<long, int>> ColumnStores = new Dictionary<string, Dictionary<long, int>>();
        private static readonly List<string> ColumnStoreAge = new List<string>();
        /// <summary>
        /// Store of the current identity, selected by ColumnStoreUsable.
        /// </summary>
        private static Dictionary<long, int> ColumnStore;
        private static string _columnStoreIdentity;
        /// <summary>
        /// Managed id of the first thread that used the store. Any other thread skips the cache,
        /// because the dictionaries and slab are unsynchronized.
        /// </summary>
        private static int _columnStoreThread = -1;
        /// <summary>
        /// Biome array the eligibility check last ran on. A different array object triggers
        /// re-gating and a store switch.
        /// </summary>
        private static BiomeDefinition[] _gateBiomes;
        private static bool _columnStoreEligible;

        // The slab allocates once, ~15.75 MB, and never grows; slots recycle
        // oldest-first across the whole ring.
        private const int ColumnCacheMaxRecords = 3072;
        /// <summary>
        /// Number of world identities kept before the oldest is evicted.
        /// </summary>
        private const int ColumnStoreIdentities = 4;
        /// <summary>
        /// Slab of ColumnCacheMaxRecords records of 256 cells each: native height, corrected
        /// height, moisture, mixing weight and two biome slots. _slabKey and _slabOwner tell which
        /// identity store owns each record, so recycling can unregister it.
        /// </summary>
        private static float[] _slabNative;
        private static float[] _slabHeight;
        private static float[] _slabMoisture;
        private static float[] _slabWeight;
        private static short[] _slabBiome;
        private static short[] _slabBiomeSecondary;
        private static long[] _slabKey;
        private static Dictionary<long, int>[] _slabOwner;
        /// <summary>
        /// _slabNext is the next slot of the ring to write; _slabUsed counts occupied slots.
        /// </summary>
        private static int _slabNext, _slabUsed;
        /// <summary>
        /// Identity string cached per (world, biome array) reference pair.
        /// </summary>
        [NonSerialized] private VoxelPlay.WorldDefinition _identityWorld;
        [NonSerialized] private VoxelPlay.BiomeDefinition[] _identityBiomes;
        [NonSerialized] private string _identityText;
        /// <summary>
        /// Runs at subsystem registration, before the first scene loads. It clears all static cache
        /// state and counters and re-reads the mode, so nothing carries over between play sessions
        /// in one editor domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetColumnStore()
        {
            ColumnStores.Clear();
            ColumnStoreAge.Clear();
            ColumnStore = null;
            _slabWeight = _slabMoisture = _slabHeight = _slabNative = null;
            _slabBiomeSecondary = _slabBiome = null;
            _slabKey = null;
            _slabOwner = null;
            _slabNext = _slabUsed = 0;
            _columnStoreIdentity = null;
            _columnStoreThread = -1;
            _gateBiomes = null;
            _columnStoreEligible = false;
            ColumnCache = ReadColumnCacheMode();
            ColumnCacheIneligible = ColumnCacheMismatches = ColumnCacheChecked = ColumnCacheRejected =
                ColumnCacheMissing = ColumnCacheStored = ColumnCacheServed = 0;
            ColumnCacheMicros = 0;
        }

        public static int ColumnCacheRecords { get { return _slabUsed; } }
        /// <summary>
        /// Example: 3072 records × 256 cells × (4 float arrays × 4 bytes + 2 short arrays × 2
        /// bytes) plus 3072 × 8 key bytes = 15,753,216 bytes. Reports 0 until the slab exists.
        /// </summary>
        public static long ColumnCacheBytes
        {
            get
            {
                return _slabNative == null ? 0L
                    : (long)ColumnCacheMaxRecords * ColumnCells * (4L * 4L + 2L * 2L) + ColumnCacheMaxRecords * 8L;
            }
        }

        /// <summary>
        /// Same parsing as the certain-air mode: empty gives On, "0"/"off" gives Off, "check" gives
        /// Check.
        /// </summary>
        private static ColumnCacheMode ReadColumnCacheMode()
        {
            string value = Environment.GetEnvironmentVariable(ColumnCacheVariable);
            if (string.IsNullOrEmpty(value)) return ColumnCacheMode.On;
            value = value.Trim();
            if (value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return ColumnCacheMode.Off;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return ColumnCacheMode.Check;
            return ColumnCacheMode.On;
        }

        /// <summary>
        /// Allocates the slab once, at full size; it never grows. ColumnStoreUsable calls it only
        /// for eligible worlds.
        /// </summary>
        private static void EnsureSlab()
        {
            if (_slabNative != null) return;
            int cells = ColumnCacheMaxRecords * ColumnCells;
            _slabNative = new float[cells];
            _slabHeight = new float[cells];
            _slabMoisture = new float[cells];
            _slabWeight = new float[cells];
            _slabBiome = new short[cells];
            _slabBiomeSecondary = new short[cells];
            _slabKey = new long[ColumnCacheMaxRecords];
            _slabOwner = new Dictionary<long, int>[ColumnCacheMaxRecords];
        }

        /// <summary>
        /// Biome slot encoding: -1 for null, the array index when found by reference, and -2 when
        /// the biome is not in the array.
        /// </summary>
        private static short SlotOfBiome(BiomeDefinition[] biomes, BiomeDefinition biome)
        {
            if ((object)biome == null) return -1;
            if (biomes != null) for (int i = 0; i < biomes.Length; i++) if ((object)biomes[i] == biome) return (short)i;
            return -2;
        }

        /// <summary>
        /// Negative slots decode to null. Callers check slots with SlotUsable first, so a positive
        /// slot is always in range here.
        /// </summary>
        private static BiomeDefinition BiomeOfSlot(BiomeDefinition[] biomes, short slot)
        {
            return slot < 0 ? null : biomes[slot];
        }

        /// <summary>
        /// Slot -1 (null) is always usable; a non-negative slot must point at a non-null biome. -2
        /// is never usable.
        /// </summary>
        private static bool SlotUsable(BiomeDefinition[] biomes, short slot)
        {
            return slot == -1 || (slot >= 0 && biomes != null && slot < biomes.Length && (object)biomes[slot] != null);
        }

        /// <summary>
        /// Builds the cache key from the seed, world and generator names, height range, ground
        /// offset, step count, island width and every biome name. The result is cached until the
        /// world or biome array reference changes.
        /// </summary>
        private string ColumnStoreIdentity()
        {
            BiomeDefinition[] biomes = world != null ? world.biomes : null;
            if (_identityText != null && (object)_identityWorld == world && _identityBiomes == biomes) return _identityText;
            System.Text.StringBuilder id = new System.Text.StringBuilder();
            id.Append(world != null ? world.seed + "|" + world.name : "?")
              .Append('|').Append(name).Append('|').Append(maxHeight).Append('|').Append(minHeight)
              .Append('|').Append(groundOffset).Append('|').Append(Steps == null ? 0 : Steps.Length)
              .Append('|').Append(minIslandWidth);
            if (biomes != null) for (int i = 0; i < biomes.Length; i++)
                id.Append('|').Append(biomes[i] != null ? biomes[i].name : "-");
            _identityWorld = world; _identityBiomes = biomes; _identityText = id.ToString();
            return _identityText;
        }

        /// <summary>
        /// True when no two distinct biomes have overlapping surface zones in altitude,
        /// moisture and (where both define it) temperature.
        /// </summary>
        public static bool SurfaceZonesStrictlyApart(BiomeDefinition[] biomes)
        {
            // Checks every pair of distinct biomes, comparing only their above-ground zones.
            for (int a = 0; a < biomes.Length; a++)
            {
                if (biomes[a] == null || biomes[a].zones == null) continue;
                for (int ai = 0; ai < biomes[a].zones.Length; ai++)
                {
                    BiomeZone za = biomes[a].zones[ai];
                    if (za.underground) continue;
                    for (int b = a + 1; b < biomes.Length; b++)
                    {
                        // Skips the same biome object listed twice, so it is never compared with
                        // itself.
                        if (biomes[b] == null || biomes[b].zones == null || (object)biomes[b] == biomes[a]) continue;
                        for (int bi = 0; bi < biomes[b].zones.Length; bi++)
                        {
                            BiomeZone zb = biomes[b].zones[bi];
                            if (zb.underground) continue;
                            // Closed ranges overlap when each minimum is at or below the other
                            // maximum. Example: moisture 0.2–0.5 and 0.5–0.8 share 0.5, so they
                            // overlap.
                            bool alt = za.altitudeMin <= zb.altitudeMax && zb.altitudeMin <= za.altitudeMax;
                            bool mois = za.moistureMin <= zb.moistureMax && zb.moistureMin <= za.moistureMax;
                            // Temperature separates two zones only when both define a range.
                            bool temp = !za.HasTemperatureRange || !zb.HasTemperatureRange ||
                                        (za.temperatureMin <= zb.temperatureMax && zb.temperatureMin <= za.temperatureMax);
                            if (alt && mois && temp) return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Caches the result per biome array reference.
        /// </summary>
        private bool SurfaceZonesApart(BiomeDefinition[] biomes)
        {
            if (_pointZonesOf != biomes)
            {
                _pointZonesOf = biomes;
                _pointZonesApart = SurfaceZonesStrictlyApart(biomes);
            }
            return _pointZonesApart;
        }

        /// <summary>
        /// Refuses when the mode is Off, when painting detached, when a borrow is active or outside
        /// play mode. The first calling thread becomes the owner.
        /// </summary>
        private bool ColumnStoreUsable()
        {
            if (ColumnCache == ColumnCacheMode.Off || _worker != null || _boundedParallelColumn != null || !Application.isPlaying) return false;
            int thread = Thread.CurrentThread.ManagedThreadId;
            if (_columnStoreThread < 0) _columnStoreThread = thread;
            if (thread != _columnStoreThread) return false;
            BiomeDefinition[] biomes = world != null ? world.biomes : null;
            // On a new biome array: re-check eligibility, switch to (or create) the identity's
            // store, and move it to the newest end. When more than four identities remain, the
            // oldest one's slots are freed. Example: a fifth world evicts the first.
            if (_gateBiomes == null || biomes != _gateBiomes)
            {
                _gateBiomes = biomes;
                _columnStoreEligible = biomes != null && SurfaceZonesStrictlyApart(biomes);
                string identity = ColumnStoreIdentity();
                _columnStoreIdentity = identity;
                Dictionary<long, int> store;
                if (!ColumnStores.TryGetValue(identity, out store)) ColumnStores[identity] = store = new Dictionary<long, int>(1024);
                ColumnStore = store;
                ColumnStoreAge.Remove(identity);
                ColumnStoreAge.Add(identity);
                while (ColumnStoreAge.Count > ColumnStoreIdentities)
                {
                    Dictionary<long, int> worldStore = ColumnStores[ColumnStoreAge[0]];
                    foreach (int slot in worldStore.Values)
                    {
                        _slabOwner[slot] = null;
                        _slabUsed--;
                    }
                    ColumnStores.Remove(ColumnStoreAge[0]);
                    ColumnStoreAge.RemoveAt(0);
                }
                // Eligible worlds allocate the slab; ineligible ones keep the identity but store
                // nothing.
                if (_columnStoreEligible) EnsureSlab();
                Debug.Log("IXDEZA_COLUMN_CACHE world=" + identity + " surfaceZonesApart=" + _columnStoreEligible);
            }
            if (!_columnStoreEligible)
            {
                ColumnCacheIneligible++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the column and accepts the record only if its stored native heights equal this
        /// fill's native heights. float.Equals treats equal NaNs as equal. A matching slot is
        /// reported even in Check mode, where the method still returns false so recovery runs and
        /// StoreColumn compares the result against the record.
        /// </summary>
        private bool TryServeColumnStore(double chunkMinX, double chunkMinZ, HeightMapInfo[] output, out int recordSlot)
        {
            recordSlot = -1;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                if (!ColumnStoreUsable()) return false;
                int slot;
                if (!ColumnStore.TryGetValue(ColumnKey(chunkMinX, chunkMinZ), out slot))
                {
                    ColumnCacheMissing++;
                    return false;
                }
                int baseIndex = slot * ColumnCells;
                float[] native = _slabNative;
                for (int i = 0; i < ColumnCells; i++)
                {
                    if (!output[i].height.Equals(native[baseIndex + i]))
                    {
                        ColumnCacheRejected++;
                        return false;
                    }
                }
                recordSlot = slot;
                if (ColumnCache != ColumnCacheMode.On) return false;
                BiomeDefinition[] biomes = world.biomes;
                // Every stored biome slot must still decode against the current biome array, or
                // the record is rejected.
                for (int i = 0; i < ColumnCells; i++)
                {
                    if (!SlotUsable(biomes, _slabBiome[baseIndex + i]) ||
                        !SlotUsable(biomes, _slabBiomeSecondary[baseIndex + i]))
                    {
                        ColumnCacheRejected++;
                        recordSlot = -1;
                        return false;
                    }
                }
                for (int i = 0; i < ColumnCells; i++)
                {
                    output[i].height = _slabHeight[baseIndex + i];
                    output[i].moisture = _slabMoisture[baseIndex + i];
                    output[i].biomeMixingWeight = _slabWeight[baseIndex + i];
                    output[i].biome = BiomeOfSlot(biomes, _slabBiome[baseIndex + i]);
                    output[i].biomeSecondary = BiomeOfSlot(biomes, _slabBiomeSecondary[baseIndex + i]);
                }
                ColumnCacheServed++;
                return true;
            }
            finally { ColumnCacheMicros += (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000000L / System.Diagnostics.Stopwatch.Frequency; }
        }

        /// <summary>
        /// Decides whether GetColumnInfo copies native heights for a later store.
        /// </summary>
        private static bool ColumnStoreActive
        {
            get { return _columnStoreEligible && Thread.CurrentThread.ManagedThreadId == _columnStoreThread; }
        }

        /// <summary>
        /// Single static buffer. TakeNativeHeights copies the native heights into it before
        /// recovery changes output; only the store's owner thread reaches it.
        /// </summary>
        private static readonly float[] NativeScratch = new float[ColumnCells];
        private static float[] TakeNativeHeights(HeightMapInfo[] output)
        {
            for (int i = 0; i < ColumnCells; i++) NativeScratch[i] = output[i].height;
            return NativeScratch;
        }

        /// <summary>Stores a recovered column; under check mode an already stored
        /// column is compared value for value against the fresh fill.</summary>
        private void StoreColumn(double chunkMinX, double chunkMinZ, float[] native, HeightMapInfo[] output, int existing)
        {
            // Times the whole store or check.
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                if (native == null || !ColumnStoreUsable()) return;
                BiomeDefinition[] biomes = world.biomes;
                // Check path: compares the fresh fill with the existing record cell by cell and
                // stops at the first differing cell. Errors are logged only while the process-wide
                // mismatch count is below 4.
                if (existing >= 0)
                {
                    ColumnCacheChecked++;
                    int baseIndex = existing * ColumnCells;
                    bool match = true;
                    for (int i = 0; i < ColumnCells && match; i++)
                    {
                        bool h = output[i].height.Equals(_slabHeight[baseIndex + i]);
                        bool m = output[i].moisture.Equals(_slabMoisture[baseIndex + i]);
                        bool b = SlotOfBiome(biomes, output[i].biome) == _slabBiome[baseIndex + i] &&
                                 SlotOfBiome(biomes, output[i].biomeSecondary) == _slabBiomeSecondary[baseIndex + i];
                        bool w = output[i].biomeMixingWeight.Equals(_slabWeight[baseIndex + i]);
                        match = h && m && b && w;
                        if (!match && ColumnCacheMismatches < 4)
                            Debug.LogError(ColumnCacheVariable + " check mismatch at column " + chunkMinX + "," + chunkMinZ +
                                           " cell " + i + " height=" + h + " moisture=" + m + " biome=" + b + " weight=" + w);
                    }
                    if (!match) ColumnCacheMismatches++;
                    return;
                }
                long key = ColumnKey(chunkMinX, chunkMinZ);
                // An existing record for the key is kept, never overwritten.
                if (ColumnStore.ContainsKey(key)) return;
                // A column with a biome missing from the array (slot -2) is not stored, because it
                // could not be decoded later.
                for (int i = 0; i < ColumnCells; i++)
                    if (SlotOfBiome(biomes, output[i].biome) == -2 ||
                        SlotOfBiome(biomes, output[i].biomeSecondary) == -2) return;

                // Writes into the next ring slot. A slot still owned by any identity store first
                // loses that store's entry. Example: the 3073rd store reuses slot 0.
                int slot = _slabNext;
                _slabNext = (_slabNext + 1) % ColumnCacheMaxRecords;
                if (_slabOwner[slot] != null)
                {
                    _slabOwner[slot].Remove(_slabKey[slot]);
                    _slabUsed--;
                }
                int at = slot * ColumnCells;
                // Stored native heights are the ones TryServeColumnStore compares against later
                // fills.
                Array.Copy(native, 0, _slabNative, at, ColumnCells);
                for (int i = 0; i < ColumnCells; i++)
                {
                    _slabHeight[at + i] = output[i].height;
                    _slabMoisture[at + i] = output[i].moisture;
                    _slabWeight[at + i] = output[i].biomeMixingWeight;
                    _slabBiome[at + i] = SlotOfBiome(biomes, output[i].biome);
                    _slabBiomeSecondary[at + i] = SlotOfBiome(biomes, output[i].biomeSecondary);
                }
                _slabKey[slot] = key;
                _slabOwner[slot] = ColumnStore;
                _slabUsed++;
                ColumnStore[key] = slot;
                ColumnCacheStored++;
            }
            finally { ColumnCacheMicros += (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000000L / System.Diagnostics.Stopwatch.Frequency; }
        }
        /// <summary>
        /// Prefetch is off unless the variable is set; it has its own diagnostic counters.
        /// </summary>
        public const string ColumnPrefetchVariable = "IXDEZA_TERRAIN_COLUMN_PREFETCH";
        public enum ColumnPrefetchMode { Off, On, Check }
        public static ColumnPrefetchMode ColumnPrefetch = ReadColumnPrefetchMode();
        public static long PrefetchScheduled, PrefetchServed, PrefetchNotReady, PrefetchRejected;
        public static long PrefetchDiscarded, PrefetchFailures, PrefetchCheckMismatches;

        /// <summary>
        /// Four concurrent jobs. Up to 64 upcoming chunks are peeked per pump, and a finished,
        /// unserved job is dropped after 120 pumps.
        /// </summary>
        private const int PrefetchSlots = 4;
        private const int PrefetchPeek = 64;
        private const int PrefetchMaxAge = 120;
        /// <summary>
        /// Job states stored in ColumnJob.State.
        /// </summary>
        private const int ColumnFree = 0;
        private const int ColumnQueued = 1;
        private const int ColumnRunning = 2;
        private const int ColumnDone = 3;
        /// <summary>
        /// _prefetchFrame limits pumping to once per frame; _prefetchThread is the only thread that
        /// may consume results.
        /// </summary>
        [NonSerialized] private int _prefetchFrame = -1, _prefetchThread = -1;
        [NonSerialized] private ColumnJob[] _prefetchSlots;
        [NonSerialized] private Dictionary<long, ColumnJob> _prefetchByKey;
        /// <summary>
        /// Keys already filled on the main path. They are never prefetched again.
        /// </summary>
        [NonSerialized] private HashSet<long> _filledColumns;
        [NonSerialized] private Vector3Int[] _prefetchPeek;
        /// <summary>
        /// Once set, prefetch stays off until DisposeColumnPrefetch clears it.
        /// </summary>
        [NonSerialized] private string _prefetchRefusal;

        public static void ResetColumnPrefetchCounters()
        {
            PrefetchScheduled = PrefetchServed = PrefetchNotReady = PrefetchRejected =
                PrefetchDiscarded = PrefetchFailures = PrefetchCheckMismatches = 0;
        }

        /// <summary>
        /// Unlike the other modes, empty or unknown values mean Off; "1" or "on" enable it.
        /// </summary>
        private static ColumnPrefetchMode ReadColumnPrefetchMode()
        {
            string value = Environment.GetEnvironmentVariable(ColumnPrefetchVariable);
            if (string.IsNullOrEmpty(value)) return ColumnPrefetchMode.Off;
            value = value.Trim();
            if (value == "1" || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) return ColumnPrefetchMode.On;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return ColumnPrefetchMode.Check;
            return ColumnPrefetchMode.Off;
        }

        /// <summary>
        /// Chunk coordinates from the floored minimum corner: x in the high 32 bits, z in the low
        /// 32 bits. Example: minX -16 and minZ 32 give cx -1 and cz 2, so the key is
        /// 0xFFFFFFFF00000002.
        /// </summary>
        private static long ColumnKey(double minX, double minZ)
        {
            long cx = (long)Math.Floor(minX / 16.0), cz = (long)Math.Floor(minZ / 16.0);
            return (cx << 32) ^ (cz & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Runs at most once per frame after each foreground paint. If the graph is no longer
        /// initialized, it tears prefetch down.
        /// </summary>
        private void PumpColumnPrefetch()
        {
            if (ColumnPrefetch == ColumnPrefetchMode.Off || _prefetchRefusal != null || _worker != null || _boundedParallelColumn != null || env == null ||
                !Application.isPlaying) return;
            if (!isInitialized)
            {
                DisposeColumnPrefetch();
                return;
            }
            int frame = Time.frameCount;
            if (frame == _prefetchFrame) return;
            _prefetchFrame = frame;
            if (!EnsureColumnPrefetch()) return;
            // Ages slots that are not queued or running. A finished job older than 120 pumps is
            // dropped from the map and freed. Free slots age too, but reuse resets their age.
            foreach (ColumnJob job in _prefetchSlots)
            {
                if (job.State == ColumnQueued || job.State == ColumnRunning) continue;
                if (++job.Age > PrefetchMaxAge && Volatile.Read(ref job.State) == ColumnDone)
                {
                    _prefetchByKey.Remove(job.Key);
                    PrefetchDiscarded++;
                    Volatile.Write(ref job.State, ColumnFree);
                }
            }
            // Peeked chunk coordinates are scaled by 16 to each column's minimum world corner.
            int count = env.PeekUpcomingChunkCreations(_prefetchPeek, PrefetchPeek);
            for (int i = 0; i < count; i++)
            {
                double minX = _prefetchPeek[i].x * 16.0, minZ = _prefetchPeek[i].z * 16.0;
                long key = ColumnKey(minX, minZ);
                // Skips columns already filled or already pending. Scheduling stops at the first
                // moment no slot is free.
                if (_filledColumns.Contains(key) || _prefetchByKey.ContainsKey(key)) continue;
                ColumnJob slot = null;
                foreach (ColumnJob job in _prefetchSlots)
                    if (Volatile.Read(ref job.State) == ColumnFree) { slot = job; break; }
                if (slot == null) return;
                slot.MinX = minX;
                slot.MinZ = minZ;
                slot.Key = key;
                slot.Age = 0;
                slot.Failure = null;
                _prefetchByKey[key] = slot;
                // The job is published as Queued before it is queued on the pool, and RunColumnJob
                // only starts from that state.
                Volatile.Write(ref slot.State, ColumnQueued);
                PrefetchScheduled++;
                // If the pool refuses the item, the slot is returned and the key unmapped.
                if (!ThreadPool.UnsafeQueueUserWorkItem(slot.Callback, null))
                {
                    _prefetchByKey.Remove(key);
                    Volatile.Write(ref slot.State, ColumnFree);
                }
            }
        }

        /// <summary>
        /// Builds prefetch lazily. The graph must support split recovery with recorded replay, and
        /// so must each of the four worker clones. Any refusal is recorded and blocks later
        /// attempts.
        /// </summary>
        private bool EnsureColumnPrefetch()
        {
            if (_prefetchSlots != null) return true;
            if (_prefetchRefusal != null || env == null || !isInitialized) return false;
            bool split;
            if (!CanSplitColumnRecovery(out split) || !split || !PrepareColumnReplayArguments())
            {
                _prefetchRefusal = "column recovery does not split or replay here";
                return false;
            }
            _prefetchThread = Thread.CurrentThread.ManagedThreadId;
            _prefetchSlots = new ColumnJob[PrefetchSlots];
            _prefetchByKey = new Dictionary<long, ColumnJob>();
            _filledColumns = _filledColumns ?? new HashSet<long>();
            _prefetchPeek = new Vector3Int[PrefetchPeek];
            for (int i = 0; i < PrefetchSlots; i++)
            {
                ColumnJob job;
                try { job = new ColumnJob { Clone = CreateWorkerClone() }; }
                catch (Exception)
                {
                    DisposeColumnPrefetch();
                    _prefetchRefusal = "worker clone did not initialize";
                    return false;
                }
                if (!job.Clone.CanSplitColumnRecovery(out split) || !split || !job.Clone.PrepareColumnReplayArguments())
                {
                    UnityEngine.Object.DestroyImmediate(job.Clone);
                    DisposeColumnPrefetch();
                    _prefetchRefusal = "worker clone cannot record the column replay";
                    return false;
                }
                // `job` is declared inside the loop, so each callback captures its own slot.
                job.Callback = state => RunColumnJob(job);
                _prefetchSlots[i] = job;
            }
            return true;
        }

        // Test seam: fill one column off-thread and wait for the result, bypassing the
        // play-mode gate.
        internal bool PrefetchColumnForTests(double minX, double minZ, int timeoutMs)
        {
            // Queues one column and polls in 1 ms sleeps until the job is done or the timeout
            // passes. It returns false when prefetch cannot start, the key is already pending, no
            // slot is free, or the wait times out.
            if (!EnsureColumnPrefetch()) return false;
            long key = ColumnKey(minX, minZ);
            if (_prefetchByKey.ContainsKey(key)) return false;
            ColumnJob slot = null;
            foreach (ColumnJob job in _prefetchSlots)
                if (Volatile.Read(ref job.State) == ColumnFree) { slot = job; break; }
            if (slot == null) return false;
            slot.MinX = minX;
            slot.MinZ = minZ;
            slot.Key = key;
            slot.Age = 0;
            slot.Failure = null;
            _prefetchByKey[key] = slot;
            Volatile.Write(ref slot.State, ColumnQueued);
            ThreadPool.UnsafeQueueUserWorkItem(slot.Callback, null);
            System.Diagnostics.Stopwatch guard = System.Diagnostics.Stopwatch.StartNew();
            while (Volatile.Read(ref slot.State) != ColumnDone && guard.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(1);
            return Volatile.Read(ref slot.State) == ColumnDone;
        }

        /// <summary>
        /// Runs on a pool thread. The compare-exchange from Queued to Running means a job that
        /// DisposeColumnPrefetch cancelled (Queued moved to Done) is skipped.
        /// </summary>
        private static void RunColumnJob(ColumnJob job)
        {
            if (Interlocked.CompareExchange(ref job.State, ColumnRunning, ColumnQueued) != ColumnQueued) return;
            try
            {
                VoxelPlay4WaterAwareTerrain3DGenerator clone = job.Clone;
                // Fills the base column on the clone, so the main generator's state is not
                // touched.
                clone.NativeColumnInfo(job.MinX, job.MinZ, job.Native);
                int stepCount = clone._waterSteps.Length;
                if (job.Scratch == null || job.Scratch.Length != stepCount) job.Scratch = new float[stepCount];
                int ceiling = Mathf.FloorToInt(clone.maxHeight + clone.groundOffset.y);
                int width = clone._climateSteps.Length * 3;
                // Reserves, per cell, one argument row for each level scanned above the native
                // height. Each row holds 3 floats per climate step. Example: ceiling 100 and
                // native 60.4 give 40 rows; with 2 climate steps the width is 6, so 240 floats.
                int total = 0;
                for (int i = 0; i < ColumnCells; i++)
                {
                    job.ArgumentOffset[i] = total;
                    total += Math.Max(0, ceiling - Mathf.FloorToInt(job.Native[i].height)) * width;
                }
                if (job.Arguments.Length < total) job.Arguments = new float[total];
                for (int i = 0; i < ColumnCells; i++)
                {
                    int count;
                    job.Heights[i] = clone.ScanAndRecordColumn(job.MinX + i % 16, job.MinZ + i / 16, job.Native[i].height,
                        job.Scratch, ceiling, job.Arguments, job.ArgumentOffset[i], out count);
                    job.ArgumentCount[i] = count;
                }
            }
            catch (Exception failure) { job.Failure = failure; }
            finally
            {
                // Done is written in `finally`, so disposal waits and serving always see the job
                // finish, even after a failure.
                Volatile.Write(ref job.State, ColumnDone);
            }
        }

        /// <summary>
        /// Calls the base fill directly, skipping this class's override and its recovery, cache and
        /// borrow handling.
        /// </summary>
        private void NativeColumnInfo(double chunkMinX, double chunkMinZ, HeightMapInfo[] output)
        {
            base.GetColumnInfo(chunkMinX, chunkMinZ, output);
        }

        /// <summary>
        /// Serves prefetched results only on the prefetch thread. In Check mode it serves into a
        /// copy, then recomputes the column normally from the same cursor start and compares both
        /// the cells and the resulting biome cursor. It returns true whenever a job was served, so
        /// the caller does not recover again.
        /// </summary>
        private bool ServeOrCheckColumnPrefetch(double chunkMinX, double chunkMinZ,
                                                 HeightMapInfo[] output, float[] scratch)
        {
            if (ColumnPrefetch == ColumnPrefetchMode.Off || _prefetchByKey == null || _worker != null ||
                Thread.CurrentThread.ManagedThreadId != _prefetchThread) return false;
            if (ColumnPrefetch == ColumnPrefetchMode.On)
                return TryServeColumnPrefetch(chunkMinX, chunkMinZ, output, scratch);
            HeightMapInfo[] expected = (HeightMapInfo[])output.Clone();
            int before = ReadBiomeCursor();
            if (!TryServeColumnPrefetch(chunkMinX, chunkMinZ, expected, scratch)) return false;
            int filled = ReadBiomeCursor();
            // Rewinds the cursor, so the recomputation starts from the same position the served
            // replay did.
            WriteBiomeCursor(before);
            RecoverColumn(chunkMinX, chunkMinZ, output, scratch);
            bool identical = filled == ReadBiomeCursor();
            for (int i = 0; identical && i < output.Length; i++)
                identical = output[i].height.Equals(expected[i].height) &&
                            output[i].moisture.Equals(expected[i].moisture) &&
                            (object)output[i].biome == expected[i].biome &&
                            (object)output[i].biomeSecondary == expected[i].biomeSecondary &&
                            output[i].biomeMixingWeight.Equals(expected[i].biomeMixingWeight);
            if (!identical) if (++PrefetchCheckMismatches <= 4)
                Debug.LogError(ColumnPrefetchVariable + " check mismatch at column " + chunkMinX + "," + chunkMinZ);
            return true;
        }

        /// <summary>
        /// Uses the job only if it is done and was computed for exactly these coordinates. The job
        /// leaves the map either way, and `finally` frees its slot.
        /// </summary>
        private bool TryServeColumnPrefetch(double chunkMinX, double chunkMinZ, HeightMapInfo[] output, float[] scratch)
        {
            if (_prefetchByKey == null) return false;
            ColumnJob job;
            if (!_prefetchByKey.TryGetValue(ColumnKey(chunkMinX, chunkMinZ), out job)) return false;
            if (Volatile.Read(ref job.State) != ColumnDone || job.MinX != chunkMinX || job.MinZ != chunkMinZ)
            {
                PrefetchNotReady++;
                return false;
            }
            _prefetchByKey.Remove(ColumnKey(chunkMinX, chunkMinZ));
            try
            {
                if (job.Failure != null)
                {
                    if (++PrefetchFailures <= 4) Debug.LogWarning(ColumnPrefetchVariable + " worker failed, legacy fill: " + job.Failure);
                    return false;
                }
                // The clone's native heights must match this fill's native heights, or the
                // recorded scan may not apply.
                for (int i = 0; i < output.Length; i++)
                    if (!output[i].height.Equals(job.Native[i].height))
                    {
                        PrefetchRejected++;
                        return false;
                    }
                bool wantSplit;
                // The graph must still split and replay here, with the same number of climate
                // steps as the clone recorded.
                if (!CanSplitColumnRecovery(out wantSplit) || !wantSplit || !PrepareColumnReplayArguments() ||
                    job.Clone._climateSteps.Length != _climateSteps.Length)
                {
                    PrefetchRejected++;
                    return false;
                }
                // Replays every cell's recorded lookups in row order, even cells that did not
                // rise, so biome cursor effects occur in the same order as a serial scan. Rising
                // cells then re-evaluate density at the new height and take their recovered biome.
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        int index = y * 16 + x;
                        ref HeightMapInfo info = ref output[index];
                        float corrected = job.Heights[index];
                        bool rose = corrected > info.height;
                        ReplayColumnArguments(job.Arguments, job.ArgumentOffset[index], job.ArgumentCount[index]);
                        if (rose)
                        {
                            double wx = chunkMinX + x, wz = chunkMinZ + y;
                            EvaluateDensity(wx, corrected, wz, scratch, null);
                            info.height = corrected;
                            ApplyRecoveredBiome(ref info, corrected, scratch);
                        }
                    }
                PrefetchServed++;
                return true;
            }
            finally { Volatile.Write(ref job.State, ColumnFree); }
        }

        private void NoteColumnFilled(double chunkMinX, double chunkMinZ)
        {
            // Only tracked while prefetch is on and the paint is not detached.
            if (ColumnPrefetch == ColumnPrefetchMode.Off || _worker != null) return;
            (_filledColumns ?? (_filledColumns = new HashSet<long>())).Add(ColumnKey(chunkMinX, chunkMinZ));
        }

        /// <summary>
        /// Clears all prefetch state and the refusal. A still-queued job is cancelled by moving it
        /// from Queued to Done; a running one is waited for before its clone is destroyed.
        /// </summary>
        internal void DisposeColumnPrefetch()
        {
            ColumnJob[] jobs = _prefetchSlots;
            _prefetchSlots = null;
            _prefetchByKey = null;
            _filledColumns = null;
            _prefetchRefusal = null;
            if (jobs == null) return;
            foreach (ColumnJob job in jobs)
                if (job != null)
                {
                    if (Interlocked.CompareExchange(ref job.State, ColumnDone, ColumnQueued) != ColumnQueued)
                        while (Volatile.Read(ref job.State) == ColumnRunning) Thread.Sleep(0);
                    if (job.Clone != null) UnityEngine.Object.DestroyImmediate(job.Clone);
                }
        }

        /// <summary>Recovers the missed surface of a column: split parallel scan when
        /// the graph allows it, otherwise the serial scan.</summary>
        private void RecoverColumn(double chunkMinX, double chunkMinZ, HeightMapInfo[] output, float[] scratch)
        {
            bool wantSplit;
            // An empty scratch means no steps. CorrectColumn's scans then return the native height
            // unchanged.
            if (scratch.Length != 0 && CanSplitColumnRecovery(out wantSplit))
                CorrectColumnSplit(chunkMinX, chunkMinZ, output, scratch, wantSplit);
            else CorrectColumn(chunkMinX, chunkMinZ, output, scratch);
        }
        public const string ColumnReplayVariable = "IXDEZA_TERRAIN_COLUMN_REPLAY";
        public enum ColumnReplayMode { Off, On, Check }
        public static ColumnReplayMode ColumnReplay = ReadColumnReplayMode();
        /// <summary>
        /// Static, non-public biome cursor of the environment. Replays and checks read it and write
        /// it back around their calls.
        /// </summary>
        private static readonly FieldInfo BiomeCursorField =
            typeof(VoxelPlayEnvironment).GetField("biomeStartLoop", BindingFlags.Static | BindingFlags.NonPublic);
        public static long ColumnReplayColumns, ColumnReplayCalls, ColumnReplayChecked, ColumnReplayMismatches;
        /// <summary>
        /// Indices of enabled climate steps, and per index whether it takes a temperature input.
        /// </summary>
        [NonSerialized] private int[] _climateSteps;
        [NonSerialized] private bool[] _climateHasTemp;
        /// <summary>
        /// Skip masks used when a scan records arguments. _argOwner and _argDensityOwner remember
        /// which source masks they were built from.
        /// </summary>
        [NonSerialized] private bool[] _argPrimeSkip, _argScanSkip;
        [NonSerialized] private bool[] _argOwner, _argDensityOwner;
        /// <summary>
        /// Per-thread scratch for ColumnScan.Scan, so parallel scans never share buffers.
        /// </summary>
        [ThreadStatic] private static float[] _recoveryScratch;
        /// <summary>
        /// Steps that a legacy replay may skip. Null means the climate inputs cannot be isolated.
        /// </summary>
        [NonSerialized] private bool[] _biomeReplaySkip;
        [NonSerialized] private bool[] _biomeReplayOwner;
        /// <summary>
        /// Density-scan masks: prime skips every step after the density terminal; scan also skips
        /// column-invariant steps.
        /// </summary>
        [NonSerialized] private bool[] _densityPrimeSkip;
        [NonSerialized] private bool[] _densityScanSkip;
        [NonSerialized] private bool _biomeReplayNeeded;
        /// <summary>
        /// Per-thread argument buffer reused by CorrectColumnSplit; it only grows.
        /// </summary>
        [ThreadStatic] private static float[] _argumentBuffer;

        public static void ResetColumnReplayCounters() { ColumnReplayColumns = ColumnReplayCalls = ColumnReplayChecked = ColumnReplayMismatches = 0; }

        /// <summary>
        /// Same parsing as the column cache: empty gives On, "0"/"off" gives Off, "check" gives
        /// Check.
        /// </summary>
        private static ColumnReplayMode ReadColumnReplayMode()
        {
            string value = Environment.GetEnvironmentVariable(ColumnReplayVariable);
            if (string.IsNullOrEmpty(value)) return ColumnReplayMode.On;
            value = value.Trim();
            if (value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return ColumnReplayMode.Off;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return ColumnReplayMode.Check;
            return ColumnReplayMode.On;
        }

        public static int ReadBiomeCursor()
        {
            // -1 when the field is missing or not an int.
            object value = BiomeCursorField?.GetValue(null);
            if (value is int) return (int)value;
            return -1;
        }

        public static void WriteBiomeCursor(int value)
        {
            if (BiomeCursorField != null) BiomeCursorField.SetValue(null, value);
        }

        /// <summary>Builds the climate step list and the skip masks used when a column
        /// scan records its biome lookup arguments for a later replay.</summary>
        private bool PrepareColumnReplayArguments()
        {
            Terrain3DStepData[] steps = _waterSteps;
            bool[] invariant = _biomeReplaySkip;
            bool[] invariantScans = _densityScanSkip;
            // Requires the masks CanSplitColumnRecovery builds, sized to the current steps, and
            // the cursor field.
            if (steps == null || invariant == null || invariantScans == null ||
                invariant.Length != steps.Length || invariantScans.Length != steps.Length ||
                BiomeCursorField == null) return false;
            // Rebuilt only when either source mask array changes.
            if (_argOwner == invariant && _argDensityOwner == invariantScans) return _climateSteps != null;
            _argOwner = invariant;
            _argDensityOwner = invariantScans;
            int count = 0;
            for (int i = 0; i < steps.Length; i++)
                if (steps[i].enabled && steps[i].operation == ClimateBiomeStep) count++;
            int[] indices = new int[count];
            bool[] temperature = new bool[count];
            bool[] prime = new bool[steps.Length];
            bool[] scan = new bool[steps.Length];
            // A scan row skips a step only if both the biome replay and the density scan can skip
            // it.
            for (int i = 0; i < steps.Length; i++)
                scan[i] = invariant[i] && invariantScans[i];
            for (int i = 0, next = 0; i < steps.Length; i++)
                if (steps[i].enabled && steps[i].operation == ClimateBiomeStep)
                {
                    indices[next] = i;
                    // A temperature input exists when param3 is positive and param, used as an
                    // index, is in range.
                    int temp = (int)steps[i].param;
                    temperature[next] = steps[i].param3 > 0f && temp < steps.Length && temp >= 0;
                    // Climate steps are skipped in both the first and later evaluations, because
                    // their lookups are recorded for replay instead of being run.
                    prime[i] = true; scan[i] = true;
                    next++;
                }
            _climateSteps = indices; _climateHasTemp = temperature; _argPrimeSkip = prime; _argScanSkip = scan;
            return true;
        }

        /// <summary>The recovery scan fused with climate argument recording.</summary>
        private float ScanAndRecordColumn(double wx, double wz, float nativeHeight, float[] sv, int top,
                                          float[] output, int offset, out int count)
        {
            Terrain3DStepData[] steps = _waterSteps;
            int n = steps.Length;
            double originX = wx - groundOffset.x, originZ = wz - groundOffset.z;
            int slot = offset;
            bool inDensity = true;
            float corrected = nativeHeight;
            // Scans from `top` down to the first row above the floored native height, the same
            // rows ScanMissedSurface covers.
            for (int y = top; y > Mathf.FloorToInt(nativeHeight); y--)
            {
                // The first row evaluates with the prime mask, later rows with the scan mask.
                float density = EvaluateDensity(wx, y, wz, sv, inDensity ? _argPrimeSkip : _argScanSkip);
                inDensity = false;
                // The first solid row becomes the corrected height. Its arguments are not
                // recorded, so a cell records one row per air level it passed.
                if (density > 0f) { corrected = y; break; }
                for (int s = 0; s < _climateSteps.Length; s++)
                {
                    ref Terrain3DStepData step = ref steps[_climateSteps[s]];
                    // An input index outside the step range leaves the default value 0.5.
                    float x = 0.5f, z = 0.5f, temp = 0f;
                    int i0 = step.inputIndex0, i1 = step.inputIndex1;
                    if (i0 >= 0 && i0 < n) x = sv[i0];
                    if (i1 >= 0 && i1 < n) z = sv[i1];
                    bool hasTemp = _climateHasTemp[s];
                    if (hasTemp) temp = sv[(int)step.param];
                    float randomness = step.param2;
                    // Jitter comes from stateless WorldRand samples taken at the column origin;
                    // each axis uses its own fixed coordinate offset.
                    if (randomness > 0f)
                    {
                        x += (WorldRand.GetValueNoState(originX, originZ) - 0.5f) * randomness;
                        z += (WorldRand.GetValueNoState(originX + 9173, originZ + 4271) - 0.5f) * randomness;
                        if (hasTemp) temp += (WorldRand.GetValueNoState(originX - 6829, originZ - 1543) - 0.5f) * randomness;
                    }
                    // One triple per climate step: scaled x, z, and temperature (0 when the step
                    // has none).
                    output[slot++] = x * maxHeight;
                    output[slot++] = z;
                    output[slot++] = temp;
                }
            }
            // Count is in floats, always a multiple of 3.
            count = slot - offset;
            return corrected;
        }

        /// <summary>
        /// Calls env.GetBiome once per recorded triple. Check mode compares the effect of these
        /// calls on the biome cursor with a legacy re-evaluation.
        /// </summary>
        private void ReplayColumnArguments(float[] args, int offset, int count)
        {
            if ((object)env == null || (object)env.world == null || env.world.biomes == null) return;
            int width = _climateSteps.Length;
            for (int i = 0; i < count; i += 3)
            {
                // Triple t came from climate step t % width, which decides whether its temperature
                // is passed.
                if (_climateHasTemp[i / 3 % width]) env.GetBiome(args[offset + i], args[offset + i + 1], args[offset + i + 2]);
                else env.GetBiome(args[offset + i], args[offset + i + 1]);
            }
            ColumnReplayCalls += (long)count / 3;
        }

        /// <summary>
        /// Split recovery needs the global switch, an invariant mask that matches the steps, at
        /// least 3 processors and a valid density terminal read through reflection. It is refused
        /// when any climate step sits at or before the density terminal.
        /// </summary>
        private bool CanSplitColumnRecovery(out bool replayBiomeHistory)
        {
            replayBiomeHistory = false;
            Terrain3DStepData[] steps = _waterSteps;
            bool[] invariant = _columnInvariantSteps;
            if (!ParallelColumnRecovery || steps == null || invariant == null || steps.Length == 0 ||
                steps.Length != invariant.Length || Environment.ProcessorCount < 3) return false;
            object terminalValue = NativeDensityTerminal?.GetValue(this);
            if (!(terminalValue is int)) return false;
            int terminal = (int)terminalValue;
            if (terminal < 0 || terminal >= steps.Length) return false;
            // The replay mask is rebuilt only when the invariant mask object changes, and the
            // density masks are then forced to rebuild.
            if (_biomeReplayOwner != invariant)
            {
                _biomeReplaySkip = ResolveBiomeReplay(steps, invariant, out _biomeReplayNeeded);
                _biomeReplayOwner = invariant;
                _densityPrimeSkip = null;
            }
            if (_biomeReplaySkip == null) return false;
            for (int i = 0; i <= terminal; i++)
                if (steps[i].enabled && steps[i].operation == ClimateBiomeStep) return false;
            // Rebuilds the density masks when they are missing or do not fit the current terminal.
            // Example: terminal 3 of 6 steps gives prime = [F,F,F,F,T,T], and scan = prime OR
            // invariant.
            if (_densityPrimeSkip == null || _densityPrimeSkip.Length != steps.Length ||
                (terminal + 1 < steps.Length && !_densityPrimeSkip[terminal + 1]) || _densityPrimeSkip[terminal])
            {
                bool[] prime = new bool[steps.Length];
                bool[] scan = new bool[steps.Length];
                for (int i = 0; i < steps.Length; i++)
                {
                    prime[i] = i > terminal;
                    scan[i] = i > terminal || invariant[i];
                }
                _densityScanSkip = scan;
                _densityPrimeSkip = prime;
            }
            replayBiomeHistory = _biomeReplayNeeded;
            return true;
        }

        /// <summary>
        /// Starts with every step skippable, then unskips each enabled climate step and, through
        /// KeepReplayInput, each input it depends on. A null result means some dependency cannot be
        /// traced, so no split happens.
        /// </summary>
        private static bool[] ResolveBiomeReplay(Terrain3DStepData[] steps, bool[] invariant, out bool needed)
        {
            needed = false;
            bool[] skip = new bool[steps.Length];
            for (int i = 0; i < skip.Length; i++) skip[i] = true;
            for (int i = 0; i < steps.Length; i++)
            {
                Terrain3DStepData step = steps[i];
                if (step.enabled && step.operation == ClimateBiomeStep)
                {
                    needed = true;
                    skip[i] = false;
                    if (!KeepReplayInput(steps, invariant, skip, step.inputIndex0, i) ||
                        !KeepReplayInput(steps, invariant, skip, step.inputIndex1, i)) return null;
                    if (step.param3 > 0f && !KeepReplayInput(steps, invariant, skip, (int)step.param, i)) return null;
                }
            }
            return skip;
        }

        /// <summary>
        /// A negative input reads nothing. An input must come before its reader. Invariant inputs
        /// stay skipped, because their value does not change down the column. Other steps are
        /// unskipped and followed through their own inputs for the listed codes; any other code
        /// refuses.
        /// </summary>
        private static bool KeepReplayInput(Terrain3DStepData[] steps, bool[] invariant, bool[] skip, int input, int reader)
        {
            if (input < 0) return true;
            if (input >= reader) return false;
            if (invariant[input]) return true;
            Terrain3DStepData step = steps[input];
            switch ((int)step.operation)
            {
                case 111:
                    skip[input] = false;
                    return true;
                case 101:
                case 300: case 301: case 302: case 303: case 304: case 305: case 306: case 307: case 308:
                case 400: case 401:
                    skip[input] = false;
                    return KeepReplayInput(steps, invariant, skip, step.inputIndex0, input);
                case 350: case 351: case 352: case 353: case 354:
                    skip[input] = false;
                    return KeepReplayInput(steps, invariant, skip, step.inputIndex0, input) &&
                           KeepReplayInput(steps, invariant, skip, step.inputIndex1, input);
                default:
                    return false;
            }
        }

        private void CorrectColumnSplit(double chunkMinX, double chunkMinZ, HeightMapInfo[] output, float[] scratch, bool replayBiomeHistory)
        {
            // Native heights are copied first, because output cells change as results are applied.
            ColumnScan scan = new ColumnScan
            {
                Owner = this, MinX = chunkMinX, MinZ = chunkMinZ, StepCount = scratch.Length,
                Native = new float[ColumnCells], Heights = new float[ColumnCells], State = new int[ColumnCells],
                PrimeSkip = _densityPrimeSkip, ScanSkip = _densityScanSkip
            };
            for (int i = 0; i < scan.Native.Length; i++) scan.Native[i] = output[i].height;
            int top = Mathf.FloorToInt(maxHeight + groundOffset.y);
            ColumnReplayMode replay = replayBiomeHistory ? ColumnReplay : ColumnReplayMode.Off;
            // Recording is used only when replay is wanted and the argument masks build.
            if (replay != ColumnReplayMode.Off && PrepareColumnReplayArguments())
            {
                int width = _climateSteps.Length * 3;
                int total = 0;
                scan.ArgumentOffset = new int[ColumnCells];
                scan.ArgumentCount = new int[ColumnCells];
                for (int i = 0; i < scan.Native.Length; i++)
                {
                    scan.ArgumentOffset[i] = total;
                    // Same sizing as RunColumnJob: one row per level above the native height, 3
                    // floats per climate step.
                    total += Math.Max(0, top - Mathf.FloorToInt(scan.Native[i])) * width;
                }
                float[] buffer = _argumentBuffer;
                if (buffer == null || buffer.Length < total) _argumentBuffer = buffer = new float[Math.Max(total, 1024)];
                scan.Arguments = buffer;
                scan.Top = top;
                scan.RecordArguments = true;
            }
            else replay = ColumnReplayMode.Off;
            // Up to 12 pool workers, leaving one processor for the main thread.
            // UnsafeQueueUserWorkItem does not flow the execution context.
            int workers = Math.Min(Environment.ProcessorCount - 1, 12);
            for (int i = 0; i < workers; i++) ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(scan.Run), null);
            bool[] replaySkip = _biomeReplaySkip;
            // Consumes cells in row order on the main thread, so biome replay and biome assignment
            // happen in serial order however the workers finish.
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    int index = y * 16 + x;
                    float corrected = scan.Await(index);
                    ref HeightMapInfo info = ref output[index];
                    bool rose = corrected > info.height;
                    double wx = chunkMinX + x, wz = chunkMinZ + y;
                    if (replayBiomeHistory)
                    {
                        // The legacy replay stops at the corrected row when the cell rose,
                        // otherwise at the floored native height, covering the same rows the scan
                        // passed.
                        int stop = rose ? (int)corrected : Mathf.FloorToInt(info.height);
                        // Off re-evaluates the rows; On replays the recorded arguments; Check does
                        // both from the same cursor start and logs the first mismatches.
                        if (replay == ColumnReplayMode.Off) ReplayColumnLegacy(wx, wz, top, stop, scratch, replaySkip);
                        else if (replay == ColumnReplayMode.On)
                            ReplayColumnArguments(scan.Arguments, scan.ArgumentOffset[index], scan.ArgumentCount[index]);
                        else
                        {
                            int before = ReadBiomeCursor();
                            ReplayColumnArguments(scan.Arguments, scan.ArgumentOffset[index], scan.ArgumentCount[index]);
                            int replayed = ReadBiomeCursor();
                            WriteBiomeCursor(before);
                            ReplayColumnLegacy(wx, wz, top, stop, scratch, replaySkip);
                            ColumnReplayChecked++;
                            if (replayed != ReadBiomeCursor() && ++ColumnReplayMismatches <= 4)
                                Debug.LogError(ColumnReplayVariable + " check mismatch at column " + wx + "," + wz);
                        }
                        if (replay != ColumnReplayMode.Off) ColumnReplayColumns++;
                    }
                    if (rose)
                    {
                        // A full evaluation at the corrected height fills every step value that
                        // ApplyRecoveredBiome reads.
                        EvaluateDensity(wx, corrected, wz, scratch, null);
                        info.height = corrected;
                        ApplyRecoveredBiome(ref info, corrected, scratch);
                    }
                }
        }

        /// <summary>
        /// Re-evaluates each scanned row to repeat its biome lookups. The first row evaluates
        /// fully, later rows skip through the replay mask.
        /// </summary>
        private void ReplayColumnLegacy(double wx, double wz, int top, int stop, float[] scratch, bool[] replay)
        {
            bool first = true;
            for (int y = top; y > stop; y--)
            {
                EvaluateDensity(wx, y, wz, scratch, first ? null : replay);
                first = false;
            }
        }

        /// <summary>
        /// Uses the voxel terminal's value as a biome index when it is enabled and valid. Otherwise
        /// the biome comes from the environment at the corrected altitude and current moisture.
        /// Example: a terminal value of 2.7 picks biome 2.
        /// </summary>
        private void ApplyRecoveredBiome(ref HeightMapInfo info, float corrected, float[] scratch)
        {
            int terminal = voxelTerminalStepIndex;
            int index = terminal >= 0 && terminal < Steps.Length && Steps[terminal].enabled ? (int)scratch[terminal] : -1;
            BiomeDefinition[] biomes = world.biomes;
            info.biome = biomes != null && index >= 0 && index < biomes.Length && biomes[index] != null
                ? biomes[index] : env.GetBiome(corrected - groundOffset.y, info.moisture);
        }

        public enum HaloReuseMode { Off, On, CrossCheck }
        /// <summary>
        /// One pooled snapshot and the current top of the snapshot stack.
        /// </summary>
        [NonSerialized] private HaloSnapshot _haloPool;
        [NonSerialized] private HaloSnapshot _haloScope;
        /// <summary>
        /// Single-slot pools for the staged mask and the preserved-voxel list; the InUse flags let
        /// nested paints fall back to fresh instances.
        /// </summary>
        [NonSerialized] private bool[] _stagedPool;
        [NonSerialized] private bool _stagedPoolInUse;
        [NonSerialized] private List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>> _preservedPool;
        [NonSerialized] private bool _preservedPoolInUse;

        /// <summary>
        /// CrossCheck reads as false here; setting true or false selects only On or Off.
        /// </summary>
        public static bool ReuseHaloForSurfaceBiomes { get { return HaloReuse == HaloReuseMode.On; } set { HaloReuse = value ? HaloReuseMode.On : HaloReuseMode.Off; } }

        /// <summary>
        /// Empty gives On, "0"/"off" gives Off, "check" gives CrossCheck.
        /// </summary>
        private static HaloReuseMode ReadHaloReuseMode()
        {
            string value = Environment.GetEnvironmentVariable(HaloReuseEnvironmentVariable);
            if (string.IsNullOrEmpty(value)) return HaloReuseMode.On;
            value = value.Trim();
            if (value == "0" || value.Equals("off", StringComparison.OrdinalIgnoreCase)) return HaloReuseMode.Off;
            if (value.Equals("check", StringComparison.OrdinalIgnoreCase)) return HaloReuseMode.CrossCheck;
            return HaloReuseMode.On;
        }
        public const string HaloReuseEnvironmentVariable = "IXDEZA_TERRAIN_HALO_REUSE";
        public static HaloReuseMode HaloReuse { get; set; } = ReadHaloReuseMode();
        public static long HaloCheckedCells { get; private set; }
        public static long HaloValueMismatches { get; private set; }
        public static long HaloDecisionMismatches { get; private set; }
        public static long HaloCheckedChunks { get; private set; }
        public static long HaloFallbackChunks { get; private set; }
        public static void ResetHaloCounters() { HaloFallbackChunks = HaloCheckedChunks = HaloDecisionMismatches = HaloValueMismatches = HaloCheckedCells = 0; }

        /// <summary>
        /// Off always allocates. Otherwise the pooled array is reused cleared when free and of the
        /// right length, replaced when free but of another length, and bypassed with a fresh array
        /// while in use.
        /// </summary>
        private bool[] RentStaged(int length)
        {
            if (HaloReuse == HaloReuseMode.Off) return new bool[length];
            if (!_stagedPoolInUse && _stagedPool != null && _stagedPool.Length == length)
            {
                _stagedPoolInUse = true;
                Array.Clear(_stagedPool, 0, length);
                return _stagedPool;
            }
            if (!_stagedPoolInUse)
            {
                _stagedPool = new bool[length];
                _stagedPoolInUse = true;
                return _stagedPool;
            }
            return new bool[length];
        }

        /// <summary>
        /// Releases only the pooled array; fresh arrays are left to the collector.
        /// </summary>
        private void ReturnStaged(bool[] staged)
        {
            if (staged != null && staged == _stagedPool) _stagedPoolInUse = false;
        }

        /// <summary>
        /// Hands out the cleared pooled list unless reuse is off or the list is already in use.
        /// </summary>
        private List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>> RentPreserved()
        {
            if (HaloReuse == HaloReuseMode.Off || _preservedPoolInUse)
                return new List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>>();
            if (_preservedPool == null) _preservedPool = new List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>>();
            _preservedPool.Clear();
            _preservedPoolInUse = true;
            return _preservedPool;
        }

        private void ReturnPreserved(List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>> preserved)
        {
            if (preserved != null && (object)preserved == _preservedPool)
            {
                _preservedPool.Clear();
                _preservedPoolInUse = false;
            }
        }

        /// <summary>
        /// Copies the native context's three halos into a snapshot and pushes it as the current
        /// scope. The pooled snapshot is used only when free; otherwise a fresh one is taken, and
        /// that one is not pooled.
        /// </summary>
        private HaloSnapshot BeginHaloScope(VoxelPlay.VoxelChunk chunk)
        {
            if (HaloReuse == HaloReuseMode.Off) return null;
            VoxelPlay.PaintChunkContext context;
            if (!HaloAdmissible(out context)) { HaloFallbackChunks++; return null; }
            HaloSnapshot snapshot = (_haloPool != null && !_haloPool.InUse) ? _haloPool : new HaloSnapshot();
            if (_haloPool == null) _haloPool = snapshot;
            Array.Copy(context.densityHalo, snapshot.Density, HaloVolume);
            Array.Copy(context.voxelIDHalo, snapshot.VoxelId, HaloVolume);
            Array.Copy(context.waterIDHalo, snapshot.WaterId, HaloVolume);
            // The chunk centre minus 8 gives the minimum corner; `checked` throws rather than wrap
            // on huge coordinates.
            snapshot.MinX = checked((int)(chunk.position.x - 8.0));
            snapshot.MinY = checked((int)(chunk.position.y - 8.0));
            snapshot.MinZ = checked((int)(chunk.position.z - 8.0));
            snapshot.InUse = true;
            snapshot.Previous = _haloScope;
            _haloScope = snapshot;
            if (HaloReuse == HaloReuseMode.CrossCheck) HaloCheckedChunks++;
            return snapshot;
        }

        /// <summary>
        /// Pops only when the snapshot is on top, and always marks it free.
        /// </summary>
        private void EndHaloScope(HaloSnapshot snapshot)
        {
            if (snapshot == null) return;
            if (_haloScope == snapshot) _haloScope = snapshot.Previous;
            snapshot.Previous = null;
            snapshot.InUse = false;
        }

        /// <summary>
        /// Reuse is refused for island-filtered worlds, during a borrow, for a solo step outside
        /// play, when the density terminal is invalid, or when any halo array is missing or of the
        /// wrong length.
        /// </summary>
        private bool HaloAdmissible(out VoxelPlay.PaintChunkContext context)
        {
            context = null;
            if (minIslandWidth > 1) return false;
            if (_boundedParallelColumn != null) return false;
            if (syncSoloStepIndex >= 0 && (env == null || !env.applicationIsPlaying)) return false;
            if (Steps == null || Steps.Length == 0 || densityTerminalStepIndex < 0 ||
                densityTerminalStepIndex >= Steps.Length || !Steps[densityTerminalStepIndex].enabled) return false;
            context = NativePaintContext?.GetValue(this) as VoxelPlay.PaintChunkContext;
            if (context == null || context.densityHalo == null || context.densityHalo.Length != HaloVolume
                || context.voxelIDHalo == null || context.voxelIDHalo.Length != HaloVolume
                || context.waterIDHalo == null || context.waterIDHalo.Length != HaloVolume) return false;
            return true;
        }

        /// <summary>
        /// Maps a world cell to its halo index. The uint casts also reject negative offsets, so
        /// only cells inside this chunk map. Example: the chunk's minimum cell maps to 324 + 18 + 1
        /// = 343.
        /// </summary>
        private static int HaloIndex(HaloSnapshot s, int wx, int wy, int wz)
        {
            int x = wx - s.MinX, y = wy - s.MinY, z = wz - s.MinZ;
            if ((uint)x >= 16u || (uint)y >= 16u || (uint)z >= 16u) return -1;
            return (z + 1) * HaloSliceSize + (y + 1) * HaloEdge + (x + 1);
        }

        /// <summary>
        /// A cell counts as water when the graph has water output and the value's integer part is a
        /// valid biome index; -1 and non-finite values are not water.
        /// </summary>
        private bool HaloWater(float value)
        {
            if (!HasGraphWaterOutput) return false;
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            int index = (int)value;
            return index >= 0 && index < world.biomes.Length;
        }

        /// <summary>
        /// Returns true with a null biome for air cells, as the graph path does. Solid cells take
        /// the default biome, or the voxel terminal's biome when valid, and deep cells then take
        /// the underground override.
        /// </summary>
        private bool TryResolveOreBiomeFromHalo(Vector3Int cell, out VoxelPlay.BiomeDefinition biome)
        {
            biome = null;
            HaloSnapshot s = _haloScope;
            if (s == null) return false;
            int i = HaloIndex(s, cell.x, cell.y, cell.z);
            if (i < 0) return false;
            if (s.Density[i] <= 0f) return true;
            biome = world.defaultBiome;
            int terminal = voxelTerminalStepIndex;
            if (terminal >= 0 && terminal < Steps.Length && Steps[terminal].enabled)
            {
                int raw = (int)s.VoxelId[i];
                if (raw >= 0 && raw < world.biomes.Length && world.biomes[raw] != null) biome = world.biomes[raw];
            }
            // Without a minimum depth, depth is int.MaxValue, so only hasUndergroundZones decides
            // the override.
            int depth = MinimumUndergroundDepth > 0
                ? PaintTerrainInfo(cell.x, cell.z).groundLevel - cell.y : int.MaxValue;
            if (env.hasUndergroundZones && depth >= MinimumUndergroundDepth)
                biome = env.GetUndergroundBiome(cell.y - groundOffset.y, 0f, biome);
            return true;
        }

        /// <summary>
        /// Compares bit patterns: 0 and -0 differ, while identical NaNs match.
        /// </summary>
        private static bool SameBits(float a, float b)
        {
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }

        /// <summary>Reads the six neighbour densities and five water flags of a cell from
        /// the halo snapshot. False when the cell is outside the halo.</summary>
        private bool TrySampleNeighboursFromHalo(int wx, int wy, int wz,
            out float above, out bool waterAbove, out float below,
            out float right, out bool waterRight, out float left, out bool waterLeft,
            out float front, out bool waterFront, out float back, out bool waterBack)
        {
            above = below = right = left = front = back = 0f;
            waterAbove = waterRight = waterLeft = waterFront = waterBack = false;
            HaloSnapshot s = _haloScope;
            if (s == null) return false;
            int i = HaloIndex(s, wx, wy, wz);
            if (i < 0) return false;
            // +18 moves one cell in y, ±1 in x and ±324 in z. The below neighbour has no water
            // flag. Interior indices 1–16 keep every neighbour inside the 18-cell halo.
            above = s.Density[i + HaloEdge];        waterAbove = HaloWater(s.WaterId[i + HaloEdge]);
            below = s.Density[i - HaloEdge];
            right = s.Density[i + 1];               waterRight = HaloWater(s.WaterId[i + 1]);
            left = s.Density[i - 1];                waterLeft = HaloWater(s.WaterId[i - 1]);
            front = s.Density[i + HaloSliceSize];   waterFront = HaloWater(s.WaterId[i + HaloSliceSize]);
            back = s.Density[i - HaloSliceSize];    waterBack = HaloWater(s.WaterId[i - HaloSliceSize]);
            return true;
        }

        /// <summary>Check mode: compares evaluated neighbours with the halo, both as exact
        /// bits and as the sign and water decisions the surface pass consumes.</summary>
        private void CrossCheckNeighbours(int wx, int wy, int wz,
            float above, bool waterAbove, float below,
            float right, bool waterRight, float left, bool waterLeft,
            float front, bool waterFront, float back, bool waterBack)
        {
            float hAbove, hBelow, hRight, hLeft, hFront, hBack;
            bool hwAbove, hwRight, hwLeft, hwFront, hwBack;
            if (!TrySampleNeighboursFromHalo(wx, wy, wz, out hAbove, out hwAbove, out hBelow,
                    out hRight, out hwRight, out hLeft, out hwLeft, out hFront, out hwFront, out hBack, out hwBack))
                return;
            // Only cells inside the halo are counted and compared.
            HaloCheckedCells++;
            bool valuesEqual = SameBits(above, hAbove) && SameBits(below, hBelow) && SameBits(right, hRight)
                && SameBits(left, hLeft) && SameBits(front, hFront) && SameBits(back, hBack);
            bool parityEqual =
                (above > 0f) == (hAbove > 0f) && (below > 0f) == (hBelow > 0f) && (right > 0f) == (hRight > 0f)
                && (left > 0f) == (hLeft > 0f) && (front > 0f) == (hFront > 0f) && (back > 0f) == (hBack > 0f)
                && waterAbove == hwAbove && waterRight == hwRight && waterLeft == hwLeft
                && waterFront == hwFront && waterBack == hwBack;
            if (!valuesEqual) HaloValueMismatches++;
            if (!parityEqual) HaloDecisionMismatches++;
        }

        /// <summary>Check mode, ore class: compares the evaluated biome with the one
        /// resolved from the halo.</summary>
        private void CrossCheckResolve(Vector3Int cell, VoxelPlay.BiomeDefinition evaluated)
        {
            VoxelPlay.BiomeDefinition fromHalo;
            if (!TryResolveOreBiomeFromHalo(cell, out fromHalo)) return;
            HaloCheckedCells++;
            // A differing biome counts as both a value and a decision mismatch.
            if (!ReferenceEquals(evaluated, fromHalo))
            {
                HaloValueMismatches++;
                HaloDecisionMismatches++;
            }
        }

        public const string GroundPointBiomeVariable = "IXDEZA_GROUND_POINT_BIOME";
        public enum GroundPointBiomeMode { Off, On, Check, Checked = Check }
        /// <summary>
        /// Global switch read by CanSplitColumnRecovery.
        /// </summary>
        public static bool ParallelColumnRecovery = true;
        /// <summary>Diagnostic-only last resolution detail; nothing in the product read
        /// path writes or branches on it.</summary>
        [NonSerialized]
        public string LastPointDiagnostic;
        public static GroundPointBiomeMode GroundPointBiome = ReadGroundPointBiomeMode();

        /// <summary>
        /// Delegate and scratch buffers for point queries, kept per instance. _pointZonesOf caches
        /// the array the zone separation was last checked on.
        /// </summary>
        [NonSerialized] private Func<double, double, float[], float> _pointColumnScan;
        [NonSerialized] private float[] _pointScan, _pointRecover;
        [NonSerialized] private VoxelPlay.BiomeDefinition[] _pointZonesOf;
        [NonSerialized] private bool _pointZonesApart;
        /// <summary>
        /// Base-class private members found by reflection. Each is null when absent, and every user
        /// checks for that first.
        /// </summary>
        private static readonly FieldInfo NativeDensityTerminal =
            typeof(Terrain3DGenerator).GetField("cachedDensityTerminal", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo NativeColumnScanSingle =
            typeof(Terrain3DGenerator).GetMethod("ColumnScanSingle", BindingFlags.Instance | BindingFlags.NonPublic,
                                                  null, new Type[] { typeof(double), typeof(double), typeof(float[]) }, null);
        private static readonly FieldInfo NativeVoxelTerminal =
            typeof(Terrain3DGenerator).GetField("cachedVoxelTerminal", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo AllTopVoxels =
            typeof(BiomeDefinition).GetField("allTopVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo AllDirtVoxels =
            typeof(BiomeDefinition).GetField("allDirtVoxels", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SmoothableLookup =
            typeof(Terrain3DGenerator).GetField("isSmoothableLookup", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Empty gives On, "0"/"off" gives Off, "check" gives Check.
        /// </summary>
        private static GroundPointBiomeMode ReadGroundPointBiomeMode()
        {
            string value = Environment.GetEnvironmentVariable(GroundPointBiomeVariable);
            if (string.IsNullOrEmpty(value)) return GroundPointBiomeMode.On;
            value = value.Trim();
            if (value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return GroundPointBiomeMode.Off;
            if (string.Equals(value, "check", StringComparison.OrdinalIgnoreCase)) return GroundPointBiomeMode.Check;
            return GroundPointBiomeMode.On;
        }

        /// <summary>Resolves the surface biome of one ground cell from the native column scan
        /// and the recovered surface, leaving the shared biome cursor untouched.</summary>
        public bool TryGetSurfaceBiomeAtCell(double x, double z, out VoxelPlay.BiomeDefinition biome)
        {
            biome = null;
            // Point queries need an initialized height-map graph and no borrow. Biomes with
            // overlapping surface zones are refused.
            if (_boundedParallelColumn != null || !isInitialized || env == null || world == null || !usesHeightAndMoisture) return false;
            BiomeDefinition[] biomes = world.biomes;
            if (biomes == null || biomes.Length == 0 || !SurfaceZonesApart(biomes)) return false;
            if (NativeColumnScanSingle == null || NativeVoxelTerminal == null || Steps == null || BiomeCursorField == null) return false;
            // The delegate is bound once to the base method.
            if (_pointColumnScan == null)
                _pointColumnScan = (Func<double, double, float[], float>)Delegate.CreateDelegate(
                    typeof(Func<double, double, float[], float>), this, NativeColumnScanSingle);
            int stepCount = Steps.Length;
            if (_pointScan == null || _pointScan.Length != stepCount)
            {
                _pointScan = new float[stepCount];
                _pointRecover = new float[stepCount];
            }
            // Snaps to the cell's integer corner.
            x = Math.Floor(x);
            z = Math.Floor(z);
            using (EnterColumnRead())
            {
                // The cursor is restored in `finally`, so the query leaves it where it was even on
                // failure.
                int cursor = ReadBiomeCursor();
                try
                {
                    // Native scan of one column into _pointScan; the voxel terminal's value picks
                    // the graph biome when valid.
                    float nativeHeight = _pointColumnScan(x, z, _pointScan);
                    int terminal = (int)NativeVoxelTerminal.GetValue(this);
                    BiomeDefinition graphBiome = null;
                    if (terminal >= 0)
                    {
                        int index = (int)_pointScan[terminal];
                        if (index >= 0 && index < biomes.Length) graphBiome = biomes[index];
                    }
                    // Moisture is fixed at 0 for point queries.
                    HeightMapInfo info = new HeightMapInfo
                    {
                        height = nativeHeight,
                        moisture = 0f,
                        biome = graphBiome != null ? graphBiome : env.GetBiome(nativeHeight - groundOffset.y, 0f)
                    };
                    // The corrected surface replaces the native one only when it is higher.
                    float corrected = RecoverMissedSurface(x, z, info.height, _pointRecover);
                    if (corrected > info.height)
                    {
                        info.height = corrected;
                        ApplyRecoveredBiome(ref info, corrected, _pointRecover);
                    }
                    biome = info.biome;
                    // Check mode records a text trace of the heights and the biomes involved.
                    if (GroundPointBiome == GroundPointBiomeMode.Check)
                        LastPointDiagnostic = "native=" + nativeHeight.ToString("F3") + "/" +
                            (graphBiome != null ? graphBiome.name : "alt:" + (info.biome != null && corrected <= nativeHeight ? info.biome.name : "?")) +
                            " corrected=" + corrected.ToString("F3") + " terminal=" + terminal +
                            " final=" + (biome != null ? biome.name : "null");
                    return biome != null;
                }
                finally
                {
                    WriteBiomeCursor(cursor);
                }
            }
        }

        /// <summary>
        /// Set during native paint to turn its ore or vegetation pass off while these passes do
        /// that work instead.
        /// </summary>
        [NonSerialized] private bool _nativeOresOff;
        [NonSerialized] private bool _nativeVegetationOff;

        /// <summary>
        /// Non-null while this instance is a clone painting detached. Settings, height reads,
        /// flushes and biome stamps then go to the job instead of the environment.
        /// </summary>
        [NonSerialized] private DetachedPaint _worker;
        /// <summary>
        /// Overlay found for _treeRecordWorld; the lookup repeats only when the world changes.
        /// </summary>
        [NonSerialized] private VoxelGeneratedWriteOverlay _treeRecordOverlay;
        [NonSerialized] private VoxelPlay.WorldDefinition _treeRecordWorld;

        /// <summary>
        /// Detached paints read settings snapshotted in PrepareDetached; foreground paints read the
        /// environment live.
        /// </summary>
        private bool OresSetting { get { return _worker != null ? _worker.Ores : env.enableOres; } }
        private bool VegetationSetting { get { return _worker != null ? _worker.Vegetation : env.enableVegetation; } }
        private bool TreesSetting { get { return _worker != null ? _worker.Trees : env.enableTrees; } }
        protected override bool PaintOresEnabled { get { return !_nativeOresOff && OresSetting; } }
        protected override bool PaintVegetationEnabled { get { return !_nativeVegetationOff && VegetationSetting; } }
        protected override bool PaintTreesEnabled { get { return TreesSetting; } }

        /// <summary>
        /// A detached clone paints its halo on its own thread, not through the native multithreaded
        /// dispatch.
        /// </summary>
        protected override bool PaintHaloMultithreaded { get { return _worker == null && base.PaintHaloMultithreaded; } }

        public VoxelPlay4StrataPolicy Strata { get; set; }
        public VoxelPlay4OrePopulation OrePopulation { get; set; }
        public VoxelPlay4SkyIslandPolicy SkyIslands { get; set; }
        public VoxelAuthoredDesignGenerator AuthoredDesigns { get; set; }
        public int MinimumUndergroundDepth { get; set; }

        /// <summary>
        /// Detached paints must stay inside their captured column; ColumnIndex throws otherwise.
        /// </summary>
        internal VoxelPlay.HeightMapInfo PaintTerrainInfo(double x, double z)
        {
            DetachedPaint job = _worker;
            if (job == null) return env.GetTerrainInfo(x, z);
            return job.Column[job.ColumnIndex(x, z)];
        }

        /// <summary>
        /// Detached paints get the captured column copy instead of the shared height map.
        /// </summary>
        protected override void GetPaintHeights(double chunkMinX, double chunkMinZ, out HeightMapInfo[] heights)
        {
            DetachedPaint job = _worker;
            if (job != null)
            {
                job.ColumnIndex(chunkMinX, chunkMinZ); // the conversion also validates containment
                heights = job.Column;
                return;
            }
            base.GetPaintHeights(chunkMinX, chunkMinZ, out heights);
        }

        /// <summary>
        /// Foreground paints record tree requests and flush natively. Detached paints collect
        /// requests into the job, snapshot the shadow if any vegetation is bound to it, and clear
        /// the batches so nothing is applied off-thread.
        /// </summary>
        protected override void FlushPaintRequests(PaintChunkContext ctx)
        {
            DetachedPaint job = _worker;
            if (job == null)
            {
                RecordTreeRequests(ctx.treeRequests);
                base.FlushPaintRequests(ctx);
                return;
            }
            job.NativeTrees.AddRange(ctx.treeRequests);
            job.NativeVegetation.AddRange(ctx.vegRequests);
            job.NativeVegetationCreated += ctx.vegetationCreatedCount;
            bool chunkBound = false;
            foreach (BatchedVegetationRequest request in ctx.vegRequests)
                if ((object)request.chunk != null) { chunkBound = true; break; }
            if (chunkBound) job.SnapshotForFlush();
            ctx.ClearBatches();
        }

        private void RecordTreeRequests(List<BatchedTreeRequest> requests)
        {
            // Works only with whole trees enabled and requests present.
            if (!VoxelGeneratedWriteOverlay.WholeTreesEnabled || requests == null || requests.Count == 0) return;
            if ((object)_treeRecordWorld != world)
            {
                _treeRecordWorld = world;
                _treeRecordOverlay = VoxelGeneratedWriteOverlay.Find(world);
            }
            _treeRecordOverlay?.RecordTreeRequests(requests);
        }

        /// <summary>
        /// Detached paints collect each distinct biome once; CommitDetached later stamps them with
        /// the committed generation.
        /// </summary>
        protected override void StampPaintBiome(BiomeDefinition biome)
        {
            DetachedPaint job = _worker;
            if (job == null)
            {
                base.StampPaintBiome(biome);
                return;
            }
            List<BiomeDefinition> stamped = job.Stamped;
            for (int i = stamped.Count - 1; i >= 0; i--)
                if ((object)stamped[i] == biome) return;
            stamped.Add(biome);
        }

        /// <summary>
        /// Detached paints defer vegetation to commit; the foreground creates bound vegetation now
        /// and queues positional requests.
        /// </summary>
        private void DispatchProjectVegetation(List<BatchedVegetationRequest> requests)
        {
            DetachedPaint job = _worker;
            if (job != null)
            {
                job.ProjectVegetation.AddRange(requests);
                return;
            }
            foreach (BatchedVegetationRequest request in requests)
            {
                if (request.chunk != null) env.CreateVegetation(request.chunk, request.voxelIndex, request.vd, false);
                else env.RequestVegetationCreation(request.position, request.vd);
            }
        }

        // Foreground master + background worker paints: the worker renders its chunk
        // into a shadow and the foreground commits it at the chunk's serial slot.
        [NonSerialized] private VoxelPlay4ChunkPipeline _pipeline;
        /// <summary>
        /// Refusal reason; once set, this world paints without the pipeline.
        /// </summary>
        [NonSerialized] private string _pipelineRefusal;
        /// <summary>
        /// Depth of nested paint calls, so the pipeline pumps only at the outermost one.
        /// </summary>
        [NonSerialized] private int _pipelineDepth;

        internal string ChunkPipelineRefusal { get { return _pipelineRefusal; } }

        /// <summary>
        /// Active only when the pipeline mode is on and this world's generator is this type and has
        /// not refused.
        /// </summary>
        public static bool IsChunkPipelineActive(VoxelPlayEnvironment environment)
        {
            if (VoxelPlay4ChunkPipeline.Mode == VoxelPlay4ChunkPipeline.PipelineMode.Off) return false;
            if (environment == null || environment.world == null) return false;
            VoxelPlay4WaterAwareTerrain3DGenerator generator = environment.world.terrainGenerator as VoxelPlay4WaterAwareTerrain3DGenerator;
            return (object)generator != null && generator._pipelineRefusal == null;
        }

        /// <summary>Foreground paint entry: goes through the chunk pipeline unless a detached
        /// worker paints or the pipeline is off, then pumps the column prefetch.</summary>
        public override bool PaintChunk(VoxelPlay.VoxelChunk chunk)
        {
            // Detached paints and Off mode paint directly. Every paint then pumps the column
            // prefetch.
            bool result = _worker == null && VoxelPlay4ChunkPipeline.Mode != VoxelPlay4ChunkPipeline.PipelineMode.Off ?
                PaintChunkThroughPipeline(chunk) : PaintChunkCore(chunk);
            PumpColumnPrefetch();
            return result;
        }

        private bool PaintChunkThroughPipeline(VoxelPlay.VoxelChunk chunk)
        {
            // Borrows, uninitialized graphs, a missing environment and refused worlds paint
            // directly; an uninitialized graph also drops the pipeline.
            if (_boundedParallelColumn != null || !isInitialized || env == null || _pipelineRefusal != null)
            {
                if (!isInitialized) DisposeChunkPipeline();
                return PaintChunkCore(chunk);
            }
            if (_pipeline == null)
            {
                string reason = null;
                // In default mode, island-filter worlds are refused. In every mode, worker
                // painting must be possible.
                if ((VoxelPlay4ChunkPipeline.ModeIsDefault && !ChunkPipelineOnByDefault(out reason)) || !CanPaintOnWorkers(out reason))
                {
                    _pipelineRefusal = reason;
                    Debug.Log("IXDEZA_CHUNK_PIPELINE off for this world: " + reason);
                    return PaintChunkCore(chunk);
                }
                _pipeline = new VoxelPlay4ChunkPipeline(this, env, VoxelPlay4ChunkPipeline.WorkerCount);
            }
            _pipelineDepth++;
            try
            {
                bool result;
                // When the pipeline has no committable result, the chunk is painted inline; Check
                // mode then verifies the inline paint.
                if (!_pipeline.TryCommit(chunk, out result))
                {
                    VoxelPlay4ChunkPipeline.LegacyPaints++;
                    result = PaintChunkCore(chunk);
                    if (VoxelPlay4ChunkPipeline.Mode == VoxelPlay4ChunkPipeline.PipelineMode.Check) _pipeline?.Verify(chunk, result);
                }
                // Pump once per top-level paint.
                if (_pipelineDepth == 1) _pipeline?.Pump();
                return result;
            }
            finally
            {
                _pipelineDepth--;
            }
        }

        /// <summary>
        /// Tears down worker clones and jobs when the generator object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            DisposeChunkPipeline();
            DisposeColumnPrefetch();
        }

        internal void DisposeChunkPipeline()
        {
            VoxelPlay4ChunkPipeline pipeline = _pipeline;
            _pipeline = null;
            if (pipeline == null) return;
            pipeline.Dispose();
        }

        /// <summary>Per-world default-on policy: island-filter worlds are refused.</summary>
        internal bool ChunkPipelineOnByDefault(out string reason)
        {
            // Only worlds with minIslandWidth above 1 are refused.
            reason = minIslandWidth > 1 ? "per-world default: island-filter world (minIslandWidth " +
                minIslandWidth + "), measured slower with the pipeline; IXDEZA_CHUNK_PIPELINE=1 forces it on" : null;
            return reason == null;
        }

        internal bool CanPaintOnWorkers(out string reason)
        {
            reason = null;
            // Reasons are checked in order and the first one found is reported.
            if (env == null || world == null || !isInitialized) reason = "generator not initialized";
            else if (!usesHeightAndMoisture) reason = "no height map";
            else if (_boundedParallelColumn != null) reason = "bounded borrow active";
            else if (OrePopulation == null && env.enableOres && HasAnyNativeOre())
                reason = "native ores use the stateful WorldRand sequence";
            else
            {
                // Any light-emitting voxel paint could place refuses worker painting.
                VoxelDefinition emitter = LightEmittingPaintVoxel();
                if ((object)emitter != null)
                    reason = "voxel " + emitter.name + " emits light and paint places it with SetVoxel (light map)";
            }
            return reason == null;
        }

        private bool HasAnyNativeOre()
        {
            // Scans every biome and the default biome for an ore entry.
            if (world.biomes != null) foreach (BiomeDefinition biome in world.biomes)
                if ((object)biome != null && biome.ores != null)
                    foreach (BiomeOre entry in biome.ores) if (entry.ore != null) return true;
            if (world.defaultBiome?.ores != null)
                foreach (BiomeOre entry in world.defaultBiome.ores) if (entry.ore != null) return true;
            return false;
        }

        /// <summary>Returns the first light-emitting voxel paint may place, or null.</summary>
        private VoxelDefinition LightEmittingPaintVoxel()
        {
            // Collects the shore and bedrock voxels, then each biome's top, dirt, lake-bed and
            // shore voxels and its reflected full top and dirt lists. Null entries are ignored.
            List<VoxelDefinition> refs = new List<VoxelDefinition> { shoreVoxel, bedrockVoxel };
            List<BiomeDefinition> biomeRefs = new List<BiomeDefinition>();
            if (world.biomes != null) biomeRefs.AddRange(world.biomes);
            biomeRefs.Add(world.defaultBiome);
            foreach (BiomeDefinition biome in biomeRefs)
            {
                if (biome == null) continue;
                refs.Add(biome.voxelTop);
                refs.Add(biome.voxelDirt);
                refs.Add(biome.voxelLakeBed);
                refs.Add(biome.voxelShore);
                VoxelDefinition[] top = AllTopVoxels?.GetValue(biome) as VoxelDefinition[];
                if (top != null) refs.AddRange(top);
                VoxelDefinition[][] dirt = AllDirtVoxels?.GetValue(biome) as VoxelDefinition[][];
                if (dirt != null) foreach (VoxelDefinition[] column in dirt) if (column != null) refs.AddRange(column);
            }
            foreach (VoxelDefinition voxel in refs)
                if (voxel != null && voxel.lightIntensity > 0) return voxel;
            return null;
        }

        /// <summary>
        /// Refusal counts indexed by the reason Refuse receives, 0 to 6.
        /// </summary>
        internal static readonly long[] CommitRefusals = new long[7];

        /// <summary>
        /// Copies the serialized graph and shares the policies. Authored designs are left null on
        /// clones. Throws when the clone does not initialize.
        /// </summary>
        internal VoxelPlay4WaterAwareTerrain3DGenerator CreateWorkerClone()
        {
            VoxelPlay4WaterAwareTerrain3DGenerator clone = VoxelPlay4WaterAwareTerrain3DGenerator.Create(this);
            clone.Strata = Strata;
            clone.OrePopulation = OrePopulation;
            clone.SkyIslands = SkyIslands;
            clone.MinimumUndergroundDepth = MinimumUndergroundDepth;
            clone.AuthoredDesigns = null;
            clone.Initialize();
            if (!clone.isInitialized) throw new InvalidOperationException("Worker terrain clone did not initialize.");
            return clone;
        }

        /// <summary>
        /// Inactive, hidden and unsaved object holding a 16³ = 4096 voxel buffer.
        /// </summary>
        internal static VoxelChunk CreateShadowChunk()
        {
            GameObject disposable = new GameObject("IxdeZa worker paint chunk")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            disposable.SetActive(false);
            VoxelChunk chunk = disposable.AddComponent<VoxelChunk>();
            chunk.voxels = new Voxel[4096];
            return chunk;
        }

        /// <summary>
        /// Sky-island chunks above the graph maximum are refused. Settings, the smoothing-lookup
        /// state and a copy of the 256-cell column are captured, and the shadow and outputs are
        /// reset.
        /// </summary>
        internal bool PrepareDetached(DetachedPaint job, Vector3d position)
        {
            if (SkyIslands != null && position.y - 8.0 > maxHeight + groundOffset.y) return false;
            job.Position = position;
            job.MinX = checked((int)(position.x - 8.0));
            job.MinZ = checked((int)(position.z - 8.0));
            job.Ores = env.enableOres;
            job.Vegetation = env.enableVegetation;
            job.Trees = env.enableTrees;
            job.SmoothLookupNull = SmoothableLookup == null || SmoothableLookup.GetValue(this) == null;
            HeightMapInfo[] column;
            env.GetHeightMapInfoFast(job.MinX, job.MinZ, out column);
            if (column == null || column.Length < ColumnCells) return false;
            Array.Copy(column, job.Column, ColumnCells);
            VoxelChunk shadow = job.Shadow;
            shadow.position = position;
            Array.Clear(shadow.voxels, 0, shadow.voxels.Length);
            shadow.microVoxels = null;
            shadow.usesMicroVoxels = false;
            shadow.voxelSignature = 0;
            shadow.isAboveSurface = false;
            shadow.hasSmoothCandidate = true;
            shadow.isCloud = false;
            shadow.modified = false;
            shadow.isPopulated = false;
            shadow.allowTrees = true;
            job.ResetOutputs();
            return true;
        }

        internal static void PaintDetached(DetachedPaint job)
        {
            VoxelPlay4WaterAwareTerrain3DGenerator clone = job.Clone;
            // The worker switches WorldRand to its per-thread cursor for the duration of the
            // paint.
            bool wasUnique = WorldRand.useThreadCursor;
            WorldRand.useThreadCursor = true;
            WorldRand.cursor = uint.MaxValue; // detached poison: any forgotten cursor write is detectable
            clone._worker = job;
            // Records how far paintGeneration advanced and the final cursor, even on failure;
            // commit replays both.
            int before = clone.paintGeneration;
            try { job.Result = ((VoxelPlayTerrainGenerator)clone).PaintChunk(job.Shadow); }
            catch (Exception failure) { job.Failure = failure; }
            finally
            {
                job.GenerationSteps = clone.paintGeneration - before;
                job.RandomCursor = WorldRand.cursor;
                clone._worker = null;
                WorldRand.useThreadCursor = wasUnique;
            }
        }

        internal static bool CanCommitDetached(DetachedPaint job, VoxelPlay.VoxelChunk chunk)
        {
            // Refusal is a distinct outcome (false), never an invalid-operation throw.
            if (job.Failure != null || chunk == null || chunk.voxels == null || chunk.voxels.Length != 4096)
                return Refuse(0);
            // Refusal reasons: 0 failure or bad chunk, 1 moved, 2 cloud/modified/populated/micro
            // voxels, 3 smoothing state differs, 4 settings changed, 5 chunk not empty, 6 column
            // changed.
            if (chunk.position != job.Position) return Refuse(1);
            if (chunk.isCloud || chunk.modified || chunk.isPopulated || chunk.microVoxels != null) return Refuse(2);
            if (!chunk.hasSmoothCandidate && job.SmoothLookupNull && job.Shadow.hasSmoothCandidate) return Refuse(3);
            VoxelPlayEnvironment environment = job.Clone.env;
            if (environment == null || job.Ores != environment.enableOres || job.Vegetation != environment.enableVegetation ||
                job.Trees != environment.enableTrees) return Refuse(4);
            for (int i = 0; i < chunk.voxels.Length; i++)
                if (chunk.voxels[i].typeIndex != 0 || chunk.voxels[i].hasContent || chunk.voxels[i].hasWater) return Refuse(5);
            HeightMapInfo[] current;
            environment.GetHeightMapInfoFast(job.MinX, job.MinZ, out current);
            // A missing or short current column refuses without a counted reason.
            if (current == null || current.Length < job.Column.Length) return false;
            for (int i = 0; i < job.Column.Length; i++)
            {
                HeightMapInfo captured = job.Column[i], now = current[i];
                // Compares bit patterns, so a change anywhere in height, moisture, weight or
                // either biome refuses the commit.
                if (BitConverter.SingleToInt32Bits(captured.height) != BitConverter.SingleToInt32Bits(now.height) ||
                    BitConverter.SingleToInt32Bits(captured.moisture) != BitConverter.SingleToInt32Bits(now.moisture) ||
                    BitConverter.SingleToInt32Bits(captured.biomeMixingWeight) != BitConverter.SingleToInt32Bits(now.biomeMixingWeight) ||
                    (object)captured.biome != now.biome || (object)captured.biomeSecondary != now.biomeSecondary)
                {
                    ColumnChanged++;
                    return Refuse(6); // column changed underneath - salvage inline
                }
            }
            return true;
        }

        internal static long ColumnChanged;

        private static bool Refuse(int reason)
        {
            CommitRefusals[reason]++;
            return false;
        }

        /// <summary>
        /// Moves the micro voxel map to the chunk and drops it from the shadow. A -1 signature is
        /// carried over.
        /// </summary>
        private static void CopyFinal(VoxelPlay.VoxelChunk shadow, VoxelPlay.VoxelChunk chunk)
        {
            Array.Copy(shadow.voxels, chunk.voxels, 4096);
            chunk.microVoxels = shadow.microVoxels;
            chunk.usesMicroVoxels = shadow.usesMicroVoxels;
            shadow.microVoxels = null;
            if (shadow.voxelSignature == -1) chunk.voxelSignature = -1;
        }

        /// <summary>
        /// After bound vegetation was applied onto the flush snapshot, compares each voxel byte for
        /// byte with that snapshot to find the cells vegetation changed. It then copies the final
        /// shadow and puts those cells back, except cells the paint preserved. The voxel size is
        /// the total byte length divided by 4096.
        /// </summary>
        private static void MergeFlushedVegetation(DetachedPaint job, VoxelPlay.VoxelChunk chunk)
        {
            List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>> postSnapshot = new List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>>();
            ReadOnlySpan<byte> flushedBytes = MemoryMarshal.AsBytes(new ReadOnlySpan<Voxel>(job.FlushVoxels));
            ReadOnlySpan<byte> currentBytes = MemoryMarshal.AsBytes(new ReadOnlySpan<Voxel>(chunk.voxels));
            int voxelBytes = flushedBytes.Length / 4096;
            for (int i = 0; i < 4096; i++)
            {
                if (!flushedBytes.Slice(i * voxelBytes, voxelBytes).SequenceEqual(currentBytes.Slice(i * voxelBytes, voxelBytes)))
                {
                    MicroVoxels micro = null;
                    chunk.microVoxels?.TryGetValue(i, out micro);
                    postSnapshot.Add((i, chunk.voxels[i], micro));
                }
            }
            CopyFinal(job.Shadow, chunk);
            foreach ((int index, Voxel voxel, MicroVoxels micro) in postSnapshot)
            {
                if (job.Preserved.Contains(index)) continue;
                chunk.voxels[index] = voxel;
                if (micro != null)
                {
                    (chunk.microVoxels ?? (chunk.microVoxels = new Dictionary<int, MicroVoxels>()))[index] = micro;
                    chunk.usesMicroVoxels = true;
                }
            }
        }

        /// <summary>
        /// Commit order: restore the flush snapshot when one exists (otherwise the final shadow),
        /// then flags, generation stamps, random cursor, trees, native vegetation, the merge of the
        /// final shadow, and project vegetation. Requests aimed at the shadow are redirected to the
        /// real chunk.
        /// </summary>
        internal bool CommitDetached(DetachedPaint job, VoxelPlay.VoxelChunk chunk)
        {
            VoxelPlay.VoxelChunk shadow = job.Shadow;
            if (job.HasFlushSnapshot)
            {
                Array.Copy(job.FlushVoxels, chunk.voxels, job.FlushVoxels.Length);
                chunk.microVoxels = job.FlushMicroVoxels;
                chunk.usesMicroVoxels = job.FlushUsesMicroVoxels;
                job.FlushMicroVoxels = null;
            }
            else CopyFinal(shadow, chunk);
            chunk.isAboveSurface = shadow.isAboveSurface;
            chunk.hasSmoothCandidate = shadow.hasSmoothCandidate;
            if (job.GenerationSteps != 0)
            {
                paintGeneration += job.GenerationSteps;
                int stamp = paintGeneration;
                foreach (BiomeDefinition biome in job.Stamped) biome.biomeGeneration = stamp;
            }
            // The cursor is copied back only if the worker replaced the poison value.
            if (job.RandomCursor != uint.MaxValue) WorldRand.cursor = job.RandomCursor;
            RecordTreeRequests(job.NativeTrees);
            foreach (BatchedTreeRequest request in job.NativeTrees)
                env.RequestTreeCreation((object)request.chunk == shadow ? chunk : request.chunk, request.position, request.tree);
            foreach (BatchedVegetationRequest request in job.NativeVegetation)
            {
                if ((object)request.chunk != null) env.CreateVegetation((object)request.chunk == shadow ? chunk : request.chunk, request.voxelIndex, request.vd, false);
                else env.RequestVegetationCreation(request.position, request.vd);
            }
            env.vegetationCreated += job.NativeVegetationCreated;
            if (job.HasFlushSnapshot) MergeFlushedVegetation(job, chunk);

            foreach (BatchedVegetationRequest request in job.ProjectVegetation)
            {
                if (request.chunk != null) env.CreateVegetation((object)request.chunk == shadow ? chunk : request.chunk, request.voxelIndex, request.vd, false);
                else env.RequestVegetationCreation(request.position, request.vd);
            }

            // A detached paint that asked for a completion check is checked here against the real
            // chunk.
            return job.Result || (job.NeedsCompletionCheck && (VoxelPlay4LayeredTerrainGenerator.RequiresNativeCompletion(env, chunk) ||
                RequiresAuthoredCompletion(chunk)));
        }

        /// <summary>
        /// Version tag string exposed as a public constant.
        /// </summary>
        public const string VegetationDepthVersion = "native-halo-depth-v1";

        /// <summary>
        /// Serialized link from a runtime clone to its authoring graph.
        /// </summary>
        [SerializeField] private Terrain3DGenerator _authoringSource;

        /// <summary>Resolve the authoring graph a runtime clone was copied from.</summary>
        public static VoxelPlayTerrainGenerator AuthoringSource(VoxelPlayTerrainGenerator generator)
        {
            // Non-clones return themselves.
            var waterAware = generator as VoxelPlay4WaterAwareTerrain3DGenerator;
            return (object)waterAware != null && waterAware._authoringSource != null
                ? waterAware._authoringSource : generator;
        }

        /// <summary>Create an isolated runtime clone, including its duplicated step graph.</summary>
        public static VoxelPlay4WaterAwareTerrain3DGenerator Create(Terrain3DGenerator source)
        {
            // A JSON round trip copies the source's serialized fields into a fresh instance. The
            // authoring link resolves through any chain to the root, and on failure the copy is
            // destroyed the way the play state requires.
            if (source == null) throw new ArgumentNullException(nameof(source));
            VoxelPlay4WaterAwareTerrain3DGenerator copy = ScriptableObject.CreateInstance<VoxelPlay4WaterAwareTerrain3DGenerator>();
            try
            {
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(source), copy);
                copy._authoringSource = (Terrain3DGenerator)AuthoringSource(source);
                copy.name = source.name;
                copy.hideFlags = HideFlags.DontSave;
                return copy;
            }
            catch
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(copy);
                else UnityEngine.Object.DestroyImmediate(copy);
                throw;
            }
        }

        [NonSerialized] private Terrain3DStepData[] _waterSteps;
        [NonSerialized] private float[] _waterScratch;
        [NonSerialized] private VoxelDefinition[] _waterCells;
        [NonSerialized] private bool[] _columnInvariantSteps;

        /// <summary>
        /// Captures the step array, a matching scratch buffer, a 4096-cell water buffer and the
        /// invariant mask. The mask is filled in step order because each entry reads the flags of
        /// earlier steps.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            _waterSteps = Steps;
            _waterScratch = new float[_waterSteps == null ? 0 : _waterSteps.Length];
            _waterCells = new VoxelDefinition[4096];
            _columnInvariantSteps = new bool[_waterScratch.Length];
            for (int i = 0; i < _columnInvariantSteps.Length; i++)
                _columnInvariantSteps[i] = IsColumnInvariant(_waterSteps[i], i, _columnInvariantSteps);
        }

        /// <summary>True when a step's value cannot change between cells of one column.
        /// Structurally provable subset only; anything uncertain stays false.</summary>
        private static bool IsColumnInvariant(Terrain3DStepData step, int index, bool[] invariant)
        {
            // Disabled steps count as invariant. The listed codes are invariant on their own or
            // through their inputs; every other code is not.
            if (!step.enabled) return true;
            switch ((int)step.operation)
            {
                case 50: case 51: case 52: case 53:
                case 100:
                case 110:
                case 112:
                case 500:
                    return true;
                case 101:
                case 202: case 203:
                case 300: case 301: case 302: case 303: case 304: case 305: case 306: case 307:
                case 400: case 401:
                    return IsInvariantInput(step.inputIndex0, index, invariant);
                case 350: case 351: case 352: case 353: case 354: case 355:
                    return IsInvariantInput(step.inputIndex0, index, invariant) &&
                           IsInvariantInput(step.inputIndex1, index, invariant);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only earlier, invariant inputs qualify. Example: step 5 reading an invariant step 2 is
        /// invariant; reading step 7 is not.
        /// </summary>
        private static bool IsInvariantInput(int input, int index, bool[] invariant)
        {
            return input >= 0 && input < index && invariant[input];
        }

        /// <summary>
        /// The budget must fit the original envelope of at most 64 MiB and 64 reservations, and the
        /// deadline must not have expired.
        /// </summary>
        internal IDisposable BorrowBoundedParallelColumn(NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (budget == null) throw new ArgumentNullException("budget");
            if (budget.MaximumBytes > 64L << 20 || budget.MaximumReservations > 64)
                throw new InvalidOperationException("Bounded parallel column requires the original envelope.");
            if (deadline == null) throw new ArgumentNullException("deadline");
            if (deadline.IsExpired) throw new TimeoutException("Original bounded-column deadline expired.");
            return BorrowBoundedParallelColumnAfterClockAdmission(budget);
        }

        internal IDisposable BorrowBoundedParallelColumnAfterClockAdmission(NativeStorageBudget budget)
        {
            return BorrowBoundedNativeAfterClockAdmission(budget, null);
        }

        internal IDisposable BorrowBoundedAllAirPaint(VoxelPlay.VoxelChunk chunk, NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (deadline == null) throw new ArgumentNullException(nameof(deadline));
            if (deadline.IsExpired) throw new TimeoutException("Original bounded-paint deadline expired.");
            return BorrowBoundedAllAirPaintAfterClockAdmission(chunk, budget);
        }

        internal IDisposable BorrowBoundedAllAirPaintAfterClockAdmission(VoxelPlay.VoxelChunk chunk, NativeStorageBudget budget)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            return BorrowBoundedNativeAfterClockAdmission(budget, chunk);
        }

        internal IDisposable BorrowExpectedAllAirPaintAfterClockAdmission(VoxelPlay.VoxelChunk chunk,
            IxdeZa.Core.Kernel.ChunkCoord coordinate, NativeStorageBudget budget, NativeRootPoolPreload parent)
        {
            // The chunk must be the exact candidate the parent prepared for this environment and
            // budget.
            if (parent == null) throw new InvalidOperationException("Expected paint requires its exact prepaid candidate.");
            if (!ReferenceEquals(parent.RequirePreparedCreateCandidate(env, budget), chunk))
                throw new InvalidOperationException("Expected paint requires its exact prepaid candidate.");
            return BorrowBoundedNativeAfterClockAdmission(budget, chunk, coordinate, parent);
        }

        /// <summary>
        /// Starts from the column quote without its per-step and 40-byte terms, then adds fixed
        /// terms, an ore term when ores run or a minimum depth is set, and the tint and water
        /// snapshot quotes.
        /// </summary>
        internal long BoundedAllAirPaintQuote()
        {
            bool ores = (OrePopulation != null && env != null && env.enableOres) || MinimumUndergroundDepth > 0;
            return checked(BoundedParallelColumnQuote(Steps.Length) - 40L - 4L * Steps.Length + 2048L +
                (ores ? 4136L : 0L) + BoundedTintSnapshotQuote() + BoundedWaterSnapshotQuote());
        }

        private IDisposable BorrowBoundedNativeAfterClockAdmission(NativeStorageBudget budget, VoxelPlay.VoxelChunk paint, IxdeZa.Core.Kernel.ChunkCoord? expected = null, NativeRootPoolPreload parent = null)
        {
            if (budget == null) throw new ArgumentNullException("budget");
            if (budget.MaximumBytes > 64L << 20 || budget.MaximumReservations > 64)
                throw new InvalidOperationException("Bounded parallel column requires the original envelope.");
            // Takes exclusive ownership: the gate must move from idle 0 to -1, or the borrow
            // refuses.
            if (Interlocked.CompareExchange(ref _columnReaders, -1, 0) != 0)
                throw new InvalidOperationException("Bounded column borrow requires an idle exclusive generator.");
            IDisposable storage = null;
            BoundedParallelColumnBorrow borrow = null;
            try
            {
                Terrain3DStepData[] steps = Steps;
                ColumnProfile(steps != null && steps.Length >= 1 && steps.Length <= ColumnCells, "step count");
                storage = budget.ReserveAuthorityProof(paint == null ? BoundedParallelColumnQuote(steps.Length) : BoundedAllAirPaintQuote());
                budget.RequireExactReservation(storage);
                borrow = new BoundedParallelColumnBorrow(this, storage, paint, expected, parent);
                // Once the borrow owns the reservation, the local is cleared so the failure path
                // does not dispose it twice.
                storage = null;
                borrow.Initialize();
                _boundedParallelColumn = borrow;
                return borrow;
            }
            catch
            {
                // A constructed borrow cleans up after itself, releasing the reservation and the
                // gate. Otherwise the reservation and the gate are released here before
                // rethrowing.
                if (borrow != null) borrow.Dispose();
                else
                {
                    if (storage != null) storage.Dispose();
                    Interlocked.CompareExchange(ref _columnReaders, 0, -1);
                }
                throw;
            }
        }

        private static void RequireTintLayout()
        {
            RequireTintFields(typeof(TintBiomeRow), new[] { typeof(BiomeDefinition), typeof(BiomeZone[]),
                                                             typeof(Color32), typeof(int), typeof(int) });
            RequireTintFields(typeof(TintZoneRow), new[] { typeof(float), typeof(float), typeof(float),
                                                           typeof(float), typeof(bool) });
            // Requires strides of 32 and 20 bytes, the per-row sizes the tint quote charges.
            ColumnProfile(UnsafeUtility.SizeOf<TintBiomeRow>() == 32 && UnsafeUtility.SizeOf<TintZoneRow>() == 20,
                          "tint row stride");
        }

        private static void RequireTintFields(Type type, Type[] types)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                 BindingFlags.DeclaredOnly);
            // Requires sequential layout and exactly the listed field types in declaration order.
            ColumnProfile(type.IsLayoutSequential && fields.Length == types.Length, "tint row layout");
            for (int i = 0; i < fields.Length; i++) ColumnProfile(fields[i].FieldType == types[i], "tint row fields");
        }

        private long BoundedTintSnapshotQuote()
        {
            int zones = 0;
            BiomeDefinition[] biomes = env?.world?.biomes;
            // At most 256 biomes and 256 zones in total. Example: 3 biomes with 10 zones quote 280
            // + 32×4 + 40 + 200 = 648 bytes.
            ColumnProfile(biomes != null && biomes.Length <= ColumnCells, "tint biome count");
            foreach (BiomeDefinition biome in biomes)
            {
                ColumnProfile(biome != null && biome.zones != null && biome.zones.Length <= ColumnCells, "tint zone count");
                zones = checked(zones + biome.zones.Length);
            }
            ColumnProfile(zones <= ColumnCells, "tint total zones");
            return checked(280L + 32L * (biomes.Length + 1) + 40L + 20L * zones);
        }

        /// <summary>
        /// Water state size plus 8 bytes.
        /// </summary>
        private static long WaterOwnerQuote { get { return UnsafeUtility.SizeOf<BoundedWaterState>() + 8L; } }

        private long BoundedWaterSnapshotQuote()
        {
            // Example: 5 biomes quote 280 + 80 = 360 bytes.
            return checked(280L + 16L * (env?.world?.biomes?.Length ?? 0));
        }

        /// <summary>
        /// True when the biome cursor stays within int range after the worst per-lane
        /// advance of the given phase, for every step and biome.
        /// </summary>
        internal static bool BoundedPaintHeadroomFits(int cursor, int steps, int biomes, bool waterReachable,
                                                      int phase)
        {
            // Out-of-range inputs never fit.
            if (cursor < 0 || steps < 1 || steps > ColumnCells || biomes < 1 || biomes > ColumnCells ||
                phase < 0 || phase > 2) return false;
            // Example: phase 0 with water reachable, 10 steps and 4 biomes needs 10252 × 11 × 4 =
            // 451,088 of headroom. Phase 2 adds nothing, so any non-negative cursor fits.
            long worstPerLane = phase == 0 ? 6156L + (waterReachable ? 4096L : 0L)
                                 : phase == 1 && waterReachable ? 4096L : 0L;
            return cursor + worstPerLane * (steps + 1L) * biomes <= int.MaxValue;
        }

        /// <summary>
        /// Phase-1 check on entry to water completion during a bounded paint.
        /// </summary>
        private BoundedParallelColumnBorrow BoundedWaterEntry(VoxelPlay.VoxelChunk chunk)
        {
            BoundedParallelColumnBorrow borrow = _boundedParallelColumn;
            if (borrow != null) borrow.RequireWaterCall(chunk, 1);
            return borrow;
        }

        private bool PaintChunkCore(VoxelPlay.VoxelChunk chunk)
        {
            BoundedParallelColumnBorrow bounded = _boundedParallelColumn;
            // A borrow opens its paint scope; otherwise a reader scope is opened.
            using (bounded == null ? EnterColumnRead() : bounded.EnterPaint(chunk))
            using (PaintMarker.Auto())
            {
            // Sky-island chunks above the graph maximum go to the sky-island policy instead.
            if (SkyIslands != null && chunk.position.y - 8.0 > maxHeight + groundOffset.y)
            {
                using (SkyIslandMarker.Auto()) return SkyIslands.Paint(env, chunk) || CompletionRequired(chunk);
            }

            bool removeIsolatedBedrock = VoxelPlay4LayeredTerrainGenerator.PrepareBedrock(
                chunk, bedrockVoxel, minHeight + groundOffset.y);
            bool orePaint = OresSetting;
            bool vegetationPaint = VegetationSetting;
            bool treesSetting = TreesSetting;
            // Underground vegetation needs every native halo at full size and throws otherwise.
            bool undergroundVegetationPaint = MinimumUndergroundDepth > 0 && env.hasUndergroundZones && vegetationPaint;
            VoxelPlay.PaintChunkContext nativeHalo = null;
            if (undergroundVegetationPaint)
            {
                nativeHalo = NativePaintContext?.GetValue(this) as VoxelPlay.PaintChunkContext;
                if (nativeHalo == null || nativeHalo.densityHalo?.Length != HaloVolume ||
                    nativeHalo.voxelIDHalo?.Length != HaloVolume || nativeHalo.vegetationIDHalo?.Length != HaloVolume ||
                    nativeHalo.treeIDHalo?.Length != HaloVolume || nativeHalo.waterIDHalo?.Length != HaloVolume)
                    throw new InvalidOperationException("VP4 native vegetation halo contract is unavailable.");
            }
            // Only the ore and bedrock passes move native terrain, so only they stage and preserve it.
            bool[] staged = null;
            List<ValueTuple<int, VoxelPlay.Voxel, VoxelPlay.MicroVoxels>> preserved = null;
            // Staging marks cells already solid before native paint. For bedrock removal or a
            // minimum depth, those cells are also saved so they can be restored afterwards.
            if (((OrePopulation != null && orePaint) || MinimumUndergroundDepth > 0) || removeIsolatedBedrock)
            {
                staged = RentStaged(chunk.voxels.Length);
                for (int i = 0; i < staged.Length; i++)
                {
                    staged[i] = chunk.voxels[i].typeIndex != 0;
                    if (removeIsolatedBedrock || MinimumUndergroundDepth > 0)
                    {
                        if (staged[i])
                        {
                            VoxelPlay.MicroVoxels micro = null;
                            chunk.microVoxels?.TryGetValue(i, out micro);
                            (preserved ?? (preserved = RentPreserved())).Add((i, chunk.voxels[i], micro));
                        }
                    }
                }
            }
            HaloSnapshot haloScope = null;
            bool oresSettingOld = _nativeOresOff;
            bool vegetationSettingOld = _nativeVegetationOff;
            try
            {
                bool canPopulate;
                try
                {
                    // Forces native ores and vegetation off while this class's own passes replace
                    // them.
                    if (OrePopulation != null) _nativeOresOff = true;
                    if (undergroundVegetationPaint) _nativeVegetationOff = true;
                    using (NativePaintMarker.Auto())
                    {
                        bool airSkipped = false;
                        canPopulate = false;
                        // The certain-air shortcut is never used during a borrow.
                        if (bounded == null) airSkipped = TryPaintCertainAir(chunk, out canPopulate);
                        if (!airSkipped) canPopulate = base.PaintChunk(chunk);
                    }
                }
                finally // never leak a forced-off setting, even on a native exception
                {
                    _nativeOresOff = oresSettingOld;
                    _nativeVegetationOff = vegetationSettingOld;
                    // Preserve even when a native exception unwinds after minerals were written.
                    if (preserved != null)
                    {
                        // Restores each saved voxel, its micro voxels and, for types above 2, its
                        // definition. A detached job records the index so the commit merge keeps
                        // it.
                        foreach ((int index, VoxelPlay.Voxel voxel, VoxelPlay.MicroVoxels micro) in preserved)
                        {
                            if (voxel.typeIndex > 2) chunk.SetVoxel(index, env.GetVoxelDefinition(voxel.typeIndex), voxel.color);
                            chunk.voxels[index] = voxel;
                            chunk.SetMicroVoxels(index, micro);
                            _worker?.Preserved.Add(index);
                        }
                    }
                    ReturnPreserved(preserved);
                }
                // Populated chunks get surface-biome protection, strata, ores and underground
                // vegetation, all inside one halo scope.
                if (canPopulate)
                {
                    haloScope = BeginHaloScope(chunk);
                    using (SurfaceBiomeMarker.Auto()) ProtectSurfaceBiomes(chunk, staged);
                    using (StrataMarker.Auto()) Strata?.Apply(env, chunk, MinimumUndergroundDepth > 0 ? this : null,
                        MinimumUndergroundDepth > 0 ? staged : null, this);
                    if (orePaint && OrePopulation != null) using (OreMarker.Auto()) OrePopulation.Apply(env, chunk, this, staged);
                    if (undergroundVegetationPaint) using (VegetationMarker.Auto())
                            PopulateVegetation(chunk, nativeHalo, staged, treesSetting);
                    return true;
                }
                // Unpopulated chunks may still receive graph water or need completion.
                bool valueWritten;
                using (GraphWaterMarker.Auto()) valueWritten = CompleteGraphWater(chunk);
                return valueWritten || CompletionRequired(chunk);
            }
            finally
            {
                // Ends the halo scope and returns the staged mask on every exit.
                EndHaloScope(haloScope);
                ReturnStaged(staged);
            }
            }
        }

        private bool RequiresAuthoredCompletion(VoxelPlay.VoxelChunk chunk)
        {
            return env != null && env.enableDetailGenerators &&
                   ((AuthoredDesigns != null && AuthoredDesigns.RequiresChunkCompletion(chunk)) ||
                    VoxelGeneratedWriteOverlay.RequiresChunkCompletion(env, chunk));
        }

        /// <summary>
        /// A borrow runs the halo on its joined threads instead of the native dispatcher.
        /// </summary>
        protected override void DispatchPaintHalo()
        {
            BoundedParallelColumnBorrow bounded = _boundedParallelColumn;
            if (bounded == null) base.DispatchPaintHalo();
            else bounded.ExecutePaintHalo();
        }

        /// <summary>Biome of a solid cell for ore and surface passes, from the halo when
        /// reuse is on, otherwise from a graph evaluation.</summary>
        internal VoxelPlay.BiomeDefinition ResolveOreBiome(UnityEngine.Vector3Int cell)
        {
            if (_haloScope != null)
            {
                VoxelPlay.BiomeDefinition fromHalo;
                // On uses the halo when the cell is inside it; CrossCheck evaluates by graph and
                // compares. Cells outside the halo fall back to the graph.
                if (HaloReuse == HaloReuseMode.On && TryResolveOreBiomeFromHalo(cell, out fromHalo)) return fromHalo;
                if (HaloReuse == HaloReuseMode.CrossCheck)
                {
                    VoxelPlay.BiomeDefinition resolved = ResolveOreBiomeByGraph(cell);
                    CrossCheckResolve(cell, resolved);
                    return resolved;
                }
            }
            return ResolveOreBiomeByGraph(cell);
        }

        private VoxelPlay.BiomeDefinition ResolveOreBiomeByGraph(UnityEngine.Vector3Int cell)
        {
            // Uses the shared _waterScratch, so calls must not overlap.
            if (EvaluateDensity(cell.x, cell.y, cell.z, _waterScratch, null) <= 0f) return null;
            VoxelPlay.BiomeDefinition biome = world.defaultBiome;
            int voxelIndex = voxelTerminalStepIndex;
            if (voxelIndex >= 0 && voxelIndex < Steps.Length && Steps[voxelIndex].enabled)
            {
                int index = (int)_waterScratch[voxelIndex];
                if (index >= 0 && index < world.biomes.Length && world.biomes[index] != null) biome = world.biomes[index];
            }
            int depth = MinimumUndergroundDepth > 0
                ? PaintTerrainInfo(cell.x, cell.z).groundLevel - cell.y : int.MaxValue;
            if (env.hasUndergroundZones && depth >= MinimumUndergroundDepth)
                biome = env.GetUndergroundBiome(cell.y - groundOffset.y, 0f, biome);
            return biome;
        }

        /// <summary>
        /// The integer part of the value selects the biome; invalid or null entries give the
        /// fallback.
        /// </summary>
        private VoxelPlay.BiomeDefinition GraphBiome(float index, VoxelPlay.BiomeDefinition fallback)
        {
            int biomeIndex = (int)index;
            return biomeIndex >= 0 && biomeIndex < world.biomes.Length && world.biomes[biomeIndex] != null
                ? world.biomes[biomeIndex] : fallback;
        }

        private bool EnabledTerminal(int index)
        {
            return index >= 0 && index < Steps.Length && Steps[index].enabled;
        }

        /// <summary>
        /// Walks the chunk's cells in halo coordinates. Air, staged, empty and bedrock cells are
        /// skipped, as are cells with no air neighbour. The density gradient decides between floor
        /// and ceiling vegetation, and the requests are sent out together at the end.
        /// </summary>
        private void PopulateVegetation(VoxelPlay.VoxelChunk chunk, VoxelPlay.PaintChunkContext context, bool[] staged, bool treesEnabled)
        {
            bool hasVoxel = EnabledTerminal(voxelTerminalStepIndex);
            bool hasVegetation = EnabledTerminal(vegetationTerminalStepIndex);
            bool hasTrees = EnabledTerminal(treeTerminalStepIndex);
            bool hasWater = HasGraphWaterOutput;
            Vector3d origin = chunk.position - new Vector3d(8f, 8f, 8f);
            List<BatchedVegetationRequest> requests = new List<BatchedVegetationRequest>();
            for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++)
            {
                int groundLevel = PaintTerrainInfo(origin.x + x, origin.z + z).groundLevel;
                for (int y = 0; y < 16; y++)
                {
                    // Chunk voxel index y*256 + z*16 + x; the halo index adds one border cell on
                    // each axis.
                    int index = y * ColumnCells + z * 16 + x, haloIndex = (z + 1) * HaloSliceSize + (y + 1) * HaloEdge + x + 1;
                    if (context.densityHalo[haloIndex] <= 0f || staged[index] || !chunk.voxels[index].hasContent ||
                        env.GetVoxelDefinition((int)chunk.voxels[index].typeIndex) == bedrockVoxel) continue;
                    float above = context.densityHalo[haloIndex + HaloEdge],
                        below = context.densityHalo[haloIndex - HaloEdge],
                        right = context.densityHalo[haloIndex + 1], left = context.densityHalo[haloIndex - 1],
                        front = context.densityHalo[haloIndex + HaloSliceSize], back = context.densityHalo[haloIndex - HaloSliceSize];
                    if (above > 0f && below > 0f && right > 0f && left > 0f && front > 0f && back > 0f) continue;
                    float xChange = right - left, yChange = below - above, zChange = front - back;
                    float magnitude = xChange * xChange + yChange * yChange + zChange * zChange;
                    // Floor surface when density falls upward and the vertical part of the
                    // gradient squared exceeds a quarter of its total, i.e. within 60° of
                    // vertical. Example: x change 0.3, y change 0.8 gives 0.64 > 0.1825.
                    bool surface = yChange > 0f && yChange * yChange > 0.25f * magnitude;
                    BiomeDefinition biome = hasVoxel ? GraphBiome(context.voxelIDHalo[haloIndex], world.defaultBiome) : world.defaultBiome;
                    if (biome == null) continue;
                    BiomeDefinition vegetationBiome = hasVegetation ? GraphBiome(context.vegetationIDHalo[haloIndex], world.defaultBiome) : world.defaultBiome;
                    // A null biome from the graph falls back to the cell's voxel biome.
                    if ((object)vegetationBiome == null) vegetationBiome = biome;
                    BiomeDefinition treeBiome = hasTrees ? GraphBiome(context.treeIDHalo[haloIndex], world.defaultBiome) : world.defaultBiome;
                    if ((object)treeBiome == null) treeBiome = biome;
                    Vector3 sample = new Vector3((float)(origin.x + x), (float)(origin.y + y), (float)(origin.z + z));
                    // Cells at least MinimumUndergroundDepth below ground take the underground
                    // vegetation biome.
                    if (groundLevel - sample.y >= MinimumUndergroundDepth) vegetationBiome = env.GetUndergroundBiome(sample.y - groundOffset.y, 0f, vegetationBiome);
                    VoxelDefinition definition; int voxelIndexToSkip;
                    // A non-surface cell with air above gets nothing.
                    if (surface || above <= 0f)
                    {
                        if (!surface) continue;
                        // Skips surfaces with graph water above or beside them.
                        bool aboveWater = hasWater && context.waterIDHalo[haloIndex + HaloEdge] >= 0f;
                        bool horizontalWater = hasWater && !aboveWater && (context.waterIDHalo[haloIndex + 1] >= 0f ||
                            context.waterIDHalo[haloIndex - 1] >= 0f || context.waterIDHalo[haloIndex + HaloSliceSize] >= 0f ||
                            context.waterIDHalo[haloIndex - HaloSliceSize] >= 0f);
                        if (aboveWater || horizontalWater) continue;
                        float random = WorldRand.GetValueNoState(sample);
                        // Vegetation is placed only when a tree would not claim the same random
                        // value; its pick uses the random value scaled by the density.
                        if (!(treesEnabled && treeBiome.treeDensity > 0f && random < treeBiome.treeDensity && treeBiome.trees.Length > 0) &&
                            vegetationBiome.vegetationDensity > 0f && random < vegetationBiome.vegetationDensity && vegetationBiome.vegetation.Length > 0)
                        {
                            definition = env.GetVegetation(vegetationBiome.vegetation, random / vegetationBiome.vegetationDensity);
                            // Plants one cell above; inside the chunk it binds to that voxel, on
                            // the top row it becomes a positional request.
                            sample.y++; voxelIndexToSkip = y < 15 ? index + ColumnCells : -1;
                        }
                        else continue;
                    }
                    else
                    {
                        // Ceiling vegetation needs density rising upward within 60° of vertical
                        // and biome ceiling vegetation; it is planted one cell below.
                        if (yChange >= 0f || yChange * yChange <= 0.25f * magnitude || vegetationBiome.undergroundCeilingVegDensity <= 0f ||
                            vegetationBiome.undergroundCeilingVegetation.Length == 0) continue;
                        sample.y--;
                        float random = WorldRand.GetValueNoState(sample);
                        if (random >= vegetationBiome.undergroundCeilingVegDensity) continue;
                        definition = env.GetVegetation(vegetationBiome.undergroundCeilingVegetation, random / vegetationBiome.undergroundCeilingVegDensity);
                        voxelIndexToSkip = y > 0 ? index - ColumnCells : -1;
                    }
                    // Never plants into a cell that held content before native paint.
                    if (voxelIndexToSkip >= 0 && staged[voxelIndexToSkip]) continue;
                    requests.Add(new BatchedVegetationRequest { position = new Vector3d(sample.x, sample.y, sample.z), vd = definition, chunk = voxelIndexToSkip >= 0 ? chunk : null, voxelIndex = voxelIndexToSkip });
                }
            }
            DispatchProjectVegetation(requests);
        }

        /// <summary>
        /// For solid cells from the ground down to MinimumUndergroundDepth, reapplies the surface
        /// zone's materials where the underground biome lookup would change the zone. Staged,
        /// water, micro-voxel, bedrock and native-ore cells are skipped.
        /// </summary>
        private void ProtectSurfaceBiomes(VoxelPlay.VoxelChunk chunk, bool[] staged)
        {
            if (MinimumUndergroundDepth <= 0 || !env.hasUndergroundZones || chunk.isCloud) return;
            int terminalIndex = voxelTerminalStepIndex;
            // Keeps the voxel's own colour only when tinting is on and the voxel terminal is a
            // climate step with both inputs.
            bool keepColor = env.enableBiomeTinting && terminalIndex >= 0 && terminalIndex < Steps.Length && Steps[terminalIndex].enabled &&
                             Steps[terminalIndex].operation == ClimateBiomeStep && Steps[terminalIndex].inputIndex0 >= 0 && Steps[terminalIndex].inputIndex1 >= 0;
            Vector3d origin = chunk.position - new Vector3d(8f, 8f, 8f);
            for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++)
            {
                int wx = checked((int)origin.x + x), wz = checked((int)origin.z + z);
                int groundLevel = PaintTerrainInfo(wx, wz).groundLevel;
                for (int y = 0; y < 16; y++)
                {
                    int wy = checked((int)origin.y + y), depth = groundLevel - wy;
                    // Example: ground 50 with depth 4 processes rows 47 to 50.
                    if (depth < 0 || depth >= MinimumUndergroundDepth) continue;
                    int index = y * ColumnCells + z * 16 + x;
                    ref VoxelPlay.Voxel voxel = ref chunk.voxels[index];
                    if (staged[index] || !voxel.hasContent || voxel.hasWater) continue;
                    if (chunk.microVoxels != null && chunk.microVoxels.ContainsKey(index)) continue;
                    VoxelDefinition current = env.GetVoxelDefinition((int)voxel.typeIndex);
                    if (current == null) throw new InvalidOperationException("Native surface voxel is not registered: " + voxel.typeIndex);
                    if (current == bedrockVoxel) continue;
                    // Native ore presence, not a world eligibility policy.
                    bool nativeOre = false;
                    // With native ores on, a cell whose voxel is any biome's ore is left alone.
                    if (OrePopulation == null && OresSetting)
                        foreach (BiomeDefinition biome in world.biomes)
                            if (biome?.ores != null) foreach (BiomeOre entry in biome.ores)
                                    if (entry.ore == current) { nativeOre = true; break; }
                    if (nativeOre) continue;
                    Vector3Int cell = new Vector3Int(wx, wy, wz);
                    BiomeDefinition zone = ResolveOreBiome(cell);
                    if (zone == null || env.GetUndergroundBiome(wy - groundOffset.y, 0f, zone) == zone) continue;
                    float above, below, right, left, front, back;
                    bool waterAbove, waterRight, waterLeft, waterFront, waterBack;
                    // Reads neighbours from the halo when reuse is On and the cell is inside;
                    // otherwise evaluates six neighbours through the graph, cross-checking when
                    // asked.
                    if (HaloReuse != HaloReuseMode.On || !TrySampleNeighboursFromHalo(wx, wy, wz, out above, out waterAbove,
                            out below, out right, out waterRight, out left, out waterLeft, out front, out waterFront, out back, out waterBack))
                    {
                        above = EvaluateDensity(wx, wy + 1, wz, _waterScratch, null); waterAbove = GraphWaterAtCurrentSample();
                        below = EvaluateDensity(wx, wy - 1, wz, _waterScratch, null);
                        right = EvaluateDensity(wx + 1, wy, wz, _waterScratch, null); waterRight = GraphWaterAtCurrentSample();
                        left = EvaluateDensity(wx - 1, wy, wz, _waterScratch, null); waterLeft = GraphWaterAtCurrentSample();
                        front = EvaluateDensity(wx, wy, wz + 1, _waterScratch, null); waterFront = GraphWaterAtCurrentSample();
                        back = EvaluateDensity(wx, wy, wz - 1, _waterScratch, null); waterBack = GraphWaterAtCurrentSample();
                        if (HaloReuse == HaloReuseMode.CrossCheck) CrossCheckNeighbours(wx, wy, wz, above, waterAbove, below,
                            right, waterRight, left, waterLeft, front, waterFront, back, waterBack);
                    }
                    float xChange = right - left, yChange = below - above, zChange = front - back;
                    // Shore means at least one air neighbour and either air above or an
                    // upward-facing normal within 60° of vertical.
                    bool shore = (above <= 0f || below <= 0f || right <= 0f || left <= 0f || front <= 0f || back <= 0f) &&
                                 (above <= 0f || (yChange > 0f && yChange * yChange > 0.25f * (xChange*xChange + yChange*yChange + zChange*zChange)));
                    Vector3 position = new Vector3(wx, wy - groundOffset.y, wz);
                    // Non-shore cells take dirt. Shore cells take the lake bed under water, a
                    // shore voxel next to water, else the top voxel.
                    VoxelDefinition target = !shore ? zone.GetVoxelDirt(position)
                        : waterAbove && zone.voxelLakeBed != null ? zone.voxelLakeBed
                        : (!waterAbove && (waterRight || waterLeft || waterFront || waterBack)) ? (zone.voxelShore != null ? zone.voxelShore : shoreVoxel) : zone.GetVoxelTop(position);
                    if (target == null && shore) target = zone.GetVoxelTop(position);
                    // Writes only when the target differs from the current voxel.
                    if (target != null && target != current) chunk.SetVoxel(index, target, keepColor ? voxel.color : target.tintColor);
                }
            }
        }

        /// <summary>
        /// Reads the water terminal left in _waterScratch by the most recent EvaluateDensity, so it
        /// must follow that call directly.
        /// </summary>
        private bool GraphWaterAtCurrentSample()
        {
            if (!HasGraphWaterOutput) return false;
            float value = _waterScratch[waterTerminalStepIndex];
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            int index = (int)value;
            return index >= 0 && index < world.biomes.Length;
        }

        public override void GetColumnInfo(double chunkMinX, double chunkMinZ, HeightMapInfo[] output)
        {
            BoundedParallelColumnBorrow bounded = _boundedParallelColumn;
            // A borrow fills the column itself and skips caching, prefetch and recovery.
            if (bounded != null) { bounded.Execute(chunkMinX, chunkMinZ, output); return; }
            using (EnterColumnRead())
            using (ColumnInfoMarker.Auto())
            {
            // Native fill first, then the cache may replace the result entirely.
            base.GetColumnInfo(chunkMinX, chunkMinZ, output);
            float[] stored = null;
            int recordSlot = -1;
            if (ColumnCache != ColumnCacheMode.Off)
            {
                if (TryServeColumnStore(chunkMinX, chunkMinZ, output, out recordSlot)) { NoteColumnFilled(chunkMinX, chunkMinZ); return; }
                // Captures native heights before recovery changes them, so the store can key later
                // fills on them.
                if (ColumnStoreActive) stored = TakeNativeHeights(output);
            }
            // A fresh scratch per call keeps concurrent fills from sharing buffers.
            float[] scratch = new float[Steps == null ? 0 : Steps.Length];
            using (ColumnRecoveryMarker.Auto())
            {
            // Prefetch serves or checks first; otherwise the column is recovered here.
            if (scratch.Length == 0 || !ServeOrCheckColumnPrefetch(chunkMinX, chunkMinZ, output, scratch)) RecoverColumn(chunkMinX, chunkMinZ, output, scratch);
            }
            if (stored != null) StoreColumn(chunkMinX, chunkMinZ, stored, output, recordSlot);
            NoteColumnFilled(chunkMinX, chunkMinZ);
            }
        }

        private static readonly Unity.Profiling.ProfilerMarker PaintMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.PaintChunk");
        private static readonly Unity.Profiling.ProfilerMarker NativePaintMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.NativePaint");
        private static readonly Unity.Profiling.ProfilerMarker SkyIslandMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.SkyIslands");
        private static readonly Unity.Profiling.ProfilerMarker SurfaceBiomeMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.ProtectSurfaceBiomes");
        private static readonly Unity.Profiling.ProfilerMarker StrataMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.Strata");
        private static readonly Unity.Profiling.ProfilerMarker OreMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.Ores");
        private static readonly Unity.Profiling.ProfilerMarker VegetationMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.Vegetation");
        private static readonly Unity.Profiling.ProfilerMarker GraphWaterMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.GraphWater");
        private static readonly Unity.Profiling.ProfilerMarker ColumnInfoMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.ColumnInfo");
        private static readonly Unity.Profiling.ProfilerMarker ColumnRecoveryMarker = new Unity.Profiling.ProfilerMarker("IxdeZa.Terrain3D.ColumnRecovery");
        /// <summary>
        /// Base-class default paint context, read through reflection by the bounded and halo paths.
        /// </summary>
        private static readonly FieldInfo NativePaintContext =
            typeof(Terrain3DGenerator).GetField("defaultContext", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Serial recovery of every column's missed surface.</summary>
        private void CorrectColumn(double chunkMinX, double chunkMinZ, HeightMapInfo[] output, float[] scratch)
        {
            // Cell index y*16 + x, where y is the z offset within the chunk.
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
            {
                int index = y * 16 + x;
                ref HeightMapInfo info = ref output[index];
                float corrected = RecoverMissedSurface(chunkMinX + x, chunkMinZ + y, info.height, scratch);
                if (corrected <= info.height) continue;
                info.height = corrected;
                ApplyRecoveredBiome(ref info, corrected, scratch);
            }
        }

        /// <summary>Raw cache transform must also correct a residual column at the corrected height.</summary>
        public override void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture)
        {
            using (EnterColumnRead())
            {
                base.GetHeightAndMoisture(x, z, out altitude, out moisture);
                // Example: altitude 0.5, maxHeight 100 and offset 10 give height 60; a recovered
                // height of 64 converts back to 0.54.
                float height = altitude * maxHeight + groundOffset.y;
                height = RecoverMissedSurface(x, z, height, new float[Steps == null ? 0 : Steps.Length]);
                altitude = maxHeight > 0f ? (height - groundOffset.y) / maxHeight : 0f;
            }
        }

        /// <summary>
        /// Scans with no prime mask and the column-invariant mask for later rows.
        /// </summary>
        private float RecoverMissedSurface(double x, double z, float nativeHeight, float[] scratch)
        {
            return ScanMissedSurface(x, z, nativeHeight, scratch, null, _columnInvariantSteps);
        }

        /// <summary>The recovery scan core, parameterized on its skip masks.</summary>
        private float ScanMissedSurface(double x, double z, float nativeHeight, float[] scratch, bool[] primeSkip, bool[] scanSkip)
        {
            // With no steps, the native height is returned unchanged.
            if (scratch.Length == 0) return nativeHeight;
            bool prime = true;
            // Example: top 100 and native 60.4 scan rows 100 down to 61; the first row with
            // positive density is returned.
            for (int y = Mathf.FloorToInt(maxHeight + groundOffset.y); y > Mathf.FloorToInt(nativeHeight); y--)
            {
                if (EvaluateDensity(x, y, z, scratch, prime ? primeSkip : scanSkip) > 0f) return y;
                prime = false;
            }
            return nativeHeight;
        }

        /// <summary>Native far-sample baseline for diagnostics only.</summary>
        public void GetNativeFarSampleForDiagnostics(double x, double z, out float altitude, out float moisture)
        {
            // Runs the native sample without recovery, inside a reader scope.
            using (EnterColumnRead())
            {
            if (!isInitialized) throw new InvalidOperationException("Diagnostic baseline requires initialized terrain.");
            base.GetFarChunkSample(x, z, out altitude, out moisture);
            }
        }

        /// <summary>Replace the normalized native far column with the recovered surface.</summary>
        public override void GetFarChunkSample(double x, double z, out float altitude, out float moisture)
        {
            using (EnterColumnRead())
            {
            base.GetFarChunkSample(x, z, out altitude, out moisture);
            int stepCount = Steps == null ? 0 : Steps.Length;
            // No steps or a non-positive maxHeight leave the native sample unchanged.
            if (stepCount == 0 || maxHeight <= 0f) return;
            if (_farSurfaceScratch == null || _farSurfaceScratch.Length < stepCount) _farSurfaceScratch = new float[stepCount];
            altitude = (RecoverMissedSurface(x, z, altitude * maxHeight + groundOffset.y, _farSurfaceScratch) - groundOffset.y) / maxHeight;
            }
        }

        /// <summary>
        /// Per-thread scratch for far samples; it only grows.
        /// </summary>
        [ThreadStatic] private static float[] _farSurfaceScratch;

        private bool CompletionRequired(VoxelPlay.VoxelChunk chunk)
        {
            // Detached paints defer the completion check to commit.
            DetachedPaint job = _worker;
            if (job != null) { job.NeedsCompletionCheck = true; return false; }
            return VoxelPlay4LayeredTerrainGenerator.RequiresNativeCompletion(env, chunk) || RequiresAuthoredCompletion(chunk);
        }

        /// <summary>Writes graph water into the air cells of a chunk that holds no solid density.</summary>
        private bool CompleteGraphWater(VoxelPlay.VoxelChunk chunk)
        {
            // A bounded paint validates phase 1 here.
            BoundedParallelColumnBorrow bounded = BoundedWaterEntry(chunk);
            Exception chunkFailure = null;
            try
            {
            if (!HasGraphWaterOutput || env == null || world == null || chunk == null || chunk.isCloud || chunk.voxels == null || _waterSteps == null || _waterScratch == null) return false;
            double chunkMinX = chunk.position.x - 8.0, chunkMinY = chunk.position.y - 8.0, chunkMinZ = chunk.position.z - 8.0;
            // Chunks wholly outside the graph's height range get no water.
            if (chunkMinY + 16.0 < minHeight + groundOffset.y || chunkMinY > maxHeight + groundOffset.y) return false;

            Terrain3DStepData waterStep = _waterSteps[waterTerminalStepIndex];
            // A RangeStep water terminal with thresholdParam at or below -1 gives no water to
            // chunks outside its [min, max] band.
            if (waterStep.operation == RangeStep && waterStep.thresholdParam <= -1f &&
                (chunkMinY - groundOffset.y > waterStep.max || chunkMinY + 15.0 - groundOffset.y < waterStep.min)) return false;
            BiomeDefinition[] biomes = world.biomes; if (biomes == null) return false;
            Array.Clear(_waterCells, 0, _waterCells.Length);
            bool hasWater = false; float inverseMaxHeight = maxHeight != 0f ? 1f / maxHeight : 0f;
            int writeIndex = 0;
            // y, z, x order matches the chunk voxel index y*256 + z*16 + x.
            for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++, writeIndex++)
            {
                Terrain3DGraphStepRuntime.EvaluateSteps3D(_waterSteps, _waterScratch, chunkMinX + x - groundOffset.x,
                    chunkMinY + y - groundOffset.y, chunkMinZ + z - groundOffset.z, inverseMaxHeight, env, maxHeight, null);
                // Any solid cell aborts the whole chunk before anything is written; a bounded
                // paint throws instead.
                if (densityTerminalStepIndex >= 0 && densityTerminalStepIndex < _waterSteps.Length && _waterSteps[densityTerminalStepIndex].enabled && _waterScratch[densityTerminalStepIndex] > 0f)
                {
                    if (bounded != null) bounded.RejectBoundedWaterDensity();
                    return false;
                }
                float value = _waterScratch[waterTerminalStepIndex]; if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                int index = (int)value; if (index < 0 || index >= biomes.Length) continue;
                // The biome's own water voxel, else the generator's water voxel; only empty cells
                // are filled.
                BiomeDefinition biome = biomes[index]; VoxelDefinition definition = biome != null && biome.voxelWater != null ? biome.voxelWater : waterVoxel;
                if (definition == null || chunk.voxels[writeIndex].typeIndex != 0) continue;
                _waterCells[writeIndex] = definition;
                hasWater = true;
            }
            bounded?.CheckWaterBeforeWrite(chunk, hasWater);
            if (!hasWater) return false;
            // Writes happen only after the full scan, so an aborted scan leaves the chunk
            // untouched.
            for (int i = 0; i < _waterCells.Length; i++) if (_waterCells[i] != null) chunk.voxels[i].SetFastWater(_waterCells[i]);
            return true;
            }
            catch (Exception failure) { chunkFailure = failure; throw; }
            finally
            {
                // A bounded paint revalidates on return. After a failure, a second failure from
                // that check is swallowed.
                if (bounded != null)
                {
                    if (chunkFailure == null) bounded.ValidateWaterReturn();
                    else try { bounded.ValidateWaterReturn(); } catch {}
                }
            }
        }

        /// <summary>
        /// Inputs and outputs of one detached paint: the clone, shadow chunk and captured column,
        /// the settings snapshot, deferred requests, stamped biomes, the flush snapshot and
        /// preserved indices. ResetOutputs clears the outputs before each reuse.
        /// </summary>
        internal sealed class DetachedPaint
        {
            public VoxelPlay4WaterAwareTerrain3DGenerator Clone;
            public readonly HeightMapInfo[] Column = new HeightMapInfo[ColumnCells];
            public VoxelChunk Shadow;
            public Vector3d Position;
            public int MinX, MinZ;
            public bool Ores, Vegetation, Trees, SmoothLookupNull, Result, NeedsCompletionCheck;
            public Exception Failure;
            public int GenerationSteps;
            public uint RandomCursor;
            public readonly List<BatchedTreeRequest> NativeTrees = new List<BatchedTreeRequest>(16);
            public readonly List<BatchedVegetationRequest> NativeVegetation = new List<BatchedVegetationRequest>(64);
            public readonly List<BatchedVegetationRequest> ProjectVegetation = new List<BatchedVegetationRequest>(64);
            public readonly List<BiomeDefinition> Stamped = new List<BiomeDefinition>(8);
            public int NativeVegetationCreated;
            /// <summary>Non-zero once the shadow's inputs were found changed while the worker painted;
            /// the job is then painted again on the main thread instead of committed.</summary>
            public int PollutedSnapshot;

            /// <summary>Snapshot of the shadow's voxels and micro voxels taken when chunk-bound
            /// vegetation requests are flushed; commit restores it before replaying them.</summary>
            public readonly VoxelPlay.Voxel[] FlushVoxels = new VoxelPlay.Voxel[4096];
            /// <summary>
            /// Indices restored after native paint; the commit merge leaves them as the shadow has
            /// them.
            /// </summary>
            public readonly List<int> Preserved = new List<int>(ColumnCells);
            public bool HasFlushSnapshot, FlushUsesMicroVoxels;
            public Dictionary<int, VoxelPlay.MicroVoxels> FlushMicroVoxels;

            /// <summary>
            /// Copies the shadow's voxels and micro voxel map at flush time.
            /// </summary>
            internal void SnapshotForFlush()
            {
                HasFlushSnapshot = true;
                Array.Copy(Shadow.voxels, FlushVoxels, FlushVoxels.Length);
                FlushMicroVoxels = Shadow.microVoxels == null ? null :
                    new Dictionary<int, VoxelPlay.MicroVoxels>(Shadow.microVoxels);
                FlushUsesMicroVoxels = Shadow.usesMicroVoxels;
            }

            /// <summary>
            /// The floored corner must equal the captured one. Example: x 37.5 with MinX 32 gives
            /// column offset 5.
            /// </summary>
            internal int ColumnIndex(double x, double z)
            {
                int columnX, columnZ;
                VoxelPlay.FastMath.FloorToInt(x / 16.0, z / 16.0, out columnX, out columnZ);
                columnX *= 16; columnZ *= 16;
                if (columnX != MinX || columnZ != MinZ) throw new InvalidOperationException("Worker paint read a height-map column outside its chunk.");
                return (int)(z - columnZ) * 16 + (int)(x - columnX);
            }

            /// <summary>
            /// RandomCursor is reset to the poison value, so an unchanged cursor is not copied back
            /// at commit.
            /// </summary>
            internal void ResetOutputs()
            {
                Result = NeedsCompletionCheck = false;
                Failure = null;
                GenerationSteps = 0;
                RandomCursor = uint.MaxValue;
                NativeTrees.Clear();
                NativeVegetation.Clear();
                ProjectVegetation.Clear();
                Stamped.Clear();
                NativeVegetationCreated = 0;
                HasFlushSnapshot = false; FlushMicroVoxels = null;
                Preserved.Clear();
            }
        }
    }
}
