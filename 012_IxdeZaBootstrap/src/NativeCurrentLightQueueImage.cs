/*
 * Keeps a private, paid-for copy of light queue values that depends on a boundary image with the
 * same identity, budget and expiry. The constructor takes a loan on that boundary, and Dispose
 * returns it once. Copy must run before Check, Loan or RequireParentAllowance, because Check
 * relies on the receipt that Copy creates. Check throws once the image is closed, used from
 * another thread, swapped out or past its expiry. Loan and Return count the current borrowers, and
 * Dispose requires that count to be zero.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed class NativeCurrentLightQueueImage : IDisposable
    {
        internal readonly NativeStorageBudget Budget;
        internal readonly object Identity;
        internal readonly NativeCurrentBoundaryImage Boundary;
        bool _dependency;
        internal readonly long OriginalEnd;
        internal NativeLightQueueValues Values;
        NativeLightQueueValues _original;
        NativeLightQueueReceipt _receipt;
        NativeStorageBudget.GrowingReservation _payment;
        int _loans;
        bool _closed;
        /// <summary>
        /// This is the constructing thread, and Check, Return and Dispose all require it.
        /// </summary>
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        internal NativeCurrentLightQueueImage(
            NativeStorageBudget budget,
            object identity,
            long end,
            NativeStorageBudget.GrowingReservation payment,
            NativeCurrentBoundaryImage boundary)
        {
            // Rejects a boundary whose identity, budget or expiry differ from the arguments; only
            // after this check is the boundary loaned.
            NativeBoundaryLayout.Need(
                NativeBoundaryLayout.IsIdentity(identity) && ReferenceEquals(identity, boundary.Identity) &&
                ReferenceEquals(budget, boundary.Budget) && end == boundary.OriginalEnd);
            Budget = budget;
            Identity = identity;
            OriginalEnd = end;
            _payment = payment;
            Boundary = boundary;
            // _dependency records the loan so that Dispose returns it only once, even if Dispose
            // is called again.
            boundary.Loan();
            _dependency = true;
        }

        internal void Copy(NativeLightQueueValues values)
        {
            // Values and _original point at one clone paid from _payment; Check fails if Values is
            // reassigned, and the receipt fails if any inner array is replaced.
            Values = _original = values.Copy(_payment);
            _receipt = new NativeLightQueueReceipt(Values);
        }

        internal void Check()
        {
            NativeBoundaryLayout.Need(
                !_closed && _thread == Thread.CurrentThread.ManagedThreadId && ReferenceEquals(Values, _original) &&
                NativeBoundaryLayout.IsIdentity(Identity) && ReferenceEquals(Identity, Boundary.Identity) &&
                OriginalEnd == Boundary.OriginalEnd);
            _payment.RequireTransferOwner(Budget);
            Boundary.Check();
            _receipt.Require(Values);
            // OriginalEnd is a Stopwatch timestamp, and the image counts as expired from the tick
            // it is reached.
            if (Stopwatch.GetTimestamp() >= OriginalEnd)
            {
                throw new TimeoutException("CURRENT light queue original image expiry elapsed.");
            }
        }

        internal void RequireParentAllowance(NativeStorageBudget budget, long end)
        {
            Check();
            // A caller may only ask for an expiry at or before this image's own. For example, end
            // 900 against OriginalEnd 1000 passes and 1001 fails.
            NativeBoundaryLayout.Need(ReferenceEquals(Budget, budget) && ReferenceEquals(Identity, Boundary.Identity) &&
                OriginalEnd == Boundary.OriginalEnd && end <= OriginalEnd);
        }

        internal void Loan()
        {
            Check();
            // The checked increment throws on overflow instead of wrapping to a negative count.
            _loans = checked(_loans + 1);
        }

        internal void Return()
        {
            NativeBoundaryLayout.Need(
                _thread == Thread.CurrentThread.ManagedThreadId && _loans > 0);
            _loans--;
        }

        public void Dispose()
        {
            // Loans must be returned first; the thread and loan checks run even on a repeated
            // Dispose.
            NativeBoundaryLayout.Need(
                _thread == Thread.CurrentThread.ManagedThreadId && _loans == 0);
            if (_closed)
            {
                return;
            }
            Values = _original = null;
            _receipt = null;
            if (_dependency)
            {
                Boundary.Return();
                _dependency = false;
            }
            if (!ReferenceEquals(_payment, null))
            {
                _payment.Dispose();
                _payment = null;
            }
            _closed = true;
        }
    }
}
