/*
 * Carries the deadline, cancellation token and optional shared storage budget for a protocol read.
 * Under one lock it tracks at most one active operation and at most one logical byte reservation.
 * TryEnterOperation and TryReserveLogicalBytes each return a Lease whose first Dispose undoes
 * their change. The byte reservation also holds a matching reservation from the storage budget
 * until it is disposed. Counters expose the peak reservation and the number of allocations and
 * admissions.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Admission capacity and logical memory budget in one RAII operation lease.</summary>
    public sealed class NativeProtocolReadContext
    {
        /// <summary>
        /// Guards every mutable field below, including changes made by lease release callbacks.
        /// </summary>
        private readonly object gate = new object();
        private bool inOperation;
        private int currentReservedLogicalBytes;
        private int peakReservedLogicalBytes;
        private int logicalAllocations;
        private int decodedPayloadAllocations;
        private int codecGraphAdmissions;

        public NativeProtocolReadContext(NativeDeadline deadline, CancellationToken cancellationToken)
            : this(deadline, cancellationToken, null)
        {
        }

        public NativeProtocolReadContext(
            NativeDeadline deadline,
            CancellationToken cancellationToken,
            NativeStorageBudget storageBudget)
        {
            Deadline = deadline ?? throw new ArgumentNullException(nameof(deadline));
            CancellationToken = cancellationToken;
            StorageBudget = storageBudget;
        }

        public NativeStorageBudget StorageBudget { get; }
        public NativeDeadline Deadline { get; }
        public CancellationToken CancellationToken { get; }
        public int CurrentReservedLogicalBytes { get { lock (gate) { return currentReservedLogicalBytes; } } }
        public int PeakReservedLogicalBytes { get { lock (gate) { return peakReservedLogicalBytes; } } }
        public int LogicalAllocations { get { lock (gate) { return logicalAllocations; } } }
        public int DecodedPayloadAllocations { get { lock (gate) return decodedPayloadAllocations; } }
        public int CodecGraphAdmissions { get { lock (gate) { return codecGraphAdmissions; } } }
        internal void RecordCodecGraphAdmission() { lock (gate) { codecGraphAdmissions = checked(codecGraphAdmissions + 1); } }
        internal void RecordDecodedPayloadAllocation() { lock (gate) decodedPayloadAllocations = checked(decodedPayloadAllocations + 1); }
        public bool IsOperationInProgress { get { lock (gate) return inOperation; } }

        /// <summary>
        /// Not reentrant: a second attempt while a lease is alive returns false instead of waiting.
        /// </summary>
        internal bool TryEnterOperation(out IDisposable lease)
        {
            lock (gate)
            {
                if (inOperation)
                {
                    lease = null;
                    return false;
                }

                inOperation = true;
                lease = new Lease(delegate
                {
                    lock (gate) { inOperation = false; }
                });
                return true;
            }
        }

        internal bool TryReserveLogicalBytes(int bytes, out IDisposable reservation)
        {
            lock (gate)
            {
                // Refuses negative sizes, sizes above 64 MiB, or a second reservation while one is
                // held. A zero-byte reservation succeeds but leaves the current count at zero, so
                // RecordLogicalAllocation still throws under it.
                if (bytes < 0 || bytes > 67108864 || currentReservedLogicalBytes != 0)
                {
                    reservation = null;
                    return false;
                }

                IDisposable global = null;
                // The storage budget is reserved first, and a refusal leaves local state
                // untouched.
                if (StorageBudget != null && !StorageBudget.TryReserve(bytes, out global))
                {
                    reservation = null;
                    return false;
                }

                try
                {
                    // On release, the byte count and the global reservation are returned together
                    // under the same lock.
                    reservation = new Lease(delegate
                    {
                        lock (gate)
                        {
                            currentReservedLogicalBytes -= bytes;
                            global?.Dispose();
                        }
                    });
                }
                catch
                {
                    // If creating the lease throws, the global reservation is returned so it is
                    // not left held.
                    global?.Dispose();
                    throw;
                }
                // Set only after the lease exists, so a failed attempt never leaves a count
                // behind.
                currentReservedLogicalBytes = bytes;
                if (bytes > peakReservedLogicalBytes)
                {
                    peakReservedLogicalBytes = bytes;
                }
                return true;
            }
        }

        internal void RecordLogicalAllocation()
        {
            lock (gate)
            {
                if (currentReservedLogicalBytes <= 0)
                {
                    throw new InvalidOperationException("Logical body allocation requires an active reservation.");
                }

                logicalAllocations = checked(logicalAllocations + 1);
            }
        }

        internal bool IsCanceledOrExpired(out string failure)
        {
            // Cancellation is checked before the deadline. Checking the deadline also lowers its
            // floor.
            if (CancellationToken.IsCancellationRequested)
            {
                failure = "Protocol operation was canceled.";
                return true;
            }

            if (Deadline.IsExpired)
            {
                failure = "Protocol operation deadline expired.";
                return true;
            }

            failure = null;
            return false;
        }

        private sealed class Lease : IDisposable
        {
            private Action release;

            public Lease(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                // The exchange runs the release at most once, even if Dispose is called repeatedly
                // or concurrently.
                Action action = Interlocked.Exchange(ref release, null);
                action?.Invoke();
            }
        }
    }
}
