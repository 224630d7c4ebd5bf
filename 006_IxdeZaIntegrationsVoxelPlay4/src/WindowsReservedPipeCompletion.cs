using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Holds the native pipe for one caller-owned conversation whose requests and exact replies
    /// were fixed in advance. Each phase sends its request and admits only the byte-exact
    /// expected reply; a rollback sends the rollback request of the current phase. While it
    /// lives nothing else may use the pipe; disposal releases the pipe and the admission lease.
    /// </summary>
    internal sealed class WindowsReservedPipeCompletion : IDisposable
    {
        private readonly WindowsNativeWorkerTransport _transport;
        private readonly NativeSessionIdentity _identity;
        private readonly NativeRequest[] _requests;
        private readonly NativeReply[] _replies;
        private readonly NativeRequest[] _rollbackRequests;
        private readonly NativeReply[] _rollbackReplies;
        private readonly NativeDeadline _deadline;
        private readonly CancellationToken _cancellation;
        private IDisposable _admission;
        private int _phase;
        private int _retired;

        internal WindowsReservedPipeCompletion(WindowsNativeWorkerTransport transport, NativeSessionIdentity identity,
            NativeRequest[] requests, NativeReply[] replies, NativeRequest[] rollbackRequests,
            NativeReply[] rollbackReplies, NativeDeadline deadline, CancellationToken cancellation)
        {
            _transport = transport ?? throw new ArgumentNullException("transport");
            _identity = identity ?? throw new ArgumentNullException("identity");
            _requests = (NativeRequest[])(requests ?? throw new ArgumentNullException("requests")).Clone();
            _replies = (NativeReply[])replies?.Clone();
            _rollbackRequests = (NativeRequest[])rollbackRequests?.Clone();
            _rollbackReplies = (NativeReply[])rollbackReplies?.Clone();
            _deadline = deadline ?? throw new ArgumentNullException("deadline");
            _cancellation = cancellation;
        }

        public bool IsRetired { get { return Volatile.Read(ref _retired) != 0 || !_transport.IsAuthenticated; } }

        /// <summary>The admission lease is released only when this completion retires.</summary>
        internal void BindRetirementAdmission(IDisposable admission)
        {
            if (admission == null) throw new ArgumentNullException("admission");
            if (IsRetired || Interlocked.CompareExchange(ref _admission, admission, null) != null)
                throw new InvalidOperationException("Reserved completion admission is already bound or retired.");
        }

        /// <summary>Runs the next prepared phase; a phase out of order or of another kind is refused.</summary>
        internal bool TryExchange(int phase, NativeRequestKind kind)
        {
            if (IsRetired || _replies == null || phase != _phase || phase >= _requests.Length ||
                _requests[phase].Kind != kind)
                return false;
            bool matched = Exchange(_requests[phase], _replies[phase]);
            if (matched) _phase++;
            else Volatile.Write(ref _retired, 1);
            return matched;
        }

        /// <summary>Rolls back at the current phase; the completion retires either way.</summary>
        internal bool TryRollback()
        {
            if (IsRetired || _rollbackRequests == null || _phase >= _rollbackRequests.Length) return false;
            try { return Exchange(_rollbackRequests[_phase], _rollbackReplies[_phase]); }
            finally { Volatile.Write(ref _retired, 1); }
        }

        private bool Exchange(NativeRequest request, NativeReply expected)
        {
            WindowsNativeWorkerJob.CheckActive(_deadline, _cancellation);
            var context = new NativeProtocolReadContext(_deadline, _cancellation, _transport.StorageBudget);
            using (NativeEncodedFrames frames = NativeProcessProtocol.EncodeOwned(request, context))
            using (NativeEncodedFrames exact = NativeProcessProtocol.EncodeReplyOwned(expected, context))
            {
                return Task.Run(async () =>
                {
                    await _transport.SendReservedAsync(this, frames, _deadline, _cancellation).ConfigureAwait(false);
                    using (NativeReceivedFrames received = await _transport.ReceiveReservedAsync(this, _deadline, _cancellation)
                        .ConfigureAwait(false))
                    {
                        if (received.Count != exact.Count) return false;
                        for (int i = 0; i < exact.Count; i++)
                            if (!System.Linq.Enumerable.SequenceEqual(received[i], exact[i])) return false;
                        return true;
                    }
                }).GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            Volatile.Write(ref _retired, 1);
            _transport.ReleaseReservation(this);
            Interlocked.Exchange(ref _admission, null)?.Dispose();
        }
    }
}
