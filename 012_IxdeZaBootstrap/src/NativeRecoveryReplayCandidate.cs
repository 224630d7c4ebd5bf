/*
 * Keeps the resources of one resolved recovery replay (supervisor, replay request, reply, source,
 * selected plan, storage, metadata, root floor, baseline) and lets callers build on them only
 * while all of them stay current. Each public step checks its deadline, waits on the gate for at
 * most the remaining time, re-checks ownership and the root floor around every outward call, and
 * disposes anything it built but does not return. PrepareDestinationJournal, PrepareBackend and
 * PrepareAdoption feed each other's inputs, and the adoption preparation calls back into the
 * staged validation methods. Dispose retires the candidate once and releases its resources in a
 * fixed order.
 */
using System;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed class NativeRecoveryReplayCandidate : IDisposable
    {
        /// <summary>
        /// Monitor guarding all candidate state. Public steps take it with a deadline-bounded
        /// TryEnter, and RequireResolvedRootFloor and CaptureBaseline take it again from inside
        /// those steps; this works because Monitor is reentrant on the owning thread.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Thread allowed to drive adoption, copied from the source's RootThreadId at construction;
        /// with a null source it is 0.
        /// </summary>
        private readonly int _adoptionThread;
        /// <summary>
        /// The single adoption preparation that currently owns this candidate; PrepareAdoption sets
        /// it and EndAdoption clears it.
        /// </summary>
        private NativeRecoveryAdoptionPreparation _pendingAdoption;
        /// <summary>
        /// The backend published by the last successful PrepareBackend; validation methods accept a
        /// backend only if it is this exact reference.
        /// </summary>
        private NativeRecoveryBackendPreparation _preparedBackend;
        private NativeWorkerSupervisor _supervisor;
        private NativeReplayRequestOwner _replay;
        private NativeDecodedReply _reply;
        private NativeRecoverySource _source;
        private NativeResolvedReplayPlan _selection;
        private IDisposable _selectedStorage;
        private IDisposable _metadata;
        /// <summary>
        /// Transaction floor fixed at construction; RequireResolvedRootFloor fails once the
        /// selection's RootTransactionFloor no longer equals it, and Dispose resets it to 0.
        /// </summary>
        private ulong _rootFloor;
        private NativeRecoveryBaseline _baseline;
        internal NativeRecoveryReplayCandidate(
            NativeWorkerSupervisor supervisor,
            NativeReplayRequestOwner replay,
            NativeDecodedReply reply,
            NativeRecoverySource source,
            NativeResolvedReplayPlan selection,
            IDisposable selectedStorage,
            IDisposable metadata,
            ulong floor,
            NativeRecoveryBaseline baseline)
        {
            _supervisor = supervisor;
            _replay = replay;
            _reply = reply;
            _source = source;
            _selection = selection;
            _selectedStorage = selectedStorage;
            _metadata = metadata;
            _rootFloor = floor;
            _baseline = baseline;
            _adoptionThread = source == null ? 0 : source.RootThreadId;
        }
        public bool IsReady { get { return false; } }

        /// <summary>
        /// Guards every adoption entry point, so a call from any thread other than the captured
        /// root thread throws before touching state.
        /// </summary>
        private void RequireAdoptionRoot()
        {
            if (Thread.CurrentThread.ManagedThreadId != _adoptionThread)
            {
                throw new InvalidOperationException("Recovery adoption belongs to its candidate root thread.");
            }
        }

        public NativeRecoveryAdoptionPreparation PendingAdoption
        {
            get
            {
                RequireAdoptionRoot();
                // The read is taken under the gate so it cannot interleave with PrepareAdoption or
                // EndAdoption changing the owner.
                lock (_gate) { return _pendingAdoption; }
            }
        }

        /// <summary>
        /// Creates the one adoption preparation for an already published backend and stages it
        /// before returning it, so the caller only ever receives a fully staged owner.
        /// </summary>
        public NativeRecoveryAdoptionPreparation PrepareAdoption(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation backend,
            NativeDeadline deadline)
        {
            RequireAdoptionRoot();
            if (destination == null || backend == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            // Waits no longer than the deadline's remaining time; a timeout becomes a cancellation
            // rather than a blocked caller.
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Adoption preparation gate deadline expired.");
            }

            try
            {
                if (_pendingAdoption != null)
                {
                    throw new InvalidOperationException("An adoption preparation already owns this candidate.");
                }
                // Runs while the gate is held; the gate is reentrant, so ValidateBackend's nested
                // TryEnter on this thread succeeds immediately.
                ValidateBackend(destination, backend, deadline);
                // Checked again because code reached from ValidateBackend on this same thread can
                // re-enter the reentrant gate and could have installed an owner.
                if (_pendingAdoption != null)
                {
                    throw new InvalidOperationException("Candidate acquired an adoption owner during validation.");
                }
                VoxelDurableRecoveryResolution resolution = _selection.ResolutionForTransfer;
                IDisposable owner;
                // Reserves 1024 units from the baseline's storage budget before construction; the
                // reservation becomes the preparation's metadata and is released by its Dispose.
                if (!_baseline.StorageBudget.TryReserve(1024, out owner))
                {
                    throw new InvalidOperationException("Adoption owner capacity unavailable before construction.");
                }
                try
                {
                    var preparation = new NativeRecoveryAdoptionPreparation(
                        this, destination, backend, _source,
                        _selection, resolution, owner);
                    // Published before Stage because Stage's RequireActive calls
                    // RequireAdoptionOwner, which only accepts the reference stored here.
                    _pendingAdoption = preparation;
                    // The preparation now owns the reservation, so clearing the local stops the
                    // finally block from releasing it a second time.
                    owner = null;
                    try
                    {
                        preparation.Stage(deadline);
                        return preparation;
                    }
                    catch
                    {
                        // Disposing undoes whatever Stage completed, clears _pendingAdoption
                        // through EndAdoption and releases the reservation, so a failed attempt
                        // leaves no owner behind.
                        preparation.Dispose();
                        throw;
                    }
                }
                finally
                {
                    // Only reached with a live reservation when the preparation constructor threw
                    // before taking ownership.
                    if (owner != null) { owner.Dispose(); }
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Lets the preparation confirm it is still this candidate's exact owner and that the
        /// candidate has not been disposed; it takes no lock and runs under the gate when reached
        /// from the staged validation methods.
        /// </summary>
        internal void RequireAdoptionOwner(NativeRecoveryAdoptionPreparation owner)
        {
            RequireAdoptionRoot();
            if (!ReferenceEquals(_pendingAdoption, owner) || _supervisor == null)
            {
                throw new InvalidOperationException(
                    "Adoption preparation lost its exact candidate owner.");
            }
        }

        internal void EndAdoption(NativeRecoveryAdoptionPreparation owner)
        {
            RequireAdoptionRoot();
            lock (_gate)
            {
                // Clears only when the caller is the current owner, so a stale preparation cannot
                // release a newer one.
                if (ReferenceEquals(_pendingAdoption, owner)) { _pendingAdoption = null; }
            }
        }

        /// <summary>
        /// Builds the recovery backend from the selected chunk vector and publishes it as this
        /// candidate's single prepared backend; unlike the adoption methods it has no thread
        /// restriction.
        /// </summary>
        public NativeRecoveryBackendPreparation PrepareBackend(
            NativePreparedDestinationJournal destination,
            FrozenContentRegistry content,
            NativeDeadline deadline)
        {
            if (destination == null || content == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Recovery proxy candidate gate deadline expired.");
            }
            try
            {
                // A null source means Dispose already ran.
                NativeRecoverySource source = _source ?? throw new ObjectDisposedException(nameof(NativeRecoveryReplayCandidate));
                RequireResolvedRootFloor(source);
                source.RequireBaselineCapture(_selection);
                NativeAcceptanceJournal journal = destination.RequireBackendContext(this, source, _selection);
                var chunks = _selection.Chunks;
                IDisposable vectorOwner;
                // Reserves input-vector capacity of 1024 plus 32 per chunk; the 32L makes the
                // product long so a large count cannot overflow int. For 100 chunks this is 1024 +
                // 3200 = 4224.
                if (!_baseline.StorageBudget.TryReserve(1024 + chunks.Count * 32L, out vectorOwner))
                {
                    throw new InvalidOperationException("Recovery proxy input vector capacity unavailable.");
                }
                ChunkRevisionRecoveryValue[] values = null;
                NativeRecoveryBackendPreparation preparation = null;
                try
                {
                    // One value per selected chunk, in chunk order, carrying its coordinate,
                    // revision and dirty flag.
                    values = new ChunkRevisionRecoveryValue[chunks.Count];
                    for (int index = 0; index < values.Length; index++)
                    {
                        values[index] = new ChunkRevisionRecoveryValue(
                            chunks[index].Image.Coordinate, chunks[index].Revision, chunks[index].Dirty);
                    }
                    preparation = _supervisor.PrepareRecoveryBackend(
                        _baseline, _replay, journal.RecoveryBaseline, content,
                        journal, values, deadline);
                    // Identify user/callback failure as input invalidation before
                    // teardown might otherwise hide it behind a worker fault.
                    destination.RequireBackendContext(this, source, _selection);
                    RequireResolvedRootFloor(source);
                    CheckCaptureDeadline(deadline);
                    source.RequireBaselineCapturePhase();
                    // The supervisor call can run long or call out, so liveness, authentication
                    // and the selection hold are checked again before publication.
                    if (_supervisor == null || !_supervisor.IsAuthenticated
                        || _selection == null || !_selection.IsHeld)
                    {
                        throw new InvalidOperationException("Candidate retired before provisional proxy publication.");
                    }
                    _replay.ValidateLatestAttempt();
                    destination.RequireCurrentBackendClaim(this, source, _selection);
                    preparation.RequireCurrentClaim();
                    // Publishing replaces the backend that later validations compare against by
                    // reference.
                    _preparedBackend = preparation;
                    NativeRecoveryBackendPreparation result = preparation;
                    // Cleared so the finally block does not dispose the backend being returned.
                    preparation = null;
                    return result;
                }
                finally
                {
                    values = null;
                    try { if (preparation != null) { preparation.Dispose(); } }
                    finally { vectorOwner.Dispose(); }
                }
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }

        /// <summary>
        /// Re-checks a revision-staged backend against this candidate; the claim is checked on both
        /// sides of ValidateTranscript so anything that changed during the transcript check is
        /// caught before returning.
        /// </summary>
        public void ValidateRevisionStagedBackend(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore restore,
            NativeDeadline deadline)
        {
            if (destination == null || prepared == null || restore == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Staged recovery proxy validation gate deadline expired.");
            }
            try
            {
                RequireRevisionStagedBackendClaim(destination, prepared, restore);
                prepared.ValidateTranscript(deadline);
                CheckCaptureDeadline(deadline);
                RequireRevisionStagedBackendClaim(destination, prepared, restore);
            }
            finally { Monitor.Exit(_gate); }
        }
        /// <summary>
        /// Same bracketed pattern as ValidateRevisionStagedBackend, but with the stronger core
        /// claim that also validates the core adoption against the staged backend.
        /// </summary>
        public void ValidateStagedCoreAdoption(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore revision,
            VoxelTemplateAuthority.RecoveryRestore core,
            VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption,
            NativeDeadline deadline)
        {
            if (destination == null || prepared == null || revision == null
                || core == null || adoption == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Core adoption preflight gate deadline expired.");
            }
            try
            {
                RequireStagedCoreClaim(destination, prepared, revision, core, adoption);
                prepared.ValidateTranscript(deadline);
                CheckCaptureDeadline(deadline);
                RequireStagedCoreClaim(destination, prepared, revision, core, adoption);
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Stages the issuer handoff lease for the adoption preparation under the gate and returns
        /// it only after the transcript and the full issuer claim still hold.
        /// </summary>
        public IDisposable StageIssuerAdoption(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore revision,
            VoxelTemplateAuthority.RecoveryRestore core,
            VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption,
            NativeDeadline deadline)
        {
            if (destination == null || prepared == null || revision == null ||
                core == null || adoption == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Issuer staging gate deadline expired.");
            }
            try
            {
                RequireStagedCoreClaim(destination, prepared, revision, core, adoption);
                IDisposable issuer = prepared.StageIssuerHandoff();
                try
                {
                    prepared.ValidateTranscript(deadline);
                    CheckCaptureDeadline(deadline);
                    RequireStagedIssuerClaim(
                        destination, prepared, revision, core, adoption, issuer);
                    return issuer;
                }
                catch
                {
                    // The handoff is aborted on any failure after staging, so the caller never
                    // holds a lease that failed validation.
                    prepared.AbortStagedIssuerHandoff(issuer);
                    throw;
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Called from the adoption preparation's Validate; repeats the issuer claim on both sides
        /// of transcript validation.
        /// </summary>
        public void ValidateStagedIssuerAdoption(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore revision,
            VoxelTemplateAuthority.RecoveryRestore core,
            VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption,
            IDisposable issuer,
            NativeDeadline deadline)
        {
            if (destination == null || prepared == null || revision == null ||
                core == null || adoption == null || issuer == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Issuer validation gate deadline expired.");
            }
            try
            {
                RequireStagedIssuerClaim(destination, prepared, revision, core, adoption, issuer);
                prepared.ValidateTranscript(deadline);
                CheckCaptureDeadline(deadline);
                RequireStagedIssuerClaim(destination, prepared, revision, core, adoption, issuer);
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Claims nest: issuer includes core, and core includes the revision-staged backend, so
        /// each stronger check repeats the weaker ones first.
        /// </summary>
        private void RequireStagedIssuerClaim(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore revision,
            VoxelTemplateAuthority.RecoveryRestore core,
            VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption,
            IDisposable issuer)
        {
            RequireStagedCoreClaim(destination, prepared, revision, core, adoption);
            prepared.ValidateStagedIssuerHandoff(issuer);
        }

        /// <summary>
        /// The backend claim is checked again after ValidateCoreAdoption because that call goes out
        /// to the source.
        /// </summary>
        private void RequireStagedCoreClaim(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore revision,
            VoxelTemplateAuthority.RecoveryRestore core,
            VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption)
        {
            RequireRevisionStagedBackendClaim(destination, prepared, revision);
            var backend = prepared.StagedCoreBackend;
            var readView = prepared.StagedCoreReadView;
            _source.ValidateCoreAdoption(
                _selection, revision, core, adoption, backend, readView);
            RequireRevisionStagedBackendClaim(destination, prepared, revision);
        }
        /// <summary>
        /// Takes no lock; every caller in this class already holds the gate.
        /// </summary>
        private void RequireRevisionStagedBackendClaim(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeRevisionRecoveryRestore restore)
        {
            // Read once into a local so the null check and the journal request use the same
            // reference.
            NativeRecoverySource source = _source;
            if (!ReferenceEquals(_preparedBackend, prepared) || source == null ||
                _supervisor == null || !_supervisor.IsAuthenticated
                || _reply == null || _replay == null || _selection == null ||
                _baseline == null)
            {
                throw new InvalidOperationException(
                    "Staged recovery proxy requires its exact live root-factory candidate.");
            }
            NativeAcceptanceJournal journal = destination.RequireRevisionStagedBackendContext(
                this, source, _selection, restore, _rootFloor);
            // The journal's baseline must belong to the same request identity object as the
            // replay; equal values from another request fail this check.
            if (!ReferenceEquals(journal.RecoveryBaseline.Request.Identity,
                _replay.Request.Identity))
            {
                throw new InvalidOperationException(
                    "Staged recovery proxy lost its exact fresh replay identity.");
            }
            prepared.RequireJournal(journal);
            prepared.RequireCurrentClaim();
        }

        /// <summary>
        /// Confirms a backend this candidate published is still valid for the destination;
        /// PrepareAdoption also calls it while holding the gate.
        /// </summary>
        public void ValidateBackend(
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation prepared,
            NativeDeadline deadline)
        {
            if (destination == null || prepared == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Recovery proxy candidate validation gate deadline expired.");
            }
            try
            {
                NativeRecoverySource source = _source ?? throw new ObjectDisposedException(nameof(NativeRecoveryReplayCandidate));
                if (!ReferenceEquals(_preparedBackend, prepared))
                {
                    throw new InvalidOperationException("Recovery proxy was not constructed by this candidate from its selected vector.");
                }
                RequireResolvedRootFloor(source);
                // The journal the backend was built with must be the one the destination currently
                // hands out for this candidate, source and selection.
                prepared.RequireJournal(destination.RequireBackendContext(this, source, _selection));
                prepared.ValidateTranscript(deadline);
                // Checked again because transcript validation may take time or call out, during
                // which the selection or replay attempt could move on.
                RequireResolvedRootFloor(source);
                CheckCaptureDeadline(deadline);
                destination.RequireCurrentBackendClaim(this, source, _selection);
                source.RequireBaselineCapturePhase();
                if (_supervisor == null || !_supervisor.IsAuthenticated
                    || _selection == null || !_selection.IsHeld)
                {
                    throw new InvalidOperationException("Candidate retired before provisional proxy validation completed.");
                }
                prepared.RequireCurrentClaim();
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Central liveness check: it fails if the candidate was disposed, the source is not this
        /// candidate's, the replay attempt is stale or the root floor moved, and otherwise returns
        /// the floor.
        /// </summary>
        internal ulong RequireResolvedRootFloor(NativeRecoverySource source)
        {
            lock (_gate)
            {
                if (_supervisor == null || !_supervisor.IsAuthenticated
                    || _reply == null || _replay == null || !ReferenceEquals(source, _source)
                    || _selection == null || _baseline == null)
                {
                    throw new InvalidOperationException("No current private resolved candidate owns this source.");
                }
                _selection.RequireFor(source);
                _replay.ValidateLatestAttempt();
                if (_selection.RootTransactionFloor != _rootFloor)
                {
                    throw new InvalidOperationException("Resolved root transaction floor changed.");
                }
                return _rootFloor;
            }
        }

        /// <summary>
        /// Captures a fresh recovery baseline through the supervisor and returns it only if every
        /// check still passes afterwards; otherwise the captured baseline is disposed.
        /// </summary>
        public NativeRecoveryBaselineOwner CaptureBaseline(NativeRecoverySource source, NativeDeadline deadline)
        {
            if (source == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            (Volatile.Read(ref _replay) ?? throw new ObjectDisposedException(nameof(NativeRecoveryReplayCandidate))).ValidateLatestAttempt();
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Recovery capture deadline expired waiting for the candidate lifetime gate.");
            }
            try
            {
                // Checked again because waiting on the gate may have used up the deadline.
                CheckCaptureDeadline(deadline);
                RequireResolvedRootFloor(source);
                source.RequireBaselineCapture(_selection);
                NativeRecoveryBaselineOwner baseline = null;
                try
                {
                    baseline = _supervisor.CaptureRecoveryBaseline(_baseline, _replay, deadline);
                    RequireResolvedRootFloor(source);
                    source.RequireBaselineCapture(_selection);
                    CheckCaptureDeadline(deadline);
                    // No post-receive user callback can hide an invalid phase or
                    // superseded request. Terminal rejection retires the candidate.
                    if (_supervisor == null || !_supervisor.IsAuthenticated
                        || _selection == null || !_selection.IsHeld)
                    {
                        throw new InvalidOperationException("Recovery lifetime retired at the capture boundary.");
                    }
                    source.RequireBaselineCapturePhase();
                    _replay.ValidateLatestAttempt();
                    // The baseline must still be the current attempt even though the replay-level
                    // check passed.
                    if (!baseline.IsCurrentAttempt)
                    {
                        throw new InvalidOperationException("Captured recovery attempt was superseded.");
                    }
                    NativeRecoveryBaselineOwner result = baseline;
                    // Cleared so the finally block disposes the baseline only on failure.
                    baseline = null;
                    return result;
                }
                finally { baseline?.Dispose(); }
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }

        /// <summary>
        /// Shared by every step in the class, not only baseline capture, so all deadline failures
        /// report the same message.
        /// </summary>
        private static void CheckCaptureDeadline(NativeDeadline deadline)
        {
            if (deadline.IsExpired)
            {
                throw new OperationCanceledException("Recovery baseline capture deadline expired.");
            }
        }

        /// <summary>
        /// Builds the prepared destination journal from a freshly captured baseline and claims it
        /// on the transfer; the result is bound to this candidate, source, selection and root
        /// floor.
        /// </summary>
        public NativePreparedDestinationJournal PrepareDestinationJournal(
            NativeRecoverySource source,
            NativeAcceptanceJournal.RecoveryTransfer transfer,
            NativeDeadline deadline)
        {
            if (source == null || transfer == null || deadline == null)
            {
                throw new ArgumentNullException();
            }
            CheckCaptureDeadline(deadline);
            (Volatile.Read(ref _replay) ?? throw new ObjectDisposedException(nameof(NativeRecoveryReplayCandidate))).ValidateLatestAttempt();
            if (!Monitor.TryEnter(_gate, deadline.Remaining))
            {
                throw new OperationCanceledException("Destination preparation gate deadline expired.");
            }
            try
            {
                CheckCaptureDeadline(deadline);
                RequireResolvedRootFloor(source);
                source.RequireBaselineCapture(_selection);
                // The final true argument differs from the false passed in
                // RequirePreparedDestination.
                NativeAcceptedState accepted = transfer.RequireDestinationContext(source, _selection, true);
                // CaptureBaseline re-enters the gate this thread already holds; the baseline owner
                // is disposed when this block ends, even on success.
                using (NativeRecoveryBaselineOwner baseline = CaptureBaseline(source, deadline))
                {
                    NativeAcceptanceJournal journal = null;
                    NativePreparedDestinationJournal result = null;
                    try
                    {
                        journal = NativeAcceptanceJournal.CreatePreparedDestination(
                            source.Journal, accepted, transfer, _selection, baseline.Baseline, deadline);
                        result = new NativePreparedDestinationJournal(
                            journal, this, source, _selection, transfer, _rootFloor);
                        // The prepared journal now owns the acceptance journal, so discarding it
                        // is left to result.Dispose.
                        journal = null;
                        transfer.ClaimPreparedDestination(result);
                        result.ValidateBeforeRestore();
                        // Terminal accepted publication after supervisor retirement is
                        // the caller's error; do not let worker teardown mask it.
                        CheckCaptureDeadline(deadline);
                        source.RequireBaselineCapturePhase();
                        if (_supervisor == null || !_supervisor.IsAuthenticated
                            || _selection == null || !_selection.IsHeld)
                        {
                            throw new InvalidOperationException("Recovery lifetime retired during destination preparation.");
                        }
                        _replay.ValidateLatestAttempt();
                        transfer.RequirePreparedClaim(result);
                        // The baseline is checked for being the current attempt after all outward
                        // calls, because any of them could have started a newer one.
                        if (!baseline.IsCurrentAttempt)
                        {
                            throw new InvalidOperationException("Destination attempt was superseded.");
                        }
                        NativePreparedDestinationJournal prepared = result;
                        // Cleared so the finally block disposes only a result that was never
                        // returned.
                        result = null;
                        return prepared;
                    }
                    finally
                    {
                        try { if (result != null) { result.Dispose(); } }
                        finally { journal?.DiscardPreparedDestination(); }
                    }
                }
            }
            finally { Monitor.Exit(_gate); }
        }
        /// <summary>
        /// Lets a prepared destination confirm it still matches this candidate: the same selection
        /// reference, the same floor, and a baseline from the same replay request identity.
        /// </summary>
        internal void RequirePreparedDestination(
            NativeRecoverySource source,
            NativeResolvedReplayPlan selection,
            NativeAcceptanceJournal.RecoveryTransfer transfer,
            NativeRecoveryBaseline baseline,
            ulong floor)
        {
            lock (_gate)
            {
                RequireResolvedRootFloor(source);
                source.RequireBaselineCapture(selection);
                if (!ReferenceEquals(selection, _selection) || floor != _rootFloor ||
                    !ReferenceEquals(baseline.Request.Identity, _replay.Request.Identity))
                {
                    throw new InvalidOperationException("Prepared destination lost its exact candidate/baseline/floor.");
                }
                transfer.RequireDestinationContext(source, selection, false);
            }
        }

        /// <summary>
        /// Retires the candidate under the gate, first disposing any pending adoption so its
        /// participants are aborted before the supervisor goes away.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_pendingAdoption != null) { _pendingAdoption.Dispose(); }
                // Swapping the supervisor out makes disposal run once; a second call finds null
                // and returns.
                NativeWorkerSupervisor supervisor = Interlocked.Exchange(ref _supervisor, null);
                if (supervisor == null)
                {
                    return;
                }
                _source = null;
                _preparedBackend = null;
                _selection = null;
                _rootFloor = 0UL;
                _baseline = null;
                // The nested finally blocks make sure reply, replay, selected storage and metadata
                // are still disposed, in that order, even if an earlier Dispose throws.
                try { supervisor.Dispose(); }
                finally
                {
                    try { Interlocked.Exchange(ref _reply, null)?.Dispose(); }
                    finally
                    {
                        try { Interlocked.Exchange(ref _replay, null)?.Dispose(); }
                        finally
                        {
                            try { Interlocked.Exchange(ref _selectedStorage, null)?.Dispose(); }
                            finally { Interlocked.Exchange(ref _metadata, null)?.Dispose(); }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Owns one staged adoption of a prepared backend: the core restore, its backend adoption, the
    /// revision restore, the issuer lease and the aggregate enrollments, plus the budget
    /// reservation passed in as metadata.
    /// </summary>
    internal sealed class NativeRecoveryAdoptionPreparation : IDisposable
    {
        /// <summary>
        /// Fixed to the constructing thread; PrepareAdoption only runs on the candidate's root
        /// thread, so both checks expect that same thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private NativeRecoveryReplayCandidate _candidate;
        private NativePreparedDestinationJournal _destination;
        private NativeRecoveryBackendPreparation _backend;
        private NativeRecoverySource _source;
        private NativeResolvedReplayPlan _selection;
        private VoxelDurableRecoveryResolution _resolution;
        private VoxelTemplateAuthority.RecoveryRestore _core;
        private VoxelTemplateAuthority.RecoveryRestore.BackendAdoption _adoption;
        private VoxelTemplateAuthority.RecoveryRestore.AggregateFinalization _coreFinalization;
        private NativeRevisionRecoveryRestore _revision;
        private IDisposable _issuer;
        private IDisposable _metadata;
        /// <summary>
        /// Set when Dispose begins; RequireActive then rejects any validation reached from inside
        /// the abort.
        /// </summary>
        private bool _aborting;
        /// <summary>
        /// Guards against Dispose being re-entered while an abort is in progress; reset in
        /// Dispose's finally block.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Decides how Dispose releases the issuer: an aggregate abort once enrolled, otherwise a
        /// plain staged-handoff abort.
        /// </summary>
        private bool _issuerEnrolled;

        internal NativeRecoveryAdoptionPreparation(
            NativeRecoveryReplayCandidate candidate,
            NativePreparedDestinationJournal destination,
            NativeRecoveryBackendPreparation backend,
            NativeRecoverySource source,
            NativeResolvedReplayPlan selection,
            VoxelDurableRecoveryResolution resolution,
            IDisposable metadata)
        {
            _candidate = candidate;
            _destination = destination;
            _backend = backend;
            _source = source;
            _selection = selection;
            _resolution = resolution;
            _metadata = metadata;
        }

        public bool IsReady { get { return false; } }

        private void RequireRoot()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
            {
                throw new InvalidOperationException("Adoption preparation belongs to its root thread.");
            }
        }

        /// <summary>
        /// Active means on the root thread, not disposed, not aborting, and still the candidate's
        /// exact pending owner.
        /// </summary>
        private void RequireActive()
        {
            RequireRoot();
            if (_candidate == null)
            {
                throw new ObjectDisposedException(nameof(NativeRecoveryAdoptionPreparation));
            }
            if (_aborting)
            {
                throw new InvalidOperationException("Adoption abort must finish before any further validation.");
            }
            _candidate.RequireAdoptionOwner(this);
        }

        /// <summary>
        /// Builds every participant in dependency order: the core restore, then its adoption over
        /// the backend's staged core, then the revision restore, then the issuer lease. Any
        /// exception leaves the fields set so far for Dispose to unwind.
        /// </summary>
        internal void Stage(NativeDeadline deadline)
        {
            RequireActive();
            _core = _source.PrepareCoreRestore(_resolution);
            _core.Apply();
            _adoption = _core.PrepareAdoption(
                _backend.StagedCoreBackend, _backend.StagedCoreReadView);
            _adoption.Apply();
            _revision = _source.PrepareRevisionRestore(_selection);
            _revision.Apply();
            // Goes through the candidate so the issuer is staged under its gate and checked
            // against the full core claim.
            _issuer = _candidate.StageIssuerAdoption(
                _destination, _backend, _revision, _core, _adoption, deadline);
            Validate(deadline);
            // Backend-domain state first: a metadata recorder may re-enter this
            // root and keeps the issuer lease open until this finalization wins.
            _coreFinalization = _core.PrepareAggregateFinalizationWithMetadataScope(
                this, _adoption, _revision.MetadataScope);
            _coreFinalization.Validate(this);

            // Only after revision, one mutable destination, and one global issuer
            // have exact framed phases may irreversible CAS begin. Any selected
            // layer may reject earlier and abort together through this owner.
            _revision.EnrollAggregate(this);
            _revision.ValidateAggregate(this);
            _destination.EnrollAggregate(this, _revision);
            _backend.EnrollAggregateIssuer(_issuer, this);
            // Set only after enrollment returns, so a failure inside EnrollAggregateIssuer makes
            // Dispose use the staged-handoff abort instead.
            _issuerEnrolled = true;
            Validate(deadline);
        }

        /// <summary>
        /// Revalidates all staged participants through the candidate's issuer check, then each
        /// aggregate enrollment that exists so far; Stage calls it both before and after
        /// enrollment.
        /// </summary>
        public void Validate(NativeDeadline deadline)
        {
            RequireActive();
            if (_core == null || _adoption == null || _revision == null || _issuer == null)
            {
                throw new InvalidOperationException("Adoption participants are not fully staged.");
            }
            _candidate.ValidateStagedIssuerAdoption(
                _destination, _backend, _revision, _core, _adoption, _issuer, deadline);
            // Checked again because the candidate call goes out to other layers, which could have
            // ended or aborted this owner.
            RequireActive();
            _coreFinalization?.Validate(this);
            // This owner serializes terminal attribution/finalization with every
            // layer's framed marker; therefore exclusive exact-phase validation
            // of several layers cannot race concurrent aggregate commit/abort.
            if (_revision.HasAggregateEnrollment) { _revision.ValidateAggregate(this); }
            if (_destination.HasAggregateEnrollment(this)) { _destination.ValidateAggregate(this); }
            if (_issuerEnrolled) { _backend.ValidateAggregateIssuer(_issuer, this); }
            RequireActive();
        }

        /// <summary>
        /// Unwinds in roughly reverse staging order: finalization, revision aggregate and restore,
        /// adoption, core, issuer, destination aggregate, then detaches from the candidate and
        /// releases the reservation.
        /// </summary>
        public void Dispose()
        {
            RequireRoot();
            // A null candidate means a previous Dispose completed, so a repeat call does nothing.
            if (_candidate == null) { return; }
            if (_disposing)
            {
                throw new InvalidOperationException("Aggregate adoption abort is reentrant.");
            }
            _disposing = true;
            try
            {
                _aborting = true;
                if (_coreFinalization != null)
                {
                    _coreFinalization.Abort(this);
                    // Each field is cleared only after its abort or dispose returns, so if one
                    // throws, a later Dispose retries from the parts still set.
                    _coreFinalization = null;
                }
                if (_revision?.HasAggregateEnrollment == true)
                {
                    _revision.AbortAggregate(this);
                }
                _revision?.Dispose();
                _revision = null;
                _adoption?.Dispose();
                _adoption = null;
                _core?.Dispose();
                _core = null;
                if (_issuerEnrolled)
                {
                    _backend.AbortAggregateIssuer(_issuer, this);
                    _issuerEnrolled = false;
                    _issuer = null;
                }
                else if (_issuer != null)
                {
                    _backend.AbortStagedIssuerHandoff(_issuer);
                    _issuer = null;
                }
                if (_destination.HasAggregateEnrollment(this))
                {
                    _destination.AbortAggregate(this);
                }
                NativeRecoveryReplayCandidate candidate = _candidate;
                _candidate = null;
                _destination = null;
                _backend = null;
                _source = null;
                _selection = null;
                _resolution = null;
                // Clears the candidate's pending owner only after all participants are released,
                // so no new adoption can start while this one is still unwinding.
                candidate.EndAdoption(this);
                IDisposable metadata = Interlocked.Exchange(ref _metadata, null);
                if (metadata == null) { return; }
                metadata.Dispose();
            }
            finally { _disposing = false; }
        }
    }
}
