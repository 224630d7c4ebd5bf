/*
 * Reserves budgeted storage for sender frames before they are encoded, and holds decoded payload
 * buffers against a shared budget until every owner has let go. NativeEncodedFrames.Reserve
 * charges the budget from the measured body length, and Complete later installs the frames. Reads
 * throw until Complete runs and again after Dispose. NativeDecodedReply pairs a reply with its
 * NativeDecodedStorage, and RetainStorage hands out owner tokens so buffers can outlive the
 * reply's Dispose. The storage counts fields, takes one image-set slot lazily plus one payload
 * allocation per field, and frees them all when the last owner releases.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class NativeEncodedFrames : IReadOnlyList<byte[]>, IDisposable
    {
        IReadOnlyList<byte[]> _frames;
        IDisposable _reservation;
        bool _disposed;
        readonly object _gate = new object();

        NativeEncodedFrames(IDisposable reservation)
        {
            _reservation = reservation;
        }

        internal static NativeEncodedFrames Reserve(NativeProtocolReadContext context, int bodyBytes)
        {
            // The body must be between 1 and 67108864 bytes, which also keeps the sums below in
            // range.
            if (bodyBytes <= 0 || bodyBytes > 67108864)
                throw new System.IO.InvalidDataException("Invalid measured sender body length.");
            long perFrameOverhead = 120L;
            // This is a ceiling division into 65416-byte frames, each charged 120 extra bytes. For
            // 100000 bytes that gives 2 frames and exactBytes = 100000 + 240 = 100240.
            long frameCount = (bodyBytes + 65416L - 1L) / 65416L;
            long exactBytes = bodyBytes + frameCount * perFrameOverhead;
            IDisposable reservation = null;
            // With no budget the reservation stays null and nothing is charged.
            if (context.StorageBudget != null && !context.StorageBudget.TryReserve(exactBytes, out reservation))
                throw new InvalidOperationException("Shared sender frame storage budget exhausted before encoding.");
            try
            {
                return new NativeEncodedFrames(reservation);
            }
            catch
            {
                // If construction throws, the budget charge is returned before the exception
                // propagates.
                reservation?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The frames become readable only after this call. The reservation is held until Dispose,
        /// whether or not this call ever happens.
        /// </summary>
        internal void Complete(IReadOnlyList<byte[]> frames)
        {
            _frames = frames;
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    RequireLive();
                    return _frames.Count;
                }
            }
        }

        public byte[] this[int index]
        {
            get
            {
                lock (_gate)
                {
                    RequireLive();
                    return _frames[index];
                }
            }
        }

        public IEnumerator<byte[]> GetEnumerator()
        {
            // Count and the indexer each take the lock separately, so Count is re-read on every
            // step. A Dispose in the middle of enumeration makes the next access throw
            // ObjectDisposedException.
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Repeated Dispose calls return early, so the reservation is released once.
                if (_disposed)
                    return;
                _disposed = true;
                _frames = null;
                _reservation?.Dispose();
                _reservation = null;
            }
        }

        void RequireLive()
        {
            if (_disposed || _frames == null)
                throw new ObjectDisposedException("NativeEncodedFrames");
        }
    }

    public sealed class NativeDecodedReply : IDisposable
    {
        public NativeReply Reply
        {
            // After Dispose the reply is cleared, so this getter throws.
            get { return _reply ?? throw new ObjectDisposedException("NativeDecodedReply"); }
        }

        NativeReply _reply;
        NativeDecodedStorage _storage;

        internal NativeDecodedReply(NativeReply reply, NativeDecodedStorage storage)
        {
            _reply = reply;
            _storage = storage;
        }

        internal IDisposable RetainStorage()
        {
            // If a concurrent Dispose has already cleared the storage, this throws instead of
            // retaining freed buffers. The returned token keeps the buffers alive until it is
            // disposed.
            NativeDecodedStorage storage = System.Threading.Volatile.Read(ref _storage);
            return (storage ?? throw new ObjectDisposedException("NativeDecodedReply")).Retain();
        }

        public void Dispose()
        {
            _reply = null;
            // The exchange ensures this wrapper disposes its storage at most once.
            System.Threading.Interlocked.Exchange(ref _storage, null)?.Dispose();
        }
    }

    internal sealed class NativeDecodedStorage : IDisposable
    {
        readonly NativeProtocolReadContext _context;
        int _callerDisposed;
        List<NativeStorageBudget.PayloadAllocation> _allocations;
        IDisposable _slot;
        /// <summary>
        /// This counts Allocate calls, including ones that later fail.
        /// </summary>
        int _fields;
        const int MaximumFields = 514;
        readonly object _ownerGate = new object();
        /// <summary>
        /// The count starts at 1 for the creating caller, each Retain adds one, and buffers are
        /// freed when it reaches zero.
        /// </summary>
        int _owners = 1;

        internal NativeDecodedStorage(NativeProtocolReadContext context)
        {
            _context = context;
        }

        internal IDisposable Retain()
        {
            lock (_ownerGate)
            {
                // Once the count has reached zero the buffers are gone, so no new owner may
                // attach.
                if (_owners == 0)
                    throw new ObjectDisposedException("NativeDecodedStorage");
                if (_owners == int.MaxValue)
                    throw new InvalidOperationException("Decoded reply owner capacity exhausted.");
                OwnerToken token = new OwnerToken(this);
                _owners++;
                return token;
            }
        }

        internal byte[] Allocate(int length)
        {
            RequireActive();
            // The increment comes before the check, so the 515th call throws.
            if (++_fields > MaximumFields)
                throw new System.IO.InvalidDataException("Decoded payload field count exceeds its closed protocol bound.");
            byte[] allocated;
            if (_context.StorageBudget == null)
            {
                allocated = new byte[length];
            }
            else
            {
                NativeStorageBudget.PayloadAllocation allocation = null;
                bool ownsAllocation = false;
                try
                {
                    // A single image-set slot is reserved on the first allocation and kept until
                    // Release.
                    _slot = _slot ?? _context.StorageBudget.ReserveImageSet();
                    _allocations = _allocations ?? new List<NativeStorageBudget.PayloadAllocation>();
                    allocation = _context.StorageBudget.ReservePayloadAllocation(length);
                    _allocations.Add(allocation);
                    // Once the allocation is in the list, Release owns it, so the catch blocks
                    // must not dispose it a second time.
                    ownsAllocation = true;
                    allocated = allocation.CreateBuffer();
                }
                catch (InvalidOperationException exception)
                {
                    if (!ownsAllocation)
                        allocation?.Dispose();
                    throw new System.IO.InvalidDataException("Decoded payload budget is unavailable: " + exception.Message, exception);
                }
                catch
                {
                    if (!ownsAllocation)
                        allocation?.Dispose();
                    throw;
                }
            }
            _context.RecordDecodedPayloadAllocation();
            // Cancellation or disposal may have happened during reservation, so this is checked
            // again. Any buffer already tracked is still freed by Release.
            RequireActive();
            return allocated;
        }

        void RequireActive()
        {
            if (System.Threading.Volatile.Read(ref _callerDisposed) != 0)
                throw new ObjectDisposedException("NativeDecodedStorage");
            if (_context.IsCanceledOrExpired(out string reason))
                throw new System.IO.InvalidDataException(reason);
        }

        public void Dispose()
        {
            // Only the first Dispose drops the caller's owner reference.
            if (System.Threading.Interlocked.Exchange(ref _callerDisposed, 1) == 0)
                Release();
        }

        void Release()
        {
            // The decrement happens under the lock, and only the caller that reaches zero frees
            // the allocations and the slot.
            lock (_ownerGate)
                if (--_owners != 0)
                    return;
            if (_allocations != null)
            {
                for (int i = 0; i < _allocations.Count; i++)
                    _allocations[i].Dispose();
                _allocations.Clear();
                _allocations = null;
            }
            _slot?.Dispose();
            _slot = null;
        }

        sealed class OwnerToken : IDisposable
        {
            NativeDecodedStorage _owner;

            internal OwnerToken(NativeDecodedStorage owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // The exchange makes each token release its owner reference at most once.
                System.Threading.Interlocked.Exchange(ref _owner, null)?.Release();
            }
        }
    }
}
