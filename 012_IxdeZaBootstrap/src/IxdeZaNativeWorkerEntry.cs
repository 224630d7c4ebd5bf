/*
 * Runs the native worker process: when the command line marks a worker launch, it installs a
 * persistent host whose Start parses the launch, records a scene footprint, creates the
 * owner-thread preparation dispatch and starts ServiceBytesAsync on the thread pool. The service
 * reads and verifies the paired manifest, connects to the parent over a pipe, answers the
 * authenticated Hello, and then forwards each request to the dispatch. Update pumps that dispatch
 * on the Unity thread. The two threads share only the events queue and the done and failed flags,
 * written through Volatile. Update turns each event into a receipt write, stops the dispatch once
 * the service has ended, and quits with exit code 0 or 1.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;
using NativeDeadline = IxdeZa.Integrations.VoxelPlay4.NativeDeadline;
using NativeRequestKind = IxdeZa.Integrations.VoxelPlay4.NativeRequestKind;
using NativeReply = IxdeZa.Integrations.VoxelPlay4.NativeReply;
using NativeReplyKind = IxdeZa.Integrations.VoxelPlay4.NativeReplyKind;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    ///     Runs in batchmode by the Digest-bound worker executable. It owns a module event loop and a
    ///     full-runtime fingerprint, but intentionally does not execute or stage any guest module.
    /// </summary>
    public sealed class IxdeZaNativeWorkerEntry : MonoBehaviour
    {
        /// <summary>
        /// Counts of scene objects, captured once before authentication and again on every receipt
        /// write, so a receipt shows the scene before and after a peer was trusted; Serializable so
        /// JsonUtility writes its public fields.
        /// </summary>
        [Serializable]
        private sealed class Footprint
        {
            public string[] componentTypes;
            public string[] prohibitedComponents;
            public int nativeEnvironments;
            public int characterControllers;
            public int cameras;
            public int lights;
        }

        /// <summary>
        /// JSON body written to the receipt path on each state change; authenticated mirrors the
        /// flag that Update sets from the events.
        /// </summary>
        [Serializable]
        private sealed class Receipt
        {
            public string schema;
            public string state;
            public string pairedManifestDigest;
            public int processId;
            public bool authenticated;
            public Footprint beforeAuthentication;
            public Footprint current;
        }

        /// <summary>
        /// Cancelled in OnDestroy; its token flows into the dispatch, the pipe connect and every
        /// wait, so destroying the host unwinds the service.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Hand-off from the service task to the Unity thread: the service enqueues state names and
        /// Update dequeues them in order.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();
        private NativeWorkerLaunchOptions options;
        private string executablePath, unityVersion, receiptPath, manifestDigest;
        private Task service;
        private NativeWorkerPreparationDispatch preparation;
        private Exception reportedPreparationFailure;
        /// <summary>
        /// Int flags written by either thread through Volatile; Update reads done to learn that the
        /// service has ended.
        /// </summary>
        private int done, failed;
        private bool authenticated;
        private Footprint beforeAuthentication;

        /// <summary>
        /// Accepts only a first Hello: kind Hello, request sequence 1, transaction sequence 0, a
        /// NativeHelloBody, and a manifest digest equal to the worker's own nonzero digest. Any
        /// mismatch throws, which in the service ends the worker as failed.
        /// </summary>
        public static NativeReply CreateAuthenticatedHelloReply(
            NativeRequest request,
            Hash256 ownManifestDigest)
        {
            if (request == null ||
                request.Kind != NativeRequestKind.Hello ||
                request.RequestSequence != 1 ||
                request.TransactionSequence != 0 ||
                !(request.Body is NativeHelloBody hello) ||
                ownManifestDigest.IsZero ||
                hello.Identity.BuildManifestDigest != ownManifestDigest)
                throw new InvalidDataException(
                    "Worker Hello does not match its independently verified package.");
            // The reply echoes the session digest, epoch and request sequence, and carries the
            // execution contract digest, the worker's own digest and the runtime profile taken
            // from the Hello.
            return new NativeReply(
                NativeReplyKind.HelloReply, request.SessionDigest, request.Epoch,
                request.RequestSequence, 0, new NativeHelloReplyBody(
                    NativeExecutionContractV1.Instance.Digest, ownManifestDigest,
                    hello.Identity.RuntimeProfile));
        }

        /// <summary>
        /// Only a worker invocation gets the entry, on a host that survives scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Any other launch leaves the scene untouched and creates no host.
            if (!NativeWorkerLaunchOptions.IsWorkerInvocation(System.Environment.GetCommandLineArgs())) return;
            GameObject host = new GameObject("IxdeZa native worker");
            // Keeps the host alive across later scene loads so Update keeps pumping until the
            // worker quits.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaNativeWorkerEntry>();
        }

        /// <summary>
        /// Parses the strict launch, records the footprint before any peer is trusted, creates the
        /// owner-thread dispatch and starts the byte service off the Unity thread. A malformed
        /// launch ends the worker as failed.
        /// </summary>
        private void Start()
        {
            try
            {
                string[] args = System.Environment.GetCommandLineArgs();
                if (!NativeWorkerLaunchOptions.TryParse(args, out options))
                    throw new InvalidOperationException("The native worker entry requires a worker launch.");
                // args[0] is taken as the executable; its full path is later compared with the
                // manifest's Worker entry.
                executablePath = Path.GetFullPath(args[0]);
                unityVersion = Application.unityVersion;
                // Captured before the service task starts, so it precedes any pipe connection.
                beforeAuthentication = CaptureFootprint();
                // Created on the Unity thread, where Update pumps it; the service task only posts
                // into it.
                preparation = new NativeWorkerPreparationDispatch(lifetime.Token);
                WriteReceipt("Started");
                // Runs on the thread pool so that file reads and pipe waits never block frames.
                service = Task.Run(ServiceBytesAsync);
            }
            catch (Exception exception)
            {
                // Failed is written before done, so the first Update that sees done also sees
                // failed and reports Failed.
                Volatile.Write(ref failed, 1);
                events.Enqueue("Fault:" + exception.GetType().Name);
                Volatile.Write(ref done, 1);
            }
        }

        private async Task ServiceBytesAsync()
        {
            try
            {
                // A single 120 second deadline covers the manifest read, file verification, pipe
                // connect and Hello.
                NativeDeadline startup = new NativeDeadline(TimeSpan.FromSeconds(120));
                // The package root is the parent of the executable's directory; an executable at
                // Pkg/Worker/w.exe gives the root Pkg.
                string package = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(executablePath), ".."));
                string path = Path.Combine(package, "NativeWorkerPair.manifest");
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The cap is 64 MiB (67,108,864 bytes), which also keeps the checked int cast
                    // in range.
                    if (file.Length > 64L * 1024 * 1024)
                        throw new InvalidDataException("Worker manifest is oversized.");
                    byte[] manifestBytes = new byte[checked((int)file.Length)];
                    int offset = 0;
                    // Reads in chunks of at most 65,536 bytes, checking cancellation and the
                    // deadline between chunks. A zero-byte read before the buffer fills means the
                    // file shrank after Length was read.
                    while (offset < manifestBytes.Length)
                    {
                        CheckStartup(startup);
                        int count = file.Read(
                            manifestBytes, offset, Math.Min(65536, manifestBytes.Length - offset));
                        if (count == 0) throw new InvalidDataException("Worker manifest is truncated.");
                        offset += count;
                    }
                    // Once the buffer is full, any further byte means the file grew. Either that
                    // or a failed decode rejects the manifest.
                    if (file.ReadByte() != -1 ||
                        !NativeWorkerPairManifest.TryDecode(manifestBytes, out NativeWorkerPairManifest paired, out string error))
                        throw new InvalidDataException("Worker manifest is malformed.");
                    // The comparison is ordinal, so the pinned version must match
                    // Application.unityVersion exactly.
                    if (!string.Equals(paired.PinnedUnityVersion, unityVersion, StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "Worker Unity version differs from the paired build.");
                    // Single throws unless the manifest lists exactly one Worker row.
                    NativeWorkerPairExecutable role = paired.Executables.Single(row =>
                        row.Role == NativeWorkerPairRole.Worker);
                    // The manifest path uses '/', which is converted to the platform separator
                    // before both paths are made absolute. The comparison ignores case.
                    if (!string.Equals(Path.GetFullPath(Path.Combine(
                                package, role.RelativePath.Replace('/', Path.DirectorySeparatorChar))),
                            Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            "Worker executable is not its declared paired role.");
                    // The trailing separator keeps a sibling such as Pkg2 from matching the
                    // package prefix Pkg.
                    if (receiptPath != null && receiptPath.StartsWith(
                            package.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Worker receipts cannot modify its package.");
                    if (!paired.VerifyFiles(package, startup, lifetime.Token, out error))
                        throw new InvalidDataException(
                            "Worker paired files failed verification.");
                    // Set only after file verification, so a receipt carries a digest only for a
                    // package that passed.
                    manifestDigest = paired.Digest;
                    // A template execution contract in the launch switches to the V2 pipe
                    // protocol, and the V1 loop below is skipped.
                    if (options.TemplateExecutionContract != null)
                    {
                        await ServeTemplateV2Async(Hash256.Parse(paired.Digest), startup).ConfigureAwait(false);
                        return;
                    }
                    using (
                        WindowsNativeWorkerTransport transport = await WindowsNativeWorkerTransport.ConnectToParentAsync(
                            options.PipeName, options.ParentProcessId, startup, lifetime.Token).ConfigureAwait(false))
                    using (
                        NativeWorkerPipeEndpoint endpoint = await NativeWorkerPipeEndpoint.AcceptHelloAsync(
                            transport, options.Nonce, options.Epoch, Hash256.Parse(paired.Digest),
                            startup, lifetime.Token).ConfigureAwait(false))
                    {
                        // The Hello is answered before any other request is read.
                        endpoint.Send(CreateAuthenticatedHelloReply(
                            endpoint.PendingRequest, Hash256.Parse(paired.Digest)));
                        events.Enqueue("Authenticated");
                        while (!lifetime.IsCancellationRequested)
                        {
                            // Blocks until data arrives or lifetime is cancelled; the fresh 120
                            // second deadline then bounds reading this one request.
                            await transport.WaitForDataAsync(lifetime.Token).ConfigureAwait(false);
                            NativeRequest request = endpoint.Receive(
                                new NativeDeadline(TimeSpan.FromSeconds(120)));
                            // This deadline bounds both the dispatch work and the reply for the
                            // current request.
                            NativeDeadline deadline = endpoint.PendingDeadline;
                            // Transactions and recovery probes pass the endpoint into
                            // PostTransaction, and this loop sends no reply for them itself.
                            if (request.Kind == NativeRequestKind.Transaction ||
                                request.Kind == NativeRequestKind.RecoveryProbe)
                            {
                                NativeReply finalization = await preparation.PostTransaction(
                                        endpoint.Identity, Hash256.Parse(paired.Digest), request, endpoint, deadline)
                                    .ConfigureAwait(false);
                                NativeFinalizationReceipt receipt =
                                    ((NativeFinalizedReplyBody)finalization.Body).Receipt;
                                // A fenced or failed finalization marks the worker failed and ends
                                // the loop. Any other outcome queues the reply kind and continues.
                                if (receipt.Outcome == NativeFinalizationOutcome.DurablyFenced ||
                                    receipt.Outcome == NativeFinalizationOutcome.Failed)
                                {
                                    Volatile.Write(ref failed, 1);
                                    events.Enqueue("TransactionFenced");
                                    break;
                                }
                                events.Enqueue("Transaction" + finalization.Kind);
                                continue;
                            }
                            // Read before posting, so the loop can break after the shutdown reply
                            // has been sent.
                            bool shutdown = request.Kind == NativeRequestKind.Shutdown;
                            NativeReply reply = await preparation.Post(
                                    endpoint.Identity, Hash256.Parse(paired.Digest), request, deadline)
                                .ConfigureAwait(false);
                            endpoint.Send(reply, deadline);
                            if (shutdown)
                            {
                                events.Enqueue("Shutdown");
                                break;
                            }
                            // A PreparePlayPass must be answered with PreparedReceipt. Any other
                            // reply has already been sent to the parent, and the worker then stops
                            // as failed.
                            if (request.Kind == NativeRequestKind.PreparePlayPass)
                            {
                                if (reply.Kind != NativeReplyKind.PreparedReceipt)
                                {
                                    Volatile.Write(ref failed, 1);
                                    events.Enqueue("PreparationRejected");
                                    break;
                                }
                                events.Enqueue("Prepared");
                            }
                        }
                    }
                }
            }
            catch (Exception exception) { Volatile.Write(ref failed, 1); events.Enqueue("Fault:" + exception.GetType().Name); }
            finally { Volatile.Write(ref done, 1); }
        }

        private async Task ServeTemplateV2Async(Hash256 ownManifest, NativeDeadline startup)
        {
            // Storage budget handed to the V2 transport for this session.
            NativeStorageBudget budget = new NativeStorageBudget(64L * 1024 * 1024, 4096);
            using (
                WindowsNativeWorkerTransport transport = await WindowsNativeWorkerTransport.ConnectTemplateV2ToParentAsync(
                    options.PipeName, options.ParentProcessId, startup, lifetime.Token, budget).ConfigureAwait(false))
            using (
                NativeTemplateWorkerPipeEndpointV2 endpoint =
                    await NativeTemplateWorkerPipeEndpointV2.AcceptHelloForContractAsync(
                        transport, options.Nonce, options.Epoch, ownManifest,
                        options.TemplateExecutionContract, startup, lifetime.Token).ConfigureAwait(false))
            {
                // Update treats this event as authentication, the same as "Authenticated".
                events.Enqueue("AuthenticatedV2Closed");
                // The decoded-receipt route decodes each source on the owner thread through
                // DecodeTemplateReceiptAsync; otherwise the endpoint serves receipts only.
                if (options.ExecutionRoute == NativeWorkerExecutionRoute.TemplateV2DecodedReceipt)
                    await endpoint.ServeOwnerDecodedReceiptAsync(
                            (identity, source, requestBudget, deadline) => DecodeTemplateReceiptAsync(
                                preparation, identity, ownManifest, source, requestBudget, deadline))
                        .ConfigureAwait(false);
                else
                    await endpoint.ServeReceiptOnlyAsync().ConfigureAwait(false);
                // Reached only when serving returns normally; an exception passes to the caller's
                // catch, which records a Fault.
                events.Enqueue("ShutdownV2");
            }
        }

        /// <summary>
        /// Requires the session identity to carry the owner-decoded receipt contract digest and a
        /// dispatch to exist, and throws otherwise. It posts the decode to the owner-thread
        /// dispatch, then RequireFor checks that the result belongs to this identity, manifest and
        /// source receipt.
        /// </summary>
        internal static async Task DecodeTemplateReceiptAsync(
            NativeWorkerPreparationDispatch dispatch,
            NativeTemplateSessionIdentityV2 identity,
            Hash256 ownManifest,
            NativeTemplateSourceExchangeV2.Received source,
            global::IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (identity == null || identity.ExecutionDigest != NativeTemplateExecutionContractV2.OwnerDecodedReceipt.Digest)
                throw new InvalidDataException(
                    "Owner decode requires its explicit authenticated contract.");
            if (dispatch == null)
                throw new InvalidOperationException("Owner-thread template dispatcher is unavailable.");
            NativeWorkerPreparationDispatch.NativeTemplateDecodedReceiptV2 received =
                await dispatch.PostTemplateDecode(identity, ownManifest, source, budget, deadline)
                    .ConfigureAwait(false);
            received.RequireFor(identity, ownManifest, source.Receipt);
        }

        /// <summary>
        /// Called between manifest chunks. Cancellation throws OperationCanceledException and
        /// expiry throws TimeoutException; both reach the service catch as a Fault.
        /// </summary>
        private void CheckStartup(NativeDeadline deadline)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("Worker startup expired.");
        }

        /// <summary>
        /// Pumps the dispatch one step a frame, records each service event, and once the service
        /// ended and the dispatch retired, writes the final state and quits with the worker's
        /// outcome.
        /// </summary>
        private void Update()
        {
            if (preparation != null)
            {
                // Runs on the Unity thread the work that the service task posted.
                preparation.Pump();
                // LastFailure takes precedence. Each distinct failure is logged once, by
                // reference, and any reported failure makes the final outcome Failed.
                Exception failure = preparation.LastFailure ?? preparation.RetirementFailure;
                if (failure != null && !ReferenceEquals(failure, reportedPreparationFailure))
                {
                    reportedPreparationFailure = failure;
                    UnityEngine.Debug.LogError("IxdeZa native worker preparation failed: " + failure.Message);
                }
            }
            string state;
            // Drains every event queued since the last frame and writes a receipt for each, so the
            // file ends on the latest state.
            while (events.TryDequeue(out state))
            {
                if (state == "Authenticated" || state == "AuthenticatedV2Closed") authenticated = true;
                WriteReceipt(state);
            }
            if (Volatile.Read(ref done) == 0) return;
            // The dispatch must retire before the worker quits, so Stop is called each frame until
            // Retired is true.
            if (preparation != null && !preparation.Retired) { preparation.Stop(); return; }
            bool workerFailed = Volatile.Read(ref failed) != 0 || reportedPreparationFailure != null;
            WriteReceipt(workerFailed ? "Failed" : "Completed");
            enabled = false;
            // Exit code 1 on failure, 0 on completion.
            Application.Quit(workerFailed ? 1 : 0);
        }

        private Footprint CaptureFootprint()
        {
            // Inactive objects are included, and type names are sorted ordinally so receipts
            // compare stably.
            string[] components = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include)
                .Where(value => value != null).Select(value => value.GetType().FullName)
                .OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // prohibitedComponents lists every component type except this entry's own, so a scene
            // holding only the entry gives an empty array.
            return new Footprint
            {
                componentTypes = components,
                prohibitedComponents = components.Where(value => value != GetType().FullName).ToArray(),
                characterControllers = FindObjectsByType<CharacterController>(FindObjectsInactive.Include).Length,
                cameras = FindObjectsByType<Camera>(FindObjectsInactive.Include).Length,
                lights = FindObjectsByType<Light>(FindObjectsInactive.Include).Length,
                nativeEnvironments = FindObjectsByType<VoxelPlay.VoxelPlayEnvironment>(FindObjectsInactive.Include).Length
            };
        }

        private void WriteReceipt(string state)
        {
            // Returns when no receipt path is set, so state changes are then only queued and never
            // written.
            if (receiptPath == null) return;
            using (Process current = Process.GetCurrentProcess())
            {
                // Overwrites the whole file on each call with pretty-printed JSON, capturing the
                // current footprint again each time.
                File.WriteAllText(receiptPath, JsonUtility.ToJson(new Receipt
                {
                    schema = "ixdeza.native-worker-lifecycle.v1",
                    processId = current.Id,
                    state = state,
                    authenticated = authenticated,
                    pairedManifestDigest = manifestDigest,
                    beforeAuthentication = beforeAuthentication,
                    current = CaptureFootprint()
                }, true));
                UnityEngine.Debug.Log("IxdeZa native worker lifecycle: " + state);
            }
        }

        /// <summary>
        /// Cancels first so that service waits unwind, then disposes the dispatch, and disposes the
        /// token source last because the dispatch was built from its token. The finally blocks run
        /// the later steps even if an earlier one throws.
        /// </summary>
        private void OnDestroy()
        {
            try { lifetime.Cancel(); }
            finally
            {
                try { preparation?.Dispose(); }
                finally { lifetime.Dispose(); }
            }
        }
    }

}
