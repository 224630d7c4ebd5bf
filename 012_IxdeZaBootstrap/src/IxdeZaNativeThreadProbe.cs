/*
 * Checks that a terrain generator's two thread-static scratch members really stay per-thread, and
 * returns the evidence as JSON. CaptureJson validates its inputs and finds the members by
 * reflection. It records baseline far samples on the calling thread, then runs two workers that
 * each inject their own scratch, meet at a shared gate, re-sample in opposite orders and call the
 * micro-cell snapshot twice on a detached fixture chunk. After both workers are joined, the
 * calling thread checks distinctness, retention, matching bits and that its own scratch was left
 * alone. It returns the JSON or throws with it embedded, and restores every field value it
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Diagnostic probe for the two thread-static native scratch members of the terrain generator.
    /// Emits only a bounded JSON summary.
    /// </summary>
    public static class IxdeZaNativeThreadProbe
    {
        /// <summary>
        /// Inclusive bounds on the sample array length, checked before any field is touched.
        /// </summary>
        private const int MinimumSamples = 1;
        private const int MaximumSamples = 32;
        /// <summary>
        /// Largest absolute coordinate accepted by IsBounded, applied to x, y and z of every
        /// sample.
        /// </summary>
        private const double MaximumCoordinateMagnitude = 1000000.0;
        /// <summary>
        /// One timeout reused for the calling thread's ready wait, for each of the two joins and
        /// for each worker's wait on the start gate.
        /// </summary>
        private const int SynchronizationTimeoutMilliseconds = 5000;
        /// <summary>
        /// Copied into every Snapshot so the JSON itself states the limits of what a passing run
        /// shows.
        /// </summary>
        private const string Scope = "diagnostic-native-far-sampling-and-micro-cell-snapshot-thread-local-only; initialized frozen terrain; no concurrent PaintChunk/GetColumnInfo, full meshing, publication, or general Unity API thread-safety claim";

        /// <summary>
        /// Shape of the JSON written by JsonUtility; it serializes these public fields, and nested
        /// FarRow arrays only because FarRow is also marked Serializable.
        /// </summary>
        [Serializable]
        private sealed class Snapshot
        {
            public int schemaVersion = 1;
            public string scope = Scope;
            public bool complete;
            public bool workersSynchronized;
            public bool farScratchDistinct;
            public bool farScratchRetained;
            public bool farSamplesMatch;
            public bool microScratchDistinct;
            public bool microScratchRetained;
            public bool microKeysMatch;
            public bool mainThreadScratchUnchanged;
            public bool workerThreadsDistinct;
            public int mainThreadId;
            public int workerAThreadId;
            public int workerBThreadId;
            public int stepsLength;
            public int[] expectedMicroKeysA;
            public int[] expectedMicroKeysB;
            public int[] actualMicroKeysA;
            public int[] actualMicroKeysB;
            public FarRow[] workerARows;
            public FarRow[] workerBRows;
        }

        /// <summary>
        /// One far sample. Values are hex strings of the raw float bits, so comparing them is
        /// exact. On baseline rows only the baseline fields are filled, and matches stays false.
        /// </summary>
        [Serializable]
        private sealed class FarRow
        {
            public int sampleIndex;
            public double x;
            public double y;
            public double z;
            public string baselineAltitudeBits;
            public string baselineMoistureBits;
            public string altitudeBits;
            public string moistureBits;
            public bool matches;
        }

        /// <summary>
        /// Filled by exactly one worker and read by the calling thread only after both joins
        /// succeed. error holds the first failure, and a failure leaves later fields at their
        /// defaults.
        /// </summary>
        private sealed class WorkerResult
        {
            public int threadId;
            public float[] farScratch;
            public System.Collections.Generic.HashSet<int> microScratch;
            public System.Collections.Generic.HashSet<int> microSnapshotFirst;
            public System.Collections.Generic.HashSet<int> microSnapshotSecond;
            public int[] microKeys;
            public bool farScratchRetained;
            public bool microScratchRetained;
            public FarRow[] rows;
            public Exception error;
        }

        /// <summary>
        /// Must run on a thread that may create and destroy GameObjects, because it builds and
        /// removes the fixtures itself. The reverse flag sets worker A's sample order, and worker B
        /// always uses the opposite order.
        /// </summary>
        public static string CaptureJson(
            Terrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples,
            bool reverse)
        {
            if (terrain == null) throw new ArgumentNullException("terrain");
            if (!terrain.isInitialized) throw new InvalidOperationException("Terrain3DGenerator must already be initialized.");
            // The Length checks are skipped when samples is null, so a null array throws here
            // rather than as a null dereference.
            if (samples == null || samples.Length < MinimumSamples || samples.Length > MaximumSamples)
                throw new ArgumentOutOfRangeException("samples", "Provide between 1 and 32 sample points.");
            for (int i = 0; i < samples.Length; i++)
            {
                IxdeZaNativeGenerationBaselineProbe.Point sample = samples[i];
                // A null entry is rejected here, so later loops can read sample fields without
                // null checks.
                if (sample == null || !IsBounded(sample.x) || !IsBounded(sample.y) || !IsBounded(sample.z))
                    throw new ArgumentException("Every sample coordinate must be finite and within +/- 1,000,000.", "samples");
            }

            Terrain3DStepData[] steps = terrain.Steps;
            if (steps == null || steps.Length < 1 || steps.Length > 4096)
                throw new ArgumentException("Terrain steps must contain between 1 and 4096 entries.", "terrain");
            // The (double) cast makes the subtraction run in double; for example, minHeight -100
            // and maxHeight 200 give a span of 300, which passes.
            double heightSpan = (double)terrain.maxHeight - terrain.minHeight;
            if (!IsBounded(terrain.maxHeight) || !IsBounded(terrain.minHeight) || terrain.minHeight > terrain.maxHeight || heightSpan > 65536.0)
                throw new ArgumentException("Terrain height bounds must be finite, bounded, ordered, and span at most 65536.", "terrain");

            Type terrainType = typeof(Terrain3DGenerator);
            const BindingFlags staticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            // The member must exist and carry ThreadStaticAttribute. Otherwise setting it on one
            // thread would be seen by the others and the whole probe would prove nothing.
            FieldInfo farScratchField = terrainType.GetField("farChunkSampleScratch", staticFlags);
            if (farScratchField == null || !farScratchField.IsDefined(typeof(ThreadStaticAttribute), false))
                throw new MissingFieldException(terrainType.FullName, "farChunkSampleScratch");
            FieldInfo microScratchField = terrainType.GetField("microVoxelCellsScratch", staticFlags);
            if (microScratchField == null || !microScratchField.IsDefined(typeof(ThreadStaticAttribute), false))
                throw new MissingFieldException(terrainType.FullName, "microVoxelCellsScratch");
            // Looked up now so a missing method fails before any scratch field is modified.
            MethodInfo snapshotMethod = terrainType.GetMethod("SnapshotMicroVoxelCells", staticFlags);
            if (snapshotMethod == null)
                throw new MissingMethodException(terrainType.FullName, "SnapshotMicroVoxelCells");

            int sampleCount = samples.Length;
            FarRow[] baselineRows = new FarRow[sampleCount];
            // Both the reference and a clone of its contents are kept. Later, mainUnchanged can
            // then detect either a replaced buffer or values written into the same buffer.
            object previousFarScratch = farScratchField.GetValue(null);
            float[] previousFarScratchArray = previousFarScratch as float[];
            float[] previousFarScratchSnapshot = previousFarScratchArray == null ? null : (float[])previousFarScratchArray.Clone();
            try
            {
                // The field is cleared so the first baseline call does not reuse a buffer left
                // from earlier.
                farScratchField.SetValue(null, null);
                for (int i = 0; i < sampleCount; i++)
                {
                    IxdeZaNativeGenerationBaselineProbe.Point sample = samples[i];
                    // Cleared again before each sample, so every baseline call starts from a null
                    // field and not from the buffer the previous call may have left.
                    farScratchField.SetValue(null, null);
                    float altitude;
                    float moisture;
                    terrain.GetFarChunkSample(sample.x, sample.z, out altitude, out moisture);
                    baselineRows[i] = new FarRow
                    {
                        sampleIndex = i,
                        x = sample.x,
                        y = sample.y,
                        z = sample.z,
                        baselineAltitudeBits = Bits(altitude),
                        baselineMoistureBits = Bits(moisture)
                    };
                }
            }
            finally
            {
                // Restored even when sampling throws, so the calling thread's scratch ends as it
                // began.
                farScratchField.SetValue(null, previousFarScratch);
            }

            // These fixture keys are repeated literally in CreateWorker, and the two copies must
            // stay identical.
            int[] expectedKeysA = new int[] { 3, 19, 71 };
            int[] expectedKeysB = new int[] { 7, 31, 127, 255 };
            GameObject gameObjectA = null;
            GameObject gameObjectB = null;
            Thread workerA = null;
            Thread workerB = null;
            // Becomes true only when both joins finish within the timeout; the finally block uses
            // it to decide whether disposing the sync objects is allowed.
            bool retainedSynchronization = false;
            ManualResetEventSlim startGate = new ManualResetEventSlim(false);
            // Counts down once per worker, so Wait returns true only after both workers have
            // injected their scratch.
            CountdownEvent ready = new CountdownEvent(2);
            WorkerResult resultA = new WorkerResult();
            WorkerResult resultB = new WorkerResult();
            // Negative sentinel keys that no fixture uses. If a worker wrote into the calling
            // thread's set, the contents check at mainUnchanged would expose it.
            HashSet<int> previousMicroScratch = microScratchField.GetValue(null) as HashSet<int>;
            HashSet<int> mainInjectedMicroScratch = new HashSet<int>();
            mainInjectedMicroScratch.Add(-101);
            mainInjectedMicroScratch.Add(-303);

            try
            {
                VoxelChunk chunkA = CreateDetachedChunk(out gameObjectA, expectedKeysA);
                VoxelChunk chunkB = CreateDetachedChunk(out gameObjectB, expectedKeysB);
                VoxelChunk[] chunks = new VoxelChunk[] { chunkA, chunkB };
                // Injected before the workers start, so each worker's own injection has to stay
                // separate from this value.
                microScratchField.SetValue(null, mainInjectedMicroScratch);
                workerA = CreateWorker(0, terrain, samples, baselineRows, reverse, steps.Length, chunks, farScratchField, microScratchField, snapshotMethod, startGate, ready, resultA);
                workerB = CreateWorker(1, terrain, samples, baselineRows, !reverse, steps.Length, chunks, farScratchField, microScratchField, snapshotMethod, startGate, ready, resultB);
                workerA.Start();
                workerB.Start();
                // A false result is only recorded here. The gate is still opened on the next line
                // so no worker stays blocked, and the timeout is reported after the joins.
                bool synchronized = ready.Wait(SynchronizationTimeoutMilliseconds);
                startGate.Set();
                // Joins come before the synchronization check, so a late worker is reported as a
                // join timeout and never touches freed fixtures.
                bool joinedA = workerA.Join(SynchronizationTimeoutMilliseconds);
                bool joinedB = workerB.Join(SynchronizationTimeoutMilliseconds);
                retainedSynchronization = joinedA && joinedB;
                if (!retainedSynchronization)
                    throw new TimeoutException("Native thread probe workers did not finish within the bounded join window; fixture cleanup was skipped.");
                if (!synchronized)
                    throw new TimeoutException("Both native thread probe workers did not reach the synchronization gate within five seconds.");
                if (resultA.error != null || resultB.error != null)
                    throw new InvalidOperationException("A native thread probe worker failed.", resultA.error != null ? resultA.error : resultB.error);

                bool farDistinct = resultA.farScratch != null && resultB.farScratch != null && !ReferenceEquals(resultA.farScratch, resultB.farScratch);
                bool farRetained = resultA.farScratchRetained && resultB.farScratchRetained;
                bool microDistinct = resultA.microScratch != null && resultB.microScratch != null && !ReferenceEquals(resultA.microScratch, resultB.microScratch);
                // Retention also needs both snapshot results to be the very set injected on that
                // worker. This shows the snapshot method returns the thread's scratch set itself,
                // not a copy.
                bool microRetained = resultA.microScratchRetained && resultB.microScratchRetained
                    && ReferenceEquals(resultA.microScratch, resultA.microSnapshotFirst) && ReferenceEquals(resultA.microScratch, resultA.microSnapshotSecond)
                    && ReferenceEquals(resultB.microScratch, resultB.microSnapshotFirst) && ReferenceEquals(resultB.microScratch, resultB.microSnapshotSecond);
                // KeysMatch sorts the actual arrays in place, so the key arrays in the JSON below
                // appear in ascending order.
                bool microKeys = KeysMatch(resultA.microKeys, expectedKeysA) && KeysMatch(resultB.microKeys, expectedKeysB);
                bool farRows = RowsMatch(resultA.rows, baselineRows) && RowsMatch(resultB.rows, baselineRows);
                // Checks that the calling thread still holds its injected micro set with both
                // sentinels, and its original far buffer with bit-identical contents.
                bool mainUnchanged = ReferenceEquals(microScratchField.GetValue(null), mainInjectedMicroScratch)
                    && mainInjectedMicroScratch.Contains(-101) && mainInjectedMicroScratch.Contains(-303)
                    && ReferenceEquals(farScratchField.GetValue(null), previousFarScratch)
                    && FloatArraysMatch(previousFarScratchArray, previousFarScratchSnapshot);
                int mainThreadId = Thread.CurrentThread.ManagedThreadId;
                bool distinctWorkers = resultA.threadId != resultB.threadId && resultA.threadId != mainThreadId && resultB.threadId != mainThreadId;
                // The second argument turns on pretty-printing. complete is written as false on
                // every path, including the one that returns.
                string json = JsonUtility.ToJson(new Snapshot
                {
                    complete = false,
                    workersSynchronized = synchronized,
                    mainThreadId = mainThreadId,
                    workerAThreadId = resultA.threadId,
                    workerBThreadId = resultB.threadId,
                    workerThreadsDistinct = distinctWorkers,
                    stepsLength = steps.Length,
                    expectedMicroKeysA = expectedKeysA,
                    expectedMicroKeysB = expectedKeysB,
                    actualMicroKeysA = resultA.microKeys,
                    actualMicroKeysB = resultB.microKeys,
                    workerARows = resultA.rows,
                    workerBRows = resultB.rows,
                    farScratchDistinct = farDistinct,
                    farScratchRetained = farRetained,
                    farSamplesMatch = farRows,
                    microScratchDistinct = microDistinct,
                    microScratchRetained = microRetained,
                    microKeysMatch = microKeys,
                    mainThreadScratchUnchanged = mainUnchanged
                }, true);
                // Any failed check still returns the full evidence, but inside the exception
                // message instead of as the result.
                if (!synchronized || !distinctWorkers || !mainUnchanged || !farDistinct || !farRetained || !farRows || !microDistinct || !microRetained || !microKeys)
                    throw new InvalidOperationException("Native cross-thread scratch probe did not satisfy its bounded contract. Diagnostic evidence: " + json);
                return json;
            }
            finally
            {
                // Opening the gate again releases any worker still waiting when an earlier step
                // threw before the first Set.
                startGate.Set();
                // Fixtures are destroyed only when no worker is alive, so a hung worker never
                // reads a destroyed chunk; otherwise the GameObjects are left in place.
                bool workersStopped = (workerA == null || !workerA.IsAlive) && (workerB == null || !workerB.IsAlive);
                if (workersStopped)
                {
                    if (gameObjectA != null) UnityEngine.Object.Destroy(gameObjectA);
                    if (gameObjectB != null) UnityEngine.Object.Destroy(gameObjectB);
                }
                // These restores touch only the calling thread's copies; each worker restores its
                // own copies in its own finally.
                microScratchField.SetValue(null, previousMicroScratch);
                farScratchField.SetValue(null, previousFarScratch);
                // If a worker may still be waiting on the gate or countdown, both are left
                // undisposed rather than freed under it.
                if (retainedSynchronization || workersStopped)
                {
                    startGate.Dispose();
                    ready.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the worker without starting it. All results travel through result, because an
        /// exception inside the delegate is caught and never reaches the caller.
        /// </summary>
        private static Thread CreateWorker(
            int workerIndex,
            Terrain3DGenerator terrain,
            IxdeZaNativeGenerationBaselineProbe.Point[] samples,
            FarRow[] baselineRows,
            bool reverse,
            int stepsLength,
            VoxelChunk[] chunks,
            FieldInfo farScratchField,
            FieldInfo microScratchField,
            MethodInfo snapshotMethod,
            ManualResetEventSlim startGate,
            CountdownEvent ready,
            WorkerResult result)
        {
            return new Thread(delegate ()
            {
                // These are this worker's own values of the thread-static members, put back in
                // finally.
                object outerFarScratch = farScratchField.GetValue(null);
                object outerMicroScratch = microScratchField.GetValue(null);
                try
                {
                    result.threadId = Thread.CurrentThread.ManagedThreadId;
                    // Math.Max keeps the buffer at least one element long. The values are
                    // distinctive: index 0 holds -4321.5 and index 2 holds -4321.5 - 26.5 = -4348.
                    float[] localFarScratch = new float[Math.Max(1, stepsLength)];
                    for (int j = 0; j < localFarScratch.Length; j++)
                        localFarScratch[j] = -4321.5f - j * 13.25f;
                    farScratchField.SetValue(null, localFarScratch);

                    HashSet<int> localMicroScratch = new HashSet<int>();
                    localMicroScratch.Add(-17);
                    localMicroScratch.Add(-29);
                    localMicroScratch.Add(-43);
                    microScratchField.SetValue(null, localMicroScratch);
                    result.farScratch = localFarScratch;
                    result.microScratch = localMicroScratch;
                    // The worker signals only after both injections, then waits for the calling
                    // thread to release both workers together so their sampling overlaps.
                    ready.Signal();
                    if (!startGate.Wait(SynchronizationTimeoutMilliseconds))
                        throw new TimeoutException("Worker did not pass the native thread probe synchronization gate.");

                    result.rows = new FarRow[samples.Length];
                    for (int j = 0; j < samples.Length; j++)
                    {
                        // In reverse order with five samples, j = 0 reads sample 4 and j = 4 reads
                        // sample 0. Rows keep their sampleIndex, so RowsMatch can look up the
                        // right baseline.
                        int sampleIndex = reverse ? samples.Length - 1 - j : j;
                        IxdeZaNativeGenerationBaselineProbe.Point sample = samples[sampleIndex];
                        float altitude;
                        float moisture;
                        terrain.GetFarChunkSample(sample.x, sample.z, out altitude, out moisture);
                        FarRow baseline = baselineRows[sampleIndex];
                        result.rows[j] = new FarRow
                        {
                            sampleIndex = sampleIndex,
                            x = sample.x,
                            y = sample.y,
                            z = sample.z,
                            baselineAltitudeBits = baseline.baselineAltitudeBits,
                            baselineMoistureBits = baseline.baselineMoistureBits,
                            altitudeBits = Bits(altitude),
                            moistureBits = Bits(moisture),
                            matches = Bits(altitude) == baseline.baselineAltitudeBits && Bits(moisture) == baseline.baselineMoistureBits
                        };
                    }
                    // A reference comparison: the sampling calls must leave this exact buffer in
                    // the field.
                    if (farScratchField.GetValue(null) != localFarScratch)
                        throw new InvalidOperationException("Far-sample method replaced the worker's injected thread-local scratch buffer.");
                    result.farScratchRetained = true;

                    VoxelChunk chunk = chunks[workerIndex];
                    // This choice must match the keys given to CreateDetachedChunk for the same
                    // index at the call site.
                    int[] expectedKeys = workerIndex == 0 ? new int[] { 3, 19, 71 } : new int[] { 7, 31, 127, 255 };
                    // Reflection wraps any exception from the method in TargetInvocationException;
                    // the catch block below unwraps it.
                    HashSet<int> firstSnapshot = snapshotMethod.Invoke(null, new object[] { chunk }) as HashSet<int>;
                    if (firstSnapshot == null || !KeysMatch(ToArray(firstSnapshot), expectedKeys))
                        throw new InvalidOperationException("Micro-cell snapshot did not return the expected fixture keys.");
                    // A marker that can only disappear if the second snapshot call clears the set
                    // it returns.
                    firstSnapshot.Add(-999);
                    HashSet<int> secondSnapshot = snapshotMethod.Invoke(null, new object[] { chunk }) as HashSet<int>;
                    // The second call must return the same set, without the marker and with the
                    // fixture keys. This shows the set is cleared and reused, not newly allocated.
                    if (secondSnapshot == null || !ReferenceEquals(firstSnapshot, secondSnapshot) || secondSnapshot.Contains(-999) || !KeysMatch(ToArray(secondSnapshot), expectedKeys))
                        throw new InvalidOperationException("Micro-cell snapshot did not clear and reuse its worker-local set.");
                    result.microSnapshotFirst = firstSnapshot;
                    result.microSnapshotSecond = secondSnapshot;
                    result.microKeys = ToArray(secondSnapshot);
                    if (!ReferenceEquals(microScratchField.GetValue(null), localMicroScratch))
                        throw new InvalidOperationException("Micro-cell snapshot replaced the worker's thread-local scratch set.");
                    result.microScratchRetained = true;
                }
                catch (Exception error)
                {
                    // Unwraps reflection failures so the error passed to the calling thread shows
                    // the real cause.
                    result.error = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                }
                finally
                {
                    farScratchField.SetValue(null, outerFarScratch);
                    microScratchField.SetValue(null, outerMicroScratch);
                }
            })
            {
                // As a background thread, a worker still hung after the timeout does not keep the
                // process alive.
                IsBackground = true,
                Name = "IxdeZaNativeThreadProbe-" + workerIndex.ToString()
            };
        }

        /// <summary>
        /// Builds an inactive GameObject whose chunk has micro-voxel entries with null values,
        /// since only the keys are used here. A repeated key would make Dictionary.Add throw.
        /// </summary>
        private static VoxelChunk CreateDetachedChunk(out GameObject gameObject, int[] keys)
        {
            gameObject = new GameObject("IxdeZaNativeThreadProbeFixture");
            gameObject.SetActive(false);
            VoxelChunk chunk = gameObject.AddComponent<VoxelChunk>();
            chunk.usesMicroVoxels = true;
            chunk.microVoxels = new System.Collections.Generic.Dictionary<int, MicroVoxels>();
            for (int i = 0; i < keys.Length; i++) chunk.microVoxels.Add(keys[i], null);
            return chunk;
        }

        private static bool RowsMatch(FarRow[] rows, FarRow[] baseline)
        {
            // Rows are found through sampleIndex, so the result does not depend on row order;
            // baseline must not be null.
            if (rows == null || rows.Length != baseline.Length) return false;
            for (int i = 0; i < rows.Length; i++)
            {
                FarRow row = rows[i];
                if (row == null || row.sampleIndex < 0 || row.sampleIndex >= baseline.Length || !row.matches || row.baselineAltitudeBits != baseline[row.sampleIndex].baselineAltitudeBits || row.baselineMoistureBits != baseline[row.sampleIndex].baselineMoistureBits)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the two as sorted sets of values. actual is sorted in place, while expected is
        /// cloned first so the caller's expected array keeps its order.
        /// </summary>
        private static bool KeysMatch(int[] actual, int[] expected)
        {
            if (actual == null || actual.Length != expected.Length) return false;
            Array.Sort(actual);
            int[] expectedCopy = (int[])expected.Clone();
            Array.Sort(expectedCopy);
            for (int i = 0; i < actual.Length; i++) if (actual[i] != expectedCopy[i]) return false;
            return true;
        }

        /// <summary>
        /// The order depends on the set's internal order, which is why callers compare through
        /// KeysMatch and not element by element.
        /// </summary>
        private static int[] ToArray(System.Collections.Generic.HashSet<int> values)
        {
            int[] array = new int[values.Count];
            values.CopyTo(array);
            return array;
        }

        private static bool FloatArraysMatch(float[] left, float[] right)
        {
            // Two null arrays count as equal, which covers a calling thread that had no far buffer
            // before the run.
            if (left == null || right == null) return left == null && right == null;
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
            {
                // A bitwise comparison, so 0.0f and -0.0f differ, and two NaNs with the same bit
                // pattern count as equal.
                if (BitConverter.SingleToInt32Bits(left[i]) != BitConverter.SingleToInt32Bits(right[i])) return false;
            }
            return true;
        }

        private static bool IsBounded(double value)
        {
            // NaN and both infinities are rejected before the magnitude test; for example,
            // 1000000.0 passes and 1000000.5 fails.
            return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= MaximumCoordinateMagnitude;
        }

        private static string Bits(float value)
        {
            // Eight lowercase hex digits of the IEEE bits, independent of culture; for example,
            // 1.0f becomes "3f800000".
            return ((uint)BitConverter.SingleToInt32Bits(value)).ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
