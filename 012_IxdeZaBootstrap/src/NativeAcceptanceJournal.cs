/*
 * Keeps one session's accepted native chunk images, one slot per coordinate, within separate byte
 * ceilings for dirty and quarantined images. A single nested Reservation at a time takes a
 * transaction through before-image staging, proposal staging, receipt and witness binding and
 * Apply, and ends in acceptance, quarantine or rollback. Snapshots from CaptureAcceptedState are
 * checked field by field against live state before retirement or recovery, so any drift after
 * capture throws. For recovery, FreezeForRecovery fences the source, PrepareRecoveryTransfer wraps
 * the selected rows in a RecoveryTransfer, and CreatePreparedDestination builds a fenced journal
 * that imports them against fresh baseline images. Entry points check the constructing thread, and
 * storage is held through budget leases that retirement releases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Owner-thread reserve/settle/retire only.
    /// Image/state storage is budget reserved; no native eviction is allowed.
    /// </summary>
    internal sealed class NativeAcceptanceJournal : INativeBaselineBoundJournal,
        INativeRevisionBoundJournal, INativeAcceptanceJournal
    {
        /// <summary>
        /// 64 MiB is both the default dirty ceiling and the upper bound the constructor allows for
        /// either ceiling.
        /// </summary>
        private const int DefaultMaximumDirtyBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Authority revision store that Reserve, FinalizeRevision and ValidateSnapshot read to
        /// detect revision or dirty-flag drift.
        /// </summary>
        private readonly ChunkRevisionStore _revisions;
        /// <summary>
        /// _ownerThread is the managed thread id captured at construction; RequireThread compares
        /// against it.
        /// </summary>
        private readonly int _ownerThread, _maximumDirtyBytes, _maximumQuarantinedBytes;
        /// <summary>
        /// A null value marks a coordinate claimed by the active Reservation but not yet accepted.
        /// Reserve counts those keys as occupied, while CaptureAcceptedState skips them.
        /// </summary>
        private readonly Dictionary<ChunkCoord, Slot> _slots = new Dictionary<ChunkCoord, Slot>();
        /// <summary>
        /// The one live reservation. Reserve refuses another while this is set, and
        /// Reservation.Dispose clears it as its last step.
        /// </summary>
        private Reservation _active;
        /// <summary>
        /// Highest transaction id handed out. Reserve requires strictly larger ids, and snapshots
        /// carry it as JournalVersion.
        /// </summary>
        private ulong _lastTransaction;
        /// <summary>
        /// _retired is set at the start of cleanup (or by RetainAfterValidation),
        /// _retirementCleaning blocks reentrant cleanup, and _retirementComplete makes later
        /// cleanup calls return.
        /// </summary>
        private bool _retired, _retirementCleaning, _retirementComplete;
        /// <summary>
        /// Snapshot that authorized retirement. A retry after a failed cleanup must present this
        /// same instance.
        /// </summary>
        private NativeAcceptedState _retirementWitness;
        /// <summary>
        /// Both flags surface through IsFaulted. _recoveryFenced is set by FreezeForRecovery and on
        /// prepared destinations, and nothing here clears it.
        /// </summary>
        private bool _faulted, _recoveryFenced;
        /// <summary>
        /// May stay null until a recovery baseline is bound, which then adopts the baseline's
        /// budget.
        /// </summary>
        private NativeStorageBudget _storageBudget;
        private IDisposable _baselineStorage;
        /// <summary>
        /// Storage owners moved from a quarantined reservation. They are released only by
        /// retirement.
        /// </summary>
        private IDisposable[] _quarantinedStorage = Array.Empty<IDisposable>();
        private NativeImageStorageLease _quarantinedBeforeStorage;
        /// <summary>
        /// Rows of the last quarantined proposal. A non-empty list marks the journal as uncertain
        /// during snapshot validation.
        /// </summary>
        private IReadOnlyList<NativeAcceptedChunkState> _quarantined = Array.Empty<NativeAcceptedChunkState>();
        /// <summary>
        /// Byte counters: _dirtyBytes is replaced by the reservation's accepted total on
        /// acceptance, and _quarantinedBytes by the quarantined proposal's size.
        /// </summary>
        private int _dirtyBytes, _quarantinedBytes;
        /// <summary>
        /// Transfer for which this journal is the recovery source. Ordinary retirement refuses to
        /// run while it is set.
        /// </summary>
        private RecoveryTransfer _journalTransfer;
        /// <summary>
        /// True only on journals built by CreatePreparedDestination. Such a journal cannot be
        /// frozen as a source, and snapshots of it require reconciliation.
        /// </summary>
        private bool _pendingRecoveryImport;
        /// <summary>
        /// Aggregate that enrolled this prepared destination. Once _aggregateImportRetained is set,
        /// the claim can no longer be aborted.
        /// </summary>
        private object _aggregateImportOwner;
        private bool _aggregateImportRetained;
        /// <summary>
        /// _retainedTransferMetadata is handed over by RecoveryTransfer.RetainAfterValidation.
        /// _residentImportMetadata is the destination graph reservation made in
        /// CreatePreparedDestination.
        /// </summary>
        private IDisposable _retainedTransferMetadata;
        private IDisposable _residentImportMetadata;
        /// <summary>
        /// Resolution archive rows, appended only when a destination is built.
        /// _resolutionHistoryStorage holds their budget reservation.
        /// </summary>
        private NativeResolutionHistoryRow[] _resolutionHistory = Array.Empty<NativeResolutionHistoryRow>();
        private NativeResolutionHistoryStorage _resolutionHistoryStorage;

        /// <summary>
        /// Uses the dirty ceiling as the quarantine ceiling as well.
        /// </summary>
        public NativeAcceptanceJournal(NativeSessionIdentity identity, ChunkRevisionStore revisions,
            int maximumDirtyBytes = DefaultMaximumDirtyBytes)
            : this(identity, revisions, maximumDirtyBytes, maximumDirtyBytes) { }

        public NativeAcceptanceJournal(NativeSessionIdentity identity, ChunkRevisionStore revisions,
            int maximumDirtyBytes, int maximumQuarantinedBytes)
            : this(identity, revisions, maximumDirtyBytes, maximumQuarantinedBytes, null) { }

        /// <summary>
        /// The storage budget may be null here. Reserve then skips the 256-slot inventory limit
        /// until a baseline binds a budget.
        /// </summary>
        public NativeAcceptanceJournal(NativeSessionIdentity identity, ChunkRevisionStore revisions,
            int maximumDirtyBytes, int maximumQuarantinedBytes, NativeStorageBudget storageBudget)
        {
            _storageBudget = storageBudget;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
            // Both ceilings must lie in 1 through 64 MiB. A value of 0, or 64 MiB plus one byte,
            // throws.
            if (maximumDirtyBytes <= 0 || maximumDirtyBytes > DefaultMaximumDirtyBytes)
                throw new ArgumentOutOfRangeException(nameof(maximumDirtyBytes));
            _maximumDirtyBytes = maximumDirtyBytes;
            if (maximumQuarantinedBytes <= 0 || maximumQuarantinedBytes > DefaultMaximumDirtyBytes)
                throw new ArgumentOutOfRangeException(nameof(maximumQuarantinedBytes));
            _maximumQuarantinedBytes = maximumQuarantinedBytes;
            // Binds the journal to the constructing thread. Later mutations from any other thread
            // throw.
            _ownerThread = Thread.CurrentThread.ManagedThreadId;
        }

        public NativeSessionIdentity Identity { get; }
        public ChunkRevisionStore RevisionStore => _revisions;
        /// <summary>
        /// The getter also reports the recovery fence. The setter writes only _faulted, so
        /// assigning false cannot lift a fence.
        /// </summary>
        public bool IsFaulted { get { return _faulted || _recoveryFenced; } private set { _faulted = value; } }
        public int DirtyBytes { get { return _dirtyBytes; } }
        public int QuarantinedBytes { get { return _quarantinedBytes; } }
        /// <summary>
        /// The checked addition throws OverflowException instead of wrapping.
        /// </summary>
        public int RetainedImageBytes { get { return checked(_dirtyBytes + _quarantinedBytes); } }
        /// <summary>
        /// Widens to long before adding so two large ceilings cannot overflow.
        /// </summary>
        public long MaximumRetainedImageBytes { get { return (long)_maximumDirtyBytes + _maximumQuarantinedBytes; } }
        public NativeJournalReservation CurrentReservation => NativeAuthorityJournalScope.RequireReservation(this);
        public NativeRecoveryBaseline RecoveryBaseline { get; private set; }
        /// <summary>
        /// Binds at most once, to a journal with no slots, no quarantine, no active reservation and
        /// no fault. The baseline must carry the same session digest and epoch, and the same budget
        /// instance if one was already given.
        /// </summary>
        public void BindRecoveryBaseline(NativeRecoveryBaseline baseline)
        {
            RequireOwner();
            if (RecoveryBaseline != null || _active != null || _slots.Count != 0 ||
                _quarantined.Count != 0 || IsFaulted)
                throw new InvalidOperationException("Recovery baseline binds once to an unused healthy journal.");
            if (baseline == null || baseline.Request.Identity.SessionDigest != Identity.SessionDigest ||
                baseline.Request.Identity.Epoch != Identity.Epoch)
                throw new ArgumentException("Recovery baseline belongs to another journal session.", nameof(baseline));
            if (_storageBudget != null && !ReferenceEquals(_storageBudget, baseline.StorageBudget))
                throw new ArgumentException("Baseline and journal require the same shared storage budget.",
                    nameof(baseline));
            // Storage is retained before any field changes, so if RetainStorage throws the journal
            // stays unbound.
            var retained = baseline.RetainStorage();
            _storageBudget = baseline.StorageBudget;
            _baselineStorage = retained; RecoveryBaseline = baseline;
        }
        /// <summary>
        /// Opens the single transaction window. Every target must lie inside the baseline closure
        /// (when bound) and still hold its expected before-revision. The new proposal must fit both
        /// the quarantine ceiling and the dirty bytes left after subtracting images it will
        /// replace.
        /// </summary>
        public NativeJournalReservation Reserve(NativeJournalIntent intent)
        {
            RequireOwner();
            var stamp = NativeAuthorityJournalScope.RequireIntent(this, intent);
            if (IsFaulted || _active != null) throw new InvalidOperationException("The journal is faulted or already reserved.");
            if (intent.Identity.SessionDigest != Identity.SessionDigest || intent.Identity.Epoch != Identity.Epoch)
                throw new InvalidOperationException("The journal intent belongs to another session/epoch.");
            // Transaction ids must strictly increase. With last id 7, an intent for 7 throws and 8
            // is accepted.
            if (intent.TransactionId <= _lastTransaction) throw new InvalidOperationException("A journal transaction cannot be replayed.");
            // A proposal must fit the quarantine ceiling on its own, because an unverified Apply
            // moves it wholesale into quarantine.
            if (intent.MaximumImageBytes > _maximumQuarantinedBytes)
                throw new InvalidOperationException("Uncertain-image capacity must be reserved separately before Apply.");
            int replaced = 0;
            int newSlots = 0;
            foreach (var target in intent.Targets)
            {
                // With a bound baseline, targets are limited to that baseline's coordinate
                // closure.
                if (RecoveryBaseline != null && !RecoveryBaseline.Request.Closure.Contains(target.Coordinate))
                    throw new InvalidOperationException("Journal target is outside its retained stage closure.");
                // A coordinate is counted as new only when it has no dictionary key, so null
                // placeholders and accepted slots both count as existing.
                if (!_slots.ContainsKey(target.Coordinate)) newSlots++;
                if (_revisions.GetRevision(target.Coordinate) != target.BeforeRevision)
                    throw new InvalidOperationException("Authority revision changed before journal reservation.");
                // Adds the payload of each accepted image that this transaction would overwrite.
                // Those bytes are freed on acceptance.
                if (_slots.TryGetValue(target.Coordinate, out var existing) && existing != null)
                    replaced = checked(replaced + existing.Image.PayloadLength);
            }
            // Applied only with a budget. Example: 250 slots plus 7 new targets gives 7 > 6 and
            // throws.
            if (_storageBudget != null && newSlots > 256 - _slots.Count)
                throw new InvalidOperationException("Owned journal image inventory exceeds its bounded closure.");
            // Quarantine storage is independently reserved. Large initial proposals may still consume
            // their dedicated dirty allowance before Apply; accepting an over-cap proposal is forbidden.
            var remaining = _dirtyBytes - replaced;
            if (intent.MaximumImageBytes > _maximumDirtyBytes - remaining)
                throw new InvalidOperationException("Accepted dirty-image capacity is exhausted; eviction is forbidden.");
            // Prepares a storage lease sized for the target count and byte cap before the
            // reservation exists.
            var predicted = NativeImageStorageLease.Prepare(intent.Targets.Count, intent.MaximumImageBytes, _storageBudget);
            Reservation reservation;
            // The Reservation constructor may already have inserted null placeholders. The catch
            // disposes the lease and removes only null-valued slots, so accepted slots survive.
            try { reservation = new Reservation(this, intent, stamp, remaining, predicted); }
            catch { predicted?.Dispose(); foreach (var target in intent.Targets) if (_slots.TryGetValue(target.Coordinate, out var slot) && slot == null) _slots.Remove(target.Coordinate); throw; }
            // Set only after construction succeeds, so a failed Reserve leaves neither an active
            // reservation nor a consumed transaction id.
            _active = reservation; _lastTransaction = intent.TransactionId;
            return reservation;
        }
        /// <summary>
        /// Builds an owned snapshot of accepted slots, quarantine rows and resolution history.
        /// Metadata storage is reserved first and passed to the state, or disposed if construction
        /// fails.
        /// </summary>
        public NativeAcceptedState CaptureAcceptedState()
        {
            RequireOwner();
            int importedRows = 0;
            // Imported rows from both slots and quarantine are counted so that the metadata
            // reservation covers their lineage.
            foreach (var slot in _slots.Values) if (slot?.ImportedLineage != null) importedRows++;
            for (int i = 0; i < _quarantined.Count; i++) if (_quarantined[i].ImportedLineage != null) importedRows++;
            var retained = NativeAcceptedState.ReserveExtendedMetadata(_storageBudget,
                _slots.Count, _quarantined.Count, _resolutionHistory.Length, importedRows);
            NativeAcceptedChunkState[] chunks = null;
            bool transferred = false;
            try
            {
                int count = 0;
                // Null placeholders of an in-flight reservation are excluded from the count and
                // from the rows.
                foreach (var slot in _slots.Values) if (slot != null) count++;
                chunks = new NativeAcceptedChunkState[count];
                int writeIndex = 0;
                foreach (var slot in _slots.Values)
                    if (slot != null)
                        chunks[writeIndex++] = new NativeAcceptedChunkState(slot.Image, slot.TransactionId,
                            slot.Revision, slot.RevisionFinalized, slot.Publication,
                            slot.BeforeRevision, slot.BeforeDirty, slot.HasBeforeState,
                            null, NativeBeforeImageLineage.Unknown, 0, slot.Evidence,
                            slot.ImportedLineage);
                // Deterministic order for digest/permutation invariance independent of dictionary order.
                System.Array.Sort(chunks, (NativeAcceptedChunkState a, NativeAcceptedChunkState b) => a.Image.Coordinate.CompareTo(b.Image.Coordinate));
                // The state requires reconciliation if the journal has a fault, an active
                // reservation or a pending import. The fence alone does not set it.
                var state = new NativeAcceptedState(Identity, chunks, _quarantined,
                    _faulted || _active != null || _pendingRecoveryImport, RecoveryBaseline, _storageBudget,
                    this, _lastTransaction, _revisions, retained, _resolutionHistory);
                transferred = true;
                return state;
            }
            finally
            {
                // Runs on both paths: it clears the image on each local row and zeroes the array.
                // The metadata reservation is disposed only when no state was returned.
                if (chunks != null) { for (int i = 0; i < chunks.Length; i++) chunks[i]?.ClearImage(); Array.Clear(chunks, 0, chunks.Length); }
                if (!transferred) retained?.Dispose();
            }
        }
        /// <summary>
        /// Turns a settled, baseline-bound, budgeted journal into a recovery source. It takes the
        /// revision store's mutation reservation, reserves source metadata, sets the fence and
        /// captures a snapshot.
        /// </summary>
        public NativeRecoverySource FreezeForRecovery()
        {
            RequireOwner();
            if (_pendingRecoveryImport)
                throw new InvalidOperationException("An inactive destination cannot become a recovery source before adoption.");
            if (_active != null) throw new InvalidOperationException("Recovery requires a settled root reservation; active snapshots omit in-flight proposals.");
            if (_storageBudget == null || RecoveryBaseline == null)
                throw new InvalidOperationException("Recovery requires a storage-owned replay baseline.");
            // Fails if another mutation or reservation already holds the revision store.
            if (!_revisions.TryReserveMutations(out var mutation))
                throw new InvalidOperationException("Recovery cannot freeze while authority mutations or another reservation are active.");
            NativeAcceptedState state = null;
            System.IDisposable snapshotOwner = null;
            try
            {
                if (!_storageBudget.TryReserve(NativeRecoverySource.ObjectModelBytes, out snapshotOwner))
                    throw new InvalidOperationException("Recovery source owner metadata storage is unavailable.");
                // Because the fence feeds IsFaulted, any later Reserve is refused.
                _recoveryFenced = true;
                state = CaptureAcceptedState();
                return new NativeRecoverySource(this, state, mutation, snapshotOwner);
            }
            catch { try { state?.Dispose(); } finally { try { snapshotOwner?.Dispose(); } finally { mutation.Dispose(); } } throw; }
        }
        /// <summary>
        /// Adds to the row checks a comparison of each captured authority revision and dirty flag
        /// with the live revision store.
        /// </summary>
        internal void ValidateSnapshot(NativeAcceptedState state)
        {
            ValidateSnapshotRows(state);
            for (int i = 0; i < state.AuthorityRevisions.Count; i++)
                if (_revisions.GetRevision(state.AuthorityRevisions[i].Coordinate) != state.AuthorityRevisions[i].Revision ||
                    _revisions.IsDirty(state.AuthorityRevisions[i].Coordinate) != state.AuthorityRevisions[i].Dirty)
                    throw new InvalidOperationException("Authority revision or dirty state changed after snapshot capture.");
        }
        /// <summary>
        /// Requires a settled journal and a snapshot owned by this journal, version, budget,
        /// baseline and session, with matching row counts. It then compares history, slots and
        /// quarantine rows one by one and recomputes the reconciliation flag.
        /// </summary>
        private void ValidateSnapshotRows(NativeAcceptedState state)
        {
            RequireOwner();
            if (_active != null || state == null || !state.HasStorageOwnership || !state.HasAuthorityState || state.JournalOwner != this ||
                state.JournalVersion != _lastTransaction || !ReferenceEquals(state.StorageBudget, _storageBudget) ||
                !ReferenceEquals(state.RecoveryBaseline, RecoveryBaseline) ||
                state.Identity.SessionDigest != Identity.SessionDigest || state.Identity.Epoch != Identity.Epoch ||
                state.Chunks.Count != _slots.Count || state.QuarantinedChunks.Count != _quarantined.Count ||
                state.ResolutionHistory.Count != _resolutionHistory.Length)
                throw new InvalidOperationException("Journal retirement requires its live exact retained snapshot.");
            for (int i = 0; i < _resolutionHistory.Length; i++)
                if (!_resolutionHistory[i].Same(state.ResolutionHistory[i]))
                    throw new InvalidOperationException("Resolution-history snapshot changed.");
            // Starts as uncertain if the journal has a fault, quarantine rows or a pending import.
            bool uncertain = _faulted || _quarantined.Count != 0 || _pendingRecoveryImport;
            foreach (var captured in state.Chunks)
            {
                // A row whose image was cleared cannot be matched to a slot.
                if (captured.Image == null) throw new InvalidOperationException("Retirement snapshot does not match current accepted state.");
                // Slot rows never carry before images, so any captured before image, lineage or
                // before-transaction on them counts as a mismatch.
                if (!_slots.TryGetValue(captured.Image.Coordinate, out var slot) || slot == null ||
                    !ReferenceEquals(captured.Image, slot.Image) || captured.TransactionId != slot.TransactionId ||
                    captured.Revision != slot.Revision ||
                    captured.RevisionFinalized != slot.RevisionFinalized || captured.Publication != slot.Publication ||
                    captured.HasBeforeState != slot.HasBeforeState ||
                    captured.BeforeRevision != slot.BeforeRevision || captured.BeforeDirty != slot.BeforeDirty ||
                    !captured.DurableEvidence.Equals(slot.Evidence) ||
                    !NativeImportedJournalLineage.Same(captured.ImportedLineage, slot.ImportedLineage) ||
                    captured.BeforeImage != null || captured.BeforeImageLineage != NativeBeforeImageLineage.Unknown ||
                    captured.BeforeImageTransactionId != 0)
                    throw new InvalidOperationException("Retirement snapshot does not match current accepted state.");
                // Any slot that is unfinalized, unpublished, or whose captured revision differs
                // from the slot's revision makes the journal uncertain.
                uncertain |= !slot.RevisionFinalized ||
                    slot.Publication != NativeAcceptedPublicationState.Published ||
                    state.CapturedRevision(captured.Image.Coordinate) != slot.Revision;
            }
            for (int i = 0; i < _quarantined.Count; i++)
            {
                var original = _quarantined[i]; var captured = state.QuarantinedChunks[i];
                // Quarantine rows are matched by position, since both sides hold the same list
                // order.
                if (!ReferenceEquals(original.Image, captured.Image) ||
                    original.TransactionId != captured.TransactionId ||
                    original.Revision != captured.Revision ||
                    original.RevisionFinalized != captured.RevisionFinalized ||
                    original.Publication != captured.Publication)
                    throw new InvalidOperationException("Retirement snapshot does not match uncertain state.");
                if (original.HasBeforeState != captured.HasBeforeState ||
                    original.BeforeRevision != captured.BeforeRevision ||
                    original.BeforeDirty != captured.BeforeDirty ||
                    !ReferenceEquals(original.BeforeImage, captured.BeforeImage) ||
                    !original.DurableEvidence.Equals(captured.DurableEvidence) ||
                    original.BeforeImageLineage != captured.BeforeImageLineage ||
                    original.BeforeImageTransactionId != captured.BeforeImageTransactionId ||
                    !NativeImportedJournalLineage.Same(original.ImportedLineage, captured.ImportedLineage))
                    throw new InvalidOperationException("Retirement snapshot does not match uncertain before-state evidence.");
            }
            // Example: no fault, no quarantine, and every slot published and finalized gives
            // false. A snapshot claiming true then throws.
            if (state.RequiresReconciliation != uncertain)
                throw new InvalidOperationException("Retirement reconciliation state changed.");
        }
        /// <summary>
        /// First call: validates the snapshot, records it as witness and releases storage. After a
        /// failed cleanup, a retry with the same witness resumes the cleanup and skips
        /// revalidation.
        /// </summary>
        public void RetireAfterTransfer(NativeAcceptedState state)
        {
            // Only the thread is checked here, because RequireOwner would throw ObjectDisposed on
            // a journal already marked retired.
            RequireThread();
            if (_retired)
            {
                if (_retirementComplete) throw new ObjectDisposedException(nameof(NativeAcceptanceJournal));
                if (_retirementWitness == null || !ReferenceEquals(state, _retirementWitness))
                    throw new InvalidOperationException("Retirement cleanup requires its exact original authorized snapshot.");
                RetireStorage(); return;
            }
            RequireOwner();
            // Journals in a recovery transfer or import, and revision stores under a recovery
            // fence, must settle through their transfer paths instead.
            if (_pendingRecoveryImport || _journalTransfer != null || _revisions.IsRecoveryFenced)
                throw new InvalidOperationException("A prepared journal transfer or staged/completed revision fence cannot retire through ordinary snapshot retirement.");
            ValidateSnapshot(state);
            // Cleanup is re-entrancy-guarded and retryable.
            _retirementWitness = state;
            RetireStorage();
        }
        /// <summary>
        /// Retires a fenced source after its recovery source confirms a terminal discard. It
        /// returns at once if retirement already completed.
        /// </summary>
        internal void DiscardClosedRecoveryOwner(NativeRecoverySource source)
        {
            RequireThread(); if (source == null) throw new ArgumentNullException(nameof(source));
            source.RequireTerminalJournalDiscard(this);
            if (_retirementComplete) return;
            if (!_recoveryFenced || _active != null)
                throw new InvalidOperationException("Terminal discard requires the exact settled recovery-fenced journal.");
            RetireStorage();
        }
        private void RetireStorage() { RetireStorageCore(null); }
        /// <summary>
        /// With a null transfer this is ordinary retirement and refuses enrolled journals. With a
        /// transfer, that transfer must be in its source or destination cleanup phase for this
        /// journal.
        /// </summary>
        private void RetireStorageCore(RecoveryTransfer terminalTransfer)
        {
            RequireThread();
            terminalTransfer?.RequireTerminalCleanupJournal(this);
            if (_retirementComplete) return;
            if (_retirementCleaning) throw new InvalidOperationException("Journal retirement cleanup is reentrant.");
            if (terminalTransfer == null)
            {
                if (_aggregateImportOwner != null) throw new InvalidOperationException("Enrolled journal cannot retire independently.");
                _journalTransfer?.RequireIndependentDisposal();
            }
            _retirementCleaning = true;
            try
            {
            // Marked retired and faulted before any release, so RequireOwner rejects further use
            // even if a later release throws.
            _retired = true; IsFaulted = true;
            // Only the ordinary path disposes the transfer. On the terminal path the transfer is
            // the caller and clears its own state.
            if (terminalTransfer == null) _journalTransfer?.Dispose();
            // Null placeholders are skipped. Each accepted slot disposes its storage and releases
            // its correlation.
            foreach (var slot in _slots.Values) slot?.Release();
            _slots.Clear();
            // Imported audit ancestry is owned by its exact resolution archive rows.
            ClearImportedHistory();
            for (int i = 0; i < _quarantined.Count; i++) _quarantined[i].ClearImage();
            _quarantined = Array.Empty<NativeAcceptedChunkState>();
            for (int i = 0; i < _quarantinedStorage.Length; i++) { _quarantinedStorage[i]?.Dispose(); _quarantinedStorage[i] = null; }
            _quarantinedStorage = Array.Empty<IDisposable>();
            _quarantinedBeforeStorage?.Dispose(); _quarantinedBeforeStorage = null;
            RecoveryBaseline = null; _baselineStorage?.Dispose(); _baselineStorage = null;
            _residentImportMetadata?.Dispose(); _residentImportMetadata = null;
            _retainedTransferMetadata?.Dispose(); _retainedTransferMetadata = null;
            // Counters reset last, just before completion is recorded.
            _dirtyBytes = 0; _quarantinedBytes = 0;
            _retirementComplete = true; _retirementWitness = null;
            }
            finally { _retirementCleaning = false; }
        }
        /// <summary>
        /// Revision read gated on the owner thread and a live journal.
        /// </summary>
        internal uint GetRevision(ChunkCoord coordinate)
        {
            RequireOwner();
            return _revisions.GetRevision(coordinate);
        }
        internal void RequireThread() { if (Thread.CurrentThread.ManagedThreadId != _ownerThread) throw new InvalidOperationException("The acceptance journal belongs to its authority thread."); }
        internal void RequireOwner() { RequireThread(); if (_retired) throw new ObjectDisposedException(nameof(NativeAcceptanceJournal)); }

        /// <summary>
        /// Builds the transfer for a fenced source with no transfer yet. It reserves table metadata
        /// from the selected count, retains the selection's storage, constructs the transfer and
        /// revalidates the snapshot before recording it.
        /// </summary>
        internal RecoveryTransfer PrepareRecoveryTransfer(NativeRecoverySource source, NativeAcceptedState state,
            NativeResolvedReplayPlan selection)
        {
            RequireOwner(); ValidateSnapshot(state);
            if (_journalTransfer != null || !_recoveryFenced)
                throw new InvalidOperationException("Prepared transfer requires its idle fenced source journal.");
            var resolution = selection.ResolutionForTransfer;
            var selected = selection.Chunks;
            // ModelBytes throws for 0 or more than 256 selected rows before anything is reserved.
            // Three rows on 64-bit cost 4096 + 40 + 6144 = 10280 bytes.
            if (!_storageBudget.TryReserve(RecoveryTransfer.ModelBytes(selected.Count), out var metadata))
                throw new InvalidOperationException("Journal transfer table metadata is unavailable before construction.");
            IDisposable selectionStorage = null; RecoveryTransfer transfer = null;
            try
            {
                selectionStorage = selection.RetainOperationStorage();
                transfer = new RecoveryTransfer(this, source, state, selection, selected, resolution,
                    selectionStorage, metadata);
                // The transfer now owns both reservations. Nulling the locals stops the finally
                // from releasing them a second time.
                selectionStorage = null; metadata = null;
                // Revalidates after construction and binds the transfer last, so a failure leaves
                // the journal with no transfer.
                ValidateSnapshot(state); selection.RequireFor(source); _journalTransfer = transfer;
                // Clears the local before returning so the finally does not dispose the returned
                // transfer.
                var result = transfer; transfer = null; return result;
            }
            finally { try { transfer?.Dispose(); } finally { try { selectionStorage?.Dispose(); } finally { metadata?.Dispose(); } } }
        }
        /// <summary>
        /// Linear search on transaction id and coordinate. Returns null if no row matches.
        /// </summary>
        private static NativeAcceptedChunkState FindTransferRow(IReadOnlyList<NativeAcceptedChunkState> rows,
            NativeResolvedChunkState selected)
        {
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].TransactionId == selected.TransactionId &&
                    rows[i].Image.Coordinate == selected.Image.Coordinate)
                    return rows[i];
            return null;
        }
        /// <summary>
        /// Only a prepared destination (pending import, fenced, idle) with no current claim can
        /// enroll, and it accepts exactly one owner.
        /// </summary>
        internal void EnrollPreparedAggregate(object owner)
        {
            RequireOwner();
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (_aggregateImportOwner != null || !_pendingRecoveryImport || !_recoveryFenced || _active != null)
                throw new InvalidOperationException("Only an inactive unclaimed imported journal can enroll.");
            _aggregateImportOwner = owner;
        }
        /// <summary>
        /// Confirms the same owner still holds a prepared, fenced, idle destination.
        /// </summary>
        internal void ValidatePreparedAggregate(object owner)
        {
            RequireOwner();
            if (owner == null || owner != _aggregateImportOwner || !_pendingRecoveryImport ||
                !_recoveryFenced || _active != null)
                throw new InvalidOperationException("Prepared journal lost its exact aggregate claim.");
        }
        /// <summary>
        /// Checks only the thread, so an abort still works after retirement. It is refused once the
        /// transfer has retained this destination.
        /// </summary>
        internal void AbortPreparedAggregate(object owner)
        {
            RequireThread();
            if (owner == null || owner != _aggregateImportOwner)
                throw new InvalidOperationException("Prepared journal abort belongs to another aggregate owner.");
            if (_aggregateImportRetained)
                throw new InvalidOperationException("Retained destination ownership cannot roll back.");
            _aggregateImportOwner = null;
        }
        /// <summary>
        /// Pre-sizes the slot table and binds the fresh baseline. Binding succeeds because the
        /// journal is still empty; callers set the import and fence flags afterwards.
        /// </summary>
        private NativeAcceptanceJournal(NativeRecoveryBaseline baseline, ChunkRevisionStore revisions,
            int maximumDirty, int maximumQuarantine, NativeStorageBudget budget, int capacity)
            : this(baseline.Request.Identity, revisions, maximumDirty, maximumQuarantine, budget)
        {
            _slots = new Dictionary<ChunkCoord, Slot>(capacity);
            BindRecoveryBaseline(baseline);
        }
        /// <summary>
        /// Byte reservation for a destination graph. Closure 4, slots 2 and history 1 on 64-bit
        /// give 8192 + 72 + 16384 + 2048 + 8192 = 34888.
        /// </summary>
        internal static long DestinationModelBytes(int closure, int slots, int history)
        {
            if (closure <= 0 || closure > 256 || slots < 0 || slots > closure || history < 0)
                throw new ArgumentOutOfRangeException();
            return checked(8192L + (long)9 * IntPtr.Size + (long)closure * 4096L +
                slots * 1024L + history * 8192L);
        }
        /// <summary>
        /// Clears the images on each archive row before dropping the rows, then releases their
        /// storage reservation.
        /// </summary>
        private void ClearImportedHistory()
        {
            for (int i = 0; i < _resolutionHistory.Length; i++)
            {
                _resolutionHistory[i]?.ClearImages(); _resolutionHistory[i] = null;
            }
            _resolutionHistory = Array.Empty<NativeResolutionHistoryRow>();
            _resolutionHistoryStorage?.Dispose(); _resolutionHistoryStorage = null;
        }
        /// <summary>
        /// Retires a prepared destination that no aggregate holds. CreatePreparedDestination calls
        /// it from its finally when construction fails.
        /// </summary>
        internal void DiscardPreparedDestination()
        {
            RequireThread();
            if (_aggregateImportOwner != null) throw new InvalidOperationException("Enrolled destination cannot be discarded independently.");
            if (_retirementComplete) return;
            if (!_pendingRecoveryImport || !_recoveryFenced || _active != null)
                throw new InvalidOperationException("Only an inactive prepared destination can be discarded here.");
            RetireStorage();
        }
        /// <summary>
        /// Recaptures the source's state, counts the archive rows to append, and reserves the
        /// destination graph from the shared budget. It then builds a fenced destination, copies
        /// and extends its history, and imports each transferred row as a Staged slot over the
        /// matching fresh baseline image.
        /// </summary>
        internal static NativeAcceptanceJournal CreatePreparedDestination(NativeAcceptanceJournal original,
            NativeAcceptedState state, RecoveryTransfer transfer, NativeResolvedReplayPlan selection,
            NativeRecoveryBaseline fresh, NativeDeadline deadline)
        {
            // Own Apply-window facts before creating metadata, using the journal baseline/budget rather
            // than allowing arbitrary source-snapshot storage.
            original.ValidateSnapshot(state);
            // The fresh capture replaces the caller's snapshot for the rest of the method and is
            // disposed when the using block ends.
            using (var accepted = original.CaptureAcceptedState())
            {
            original.ValidateSnapshot(accepted); state = accepted;
            var selected = transfer.Records; var resolution = selection.ResolutionForTransfer.SourceEvidence;
            var outcome = selection.ResolutionForTransfer.Outcome;
            int count = state.ResolutionHistory.Count;
            // Pass 0 walks accepted chunks and pass 1 quarantined chunks. The count starts from
            // existing history and adds one per row needing a new archive entry.
            for (int s = 0; s < 2; s++) for (int i = 0;
                i < (s == 0 ? state.Chunks : state.QuarantinedChunks).Count; i++)
                    if (RequiresHistoryAppend(state, (s == 0 ? state.Chunks : state.QuarantinedChunks)[i],
                        resolution, outcome)) count = checked(count + 1);
            var budget = state.StorageBudget;
            // The fresh baseline must share the snapshot's budget instance, and the reservation
            // must succeed before anything is allocated.
            if (!ReferenceEquals(budget, fresh.StorageBudget) || !budget.TryReserve(
                NativeAcceptanceJournal.DestinationModelBytes(fresh.InitialImages.Count, selected.Count, count),
                out var retained)) throw new InvalidOperationException("Destination journal graph capacity unavailable before construction.");
            NativeAcceptanceJournal destination = null;
            NativeRecoveredJournalRow[] transferred = null;
            try
            {
                transferred = new NativeRecoveredJournalRow[selected.Count];
                for (int i = 0; i < transferred.Length; i++) transferred[i] = selected[i];
                destination = new NativeAcceptanceJournal(fresh, original.RevisionStore,
                    original._maximumDirtyBytes, original._maximumQuarantinedBytes, budget, transferred.Length);
                // Ownership of retained belongs to destination only after successful aliasing.
                destination._residentImportMetadata = retained; retained = null;
                destination._pendingRecoveryImport = true; destination._recoveryFenced = true;
                // Imported transactions must not exceed this floor, and the destination's next
                // Reserve must use a larger id.
                destination._lastTransaction = transfer.RootTransactionFloor;
                destination._resolutionHistory = new NativeResolutionHistoryRow[count];
                int kept = 0;
                // Existing rows are copied, not shared, before new rows are appended after them.
                foreach (var row in state.ResolutionHistory) destination._resolutionHistory[kept++] = row.Copy();
                for (int s = 0; s < 2; s++)
                        for (int i = 0; i < (s == 0 ? state.Chunks : state.QuarantinedChunks).Count; i++)
                        {
                            var row = (s == 0 ? state.Chunks : state.QuarantinedChunks)[i];
                            if (!RequiresHistoryAppend(state, row, resolution, outcome))
                                continue;
                            // Compares against rows already placed, including earlier appends, so
                            // a transaction and coordinate pair enters the archive at most once.
                            for (int duplicate = 0; duplicate < kept; duplicate++)
                                if (destination._resolutionHistory[duplicate].TransactionId ==
                                    row.TransactionId && destination._resolutionHistory[duplicate].Coordinate ==
                                    row.Image.Coordinate)
                                    throw new InvalidOperationException("Duplicate/conflicting logical history input.");
                            // Dirty comes from the last matching authority row and stays false
                            // when the coordinate has none.
                            uint captured = state.CapturedRevision(row.Image.Coordinate);
                            bool dirty = false;
                            for (int c = 0; c < state.AuthorityRevisions.Count; c++)
                                if (state.AuthorityRevisions[c].Coordinate == row.Image.Coordinate)
                                    dirty = state.AuthorityRevisions[c].Dirty;
                            destination._resolutionHistory[kept++] = new NativeResolutionHistoryRow(
                                state.Identity, row, captured, dirty, outcome);
                        }
                // Guards against the projection changing between the counting pass and the writing
                // pass.
                if (kept != count) throw new InvalidOperationException("Historical projection changed during construction.");
                destination._resolutionHistoryStorage = new NativeResolutionHistoryStorage(count);
                destination._resolutionHistoryStorage.Acquire(destination._resolutionHistory, budget);
                // Repeats the checks with the deadline, which adds full-payload comparisons
                // against archived images. The return values are ignored; only the exceptions
                // matter.
                for (int s = 0; s < 2; s++)
                    for (int i = 0; i < (s == 0 ? state.Chunks : state.QuarantinedChunks).Count; i++)
                        RequiresHistoryAppend(state, (s == 0 ? state.Chunks : state.QuarantinedChunks)[i],
                            resolution, outcome, deadline);
                // Exact coordinate set and one logical transaction per selected image.
                for (int i = 0; i < transferred.Length; i++)
                {
                    // Checked per row, so a long import stops between rows once the deadline
                    // passes.
                    if (deadline.IsExpired) throw new OperationCanceledException("Destination import deadline expired.");
                    var row = transferred[i];
                    NativeChunkImage image = null;
                    // Takes the last baseline image with the matching coordinate.
                    for (int origin = 0; origin < fresh.InitialImages.Count; origin++)
                    {
                        if (fresh.InitialImages[origin].Coordinate == row.Image.Coordinate)
                            image = fresh.InitialImages[origin];
                    }
                    // Transaction 0 is rejected, as is any transaction above the floor set from
                    // the snapshot's version.
                    if (image == null || !SameImportTopology(image.Topology, row.Image.Topology) ||
                        !image.HasSameStablePayload(row.Image, deadline) ||
                        row.TransactionId == 0 || row.TransactionId > destination._lastTransaction)
                        throw new InvalidOperationException("Destination requires each exact selected fresh native image and logical transaction.");
                    // Imported slots start Staged and unfinalized, so snapshots of the destination
                    // report uncertainty until they are settled.
                    var slot = new Slot { Image = image, TransactionId = row.TransactionId, Revision = row.Revision,
                        RevisionFinalized = false, Publication = NativeAcceptedPublicationState.Staged,
                        BeforeRevision = row.BeforeRevision, BeforeDirty = row.BeforeDirty, HasBeforeState = row.HasBeforeState };
                    destination._slots.Add(image.Coordinate, slot);
                    slot.ImportedLineage = new NativeImportedJournalLineage(row);
                    slot.Storage = NativeImageStorageLease.Retain(new[] { image }, budget);
                    // Checked against the source's dirty ceiling after each row. The row that
                    // crosses it throws, and the finally discards the partial destination.
                    destination._dirtyBytes = checked(destination._dirtyBytes + image.PayloadLength);
                    if (destination._dirtyBytes > destination._maximumDirtyBytes)
                        throw new InvalidOperationException("Imported dirty images exceed the original ceiling.");
                    // A row that carries a resolved outcome must find an archive entry with equal
                    // transaction, coordinate, evidence and outcome.
                    if (row.HasResolvedOutcome)
                    {
                        bool historical = false;
                        for (int h = 0; h < destination._resolutionHistory.Length; h++)
                        {
                            var archived = destination._resolutionHistory[h];
                            if (archived.TransactionId == row.TransactionId &&
                                archived.Coordinate == image.Coordinate &&
                                archived.HistoricalEvidence.Equals(row.HistoricalEvidence) &&
                                archived.ResolvedOutcome == row.ResolvedOutcome)
                            {
                                historical = true; break;
                            }
                        }
                        if (!historical) throw new InvalidOperationException("Imported logical resolution lost its independent history.");
                    }
                }
                // Clearing the local keeps the finally from discarding the returned destination.
                var result = destination; destination = null; return result;
            }
            finally { if (transferred != null) System.Array.Clear(transferred, 0, transferred.Length); try { destination?.DiscardPreparedDestination(); } finally { retained?.Dispose(); } }
            }
        }
        /// <summary>
        /// Returns true only for a row with the resolved receipt and no archive entry yet. Rows
        /// with another receipt return false, and rows that already have an entry must match it
        /// exactly. A non-null deadline adds full payload comparisons.
        /// </summary>
        private static bool RequiresHistoryAppend(NativeAcceptedState state, NativeAcceptedChunkState row,
            VoxelMutationRecoveryEvidence evidence, VoxelDurablePublicationOutcome outcome,
            NativeDeadline deadline = null)
        {
            // Only rows sharing the resolution's receipt id are candidates for the archive.
            if (row.DurableEvidence.Receipt.Id != evidence.Receipt.Id) return false;
            // Same receipt id with different evidence throws, rather than archiving two stories
            // for one receipt.
            if (!row.DurableEvidence.Equals(evidence)) throw new InvalidOperationException("Resolution receipt history has conflicting evidence.");
            for (int i = 0; i < state.ResolutionHistory.Count; i++)
            {
                var existing = state.ResolutionHistory[i];
                // An archive entry is keyed by transaction id and coordinate.
                if (existing.TransactionId != row.TransactionId || existing.Coordinate != row.Image.Coordinate) continue;
                if (!existing.HistoricalEvidence.Equals(evidence) ||
                    existing.ResolvedOutcome != outcome || existing.Revision != row.Revision ||
                    existing.BeforeRevision != row.BeforeRevision || existing.BeforeDirty != row.BeforeDirty ||
                    existing.HasBeforeState != row.HasBeforeState ||
                    !SameImportTopology(existing.ProposedImage.Topology, row.Image.Topology) ||
                    existing.ProposedImage.PayloadHash != row.Image.PayloadHash ||
                    existing.ProposedImage.PayloadLength != row.Image.PayloadLength)
                    throw new InvalidOperationException("A logical archive cannot be reclassified or rewritten.");
                if (deadline != null && !existing.ProposedImage.HasSameStablePayload(row.Image, deadline))
                    throw new InvalidOperationException("Archived full proposal differs.");
                // Imported rows are checked against their recorded source lineage. Local rows must
                // share the image and before-image instances and the session identity.
                var import = row.ImportedLineage;
                if (import != null)
                {
                    if (existing.SourceSessionDigest != import.SourceSessionDigest ||
                        existing.SourceEpoch != import.SourceEpoch ||
                        existing.HistoricalPublication != import.HistoricalPublication ||
                        existing.HistoricalRevisionFinalized != import.HistoricalRevisionFinalized ||
                        existing.HistoricalBeforeImageLineage != import.HistoricalBeforeImageLineage ||
                        existing.HistoricalBeforeImageTransactionId != import.HistoricalBeforeImageTransactionId ||
                        !import.HasResolvedOutcome || import.ResolvedOutcome != outcome)
                        throw new InvalidOperationException("Imported logical archive ancestry changed.");
                }
                else
                {
                    if (existing.SourceSessionDigest != state.Identity.SessionDigest ||
                        existing.SourceEpoch != state.Identity.Epoch ||
                        !ReferenceEquals(existing.ProposedImage, row.Image) ||
                        !ReferenceEquals(existing.BeforeImage, row.BeforeImage) ||
                        existing.HistoricalPublication != row.Publication ||
                        existing.HistoricalRevisionFinalized != row.RevisionFinalized ||
                        existing.HistoricalBeforeImageLineage != row.BeforeImageLineage ||
                        existing.HistoricalBeforeImageTransactionId != row.BeforeImageTransactionId)
                        throw new InvalidOperationException("Original logical archive facts changed.");
                    // The before-image comparison runs only when the archive holds a before image.
                    if (existing.BeforeImage != null)
                    {
                        if (!SameImportTopology(existing.BeforeImage.Topology, row.BeforeImage.Topology) ||
                            (deadline != null && !existing.BeforeImage.HasSameStablePayload(row.BeforeImage, deadline)))
                            throw new InvalidOperationException("Archived full before image differs.");
                    }
                }
                // An existing, consistent entry needs no new row.
                return false;
            }
            // An imported row must already have its archived entry. Only local rows can add
            // history.
            if (row.ImportedLineage != null) throw new InvalidOperationException("An imported resolution lacks its original archive.");
            return true;
        }
        /// <summary>
        /// Compares coordinate and all six neighbour fields; the payload is not compared.
        /// </summary>
        private static bool SameImportTopology(NativeChunkTopology a, NativeChunkTopology b)
        {
            return a.Coordinate == b.Coordinate && a.Top == b.Top && a.Bottom == b.Bottom &&
                a.Left == b.Left && a.Right == b.Right && a.Forward == b.Forward && a.Back == b.Back;
        }

        /// <summary>
        /// Mutable per-coordinate record. Reservations build these as staged rows, and destinations
        /// import them. Release drops the image, the storage lease and the correlation.
        /// </summary>
        private sealed class Slot
        {
            internal NativeChunkImage Image; internal IDisposable Storage;
            internal NativeDurableCorrelation Correlation;
            internal NativeImportedJournalLineage ImportedLineage;
            internal ulong TransactionId; internal uint Revision; internal bool RevisionFinalized;
            internal uint BeforeRevision; internal bool BeforeDirty; internal bool HasBeforeState;
            internal NativeAcceptedPublicationState Publication;
            /// <summary>
            /// Prefers live correlation evidence, then imported historical evidence, then the
            /// default value.
            /// </summary>
            internal VoxelMutationRecoveryEvidence Evidence
            {
                get
                {
                    var correlation = Correlation;
                    return correlation == null ? ImportedLineage?.HistoricalEvidence ??
                        default(VoxelMutationRecoveryEvidence) : correlation.Evidence;
                }
            }
            /// <summary>
            /// Safe to call repeatedly, since every member is nulled after it is released.
            /// </summary>
            internal void Release()
            {
                Image = null;
                Storage?.Dispose(); Storage = null;
                Correlation?.Release(); Correlation = null; ImportedLineage = null;
            }
        }

        /// <summary>
        /// Holds one transaction. The constructor reserves placeholders. StageBeforeImages
        /// (required with a baseline) must precede StageAcceptedImages, which must precede
        /// BindRecoveryReceipt, BindAuthorityWitness and MarkApplyAttempted. The outcome is
        /// RecordAccepted (then publication and finalization), quarantine or rollback, and Dispose
        /// settles whatever remains.
        /// </summary>
        private sealed class Reservation : NativeJournalReservation
        {
            private readonly NativeAcceptanceJournal _journal;
            private readonly NativeRootExecutionStamp _stamp;
            /// <summary>
            /// Dirty bytes that stay after replacement, as computed by Reserve, and the base for
            /// the accepted total.
            /// </summary>
            private readonly int _retainedBytes;
            private readonly NativeRevisionIntent[] _targets;
            /// <summary>
            /// Marks placeholders this reservation inserted, so Dispose removes only those.
            /// </summary>
            private readonly bool[] _newSlots;
            private readonly Slot[] _staged;
            /// <summary>
            /// Proposed images in ascending coordinate order, cleared on staging failure and on
            /// disposal.
            /// </summary>
            private readonly NativeChunkImage[] _imageRows;
            private bool _stagedReady, _stageFaulted;
            private IReadOnlyList<NativeChunkImage> _stagedSource;
            private int _acceptedBytes, _proposalBytes;
            private bool _disposed, _publicationRecorded;
            /// <summary>
            /// _quarantineRowsOwned is the writable array behind the read-only view. Both move to
            /// the journal, or are nulled, on quarantine.
            /// </summary>
            private IReadOnlyList<NativeAcceptedChunkState> _quarantineRows;
            private NativeAcceptedChunkState[] _quarantineRowsOwned;
            private IDisposable[] _quarantineOwners;
            private NativeImageStorageLease _plannedStorage;
            private bool _quarantined;
            private NativeImageStorageLease _beforeStorage;
            private bool _beforeStaged;
            private NativeDurableCorrelation _correlation;
            private bool _applyAttempted, _rollbackVerified, _accepted;

            /// <summary>
            /// Builds a staged slot and a quarantine row per target, with BeforeDirty read now from
            /// the revision store. It inserts null placeholders for unseen coordinates; Reserve's
            /// catch removes them if construction fails midway.
            /// </summary>
            internal Reservation(NativeAcceptanceJournal journal, NativeJournalIntent intent,
                NativeRootExecutionStamp stamp, int retainedBytes, NativeImageStorageLease plannedStorage)
            {
                _plannedStorage = plannedStorage;
                _journal = journal; Intent = intent; _stamp = stamp; _retainedBytes = retainedBytes;
                _targets = intent.Targets.ToArray();
                _newSlots = new bool[_targets.Length]; _staged = new Slot[_targets.Length]; _imageRows = new NativeChunkImage[_targets.Length];
                _quarantineRowsOwned = new NativeAcceptedChunkState[_targets.Length]; _quarantineOwners = new IDisposable[_targets.Length];
                for (int i = 0; i < _targets.Length; i++)
                {
                    _quarantineRowsOwned[i] = new NativeAcceptedChunkState(null, intent.TransactionId,
                        _targets[i].AcceptedRevision, false, NativeAcceptedPublicationState.Quarantined,
                        _targets[i].BeforeRevision, journal._revisions.IsDirty(_targets[i].Coordinate),
                        true, null, NativeBeforeImageLineage.Unknown, 0,
                        default(VoxelMutationRecoveryEvidence), null);
                    _staged[i] = new Slot { TransactionId = intent.TransactionId,
                        Revision = _targets[i].AcceptedRevision, Publication = NativeAcceptedPublicationState.Staged,
                        BeforeRevision = _targets[i].BeforeRevision,
                        BeforeDirty = journal._revisions.IsDirty(_targets[i].Coordinate), HasBeforeState = true };
                    ChunkCoord coordinate = _targets[i].Coordinate;
                    if (!_journal._slots.ContainsKey(coordinate)) { _journal._slots.Add(coordinate, null); _newSlots[i] = true; }
                }
                _quarantineRows = new ReadOnlyCollection<NativeAcceptedChunkState>(_quarantineRowsOwned);
            }
            public override NativeJournalIntent Intent { get; }
            public override bool IsAccepted => _accepted;
            public override bool IsQuarantined => _quarantined;
            /// <summary>
            /// Default until a receipt is bound.
            /// </summary>
            public override VoxelMutationRecoveryEvidence DurableEvidence => _correlation?.Evidence ??
                default(VoxelMutationRecoveryEvidence);

            /// <summary>
            /// Binds once, after proposal staging and before Apply. The correlation is sized to the
            /// targets; each staged slot keeps its own retained reference and each quarantine row
            /// binds the same correlation.
            /// </summary>
            public override VoxelDurablePublicationDecision BindRecoveryReceipt(VoxelMutationReceiptKey receipt)
            {
                RequireLive(); _stamp.RequireCurrent();
                if (_correlation != null || _applyAttempted || _stageFaulted || !_stagedReady || _accepted ||
                    _quarantined || !receipt.IsValid)
                    throw new InvalidOperationException("Owning receipt binds exactly once before Apply.");
                _correlation = NativeDurableCorrelation.Create(receipt, Intent.Identity.WorldId.Value, _targets.Length, _journal._storageBudget);
                for (int i = 0; i < _staged.Length; i++)
                {
                    _staged[i].Correlation = _correlation.Retain();
                    _quarantineRowsOwned[i].BindCorrelation(_correlation);
                }
                return _correlation.Decision;
            }
            /// <summary>
            /// After this flag is set, disposing without acceptance, quarantine or verified
            /// rollback goes through RecordUnverifiedRollback.
            /// </summary>
            public override void MarkApplyAttempted()
            {
                RequireLive(); _stamp.RequireCurrent();
                // With a bound baseline, before images must be staged first so that a later
                // quarantine can prove its root state.
                if (_applyAttempted || _accepted || _quarantined || _stageFaulted || !_stagedReady ||
                    (_journal.RecoveryBaseline != null && !_beforeStaged))
                    throw new InvalidOperationException("Apply requires its complete pre-staged root evidence.");
                _applyAttempted = true;
            }
            /// <summary>
            /// Accepted only after a receipt has created the correlation and before Apply.
            /// </summary>
            public override void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness)
            {
                RequireLive(); _stamp.RequireCurrent();
                if (_applyAttempted || _accepted || _quarantined || _correlation == null || _stageFaulted || !_stagedReady)
                    throw new InvalidOperationException("Authority witness binds after its receipt and before Apply.");
                _correlation.BindAuthorityWitness(witness);
            }
            /// <summary>
            /// No stamp check is made. The flag only stops Dispose from taking the unverified
            /// rollback path.
            /// </summary>
            public override void RecordVerifiedRollback()
            {
                RequireLive();
                if (_accepted || _quarantined)
                    throw new InvalidOperationException("A terminal outcome cannot become verified rollback.");
                _rollbackVerified = true;
            }
            /// <summary>
            /// Images must follow the caller's target order one to one. Each is checked against
            /// accepted journal lineage or the initial baseline, then retained and recorded on the
            /// quarantine rows.
            /// </summary>
            public override void StageBeforeImages(IReadOnlyList<NativeChunkImage> images)
            {
                RequireLive(); _stamp.RequireCurrent();
                if (_beforeStaged || _stagedReady || _accepted || _quarantined ||
                    images == null || images.Count != _targets.Length)
                    throw new InvalidOperationException("Full root before images must stage once before the proposal and Apply.");
                var rows = new NativeChunkImage[_targets.Length];
                var lineage = new (NativeBeforeImageLineage Kind, ulong TransactionId)[_targets.Length];
                for (int i = 0; i < _targets.Length; i++)
                {
                    rows[i] = images[i];
                    if (rows[i] == null || rows[i].Coordinate != _targets[i].Coordinate)
                        throw new ArgumentException("Before images must exactly cover the ordered caller targets.", nameof(images));
                    lineage[i] = RequireBeforeLineage(rows[i], i);
                }
                var retained = NativeImageStorageLease.Retain(rows, _journal._storageBudget);
                try
                {
                    for (int i = 0; i < _targets.Length; i++)
                        _quarantineRowsOwned[i].InitializeReservedBeforeImage(rows[i],
                            lineage[i].Kind, lineage[i].TransactionId);
                    // The lease moves to the reservation, and nulling the local stops the finally
                    // from disposing it.
                    _beforeStorage = retained; retained = null; _beforeStaged = true;
                }
                catch
                {
                    // Undoes partial before-image initialization, so a retry starts from clean
                    // rows.
                    for (int i = 0; i < _targets.Length; i++) _quarantineRowsOwned[i].ClearReservedBeforeImage();
                    throw;
                }
                finally { retained?.Dispose(); }
            }
            /// <summary>
            /// An accepted slot must carry the intent's before-revision and an equal image. Without
            /// a slot, the initial baseline image is required. When neither exists, expected stays
            /// null and the call throws.
            /// </summary>
            private (NativeBeforeImageLineage Kind, ulong TransactionId) RequireBeforeLineage(NativeChunkImage image, int index)
            {
                NativeChunkImage expected = null; ulong transaction = 0;
                NativeBeforeImageLineage kind;
                if (_journal._slots.TryGetValue(image.Coordinate, out var slot) && slot != null)
                {
                    if (slot.Revision != _targets[index].BeforeRevision)
                        throw new InvalidOperationException("Before image revision differs from its accepted journal lineage.");
                    expected = slot.Image; transaction = slot.TransactionId;
                    kind = NativeBeforeImageLineage.AcceptedJournal;
                }
                else
                {
                    kind = NativeBeforeImageLineage.InitialBaseline;
                    if (_journal.RecoveryBaseline != null)
                        foreach (var baseline in _journal.RecoveryBaseline.InitialImages)
                            if (baseline.Coordinate == image.Coordinate)
                            {
                                expected = baseline;
                                break;
                            }
                }
                if (expected == null || !SameBeforePayloadAndTopology(expected, image))
                    throw new InvalidOperationException("Before image must match exact accepted journal or initial baseline lineage.");
                return (kind, transaction);
            }
            /// <summary>
            /// Unlike SameImportTopology, this also compares the stable payload.
            /// </summary>
            private static bool SameBeforePayloadAndTopology(NativeChunkImage a, NativeChunkImage b)
            {
                var ta = a.Topology; var tb = b.Topology;
                return a.Coordinate == b.Coordinate && ta.Top == tb.Top && ta.Bottom == tb.Bottom &&
                    ta.Left == tb.Left && ta.Right == tb.Right && ta.Forward == tb.Forward && ta.Back == tb.Back &&
                    a.HasSameStablePayload(b);
            }
            /// <summary>
            /// Copies the proposal, sorts it by coordinate and compares it one to one with the
            /// targets, so the targets must already be ascending. Example: targets (A, B) with
            /// images (B, A) sort to (A, B) and pass. It also enforces the byte cap, moves lease
            /// parts into staged slots and records the accepted total.
            /// </summary>
            public override void StageAcceptedImages(IReadOnlyList<NativeChunkImage> images)
            {
                RequireLive(); _stamp.RequireCurrent();
                // Once staging fails, the proposed row contract is unusable. Continuing through the
                // quarantine path would publish incomplete images after Cancel/Fault.
                if (_stageFaulted || _stagedReady || IsAccepted) throw new InvalidOperationException("Accepted images have already been staged.");
                if (images == null || images.Count != _targets.Length) throw new ArgumentException("The complete reserved target image set is required.", nameof(images));
                var rows = _imageRows;
                try
                {
                    for (int i = 0; i < rows.Length; i++)
                        rows[i] = images[i] ?? throw new ArgumentException("An accepted image cannot be null.", nameof(images));
                    // Insertion sort in place keeps the work inside the preallocated row array.
                    for (int i = 1; i < rows.Length; i++)
                    {
                        var item = rows[i]; int j = i - 1;
                        while (j >= 0 && rows[j].Coordinate.CompareTo(item.Coordinate) > 0) { rows[j + 1] = rows[j]; j--; }
                        rows[j + 1] = item;
                    }
                    int proposal = 0;
                    for (int i = 0; i < rows.Length; i++)
                    {
                        if (rows[i].Coordinate != _targets[i].Coordinate)
                            throw new ArgumentException("Accepted images must equal every reserved coordinate exactly once.", nameof(images));
                        // Running sum, checked against the reserved cap after each image, so the
                        // first image that overflows it throws.
                        proposal = checked(proposal + rows[i].PayloadLength);
                        if (proposal > Intent.MaximumImageBytes)
                            throw new InvalidOperationException("Accepted images exceed the reserved byte capacity.");
                    }
                    _plannedStorage?.Stage(rows);
                    for (int i = 0; i < rows.Length; i++)
                    { _staged[i].Storage = _plannedStorage?.Take(i); _staged[i].Image = rows[i]; _quarantineRowsOwned[i].InitializeReservedImage(rows[i]); }
                    // Example: 50 bytes remaining plus a 20-byte proposal makes the journal's
                    // dirty total 70 if accepted.
                    _acceptedBytes = _retainedBytes + proposal;
                    _proposalBytes = proposal;
                    // The caller's list instance is kept, and later Record calls must pass the
                    // same reference.
                    _stagedSource = images; _stagedReady = true;
                    // Each part has already been taken per index, so the prepared lease is
                    // disposed here.
                    _plannedStorage?.Dispose(); _plannedStorage = null;
                }
                catch
                {
                    // The fault flag is permanent: later staging, receipt binding and Apply all
                    // refuse this reservation.
                    _stageFaulted = true;
                    for (int i = 0; i < _staged.Length; i++)
                    {
                        // Records are new reservations, so faulting them keeps no arbitrary proposed row.
                        _staged[i].Release(); _quarantineRowsOwned[i].ClearImage(); _imageRows[i] = null;
                    }
                    throw;
                }
            }

            /// <summary>
            /// Repeated calls return at once. Acceptance swaps each staged slot into the journal,
            /// releases the slot it replaces, and sets dirty bytes to the total computed at
            /// staging.
            /// </summary>
            public override void RecordAccepted(IReadOnlyList<NativeChunkImage> images)
            {
                RequireLive(); _stamp.RequireCurrent();
                if (IsAccepted) return;
                if (_quarantined) throw new InvalidOperationException("Uncertain publication requires reconciliation, not acceptance in place.");
                if (!_stagedReady || !ReferenceEquals(images, _stagedSource)) throw new InvalidOperationException("Local acceptance requires the exact pre-staged image reservation.");
                // Freezing keeps later changes from reaching the evidence now stored in the
                // accepted slots.
                _correlation?.Freeze();
                _accepted = true;
                for (int i = 0; i < _targets.Length; i++)
                {
                    // A placeholder yields null, so only a previously accepted slot is released.
                    var old = _journal._slots[_targets[i].Coordinate]; _journal._slots[_targets[i].Coordinate] = _staged[i]; old?.Release();
                }
                _journal._dirtyBytes = _acceptedBytes;
            }
            public override void RecordQuarantined(IReadOnlyList<NativeChunkImage> images)
            {
                RequireLive(); _stamp.RequireCurrent();
                QuarantineStaged(images);
            }
            /// <summary>
            /// Marks the journal faulted before the liveness check, so the fault is recorded even
            /// if the check then throws.
            /// </summary>
            public override void RecordUnverifiedRollback(IReadOnlyList<NativeChunkImage> images)
            {
                // Also reached through Dispose after the owning thread has faulted and its
                // reservation is being drained. Keep this fallible producer-side path on the
                // original authority thread.
                _journal.RequireThread(); _journal.IsFaulted = true;
                RequireLive();
                QuarantineStaged(images);
            }
            /// <summary>
            /// Moves storage owners, quarantine rows, before-image storage and the proposal byte
            /// count into the journal. These replace earlier quarantine fields. The journal is
            /// faulted, and staged slots never enter the slot table.
            /// </summary>
            private void QuarantineStaged(IReadOnlyList<NativeChunkImage> images)
            {
                if (_quarantined) return;
                if (_accepted || !_stagedReady || !ReferenceEquals(images, _stagedSource))
                    throw new InvalidOperationException("Quarantine requires the exact pre-staged unaccepted proposal.");
                if (_journal.RecoveryBaseline != null && !_beforeStaged)
                    throw new InvalidOperationException("A baseline-bound quarantine requires its retained root before-image proof.");
                _correlation?.Freeze();
                // Storage leaves the staged slots, so the slot release in Dispose does not dispose
                // it.
                for (int i = 0; i < _staged.Length; i++) { _quarantineOwners[i] = _staged[i].Storage; _staged[i].Storage = null; }
                _journal._quarantinedStorage = _quarantineOwners; _quarantineOwners = null;
                _journal._quarantined = _quarantineRows;
                _journal._quarantinedBeforeStorage = _beforeStorage; _beforeStorage = null;
                _quarantineRows = null; _quarantineRowsOwned = null;
                _journal._quarantinedBytes = _proposalBytes;
                _journal.IsFaulted = true; _quarantined = true;
            }
            /// <summary>
            /// Valid only after acceptance. A stale stamp, an unpublished outcome or an already
            /// faulted journal marks every staged slot Uncertain and faults the journal; otherwise
            /// the first success marks them Published.
            /// </summary>
            public override void RecordPublicationOutcome(bool published)
            {
                _journal.RequireThread();
                if (!_accepted) throw new InvalidOperationException("Publication follows local acceptance.");
                if (_disposed) return;
                _journal.RequireOwner();
                bool current;
                try { _stamp.RequireCurrent(); current = true; }
                catch (InvalidOperationException) { current = false; }
                if (!current || !published || _journal.IsFaulted)
                {
                    // Preserve exact accepted images but fence the authority rather than claiming success.
                    Fault(); _publicationRecorded = true; return;
                }
                // A second successful report makes no further change.
                if (_publicationRecorded) return;
                for (int i = 0; i < _staged.Length; i++) _staged[i].Publication = NativeAcceptedPublicationState.Published;
                _publicationRecorded = true;
            }
            /// <summary>
            /// Marks one accepted chunk final only when its target revision and the store's current
            /// revision both equal the given value. A mismatch, unknown chunk or stale stamp faults
            /// the journal instead of throwing.
            /// </summary>
            public override void FinalizeRevision(ChunkCoord chunk, uint revision)
            {
                _journal.RequireThread();
                if (!_accepted) throw new InvalidOperationException("Only an accepted outcome has a final revision.");
                if (_disposed) return;
                _journal.RequireOwner();
                try { _stamp.RequireCurrent(); } catch (InvalidOperationException) { Fault(); return; }
                int index = -1;
                for (int i = 0; i < _targets.Length; i++) if (_targets[i].Coordinate == chunk) { index = i; break; }
                if (index < 0 || _targets[index].AcceptedRevision != revision || _journal._revisions.GetRevision(chunk) != revision) { Fault(); return; }
                _staged[index].RevisionFinalized = true;
            }

            /// <summary>
            /// Settles the reservation. It runs unverified rollback after an unsettled Apply,
            /// faults an acceptance that lacks publication or finalization, or releases staged rows
            /// and removes placeholders. It then frees temporary storage and clears the active
            /// slot.
            /// </summary>
            public override void Dispose()
            {
                _journal.RequireThread();
                if (_disposed) return;
                _journal.RequireOwner();
                // Example: Apply attempted, no verified rollback, neither accepted nor
                // quarantined, so the proposal is quarantined and the journal is faulted.
                if (_applyAttempted && !_rollbackVerified && !_accepted && !_quarantined)
                    RecordUnverifiedRollback(_stagedSource);
                if (_accepted)
                {
                    if (!_publicationRecorded) Fault();
                    // Each unfinalized slot calls Fault; one call is enough to mark all slots
                    // Uncertain.
                    foreach (var staged in _staged) if (!staged.RevisionFinalized) Fault();
                }
                else
                {
                    for (int i = 0; i < _targets.Length; i++)
                    {
                        _staged[i].Release();
                        // Only coordinates this reservation added are removed; previously accepted
                        // slots stay in place.
                        if (_newSlots[i]) _journal._slots.Remove(_targets[i].Coordinate);
                    }
                }
                _plannedStorage?.Dispose(); _plannedStorage = null;
                Array.Clear(_staged, 0, _staged.Length); _beforeStorage?.Dispose(); _beforeStorage = null;
                Array.Clear(_imageRows, 0, _imageRows.Length);
                // After quarantine this array is null, so the rows now owned by the journal keep
                // their images.
                if (_quarantineRowsOwned != null) { for (int i = 0; i < _quarantineRowsOwned.Length; i++) _quarantineRowsOwned[i]?.ClearImage(); Array.Clear(_quarantineRowsOwned, 0, _quarantineRowsOwned.Length); }
                // Releases the reservation's own reference only. Accepted slots keep the
                // references they retained.
                _correlation?.Freeze(); _correlation?.Release(); _correlation = null;
                _quarantineRowsOwned = null; _quarantineRows = null;
                _quarantineOwners = null; _stagedSource = null; _disposed = true;
                // Cleared last, so the journal accepts a new Reserve only after cleanup.
                _journal._active = null;
            }
            /// <summary>
            /// Rejects calls on a retired journal or on a reservation that is disposed or no longer
            /// the journal's active one.
            /// </summary>
            private void RequireLive()
            {
                _journal.RequireOwner();
                if (_disposed || !ReferenceEquals(_journal._active, this)) throw new InvalidOperationException("The journal reservation is no longer active.");
            }
            /// <summary>
            /// Marks every staged slot Uncertain while keeping the accepted images in place.
            /// </summary>
            private void Fault()
            {
                _journal.IsFaulted = true;
                for (int i = 0; i < _staged.Length; i++) _staged[i].Publication = NativeAcceptedPublicationState.Uncertain;
            }
        }

        /// <summary>Destination-owned no-commit witness. Dispose is cleanup only.</summary>
        internal sealed class RecoveryTransfer : IDisposable
        {
            /// <summary>
            /// Operations check this thread. The transfer either ends by independent disposal, or
            /// moves through aggregate enrollment, retention, source cleanup and destination
            /// discard, in that order.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// Source-side references. Both Dispose and CleanupAggregate null these.
            /// </summary>
            private NativeAcceptanceJournal _journal; private NativeRecoverySource _source;
            private NativeAcceptedState _state; private NativeResolvedReplayPlan _selection;
            private IDisposable _selectedStorage, _metadata;
            /// <summary>
            /// _disposeStarted stays set once cleanup begins, so RequireActive rejects even a
            /// Dispose that throws partway.
            /// </summary>
            private bool _disposed, _disposeStarted, _disposing;
            private object _aggregateOwner;
            private NativePreparedDestinationJournal _aggregateDestination;
            private NativePreparedDestinationJournal _destination;
            /// <summary>
            /// Destination journal recorded at enrollment and used for the terminal discard phase.
            /// </summary>
            private NativeAcceptanceJournal _terminalDestinationJournal;
            private bool _aggregateRetained;
            /// <summary>
            /// Phase flags: cleaning and discarding block reentry, and cleaned and discarded record
            /// completed phases.
            /// </summary>
            private bool _terminalCleaning, _terminalCleaned, _terminalDiscarding, _terminalDiscarded;
            private NativeRecoveredJournalRow[] _records;
            private IReadOnlyList<NativeRecoveredJournalRow> _view;

            /// <summary>
            /// Accepts 1 to 256 rows. Example on 64-bit: 1 row costs 4096 + 40 + 2048 = 6184 bytes.
            /// </summary>
            internal static long ModelBytes(int count)
            {
                if (count <= 0 || count > 256)
                    throw new ArgumentOutOfRangeException(nameof(count));
                return checked(4096L + (long)5 * IntPtr.Size + (long)count * 2048L);
            }

            /// <summary>
            /// Keeps selected rows with a non-zero transaction, each matched to its snapshot row by
            /// revision, evidence and stable payload. Rows sharing the resolution's receipt must
            /// carry its exact evidence and a Published outcome.
            /// </summary>
            internal RecoveryTransfer(NativeAcceptanceJournal journal, NativeRecoverySource source,
                NativeAcceptedState state, NativeResolvedReplayPlan selection,
                IReadOnlyList<NativeResolvedChunkState> selected,
                VoxelDurableRecoveryResolution resolution, IDisposable selectedStorage, IDisposable metadata)
            {
                _journal = journal; _source = source; _state = state; _selection = selection;
                _selectedStorage = selectedStorage; _metadata = metadata;
                try
                {
                    int count = 0;
                    for (int i = 0; i < selected.Count; i++) if (selected[i].TransactionId != 0) count++;
                    _records = new NativeRecoveredJournalRow[count]; int write = 0;
                    for (int i = 0; i < selected.Count; i++)
                    {
                    var row = selected[i];
                    if (row.TransactionId == 0) continue;
                    // Accepted chunks are searched first, then quarantine rows.
                    var snapshot = NativeAcceptanceJournal.FindTransferRow(state.Chunks, row) ??
                        NativeAcceptanceJournal.FindTransferRow(state.QuarantinedChunks, row);
                    if (snapshot == null || snapshot.Revision != row.Revision ||
                        !snapshot.DurableEvidence.Equals(row.DurableEvidence) ||
                        !snapshot.Image.HasSameStablePayload(row.Image))
                        throw new InvalidOperationException("Selected journal row lacks its exact retained original transaction/image/evidence.");
                    // Marks the row effective when it belongs to the receipt being resolved.
                    bool effective = snapshot.DurableEvidence.Receipt.Id == resolution.SourceEvidence.Receipt.Id;
                    if (effective && (!snapshot.DurableEvidence.Equals(resolution.SourceEvidence) ||
                        resolution.Outcome != VoxelDurablePublicationOutcome.Published))
                        throw new InvalidOperationException("Accepted selected rows require exact independently resolved submission evidence.");
                    _records[write++] = new NativeRecoveredJournalRow(row, snapshot, effective,
                        resolution.Outcome, state.Identity);
                }
                    _view = new ReadOnlyCollection<NativeRecoveredJournalRow>(_records);
                }
                catch
                {
                    // On failure the references are dropped without disposal, so the caller's
                    // finally still releases the storage it passed in.
                    if (_records != null) Array.Clear(_records, 0, _records.Length);
                    _records = null; _view = null; _journal = null; _source = null; _state = null;
                    _selection = null; _selectedStorage = null; _metadata = null; throw;
                }
            }
            /// <summary>
            /// Fixed at false.
            /// </summary>
            public bool IsReady => false;
            /// <summary>
            /// Returns the owned snapshot only for this exact source and selection and, when asked,
            /// only while no destination has claimed the transfer.
            /// </summary>
            internal NativeAcceptedState RequireDestinationContext(NativeRecoverySource source,
                NativeResolvedReplayPlan selection, bool requireUnclaimed)
            {
                RequireActive();
                if (!ReferenceEquals(source, _source) || !ReferenceEquals(selection, _selection) ||
                    (requireUnclaimed && _destination != null))
                    throw new InvalidOperationException("Destination preparation requires this exact unclaimed source/selection transfer.");
                ValidateBeforeRestore(); return _state;
            }
            /// <summary>
            /// Allows one prepared destination per transfer.
            /// </summary>
            internal void ClaimPreparedDestination(NativePreparedDestinationJournal destination)
            {
                RequireActive(); if (_destination != null || destination == null)
                    throw new InvalidOperationException("Transfer already has a prepared destination."); _destination = destination;
            }
            /// <summary>
            /// Blocks independent disposal and ordinary source retirement while an aggregate holds
            /// the transfer.
            /// </summary>
            internal void RequireIndependentDisposal()
            {
                RequireThread();
                if (_aggregateOwner != null)
                    throw new InvalidOperationException("Journal transfer is held by aggregate adoption.");
            }
            /// <summary>
            /// Requires the current prepared claim, one owner, and a destination journal distinct
            /// from the source.
            /// </summary>
            internal void EnrollAggregate(object owner, NativePreparedDestinationJournal destination,
                NativeAcceptanceJournal destinationJournal)
            {
                RequirePreparedClaim(destination);
                if (owner == null) throw new ArgumentNullException(nameof(owner));
                if (_aggregateOwner != null || destinationJournal == null ||
                    ReferenceEquals(destinationJournal, _journal))
                    throw new InvalidOperationException("Journal transfer requires an independent destination and one aggregate owner.");
                _aggregateOwner = owner;
                _aggregateDestination = destination;
                _terminalDestinationJournal = destinationJournal;
            }
            internal void ValidateAggregate(object owner, NativePreparedDestinationJournal destination)
            { RequireAggregateOwner(owner, destination); RequirePreparedClaim(destination); RequireActive(); }
            private void RequireAggregateOwner(object owner, NativePreparedDestinationJournal destination)
            {
                RequireThread();
                if (owner == null || owner != _aggregateOwner ||
                    !ReferenceEquals(destination, _aggregateDestination))
                    throw new InvalidOperationException("Journal transfer belongs to another exact aggregate owner/destination.");
            }
            /// <summary>
            /// Refused once retained. Otherwise the aggregate fields clear and the transfer returns
            /// to its claimed state.
            /// </summary>
            internal void AbortAggregate(object owner, NativePreparedDestinationJournal destination)
            {
                RequireAggregateOwner(owner, destination);
                if (_aggregateRetained) throw new InvalidOperationException("Retained journal ownership cannot roll back.");
                _aggregateOwner = null; _aggregateDestination = null;
                _terminalDestinationJournal = null;
            }
            /// <summary>
            /// Checks the owner, claim, liveness and the captured source and destination pair, and
            /// revalidates the destination's own claim before any state changes.
            /// </summary>
            internal void RetainAggregate(object owner, NativePreparedDestinationJournal destination,
                NativeAcceptanceJournal destinationJournal)
            {
                RequireAggregateOwner(owner, destination);
                if (_aggregateRetained)
                    throw new InvalidOperationException("Journal ownership is already retained.");
                ValidateAggregate(owner, destination);
                if (!ReferenceEquals(destinationJournal, _terminalDestinationJournal) ||
                    ReferenceEquals(_journal, destinationJournal) || _journal == null ||
                    _source == null || !ReferenceEquals(_journal._journalTransfer, this) ||
                    _journal._retired || _metadata == null || destinationJournal._retainedTransferMetadata != null)
                    throw new InvalidOperationException("Journal retention lost its captured source/destination storage pair.");
                // Keep write scopes disjoint. The destination's exact aggregate claim must already
                // exist in its own non-allocating state; revalidate it while only this thread is live.
                destinationJournal.ValidatePreparedAggregate(owner);
                RetainAfterValidation();
            }
            /// <summary>
            /// Marks the source retired and faulted without releasing storage, records the snapshot
            /// as the retirement witness, and moves the table metadata reservation to the
            /// destination.
            /// </summary>
            private void RetainAfterValidation()
            {
                _aggregateRetained = true;
                _journal._retired = true;
                _journal._faulted = true;
                // Only the identity-gated return's settled retirement API consumes this equal
                // source snapshot. No ordinary retirement can authorize either journal.
                _journal._retirementWitness = _state;
                _terminalDestinationJournal._aggregateImportRetained = true;
                _terminalDestinationJournal._retainedTransferMetadata = _metadata; _metadata = null;
            }
            /// <summary>
            /// Source phase: cleanup running, not yet cleaned, for the source journal. Destination
            /// phase: source already cleaned and discard running, for the retained destination
            /// journal under the same owner.
            /// </summary>
            internal void RequireTerminalCleanupJournal(NativeAcceptanceJournal journal)
            {
                RequireThread();
                bool sourcePhase = !_terminalCleaned && _terminalCleaning && !_terminalDiscarding &&
                    ReferenceEquals(journal, _journal) && ReferenceEquals(journal._journalTransfer, this);
                bool destinationPhase = _terminalCleaned && _terminalDiscarding &&
                    ReferenceEquals(journal, _terminalDestinationJournal) &&
                    journal._aggregateImportRetained && ReferenceEquals(journal._aggregateImportOwner, _aggregateOwner);
                if (!_aggregateRetained || _aggregateOwner == null || (!sourcePhase && !destinationPhase))
                    throw new InvalidOperationException("Terminal journal cleanup requires its exact retained owner and phase.");
            }
            /// <summary>
            /// Runs the source's terminal retirement with this transfer as authority, then drops
            /// records and selection storage and ends the transfer on the source. Completed or
            /// discarded transfers return early.
            /// </summary>
            internal void CleanupAggregate(object owner, NativePreparedDestinationJournal destination)
            {
                RequireThread();
                if (_terminalDiscarded) return;
                RequireAggregateOwner(owner, destination);
                if (!_aggregateRetained || _terminalCleaning || _terminalDiscarding)
                    throw new InvalidOperationException("Retained source cleanup requires its owner without reentrancy.");
                if (_terminalCleaned) return;
                _terminalCleaning = true;
                try
                {
                    _journal.RetireStorageCore(this);
                    if (_records != null) Array.Clear(_records, 0, _records.Length);
                    _records = null; _view = null;
                    _state = null; _selection = null;
                    _selectedStorage?.Dispose(); _selectedStorage = null;
                    // Ends the source's transfer registration before the journal link is cleared.
                    _source.EndJournalTransfer(this);
                    _journal._journalTransfer = null;
                    _source = null; _journal = null; _destination = null;
                    _disposed = true; _terminalCleaned = true;
                }
                finally { _terminalCleaning = false; }
            }
            /// <summary>
            /// Runs only after source cleanup. It retires the destination journal, lets the
            /// prepared destination finish its discard, and clears every aggregate link.
            /// </summary>
            internal void DiscardRetainedDestination(object owner, NativePreparedDestinationJournal destination)
            {
                RequireThread();
                if (_terminalDiscarded) return;
                RequireAggregateOwner(owner, destination);
                if (!_aggregateRetained || !_terminalCleaned || _terminalCleaning || _terminalDiscarding)
                    throw new InvalidOperationException("Terminal destination discard requires completed source cleanup without reentrancy.");
                _terminalDiscarding = true;
                try
                {
                    _terminalDestinationJournal.RetireStorageCore(this);
                    destination.CompleteTerminalDiscard(owner, this);
                    _terminalDestinationJournal._aggregateImportOwner = null;
                    _terminalDestinationJournal = null;
                    _aggregateDestination = null; _aggregateOwner = null;
                    _terminalDiscarded = true;
                }
                finally { _terminalDiscarding = false; }
            }
            /// <summary>
            /// Holds only during the discard phase, once the destination's retirement has completed
            /// and its retained metadata is gone.
            /// </summary>
            internal void RequireCompletedTerminalJournalDiscard(object owner,
                NativePreparedDestinationJournal destination, NativeAcceptanceJournal journal)
            {
                RequireAggregateOwner(owner, destination);
                if (!_aggregateRetained || !_terminalCleaned || !_terminalDiscarding ||
                    journal == null || !ReferenceEquals(journal, _terminalDestinationJournal) ||
                    !journal._retirementComplete || journal._retainedTransferMetadata != null)
                    throw new InvalidOperationException("Terminal aliases require completed exact-owner journal discard.");
            }
            /// <summary>
            /// Releases the claim only when it is the current one, and refuses while an aggregate
            /// holds the transfer.
            /// </summary>
            internal void EndPreparedDestination(NativePreparedDestinationJournal destination)
            {
                RequireThread();
                if (ReferenceEquals(_destination, destination)) { RequireIndependentDisposal(); _destination = null; }
            }
            /// <summary>
            /// The claim must be current, the source must still register this transfer, and the
            /// journal must still point at it.
            /// </summary>
            internal void RequirePreparedClaim(NativePreparedDestinationJournal destination)
            {
                RequireThread();
                if (_disposed || _disposeStarted || !ReferenceEquals(_destination, destination)) throw new InvalidOperationException("Prepared destination claim is no longer current.");
                _source.RequireJournalTransfer(this);
                if (!ReferenceEquals(_journal._journalTransfer, this)) throw new InvalidOperationException("Destination claim lost its exact journal guard.");
            }
            /// <summary>
            /// Each read revalidates the transfer, including the source journal's snapshot rows.
            /// </summary>
            public IReadOnlyList<NativeRecoveredJournalRow> Records { get { RequireActive(); return _view; } }
            /// <summary>
            /// Equals the source journal's last transaction id at capture time, and becomes the
            /// destination's transaction floor.
            /// </summary>
            public ulong RootTransactionFloor { get { RequireActive(); return _state.JournalVersion; } }
            private void RequireThread() { if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Journal transfer belongs to its original source thread."); }
            /// <summary>
            /// Checks the thread, disposal, the source and journal registrations, the snapshot rows
            /// and the selection's binding, in that order.
            /// </summary>
            private void RequireActive()
            {
                RequireThread();
                if (_disposed || _disposeStarted) throw new ObjectDisposedException(nameof(RecoveryTransfer));
                _source.RequireJournalTransfer(this);
                if (!ReferenceEquals(_journal._journalTransfer, this))
                    throw new InvalidOperationException("Journal transfer is no longer the exact journal operation.");
                _journal.ValidateSnapshotRows(_state);
                _selection.RequireForTransfer(_source, this);
            }
            /// <summary>
            /// Valid only before revision staging is applied, and revalidates live authority
            /// revisions.
            /// </summary>
            public void ValidateBeforeRestore()
            {
                RequireActive();
                if (_source.HasStagedRevisions(this)) throw new InvalidOperationException("Revision staging is already applied.");
                _journal.ValidateSnapshot(_state);
            }
            public void ValidateRevisionStaged(NativeRevisionRecoveryRestore restore)
            {
                RequireActive();
                _source.RequireTransferredRevision(this, restore, _selection);
            }
            /// <summary>
            /// Like ValidateRevisionStaged, but first requires the caller's source and selection to
            /// be this transfer's own.
            /// </summary>
            internal void ValidateRevisionStagedFor(NativeRecoverySource source,
                NativeResolvedReplayPlan selection, NativeRevisionRecoveryRestore restore)
            {
                RequireActive();
                if (!ReferenceEquals(source, _source) || !ReferenceEquals(selection, _selection))
                    throw new InvalidOperationException("Staged transfer proof requires its exact source and selected plan.");
                _source.RequireTransferredRevision(this, restore, selection);
            }
            /// <summary>
            /// Refused while an aggregate holds the transfer. It releases the selection and
            /// metadata reservations, ends the source registration, and detaches from the journal
            /// only if the journal still points here.
            /// </summary>
            public void Dispose()
            {
                RequireIndependentDisposal();
                if (_disposed) return;
                if (_disposing) throw new InvalidOperationException("Journal transfer cleanup is reentrant.");
                _disposing = true; _disposeStarted = true;
                try
                {
                    if (_records != null) Array.Clear(_records, 0, _records.Length);
                    _records = null; _view = null; _destination = null;
                    _state = null; _selection = null;
                    _selectedStorage?.Dispose(); _selectedStorage = null;
                    _metadata?.Dispose(); _metadata = null;
                    _source?.EndJournalTransfer(this);
                    if (_journal != null && ReferenceEquals(_journal._journalTransfer, this)) _journal._journalTransfer = null;
                    _journal = null; _source = null; _disposed = true;
                }
                finally { _disposing = false; }
            }
        }
    }
}
