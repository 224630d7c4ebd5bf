/*
 * Records per-slot timing and publication-cost diagnostics into one shared long array of Length
 * slots. NativeSlotTiming keeps a live record in slots 0–31. It copies that record to slots 32–63
 * on expiry or observed failure, and to 64–95 when a completed record took longer than the stored
 * one. NativePublicationCost keeps its block in slots 136–167 and reads slots 0 and 96 of the
 * timing side. A publication scope is opened by Begin, timed by Timer values that must be disposed
 * before End, and may then be claimed once by LinkRejection.
 */
using System;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Every method returns at once when Enabled is false. So once an expiry or failure snapshot
    /// with a nonzero serial lands in slot 32, the probe stops changing.
    /// </summary>
    internal static class NativeSlotTiming
    {
        /// <summary>
        /// Slots in each record copy; live record at 0, expiry/failure snapshot at 32, slowest
        /// completed record at 64.
        /// </summary>
        internal const int Width = 32;
        /// <summary>
        /// Start of the region checked by NativePublicationCost.Begin, which does nothing while
        /// slot 96 is nonzero.
        /// </summary>
        internal const int PublicationOffset = 96;
        /// <summary>
        /// Ends exactly where NativePublicationCost's block (136 + 32) ends.
        /// </summary>
        internal const int Length = 168;
        private const int Offset = 0, OffsetEnabled = Width;
        private const int OffsetStart = 1, OffsetExpiry = 3, OffsetCompleted = 6, OffsetDecision = 7, OffsetPhase = 8, OffsetReason = 9;
        private const int OffsetCandidates = 10, OffsetRing = 11, OffsetScanExpiry = 27, OffsetParticipation = 28, OffsetKind = 29;
        private const int OffsetCleanupEnd = 30, OffsetV2Present = 31;
        private const int ObservationPrepare = 2, ObservationSignature = 8;
        private const int PhasePrepareReturned = 3, PhaseWorkerEnqueued = 5, PhaseCompleted = 7;
        private const int ReasonPrepareObservedFailure = 4;
        /// <summary>
        /// Slot 32 is the first slot of the snapshot copy, so it holds the copied serial once a
        /// snapshot exists.
        /// </summary>
        private static bool Enabled(long[] probe) { return probe != null && probe[Offset + OffsetEnabled] == 0L; }
        private static void AddGcSample(long[] probe, int offset)
        {
            probe[offset] = System.GC.CollectionCount(0);
            probe[offset + 1] = System.GC.CollectionCount(1);
            probe[offset + 2] = System.GC.CollectionCount(2);
        }
        /// <summary>
        /// Clears only the live record, so the snapshot and slowest-completed copies survive across
        /// rounds.
        /// </summary>
        internal static void Begin(long[] probe, long start, long boundary, long expiry, int candidates, int ring, int kind)
        {
            if (!Enabled(probe)) return;
            // The serial is read before the clear wipes slot 0. For example, probe[0] = 4 becomes
            // 5.
            long nextSerial = probe[0] + 1;
            Array.Clear(probe, Offset, Width);
            probe[Offset] = nextSerial;
            probe[Offset + 1] = start;
            probe[Offset + 2] = boundary;
            probe[Offset + OffsetExpiry] = expiry;
            probe[Offset + OffsetPhase] = 1;
            probe[Offset + OffsetCandidates] = candidates;
            probe[Offset + OffsetRing] = ring;
            probe[Offset + OffsetParticipation] = 1;
            probe[Offset + OffsetKind] = kind;
            AddGcSample(probe, Offset + 12);
        }
        internal static void Phase(long[] probe, int phase)
        {
            if (Enabled(probe)) probe[Offset + OffsetPhase] = phase;
        }
        /// <summary>
        /// The caller chooses the slots for the timestamp and the three GC counts. The observation
        /// bit is ORed into participation, which Begin started at 1.
        /// </summary>
        internal static void Boundary(long[] probe, int timestamp, int gcSample, int observation)
        {
            if (!Enabled(probe)) return;
            probe[Offset + timestamp] = System.Diagnostics.Stopwatch.GetTimestamp();
            AddGcSample(probe, Offset + gcSample);
            probe[Offset + OffsetParticipation] |= observation;
            // Any observation other than ObservationPrepare sets the worker-enqueued phase.
            probe[Offset + OffsetPhase] = observation == ObservationPrepare ? PhasePrepareReturned : PhaseWorkerEnqueued;
        }
        /// <summary>
        /// Reason gets bit 1 when now has reached boundary, and bit 2 when a nonzero expiry has
        /// passed. With boundary 100, expiry 150 and now 160, reason is 3.
        /// </summary>
        internal static void Expired(long[] probe, long now, long boundary, long scanExpiry)
        {
            if (!Enabled(probe)) return;
            probe[Offset + OffsetDecision] = now;
            probe[Offset + OffsetScanExpiry] = scanExpiry;
            probe[Offset + OffsetReason] =
                (now >= boundary ? 1L : 0L) |
                ((probe[Offset + OffsetExpiry] != 0 && now >= probe[Offset + OffsetExpiry]) ? 2L : 0L);
            AddGcSample(probe, Offset + 24);
            // Copying a record with a nonzero serial into slot 32 turns Enabled off for later
            // calls.
            Array.Copy(probe, Offset, probe, Offset + Width, Width);
        }
        internal static void ObservedFailure(long[] probe, long now)
        {
            if (!Enabled(probe)) return;
            probe[Offset + OffsetCleanupEnd] = now;
            probe[Offset + OffsetReason] = ReasonPrepareObservedFailure;
            AddGcSample(probe, Offset + 24);
            Array.Copy(probe, Offset, probe, Offset + Width, Width);
        }
        /// <summary>
        /// Stamps completion and keeps the record at slot 64 only if its span from slot 1 to slot 6
        /// is longer than the stored one, or if none is stored yet.
        /// </summary>
        internal static void Complete(long[] probe)
        {
            if (!Enabled(probe)) return;
            probe[Offset + OffsetCompleted] = System.Diagnostics.Stopwatch.GetTimestamp();
            probe[Offset + OffsetPhase] = PhaseCompleted;
            probe[Offset + OffsetV2Present] = 1;
            probe[Offset + OffsetParticipation] |= ObservationSignature;
            AddGcSample(probe, Offset + 21);
            // Slot 64 is the stored record's serial, so zero means no completed record has been
            // kept yet.
            if (probe[Offset + 64] == 0 ||
                probe[Offset + OffsetCompleted] - probe[Offset + OffsetStart] >
                probe[Offset + 64 + OffsetCompleted] - probe[Offset + 64 + OffsetStart]) {
                Array.Copy(probe, Offset, probe, Offset + 64, Width);
            }
        }
    }
    /// <summary>
    /// Accumulates per-group tick totals and call counts for one publication scope. An integrity
    /// word collects flags: bits 0–9 for timers never marked complete, then Invalid, ScopeMismatch
    /// and Unwind.
    /// </summary>
    internal static class NativePublicationCost
    {
        internal const int Offset = 136;
        internal const int Width = 32;
        internal const int Prepare = 0, Prelude = 1, Candidates = 2, Faces = 3, Custody = 4, Alias = 5, Upload = 6;
        internal const int Generation = 7, Cleanup = 8, OtherGuard = 9;
        private const long Invalid = 1L << 29, ScopeMismatch = 1L << 30, Unwind = 1L << 31;
        private const int OffsetActive = 0, OffsetStart = 1, OffsetRequested = 2, OffsetElapsed = 3, OffsetRecordSerial = 4;
        private const int OffsetPrepareCount = 5, OffsetPrepareTicks = 6, OffsetPreludeTicks = 7, OffsetCandidatesTicks = 8;
        private const int OffsetFacesTicks = 9, OffsetCustodyTicks = 10, OffsetAliasTicks = 11, OffsetAliasCount = 12;
        private const int OffsetUploadTicks = 13, OffsetUploadCount = 14, OffsetGenerationTicks = 15, OffsetGenerationCount = 16;
        private const int OffsetCleanupTicks = 17, OffsetCleanupCount = 18, OffsetPrepareRootGuard = 19, OffsetPrepareCensus = 20;
        private const int OffsetOtherGuardTicks = 21, OffsetOtherGuardCount = 22, OffsetIntegrity = 23, OffsetCommitSerial = 24;
        private const int OffsetNextSerial = 25, OffsetGcGen0Begin = 26, OffsetGcGen1Begin = 27, OffsetGcGen2Begin = 28;
        private const int OffsetGcGen0End = 29, OffsetGcGen1End = 30, OffsetGcGen2End = 31;
        /// <summary>
        /// State 1 is open. End sets 2 (normal) or 3 (unwound), and LinkRejection sets 4.
        /// </summary>
        private static bool Active(long[] data) { return data != null && data[Offset + OffsetActive] == 1L; }
        internal static void Begin(long[] data, long started, int timeout)
        {
            // No scope is opened while the timing side's slot 96 is nonzero.
            if (data == null || data[NativeSlotTiming.PublicationOffset] != 0L) return;
            // A nested Begin flags ScopeMismatch instead of restarting the open scope.
            if (Active(data)) { data[Offset + OffsetIntegrity] |= ScopeMismatch; return; }
            // The serial is computed before the clear, which also wipes OffsetNextSerial.
            long serial = data[Offset + OffsetNextSerial] + 1;
            Array.Clear(data, Offset, Width);
            data[Offset + OffsetActive] = 1;
            data[Offset + OffsetStart] = started;
            data[Offset + OffsetRequested] = timeout;
            data[Offset + OffsetElapsed] = -1;
            // Stores the timing record's current serial, tying this scope to that record.
            data[Offset + OffsetRecordSerial] = data[0];
            data[Offset + OffsetNextSerial] = serial;
            data[Offset + OffsetGcGen0Begin] = System.GC.CollectionCount(0);
            data[Offset + OffsetGcGen1Begin] = System.GC.CollectionCount(1);
            data[Offset + OffsetGcGen2Begin] = System.GC.CollectionCount(2);
        }
        internal static void End(long[] data, long started, int timeout, long elapsed, bool normal)
        {
            if (!Active(data)) return;
            // The caller must pass the same started and timeout given to Begin. On a mismatch the
            // scope stays open and is only flagged.
            if (data[Offset + OffsetStart] != started || data[Offset + OffsetRequested] != timeout) { data[Offset + OffsetIntegrity] |= ScopeMismatch; return; }
            data[Offset + OffsetElapsed] = elapsed; data[Offset + OffsetCommitSerial] = data[0];
            data[Offset + OffsetGcGen0End] = System.GC.CollectionCount(0);
            data[Offset + OffsetGcGen1End] = System.GC.CollectionCount(1);
            data[Offset + OffsetGcGen2End] = System.GC.CollectionCount(2);
            if (!normal) data[Offset + OffsetIntegrity] |= Unwind;
            data[Offset + OffsetActive] = normal ? 2L : 3L;
        }
        /// <summary>
        /// Returns the scope serial only for a normally ended, unclaimed, consistent scope whose
        /// elapsed is at least reportElapsed, and otherwise returns -1. Setting state 4 means a
        /// second call returns -1.
        /// </summary>
        internal static long LinkRejection(long[] data, long reportElapsed)
        {
            if (data[Offset + OffsetActive] != 2 || data[Offset + OffsetNextSerial] <= 0 ||
                (data[Offset + OffsetIntegrity] & ScopeMismatch) != 0 || data[Offset + OffsetElapsed] < reportElapsed) return -1;
            data[Offset + OffsetActive] = 4;
            return data[Offset + OffsetNextSerial];
        }
        /// <summary>
        /// Counts prepare passes, and separately those that reported zero nodes.
        /// </summary>
        internal static void Census(long[] data, int nodes)
        {
            if (!Active(data)) return;
            data[Offset + OffsetPrepareCensus]++;
            if (nodes == 0) data[Offset + OffsetPrepareRootGuard]++;
        }
        /// <summary>
        /// When no scope is open this returns a default Timer with null data, and its Dispose does
        /// nothing.
        /// </summary>
        internal static Timer Measure(long[] data, int group) { return Active(data) ? new Timer(data, group, System.Diagnostics.Stopwatch.GetTimestamp()) : default(Timer); }
        internal static Timer MeasureAt(long[] data, int group, long started) { return Active(data) ? new Timer(data, group, started) : default(Timer); }
        /// <summary>
        /// Prepare through Cleanup have their own tick slots. Every other group value, OtherGuard
        /// included, adds to OtherGuard ticks.
        /// </summary>
        private static int TicksAt(int group)
        {
            switch (group) {
                case Prepare: return OffsetPrepareTicks; case Prelude: return OffsetPreludeTicks; case Candidates: return OffsetCandidatesTicks;
                case Faces: return OffsetFacesTicks; case Custody: return OffsetCustodyTicks; case Alias: return OffsetAliasTicks;
                case Upload: return OffsetUploadTicks; case Generation: return OffsetGenerationTicks; case Cleanup: return OffsetCleanupTicks; default: return OffsetOtherGuardTicks;
            }
        }
        /// <summary>
        /// Prelude, Candidates, Faces and Custody have no count slot and return -1.
        /// </summary>
        private static int CountAt(int group)
        {
            switch (group) {
                case Prepare: return OffsetPrepareCount; case Alias: return OffsetAliasCount; case Upload: return OffsetUploadCount; case Generation: return OffsetGenerationCount; case Cleanup: return OffsetCleanupCount;
                case OtherGuard: return OffsetOtherGuardCount; default: return -1;
            }
        }
        /// <summary>
        /// Slot 147 is this block's Alias tick total. Custody, Upload and Generation timers
        /// subtract alias time spent inside them.
        /// </summary>
        private static long Children(long[] data, int group)
        {
            switch (group) {
                case Custody: case Upload: case Generation: return data[147];
                default: return 0;
            }
        }
        /// <summary>
        /// Measures one group's elapsed ticks, net of nested alias time, against the scope serial
        /// captured at construction.
        /// </summary>
        internal struct Timer
        {
            private long[] _data;
            private long _serial;
            private long _started;
            private long _children;
            private int _group;
            private bool _complete;
            internal Timer(long[] data, int group, long started)
            {
                _data = data;
                _serial = data[Offset + OffsetNextSerial];
                _started = started;
                _children = Children(data, group);
                _group = group;
                _complete = false;
                int index = CountAt(group);
                // The count rises when the timer starts, so it includes timers that are never
                // disposed.
                if (index >= 0) data[Offset + index]++;
            }
            internal void Complete() { _complete = true; }
            internal void Dispose()
            {
                long[] data = _data;
                // Clearing _data first makes a second Dispose on the same variable return at the
                // Active check.
                _data = null;
                if (!Active(data)) return;
                // A changed serial means another scope began after this timer started, so its
                // ticks are dropped.
                if (data[Offset + OffsetNextSerial] != _serial) { data[Offset + OffsetIntegrity] |= ScopeMismatch; return; }
                long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - _started;
                // Example: the alias total goes from 500 to 700 during a 1000-tick upload.
                // Exclusive is then 200, so 800 ticks are added to Upload.
                long exclusive = Children(data, _group) - _children;
                // The ticks are still added after flagging Invalid.
                if (elapsed < 0 || exclusive < 0 || exclusive > elapsed) data[Offset + OffsetIntegrity] |= Invalid;
                data[Offset + TicksAt(_group)] += elapsed - exclusive;
                // Each group sets its own bit, so the integrity word shows which groups were left
                // without Complete.
                if (!_complete) data[Offset + OffsetIntegrity] |= 1L << _group;
            }
        }
    }
}
