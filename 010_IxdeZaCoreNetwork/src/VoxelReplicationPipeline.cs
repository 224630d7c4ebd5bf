/*
 * Wraps a voxel world for replication. A server-side authority runs edit commands and captures
 * chunks into versioned snapshot envelopes, which a bounded cache then keeps, one per chunk.
 * Route-scope values tag snapshots, deltas and command results with a world, dimension, session
 * nonce and epoch, and a client gate filters them against one active scope. A fixed-content
 * session applies deltas that step a chunk revision by exactly one. Objects paid from a proof
 * budget follow reserve, then initialize, then use, then dispose, all on the thread that reserved
 * them; a lock-guarded identity directory store and a soak report complete the file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Forwards edit commands to the host unchanged and builds snapshot envelopes from the host's
    /// backend capture and revision tracker.
    /// </summary>
    public sealed class ServerVoxelAuthority
    {
        private readonly OfflineWorldHost _host;

        public ServerVoxelAuthority(OfflineWorldHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public WorldCommandResult Execute(ulong actorId, VoxelEditCommand command)
        {
            return _host.Execute(actorId, command);
        }

        /// <summary>
        /// Captures the chunk before anything else, so a failed capture throws with its code and
        /// message. A null compatibility is only detected inside the try, which lets the finally
        /// still release the captured payload.
        /// </summary>
        public ChunkSnapshotEnvelope CaptureSnapshot(ChunkCoord chunk, SessionCompatibility compatibility, ChunkPayloadFlags flags)
        {
            var backend = _host.Backend;
            var result = backend.CaptureChunk(chunk, out var payload);
            if (!result.IsSuccess)
                throw new InvalidOperationException($"Chunk capture failed: {result.Code}: {result.Message}");

            try
            {
                // The revision comes from the host's revision tracker, read after the capture for
                // the same chunk.
                var revision = _host.Revisions.GetRevision(chunk);
                if (compatibility == null)
                    throw new ArgumentNullException(nameof(compatibility));

                // The schema version 1 written here is the only version
                // ChunkSnapshotCache.RetainCore accepts.
                return new ChunkSnapshotEnvelope(
                    1,
                    chunk,
                    revision,
                    compatibility.PackSetHash,
                    compatibility.MappingHash,
                    compatibility.ContentHash,
                    flags,
                    payload);
            }
            finally
            {
                // Runs on both success and failure, after the envelope has been built, and only
                // for backends that implement the captured-payload owner interface.
                if (backend is IChunkCapturedPayloadOwner owner)
                    owner.ReleaseCapturedChunk(payload);
            }
        }
    }

    /// <summary>
    /// Keeps at most one envelope per chunk and tracks the sum of their payload lengths against a
    /// byte limit and a chunk-count limit. The public constructor makes an unbudgeted cache that is
    /// ready at once and has no thread check. ReserveDirectory makes a budgeted cache, which must
    /// then be initialized, used and disposed on the thread that reserved it.
    /// </summary>
    public sealed class ChunkSnapshotCache : IDisposable, IVoxelAuthorityProofBudgetBinding
    {
        /// <summary>
        /// Paid once in ReserveDirectory and released only by the first Dispose; it is included in
        /// the quote, so Initialize subtracts it.
        /// </summary>
        public const long ControlBytes = 1024;
        /// <summary>
        /// Upper bound of the chunk range accepted by QuoteDirectoryOwnedBytes.
        /// </summary>
        public const int MaximumSupportedChunks = 1048576;
        private readonly SessionCompatibility _compatibility;
        private readonly int _maximumChunks;
        private readonly long _maximumPayloadBytes;
        /// <summary>
        /// Null before Initialize in budgeted mode and after Dispose in both modes; RequireLive
        /// keeps every reader away from it in those states.
        /// </summary>
        private Dictionary<ChunkCoord, ChunkSnapshotEnvelope>? _snapshots;
        private readonly IVoxelAuthorityProofBudget? _budget;
        private readonly IDisposable? _controlPayment;
        /// <summary>
        /// Set only by the budgeted constructor; in unbudgeted mode it stays 0 and RequireThread
        /// skips the check because _budget is null.
        /// </summary>
        private readonly int _thread;
        private IDisposable? _storage;
        /// <summary>
        /// Number of open UseScope values; Dispose throws while it is nonzero.
        /// </summary>
        private int _uses;
        /// <summary>
        /// _started blocks a second Initialize, _ready allows use, _busy marks a running Retain,
        /// Initialize or Dispose so nested calls fail, and _retired marks a disposed cache.
        /// </summary>
        private bool _started;
        private bool _ready;
        private bool _busy;
        private bool _retired;

        /// <summary>
        /// Unbudgeted mode: EnterUse returns a no-op scope, IsBoundToProofBudget is always false,
        /// and Initialize always throws because _started is already true.
        /// </summary>
        public ChunkSnapshotCache(SessionCompatibility compatibility, int maximumChunks, long maximumPayloadBytes)
        {
            _compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));
            if (maximumChunks <= 0) throw new ArgumentOutOfRangeException(nameof(maximumChunks));
            if (maximumPayloadBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPayloadBytes));
            _maximumChunks = maximumChunks;
            _maximumPayloadBytes = maximumPayloadBytes;
            _snapshots = new Dictionary<ChunkCoord, ChunkSnapshotEnvelope>();
            _started = _ready = true;
        }

        /// <summary>
        /// Performs no validation itself; ReserveDirectory checks the arguments first. The cache is
        /// not ready until Initialize succeeds.
        /// </summary>
        private ChunkSnapshotCache(SessionCompatibility compatibility, IVoxelAuthorityProofBudget budget,
            IDisposable control, int maximumChunks, long maximumPayloadBytes)
        {
            _compatibility = compatibility;
            _budget = budget;
            _controlPayment = control;
            _maximumChunks = maximumChunks;
            _maximumPayloadBytes = maximumPayloadBytes;
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
        /// <summary>
        /// Estimates the bytes an array takes: a 40-byte overhead plus the payload, rounded up to a
        /// multiple of 8. For example, 20 gives 40 + 20 + 7 = 67, which masks down to 64; checked
        /// arithmetic turns overflow into an exception.
        /// </summary>
        private static long ArrayBytes(long payload) => checked((40 + payload + 7) & ~7L);
        /// <summary>
        /// Capacity is 2n + 3 slots. For n = 1 that is 5 slots, giving 1024 + ArrayBytes(20) +
        /// ArrayBytes(160) = 1024 + 64 + 200 = 1288 bytes. The range check also makes this the
        /// validator for maximumChunks.
        /// </summary>
        public static long QuoteDirectoryOwnedBytes(int maximumChunks)
        {
            if (maximumChunks < 1 || maximumChunks > MaximumSupportedChunks)
                throw new ArgumentOutOfRangeException(nameof(maximumChunks));
            long capacity = checked(2L*maximumChunks + 3);
            return checked(ControlBytes + ArrayBytes(4*capacity) + ArrayBytes(32*capacity));
        }
        /// <summary>
        /// Pays only the control bytes here; storage is paid later by Initialize. A null
        /// reservation from the issuer throws instead of producing an unpaid cache.
        /// </summary>
        public static ChunkSnapshotCache ReserveDirectory(SessionCompatibility compatibility,
            IVoxelAuthorityProofBudget originalIssuer, int maximumChunks, long maximumPayloadBytes)
        {
            if (compatibility == null) throw new ArgumentNullException(nameof(compatibility));
            if (originalIssuer == null) throw new ArgumentNullException(nameof(originalIssuer));
            if (maximumPayloadBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPayloadBytes));
            // The result is discarded; the call runs only so an out-of-range maximumChunks throws
            // before anything is reserved.
            _ = QuoteDirectoryOwnedBytes(maximumChunks);
            var control = originalIssuer.ReserveAuthorityProof(ControlBytes)
                ?? throw new InvalidOperationException("Snapshot directory requires control payment.");
            return new ChunkSnapshotCache(compatibility, originalIssuer, control, maximumChunks, maximumPayloadBytes);
        }
        /// <summary>
        /// One-shot call. _started is set before the reservation, so if the reservation fails the
        /// cache cannot be initialized again and stays unready; Dispose still releases the control
        /// payment.
        /// </summary>
        public void Initialize()
        {
            RequireThread();
            if (_started || _retired || _busy) throw new InvalidOperationException("Snapshot directory initialization lifetime.");
            _started = _busy = true;
            try
            {
                // Reserves the full quote minus ControlBytes, which ReserveDirectory already paid.
                // The null-forgiving _budget is reached only in budgeted mode, because unbudgeted
                // caches fail the _started check.
                _storage = _budget!.ReserveAuthorityProof(QuoteDirectoryOwnedBytes(_maximumChunks) - ControlBytes)
                    ?? throw new InvalidOperationException("Snapshot directory requires storage payment.");
                _snapshots = new Dictionary<ChunkCoord, ChunkSnapshotEnvelope>();
                // Presizes the dictionary to the chunk limit, so retaining up to that many chunks
                // needs no regrowth after the storage has been paid for.
                _snapshots.EnsureCapacity(_maximumChunks);
                _ready = true;
            }
            finally { _busy = false; }
        }
        private void RequireThread() { if (_budget != null && _thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Snapshot directory belongs to its authority thread."); }
        /// <summary>
        /// Rejects calls before Initialize, after Dispose, and while a Retain, Initialize or
        /// Dispose is in progress.
        /// </summary>
        private void RequireLive() { RequireThread(); if (!_ready || _retired || _busy) throw new InvalidOperationException("Snapshot directory is unavailable."); }
        /// <summary>
        /// Compares the budget by reference; always false for an unbudgeted cache because it has no
        /// control payment.
        /// </summary>
        public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) => _controlPayment != null && ReferenceEquals(_budget, budget);
        /// <summary>
        /// In budgeted mode the backend must implement the binding interface and report the same
        /// budget object. RequireLive runs again after the backend call so that a cache retired or
        /// made busy during that call is still rejected.
        /// </summary>
        internal void RequireBackend(IVoxelBackend backend)
        {
            RequireLive();
            if (_budget != null && (!(backend is IVoxelAuthorityProofBudgetBinding owner) || !owner.IsBoundToProofBudget(_budget)))
                throw new InvalidOperationException("Snapshot directory and backend require the original shared issuer.");
            RequireLive();
        }
        /// <summary>
        /// The count rises before the backend check and falls again if that check throws. The
        /// caller must dispose the returned scope on the owning thread before the cache can be
        /// disposed.
        /// </summary>
        internal UseScope EnterUse(IVoxelBackend backend)
        {
            if (_budget == null) return default;
            RequireLive();
            _uses = checked(_uses + 1);
            try { RequireBackend(backend); return new UseScope(this); }
            catch { _uses--; throw; }
        }
        /// <summary>
        /// PayloadBytes stays readable after Dispose, which resets it to 0; Count throws once the
        /// cache is no longer live.
        /// </summary>
        public int Count { get { RequireLive(); return _snapshots!.Count; } } public long PayloadBytes { get; private set; }
        /// <summary>
        /// Marks the cache busy so any cache call made during RetainCore, including one from the
        /// snapshot's own validation, fails RequireLive. The finally clears the flag again even
        /// when RetainCore throws.
        /// </summary>
        public SnapshotCacheStatus Retain(ChunkSnapshotEnvelope snapshot)
        {
            RequireLive(); _busy = true;
            try { return RetainCore(snapshot); } finally { _busy = false; }
        }
        /// <summary>
        /// Checks run cheapest first: shape, compatibility hashes, revision order, capacity,
        /// payload ownership, then same-revision conflict. Every rejection returns a status and
        /// leaves the cache unchanged; only a null snapshot throws.
        /// </summary>
        private SnapshotCacheStatus RetainCore(ChunkSnapshotEnvelope snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            // The payload length must fall between 1 and 67108864 bytes inclusive.
            if (snapshot.SchemaVersion != 1 || snapshot.PayloadLength <= 0 || snapshot.PayloadLength > 67108864)
                return SnapshotCacheStatus.InvalidPayload;
            if (snapshot.PackSetHash != _compatibility.PackSetHash || snapshot.MappingHash != _compatibility.MappingHash || snapshot.ContentHash != _compatibility.ContentHash)
                return SnapshotCacheStatus.CompatibilityMismatch;

            // Only a lower revision is stale. An equal revision goes on to the conflict check, and
            // a higher one replaces the stored envelope.
            if (_snapshots!.TryGetValue(snapshot.Chunk, out var existing) && snapshot.Revision < existing.Revision)
                return SnapshotCacheStatus.StaleRevision;

            // A replacement swaps out the old length. Example: with PayloadBytes 1000, an existing
            // 300 and a new 500, the total becomes 1200, which must not exceed the byte limit. The
            // chunk-count limit applies only when the chunk is new, so replacements are allowed at
            // full count.
            var existingLength = existing?.PayloadLength ?? 0;
            var newPayloadBytes = PayloadBytes - existingLength + snapshot.PayloadLength;
            if (newPayloadBytes > _maximumPayloadBytes || existing == null && _snapshots.Count >= _maximumChunks)
                return SnapshotCacheStatus.CapacityExceeded;

            if (!snapshot.HasValidOwnedPayload())
                return SnapshotCacheStatus.InvalidPayload;

            // At the same revision, a different hash or flags is a conflict. An identical resend
            // is retained again and leaves the byte total unchanged.
            if (existing != null && snapshot.Revision == existing.Revision && (snapshot.PayloadHash != existing.PayloadHash || snapshot.Flags != existing.Flags))
                return SnapshotCacheStatus.ConflictingRevision;

            _snapshots[snapshot.Chunk] = snapshot;
            PayloadBytes = newPayloadBytes;
            return SnapshotCacheStatus.Retained;
        }

        /// <summary>
        /// Succeeds only on an exact revision match; a cached older or newer revision yields false
        /// with snapshot set to null.
        /// </summary>
        public bool TryGet(ChunkCoord chunk, uint requiredRevision, out ChunkSnapshotEnvelope? snapshot)
        {
            RequireLive();
            if (_snapshots!.TryGetValue(chunk, out snapshot) && snapshot!.Revision == requiredRevision) return true;
            snapshot = null;
            return false;
        }

        /// <summary>
        /// Absent chunks are ignored. Otherwise the entry's payload length is subtracted, keeping
        /// PayloadBytes equal to the sum over retained envelopes.
        /// </summary>
        public void Invalidate(ChunkCoord chunk)
        {
            RequireLive();
            if (!_snapshots!.TryGetValue(chunk, out var snapshot)) return;
            _snapshots.Remove(chunk);
            PayloadBytes -= snapshot.PayloadLength;
        }

        /// <summary>
        /// Empties the entries but keeps the storage reservation, so the cache stays usable.
        /// </summary>
        public void Clear() { RequireLive(); _snapshots!.Clear(); PayloadBytes = 0; }

        /// <summary>
        /// Throws while a Retain or a use scope is active. It may be called again: later calls find
        /// _storage already null, and the control payment is released only by the first call.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            if (_busy || _uses != 0) throw new InvalidOperationException("Snapshot directory operation is active.");
            _busy = true;
            var wasRetired = _retired;
            try
            {
                _retired = true;
                _ready = false;
                _snapshots = null;
                PayloadBytes = 0;
                // The nested finally releases the control payment even if disposing the storage
                // reservation throws.
                try { _storage?.Dispose(); _storage = null; }
                finally { if (!wasRetired) _controlPayment?.Dispose(); }
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// A default scope, as returned in unbudgeted mode, has no owner and its Dispose does
        /// nothing. Otherwise Dispose checks the thread and undoes EnterUse's increment.
        /// </summary>
        internal readonly struct UseScope : IDisposable
        {
            private readonly ChunkSnapshotCache? _owner;
            internal UseScope(ChunkSnapshotCache owner) { _owner = owner; }
            public void Dispose()
            {
                if (_owner == null) return;
                _owner.RequireThread();
                _owner._uses--;
            }
        }
    }

    /// <summary>
    /// Pairs a snapshot with a route scope; a default scope fails IsValid and is rejected.
    /// </summary>
    public sealed class DimensionScopedSnapshot
    {
        public DimensionScopedSnapshot(DimensionRouteScope scope, ChunkSnapshotEnvelope snapshot)
        {
            if (!scope.IsValid) throw new ArgumentException("A valid route scope is required.", nameof(scope));
            Scope = scope;
            Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        public DimensionRouteScope Scope { get; }
        public ChunkSnapshotEnvelope Snapshot { get; }
    }

    /// <summary>
    /// Pairs a delta with a route scope under the same validity rule as snapshots.
    /// </summary>
    public sealed class DimensionScopedDelta
    {
        public DimensionScopedDelta(DimensionRouteScope scope, VoxelDelta delta)
        {
            if (!scope.IsValid) throw new ArgumentException("A valid route scope is required.", nameof(scope));
            Scope = scope;
            Delta = delta ?? throw new ArgumentNullException(nameof(delta));
        }

        public DimensionRouteScope Scope { get; }
        public VoxelDelta Delta { get; }
    }

    /// <summary>
    /// Additionally requires a nonzero request ID; the result itself is stored without any check.
    /// </summary>
    public sealed class DimensionScopedCommandResult
    {
        public DimensionScopedCommandResult(DimensionRouteScope scope, ulong requestId, WorldCommandResult result)
        {
            if (!scope.IsValid) throw new ArgumentException("A valid route scope is required.", nameof(scope));
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId), "Request ID must be greater than zero.");
            Scope = scope;
            RequestId = requestId;
            Result = result;
        }

        public DimensionRouteScope Scope { get; }
        public ulong RequestId { get; }
        public WorldCommandResult Result { get; }
    }

    /// <summary>
    /// Client-side filter that accepts only messages whose scope equals the one active scope; an
    /// inactive gate accepts nothing.
    /// </summary>
    public sealed class DimensionClientScopeGate
    {
        public bool IsActive { get; private set; }
        public DimensionRouteScope ActiveScope { get; private set; }

        /// <summary>
        /// Replaces any earlier scope, so messages carrying the previous epoch or nonce are
        /// rejected from then on.
        /// </summary>
        public void Activate(DimensionRouteScope scope)
        {
            if (!scope.IsValid)
                throw new ArgumentException("A valid route scope is required to activate the scope gate.", nameof(scope));

            ActiveScope = scope;
            IsActive = true;
        }

        public void Suspend()
        {
            IsActive = false;
            ActiveScope = default;
        }

        public bool Accepts(DimensionRouteScope scope)
        {
            if (!IsActive || !scope.IsValid) return false;
            return ActiveScope.Equals(scope);
        }
    }

    /// <summary>
    /// A default value skips the constructor, leaves every field empty and so fails IsValid; the
    /// scoped wrappers and the gate rely on this to reject unset scopes.
    /// </summary>
    public readonly struct DimensionRouteScope : IEquatable<DimensionRouteScope>
    {
        public DimensionRouteScope(
            WorldId world,
            ContentKey dimension,
            Guid sessionNonce,
            ulong epoch)
        {
            if (!world.IsValid) throw new ArgumentException("A valid world ID is required.", nameof(world));
            if (!dimension.IsValid) throw new ArgumentException("A valid dimension key is required.", nameof(dimension));
            if (sessionNonce == Guid.Empty) throw new ArgumentException("A non-empty session nonce is required.", nameof(sessionNonce));
            if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch), "Routing epoch must be greater than zero.");

            World = world;
            Dimension = dimension;
            SessionNonce = sessionNonce;
            Epoch = epoch;
        }

        public WorldId World { get; }
        public ContentKey Dimension { get; }
        public Guid SessionNonce { get; }
        public ulong Epoch { get; }

        public bool IsValid => World.IsValid && Dimension.IsValid && SessionNonce != Guid.Empty && Epoch != 0;

        /// <summary>
        /// Compares all four fields, so two scopes that differ only in epoch are different routes.
        /// </summary>
        public bool Equals(DimensionRouteScope other)
        {
            return World.Equals(other.World) && Dimension.Equals(other.Dimension) && SessionNonce.Equals(other.SessionNonce) && Epoch == other.Epoch;
        }

        public override bool Equals(object? obj) => obj is DimensionRouteScope scope && Equals(scope);
        /// <summary>
        /// Combines the same four fields that Equals compares, so equal scopes get equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode() => (((((World.GetHashCode() * 397) ^ Dimension.GetHashCode()) * 397) ^ SessionNonce.GetHashCode()) * 397) ^ Epoch.GetHashCode();

        public override string ToString()
        {
            if (!IsValid) return "invalid";
            // The N format writes the nonce as 32 hex digits without hyphens.
            return string.Format("{0}:{1}:{2:N}:{3}", World, Dimension, SessionNonce, Epoch);
        }

        public static bool operator ==(DimensionRouteScope left, DimensionRouteScope right) => left.Equals(right);
        public static bool operator !=(DimensionRouteScope left, DimensionRouteScope right) => !left.Equals(right);
    }

    /// <summary>
    /// Reserves a control payment, array storage and a FixedContentVoxelStore from one budget, then
    /// Initialize fixes the chunk coordinates and contents. Apply checks the epoch, the revision
    /// step and every write, copies the writes into a reused capture buffer, and commits them to
    /// the store through a RequestView over that buffer. Every public call except
    /// IsBoundToProofBudget must come from the thread that reserved the session.
    /// </summary>
    public sealed class FixedContentReplicationSession : IDisposable, IVoxelAuthorityProofBudgetBinding
    {
        public const long ControlBytes = 1024;
        private readonly IVoxelAuthorityProofBudget _budget;
        private readonly IDisposable _control;
        private IDisposable? _storage;
        private readonly FixedContentVoxelStore _store;
        private readonly ChunkReplicationClient _client;
        private readonly RequestView _view;
        private readonly Guid _epoch;
        private readonly int _thread, _chunks, _contents, _writes;
        /// <summary>
        /// _coordinates and _revisions are parallel by index; _capture holds one delta's writes
        /// while Apply runs.
        /// </summary>
        private ChunkCoord[]? _coordinates;
        private uint[]? _revisions;
        private VoxelWrite[]? _capture;
        /// <summary>
        /// Number of writes RequestView exposes; nonzero only inside Apply.
        /// </summary>
        private int _count;
        private bool _started, _ready, _active, _retired;
        /// <summary>
        /// Same array-size estimate as ChunkSnapshotCache.ArrayBytes.
        /// </summary>
        private static long A(long n) => checked((40 + n + 7) & ~7L);
        /// <summary>
        /// Adds the store's quote, the control bytes and the three arrays that Initialize
        /// allocates. Example: with one chunk and one write the arrays cost 56 + 48 + 64 = 168
        /// bytes, which with control gives 1192 on top of the store's quote.
        /// </summary>
        public static long QuoteOwnedBytes(int chunks, int contents, int maximumWrites)
            => checked(FixedContentVoxelStore.QuoteOwnedBytes(chunks, contents, maximumWrites) + ControlBytes + A(12L * chunks) + A(4L * chunks) + A(20L * maximumWrites));
        private FixedContentReplicationSession(IVoxelAuthorityProofBudget budget, IDisposable control,
            IDisposable storage, FixedContentVoxelStore store, Guid epoch, int chunks, int contents,
            int writes)
        {
            _budget = budget; _control = control; _storage = storage; _store = store; _epoch = epoch;
            _chunks = chunks; _contents = contents; _writes = writes;
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _view = new RequestView(this); _client = new ChunkReplicationClient(this);
        }
        /// <summary>
        /// Pays in order: control, then the session's arrays (quote minus control minus the store's
        /// share), then the store, which is reserved from the same budget.
        /// </summary>
        public static FixedContentReplicationSession Reserve(IVoxelAuthorityProofBudget originalBudget,
            Guid sessionEpoch, int chunkCapacity, int contentCapacity, int maximumWrites)
        {
            if (originalBudget == null) throw new ArgumentNullException(nameof(originalBudget));
            if (sessionEpoch == Guid.Empty) throw new ArgumentException("Session epoch is required.", nameof(sessionEpoch));
            long quote = QuoteOwnedBytes(chunkCapacity, contentCapacity, maximumWrites);
            var control = originalBudget.ReserveAuthorityProof(ControlBytes)
                ?? throw new InvalidOperationException("Session control payment is required.");
            IDisposable? storage = null;
            FixedContentVoxelStore? store = null;
            try
            {
                storage = originalBudget.ReserveAuthorityProof(quote - ControlBytes -
                    FixedContentVoxelStore.QuoteOwnedBytes(chunkCapacity, contentCapacity, maximumWrites))
                    ?? throw new InvalidOperationException("Session array payment is required.");
                store = FixedContentVoxelStore.Reserve(originalBudget, chunkCapacity, contentCapacity, maximumWrites);
                return new FixedContentReplicationSession(originalBudget, control, storage, store,
                    sessionEpoch, chunkCapacity, contentCapacity, maximumWrites);
            }
            catch
            {
                // On any failure, releases what was reserved in reverse order; each release runs
                // even if the previous one throws, and the original exception is then rethrown.
                try { store?.Dispose(); } finally { try { storage?.Dispose(); } finally { control.Dispose(); } }
                throw;
            }
        }
        private void RequireThread() { if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Session belongs to its authority thread."); }
        /// <summary>
        /// True only when both the session and its store are bound to the same budget object.
        /// </summary>
        public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) => ReferenceEquals(_budget, budget) && _store.IsBoundToProofBudget(budget);
        /// <summary>
        /// One-shot call. _started is set before the arguments are checked, so wrong input
        /// permanently prevents initialization. Both arrays must have exactly the reserved lengths,
        /// and the store is initialized with the session's own copy of the coordinates.
        /// </summary>
        public void Initialize(ChunkCoord[] chunks, ContentHandle[] contents)
        {
            RequireThread();
            if (_retired || _started) throw new InvalidOperationException("Session initialization lifetime.");
            _started = true;
            if (chunks == null || contents == null || chunks.Length != _chunks || contents.Length != _contents) throw new ArgumentException("Session input cardinality.");
            _coordinates = new ChunkCoord[_chunks]; _revisions = new uint[_chunks]; _capture = new VoxelWrite[_writes];
            for (var i = 0; i < _chunks; i++) _coordinates[i] = chunks[i];
            _store.Initialize(_coordinates, contents); _ready = true;
        }
        /// <summary>
        /// Linear scan that returns the first matching index or -1.
        /// </summary>
        private int Find(ChunkCoord chunk) { for (var i=0;i<_chunks;i++) if (_coordinates![i]==chunk) return i; return -1; }
        /// <summary>
        /// These readers return default, 0 or false instead of throwing when the session is not
        /// ready or is disposed. A revision of 0 is also what a known chunk reports before any
        /// delta is applied.
        /// </summary>
        public bool TryRead(VoxelAddress address, out VoxelValue value) { RequireThread(); value = default; return _ready && !_retired && _store.TryRead(address, out value); }
        public uint GetRevision(ChunkCoord chunk) { RequireThread(); if (!_ready || _retired) return 0; var i=Find(chunk); return i<0?0u:_revisions![i]; }
        public bool IsDirty(ChunkCoord chunk) { RequireThread(); return _ready && !_retired && _store.IsDirty(chunk); }
        internal ChunkReplicationClient GetClient() { RequireThread(); if (!_ready || _retired) throw new InvalidOperationException("Session is not ready."); return _client; }
        /// <summary>
        /// Example with a stored revision of 5: before 5 and after 6 applies; before 4 returns
        /// SnapshotRequired; before 5 and after 7 is rejected. Excluding uint.MaxValue keeps the
        /// checked before + 1 from overflowing.
        /// </summary>
        internal DeltaApplyStatus Apply(Guid epoch, ChunkCoord chunk, uint before, uint after, IReadOnlyList<VoxelWrite> writes)
        {
            RequireThread();
            if (_active)
                return DeltaApplyStatus.MutationReserved;
            if (!_ready || _retired || epoch != _epoch || writes == null)
                return DeltaApplyStatus.BackendRejected;

            var index = Find(chunk);
            if (index < 0 || before == uint.MaxValue || after != checked(before + 1))
                return DeltaApplyStatus.BackendRejected;

            if (_revisions![index] != before)
                return DeltaApplyStatus.SnapshotRequired;

            // Set before touching the caller's list, so a nested Apply returns MutationReserved
            // and Dispose throws until the finally runs.
            _active = true;
            try
            {
                var count = writes.Count;
                // A delta must carry at least one write and no more than the capacity reserved for
                // the capture buffer.
                if (count < 1 || count > _writes)
                    return DeltaApplyStatus.BackendRejected;

                _count = count;
                for (var i = 0; i < count; i++)
                {
                    var write = writes[i];
                    // Every write must target this chunk at a local index from 0 to 4095. A
                    // duplicate index, found by scanning the writes already captured, rejects the
                    // whole delta before the store is touched.
                    if (write.Address.Chunk != chunk || write.Address.LocalIndex < 0 || write.Address.LocalIndex >= 4096)
                        return DeltaApplyStatus.BackendRejected;
                    for (var j = 0; j < i; j++)
                    {
                        if (_capture![j].Address.LocalIndex == write.Address.LocalIndex)
                            return DeltaApplyStatus.BackendRejected;
                    }
                    _capture![i] = write;
                }

                // Rechecked because reading the caller's list runs outside code between the first
                // checks and the commit.
                if (_retired || !_ready || epoch != _epoch || _revisions![index] != before)
                    return DeltaApplyStatus.BackendRejected;
                // The store sees only the first _count captured writes through _view. The revision
                // advances only after a successful commit.
                var result = _store.Commit(chunk, _view);
                if (!result.IsSuccess)
                    return DeltaApplyStatus.BackendRejected;

                _revisions[index] = after;
                return DeltaApplyStatus.Applied;
            }
            finally
            {
                // Clears the buffer and the count on every exit path, so the view is empty outside
                // Apply.
                Array.Clear(_capture!, 0, _capture!.Length);
                _count = 0;
                _active = false;
            }
        }
        /// <summary>
        /// Throws during Apply. Releases the store, then the storage, then the control payment
        /// (first call only), with nested finallys so each release still runs if an earlier one
        /// throws.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            if (_active)
                throw new InvalidOperationException("Session request is active.");
            var wasRetired = _retired;
            _retired = true;
            _ready = false;
            _coordinates = null;
            _revisions = null;
            _capture = null;
            try { _store.Dispose(); }
            finally
            {
                try { _storage?.Dispose(); _storage = null; }
                finally { if (!wasRetired) _control.Dispose(); }
            }
        }

        /// <summary>
        /// Live window onto the owner's capture buffer. Enumeration throws, so consumers must read
        /// by index up to Count.
        /// </summary>
        private sealed class RequestView : IReadOnlyList<VoxelWrite>
        {
            private readonly FixedContentReplicationSession _owner;
            internal RequestView(FixedContentReplicationSession owner) { _owner = owner; }
            public int Count => _owner._count;
            public VoxelWrite this[int index] => _owner._capture![index];
            public System.Collections.Generic.IEnumerator<VoxelWrite> GetEnumerator() => throw new NotSupportedException();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>
    /// Holds an exclusive path lease for its whole lifetime and serializes every store call through
    /// one lock; reads go through a file system that enforces a size limit.
    /// </summary>
    public sealed class LeasedPlayerIdentityDirectoryStore : IDisposable
    {
        private readonly object _gate = new object();
        private ExclusiveWorldPathLease? _lease;
        private readonly PlayerIdentityDirectoryStore _store;
        private bool _disposed;

        private LeasedPlayerIdentityDirectoryStore(ExclusiveWorldPathLease lease, PlayerIdentityDirectoryStore store)
        {
            _lease = lease;
            _store = store;
        }

        /// <summary>
        /// The store is built on the lease's CurrentPath rather than the argument, and the lease is
        /// released if building it throws.
        /// </summary>
        public static LeasedPlayerIdentityDirectoryStore Open(string currentPath)
        {
            var lease = ExclusiveWorldPathLease.Acquire(currentPath);
            try
            {
                var store = new PlayerIdentityDirectoryStore(new BoundedIdentityAtomicFileSystem(), lease.CurrentPath);
                return new LeasedPlayerIdentityDirectoryStore(lease, store);
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        public string CurrentPath
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _store.CurrentPath;
                }
            }
        }

        public bool IsWriterFaulted
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _store.IsWriterFaulted;
                }
            }
        }

        public PlayerIdentityDirectory Load()
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.Load();
            }
        }

        public PlayerIdentityDirectory InitializeNew()
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.InitializeNew();
            }
        }

        public PlayerIdentityDirectory Publish(PlayerIdentityDirectory expected,
            PlayerIdentityDirectory candidate)
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.Publish(expected, candidate);
            }
        }

        /// <summary>
        /// Throws when the calling thread already holds the gate, for example when a store call
        /// reenters Dispose. Otherwise it marks the object disposed before releasing the lease, so
        /// later calls get ObjectDisposedException. If the lease field changed during release, it
        /// throws; a repeat call finds no lease and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Monitor.IsEntered(_gate))
                throw new InvalidOperationException("Identity directory lease release cannot be reentered.");

            lock (_gate)
            {
                _disposed = true;
                var lease = _lease;
                lease?.Dispose();
                if (ReferenceEquals(_lease, lease))
                    _lease = null;
                if (_lease != null)
                    throw new InvalidOperationException("Identity directory lease custody changed during release.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LeasedPlayerIdentityDirectoryStore));
        }

        /// <summary>
        /// Delegates to the system implementation for everything except ReadAllBytes.
        /// </summary>
        private sealed class BoundedIdentityAtomicFileSystem : IAtomicFileSystem
        {
            private readonly SystemAtomicFileSystem _inner = new SystemAtomicFileSystem();

            public bool Exists(string path) => _inner.Exists(path);

            /// <summary>
            /// Opens the file with read sharing, which blocks writers while the file is read. It
            /// checks the length before allocating, so files over 8 MiB are rejected without
            /// reading them.
            /// </summary>
            public byte[] ReadAllBytes(string path)
            {
                using var stream = new global::System.IO.FileStream(path,
                    global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read,
                    global::System.IO.FileShare.Read);
                var declaredLength = stream.Length;
                if (declaredLength > 8 * 1024 * 1024L)
                {
                    throw new PlayerIdentityPersistenceException(
                        PlayerIdentityPersistenceError.SizeLimitExceeded,
                        "The encoded identity directory exceeds the byte limit.");
                }
                // Guards the int cast used to size the buffer.
                if (declaredLength < 0 || declaredLength > int.MaxValue)
                {
                    throw new PlayerIdentityPersistenceException(
                        PlayerIdentityPersistenceError.SizeLimitExceeded,
                        "The encoded identity directory length is invalid.");
                }

                var bytes = new byte[(int)declaredLength];
                var offset = 0;
                // Loops because Read may return fewer bytes than requested; a zero read before the
                // buffer is full means the file got shorter.
                while (offset < bytes.Length)
                {
                    var read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                        throw new global::System.IO.EndOfStreamException("The identity directory shrank while it was read.");
                    offset += read;
                }

                // A successful fixed-length read must also prove that no
                // unread tail remained within the 8 MiB ceiling.
                if (stream.ReadByte() != -1 || stream.Length != declaredLength)
                    throw new global::System.IO.IOException("The identity directory grew while it was read.");
                return bytes;
            }

            public void WriteDurable(string path, byte[] bytes) => _inner.WriteDurable(path, bytes);

            public void CommitTemp(string temporaryPath, string currentPath, string backupPath)
                => _inner.CommitTemp(temporaryPath, currentPath, backupPath);
        }
    }
    /// <summary>
    /// Counters from a multiplayer soak run; Passed depends only on Mismatches being zero, whatever
    /// the other counts are.
    /// </summary>
    public sealed class MultiplayerSoakReport
    {
        internal MultiplayerSoakReport(int simulatedTicks, int clients, int acceptedDeltas,
            int droppedDeltas, int snapshotRepairs, int reconnects, int mismatches)
        {
            SimulatedTicks = simulatedTicks;
            Clients = clients;
            AcceptedDeltas = acceptedDeltas;
            DroppedDeltas = droppedDeltas;
            SnapshotRepairs = snapshotRepairs;
            Reconnects = reconnects;
            Mismatches = mismatches;
        }

        public int SimulatedTicks { get; }
        public int Clients { get; }
        public int AcceptedDeltas { get; }
        public int DroppedDeltas { get; }
        public int SnapshotRepairs { get; }
        public int Reconnects { get; }
        public int Mismatches { get; }
        public bool Passed => Mismatches == 0;
    }

}
