/*
 * Captures a snapshot of accepted and quarantined chunk rows, per-coordinate authority revisions
 * and resolution history, and charges its metadata and image leases to an optional storage budget
 * until Dispose on the creating thread. NativeAcceptedChunkState holds one row's image, revision,
 * publication and before-image data, and resolves durable evidence from a bound correlation, an
 * imported lineage or a private value copy. NativeAcceptedState clones the incoming rows, records
 * one authority revision per coordinate, derives whether reconciliation is required and takes
 * storage leases, unwinding all of it if construction fails. NativeAuthorityJournalScope is a
 * per-thread, non-overlapping scope that reserves a journal intent in Begin, lets later code check
 * for the matching scope, and finalizes target revisions in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One chunk row of a snapshot: the accepted image and revision, its publication state, the
    /// state before the change, and where its durable evidence comes from.
    /// </summary>
    internal sealed class NativeAcceptedChunkState
    {
        /// <summary>
        /// Set only when no imported lineage was given and the evidence receipt is valid; a null
        /// field means no private evidence is held.
        /// </summary>
        private DurableValueCopy _durableCopy;
        /// <summary>
        /// Shared correlation attached by BindCorrelation; this row holds one owner reference until
        /// ClearImage releases it.
        /// </summary>
        private NativeDurableCorrelation _correlation;
        /// <summary>
        /// Form for rows without before state: before revision 0, not dirty, no before image,
        /// unknown lineage, zero transaction id and default evidence.
        /// </summary>
        public NativeAcceptedChunkState(
            NativeChunkImage image,
            ulong transactionId,
            uint revision,
            bool revisionFinalized,
            NativeAcceptedPublicationState publication)
            : this(image, transactionId, revision, revisionFinalized, publication,
                0u, false, false, null,
                NativeBeforeImageLineage.Unknown, 0UL,
                default(VoxelMutationRecoveryEvidence), null)
        {
        }
        /// <summary>
        /// With an imported lineage, durableEvidence must equal the lineage's historical evidence
        /// or the constructor throws; the lineage is then copied and the evidence is not stored a
        /// second time.
        /// </summary>
        public NativeAcceptedChunkState(
            NativeChunkImage image, ulong transactionId, uint revision,
            bool revisionFinalized,
            NativeAcceptedPublicationState publication,
            uint beforeRevision, bool beforeDirty, bool hasBeforeState,
            NativeChunkImage beforeImage = null,
            NativeBeforeImageLineage beforeImageLineage =
                NativeBeforeImageLineage.Unknown,
            ulong beforeImageTransactionId = 0UL,
            VoxelMutationRecoveryEvidence durableEvidence = default,
            NativeImportedJournalLineage importedLineage = null)
        {
            Image = image; TransactionId = transactionId; Revision = revision;
            RevisionFinalized = revisionFinalized; Publication = publication;
            BeforeRevision = beforeRevision; BeforeDirty = beforeDirty;
            HasBeforeState = hasBeforeState; BeforeImage = beforeImage;
            BeforeImageLineage = beforeImageLineage;
            BeforeImageTransactionId = beforeImageTransactionId;
            if (importedLineage != null) {
                if (!importedLineage.HistoricalEvidence.Equals(
                    durableEvidence)) throw new InvalidOperationException(
                        "Imported evidence differs from its immutable lineage.");
                ImportedLineage = importedLineage.Copy();
            }
            else if (durableEvidence.Receipt.IsValid)
                _durableCopy = new DurableValueCopy(durableEvidence);
        }
        /// <summary>
        /// Sources are tried in order: bound correlation, imported lineage, private copy, then
        /// default. After ClearImage all three are null, so default is returned.
        /// </summary>
        public VoxelMutationRecoveryEvidence DurableEvidence =>
            _correlation?.Evidence ?? ImportedLineage?.HistoricalEvidence ??
            _durableCopy?.Value ?? default;
        public NativeImportedJournalLineage ImportedLineage { get; private set; }
        /// <summary>
        /// Retain adds an owner to the correlation, so this row's later Release in ClearImage does
        /// not end the holder's own reference.
        /// </summary>
        internal void BindCorrelation(NativeDurableCorrelation correlation)
            => _correlation = correlation.Retain();
        public NativeChunkImage Image { get; private set; }
        /// <summary>
        /// Only a row built with a null image can take one, and only once; a null argument or a
        /// second call throws.
        /// </summary>
        internal void InitializeReservedImage(NativeChunkImage image)
        {
            if (Image != null || image == null)
                throw new InvalidOperationException(
                    "A reserved reconciliation image initializes exactly once.");
            Image = image;
        }
        /// <summary>
        /// Needs HasBeforeState and no existing before image; image, lineage and transaction id are
        /// set together so they describe the same state.
        /// </summary>
        internal void InitializeReservedBeforeImage(
            NativeChunkImage image, NativeBeforeImageLineage lineage,
            ulong transactionId)
        {
            if (BeforeImage != null || image == null || !HasBeforeState)
                throw new InvalidOperationException(
                    "A known before image initializes exactly once.");
            BeforeImage = image; BeforeImageLineage = lineage;
            BeforeImageTransactionId = transactionId;
        }
        /// <summary>
        /// Drops both images and every evidence source and releases this row's correlation
        /// reference; DurableEvidence then returns default.
        /// </summary>
        internal void ClearImage()
        {
            Image = null; BeforeImage = null; _correlation?.Release();
            _correlation = null; _durableCopy = null; ImportedLineage = null;
        }
        /// <summary>
        /// Resets only the before-image fields to their constructor defaults, which lets
        /// InitializeReservedBeforeImage run again; HasBeforeState and the before revision stay as
        /// they were.
        /// </summary>
        internal void ClearReservedBeforeImage()
        {
            BeforeImage = null;
            BeforeImageLineage = NativeBeforeImageLineage.Unknown;
            BeforeImageTransactionId = 0UL;
        }
        public NativeChunkImage BeforeImage { get; private set; }
        public uint BeforeRevision { get; }
        public bool BeforeDirty { get; }
        public bool HasBeforeState { get; }
        public NativeBeforeImageLineage BeforeImageLineage { get; private set; }
        public ulong BeforeImageTransactionId { get; private set; }
        public ulong TransactionId { get; }
        public uint Revision { get; }
        public bool RevisionFinalized { get; }
        public NativeAcceptedPublicationState Publication { get; }
    
        /// <summary>
        /// Reference wrapper around the evidence value, so its absence can be expressed as null and
        /// dropped by ClearImage.
        /// </summary>
        private sealed class DurableValueCopy
        {
            internal readonly VoxelMutationRecoveryEvidence Value;
            internal DurableValueCopy(VoxelMutationRecoveryEvidence value)
            {
                Value = value;
            }
        }
}

    /// <summary>
    /// Authority revision captured for one coordinate at snapshot time; the two-argument form
    /// records it as not dirty.
    /// </summary>
    internal readonly struct NativeCapturedAuthorityRevision
    {
        public NativeCapturedAuthorityRevision(ChunkCoord coordinate, uint revision) : this(coordinate, revision, false) { }
        public NativeCapturedAuthorityRevision(ChunkCoord coordinate, uint revision, bool dirty)
        {
            Coordinate = coordinate;
            Revision = revision;
            Dirty = dirty;
        }

        public ChunkCoord Coordinate { get; }
        public uint Revision { get; }
        public bool Dirty { get; }
    }

    /// <summary>
    /// Owns cloned rows, captured authority revisions, history and every storage lease taken for
    /// them; accessors throw once disposed.
    /// </summary>
    internal sealed class NativeAcceptedState : IDisposable
    {
        private bool _disposed;
        private NativeAcceptedChunkState[] _chunks;
        private NativeAcceptedChunkState[] _quarantined;
        private IReadOnlyList<NativeAcceptedChunkState> _chunkView;
        private IReadOnlyList<NativeAcceptedChunkState> _quarantineView;
        /// <summary>
        /// One entry per distinct coordinate, in ascending ChunkCoord order from the sorted
        /// dictionary.
        /// </summary>
        private NativeCapturedAuthorityRevision[] _authority;
        private IReadOnlyList<NativeCapturedAuthorityRevision> _authorityView;
        /// <summary>
        /// Leases on the storage budget for accepted images, quarantined images and quarantined
        /// before images respectively; null when no budget was given.
        /// </summary>
        private NativeImageStorageLease _acceptedStorage;
        private NativeImageStorageLease _quarantineStorage;
        private NativeImageStorageLease _quarantineBeforeStorage;
        private IDisposable _baselineStorage;
        /// <summary>
        /// Metadata reservation either admitted by the caller or reserved by the constructor;
        /// Dispose releases it in both cases.
        /// </summary>
        private IDisposable _metadataStorage;
        private NativeResolutionHistoryStorage _historyStorage;

        /// <summary>
        /// Fixed size model; each count must lie in 0..256. With 8-byte pointers the fixed part is
        /// 2560 + 256 + 128 = 2944 and each row adds 768 + 128 + 64 + 1024 = 1984, so one accepted
        /// and one quarantined row give 6912 bytes.
        /// </summary>
        internal static long MetadataModelBytes(int acceptedCount, int quarantineCount)
        {
            if (acceptedCount < 0 || acceptedCount > 256 ||
                quarantineCount < 0 || quarantineCount > 256)
                throw new ArgumentOutOfRangeException(nameof(acceptedCount), "Bounded snapshot inventories required.");
            return checked(
                2560L + 32L * IntPtr.Size + 128L +
                (acceptedCount + quarantineCount) *
                (768L +
                 16L * IntPtr.Size + 64L + 1024L));
        }
        internal static IDisposable ReserveMetadata(NativeStorageBudget budget, int acceptedCount, int quarantineCount)
        {
            // The size is computed before the null-budget check, so out-of-range counts throw even
            // when no budget is tracked.
            long bytes = MetadataModelBytes(acceptedCount, quarantineCount);
            if (budget == null) return null;
            if (!budget.TryReserve(bytes, out IDisposable reservation))
                throw new InvalidOperationException(
                    "Recovery snapshot metadata capacity exhausted before capture.");
            return reservation;
        }
        /// <summary>
        /// No quarantined rows, no baseline, no budget and no authority store.
        /// </summary>
        public NativeAcceptedState(
            NativeSessionIdentity identity,
            NativeAcceptedChunkState[] chunks,
            bool requiresReconciliation)
            : this(identity, chunks, Array.Empty<NativeAcceptedChunkState>(), requiresReconciliation, null)
        {
        }

        /// <summary>
        /// The budget comes from the recovery baseline when one is given; no journal owner, journal
        /// version 0 and no authority store.
        /// </summary>
        public NativeAcceptedState(
            NativeSessionIdentity identity,
            NativeAcceptedChunkState[] chunks,
            IReadOnlyList<NativeAcceptedChunkState> quarantinedChunks,
            bool requiresReconciliation,
            NativeRecoveryBaseline recoveryBaseline = null)
            : this(identity, chunks, quarantinedChunks, requiresReconciliation,
                recoveryBaseline, recoveryBaseline?.StorageBudget, null, 0UL, null)
        {
        }

        /// <summary>
        /// Passes no admitted metadata, so the internal constructor reserves the metadata itself.
        /// </summary>
        public NativeAcceptedState(
            NativeSessionIdentity identity,
            NativeAcceptedChunkState[] chunks,
            IReadOnlyList<NativeAcceptedChunkState> quarantinedChunks,
            bool requiresReconciliation,
            NativeRecoveryBaseline recoveryBaseline,
            NativeStorageBudget storageBudget,
            object journalOwner,
            ulong journalVersion,
            ChunkRevisionStore authority = null)
            : this(identity, chunks, quarantinedChunks, requiresReconciliation,
                recoveryBaseline, storageBudget, journalOwner, journalVersion,
                authority, null)
        {
        }

        /// <summary>
        /// Thread that built the snapshot; Dispose refuses to run on any other.
        /// </summary>
        private readonly int _ownerThread =
            System.Threading.Thread.CurrentThread.ManagedThreadId;
        private NativeResolutionHistoryRow[] _history = Array.Empty<NativeResolutionHistoryRow>();
        private IReadOnlyList<NativeResolutionHistoryRow> _historyView = Array.Empty<NativeResolutionHistoryRow>();

        internal NativeAcceptedState(
            NativeSessionIdentity identity,
            NativeAcceptedChunkState[] chunks,
            IReadOnlyList<NativeAcceptedChunkState> quarantinedChunks,
            bool requiresReconciliation,
            NativeRecoveryBaseline recoveryBaseline,
            NativeStorageBudget storageBudget,
            object journalOwner,
            ulong journalVersion,
            ChunkRevisionStore authority,
            IDisposable admittedMetadata,
            IReadOnlyList<NativeResolutionHistoryRow> history = null)
        {
            // Reserved before the try block, so a failing reservation leaves nothing to unwind;
            // the model counts rows carrying an imported lineage.
            _metadataStorage = admittedMetadata ?? ReserveExtendedMetadata(
                storageBudget, chunks.Length, quarantinedChunks.Count,
                history?.Count ?? 0, ImportedCount(chunks) +
                ImportedCount(quarantinedChunks));
            try {
            Identity = identity;
            StorageBudget = storageBudget;
            JournalOwner = journalOwner;
            JournalVersion = journalVersion;
            HasAuthorityState = authority != null;
            RecoveryBaseline = recoveryBaseline;
            // Rows are cloned so ClearImage on this snapshot never touches the caller's rows;
            // clones share the image objects but get no correlation, carrying evidence through the
            // imported lineage or a value copy.
            _chunks = Clone(chunks);
            _quarantined = Clone(quarantinedChunks);
            // The first row seen for a coordinate wins, accepted rows before quarantined ones; its
            // revision comes from the authority store when present, else from the row.
            var revisions = new SortedDictionary<ChunkCoord, uint>();
            foreach (NativeAcceptedChunkState row in _chunks)
                if (!revisions.ContainsKey(row.Image.Coordinate))
                    revisions.Add(row.Image.Coordinate, authority?.GetRevision(row.Image.Coordinate) ?? row.Revision);
            foreach (NativeAcceptedChunkState row in _quarantined)
                if (!revisions.ContainsKey(row.Image.Coordinate))
                    revisions.Add(row.Image.Coordinate, authority?.GetRevision(row.Image.Coordinate) ?? row.Revision);
            // Dirty flags come only from the authority store and are false without one.
            _authority = revisions
                .Select(pair => new NativeCapturedAuthorityRevision(
                    pair.Key, pair.Value, authority?.IsDirty(pair.Key) ?? false))
                .ToArray();
            _authorityView = new System.Collections.ObjectModel.ReadOnlyCollection<NativeCapturedAuthorityRevision>(_authority);
            // Set when the caller asked, when any row is quarantined, or when an accepted row is
            // unfinalized, not Visible, or differs from its captured revision. Example: row
            // revision 5 with authority revision 6 gives true; a later duplicate row is compared
            // against the first row's captured value.
            RequiresReconciliation =
                requiresReconciliation ||
                _quarantined.Length != 0 ||
                _chunks.Any(row => !row.RevisionFinalized ||
                    row.Publication != NativeAcceptedPublicationState.Visible ||
                    revisions[row.Image.Coordinate] != row.Revision);
            _chunkView = new System.Collections.ObjectModel.ReadOnlyCollection<NativeAcceptedChunkState>(_chunks);
            _quarantineView = new System.Collections.ObjectModel.ReadOnlyCollection<NativeAcceptedChunkState>(_quarantined);
            // Runs after StorageBudget is set, because history storage is acquired against it.
            InitializeHistory(history);
            // Without a budget no image leases are taken and HasStorageOwnership stays false.
            if (storageBudget != null) {
                _acceptedStorage = NativeImageStorageLease.Retain(
                    _chunks.Select(row => row.Image).ToArray(), storageBudget);
                _quarantineStorage = NativeImageStorageLease.Retain(
                    _quarantined.Select(row => row.Image).ToArray(), storageBudget);
                // Before images are leased only for quarantined rows, and only when at least one
                // has one.
                if (_quarantined.Any(row => row.BeforeImage != null))
                    _quarantineBeforeStorage = NativeImageStorageLease.Retain(
                        _quarantined.Where(row => row.BeforeImage != null)
                            .Select(row => row.BeforeImage).ToArray(), storageBudget);
            }
            _baselineStorage = recoveryBaseline?.RetainStorage();
            } catch {
                // Construction failure clears the graph and releases leases in Dispose order; the
                // metadata reservation is released only if this constructor made it, then the
                // exception is rethrown.
                ClearGraph();
                try { _acceptedStorage?.Dispose();
                    _quarantineStorage?.Dispose();
                    _quarantineBeforeStorage?.Dispose();
                    _baselineStorage?.Dispose();
                    _historyStorage?.Dispose(); _historyStorage = null; }
                finally { if (admittedMetadata == null) _metadataStorage?.Dispose(); _metadataStorage = null; }
                throw;
            }
        }

        /// <summary>
        /// Copies every field through the full constructor, which re-checks that imported evidence
        /// matches its lineage.
        /// </summary>
        private static NativeAcceptedChunkState[] Clone(IReadOnlyList<NativeAcceptedChunkState> source)
        {
            var rows = new NativeAcceptedChunkState[source.Count];
            for (int i = 0; i < rows.Length; i++) {
                NativeAcceptedChunkState row = source[i];
                rows[i] = new NativeAcceptedChunkState(row.Image, row.TransactionId,
                    row.Revision, row.RevisionFinalized, row.Publication,
                    row.BeforeRevision, row.BeforeDirty, row.HasBeforeState,
                    row.BeforeImage, row.BeforeImageLineage,
                    row.BeforeImageTransactionId,
                    row.DurableEvidence, row.ImportedLineage);
            }
            return rows;
        }

        internal NativeStorageBudget StorageBudget { get; private set; }
        internal object JournalOwner { get; private set; }
        internal ulong JournalVersion { get; }
        /// <summary>
        /// True only while live and holding a budget.
        /// </summary>
        internal bool HasStorageOwnership => !_disposed && StorageBudget != null;
        internal bool HasAuthorityState { get; }
        public NativeSessionIdentity Identity { get; }
        public IReadOnlyList<NativeAcceptedChunkState> Chunks { get {
            RequireLive();
            return _chunkView; } }
        public IReadOnlyList<NativeAcceptedChunkState> QuarantinedChunks { get {
            RequireLive();
            return _quarantineView; } }
        public IReadOnlyList<NativeCapturedAuthorityRevision> AuthorityRevisions { get {
                RequireLive();
                return _authorityView; } }
        /// <summary>
        /// Linear search over captured coordinates; throws when the coordinate was never captured.
        /// </summary>
        internal uint CapturedRevision(ChunkCoord coordinate)
        {
            for (int i = 0; i < _authority.Length; i++)
                if (_authority[i].Coordinate == coordinate) return _authority[i].Revision;
            throw new InvalidOperationException("Snapshot has no captured authority revision for its image.");
        }
        public bool RequiresReconciliation { get; }
        public NativeRecoveryBaseline RecoveryBaseline { get; private set; }
        private void RequireLive()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(NativeAcceptedState));
        }
        /// <summary>
        /// The thread check comes before the disposed check, so even a repeated Dispose from
        /// another thread throws; on the owner thread it is idempotent.
        /// </summary>
        public void Dispose()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException(
                    "Recovery snapshot belongs to its root authority thread.");
            if (_disposed)
                return;

            // Marked disposed before release, so accessors reject calls while and after leases are
            // freed.
            _disposed = true;
            ClearGraph();
            _acceptedStorage?.Dispose();
            _acceptedStorage = null;
            _quarantineStorage?.Dispose();
            _quarantineStorage = null;
            _quarantineBeforeStorage?.Dispose();
            _quarantineBeforeStorage = null;
            _baselineStorage?.Dispose();
            _baselineStorage = null;
            _historyStorage?.Dispose(); _historyStorage = null;
            _metadataStorage?.Dispose();
            _metadataStorage = null;
        }
        /// <summary>
        /// Clears history images, releases each row's images and correlation reference, then drops
        /// arrays, views and references to the baseline, journal owner and budget.
        /// </summary>
        private void ClearGraph()
        {
            ClearHistoryGraph();
            if (_chunks != null) { for (int i = 0; i < _chunks.Length; i++) _chunks[i]?.ClearImage(); Array.Clear(_chunks, 0, _chunks.Length); }
            if (_quarantined != null) { for (int i = 0; i < _quarantined.Length; i++) _quarantined[i]?.ClearImage(); Array.Clear(_quarantined, 0, _quarantined.Length); }
            if (_authority != null) Array.Clear(_authority, 0, _authority.Length);
            _chunks = null; _quarantined = null; _authority = null;
            _chunkView = null; _quarantineView = null; _authorityView = null;
            RecoveryBaseline = null; JournalOwner = null; StorageBudget = null;
        }
        public IReadOnlyList<NativeResolutionHistoryRow> ResolutionHistory {
            get {
                RequireLive();
                return _historyView; } }
        /// <summary>
        /// Adds 1280 bytes per imported row and 8192 per history row to the base model; imported
        /// may not exceed accepted plus quarantined. Example: 2 imported and 3 history rows add
        /// 2560 + 24576 = 27136 bytes.
        /// </summary>
        internal static long ExtendedMetadataModelBytes(int accepted, int quarantine, int history, int imported)
        {
            if (history < 0 || imported < 0 || imported > accepted + quarantine)
                throw new ArgumentOutOfRangeException();
            return checked(MetadataModelBytes(accepted, quarantine) +
                imported * 2L * 640L +
                history * 8192L);
        }
        /// <summary>
        /// Same order as ReserveMetadata: size and range checks first, then a null budget yields no
        /// reservation, and a refused reservation throws.
        /// </summary>
        internal static IDisposable ReserveExtendedMetadata(NativeStorageBudget budget, int accepted, int quarantine, int history, int imported)
        {
            long bytes = ExtendedMetadataModelBytes(accepted, quarantine, history, imported);
            if (budget == null) return null;
            if (!budget.TryReserve(bytes, out IDisposable reservation))
                throw new InvalidOperationException(
                    "Extended snapshot graph capacity is unavailable before capture.");
            return reservation;
        }
        private static int ImportedCount(IReadOnlyList<NativeAcceptedChunkState> rows)
        {
            int imported = 0;
            for (int i = 0; i < rows.Count; i++) if (rows[i].ImportedLineage != null) imported++;
            return imported;
        }
        /// <summary>
        /// Null or empty history keeps the shared empty arrays and acquires no history storage;
        /// otherwise each row is copied and storage acquired for the copies.
        /// </summary>
        private void InitializeHistory(IReadOnlyList<NativeResolutionHistoryRow> rows)
        {
            if (rows == null || rows.Count == 0) return;
            _history = new NativeResolutionHistoryRow[rows.Count];
            for (int i = 0; i < rows.Count; i++) _history[i] = rows[i].Copy();
            _historyView = new System.Collections.ObjectModel.ReadOnlyCollection<
                NativeResolutionHistoryRow>(_history);
            _historyStorage = new NativeResolutionHistoryStorage(_history.Length);
            _historyStorage.Acquire(_history, StorageBudget);
        }
        private void ClearHistoryGraph()
        {
            // Each row's images are cleared before the slot is dropped.
            for (int i = 0; i < _history.Length; i++) { _history[i]?.ClearImages(); _history[i] = null; }
            _history = Array.Empty<NativeResolutionHistoryRow>();
            _historyView = Array.Empty<NativeResolutionHistoryRow>();
        }
}

    /// <summary>
    /// Caller-side scope binding one journal intent and its reservation to the current thread for
    /// the scope's lifetime.
    /// </summary>
    internal sealed class NativeAuthorityJournalScope : IDisposable
    {
        /// <summary>
        /// Per-thread slot: each thread has at most one open scope, and Begin rejects a second one.
        /// </summary>
        [System.ThreadStatic]
        private static NativeAuthorityJournalScope _current;
        private readonly NativeAcceptanceJournal _journal;
        /// <summary>
        /// Captured at creation; RequireReservation and RequireIntent demand it still be current.
        /// </summary>
        private readonly NativeRootExecutionStamp _stamp;
        private bool _disposed;

        private NativeAuthorityJournalScope(NativeAcceptanceJournal journal,
            NativeJournalIntent intent)
        {
            _journal = journal;
            Intent = intent;
            _stamp = NativeRootExecutionStamp.Capture();
        }
        public NativeJournalIntent Intent { get; }
        public NativeJournalReservation Reservation { get; private set; }
        public static NativeAuthorityJournalScope Begin(
            INativeAcceptanceJournal journal, NativeJournalIntent intent)
        {
            // Only the concrete journal type is accepted; its owner check runs before the overlap
            // check.
            if (!(journal is NativeAcceptanceJournal exact))
                throw new ArgumentException(
                    "The scope requires its exact root journal and revision store.",
                    nameof(journal));
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            exact.RequireOwner();
            if (_current != null)
                throw new InvalidOperationException(
                    "Authority journal scopes cannot overlap.");
            var scope = new NativeAuthorityJournalScope(exact, intent);
            // Registered before Reserve, so RequireIntent can already find this scope during the
            // reservation; if Reserve throws the slot is cleared and the exception propagates.
            _current = scope;
            try { scope.Reservation = exact.Reserve(intent); return scope; }
            catch { _current = null; throw; }
        }
        public static NativeJournalReservation RequireReservation(
            INativeAcceptanceJournal journal)
        {
            // Succeeds only with an open scope on this thread for the same journal instance.
            if (_current == null || !ReferenceEquals(_current._journal, journal) ||
                _current._disposed)
                throw new InvalidOperationException(
                    "A matching caller-side authority journal scope is required.");
            _current._stamp.RequireCurrent();
            return _current.Reservation;
        }
        internal static NativeRootExecutionStamp RequireIntent(
            NativeAcceptanceJournal journal, NativeJournalIntent intent)
        {
            // Stricter than RequireReservation: the intent must be the same object, and the
            // captured stamp is returned.
            if (_current == null || !ReferenceEquals(_current._journal, journal) ||
                !ReferenceEquals(_current.Intent, intent) || _current._disposed)
                throw new InvalidOperationException(
                    "Journal reservation requires its authority caller scope.");
            _current._stamp.RequireCurrent();
            return _current._stamp;
        }
        public void Dispose()
        {
            // Thread check before the disposed check, owner check after it, so repeat calls on the
            // right thread return without needing ownership.
            _journal.RequireThread();
            if (_disposed) return;
            _journal.RequireOwner();
            try {
                // Only an accepted reservation finalizes; each target gets the journal's current
                // revision for its coordinate.
                if (Reservation.IsAccepted)
                    for (int i = 0; i < Intent.Targets.Count; i++) {
                        NativeRevisionIntent target = Intent.Targets[i];
                        Reservation.FinalizeRevision(target.Coordinate,
                            _journal.GetRevision(target.Coordinate));
                    }
                Reservation.Dispose();
            } finally { _disposed = true;
                if (ReferenceEquals(_current, this)) _current = null; }
        }
    }
}
