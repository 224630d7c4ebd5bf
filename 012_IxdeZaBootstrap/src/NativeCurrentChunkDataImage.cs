/*
 * Holds one chunk's cell, key and payload arrays with their metadata, tied to a ring image through
 * a deferred retain count. An image built without a receiver retains the ring itself. A receiver
 * made by NewTransferReceiver starts empty, and MoveTo hands it the arrays, ticket and payload
 * owner, moves the retain to the receiver's ring and closes the source. Loan and Return mark a
 * single borrower, and Dispose throws while borrowed or off the creating thread.
 */
using System;
using System.Threading;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One native-profile CURRENT image: cells, registry keys and payload bytes with their metadata.
    /// The image owns them until it is transferred to a receiver or disposed.
    /// </summary>
    internal sealed class NativeCurrentChunkDataImage : IDisposable
    {
        internal readonly NativeTreeRingImage Ring;
        internal readonly int Alias;
        internal NativeCurrentMetadata Metadata;
        internal NativeCurrentCell[] Cells;
        internal string[] Keys;
        internal byte[] Payload;
        IDisposable _ticket;
        internal IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.PayloadAllocation PayloadOwner;
        bool _closed, _loan, _dependent;
        NativeCurrentValueTransfer _receiver;
        /// <summary>
        /// Check and Dispose compare against this id, so the image is usable only on the thread
        /// that built it.
        /// </summary>
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        internal NativeCurrentChunkDataImage(NativeTreeRingImage ring, int alias, IDisposable ticket, NativeCurrentValueTransfer receiver = null)
        {
            Ring = ring;
            Alias = alias;
            _ticket = ticket;
            _receiver = receiver;
            // Only a standalone image retains the ring here; a receiver gets its count in MoveTo
            // through AddTransferredDeferred.
            if (receiver == null)
            {
                ring.RetainDeferred();
                _dependent = true;
            }
        }

        internal void Check(bool callback)
        {
            NativeCurrentChunkLayout.Need(!_closed && _thread == Thread.CurrentThread.ManagedThreadId, "closed/foreign-thread image");
            if (_receiver != null) _receiver.RequirePublished();
            Ring.Check(callback);
        }

        internal void Loan() { Check(false); NativeCurrentChunkLayout.Need(!_loan, "image already has a resident owner"); _loan=true; }
        internal void Return() { _loan=false; }
        internal NativeCurrentChunkDataImage NewTransferReceiver(NativeCurrentValueTransfer owner, NativeTreeRingImage ring)
        {
            Check(false);
            // A moved image is also closed, so Check throws before this test.
            if (_loan || !_dependent) throw new InvalidOperationException("CURRENT image is borrowed or lacks exact dependency.");
            return new NativeCurrentChunkDataImage(ring, Alias, null, owner);
        }
        internal void MoveTo(NativeCurrentChunkDataImage receiver)
        {
            receiver.Cells = Cells; receiver.Keys = Keys; receiver.Payload = Payload; receiver.Metadata = Metadata;
            receiver._ticket = _ticket; receiver.PayloadOwner = PayloadOwner;
            // The source ring releases its retain before the receiver's ring takes one over.
            Ring.ReleaseDeferred(); receiver.Ring.AddTransferredDeferred(); receiver._dependent = true;
            Cells = null; Keys = null; Payload = null; _ticket = null; PayloadOwner = null;
            _dependent = false; _closed = true;
        }
        public void Dispose()
        {
            // The thread and loan test runs even when closed; a moved image then returns without
            // touching what its receiver now owns.
            NativeCurrentChunkLayout.Need(_thread == Thread.CurrentThread.ManagedThreadId && !_loan, "resident image remains borrowed/foreign-thread");
            if (_closed) return; Cells = null; Keys = null; Payload = null;
            if (PayloadOwner != null) { PayloadOwner.Dispose(); PayloadOwner = null; }
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            if (_dependent) { Ring.ReleaseDeferred(); _dependent = false; }
            _closed = true;
        }
    }
}
