/*
 * Runs one session with a native worker process over a framed pipe transport, where each request
 * must carry the session digest, epoch and the channel's next request sequence. Each exchange runs
 * under an admission lease, then records its reply into a transcript guarded by _transcriptGate:
 * the latest Prepare stage and the Begin, Apply and Seal steps of the current mutation. Later
 * calls build on that transcript, turning a stage into a voxel backend proxy, a preflighted Begin
 * into a conversation, and a sealed mutation into an Accept completion. A recovery path replays
 * one Prepare on a fresh channel and verifies it before building a recovered proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4;

public sealed partial class NativeWorkerPipeChannel : INativeWorkerChannel,IDisposable
{
    /// <summary>
    /// Supervisor whose disposal request makes every new exchange throw ObjectDisposedException;
    /// bound by BindManagedDisposalSupervisor and cleared when the channel is disposed.
    /// </summary>
    private NativeWorkerSupervisor _managedDisposalSupervisor;
    /// <summary>
    /// Prepare request and receipt from the most recent successful Prepare exchange;
    /// CreateVoxelBackend and the recovery methods require them to come from the immediately
    /// preceding exchange, then consume or verify them.
    /// </summary>
    private NativeRequest _nativeStageRequest;
    private NativeStageReceipt _nativeStageReceipt;
    private NativeProcessVoxelBackend _backendOwner;
    private NativeRecoveryBackendPreparation _recoveryBackendPreparation;
    /// <summary>
    /// Set to 1 by FaultCompletion; once set, exchanges and completion entry points refuse to run.
    /// </summary>
    private int _completionFaulted;
    /// <summary>
    /// Retained storage of decoded replies whose fields the transcript still references; each is
    /// disposed when its transcript entry is replaced or cleared, so the referenced reply data
    /// stays alive as long as the field observing it.
    /// </summary>
    private IDisposable _stageDecodedStorage;
    private IDisposable _readyDecodedStorage;
    private IDisposable _appliedDecodedStorage;
    private IDisposable _sealedDecodedStorage;
    private IDisposable _mutationInputStorage;
    /// <summary>
    /// Mutation transcript: the Begin, Apply and Seal requests with their decoded replies, recorded
    /// by ObserveMutationExchange only when each step directly follows the previous one in both
    /// request and transaction sequence.
    /// </summary>
    private NativeRequest _mutationBegin;
    private NativeRequest _mutationApply;
    private NativeRequest _mutationSeal;
    private NativeMutationReadyReplyBody _mutationReady;
    private NativeAppliedReplyBody _mutationApplied;
    private NativeSealedReplyBody _mutationSealed;
    private NativeMutationPreflightReplyBody _mutationPreflight;
    /// <summary>
    /// The deadline object the caller passed to a BeginPreparedMutation exchange, and the deadline
    /// carried by its received frames; a conversation must present the first by reference and runs
    /// under the second.
    /// </summary>
    private NativeDeadline _mutationCallerDeadline;
    private NativeDeadline _mutationEffectiveDeadline;
    /// <summary>
    /// Stamp captured on the caller thread before a BeginPreparedMutation exchange; the
    /// conversation takes its owner thread and frame from it.
    /// </summary>
    private NativeRootExecutionStamp _mutationRootStamp;
    /// <summary>
    /// Caller journal reservation bound at Begin; when present, MatchesRootReservation requires the
    /// journal's current reservation to be this same object.
    /// </summary>
    private NativeJournalReservation _mutationRootReservation;
    private readonly WindowsNativeWorkerTransport _transport;
    private readonly NativeSessionIdentity _identity;
    private readonly CancellationToken _cancellation;
    private readonly Action _closed;
    /// <summary>
    /// Set to 1 once by PrepareRecoveryReplayAsync; afterwards the admission predicate refuses
    /// ordinary exchanges, and only recovery replay, capture and recovered proxy preparation
    /// proceed.
    /// </summary>
    private int _recoveryOnly;
    private int _disposed;
    private readonly object _transcriptGate=new();
    /// <summary>
    /// Sequence the next outgoing request must carry. Hello uses 1, so a fresh channel after Hello
    /// expects 2, and after one Prepare expects 3. Advances by one per decoded reply and per
    /// successful rollback.
    /// </summary>
    private ulong _next=1;
    /// <summary>
    /// Transaction sequence the next Begin must carry; advanced by one after every Begin exchange,
    /// whatever its reply kind.
    /// </summary>
    private ulong _nextWireTransaction=1;
    /// <summary>
    /// Admits requests by kind and can be stopped, drained or claimed for shutdown; each lease
    /// taken from it holds the channel until the lease is disposed.
    /// </summary>
    private readonly NativeWorkerAdmissionGate _admission=new();
    private NativeWorkerPipeChannel(WindowsNativeWorkerTransport transport,NativeSessionIdentity identity,CancellationToken cancellation,Action closed)
    {
        _transport=transport;
        _identity=identity;
        _cancellation=cancellation;
        _closed=closed;
    }
    /// <summary>
    /// Hello is sent with request sequence 1 and transaction 0 through the normal exchange path,
    /// which also requires _next to still be 1. Any failure, including a reply of another kind,
    /// disposes the new channel before rethrowing, so callers only receive a channel that completed
    /// Hello.
    /// </summary>
    public static async Task<NativeWorkerPipeChannel> OpenAsync(
        WindowsNativeWorkerTransport transport,
        NativeSessionIdentity identity,
        NativeDeadline deadline,
        CancellationToken cancellation,
        Action closed=null)
    {
        if(transport==null||!transport.IsAuthenticated)
            throw new InvalidOperationException("Authenticate the held child before Hello.");
        if(identity==null)throw new ArgumentNullException(nameof(identity));
        var channel=new NativeWorkerPipeChannel(transport,identity,cancellation,closed);
        try
        {
            var hello=new NativeRequest(
                NativeRequestKind.Hello,
                identity.SessionDigest,
                identity.Epoch,
                requestSequence:1,
                transactionSequence:0,
                new NativeHelloBody(identity));
            var reply=await channel.ExchangeAsync(hello,deadline).ConfigureAwait(false);
            if(reply.Kind!=NativeReplyKind.Hello)
                throw new InvalidDataException("Worker did not authenticate its paired Hello identity.");
            return channel;
        }
        catch
        {
            channel.Dispose();
            throw;
        }
    }
    public ulong NextRequestSequence=>_next;
    internal ulong NextWireTransactionSequence=>_nextWireTransaction;

    internal void StopAdmission()
    {
        _admission.Stop();
    }
    internal Task DrainAsync(NativeDeadline deadline)
    {
        return _admission.DrainAsync(deadline);
    }
    /// <summary>
    /// The shutdown lease is claimed from the admission gate itself, so the exchange runs with
    /// ownsAdmission true and skips per-request admission and the proxy ownership comparison.
    /// Shutdown uses the current _next with transaction 0, and the lease is released whether the
    /// exchange succeeds or throws.
    /// </summary>
    internal async Task<NativeReply> ExchangeShutdownAsync(NativeDeadline deadline)
    {
        var lease=await _admission.ClaimShutdownAsync(deadline).ConfigureAwait(false);
        try
        {
            var shutdown=new NativeRequest(
                NativeRequestKind.Shutdown,
                _identity.SessionDigest,
                _identity.Epoch,
                _next,
                0,
                new NativeShutdownBody(NativeShutdownReason.Graceful));
            return await ExchangeAsync(shutdown,deadline,true).ConfigureAwait(false);
        }
        finally
        {
            lease?.Dispose();
        }
    }
    /// <summary>
    /// Returns only the Reply while disposing its NativeDecodedReply, so the charged storage behind
    /// the reply is released before the caller sees it; ExchangeOwned keeps that storage alive
    /// instead.
    /// </summary>
    public NativeReply Exchange(NativeRequest request,NativeDeadline deadline)
    {
        using NativeDecodedReply reply=ExchangeOwned(request,deadline);
        return reply.Reply;
    }
    /// <summary>
    /// Public exchanges run only while no backend proxy owns the channel; once CreateVoxelBackend
    /// installs an owner, requests must go through ExchangeForBackendOwned with that owner.
    /// </summary>
    public NativeDecodedReply ExchangeOwned(NativeRequest request,NativeDeadline deadline)
    {
        if(_backendOwner!=null)
            throw new InvalidOperationException("The native channel is owned by its root proxy.");
        return ExchangeForBackendOwned(request,deadline,null);
    }

    /// <summary>
    /// Runs one exchange for a backend proxy, or for no proxy when owner is null. A
    /// BeginPreparedMutation also captures a root stamp on the calling thread and is sent under a
    /// new Stopwatch-based deadline started from the caller's remaining time, while the caller's
    /// own deadline object is kept for the transcript so PrepareMutationConversation can match it
    /// by reference.
    /// </summary>
    internal NativeDecodedReply ExchangeForBackendOwned(
        NativeRequest request,
        NativeDeadline deadline,
        NativeProcessVoxelBackend owner,
        NativeJournalReservation reservation=null)
    {
        // The cast to object makes this a reference comparison, so a null owner matches only a
        // channel with no proxy installed.
        if((object)_backendOwner!=owner)
            throw new InvalidOperationException("Native request is not owned by this proxy.");
        if(owner!=null&&!owner.OwnsPreparingReservation(reservation))
            throw new InvalidOperationException("Native Begin must bind the exact root caller reservation.");
        NativeRootExecutionStamp root=request?.Kind==NativeRequestKind.BeginPreparedMutation
            ? NativeRootExecutionStamp.Capture()
            : null;
        NativeDeadline exchangeDeadline=deadline;
        if(root!=null)
        {
            if(deadline==null)throw new ArgumentNullException(nameof(deadline));
            exchangeDeadline=new NativeDeadline(
                System.Diagnostics.Stopwatch.GetTimestamp,
                System.Diagnostics.Stopwatch.Frequency,
                deadline.Remaining,
                TimeSpan.FromSeconds(2));
        }
        // The async core runs on the thread pool while the calling thread blocks until it
        // finishes; GetAwaiter().GetResult() rethrows the original exception rather than an
        // AggregateException.
        return Task.Run(()=>ExchangeOwnedAsyncCore(
            request,exchangeDeadline,rootStamp:root,originalCallerDeadline:deadline,
            expectedOwner:owner,rootReservation:reservation))
            .GetAwaiter().GetResult();
    }
    /// <summary>
    /// Internal Hello and Shutdown path; keeps only the Reply and disposes its decoded storage
    /// before returning.
    /// </summary>
    private async Task<NativeReply> ExchangeAsync(
        NativeRequest request,
        NativeDeadline deadline,
        bool ownsAdmission=false,
        NativeRootExecutionStamp rootStamp=null,
        NativeDeadline originalCallerDeadline=null)
    {
        using NativeDecodedReply reply=await ExchangeOwnedAsyncCore(
            request,deadline,ownsAdmission,rootStamp,originalCallerDeadline)
            .ConfigureAwait(false);
        return reply.Reply;
    }
    // Each NativeDecodedReply owns copied bytes plus every charged collection
    // created directly by this exchange.  Observing fields must never outlive
    // its using scope; retaining their enclosing object retains that storage.
    private async Task<NativeDecodedReply> ExchangeOwnedAsyncCore(
        NativeRequest request,
        NativeDeadline deadline,
        bool ownsAdmission=false,
        NativeRootExecutionStamp rootStamp=null,
        NativeDeadline originalCallerDeadline=null,
        NativeProcessVoxelBackend expectedOwner=null,
        NativeJournalReservation rootReservation=null,
        bool recoveryReplay=false)
    {
        // Disposal and fault are checked both before and after entering admission, since waiting
        // for admission can span a disposal. The method then validates sequences, sends the
        // encoded frames, receives and decodes the reply, advances _next, records the transcript
        // and transfers the decoded reply to the caller.
        if(IsManagedDisposalRequested||
            Volatile.Read(ref _disposed)!=0)
            throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
        if(IsCompletionFaulted)
            throw new InvalidOperationException("Worker completion admission is permanently faulted.");
        if(request==null)throw new ArgumentNullException(nameof(request));
        // Unless the caller already holds admission, a lease is entered whose predicate requires
        // the current backend owner to be expectedOwner and the channel to be either ordinary or
        // serving a recovery replay.
        using var exchangeAdmission=ownsAdmission
            ? null
            : _admission.EnterOwned(request.Kind,()=>
                (object)_backendOwner==expectedOwner
                &&((Volatile.Read(ref _recoveryOnly)==0)|recoveryReplay));
        NativeDecodedReply decoded=null;
        try
        {
            if(IsManagedDisposalRequested||
                Volatile.Read(ref _disposed)!=0)
                throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
            if(!ownsAdmission&&(object)_backendOwner!=expectedOwner)
                throw new InvalidOperationException("Native request is not owned by the current proxy.");
            try
            {
                WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
                // Example: after Hello and one Prepare, _next is 3, so only a request carrying
                // sequence 3 with this session's digest and epoch is sent; Hello passes only while
                // _next is still 1.
                if(request==null||request.SessionDigest!=_identity.SessionDigest
                    ||request.Epoch!=_identity.Epoch
                    ||request.RequestSequence!=_next
                    ||(request.Kind==NativeRequestKind.Hello&&_next!=1))
                    throw new InvalidDataException("Worker request is not the next message of this session.");
                if(request.Kind==NativeRequestKind.BeginMutation
                    ||request.Kind==NativeRequestKind.BeginPreparedMutation)
                {
                    // A Begin must carry _nextWireTransaction; ulong.MaxValue is refused because
                    // ObserveMutationExchange advances the counter with checked arithmetic after
                    // the reply.
                    if(request.TransactionSequence!=_nextWireTransaction
                        ||_nextWireTransaction==ulong.MaxValue)
                        throw new InvalidDataException("Worker Begin must use this child's next transaction sequence.");
                }
                // Encoding is charged against the transport's shared storage budget, and the
                // encoded frames are disposed as soon as they are sent.
                var frames=NativeProcessProtocol.EncodeOwned(request,
                    new NativeProtocolReadContext(deadline,_cancellation,_transport.StorageBudget));
                using(frames)
                {
                    await _transport.SendFramesAsync(frames,deadline,_cancellation).ConfigureAwait(false);
                }
                var received=await _transport.ReceiveFramesAsync(deadline,_cancellation).ConfigureAwait(false);
                using(received)
                {
                    var readContext=new NativeProtocolReadContext(
                        received.Deadline,_cancellation,_transport.StorageBudget);
                    // The reply is decoded against this session's identity and the exact request,
                    // under the deadline carried by the received frames; the decoded reply owns
                    // storage charged to the same budget.
                    if(!NativeProcessProtocol.TryDecodeReplyOwned(received,_identity,request,readContext,
                        out decoded,out string error))
                        throw new InvalidDataException("Worker reply protocol failure: "+error);
                    WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
                    var replyResult=decoded.Reply;
                    // The sequence advances only after a reply decoded successfully; checked
                    // arithmetic turns an overflow into an exception, which disposes the channel
                    // like any other failure.
                    _next=checked(_next+1);
                    // For Begin, the transcript keeps the caller's original deadline when one was
                    // passed, and the received frames' deadline as the effective bound.
                    ObserveMutationExchange(request,replyResult,
                        originalCallerDeadline??deadline,received.Deadline,rootStamp,decoded,rootReservation);
                    // Liveness is checked again after recording, so cancellation or expiry during
                    // recording still fails the exchange and disposes the channel.
                    WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
                    // Clearing decoded before returning hands ownership to the caller; the finally
                    // below then disposes only a reply that was not handed over.
                    var result=decoded;
                    decoded=null;
                    return result;
                }
            }
            catch
            {
                // Every failure after admission, including a bad sequence or a protocol error,
                // disposes the channel, so later calls throw ObjectDisposedException.
                Dispose();
                throw;
            }
            finally
            {
                decoded?.Dispose();
            }
        }
        finally
        {
            exchangeAdmission?.Dispose();
        }
    }
    /// <summary>
    /// Runs once: the exchange on _disposed lets only the first caller proceed. The supervisor is
    /// detached, then under the transcript gate the proxy owner, stage and mutation transcript are
    /// dropped and their retained reply storage released. The transport is disposed last, and the
    /// closed callback runs even if that disposal throws.
    /// </summary>
    public void Dispose()
    {
        if(Interlocked.Exchange(ref _disposed,1)!=0)
            return;
        Volatile.Write(ref _managedDisposalSupervisor,null);
        lock(_transcriptGate)
        {
            _backendOwner=null;
            _nativeStageRequest=null;
            _nativeStageReceipt=null;
            _stageDecodedStorage?.Dispose();
            _stageDecodedStorage=null;
            ClearMutationTranscript();
        }
        try
        {
            _transport.Dispose();
        }
        finally
        {
            _closed?.Invoke();
        }
    }
    /// <summary>
    /// Opens a caller-owned conversation behind the native pipe's exact
    /// synchronous preflight.  The channel remains unavailable until this
    /// returned object is completed or disposed.
    /// </summary>
    public NativeWorkerPreparedConversation PrepareMutationConversation(
        IReadOnlyList<NativeChunkImage> expectedBeforeImages,
        FrozenContentRegistry content,
        NativeDeadline originalDeadline,
        INativeAcceptanceJournal journal)
    {
        // Turns the transcript of the immediately preceding BeginPreparedMutation exchange into a
        // conversation, after re-checking what the worker reported against the caller's own data.
        // held records whether a Begin transcript existed; if a check fails while one did,
        // completion is faulted permanently and the transport closed, while a failure without one
        // only releases the lease.
        ContentHandle handle=default;
        lock(_transcriptGate)
        {
            if(Volatile.Read(ref _disposed)!=0)
                throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
            if(IsCompletionFaulted)
                throw new InvalidOperationException("Worker completion admission is permanently faulted.");
            // The lease is entered with the Apply kind and, on success, passes to the conversation
            // instead of being disposed here, so the channel stays admitted to that conversation
            // until it retires.
            var lease=_admission.Enter(NativeRequestKind.Apply);
            bool held=_mutationBegin!=null;
            try
            {
                using var scope=NativeStableDecodeScope.Enter(StorageBudget,null);
                if(_mutationBegin is not {Kind:NativeRequestKind.BeginPreparedMutation}
                    ||_mutationPreflight==null
                    ||_mutationRootStamp==null)
                    throw new InvalidOperationException(
                        "Conversation requires this channel's actual synchronous native preflight.");
                _mutationRootStamp.RequireCurrent();
                // The deadline must be the very object the caller passed to Begin, not an equal
                // one; the effective deadline recorded from the received frames is what the checks
                // below run under.
                if(!ReferenceEquals(originalDeadline,_mutationCallerDeadline)
                    ||_mutationEffectiveDeadline==null)
                    throw new InvalidDataException(
                        "Conversation must retain Begin's original deadline, including the peer's tighter bound.");
                WindowsNativeWorkerJob.CheckActive(_mutationEffectiveDeadline,_cancellation);
                // Requires that nothing was exchanged since Begin and leaves room for the
                // sequences that follow. Example: Begin at 10 requires _next to be 11; the
                // conversation then uses 11 for Apply, 12 for Seal and 13 for Accept.
                if(_mutationBegin.RequestSequence>ulong.MaxValue-4
                    ||_next!=_mutationBegin.RequestSequence+1)
                    throw new InvalidDataException(
                        "Preflight must immediately precede the reserved conversation.");
                if(content==null
                    ||content.MappingHash!=_identity.MappingHash
                    ||content.ContentHash!=_identity.ContentHash)
                    throw new InvalidDataException(
                        "Preflight requires the session's own frozen registry.");
                var intent=((NativeBeginPreparedMutationBody)_mutationBegin.Body).Intent;
                // The caller's images are copied with a bound of 256, refused if any is null, and
                // sorted by coordinate before being compared exactly with the worker's preflight
                // before images.
                var expected=NativeProcessCanonical.CopyBounded(
                    expectedBeforeImages,256,nameof(expectedBeforeImages));
                if(System.Linq.Enumerable.Any(expected,
                    static image=>image==null))
                    throw new InvalidDataException("Root before images cannot be null.");
                Array.Sort(expected,static (a,b)=>a.Coordinate.CompareTo(b.Coordinate));
                NativeWorkerPreflightImages.RequireExact(
                    expected,_mutationPreflight.BeforeImages);
                intent.RequireProposed(
                    _mutationPreflight.BeforeImages,
                    _mutationPreflight.ProposedImages,
                    _mutationPreflight.OwnerStamp);
                // The reservation digest reported by the worker is recomputed locally from the
                // session identity, Begin's transaction and request sequences, the intent, the
                // owner stamp and both image sets, and must match.
                if(_mutationPreflight.ReservationDigest!=
                    NativePreflightDigest.ComputeReservationDigest(
                    _identity,
                    _mutationBegin.TransactionSequence,
                    _mutationBegin.RequestSequence,
                    intent,
                    _mutationPreflight.OwnerStamp,
                    _mutationPreflight.BeforeImages,
                    _mutationPreflight.ProposedImages))
                    throw new InvalidDataException("Actual preflight reservation commitment differs.");
                // Every before and proposed payload is decoded, and each of its content keys must
                // resolve in the caller's registry to a voxel declaration; the handle is reused
                // across lookups, and liveness is checked per image.
                foreach(var image in System.Linq.Enumerable.Concat(
                    _mutationPreflight.BeforeImages,_mutationPreflight.ProposedImages))
                {
                    WindowsNativeWorkerJob.CheckActive(_mutationEffectiveDeadline,_cancellation);
                    var decodedChunk=VoxelPlay4ChunkCodec.DecodeStable(image.PayloadOwned);
                    foreach(var key in decodedChunk.ContentKeys)
                    {
                        if(!content.TryResolve(key,ref handle)
                            ||content.GetDeclaration(handle).Kind!=ContentKind.Voxel)
                            throw new InvalidDataException(
                                "Native preflight content is not an own frozen voxel declaration.");
                    }
                }
                if(journal==null||journal.IsFaulted
                    ||journal.Identity.SessionDigest!=_identity.SessionDigest
                    ||journal.Identity.Epoch!=_identity.Epoch)
                    throw new ArgumentException("Preflight requires its own healthy authority journal.",nameof(journal));
                NativeJournalReservation current=journal.CurrentReservation;
                // The journal's current reservation must be unaccepted, match the Begin
                // transaction through MatchesRootReservation, belong to this session and epoch,
                // and list the same target coordinates in the same order as the intent.
                if(current==null||current.IsAccepted
                    ||!MatchesRootReservation(current,_mutationBegin.TransactionSequence)
                    ||current.Intent.Identity.SessionDigest!=_identity.SessionDigest
                    ||current.Intent.Identity.Epoch!=_identity.Epoch
                    ||!System.Linq.Enumerable.SequenceEqual(
                        System.Linq.Enumerable.Select(current.Intent.Targets,
                            static target=>target.Coordinate),
                        System.Linq.Enumerable.Select(
                            intent.Targets,
                            static target=>target.Coordinate)))
                    throw new ArgumentException(
                        "Preflight requires the exact unaccepted caller reservation.",nameof(journal));
                // Before images are staged onto the reservation only when a root reservation was
                // bound at Begin.
                if(_mutationRootReservation!=null)
                    current.StageBeforeImages(expected);
                var conversation=new NativeWorkerPreparedConversation(
                    this,lease,_mutationBegin,_mutationPreflight,
                    _mutationEffectiveDeadline,_mutationRootStamp,journal,current);
                return conversation;
            }
            catch
            {
                if(held)
                {
                    FaultCompletion();
                    _transport.Dispose();
                }
                lease.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// False when no supervisor is bound.
    /// </summary>
    private bool IsManagedDisposalRequested=>
        Volatile.Read(ref _managedDisposalSupervisor)?.IsManagedDisposalRequested??false;

    /// <summary>
    /// Binding is idempotent for the same supervisor and refused for a different one. Disposal is
    /// checked again after the compare-exchange because Dispose clears this field; if Dispose ran
    /// in between, the binding is undone so the disposed channel is left without a supervisor.
    /// </summary>
    internal void BindManagedDisposalSupervisor(NativeWorkerSupervisor supervisor)
    {
        if(supervisor==null)throw new ArgumentNullException(nameof(supervisor));
        if(Volatile.Read(ref _disposed)!=0)
            throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
        var previous=Interlocked.CompareExchange(ref _managedDisposalSupervisor,supervisor,null);
        if(previous!=null&&!ReferenceEquals(previous,supervisor))
            throw new InvalidOperationException("Channel already belongs to another managed disposal supervisor.");
        if(Volatile.Read(ref _disposed)!=0)
        {
            Interlocked.CompareExchange(ref _managedDisposalSupervisor,null,supervisor);
            throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
        }
    }

    internal NativeStorageBudget StorageBudget=>_transport.StorageBudget;

    /// <summary>
    /// Converts the stage of the immediately preceding Prepare exchange into the channel's single
    /// backend proxy. A baseline is built from that stage, the proxy becomes _backendOwner, and the
    /// stage fields and their retained storage are released, so the same stage cannot yield a
    /// second proxy. Recovery-only channels are refused. The baseline's construction owner is
    /// released whether or not the proxy was created.
    /// </summary>
    public NativeProcessVoxelBackend CreateVoxelBackend(
        NativeArrivalValidationContext ownContext,
        FrozenContentRegistry content,
        ChunkRevisionStore revisions)
    {
        lock(_transcriptGate)
        {
            using var lease=_admission.Enter(NativeRequestKind.Prepare);
            using var scope=NativeStableDecodeScope.Enter(StorageBudget,null);
            if(Volatile.Read(ref _recoveryOnly)!=0)
                throw new InvalidOperationException("A recovery-only channel cannot export an ordinary baseline proxy.");
            // Example: a Prepare sent at sequence 2 leaves _next at 3, so this check passes; any
            // exchange after it moves _next and the proxy is refused. The MaxValue test keeps the
            // +1 from wrapping.
            if(_backendOwner!=null||_nativeStageRequest==null||_nativeStageReceipt==null
                ||_nativeStageRequest.RequestSequence==ulong.MaxValue
                ||_next!=_nativeStageRequest.RequestSequence+1
                ||!IsHealthyForProxy)
                throw new InvalidOperationException(
                    "A proxy requires this channel's actual current prepared stage and held child.");
            var baseline=new NativeRecoveryBaseline(_nativeStageRequest,_nativeStageReceipt,ownContext,StorageBudget);
            try
            {
                _backendOwner=new NativeProcessVoxelBackend(this,_identity,content,revisions,baseline,null,null);
                _nativeStageRequest=null;
                _nativeStageReceipt=null;
                _stageDecodedStorage?.Dispose();
                _stageDecodedStorage=null;
                return _backendOwner;
            }
            finally
            {
                baseline.ReleaseConstructionOwner();
            }
        }
    }

    /// <summary>
    /// Verifies and captures the stage produced by PrepareRecoveryReplayAsync. It requires a
    /// recovery-only channel with _next at 3 (Hello, then the replayed Prepare), no proxy or
    /// mutation, a stage whose body is the replay's own request object, and the source's storage
    /// budget. The stage is validated semantically, and its before and after images are compared in
    /// full with the source's generated images and the replay's expected images.
    /// </summary>
    public NativeRecoveryBaselineOwner CaptureRecoveryBaseline(
        NativeRecoveryBaseline source,
        NativeReplayRequestOwner replay,
        NativeDeadline deadline)
    {
        if(source==null||replay==null||deadline==null)
            throw new ArgumentNullException();
        source.RequireLatestReplay(replay);
        using var operation=replay.RetainOperation(source);
        using var lease=_admission.EnterOwned(NativeRequestKind.Prepare,()=>_backendOwner==null);
        lock(_transcriptGate)
        {
            CheckReplayActive(deadline,replay,source);
            if(_recoveryOnly!=1||_next!=3||_backendOwner!=null||_mutationBegin!=null
                ||_nativeStageRequest==null||_nativeStageReceipt==null
                ||!ReferenceEquals(_nativeStageRequest.Body,replay.Request)
                ||!ReferenceEquals(StorageBudget,source.StorageBudget))
                throw new InvalidOperationException(
                    "Capture requires the exact recovery-only current Prepared transcript and shared budget.");
            using var scope=NativeStableDecodeScope.Enter(StorageBudget,null);
            VoxelBackendResult validation=NativeStageReceiptValidator.Validate(
                _nativeStageRequest,_nativeStageReceipt,source.ArrivalContext);
            if(!validation.IsSuccess)
                throw new InvalidOperationException(
                    "Captured recovery stage failed semantic validation: "+validation.Message);
            RequireReplayImages(source.GeneratedImages,_nativeStageReceipt.BeforeImages,deadline,replay,source);
            RequireReplayImages(replay.ExpectedImages,_nativeStageReceipt.AfterImages,deadline,replay,source);
            NativeRecoveryBaselineOwner captured=null;
            try
            {
                // After capture, the replay is re-checked to be active and still the source's
                // latest; if either check throws, the finally disposes the captured owner, because
                // captured is cleared only on success.
                captured=NativeRecoveryBaseline.CaptureOwned(_nativeStageRequest,_nativeStageReceipt,source,replay);
                CheckReplayActive(deadline,replay,source);
                source.RequireLatestReplay(replay);
                var result=captured;
                captured=null;
                return result;
            }
            finally
            {
                captured?.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds a recovered proxy from the fresh baseline on a recovery-only channel and records it
    /// as the single pending recovery preparation. Capacity for the proxy's object graph is
    /// reserved from the shared budget before anything is built, sized by ModelBytes for 1 to 256
    /// selected revisions. Locals are set to null as ownership passes to the backend and then to
    /// the preparation, so the finally blocks dispose only what was not handed over.
    /// </summary>
    internal NativeRecoveryBackendPreparation PrepareRecoveryBackend(
        NativeRecoveryBaseline source,
        NativeReplayRequestOwner replay,
        NativeRecoveryBaseline fresh,
        FrozenContentRegistry content,
        INativeBaselineBoundJournal journal,
        IReadOnlyList<ChunkRevisionRecoveryValue> selected,
        NativeDeadline deadline)
    {
        if(source==null||replay==null||fresh==null||content==null
            ||journal==null||selected==null||deadline==null)
            throw new ArgumentNullException();
        NativeStorageBudget budget=source.StorageBudget;
        IDisposable capacity;
        if(budget==null||selected.Count<=0||selected.Count>256
            ||!budget.TryReserve(NativeRecoveryBackendPreparation.ModelBytes(selected.Count),out capacity))
            throw new InvalidOperationException("Recovered proxy object graph capacity unavailable before construction.");
        IDisposable replayOperation=null;
        IDisposable freshStorage=null;
        NativeProcessVoxelBackend backend=null;
        NativeRecoveryBackendPreparation preparation=null;
        bool locked=false;
        try
        {
            replayOperation=replay.RetainOperation(source);
            freshStorage=fresh.RetainStorage();
            // The gate is taken with a timeout equal to the deadline's remaining time; on timeout
            // the method throws OperationCanceledException, and the finally releases the reserved
            // capacity, the replay operation and the retained storage.
            if(!Monitor.TryEnter(_transcriptGate,deadline.Remaining))
                throw new OperationCanceledException("Recovery proxy transcript gate deadline expired.");
            locked=true;
            using var lease=_admission.EnterOwned(NativeRequestKind.Prepare,()=>_backendOwner==null);
            // Inputs are checked before and after constructing the backend, so a replay retired,
            // or a child turned unhealthy, during construction is caught before the preparation is
            // published.
            RequireRecoveryBackendInputs(source,fresh,replay,journal,deadline);
            if(_recoveryBackendPreparation!=null
                ||selected.Count!=fresh.InitialImages.Count
                ||content.MappingHash!=fresh.Request.Identity.MappingHash
                ||content.ContentHash!=fresh.Request.Identity.ContentHash)
                throw new InvalidOperationException("Recovery proxy requires one exact destination and frozen content.");
            // Example: if the fresh initial images sit at coordinates A, B and C, selected must
            // hold revisions for A, B and C in that order; any other order is refused.
            for(int index=0;index<selected.Count;index++)
            {
                if(selected[index].Coordinate!=fresh.InitialImages[index].Coordinate)
                    throw new InvalidOperationException("Recovered proxy revision vector differs from its full closure.");
            }
            backend=new NativeProcessVoxelBackend(this,_identity,content,journal.RevisionStore,fresh,selected,freshStorage);
            freshStorage=null;
            backend.BindPreparedRecoveryJournal(journal);
            RequireRecoveryBackendInputs(source,fresh,replay,journal,deadline);
            preparation=new NativeRecoveryBackendPreparation(
                this,backend,source,fresh,replay,journal,replayOperation,capacity);
            backend=null;
            replayOperation=null;
            capacity=null;
            _recoveryBackendPreparation=preparation;
            var result=preparation;
            preparation=null;
            return result;
        }
        finally
        {
            // Each disposal sits in its own finally, so a throwing dispose does not skip the rest.
            // The admission lease, declared inside the try, is already released here; the gate is
            // exited after the backend is disposed and before the retained storage, replay
            // operation and capacity.
            try
            {
                preparation?.Dispose();
            }
            finally
            {
                try
                {
                    backend?.Dispose();
                }
                finally
                {
                    if(locked)
                        Monitor.Exit(_transcriptGate);
                    try
                    {
                        freshStorage?.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            replayOperation?.Dispose();
                        }
                        finally
                        {
                            capacity?.Dispose();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rechecks replay liveness and the recovery phase around a loop requiring each fresh initial
    /// and generated image to be the very object held, at the same index, in the current stage
    /// receipt's after and before images.
    /// </summary>
    private void RequireRecoveryBackendInputs(
        NativeRecoveryBaseline source,
        NativeRecoveryBaseline fresh,
        NativeReplayRequestOwner replay,
        INativeBaselineBoundJournal journal,
        NativeDeadline deadline)
    {
        CheckReplayActive(deadline,replay,source);
        RequireRecoveryBackendPhase(source,fresh,replay,journal);
        for(int index=0;index<fresh.InitialImages.Count;index++)
        {
            if(!ReferenceEquals(_nativeStageReceipt.AfterImages[index],fresh.InitialImages[index])
                ||!ReferenceEquals(_nativeStageReceipt.BeforeImages[index],fresh.GeneratedImages[index]))
                throw new InvalidOperationException(
                    "Recovered proxy baseline images are not its actual current native stage objects.");
        }
        CheckReplayActive(deadline,replay,source);
        RequireRecoveryBackendPhase(source,fresh,replay,journal);
    }

    /// <summary>
    /// Phase rule shared by recovered proxy preparation and validation: a healthy child whose
    /// replay still owns the source; a recovery-only channel at _next 3 with no proxy or mutation;
    /// a stage whose body is the replay request; and a fresh baseline with the replay's identity,
    /// bound to the journal, using the same budget and holding as many images as the receipt.
    /// </summary>
    private void RequireRecoveryBackendPhase(
        NativeRecoveryBaseline source,
        NativeRecoveryBaseline fresh,
        NativeReplayRequestOwner replay,
        INativeBaselineBoundJournal journal)
    {
        if(!IsHealthyForProxy||!replay.OwnsBaseline(source))
            throw new InvalidOperationException("Recovery child or replay permission retired.");
        source.RequireLatestReplay(replay);
        if(_recoveryOnly!=1||_next!=3||_backendOwner!=null||_mutationBegin!=null
            ||_nativeStageRequest==null||_nativeStageReceipt==null
            ||!ReferenceEquals(_nativeStageRequest.Body,replay.Request)
            ||!ReferenceEquals(fresh.Request.Identity,replay.Request.Identity)
            ||!ReferenceEquals(journal.RecoveryBaseline,fresh)
            ||!ReferenceEquals(StorageBudget,fresh.StorageBudget)
            ||_nativeStageReceipt.AfterImages.Count!=fresh.InitialImages.Count
            ||_nativeStageReceipt.BeforeImages.Count!=fresh.GeneratedImages.Count)
            throw new InvalidOperationException(
                "Recovered proxy requires its exact recovery-only Prepared transcript, fresh baseline, journal and shared budget.");
    }

    /// <summary>
    /// Re-runs the input checks under the gate and admission and confirms that the recorded
    /// preparation is still the given one; a timed-out gate wait throws OperationCanceledException.
    /// </summary>
    internal void ValidateRecoveryBackend(
        NativeRecoveryBackendPreparation prepared,
        NativeRecoveryBaseline source,
        NativeRecoveryBaseline fresh,
        NativeReplayRequestOwner replay,
        INativeBaselineBoundJournal journal,
        NativeDeadline deadline)
    {
        if(deadline==null)throw new ArgumentNullException(nameof(deadline));
        if(!Monitor.TryEnter(_transcriptGate,deadline.Remaining))
            throw new OperationCanceledException("Recovery proxy validation gate deadline expired.");
        try
        {
            using var lease=_admission.EnterOwned(NativeRequestKind.Prepare,()=>_backendOwner==null);
            RequireRecoveryBackendInputs(source,fresh,replay,journal,deadline);
            if(!ReferenceEquals(_recoveryBackendPreparation,prepared))
                throw new InvalidOperationException("Recovery proxy claim changed.");
        }
        finally
        {
            Monitor.Exit(_transcriptGate);
        }
    }

    /// <summary>
    /// Clears the pending preparation only if it is still the given one, so a stale release leaves
    /// another preparation in place.
    /// </summary>
    internal void ReleaseRecoveryBackend(NativeRecoveryBackendPreparation prepared)
    {
        Interlocked.CompareExchange(ref _recoveryBackendPreparation,null,prepared);
    }

    /// <summary>
    /// True only while the given preparation is pending, no proxy exists, the channel is
    /// recovery-only at _next 3, and the child is healthy.
    /// </summary>
    internal bool OwnsRecoveryBackend(NativeRecoveryBackendPreparation prepared)
    {
        return ReferenceEquals(_recoveryBackendPreparation,prepared)
            &&_backendOwner==null
            &&_recoveryOnly==1
            &&_next==3
            &&IsHealthyForProxy;
    }

    public bool IsCompletionFaulted=>Volatile.Read(ref _completionFaulted)!=0;

    /// <summary>
    /// Enters Accept admission and hands the lease to the completion; if validation throws, the
    /// lease is disposed here instead.
    /// </summary>
    private NativeWorkerAcceptedCompletion PrepareAcceptedCompletionCore(
        NativeRequest acceptRequest,
        NativeDeadline deadline,
        INativeAcceptanceJournal journal)
    {
        if(Volatile.Read(ref _disposed)!=0)
            throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
        if(IsCompletionFaulted)
            throw new InvalidOperationException("Worker completion admission is permanently faulted.");
        if(acceptRequest==null)throw new ArgumentNullException(nameof(acceptRequest));
        if(journal==null)throw new ArgumentNullException(nameof(journal));
        var lease=_admission.Enter(NativeRequestKind.Accept);
        try
        {
            return PrepareAcceptedCompletionOwned(acceptRequest,deadline,journal,lease,null);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates an Accept request against channel state and journal, then creates the completion
    /// that takes ownership of the admission lease. The request must carry the exact next sequence
    /// and an Accept disposition, and the journal's current unaccepted reservation must match the
    /// transaction and list the disposition's expected notification coordinates in order. Accepted
    /// images, when given, are staged onto the reservation first.
    /// </summary>
    private NativeWorkerAcceptedCompletion PrepareAcceptedCompletionOwned(
        NativeRequest acceptRequest,
        NativeDeadline deadline,
        INativeAcceptanceJournal journal,
        IDisposable admission,
        IReadOnlyList<NativeChunkImage> acceptedImages)
    {
        WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
        if(acceptRequest.Kind!=NativeRequestKind.Accept
            ||acceptRequest.SessionDigest!=_identity.SessionDigest
            ||acceptRequest.Epoch!=_identity.Epoch
            ||acceptRequest.RequestSequence!=_next
            ||_next==ulong.MaxValue
            ||acceptRequest.Body is not NativeDispositionBody disposition
            ||disposition.Disposition!=NativeDisposition.Accept)
            throw new InvalidDataException("Completion must reserve this channel's exact next Accept sequence.");
        if(journal==null||journal.IsFaulted
            ||journal.Identity.SessionDigest!=_identity.SessionDigest
            ||journal.Identity.Epoch!=_identity.Epoch)
            throw new ArgumentException("Completion requires its own healthy authority journal.",nameof(journal));
        NativeJournalReservation current=journal.CurrentReservation;
        if(current==null||current.IsAccepted
            ||current.Intent.Identity.SessionDigest!=_identity.SessionDigest
            ||current.Intent.Identity.Epoch!=_identity.Epoch
            ||!MatchesRootReservation(current,acceptRequest.TransactionSequence)
            ||!System.Linq.Enumerable.SequenceEqual(
                System.Linq.Enumerable.Select(current.Intent.Targets,
                    static target=>target.Coordinate),
                disposition.ExpectedNotificationCoordinates))
            throw new ArgumentException(
                "Completion requires the exact unaccepted current caller reservation.",nameof(journal));
        if(acceptedImages!=null)
            current.StageAcceptedImages(acceptedImages);
        return new NativeWorkerAcceptedCompletion(
            this,admission,acceptRequest,deadline,journal,current,acceptedImages);
    }

    /// <summary>
    /// Permanent fault: the mutation transcript is cleared, the flag is set so exchanges and
    /// completion entry points refuse, admission is stopped, and the transport's reserved
    /// completion is faulted.
    /// </summary>
    private void FaultCompletion()
    {
        ClearMutationTranscript();
        Volatile.Write(ref _completionFaulted,1);
        _admission.Stop();
        _transport.FaultReservedCompletion();
    }

    /// <summary>
    /// Retains snapshot input storage for the proxy's exact recorded Begin, only for a snapshot
    /// intent and only once; the retained storage is released whenever the mutation transcript is
    /// cleared.
    /// </summary>
    internal void BindMutationInputStorage(
        NativeProcessVoxelBackend owner,
        NativeRequest begin,
        NativeSnapshotInputStorage storage)
    {
        lock(_transcriptGate)
        {
            if(storage==null
                ||Volatile.Read(ref _disposed)!=0
                ||(object)_backendOwner!=owner
                ||!ReferenceEquals(_mutationBegin,begin)
                ||begin.Body is not NativeBeginPreparedMutationBody body
                ||body.Intent.Kind!=NativeMutationIntentKind.Snapshot
                ||_mutationInputStorage!=null)
                throw new InvalidOperationException(
                    "Snapshot storage requires this proxy's exact observed Begin transcript.");
            _mutationInputStorage=storage.Retain();
        }
    }

    /// <summary>
    /// Without a root reservation from Begin, a reservation matches when its intent's transaction
    /// id equals the wire transaction; with one, it must be that same object and the recorded Begin
    /// must carry the wire transaction. Null never matches.
    /// </summary>
    private bool MatchesRootReservation(NativeJournalReservation reservation,ulong wireTransaction)
    {
        if(reservation==null)
            return false;
        if(_mutationRootReservation==null)
            return reservation.Intent.TransactionId==wireTransaction;
        if(!ReferenceEquals(_mutationRootReservation,reservation))
            return false;
        var begin=_mutationBegin;
        return begin!=null&&begin.TransactionSequence==wireTransaction;
    }

    /// <summary>
    /// Builds the Accept step for a mutation driven exchange by exchange. The full Begin, Ready,
    /// Apply, Applied, Seal and Sealed transcript is validated against the caller's before images
    /// and registry, Seal must be the last exchange, and Accept is built from the sealed receipt.
    /// Example: Seal sent at 14 leaves _next at 15, so Accept carries 15. A failure with a recorded
    /// Seal faults completion permanently.
    /// </summary>
    public NativeWorkerAcceptedCompletion PrepareAcceptedCompletion(
        IReadOnlyList<NativeChunkImage> expectedBeforeImages,
        FrozenContentRegistry content,
        NativeDeadline deadline,
        INativeAcceptanceJournal journal)
    {
        lock(_transcriptGate)
        {
            if(Volatile.Read(ref _disposed)!=0)
                throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
            if(IsCompletionFaulted)
                throw new InvalidOperationException("Worker completion admission is permanently faulted.");
            var lease=_admission.Enter(NativeRequestKind.Accept);
            bool held=_mutationSeal!=null;
            try
            {
                using var scope=NativeStableDecodeScope.Enter(StorageBudget,null);
                if(!held)
                    throw new InvalidOperationException(
                        "Completion requires this channel's actual matched mutation transcript.");
                var validated=NativeMutationSealValidator.Validate(
                    _identity,_mutationBegin,_mutationReady,_mutationApply,_mutationApplied,
                    _mutationSeal,_mutationSealed,expectedBeforeImages,content);
                if(_mutationSeal.RequestSequence==ulong.MaxValue
                    ||_next!=_mutationSeal.RequestSequence+1)
                    throw new InvalidDataException("Seal is not immediately before the next Accept.");
                var receipt=_mutationSealed.Receipt;
                var acceptRequest=new NativeRequest(
                    NativeRequestKind.Accept,_identity.SessionDigest,_identity.Epoch,
                    _next,receipt.TransactionSequence,
                    new NativeDispositionBody(NativeDisposition.Accept,receipt.SealDigest,
                        receipt.NotificationCoordinates,receipt.OwnerStamp));
                return PrepareAcceptedCompletionOwned(acceptRequest,deadline,journal,lease,validated.AfterImages);
            }
            catch
            {
                if(held)
                    FaultCompletion();
                lease.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Records a decoded exchange into the transcript under the gate. Every Begin advances the wire
    /// transaction counter. A Prepared reply replaces the stage, retaining the new storage before
    /// releasing the old. A preflight or ready reply to Begin starts a new mutation transcript;
    /// Applied and Sealed replies extend it only when they directly follow the recorded step.
    /// Everything else, Prepare included, falls through to clearing the mutation transcript.
    /// </summary>
    private void ObserveMutationExchange(
        NativeRequest request,
        NativeReply reply,
        NativeDeadline callerDeadline,
        NativeDeadline effectiveDeadline,
        NativeRootExecutionStamp rootStamp,
        NativeDecodedReply ownedReply,
        NativeJournalReservation rootReservation)
    {
        lock(_transcriptGate)
        {
            if(Volatile.Read(ref _disposed)!=0)
                throw new ObjectDisposedException(nameof(NativeWorkerPipeChannel));
            if(request.Kind==NativeRequestKind.BeginMutation
                ||request.Kind==NativeRequestKind.BeginPreparedMutation)
                _nextWireTransaction=checked(_nextWireTransaction+1);
            if(request.Kind==NativeRequestKind.Prepare
                &&reply.Body is NativePreparedReplyBody prepared)
            {
                _nativeStageRequest=request;
                _nativeStageReceipt=prepared.Receipt;
                var previous=_stageDecodedStorage;
                _stageDecodedStorage=ownedReply.RetainStorage();
                previous?.Dispose();
            }
            if(request.Kind==NativeRequestKind.BeginPreparedMutation
                &&reply.Body is NativeMutationPreflightReplyBody preflight)
            {
                ClearMutationTranscript();
                _mutationBegin=request;
                _mutationPreflight=preflight;
                _readyDecodedStorage=ownedReply.RetainStorage();
                _mutationCallerDeadline=callerDeadline;
                _mutationEffectiveDeadline=effectiveDeadline;
                _mutationRootStamp=rootStamp;
                _mutationRootReservation=rootReservation;
                return;
            }
            if(request.Kind==NativeRequestKind.BeginMutation
                &&reply.Body is NativeMutationReadyReplyBody ready)
            {
                ClearMutationTranscript();
                _mutationBegin=request;
                _mutationReady=ready;
                _readyDecodedStorage=ownedReply.RetainStorage();
                return;
            }
            // Example: Begin at sequence 5 with transaction 3 is followed by an Apply at 6 with
            // transaction 3; an Apply at 7, or at 6 with transaction 4, does not follow and clears
            // the transcript instead.
            if((request.Kind==NativeRequestKind.Apply||request.Kind==NativeRequestKind.ApplyWrites)
                &&reply.Body is NativeAppliedReplyBody applied
                &&IsFollowing(_mutationBegin,request))
            {
                _mutationApply=request;
                _mutationApplied=applied;
                _appliedDecodedStorage?.Dispose();
                _appliedDecodedStorage=ownedReply.RetainStorage();
                return;
            }
            if(request.Kind==NativeRequestKind.Seal
                &&reply.Body is NativeSealedReplyBody sealedBody
                &&IsFollowing(_mutationApply,request))
            {
                _mutationSeal=request;
                _mutationSealed=sealedBody;
                _sealedDecodedStorage?.Dispose();
                _sealedDecodedStorage=ownedReply.RetainStorage();
                return;
            }
            ClearMutationTranscript();
        }
    }

    /// <summary>
    /// The MaxValue guard keeps the unchecked +1 from wrapping to 0 and matching a request at
    /// sequence 0.
    /// </summary>
    private static bool IsFollowing(NativeRequest before,NativeRequest after)
    {
        return before!=null
            &&before.RequestSequence!=ulong.MaxValue
            &&before.RequestSequence+1==after.RequestSequence
            &&before.TransactionSequence==after.TransactionSequence;
    }

    /// <summary>
    /// Takes the gate itself; Monitor locks are reentrant, so callers already holding it, such as
    /// Dispose and ObserveMutationExchange, can call it.
    /// </summary>
    private void ClearMutationTranscript()
    {
        lock(_transcriptGate)
        {
            _mutationBegin=null;
            _mutationApply=null;
            _mutationSeal=null;
            _mutationReady=null;
            _mutationApplied=null;
            _mutationSealed=null;
            _mutationPreflight=null;
            _mutationCallerDeadline=null;
            _mutationEffectiveDeadline=null;
            _mutationRootStamp=null;
            _mutationRootReservation=null;
            _mutationInputStorage?.Dispose();
            _mutationInputStorage=null;
            _readyDecodedStorage?.Dispose();
            _readyDecodedStorage=null;
            _appliedDecodedStorage?.Dispose();
            _appliedDecodedStorage=null;
            _sealedDecodedStorage?.Dispose();
            _sealedDecodedStorage=null;
        }
    }

    /// <summary>
    /// Claims a fresh channel for recovery and replays the baseline's Prepare at sequence 2. The
    /// claim is made under gate and admission, succeeds only once, and only right after Hello with
    /// no stage, proxy or mutation; the gate is released before the awaited exchange.
    /// recoveryReplay lets the admission predicate admit the recovery-only channel. Afterwards the
    /// recorded stage must be this request and reply, is validated semantically, and its images are
    /// compared fully.
    /// </summary>
    public async Task<NativeDecodedReply> PrepareRecoveryReplayAsync(
        NativeRecoveryBaseline baseline,
        NativeReplayRequestOwner replay,
        NativeDeadline deadline)
    {
        if(baseline==null)throw new ArgumentNullException(nameof(baseline));
        if(replay==null)throw new ArgumentNullException(nameof(replay));
        if(deadline==null)throw new ArgumentNullException(nameof(deadline));
        using var replayOperation=replay.RetainOperation(baseline);
        if(StorageBudget==null||!ReferenceEquals(StorageBudget,baseline.StorageBudget))
            throw new InvalidOperationException("Recovery requires the baseline's exact shared storage budget.");
        NativePrepareRequest prepare=replay.Request;
        prepare.Identity.RequireReplayOf(baseline.Request.Identity);
        if(prepare.Identity.SessionDigest!=_identity.SessionDigest
            ||prepare.Identity.Epoch!=_identity.Epoch)
            throw new ArgumentException("Replay identity belongs to another child.",nameof(replay));
        lock(_transcriptGate)
        {
            using var claim=_admission.EnterOwned(NativeRequestKind.Prepare,()=>_backendOwner==null);
            if(_next!=2||_nativeStageRequest!=null||_backendOwner!=null||_mutationBegin!=null||!IsHealthyForProxy)
                throw new InvalidOperationException("Recovery Prepare requires a fresh held channel immediately after Hello.");
            if(Interlocked.CompareExchange(ref _recoveryOnly,1,0)!=0)
                throw new InvalidOperationException("Recovery Prepare can claim its channel only once.");
        }
        var request=new NativeRequest(
            NativeRequestKind.Prepare,_identity.SessionDigest,_identity.Epoch,2,0,prepare);
        NativeDecodedReply decoded=null;
        try
        {
            decoded=await ExchangeOwnedAsyncCore(request,deadline,recoveryReplay:true).ConfigureAwait(false);
            using var lease=_admission.EnterOwned(NativeRequestKind.Prepare,()=>_backendOwner==null);
            lock(_transcriptGate)
            {
                CheckReplayActive(deadline,replay,baseline);
                if(_next!=3||!ReferenceEquals(_nativeStageRequest,request)
                    ||decoded.Reply.Body is not NativePreparedReplyBody prepared
                    ||decoded.Reply.Kind!=NativeReplyKind.Prepared
                    ||!ReferenceEquals(_nativeStageReceipt,prepared.Receipt))
                    throw new InvalidDataException("Recovery requires its actual current Prepared transcript.");
                using var scope=NativeStableDecodeScope.Enter(StorageBudget,null);
                VoxelBackendResult validation=NativeStageReceiptValidator.Validate(
                    request,prepared.Receipt,baseline.ArrivalContext);
                if(!validation.IsSuccess)
                    throw new InvalidDataException("Recovery stage validation failed: "+validation.Message);
                RequireReplayImages(baseline.GeneratedImages,prepared.Receipt.BeforeImages,deadline,replay,baseline);
                RequireReplayImages(replay.ExpectedImages,prepared.Receipt.AfterImages,deadline,replay,baseline);
                CheckReplayActive(deadline,replay,baseline);
                var result=decoded;
                decoded=null;
                return result;
            }
        }
        catch
        {
            // Any failure releases the decoded reply and disposes the channel, so a claimed
            // recovery channel cannot be reused.
            decoded?.Dispose();
            Dispose();
            throw;
        }
    }

    private void CheckReplayActive(NativeDeadline deadline,NativeReplayRequestOwner replay,NativeRecoveryBaseline baseline)
    {
        WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
        if(!IsHealthyForProxy||!replay.OwnsBaseline(baseline))
            throw new InvalidOperationException("Recovery child or replay owner retired before verification.");
    }

    /// <summary>
    /// Counts must match; each image pair must share coordinate, topology and payload length, then
    /// every payload byte. Liveness is checked before each image and every 4096 bytes: for a
    /// 10000-byte payload, at offsets 0, 4096 and 8192.
    /// </summary>
    private void RequireReplayImages(
        IReadOnlyList<NativeChunkImage> expected,
        IReadOnlyList<NativeChunkImage> actual,
        NativeDeadline deadline,
        NativeReplayRequestOwner replay,
        NativeRecoveryBaseline baseline)
    {
        if(expected.Count!=actual.Count)
            throw new InvalidDataException("Recovery baseline inventory differs.");
        for(int index=0;index<expected.Count;index++)
        {
            CheckReplayActive(deadline,replay,baseline);
            var expectedImage=expected[index];
            var actualImage=actual[index];
            if(expectedImage.Coordinate!=actualImage.Coordinate
                ||!SameReplayTopology(expectedImage.Topology,actualImage.Topology)
                ||expectedImage.PayloadLength!=actualImage.PayloadLength)
                throw new InvalidDataException("Recovery baseline coordinate, topology or length differs.");
            byte[] expectedPayload=expectedImage.PayloadOwned;
            byte[] actualPayload=actualImage.PayloadOwned;
            for(int offset=0;offset<expectedPayload.Length;offset++)
            {
                if((offset&4095)==0)
                    CheckReplayActive(deadline,replay,baseline);
                if(expectedPayload[offset]!=actualPayload[offset])
                    throw new InvalidDataException("Recovery baseline full payload differs.");
            }
        }
    }

    /// <summary>
    /// Topologies are equal when the coordinate and all six directional fields match.
    /// </summary>
    private static bool SameReplayTopology(NativeChunkTopology first,NativeChunkTopology second)
    {
        return first.Coordinate==second.Coordinate
            &&first.Top==second.Top
            &&first.Bottom==second.Bottom
            &&first.Left==second.Left
            &&first.Right==second.Right
            &&first.Forward==second.Forward
            &&first.Back==second.Back;
    }

    /// <summary>
    /// Converts an actual preparing caller reservation and admitted Accept
    /// into one cancellable native exchange.  Trusted completion is the
    /// eventual child Accepted commitment, not unconditional kernel success.
    /// </summary>
    public sealed class NativeWorkerAcceptedCompletion : IDisposable
    {
        private NativeWorkerPipeChannel _channel;
        private readonly WindowsReservedPipeCompletion _raw;
        private readonly NativeDeadline _deadline;
        private readonly ulong _sequence;
        private readonly ulong _followingSequence;
        /// <summary>
        /// Managed thread id and Unity frame count captured at construction; Dispose throws on any
        /// other thread.
        /// </summary>
        private readonly int _ownerThread;
        private readonly int _ownerFrame;
        private INativeAcceptanceJournal _journal;
        private NativeJournalReservation _reservation;
        private bool _attempted;
        private bool _publicationMatched;
        private bool _disposed;
        private IReadOnlyList<NativeChunkImage> _acceptedImages;
        public IReadOnlyList<NativeChunkImage> AcceptedImages=>_acceptedImages;
        /// <summary>
        /// Reserves the Accept completion on the transport for this exact request and deadline,
        /// then hands the channel's admission lease to that reservation through
        /// BindRetirementAdmission. If binding fails after the reservation exists, completion is
        /// faulted for the whole channel and the reservation disposed; the caller's catch then
        /// disposes the lease.
        /// </summary>
        internal NativeWorkerAcceptedCompletion(
            NativeWorkerPipeChannel channel,
            IDisposable admission,
            NativeRequest acceptRequest,
            NativeDeadline deadline,
            INativeAcceptanceJournal journal,
            NativeJournalReservation reservation,
            IReadOnlyList<NativeChunkImage> acceptedImages)
        {
            _channel=channel;
            _journal=journal;
            _reservation=reservation;
            _deadline=deadline;
            _acceptedImages=acceptedImages;
            _sequence=acceptRequest.RequestSequence;
            // Cannot wrap, because the Accept sequence was checked to be below ulong.MaxValue.
            _followingSequence=_sequence+1;
            _ownerThread=Thread.CurrentThread.ManagedThreadId;
            _ownerFrame=UnityEngine.Time.frameCount;
            try
            {
                _raw=channel._transport.ReserveCompletion(
                    channel._identity,acceptRequest,deadline,channel._cancellation);
                _raw.BindRetirementAdmission(admission);
            }
            catch
            {
                if(_raw!=null)
                {
                    channel.FaultCompletion();
                    _raw.Dispose();
                }
                throw;
            }
        }
        public bool IsRetired=>_raw.IsRetired;
        /// <summary>
        /// If recording the failed outcome itself throws, the channel is faulted instead of letting
        /// the exception escape.
        /// </summary>
        private void RecordFault()
        {
            try { _reservation.RecordPublicationOutcome(false); }
            catch { _channel.FaultCompletion(); }
        }

        /// <summary>
        /// The thread check comes before the disposed check, so even a repeated Dispose from
        /// another thread throws. If the journal reservation reached Accepted without a matched
        /// publication, the channel is faulted and a failed publication outcome recorded. The raw
        /// reservation is always disposed and references dropped.
        /// </summary>
        public void Dispose()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)
                throw new InvalidOperationException(
                    "Accepted completion belongs to its authority thread.");
            if(_disposed)return;
            _disposed=true;
            try
            {
                if(!_publicationMatched&&_reservation.IsAccepted)
                {
                    _channel.FaultCompletion();
                    RecordFault();
                }
            }
            finally
            {
                try { _raw.Dispose(); }
                finally
                {
                    _channel=null;
                    _journal=null;
                    _reservation=null;
                    _acceptedImages=null;
                }
            }
        }
    }

    /// <summary>
    /// Surrendered caller-owned mutation transaction.  Begin has completed but
    /// Accept remains local until the caller explicitly finishes it.  The
    /// channel's transcript and request sequence are deliberately unavailable
    /// in the meantime, so no unrelated native request can enter this child.
    /// </summary>
    public sealed partial class NativeWorkerPreparedConversation : IDisposable
    {
        private NativeWorkerPipeChannel _channel;
        private readonly WindowsReservedPipeCompletion _raw;
        private readonly NativeDeadline _deadline;
        private readonly NativeRequestKind _applyKind;
        /// <summary>
        /// The channel's _next at construction, which is the Apply sequence; Seal and Accept follow
        /// at +1 and +2.
        /// </summary>
        private readonly ulong _sequence;
        private readonly int _ownerThread;
        private readonly int _ownerFrame;
        private INativeAcceptanceJournal _journal;
        private NativeJournalReservation _reservation;
        private IReadOnlyList<NativeChunkImage> _acceptedImages;
        /// <summary>
        /// Current step index: 0 Apply, 1 Seal, 2 Accept, matching positions in the request and
        /// reply tables given to the transport.
        /// </summary>
        private int _phase;
        private bool _disposed;
        private bool _publicationMatched;
        private bool _rolledBack;
        public IReadOnlyList<NativeChunkImage> AcceptedImages=>_acceptedImages;
        public bool IsRetired=>_raw.IsRetired;
        /// <summary>
        /// Precomputes the rest of the mutation from the preflight: Apply, Seal and Accept requests
        /// at _sequence, +1 and +2 on Begin's transaction, with the exact replies expected for
        /// each. The Sealed receipt and the Accept disposition carry a seal digest computed locally
        /// from the session, transaction, both image sets, owner stamp and target coordinates.
        /// These tables, plus a rollback for each step, go to the transport, and the admission
        /// lease is bound to the resulting conversation's retirement.
        /// </summary>
        internal NativeWorkerPreparedConversation(
            NativeWorkerPipeChannel channel,
            IDisposable admission,
            NativeRequest begin,
            NativeMutationPreflightReplyBody ready,
            NativeDeadline deadline,
            NativeRootExecutionStamp rootStamp,
            INativeAcceptanceJournal journal,
            NativeJournalReservation reservation)
        {
            _channel=channel;
            _journal=journal;
            _reservation=reservation;
            _acceptedImages=ready.ProposedImages;
            _deadline=deadline;
            _sequence=channel._next;
            // Owner thread and frame come from the Begin caller's root stamp, not from the thread
            // constructing this object.
            _ownerThread=rootStamp.ThreadId;
            _ownerFrame=rootStamp.Frame;
            var intent=((NativeBeginPreparedMutationBody)begin.Body).Intent;
            _applyKind=intent.ApplyKind;
            var coordinates=System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(intent.Targets,
                    static row=>row.Coordinate));
            var apply=new NativeRequest(
                intent.ApplyKind,channel._identity.SessionDigest,channel._identity.Epoch,
                _sequence,begin.TransactionSequence,
                intent.CreateApplyBody(ready.OwnerStamp));
            var seal=new NativeRequest(
                NativeRequestKind.Seal,channel._identity.SessionDigest,channel._identity.Epoch,
                _sequence+1,begin.TransactionSequence,
                new NativeSealBody(
                    NativeMutationDigest.ComputeImagePayloadSetDigest(ready.BeforeImages),
                    NativeMutationDigest.ComputeImagePayloadSetDigest(ready.ProposedImages),
                    coordinates,ready.OwnerStamp));
            var accepted=NativeMutationSealReceipt.ComputeSealDigest(
                    channel._identity.SessionDigest,begin.TransactionSequence,
                    ready.BeforeImages,ready.ProposedImages,ready.OwnerStamp,
                    coordinates);
            var sealedBody=new NativeSealedReplyBody(
                new NativeMutationSealReceipt(
                    channel._identity.SessionDigest,begin.TransactionSequence,
                    ready.BeforeImages,ready.ProposedImages,ready.OwnerStamp,
                    coordinates,accepted));
            var acceptRequest=new NativeRequest(
                NativeRequestKind.Accept,channel._identity.SessionDigest,channel._identity.Epoch,
                _sequence+2,begin.TransactionSequence,
                new NativeDispositionBody(NativeDisposition.Accept,accepted,
                    coordinates,ready.OwnerStamp));
            // The expected Accepted finalization lists one notification attempt per target
            // coordinate, each marked true, with no fault code.
            var finalization=new NativeFinalizationReceipt(
                accepted,NativeDisposition.Accept,NativeFinalizationOutcome.Accepted,
                coordinates,
                System.Linq.Enumerable.Select(coordinates,
                    static c=>new NativeNotificationAttempt(c,true)),
                ready.OwnerStamp,NativeFinalizationFaultCode.None,"");
            var requests=new[]{apply,seal,acceptRequest};
            var replies=new[]
            {
                new NativeReply(NativeReplyKind.Applied,channel._identity.SessionDigest,
                    channel._identity.Epoch,apply.RequestSequence,begin.TransactionSequence,
                    new NativeAppliedReplyBody(ready.ProposedImages,ready.OwnerStamp)),
                new NativeReply(NativeReplyKind.Sealed,channel._identity.SessionDigest,
                    channel._identity.Epoch,seal.RequestSequence,begin.TransactionSequence,
                    sealedBody),
                new NativeReply(NativeReplyKind.Accepted,channel._identity.SessionDigest,
                    channel._identity.Epoch,acceptRequest.RequestSequence,
                    begin.TransactionSequence,new NativeFinalizedReplyBody(finalization))
            };
            try
            {
                // The complete Proposed graph exists before its process-global
                // generation becomes visible; committed publication may then
                // use only this immutable retained transcript.
                reservation.StageAcceptedImages(_acceptedImages);
                var rollbackRequests=new NativeRequest[3];
                var rollbackReplies=new NativeReply[3];
                // Example: with _sequence 11, rollbacks sit at 11, 12 and 13; the first two name
                // the preflight reservation digest, the one at 13 the seal digest. Each expected
                // Rolledback receipt marks every notification attempt false.
                for(int index=0;index<3;index++)
                {
                    var reservationDigest=index==2
                        ? accepted
                        : ready.ReservationDigest;
                    rollbackRequests[index]=new NativeRequest(
                        NativeRequestKind.Rollback,channel._identity.SessionDigest,
                        channel._identity.Epoch,_sequence+(ulong)index,
                        begin.TransactionSequence,
                        new NativeDispositionBody(
                            NativeDisposition.Rollback,reservationDigest,
                            coordinates,ready.OwnerStamp));
                    rollbackReplies[index]=new NativeReply(
                        NativeReplyKind.Finalized,channel._identity.SessionDigest,
                        channel._identity.Epoch,(ulong)(_sequence+(ulong)index),begin.TransactionSequence,
                        new NativeFinalizedReplyBody(new NativeFinalizationReceipt(
                            reservationDigest,NativeDisposition.Rollback,
                            NativeFinalizationOutcome.Rolledback,coordinates,
                            System.Linq.Enumerable.Select(coordinates,
                                static c=>new NativeNotificationAttempt(c,false)),
                            ready.OwnerStamp,NativeFinalizationFaultCode.None,"")));
                }
                _raw=channel._transport.PrepareRollbackConversation(
                    channel._identity,requests,replies,
                    rollbackRequests,rollbackReplies,deadline,channel._cancellation);
                /*
                This preparation may synchronously satisfy yielding assets'
                thread-affine continuation.  Only copied immutable conversation
                evidence was captured above.  If another thread has moved the
                authority root while that callback ran, the root must unwind
                and faulted disposal rolls back this locally bound reservation.
                */
                rootStamp.RequireCurrent();
                WindowsNativeWorkerJob.CheckActive(deadline,channel._cancellation);
                _raw.BindRetirementAdmission(admission);
            }
            catch
            {
                // Only the transport conversation is disposed here; PrepareMutationConversation's
                // catch then faults completion, closes the transport and releases the lease.
                _raw?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only the Accept step passes true as the last argument.
        /// </summary>
        public bool TryApply()
        {
            return TryPhase(0,_applyKind,false);
        }

        public bool TrySeal()
        {
            return TryPhase(1,NativeRequestKind.Seal,false);
        }

        public bool TryCompleteAccepted()
        {
            return TryPhase(2,NativeRequestKind.Accept,true);
        }

        /// <summary>
        /// Refuses on another thread, or once disposed, published or rolled back. Rollback needs
        /// the reservation still current and unaccepted, a live channel, a step up to 2, and _next
        /// equal to _sequence plus _phase. Example: _sequence 11 at step 1 requires _next 12, uses
        /// the prepared rollback at 12, and leaves _next at 13. A refusal or exception past the
        /// first checks faults completion.
        /// </summary>
        public bool TryRollback()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_ownerThread
                ||_disposed||_publicationMatched||_rolledBack)
                return false;
            try
            {
                if(!IsCurrentUnaccepted
                    ||Volatile.Read(ref _channel._disposed)!=0
                    ||!ReferenceEquals(_journal.CurrentReservation,_reservation)
                    ||_phase>2
                    ||(long)_channel._next!=(long)_sequence+_phase
                    ||!_raw.TryRollback())
                    return Fail(false);
                _channel._next++;
                _channel.ClearMutationTranscript();
                _rolledBack=true;
                return true;
            }
            catch
            {
                return Fail(false);
            }
        }

        /// <summary>
        /// Faults the channel's completion and, when the reservation was accepted, records a failed
        /// publication outcome, faulting again if that recording throws; always returns false so
        /// callers can return its result.
        /// </summary>
        private bool Fail(bool accepted)
        {
            _channel.FaultCompletion();
            if(accepted)
            {
                try { _reservation.RecordPublicationOutcome(false); }
                catch { _channel.FaultCompletion(); }
            }
            return false;
        }

        /// <summary>
        /// The thread check precedes the disposed check. A conversation neither published nor
        /// rolled back faults completion, records failure if the reservation was accepted, and
        /// closes the channel's transport. The transport conversation is always disposed and
        /// references dropped.
        /// </summary>
        public void Dispose()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)
                throw new InvalidOperationException(
                    "Prepared conversation belongs to its original authority thread.");
            if(_disposed)return;
            _disposed=true;
            try
            {
                if(!_publicationMatched&&!_rolledBack)
                {
                    Fail(_reservation.IsAccepted);
                    _channel._transport.Dispose();
                }
            }
            finally
            {
                try { _raw.Dispose(); }
                finally
                {
                    _channel=null;
                    _journal=null;
                    _reservation=null;
                    _acceptedImages=null;
                }
            }
        }
    }
}
