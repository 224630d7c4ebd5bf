/*
 * Opens a worker pipe by sending one Hello request for the session identity, accepting only a
 * single-frame reply that decodes for that identity and carries its own deadline, then binding the
 * verified Hello on the transport. After that, SendSourceAsync hands one source bundle to
 * NativeTemplateSourceSenderV2, and ShutdownAsync sends a shutdown whose flags come from the same
 * NativeTemplateChannelStateV2 instance. That state moves through phases 0, 1 (transfer begun), 2
 * (receipt accepted), 3 (shutdown begun) and 4 (terminal), and rejects any out-of-order step. A
 * failure in open, send or shutdown disposes the channel, which closes the state, disposes the
 * transport and runs the closed callback.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Configured V2 runtime → worker V1 pipe.  Its lifetime is bounded by verified
    /// Hello plus exactly one shared ready-input bundle and one shutdown.
    /// </summary>
    public sealed class NativeTemplateWorkerPipeChannelV2 : IDisposable
    {
        private readonly WindowsNativeWorkerTransport _transport;
        private readonly NativeTemplateSessionIdentityV2 _identity;
        private readonly CancellationToken _lifetime;
        private readonly Action _closed;
        private readonly NativeTemplateChannelStateV2 _state;
        /// <summary>
        /// Zero until the first Dispose sets it to 1; the public methods read it to fail fast after
        /// disposal.
        /// </summary>
        private int _disposed;

        private NativeTemplateWorkerPipeChannelV2(
            WindowsNativeWorkerTransport transport,
            NativeTemplateSessionIdentityV2 identity,
            CancellationToken lifetime,
            Action closed)
        {
            _transport = transport;
            _identity = identity;
            _lifetime = lifetime;
            _closed = closed;
            // One state per channel, shared by the source sender and by ShutdownAsync so shutdown
            // flags reflect how far the transfer got.
            _state = new NativeTemplateChannelStateV2(identity);
        }

        public static async Task<NativeTemplateWorkerPipeChannelV2> OpenAsync(
            WindowsNativeWorkerTransport transport,
            NativeTemplateSessionIdentityV2 identity,
            NativeDeadline deadline,
            CancellationToken cancellation,
            Action closed = null)
        {
            // Stays null until construction, so the catch can tell whether to dispose the whole
            // channel or only the transport.
            NativeTemplateWorkerPipeChannelV2 channel = null;
            try
            {
                if (transport == null) throw new ArgumentNullException("transport");
                transport.RequireTemplateHeldPeer(true);
                if (identity == null) throw new ArgumentNullException("identity");

                // Built before any I/O so a failed Hello still goes through Dispose and runs the
                // closed callback.
                channel = new NativeTemplateWorkerPipeChannelV2(
                    transport, identity, cancellation, closed);

                await transport.SendFramesAsync(
                    new[] { NativeTemplateProtocolV2.EncodeHelloRequest(identity) },
                    deadline,
                    cancellation).ConfigureAwait(false);

                NativeReceivedFrames reply = await transport.ReceiveFramesAsync(deadline, cancellation)
                    .ConfigureAwait(false);
                try
                {
                    // Anything other than exactly one frame that decodes as this identity's Hello
                    // reply aborts the open.
                    if (reply.Count != 1 || !NativeTemplateProtocolV2.TryDecodeHelloReply(reply[0], identity))
                        throw new InvalidDataException("Authenticated V2 Hello reply mismatched its exact session.");

                    // The reply's deadline is checked before and after binding, so expiry or
                    // cancellation around the bind still fails the open.
                    NativeDeadline inheritedDeadline = reply.Deadline;
                    if (inheritedDeadline == null)
                        throw new InvalidDataException("V2 Hello reply lacks its inherited deadline.");
                    WindowsNativeWorkerJob.CheckActive(inheritedDeadline, cancellation);
                    transport.BindVerifiedTemplateHello(identity, true);
                    WindowsNativeWorkerJob.CheckActive(inheritedDeadline, cancellation);
                    return channel;
                }
                finally { reply?.Dispose(); }
            }
            catch
            {
                // The transport is disposed on both paths, because channel disposal disposes it
                // too.
                if (channel != null) channel.Dispose(); else transport?.Dispose();
                throw;
            }
        }

        public async Task SendSourceAsync(
            NativeTemplateOutboundSourceBundleV2 bundle,
            NativeDeadline deadline)
        {
            try
            {
                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException("NativeTemplateWorkerPipeChannelV2");
                // Sending is only allowed once the Hello for this identity has been bound on the
                // transport.
                _transport.RequireVerifiedTemplateHello(_identity, true);
                // Both lambdas pin transport calls to this identity; the channel's lifetime token
                // from OpenAsync is used rather than a per-call token.
                await NativeTemplateSourceSenderV2.SendAsync(
                    _identity, bundle, _transport.StorageBudget, _transport.TemplateTransferQueue,
                    _state, deadline, _lifetime,
                    (frames, limit, cancellation) => _transport.SendTemplateSourceFramesAsync(
                        frames, _identity, true, limit, cancellation),
                    (limit, cancellation) => _transport.ReceiveTemplateSourceFramesAsync(
                        _identity, true, 5, 0, false, limit, cancellation))
                    .ConfigureAwait(false);
            }
            catch { Dispose(); throw; }
        }

        public async Task ShutdownAsync(NativeDeadline deadline)
        {
            try
            {
                if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException("NativeTemplateWorkerPipeChannelV2");
                _transport.RequireVerifiedTemplateHello(_identity, true);
                // Allowed only in phase 0 or 2; the returned flags must be echoed in the reply for
                // it to decode.
                ulong flags = _state.BeginShutdown();
                await _transport.SendFramesAsync(
                    new[] { NativeTemplateProtocolV2.EncodeShutdownRequest(_identity, flags) },
                    deadline,
                    _lifetime).ConfigureAwait(false);
                using (NativeReceivedFrames reply = await _transport.ReceiveFramesAsync(deadline, _lifetime).ConfigureAwait(false))
                    if (reply.Count != 1 || !NativeTemplateProtocolV2.TryDecodeShutdownReply(reply[0], _identity, flags))
                        throw new InvalidDataException("V2 shutdown reply mismatched its exact session.");
            }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            // Only the first caller proceeds, even when calls race; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _state.Close();
            _transport.Dispose();
            _closed?.Invoke();
        }
    }

    /// <summary>
    /// Guards the order of one transfer: BeginTransfer, then FinishRecords, then InputReceived,
    /// then BeginShutdown, or BeginShutdown directly from phase 0.
    /// </summary>
    internal sealed class NativeTemplateChannelStateV2
    {
        private readonly NativeTemplateSessionIdentityV2 _identity;
        private readonly object _gate = new object();
        private int _phase;
        private bool _recordsFinished;
        private Core.Kernel.Hash256 _manifest;
        private Core.Kernel.Hash256 _preparation;

        internal NativeTemplateChannelStateV2(NativeTemplateSessionIdentityV2 identity)
        {
            _identity = identity ?? throw new ArgumentNullException("identity");
        }
        internal void BeginTransfer(Core.Kernel.Hash256 manifest, Core.Kernel.Hash256 preparation)
        {
            lock (_gate)
            {
                // Reject throws, so the fields are only set for a first transfer with non-zero
                // hashes; a rejected call leaves phase 4.
                if (_phase != 0 || manifest.IsZero || preparation.IsZero) Reject();
                _manifest = manifest; _preparation = preparation; _phase = 1;
            }
        }
        internal void InputReceived(NativeTemplateReceivedSourceBundleV2.Receipt receipt)
        {
            lock (_gate)
            {
                // FinishRecords must have run before a receipt is accepted.
                if (_phase != 1 || !_recordsFinished) Reject();
                // The receipt must match the session digest and epoch, the fixed sequence 2 and
                // both hashes recorded by BeginTransfer.
                if (receipt.Session != _identity.SessionDigest ||
                    receipt.Epoch != _identity.Epoch ||
                    receipt.Sequence != 2UL ||
                    receipt.Manifest != _manifest || receipt.Preparation != _preparation)
                {
                    // A mismatched receipt makes the state terminal, so later steps, shutdown
                    // included, are rejected.
                    _phase = 4;
                    throw new InvalidDataException("V2 input receipt mismatched its exact transfer.");
                }
                _phase = 2;
            }
        }
        internal void FinishRecords()
        {
            lock (_gate)
            {
                if (_phase != 1 || _recordsFinished) Reject();
                _recordsFinished = true;
            }
        }
        internal ulong BeginShutdown()
        {
            lock (_gate)
            {
                if (_phase != 0 && _phase != 2) Reject();
                // Example: shutdown before any transfer gives flags 2, and shutdown after an
                // accepted receipt gives 3; either way the phase becomes 3, so a second shutdown
                // is rejected.
                ulong flags = _phase == 0
                    ? 2UL
                    : 3UL;
                _phase = 3;
                return flags;
            }
        }
        /// <summary>
        /// Forcing phase 4 makes every later transition reject.
        /// </summary>
        internal void Close() { lock (_gate) _phase = 4; }
        /// <summary>
        /// Always called while _gate is held and always throws, leaving the state terminal.
        /// </summary>
        private void Reject() { _phase = 4; throw new InvalidOperationException("V2 channel transition is terminal or out of order."); }
    }
}
