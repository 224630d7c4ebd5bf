/*
 * Holds a received preparation body with the budget and deadline it is charged to, plus an
 * optional storage handle, and lets the body leave this instance once. Take and Dispose both swap
 * the body field to null atomically, so whichever runs first wins. After a Take, Body and a second
 * Take throw ObjectDisposedException and Dispose does nothing. After a Dispose, the bytes are
 * zeroed and the storage is disposed.
 */
using System;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The received V2 preparation body a worker prepares from, charged to its budget. Take moves
    /// the body into a new owner; this instance then reads as disposed.
    /// </summary>
    internal sealed class NativeTemplateWorkerInputV2 : IDisposable
    {
        private readonly NativeStorageBudget _budget;
        private readonly NativeDeadline _deadline;
        private byte[] _body;
        private IDisposable _storage;

        internal NativeTemplateWorkerInputV2(byte[] body, NativeStorageBudget budget, NativeDeadline deadline, IDisposable storage)
        {
            _body = body ?? throw new ArgumentNullException("body");
            _budget = budget ?? throw new ArgumentNullException("budget");
            _deadline = deadline ?? throw new ArgumentNullException("deadline");
            _storage = storage;
        }

        /// <summary>
        /// A volatile read, so a thread sees the null left by Take or Dispose; a null body means
        /// ownership has left and reading throws.
        /// </summary>
        internal byte[] Body { get { return Volatile.Read(ref _body) ?? throw new ObjectDisposedException(nameof(NativeTemplateWorkerInputV2)); } }

        internal NativeTemplateWorkerInputV2 Take(NativeStorageBudget budget, NativeDeadline deadline)
        {
            // Take only moves the body within the same budget instance; the new deadline may
            // differ, but neither it nor the current one may have expired.
            if (!ReferenceEquals(budget, _budget)) throw new InvalidOperationException("V2 worker input belongs to another budget.");
            if (deadline == null) throw new ArgumentNullException("deadline");
            if (deadline.IsExpired || _deadline.IsExpired) throw new TimeoutException("V2 worker input deadline expired.");
            byte[] body = Interlocked.Exchange(ref _body, null) ?? throw new ObjectDisposedException(nameof(NativeTemplateWorkerInputV2));
            // The storage handle goes with the body, and this instance's later Dispose sees a null
            // body and returns before touching storage the new owner now holds.
            IDisposable storage = _storage; _storage = null;
            return new NativeTemplateWorkerInputV2(body, budget, deadline, storage);
        }

        public void Dispose()
        {
            byte[] body = Interlocked.Exchange(ref _body, null);
            if (body == null) return;
            Array.Clear(body, 0, body.Length);
            _storage?.Dispose(); _storage = null;
        }
    }
}
