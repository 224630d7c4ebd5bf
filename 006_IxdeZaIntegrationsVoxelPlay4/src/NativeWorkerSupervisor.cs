/*
 * Supervises one native worker child for a replay session. It validates the package and log
 * directories, limits how many children run at once across the process, launches and authenticates
 * the child, and owns teardown. A single gate object serializes resource publication against
 * cleanup, and a lifetime token source cancels in-flight work. A lock-free state machine in
 * _managedPublicationState lets one owner thread enroll a prepared recovery backend, then choose
 * or abort publishing it, then exit. If disposal is requested after a publication has been chosen,
 * the actual teardown waits until that owner exits. The authentication properties and CheckActive
 * both read this state, so a pending disposal already makes the supervisor look inactive.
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
    /// <summary>One direct-pipe native child with a non-forgeable generation capability.</summary>
    public sealed partial class NativeWorkerSupervisor : IDisposable {
        /// <summary>
        /// Publication states are 0 idle, 1 enrolled, 2 chosen, 3 chosen with disposal pending, 4
        /// exited after choosing, 5 invalidated before choosing and 6 invalidated after choosing.
        /// Every change is made with CompareExchange.
        /// </summary>
        private int _managedPublicationState;
        /// <summary>
        /// Managed thread id of the enrolling owner; ownership checks compare against it, and 0
        /// means none is recorded.
        /// </summary>
        private int _managedPublicationThread;
        /// <summary>
        /// Set to 1 only at the end of a Dispose whose cleanup block completed.
        /// </summary>
        private int _managedCleanupComplete;
        private object _managedPublicationOwner;
        private NativeRecoveryBackendPreparation _managedPublicationBackend;
        private NativeReplayRequestOwner _managedPublicationReplay;
        private readonly string packageRoot;
        private readonly string logDirectory;
        private readonly NativeWorkerPairManifest manifest;
        private readonly NativeWorkerPairRole role;
        private readonly NativeStorageBudget storageBudget;
        private WindowsNativeWorkerJob child;
        private WindowsNativeWorkerTransport transport;
        private NativeWorkerPipeChannel channel;
        private NativeTemplateWorkerPipeChannelV2 templateChannel;
        private NativeSessionIdentity identity;
        /// <summary>
        /// started, disposed, authenticated and templateAuthenticated are 0/1 flags. started and
        /// disposed only ever move from 0 to 1.
        /// </summary>
        private int started;
        private int disposed;
        private int authenticated;
        private int templateAuthenticated;
        /// <summary>
        /// True only while this instance holds one of the shared Capacity slots. It is changed
        /// under gate so the slot is released once.
        /// </summary>
        private bool ownsSlot;
        internal bool IsManagedDisposalRequested {
            get {
                int state = Volatile.Read(ref _managedPublicationState);
                // States 3, 5 and 6 count as disposal requested, including state 3, where the real
                // Dispose is still deferred.
                return state == 3 || state == 5 || state == 6;
            }
        }
        internal bool IsManagedCleanupComplete { get { return Volatile.Read(ref _managedCleanupComplete) != 0; } }
        internal bool HasChosenManagedPublication {
            get {
                int state = Volatile.Read(ref _managedPublicationState);
                // Covers every state reached through ChooseManagedPublication: 2 and 4, plus their
                // invalidated forms 3 and 6.
                return state == 2 || state == 3 || state == 4 || state == 6;
            }
        }

        /// <summary>Enrolls a contributor's ownership edge inside this supervisor's lifetime root.</summary>
        internal void EnrollManagedPublication(object owner, NativeRecoveryBackendPreparation prepared,
                                               NativeReplayRequestOwner replay, NativeDeadline deadline) {
            // The backend's boundary claim is checked before the lifetime check and again inside
            // RequireManagedPublicationInputs. The channel is bound to this supervisor before the
            // owner is installed.
            if (owner == null || prepared == null || replay == null || deadline == null) { throw new ArgumentNullException(); }
            prepared.RequireSupervisorBoundaryClaim(channel, replay);
            CheckActive(deadline, lifetime.Token); RequireManagedPublicationInputs(prepared, replay);
            channel.BindManagedDisposalSupervisor(this);
            InstallManagedBoundaryAfterValidation(owner, prepared, replay);
        }
        private void RequireManagedPublicationInputs(NativeRecoveryBackendPreparation prepared, NativeReplayRequestOwner replay) {
            // Requires the very identity object that StartAsync stored, not merely an equal one.
            if (!IsAuthenticated || channel == null || prepared == null || replay == null ||
                !ReferenceEquals(identity, replay.Request.Identity)) {
                throw new InvalidOperationException("Managed publication requires this exact authenticated replay supervisor.");
            }
            prepared.RequireSupervisorBoundaryClaim(channel, replay); replay.ValidateLatestAttempt();
        }
        private void InstallManagedBoundaryAfterValidation(object owner, NativeRecoveryBackendPreparation prepared,
                                                          NativeReplayRequestOwner replay) {
            if (owner == null) { throw new ArgumentNullException("owner"); }
            // Claims the single owner slot atomically. A second enrollment while an owner is
            // installed fails here without touching that owner's aliases.
            if (Interlocked.CompareExchange(ref _managedPublicationOwner, owner, null) != null) {
                throw new InvalidOperationException("Supervisor already has a managed publication owner.");
            }
            bool installed = false;
            try { _managedPublicationThread = Thread.CurrentThread.ManagedThreadId; _managedPublicationBackend = prepared;
                _managedPublicationReplay = replay;
                // Only 0 moves to 1. If invalidation already moved the state to 5, or an earlier
                // publication left it elsewhere, enrollment fails and the finally clears every
                // alias, including the owner just installed.
                if (Interlocked.CompareExchange(ref _managedPublicationState, 1, 0) != 0) {
                    throw new InvalidOperationException("Supervisor invalidated or already selected a publication outcome.");
                }
                installed = true;
            } finally { if (!installed) { ClearManagedPublicationAliases(); } }
        }
        private void RequireManagedPublicationOwner(object owner) {
            // Both the owner reference and the enrolling thread must match, so another thread
            // holding the same owner object is still rejected.
            if (Thread.CurrentThread.ManagedThreadId != _managedPublicationThread ||
                owner == null || !ReferenceEquals(owner, Volatile.Read(ref _managedPublicationOwner))) {
                throw new InvalidOperationException("Managed publication belongs to its exact owner and root thread.");
            }
        }
        internal void ChooseManagedPublication(object owner, NativeDeadline deadline) {
            RequireManagedPublicationOwner(owner);
            if (deadline == null) { throw new ArgumentNullException("deadline"); }
            CheckActive(deadline, lifetime.Token);
            // Rechecks the stored backend and replay, because authentication or the replay attempt
            // may have changed since enrollment.
            RequireManagedPublicationInputs(_managedPublicationBackend, _managedPublicationReplay);
            ChooseManagedPublicationAfterValidation(owner);
        }
        private void ChooseManagedPublicationAfterValidation(object owner) {
            RequireManagedPublicationOwner(owner);
            // Only 1 becomes 2. If Dispose or cancellation got there first, the state is 5 and the
            // choice fails.
            if (Interlocked.CompareExchange(ref _managedPublicationState, 2, 1) != 1) {
                throw new InvalidOperationException("Managed invalidation won before the publication decision.");
            }
        }
        internal void AbortManagedPublication(object owner) {
            RequireManagedPublicationOwner(owner);
            // From 1 the state returns to 0, which allows a new enrollment. From 5 it stays 5 and
            // only the aliases are cleared, so the supervisor remains invalidated. Any other state
            // throws.
            int previous = Interlocked.CompareExchange(ref _managedPublicationState, 0, 1);
            if (previous == 1 || previous == 5) {
                ClearManagedPublicationAliases();
            } else {
                throw new InvalidOperationException("A chosen publication outcome cannot roll back.");
            }
        }
        internal void ExitManagedPublication(object owner) {
            RequireManagedPublicationOwner(owner);
            bool dispose;
            // Loops until the CAS succeeds, because a concurrent invalidation can turn 2 into 3
            // between the read and the exchange. Example: Dispose on another thread moves 2 to 3
            // and returns early; here 3 becomes 6, the aliases are cleared, and Dispose runs on
            // the owner thread.
            while (true) {
                int state = Volatile.Read(ref _managedPublicationState);
                if (state != 2 && state != 3) {
                    throw new InvalidOperationException("Managed publication is not in its assignment section.");
                }
                dispose = state == 3;
                if (Interlocked.CompareExchange(ref _managedPublicationState, dispose ? 6 : 4, state) == state) { break; }
            }
            ClearManagedPublicationAliases();
            if (dispose) { Dispose(); }
        }
        private void ClearManagedPublicationAliases() {
            _managedPublicationBackend = null; _managedPublicationReplay = null; _managedPublicationThread = 0;
            // The owner is cleared last, with a volatile write, so its release is what frees the
            // slot for the next enrollment.
            Volatile.Write(ref _managedPublicationOwner, null);
        }
        /// <summary>
        /// Returns whether the caller should tear down now. States 0 and 1 become 5, and 4 becomes
        /// 6; both return true. 2 becomes 3 and returns false, so teardown waits for
        /// ExitManagedPublication. 3 returns false. 5 and 6 return true unchanged.
        /// </summary>
        private bool RequestManagedInvalidation() {
            int state, desired;
            do {
                state = Volatile.Read(ref _managedPublicationState);
                if (state == 3) { return false; }
                if (state == 5 || state == 6) { return true; }
                desired = state == 2 ? 3 : state == 4 ? 6 : 5;
            } while (Interlocked.CompareExchange(ref _managedPublicationState, desired, state) != state);
            return desired != 3;
        }
        /// <summary>Uses client-claimed private backend bytes solely as prepopulated-proxy input.</summary>
        public NativeRecoveryBackendPreparation PrepareRecoveryBackend(
            NativeRecoveryBaseline source, NativeReplayRequestOwner replay, NativeRecoveryBaseline fresh,
            IxdeZa.Core.Content.FrozenContentRegistry content, INativeBaselineBoundJournal journal,
            System.Collections.Generic.IReadOnlyList<ChunkRevisionRecoveryValue> selected, NativeDeadline deadline) {
            if (deadline == null) { throw new ArgumentNullException("deadline"); }
            // The gate wait is bounded by the deadline's remaining time, as in recovery capture.
            if (!Monitor.TryEnter(gate, deadline.Remaining)) { throw new OperationCanceledException("Recovery proxy supervisor gate deadline expired."); }
            try {
                CheckActive(deadline, lifetime.Token);
                if (!IsAuthenticated || channel == null || !ReferenceEquals(identity, replay.Request.Identity)) {
                    throw new InvalidOperationException("Recovery proxy requires this supervisor's exact current replay child.");
                }
                NativeRecoveryBackendPreparation prepared = null;
                // Ownership hand-off: prepared is nulled only after the transcript validates and
                // the child is still authenticated, so any failure disposes it in the finally.
                try {
                    prepared = channel.PrepareRecoveryBackend(source, replay, fresh, content, journal, selected, deadline);
                    CheckActive(deadline, lifetime.Token);
                    prepared.ValidateTranscript(deadline);
                    if (!IsAuthenticated) { throw new InvalidOperationException("Recovery child retired during proxy preparation."); }
                    NativeRecoveryBackendPreparation result = prepared; prepared = null;
                    return result;
                } finally {
                    if (prepared != null) { prepared.Dispose(); }
                }
            } finally { Monitor.Exit(gate); }
        }

    }
    public sealed partial class NativeWorkerSupervisor : IDisposable {
        public NativeWorkerSupervisor(string packageRoot, NativeWorkerPairManifest manifest,
                                      NativeWorkerPairRole workerRole, string logDirectory)
            : this(packageRoot, manifest, workerRole, logDirectory, null) { }

        /// <summary>
        /// Serializes the publication of transport, child and channels against Dispose, and is held
        /// during recovery operations.
        /// </summary>
        private readonly object gate = new object();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Shared by every supervisor in the process, so at most two hold a slot at once.
        /// </summary>
        private static readonly SemaphoreSlim Capacity = new SemaphoreSlim(2, 2);

        public NativeWorkerSupervisor(string packageRoot, NativeWorkerPairManifest manifest,
                                      NativeWorkerPairRole workerRole, string logDirectory,
                                      NativeStorageBudget storageBudget) {
            this.storageBudget = storageBudget;
            this.manifest = manifest ?? throw new ArgumentNullException("manifest");
            // Only the two worker roles are accepted and get the directory checks; any other role
            // throws.
            switch (workerRole) {
                case NativeWorkerPairRole.Worker:
                case NativeWorkerPairRole.WorkerServer:
                    this.packageRoot = AbsoluteDirectory(packageRoot, "packageRoot");
                    this.logDirectory = AbsoluteDirectory(logDirectory, "logDirectory");
                    // Both paths are already full and trimmed, so this is a case-insensitive
                    // prefix test on whole path segments. Example: with package C:\pkg, logs at
                    // C:\pkg or C:\pkg\logs are rejected, while C:\pkg2 is accepted because a
                    // separator is appended before comparing.
                    if (string.Equals(this.logDirectory, this.packageRoot, StringComparison.OrdinalIgnoreCase) ||
                        this.logDirectory.StartsWith(this.packageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                        throw new ArgumentException("Worker logs must be outside the immutable package.", "logDirectory");
                    }
                    break;
                default: throw new ArgumentOutOfRangeException("workerRole");
            }
            role = workerRole;
        }
        /// <summary>
        /// 0 before a child has been launched.
        /// </summary>
        public uint ProcessId { get { return child != null ? child.ProcessId : 0; } }
        public bool IsAuthenticated {
            get {
                // Every condition is re-read on each call, including the transport state and
                // whether the child is still alive.
                return !IsManagedDisposalRequested && Volatile.Read(ref authenticated) != 0 && Volatile.Read(ref disposed) == 0 && transport != null && transport.IsAuthenticated &&
                       child != null && child.IsAlive;
            }
        }
        /// <summary>V2 child is running and certified, independent of the legacy NI1 channel fields.</summary>
        public bool IsTemplateV2Authenticated {
            get {
                return !IsManagedDisposalRequested && Volatile.Read(ref templateAuthenticated) != 0 && Volatile.Read(ref disposed) == 0 && transport != null && transport.IsAuthenticated &&
                       child != null && child.IsAlive;
            }
        }

        /// <summary>Starts an exact paired child, authenticates the direct non-blocking pipe, and tests native lanes.</summary>
        public async Task<INativeWorkerChannel> StartAsync(NativeSessionIdentity identity, NativeDeadline deadline, CancellationToken cancellation) {
            // Same one-shot guard as the V2 start: the flag is never reset.
            if (Interlocked.CompareExchange(ref started, 1, 0) != 0) { throw new InvalidOperationException("A supervisor can start exactly one worker lifetime."); }
            try {
                CheckActive(deadline, cancellation);
                WindowsNativeWorkerJob.EnsureWindows();
                if (identity == null) { throw new ArgumentNullException("identity"); }
                if (identity.BuildManifestDigest != Hash256.Parse(manifest.Digest) ||
                    identity.ExecutionContract.Digest != Hash256.Parse(manifest.Ni1DescriptorDigest)) {
                    throw new InvalidDataException("Session identity differs from the pinned paired build.");
                }
                // The identity is stored before the capacity and verification steps, so it stays
                // set even if start fails later.
                this.identity = identity;
                CancellationToken ownToken = lifetime.Token;
                CancellationTokenRegistration cancellationRegistration = cancellation.Register(CancelLifetime);
                try {
                    // A non-blocking attempt: when both process-wide slots are in use, start fails
                    // immediately.
                    if (!await Capacity.WaitAsync(0, ownToken).ConfigureAwait(false)) {
                        throw new InvalidOperationException("Native worker capacity is exhausted.");
                    }
                    lock (gate) {
                        // A Dispose that already ran released nothing, so the slot just taken is
                        // returned here.
                        if (Volatile.Read(ref disposed) != 0) { Capacity.Release(); throw new ObjectDisposedException("NativeWorkerSupervisor"); }
                        ownsSlot = true;
                    }
                    CheckActive(deadline, ownToken);
                    // File verification runs on the thread pool under the lifetime token, so
                    // Dispose or outside cancellation can stop it.
                    bool verified = await Task.Run(() => manifest.VerifyFiles(packageRoot, deadline, ownToken, out string verificationError), ownToken).ConfigureAwait(false);
                    CheckActive(deadline, ownToken);
                    if (!verified) {
                        throw new InvalidDataException("Paired runtime files failed verification.");
                    }
                    // Single throws unless the manifest lists exactly one executable for this
                    // role.
                    NativeWorkerPairExecutable executable = System.Linq.Enumerable.Single(manifest.Executables, value => value.Role == role);
                    string exe = Path.GetFullPath(Path.Combine(packageRoot, executable.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(logDirectory);
                    string pipeName = "ixdeza-native-" + Guid.NewGuid().ToString("N");
                    string logPath = Path.Combine(logDirectory, identity.Nonce.ToString("N") + "-" +
                                                                identity.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".log");
                    using (Process parent = Process.GetCurrentProcess()) {
                        // -batchmode -nographics suppresses the Unity render window for headless workers.
                        string unityArgs = "-batchmode " + (role == NativeWorkerPairRole.WorkerServer ? "-nographics " : "") +
                                           "-logFile \"" + logPath + "\" --ixdeza-native-worker-pipe=" + pipeName +
                                           " --ixdeza-native-worker-parent-pid=" +
                                           parent.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                           " --ixdeza-native-worker-nonce=" + identity.Nonce.ToString("N") +
                                           " --ixdeza-native-worker-epoch=" + identity.Epoch.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                           " --ixdeza-native-execution=NativeExecutionContractV1";
                        // Creating the transport and launching the child under the gate means
                        // Dispose's cleanup sees either neither of them or both, with child
                        // assigned.
                        lock (gate) {
                            CheckActive(deadline, ownToken);
                            transport = WindowsNativeWorkerTransport.CreateParentServer(pipeName, storageBudget);
                            WindowsNativeWorkerJob.LaunchOwned(exe, unityArgs, deadline, ownToken, owner => child = owner);
                        }
                        // Authentication and channel opening run outside the gate, so Dispose can
                        // happen meanwhile; the lifetime token then cancels them.
                        await transport.AuthenticateChildAsync(child, deadline, ownToken).ConfigureAwait(false);
                        NativeWorkerPipeChannel authenticatedChannel = await NativeWorkerPipeChannel
                            .OpenAsync(transport, identity, deadline, ownToken, Dispose).ConfigureAwait(false);
                        try {
                            lock (gate) {
                                // The recheck under the gate keeps a channel from being published
                                // after disposal or expiry.
                                CheckActive(deadline, ownToken);
                                channel = authenticatedChannel; Volatile.Write(ref authenticated, 1);
                                return channel;
                            }
                        } catch { authenticatedChannel.Dispose(); throw; }
                    }
                } finally { cancellationRegistration.Dispose(); }
            } catch { Dispose(); throw; }
        }

        private void CheckActive(NativeDeadline deadline, CancellationToken cancellation) {
            // A requested managed disposal already counts as disposed, even before Dispose's
            // cleanup has run.
            if (IsManagedDisposalRequested || Volatile.Read(ref disposed) != 0) {
                throw new ObjectDisposedException("NativeWorkerSupervisor");
            }
            WindowsNativeWorkerJob.CheckActive(deadline, cancellation);
        }

        private void CancelLifetime() {
            // While a chosen publication is in progress, outside cancellation only marks disposal
            // as pending and leaves the token uncanceled until the owner exits.
            // ObjectDisposedException is ignored because the lifetime source may already be
            // disposed.
            if (!RequestManagedInvalidation()) { return; }
            try { lifetime.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose() {
            // Returns at once while a chosen publication is in progress; ExitManagedPublication
            // calls Dispose again later.
            if (!RequestManagedInvalidation()) { return; }
            // Second and later calls stop here, after the state has been invalidated.
            if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
            Volatile.Write(ref authenticated, 0);
            Volatile.Write(ref templateAuthenticated, 0);
            // Cancels the lifetime token before taking the gate, so in-flight start or recovery
            // work can see the cancellation and finish.
            CancelLifetime();
            lock (gate) {
                // With no child, nothing was launched and the slot is freed even if a disposal
                // throws. Otherwise the slot is released only if every disposal below completes.
                bool released = child == null;
                try {
                    channel?.Dispose();
                    templateChannel?.Dispose();
                    transport?.Dispose();
                    child?.Dispose();
                    released = true;
                } finally {
                    if (released && ownsSlot) {
                        ownsSlot = false;
                        Capacity.Release();
                    }
                    // The lifetime source is disposed on every path, which is why CancelLifetime
                    // tolerates ObjectDisposedException.
                    lifetime.Dispose();
                }
            }
            // Not reached if a disposal above threw.
            Volatile.Write(ref _managedCleanupComplete, 1);
        }

        private static string AbsoluteDirectory(string value, string parameter) {
            // Rejects empty, whitespace-only and relative paths.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) {
                throw new ArgumentException("An absolute directory is required.", parameter);
            }
            string full = Path.GetFullPath(value);
            // A volume root such as C:\ is refused.
            if (string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("A package/log directory cannot be a volume root.", parameter);
            }
            // Trailing separators are trimmed, so C:\pkg\ and C:\pkg compare equal in the
            // constructor's containment check.
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

    }
}
