/*
 * Drains pending lighting work in a Voxel Play environment by repeatedly invoking a private native
 * render-queue pump that is found by reflection. It stops when the lighting queues are drained,
 * when the iteration cap or deadline is reached, or when an observed input, callback or topology
 * changes. The core method validates the profile and inputs, captures the locked chunk scope and
 * the initial mesh, fallback-array and water-seam observations, and runs a profile-specific
 * admission step for every profile except NativeScheduler. It then loops read, validate, pump and
 * read until drained, and recaptures the final observations. Each return of the core method
 * serializes the shared Report, and the public entry points below forward their flags to other
 * runners in this partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap {
    public static partial class IxdeZaNativeLightingDrain {
        /// <summary>
        /// Returns a serialized report whose outcome is one of "unsupported-input",
        /// "native-operation-failed", "admission-failed", "deadline-exhausted",
        /// "iteration-cap-exhausted" or "lighting-queues-drained". Rejections based on caller input
        /// or on changed external state are reported as unsupported-input, and failed reads or
        /// pumps as native-operation-failed. When workerAdmission is null the pump is invoked
        /// directly; otherwise each pump goes through the worker admission together with
        /// originalWorkerReceipt.
        /// </summary>
        static string RunWithExpectedWaterSeamPolicyCore(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, string admissionProfile, bool allowNonServerMode, bool expectedWaterSeamPolicyAttached, string neighborhoodTarget, Func<string> inputAttestation, NativeWorkerWorldSession.PublicationPumpAdmission workerAdmission = null, NativeWorkerWorldSession.PublicationAdmissionReceipt originalWorkerReceipt = null) {
            // The report starts as "unsupported-input", so the early validation returns below only
            // need to set a failure reason.
            var report = new Report {
                outcome = "unsupported-input",
                admissionProfile = admissionProfile,
                neighborhoodTarget = neighborhoodTarget
            };
            // Falls back to 0 when the environment or stopwatch is missing, so Serialize can still
            // be called on the validation paths that run before ValidateInputs.
            long start = env != null && env.stopWatch != null ? env.stopWatch.ElapsedMilliseconds : 0;
            try {
                // Only five profile values are accepted; any other string, including null, is
                // rejected before the environment is touched.
                if (admissionProfile != "NativeScheduler" && admissionProfile != "CapturedScopeRedrawV1" && admissionProfile != "CapturedNeighborhoodRedrawV1"
                    && admissionProfile != DeclaredResidentAdmissionProfile
                    && admissionProfile != DeclaredResidentEmissiveAdmissionProfile) {
                    report.failure = "Unknown lighting admission profile.";
                    return Serialize(report, start, env);
                }
                // The two declared-resident profiles cap the timeout at 30000 ms; a request for
                // 30001 is rejected, while 30000 passes.
                if ((admissionProfile == DeclaredResidentAdmissionProfile
                    || admissionProfile == DeclaredResidentEmissiveAdmissionProfile)
                     && timeoutMilliseconds > 30000) {
                    report.failure = "Declared resident admission timeoutMilliseconds must not exceed 30000.";
                    return Serialize(report, start, env);
                }
                // The emissive profile re-checks this hook before admission, around every pump and
                // at the end, so it cannot run without one.
                if (admissionProfile == DeclaredResidentEmissiveAdmissionProfile && inputAttestation == null) {
                    report.failure = "Declared resident emissive admission requires an input attestation hook.";
                    return Serialize(report, start, env);
                }
                IxdeZaNativeGenerationBaselineProbe.Coord neighborhoodCoord;
                // The target must parse only for the neighborhood profile, and every other profile
                // must pass null; a non-null target with NativeScheduler is rejected, for example.
                if ((admissionProfile == "CapturedNeighborhoodRedrawV1"
                        && !IxdeZaNativeVegetationTrace.TryParseTarget(neighborhoodTarget, out neighborhoodCoord))
                    || (admissionProfile != "CapturedNeighborhoodRedrawV1" && neighborhoodTarget != null)) {
                    report.failure = "Lighting neighborhood target does not match admission profile.";
                    return Serialize(report, start, env);
                }
                string inputReason = ValidateInputs(env, maxIterations, timeoutMilliseconds, allowNonServerMode);
                if (inputReason != null) {
                    report.failure = inputReason;
                    return Serialize(report, start, env);
                }
                // The deadline is measured on the same stopwatch as start: start 200 with a 5000
                // ms timeout gives a deadline of 5200.
                long deadline = start + timeoutMilliseconds;
                // Records the environment's lighting settings in the report before the scope is
                // captured, so even a later failure reports them.
                report.globalIllumination = env.globalIllumination;
                report.lightSunAttenuation = env.world.lightSunAttenuation;
                report.lightSunAttenUnderground = env.world.lightSunAttenUnderground;
                report.noLightValue = env.noLightValue;

                List<ChunkIdentity> locked;
                string scopeReason;
                // The locked chunk list captured here defines the scope that every later state
                // read, topology check and admission step works on.
                if (!TryCaptureScope(env, report, out locked, out scopeReason)) {
                    report.failure = scopeReason;
                    return Serialize(report, start, env);
                }
                report.boundaryCaptured = true;
                if (admissionProfile == DeclaredResidentAdmissionProfile
                    || admissionProfile == DeclaredResidentEmissiveAdmissionProfile) {
                    report.scope =
                        "Declared current complete populated resident set only; bounded lighting admission; no model/collider/material lifecycle, render completion, water completion, or full Stage B parity claim.";
                }

                // The pump is looked up from the runtime type of env; each pump call passes a
                // single long end time (see pumpEndTime below).
                var pump = FindNativePump(env.GetType());
                if (pump == null) {
                    report.outcome = "native-operation-failed";
                    report.failure = "Exact private CheckRenderChunkQueue(long) method is unavailable.";
                    return Serialize(report, start, env);
                }

                string admissionReason;
                // The scheduler admission is read first, and the initial state is read only if
                // that succeeds; the true flag distinguishes this first read from the later reads,
                // which pass false.
                if (!TryReadSchedulerAdmission(env, report, out admissionReason)
                    || !TryReadState(env, locked, report, true, out report.before, out admissionReason)) {
                    report.outcome = "native-operation-failed";
                    report.failure = admissionReason;
                    return Serialize(report, start, env);
                }
                // after starts as a copy of before, so the drained check at the top of the loop
                // has a state even for NativeScheduler, which skips the admission block.
                report.after = CopyState(report.before);
                // The set of locked chunks uses ChunkReferenceComparer for membership and is
                // shared by the initial and final mesh and water-seam captures.
                var lockedChunks = new HashSet<VoxelChunk>(locked.Select(c => c.chunk), new ChunkReferenceComparer());
                // The three initial captures run in order, and the first failure stops the rest; a
                // capture failure here is treated as unsupported input, whereas the same failure
                // after draining is a native failure.
                if (!IxdeZaNativeMeshBoundary.TryCapture(env, lockedChunks,
                        out report.initialMeshBoundary, out admissionReason)
                    || !IxdeZaNativeFallbackArrays.TryCapture(env, out report.initialFallbackArrays, out admissionReason)
                    || !IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(
                        env, lockedChunks, expectedWaterSeamPolicyAttached,
                        out report.initialWaterSeam, out admissionReason)) {
                    report.outcome = "unsupported-input";
                    report.failure = admissionReason;
                    return Serialize(report, start, env);
                }
                // Set once the initial observations exist; it is cleared again whenever
                // ValidateTopology fails after admission or around a pump.
                report.topologyUnchanged = true;

                bool declaredEmissiveProfile = admissionProfile == DeclaredResidentEmissiveAdmissionProfile;
                IxdeZaNativeProducerSettlement.State replayableProducer = null;
                // The emissive profile snapshots its lighting callbacks so that IsSame can later
                // detect a change to them.
                if (declaredEmissiveProfile && !IxdeZaEmissiveLightingCallbacks.TryCapture(
                        env, out report.initialEmissiveCallbacks, out admissionReason)) {
                    report.outcome = "unsupported-input";
                    report.failure = admissionReason;
                    return Serialize(report, start, env);
                }
                if (declaredEmissiveProfile) {
                    try {
                        // The producer is captured in the Replayable lifecycle state; any
                        // exception from the capture becomes an unsupported-input result instead
                        // of reaching the outer catch.
                        replayableProducer = IxdeZaNativeProducerSettlement.CaptureForEmissiveLighting(
                            env, IsekaiLandmarkGenerator.GenerationLifecycleState.Replayable);
                    } catch (Exception paired) {
                        report.outcome = "unsupported-input";
                        report.failure = "Replay emissive producer must be fresh and NotStarted: " + DescribeException(paired);
                        return Serialize(report, start, env);
                    }
                }
                string preconditionReason;
                // Both declared-resident profiles must meet their preconditions against the
                // initial state and water-seam observation before any admission work runs.
                if ((admissionProfile == DeclaredResidentAdmissionProfile || declaredEmissiveProfile)
                    && !TryValidateDeclaredResidentPreconditions(env, locked.Select(c => c.chunk).ToList(), report.before,
                        expectedWaterSeamPolicyAttached, report.initialWaterSeam,
                        declaredEmissiveProfile, report.initialEmissiveCallbacks, replayableProducer,
                        out preconditionReason)) {
                    report.outcome = "unsupported-input";
                    report.failure = preconditionReason;
                    return Serialize(report, start, env);
                }
                // Every accepted profile except NativeScheduler runs an admission step here;
                // NativeScheduler goes straight to the drain loop.
                if (admissionProfile == "CapturedScopeRedrawV1"
                    || admissionProfile == "CapturedNeighborhoodRedrawV1"
                    || admissionProfile == DeclaredResidentAdmissionProfile
                    || declaredEmissiveProfile) {
                    string attestationReason;
                    // Emissive inputs and callbacks are checked immediately before admission so
                    // that admission never runs on inputs that have already changed.
                    if (declaredEmissiveProfile && !TryInputAttestation(inputAttestation, out attestationReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = attestationReason;
                        return Serialize(report, start, env);
                    }
                    string emissiveReason;
                    if (declaredEmissiveProfile && !IxdeZaEmissiveLightingCallbacks.IsSame(
                            env, report.initialEmissiveCallbacks, out emissiveReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = emissiveReason;
                        return Serialize(report, start, env);
                    }
                    List<VoxelChunk> lockedVoxelChunks = locked.Select(c => c.chunk).ToList();
                    string admitReason;
                    // Dispatches on the profile: captured scope, captured neighborhood with its
                    // parsed target, or the declared-resident path, which receives the Replayable
                    // state only for the emissive variant.
                    bool admitted = admissionProfile == "CapturedScopeRedrawV1"
                        ? TryAdmitCapturedScope(env, lockedVoxelChunks, report, deadline, out admitReason)
                        : admissionProfile == "CapturedNeighborhoodRedrawV1"
                            ? TryAdmitCapturedNeighborhood(env, lockedVoxelChunks, neighborhoodTarget, report, deadline, out admitReason)
                            : TryAdmitDeclaredResident(env, lockedVoxelChunks, report, deadline,
                                declaredEmissiveProfile, inputAttestation, report.initialEmissiveCallbacks,
                                replayableProducer, declaredEmissiveProfile
                                    ? IsekaiLandmarkGenerator.GenerationLifecycleState.Replayable
                                    : (IsekaiLandmarkGenerator.GenerationLifecycleState?)null,
                                out admitReason);
                    // Topology, attestation, callbacks and the state read are all evaluated before
                    // admitted is tested, so the report holds post-admission data even when
                    // admission failed.
                    string topologyReason;
                    bool topologyUnchanged = ValidateTopology(env, locked, report.boundary, report, out topologyReason);
                    report.topologyUnchanged = topologyUnchanged;
                    string finalAttestationReason = null;
                    string finalEmissiveReason = null;
                    string stateReason = null;
                    bool attestationUnchanged = !declaredEmissiveProfile || TryInputAttestation(inputAttestation, out finalAttestationReason);
                    bool emissiveUnchanged = !declaredEmissiveProfile || IxdeZaEmissiveLightingCallbacks.IsSame(
                        env, report.initialEmissiveCallbacks, out finalEmissiveReason);
                    // The state is not read when the attestation or callbacks changed; stateRead
                    // is then false, but those two failures are reported first.
                    bool stateRead = attestationUnchanged && emissiveUnchanged
                        && TryReadState(env, locked, report, false, out report.after, out stateReason);
                    if (stateRead) {
                        // Snapshots the post-admission state; the lists are new shallow copies, so
                        // later reads that change the latest lists do not alter this snapshot.
                        report.postAdmissionState = CopyState(report.after);
                        report.postAdmissionChunkStates = new List<ChunkLightingState>(report.latestChunkStates);
                        report.postAdmissionLightQueueInputs = new List<LightQueueInput>(report.latestLightQueueInputs);
                        report.postAdmissionMeshObservation = report.latestMeshObservation;
                    }
                    // Failures are reported in a fixed priority: admission, then topology, then
                    // emissive inputs, then the state read, then the deadline.
                    if (!admitted) {
                        report.outcome = "admission-failed";
                        report.failure = admitReason;
                        return Serialize(report, start, env);
                    }
                    if (!topologyUnchanged) {
                        report.outcome = "native-operation-failed";
                        report.failure = topologyReason;
                        return Serialize(report, start, env);
                    }
                    if (declaredEmissiveProfile && (!attestationUnchanged || !emissiveUnchanged)) {
                        report.outcome = "unsupported-input";
                        report.failure = !attestationUnchanged ? finalAttestationReason : finalEmissiveReason;
                        return Serialize(report, start, env);
                    }
                    if (!stateRead) {
                        report.outcome = "native-operation-failed";
                        report.failure = stateReason;
                        return Serialize(report, start, env);
                    }
                    // Admission can use up the whole budget; exiting here avoids starting the loop
                    // past the deadline.
                    if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                }
                // Each pass first checks the deadline and the external inputs, stops if the
                // last-read state is already drained, then validates topology and inputs, re-reads
                // the state, and pumps once with a window of at most 5 ms.
                while (true) {
                    if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                    string preReadAttestationReason;
                    // On the first pass this re-checks the inputs after the admission read; on
                    // later passes it re-checks them after the previous pump's final validation.
                    if (declaredEmissiveProfile && !TryInputAttestation(inputAttestation, out preReadAttestationReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = preReadAttestationReason;
                        return Serialize(report, start, env);
                    }
                    string preReadEmissiveReason;
                    // For declared-resident profiles, the external state of the locked chunks, the
                    // callbacks and the producer must still match what was captured.
                    if ((admissionProfile == DeclaredResidentAdmissionProfile || declaredEmissiveProfile)
                        && !TryValidateDeclaredResidentExternalState(env, locked.Select(c => c.chunk).ToList(),
                            declaredEmissiveProfile, report.initialEmissiveCallbacks, replayableProducer,
                            declaredEmissiveProfile
                                ? IsekaiLandmarkGenerator.GenerationLifecycleState.Replayable
                                : (IsekaiLandmarkGenerator.GenerationLifecycleState?)null,
                            out preReadEmissiveReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = preReadEmissiveReason;
                        return Serialize(report, start, env);
                    }
                    // Uses the most recent state: on the first pass this is the post-admission
                    // read, or the initial copy for NativeScheduler.
                    if (LightingQueuesDrained(report.after)) {
                        break;
                    }
                    // With no render-queue entries, the pump, which services only the render
                    // queue, has nothing to process the remaining lighting work, so the run is
                    // rejected rather than spinning.
                    if (report.after.renderQueue == 0) {
                        report.outcome = "unsupported-input";
                        report.failure = "Residual lighting work has no render-queue admission; standalone lighting pumps are unsupported.";
                        return Serialize(report, start, env);
                    }
                    // admissionReason holds the reason output of the most recent capture or state
                    // read; if it is non-null at this point, the loop stops as a native failure.
                    if (admissionReason != null) {
                        report.outcome = "native-operation-failed";
                        report.failure = admissionReason;
                        return Serialize(report, start, env);
                    }
                    // The cap counts completed pumps only. With maxIterations 3, the loop exits
                    // here if work remains after three pumps; if the third pump drained the
                    // queues, the drained check above breaks out first.
                    if (report.iterations >= maxIterations) {
                        report.outcome = "iteration-cap-exhausted";
                        return Serialize(report, start, env);
                    }
                    if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                    string boundaryReason;
                    // The locked scope must still match the boundary recorded in report.boundary
                    // before every pump.
                    if (!ValidateTopology(env, locked, report.boundary, report, out boundaryReason)) {
                        report.topologyUnchanged = false;
                        report.outcome = "native-operation-failed";
                        report.failure = boundaryReason;
                        return Serialize(report, start, env);
                    }
                    string preIterationAttestationReason;
                    if (declaredEmissiveProfile && !TryInputAttestation(inputAttestation, out preIterationAttestationReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = preIterationAttestationReason;
                        return Serialize(report, start, env);
                    }
                    string preIterationEmissiveReason;
                    if (declaredEmissiveProfile && !IxdeZaEmissiveLightingCallbacks.IsSame(
                            env, report.initialEmissiveCallbacks, out preIterationEmissiveReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = preIterationEmissiveReason;
                        return Serialize(report, start, env);
                    }
                    // Re-reads the state just before pumping, so the drained and render-queue
                    // checks below use fresh values instead of the post-pump read.
                    if (!TryReadState(env, locked, report, false, out report.after, out admissionReason)) {
                        report.outcome = "native-operation-failed";
                        report.failure = admissionReason;
                        return Serialize(report, start, env);
                    }
                    if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                    if (LightingQueuesDrained(report.after)) {
                        break;
                    }
                    if (report.after.renderQueue == 0) {
                        report.outcome = "unsupported-input";
                        report.failure = "Residual lighting work has no render-queue admission before the next native pump.";
                        return Serialize(report, start, env);
                    }
                    long now = env.stopWatch.ElapsedMilliseconds;
                    if (now >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                    // The pump window is at most 5 ms and never extends past the deadline: now
                    // 1000 with deadline 1003 gives 1003, and with deadline 2000 it gives 1005.
                    long pumpEndTime = now + Math.Min(5L, deadline - now);
                    try {
                        // Without a worker admission the pump is invoked directly by reflection on
                        // the calling thread.
                        if (workerAdmission == null) {
                            pump.Invoke(env, new object[] { pumpEndTime });
                        } else {
                            // Prepares a worker attempt for this end time; EndAttempt in the
                            // finally block below always runs for an attempt that has been
                            // prepared.
                            var work = workerAdmission.PrepareAttempt(pumpEndTime, false, false);
                            Exception nativeFailure = null;
                            try {
                                var arguments = work.Arguments;
                                workerAdmission.InvokeBeforeNative(
                                    work, arguments, originalWorkerReceipt, false, false, true);
                                // Checked arithmetic makes an overflowing entry counter throw
                                // instead of wrapping, and the throw is reported as
                                // native-operation-failed.
                                workerAdmission.NativeEntries = checked(workerAdmission.NativeEntries + 1);
                                work.InvokeLighting(pump, env, arguments);
                            } catch (Exception nested) {
                                nativeFailure = nested;
                                throw;
                            } finally {
                                workerAdmission.EndAttempt(work, nativeFailure);
                            }
                        }
                        // Counted only when the pump returns without throwing.
                        report.iterations++;
                    } catch (Exception error) {
                        string captureReason;
                        // A best-effort read, so that report.after shows the state at the time of
                        // failure; the read's own reason is discarded because the exception is
                        // reported instead.
                        TryReadState(env, locked, report, false, out report.after, out captureReason);
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(error);
                        return Serialize(report, start, env);
                    }
                    string postInvocationAttestationReason;
                    if (declaredEmissiveProfile && !TryInputAttestation(inputAttestation, out postInvocationAttestationReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = postInvocationAttestationReason;
                        return Serialize(report, start, env);
                    }
                    string postInvocationEmissiveReason;
                    if (declaredEmissiveProfile && !IxdeZaEmissiveLightingCallbacks.IsSame(
                            env, report.initialEmissiveCallbacks, out postInvocationEmissiveReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = postInvocationEmissiveReason;
                        return Serialize(report, start, env);
                    }
                    // This post-pump read becomes the state that the next pass tests for draining.
                    if (!TryReadState(env, locked, report, false, out report.after, out admissionReason)) {
                        report.outcome = "native-operation-failed";
                        report.failure = admissionReason;
                        return Serialize(report, start, env);
                    }
                    if (!ValidateTopology(env, locked, report.boundary, report, out boundaryReason)) {
                        report.topologyUnchanged = false;
                        report.outcome = "native-operation-failed";
                        report.failure = boundaryReason;
                        return Serialize(report, start, env);
                    }
                    if ((admissionProfile == DeclaredResidentAdmissionProfile || declaredEmissiveProfile)
                        && !TryValidateDeclaredResidentExternalState(env, locked.Select(c => c.chunk).ToList(),
                            declaredEmissiveProfile, report.initialEmissiveCallbacks, replayableProducer,
                            declaredEmissiveProfile
                                ? IsekaiLandmarkGenerator.GenerationLifecycleState.Replayable
                                : (IsekaiLandmarkGenerator.GenerationLifecycleState?)null,
                            out preReadEmissiveReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = preReadEmissiveReason;
                        return Serialize(report, start, env);
                    }
                    if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                        report.outcome = "deadline-exhausted";
                        return Serialize(report, start, env);
                    }
                    // Rejects right after the pump, before looping, when work remains but the
                    // render queue is empty, because another pump would have nothing to service.
                    if (!LightingQueuesDrained(report.after) && report.after.renderQueue == 0) {
                        report.outcome = "unsupported-input";
                        report.failure = "Residual lighting work remains after the native pump without render-queue admission.";
                        return Serialize(report, start, env);
                    }
                }

                // Recaptures the same three observations for comparison with the initial ones; a
                // failure at this point is a native failure because the inputs were already
                // accepted.
                if (!IxdeZaNativeMeshBoundary.TryCapture(env, lockedChunks,
                        out report.finalMeshBoundary, out admissionReason)
                    || !IxdeZaNativeFallbackArrays.TryCapture(env, out report.finalFallbackArrays, out admissionReason)
                    || !IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(
                        env, lockedChunks, expectedWaterSeamPolicyAttached,
                        out report.finalWaterSeam, out admissionReason)) {
                    report.outcome = "native-operation-failed";
                    report.failure = admissionReason;
                    return Serialize(report, start, env);
                }
                if (declaredEmissiveProfile) {
                    string attestationReason;
                    // If the attestation fails, IsSame is skipped, so the failure is the
                    // attestation reason, or the last admissionReason when that reason is null.
                    if (!TryInputAttestation(inputAttestation, out attestationReason)
                        || !IxdeZaEmissiveLightingCallbacks.IsSame(env, report.initialEmissiveCallbacks, out admissionReason)) {
                        report.outcome = "unsupported-input";
                        report.failure = attestationReason ?? admissionReason;
                        return Serialize(report, start, env);
                    }
                }
                // Even after draining, the run counts as completed only if it finished within the
                // deadline.
                if (env.stopWatch.ElapsedMilliseconds >= deadline) {
                    report.outcome = "deadline-exhausted";
                    return Serialize(report, start, env);
                }
                report.outcome = "lighting-queues-drained";
                report.completed = true;
                return Serialize(report, start, env);
            } catch (Exception error) {
                report.outcome = "native-operation-failed";
                report.failure = DescribeException(error);
                return Serialize(report, start, env);
            }
        }

        /// <summary>
        /// Defaults to the NativeScheduler profile and passes false for the trailing flag of the
        /// other Run overload.
        /// </summary>
        public static string Run(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, string admissionProfile = "NativeScheduler") => Run(env, maxIterations, timeoutMilliseconds, admissionProfile, false);

        /// <summary>
        /// Runs the publication with allowNonServerMode set to false.
        /// </summary>
        public static string RunPublication(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds) => RunPublication(env, maxIterations, timeoutMilliseconds, false);

        /// <summary>
        /// Drives the guarded enumerable to completion synchronously (across-frames flag false),
        /// taking the result from the completion callback; the result stays null if the callback is
        /// never called.
        /// </summary>
        public static string RunPublication(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, bool allowNonServerMode) {
            string result = null;
            foreach (object ignored in RunPublicationGuarded(env, maxIterations, timeoutMilliseconds, value => result = value, false, allowNonServerMode)) {}
            return result;
        }

        /// <summary>
        /// Forwards to the overload below with allowNonServerMode set to false.
        /// </summary>
        public static IEnumerable<object> RunPublicationAcrossFrames(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed) {
            return RunPublicationAcrossFrames(env, maxIterations, timeoutMilliseconds, completed, false);
        }

        /// <summary>
        /// Because this method is not an iterator, the null check throws at call time rather than
        /// on the first MoveNext.
        /// </summary>
        public static IEnumerable<object> RunPublicationAcrossFrames(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed, bool allowNonServerMode) {
            if (completed == null) {
                throw new ArgumentNullException("completed");
            }
            return RunPublicationGuarded(env, maxIterations, timeoutMilliseconds, completed, true, allowNonServerMode);
        }

        /// <summary>
        /// Same as the across-frames run, with allowNonServerMode false and the extra trailing flag
        /// set to true.
        /// </summary>
        public static IEnumerable<object> RunFiniteTerrainPublicationV1AcrossFrames(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed) {
            if (completed == null) {
                throw new ArgumentNullException("completed");
            }
            return RunPublicationGuarded(env, maxIterations, timeoutMilliseconds, completed, true, false, true);
        }

        /// <summary>
        /// Like the finite-terrain variant above, but with a second trailing flag also set to true.
        /// </summary>
        internal static IEnumerable<object> RunFiniteTerrainAttachedPublicationV1AcrossFrames(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed) {
            if (completed == null) {
                throw new ArgumentNullException("completed");
            }
            return RunPublicationGuarded(env, maxIterations, timeoutMilliseconds, completed, true, false, true, true);
        }

        /// <summary>
        /// Returns an enumerator rather than an enumerable; the null check on completed runs at
        /// call time, and the work is done by the enumerator that
        /// RunFiniteStaticModelAttachedPublicationV1 returns.
        /// </summary>
        public static IEnumerator RunFiniteStaticModelAttachedPublicationV1AcrossFrames(
            StaticModelReplayContext context, StaticModelGatherPlan plan, Action<StaticModelPublicationResult> completed) {
            if (completed == null) {
                throw new ArgumentNullException("completed");
            }
            return RunFiniteStaticModelAttachedPublicationV1(context, plan, completed);
        }
    }
}
