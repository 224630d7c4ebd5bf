/*
 * Builds and holds the per-chunk replay selection for native recovery. Create checks an
 * accepted-state snapshot against its baseline closure and the resolved durable evidence. It then
 * decides, chunk by chunk, whether the baseline image, an accepted image, a quarantined image or a
 * quarantine before image is replayed. The plan is bound to its creating thread and to one source
 * and resolution. Each replay holds a counted user from RetainOperationStorage, so chunk arrays,
 * the payload lease, the baseline retention and the metadata reservation are freed only after
 * Dispose and every outstanding StorageOwner have released.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Pure replay selection only.  Its storage stays retained until every
    // outstanding operation has released it.
    internal sealed class NativeResolvedReplayPlan : IDisposable
        {
            /// <summary>
            /// Set by the field initializer on the thread that runs Create. RequireHeld and Dispose
            /// throw on any other thread.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// 0 while live. Dispose flips it to 1 with Interlocked.Exchange, so the plan's own
            /// user reference is dropped once even if Dispose is called again.
            /// </summary>
            private int _disposed;
            /// <summary>
            /// Starts at 1 for the plan itself. Each RetainOperationStorage adds one, and
            /// ReleaseUser tears down shared state only when the count reaches 0, so in-flight
            /// replays keep storage alive after Dispose.
            /// </summary>
            private int _users = 1;
            private NativeRecoverySource _source;
            private VoxelDurableRecoveryResolution _resolution;
            private NativeRecoveryBaseline _baseline;
            private NativeResolvedChunkState[] _chunks;
            private NativeChunkImage[] _images;
            private IReadOnlyList<NativeResolvedChunkState> _chunkView;
            private IReadOnlyList<NativeChunkImage> _imageView;
            /// <summary>
            /// Payload lease over the final selected images, charged to the snapshot's storage
            /// budget. ReleaseUser disposes it first.
            /// </summary>
            private NativeImageStorageLease _payloads;
            /// <summary>
            /// Result of baseline.RetainStorage(). It keeps the baseline's storage alive for as
            /// long as plan users remain.
            /// </summary>
            private IDisposable _baselineOwner;
            /// <summary>
            /// ModelBytes(count) reservation taken before construction. ReleaseUser disposes it
            /// last.
            /// </summary>
            private IDisposable _metadata;
            /// <summary>
            /// Snapshot JournalVersion. Create rejects accepted rows whose transaction id is above
            /// it.
            /// </summary>
            private ulong _floor;
            private VoxelAuthorityRecoveryState _selectedCore;

            /// <summary>
            /// Private, so plans are only built by Create through an object initializer.
            /// </summary>
            NativeResolvedReplayPlan()
            {
            }

            public bool IsReady => false;
            /// <summary>
            /// Reads with Volatile because ReplayAsync checks this after ConfigureAwait(false)
            /// awaits, which may resume on another thread while ReleaseUser nulls these fields.
            /// Unlike RequireHeld, it has no thread check.
            /// </summary>
            internal bool IsHeld
            {
                get
                {
                    if (Volatile.Read(ref _disposed) != 0) return false;
                    var source = Volatile.Read(ref _source);
                    var resolution = Volatile.Read(ref _resolution);
                    return source != null && source.IsHeld && resolution != null && resolution.IsInspectionHeld;
                }
            }
            /// <summary>
            /// Each getter goes through RequireHeld, so it throws on a foreign thread and once the
            /// plan, source or inspection is retired.
            /// </summary>
            public ulong RootTransactionFloor { get { RequireHeld(); return _floor; } }
            public IReadOnlyList<NativeResolvedChunkState> Chunks { get { RequireHeld(); return _chunkView; } }
            public IReadOnlyList<NativeChunkImage> Images { get { RequireHeld(); return _imageView; } }
            public VoxelAuthorityRecoveryState SelectedCoreState { get { RequireHeld(); return _selectedCore; } }
            /// <summary>
            /// Fixed 4096 bytes plus 2048 per closure chunk, with overflow checked. For example,
            /// 256 chunks (Create's maximum) gives 4096 + 524288 = 528384.
            /// </summary>
            internal static long ModelBytes(int count) => checked(4096L + ((long)count * 2048L));

            /// <summary>
            /// Besides the held check, the caller's source must be the same instance, and
            /// re-resolving _resolution must still equal the Core state captured at Create. Any
            /// drift throws instead of replaying a stale selection.
            /// </summary>
            internal void RequireFor(NativeRecoverySource source)
            {
                RequireHeld();
                if (!ReferenceEquals(source, _source))
                    throw new InvalidOperationException("Selected replay belongs to another source fence.");
                if (!_source.RequireResolution(_resolution).Equals(_selectedCore))
                    throw new InvalidOperationException("Selected Core target changed.");
            }

            /// <summary>
            /// Same checks as RequireFor, but the Core state is re-derived through the prepared
            /// journal transfer.
            /// </summary>
            internal void RequireForTransfer(NativeRecoverySource source,
                NativeAcceptanceJournal.RecoveryTransfer transfer)
            {
                RequireHeld();
                if (!ReferenceEquals(source, _source) ||
                    !_source.RequireTransferResolution(transfer, _resolution).Equals(_selectedCore))
                    throw new InvalidOperationException(
                        "Prepared journal transfer lost its exact source/selected Core target.");
            }

            /// <summary>
            /// Hands out the resolution only after the transfer has been validated against this
            /// plan.
            /// </summary>
            internal VoxelDurableRecoveryResolution ResolutionForStagedTransfer(
                NativeRecoverySource source, NativeAcceptanceJournal.RecoveryTransfer transfer)
            {
                RequireForTransfer(source, transfer);
                return _resolution;
            }

            internal VoxelDurableRecoveryResolution ResolutionForTransfer
            {
                get { RequireFor(_source); return _resolution; }
            }

            /// <summary>
            /// Builds the request from the baseline but with this plan's image vector. That lets
            /// BeginReplay's reference check against _images succeed for it.
            /// </summary>
            public NativeReplayRequestOwner CreateReplayRequestOwned(Guid nonce, ulong epoch)
            {
                RequireFor(_source);
                return _baseline.CreateSelectedReplayRequestOwned(nonce, epoch, _imageView);
            }

            /// <summary>
            /// Entry point for an already open pipe channel. BeginReplay receives it with a null
            /// startup task.
            /// </summary>
            public Task<NativeDecodedReply> PrepareReplayReplyAsync(
                NativeWorkerPipeChannel channel, NativeReplayRequestOwner replay,
                NativeDeadline deadline, CancellationToken cancellation)
            {
                return BeginReplay(channel, null, replay, deadline, cancellation);
            }

            /// <summary>
            /// Entry point for a channel still starting. ReplayAsync awaits the startup task before
            /// any I/O.
            /// </summary>
            internal Task<NativeDecodedReply> PrepareStartedReplayReplyAsync(
                Task<INativeWorkerChannel> startup,
                NativeReplayRequestOwner replay,
                NativeDeadline deadline,
                CancellationToken cancellation)
            {
                return BeginReplay(null, startup, replay, deadline, cancellation);
            }

            private Task<NativeDecodedReply> BeginReplay(
                NativeWorkerPipeChannel channel,
                Task<INativeWorkerChannel> startup,
                NativeReplayRequestOwner replay,
                NativeDeadline deadline,
                CancellationToken cancellation)
            {
                RequireFor(_source);
                // Needs either a channel or a startup task, plus a replay and a deadline. The
                // ArgumentNullException carries no parameter name.
                if ((channel == null && startup == null) || replay == null || deadline == null)
                    throw new ArgumentNullException();
                cancellation.ThrowIfCancellationRequested();
                if (deadline.IsExpired) throw new TimeoutException("Selected replay deadline expired.");
                // The replay must carry exactly this plan's image objects in the same order,
                // compared by reference. A request built from another plan or from the baseline's
                // initial images therefore fails here.
                var expected = replay.ExpectedImages;
                if (expected.Count != _images.Length)
                    throw new ArgumentException("Replay does not own this selected closure.", nameof(replay));
                for (int i = 0; i < expected.Count; i++)
                    if (!ReferenceEquals(expected[i], _images[i]))
                        throw new ArgumentException("Replay does not own this selected image vector.", nameof(replay));
                // Reserves 1536 bytes for the async operation before any I/O. Once ReplayAsync is
                // started it owns this reservation and releases it in its finally.
                if (!_baseline.StorageBudget.TryReserve(
                        1536L, out var temporaryMetadata))
                    throw new InvalidOperationException(
                        "Selected replay async metadata is unavailable before I/O.");
                IDisposable operationStorage = null;
                try
                {
                    // Adds a counted user, so the plan's storage survives a Dispose that happens
                    // during the replay.
                    operationStorage = RetainOperationStorage();
                    return ReplayAsync(this, _baseline, channel, startup, replay, deadline, cancellation,
                        operationStorage, temporaryMetadata);
                }
                catch
                {
                    // Reached only on a synchronous throw. Both reservations are given back
                    // (metadata even if the user release throws) before rethrowing.
                    try { if (operationStorage != null) operationStorage.Dispose(); }
                    finally { temporaryMetadata.Dispose(); }
                    throw;
                }
            }

            /// <summary>
            /// Static, with the baseline passed in rather than read from the field, so ReleaseUser
            /// nulling _baseline cannot affect a replay already in flight.
            /// </summary>
            private static async Task<NativeDecodedReply> ReplayAsync(
                NativeResolvedReplayPlan selection, NativeRecoveryBaseline baseline,
                NativeWorkerPipeChannel channel, Task<INativeWorkerChannel> startup,
                NativeReplayRequestOwner replay, NativeDeadline deadline,
                CancellationToken cancellation, IDisposable storage,
                IDisposable metadata)
            {
                NativeDecodedReply reply = null;
                try
                {
                    if (startup != null)
                    {
                        // The started channel must be a NativeWorkerPipeChannel. Any other
                        // implementation throws before I/O.
                        var started = await startup.ConfigureAwait(false);
                        channel = started as NativeWorkerPipeChannel ??
                            throw new InvalidOperationException("Selected replay requires the owned native pipe channel.");
                    }
                    // Cancellation, deadline and plan liveness are checked again, since all can
                    // change while startup is awaited. IsHeld is used rather than RequireHeld
                    // because the continuation may not be on the root thread.
                    cancellation.ThrowIfCancellationRequested();
                    if (deadline.IsExpired) throw new TimeoutException("Selected replay deadline expired during startup.");
                    if (!selection.IsHeld) throw new InvalidOperationException("Selected replay permission retired during startup.");
                    reply = await channel.PrepareRecoveryReplayAsync(baseline, replay, deadline).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    // A final check after the pipe I/O and before the reply is handed to the
                    // caller.
                    if (deadline.IsExpired) throw new TimeoutException("Selected replay deadline expired before publication.");
                    if (!selection.IsHeld) throw new InvalidOperationException("Selected replay source, plan or inspection retired during I/O.");
                    // Clearing reply moves ownership to the caller, so the catch block does not
                    // dispose a returned reply.
                    var result = reply;
                    reply = null;
                    return result;
                }
                catch
                {
                    // Only when a reply already exists is the channel disposed as well. The
                    // channel is disposed even if the reply's Dispose throws.
                    if (reply != null) { try { reply.Dispose(); } finally { channel.Dispose(); } }
                    throw;
                }
                finally
                {
                    // Runs on every path, success included. The user reference is released first,
                    // then the async metadata even if that release throws.
                    try { storage.Dispose(); }
                    finally { metadata.Dispose(); }
                }
            }

            /// <summary>
            /// Reserves 128 bytes plus two pointers (144 on a 64-bit process), then adds a user.
            /// The returned StorageOwner drops both exactly once.
            /// </summary>
            internal IDisposable RetainOperationStorage()
            {
                RequireFor(_source);
                if (!_baseline.StorageBudget.TryReserve(
                        128L + 2L * IntPtr.Size,
                        out var metadata))
                    throw new InvalidOperationException(
                        "Selected replay operation metadata is unavailable.");
                // Refusing at int.MaxValue stops the counter from overflowing. The new reservation
                // is returned before throwing.
                if (_users == int.MaxValue)
                {
                    metadata.Dispose();
                    throw new InvalidOperationException(
                        "Selected replay operation capacity exhausted.");
                }
                Interlocked.Increment(ref _users);
                // If the owner cannot be built, both the reservation and the increment are undone.
                try { return new StorageOwner(this, metadata); }
                catch
                {
                    metadata.Dispose();
                    ReleaseUser();
                    throw;
                }
            }

            /// <summary>
            /// The thread check runs first, so a foreign thread gets InvalidOperationException
            /// rather than ObjectDisposedException.
            /// </summary>
            private void RequireHeld()
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread)
                    throw new InvalidOperationException("Selected replay belongs to its original root thread.");
                if (!IsHeld) throw new ObjectDisposedException(nameof(NativeResolvedReplayPlan));
            }

            /// <summary>
            /// Validates the snapshot, reserves metadata, then fills the slots in order: baseline
            /// defaults, accepted rows, quarantined rows, and a last consistency pass. Any throw
            /// disposes the partially built plan in the finally block.
            /// </summary>
            internal static NativeResolvedReplayPlan Create(NativeRecoverySource source,
                NativeAcceptanceJournal journal, NativeAcceptedState snapshot,
                VoxelDurableRecoveryResolution resolution, VoxelAuthorityRecoveryState core)
            {
                var baseline = snapshot.RecoveryBaseline;
                // Snapshot and baseline must share one budget instance. A JournalVersion of
                // ulong.MaxValue is rejected as a floor.
                if (baseline == null || snapshot.StorageBudget == null ||
                    !ReferenceEquals(snapshot.StorageBudget, baseline.StorageBudget) ||
                    snapshot.JournalVersion == ulong.MaxValue)
                    throw new InvalidOperationException("Selected replay requires its owned baseline and a usable root transaction floor.");
                int count = baseline.InitialImages.Count;
                // The closure must hold 1 to 256 chunks and match the request closure's count.
                if (count == 0 || count > 256 ||
                    count != baseline.Request.Closure.Count)
                    throw new InvalidOperationException("Selected replay requires the exact bounded baseline closure.");
                if (!snapshot.StorageBudget.TryReserve(ModelBytes(count), out var metadata))
                    throw new InvalidOperationException("Selected native projection metadata is unavailable before construction.");
                NativeResolvedReplayPlan created = null;
                try
                {
                    created = new NativeResolvedReplayPlan
                    {
                        _source = source, _resolution = resolution, _baseline = baseline,
                        _metadata = metadata, _floor = snapshot.JournalVersion,
                        _selectedCore = core,
                    };
                    // From here the plan owns the reservation, and ReleaseUser frees it. Clearing
                    // the local stops the finally block from freeing it a second time.
                    metadata = null;
                    created._baselineOwner = baseline.RetainStorage();
                    created._chunks = new NativeResolvedChunkState[count];
                    created._images = new NativeChunkImage[count];
                    var acceptedByBaseline = new NativeAcceptedChunkState[count];
                    var quarantinedByBaseline = new bool[count];
                    // Match scans accepted and quarantined rows for the resolution's receipt and
                    // fixes the single transaction id they share. If nothing matches, it stays 0
                    // and Create throws.
                    var evidence = resolution.SourceEvidence; ulong transaction = 0;
                    for (int i = 0; i < snapshot.Chunks.Count; i++) Match(snapshot.Chunks[i], evidence, ref transaction);
                    for (int i = 0; i < snapshot.QuarantinedChunks.Count; i++)
                        Match(snapshot.QuarantinedChunks[i], evidence, ref transaction);
                    if (transaction == 0) throw new InvalidOperationException("Native transaction evidence is missing.");
                    // Every slot starts as its baseline image with the store's revision and dirty
                    // flag, transaction 0 and default evidence. The baseline order must equal the
                    // request closure order.
                    for (int i = 0; i < count; i++)
                    {
                        var baselineImage = baseline.InitialImages[i];
                        if (baselineImage.Coordinate != baseline.Request.Closure[i])
                            throw new InvalidOperationException("Baseline closure ordering changed.");
                        created._chunks[i] = new NativeResolvedChunkState(
                            baselineImage, journal.RevisionStore.GetRevision(baselineImage.Coordinate),
                            journal.RevisionStore.IsDirty(baselineImage.Coordinate), 0,
                            default(VoxelMutationRecoveryEvidence));
                    }
                    for (int i = 0; i < snapshot.Chunks.Count; i++)
                    {
                        var accepted = snapshot.Chunks[i];
                        // Accepted rows must be in the closure, unique per chunk, carry a
                        // transaction in 1..floor, and keep the baseline topology.
                        int index = Find(baseline.InitialImages, accepted.Image.Coordinate);
                        if (index < 0 || acceptedByBaseline[index] != null || accepted.TransactionId == 0 ||
                            accepted.TransactionId > created._floor ||
                            !SameTopology(accepted.Image.Topology, baseline.InitialImages[index].Topology))
                            throw new InvalidOperationException("Accepted image is outside its exact selected closure/lineage.");
                        // An accepted row from the resolved transaction is tolerated only when the
                        // outcome is not ErasedByCoreFallback.
                        if (accepted.TransactionId == transaction &&
                            resolution.Outcome == VoxelDurablePublicationOutcome.ErasedByCoreFallback)
                            throw new InvalidOperationException("Local acceptance is irreversible; it cannot select the previous image.");
                        // The accepted image, revision, transaction and evidence replace the
                        // baseline slot, but the store's dirty flag is kept.
                        acceptedByBaseline[index] = accepted;
                        created._chunks[index] = new NativeResolvedChunkState(
                            accepted.Image, accepted.Revision, created._chunks[index].Dirty,
                            accepted.TransactionId, accepted.DurableEvidence);
                    }
                    // A quarantined row must belong to the resolved transaction, have complete
                    // before state, and be exactly one revision ahead. For example, before 7 needs
                    // revision 8. A before revision of uint.MaxValue is rejected because +1 would
                    // wrap.
                    for (int i = 0; i < snapshot.QuarantinedChunks.Count; i++)
                    {
                        var quarantined = snapshot.QuarantinedChunks[i];
                        int index = Find(baseline.InitialImages, quarantined.Image.Coordinate);
                        if (index < 0 || quarantinedByBaseline[index] ||
                            quarantined.TransactionId != transaction ||
                            !quarantined.DurableEvidence.Equals(evidence) ||
                            !quarantined.HasBeforeState || quarantined.BeforeImage == null ||
                            quarantined.BeforeImage.Coordinate != quarantined.Image.Coordinate ||
                            quarantined.BeforeRevision == uint.MaxValue ||
                            quarantined.Revision != quarantined.BeforeRevision + 1 ||
                            !SameTopology(quarantined.Image.Topology, baseline.InitialImages[index].Topology))
                            throw new InvalidOperationException("Quarantine requires one exact resolved transaction and complete before lineage.");
                        quarantinedByBaseline[index] = true;
                        // A before image from the initial baseline requires no accepted row for
                        // the chunk, before transaction 0, and an image equal to the baseline's.
                        if (quarantined.BeforeImageLineage == NativeBeforeImageLineage.InitialBaseline)
                        {
                            if (acceptedByBaseline[index] != null ||
                                quarantined.BeforeImageTransactionId != 0 ||
                                !SameImage(quarantined.BeforeImage, baseline.InitialImages[index]))
                                throw new InvalidOperationException(
                                    "Quarantine before image differs from its initial baseline.");
                        }
                        else if (quarantined.BeforeImageLineage == NativeBeforeImageLineage.AcceptedJournal)
                        {
                            // A before image from the journal must match the chunk's accepted row
                            // in transaction, revision and image.
                            var accepted = acceptedByBaseline[index];
                            if (accepted == null ||
                                accepted.TransactionId != quarantined.BeforeImageTransactionId ||
                                accepted.Revision != quarantined.BeforeRevision ||
                                !SameImage(accepted.Image, quarantined.BeforeImage))
                                throw new InvalidOperationException(
                                    "Quarantine before image differs from its exact accepted predecessor.");
                        }
                        else
                        {
                            throw new InvalidOperationException("Unknown before-image lineage cannot select a recovery branch.");
                        }
                        // The store must sit on one of the two branches. With before 7 and
                        // quarantined 8, a stored 7 or 8 passes and 9 throws.
                        uint current = journal.RevisionStore.GetRevision(quarantined.Image.Coordinate);
                        if (current != quarantined.BeforeRevision && current != quarantined.Revision)
                            throw new InvalidOperationException("Current authority revision matches neither retained branch.");
                        // ErasedByCoreFallback selects the before branch, with evidence taken from
                        // the accepted predecessor or the default. Any other outcome keeps the
                        // quarantined image, forced dirty.
                        bool erased = resolution.Outcome == VoxelDurablePublicationOutcome.ErasedByCoreFallback;
                        created._chunks[index] = erased
                            ? new NativeResolvedChunkState(
                                quarantined.BeforeImage, quarantined.BeforeRevision, quarantined.BeforeDirty,
                                quarantined.BeforeImageTransactionId,
                                acceptedByBaseline[index] == null
                                    ? default(VoxelMutationRecoveryEvidence)
                                    : acceptedByBaseline[index].DurableEvidence)
                        : new NativeResolvedChunkState(
                                quarantined.Image, quarantined.Revision, true,
                                quarantined.TransactionId, quarantined.DurableEvidence);
                    }
                    // Accepted chunks without quarantine must still have the store at their
                    // accepted revision. The image vector is filled in closure order as this pass
                    // runs.
                    for (int i = 0; i < count; i++)
                    {
                        if (acceptedByBaseline[i] != null && !quarantinedByBaseline[i] &&
                            journal.RevisionStore.GetRevision(created._chunks[i].Image.Coordinate) !=
                            acceptedByBaseline[i].Revision)
                            throw new InvalidOperationException("Unrelated accepted revision changed; selection cannot invent a repair.");
                        created._images[i] = created._chunks[i].Image;
                    }
                    // The lease is taken only once the images are final. The read-only views wrap
                    // the same arrays that ReleaseUser later clears.
                    created._payloads = NativeImageStorageLease.Retain(created._images, snapshot.StorageBudget);
                    created._chunkView = new ReadOnlyCollection<NativeResolvedChunkState>(created._chunks);
                    created._imageView = new ReadOnlyCollection<NativeChunkImage>(created._images);
                    // Clearing created keeps the finally block from disposing the plan being
                    // returned.
                    var result = created;
                    created = null;
                    return result;
                }
                finally
                {
                    // On failure, Dispose drops the single user (1 to 0), and ReleaseUser frees
                    // whatever was already set. Metadata is freed here only if the plan never took
                    // it.
                    try { if (created != null) created.Dispose(); }
                    finally { if (metadata != null) metadata.Dispose(); }
                }
            }

            /// <summary>
            /// Rows whose receipt id differs from the resolution's are ignored. A matching receipt
            /// needs identical evidence, a non-zero transaction, and agreement with any transaction
            /// found earlier.
            /// </summary>
            private static void Match(NativeAcceptedChunkState row,
                VoxelMutationRecoveryEvidence evidence, ref ulong transaction)
            {
                if (row.DurableEvidence.Receipt.Id != evidence.Receipt.Id) return;
                if (!row.DurableEvidence.Equals(evidence) || row.TransactionId == 0 ||
                    (transaction != 0 && transaction != row.TransactionId))
                    throw new InvalidOperationException("Selected native evidence must identify one exact root transaction.");
                transaction = row.TransactionId;
            }

            private static int Find(IReadOnlyList<NativeChunkImage> images, ChunkCoord coordinate)
            {
                for (int i = 0; i < images.Count; i++) if (images[i].Coordinate == coordinate) return i;
                return -1;
            }

            /// <summary>
            /// Equal coordinate, equal topology and the same stable payload.
            /// </summary>
            private static bool SameImage(NativeChunkImage a, NativeChunkImage b)
            {
                return a.Coordinate == b.Coordinate && SameTopology(a.Topology, b.Topology) &&
                    a.HasSameStablePayload(b);
            }

            /// <summary>
            /// Field-wise equality over the coordinate and all six direction fields.
            /// </summary>
            private static bool SameTopology(NativeChunkTopology a, NativeChunkTopology b)
            {
                return a.Coordinate == b.Coordinate && a.Top == b.Top && a.Bottom == b.Bottom &&
                    a.Left == b.Left && a.Right == b.Right && a.Forward == b.Forward && a.Back == b.Back;
            }

            /// <summary>
            /// Thread-bound. Only the first call drops the plan's own reference, and storage stays
            /// alive until every outstanding StorageOwner is disposed.
            /// </summary>
            public void Dispose()
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread)
                    throw new InvalidOperationException("Selected native state belongs to its root thread.");
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                ReleaseUser();
            }

            /// <summary>
            /// Has no thread check, so it can run from a replay's continuation. The last release
            /// clears arrays and references, then disposes the lease, the baseline retention and
            /// the metadata in nested finally blocks, so each runs even if an earlier one throws.
            /// </summary>
            private void ReleaseUser()
            {
                if (Interlocked.Decrement(ref _users) != 0) return;
                _source = null; _resolution = null; _baseline = null;
                if (_chunks != null) Array.Clear(_chunks, 0, _chunks.Length);
                if (_images != null) Array.Clear(_images, 0, _images.Length);
                _chunks = null; _images = null; _chunkView = null; _imageView = null;
                _selectedCore = default(VoxelAuthorityRecoveryState); _floor = 0;
                try { var payload = _payloads; if (payload != null) payload.Dispose(); }
                finally
                {
                    _payloads = null;
                    try { var baseline = _baselineOwner; if (baseline != null) baseline.Dispose(); }
                    finally { _baselineOwner = null; if (_metadata != null) _metadata.Dispose(); _metadata = null; }
                }
            }

            /// <summary>
            /// One counted user of the plan plus its own metadata reservation.
            /// </summary>
            private sealed class StorageOwner : IDisposable
            {
                private NativeResolvedReplayPlan _plan;
                private IDisposable _metadata;

                internal StorageOwner(NativeResolvedReplayPlan plan, IDisposable metadata)
                {
                    _plan = plan;
                    _metadata = metadata;
                }

                public void Dispose()
                {
                    // Exchanging _plan to null makes repeated or concurrent Dispose calls release
                    // only once.
                    var plan = Interlocked.Exchange(ref _plan, null);
                    if (plan == null) return;
                    // The plan's user is released first, then this owner's metadata even if that
                    // release throws.
                    try { plan.ReleaseUser(); }
                    finally { Interlocked.Exchange(ref _metadata, null)?.Dispose(); }
                }
            }
    }
}
