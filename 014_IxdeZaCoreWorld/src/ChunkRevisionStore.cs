/*
 * Tracks a revision number and a dirty flag for each chunk, in one of two modes chosen by the
 * constructor. The parameterless store grows freely and gates writes through exclusive mutation
 * tokens; an optional recovery restore stages replacement maps and then swaps them in, commits, or
 * rolls them back. A funded store reserves a fixed byte quote from a proof issuer, must be
 * initialized once, and then accepts direct writes, a single prepared publication, or a sorted
 * borrowed dirty snapshot. Funded operations and recovery steps check that they run on the thread
 * that constructed the store, and flags for publication, capture and busy states block conflicting
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>Non-thread-safe revision/dirty tracker. Revisions never fall back or wrap.</summary>
public sealed partial class ChunkRevisionStore : IDisposable, IVoxelAuthorityProofBudgetBinding
{
    /// <summary>Control bytes reserved from the issuer before any directory storage.</summary>
    public const long ControlBytes = 2048L;

    /// <summary>Largest directory capacity a funded store accepts.</summary>
    public const int MaximumSupportedChunks = 1 << 20;

    /// <summary>
    /// Issuer that funded this store. Null marks the unfunded mode, which is what IsFundedDirectory
    /// tests.
    /// </summary>
    readonly IVoxelAuthorityProofBudget? _directoryBudget;
    /// <summary>
    /// Reservation for ControlBytes taken in ReserveDirectory. Dispose releases it only on the
    /// first funded disposal, using _recoveryDiscarded as the guard.
    /// </summary>
    readonly IDisposable? _directoryControl;
    /// <summary>
    /// Reservation for the rest of the quote, taken by Initialize and released by Dispose.
    /// </summary>
    IDisposable? _directoryStorage;
    /// <summary>
    /// Upper bound on the entries in each map and the length of the dirty row buffer.
    /// QuoteDirectoryOwnedBytes checks it against MaximumSupportedChunks.
    /// </summary>
    readonly int _maximumChunks;
    /// <summary>
    /// _directoryStarted makes Initialize a single attempt even if it throws. _directoryReady gates
    /// RequireLive. _directoryBusy marks an Initialize or Dispose in progress so that any re-entry
    /// is rejected.
    /// </summary>
    bool _directoryStarted;
    bool _directoryReady;
    bool _directoryBusy;
    /// <summary>
    /// Single-slot publication state. While active, direct writes are refused; published prevents a
    /// second Publish; and the sequence number makes older PublicationScope values stale.
    /// </summary>
    bool _publicationActive;
    bool _publicationPublished;
    long _publicationSequence;
    /// <summary>
    /// Pending write and its preimage, captured by TryBeginPublication. PublishDirectory refuses to
    /// write if the chunk's current row no longer matches the preimage.
    /// </summary>
    ChunkCoord _pendingChunk;
    uint _pendingRevision;
    uint _beforeRevision;
    bool _pendingDirty;
    bool _beforeHadRevision;
    bool _beforeDirty;
    /// <summary>
    /// Buffer of maximumChunks rows reused by each dirty capture. Only the first _dirtyCaptureCount
    /// entries are valid, and the sequence number makes older snapshots stale.
    /// </summary>
    DirtyRow[]? _dirtyRows;
    long _dirtyCaptureSequence;
    int _dirtyCaptureCount;
    bool _dirtyCaptureActive;
    /// <summary>
    /// Reentrancy guard for ReleaseRecoveryStorage.
    /// </summary>
    bool _recoveryStorageReleasing;
    /// <summary>
    /// Managed thread id of the constructing thread, compared by RequireRecoveryThread.
    /// </summary>
    readonly int _recoveryThread;
    /// <summary>
    /// The staged restore, if any. While it is non-null, token reservations are refused,
    /// EnterMutation returns a default scope, and HasRecordedHistory throws.
    /// </summary>
    RecoveryRestore? _recoveryRestore;
    /// <summary>
    /// Metadata reservation published by a completed or retained restore. It is held until a later
    /// restore replaces it or the store is discarded.
    /// </summary>
    IDisposable? _recoveryStorage;
    /// <summary>
    /// _recoveryClosed fences the store once a restore commits or the store is discarded.
    /// _recoveryDiscarded marks the terminal state, which RequireLive reports as disposed.
    /// </summary>
    bool _recoveryClosed;
    bool _recoveryDiscarded;
    /// <summary>
    /// Map from chunk to revision. The writes in this class never store zero, so an absent key
    /// means revision zero. Restore apply and rollback reassign both maps whole, and disposal or
    /// discard sets them to null.
    /// </summary>
    Dictionary<ChunkCoord, uint> _revisions;
    HashSet<ChunkCoord> _dirty;
    /// <summary>
    /// Source of the exclusive tokens for unfunded writes. Restores and template leases hold tokens
    /// issued by it.
    /// </summary>
    readonly StoreMutationReservation _mutations;

    /// <summary>
    /// Disposes the recovery metadata reservation and clears the field. The flag makes a nested
    /// call from inside that Dispose throw instead of disposing twice, and the finally resets the
    /// flag even if Dispose throws.
    /// </summary>
    void ReleaseRecoveryStorage()
    {
        if (_recoveryStorageReleasing)
            throw new InvalidOperationException("Revision storage cleanup is reentrant.");
        _recoveryStorageReleasing = true;
        try
        {
            _recoveryStorage?.Dispose();
            _recoveryStorage = null;
        }
        finally
        {
            _recoveryStorageReleasing = false;
        }
    }

    /// <summary>
    /// Funded constructor, reached through ReserveDirectory. The maps stay null until Initialize
    /// allocates them, and until then RequireLive rejects calls because _directoryReady is false.
    /// </summary>
    ChunkRevisionStore(
        IVoxelAuthorityProofBudget budget,
        IDisposable control,
        int maximumChunks)
    {
        _directoryBudget = budget;
        _directoryControl = control;
        _maximumChunks = maximumChunks;
        _revisions = default!;
        _dirty = default!;
        _mutations = new StoreMutationReservation();
        _recoveryThread = Environment.CurrentManagedThreadId;
    }

    /// <summary>Whether this store owns funded drift-free directory maps.</summary>
    public bool IsFundedDirectory => _directoryBudget is not null;

    /// <summary>Payload plus array header, rounded up to eight bytes.</summary>
    static long DirectoryArrayBytes(long payload) =>
        checked(40L + payload + 7L) & ~7L;

    /// <summary>Owned metadata quote for both coordinate maps, the dirty rows and the control bytes.</summary>
    public static long QuoteDirectoryOwnedBytes(int maximumChunks)
    {
        // Rejects capacities outside 1 to MaximumSupportedChunks before any arithmetic, which is
        // why ReserveDirectory can call this purely as an argument check.
        if (maximumChunks is < 1 or > MaximumSupportedChunks)
            throw new ArgumentOutOfRangeException(nameof(maximumChunks));
        // Each map is quoted as two arrays of 2n+3 slots, at 4 and 32 bytes per slot, plus 16
        // bytes per dirty row. Each array adds a 40-byte header and rounds up to eight. For
        // maximumChunks 1: five slots give 40+20+7, rounded down to 64, and 40+160+7, rounded down
        // to 200, for 264; both maps make 528. The row array gives 40+16+7, rounded down to 56.
        // With the 2048 control bytes the quote is 2632.
        var tableSlots = 2L * maximumChunks + 3L;
        return checked(
            ControlBytes
            + 2L * (DirectoryArrayBytes(4L * tableSlots) + DirectoryArrayBytes(32L * tableSlots))
            + DirectoryArrayBytes(16L * maximumChunks));
    }

    /// <summary>Reserve control bytes from the issuer and create a funded store awaiting initialization.</summary>
    public static ChunkRevisionStore ReserveDirectory(IVoxelAuthorityProofBudget originalIssuer, int maximumChunks)
    {
        if (originalIssuer is null) throw new ArgumentNullException(nameof(originalIssuer));
        // The result is discarded. The call only validates maximumChunks, so an invalid capacity
        // throws before any control bytes are reserved.
        QuoteDirectoryOwnedBytes(maximumChunks);
        // A null reservation means the issuer declined, and no store is created.
        var control = originalIssuer.ReserveAuthorityProof(ControlBytes)
                      ?? throw new InvalidOperationException("Revision directory requires control payment.");
        return new ChunkRevisionStore(originalIssuer, control, maximumChunks);
    }

    /// <summary>Allocate and count every owned directory array exactly once before publication.</summary>
    public void Initialize()
    {
        RequireRecoveryThread();
        // Only a funded store that has never started initializing and is not disposed may proceed.
        // Because _directoryStarted is set before the storage reservation, a failed attempt cannot
        // be retried.
        if (!IsFundedDirectory || _directoryStarted || _recoveryDiscarded || _directoryBusy)
            throw new InvalidOperationException("Revision directory initialization lifetime.");
        _directoryStarted = _directoryBusy = true;
        try
        {
            // The control bytes were already paid in ReserveDirectory, so only the remainder of
            // the quote is reserved here.
            _directoryStorage = _directoryBudget!.ReserveAuthorityProof(
                                  QuoteDirectoryOwnedBytes(_maximumChunks) - ControlBytes)
                              ?? throw new InvalidOperationException("Revision directory requires storage payment.");
            _revisions = new Dictionary<ChunkCoord, uint>();
            _dirty = new HashSet<ChunkCoord>();
            // Preallocating to the maximum means that inserts passing HasDirectoryCapacity do not
            // grow these collections later.
            _revisions.EnsureCapacity(_maximumChunks);
            _dirty.EnsureCapacity(_maximumChunks);
            _dirtyRows = new DirtyRow[_maximumChunks];
            // Set last, so any throw above leaves RequireLive rejecting the store.
            _directoryReady = true;
        }
        finally
        {
            // Cleared even on failure, so that Dispose can still run and release the reservations.
            _directoryBusy = false;
        }
    }

    /// <summary>Return whether this exact original shared issuer funded the maps.</summary>
    public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) =>
        _directoryControl is not null && ReferenceEquals(_directoryBudget, budget);

    /// <summary>
    /// Unfunded stores skip the check entirely. A funded store must be live and accepts only an
    /// InMemoryVoxelBackend bound to the same issuer instance.
    /// </summary>
    internal void RequireDirectoryBackend(IVoxelBackend backend)
    {
        if (!IsFundedDirectory) return;
        RequireLive();
        if (backend is not InMemoryVoxelBackend memory
            || !memory.IsBoundToProofBudget(_directoryBudget!))
            throw new InvalidOperationException(
                "Funded revisions require the sealed backend and original shared issuer.");
    }

    /// <summary>
    /// A write needs a new revision slot only when it stores a nonzero revision for an absent
    /// chunk. It needs a new dirty slot only when it marks an absent chunk dirty. Removals and
    /// overwrites always fit. For example, at capacity 2 with chunks A and B present, writing C
    /// with revision 0 and dirty false fits, but writing C with revision 1 does not.
    /// </summary>
    bool HasDirectoryCapacity(ChunkCoord chunk, uint revision, bool dirty) =>
        (revision == 0U || _revisions.ContainsKey(chunk) || _revisions.Count < _maximumChunks)
        && (!dirty || _dirty.Contains(chunk) || _dirty.Count < _maximumChunks);

    void RequireDirectoryWrite()
    {
        RequireLive();
        if (_publicationActive)
            throw new InvalidOperationException("Revision publication owns these maps.");
    }

    /// <summary>
    /// Zero removes the row instead of storing it, which keeps "absent" and "revision zero"
    /// equivalent. There is no capacity check here, so callers check first.
    /// </summary>
    void WriteDirectoryValue(ChunkCoord chunk, uint revision, bool dirty)
    {
        if (revision == 0) _revisions.Remove(chunk);
        else _revisions[chunk] = revision;
        if (dirty)
        {
            _dirty.Add(chunk);
        }
        else
        {
            _dirty.Remove(chunk);
        }
    }

    void RestoreDirectoryValue(ChunkCoord chunk, uint revision, bool dirty)
    {
        // Checked before either map is written, so a rejected write leaves both maps untouched.
        if (!HasDirectoryCapacity(chunk, revision, dirty))
            throw new InvalidOperationException("Revision directory capacity exhausted before mutation.");
        WriteDirectoryValue(chunk, revision, dirty);
    }

    /// <summary>
    /// Admits one pending write at a time on a funded store. It returns Unavailable when the store
    /// is unfunded, another publication is open, or a mutation token is held. It returns
    /// CapacityExceeded if the write could not fit. Only Admitted sets the out scope.
    /// </summary>
    internal PublicationAdmission TryBeginPublication(
        InMemoryVoxelBackend backend,
        ChunkCoord chunk,
        uint revision,
        bool dirty,
        out PublicationScope scope)
    {
        scope = default;
        // Throws, rather than returning Unavailable, when the backend is wrong or the funded store
        // is not live.
        RequireDirectoryBackend(backend);
        if (!IsFundedDirectory || _publicationActive || _mutations.HasHeldMutationOwnership)
            return PublicationAdmission.Unavailable;
        if (!HasDirectoryCapacity(chunk, revision, dirty))
            return PublicationAdmission.CapacityExceeded;
        // Computed with checked arithmetic before any field changes, so an overflow leaves the
        // store unchanged.
        var sequence = checked(_publicationSequence + 1L);
        // The preimage records whether the chunk had a row, its revision, and its dirty state, for
        // comparison at publish time.
        _beforeHadRevision = _revisions.TryGetValue(chunk, out _beforeRevision);
        _beforeDirty = _dirty.Contains(chunk);
        _pendingChunk = chunk;
        _pendingRevision = revision;
        _pendingDirty = dirty;
        _publicationSequence = sequence;
        _publicationPublished = false;
        _publicationActive = true;
        scope = new PublicationScope(this, sequence);
        return PublicationAdmission.Admitted;
    }

    /// <summary>
    /// Writes the staged row once for the current sequence. It throws if the scope is stale or has
    /// already published. The publication stays active after writing, until the scope is disposed.
    /// </summary>
    void PublishDirectory(long sequence)
    {
        RequireLive();
        if (!_publicationActive || sequence != _publicationSequence || _publicationPublished)
            throw new InvalidOperationException("Revision publication capability is stale.");
        // When the chunk had no row, TryGetValue yields zero and _beforeRevision is also zero. The
        // revision comparison then passes, and only the presence flag decides.
        if (_revisions.TryGetValue(_pendingChunk, out var beforeRevision) != _beforeHadRevision
            || beforeRevision != _beforeRevision
            || _dirty.Contains(_pendingChunk) != _beforeDirty)
            throw new InvalidOperationException("Revision publication preimage changed.");
        WriteDirectoryValue(_pendingChunk, _pendingRevision, _pendingDirty);
        _publicationPublished = true;
    }

    /// <summary>Discard recovery and release funded directory storage at a quiescent boundary.</summary>
    public void Dispose()
    {
        // Unfunded stores take the recovery discard path, which needs an exclusive mutation token.
        if (!IsFundedDirectory)
        {
            DiscardRecoveryState();
            return;
        }
        RequireRecoveryThread();
        // Refuses to tear down while an Initialize or Dispose is running, or while a publication,
        // a dirty capture or a token is outstanding, since each of those holds on to the maps or
        // rows.
        if (_directoryBusy || _publicationActive || _dirtyCaptureActive || _mutations.HasHeldMutationOwnership)
            throw new InvalidOperationException("Revision directory operation is active.");
        _directoryBusy = true;
        try
        {
            // Only the first disposal releases the control bytes. A repeated Dispose finds
            // _recoveryDiscarded already set and skips that step.
            var releaseControl = !_recoveryDiscarded;
            _recoveryDiscarded = true;
            _recoveryClosed = true;
            _directoryReady = false;
            _revisions = default!;
            _dirty = default!;
            _dirtyRows = null;
            // Storage is released inside a try, so the control reservation is still released in
            // the finally if that Dispose throws.
            try
            {
                _directoryStorage?.Dispose();
                _directoryStorage = null;
            }
            finally
            {
                if (releaseControl) _directoryControl?.Dispose();
            }
        }
        finally
        {
            _directoryBusy = false;
        }
    }

    /// <summary>Borrow an exact insertion-order-independent dirty iterator.</summary>
    public DirtyCaptureSnapshot BorrowDirtyCapture()
    {
        RequireLive();
        if (!IsFundedDirectory)
            throw new NotSupportedException("Dirty loans require a funded revision owner.");
        if (_dirtyCaptureActive || _publicationActive)
            throw new InvalidOperationException("Dirty capture or publication is already active.");
        // Computed with checked arithmetic before the active flag is set, so an overflow leaves no
        // capture open.
        var sequence = checked(_dirtyCaptureSequence + 1L);
        _dirtyCaptureSequence = sequence;
        _dirtyCaptureActive = true;
        _dirtyCaptureCount = 0;
        try
        {
            // Copies each dirty chunk, with its current revision (zero when absent), into the
            // preallocated buffer, so a capture allocates no rows.
            foreach (var chunk in _dirty)
            {
                // The dirty set is capacity-checked against the same maximum as the buffer length,
                // so this only guards against the set outgrowing the buffer.
                if (_dirtyCaptureCount == _dirtyRows!.Length)
                    throw new InvalidOperationException("Dirty directory capacity changed.");
                _revisions.TryGetValue(chunk, out var revision);
                _dirtyRows[_dirtyCaptureCount++] = new DirtyRow(chunk, revision);
            }
            // Sorts only the filled prefix, so the snapshot order depends on the rows and not on
            // the set's enumeration order.
            SortDirtyRows(_dirtyCaptureCount);
            return new DirtyCaptureSnapshot(this, sequence);
        }
        catch
        {
            // On any failure, the loan is released and the partially filled rows are cleared
            // before the exception propagates.
            ReleaseDirtyCapture(sequence);
            throw;
        }
    }

    /// <summary>
    /// In-place heap sort of the first count rows using SiftDirtyRows. The first loop builds the
    /// heap from the last parent down to the root. The second loop repeatedly swaps the root to the
    /// end and re-sifts the shrinking prefix. With count 0 or 1 neither loop runs.
    /// </summary>
    void SortDirtyRows(int count)
    {
        for (var i = count / 2 - 1; i >= 0; i--)
            SiftDirtyRows(i, count);
        for (var end = count - 1; end > 0; end--)
        {
            (_dirtyRows![end], _dirtyRows[0]) = (_dirtyRows[0], _dirtyRows[end]);
            SiftDirtyRows(0, end);
        }
    }

    /// <summary>
    /// Every snapshot accessor passes through here, so a disposed or superseded snapshot throws
    /// instead of reading rows that have been reused.
    /// </summary>
    void RequireDirtyCapture(long sequence)
    {
        RequireLive();
        if (!_dirtyCaptureActive || sequence != _dirtyCaptureSequence)
            throw new InvalidOperationException("Dirty capture capability is stale.");
    }

    /// <summary>
    /// Ignores a stale or already-released sequence, so disposing an old snapshot cannot end a
    /// newer capture. Clearing the used rows drops the copied values before the buffer is reused.
    /// </summary>
    void ReleaseDirtyCapture(long sequence)
    {
        RequireRecoveryThread();
        if (!_dirtyCaptureActive || sequence != _dirtyCaptureSequence)
            return;
        Array.Clear(_dirtyRows!, 0, _dirtyCaptureCount);
        _dirtyCaptureCount = 0;
        _dirtyCaptureActive = false;
    }

    /// <summary>
    /// A discarded store reports itself as disposed. A funded store also requires the original
    /// thread and a completed Initialize, with no Initialize or Dispose in progress. Unfunded
    /// stores check nothing more here.
    /// </summary>
    void RequireLive()
    {
        if (_recoveryDiscarded) throw new ObjectDisposedException(nameof(ChunkRevisionStore));
        if (IsFundedDirectory)
        {
            RequireRecoveryThread();
            if (!_directoryReady || _directoryBusy)
                throw new InvalidOperationException("Revision directory is unavailable.");
        }
    }

    void RequireRecoveryThread()
    {
        if (Environment.CurrentManagedThreadId != _recoveryThread)
            throw new InvalidOperationException("Revision recovery belongs to its original store thread.");
    }

    /// <summary>Whether committed recovery metadata may no longer be replaced or discarded.</summary>
    public bool IsRecoveryFenced
    {
        get
        {
            // Because RequireLive throws after a discard, this reports true only once a restore
            // has committed or been retained, or while a restore is staged.
            RequireLive();
            return _recoveryClosed || _recoveryRestore is not null;
        }
    }

    /// <summary>Exact entry, two owned target maps, and a distinct selected vector until finish/revert.</summary>
    internal static long RecoveryEntryModelBytes(
        int revisionCapacity,
        int dirtyCapacity,
        int revisionCount,
        int dirtyCount,
        int selectedCount) =>
        checked(
            4096L +
            revisionCapacity * 64L +
            dirtyCapacity * 64L +
            revisionCount * 48L +
            dirtyCount * 32L +
            selectedCount * 32L);

    /// <summary>Exact fresh target storage including every live capacity doubling.</summary>
    internal static long RecoveryDestinationModelBytes(
        int revisionCount, int dirtyCount, int selectedCount) =>
        checked(4096L + (((long)revisionCount + dirtyCount + (2L * selectedCount) + 2L) * 448L));

    /// <summary>Validate and stage a sorted, duplicate-free recovery vector under locked model bytes.</summary>
    public RecoveryRestore PrepareRecoveryRestore(
        IDisposable reservation,
        IReadOnlyList<ChunkRevisionRecoveryValue> selected,
        IVoxelAuthorityProofBudget budget)
    {
        // Recovery replaces the maps wholesale, which the funded mode does not allow.
        if (IsFundedDirectory)
            throw new NotSupportedException("Funded revision maps cannot be replaced by legacy recovery.");
        RequireRecoveryThread();
        RequireLive();
        // The caller must present the token the store currently holds, and no other restore may be
        // staged.
        if (_recoveryRestore is not null || !_mutations.OwnsReservation(reservation))
            throw new InvalidOperationException("Revision recovery requires its exact held token and idle plan slot.");
        // The vector must hold between 1 and 256 rows.
        if (selected is null || selected.Count <= 0 || selected.Count > 256 || budget is null)
            throw new ArgumentException("A bounded nonempty revision vector and proof budget are required.");
        var selectedCount = selected.Count;
        // EnsureCapacity(0) returns the current capacity without growing, so the quote covers the
        // maps as they are allocated. For capacities 3 and 3, two revisions, one dirty chunk and
        // one selected row: 4096 + 192 + 192 + 96 + 32 + 32 = 4640 bytes.
        var entryBytes = RecoveryEntryModelBytes(
            _revisions.EnsureCapacity(0), _dirty.EnsureCapacity(0), _revisions.Count, _dirty.Count, selectedCount);
        IDisposable? entryMetadata = budget.ReserveAuthorityProof(entryBytes)
                                     ?? throw new InvalidOperationException("Revision entry graph requires owned metadata.");
        IDisposable? destinationMetadata = null;
        try
        {
            // For the same counts, the destination quote is (2 + 1 + 2·1 + 2) · 448 + 4096 = 7232
            // bytes.
            destinationMetadata = budget.ReserveAuthorityProof(
                RecoveryDestinationModelBytes(_revisions.Count, _dirty.Count, selectedCount))
                ?? throw new InvalidOperationException("Revision destination maps require owned metadata.");
            // Copies the caller's list, so later changes to that list cannot affect the staged
            // plan.
            var values = new ChunkRevisionRecoveryValue[selectedCount];
            for (var index = 0; index < selectedCount; index++)
            {
                values[index] = selected[index];
                // Requires strictly ascending coordinates by CompareTo, which also rules out
                // duplicates: equal neighbours compare to zero and throw.
                if (index > 0 && values[index - 1].Coordinate.CompareTo(values[index].Coordinate) >= 0)
                    throw new ArgumentException("Recovery revision coordinates must be sorted and unique.");
            }
            // The targets start as copies of the current maps and then receive each selected row.
            // Revision zero erases a row and dirty false clears the flag, the same rules as
            // RestoreRevision.
            var targetRevisions = new Dictionary<ChunkCoord, uint>(_revisions);
            var targetDirty = new HashSet<ChunkCoord>(_dirty);
            for (var index = 0; index < selectedCount; index++)
            {
                var value = values[index];
                if (value.Revision == 0U) targetRevisions.Remove(value.Coordinate);
                else targetRevisions[value.Coordinate] = value.Revision;
                if (value.Dirty) targetDirty.Add(value.Coordinate);
                else targetDirty.Remove(value.Coordinate);
            }
            var restore = new RecoveryRestore(
                this, reservation, targetRevisions, targetDirty, entryMetadata, destinationMetadata);
            // Re-checks the entry maps and the token before the plan is installed in the store.
            restore.ValidateEntry();
            _recoveryRestore = restore;
            // Nulling the locals hands both reservations to the restore, so the finally below
            // releases them only when an exception occurred before this point.
            entryMetadata = null;
            destinationMetadata = null;
            return restore;
        }
        finally
        {
            // The destination reservation is released first. The entry reservation is released in
            // the nested finally even if that first Dispose throws.
            try { destinationMetadata?.Dispose(); }
            finally { entryMetadata?.Dispose(); }
        }
    }

    /// <summary>Discard unfenced revision state and release its funded token.</summary>
    public void DiscardRecoveryState()
    {
        // The funded mode treats a discard as Dispose.
        if (IsFundedDirectory)
        {
            Dispose();
            return;
        }
        RequireRecoveryThread();
        // A repeated discard only retries releasing the recovery storage.
        if (_recoveryDiscarded)
        {
            ReleaseRecoveryStorage();
            return;
        }
        // An aggregate that is enrolled, validated or retained must be aborted or cleaned up
        // before the store can be destroyed.
        if (_recoveryRestore?.BlocksAggregateDiscard == true)
            throw new InvalidOperationException(
                "Aggregate revision ownership must abort or finish cleanup before terminal store destruction.");
        if (!_mutations.TryReserve(out var reservation))
            throw new InvalidOperationException(
                "Revision teardown requires exclusive ownership after every borrowed token is released.");
        using (reservation)
        {
            // The maps are nulled before the pending restore is notified, because DiscardFromStore
            // requires them to be null.
            _recoveryDiscarded = true;
            _recoveryClosed = true;
            _revisions = default!;
            _dirty = default!;
            var pending = _recoveryRestore;
            _recoveryRestore = null;
            try
            {
                pending?.DiscardFromStore(this);
            }
            finally
            {
                // Released even if the restore's discard throws.
                ReleaseRecoveryStorage();
            }
        }
    }

    /// <summary>Create an empty otherwise-unbounded revision store with no public reads or mutations.</summary>
    public ChunkRevisionStore()
    {
        // Unfunded constructor: empty, growable maps with no budget, plus the thread id used by
        // the recovery checks.
        _revisions = [];
        _dirty = [];
        _mutations = new StoreMutationReservation();
        _recoveryThread = Environment.CurrentManagedThreadId;
    }

    /// <summary>Reserve this store before any native mutation may run.</summary>
    public bool TryReserveMutations(out IDisposable? reservation)
    {
        // Funded stores never hand out tokens. They return false with a null reservation.
        RequireLive();
        reservation = null;
        if (IsFundedDirectory)
            return false;
        // Also returns false while a restore is staged or when the token source refuses another
        // reservation.
        return _recoveryRestore is null && _mutations.TryReserve(out reservation);
    }

    /// <summary>Acquire an exclusive non-reentrant clear/seed/restore/delete window.</summary>
    public bool TryReserveTemplateMutation(out TemplateMutationLease? lease)
    {
        RequireLive();
        lease = null;
        if (IsFundedDirectory)
            return false;
        if (_recoveryRestore is not null || !_mutations.TryReserve(out var reservation))
            return false;
        // The lease carries the token, and the lease overloads enter their mutation scope with
        // that exact token.
        lease = new TemplateMutationLease(this, reservation);
        return true;
    }

    /// <summary>Claim one reservation synchronously; always freeze before voxel writes.</summary>
    public MutationScope EnterMutation()
    {
        // Returns a default scope, rather than claiming one, for funded stores, after recovery has
        // closed, or while a restore is staged.
        RequireLive();
        if (IsFundedDirectory) return default;
        return !_recoveryClosed && _recoveryRestore is null
            ? new MutationScope(_mutations.EnterMutation())
            : default;
    }

    /// <summary>Claim the exact template lease; always freeze before voxel writes.</summary>
    public MutationScope EnterMutation(TemplateMutationLease lease)
    {
        RequireLive();
        if (IsFundedDirectory) return default;
        // The lease must belong to this store, be used on its creating thread, and still hold the
        // store's current token.
        return !_recoveryClosed && _recoveryRestore is null && lease is not null
               && lease.IsFor(this)
            ? new MutationScope(_mutations.EnterMutation(lease.Token))
            : default;
    }

    /// <summary>Return true after any current, cleared, loaded, or lost revision/dirty history.</summary>
    public bool HasRecordedHistory(ChunkCoord chunk)
    {
        RequireLive();
        // Throws once a restore has committed or while one is staged, rather than answering from
        // maps that may be swapped.
        if (_recoveryClosed || _recoveryRestore is not null)
            throw new InvalidOperationException("Chunk revision history is recovery fenced.");
        return _revisions.ContainsKey(chunk) || _dirty.Contains(chunk);
    }

    /// <summary>Return zero if never seen; otherwise the monotonically assigned revision.</summary>
    public uint GetRevision(ChunkCoord chunk)
    {
        RequireLive();
        // Absent chunks read as zero. Since the writes here never store zero, zero means "no row".
        return _revisions.TryGetValue(chunk, out var revision) ? revision : 0U;
    }

    /// <summary>Advance only after a native ACK and mark the chunk dirty, rejecting overflow.</summary>
    public uint CommitAccepted(ChunkCoord chunk)
    {
        if (IsFundedDirectory)
        {
            // Funded writes bypass mutation tokens and are refused only while a publication is
            // open or the store is not live.
            RequireDirectoryWrite();
            var directoryBefore = GetRevision(chunk);
            // Overflow is rejected before any write, so the counter never wraps. For example,
            // revision 7 becomes 8, but uint.MaxValue throws.
            if (directoryBefore == uint.MaxValue) throw new OverflowException("Chunk revision overflow.");
            // Capacity is checked here: a new chunk beyond the maximum throws before either map
            // changes.
            RestoreDirectoryValue(chunk, directoryBefore + 1U, dirty: true);
            return directoryBefore + 1U;
        }
        // Unfunded writes claim a mutation scope, which the Core method disposes.
        return CommitAcceptedCore(chunk, EnterMutation());
    }

    /// <summary>Advance using the exact template lease instead of temporarily freezing voxels.</summary>
    public uint CommitAccepted(ChunkCoord chunk, TemplateMutationLease lease) =>
        CommitAcceptedCore(chunk, EnterMutation(lease));

    /// <summary>
    /// The scope is disposed on every exit, including the throws below. A scope that was not
    /// entered means another token or the recovery fence currently blocks writes.
    /// </summary>
    uint CommitAcceptedCore(ChunkCoord chunk, MutationScope mutation)
    {
        using var scope = mutation;
        if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
        var before = GetRevision(chunk);
        if (before == uint.MaxValue) throw new OverflowException($"Chunk revision overflow at {chunk}.");
        var next = before + 1;
        _revisions[chunk] = next;
        _dirty.Add(chunk);
        return next;
    }

    /// <summary>Paste one checkpointed row without accepted time passing; zero erases a missing row.</summary>
    public void RestoreRevision(ChunkCoord chunk, uint revision, bool dirty = false)
    {
        // Writes the row as given, so a restore may lower a revision. Only capacity is checked.
        if (IsFundedDirectory)
        {
            RequireDirectoryWrite();
            RestoreDirectoryValue(chunk, revision, dirty);
            return;
        }

        RestoreRevisionCore(chunk, revision, dirty, EnterMutation());
    }

    /// <summary>Paste through the exact template mutation window.</summary>
    public void RestoreRevision(ChunkCoord chunk, uint revision, bool dirty,
        TemplateMutationLease lease) => RestoreRevisionCore(chunk, revision, dirty, EnterMutation(lease));

    /// <summary>
    /// The same rules as the funded write, but without a capacity bound.
    /// </summary>
    void RestoreRevisionCore(ChunkCoord chunk, uint revision, bool dirty, MutationScope mutation)
    {
        using var scope = mutation;
        if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
        if (revision == 0) _revisions.Remove(chunk); else _revisions[chunk] = revision;
        if (dirty) _dirty.Add(chunk); else _dirty.Remove(chunk);
    }

    /// <summary>Return all currently dirty chunks in deterministic ordinal order.</summary>
    public IReadOnlyList<ChunkCoord> CaptureDirty()
    {
        RequireLive();
        if (IsFundedDirectory)
            throw new NotSupportedException("Funded dirty output requires BorrowDirtyCapture.");
        // Copies and sorts the set, so callers see an order that does not depend on hash layout.
        // An empty set returns early.
        var length = _dirty.Count;
        if (length == 0) return [];
        var chunks = new ChunkCoord[length];
        _dirty.CopyTo(chunks);
        if (length > 1) Array.Sort(chunks);
        return chunks;
    }

    /// <summary>Clear dirty only if the persistence task captured this exact revision.</summary>
    public bool MarkSaved(ChunkCoord chunk, uint capturedRevision)
    {
        if (IsFundedDirectory)
        {
            RequireLive();
            if (_publicationActive) return false;
            // A chunk whose revision advanced after capture stays dirty. For example, capturing
            // revision 5 and then committing 6 makes MarkSaved(chunk, 5) return false. It also
            // returns false when the chunk was not dirty.
            return GetRevision(chunk) == capturedRevision && _dirty.Remove(chunk);
        }
        // The unfunded path returns false, rather than throwing, when no scope can be entered.
        return MarkSavedCore(chunk, capturedRevision, EnterMutation());
    }

    /// <summary>Clear dirty through the exact template mutation window.</summary>
    public bool MarkSaved(ChunkCoord chunk, uint capturedRevision, TemplateMutationLease lease) =>
        MarkSavedCore(chunk, capturedRevision, EnterMutation(lease));

    bool MarkSavedCore(ChunkCoord chunk, uint capturedRevision, MutationScope mutation)
    {
        using var scope = mutation;
        if (!mutation.IsEntered) return false;
        if (GetRevision(chunk) != capturedRevision) return false;
        return _dirty.Remove(chunk);
    }

    /// <summary>Whether the chunk currently awaits persistence or streaming load.</summary>
    public bool IsDirty(ChunkCoord chunk)
    {
        RequireLive();
        return _dirty.Contains(chunk);
    }

    /// <summary>Copy any enumerable into a fresh array, sizing it from a known count when available.</summary>
    internal static T[] CopyToArray<T>(IEnumerable<T>? values)
    {
        // A null input yields an empty array.
        if (values is null) return [];
        // The ICollection path copies in one call, the read-only path fills an array sized from
        // Count by enumeration, and anything else is buffered through a List.
        if (values is System.Collections.Generic.ICollection<T> collection)
        {
            if (collection.Count == 0) return [];
            var array = new T[collection.Count];
            collection.CopyTo(array, 0);
            return array;
        }
        if (values is System.Collections.Generic.IReadOnlyCollection<T> read)
        {
            if (read.Count == 0) return [];
            var array = new T[read.Count];
            var index = 0;
            foreach (var value in values) array[index++] = value;
            return array;
        }
        var buffer = new List<T>();
        foreach (var value in values) buffer.Add(value);
        return buffer.Count == 0 ? [] : buffer.ToArray();
    }

    /// <summary>Volatile all-or-none authority that retains this exact entry graph and storage owner.</summary>
    public sealed class RecoveryRestore : IDisposable
    {
        /// <summary>
        /// Aggregate states: Ready after enrollment, Validated after a passing check, Retained once
        /// the destination storage has moved to the store, and then Finished or Aborted. Zero means
        /// the restore was never enrolled.
        /// </summary>
        const int AggregateReady = 1;
        const int AggregateValidated = 2;
        const int AggregateRetained = 3;
        const int AggregateFinished = 4;
        const int AggregateAborted = 5;

        /// <summary>
        /// Ready, Validated and Retained block store discard. Zero, Finished and Aborted do not.
        /// </summary>
        internal bool BlocksAggregateDiscard =>
            _aggregateState is AggregateReady or AggregateValidated or AggregateRetained;

        /// <summary>
        /// Combines the thread check with reference identity against the enrolled owner.
        /// </summary>
        void RequireAggregateOwner(object owner)
        {
            RequireThread();
            if (owner is null || !ReferenceEquals(owner, _aggregateOwner))
                throw new InvalidOperationException("Revision finalization belongs to another exact aggregate owner.");
        }

        /// <summary>
        /// Enrolls once, after Apply, and records the exact token, map and storage references so
        /// that later steps can detect any substitution.
        /// </summary>
        internal void EnrollAggregate(object owner)
        {
            ValidateApplied();
            if (owner is null) throw new ArgumentNullException(nameof(owner));
            if (_aggregateOwner is not null || _destinationMetadata is null)
                throw new InvalidOperationException(
                    "Revision finalization can enroll once with its owned destination maps.");
            // The entry maps must still hold their snapshot contents, so that a rollback stays
            // exact.
            if (!_entryProof!.Matches(_entryRevisions!, _entryDirty!))
                throw new InvalidOperationException("Revision aggregate entry proof changed before enrollment.");
            _aggregateOwner = owner;
            _aggregateToken = _token;
            _aggregateDestinationStorage = _destinationMetadata;
            // The store's current recovery storage is remembered here and released only at
            // cleanup.
            _aggregatePreviousStorage = _store!._recoveryStorage;
            _aggregateEntryRevisions = _entryRevisions;
            _aggregateEntryDirty = _entryDirty;
            _aggregateTargetRevisions = _targetRevisions;
            _aggregateTargetDirty = _targetDirty;
            _aggregateState = AggregateReady;
        }

        /// <summary>
        /// Compares each recorded reference with the live one and re-checks the entry snapshot. Any
        /// difference throws.
        /// </summary>
        void ValidateAggregateInputs()
        {
            ValidateApplied();
            if (!ReferenceEquals(_token, _aggregateToken)
                || !ReferenceEquals(_entryRevisions, _aggregateEntryRevisions)
                || !ReferenceEquals(_entryDirty, _aggregateEntryDirty)
                || !ReferenceEquals(_targetRevisions, _aggregateTargetRevisions)
                || !ReferenceEquals(_targetDirty, _aggregateTargetDirty)
                || !ReferenceEquals(_destinationMetadata, _aggregateDestinationStorage)
                || _destinationMetadata is null
                || !ReferenceEquals(_store!._recoveryStorage, _aggregatePreviousStorage)
                || !_entryProof!.Matches(_entryRevisions!, _entryDirty!))
                throw new InvalidOperationException(
                    "Revision aggregate lost its exact token, maps or storage owner.");
        }

        /// <summary>
        /// Resets to Ready before checking, so a failed revalidation leaves the aggregate Ready,
        /// not Validated, and RetainAggregate refuses until a later validation passes.
        /// </summary>
        internal void ValidateAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_aggregateState is not AggregateReady and not AggregateValidated)
                throw new InvalidOperationException("Revision aggregate is not reversibly staged.");
            _aggregateState = AggregateReady;
            ValidateAggregateInputs();
            _aggregateState = AggregateValidated;
        }

        /// <summary>
        /// Must follow a successful validation. It moves the destination reservation to the store
        /// and fences it; from here rollback is refused and only cleanup can finish.
        /// </summary>
        internal void RetainAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_aggregateState != AggregateValidated)
                throw new InvalidOperationException("Revision retention requires its current aggregate validation.");
            ValidateAggregateInputs();
            _aggregateState = AggregateRetained;
            _store!._recoveryStorage = _destinationMetadata;
            _destinationMetadata = null;
            _store._recoveryClosed = true;
        }

        /// <summary>
        /// Allowed from Ready, Validated or Aborted. After an abort, Dispose can roll back and the
        /// store can be discarded.
        /// </summary>
        internal void AbortAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_aggregateState is AggregateRetained or AggregateFinished)
                throw new InvalidOperationException("Retained revision maps cannot roll back.");
            _aggregateState = AggregateAborted;
        }

        /// <summary>
        /// Returns at once if already finished. Otherwise it requires Retained state, the applied
        /// target still in place, and the store's recovery storage still being the retained
        /// destination.
        /// </summary>
        internal void CleanupAggregate(object owner)
        {
            RequireAggregateOwner(owner);
            if (_aggregateState == AggregateFinished) return;
            if (_aggregateState != AggregateRetained || _aggregateCleaning)
                throw new InvalidOperationException(
                    "Revision aggregate cleanup requires its retained owner without reentrancy.");
            RequireActive(false);
            ValidateTarget();
            if (!_store!._recoveryClosed
                || !ReferenceEquals(_store._recoveryStorage, _aggregateDestinationStorage))
                throw new InvalidOperationException("Retained revision destination storage changed.");
            _aggregateCleaning = true;
            try
            {
                // Drops the entry maps and releases the old recovery storage and the entry
                // metadata. The destination reservation is not disposed, because the store now
                // owns it.
                _entryRevisions = null!;
                _entryDirty = null!;
                _entryProof = null;
                _aggregateEntryRevisions = null!;
                _aggregateEntryDirty = null!;
                _aggregatePreviousStorage?.Dispose();
                _aggregatePreviousStorage = null;
                _entryMetadata?.Dispose();
                _entryMetadata = null;
                // The restore slot is cleared but _recoveryClosed stays set, so the store remains
                // fenced against mutations.
                _store._recoveryRestore = null;
                _finished = true;
                _applied = false;
                _store = null!;
                _token = null;
                _targetRevisions = null!;
                _targetDirty = null!;
                _targetProof = null;
                ClearAggregateReferences();
                _aggregateState = AggregateFinished;
            }
            finally
            {
                _aggregateCleaning = false;
            }
        }

        /// <summary>
        /// Retained aggregates cannot roll back. Enrolled ones need an intact entry snapshot and
        /// are then marked Aborted, so that store discard is no longer blocked.
        /// </summary>
        void RequireAggregateRollback()
        {
            if (_aggregateState == AggregateRetained)
                throw new InvalidOperationException(
                    "Retained revision maps require aggregate cleanup, never rollback/discard.");
            if (_aggregateOwner is not null && !_entryProof!.Matches(_entryRevisions!, _entryDirty!))
                throw new InvalidOperationException(
                    "Revision aggregate entry must be repaired before rollback.");
            if (_aggregateOwner is not null)
                _aggregateState = AggregateAborted;
        }

        void ClearAggregateReferences()
        {
            _aggregateToken = null;
            _aggregateDestinationStorage = null;
            _aggregatePreviousStorage = null;
            _aggregateEntryRevisions = null;
            _aggregateTargetRevisions = null;
            _aggregateEntryDirty = null;
            _aggregateTargetDirty = null;
        }

        /// <summary>
        /// Snapshot of the contents of both maps, taken at construction. Matches compares by
        /// content, not by identity.
        /// </summary>
        sealed class MapProof
        {
            private readonly KeyValuePair<ChunkCoord, uint>[] _values;
            private readonly ChunkCoord[] _dirty;

            internal MapProof(Dictionary<ChunkCoord, uint> revisions, HashSet<ChunkCoord> dirty)
            {
                _values = new KeyValuePair<ChunkCoord, uint>[revisions.Count];
                _dirty = new ChunkCoord[dirty.Count];
                var index = 0;
                foreach (var pair in revisions) _values[index++] = pair;
                dirty.CopyTo(_dirty);
            }

            internal bool Matches(
                Dictionary<ChunkCoord, uint> revisions, HashSet<ChunkCoord> dirty)
            {
                // Equal counts plus every snapshot key present with the same value means the map
                // holds exactly the snapshot. For example, a map that kept the same keys but
                // changed one revision from 3 to 4 fails the first loop.
                if (revisions.Count != _values.Length || dirty.Count != _dirty.Length) return false;
                for (var index = 0; index < _values.Length; index++)
                    if (!revisions.TryGetValue(_values[index].Key, out var revision)
                        || revision != _values[index].Value) return false;
                for (var index = 0; index < _dirty.Length; index++)
                    if (!dirty.Contains(_dirty[index])) return false;
                return true;
            }
        }

        ChunkRevisionStore? _store;
        /// <summary>
        /// The store token held for the whole life of the restore.
        /// </summary>
        IDisposable? _token;
        IDisposable? _entryMetadata;
        IDisposable? _destinationMetadata;
        /// <summary>
        /// Owner and references recorded at enrollment. Later aggregate steps compare them by
        /// identity.
        /// </summary>
        object? _aggregateOwner;
        int _aggregateState;
        bool _aggregateCleaning;
        IDisposable? _aggregateToken;
        IDisposable? _aggregateDestinationStorage;
        IDisposable? _aggregatePreviousStorage;
        Dictionary<ChunkCoord, uint>? _aggregateEntryRevisions;
        Dictionary<ChunkCoord, uint>? _aggregateTargetRevisions;
        HashSet<ChunkCoord>? _aggregateEntryDirty;
        HashSet<ChunkCoord>? _aggregateTargetDirty;
        /// <summary>
        /// The entry maps are the store's own instances, kept for rollback. The target maps are
        /// fresh copies built by PrepareRecoveryRestore.
        /// </summary>
        Dictionary<ChunkCoord, uint>? _entryRevisions;
        Dictionary<ChunkCoord, uint>? _targetRevisions;
        HashSet<ChunkCoord>? _entryDirty;
        HashSet<ChunkCoord>? _targetDirty;
        MapProof? _entryProof;
        MapProof? _targetProof;
        /// <summary>
        /// _applied means the target maps are installed in the store. _finished is terminal: later
        /// Dispose and Discard calls return without acting.
        /// </summary>
        bool _applied;
        bool _finished;
        readonly int _thread = Environment.CurrentManagedThreadId;

        internal RecoveryRestore(
            ChunkRevisionStore store,
            IDisposable token,
            Dictionary<ChunkCoord, uint> targetRevisions,
            HashSet<ChunkCoord> targetDirty,
            IDisposable entryMetadata,
            IDisposable destinationMetadata)
        {
            _store = store;
            _token = token;
            // The entry maps are taken by reference from the store, and both proofs snapshot their
            // contents now, so later changes to any of the four maps can be detected.
            _entryRevisions = store._revisions;
            _entryDirty = store._dirty;
            _targetRevisions = targetRevisions;
            _targetDirty = targetDirty;
            _entryMetadata = entryMetadata;
            _destinationMetadata = destinationMetadata;
            _entryProof = new MapProof(_entryRevisions, _entryDirty);
            _targetProof = new MapProof(_targetRevisions, _targetDirty);
        }

        void RequireThread()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Revision restoration belongs to its original thread.");
        }

        /// <summary>
        /// Requires this restore to still be the store's staged plan and the store not to be
        /// discarded. With tokenRequired, the store must also still hold this restore's token.
        /// </summary>
        void RequireActive(bool tokenRequired)
        {
            RequireThread();
            if (_finished || _store is null) throw new ObjectDisposedException(nameof(RecoveryRestore));
            if (!ReferenceEquals(_store._recoveryRestore, this)
                || _store._recoveryDiscarded
                || (tokenRequired && !_store._mutations.OwnsReservation(_token)))
                throw new InvalidOperationException("Revision recovery lost its exact plan/token ownership.");
        }

        /// <summary>
        /// The entry maps must still be the store's own instances, with unchanged contents.
        /// </summary>
        internal void ValidateEntry()
        {
            RequireThread();
            if (_store is null || !_store._mutations.OwnsReservation(_token)
                || !ReferenceEquals(_store._revisions, _entryRevisions)
                || !ReferenceEquals(_store._dirty, _entryDirty)
                || !_entryProof!.Matches(_entryRevisions!, _entryDirty!))
                throw new InvalidOperationException("Revision recovery entry identity or values changed.");
        }

        /// <summary>Atomically replace owners with owned target maps while retaining old maps for rollback.</summary>
        public void Apply()
        {
            RequireActive(true);
            if (_applied) throw new InvalidOperationException("Revision recovery is already applied.");
            ValidateEntry();
            if (!_targetProof!.Matches(_targetRevisions!, _targetDirty!))
                throw new InvalidOperationException("Revision recovery destination changed.");
            // Swaps both map references. The entry maps stay referenced here so that a rollback
            // can restore them.
            _store!._revisions = _targetRevisions!;
            _store._dirty = _targetDirty!;
            _applied = true;
        }

        /// <summary>Validate the target owners without releasing the old entry maps or store token.</summary>
        public void ValidateApplied()
        {
            RequireActive(true);
            ValidateTarget();
        }

        void ValidateTarget()
        {
            // Requires Apply to have run, the store to still point at the target maps, and their
            // contents to match the target snapshot.
            if (!_applied || !ReferenceEquals(_store!._revisions, _targetRevisions)
                || !ReferenceEquals(_store._dirty, _targetDirty)
                || !_targetProof!.Matches(_targetRevisions!, _targetDirty!))
                throw new InvalidOperationException("Applied revision recovery identity or values changed.");
        }

        /// <summary>Publish metadata storage fenced around the exact old/new entry bytes before token release.</summary>
        public void Complete()
        {
            // Enrolled restores finish only through the aggregate path.
            if (_aggregateOwner is not null)
                throw new InvalidOperationException(
                    "An enrolled revision restore cannot complete outside its aggregate.");
            ValidateApplied();
            var store = _store!;
            // The old storage is released only after the store points at the new reservation, and
            // in a finally, so it is released even if Clear throws.
            var oldStorage = store._recoveryStorage;
            store._recoveryStorage = _destinationMetadata;
            _destinationMetadata = null;
            // Fences the store: EnterMutation stops claiming scopes, and HasRecordedHistory
            // throws.
            store._recoveryClosed = true;
            store._recoveryRestore = null;
            _finished = true;
            try
            {
                // Clear releases the entry metadata. The destination was nulled above, so it stays
                // owned by the store.
                Clear();
            }
            finally
            {
                oldStorage?.Dispose();
            }
        }

        /// <summary>Roll unapplied or applied target owners back to their exact validated entry state.</summary>
        public void Dispose()
        {
            RequireThread();
            // A finished restore returns silently, so a restore that has already completed can
            // still be disposed in a using block.
            if (_finished) return;
            RequireAggregateRollback();
            RequireActive(false);
            // An unapplied restore never touched the store's maps, so only the slot is cleared.
            if (_applied)
            {
                ValidateTarget();
                _store!._revisions = _entryRevisions!;
                _store._dirty = _entryDirty!;
            }
            _store!._recoveryRestore = null;
            _finished = true;
            // Releases both reservations, since the store never took the destination.
            Clear();
        }

        /// <summary>After rollback, permanently destroy the fenced store state and release its token.</summary>
        public void Discard()
        {
            RequireThread();
            if (_finished) return;
            if (BlocksAggregateDiscard)
                throw new InvalidOperationException(
                    "Aggregate revision destruction requires owner abort or retained cleanup first.");
            RequireActive(false);
            // The store's discard nulls its maps and then calls DiscardFromStore on this restore,
            // which finishes it.
            _store!.DiscardRecoveryState();
        }

        internal void DiscardFromStore(ChunkRevisionStore store)
        {
            RequireThread();
            // Accepted only from the same store, after it has been marked discarded and its maps
            // nulled.
            if (_finished || !ReferenceEquals(_store, store) || !store._recoveryDiscarded
                || store._revisions is not null || store._dirty is not null)
                throw new InvalidOperationException(
                    "Terminal revision release requires its exact permanently discarded store.");
            _finished = true;
            Clear();
        }

        /// <summary>
        /// Drops every reference and releases whichever reservations are still held: the
        /// destination first, then the entry in the nested finally.
        /// </summary>
        void Clear()
        {
            ClearAggregateReferences();
            _store = null;
            _token = null;
            _entryRevisions = null!;
            _entryDirty = null!;
            _targetRevisions = null!;
            _targetDirty = null!;
            _entryProof = null;
            _targetProof = null;
            var pending = _destinationMetadata;
            _destinationMetadata = null;
            var entry = _entryMetadata;
            _entryMetadata = null;
            try { pending?.Dispose(); }
            finally { entry?.Dispose(); }
        }
    }

    /// <summary>
    /// Capability for one admitted publication. Publish writes the staged row, and Dispose ends the
    /// publication whether or not Publish ran, so an unpublished write is simply dropped.
    /// </summary>
    internal readonly struct PublicationScope : IDisposable
    {
        private readonly ChunkRevisionStore? _owner;
        private readonly long _sequence;
        internal PublicationScope(ChunkRevisionStore owner, long sequence)
        { _owner = owner; _sequence = sequence; }

        /// <summary>Publish the prepared directory state.</summary>
        internal void Publish() => _owner!.PublishDirectory(_sequence);

        public void Dispose()
        {
            // A default scope, such as the out value from a refused admission, does nothing on
            // dispose.
            if (_owner is null) return;
            _owner.RequireRecoveryThread();
            // The sequence comparison stops an old scope from closing a newer publication.
            if (_owner._publicationActive && _owner._publicationSequence == _sequence)
                _owner._publicationActive = false;
        }
    }

    /// <summary>
    /// Wraps one mutation token for use by the lease overloads. It is bound to the thread that
    /// created it.
    /// </summary>
    public sealed class TemplateMutationLease : IDisposable
    {
        private readonly ChunkRevisionStore _store;
        private IDisposable? _reservation;
        private readonly int _thread = Environment.CurrentManagedThreadId;
        internal TemplateMutationLease(ChunkRevisionStore store, IDisposable reservation)
        { _store = store; _reservation = reservation; }
        internal IDisposable? Token => _reservation;
        internal bool IsFor(ChunkRevisionStore store) =>
            ReferenceEquals(_store, store)
            && _thread == Environment.CurrentManagedThreadId
            && _reservation is not null
            && store._mutations.OwnsReservation(_reservation);

        /// <summary>
        /// Throws on another thread. Repeated disposal is harmless because the token is nulled
        /// after its release.
        /// </summary>
        public void Dispose()
        {
            if (_thread != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException("Template revision lease belongs to its root thread.");
            if (_reservation is null) return;
            _reservation.Dispose();
            _reservation = null;
        }
    }

    /// <summary>Scope guard for a root-thread revision mutation.</summary>
    public readonly partial struct MutationScope : IDisposable
    {
        private readonly StoreMutationReservation.MutationScope _scope;
        internal MutationScope(StoreMutationReservation.MutationScope scope) => _scope = scope;
    }

    /// <summary>
    /// One captured row: the coordinate plus its revision at capture time.
    /// </summary>
    readonly struct DirtyRow
    {
        internal readonly ChunkCoord Coordinate;
        internal readonly uint Revision;
        internal DirtyRow(ChunkCoord coordinate, uint revision)
        { Coordinate = coordinate; Revision = revision; }
    }

    /// <summary>Borrowed dirty iterator whose invalidation seals revision/set storage.</summary>
    public readonly struct DirtyCaptureSnapshot : IDisposable
    {
        /// <summary>
        /// Valid only while its sequence is the store's active capture. Each access re-checks that
        /// through Owner.
        /// </summary>
        readonly ChunkRevisionStore? _owner;
        readonly long _sequence;
        internal DirtyCaptureSnapshot(ChunkRevisionStore owner, long sequence)
        { _owner = owner; _sequence = sequence; }
        ChunkRevisionStore Owner
        {
            get
            {
                var owner = _owner ?? throw new InvalidOperationException("Dirty capture capability is missing.");
                owner.RequireDirtyCapture(_sequence);
                return owner;
            }
        }
        public int Count
        {
            get
            {
                var owner = Owner;
                return owner._dirtyCaptureCount;
            }
        }
        DirtyRow Row(int index)
        {
            var owner = Owner;
            // The unsigned cast rejects negative indexes and indexes at or past the count in one
            // comparison. For example, -1 becomes 4294967295.
            if ((uint)index >= (uint)owner._dirtyCaptureCount) throw new ArgumentOutOfRangeException(nameof(index));
            return owner._dirtyRows![index];
        }
        public ChunkCoord Coordinate(int index) => Row(index).Coordinate;
        public uint Revision(int index) => Row(index).Revision;
        public void RequireBackend(IVoxelBackend backend) => Owner.RequireDirectoryBackend(backend);
        /// <summary>
        /// True only when the dirty set holds exactly the captured chunks at the captured
        /// revisions. A newly dirtied chunk changes the count, and a commit changes a revision.
        /// </summary>
        public bool IsCurrent()
        {
            var owner = Owner;
            if (owner._dirty.Count != owner._dirtyCaptureCount) return false;
            for (var index = 0; index < owner._dirtyCaptureCount; index++)
            {
                var row = owner._dirtyRows![index];
                if (!owner._dirty.Contains(row.Coordinate)
                    || owner.GetRevision(row.Coordinate) != row.Revision)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// A default snapshot does nothing, and ReleaseDirtyCapture ignores stale sequences.
        /// </summary>
        public void Dispose() => _owner?.ReleaseDirtyCapture(_sequence);
    }

    internal enum PublicationAdmission
    {
        Admitted,
        Unavailable,
        CapacityExceeded,
        /// <summary>
        /// Started and Busy share the values of Admitted and Unavailable, so either name compares
        /// equal to its pair.
        /// </summary>
        Started = Admitted,
        Busy = Unavailable,
    }
}
