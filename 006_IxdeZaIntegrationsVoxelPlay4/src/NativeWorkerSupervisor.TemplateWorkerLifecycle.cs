/*
 * Starts and stops a template V2 worker child, pinned to a V2 execution contract resolved from the
 * session's execution digest. Start claims the single start, takes a process-wide capacity slot
 * and verifies the packaged files. It then launches the executable with pipe, parent id, nonce,
 * epoch and contract arguments, authenticates the child over the transport, and only then
 * publishes the V2 channel. It sets templateChannel and templateAuthenticated and leaves the
 * legacy channel and authenticated flag untouched, so IsAuthenticated stays false for a V2 child.
 * Any failure during start disposes the supervisor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4 {
    public sealed partial class NativeWorkerSupervisor : IDisposable {
        /// <summary>Starts a template V2 child against its pinned V2 execution contract.</summary>
        public async Task<NativeTemplateWorkerPipeChannelV2> StartTemplateV2Async(NativeTemplateSessionIdentityV2 templateIdentity,
                                                                          NativeDeadline deadline, CancellationToken cancellation) {
            // The start flag is never reset, so even a failed start leaves this supervisor unable
            // to start again; the outer catch disposes it.
            if (Interlocked.CompareExchange(ref started, 1, 0) != 0) { throw new InvalidOperationException("A supervisor can start exactly one worker lifetime."); }
            try {
                CheckActive(deadline, cancellation);
                WindowsNativeWorkerJob.EnsureWindows();
                if (templateIdentity == null) { throw new ArgumentNullException("templateIdentity"); }
                NativeTemplateExecutionContractV2 v2Contract = NativeTemplateExecutionContractV2.Resolve(templateIdentity.ExecutionDigest);
                // Both conditions must hold: the session must name this package's manifest digest,
                // and its execution digest must resolve to a known V2 contract.
                if (templateIdentity.BuildManifestDigest != Hash256.Parse(manifest.Digest) || v2Contract == null) {
                    throw new InvalidDataException("V2 session identity differs from its verified package or contract.");
                }
                CancellationToken ownToken = lifetime.Token;
                // Links the caller's token to the supervisor's own lifetime, so outside
                // cancellation invalidates the supervisor. The registration is removed in the
                // finally once start finishes.
                CancellationTokenRegistration cancellationRegistration = cancellation.Register(CancelLifetime);
                try {
                    // A zero timeout makes this a non-blocking attempt: when both process-wide
                    // slots are taken, start fails at once instead of queuing.
                    if (!await Capacity.WaitAsync(0, ownToken).ConfigureAwait(false)) {
                        throw new InvalidOperationException("Native worker capacity is exhausted.");
                    }
                    lock (gate) {
                        // If Dispose already ran, it saw ownsSlot as false and released nothing,
                        // so the slot just taken is returned here.
                        if (Volatile.Read(ref disposed) != 0) { Capacity.Release(); throw new ObjectDisposedException("NativeWorkerSupervisor"); }
                        ownsSlot = true;
                    }
                    CheckActive(deadline, ownToken);
                    bool verified = await Task.Run(() => manifest.VerifyFiles(packageRoot, deadline, ownToken, out string verificationError), ownToken).ConfigureAwait(false);
                    CheckActive(deadline, ownToken);
                    if (!verified) {
                        throw new InvalidDataException("Paired V2 runtime files failed verification.");
                    }
                    NativeWorkerPairExecutable executable = System.Linq.Enumerable.Single(manifest.Executables, value => value.Role == role);
                    string exe = Path.GetFullPath(Path.Combine(packageRoot, executable.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(logDirectory);
                    // A fresh random pipe name is made for each launch; the child receives it only
                    // through its command line.
                    string pipeName = "ixdeza-native-" + Guid.NewGuid().ToString("N");
                    string logPath = Path.Combine(logDirectory, templateIdentity.Nonce.ToString("N") + "-" +
                                                                templateIdentity.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".log");
                    using (Process parent = Process.GetCurrentProcess()) {
                        string unityArgs = "-batchmode " + (role == NativeWorkerPairRole.WorkerServer ? "-nographics " : "") +
                                           "-logFile \"" + logPath + "\" --ixdeza-native-worker-pipe=" + pipeName +
                                           " --ixdeza-native-worker-parent-pid=" +
                                           parent.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                           " --ixdeza-native-worker-nonce=" + templateIdentity.Nonce.ToString("N") +
                                           " --ixdeza-native-worker-epoch=" + templateIdentity.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                           " --ixdeza-native-execution=" + v2Contract.LaunchSelector;
                        // Transport creation and child launch happen under the gate. Dispose's
                        // cleanup takes the same gate, so it runs either before both steps or
                        // after child has been assigned.
                        lock (gate) {
                            CheckActive(deadline, ownToken);
                            transport = WindowsNativeWorkerTransport.CreateTemplateV2ParentServer(pipeName, storageBudget);
                            WindowsNativeWorkerJob.LaunchOwned(exe, unityArgs, deadline, ownToken, owner => child = owner);
                        }
                        await transport.AuthenticateChildAsync(child, deadline, ownToken).ConfigureAwait(false);
                        NativeTemplateWorkerPipeChannelV2 authenticatedChannel = await NativeTemplateWorkerPipeChannelV2
                            .OpenAsync(transport, templateIdentity, deadline, ownToken, Dispose).ConfigureAwait(false);
                        try {
                            // Rechecking under the gate keeps a channel from being published after
                            // disposal or expiry. If the check throws, the new channel is disposed
                            // here and the supervisor is disposed by the outer catch.
                            lock (gate) {
                                CheckActive(deadline, ownToken);
                                templateChannel = authenticatedChannel;
                                Volatile.Write(ref templateAuthenticated, 1);
                                return authenticatedChannel;
                            }
                        } catch { authenticatedChannel.Dispose(); throw; }
                    }
                } finally { cancellationRegistration.Dispose(); }
            } catch { Dispose(); throw; }
        }


        /// <summary>
        /// No separate grace deadline is derived here: the caller's deadline bounds both the V2
        /// shutdown exchange and the exit wait, and Dispose runs on every path.
        /// </summary>
        public async Task ShutdownTemplateV2Async(NativeDeadline deadline) {
            try {
                CheckActive(deadline, CancellationToken.None);
                NativeTemplateWorkerPipeChannelV2 v2Channel = templateChannel;
                if (v2Channel == null || !IsTemplateV2Authenticated) { throw new InvalidOperationException("Template V2 child is not authenticated."); }
                await v2Channel.ShutdownAsync(deadline).ConfigureAwait(false);
                if (!await Task.Run(() => child.WaitForExit(deadline)).ConfigureAwait(false)) { throw new TimeoutException("Template V2 child did not exit in time."); }
            } finally { Dispose(); }
        }


    }
}
