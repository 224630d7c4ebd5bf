/*
 * Runs a time-boxed static-model publication by driving the native lighting and mesh pumps until
 * their queues drain, with guard checks around every native step.
 * RunFiniteStaticModelAttachedPublicationV1 captures a baseline and then steps the
 * RunPublicationCore iterator one item at a time. It relays each frame wait to the caller and
 * injects guard and after-native callbacks that re-validate the model state. RunPublicationCore
 * itself checks inputs, captures the chunk scope and initial mesh, fallback-array and water-seam
 * state, then loops through render, mesh-submit, mesh-generate and mesh-upload slices of at most 5
 * ms each. It finishes by confirming that the captured state is unchanged. Every path of the core
 * writes its outcome into the shared report and calls its completion callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public static partial class IxdeZaNativeLightingDrain
    {
        /// <summary>
        /// Coroutine that publishes one static model within 30000 ms of active time and calls
        /// completed exactly once, after the last step. Time spent suspended at a yield is not
        /// counted. On any failure the result is rejected with empty observations and zero artifact
        /// bytes. On success it carries the final target observations, their total UTF-8 wire size
        /// and a digest of the baseline callbacks.
        /// </summary>
        private static System.Collections.IEnumerator RunFiniteStaticModelAttachedPublicationV1(StaticModelReplayContext context, StaticModelGatherPlan plan, Action<StaticModelPublicationResult> completed)
        {
            // Stopped around every yield and restarted afterwards, so ElapsedMilliseconds measures
            // only the time this coroutine spends running, not frame waits.
            Stopwatch elapsed = Stopwatch.StartNew();
            // Running totals of the time spent in baseline capture, guard validation and progress
            // checks; they appear only in the timeout message to show where the budget went.
            long baselineMilliseconds = 0, guardMilliseconds = 0, progressMilliseconds = 0;
            StaticModelPublicationBaseline baseline = null;
            // Throws TimeoutException once 30000 ms of active time are used. Callers catch it and
            // turn it into a rejection. The message includes the time breakdown and, when a
            // baseline exists, its cost description.
            Action checkDeadline = delegate
            {
                if (elapsed.ElapsedMilliseconds >= 30000L)
                {
                    throw new TimeoutException("Static-model publication deadline exhausted; baseline=" + baselineMilliseconds + "ms, guards=" + guardMilliseconds + "ms, progress=" + progressMilliseconds + "ms, active=" + elapsed.ElapsedMilliseconds + "ms; costs=" + (baseline == null ? "unavailable" : baseline.DescribeCosts()) + ".");
                }
            };
            // The outcome starts as unsupported-input and stays so unless the core overwrites it,
            // so a run that never reaches the core still reports a definite outcome.
            PublicationReport report = new PublicationReport { profile = "FiniteStaticModelAttachedPublicationV1", outcome = "unsupported-input", scope = "Finite attached-policy static-model publication with immutable source, topology, frame-resume and native-slice attestations; exact CPU stream/color oracle." };
            // Kept empty until final validation succeeds; the rejection path resets it to empty
            // again.
            StaticModelTargetObservation[] observations = Array.Empty<StaticModelTargetObservation>();
            string failure = null;
            string hookDigest = string.Empty;
            long artifactBytes = 0L;
            try
            {
                // Baseline capture runs inside try/catch because C# does not allow a yield inside
                // a try block that has a catch. Exceptions are therefore turned into the failure
                // string and the yields happen outside the try.
                baseline = IxdeZaStaticModelPublicationGuard.CaptureBaseline(context, plan);
                baselineMilliseconds = elapsed.ElapsedMilliseconds;
                checkDeadline();
            }
            catch (Exception exception)
            {
                // A baseline failure skips all native work but still falls through to the final
                // receipt and completed call.
                failure = DescribeException(exception);
            }
            if (failure == null)
            {
                VoxelPlayEnvironment env = context.Environment;
                long started = env.stopWatch.ElapsedMilliseconds;
                // Runs before each step of the core and, through modelGuard, before each native
                // call inside it. It checks the deadline, requires that progress has not changed
                // since the baseline, runs full validation, and checks the deadline again so slow
                // validation cannot overrun the budget unnoticed.
                Action guard = delegate
                {
                    checkDeadline();
                    long mark = elapsed.ElapsedMilliseconds;
                    IxdeZaStaticModelPublicationGuard.RequireUnchangedProgress(baseline);
                    progressMilliseconds += elapsed.ElapsedMilliseconds - mark;
                    mark = elapsed.ElapsedMilliseconds;
                    IxdeZaStaticModelPublicationGuard.Validate(context, plan, baseline, false);
                    guardMilliseconds += elapsed.ElapsedMilliseconds - mark;
                    checkDeadline();
                };
                // Runs right after each native call. Unlike guard, it validates first and then
                // records the progress that native work is allowed to make, rather than requiring
                // it to be unchanged.
                Action afterNative = delegate
                {
                    long mark = elapsed.ElapsedMilliseconds;
                    IxdeZaStaticModelPublicationGuard.Validate(context, plan, baseline, false);
                    guardMilliseconds += elapsed.ElapsedMilliseconds - mark;
                    mark = elapsed.ElapsedMilliseconds;
                    IxdeZaStaticModelPublicationGuard.RecordNativeProgress(baseline);
                    progressMilliseconds += elapsed.ElapsedMilliseconds - mark;
                    checkDeadline();
                };
                // One frame is yielded before the core starts, and frameYields counts it. The
                // stopwatch is paused so the wait does not use the 30000 ms budget.
                report.frameYields++;
                elapsed.Stop();
                yield return null;
                elapsed.Start();
                // Core arguments: VoxelCountPerChunk as the iteration cap and 30000 ms as the
                // timeout. The completion callback is a no-op because the result is read back from
                // report. Frame yields are allowed and strict server mode is required. The
                // remaining-time function clamps at zero: with 29990 ms used it returns 10, and
                // with 30005 ms used it returns 0, so the core sees its deadline as already
                // reached.
                using (System.Collections.Generic.IEnumerator<object> run = RunPublicationCore(
                    env,
                    VoxelCountPerChunk,
                    30000,
                    _ => { },
                    true,
                    report,
                    started,
                    false,
                    false,
                    guard,
                    afterNative,
                    () => Math.Max(0L, 30000L - elapsed.ElapsedMilliseconds)).GetEnumerator())
                {
                    // Steps the core manually so that guard and MoveNext run inside try/catch
                    // while the yield stays outside it. An exception thrown inside the core ends
                    // the loop as a failure instead of escaping the coroutine.
                    while (failure == null)
                    {
                        bool advanced = false;
                        object wait = null;
                        try
                        {
                            guard();
                            advanced = run.MoveNext();
                            if (advanced)
                            {
                                wait = run.Current;
                            }
                        }
                        catch (Exception exception)
                        {
                            failure = DescribeException(exception);
                        }
                        // Stops when the core has finished (MoveNext returned false) or a guard or
                        // core step has thrown.
                        if (!advanced || failure != null)
                        {
                            break;
                        }
                        // Relays the core's wait value, where null means the next frame, to the
                        // outer coroutine, with the budget clock paused.
                        elapsed.Stop();
                        yield return wait;
                        elapsed.Start();
                    }
                }
                // The core ending without an exception does not mean success; it may have stopped
                // on a deadline, cap or rejected input, which only report.completed distinguishes.
                if (failure == null)
                {
                    try
                    {
                        if (!report.completed)
                        {
                            // Uses the core's failure text when present, otherwise its outcome
                            // label, as the rejection reason.
                            throw new InvalidOperationException(report.failure ?? report.outcome);
                        }
                        observations = IxdeZaStaticModelPublicationGuard.ValidateAndCaptureFinal(context, plan, baseline);
                        for (int index = 0; index < observations.Length; index++)
                        {
                            // Sums the UTF-8 size of each observation's wire form under checked
                            // arithmetic, so an overflow throws and becomes a rejection rather
                            // than wrapping to a small value.
                            artifactBytes = checked(artifactBytes + Encoding.UTF8.GetByteCount(IxdeZaStaticModelWireWriter.WriteTargetObservation(observations[index])));
                        }
                        if (artifactBytes > 33554432L)
                        {
                            throw new InvalidOperationException("Static-model final artifacts exceed their aggregate bound.");
                        }
                        // hookDigest is the SHA-256 of the baseline callbacks serialized with
                        // JsonUtility, written as 64 lowercase hex characters with the dashes of
                        // BitConverter removed.
                        using (SHA256 algorithm = SHA256.Create())
                        {
                            hookDigest = BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(JsonUtility.ToJson(baseline.Callbacks)))).Replace("-", string.Empty).ToLowerInvariant();
                        }
                        checkDeadline();
                    }
                    catch (Exception exception)
                    {
                        failure = DescribeException(exception);
                    }
                }
            }
            // A single failure string decides acceptance; any failure from baseline, stepping or
            // final validation overrides the core's own outcome with static-model-guard-rejected.
            bool accepted = failure == null;
            if (!accepted)
            {
                report.completed = false;
                report.outcome = "static-model-guard-rejected";
                report.failure = failure;
                observations = Array.Empty<StaticModelTargetObservation>();
                artifactBytes = 0L;
            }
            // The receipt digest comes from the plan's read set, or is 64 '0' characters when no
            // plan was given.
            string digest = plan != null ? plan.ReadSetDigest : new string('0', 64);
            report.elapsedMilliseconds = elapsed.ElapsedMilliseconds;
            // The same digest fills both digest positions of the receipt; the count and byte
            // fields are zero whenever the result was rejected.
            StaticModelPhaseReceipt receipt = new StaticModelPhaseReceipt("publication", accepted, digest, digest, observations.Length, artifactBytes, failure);
            completed(new StaticModelPublicationResult(accepted, failure, receipt, observations, report, hookDigest, 0));
        }

        /// <summary>
        /// Returns true when any non-null scoped chunk is queued, needs a mesh rebuild and has
        /// renderingFrame equal to frame, meaning it was already handled in that frame and the pump
        /// must wait for the next one. A null or empty scope gives false.
        /// </summary>
        internal static bool RequiresPublicationFrameAdvance(IEnumerable<VoxelChunk> scope, int frame)
        {
            return scope != null && System.Linq.Enumerable.Any(scope, chunk => chunk != null && chunk.inqueue && chunk.needsMeshRebuild && chunk.renderingFrame == frame);
        }

        /// <summary>
        /// Iterator that drains the native render and mesh queues for the current chunk scope. A
        /// yielded null asks the caller to wait one frame. Every exit, whether early rejection,
        /// deadline, cap, native failure or success, sets report fields and passes
        /// Serialize(report, started, env) to completed before ending. The optional model callbacks
        /// and remaining-time function let a caller add checks around each native call and tighten
        /// the deadline on every step.
        /// </summary>
        private static IEnumerable<object> RunPublicationCore(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed, bool allowFrameYield, PublicationReport report, long started, bool allowNonServerMode = false, bool finiteTerrainPublicationV1 = false, Action modelGuard = null, Action modelAfterNative = null, Func<long> modelRemainingMilliseconds = null, NativeWorkerWorldSession.PublicationPumpAdmission workerAdmission = null, NativeWorkerWorldSession.PublicationAdmissionReceipt originalWorkerReceipt = null)
        {
            // Returns the first failing input rule as text, or null when all pass.
            string config = ValidateInputs(env, maxIterations, timeoutMilliseconds, allowNonServerMode);
            // The finite-terrain profile allows a tighter timeout than ValidateInputs: a value of
            // 60000 passes the general check but fails here.
            if (finiteTerrainPublicationV1 && timeoutMilliseconds > 30000)
            {
                config = "FiniteTerrainPublicationV1 timeout must not exceed 30000 milliseconds.";
            }
            if (config != null)
            {
                report.failure = config;
                completed(Serialize(report, started, env));
                yield break;
            }
            // deadline uses env.stopWatch time, the same clock as started; it is recomputed later
            // whenever a remaining-time function is supplied.
            long deadline = started + timeoutMilliseconds;
            // Finite-terrain runs whose profile is not the attached one treat the water seam as
            // absent when capturing it and checking drain.
            bool absentWaterPolicy = finiteTerrainPublicationV1 && report.profile != "FiniteTerrainAttachedPublicationV1";
            report.strictServerInputsVerified = !allowNonServerMode;
            if (finiteTerrainPublicationV1)
            {
                report.missingNeighborAttestationBasis = "Pinned native 26-neighbor selection rule, captured resident topology, and full fallback contents plus in-process array reference identity; not per-job instrumentation.";
            }
            // Records the environment's lighting settings in the report for the output; nothing in
            // this method reads them back.
            report.globalIllumination = env.globalIllumination;
            report.lightSunAttenuation = env.world.lightSunAttenuation;
            report.lightSunAttenUnderground = env.world.lightSunAttenUnderground;
            report.noLightValue = env.noLightValue;
            List<ChunkIdentity> scope;
            string scopeFailure;
            // Fills report.boundary with one boundary row per scoped chunk in coordinate order;
            // any scope rule failure ends the run with that message.
            if (!TryCaptureScope(env, report.boundary, out scope, out scopeFailure))
            {
                report.failure = scopeFailure;
                completed(Serialize(report, started, env));
                yield break;
            }
            report.boundaryCaptured = true;
            // The three native entry points are found by reflection on the environment type; if
            // any is missing, nothing is pumped.
            System.Reflection.MethodInfo renderPump = FindNativePump(env.GetType());
            System.Reflection.MethodInfo generateMesh = FindGenerateChunkMeshData(env.GetType());
            System.Reflection.MethodInfo updateMesh = FindUpdateMeshAndNotify(env.GetType());
            if (renderPump == null || generateMesh == null || updateMesh == null)
            {
                report.outcome = "native-operation-failed";
                report.failure = "Required native publication method is unavailable.";
                completed(Serialize(report, started, env));
                yield break;
            }
            string failure;
            // Reads the queue state before any work. report.after starts as a copy, so the first
            // drain check in the loop sees the starting state.
            if (!TryReadState(env, scope, report, true, out report.before, out failure))
            {
                report.outcome = "native-operation-failed";
                report.failure = failure;
                completed(Serialize(report, started, env));
                yield break;
            }
            report.after = CopyState(report.before);
            // A reference-equality set of the scoped chunks, shared by the boundary, water-seam
            // and neighbor checks.
            HashSet<VoxelChunk> meshBoundaryScope = new HashSet<VoxelChunk>(System.Linq.Enumerable.Select(scope, c => c.chunk), new ChunkReferenceComparer());
            // The three captures short-circuit, so failure holds the message of the first one that
            // failed.
            if (!IxdeZaNativeMeshBoundary.TryCapture(env, meshBoundaryScope, out report.initialMeshBoundary, out failure) ||
                !IxdeZaNativeFallbackArrays.TryCapture(env, out report.initialFallbackArrays, out failure) ||
                !TryCapturePublicationWaterSeam(env, meshBoundaryScope, absentWaterPolicy, out report.initialWaterSeam, out failure))
            {
                report.outcome = "unsupported-input";
                report.failure = failure;
                completed(Serialize(report, started, env));
                yield break;
            }
            // The reference inventory is compared against the live environment after the drain to
            // prove that the fallback arrays are the same objects, not only equal in content.
            report.initialFallbackArrayReferences = CaptureFallbackArrayReferences(env);
            // Only the attached terrain profile records the native water callback;
            // RequireOwnedNativeWaterCallback is called for that profile alone.
            if (report.profile == "FiniteTerrainAttachedPublicationV1")
            {
                report.initialRenderCallback = IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(env);
            }
            if (report.initialFallbackArrayReferences == null)
            {
                report.outcome = "unsupported-input";
                report.failure = "Native fallback array reference inventory is unavailable.";
                completed(Serialize(report, started, env));
                yield break;
            }
            // The water seam and topology start from the initial capture; each
            // ReobserveAndValidateStep updates them after a native call.
            report.latestWaterSeam = report.initialWaterSeam;
            report.topologyUnchanged = true;
            string publicationConfigFailure;
            if (!ValidatePublicationConfig(env, report, allowNonServerMode, allowFrameYield, absentWaterPolicy, out publicationConfigFailure))
            {
                report.outcome = "unsupported-input";
                report.failure = publicationConfigFailure;
                completed(Serialize(report, started, env));
                yield break;
            }
            // Missing-neighbor selections are checked only for finite-terrain runs or when a model
            // guard is supplied, and the number checked is stored in the report.
            if (finiteTerrainPublicationV1 || modelGuard != null)
            {
                if (!TryValidateNativeMissingNeighborSelections(env, meshBoundaryScope, report.initialMeshBoundary, report.initialFallbackArrayReferences, out report.nativeMissingNeighborSelectionCount, out failure))
                {
                    report.outcome = "unsupported-input";
                    report.failure = failure;
                    completed(Serialize(report, started, env));
                    yield break;
                }
            }
            // Marked verified only on the paths where the check above ran and passed.
            report.nativeMissingNeighborSelectionVerified = finiteTerrainPublicationV1 || modelGuard != null;
            report.nativeMissingNeighborSelectionBasis = finiteTerrainPublicationV1 || modelGuard != null ? "Pinned VP4 GenerateChunkMeshDataOneJob source rule applied to every observed 26-neighbor boundary row; all three full fallback payload hashes and object references retained before/after each resume. Per-worker chunk9 arrays are not directly captured." : null;
            CapturePublicationTrace(report, "initial");

            // Each pass refreshes the deadline, exits when drained, and rejects leftover state
            // that has no render or mesh work. It then enforces the iteration cap and runs the
            // render, submit, generate and upload phases in that order. Each phase reads
            // latestMeshObservation as refreshed by the phase before it.
            while (true)
            {
                // With a remaining-time function the deadline follows the caller's budget: at
                // stopWatch 1000 ms with 250 ms remaining, the deadline becomes 1250.
                if (modelRemainingMilliseconds != null)
                {
                    deadline = env.stopWatch.ElapsedMilliseconds + modelRemainingMilliseconds();
                }
                bool expiredBeforeAdmission = env.stopWatch.ElapsedMilliseconds >= deadline;
                if (expiredBeforeAdmission)
                {
                    report.outcome = "deadline-exhausted";
                    completed(Serialize(report, started, env));
                    yield break;
                }
                // Drain is judged from the latest state, mesh observation and water seam; exiting
                // here leads to the final invariant checks.
                bool queuesDrained = PublicationQueuesDrained(report.after, report.latestMeshObservation, report.latestWaterSeam, absentWaterPolicy);
                if (queuesDrained)
                {
                    break;
                }
                // Work counts as pending when the render or mesh queue is non-empty or the latest
                // mesh observation shows updated chunks or active jobs.
                bool pendingMarker = report.after.renderQueue > 0 ||
                    (report.after.meshQueue > 0) ||
                    (report.latestMeshObservation != null && (report.latestMeshObservation.updatedChunks.Count > 0 || report.latestMeshObservation.activeJobs.Count > 0));
                if (!pendingMarker)
                {
                    report.outcome = "unsupported-input";
                    report.failure = "Residual publication state or pending water suppressions remain without actionable render/mesh work.";
                    completed(Serialize(report, started, env));
                    yield break;
                }
                // The cap is checked before incrementing, so at most maxIterations passes do work;
                // a frame-wait pass also uses one.
                if (report.iterations >= maxIterations)
                {
                    report.outcome = "iteration-cap-exhausted";
                    completed(Serialize(report, started, env));
                    yield break;
                }
                report.iterations++;
                if (report.after.renderQueue > 0)
                {
                    // A chunk already rendered in the current frame cannot be admitted again until
                    // the frame advances, so the pump is not called; the pass yields and then
                    // restarts the loop.
                    if (RequiresPublicationFrameAdvance(System.Linq.Enumerable.Select(scope, c => c.chunk), Time.frameCount))
                    {
                        CapturePublicationTrace(report, "wait-frame");
                        // Callers that cannot yield get a distinct outcome instead of looping
                        // without progress within one frame.
                        if (!allowFrameYield)
                        {
                            report.outcome = "frame-boundary-required";
                            report.failure = "Use RunPublicationAcrossFrames to preserve native once-per-frame mesh admission.";
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                        report.frameYields++;
                        yield return null;
                        // The guard runs again after the frame because the environment may have
                        // changed while the iterator was suspended.
                        modelGuard?.Invoke();
                        // Inputs are re-validated after the yield as well. Any post-yield failure
                        // is reported as unsupported-input, and an input failure takes precedence
                        // over a state failure in the message.
                        string postYieldConfiguration = ValidateInputs(env, maxIterations, timeoutMilliseconds, allowNonServerMode);
                        string postYieldStateFailure = null;
                        string postYieldOutcome;
                        if (postYieldConfiguration != null || !ReobserveAndValidateStep(env, scope, meshBoundaryScope, report, out postYieldStateFailure, out postYieldOutcome))
                        {
                            report.outcome = "unsupported-input";
                            report.failure = postYieldConfiguration ?? postYieldStateFailure;
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                        CapturePublicationTrace(report, "resumed-frame");
                        continue;
                    }

                    {
                        // The guard runs before the native call so that a changed model is
                        // rejected before more native work is done.
                        modelGuard?.Invoke();
                        if (modelRemainingMilliseconds != null)
                        {
                            deadline = env.stopWatch.ElapsedMilliseconds + modelRemainingMilliseconds();
                        }
                        long renderSliceStart = env.stopWatch.ElapsedMilliseconds;
                        if (renderSliceStart >= deadline)
                        {
                            report.outcome = "deadline-exhausted";
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                        // Each native slice gets at most 5 ms and never passes the overall
                        // deadline: starting at 1000 ms with the deadline at 1003 gives a slice
                        // deadline of 1003, and with the deadline at 2000 it gives 1005.
                        long renderSliceDeadline = renderSliceStart + Math.Min(5L, deadline - renderSliceStart);
                        try
                        {
                            // Without worker admission the pump is invoked directly with the slice
                            // deadline. With it, the attempt is prepared, checked before the
                            // native call, counted in NativeEntries under checked arithmetic and
                            // ended in finally. The exception is passed to EndAttempt and then
                            // rethrown to the outer catch.
                            if (workerAdmission == null)
                            {
                                renderPump.Invoke(env, new object[] { renderSliceDeadline });
                            }
                            else
                            {
                                NativeWorkerWorldSession.PublicationAdmissionWork work = workerAdmission.PrepareAttempt(renderSliceDeadline, false, false);
                                Exception attemptFailure = null;
                                try
                                {
                                    object[] arguments = work.Arguments;
                                    workerAdmission.InvokeBeforeNative(work, arguments, originalWorkerReceipt, false, false, true);
                                    workerAdmission.NativeEntries = checked(workerAdmission.NativeEntries + 1);
                                    // The lighting pump is run through the prepared work object
                                    // with its arguments, not invoked directly as the mesh methods
                                    // are.
                                    work.InvokeLighting(renderPump, env, arguments);
                                }
                                catch (Exception nativeException)
                                {
                                    attemptFailure = nativeException;
                                    throw;
                                }
                                finally
                                {
                                    workerAdmission.EndAttempt(work, attemptFailure);
                                }
                            }
                            // The call count and time are added only after the native call
                            // returns; a throwing call is reported as native-operation-failed
                            // instead.
                            report.renderPumpCalls++;
                            report.renderPumpMilliseconds += Math.Max(0L, env.stopWatch.ElapsedMilliseconds - renderSliceStart);
                        }
                        catch (Exception exception)
                        {
                            report.outcome = "native-operation-failed";
                            report.failure = DescribeException(exception);
                            completed(Serialize(report, started, env));
                            yield break;
                        }

                        modelAfterNative?.Invoke();
                        string stateFailure;
                        string outcome;
                        // After each native call the state is re-read and validated; on failure
                        // the step supplies both the outcome label and the message.
                        if (!ReobserveAndValidateStep(env, scope, meshBoundaryScope, report, out stateFailure, out outcome))
                        {
                            report.outcome = outcome;
                            report.failure = stateFailure;
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                        CapturePublicationTrace(report, "render-admission");
                        expiredBeforeAdmission = env.stopWatch.ElapsedMilliseconds >= deadline;
                        if (expiredBeforeAdmission)
                        {
                            report.outcome = "deadline-exhausted";
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                        // When lighting is not drained, a non-empty render queue sends the loop
                        // back for another render slice and skips the mesh phases; lighting work
                        // with no render queue entry is rejected.
                        if (!LightingQueuesDrained(report.after))
                        {
                            if (report.after.renderQueue > 0)
                            {
                                continue;
                            }
                            report.outcome = "unsupported-input";
                            report.failure = "Residual lighting work has no render-queue admission before meshing.";
                            completed(Serialize(report, started, env));
                            yield break;
                        }
                    }
                }

                // Mesh submit runs when updated chunks are waiting and no upload is outstanding,
                // that is, when the upload cursor has caught up with the ready cursor.
                if (report.latestMeshObservation != null && report.latestMeshObservation.updatedChunks.Count > 0 && report.latestMeshObservation.uploadCursor == report.latestMeshObservation.readyCursor)
                {
                    modelGuard?.Invoke();
                    if (modelRemainingMilliseconds != null)
                    {
                        deadline = env.stopWatch.ElapsedMilliseconds + modelRemainingMilliseconds();
                    }
                    long preSubmitMilliseconds = env.stopWatch.ElapsedMilliseconds;
                    if (preSubmitMilliseconds >= deadline)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    long submitSliceDeadline = preSubmitMilliseconds + Math.Min(5L, deadline - preSubmitMilliseconds);
                    try
                    {
                        if (workerAdmission == null)
                        {
                            // The direct call passes the slice deadline converted to float.
                            updateMesh.Invoke(env, new object[] { (float)submitSliceDeadline });
                        }
                        else
                        {
                            NativeWorkerWorldSession.PublicationAdmissionWork work = workerAdmission.PrepareAttempt(submitSliceDeadline, true, false);
                            Exception attemptFailure = null;
                            try
                            {
                                object[] arguments = work.Arguments;
                                workerAdmission.InvokeBeforeNative(work, arguments, originalWorkerReceipt, true, false, false);
                                workerAdmission.NativeEntries = checked(workerAdmission.NativeEntries + 1);
                                updateMesh.Invoke(env, arguments);
                            }
                            catch (Exception nativeException)
                            {
                                attemptFailure = nativeException;
                                throw;
                            }
                            finally
                            {
                                workerAdmission.EndAttempt(work, attemptFailure);
                            }
                        }
                        // This is the same native method as the upload phase but counted
                        // separately, because the two are chosen by different cursor conditions.
                        report.meshSubmitCalls++;
                        report.meshSubmitMilliseconds += Math.Max(0L, env.stopWatch.ElapsedMilliseconds - preSubmitMilliseconds);
                    }
                    catch (Exception exception)
                    {
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(exception);
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    modelAfterNative?.Invoke();
                    string stateFailure;
                    string outcome;
                    if (!ReobserveAndValidateStep(env, scope, meshBoundaryScope, report, out stateFailure, out outcome))
                    {
                        report.outcome = outcome;
                        report.failure = stateFailure;
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    CapturePublicationTrace(report, "mesh-submit");
                    expiredBeforeAdmission = env.stopWatch.ElapsedMilliseconds >= deadline;
                    if (expiredBeforeAdmission)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                }
                // Generation runs while the generation cursor has not reached the last cursor,
                // with the observation refreshed by the submit phase if that ran.
                if (report.latestMeshObservation != null && report.latestMeshObservation.generationCursor != report.latestMeshObservation.lastCursor)
                {
                    modelGuard?.Invoke();
                    if (modelRemainingMilliseconds != null)
                    {
                        deadline = env.stopWatch.ElapsedMilliseconds + modelRemainingMilliseconds();
                    }
                    long preGenerateMilliseconds = env.stopWatch.ElapsedMilliseconds;
                    if (preGenerateMilliseconds >= deadline)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    long generateSliceDeadline = preGenerateMilliseconds + Math.Min(5L, deadline - preGenerateMilliseconds);
                    try
                    {
                        if (workerAdmission == null)
                        {
                            generateMesh.Invoke(env, new object[] { generateSliceDeadline });
                        }
                        else
                        {
                            NativeWorkerWorldSession.PublicationAdmissionWork work = workerAdmission.PrepareAttempt(generateSliceDeadline, false, true);
                            Exception attemptFailure = null;
                            try
                            {
                                object[] arguments = work.Arguments;
                                workerAdmission.InvokeBeforeNative(work, arguments, originalWorkerReceipt, false, true, false);
                                workerAdmission.NativeEntries = checked(workerAdmission.NativeEntries + 1);
                                generateMesh.Invoke(env, arguments);
                            }
                            catch (Exception nativeException)
                            {
                                attemptFailure = nativeException;
                                throw;
                            }
                            finally
                            {
                                workerAdmission.EndAttempt(work, attemptFailure);
                            }
                        }
                        report.meshGenerateCalls++;
                        report.meshGenerateMilliseconds += Math.Max(0L, env.stopWatch.ElapsedMilliseconds - preGenerateMilliseconds);
                    }
                    catch (Exception exception)
                    {
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(exception);
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    modelAfterNative?.Invoke();
                    string stateFailure;
                    string outcome;
                    if (!ReobserveAndValidateStep(env, scope, meshBoundaryScope, report, out stateFailure, out outcome))
                    {
                        report.outcome = outcome;
                        report.failure = stateFailure;
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    CapturePublicationTrace(report, "mesh-generate");
                    expiredBeforeAdmission = env.stopWatch.ElapsedMilliseconds >= deadline;
                    if (expiredBeforeAdmission)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                }
                // Upload runs while the upload cursor lags the ready cursor, which can follow
                // directly from the generation slice in the same pass.
                if (report.latestMeshObservation != null &&
                    report.latestMeshObservation.uploadCursor != report.latestMeshObservation.readyCursor)
                {
                    modelGuard?.Invoke();
                    if (modelRemainingMilliseconds != null)
                    {
                        deadline = env.stopWatch.ElapsedMilliseconds + modelRemainingMilliseconds();
                    }
                    long preCompletionMilliseconds = env.stopWatch.ElapsedMilliseconds;
                    if (preCompletionMilliseconds >= deadline)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    long completeSliceDeadline = preCompletionMilliseconds + Math.Min(5L, deadline - preCompletionMilliseconds);
                    try
                    {
                        if (workerAdmission == null)
                        {
                            updateMesh.Invoke(env, new object[] { (float)completeSliceDeadline });
                        }
                        else
                        {
                            NativeWorkerWorldSession.PublicationAdmissionWork work = workerAdmission.PrepareAttempt(completeSliceDeadline, true, false);
                            Exception attemptFailure = null;
                            try
                            {
                                object[] arguments = work.Arguments;
                                workerAdmission.InvokeBeforeNative(work, arguments, originalWorkerReceipt, true, false, false);
                                workerAdmission.NativeEntries = checked(workerAdmission.NativeEntries + 1);
                                updateMesh.Invoke(env, arguments);
                            }
                            catch (Exception nativeException)
                            {
                                attemptFailure = nativeException;
                                throw;
                            }
                            finally
                            {
                                workerAdmission.EndAttempt(work, attemptFailure);
                            }
                        }
                        report.meshUploadCalls++;
                        report.meshUploadMilliseconds += Math.Max(0L, env.stopWatch.ElapsedMilliseconds - preCompletionMilliseconds);
                    }
                    catch (Exception exception)
                    {
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(exception);
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    modelAfterNative?.Invoke();
                    string stateFailure;
                    string outcome;
                    if (!ReobserveAndValidateStep(env, scope, meshBoundaryScope, report, out stateFailure, out outcome))
                    {
                        report.outcome = outcome;
                        report.failure = stateFailure;
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                    CapturePublicationTrace(report, "mesh-upload-callback");
                    if (env.stopWatch.ElapsedMilliseconds >= deadline)
                    {
                        report.outcome = "deadline-exhausted";
                        completed(Serialize(report, started, env));
                        yield break;
                    }
                }
            }

            // After the drain the mesh boundary, fallback arrays and water seam are captured again
            // to compare with their initial captures.
            if (!IxdeZaNativeMeshBoundary.TryCapture(env, meshBoundaryScope, out report.finalMeshBoundary, out failure) ||
                !IxdeZaNativeFallbackArrays.TryCapture(env, out report.finalFallbackArrays, out failure) ||
                !TryCapturePublicationWaterSeam(env, meshBoundaryScope, absentWaterPolicy, out report.finalWaterSeam, out failure))
            {
                report.outcome = "native-operation-failed";
                report.failure = failure;
                completed(Serialize(report, started, env));
                yield break;
            }
            // Success needs fallback array contents equal to the initial ones, the same array
            // references in the live environment, an unchanged mesh boundary and a drain confirmed
            // against the final water seam.
            if (!SameFallbackArrays(report.initialFallbackArrays, report.finalFallbackArrays) ||
                !SameFallbackArrayReferences(report.initialFallbackArrayReferences, env) ||
                !SameMeshBoundary(report.initialMeshBoundary, report.finalMeshBoundary) ||
                !PublicationQueuesDrained(report.after, report.latestMeshObservation, report.finalWaterSeam, absentWaterPolicy))
            {
                report.outcome = "native-operation-failed";
                report.failure = "Publication completion invariants violated after drain.";
                completed(Serialize(report, started, env));
                yield break;
            }
            // Only this path sets completed, which the static-model coroutine requires before it
            // accepts the run.
            report.finalWaterSeam.complete = true;
            report.finalMeshBoundary.complete = true;
            report.outcome = "publication-queues-drained";
            report.completed = true;
            completed(Serialize(report, started, env));
        }



        /// <summary>
        /// Returns the first rule broken, in order, or null. The null check comes first because
        /// every later rule dereferences env. The rules are: iteration and timeout ranges, an
        /// initialized environment, server mode unless non-server mode is allowed (which then needs
        /// a real graphics device), a disabled component and multithread generation off. The
        /// effective multithread flag is read by reflection, and a missing or non-bool field counts
        /// as failure.
        /// </summary>
        private static string ValidateInputs(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, bool allowNonServerMode = false)
        {
            if (env == null) return "Environment is null.";
            if (maxIterations < 1 || maxIterations > VoxelCountPerChunk) return "maxIterations must be between 1 and 4096.";
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 120000) return "timeoutMilliseconds must be between 1 and 120000.";
            if (!env.initialized) return "Environment is not initialized.";
            if (!allowNonServerMode && !env.serverMode) return "Environment is not in server mode.";
            if (allowNonServerMode && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return "Graphics device is required for non-server mode.";
            if (env.enabled) return "Environment component must be disabled.";
            if (env.multiThreadGeneration) return "multiThreadGeneration must be false.";
            System.Reflection.FieldInfo effectiveMultithread = FindField(env.GetType(), "effectiveMultithreadGeneration");
            // The field type is checked before the unboxing cast, and a missing field is rejected
            // rather than treated as false.
            if (effectiveMultithread == null || effectiveMultithread.FieldType != typeof(bool) || (bool)effectiveMultithread.GetValue(env)) return "Effective native multithread generation must be known and disabled.";
            if (env.world == null) return "World definition is missing.";
            // A running stopwatch is required because every deadline and slice in the core is
            // measured on env.stopWatch.
            if (env.stopWatch == null || !env.stopWatch.IsRunning) return "Environment stopwatch is unavailable or stopped.";
            return null;
        }

        /// <summary>
        /// Builds the scope from the environment's chunks: 1 to 3000 chunks, each populated with
        /// exactly VoxelCountPerChunk voxels, without light sources, with a valid center-aligned
        /// coordinate and unique by that coordinate. Boundary rows are appended to boundaryOutput,
        /// which is not cleared. On failure, scope may hold the chunks accepted so far.
        /// </summary>
        private static bool TryCaptureScope(VoxelPlayEnvironment env, List<ChunkBoundary> boundaryOutput, out List<ChunkIdentity> scope, out string failure)
        {
            scope = new List<ChunkIdentity>();
            failure = null;
            List<VoxelChunk> raw = env.GetChunks();
            if (raw == null || raw.Count < 1 || raw.Count > 3000)
            {
                failure = "Environment chunk scope must contain between 1 and 3000 chunks.";
                return false;
            }
            // Keyed by the coordinate string from Coord with ordinal comparison, so duplicates are
            // found by exact text.
            Dictionary<string, ChunkIdentity> byCoordinate = new Dictionary<string, ChunkIdentity>(StringComparer.Ordinal);
            for (int index = 0; index < raw.Count; index++)
            {
                VoxelChunk chunk = raw[index];
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != VoxelCountPerChunk)
                {
                    failure = "Every scoped chunk must be populated and contain at least 4096 voxels.";
                    return false;
                }
                if (chunk.lightSources != null && chunk.lightSources.Count > 0)
                {
                    failure = "Chunk lightSources are unsupported diagnostic inputs.";
                    return false;
                }
                int cx, cy, cz;
                if (!TryChunkCoordinate(chunk.position, out cx, out cy, out cz))
                {
                    failure = "Chunk has non-finite, out-of-range, or non-center-aligned native coordinates.";
                    return false;
                }
                ChunkIdentity identity = new ChunkIdentity { chunk = chunk, position = chunk.position, coordinate = Coord(cx, cy, cz) };
                if (byCoordinate.ContainsKey(identity.coordinate))
                {
                    failure = "Duplicate chunk coordinate in native scope: " + identity.coordinate;
                    return false;
                }
                byCoordinate.Add(identity.coordinate, identity);
                scope.Add(identity);
            }
            // Sorting after every chunk is in the dictionary makes the boundary rows follow
            // coordinate order whatever order GetChunks returns. Each boundary lookup can then
            // find every neighbor in scope.
            scope.Sort((a, b) => CompareCoordinates(a, b));
            for (int index = 0; index < scope.Count; index++)
            {
                ChunkBoundary boundary;
                if (!TryBoundary(scope[index].chunk, byCoordinate, out boundary, out failure)) return false;
                boundaryOutput.Add(boundary);
            }
            return true;
        }
        /// <summary>
        /// Same capture, but a light-source rejection, matched by its exact message text, also sets
        /// the report outcome to unsupported-input; other failures leave the outcome unchanged.
        /// </summary>
        private static bool TryCaptureScope(VoxelPlayEnvironment env, Report report, out List<ChunkIdentity> scope, out string failure)
        {
            bool captured = TryCaptureScope(env, report.boundary, out scope, out failure);
            if (!captured && failure == "Chunk lightSources are unsupported diagnostic inputs.") report.outcome = "unsupported-input";
            return captured;
        }
    }
}
