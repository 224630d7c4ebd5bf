/*
 * Fronts a native voxel worker reached over a pipe channel and answers reads and chunk captures
 * from a verified cache of accepted chunk images. Voxel writes and snapshot restores become a
 * prepared mutation in a fixed order. The proxy checks the caller journal's reservation against
 * its cached revisions, exchanges a preflight with the worker, stages a cache replacement, and
 * then hands an active mutation out. A journal must be bound before any preparation. Only one
 * mutation may be active at a time, and the previous conversation must have retired before the
 * next one. Any failure during preflight fences the proxy, and IsFaulted is never cleared in this
 * class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// All members assume the thread that ran the constructor. Public mutators check this through
    /// RequireOwner, and CanPrepare compares the thread id. The proxy shares one storage budget
    /// with its channel, its cache and its snapshot copies.
    /// </summary>
    public sealed class NativeProcessVoxelBackend : ITransactionalVoxelBackend, IChunkSnapshotRestoreBackend, IVoxelAuthorityProofBudget, IVoxelAuthorityProofBudgetBinding, IChunkSnapshotTargetLoader
    {
        readonly NativeWorkerPipeChannel _channel;
        readonly NativeSessionIdentity _identity;
        readonly FrozenContentRegistry _content;
        readonly ChunkRevisionStore _revisions;
        /// <summary>
        /// The cache holds the last published images, and its Generation is sampled to detect a
        /// replacement during a preflight.
        /// </summary>
        NativeAcceptedImageCache _cache;
        NativeRecoveryBaseline _baseline;
        readonly IDisposable _baselineStorage;
        readonly int _ownerThread;
        /// <summary>
        /// Thread id and frame come from the baseline's historical stage witness. A preflight reply
        /// must carry this thread and a frame no earlier than this one.
        /// </summary>
        readonly int _nativeOwnerThread; readonly int _nativeStageFrame;
        /// <summary>
        /// These are parallel arrays: _imageRevisions[i] is the authority revision that _images[i]
        /// was accepted at. Every revision comparison in this class walks them by the same index.
        /// </summary>
        NativeChunkImage[] _images; uint[] _imageRevisions;
        /// <summary>
        /// _retiring keeps the last released conversation, and CanPrepare blocks until it reports
        /// IsRetired.
        /// </summary>
        INativeRevisionBoundJournal _journal; NativeProcessPreparedMutation _active; NativeWorkerPipeChannel.NativeWorkerPreparedConversation _retiring;
        /// <summary>
        /// _pendingPublication is set by PublishAccepted and Fence, and while it is set CanPrepare
        /// and Current are both false.
        /// </summary>
        bool _preparing, _pendingPublication, _disposed;
        /// <summary>
        /// A proxy built with recovery values can never prepare, because CanPrepare requires this
        /// to be false. It can only bind its prebound journal and serve its cache.
        /// </summary>
        readonly bool _recoveryPrepared;
        public bool IsFaulted { get; private set; }
        bool CanPrepare => Thread.CurrentThread.ManagedThreadId == _ownerThread && !_recoveryPrepared && !_disposed && !IsFaulted && !_pendingPublication && !_preparing && _active == null &&
            (_retiring == null || _retiring.IsRetired) &&
            !_cache.IsFaulted && !(_journal?.IsFaulted ?? false) &&
            _channel.IsHealthyForProxy;
        /// <summary>
        /// Readiness also requires that every cached image's revision still equals the store's
        /// revision. A store that moved on without a publication makes the proxy not ready.
        /// </summary>
        public bool IsReady => CanPrepare && RevisionsCurrent();
        internal bool OwnsPreparingReservation(NativeJournalReservation reservation)
        {
            // This is true only on the owner thread inside Prepare's _preparing window, when the
            // given object is the journal's current reservation. Prepare passes this proxy and the
            // reservation to ExchangeForBackendOwned.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _ownerThread || !_preparing || _disposed || reservation == null || _journal == null)
            {
                return false;
            }
            try
            {
                return ReferenceEquals(_journal.CurrentReservation, reservation);
            }
            catch (System.InvalidOperationException)
            {
                // A journal that has no current reservation throws here, and that counts as not
                // owning.
                return false;
            }
        }
        internal FrozenContentRegistry RecoveryContent => _content;
        internal bool IsBoundToRecoveryStore(ChunkRevisionStore revisions)
        {
            return !_disposed && ReferenceEquals(_revisions, revisions);
        }

        public Hash256 ContentMappingHash => _content.MappingHash;
        public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget)
        {
            // Two proxies are bound to each other only when their channels share the same storage
            // budget object. Any other budget must be that exact object. A proxy without a budget
            // is never bound.
            if (_disposed || _channel.StorageBudget == null)
            {
                return false;
            }

            NativeProcessVoxelBackend backend = budget as NativeProcessVoxelBackend;
            if (backend != null)
            {
                return !backend._disposed && ReferenceEquals(_channel.StorageBudget, backend._channel.StorageBudget);
            }

            return ReferenceEquals(_channel.StorageBudget, budget);
        }
        public Hash256 ContentHash => _content.ContentHash;

        internal NativeProcessVoxelBackend(
            NativeWorkerPipeChannel channel,
            NativeSessionIdentity identity,
            FrozenContentRegistry content,
            ChunkRevisionStore revisions,
            NativeRecoveryBaseline baseline,
            IReadOnlyList<ChunkRevisionRecoveryValue> recovery = null,
            IDisposable recoveredBaselineStorage = null)
        {
            // A supplied recovery list, even an empty one, marks the proxy as recovered.
            _recoveryPrepared = recovery != null;
            _baseline = baseline;
            NativeStageReceipt receipt = baseline.HistoricalStage; _channel = channel; _identity = identity; _content = content ?? throw new ArgumentNullException(nameof(content)); _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
            _ownerThread = Thread.CurrentThread.ManagedThreadId;
            // The baseline storage is retained before the try block, so the catch below can
            // release it when construction fails.
            _nativeOwnerThread = receipt.Witness.OwnerThreadId; _nativeStageFrame = receipt.Witness.OwnerFrame; _baselineStorage = recoveredBaselineStorage ?? baseline.RetainStorage();
            try
            {
                // The cache gets a 64 MiB limit, the same bound used for snapshot ingress and
                // snapshot sets below.
                _cache = new NativeAcceptedImageCache(identity, content, receipt.Closure,
                    67108864, channel.StorageBudget);
                // Revisions are first read from the store for each after-image coordinate, in the
                // receipt's image order.
                _images = receipt.AfterImages.ToArray(); _imageRevisions = _images.Select(image => revisions.GetRevision(image.Coordinate)).ToArray();
                if (recovery != null)
                {
                    // The recovery values are indexed like the after-images, so recovery[i] must
                    // describe _images[i]. A shorter list throws and aborts construction.
                    for (int i = 0; i < _imageRevisions.Length; i++)
                    {
                        _imageRevisions[i] = recovery[i].Revision;
                    }
                }
                // The initial images must publish into the cache. Otherwise the proxy could not
                // serve reads, so construction fails.
                if (!_cache.PrepareReplacement(identity, _images).TryPublish())
                {
                    throw new InvalidOperationException("Initial proxy cache publication failed.");
                }
            }
            catch
            {
                // Partial state is cleared before the cache and then the baseline storage are
                // disposed. The finally block ensures the storage is released even if disposing
                // the cache throws. The original exception is then rethrown.
                _images = null; _imageRevisions = null; _baseline = null; _journal = null;
                try
                {
                    _cache?.Dispose();
                    _cache = null;
                }
                finally
                {
                    _baselineStorage?.Dispose();
                }

                throw;
            }
        }

        public void BindAcceptanceJournal(INativeAcceptanceJournal journal)
        {
            RequireOwner();
            if (_disposed || _journal != null)
            {
                throw new InvalidOperationException("The proxy is disposed or its journal is already bound.");
            }
            // Only a baseline-bound journal is accepted. It must use this proxy's revision store,
            // session digest and epoch, and it must not be faulted. The journal can be bound only
            // once per proxy.
            INativeBaselineBoundJournal bound = journal as INativeBaselineBoundJournal;
            if (bound == null || bound.RevisionStore != _revisions ||
                journal.Identity.SessionDigest != _identity.SessionDigest ||
                journal.Identity.Epoch != _identity.Epoch || journal.IsFaulted)
            {
                throw new ArgumentException("Proxy journal must own its exact authority revision store and session.", nameof(journal));
            }
            // The journal learns this proxy's recovery baseline before the proxy stores it.
            bound.BindRecoveryBaseline(_baseline);
            _journal = bound;
        }

        internal void BindPreparedRecoveryJournal(INativeBaselineBoundJournal journal)
        {
            RequireOwner();
            // A recovered proxy takes a journal that already holds this very baseline and store,
            // instead of binding the baseline itself.
            if (!_recoveryPrepared || _disposed || _journal != null || journal == null ||
                !ReferenceEquals(journal.RevisionStore, _revisions) ||
                !ReferenceEquals(journal.RecoveryBaseline, _baseline) ||
                journal.Identity.SessionDigest != _identity.SessionDigest ||
                journal.Identity.Epoch != _identity.Epoch)
            {
                throw new InvalidOperationException("Only an inactive recovered proxy may bind its exact prebound destination journal.");
            }
            _journal = journal;
        }

        public bool TryRead(VoxelAddress address, out VoxelValue value)
        {
            value = VoxelValue.Empty;
            // The active mutation's applied state wins over the cache. The cache is consulted only
            // when the proxy is ready. If neither answers, the result is false with an empty
            // value.
            return _active != null && _active.TryReadApplied(address, out value) ||
                IsReady && _cache.TryRead(address, out value);
        }

        public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
        {
            payload = null;
            // A chunk touched by the active mutation is captured from the applied state, even
            // while the proxy is not ready.
            if (_active != null && _active.TryCaptureApplied(chunk, out payload))
            {
                return VoxelBackendResult.Success();
            }
            if (!IsReady)
            {
                return Reject(VoxelBackendResultCode.BackendUnavailable, "Native proxy is not ready.");
            }
            // The cache only holds chunks from the accepted images, so any other chunk is reported
            // as unavailable.
            return _cache.TryCapture(chunk, out payload) ? VoxelBackendResult.Success() :
                Reject(VoxelBackendResultCode.ChunkUnavailable, "Chunk is outside the private verified cache.");
        }

        public VoxelBackendResult TryPrepare(IReadOnlyList<VoxelWrite> writes, out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            // Writes need IsReady, which includes current revisions. Snapshot restore below only
            // needs CanPrepare, because it also accepts revisions that have already advanced.
            if (!IsReady)
            {
                return Reject(VoxelBackendResultCode.BackendUnavailable, "Native proxy cannot prepare now.");
            }
            try
            {
                // The accepted batch size is 1 to 1048576 writes. A null or empty batch is
                // rejected before any content lookup.
                if (writes == null || writes.Count == 0 || writes.Count > 1048576)
                {
                    return Reject(VoxelBackendResultCode.UnsupportedBatch, "A bounded nonempty write set is required.");
                }
                NativeStableVoxelWrite[] stable = new NativeStableVoxelWrite[writes.Count];
                for (int i = 0; i < writes.Count; i++)
                {
                    VoxelWrite write = writes[i]; ContentKey key = default;
                    // An empty value keeps the default content key. Any other handle must resolve
                    // to a voxel declaration in the frozen registry.
                    if (!write.Value.IsEmpty)
                    {
                        ContentDeclaration value = _content.GetDeclaration(write.Value.Content);
                        if (value.Kind != ContentKind.Voxel)
                        {
                            return Reject(VoxelBackendResultCode.InvalidContent, "Write handle is not an own frozen voxel.");
                        }
                        key = value.Key;
                    }
                    stable[i] = new NativeStableVoxelWrite(write.Address, key);
                }
                // The touched chunks are deduplicated and sorted. For example, writes in chunks B,
                // A, B give [A, B]. This order must match the journal reservation's target order
                // in Prepare.
                ChunkCoord[] coordinates = stable.Select(row => row.Address.Chunk).Distinct().OrderBy(c => c).ToArray();
                NativeChunkImage[] targets = Targets(coordinates);
                return Prepare(
                    NativeMutationIntent.ForWrites(targets.Select(image => new NativeChunkHash(image.Coordinate, image.PayloadHash)), stable),
                    targets, out mutation);
            }
            catch (Exception)
            {
                // Exceptions from lookups or from Targets, such as an untracked chunk or more than
                // 256 chunks, become a generic rejection.
                return Reject(VoxelBackendResultCode.BackendRejected, "Native write preparation rejected.");
            }
        }

        public VoxelBackendResult TryPrepareSnapshotRestore(IReadOnlyList<ChunkSnapshotRestoreData> snapshots, out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            if (!CanPrepare)
            {
                return Reject(VoxelBackendResultCode.BackendUnavailable, "Native proxy cannot prepare now.");
            }
            NativeSnapshotInputStorage storage = null;
            try
            {
                using (NativeStableDecodeScope.Enter(_channel.StorageBudget))
                {
                    // Between 1 and 256 snapshots are allowed, and none may be null. Duplicate
                    // chunks are rejected later by Targets.
                    if (snapshots == null || snapshots.Count == 0 || snapshots.Count >
                        256 || snapshots.Any(row => row == null))
                    {
                        return Reject(VoxelBackendResultCode.BackendRejected, "A bounded nonempty snapshot set is required.");
                    }
                    // Snapshots are sorted by chunk so that targets, copied buffers and
                    // reservation targets all line up by index.
                    ChunkSnapshotRestoreData[] ordered = snapshots.OrderBy(row => row.Chunk).ToArray();
                    NativeChunkImage[] targets = Targets(ordered.Select(row => row.Chunk).ToArray());
                    // Payloads are copied into budgeted storage, and each target adopts its copy
                    // along with a freshly computed hash of it.
                    storage = NativeSnapshotInputStorage.Copy(ordered, _channel.StorageBudget);
                    NativeMutationTarget[] mutationTargets = new NativeMutationTarget[ordered.Length];
                    for (int i = 0; i < mutationTargets.Length; i++)
                    {
                        byte[] payload = storage.Buffers[i];
                        mutationTargets[i] = NativeMutationTarget.AdoptPayload(
                            ordered[i].Chunk, targets[i].PayloadHash, payload,
                            Hash256.Compute(payload));
                    }
                    return Prepare(NativeMutationIntent.ForSnapshots(mutationTargets, _channel.StorageBudget), targets, out mutation, storage);
                }
            }
            catch (Exception)
            {
                return Reject(VoxelBackendResultCode.BackendRejected, "Native snapshot preparation rejected.");
            }
            finally
            {
                // The input storage is disposed on every path, including success.
                storage?.Dispose();
            }
        }

        NativeChunkImage[] Targets(ChunkCoord[] coordinates)
        {
            // A valid request has 1 to 256 distinct coordinates. Single throws unless exactly one
            // cached image has the coordinate. The result keeps the input order.
            if (coordinates.Length == 0 || coordinates.Length > 256 ||
                coordinates.Distinct().Count() != coordinates.Length)
            {
                throw new ArgumentException("Target inventory is invalid.");
            }
            return coordinates.Select(coordinate => _images.Single(image => image.Coordinate == coordinate)).ToArray();
        }

        VoxelBackendResult Prepare(NativeMutationIntent intent, NativeChunkImage[] before,
            out IPreparedVoxelMutation mutation, NativeSnapshotInputStorage inputStorage = null)
        {
            mutation = null;
            // Without a bound journal there is no reservation to check against, so nothing is sent
            // to the worker.
            if (_journal == null)
            {
                return Reject(VoxelBackendResultCode.AuthorityConflict, "A caller authority journal scope is required.");
            }
            NativeJournalReservation reservation; NativeWorkerPipeChannel.NativeWorkerPreparedConversation conversation;
            try
            {
                reservation = _journal.CurrentReservation;
                // The reservation must not already be accepted, must name the same coordinates in
                // the same order, and must agree with the cached revisions as checked by
                // PreparationRevisionsCurrent.
                if (reservation.IsAccepted || !reservation.Intent.Targets.Select(t => t.Coordinate)
                    .SequenceEqual(intent.Targets.Select(t => t.Coordinate)) ||
                    !PreparationRevisionsCurrent(intent, reservation.Intent))
                {
                    return Reject(VoxelBackendResultCode.AuthorityConflict, "Proxy cache/revision/caller baseline differs.");
                }
                if (intent.Kind == NativeMutationIntentKind.StableWrites)
                {
                    foreach (NativeRevisionIntent target in reservation.Intent.Targets)
                    {
                        // Each write target must advance by exactly one revision. For example,
                        // before 7 must have accepted 8. A before value of uint.MaxValue is
                        // refused, because adding one would wrap to 0.
                        if (target.BeforeRevision == uint.MaxValue || target.AcceptedRevision != target.BeforeRevision + 1U)
                        {
                            return Reject(VoxelBackendResultCode.AuthorityConflict, "A voxel write must declare one non-wrapping authority revision advance.");
                        }
                    }
                }
            }
            catch
            {
                // CurrentReservation or intent access can throw when the journal has no usable
                // scope. That is reported as a conflict without fencing.
                return Reject(VoxelBackendResultCode.AuthorityConflict, "A matching caller authority scope is required.");
            }
            // From here on any failure fences the proxy. _preparing lets OwnsPreparingReservation
            // answer true during the exchange, and the finally block resets it.
            _preparing = true; conversation = null;
            try
            {
                NativeRootExecutionStamp rootStamp = NativeRootExecutionStamp.Capture();
                // Capture the owner-private baseline before the router reply exists.
                ulong generation = _cache.Generation; uint[] operationBefore = _images.Select(image => _revisions.GetRevision(image.Coordinate)).ToArray();
                // One two-second deadline covers the exchange and the conversation setup.
                NativeDeadline deadline = new NativeDeadline(TimeSpan.FromSeconds(2));
                NativeRequest request = new NativeRequest(NativeRequestKind.BeginPreparedMutation, _identity.SessionDigest, _identity.Epoch,
                    _channel.NextRequestSequence, _channel.NextWireTransactionSequence, new NativeBeginPreparedMutationBody(intent));
                using (NativeDecodedReply decoded = _channel.ExchangeForBackendOwned(request, deadline, this, reservation))
                {
                    // The reply must be a preflight. Its owner stamp must name the baseline's
                    // native thread at or after the baseline frame; otherwise it comes from
                    // another native owner.
                    if (!(decoded.Reply.Body is NativeMutationPreflightReplyBody preflight) ||
                        preflight.OwnerStamp.ThreadId != _nativeOwnerThread ||
                        preflight.OwnerStamp.Frame < _nativeStageFrame)
                    {
                        throw new InvalidDataException("Preflight belongs to another native owner.");
                    }
                    // Snapshot copies are bound to this request's conversation before the
                    // before-images are compared.
                    if (inputStorage != null)
                    {
                        _channel.BindMutationInputStorage(this, request, inputStorage);
                    }
                    NativeWorkerPreflightImages.RequireExact(before, preflight.BeforeImages);
                    // The new image set starts as a copy of the cached one. Proposed images
                    // replace matching coordinates and take the reservation's accepted revision.
                    // Untouched chunks keep their image and revision.
                    NativeChunkImage[] images = (NativeChunkImage[])_images.Clone(); uint[] revisions = (uint[])_imageRevisions.Clone();
                    for (int i = 0; i < images.Length; i++)
                    {
                        NativeChunkImage proposed = preflight.ProposedImages.FirstOrDefault(image => image.Coordinate == images[i].Coordinate);
                        if (proposed != null) { images[i] = proposed; revisions[i] = reservation.Intent.Targets.Single(t => t.Coordinate == proposed.Coordinate).AcceptedRevision; }
                    }
                    // The replacement is only prepared here. Publication is handed to the
                    // mutation, so the live cache keeps serving the old images.
                    NativeAcceptedImageCache.Publication publication = _cache.PrepareReplacement(_identity, images);
                    conversation = _channel.PrepareMutationConversation(before, _content, deadline, _journal);
                    // After the exchange, the root stamp, the cache generation and the store
                    // revisions must be unchanged since the capture above. Otherwise the staged
                    // images rest on a stale baseline.
                    rootStamp.RequireCurrent();
                    if (generation != _cache.Generation || !RevisionSetMatches(operationBefore)) { throw new InvalidOperationException("Root baseline drifted during preflight."); }
                    _active = new NativeProcessPreparedMutation(this, conversation, reservation, publication, images, operationBefore, revisions, generation, rootStamp);
                    mutation = _active; return VoxelBackendResult.Success();
                }
            }
            catch
            {
                // A failed preflight disposes any conversation and fences the whole proxy, which
                // faults it and disposes the channel.
                conversation?.Dispose(); Fence();
                return Reject(VoxelBackendResultCode.AuthorityConflict, "Native preflight or full preApply storage rejected.");
            }
            finally { _preparing = false; }
        }

        bool RevisionsCurrent()
        {
            // The check is index-aligned: image i must still be at _imageRevisions[i] in the
            // store.
            for (int i = 0; i < _images.Length; i++) if (_revisions.GetRevision(_images[i].Coordinate) != _imageRevisions[i]) { return false; }
            return true;
        }
        bool PreparationRevisionsCurrent(NativeMutationIntent mutation, NativeJournalIntent intent)
        {
            // This tests two hypotheses over all cached images. Before: the store, the cache and
            // each target's before revision all agree. Accepted: the targets already sit at their
            // accepted revision in the store. The accepted case is used only for snapshot intents.
            bool before = true, accepted = true; bool allowAccepted = mutation.Kind == NativeMutationIntentKind.Snapshot;
            for (int image = 0; image < _images.Length; image++)
            {
                NativeChunkImage coordinate = _images[image];
                uint current = _revisions.GetRevision(coordinate.Coordinate);
                NativeRevisionIntent target = intent.Targets.FirstOrDefault(row => row.Coordinate == coordinate.Coordinate);
                if (target == null)
                {
                    // A chunk outside the reservation must be unchanged under both hypotheses.
                    before &= current == _imageRevisions[image];
                    accepted &= current == _imageRevisions[image];
                    continue;
                }
                before &= current == target.BeforeRevision && _imageRevisions[image] == target.BeforeRevision;
                // For example, with cache 4, before 4 and accepted 5, a store value of 4 satisfies
                // before and a store value of 5 satisfies accepted. When before equals accepted,
                // the cached value is not checked.
                accepted &= current == target.AcceptedRevision &&
                    (_imageRevisions[image] == target.BeforeRevision || target.BeforeRevision == target.AcceptedRevision);
            }
            return before || (allowAccepted && accepted);
        }
        bool RevisionSetMatches(uint[] expected)
        {
            for (int i = 0; i < _images.Length; i++) if (_revisions.GetRevision(_images[i].Coordinate) != expected[i]) { return false; }
            return true;
        }
        internal bool Current(NativeProcessPreparedMutation mutation, NativeJournalReservation reservation, ulong generation,
            uint[] operationBefore, uint[] accepted, bool allowAccepted)
        {
            // The mutation is still valid only while it is the active one, no publication is
            // pending, the channel is healthy, the cache generation is the prepared one, and the
            // journal still holds the same reservation.
            if (_disposed || IsFaulted || !ReferenceEquals(_active, mutation) ||
                _pendingPublication || !_channel.IsHealthyForProxy || _cache.Generation != generation) { return false; }
            try { if (!ReferenceEquals(_journal.CurrentReservation, reservation)) { return false; } }
            catch { return false; }
            // The store must be at the revisions captured before the exchange. If the caller
            // allows it, the store may instead already be at the accepted revisions.
            if (RevisionSetMatches(operationBefore)) { return true; }
            return allowAccepted && RevisionSetMatches(accepted);
        }
        internal void PublishAccepted(NativeChunkImage[] images, uint[] revisions)
        {
            // The accepted images become the cached set. The pending flag then blocks new
            // preparation and fails Current for the mutation.
            _images = images; _imageRevisions = revisions; _pendingPublication = true;
        }
        internal void Release(NativeProcessPreparedMutation mutation,
            NativeWorkerPipeChannel.NativeWorkerPreparedConversation conversation)
        {
            // Only the active mutation can release. Its conversation is kept as retiring so that
            // CanPrepare waits for it to finish.
            if (ReferenceEquals(_active, mutation))
            {
                _active = null; _retiring = conversation;
            }
        }
        /// <summary>
        /// Each step swallows its own exception, so a failing cache fence cannot leave the channel
        /// undisposed.
        /// </summary>
        internal void Fence() { IsFaulted = true; _pendingPublication = true; try { _cache.Fence(); } catch { } try { _channel.Dispose(); } catch { } }
        public IDisposable ReserveAuthorityProof(long modeledBytes)
        {
            // A proof reservation is admitted only on the owner thread, with a budget present,
            // while the proxy is live, unfaulted and has no active mutation.
            RequireOwner(); if (_channel.StorageBudget == null || _disposed || IsFaulted || _active != null)
            { throw new InvalidOperationException("Authority proof admission requires a healthy idle storage-owned proxy before native preparation."); }
            return _channel.StorageBudget.ReserveAuthorityProof(modeledBytes);
        }
        void RequireOwner() { if (Thread.CurrentThread.ManagedThreadId != _ownerThread) { throw new InvalidOperationException("Native proxy belongs to its root authority thread."); } }
        static VoxelBackendResult Reject(VoxelBackendResultCode code, string message) { return VoxelBackendResult.Reject(code, message); }

        public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes)
        {
            // Every write must lie in the named chunk. An empty list passes this check and is then
            // rejected by TryPrepare.
            if (writes == null || writes.Any(write => write.Address.Chunk != chunk))
            { return Reject(VoxelBackendResultCode.UnsupportedBatch, "Commit chunk differs."); }
            VoxelBackendResult result = TryPrepare(writes, out IPreparedVoxelMutation mutation); if (!result.IsSuccess) { return result; }
            // The mutation is disposed whether Apply succeeds or not. Complete runs only after a
            // successful Apply.
            using (mutation) { result = mutation.Apply(); if (result.IsSuccess) { mutation.Complete(); } return result; }
        }

        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
        {
            if (payload == null) { return Reject(VoxelBackendResultCode.BackendRejected, "Snapshot payload is required."); }
            IDisposable ingress = null;
            // An ingress reservation is taken only for a nonempty payload of at most 64 MiB when
            // the channel has a budget. A failed reservation rejects the payload. A null
            // reservation is fine for using.
            if (payload.Length != 0 && payload.Length <= 67108864 && _channel.StorageBudget != null &&
                !_channel.StorageBudget.TryReserve(payload.Length, out ingress))
            {
                return Reject(VoxelBackendResultCode.BackendRejected, "Snapshot ingress storage is unavailable.");
            }
            using (ingress)
            {
                // The payload becomes a one-entry snapshot restore and then follows the same Apply
                // and Complete path as Commit.
                VoxelBackendResult result = TryPrepareSnapshotRestore(
                    new[] { new ChunkSnapshotRestoreData(chunk, payload) }, out IPreparedVoxelMutation mutation);
                if (!result.IsSuccess) { return result; }
                using (mutation) { result = mutation.Apply(); if (result.IsSuccess) { mutation.Complete(); } return result; }
            }
        }

        public VoxelBackendResult EnsureSnapshotTargets(IReadOnlyList<ChunkSnapshotRestoreData> snapshots)
        {
            if (!CanPrepare)
            {
                return Reject(VoxelBackendResultCode.BackendUnavailable, "Native target preparation is unavailable.");
            }
            try
            {
                using (NativeStableDecodeScope.Enter(_channel.StorageBudget))
                {
                    if (snapshots == null || snapshots.Count == 0 ||
                        snapshots.Count > 256 ||
                        snapshots.Any(row => row == null))
                    {
                        return Reject(VoxelBackendResultCode.BackendRejected, "A bounded nonempty snapshot set is required.");
                    }
                    // The limit applies to the running sum. For example, three 30 MiB payloads
                    // fail on the third, which brings the total to 90 MiB.
                    long total = 0;
                    foreach (ChunkSnapshotRestoreData snapshot in snapshots)
                    {
                        total += snapshot.PayloadLength;
                        if (total > 67108864L)
                        {
                            throw new InvalidDataException("Snapshot set exceeds64MiB.");
                        }
                    }
                    foreach (ChunkSnapshotRestoreData snapshot in snapshots)
                    {
                        // Each payload is decoded on its own copy. An unresolvable or non-voxel
                        // content key throws, and that becomes the rejection below.
                        ValidateSnapshotPayload(snapshot);
                    }
                }
            }
            catch
            {
                return Reject(VoxelBackendResultCode.BackendRejected, "Snapshot target payload validation failed.");
            }

            try
            {
                // Only presence is checked here. A chunk without a cached image, or a duplicate
                // chunk, makes Targets throw, and the result is ChunkUnavailable.
                Targets(snapshots.Select(row => row.Chunk).OrderBy(c => c).ToArray());
                return VoxelBackendResult.Success();
            }
            catch
            {
                return Reject(VoxelBackendResultCode.ChunkUnavailable, "Missing native targets require explicit new-stage preparation.");
            }
        }

        /// <summary>Provider-free preflight. It touches no live proxy state.</summary>
        void ValidateSnapshotPayload(ChunkSnapshotRestoreData snapshot)
        {
            // The copy is charged to the shared storage budget and released when the using block
            // ends. Decoding works on the copy, not on the caller's buffer.
            using (NativeSnapshotInputStorage storage = NativeSnapshotInputStorage.Copy(new[] { snapshot }, _channel.StorageBudget))
            {
                foreach (ContentKey key in VoxelPlay4ChunkCodec.DecodeStable(storage.Buffers[0]).ContentKeys)
                {
                    if (!_content.TryResolve(key, out ContentHandle handle) ||
                        _content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                    {
                        throw new InvalidDataException("Snapshot content is not an own frozen voxel.");
                    }
                }
            }
        }

        public void Dispose()
        {
            // Disposal is owner-only and runs at most once. The active mutation is disposed first,
            // and the rest still runs if that throws.
            RequireOwner(); if (_disposed) return;
            try { _active?.Dispose(); }
            finally
            {
                _disposed = true;
                try
                {
                    // A recovered proxy only fences its cache and leaves the channel open. Any
                    // other proxy runs the full Fence, which also disposes the channel.
                    if (_recoveryPrepared) { IsFaulted = true; _pendingPublication = true; _cache.Fence(); }
                    else { Fence(); }
                }
                finally { _images = Array.Empty<NativeChunkImage>(); _imageRevisions = Array.Empty<uint>(); _baseline = null; _journal = null; try { _cache?.Dispose(); _cache = null; } finally { _baselineStorage?.Dispose(); } }
            }
        }
    }
}
