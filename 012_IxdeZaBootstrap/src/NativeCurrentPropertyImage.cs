/*
 * Holds a snapshot of property tables that is tied to one thread, a storage reservation and a
 * deadline, and guards each use of it. Check rejects use after closing, from another thread,
 * without storage, or once the Stopwatch deadline passes, and it calls the reservation's
 * transfer-owner check against Budget. Passive loans are counted so that Dispose refuses to run
 * while any are outstanding. Dispose then clears the tables, disposes the reservation and marks
 * the image closed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed class NativeCurrentPropertyImage : NativeCurrentPropertyValues, IDisposable
    {
        internal readonly NativeStorageBudget Budget;
        NativeStorageBudget.GrowingReservation _storage;
        /// <summary>
        /// _thread is captured when the image is constructed, and _end is a Stopwatch timestamp
        /// that Check compares against GetTimestamp.
        /// </summary>
        readonly long _end; bool _closed; int _passiveLoans; readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        internal NativeCurrentPropertyImage(NativeStorageBudget.GrowingReservation storage, long end, NativeStorageBudget budget)
        { _storage = storage; _end = end; Budget = budget; }
        internal long OriginalEnd { get { return _end; } }
        internal NativeStorageBudget.GrowingReservation PassiveStorage { get { return _storage; } }
        internal void AddPassiveLoan() { Check(); _passiveLoans = checked(_passiveLoans + 1); }
        /// <summary>
        /// Skips Check, so a loan can still be returned after closing or expiry, but only on the
        /// owning thread and only while the count is positive.
        /// </summary>
        internal void ReturnPassiveLoan() { if (_thread != Thread.CurrentThread.ManagedThreadId || _passiveLoans <= 0) throw new InvalidOperationException("CURRENT property passive image loan changed."); _passiveLoans--; }
        internal void ReserveExport(long bytes) { Check(); _storage.Add(bytes); }
        internal void Check() { if (_closed || _thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT property image closed/foreign thread."); if (_storage == null) throw new InvalidOperationException("CURRENT property image storage missing."); _storage.RequireTransferOwner(Budget); if (Stopwatch.GetTimestamp() >= _end) throw new TimeoutException("Original CURRENT property image expiry elapsed."); }
        /// <summary>
        /// Uses reference equality, so an equal but separate budget instance is rejected.
        /// </summary>
        internal void RequireForTransfer(NativeStorageBudget budget) { if (!object.ReferenceEquals(Budget, budget)) throw new InvalidOperationException("CURRENT property transfer ledger differs."); Check(); }
        public void Dispose()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT property image foreign-thread cleanup.");
            // Runs before the closed test, so even a repeated Dispose throws while loans are live.
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT property image has live passive loans.");
            if (_closed) return;
            Containers = null; Buckets = null; Entries = null; EntryKinds = null; Keys = null; Strings = null; MemberRoots = null;
            if (_storage != null) { _storage.Dispose(); _storage = null; } _closed = true;
        }
    }
    class NativeCurrentPropertyValues { internal int Version; internal NativePropertyContainer[] Containers; internal int[][] Buckets; internal NativePropertyEntry[][] Entries; internal int[] EntryKinds; internal string[] Keys; internal string[] Strings; internal int[] MemberRoots; }
}
