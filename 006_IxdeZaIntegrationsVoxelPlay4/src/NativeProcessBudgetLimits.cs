/*
 * Sets process-wide byte limits and keeps a thread-safe queue byte count, split into data and
 * control. Data may fill the queue limit minus one frame's worth of bytes. That frame's worth
 * stays set aside for control, so control bytes can still be reserved when data has used its whole
 * share. Every operation takes the same lock, and a release must not exceed the bytes currently
 * held.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class NativeProcessBudget
    {
        public const int MaxFrameBytes = 65536;
        public const int MaxLogicalBytes = 64 * 1024 * 1024;
        public const int MaxQueuedBytes = 64 * 1024 * 1024;
        public const int ReservedControlBytes = MaxFrameBytes;

        public sealed class QueueBudget
        {
            private readonly object _gate = new object();
            private int _dataBytes;
            private int _controlBytes;

            public bool TryReserveData(int bytes)
            {
                lock (_gate)
                {
                    // Comparing with the remaining room, instead of adding first, keeps the sum
                    // from overflowing. Data tops out at 67108864 - 65536 = 67043328 bytes, and a
                    // request of 0 always succeeds.
                    if (bytes < 0 || bytes > MaxQueuedBytes - ReservedControlBytes - _dataBytes) return false;
                    checked { _dataBytes += bytes; }
                    return true;
                }
            }

            public bool TryReserveControl(int bytes)
            {
                lock (_gate)
                {
                    if (bytes < 0 || bytes > ReservedControlBytes - _controlBytes) return false;
                    checked { _controlBytes += bytes; }
                    return true;
                }
            }

            public void ReleaseData(int bytes)
            {
                lock (_gate)
                {
                    // Releasing more than is held throws instead of letting the count go negative.
                    if (bytes < 0 || bytes > _dataBytes) throw new ArgumentOutOfRangeException("bytes");
                    _dataBytes -= bytes;
                }
            }

            public void ReleaseControl(int bytes)
            {
                lock (_gate)
                {
                    if (bytes < 0 || bytes > _controlBytes) throw new ArgumentOutOfRangeException("bytes");
                    _controlBytes -= bytes;
                }
            }

            public int QueuedBytes
            {
                get { lock (_gate) return checked(_dataBytes + _controlBytes); }
            }
        }
    }
}
