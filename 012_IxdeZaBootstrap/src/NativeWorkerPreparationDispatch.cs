/*
 * Runs native world preparation on the thread that constructed the dispatch, advancing long
 * operations one step per pump call so they spread across frames. Three kinds of work share this
 * state: a multi-step local template staging, a template decode that finishes within one pump
 * call, and queued Work requests whose replies come from the Execute iterator. Each kind reports
 * through a TaskCompletionSource whose continuations run asynchronously. Work slots and their
 * flags are guarded by _gate, while the enumerators and the session are advanced on the owner
 * thread. A failure or stop records LastFailure, cancels or faults outstanding completions and
 * enters retirement, which closes the session step by step under a two-second deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Unity-owner actor for one native preparation lifetime.</summary>
    internal sealed partial class NativeWorkerPreparationDispatch : IDisposable
    {
        /// <summary>
        /// Guards the work slots, their Executing/Finished flags and the _busy/_stopped/_retiring
        /// flags.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Captured by the field initializer, so the owner is whichever thread runs the
        /// constructor; RequireThread compares against it.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
        private LocalTemplateStageWork _localStageWork;
        /// <summary>
        /// Staging enumerator kept across pump calls so each call advances it by one step; it is
        /// created lazily on the first pump of a posted stage.
        /// </summary>
        private IEnumerator _localStageOperation;
        private bool _localStagePosted;
        private bool _localStageDisposeRequested;
        private bool _localStagePumping;
        private TemplateDecodeWork _templateWork;
        /// <summary>
        /// Decoded preparation kept after its receipt is delivered; it stays here until released,
        /// and Retired is false while it is set.
        /// </summary>
        private NativeTemplatePreparationV2 _templateDecoded;
        private bool _templatePosted;
        /// <summary>
        /// Queued request not yet running, and the request currently running; BeginRetirement moves
        /// both out and clears them together.
        /// </summary>
        private Work _pending;
        private Work _current;
        private readonly CancellationToken _cancellation;
        private readonly Func<NativePrepareRequest, Hash256, NativeWorkerStageBuilder> _createBuilder;
        private IEnumerator<object> _operation;
        private IEnumerator _retirement;
        /// <summary>
        /// Set by BeginRetirement; PumpRetirement records a TimeoutException once it expires.
        /// </summary>
        private NativeDeadline _retirementDeadline;
        private NativeWorkerWorldSession _session;
        private NativeSessionIdentity _identity;
        private Hash256 _manifest;
        private bool _busy;
        private bool _stopped;
        /// <summary>
        /// Set before the builder is created, so even a failed Prepare uses up the single
        /// preparation this dispatch allows.
        /// </summary>
        private bool _prepareAttempted;
        private bool _retiring;
        private bool _disposed;

        /// <summary>
        /// Returns false when no local stage is posted, so the caller can try other work; true
        /// means this pump was spent on staging, even if nothing ran.
        /// </summary>
        private bool PumpLocalTemplateStage()
        {
            LocalTemplateStageWork stageWork;
            lock (_gate)
            {
                if (!_localStagePosted) return false;
                stageWork = _localStageWork;
                // A missing, finished or already running stage is reported as handled without
                // doing anything, so a re-entrant or late pump cannot run the same stage twice.
                if (stageWork == null || stageWork.Finished || stageWork.Executing) return true;
                // Marking Executing under the lock also keeps StopLocalTemplateStage from
                // disposing the enumerator while this step runs.
                stageWork.Executing = true;
            }
            try
            {
                // The stage is re-checked between every expensive step so a cancellation or stop
                // seen mid-way aborts before the next one.
                CheckLocalTemplateStage(stageWork);
                // First step only: builds a planner from the manifest and the requested template
                // key and profile, confirms the frozen context matches its recipe, then opens the
                // session and its staging enumerator.
                if (_localStageOperation == null)
                {
                    var requestedContext = stageWork.Identity.WorldContext;
                    var planner = NativeWorkerStageBuilder.CreatePairedProtected(
                        stageWork.Manifest,
                        requestedContext.GenerationProvenance.TemplateKey,
                        requestedContext.RuntimeProfile);
                    planner.RequireMatchingTemplateFrozenContext(
                        requestedContext,
                        planner.Recipe);
                    CheckLocalTemplateStage(stageWork);
                    _session = new NativeWorkerWorldSession(
                        planner,
                        stageWork.RequestDeadline,
                        _cancellation);
                    _localStageOperation = _session.StageTemplateReceipt(
                        stageWork.Identity,
                        stageWork.Source,
                        stageWork.Budget);
                }
                if (_localStageOperation.MoveNext())
                {
                    // Only plain null yields are accepted; any other yielded value, such as a wait
                    // instruction, aborts staging through the catch block.
                    if (_localStageOperation.Current != null)
                        throw new InvalidOperationException(
                            "Local native staging requires real frame yields.");
                    CheckLocalTemplateStage(stageWork);
                }
                else
                {
                    // The enumerator is cleared before it is disposed, so a throwing Dispose still
                    // leaves no finished enumerator to be advanced again.
                    var finished = _localStageOperation;
                    _localStageOperation = null;
                    (finished as IDisposable)?.Dispose();
                    CheckLocalTemplateStage(stageWork);
                    // After the last step the session must still hold the current template source
                    // before the stage is declared finished.
                    _session.RequireCurrentTemplateSource();
                    CheckLocalTemplateStage(stageWork);
                    stageWork.Finished = true;
                    // Dropping the received source releases it as soon as staging no longer needs
                    // it.
                    stageWork.Source = null;
                    lock (_gate) _busy = false;
                    // TrySetResult fails only if the completion already ended, for example through
                    // the cancellation registration; the stage is then treated as stopped.
                    if (!stageWork.Completion.TrySetResult(true)) _stopped = true;
                }
            }
            catch (Exception error)
            {
                // Any failure, including a rejected yield, ends the stage: cancellation maps to a
                // canceled task and other errors fault it.
                LastFailure = error;
                _stopped = true;
                if (error is OperationCanceledException)
                {
                    stageWork.Completion.TrySetCanceled();
                }
                else
                {
                    stageWork.Completion.TrySetException(error);
                }
            }
            finally
            {
                // Executing is cleared before StopLocalTemplateStage runs, because that method
                // returns early while a step is marked as executing.
                lock (_gate) stageWork.Executing = false;
                if (_stopped) StopLocalTemplateStage();
            }
            return true;
        }

        /// <summary>
        /// Cancels the stage's completion (a no-op if it already ended), disposes the staging
        /// enumerator and starts retirement unless it is already under way.
        /// </summary>
        private void StopLocalTemplateStage()
        {
            LocalTemplateStageWork stageWork;
            lock (_gate)
            {
                _stopped = true;
                stageWork = _localStageWork;
                stageWork?.Completion.TrySetCanceled();
                // If a pump step is running, stopping is left to that step's finally block, which
                // sees _stopped and calls back here.
                if (stageWork != null && stageWork.Executing) return;
                // Claims the stage so a concurrent pump sees it as executing and skips it during
                // cleanup.
                if (stageWork != null) stageWork.Executing = true;
            }
            var retiring = _localStageOperation;
            _localStageOperation = null;
            try
            {
                try
                {
                    (retiring as IDisposable)?.Dispose();
                }
                catch (Exception cleanupError)
                {
                    // Only the first cleanup error is kept; an earlier retirement failure wins.
                    RetirementFailure ??= cleanupError;
                }
                if (!_retiring) BeginRetirement(out _, out _);
            }
            finally
            {
                if (stageWork != null) lock (_gate) stageWork.Executing = false;
            }
            ReleaseLocalTemplateStageAfterClose();
        }

        /// <summary>Runs one receipt preflight/decode on the Unity owner thread.</summary>
        private bool PumpTemplateDecode()
        {
            // Unlike local staging, the whole preflight and decode happen within this single call;
            // false means no decode is posted.
            TemplateDecodeWork work;
            lock (_gate)
            {
                if (!_templatePosted) return false;
                work = _templateWork;
                if (work == null || work.Finished) return true;
                // Once stopped, the work is not claimed, and the branch below routes it to
                // StopTemplateDecode instead of decoding.
                if (!_stopped) work.Executing = true;
            }
            if (!work.Executing)
            {
                StopTemplateDecode();
                return true;
            }

            NativeTemplatePreparationV2 decoded = null;
            try
            {
                CheckTemplateWork(work);
                var requestedContext = work.Identity.WorldContext;
                // The planner is rebuilt from the request's own manifest, template key and
                // profile, so decoding uses content from a recipe that matches the frozen context.
                var planner = NativeWorkerStageBuilder.CreatePairedProtected(
                    work.Manifest,
                    requestedContext.GenerationProvenance.TemplateKey,
                    requestedContext.RuntimeProfile);
                planner.RequireMatchingTemplateFrozenContext(
                    requestedContext,
                    planner.Recipe);
                CheckTemplateWork(work);
                decoded = work.Source.DecodePreparation(
                    work.Identity,
                    planner.Active.Content,
                    work.Budget,
                    _cancellation);
                CheckTemplateWork(work);
                // The receipt copies only hashes and the epoch, so consumers can check it without
                // holding the decoded preparation.
                var receipt = new NativeTemplateDecodedReceiptV2(
                    work.Identity,
                    work.Source.Receipt.Manifest,
                    work.Source.Receipt.Preparation);
                lock (_gate)
                {
                    CheckTemplateWork(work);
                    // Ownership of the decoded data moves to _templateDecoded only when the
                    // receipt is delivered; clearing the local stops the finally block from
                    // disposing it.
                    if (work.Completion.TrySetResult(receipt))
                    {
                        _templateDecoded = decoded;
                        decoded = null;
                    }
                    else
                    {
                        // The completion was already canceled or faulted, so the decode is
                        // abandoned and the dispatch moves to retirement.
                        _stopped = true;
                        _retiring = true;
                    }
                }
            }
            catch (Exception error)
            {
                LastFailure = error;
                _stopped = true;
                _retiring = true;
                if (error is OperationCanceledException) work.Completion.TrySetCanceled();
                else work.Completion.TrySetException(error);
            }
            finally
            {
                // Disposes the decode whenever it was not handed over: on failure, on
                // cancellation, or on a lost race to complete.
                decoded?.Dispose();
                work.Source = null;
                lock (_gate)
                {
                    work.Executing = false;
                    // The work is marked finished even on failure, so later pumps report it
                    // handled without decoding again.
                    work.Finished = true;
                    _busy = false;
                }
                if (_stopped) StopTemplateDecode();
            }
            return true;
        }

        internal NativeWorkerPreparationDispatch(
            CancellationToken cancellation = default,
            Func<NativePrepareRequest, Hash256, NativeWorkerStageBuilder> createBuilder = null)
        {
            _cancellation = cancellation;
            // Tests can inject a builder factory; the default pairs the own manifest with the
            // prepare recipe's preset key and profile.
            _createBuilder = createBuilder ?? CreateOwnBuilder;
        }

        internal NativeWorkerWorldSession Session { get { RequireThread(); return _session; } }
        /// <summary>
        /// True only when stopping is complete: no busy flag, no queued or running work, no open
        /// enumerators, no staged or decoded template data, and the session absent or closed.
        /// </summary>
        internal bool Retired { get { RequireThread(); lock (_gate) return _stopped && !_busy && _pending == null && _current == null && _operation == null && _retirement == null && _localStageWork == null && _localStageOperation == null && _templateWork == null && _templateDecoded == null && (_session == null || _session.Closed); } }
        internal Exception RetirementFailure { get; private set; }
        internal Exception LastFailure { get; private set; }

        /// <summary>Queue an immediate protected request without a transaction endpoint.</summary>
        internal Task<NativeReply> Post(NativeSessionIdentity authenticatedIdentity, Hash256 ownManifestDigest, NativeRequest request, NativeDeadline deadline)
            => PostCore(authenticatedIdentity, ownManifestDigest, request, deadline, null);

        /// <summary>Binds later transaction frames to the explicit pending Begin before the Unity-owned runner starts.</summary>
        internal Task<NativeReply> PostTransaction(NativeSessionIdentity authenticatedIdentity, Hash256 ownManifestDigest, NativeRequest request, INativeWorkerDeadlineEndpoint endpoint, NativeDeadline deadline)
        {
            // A transaction post must carry the Begin or BeginSecondary request that opened it;
            // later frames are read from the endpoint.
            if (request == null || (request.Kind != NativeRequestKind.BeginTransaction && request.Kind != NativeRequestKind.BeginSecondaryTransaction)) throw new InvalidDataException("A native transaction post requires its pending Begin request.");
            // The deadline must be the same instance the endpoint holds as pending, which ties
            // this post to that endpoint's outstanding Begin.
            if (endpoint == null || deadline == null || !ReferenceEquals(endpoint.PendingDeadline, deadline)) throw new ArgumentException("A native transaction requires the outstanding endpoint deadline.");
            return PostCore(authenticatedIdentity, ownManifestDigest, request, deadline, endpoint);
        }

        private static NativeWorkerStageBuilder CreateOwnBuilder(NativePrepareRequest prepare, Hash256 ownManifest)
        {
            return NativeWorkerStageBuilder.CreatePairedProtected(
                ownManifest,
                prepare.Recipe.PresetKey,
                prepare.Identity.RuntimeProfile);
        }

        /// <summary>
        /// Echoes the request's session digest, epoch and both sequence numbers, so the reply
        /// correlates with its request.
        /// </summary>
        private static NativeReply Reply(NativeRequest request, NativeReplyKind kind, NativeReplyBody body)
            => new NativeReply(kind, request.SessionDigest, request.Epoch, request.RequestSequence, request.TransactionSequence, body);

        /// <summary>
        /// Retires the dispatch for a failure in the running request, cancels the queued one, and
        /// answers the running one.
        /// </summary>
        private void FailCurrent(Exception error)
        {
            LastFailure = error;
            BeginRetirement(out var pending, out var current);
            pending?.Completion.TrySetCanceled();
            if (current != null)
            {
                // A transaction caller receives the exception itself and no error reply is built.
                if (current.Endpoint != null)
                {
                    current.Completion.TrySetException(error);
                    return;
                }
                // Timeouts and cancellations, including TaskCanceledException as a subclass, map
                // to DeadlineExceeded; NotSupportedException maps to Unsupported; everything else
                // is Internal.
                var code = error is TimeoutException || error is OperationCanceledException
                    ? NativeUnavailableCode.DeadlineExceeded
                    : error is NotSupportedException
                        ? NativeUnavailableCode.Unsupported
                        : NativeUnavailableCode.Internal;
                current.Completion.TrySetResult(Reply(current.Request, NativeReplyKind.Error,
                    new NativeErrorReplyBody(code, error.GetType().Name + ": Native preparation failed; retire this worker.")));
            }
        }

        /// <summary>Invalidate and cancel any native lifetime that has not reached admitted close.</summary>
        internal void Stop()
        {
            RequireThread();
            // While local staging is posted, stopping it is all that happens here; the request and
            // decode paths below are skipped.
            if (_localStagePosted)
            {
                StopLocalTemplateStage();
                return;
            }
            StopTemplateDecode();
            // Retirement starts at most once; a decode failure that already set _retiring also
            // skips it here.
            if (_retiring || _disposed) return;
            BeginRetirement(out var pending, out var current);
            pending?.Completion.TrySetCanceled();
            current?.Completion.TrySetCanceled();
        }

        /// <summary>
        /// Captures and clears both work slots under the lock, then disposes the running operation
        /// and the session outside it.
        /// </summary>
        private void BeginRetirement(out Work pending, out Work current)
        {
            lock (_gate)
            {
                pending = _pending; current = _current; _stopped = true; _retiring = true; _pending = null; _current = null; _busy = false;
            }
            // A failure disposing the operation overwrites any recorded retirement failure, while
            // a session failure is kept only if none is recorded.
            try { _operation?.Dispose(); }
            catch (Exception failure) { RetirementFailure = failure; }
            finally { _operation = null; }
            try { _session?.Dispose(); }
            catch (Exception failure) { RetirementFailure = RetirementFailure ?? failure; }
            // Starts the two-second window that PumpRetirement enforces on closing the session.
            _retirementDeadline = new NativeDeadline(TimeSpan.FromSeconds(2));
        }

        private void PumpRetirement()
        {
            // Nothing to do unless retiring with an open session and no recorded failure; a
            // recorded failure therefore stops further close attempts.
            if (!_retiring || RetirementFailure != null || _session == null || _session.Closed) return;
            try
            {
                if (_retirementDeadline.IsExpired) throw new TimeoutException("Native owner retirement did not finish within two seconds.");
                // The close enumerator is created on the first call and advanced one step per
                // pump, then disposed and cleared once it ends.
                _retirement ??= _session.Close();
                if (!_retirement.MoveNext()) { (_retirement as IDisposable)?.Dispose(); _retirement = null; }
            }
            catch (Exception failure)
            {
                // Any failure, including the two-second timeout, is recorded so later pumps stop
                // trying to close the session.
                RetirementFailure = failure;
                (_retirement as IDisposable)?.Dispose(); _retirement = null;
            }
        }

        private void RequireThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException("Native dispatch must be pumped or retired on its owner thread.");
        }

        /// <summary>
        /// Owner-thread only and idempotent once _disposed is set.
        /// </summary>
        public void Dispose()
        {
            RequireThread();
            if (_disposed) return;
            // With local staging posted, the dispose request is recorded and staging is stopped;
            // _disposed is not set on this path.
            if (_localStagePosted)
            {
                _localStageDisposeRequested = true;
                StopLocalTemplateStage();
                return;
            }
            // Stop cancels outstanding work and starts retirement; the close enumerator in
            // progress is then disposed, so no later pump finishes closing.
            Stop();
            (_retirement as IDisposable)?.Dispose(); _retirement = null;
            lock (_gate)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Inputs and completion for one posted local staging pass; Executing and Finished are
        /// flipped under the dispatch's _gate.
        /// </summary>
        private sealed class LocalTemplateStageWork
        {
            internal LocalTemplateStageWork(
                NativeTemplateSessionIdentityV2 identity,
                Hash256 manifest,
                NativeTemplateSourceExchangeV2.Received source,
                NativeStorageBudget budget,
                NativeDeadline original,
                NativeDeadline request,
                IDisposable metadata,
                CancellationToken cancellation)
            {
                Identity = identity;
                Manifest = manifest;
                Source = source;
                Budget = budget;
                OriginalDeadline = original;
                RequestDeadline = request;
                Metadata = metadata;
                // Cancelling the dispatch token cancels the completion directly, which a later
                // pump detects when TrySetResult fails.
                Registration = cancellation.Register(() =>
                {
                    Completion.TrySetCanceled();
                });
            }

            /// <summary>
            /// Continuations run asynchronously, so code awaiting the task does not run inline on
            /// the thread that completes it, which may be the owner thread.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            internal readonly NativeTemplateSessionIdentityV2 Identity;
            internal readonly Hash256 Manifest;
            /// <summary>
            /// Left mutable so the source can be released once staging finishes.
            /// </summary>
            internal NativeTemplateSourceExchangeV2.Received Source;
            internal readonly NativeStorageBudget Budget;
            internal readonly NativeDeadline OriginalDeadline;
            internal readonly NativeDeadline RequestDeadline;
            internal readonly IDisposable Metadata;
            internal readonly CancellationTokenRegistration Registration;
            internal bool Executing;
            internal bool Finished;
        }

        /// <summary>Owner-thread summary consumers can observe without retaining the central decode arena.</summary>
        internal readonly struct NativeTemplateDecodedReceiptV2
        {
            internal NativeTemplateDecodedReceiptV2(
                NativeTemplateSessionIdentityV2 identity,
                Hash256 manifest,
                Hash256 preparation)
            {
                Session = identity.SessionDigest;
                Epoch = identity.Epoch;
                Manifest = manifest;
                Preparation = preparation;
                Mapping = identity.WorldContext.MappingHash;
                Content = identity.WorldContext.ContentHash;
            }

            internal readonly Hash256 Session;
            internal readonly Hash256 Manifest;
            internal readonly Hash256 Preparation;
            internal readonly Hash256 Mapping;
            internal readonly Hash256 Content;
            internal readonly ulong Epoch;

            /// <summary>Require the already Unity-owned decode receipt to belong to the exact request.</summary>
            internal void RequireFor(
                NativeTemplateSessionIdentityV2 identity,
                Hash256 ownManifest,
                NativeTemplateReceivedSourceBundleV2.Receipt received)
            {
                // Rejects a null identity or zero own manifest, and requires the identity's build
                // manifest, session, epoch, preparation and mapping and content hashes to agree
                // with both this receipt and the received bundle.
                if (identity == null || ownManifest.IsZero
                    || identity.BuildManifestDigest != ownManifest
                    || Session != identity.SessionDigest
                    || Epoch != identity.Epoch
                    || Manifest != received.Manifest
                    || received.Session != Session
                    || received.Epoch != Epoch
                    || Preparation != received.Preparation
                    || Mapping != identity.WorldContext.MappingHash
                    || Content != identity.WorldContext.ContentHash)
                    throw new InvalidDataException(
                        "Owner-thread template receipt differs from the exact authenticated input.");
            }
        }

        /// <summary>
        /// Same inputs as a local staging pass, but its completion yields the decoded receipt
        /// rather than a flag.
        /// </summary>
        private sealed class TemplateDecodeWork
        {
            internal TemplateDecodeWork(
                NativeTemplateSessionIdentityV2 identity,
                Hash256 manifest,
                NativeTemplateSourceExchangeV2.Received source,
                NativeStorageBudget budget,
                NativeDeadline original,
                NativeDeadline request,
                IDisposable metadata,
                CancellationToken cancellation)
            {
                Identity = identity;
                Manifest = manifest;
                Source = source;
                Budget = budget;
                OriginalDeadline = original;
                RequestDeadline = request;
                Metadata = metadata;
                Registration = cancellation.Register(() =>
                {
                    Completion.TrySetCanceled();
                });
            }

            internal readonly TaskCompletionSource<NativeTemplateDecodedReceiptV2> Completion =
                new TaskCompletionSource<NativeTemplateDecodedReceiptV2>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            internal readonly NativeTemplateSessionIdentityV2 Identity;
            internal readonly Hash256 Manifest;
            internal NativeTemplateSourceExchangeV2.Received Source;
            internal readonly NativeStorageBudget Budget;
            internal readonly NativeDeadline OriginalDeadline;
            internal readonly NativeDeadline RequestDeadline;
            internal readonly IDisposable Metadata;
            internal readonly CancellationTokenRegistration Registration;
            internal bool Executing;
            internal bool Finished;
        }

        private sealed class Work
        {
            internal Work(NativeRequest request, Hash256 manifest, NativeDeadline deadline, INativeWorkerDeadlineEndpoint endpoint)
            {
                Request = request; Manifest = manifest; Endpoint = endpoint;
                BeginDeadline = deadline;
                // Shutdown and transaction work get a new Stopwatch-based deadline built from the
                // given deadline's remaining time and a two-second span; other requests keep the
                // given deadline.
                Deadline = request.Kind == NativeRequestKind.Shutdown || endpoint != null ?
                    new NativeDeadline(Stopwatch.GetTimestamp, Stopwatch.Frequency,
                        deadline.Remaining, TimeSpan.FromSeconds(2)) : deadline;
            }
            internal readonly NativeRequest Request;
            internal readonly Hash256 Manifest;
            internal readonly NativeDeadline Deadline;
            /// <summary>
            /// The caller's original deadline, kept so the pending Begin is judged against it
            /// rather than the rebuilt one.
            /// </summary>
            internal readonly NativeDeadline BeginDeadline;
            internal readonly INativeWorkerDeadlineEndpoint Endpoint;
            internal readonly TaskCompletionSource<NativeReply> Completion = new TaskCompletionSource<NativeReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Filled by Execute when it finishes the request.
            /// </summary>
            internal NativeReply Reply;
        }

        /// <summary>Returns one already-authenticated Begin before reading later frames from the wrapped endpoint.</summary>
        private sealed class PendingBeginEndpoint : INativeWorkerDeadlineEndpoint
        {
            /// <summary>
            /// Cleared after the first Receive, so the Begin is handed out exactly once.
            /// </summary>
            private NativeRequest _begin;
            private readonly NativeDeadline _beginDeadline;
            private readonly INativeWorkerDeadlineEndpoint _endpoint;
            internal PendingBeginEndpoint(NativeRequest begin, NativeDeadline beginDeadline, INativeWorkerDeadlineEndpoint endpoint)
            {
                _begin = begin;
                _beginDeadline = beginDeadline;
                _endpoint = endpoint;
            }
            public NativeDeadline PendingDeadline { get; private set; }
            public NativeRequest Receive(NativeDeadline deadline)
            {
                if (_begin != null)
                {
                    // Either the caller's deadline or the Begin's own deadline expiring refuses
                    // the Begin.
                    if (deadline.IsExpired || _beginDeadline.IsExpired) throw new TimeoutException("Pending native Begin expired.");
                    var result = _begin; _begin = null; PendingDeadline = _beginDeadline; return result;
                }
                // After the Begin, frames come from the wrapped endpoint and its pending deadline
                // is mirrored, so Send answers with the right deadline.
                var later = _endpoint.Receive(deadline); PendingDeadline = _endpoint.PendingDeadline; return later;
            }
            /// <summary>
            /// Sending without a deadline uses the pending request's deadline; with nothing pending
            /// it throws.
            /// </summary>
            public void Send(NativeReply reply) => Send(reply, PendingDeadline ?? throw new InvalidOperationException("No native request is pending."));
            /// <summary>
            /// A successful send clears the pending deadline, so each received request is answered
            /// at most once.
            /// </summary>
            public void Send(NativeReply reply, NativeDeadline deadline) { _endpoint.Send(reply, deadline); PendingDeadline = null; }
            public void Dispose() => _endpoint.Dispose();
        }

        /// <summary>
        /// Produces a reply for one request and yields whatever the session's operations yield, so
        /// callers can advance it across frames.
        /// </summary>
        private IEnumerator<object> Execute(Work work)
        {
            var request = work.Request;
            if (work.Endpoint != null)
            {
                // Transactions need a session that a prior Prepare initialized; the Begin is fed
                // back through PendingBeginEndpoint and the whole transaction runs without
                // yielding.
                if (_session == null || !_session.Initialized) throw new InvalidOperationException("Native transactions require a prepared owned session.");
                var beginEndpoint = new PendingBeginEndpoint(request, work.BeginDeadline, work.Endpoint);
                work.Reply = _session.RunTransaction(beginEndpoint, work.Deadline).FinalReply;
                yield break;
            }
            if (request.Kind == NativeRequestKind.Shutdown)
            {
                if (_session != null)
                {
                    // Each step of the close is yielded through, and the finally block disposes
                    // the close enumerator even if this iterator is abandoned mid-close.
                    var closing = _session.Close();
                    try
                    {
                        while (closing.MoveNext()) yield return closing.Current;
                    }
                    finally
                    {
                        (closing as IDisposable)?.Dispose();
                    }
                }
                // Shutdown is acknowledged with status 1 whether or not a session existed.
                work.Reply = Reply(request, NativeReplyKind.Ack, new NativeStatusReplyBody(1));
                yield break;
            }
            // Any remaining kind other than Prepare is answered with an Unsupported error instead
            // of throwing.
            if (request.Kind != NativeRequestKind.Prepare)
            {
                work.Reply = Reply(request, NativeReplyKind.Error, new NativeErrorReplyBody(NativeUnavailableCode.Unsupported,
                    "This dispatch does not admit unbound native transaction or secondary requests."));
                yield break;
            }
            if (_prepareAttempted) throw new InvalidOperationException("A child admits only one native preparation lifetime.");
            _prepareAttempted = true;
            var prepare = (NativePrepareRequest)request.Body;
            var builder = _createBuilder(prepare, work.Manifest);
            // Checked before the session is created and again after Prepare finishes, so a request
            // that is no longer active never opens or publishes a session.
            RequireActive(work);
            _session = new NativeWorkerWorldSession(builder, work.Deadline, _cancellation);
            var operation = _session.Prepare(request);
            try
            {
                while (operation.MoveNext()) yield return operation.Current;
            }
            finally
            {
                (operation as IDisposable)?.Dispose();
            }
            RequireActive(work);
            // The prepared stage must still be observable when the reply is built; a withdrawal
            // throws with its reason.
            if (!_session.TryObserveStage(out var stage, out var withdrawal))
                throw new InvalidDataException("Prepared native stage withdrew before reply: " + withdrawal);
            work.Reply = Reply(request, NativeReplyKind.Prepared, new NativePreparedReplyBody(stage));
        }
    }
}
