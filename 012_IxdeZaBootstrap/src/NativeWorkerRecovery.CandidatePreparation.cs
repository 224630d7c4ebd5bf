using System;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
internal sealed partial class NativeWorkerRecovery {
    /// <summary>
    /// Starts a fresh paired worker and replays the source's baseline preparation in it: the
    /// resolved plan's selected images when a selection is given, else the baseline's own closure.
    /// The candidate owns the supervisor, replay, reply, the selection's storage and its own
    /// metadata; any failure before it exists releases them all. Everything bound to the root
    /// thread is read before the first await.
    /// </summary>
    private async Task<NativeRecoveryReplayCandidate> PrepareCandidateAsync(
        NativeRecoverySource source,
        NativeResolvedReplayPlan selection,
        Guid nonce,
        ulong epoch,
        NativeDeadline deadline,
        CancellationToken cancellation) {
        if (source == null) throw new ArgumentNullException("source");
        CheckActive(deadline, cancellation);
        WindowsNativeWorkerJob.EnsureWindows();
        NativeRecoveryBaseline baseline = source.Snapshot.RecoveryBaseline;
        if (baseline == null) throw new InvalidOperationException("Recovery replay requires the source's owned baseline.");
        if (selection != null) selection.RequireFor(source);
        ulong floor = selection != null ? selection.RootTransactionFloor : 0UL;
        IDisposable metadata;
        if (!baseline.StorageBudget.TryReserve(CandidateModelBytes, out metadata))
            throw new InvalidOperationException("Recovery candidate metadata is unavailable.");
        NativeWorkerSupervisor supervisor = null;
        NativeReplayRequestOwner replay = null;
        NativeDecodedReply reply = null;
        IDisposable selectedStorage = null;
        try {
            supervisor = new NativeWorkerSupervisor(_packageRoot, _manifest, _role, _logDirectory, baseline.StorageBudget);
            replay = selection != null
                ? selection.CreateReplayRequestOwned(nonce, epoch)
                : baseline.CreateReplayRequestOwned(nonce, epoch);
            if (selection != null) selectedStorage = selection.RetainOperationStorage();
            Task<INativeWorkerChannel> startup = supervisor.StartAsync(replay.Request.Identity, deadline, cancellation);
            if (selection != null) {
                reply = await selection.PrepareStartedReplayReplyAsync(startup, replay, deadline, cancellation).ConfigureAwait(false);
            } else {
                NativeWorkerPipeChannel channel = await startup.ConfigureAwait(false) as NativeWorkerPipeChannel;
                if (channel == null) throw new InvalidOperationException("Recovery replay requires the owned native pipe channel.");
                CheckActive(deadline, cancellation);
                reply = await channel.PrepareRecoveryReplayAsync(baseline, replay, deadline).ConfigureAwait(false);
            }
            CheckActive(deadline, cancellation);
            var candidate = new NativeRecoveryReplayCandidate(supervisor, replay, reply, source, selection,
                selectedStorage, metadata, floor, baseline);
            // The candidate owns everything from here.
            supervisor = null; replay = null; reply = null; selectedStorage = null; metadata = null;
            return candidate;
        } finally {
            try { reply?.Dispose(); }
            finally {
                try { replay?.Dispose(); }
                finally {
                    try { supervisor?.Dispose(); }
                    finally {
                        try { selectedStorage?.Dispose(); }
                        finally { metadata?.Dispose(); }
                    }
                }
            }
        }
    }
}
}
