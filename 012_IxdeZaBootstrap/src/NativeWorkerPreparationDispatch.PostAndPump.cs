using System;
using System.IO;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeWorkerPreparationDispatch
    {
        /// <summary>
        /// Queues one request of the single authenticated session for the Unity owner thread. One
        /// request is outstanding at a time, and nothing is admitted once the dispatch stopped.
        /// </summary>
        private Task<NativeReply> PostCore(NativeSessionIdentity authenticatedIdentity, Hash256 ownManifestDigest, NativeRequest request, NativeDeadline deadline, INativeWorkerDeadlineEndpoint endpoint)
        {
            if (authenticatedIdentity == null || request == null || deadline == null) throw new ArgumentNullException(authenticatedIdentity == null ? "authenticatedIdentity" : request == null ? "request" : "deadline");
            if (ownManifestDigest.IsZero || authenticatedIdentity.BuildManifestDigest != ownManifestDigest)
                throw new InvalidDataException("A native request requires this worker's own verified manifest.");
            if (request.SessionDigest != authenticatedIdentity.SessionDigest || request.Epoch != authenticatedIdentity.Epoch)
                throw new InvalidDataException("A native request is not bound to its authenticated session.");
            lock (_gate)
            {
                if (_stopped || _retiring || _disposed) throw new OperationCanceledException("Native dispatch has stopped.");
                if (_busy || _pending != null || _current != null) throw new InvalidOperationException("Native dispatch admits one request at a time.");
                // The first request binds the dispatch to its session and manifest.
                if (_identity == null) { _identity = authenticatedIdentity; _manifest = ownManifestDigest; }
                else if (_identity.SessionDigest != authenticatedIdentity.SessionDigest || _manifest != ownManifestDigest)
                    throw new InvalidDataException("Native dispatch serves exactly one authenticated session.");
                var work = new Work(request, ownManifestDigest, deadline, endpoint);
                _pending = work; _busy = true;
                return work.Completion.Task;
            }
        }

        /// <summary>
        /// Queues the owner-thread decode of one authenticated template receipt. A child admits
        /// one decode, and only before any other native lifetime.
        /// </summary>
        internal Task<NativeTemplateDecodedReceiptV2> PostTemplateDecode(
            NativeTemplateSessionIdentityV2 identity,
            Hash256 ownManifest,
            NativeTemplateSourceExchangeV2.Received source,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (identity == null || source == null || budget == null || deadline == null) throw new ArgumentNullException();
            if (ownManifest.IsZero || identity.BuildManifestDigest != ownManifest)
                throw new InvalidDataException("Owner decode requires this worker's own verified manifest.");
            lock (_gate)
            {
                if (_stopped || _retiring || _disposed) throw new OperationCanceledException("Native dispatch has stopped.");
                if (_busy || _templatePosted || _localStagePosted || _prepareAttempted || _session != null)
                    throw new InvalidOperationException("A child admits only one owner-thread template decode.");
                var work = new TemplateDecodeWork(identity, ownManifest, source, budget, deadline, deadline, null, _cancellation);
                _templateWork = work; _templatePosted = true; _busy = true;
                return work.Completion.Task;
            }
        }

        /// <summary>
        /// Advances the native work by one frame step on the Unity owner thread: a posted local
        /// stage or template decode first, then retirement once it began, else the current request
        /// (taking the pending one when idle). A finished request completes its task with its reply;
        /// a failure retires the dispatch through FailCurrent.
        /// </summary>
        internal void Pump()
        {
            RequireThread();
            if (PumpLocalTemplateStage() || PumpTemplateDecode()) { PumpRetirement(); return; }
            if (_retiring) { PumpRetirement(); return; }
            Work work;
            lock (_gate)
            {
                if (_stopped) return;
                if (_current == null && _pending != null) { _current = _pending; _pending = null; }
                work = _current;
            }
            if (work == null) return;
            try
            {
                if (_operation == null) _operation = Execute(work);
                if (_operation.MoveNext()) return;
                _operation.Dispose(); _operation = null;
                lock (_gate) { _current = null; _busy = false; }
                work.Completion.TrySetResult(work.Reply);
            }
            catch (Exception error)
            {
                try { _operation?.Dispose(); }
                finally { _operation = null; FailCurrent(error); }
            }
        }

        /// <summary>
        /// Throws once the dispatch stopped, the caller cancelled or the request deadline ran out.
        /// </summary>
        private void RequireActive(Work work)
        {
            RequireThread();
            lock (_gate) if (_stopped || _retiring) throw new OperationCanceledException("Native dispatch has stopped.");
            WindowsNativeWorkerJob.CheckActive(work.Deadline, _cancellation);
        }

        /// <summary>
        /// The local stage must still be the posted one, not abandoned by its consumer, and
        /// inside both its original and its request deadline.
        /// </summary>
        private void CheckLocalTemplateStage(LocalTemplateStageWork stageWork)
        {
            RequireThread();
            lock (_gate)
                if (_stopped || !_localStagePosted || !ReferenceEquals(_localStageWork, stageWork))
                    throw new OperationCanceledException("Local native staging has stopped.");
            if (stageWork.Completion.Task.IsCompleted) throw new OperationCanceledException("Local native staging was abandoned.");
            WindowsNativeWorkerJob.CheckActive(stageWork.OriginalDeadline, _cancellation);
            WindowsNativeWorkerJob.CheckActive(stageWork.RequestDeadline, _cancellation);
        }

        /// <summary>
        /// The posted local stage is released only once its session has closed (or never
        /// existed) and no pump step holds it; a dispose requested meanwhile completes here.
        /// </summary>
        private void ReleaseLocalTemplateStageAfterClose()
        {
            LocalTemplateStageWork stageWork;
            lock (_gate)
            {
                stageWork = _localStageWork;
                if (stageWork == null || stageWork.Executing || _localStageOperation != null || (_session != null && !_session.Closed)) return;
                _localStageWork = null; _localStagePosted = false; _busy = false;
                if (_localStageDisposeRequested) _disposed = true;
            }
            stageWork.Source = null;
            try { stageWork.Registration.Dispose(); }
            finally { stageWork.Metadata?.Dispose(); }
        }

        /// <summary>
        /// The decode work must still be the posted one, not abandoned by its consumer, and
        /// inside both its original and its request deadline.
        /// </summary>
        private void CheckTemplateWork(TemplateDecodeWork work)
        {
            RequireThread();
            lock (_gate)
                if (_stopped || !_templatePosted || !ReferenceEquals(_templateWork, work))
                    throw new OperationCanceledException("Owner-thread template decode has stopped.");
            if (work.Completion.Task.IsCompleted) throw new OperationCanceledException("Owner-thread template decode was abandoned.");
            WindowsNativeWorkerJob.CheckActive(work.OriginalDeadline, _cancellation);
            WindowsNativeWorkerJob.CheckActive(work.RequestDeadline, _cancellation);
        }

        /// <summary>
        /// Cancels the posted decode and drops its decoded preparation. A decode step in progress
        /// is left alone; its pump calls back here once the step ends.
        /// </summary>
        private void StopTemplateDecode()
        {
            TemplateDecodeWork work;
            NativeTemplatePreparationV2 decoded;
            lock (_gate)
            {
                work = _templateWork;
                if (work != null && work.Executing) return;
                work?.Completion.TrySetCanceled();
                decoded = _templateDecoded; _templateDecoded = null;
                if (work != null) { work.Finished = true; work.Source = null; _templateWork = null; _busy = false; }
            }
            try { decoded?.Dispose(); }
            finally
            {
                if (work != null)
                {
                    try { work.Registration.Dispose(); }
                    finally { work.Metadata?.Dispose(); }
                }
            }
        }
    }
}
