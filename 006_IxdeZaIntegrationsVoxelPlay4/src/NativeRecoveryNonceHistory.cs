/*
 * Records every replay nonce issued for a recovery session, rejects repeats and epoch regressions,
 * and tracks which captured baseline may issue the next replay request. Nonces sit in a singly
 * linked chain of fixed-size blocks, and each new block is charged to an optional growing storage
 * reservation. Issuance runs under one gate and only on the constructing thread. An IssuerHandoff
 * moves the issuer role to the latest issued identity, either directly through Complete or through
 * an aggregate owner's enroll, enter, retain, exit and cleanup sequence. A reference count of
 * owners decides when the chain is cleared and the reservation disposed.
 */
namespace IxdeZa.Integrations.VoxelPlay4;

using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Kernel;

// Exact replay nonce history kept in 32-slot, 768-byte arena blocks.  A new
// block is reserved against the storage budget before the nonce that needs it
// is issued.  Issuer handoffs fence further issuance until they complete, are
// retained by their aggregate owner, or are disposed.
sealed internal class NativeRecoveryNonceHistory
{
    /// <summary>
    /// Slot count per block: the first nonce goes to index 0, so once 32 nonces are stored the next
    /// one opens a second block at index 0.
    /// </summary>
    const int PerBlock = 32;
    internal const long BlockBytes = 768; // explicit 32-slot arena block
    /// <summary>
    /// Head and tail of the nonce chain; appends go to _last, and the duplicate scan walks from
    /// _first.
    /// </summary>
    Block _first;
    Block _last;
    /// <summary>
    /// _epoch, _nonce and _latestDigest describe the most recently issued identity; the _issuer
    /// fields describe the baseline currently allowed to issue.
    /// </summary>
    ulong _epoch;
    ulong _issuerEpoch;
    Guid _nonce;
    Guid _issuerNonce;
    Hash256 _latestDigest;
    Hash256 _issuerDigest;
    readonly NativeStorageBudget _budget;
    IssuerHandoff _pendingIssuer;
    /// <summary>
    /// Null when no budget was given, in which case new blocks are allocated without being charged.
    /// </summary>
    NativeStorageBudget.GrowingReservation _storage;
    readonly object _gate = new();
    /// <summary>
    /// Captured at construction; RequireThread compares against it, so issuing and handoff
    /// preparation must run on this thread.
    /// </summary>
    readonly int _thread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Owner reference count; the constructing caller holds the first reference, and RetainLatest
    /// and each prepared handoff add one.
    /// </summary>
    int _owners = 1;

    internal NativeRecoveryNonceHistory( NativeSessionIdentity initial, NativeStorageBudget budget )
    {
        _budget = budget;
        try {
            // The reservation is taken before any state is built, so the catch below only has to
            // release it.
            _storage = budget?.ReserveGrowing( 1280 );
            _first = _last = new();
            // The initial nonce is recorded as issued, so it can never be reissued.
            _last.Values[ _last.Count++ ] = initial.Nonce;
            _nonce = _issuerNonce = initial.Nonce;
            _epoch = _issuerEpoch = initial.Epoch;
            _latestDigest = _issuerDigest = initial.SessionDigest;
        }
        catch {
            _storage?.Dispose();
            _storage = null;
            throw;
        }
    }

    /// <summary>
    /// Reads under the gate, so it returns the epoch of a committed issuance and throws once all
    /// owners are released.
    /// </summary>
    internal ulong LastIssuedEpoch { get { lock( _gate ) { RequireLive(); return _epoch; } } }
    internal bool IsLatest( NativeSessionIdentity identity )
    {
        // An identity is latest only when its epoch, nonce and session digest all equal the last
        // committed values.
        lock( _gate ) { RequireLive(); return identity.Epoch == _epoch && identity.Nonce == _nonce && identity.SessionDigest == _latestDigest; }
    }
    /// <summary>
    /// Adds an owner only for the current latest identity; each successful call needs a matching
    /// ReleaseOwner.
    /// </summary>
    internal NativeRecoveryNonceHistory RetainLatest( NativeSessionIdentity identity )
    {
        lock( _gate ) {
            RequireThread(); RequireLive();
            // IsLatest locks _gate again, which the reentrant monitor allows on the same thread.
            if( !IsLatest( identity ) ) throw new InvalidOperationException( "Recovery attempt was superseded before baseline ownership transfer." );
            if( _owners == int.MaxValue ) throw new InvalidOperationException( "Nonce history owner capacity exhausted." );
            _owners++;
            return this;
        }
    }
    void RequireThread() { if( Thread.CurrentThread.ManagedThreadId != _thread ) throw new InvalidOperationException( "Nonce issuance belongs to its original root thread." ); }
    void RequireLive() { if( _owners == 0 ) throw new ObjectDisposedException( nameof( NativeRecoveryNonceHistory ) ); }
    /// <summary>
    /// Shared precondition for both issue paths; it must pass before any block is reserved or state
    /// changes.
    /// </summary>
    void ValidateIssue( NativeSessionIdentity issuer, Guid nonce, ulong epoch )
    {
        RequireThread(); RequireLive();
        if( nonce == Guid.Empty ) throw new ArgumentException( "A fresh recovery nonce is required.", nameof( nonce ) );
        // Linear scan over every stored nonce, so the cost grows with the whole issuance history.
        for( var block = _first; block != null; block = block.Next )
            for( var i = 0; i < block.Count; i++ )
                if( block.Values[ i ] == nonce ) throw new ArgumentException( "A fresh recovery nonce is required.", nameof( nonce ) );
        // Also refuses epoch regression: nonce ancestry alone is not enough.
        if( epoch <= _epoch ) throw new ArgumentOutOfRangeException( nameof( epoch ) );
        // While a handoff is pending, no new nonce can be issued, so the latest identity it
        // captured cannot move.
        if( _pendingIssuer != null ) throw new InvalidOperationException( "Replay issuance is fenced by an issuer handoff." );
        // The request being reissued must carry exactly the active issuer identity, not just any
        // earlier issued one.
        if( issuer.Epoch != _issuerEpoch || issuer.Nonce != _issuerNonce ||
            issuer.SessionDigest != _issuerDigest )
            throw new InvalidOperationException( "An unadmitted captured baseline is not the active replay issuer." );
    }

    /// <summary>
    /// Returns null while the tail block has room; otherwise charges one block to the reservation,
    /// sets reserved so the caller can undo the charge, and returns an unlinked block.
    /// </summary>
    Block PrepareAppend( ref bool reserved )
    {
        if( _last.Count != PerBlock ) return null;
        if( _storage != null ) { _storage.Add( BlockBytes ); reserved = true; }
        return new();
    }

    /// <summary>
    /// Runs last in both issue paths; a null block means the tail still has room.
    /// </summary>
    void Commit( Block added, NativeSessionIdentity identity )
    {
        // The new block is linked only here, so an earlier failure leaves the chain untouched.
        if( added != null ) { _last.Next = added; _last = added; }
        // For example, with the tail at Count 31 the nonce goes to index 31 and Count becomes 32,
        // which makes the next PrepareAppend allocate.
        _last.Values[ _last.Count++ ] = identity.Nonce; _nonce = identity.Nonce; _epoch = identity.Epoch;
        _latestDigest = identity.SessionDigest;
    }

    // Reserves the next arena block when needed and creates the owner inside
    // this gate; on failure the owner and the block reservation are released.
    internal NativeReplayRequestOwner IssueOwned( NativeRecoveryBaseline baseline,
                                                  NativePrepareRequest source, Guid nonce, ulong epoch,
                                                  IReadOnlyList<NativeChunkImage> selected )
    {
        lock( _gate ) {
            ValidateIssue( source.Identity, nonce, epoch ); bool reserved = false;
            NativeReplayRequestOwner owner = null;
            try {
                // Prepared before the owner exists, so a budget failure throws before any owner
                // has to be disposed.
                var block = PrepareAppend( ref reserved );
                // Created inside the gate, so no other issuance can interleave between validating
                // the nonce and committing it.
                owner = NativeReplayRequestOwner.Create( baseline, source, nonce, epoch, selected );
                // The committed identity is the one built into the owner's request, not the
                // arguments directly.
                Commit( block, owner.Request.Identity ); return owner;
            }
            catch { owner?.Dispose(); if( reserved ) _storage.Remove( BlockBytes ); throw; }
        }
    }

    // Reissues the source request under a fresh nonce and epoch.
    internal NativePrepareRequest IssueLegacy( NativePrepareRequest source, Guid nonce, ulong epoch )
    {
        lock( _gate ) {
            ValidateIssue( source.Identity, nonce, epoch ); bool reserved = false;
            try {
                var block = PrepareAppend( ref reserved );
                // Every identity field is carried over unchanged except the nonce and epoch, which
                // come from the arguments.
                var identity = source.Identity;
                var issued = new NativeSessionIdentity( identity.WorldId, identity.DimensionKey,
                    identity.GenerationProvenance, identity.PackHash, identity.MappingHash,
                    identity.ContentHash, identity.PolicyDigest, identity.GeometryDigest,
                    identity.ColumnDigest, identity.ExecutionContract, identity.BuildManifestDigest,
                    identity.RuntimeProfile, nonce, epoch );
                // The request body is reused from the source, so only its identity differs.
                var request = new NativePrepareRequest( issued, source.Recipe, source.Closure,
                    source.GenerationOrder, source.Topologies, source.PublicationProfile,
                    source.SavedOverlays, source.OverlaySetDigest, source.Arrival );
                Commit( block, issued ); return request;
            }
            catch { if( reserved ) _storage.Remove( BlockBytes ); throw; }
        }
    }

    /// <summary>
    /// Claim that the latest issued identity will become the active issuer; it holds one history
    /// owner and a metadata reservation until it is disposed or cleaned up.
    /// </summary>
    internal sealed class IssuerHandoff : IDisposable
    {
        /// <summary>
        /// Set to null on Dispose or aggregate cleanup; a null value is how IsDisposed and the
        /// other members detect disposal.
        /// </summary>
        NativeRecoveryNonceHistory _history;
        /// <summary>
        /// _source is the issuer digest and _target the latest digest at preparation time;
        /// ValidateLocked requires both to be unchanged.
        /// </summary>
        readonly Hash256 _source, _target;
        readonly Guid _nonce;
        readonly ulong _epoch;
        IDisposable _metadata; bool _completed;
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Once set by EnrollAggregate, Complete and Dispose refuse to run, and every aggregate
        /// call must pass this same object.
        /// </summary>
        object _aggregateOwner;
        /// <summary>
        /// Non-null exactly while this handoff holds the history gate through
        /// EnterAggregatePublication.
        /// </summary>
        NativeRecoveryNonceHistory _publicationHistory;
        bool _aggregateEntering, _aggregateRetained;
        bool _aggregateCleaning,_aggregateCleaned;
        /// <summary>
        /// On success, returns with the history gate still held so the owner can validate and
        /// retain under it; ExitAggregatePublication releases it.
        /// </summary>
        internal void EnterAggregatePublication( object owner, NativeDeadline deadline )
        {
            RequireAggregateOwner( owner );
            if( deadline == null ) throw new ArgumentNullException( nameof( deadline ) );
            // Refuses reentry and a second entry, so the gate is held at most once through this
            // handoff.
            if( _aggregateEntering || _publicationHistory != null || _aggregateRetained )
                throw new InvalidOperationException( "Issuer publication entry is nested or already retained." );
            _aggregateEntering = true;
            try {
                var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
                var taken = false;
                try {
                    // The remaining time is read before waiting, and ownership and history are
                    // checked again before the wait begins.
                    var remaining = deadline.Remaining;
                    RequireAggregateOwner( owner );
                    if( !ReferenceEquals( _history, history ) )
                        throw new InvalidOperationException( "Issuer changed during publication admission." );
                    // Waits at most the remaining time; a timeout becomes
                    // OperationCanceledException and no state changes.
                    if( !Monitor.TryEnter( history._gate, remaining ) )
                        throw new OperationCanceledException( "Issuer publication gate deadline expired." );
                    taken = true;
                    var expired = deadline.IsExpired;
                    RequireAggregateOwner( owner );
                    // State is checked again after the gate is acquired, because the waiting
                    // period separates these checks from the earlier ones.
                    if( !ReferenceEquals( _history, history ) || _publicationHistory != null || _aggregateRetained )
                        throw new InvalidOperationException( "Issuer changed during publication validation." );
                    if( expired ) throw new OperationCanceledException( "Issuer publication deadline expired." );
                    // Clearing taken keeps the finally block from releasing the gate, handing the
                    // held lock over to _publicationHistory.
                    ValidateLocked( history ); _publicationHistory = history; taken = false;
                }
                finally { if( taken ) Monitor.Exit( history._gate ); }
            }
            finally { _aggregateEntering = false; }
        }
        /// <summary>
        /// Requires the calling thread to still hold the exact gate acquired on entry and the
        /// outcome not yet retained, so the claim can still be abandoned.
        /// </summary>
        internal void ValidateAggregatePublication( object owner )
        {
            RequireAggregateOwner( owner );
            var history = _publicationHistory;
            if( history == null || !ReferenceEquals( history, _history ) || _aggregateRetained ||
                _aggregateCleaning || !Monitor.IsEntered( history._gate ) )
                throw new InvalidOperationException( "Issuer requires its exact held publication gate and reversible ticket." );
            ValidateLocked( history );
        }
        /// <summary>
        /// All checks run before the no-throw step, so either every issuer field moves or none do.
        /// </summary>
        internal void RetainAggregate( object owner ) { ValidateAggregatePublication( owner ); RetainAggregateNoThrow(); }
        /// <summary>
        /// Performs the same issuer move as Complete while the entry gate is still held, and clears
        /// the fence so issuance can resume.
        /// </summary>
        void RetainAggregateNoThrow()
        {
            _aggregateRetained = true;
            _publicationHistory._issuerDigest = _target;
            _publicationHistory._issuerNonce = _nonce;
            _publicationHistory._issuerEpoch = _epoch;
            _publicationHistory._pendingIssuer = null; _completed = true;
        }
        /// <summary>
        /// Releases the gate whether or not the outcome was retained.
        /// </summary>
        internal void ExitAggregatePublication( object owner )
        {
            RequireAggregateOwner( owner ); var history = _publicationHistory;
            if( history == null ) throw new InvalidOperationException( "Issuer publication gate is not held." );
            Monitor.Exit( history._gate ); _publicationHistory = null;
        }
        // Idempotent cleanup of a retained outcome after the publication gate
        // was exited; refused while entered or on reentry.  Metadata is disposed
        // before the history owner is released.
        internal void CleanupAggregate( object owner )
        {
            // A second call after a successful cleanup returns without doing anything.
            RequireAggregateOwner( owner );
            if( _aggregateCleaned ) return;
            if( !_aggregateRetained || _publicationHistory != null || _aggregateCleaning )
                throw new InvalidOperationException( "Issuer cleanup requires its retained outcome after gate exit, without reentry." );
            // Cleanup needs a retained outcome and the gate already exited, so it takes the gate
            // again here rather than relying on entry.
            var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
            _aggregateCleaning = true;
            try {
                lock( history._gate ) {
                    // Metadata is disposed first, then the owner held by this handoff is released,
                    // which may clear the whole history.
                    _metadata?.Dispose(); _metadata = null; history.ReleaseOwner();
                    _history = null; _aggregateCleaned = true;
                }
            }
            finally { _aggregateCleaning = false; }
        }
        /// <summary>
        /// Binds the handoff to one aggregate owner while the claim is still current; from then on
        /// it can only finish through the aggregate methods.
        /// </summary>
        internal void EnrollAggregate( object owner )
        {
            RequireThread();
            if( owner == null ) throw new ArgumentNullException( nameof( owner ) );
            var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
            lock( history._gate ) {
                ValidateLocked( history );
                if( _aggregateOwner != null ) throw new InvalidOperationException( "Issuer already belongs to an aggregate owner." );
                _aggregateOwner = owner;
            }
        }
        /// <summary>
        /// The owner is compared by reference, so an equal but distinct object is refused.
        /// </summary>
        void RequireAggregateOwner( object owner )
        {
            RequireThread();
            if( owner == null || owner != _aggregateOwner ) throw new InvalidOperationException( "Issuer belongs to another exact aggregate owner." );
        }
        internal void ValidateAggregate( object owner ) { RequireAggregateOwner( owner ); Validate(); }
        /// <summary>
        /// Only a handoff that was never entered or retained can abort; it unbinds the owner so
        /// Dispose can release it.
        /// </summary>
        internal void AbortAggregate( object owner )
        {
            RequireAggregateOwner( owner );
            if( _aggregateRetained || _publicationHistory != null || _aggregateCleaning )
                throw new InvalidOperationException( "Entered or retained issuer publication cannot abort." );
            _aggregateOwner = null;
            Dispose();
        }
        internal IssuerHandoff( NativeRecoveryNonceHistory history, Hash256 source, Hash256 target,
            Guid nonce, ulong epoch, IDisposable metadata )
        {
            _history = history; _source = source; _target = target; _nonce = nonce; _epoch = epoch; _metadata = metadata;
        }
        void RequireThread() { if( Thread.CurrentThread.ManagedThreadId != _thread ) throw new InvalidOperationException( "Issuer handoff belongs to its root thread." ); }
        /// <summary>
        /// Callers must hold the history gate; the claim is stale once completed, replaced, or once
        /// the history's issuer or latest identity differs from what was captured.
        /// </summary>
        void ValidateLocked( NativeRecoveryNonceHistory history )
        {
            history.RequireLive();
            if( _completed || !ReferenceEquals( history._pendingIssuer, this ) ||
                history._issuerDigest != _source || history._latestDigest != _target ||
                history._nonce != _nonce || history._epoch != _epoch )
                throw new InvalidOperationException( "Issuer handoff claim is no longer current." );
        }
        /// <summary>
        /// Disposal is marked by _history being null, which covers both Dispose and aggregate
        /// cleanup.
        /// </summary>
        internal bool IsDisposed { get { RequireThread(); return _history == null; } }
        internal void Validate()
        {
            RequireThread(); var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
            lock( history._gate ) ValidateLocked( history );
        }
        /// <summary>
        /// Also ties the claim to the expected history and to source and target identities whose
        /// digests, nonce and epoch match those captured.
        /// </summary>
        internal void ValidateFor( NativeRecoveryNonceHistory expected, NativeSessionIdentity source,
            NativeSessionIdentity target )
        {
            RequireThread();
            var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
            lock( history._gate ) {
                ValidateLocked( history );
                if( !ReferenceEquals( history, expected ) || source == null || target == null ||
                    source.SessionDigest != _source || target.SessionDigest != _target ||
                    target.Nonce != _nonce || target.Epoch != _epoch )
                    throw new InvalidOperationException( "Issuer handoff belongs to another source/target lineage." );
            }
        }
        /// <summary>
        /// Direct path for a handoff not enrolled with an aggregate owner: it makes the captured
        /// target the active issuer and lifts the fence.
        /// </summary>
        internal void Complete()
        {
            RequireThread();
            var history = _history ?? throw new ObjectDisposedException( "IssuerHandoff" );
            if( _aggregateOwner != null ) throw new InvalidOperationException( "Enrolled issuer cannot complete independently." );
            lock( history._gate ) { ValidateLocked( history ); history._issuerDigest=_target; history._issuerNonce=_nonce;
                history._issuerEpoch=_epoch; history._pendingIssuer=null; _completed=true; }
        }
        /// <summary>
        /// Repeated calls return early, and after Complete the pending slot is already empty, so
        /// only the owner and the metadata are released.
        /// </summary>
        public void Dispose()
        {
            RequireThread(); var history = _history; if( history == null ) return;
            if( _aggregateOwner != null ) throw new InvalidOperationException( "Enrolled issuer requires exact aggregate abort." );
            lock( history._gate ) {
                if( ReferenceEquals( history._pendingIssuer, this ) ) history._pendingIssuer = null;
                _history = null; var metadata = _metadata; _metadata = null;
                // The metadata is disposed even if releasing the owner throws.
                try { history.ReleaseOwner(); } finally { metadata?.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Requires the exact active issuer and a target that is the latest issued identity with a
    /// later epoch than the issuer, for example issuer epoch 4 and latest epoch 5.
    /// </summary>
    internal IssuerHandoff PrepareIssuerHandoff( NativeSessionIdentity issuer, NativeSessionIdentity target )
    {
        lock( _gate ) {
            RequireThread(); RequireLive();
            if( issuer == null || target == null ) throw new ArgumentNullException();
            if( _pendingIssuer != null || issuer.Epoch != _issuerEpoch || issuer.Nonce != _issuerNonce ||
                issuer.SessionDigest != _issuerDigest || !IsLatest( target ) ||
                target.SessionDigest != _latestDigest || target.Epoch <= _issuerEpoch )
                throw new InvalidOperationException( "Issuer handoff requires the exact active issuer and latest issued target." );
            // Checked before reserving, because the handoff takes one owner reference.
            if( _owners == int.MaxValue ) throw new InvalidOperationException( "Nonce history owner capacity exhausted." );
            IDisposable metadata = null;
            try {
                // With no budget the handoff cannot be prepared; the reserved metadata lives as
                // long as the handoff does.
                if( _budget == null || !_budget.TryReserve( 1024 + 2L * IntPtr.Size, out metadata ) )
                    throw new InvalidOperationException( "Issuer handoff storage unavailable before preparation." );
                var handoff = new IssuerHandoff( this, _issuerDigest, _latestDigest, target.Nonce, target.Epoch, metadata );
                // Clearing the local hands the reservation to the handoff, so the finally block
                // only disposes it when construction fails.
                _owners++; _pendingIssuer = handoff; metadata = null; return handoff;
            }
            finally { metadata?.Dispose(); }
        }
    }

    /// <summary>
    /// Fixed array of PerBlock nonces; Count counts the filled slots from the start.
    /// </summary>
    sealed class Block
    {
        internal int Count;
        internal Block Next;
        internal readonly Guid[] Values = new Guid[ PerBlock ];
    }
    /// <summary>
    /// Drops one owner; the last release clears every block, resets the identity fields and
    /// disposes the storage reservation.
    /// </summary>
    internal void ReleaseOwner()
    {
        lock( _gate ) {
            // Any nonzero result leaves the history intact for the remaining owners.
            if( --_owners != 0 ) return;
            // Each block's nonces are zeroed and its link cut before moving to the next block;
            // afterwards RequireLive throws ObjectDisposedException.
            for( var b = _first; b != null; ) { var n = b.Next; Array.Clear( b.Values, 0, b.Values.Length ); b.Next = null; b = n; }
            _first = _last = null; _nonce = _issuerNonce = Guid.Empty; 
            _epoch = _issuerEpoch = 0; _latestDigest = _issuerDigest=default;
            _storage?.Dispose(); _storage = null;
        }
    }
}
