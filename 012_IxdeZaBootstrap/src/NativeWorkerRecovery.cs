/*
 * Holds the package root, pair manifest, role and log directory for preparing a recovery replay
 * candidate. Both public entry points forward to PrepareCandidateAsync with the same source,
 * nonce, epoch, deadline and token. The plain variant passes a null plan, and the resolved variant
 * first rejects a null plan. CheckActive is the shared guard for deadline and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
internal sealed partial class NativeWorkerRecovery {
    /// <summary>
    /// Evaluates to 1600 bytes.
    /// </summary>
    internal const long CandidateModelBytes =
        16L * 100L;

    private readonly string _packageRoot;
    private readonly string _logDirectory;
    private readonly NativeWorkerPairManifest _manifest;
    private readonly NativeWorkerPairRole _role;

    public NativeWorkerRecovery(
        string packageRoot,
        NativeWorkerPairManifest manifest,
        NativeWorkerPairRole role,
        string logDirectory) {
        _packageRoot = packageRoot;
        _manifest = manifest;
        _role = role;
        _logDirectory = logDirectory;
    }

    /// <summary>
    /// Passes null as the plan, so PrepareCandidateAsync receives no resolved selection on this
    /// path.
    /// </summary>
    public Task<NativeRecoveryReplayCandidate>
        PrepareReplayCandidateAsync(
        NativeRecoverySource source,
        Guid nonce,
        ulong epoch,
        NativeDeadline deadline,
        CancellationToken cancellation
    ) { return PrepareCandidateAsync(source, null, nonce, epoch, deadline, cancellation); }

    public Task<NativeRecoveryReplayCandidate> PrepareResolvedReplayCandidateAsync(
        NativeRecoverySource source,
        NativeResolvedReplayPlan selection,
        Guid nonce,
        ulong epoch,
        NativeDeadline deadline,
        CancellationToken cancellation
    ) {
        // Rejects a null plan here, so a null reaching PrepareCandidateAsync only ever comes from
        // the plain entry point.
        if (selection==null)throw new ArgumentNullException("selection");
        return PrepareCandidateAsync(source,selection,nonce,epoch,deadline,cancellation);
    }

    /// <summary>
    /// A null deadline throws first, then a cancelled token, then an expired deadline. If the token
    /// is cancelled and the deadline has also expired, the caller sees OperationCanceledException
    /// rather than TimeoutException.
    /// </summary>
    private static void CheckActive(NativeDeadline deadline, CancellationToken cancellation) {
        if (deadline == null) throw new ArgumentNullException("deadline");
        cancellation.ThrowIfCancellationRequested();
        if (deadline.IsExpired) throw new TimeoutException(
            "Recovery startup deadline expired.");
    }
}
}
