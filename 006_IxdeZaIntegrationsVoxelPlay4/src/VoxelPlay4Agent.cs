/*
 * Serves terrain column samples from a VoxelPlay terrain generator to the Unity owner thread,
 * while the generator itself runs on a dedicated background worker. VoxelFrozenColumnProvider and
 * its nested InitializedFullColumn each map a coordinate to a 16×16 chunk key and post a chunk
 * request through a BlockingCollection. They wait up to 30 seconds for the worker to complete a
 * TaskCompletionSource, then validate and convert the 256 native results and cache them.
 * VoxelFrozenNativeSeedContext snapshots process-global seed inputs: the environment singleton,
 * the WorldRand table and the noise seed offset. The provider re-checks it around each read, so
 * any change latches a fault instead of returning columns computed under different inputs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelFrozenColumnProvider : IDisposable
    {
        /// <summary>
        /// Caps the provider cache, which evicts first-in first-out, and also caps the lifetime
        /// count of chunk computations in InitializedFullColumn.
        /// </summary>
        public const int MaximumCachedChunks = 256;
        readonly object _gate = new object();
        readonly VoxelFrozenNativeSeedContext _seed;
        readonly VoxelPlayEnvironment _owner;
        /// <summary>
        /// Biome tint setting at bind time; every context check compares the owner's current
        /// setting against it.
        /// </summary>
        readonly bool _expectedTint;
        readonly int _ownerThread;
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly BlockingCollection<Request> _requests = new BlockingCollection<Request>();
        /// <summary>
        /// Maps a chunk key to its 256 columns; _order records insertion order, and cache hits
        /// never re-enqueue, so eviction is FIFO rather than least-recently-used.
        /// </summary>
        readonly Dictionary<Vector2Int, NativeColumn[]> _cache = new Dictionary<Vector2Int, NativeColumn[]>();
        readonly Queue<Vector2Int> _order = new Queue<Vector2Int>();
        /// <summary>
        /// _fault is a latch: once a failed read, a foreign-thread call or Dispose sets it, every
        /// later read and health check throws.
        /// </summary>
        Thread _worker; bool _disposed, _fault;
        private VoxelFrozenColumnProvider(VoxelFrozenColumnInputs inputs, VoxelPlayEnvironment owner, uint seed,
            VoxelNativeInitializationPermit startup = null)
        {
            _ownerThread = Thread.CurrentThread.ManagedThreadId;
            _owner = owner;
            _expectedTint = inputs.EnableBiomeTinting;
            // On any construction failure, owned Unity objects are destroyed and the request queue
            // disposed before rethrowing.
            try
            {
                // A startup permit lets the seed be captured before the owner reports initialized.
                _seed = startup == null ? VoxelFrozenNativeSeedContext.Capture(owner, seed)
                    : VoxelFrozenNativeSeedContext.CaptureDuringNativeInitialization(owner, seed, startup);
                RequireNativeContext();
                // The context is checked on both sides of query creation, so inputs that change
                // during it are caught before the worker starts.
                VoxelPlayTerrainGenerator query = inputs.CreateQuery(_owned, out VoxelPlayEnvironment _, out Dictionary<BiomeDefinition, ContentKey> keys);
                RequireNativeContext();
                // A background thread does not keep the process alive; the query and the biome key
                // map are used only by this worker.
                _worker = new Thread(() => Run(query, keys)) { IsBackground = true, Name = "IxdeZa owned native columns" };
                _worker.Start();
            }
            catch { DestroyOwned(); _requests.Dispose(); throw; }
        }

        /// <summary>
        /// Binds to an already initialized owner; BindNativeInitialization is the path that
        /// requires a startup permit.
        /// </summary>
        public static VoxelFrozenColumnProvider Bind(VoxelFrozenColumnInputs inputs, VoxelPlayEnvironment environment, uint seed)
        {
            if (inputs == null) throw new ArgumentNullException(nameof(inputs));
            return new VoxelFrozenColumnProvider(inputs, environment, seed, null);
        }

        internal static VoxelFrozenColumnProvider BindNativeInitialization(VoxelFrozenColumnInputs inputs, VoxelPlayEnvironment environment, uint seed, VoxelNativeInitializationPermit startup)
        {
            if (inputs == null || startup == null) throw new ArgumentNullException();
            return new VoxelFrozenColumnProvider(inputs, environment, seed, startup);
        }
        public VoxelAuthoredDesignColumn Sample(int x, int z) => Read(x, z).Column;
        internal NativeColumn SampleDiagnostics(int x, int z) => Read(x, z);
        internal bool HasFault { get { lock (_gate) { return _fault; } } }

        /// <summary>
        /// Unlike RequireBoundContextReadOnly, a failed context check here latches the provider
        /// fault and, through RequireCurrent, the seed context's fault too.
        /// </summary>
        internal void RequireHealthy()
        {
            RequireOwnerThread();
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(VoxelFrozenColumnProvider));
                if (_fault) throw new InvalidOperationException("Frozen native column query fault remains latched.");
                try { RequireNativeContext(); }
                catch { _fault = true; throw; }
            }
        }

        /// <summary>
        /// Latches nothing: a wrong thread throws without setting _fault, and the seed check takes
        /// the read-only path, which neither latches nor records initialization.
        /// </summary>
        internal void RequireBoundContextReadOnly()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException("Read-only frozen columns require their Unity owner thread.");
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(VoxelFrozenColumnProvider));
                if (_fault) throw new InvalidOperationException("Frozen native column query fault remains latched.");
                if (_owner == null || _owner.enableBiomeTinting != _expectedTint) throw new InvalidOperationException("Native biome tint policy differs from the frozen column inputs.");
                _seed.RequireBoundCurrentReadOnly();
            }
        }

        /// <summary>
        /// Every step runs under _gate, so reads are serialized with Dispose and health checks; any
        /// exception, including a timeout, latches _fault.
        /// </summary>
        NativeColumn Read(int x, int z)
        {
            RequireOwnerThread();
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(VoxelFrozenColumnProvider));
                if (_fault) throw new InvalidOperationException("Frozen native column query fault remains latched.");
                try
                {
                    RequireNativeContext();
                    // Arithmetic shifts floor toward negative infinity. For x = -1, z = 17 this
                    // gives key (-1, 1), a request at origin (-16, 16), and index (1 * 16) + 15 =
                    // 31.
                    Vector2Int key = new Vector2Int(x >> 4, z >> 4);
                    if (!_cache.TryGetValue(key, out NativeColumn[] chunk))
                    {
                        Request request = new Request { X = checked(key.x * 16), Z = checked(key.y * 16) };
                        _requests.Add(request);
                        // The owner thread blocks for at most 30 seconds; a result that arrives
                        // later stays in its request and is never cached.
                        if (!request.Result.Task.Wait(30_000)) throw new TimeoutException("Owned native column query did not terminate within its bound.");
                        chunk = request.Result.Task.GetAwaiter().GetResult();
                        RequireNativeContext();
                        // At 256 entries the oldest inserted chunk is dropped before the new one
                        // is added, so the cache never exceeds the cap.
                        if (_cache.Count == MaximumCachedChunks) _cache.Remove(_order.Dequeue());
                        _cache.Add(key, chunk);
                        _order.Enqueue(key);
                    }
                    // This check also runs after a cache hit, so a cached chunk is returned only
                    // while the seed inputs still match.
                    RequireNativeContext();
                    return chunk[((z & 15) * 16) + (x & 15)];
                }
                catch { _fault = true; throw; }
            }
        }
        /// <summary>
        /// Validated copy of one native column, with biomes translated to ContentKeys. The height
        /// must be finite and within int range, so GroundLevel, its floor, fits in an int.
        /// </summary>
        internal readonly struct FullColumn
        {
            public readonly float Height, Moisture, BiomeMixingWeight;
            public readonly int GroundLevel;
            public readonly ContentKey PrimaryBiome, SecondaryBiome;

            internal FullColumn(HeightMapInfo value, Dictionary<BiomeDefinition, ContentKey> keys)
            {
                Height = value.height; Moisture = value.moisture; BiomeMixingWeight = value.biomeMixingWeight;
                if (!Finite(Height) || Height < -2147483648f || Height >= 2147483648f || !Finite(Moisture) || !Finite(BiomeMixingWeight))
                    throw new InvalidOperationException("Native full-column result is outside its finite range.");
                GroundLevel = FastMath.FloorToInt(Height);
                PrimaryBiome = Stable(value.biome, keys); SecondaryBiome = Stable(value.biomeSecondary, keys);
            }

            static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
            /// <summary>
            /// A null biome maps to the default key; a biome missing from the map is an error
            /// rather than a silent default.
            /// </summary>
            static ContentKey Stable(BiomeDefinition biome, Dictionary<BiomeDefinition, ContentKey> keys)
            {
                if (biome == null) return default;
                if (!keys.TryGetValue(biome, out ContentKey key)) throw new InvalidOperationException("Native full-column result contains an unbound biome.");
                return key;
            }
        }
        /// <summary>
        /// Owner-thread reader of full columns with its own query and worker. Unlike the provider
        /// it has no eviction and no seed-context checks, and its worker starts on the first cache
        /// miss.
        /// </summary>
        internal sealed class InitializedFullColumn : IDisposable
        {
            sealed class FullRequest
            {
                internal int X, Z;
                internal readonly TaskCompletionSource<FullColumn[]> Result = new TaskCompletionSource<FullColumn[]>();
            }

            readonly VoxelPlayTerrainGenerator _query;
            readonly Dictionary<BiomeDefinition, ContentKey> _keys;
            /// <summary>
            /// Optional value written to VoxelFrozenColumnInputs.BiomeHistoryCursor on the worker
            /// thread before it serves any request.
            /// </summary>
            readonly int? _initialCursor;
            readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
            readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
            readonly BlockingCollection<FullRequest> _requests = new BlockingCollection<FullRequest>();
            readonly Dictionary<Vector2Int, FullColumn[]> _cache = new Dictionary<Vector2Int, FullColumn[]>();
            /// <summary>
            /// _executions counts chunk computations over the object's life; once it reaches 256,
            /// further misses fail, which also bounds the never-evicted cache to 256 chunks.
            /// </summary>
            Thread _worker; int _executions; bool _closing, _disposed;

            internal InitializedFullColumn(VoxelFrozenColumnInputs inputs)
            {
                _initialCursor = inputs.FullInitialCursor;
                // If creating the query fails, Dispose releases whatever is already owned. If that
                // fails as well, both exceptions travel in FullColumnConstructionFailure with this
                // instance, so cleanup can be retried.
                try { _query = inputs.CreateInitializedFullColumnQuery(_owned, out _keys); }
                catch (Exception original)
                {
                    try { Dispose(); }
                    catch (Exception cleanup) { throw new FullColumnConstructionFailure(original, cleanup, this); }
                    throw;
                }
            }
            internal bool WorkerStarted => _worker != null;

            internal FullColumn Read(int x, int z)
            {
                RequireThread();
                if (_closing || _disposed) throw new ObjectDisposedException(nameof(InitializedFullColumn));
                // Coordinates are limited to [-1048576, 1048575], so the chunk key times 16 stays
                // well inside int range.
                if (x < -1048576 || x > 1048575 || z < -1048576 || z > 1048575) throw new ArgumentOutOfRangeException();
                Vector2Int key = new Vector2Int(x >> 4, z >> 4);
                if (!_cache.TryGetValue(key, out FullColumn[] chunk))
                {
                    // The count rises before the request is sent, so a failed or timed-out
                    // computation still uses up one of the 256 executions.
                    if (_executions >= MaximumCachedChunks) throw new InvalidOperationException("Initialized full-column lifetime execution cap exceeded.");
                    _executions++;
                    if (_worker == null) { _worker = new Thread(Run) { IsBackground = true, Name = "IxdeZa initialized full columns" }; _worker.Start(); }
                    FullRequest request = new FullRequest { X = checked(key.x * 16), Z = checked(key.y * 16) };
                    _requests.Add(request);
                    // There is no fault latch here: after a timeout, the next miss is queued
                    // behind the unfinished request on the same worker.
                    if (!request.Result.Task.Wait(30_000)) throw new TimeoutException("Initialized full-column worker did not terminate within its bound.");
                    chunk = request.Result.Task.GetAwaiter().GetResult();
                    _cache.Add(key, chunk);
                }
                return chunk[((z & 15) * 16) + (x & 15)];
            }

            void Run()
            {
                // The cursor is set inside the worker before its first GetColumnInfo call, not on
                // the owner thread.
                if (_initialCursor.HasValue) VoxelFrozenColumnInputs.BiomeHistoryCursor.SetValue(null, _initialCursor.Value);
                // The loop ends once Dispose calls CompleteAdding and the queue drains; an
                // exception for one request goes to that request's task, and the worker keeps
                // serving.
                foreach (FullRequest request in _requests.GetConsumingEnumerable())
                {
                    try
                    {
                        HeightMapInfo[] raw = new HeightMapInfo[256]; _query.GetColumnInfo(request.X, request.Z, raw);
                        FullColumn[] result = new FullColumn[256];
                        for (int i = 0; i < result.Length; i++) result[i] = new FullColumn(raw[i], _keys);
                        request.Result.SetResult(result);
                    }
                    catch (Exception exception) { request.Result.SetException(exception); }
                }
            }
            void RequireThread()
            {
                if (_ownerThread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Initialized full-column provider belongs to its Unity owner thread.");
            }
            public void Dispose()
            {
                RequireThread();
                if (_disposed) return;
                // _closing is set before the wait, so Read rejects callers even if the join below
                // times out and Dispose must be retried.
                _closing = true; _requests.CompleteAdding();
                // Never abort generator/Unity work. If it exceeds the bound, retain every owned
                // resource and let that same worker drain instead of permitting concurrent synthesis.
                if (_worker != null && !_worker.Join(30_000)) throw new TimeoutException("Retain initialized full-column resources until its worker terminates.");
                // Objects are destroyed newest first and removed one at a time, so a throw leaves
                // the rest listed and a retried Dispose resumes there. The second null check
                // relies on Unity's overloaded equality reporting a destroyed object as null.
                for (int i = _owned.Count - 1; i >= 0; i--)
                {
                    UnityEngine.Object o = _owned[i];
                    if (o != null) UnityEngine.Object.DestroyImmediate(o);
                    if (o != null) throw new InvalidOperationException("Owned initialized full-column object destruction failed.");
                    _owned.RemoveAt(i);
                }
                // _disposed is set last, so every earlier throw leaves Dispose repeatable.
                _cache.Clear(); _requests.Dispose(); _disposed = true;
            }
        }
        /// <summary>
        /// Holds the original and cleanup exceptions as an AggregateException inner exception, plus
        /// the half-built owner whose Dispose must be retried.
        /// </summary>
        internal sealed class FullColumnConstructionFailure : Exception
        {
            internal readonly IDisposable CleanupOwner;
            internal FullColumnConstructionFailure(Exception original, Exception cleanup, IDisposable owner)
                : base("Initialized full-column construction and cleanup failed; retain CleanupOwner for retry.", new AggregateException(original, cleanup))
            { CleanupOwner = owner; }
        }

        /// <summary>
        /// Provider-side column: raw height, moisture and mixing weight, alongside an authored
        /// column built from the primary biome key and the native ground level.
        /// </summary>
        internal readonly struct NativeColumn
        {
            public readonly float Height, Moisture, BiomeMixingWeight;
            public readonly VoxelAuthoredDesignColumn Column;
            internal NativeColumn(HeightMapInfo value, ContentKey key)
            {
                Height = value.height; Moisture = value.moisture; BiomeMixingWeight = value.biomeMixingWeight;
                Column = new VoxelAuthoredDesignColumn(key, value.groundLevel);
            }
        }
        sealed class Request { internal int X, Z; internal readonly TaskCompletionSource<NativeColumn[]> Result = new TaskCompletionSource<NativeColumn[]>(); }

        /// <summary>
        /// Provider worker loop: each request computes one 16×16 chunk at its origin. Only the
        /// height range and biome binding are validated here, and any exception fails just that
        /// request.
        /// </summary>
        void Run(VoxelPlayTerrainGenerator query, Dictionary<BiomeDefinition, ContentKey> keys)
        {
            foreach (Request request in _requests.GetConsumingEnumerable())
            {
                try
                {
                    HeightMapInfo[] raw = new HeightMapInfo[256]; query.GetColumnInfo(request.X, request.Z, raw);
                    NativeColumn[] chunk = new NativeColumn[256];
                    for (int i = 0; i < raw.Length; i++)
                    {
                        HeightMapInfo value = raw[i];
                        if (float.IsNaN(value.height) || float.IsInfinity(value.height) || value.height < -2147483648f || value.height >= 2147483648f)
                            throw new InvalidOperationException("Native column height is outside the supported finite range.");
                        ContentKey key = default;
                        // A null biome keeps the default key; a non-null biome absent from the map
                        // fails the whole chunk.
                        if (value.biome != null && !keys.TryGetValue(value.biome, out key)) throw new InvalidOperationException("Native query returned an unbound biome.");
                        chunk[i] = new NativeColumn(value, key);
                    }
                    request.Result.SetResult(chunk);
                }
                catch (Exception exception) { request.Result.SetException(exception); }
            }
        }

        /// <summary>
        /// The seed context's RequireCurrent latches its own fault on a mismatch, so retrying the
        /// provider cannot recover.
        /// </summary>
        void RequireNativeContext()
        {
            if (_owner == null || _owner.enableBiomeTinting != _expectedTint)
                throw new InvalidOperationException("Native biome tint policy differs from the frozen column inputs.");
            _seed.RequireCurrent();
        }

        /// <summary>
        /// Latches _fault first so no read proceeds, then closes the queue so the worker loop ends
        /// after any pending requests.
        /// </summary>
        public void Dispose()
        {
            RequireOwnerThread();
            lock (_gate)
            {
                if (_disposed) return;
                _fault = true;
                _requests.CompleteAdding();
                // Never abort Unity or generator execution. If this bound is exceeded, retain every
                // owned handle and let the same independent worker drain it instead of starting new
                // concurrent native synthesis against the caller-owned resources.
                if (_worker != null && !_worker.Join(30_000)) throw new TimeoutException("Native query worker is still active; retain its inputs until it terminates.");
                // Owned objects are destroyed here only after the worker has exited; a timeout
                // above leaves _disposed false, so Dispose may be retried.
                _disposed = true;
                _cache.Clear(); _order.Clear();
                DestroyOwned();
                _requests.Dispose();
            }
        }

        void DestroyOwned()
        {
            for (int i = _owned.Count - 1; i >= 0; i--) if (_owned[i] != null) UnityEngine.Object.DestroyImmediate(_owned[i]);
            _owned.Clear();
        }

        /// <summary>
        /// A call from any other thread latches the fault, which also blocks later reads from the
        /// owner thread.
        /// </summary>
        void RequireOwnerThread()
        {
            if (Thread.CurrentThread.ManagedThreadId == _ownerThread) return;
            lock (_gate) _fault = true;
            throw new InvalidOperationException("Frozen native columns require their Unity owner thread; foreign callers cannot read process-global seed inputs.");
        }
    }

    /// <summary>
    /// Snapshot of process-global procedural inputs tied to one owner and seed: the singleton slot,
    /// the owner's world and seed, the NoiseTools seed offset and the 8192-entry WorldRand table.
    /// Floats are kept as raw bit patterns so that comparison is exact.
    /// </summary>
    internal sealed class VoxelFrozenNativeSeedContext
    {
        /// <summary>
        /// Written first into the hashed text, so ContextHash changes whenever this value does.
        /// </summary>
        internal const string Version = "native-owner-seed-context-v1";
        /// <summary>
        /// Private static fields read through reflection; CaptureCore refuses to run if either
        /// lookup returned null.
        /// </summary>
        static readonly FieldInfo Singleton = typeof(VoxelPlayEnvironment).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo RandomTable = typeof(WorldRand).GetField("rnd", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Overlays a float and an int at offset 0, so Bits reinterprets a float's bit pattern
        /// without unsafe code; comparing bits also tells 0 and -0 apart, which float equality
        /// would not.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatBits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] internal float Value;
            [System.Runtime.InteropServices.FieldOffset(0)] internal int Bits;
        }
        static int Bits(float value) { return new FloatBits { Value = value }.Bits; }
        readonly object _gate = new object();
        readonly VoxelPlayEnvironment _owner;
        readonly WorldDefinition _world;
        readonly uint _seed;
        readonly VoxelNativeInitializationPermit _startup;
        /// <summary>
        /// _observedInitialized records that the owner has been seen initialized; after that, an
        /// uninitialized owner counts as a change.
        /// </summary>
        bool _observedInitialized, _fault;
        readonly int[] _tableBits;
        readonly int _offsetX, _offsetY, _offsetZ;

        private VoxelFrozenNativeSeedContext(VoxelPlayEnvironment owner, uint seed, float[] table,
            VoxelNativeInitializationPermit startup = null)
        {
            _owner = owner; _world = owner.world; _seed = seed; _startup = startup;
            _observedInitialized = owner.initialized;
            Vector3 offset = NoiseTools.seedOffset;
            if (!Finite(offset.x) || !Finite(offset.y) || !Finite(offset.z)) throw new InvalidOperationException("Native procedural noise offset is not finite.");
            _offsetX = Bits(offset.x); _offsetY = Bits(offset.y); _offsetZ = Bits(offset.z);
            _tableBits = new int[table.Length];
            // The hashed text holds the version, the decimal seed, then each offset and table
            // value as eight lowercase hex digits, one per line.
            StringBuilder retained = new StringBuilder(Version).Append('\n').Append(seed.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (int b in new[] { _offsetX, _offsetY, _offsetZ }) retained.Append(b.ToString("x8", CultureInfo.InvariantCulture)).Append('\n');
            for (int i = 0; i < table.Length; i++)
            {
                // Each table sample must be finite and in [0, 1).
                if (!Finite(table[i]) || table[i] < 0f || table[i] >= 1f) throw new InvalidOperationException("Native procedural random table contains an invalid sample.");
                _tableBits[i] = Bits(table[i]); retained.Append(_tableBits[i].ToString("x8", CultureInfo.InvariantCulture)).Append('\n');
            }
            ContextHash = VoxelNativeTreeGeometryManifest.Hash(retained.ToString());
        }

        internal static VoxelFrozenNativeSeedContext Capture(VoxelPlayEnvironment owner, uint seed) =>
            CaptureCore(owner, seed, null);

        internal static VoxelFrozenNativeSeedContext CaptureDuringNativeInitialization(
            VoxelPlayEnvironment owner, uint seed, VoxelNativeInitializationPermit startup)
        {
            if (startup == null) throw new ArgumentNullException(nameof(startup));
            startup.Require(owner, seed);
            return CaptureCore(owner, seed, startup);
        }

        private static VoxelFrozenNativeSeedContext CaptureCore(VoxelPlayEnvironment owner, uint seed,
            VoxelNativeInitializationPermit startup)
        {
            if (Singleton == null || RandomTable == null) throw new InvalidOperationException("Pinned native procedural context fields are unavailable.");
            // Without a startup permit the owner must already be initialized; in every case the
            // singleton must be this owner and the world seed must equal the cast seed.
            if (owner == null || (!owner.initialized && startup == null || owner.world == null || !ReferenceEquals(Singleton.GetValue(null), owner) || owner.world.seed != (int)seed))
                throw new InvalidOperationException("Native seed context requires its initialized current owner and exact world seed.");
            VoxelFrozenNativeSeedContext context = new VoxelFrozenNativeSeedContext(owner, seed, ReadTable(), startup);
            // Checks against live state at once, so a capture whose snapshot already differs fails
            // immediately.
            context.RequireCurrent();
            return context;
        }
        internal string ContextHash { get; }
        internal bool HasGenerationFault { get { lock (_gate) return _fault; } }
        /// <summary>
        /// A mismatch latches _fault for good, so a later return to the captured state still fails.
        /// </summary>
        internal void RequireCurrent()
        {
            lock (_gate)
            {
                if (_fault) throw new InvalidOperationException("Native procedural context fault remains latched.");
                if (!MatchesCurrent()) { _fault = true; throw new InvalidOperationException("Native procedural owner, world or frozen seed inputs changed."); }
            }
        }
        /// <summary>
        /// Read-only variant: requires the owner to be initialized now and observed initialized
        /// earlier. It neither latches a fault nor updates the observation flag.
        /// </summary>
        internal void RequireBoundCurrentReadOnly()
        {
            lock (_gate)
            {
                if (_fault || !_observedInitialized || _owner == null || !_owner.initialized ||
                    !MatchesCurrent(false))
                    throw new InvalidOperationException("Bound native procedural context is unavailable or changed.");
            }
        }
        internal void RequireBoundOwner(VoxelPlayEnvironment owner, uint seed)
        {
            lock (_gate)
            {
                if (!ReferenceEquals(owner, _owner) || seed != _seed)
                    throw new InvalidOperationException("Bound seed owner/seed differs.");
                // The nested call re-enters _gate, which a Monitor lock allows on the same thread.
                RequireBoundCurrentReadOnly();
            }
        }
        internal int ReadBoundSampleBits(int index)
        {
            // The bound 8192 matches the table length that ReadTable enforces at capture.
            if (index < 0 || index >= 8192)
                throw new ArgumentOutOfRangeException(nameof(index));
            lock (_gate)
            {
                RequireBoundCurrentReadOnly();
                return _tableBits[index];
            }
        }
        /// <summary>
        /// Checks owner identity, world and seed first, then initialization state, then the offset
        /// and every table entry bit for bit. An uninitialized owner matches only before
        /// initialization has been observed and only while the startup permit is current.
        /// </summary>
        bool MatchesCurrent(bool observeInitialization = true)
        {
            if (_owner == null || !ReferenceEquals(Singleton.GetValue(null), _owner) ||
                !ReferenceEquals(_owner.world, _world) || _world == null || _world.seed != (int)_seed) return false;
            if (_owner.initialized)
            {
                if (observeInitialization) _observedInitialized = true;
                else if (!_observedInitialized) return false;
            }
            else if (_observedInitialized || _startup == null || !_startup.IsCurrent) return false;
            Vector3 offset = NoiseTools.seedOffset;
            if (Bits(offset.x) != _offsetX || Bits(offset.y) != _offsetY || Bits(offset.z) != _offsetZ) return false;
            float[] table = RandomTable.GetValue(null) as float[];
            if (table == null || table.Length != _tableBits.Length) return false;
            for (int i = 0; i < table.Length; i++) if (Bits(table[i]) != _tableBits[i]) return false;
            return true;
        }
        /// <summary>
        /// Capture requires exactly 8192 entries; MatchesCurrent later compares the live table
        /// against that captured length.
        /// </summary>
        static float[] ReadTable()
        {
            float[] table = RandomTable.GetValue(null) as float[];
            if (table == null || table.Length != 8192) throw new InvalidOperationException("Pinned native procedural random table is unavailable or has changed shape.");
            return table;
        }
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
