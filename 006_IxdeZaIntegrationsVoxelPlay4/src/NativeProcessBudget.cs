/*
 * Keeps count of the bytes that incoming worker frames take from a shared queue budget, and from
 * an optional storage budget, and gives them back on release. A NativeReceivedFrames batch has a
 * fixed number of slots. Each slot is reserved with ReserveFrame, then filled with SetFrame, and
 * the whole batch is checked by EnsureComplete before callers read it as a list. In prepaid record
 * mode the record's full physical size is charged when the batch is created, and each frame only
 * draws down that sum. NativeFrameQueueReservation takes a data and control charge in one step and
 * gives it back on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Every member locks _gate, so reservation, filling and reading may run on different threads;
    /// after Dispose every member except Dispose throws.
    /// </summary>
    public sealed class NativeReceivedFrames : IReadOnlyList<byte[]>, IDisposable
    {
        private readonly NativeProcessBudget.QueueBudget _queue;
        /// <summary>
        /// Reserved physical size of each slot; zero means unreserved, which is how ReserveFrame
        /// refuses a second reservation of the same slot.
        /// </summary>
        private readonly int[] _lengths;
        private readonly bool[] _controls;
        private byte[][] _frames;
        /// <summary>
        /// Running totals of queue charges, returned in one call each by Dispose.
        /// </summary>
        private int _dataBytes;
        private int _controlBytes;
        private bool _disposed;
        private readonly NativeStorageBudget _storage;
        /// <summary>
        /// Per-slot storage leases; these are filled only outside prepaid mode, where each frame
        /// pays its own storage.
        /// </summary>
        private readonly System.IDisposable[] _storageLeases;
        private System.IDisposable _metadata;
        private System.IDisposable _recordStorage;
        private bool _prepaidRecord;
        /// <summary>
        /// Bytes of the prepaid record not yet claimed by a frame; EnsureComplete requires it to
        /// reach zero.
        /// </summary>
        private int _recordRemaining;

        public NativeDeadline Deadline { get; internal set; }
        private readonly object _gate = new object();

        private NativeReceivedFrames(
            NativeProcessBudget.QueueBudget queue,
            int count,
            NativeStorageBudget storage,
            System.IDisposable metadata
        )
        {
            _queue = queue;
            _storage = storage;
            _metadata = metadata;
            _frames = new byte[count][];
            _lengths = new int[count];
            _controls = new bool[count];
            _storageLeases = new System.IDisposable[count];
        }

        internal static NativeReceivedFrames CreateForRead(
            NativeProcessBudget.QueueBudget queue,
            int count
        )
        {
            return CreateForBudgetedRead(queue, count, null);
        }

        internal static NativeReceivedFrames CreateForBudgetedRead(
            NativeProcessBudget.QueueBudget queue,
            int count,
            NativeStorageBudget storage
        )
        {
            if (queue == null)
                throw new ArgumentNullException("queue");
            // Batches hold 1 to 2048 fragments.
            if (count <= 0 || count > 2048)
                throw new InvalidDataException("Invalid incoming worker fragment count.");
            System.IDisposable metadata = null;
            // Metadata storage is charged as 512 bytes plus 64 per fragment, so a 10-fragment
            // batch reserves 1152 bytes.
            if (
                storage != null
                && !storage.TryReserve(
                    checked(512L + (64L * count)),
                    out metadata
                )
            ) {
                throw new InvalidOperationException(
                    "Shared incoming frame metadata budget exhausted."
                );
            }
            // If construction fails, the metadata lease is returned so the storage budget does not
            // leak.
            try {
                return new NativeReceivedFrames(queue, count, storage, metadata);
            } catch {
                if (metadata != null)
                    metadata.Dispose();
                throw;
            }
        }

        internal static NativeReceivedFrames CreateForBudgetedRecordRead(
            NativeProcessBudget.QueueBudget queue,
            int count,
            NativeStorageBudget storage,
            int physicalBytes
        )
        {
            if (queue == null || storage == null)
                throw new ArgumentNullException();
            if (count <= 0 || count > 2048)
                throw new InvalidDataException(
                    "Invalid prepaid record fragment count."
                );
            // Each fragment takes 120 bytes of overhead, so total is the payload. The layout is
            // accepted only if count equals ceil(total / 65416), with 65416 + 120 = 65536 being
            // the largest frame, and if PhysicalBytes(total) reproduces physicalBytes. For
            // example, count 2 and physicalBytes 100000 give total 99760, and ceil(99760 / 65416)
            // = 2.
            long total = physicalBytes - ((long)count * 120L);
            if (
                total <= 0
                || total > 67108864L
                || (total + 65416L - 1L) / 65416L != count
                || NativeTemplateSourceRecordLayoutV2.PhysicalBytes((int)total)
                    != physicalBytes
            )
                throw new InvalidDataException(
                    "Prepaid record layout is noncanonical."
                );
            // The queue is charged before storage; the catch below undoes both if anything after
            // this fails.
            if (!queue.TryReserveData(physicalBytes))
                throw new InvalidOperationException(
                    "Prepaid record queue capacity exhausted."
                );
            System.IDisposable recordStorage = null;
            try {
                if (!storage.TryReserve(physicalBytes, out recordStorage))
                    throw new InvalidOperationException(
                        "Prepaid record storage capacity exhausted."
                    );
                NativeReceivedFrames frames =
                    CreateForBudgetedRead(queue, count, storage);
                // Ownership of the record storage lease passes to the batch; nulling the local
                // keeps the catch from disposing it.
                frames._recordStorage = recordStorage;
                recordStorage = null;
                frames._prepaidRecord = true;
                frames._recordRemaining = physicalBytes;
                // Recording the prepaid size as data bytes makes Dispose return the queue charge
                // taken above.
                frames._dataBytes = physicalBytes;
                return frames;
            } catch {
                if (recordStorage != null)
                    recordStorage.Dispose();
                queue.ReleaseData(physicalBytes);
                throw;
            }
        }

        internal bool ReserveFrame(int index, int physicalBytes, bool control)
        {
            lock (_gate) {
                ThrowIfDisposed();
                // A frame must be 120 to 65536 bytes and must target an in-range slot that is
                // still unreserved.
                if (
                    index < 0
                    || index >= _frames.Length
                    || _lengths[index] != 0
                    || physicalBytes < 120
                    || physicalBytes > 65536
                )
                    throw new InvalidDataException(
                        "Incoming frame reservation is invalid."
                    );
                // Prepaid frames take no new charge. Each must be a data frame with payload beyond
                // the 120-byte overhead and must fit in what remains. A 100000-byte record can
                // take 65536 and then 34464, which leaves zero.
                if (_prepaidRecord) {
                    if (
                        control
                        || physicalBytes <= 120
                        || physicalBytes > _recordRemaining
                    )
                        throw new InvalidDataException(
                            "Incoming frame exceeds its prepaid data record."
                        );
                    _recordRemaining -= physicalBytes;
                    _lengths[index] = physicalBytes;
                    _controls[index] = false;
                    return true;
                }
                // Control and data frames draw on separate queue pools and are returned to the
                // same pool.
                bool reserved = control
                    ? _queue.TryReserveControl(physicalBytes)
                    : _queue.TryReserveData(physicalBytes);
                if (!reserved)
                    throw new InvalidOperationException(
                        "Worker transport queued physical-byte capacity exhausted."
                    );
                // If the storage reservation fails, the queue charge is rolled back and the slot
                // stays unreserved.
                try {
                    if (
                        _storage != null
                        && !_storage.TryReserve(
                            physicalBytes,
                            out _storageLeases[index]
                        )
                    )
                        throw new InvalidOperationException(
                            "Shared frame storage budget exhausted."
                        );
                } catch {
                    if (control)
                        _queue.ReleaseControl(physicalBytes);
                    else
                        _queue.ReleaseData(physicalBytes);
                    throw;
                }
                // The totals are updated before the 64 MiB (67108864-byte) cap check. If that
                // check throws, the charge is already in the totals, so Dispose still returns it
                // even though the slot stays unreserved.
                if (control)
                    _controlBytes = checked(_controlBytes + physicalBytes);
                else
                    _dataBytes = checked(_dataBytes + physicalBytes);
                if (
                    (long)_dataBytes + (long)_controlBytes
                    > 67108864L
                )
                    throw new InvalidOperationException(
                        "Worker transport queued physical-byte capacity exhausted."
                    );
                _lengths[index] = physicalBytes;
                _controls[index] = control;
                return true;
            }
        }

        /// <summary>
        /// Each reserved slot can be filled once, and only with an array whose length equals the
        /// reserved size.
        /// </summary>
        internal void SetFrame(int index, byte[] frame)
        {
            lock (_gate) {
                ThrowIfDisposed();
                if (
                    index < 0
                    || index >= _frames.Length
                    || frame == null
                    || _lengths[index] != frame.Length
                    || _frames[index] != null
                )
                    throw new InvalidDataException(
                        "Incoming frame does not match its reserved slot."
                    );
                _frames[index] = frame;
            }
        }

        /// <summary>
        /// Called after all fragments arrive; it rejects a prepaid record whose frames did not use
        /// up the full prepaid size, and any slot left unfilled.
        /// </summary>
        internal void EnsureComplete()
        {
            lock (_gate) {
                ThrowIfDisposed();
                if (_prepaidRecord && _recordRemaining != 0)
                    throw new InvalidDataException(
                        "Incoming prepaid record is truncated."
                    );
                for (int i = 0; i < _frames.Length; i++)
                    if (_frames[i] == null)
                        throw new InvalidDataException(
                            "Incoming frame batch is incomplete."
                        );
            }
        }

        public int Count
        {
            get {
                lock (_gate) {
                    ThrowIfDisposed();
                    return _frames.Length;
                }
            }
        }

        /// <summary>
        /// Reading a slot that has not been filled throws; an index outside the batch fails in the
        /// array access.
        /// </summary>
        public byte[] this[int index]
        {
            get {
                lock (_gate) {
                    ThrowIfDisposed();
                    return _frames[index]
                        ?? throw new InvalidOperationException(
                            "Incoming frame batch is incomplete."
                        );
                }
            }
        }

        /// <summary>
        /// The lock is taken again for each element and Count is read on every step, so enumeration
        /// is not a single snapshot, and it throws once the batch is disposed.
        /// </summary>
        public IEnumerator<byte[]> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Calling Dispose more than once is harmless; only the first call releases anything.
        /// </summary>
        public void Dispose()
        {
            lock (_gate) {
                if (_disposed)
                    return;
                _disposed = true;
                // Frame contents of a prepaid record are zeroed before the references are dropped.
                if (_prepaidRecord)
                    foreach (byte[] value in _frames) {
                        if (value != null)
                            Array.Clear(value, 0, value.Length);
                    }
                Array.Clear(_frames, 0, _frames.Length);
                _frames = null;
                // Per-frame storage leases are returned first, then the queue totals, then the
                // record storage and metadata leases.
                for (int i = 0; i < _storageLeases.Length; i++) {
                    _storageLeases[i]?.Dispose();
                    _storageLeases[i] = null;
                }
                if (_dataBytes != 0)
                    _queue.ReleaseData(_dataBytes);
                if (_controlBytes != 0)
                    _queue.ReleaseControl(_controlBytes);
                _controlBytes = _dataBytes = 0;
                _recordStorage?.Dispose();
                _recordStorage = null;
                _recordRemaining = 0;
                _metadata?.Dispose();
                _metadata = null;
            }
        }

        /// <summary>
        /// Callers must hold _gate.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("NativeReceivedFrames");
        }
    }

    /// <summary>
    /// Holds one data and control charge on a queue budget, taken together by Reserve and given
    /// back by Dispose.
    /// </summary>
    internal sealed class NativeFrameQueueReservation : IDisposable
    {
        private NativeProcessBudget.QueueBudget _queue;
        private readonly int _dataBytes;
        private readonly int _controlBytes;

        private NativeFrameQueueReservation(
            NativeProcessBudget.QueueBudget queue,
            int dataBytes,
            int controlBytes
        )
        {
            _queue = queue;
            _dataBytes = dataBytes;
            _controlBytes = controlBytes;
        }

        internal static NativeFrameQueueReservation Reserve(
            NativeProcessBudget.QueueBudget queue,
            int dataBytes,
            int controlBytes
        )
        {
            // Both sizes must be non-negative, and together they may not exceed 64 MiB.
            if (
                dataBytes < 0
                || controlBytes < 0
                || (long)dataBytes + (long)controlBytes
                > 67108864L
            )
                throw new InvalidOperationException(
                    "Worker transport queued physical-byte capacity exhausted."
                );
            // A zero size takes no charge from its pool.
            if (dataBytes != 0 && !queue.TryReserveData(dataBytes))
                throw new InvalidOperationException(
                    "Worker transport data queue capacity exhausted."
                );
            // If the control pool is full, the data charge just taken is rolled back, so a failed
            // Reserve holds nothing.
            if (
                controlBytes != 0 && !queue.TryReserveControl(controlBytes)
            ) {
                if (dataBytes != 0)
                    queue.ReleaseData(dataBytes);
                throw new InvalidOperationException(
                    "Worker transport control queue capacity exhausted."
                );
            }
            return new NativeFrameQueueReservation(queue, dataBytes, controlBytes);
        }

        public void Dispose()
        {
            // Swapping the queue out atomically means only one Dispose call, even among concurrent
            // ones, releases the charge.
            NativeProcessBudget.QueueBudget queue = Interlocked.Exchange(
                ref _queue,
                null
            );
            if (queue == null)
                return;
            if (_dataBytes != 0)
                queue.ReleaseData(_dataBytes);
            if (_controlBytes != 0)
                queue.ReleaseControl(_controlBytes);
        }
    }
}
