/*
 * Guards and carries the parent/worker native exchange. An admission gate lets at most one
 * exchange run at a time and closes for shutdown. A pipe endpoint decodes an authenticated Hello,
 * then alternates strictly between receiving one request and sending the reply that finalizes it.
 * Preflight helpers derive and compare chunk images, and a receipt snapshots a transaction's
 * replies. The endpoint's order is fixed: AcceptHelloAsync leaves Hello pending, each Send must
 * match the pending request, and only a completed send frees Receive for the next sequence number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// One lock guards three flags. busy marks an outstanding exchange, stopped refuses ordinary
    /// requests, and shutdownIssued refuses every request once a shutdown was claimed. Every
    /// admission returns a Lease whose disposal clears busy.
    /// </summary>
    internal sealed class NativeWorkerAdmissionGate
    {
        private readonly object gate = new object();
        private bool busy;
        private bool stopped;
        private bool shutdownIssued;

        internal IDisposable Enter(NativeRequestKind kind) { return EnterOwned(kind, null); }
        /// <summary>
        /// All checks run in one lock, so admission is atomic. A busy gate or an issued shutdown
        /// rejects every kind, while a stopped gate still admits Shutdown. The ownerCurrent
        /// callback runs under the lock after the state check, so an ownership change is caught
        /// before busy is set; Enter passes null to skip it.
        /// </summary>
        internal IDisposable EnterOwned(NativeRequestKind kind, Func<bool> ownerCurrent)
        {
            lock (gate)
            {
                if (busy || shutdownIssued || (stopped && kind != NativeRequestKind.Shutdown))
                {
                    throw new InvalidOperationException("Worker admission is closed or an exchange is outstanding.");
                }
                if (ownerCurrent != null && !ownerCurrent())
                {
                    throw new InvalidOperationException("Native request ownership changed before admission.");
                }
                // Admitting Shutdown closes the gate for good, so a second Shutdown or any later
                // request is refused.
                if (kind == NativeRequestKind.Shutdown)
                {
                    stopped = true;
                    shutdownIssued = true;
                }
                busy = true;
                return new Lease(this);
            }
        }
        internal void Stop() { lock (gate) { stopped = true; } }
        /// <summary>
        /// Stops new ordinary admissions, then polls until the outstanding lease, if any, is
        /// disposed. Each round first calls CheckActive with the deadline and no cancellation
        /// token.
        /// </summary>
        internal async Task DrainAsync(NativeDeadline deadline)
        {
            Stop();
            while (true)
            {
                WindowsNativeWorkerJob.CheckActive(deadline, CancellationToken.None);
                lock (gate) { if (!busy) break; }
                // Sleeps for the remaining milliseconds clamped to 1..10. With 250 ms left it
                // waits 10, with 3.7 ms left it waits 3, and with nothing or a negative remainder
                // it waits 1.
                await Task.Delay(Math.Max(1, Math.Min(10, (int)deadline.Remaining.TotalMilliseconds)))
                    .ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Marks the shutdown as issued before waiting, so no Enter call of any kind can slip in
        /// while the current exchange finishes. stopped is set even when a second claim then
        /// throws.
        /// </summary>
        internal async Task<IDisposable> ClaimShutdownAsync(NativeDeadline deadline)
        {
            lock (gate)
            {
                stopped = true;
                if (shutdownIssued) throw new InvalidOperationException("Shutdown is already claimed.");
                shutdownIssued = true;
            }
            while (true)
            {
                WindowsNativeWorkerJob.CheckActive(deadline, CancellationToken.None);
                lock (gate)
                {
                    // The claim takes busy itself as soon as the previous lease releases it, so
                    // the returned lease is the only exchange.
                    if (!busy) { busy = true; return new Lease(this); }
                }
                await Task.Delay(Math.Max(1, Math.Min(10, (int)deadline.Remaining.TotalMilliseconds)))
                    .ConfigureAwait(false);
            }
        }
        private sealed class Lease : IDisposable
        {
            private NativeWorkerAdmissionGate owner;
            internal Lease(NativeWorkerAdmissionGate owner) { this.owner = owner; }
            public void Dispose()
            {
                // Exchange nulls the owner once, so disposing a lease twice clears busy only the
                // first time and cannot release a later holder's lease.
                var gateOwner = Interlocked.Exchange(ref owner, null);
                if (gateOwner != null) lock (gateOwner.gate) gateOwner.busy = false;
            }
        }
    }

    /// <summary>Authenticated per-session parent/worker pipe endpoint.</summary>
    public sealed class NativeWorkerPipeEndpoint : INativeWorkerDeadlineEndpoint
    {
        private readonly WindowsNativeWorkerTransport _transport;
        private readonly System.Threading.CancellationToken _cancellation;
        /// <summary>
        /// Holds the request awaiting its reply; while it is set, Receive refuses and Send is
        /// allowed.
        /// </summary>
        private NativeRequest _pending;
        private int _disposed;
        /// <summary>
        /// The request sequence the next Receive must carry. It starts at 1 and rises by one after
        /// each completed Send, so after the Hello reply the first accepted request has sequence 2.
        /// </summary>
        private ulong _next = 1;
        private NativeWorkerPipeEndpoint(WindowsNativeWorkerTransport transport,
            NativeSessionIdentity identity, NativeRequest hello, System.Threading.CancellationToken cancellation)
        { _transport = transport; Identity = identity; _pending = hello; _cancellation = cancellation; }
        public NativeSessionIdentity Identity { get; }
        public NativeRequest PendingRequest { get { return _pending; } }
        public NativeDeadline PendingDeadline { get; private set; }
        /// <summary>
        /// Hello is decoded against the expected nonce, epoch and paired manifest digest. The new
        /// endpoint starts with Hello already pending, so its first call must be Send with the
        /// Hello reply, using the deadline carried by the frames lease.
        /// </summary>
        public static async Task<NativeWorkerPipeEndpoint> AcceptHelloAsync(WindowsNativeWorkerTransport transport,
            Guid nonce, ulong epoch, Hash256 pairedManifestDigest, NativeDeadline deadline,
            System.Threading.CancellationToken cancellation)
        {
            if (transport == null || !transport.IsAuthenticated)
                throw new InvalidOperationException("Authenticate the held parent before parsing Hello.");
            // Any failure after the authentication check, including a bad Hello, disposes the
            // transport before rethrowing.
            try
            {
                using (var framesLease = await transport.ReceiveFramesAsync(deadline, cancellation).ConfigureAwait(false))
                {
                    var r = new NativeProtocolReadContext(framesLease.Deadline, cancellation, transport.StorageBudget);
                    NativeRequest hello; string error;
                    if (!NativeProcessProtocol.TryDecodeHello(framesLease, nonce, epoch,
                        pairedManifestDigest, r, out hello, out error))
                        throw new System.IO.InvalidDataException("Worker bootstrap protocol failure: " + error);
                    return new NativeWorkerPipeEndpoint(transport,
                        ((NativeHelloBody)hello.Body).Identity, hello, cancellation)
                    { PendingDeadline = framesLease.Deadline };
                }
            }
            catch { transport.Dispose(); throw; } }
        /// <summary>
        /// Runs the async receive on the thread pool and blocks for its result. A request is
        /// accepted only when it decodes against this session identity, carries exactly the
        /// expected sequence and is not a second Hello; a rejected frame leaves _pending unset.
        /// </summary>
        public NativeRequest Receive(NativeDeadline deadline)
        {
            return Task.Run(async () =>
            {
                if (_pending != null) throw new InvalidOperationException("The previous worker request is not finalized.");
                using (var frames = await _transport.ReceiveFramesAsync(deadline, _cancellation).ConfigureAwait(false))
                {
                var r = new NativeProtocolReadContext(frames.Deadline, _cancellation, _transport.StorageBudget);
                NativeRequest request; string error;
                if (!NativeProcessProtocol.TryDecode(frames, Identity, r, out request, out error))
                    throw new System.IO.InvalidDataException("Worker request protocol failure: " + error);
                if (request.RequestSequence != _next) throw new InvalidDataException("Worker request sequence is not the next session message.");
                if (request.Kind == NativeRequestKind.Hello) throw new InvalidDataException("Hello cannot be replayed within a worker lifetime.");
                PendingDeadline = frames.Deadline;
                _pending = request; return request;
            } }).GetAwaiter().GetResult();
        }
        public void Send(NativeReply reply)
        {
            Send(reply, PendingDeadline);
        }
        /// <summary>
        /// The reply must match the outstanding request's session digest, epoch, request sequence
        /// and transaction sequence.
        /// </summary>
        public void Send(NativeReply reply, NativeDeadline deadline)
        {
            if (_pending == null || reply == null || reply.SessionDigest != Identity.SessionDigest ||
                reply.Epoch != Identity.Epoch || reply.RequestSequence != _pending.RequestSequence ||
                reply.TransactionSequence != _pending.TransactionSequence)
                throw new InvalidDataException("Worker reply does not finalize the outstanding request.");
            var r = new NativeProtocolReadContext(deadline, _cancellation, _transport.StorageBudget);
            // The encoded frames are decoded back against the pending request before sending, so
            // only bytes that bind to that request reach the pipe.
            using (var frames = NativeProcessProtocol.EncodeReplyOwned(reply, r))
            {
                NativeDecodedReply decoded; string error;
                if (!NativeProcessProtocol.TryDecodeReplyOwned(frames, Identity, _pending, r, out decoded, out error))
                    throw new InvalidDataException("Outgoing worker reply is not request-bound: " + error);
                using (decoded)
                {
                    Task.Run(() => _transport.SendFramesAsync(frames, deadline, _cancellation)).GetAwaiter().GetResult();
                    // State advances only after the send returns; if sending throws, the request
                    // stays pending and Receive keeps refusing. The checked increment throws on
                    // overflow instead of wrapping to 0.
                    _next = checked(_next + 1); _pending = null; PendingDeadline = null;
                }
            }
        }

        /// <summary>
        /// The flag makes Dispose idempotent, so the transport is disposed at most once, even with
        /// concurrent callers.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) _transport.Dispose(); }
    }

    internal static class NativeWorkerPreflightImages
    {
        /// <summary>
        /// Builds one after image per before image from the prepared payloads, in the same order.
        /// The check callback runs before and after evidence capture and before and after each
        /// entry, so the caller can abort between steps.
        /// </summary>
        internal static NativeChunkImage[] Project(INativePreparedMutationPayloadEvidence prepared,
            IReadOnlyList<NativeChunkImage> before, Action check)
        {
            if (prepared == null) throw new InvalidDataException("Native preflight requires same-object prepared payload evidence.");
            check();
            IReadOnlyList<NativePreparedChunkPayload> evidence = prepared.CapturePreparedPayloads();
            check();
            if (evidence.Count != before.Count) throw new InvalidDataException("Native prepared payload target count differs.");
            var after = new NativeChunkImage[before.Count];
            for (int i = 0; i < after.Length; i++)
            {
                check();
                var entry = evidence[i]; var b = before[i];
                // Each entry must sit at the same coordinate as its before image and carry a
                // before payload that is byte-equal to it.
                if (entry.Coordinate != b.Coordinate || !entry.CopyBeforePayload().SequenceEqual(b.PayloadOwned))
                    throw new InvalidDataException("Native prepared baseline differs from captured preflight before image.");
                byte[] payload = entry.CopyPreparedPayload();
                // Only Light and Torch come from cell 4095 of the decoded prepared payload. Every
                // other observation field, along with the coordinate and topology, is carried over
                // from the before image.
                var cell = VoxelPlay4ChunkCodec.DecodeStable(payload).Cells[4095];
                var ob = b.Observation;
                var obs = new NativeLiveChunkObservation(ob.Populated, ob.IsAboveSurface, ob.IsExterior,
                    ob.LightmapIsClear, cell.Light, cell.Torch, ob.NeedsLightmapRebuild, ob.NeedsMeshRebuild,
                    ob.InQueue, ob.RenderState, ob.IgnoreFrustum, ob.RenderingFrame, ob.VisibleInFrustum,
                    ob.FrustumCheckIteration, ob.RequestedGeometryRevision, ob.AppliedGeometryRevision,
                    ob.UserEditPending, ob.UserEditAwaitingUpload);
                after[i] = new NativeChunkImage(b.Coordinate, payload, Hash256.Compute(payload), b.Topology, obs);
                check();
            }
            // Before and after images are validated together under the label "images".
            NativeProcessCanonical.RequireImageBytes(before.Concat(after), "images");
            return after;
        }
        /// <summary>
        /// Compares images pairwise by index, using the full canonical bytes WriteImage produces.
        /// Equal sets in a different order fail, as does any difference in count.
        /// </summary>
        internal static void RequireExact(IReadOnlyList<NativeChunkImage> expected, IReadOnlyList<NativeChunkImage> actual)
        {
            if (expected.Count != actual.Count) throw new InvalidDataException("Native image inventory changed during preflight transaction.");
            for (int i = 0; i < expected.Count; i++)
            {
                byte[] left = NativeProcessCanonical.Build(w => NativeProcessCanonical.WriteImage(w, expected[i]));
                byte[] right = NativeProcessCanonical.Build(w => NativeProcessCanonical.WriteImage(w, actual[i]));
                if (!left.SequenceEqual(right))
                    throw new InvalidDataException("Native full image bytes/topology/observations changed from the preflight commitment.");
            }
        }
    }

    /// <summary>
    /// A snapshot of one transaction. Identity fields are copied out, and phases are copied to an
    /// array so later changes to the source sequence do not alter the receipt.
    /// </summary>
    public sealed class NativeTransactionReceipt
    {
        internal NativeTransactionReceipt(NativeSessionIdentity identity, ulong transactionSequence,
            NativeOwnerStamp ownerStamp, IEnumerable<NativeReply> phases)
        {
            SessionDigest = identity.SessionDigest;
            Epoch = identity.Epoch;
            TransactionSequence = transactionSequence;
            OwnerStamp = ownerStamp;
            Phases = new ReadOnlyCollection<NativeReply>(phases.ToArray());
        }
        public Hash256 SessionDigest { get; }
        public ulong Epoch { get; }
        public ulong TransactionSequence { get; }
        public NativeOwnerStamp OwnerStamp { get; }
        public IReadOnlyList<NativeReply> Phases { get; }
        /// <summary>
        /// FinalReply is the last phase, so an empty phase list makes it throw. Finalization casts
        /// that reply's body and throws InvalidCastException unless it is a
        /// NativeFinalizedReplyBody.
        /// </summary>
        public NativeReply FinalReply { get { return Phases[Phases.Count - 1]; } }
        public NativeFinalizationReceipt Finalization
        { get { return ((NativeFinalizedReplyBody)FinalReply.Body).Receipt; } }
    }
}
