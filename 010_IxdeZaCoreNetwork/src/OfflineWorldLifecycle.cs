/*
 * Hands out entity IDs for an offline world and checks durable recovery state before a template
 * commit is trusted. The allocator wraps a durable allocator and can keep a queue of IDs that a
 * background task fills. It counts every caller and refill task in one in-flight counter, and lets
 * publication take exclusive hold only when that counter is zero. Recovery inspection reads the
 * CURRENT manifest under reserved proof budgets and checks it against the recorded candidate and
 * the commit fence. It then hands ownership of the opened session, the resolution and the budget
 * to the returned object, and the result types wrap receipts whose kind their constructors verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Lifecycle failure that carries an error code next to the message, so callers can branch on
    /// Error.
    /// </summary>
    public sealed class OfflineWorldLifecycleException : InvalidOperationException
    {
        public OfflineWorldLifecycleError Error { get; }
        public OfflineWorldLifecycleException(OfflineWorldLifecycleError error, string message, Exception innerException = null)
            : base(message, innerException) { Error = error; }
    }

    /// <summary>
    /// Wraps a durable ID allocator with an optional prefetch queue; every field below is read and
    /// written only under _gate, and Monitor.Wait/PulseAll on _gate wake callers waiting for IDs or
    /// for in-flight work to finish.
    /// </summary>
    internal sealed class OfflineWorldLifecycleEntityAllocator : IBufferedEntityIdAllocator
    {
        /// <summary>
        /// Refill tasks stop once the queue holds this many IDs.
        /// </summary>
        internal const int PrefetchCapacity = 32;
        /// <summary>
        /// A refill starts only when the queue holds at most this many IDs: with 16 queued a refill
        /// starts, with 17 it does not, and a started refill tops the queue up to 32.
        /// </summary>
        private const int RefillThreshold = 16;
        private readonly IEntityIdAllocator _inner;
        private readonly Queue<EntityId> _reserved = new Queue<EntityId>(PrefetchCapacity);
        private readonly object _gate = new object();
        /// <summary>
        /// Counts running Allocate callers plus a running refill task; Drain waits for it to reach
        /// zero and TryReservePublication refuses while it is nonzero.
        /// </summary>
        private int _inFlight;
        private bool _prefetchEnabled;
        private bool _refilling;
        private bool _closed;
        /// <summary>
        /// While set, Allocate and StartPrefetch throw, refills are not started and
        /// TryAllocateBuffered returns false.
        /// </summary>
        private bool _publicationReserved;
        /// <summary>
        /// Once a failed refill sets this, nothing here clears it, so every later locked check
        /// rethrows it wrapped as PublicationFailed.
        /// </summary>
        private Exception _prefetchFailure;
        internal OfflineWorldLifecycleEntityAllocator(IEntityIdAllocator inner)
        { _inner = inner ?? throw new ArgumentNullException(nameof(inner)); }

        /// <summary>
        /// Registers as in-flight before doing any work so publication cannot be reserved
        /// mid-allocation, then serves from the prefetch queue when buffering or calls the durable
        /// allocator directly.
        /// </summary>
        public EntityId Allocate()
        {
            lock (_gate)
            {
                if (_closed) throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    "The offline world entity allocator is closed.");
                if (_publicationReserved) throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    "Creative publication has reserved the offline world entity allocator.");
                // Checked and incremented in one lock, so TryReservePublication sees either this
                // caller or the reservation, never neither; the finally block's decrement always
                // pairs with it.
                _inFlight++;
            }
            try
            {
                lock (_gate)
                {
                    // With prefetch on, the caller never calls the durable allocator itself; it
                    // takes a queued ID or starts a refill and waits for one.
                    if (_prefetchEnabled)
                    {
                        while (true)
                        {
                            if (_closed) throw OfflineWorldLifecycle.Failure(
                                OfflineWorldLifecycleError.InvalidState,
                                "The offline world entity allocator is closed.");
                            ThrowPrefetchFailureLocked();
                            if (_reserved.Count > 0)
                            {
                                EntityId id = _reserved.Dequeue();
                                StartRefillLocked();
                                ThrowPrefetchFailureLocked();
                                return id;
                            }
                            StartRefillLocked();
                            ThrowPrefetchFailureLocked();
                            // Wait releases _gate so the refill task can enqueue; the loop then
                            // rechecks closure and failure, since the pulse may come from
                            // MarkClosed or a failed refill rather than a new ID.
                            Monitor.Wait(_gate);
                        }
                    }
                }
                // Reached only when prefetch is disabled, and outside the lock so a slow durable
                // call does not block other users of _gate.
                return _inner.Allocate();
            }
            finally
            {
                lock (_gate)
                {
                    _inFlight--;
                    // Wakes Drain once the last in-flight caller leaves a closed allocator.
                    if (_closed && _inFlight == 0) Monitor.PulseAll(_gate);
                }
            }
        }
        /// <summary>
        /// Returns false rather than throwing when a reservation is already held or any allocation
        /// or refill is still running, so the caller can retry; a recorded prefetch failure throws
        /// instead.
        /// </summary>
        internal bool TryReservePublication()
        {
            lock (_gate)
            {
                if (_closed) throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    "A closed allocator cannot reserve publication.");
                ThrowPrefetchFailureLocked();
                if (_publicationReserved || _inFlight != 0) return false;
                _publicationReserved = true;
                return true;
            }
        }
        /// <summary>
        /// Clears the reservation unconditionally and resumes the refilling that was suppressed
        /// while it was held.
        /// </summary>
        internal void ReleasePublicationReservation()
        {
            lock (_gate)
            {
                _publicationReserved = false;
                StartRefillLocked();
            }
        }
        internal int ReservedCount
        {
            get { lock (_gate) return _reserved.Count; }
        }
        internal Exception PrefetchFailure
        {
            get { lock (_gate) return _prefetchFailure; }
        }
        public bool IsBuffering
        {
            get { lock (_gate) return _prefetchEnabled; }
        }

        /// <summary>
        /// Non-blocking variant: returns false with EntityId.Invalid when publication holds the
        /// allocator, buffering is off or the queue is empty, after first trying to start a refill
        /// so a later call may succeed.
        /// </summary>
        public bool TryAllocateBuffered(out EntityId entity)
        {
            lock (_gate)
            {
                entity = EntityId.Invalid;
                if (_closed) throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "The offline world entity allocator is closed.");
                ThrowPrefetchFailureLocked();
                if (_publicationReserved) return false;
                if (!_prefetchEnabled) return false;
                StartRefillLocked();
                ThrowPrefetchFailureLocked();
                if (_reserved.Count == 0) return false;
                EntityId id = _reserved.Dequeue();
                StartRefillLocked();
                ThrowPrefetchFailureLocked();
                entity = id;
                return true;
            }
        }

        /// <summary>
        /// Turns on buffering and starts the first refill; nothing here turns buffering off again.
        /// </summary>
        internal void StartPrefetch()
        {
            lock (_gate)
            {
                if (_closed) throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "A closed allocator cannot prefetch entity IDs.");
                ThrowPrefetchFailureLocked();
                if (_publicationReserved) throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    "Creative publication has reserved the offline world entity allocator.");
                _prefetchEnabled = true;
                StartRefillLocked();
                ThrowPrefetchFailureLocked();
            }
        }

        /// <summary>
        /// Caller must hold _gate. Starts at most one refill task and counts it in _inFlight so
        /// Drain and publication reservation wait for it; if scheduling itself throws, the failure
        /// is recorded and the queue emptied just as for a failed refill.
        /// </summary>
        private void StartRefillLocked()
        {
            if (!_prefetchEnabled || _closed || _publicationReserved || _refilling ||
                _prefetchFailure != null || _reserved.Count > RefillThreshold) return;
            _refilling = true;
            _inFlight++;
            try { Task.Run(new Action(Refill)); }
            catch (Exception e)
            {
                _prefetchFailure = e;
                _reserved.Clear();
                _refilling = false;
                _inFlight--;
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// Runs on the thread pool; calls the durable allocator outside the lock and enqueues under
        /// it, pulsing after each ID so a waiting Allocate gets it as soon as it arrives.
        /// </summary>
        private void Refill()
        {
            try
            {
                while (true)
                {
                    // Rechecked on every pass, so closure stops the loop and this single task
                    // never pushes the queue past PrefetchCapacity.
                    lock (_gate) if (_closed || _reserved.Count >= PrefetchCapacity) return;
                    EntityId id = _inner.Allocate();
                    if (!id.IsValid)
                        throw new InvalidOperationException("The durable allocator returned an invalid ID.");
                    lock (_gate)
                    {
                        // An ID allocated while the allocator was being closed is dropped rather
                        // than queued.
                        if (_closed) return;
                        _reserved.Enqueue(id);
                        Monitor.PulseAll(_gate);
                    }
                }
            }
            catch (Exception e) { lock (_gate) { _prefetchFailure = e; _reserved.Clear(); Monitor.PulseAll(_gate); } }
            finally
            {
                // Always clears the refilling flag and drops the in-flight count, then may start
                // another refill; StartRefillLocked declines when a failure was recorded, the
                // allocator is closed or the queue is above RefillThreshold.
                lock (_gate)
                {
                    _refilling = false;
                    _inFlight--;
                    StartRefillLocked();
                    Monitor.PulseAll(_gate);
                }
            }
        }

        /// <summary>
        /// Caller must hold _gate; the original failure is kept as the inner exception.
        /// </summary>
        private void ThrowPrefetchFailureLocked()
        {
            if (_prefetchFailure != null)
                throw new OfflineWorldLifecycleException(OfflineWorldLifecycleError.PublicationFailed,
                    "Durable entity-ID prefetch failed; reopen the world before allocating again.", _prefetchFailure);
        }
        /// <summary>
        /// Clears queued IDs and wakes waiting Allocate callers so their loop throws on the closed
        /// check.
        /// </summary>
        internal void MarkClosed()
        {
            lock (_gate) { _closed = true; _reserved.Clear(); Monitor.PulseAll(_gate); }
        }
        /// <summary>
        /// Blocks until every in-flight Allocate and refill has finished; it does not stop new work
        /// by itself, which is why CloseAndDrain marks the allocator closed first.
        /// </summary>
        internal void Drain()
        {
            lock (_gate) while (_inFlight != 0) Monitor.Wait(_gate);
        }
        internal void CloseAndDrain() { MarkClosed(); Drain(); }
    }
    /// <summary>
    /// Thread-bound handle on a verified recovery resolution that owns the family session and the
    /// metadata budget reservation, releasing all three in Dispose.
    /// </summary>
    public sealed class OfflineTemplateRecoveryInspection : IDisposable
    {
        private OfflineWorldFamilyIntentSession _family;
        private VoxelDurableRecoveryResolution _resolution;
        private IDisposable _metadata;
        /// <summary>
        /// Captured by the field initializer on the thread that runs Open; every accessor and
        /// Dispose require that same thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private OfflineTemplateRecoveryInspection(OfflineWorldFamilyIntentSession family,
            VoxelDurableRecoveryResolution resolution, IDisposable metadata)
        { _family = family; _resolution = resolution; _metadata = metadata; }
        public VoxelDurableRecoveryResolution Resolution
        {
            get
            {
                RequireThread();
                if (_resolution == null)
                    throw new ObjectDisposedException(nameof(OfflineTemplateRecoveryInspection));
                // Reading SourceEvidence before returning makes any check in that getter fail here
                // rather than later in the caller.
                _ = _resolution.SourceEvidence;
                return _resolution;
            }
        }
        /// <summary>
        /// Admits recovery only when CURRENT is exactly the candidate's previous or submitted
        /// manifest and the commit fence names that same manifest both before and after the
        /// candidate read; the outcome is Aborted when CURRENT is the previous manifest and
        /// Committed when it is the submitted one.
        /// </summary>
        internal static OfflineTemplateRecoveryInspection Open(string path, WorldId world,
            WorldGameplayMode mode, ActorReservationReference owner, ulong lineage,
            VoxelAuthorityRecoveryLease source, VoxelMutationRecoveryEvidence evidence,
            IVoxelAuthorityProofBudget budget, IBoundedAtomicFileSystem files)
        {
            // The metadata budget grows with the path: a 10-character path reserves 65,536 + 10 ×
            // 64 = 66,176. A null reservation is refused.
            IDisposable metadata = budget.ReserveAuthorityProof(
                checked(65_536L + (long)path.Length * 64L))
                ?? throw new InvalidOperationException("Durable inspection metadata requires owned storage.");
            IDisposable read = null;
            OfflineWorldFamilyIntentSession family = null;
            VoxelDurableRecoveryResolution resolution = null;
            try
            {
                family = OfflineWorldFamilyIntentSession.OpenForRecovery(path, world, lineage, files);
                // Ordinal case-insensitive comparison, so a session whose base path differs from
                // the requested one is rejected.
                if (!StringComparer.OrdinalIgnoreCase.Equals(path, family.BasePath))
                    throw new InvalidOperationException("Recovery must retain the original canonical family path.");
                // Kept to compare with a second load after the candidate read; any change between
                // the two loads rejects recovery.
                WorldCommitFence previousFence = family.CommitFenceStore.Load();
                if (previousFence.WorldId != world || previousFence.DurableLineage != lineage)
                    throw new InvalidDataException("Recovery fence identity differs from the original publisher.");
                string manifestPath = WorldSaveGenerationCoordinator.GetManifestPath(path);
                const int ExactManifestLength = 337;
                byte[] manifestBytes = files.ReadBounded(manifestPath, ExactManifestLength, ExactManifestLength)
                    ?? throw new InvalidDataException("Invalid CURRENT manifest length.");
                if (manifestBytes.Length != ExactManifestLength)
                    throw new InvalidDataException("Invalid CURRENT manifest length.");
                // Hashing and decoding work on the cloned buffer, so the bytes that are checked
                // are the bytes that are decoded.
                byte[] bytes = (byte[])manifestBytes.Clone();
                manifestBytes = null;
                IdentityAwareGenerationManifest manifest = IdentityAwareGenerationCodec.Decode(bytes);
                Hash256 manifestHash = Hash256.Compute(bytes);
                VoxelDurablePublicationCandidate candidate = evidence.Candidate;
                // If both comparisons match, previousMatches wins below and the outcome is
                // Aborted.
                bool previousMatches = manifest.Generation == candidate.PreviousGeneration &&
                    manifestHash == candidate.PreviousManifestHash;
                bool submittedMatches = manifest.Generation == candidate.SubmittedGeneration &&
                    manifestHash == candidate.SubmittedManifestHash;
                if ((!previousMatches && !submittedMatches) || manifest.WorldId != world ||
                    manifest.Mode != mode || manifest.Owner != owner ||
                    manifest.DurableSecurityLineage != lineage)
                    throw new InvalidDataException("CURRENT is not the exact original previous or submitted candidate.");
                // The read budget sums a fixed base, twice the manifest length, each bundle's
                // Model cost and 64 per Bindings byte; six bundles of 1,000 bytes give 65,536 +
                // 674 + 6 × 2,512 + 64,000 = 145,282.
                long candidateRead = checked(65_536L + (long)2 * ExactManifestLength +
                    Model(manifest.World, IdentityAwareBundleKind.World) +
                    Model(manifest.Inventory, IdentityAwareBundleKind.Inventory) +
                    Model(manifest.Progression, IdentityAwareBundleKind.Progression) +
                    Model(manifest.Ability, IdentityAwareBundleKind.Ability) +
                    Model(manifest.Bindings, IdentityAwareBundleKind.Bindings) +
                    Model(manifest.Receipts, IdentityAwareBundleKind.Receipts) +
                    checked((long)manifest.Bindings.EncodedLength * 64L));
                read = budget.ReserveAuthorityProof(candidateRead)
                    ?? throw new InvalidOperationException("Durable candidate read requires owned storage.");
                // The wrapper re-verifies the manifest hash whenever the reader loads CURRENT, so
                // a swap during the read is caught.
                ExactManifestFiles exactFiles = new ExactManifestFiles(files, manifestPath, manifestHash);
                var reader = new IdentityAwareGenerationCandidateReader(exactFiles);
                IdentityAwareGenerationCandidate identity = reader.Read(path,
                    IdentityAwareManifestSource.Current, world, mode, owner, lineage);
                if (identity.ManifestHash != manifestHash)
                    throw new InvalidDataException("CURRENT changed after recovery admission.");
                // One more check after the reader finishes, covering the gap between its last
                // manifest read and the fence reload.
                exactFiles.VerifyCurrent();
                WorldCommitFence currentFence = family.CommitFenceStore.Load();
                if (previousFence != currentFence || currentFence.CommittedGeneration != manifest.Generation ||
                    currentFence.ManifestHash != manifestHash)
                    throw new InvalidDataException(
                        "CURRENT and a stable durable fence must agree on the exact selected candidate.");
                VoxelDurablePublicationOutcome outcome = previousMatches
                    ? VoxelDurablePublicationOutcome.Aborted : VoxelDurablePublicationOutcome.Committed;
                // Evidence without an observed fence accepts whichever outcome storage shows.
                if (evidence.HasObservedFence && evidence.Outcome != outcome)
                    throw new InvalidDataException("Fresh storage contradicts the recorded verified outcome.");
                resolution = new VoxelDurableRecoveryResolution(source, evidence, outcome);
                // The read reservation is released as soon as reading is done; only the metadata
                // reservation lives on with the returned inspection.
                read.Dispose();
                read = null;
                OfflineTemplateRecoveryInspection inspection = new OfflineTemplateRecoveryInspection(family,
                    resolution, metadata);
                // Nulling the locals hands their ownership to the inspection so the finally block
                // does not release them.
                family = null;
                resolution = null;
                metadata = null;
                return inspection;
            }
            finally
            {
                // Nested try/finally releases each remaining resource even if an earlier release
                // throws; on success all four locals are null and nothing is released.
                try { if (resolution != null) resolution.Invalidate(); }
                finally
                {
                    try { if (read != null) read.Dispose(); }
                    finally
                    {
                        try { if (family != null) family.Dispose(); }
                        finally { metadata?.Dispose(); }
                    }
                }
            }
        }
        /// <summary>
        /// Validates the encoded length against the kind's read limit, then charges 512 plus twice
        /// that length; 1,000 bytes cost 2,512.
        /// </summary>
        private static long Model(IdentityAwareBundleDescriptor descriptor, IdentityAwareBundleKind kind)
        {
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(kind, descriptor.EncodedLength);
            return checked(512L + (long)descriptor.EncodedLength * 2L);
        }
        private void RequireThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("Durable inspection belongs to its original root thread.");
        }
        /// <summary>
        /// Each field is nulled before its release, so a second Dispose releases nothing; only the
        /// creating thread may call it.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            VoxelDurableRecoveryResolution resolution = _resolution;
            _resolution = null;
            try { if (resolution != null) resolution.Invalidate(); }
            finally
            {
                try { OfflineWorldFamilyIntentSession family = _family; _family = null; family?.Dispose(); }
                finally { IDisposable metadata = _metadata; _metadata = null; metadata?.Dispose(); }
            }
        }
        /// <summary>
        /// Read-only view that pins the manifest path to the admitted hash: reads of other paths
        /// pass through unchanged and both write methods throw NotSupportedException.
        /// </summary>
        private sealed class ExactManifestFiles : IBoundedAtomicFileSystem
        {
            private readonly IBoundedAtomicFileSystem _files;
            private readonly string _manifest;
            private readonly Hash256 _hash;
            internal ExactManifestFiles(IBoundedAtomicFileSystem files, string manifest, Hash256 hash)
            { _files = files; _manifest = manifest; _hash = hash; }
            public bool Exists(string path) => _files.Exists(path);
            public byte[] ReadBounded(string path, int minimum, int maximum)
            {
                byte[] bytes = _files.ReadBounded(path, minimum, maximum);
                // Path match is ordinal case-insensitive as in Open; for the manifest the returned
                // buffer is the clone whose hash was checked.
                if (StringComparer.OrdinalIgnoreCase.Equals(path, _manifest))
                {
                    const int Exact = 337;
                    if (bytes == null || bytes.Length != Exact)
                        throw new InvalidDataException("Invalid CURRENT manifest length after recovery admission.");
                    bytes = (byte[])bytes.Clone();
                    if (Hash256.Compute(bytes) != _hash)
                        throw new InvalidDataException("CURRENT changed after bounded recovery admission.");
                }
                return bytes;
            }
            /// <summary>
            /// The result is discarded; only the throw on a wrong length or hash matters.
            /// </summary>
            internal void VerifyCurrent() => ReadBounded(_manifest, 337, 337);
            public void WriteDurable(string path, byte[] bytes)
            { throw new NotSupportedException("Recovery inspection is read-only."); }
            public void CommitTemp(string temporaryPath, string currentPath, string backupPath)
            { throw new NotSupportedException("Recovery inspection is read-only."); }
        }
    }

    /// <summary>
    /// Immutable outcome of a template commit, set once by the internal constructor.
    /// </summary>
    public sealed class OfflineTemplateCommitResult
    {
        internal OfflineTemplateCommitResult(OfflineTemplateCommitStatus status, ulong generation,
            TemplatePlacementReceipt receipt, Exception failure)
        { Status = status; Generation = generation; Receipt = receipt; Failure = failure; }
        public OfflineTemplateCommitStatus Status { get; }
        public ulong Generation { get; }
        public TemplatePlacementReceipt Receipt { get; }
        public Exception Failure { get; }
    }

    /// <summary>
    /// Wraps a Creative receipt; the constructor rejects null and non-inventory receipts, so Result
    /// always reads the inventory part.
    /// </summary>
    public readonly struct OfflineCreativeInventoryCommitResult
    {
        internal OfflineCreativeInventoryCommitResult(
            bool published,
            CreativeWorldReceipt receipt)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            if (receipt.ResultKind != CreativeReceiptResultKind.Inventory)
                throw new ArgumentException(
                    "A Creative inventory commit result requires an inventory receipt.",
                    nameof(receipt));
            Published = published;
            Receipt = receipt;
        }

        public bool Published { get; }
        /// <summary>
        /// A result that did not publish counts as a duplicate; there is no third state.
        /// </summary>
        public bool IsDuplicate => !Published;
        public CreativeWorldReceipt Receipt { get; }
        public CreativeInventoryReceiptResult Result => Receipt.InventoryResult;
        public ulong ResultingGeneration => Receipt.ResultingGeneration;
    }
    /// <summary>
    /// Same shape as the inventory result, but the constructor requires a block receipt, so Result
    /// always reads the block part.
    /// </summary>
    public readonly struct OfflineCreativeBlockCommitResult
    {
        internal OfflineCreativeBlockCommitResult(
            bool published,
            CreativeWorldReceipt receipt)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            if (receipt.ResultKind != CreativeReceiptResultKind.Block)
                throw new ArgumentException(
                    "A block commit requires a block receipt.",
                    nameof(receipt));
            Published = published;
            Receipt = receipt;
        }

        public bool Published { get; }
        public bool IsDuplicate => !Published;
        public CreativeWorldReceipt Receipt { get; }
        public CreativeBlockMutationResult Result =>
            Receipt.BlockResult;
        public ulong ResultingGeneration => Receipt.ResultingGeneration;
    }
}
