/*
 * Gives a live replay worker two late-lifetime operations: capturing a recovery baseline through
 * the authenticated pipe channel, and an orderly shutdown. Capture holds the supervisor gate for
 * its whole run. It rechecks the replay attempt, the lifetime and the channel both before and
 * after the channel call, so a baseline is handed out only while its child is still current.
 * Shutdown closes admission, waits for a shutdown acknowledgement and then for the child to exit,
 * and disposes the supervisor whatever happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4 {
    public sealed partial class NativeWorkerSupervisor : IDisposable {
        public NativeRecoveryBaselineOwner CaptureRecoveryBaseline(NativeRecoveryBaseline baseline,
                                                                   NativeReplayRequestOwner replay,
                                                                   NativeDeadline deadline) {
            if (baseline == null || replay == null || deadline == null) { throw new ArgumentNullException(); }
            WindowsNativeWorkerJob.CheckActive(deadline, CancellationToken.None);
            replay.ValidateLatestAttempt();
            // Waits for the gate at most the deadline's remaining time, so another holder such as
            // Dispose cannot stall the capture past its budget.
            if (!Monitor.TryEnter(gate, deadline.Remaining)) {
                throw new OperationCanceledException("Recovery capture deadline expired waiting for the supervisor lifetime gate.");
            }
            try {
                CheckActive(deadline, lifetime.Token);
                if (!IsAuthenticated || channel == null || !ReferenceEquals(identity, replay.Request.Identity)) {
                    throw new InvalidOperationException("Capture requires this supervisor's exact live replay child.");
                }
                NativeWorkerPipeChannel channelSnapshot = channel;
                NativeRecoveryBaselineOwner baselineOwner = null;
                // baselineOwner is cleared only after every post-capture check passes, so any
                // throw leaves it set and the finally disposes the partial owner instead of
                // returning it.
                try {
                    baselineOwner = channelSnapshot.CaptureRecoveryBaseline(baseline, replay, deadline);
                    CheckActive(deadline, lifetime.Token);
                    replay.ValidateLatestAttempt();
                    // Comparing against the snapshot catches a channel that was replaced or torn
                    // down while the capture call ran.
                    if (!IsAuthenticated || !ReferenceEquals(channelSnapshot, channel) ||
                        !baselineOwner.IsCurrentAttempt) {
                        throw new InvalidOperationException("Recovery child or attempt retired during capture.");
                    }
                    NativeRecoveryBaselineOwner result = baselineOwner;
                    baselineOwner = null;
                    return result;
                } finally { if (baselineOwner != null) { baselineOwner.Dispose(); } }
            } finally { Monitor.Exit(gate); }
        }


        public async Task ShutdownAsync(NativeDeadline deadline) {
            NativeDeadline grace;
            // Every path, including a missing acknowledgement or a failed exit wait, ends in
            // Dispose, which releases the channels, transport, child and capacity slot.
            try {
                // Admission closes before the first await so no new operations enter while shutdown drains.
                channel?.StopAdmission();
                CheckActive(deadline, CancellationToken.None);
                // The grace deadline is built from the stopwatch clock, the caller's remaining
                // time and a two-second span. It bounds both the acknowledgement exchange and the
                // exit wait below.
                grace = new NativeDeadline(Stopwatch.GetTimestamp, Stopwatch.Frequency, deadline.Remaining, TimeSpan.FromSeconds(2));
                NativeWorkerPipeChannel closingChannel = channel;
                if (closingChannel == null || !IsAuthenticated) { throw new InvalidOperationException("Worker is not authenticated."); }
                NativeActionResult result = await closingChannel.ExchangeShutdownAsync(grace).ConfigureAwait(false);
                if (result.Kind != NativeReplyKind.Shutdown) { throw new InvalidDataException("Worker did not acknowledge shutdown."); }
                // WaitForExit blocks, so it runs on the thread pool to keep this method
                // asynchronous.
                if (!await Task.Run(() => child.WaitForExit(grace)).ConfigureAwait(false)) { throw new TimeoutException("Worker did not exit during the bounded shutdown grace."); }
                WindowsNativeWorkerJob.CheckActive(deadline, CancellationToken.None);
            } finally { Dispose(); }
        }


    }
}
