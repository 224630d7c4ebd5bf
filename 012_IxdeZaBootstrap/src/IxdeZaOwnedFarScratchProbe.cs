/*
 * Checks that far-chunk sampling on an initialized terrain generator returns bit-identical
 * altitude and moisture whatever thread-static scratch buffers are installed, and that each thread
 * keeps its own buffers. Capture validates its inputs and finds two [ThreadStatic] float[] fields
 * by reflection. It then records a baseline with both fields cleared before every sample, and
 * repeats the samples three ways: with NaN-filled buffers on the caller thread, with an undersized
 * owned buffer, and on two worker threads that run one after another. Results are compared to the
 * baseline by raw bit pattern, and reference checks confirm each buffer is retained and distinct
 * per thread. The finally block restores the caller's field references and array contents; any
 * failed check throws with the JSON report embedded.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Bounded deterministic diagnostic for the owned and native thread-static far-chunk scratch buffers.</summary>
    public static class IxdeZaOwnedFarScratchProbe
    {
        /// <summary>
        /// Upper bound on sample points. The error message at the check repeats the value 32, so
        /// the two must be changed together.
        /// </summary>
        private const int MaximumSamples = 32;
        private const int MaximumSteps = 4096;
        /// <summary>
        /// Each worker gets this long to finish. On timeout a TimeoutException is thrown and the
        /// background thread is left running.
        /// </summary>
        private const int JoinTimeoutMilliseconds = 5000;
        /// <summary>
        /// IsBounded applies this limit to sample coordinates and also to the terrain's minHeight
        /// and maxHeight.
        /// </summary>
        private const double MaximumCoordinateMagnitude = 1000000.0;
        /// <summary>
        /// Copied into every Report's scope field so the JSON states what the diagnostic covers.
        /// </summary>
        private const string Scope = "diagnostic-owned-and-native-far-scratch-only; initialized frozen terrain; virtual GetFarChunkSample; workers sequential and joined; no general Unity API thread-safety claim";

        /// <summary>
        /// Pretty-printed JSON of Capture's report. Any validation or contract failure in Capture
        /// propagates as an exception rather than as JSON.
        /// </summary>
        public static string CaptureJson(VoxelPlay4WaterAwareTerrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples, bool reverse)
        {
            return UnityEngine.JsonUtility.ToJson(Capture(terrain, samples, reverse), true);
        }

        /// <summary>
        /// Returns the report only when every check passes; otherwise it throws. The report's
        /// complete field is left false on the returned report.
        /// </summary>
        public static Report Capture(VoxelPlay4WaterAwareTerrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples, bool reverse)
        {
            if (terrain == null) { throw new ArgumentNullException("terrain"); }
            if (!terrain.isInitialized) { throw new InvalidOperationException("Terrain must already be initialized."); }
            // Accepts between 1 and 32 points. Every later pass indexes samples[0] and sizes its
            // rows from this array.
            if (samples == null || samples.Length < 1 || samples.Length > MaximumSamples)
                throw new ArgumentOutOfRangeException("samples", "Provide between 1 and 32 sample points.");
            int i;
            for (i = 0; i < samples.Length; i++)
            {
                var point = samples[i];
                // y is validated too, although only x and z are passed to GetFarChunkSample.
                if (point == null || !IsBounded(point.x) || !IsBounded(point.y) || !IsBounded(point.z))
                    throw new ArgumentException("Every coordinate must be finite and within +/- 1,000,000.", "samples");
            }
            // The steps length n fixes the size of every poison buffer and of the undersized
            // buffer below.
            var steps = terrain.Steps;
            if (steps == null || steps.Length < 1 || steps.Length > MaximumSteps)
                throw new ArgumentException("Terrain steps must contain between 1 and 4096 entries.", "terrain");
            // Heights must be finite, within the coordinate bound, ordered, span at most 65536 and
            // have a positive maximum; for example minHeight -10 and maxHeight 0 is rejected.
            if (!IsBounded(terrain.minHeight) || !IsBounded(terrain.maxHeight) ||
                terrain.minHeight > terrain.maxHeight || (double)terrain.maxHeight - (double)terrain.minHeight > 65536.0 ||
                terrain.maxHeight <= 0.0f)
                throw new ArgumentException("Terrain height bounds must be finite, ordered, bounded, and span at most 65536.", "terrain");
            // Both lookups include public and non-public static members. RequireThreadStatic then
            // rejects a field that is missing, is not float[] or lacks [ThreadStatic].
            var ownedField = typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField("_farSurfaceScratch",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var nativeField = typeof(VoxelPlay.Terrain3DGenerator).GetField("farChunkSampleScratch",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            RequireThreadStatic(ownedField, typeof(VoxelPlay4WaterAwareTerrain3DGenerator), "_farSurfaceScratch");
            RequireThreadStatic(nativeField, typeof(VoxelPlay.Terrain3DGenerator), "farChunkSampleScratch");
            // Captures the caller thread's current references so the finally block can put them
            // back.
            object callerOwned = ownedField.GetValue(null), callerNative = nativeField.GetValue(null);
            float[] oldCallerOwned = callerOwned as float[], oldCallerNative = callerNative as float[];
            // Clones the caller's arrays so their contents, not just the references, can be
            // restored if they were overwritten during the run.
            float[] snapOwned = oldCallerOwned == null ? null : (float[])oldCallerOwned.Clone();
            float[] snapNative = oldCallerNative == null ? null : (float[])oldCallerNative.Clone();
            try
            {
                // Establish baseline on fresh scratch.
                ownedField.SetValue(null, null);
                nativeField.SetValue(null, null);
                // Each baseline sample runs with both fields cleared, so the reference values come
                // from buffers the terrain creates itself.
                var baseline = CaptureFreshBaselineRows(terrain, samples, reverse, ownedField, nativeField);
                RequireFinite(baseline, "fresh-scratch baseline");

                int n = steps.Length;
                // Poison avoids false positives from identical allocation zero-fill.
                float[] m = MakePoison(n, float.NaN);
                float[] v = MakePoison(n, float.NaN);
                ownedField.SetValue(null, m); nativeField.SetValue(null, v);
                // Same samples as the baseline but with the poison buffers installed. Every row is
                // compared bit-for-bit against the baseline row with the same sample index.
                var callerRows = CaptureRows(terrain, samples, reverse, baseline);
                var callerOwnedAfter = ownedField.GetValue(null);
                var callerNativeAfter = nativeField.GetValue(null);
                // True when sampling left the field pointing at the supplied array of length n
                // instead of swapping it out.
                bool callerOwnedRetained = ReferenceEquals(callerOwnedAfter, m);
                bool callerNativeRetained = ReferenceEquals(callerNativeAfter, v);
                bool outputsMatchCaller = RowsMatch(callerRows);

                // One slot short of n. When n is 1 this is an empty array; Math.Max keeps the
                // length non-negative.
                var undersized = new float[Math.Max(0, n - 1)];
                ownedField.SetValue(null, undersized);
                float initAltitude, initMoisture;
                // Only sample 0 is evaluated with the undersized buffer.
                terrain.GetFarChunkSample(samples[0].x, samples[0].z, out initAltitude, out initMoisture);
                var afterInit = ownedField.GetValue(null) as float[];
                // With n = 1 the empty array cannot satisfy Length >= 1, so a length check alone
                // proves replacement. With n = 5 the undersized array has length 4, and the check
                // passes only if the field now holds a different array of length 5 or more.
                bool undersizedGrewOrReplaced = n == 1 ? (undersized.Length == 0 && afterInit != null && afterInit.Length >= n)
                                                       : (afterInit != null && afterInit.Length >= n && !ReferenceEquals(afterInit, undersized));
                // Looked up by sample index because baseline rows are stored in reverse order when
                // reverse is set.
                var initBaseline = FindBaseline(baseline, 0);
                bool initMatches = Bits(initAltitude) == initBaseline.altitudeBits &&
                                   Bits(initMoisture) == initBaseline.moistureBits;

                // Reinstates the caller-thread buffers from the poison pass. tlsUnchanged later
                // checks that the worker runs neither replaced nor modified them.
                ownedField.SetValue(null, callerOwnedAfter);
                nativeField.SetValue(null, callerNativeAfter);
                float[] tlsSnapOwned = Clone(callerOwnedAfter as float[]);
                float[] tlsSnapNative = Clone(callerNativeAfter as float[]);
                int callerThread = Thread.CurrentThread.ManagedThreadId;

                // Worker A samples in the same order as the caller and worker B in the opposite
                // order. RunWorker joins each thread before returning, so the workers never
                // overlap.
                var workerA = RunWorker(0, terrain, samples, baseline, reverse, ownedField, nativeField, n);
                var workerB = RunWorker(1, terrain, samples, baseline, !reverse, ownedField, nativeField, n);

                // Compares references and exact bit contents against the snapshots taken before
                // the workers ran.
                bool tlsUnchanged = ownedField.GetValue(null) == callerOwnedAfter && nativeField.GetValue(null) == callerNativeAfter &&
                                    FloatArrayMatches(callerOwnedAfter as float[], tlsSnapOwned) &&
                                    FloatArrayMatches(callerNativeAfter as float[], tlsSnapNative);
                // ownedDistinct looks only at worker A's owned buffer against the caller's.
                // nativeDistinct compares worker B's native buffer with the caller's and with
                // worker A's.
                bool ownedDistinct = workerA.ownedScratch != null && !ReferenceEquals(workerA.ownedScratch, callerOwnedAfter);
                bool nativeDistinct = workerB.nativeScratch != null && !ReferenceEquals(workerB.nativeScratch, callerNativeAfter) &&
                                      !ReferenceEquals(workerA.nativeScratch, workerB.nativeScratch);
                bool retained = workerA.ownedRetained && workerA.nativeRetained && workerB.ownedRetained && workerB.nativeRetained;
                // Each triple must be non-null and pairwise different by reference across the
                // caller and both workers.
                bool distinct = AllDistinct(callerOwnedAfter, workerA.ownedScratch, workerB.ownedScratch) &&
                                AllDistinct(callerNativeAfter, workerA.nativeScratch, workerB.nativeScratch);
                bool threadsDistinct = workerA.threadId != callerThread && workerB.threadId != callerThread && workerA.threadId != workerB.threadId;
                bool finiteOk = RowsFinite(baseline) && RowsFinite(callerRows) && RowsFinite(workerA.rows) && RowsFinite(workerB.rows);
                // Covers the caller pass, the undersized single sample and both worker passes. The
                // baseline rows always carry matchesBaseline = true.
                bool matchOk = outputsMatchCaller && initMatches && RowsMatch(workerA.rows) && RowsMatch(workerB.rows);
                var report = new Report {
                    complete = false, reverse = reverse, workersSequential = true, callerThreadId = callerThread,
                    workerAThreadId = workerA.threadId, workerBThreadId = workerB.threadId, stepsLength = n,
                    baselineRows = baseline, callerRows = callerRows, workerARows = workerA.rows, workerBRows = workerB.rows,
                    callerOwnedScratchRetained = callerOwnedRetained, callerNativeScratchRetained = callerNativeRetained,
                    callerUndersizedOwnedScratchGrew = undersizedGrewOrReplaced,
                    workerAOwnedScratchDistinct = ownedDistinct && workerA.ownedRetained,
                    workerBNativeScratchDistinct = nativeDistinct && workerB.nativeRetained,
                    workerScratchRetained = retained, workerScratchDistinct = distinct, workerThreadsDistinct = threadsDistinct,
                    callerTlsUnchanged = tlsUnchanged, allOutputsFinite = finiteOk, allOutputsMatch = matchOk,
                };
                // Concatenated bit strings from all four row sets, so two reports can be compared
                // by one string.
                report.signature = BuildSignature(report);
                // Worker exceptions are reported before the contract checks, and worker A's error
                // takes precedence as the inner exception.
                if (workerA.error != null || workerB.error != null)
                    throw new InvalidOperationException("Owned far-scratch worker failed. Diagnostic evidence: " +
                        UnityEngine.JsonUtility.ToJson(report, true), workerA.error ?? workerB.error);
                // Any single failed check aborts the run, with the full report embedded in the
                // message.
                if (!callerOwnedRetained || !callerNativeRetained || !undersizedGrewOrReplaced || !ownedDistinct ||
                    !nativeDistinct || !retained || !distinct || !threadsDistinct || !tlsUnchanged || !finiteOk || !matchOk)
                    throw new InvalidOperationException("Owned far-scratch diagnostic did not satisfy its bounded contract. Evidence: " +
                        UnityEngine.JsonUtility.ToJson(report, true));
                return report;
            }
            finally
            {
                // References are restored first. Then the contents of the caller's own arrays are
                // copied back from the snapshots taken before the run.
                ownedField.SetValue(null, callerOwned);
                nativeField.SetValue(null, callerNative);
                RestoreValues(oldCallerOwned, snapOwned);
                RestoreValues(oldCallerNative, snapNative);
            }
        }

        /// <summary>
        /// Runs one sampling pass on a new background thread and waits for it. The thread installs
        /// its own NaN buffers, restores what it found in finally, and leaves any exception in
        /// result.error instead of letting it escape the thread.
        /// </summary>
        private static WorkerResult RunWorker(int index, VoxelPlay4WaterAwareTerrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples, SampleRow[] baseline, bool reverse,
            FieldInfo ownedField, FieldInfo nativeField, int count)
        {
            var result = new WorkerResult();
            // The lock around finished publishes the worker's completion, and the check after the
            // join reads it under the same lock.
            var gate = new object();
            bool finished = false;
            var worker = new Thread(() => {
                // The values the new thread sees for its own thread-static slots; they are put
                // back when the pass ends.
                object originalOwned = ownedField.GetValue(null), originalNative = nativeField.GetValue(null);
                try
                {
                    result.threadId = Thread.CurrentThread.ManagedThreadId;
                    float[] o = MakePoison(count, float.NaN); float[] ns = MakePoison(count, float.NaN);
                    result.ownedScratch = o; result.nativeScratch = ns;
                    ownedField.SetValue(null, o); nativeField.SetValue(null, ns);
                    result.rows = CaptureRows(terrain, samples, reverse, baseline);
                    // Recorded before the finally block resets the fields, so retention reflects
                    // the state right after sampling.
                    result.ownedRetained = ReferenceEquals(ownedField.GetValue(null), o);
                    result.nativeRetained = ReferenceEquals(nativeField.GetValue(null), ns);
                }
                catch (Exception ex)
                {
                    result.error = ex;
                }
                finally
                {
                    ownedField.SetValue(null, originalOwned); nativeField.SetValue(null, originalNative);
                    lock (gate) { finished = true; }
                }
            }) { IsBackground = true, Name = "IxdeZaOwnedFarScratchProbe-" + index.ToString() };
            worker.Start();
            // Join returns false on timeout; the worker is a background thread and does not block
            // process exit.
            if (!worker.Join(JoinTimeoutMilliseconds))
                throw new TimeoutException("Owned far-scratch worker exceeded the five-second join bound; the background worker may finish before process exit.");
            lock (gate) { if (!finished) throw new InvalidOperationException("Worker join completed without its result being published."); }
            return result;
        }

        /// <summary>
        /// Row i holds sample samples.Length-1-i when reversed; for example, with three samples and
        /// reverse set, rows[0] is sample 2. A null baseline marks every row as matching.
        /// </summary>
        private static SampleRow[] CaptureRows(VoxelPlay4WaterAwareTerrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples, bool reverse, SampleRow[] baseline)
        {
            var rows = new SampleRow[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                int index = reverse ? samples.Length - 1 - i : i;
                var point = samples[index]; float a, m;
                terrain.GetFarChunkSample(point.x, point.z, out a, out m);
                rows[i] = new SampleRow { sampleIndex = index, x = point.x, y = point.y, z = point.z,
                    altitudeBits = Bits(a), moistureBits = Bits(m),
                    matchesBaseline = baseline == null || (Bits(a) == FindBaseline(baseline, index).altitudeBits && Bits(m) == FindBaseline(baseline, index).moistureBits) };
            }
            return rows;
        }

        /// <summary>
        /// Clears both fields before every sample, so no sample reuses scratch left by the previous
        /// one.
        /// </summary>
        private static SampleRow[] CaptureFreshBaselineRows(VoxelPlay4WaterAwareTerrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples, bool reverse, FieldInfo ownedField, FieldInfo nativeField)
        {
            var rows = new SampleRow[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                int index = reverse ? samples.Length - 1 - i : i;
                var point = samples[index]; float a, m;
                ownedField.SetValue(null, null); nativeField.SetValue(null, null);
                terrain.GetFarChunkSample(point.x, point.z, out a, out m);
                rows[i] = new SampleRow { sampleIndex = index, x = point.x, y = point.y, z = point.z,
                    altitudeBits = Bits(a), moistureBits = Bits(m), matchesBaseline = true };
            }
            return rows;
        }

        /// <summary>
        /// Linear search by original sample index. It throws rather than returning null when the
        /// index is absent.
        /// </summary>
        private static SampleRow FindBaseline(SampleRow[] rows, int sampleIndex)
        {
            var i = 0;
            for (; i < rows.Length; i += 1)
                if (rows[i].sampleIndex == sampleIndex) return rows[i];
            throw new InvalidOperationException("Missing baseline sample " + sampleIndex.ToString() + ".");
        }

        /// <summary>
        /// False for a null array, a null row or any row that differs from the baseline.
        /// </summary>
        private static bool RowsMatch(SampleRow[] rows)
        {
            if (rows == null) return false;
            for (int i = 0; i < rows.Length; i += 1)
                if (rows[i] == null || !rows[i].matchesBaseline) return false;
            return true;
        }

        private static bool RowsFinite(SampleRow[] rows)
        {
            if (rows == null) return false;
            for (int i = 0; i < rows.Length; i += 1)
                if (rows[i] == null || !IsFiniteBits(rows[i].altitudeBits) || !IsFiniteBits(rows[i].moistureBits)) return false;
            return true;
        }

        /// <summary>
        /// Parses the eight-digit hex bit string. An all-ones exponent means infinity or NaN:
        /// 7fc00000 masks to 7f800000 and is rejected, while 3f800000 (1.0) passes. Unparseable
        /// text counts as non-finite.
        /// </summary>
        private static bool IsFiniteBits(string bits)
        {
            uint v;
            if (!uint.TryParse(bits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            return (v & 0x7F800000U) != 0x7F800000U;
        }

        private static string BuildSignature(Report report)
        {
            var text = new StringBuilder();
            AppendSignatureRows(text, report.baselineRows); AppendSignatureRows(text, report.callerRows);
            AppendSignatureRows(text, report.workerARows); AppendSignatureRows(text, report.workerBRows);
            return text.ToString();
        }

        /// <summary>
        /// Writes '|' and then "index:altitude:moisture;" per row, so a null set still leaves its
        /// separator: "|0:3f800000:00000000;" for one row.
        /// </summary>
        private static void AppendSignatureRows(StringBuilder text, SampleRow[] rows)
        {
            text.Append('|');
            if (rows == null) return;
            for (int i = 0; i < rows.Length; i += 1)
                text.Append(rows[i].sampleIndex).Append(':').Append(rows[i].altitudeBits).Append(':').Append(rows[i].moistureBits).Append(';');
        }

        /// <summary>
        /// Requires all three references to be non-null as well as pairwise different.
        /// </summary>
        private static bool AllDistinct(object a, object b, object c)
        {
            return a != null && b != null && c != null && !ReferenceEquals(a, b) && !ReferenceEquals(a, c) && !ReferenceEquals(b, c);
        }
        private static float[] MakePoison(int count, float poison) { var v = new float[count]; for (int i = 0; i < count; i++) v[i] = poison; return v; }
        private static void RequireFinite(SampleRow[] rows, string label) { if (!RowsFinite(rows)) throw new InvalidOperationException("Non-finite " + label + " output."); }
        private static void RequireThreadStatic(FieldInfo field, Type declaringType, string name)
        {
            // IsDefined is called without inheritance, so the attribute must sit on the field
            // itself.
            if (field == null || field.FieldType != typeof(float[]) || !field.IsDefined(typeof(ThreadStaticAttribute), false))
                throw new MissingFieldException(declaringType.FullName, name);
        }
        /// <summary>
        /// Float heights widen to double here, so the same bound applies to them.
        /// </summary>
        private static bool IsBounded(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= MaximumCoordinateMagnitude; }
        /// <summary>
        /// Lowercase hex of the raw IEEE bits, for example 1.0f gives "3f800000". Comparing these
        /// strings tells -0 from 0 and keeps NaN payloads exact.
        /// </summary>
        private static string Bits(float value) { return ((uint)BitConverter.SingleToInt32Bits(value)).ToString("x8", CultureInfo.InvariantCulture); }
        private static bool FloatArrayMatches(float[] left, float[] right)
        {
            // Two nulls count as equal; a single null does not.
            if (left == null || right == null) return left == null && right == null;
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i += 1)
                if (BitConverter.SingleToInt32Bits(left[i]) != BitConverter.SingleToInt32Bits(right[i])) return false;
            return true;
        }
        private static float[] Clone(float[] values) { return values == null ? null : (float[])values.Clone(); }
        /// <summary>
        /// Copies only the overlapping length and does nothing when either array is null.
        /// </summary>
        private static void RestoreValues(float[] target, float[] values)
        {
            if (target == null || values == null) return;
            Array.Copy(values, target, Math.Min(target.Length, values.Length));
        }

        /// <summary>
        /// JsonUtility serializes these public fields; the nested SampleRow arrays become JSON
        /// arrays.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            public string signature;
            public bool reverse;
            public bool workersSequential;
            public bool callerOwnedScratchRetained;
            public bool callerNativeScratchRetained;
            public bool callerUndersizedOwnedScratchGrew;
            public bool workerAOwnedScratchDistinct;
            public bool workerBNativeScratchDistinct;
            public bool callerTlsUnchanged;
            public bool allOutputsFinite;
            public bool allOutputsMatch;
            public bool workerScratchRetained;
            public bool workerScratchDistinct;
            public bool workerThreadsDistinct;
            public int callerThreadId;
            public int workerAThreadId;
            public int workerBThreadId;
            public int stepsLength;
            public SampleRow[] baselineRows;
            public SampleRow[] callerRows;
            public SampleRow[] workerARows;
            public SampleRow[] workerBRows;
            /// <summary>
            /// Initialized inline, so every report carries schema version 1 and the Scope text.
            /// </summary>
            public int schemaVersion = 1;
            public string scope = Scope;
        }

        /// <summary>
        /// Bits are kept as hex strings so the JSON records exact float values, including NaN and
        /// negative zero.
        /// </summary>
        [Serializable]
        public sealed class SampleRow
        {
            public int sampleIndex;
            public double x;
            public double y;
            public double z;
            public string altitudeBits;
            public string moistureBits;
            public bool matchesBaseline;
        }

        /// <summary>
        /// Written by the worker thread and read by the caller only after the join and the
        /// finished-flag check.
        /// </summary>
        private sealed class WorkerResult
        {
            public int threadId;
            public object ownedScratch;
            public object nativeScratch;
            public SampleRow[] rows;
            public bool ownedRetained;
            public bool nativeRetained;
            public Exception error;
        }
    }
}
