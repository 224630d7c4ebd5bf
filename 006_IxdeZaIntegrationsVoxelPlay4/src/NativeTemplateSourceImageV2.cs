/*
 * Holds one captured chunk image and the budget allocation that pays for it, with the digest
 * computed once from the bytes as captured. Length and copies work only on the creating thread and
 * before disposal; disposal zeroes the bytes and releases the allocation.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    // One read image captured under root authority and owned by root input.
    internal sealed class NativeTemplateSourceImageV2 : IDisposable
    {
        private byte[] _payload;
        private NativeStorageBudget.PayloadAllocation _allocation;
        /// <summary>
        /// Coordinate and Digest skip this thread check and stay readable after disposal.
        /// </summary>
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;

        internal NativeTemplateSourceImageV2(ChunkCoord coordinate, byte[] payload,
            NativeStorageBudget.PayloadAllocation allocation)
        {
            Coordinate = coordinate;
            _payload = payload ?? throw new ArgumentNullException("payload");
            _allocation = allocation ?? throw new ArgumentNullException("allocation");
            Digest = Hash256.Compute(payload);
        }
        internal ChunkCoord Coordinate { get; }
        internal Hash256 Digest { get; }
        internal int Length { get { RequireLive(); return _payload.Length; } }
        private void RequireLive()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("V2 source image changed authority thread.");
            if (_payload == null) throw new ObjectDisposedException("NativeTemplateSourceImageV2");
        }
        internal void CopyTo(byte[] destination, int offset)
        {
            RequireLive();
            if (destination == null) throw new ArgumentNullException("destination");
            // The subtraction form can't overflow; e.g. a 100-byte destination and 40-byte payload
            // accept offsets 0 to 60.
            if (offset < 0 || offset > destination.Length - _payload.Length)
                throw new ArgumentException("V2 source-image destination is too small.");
            Buffer.BlockCopy(_payload, 0, destination, offset, _payload.Length);
        }
        public void Dispose()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("V2 source image disposal changed authority thread.");
            // Repeat disposal is a no-op; the bytes are zeroed before the allocation is released
            // in finally.
            if (_payload == null) return;
            byte[] payload = _payload; _payload = null;
            NativeStorageBudget.PayloadAllocation allocation = _allocation; _allocation = null;
            try { Array.Clear(payload, 0, payload.Length); }
            finally { allocation.Dispose(); }
        }
    }
}
