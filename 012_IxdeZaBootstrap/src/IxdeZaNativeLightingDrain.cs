/*
 * Captures and checks the lighting state of chunks resident in a VoxelPlay environment, and drives
 * its native lightmap queue to completion under bounded, attested conditions.
 * TryCaptureResidentObservation builds a sorted snapshot of every resident chunk and rejects null,
 * duplicate or badly placed entries. The Run entry points all forward to one shared core and
 * differ only in the profile, hook and admission arguments they pass.
 * RunCapturedEmitterSourceQueuesV1 validates scope, callbacks, producer and water state, then
 * repeatedly invokes the private ProcessLightmapUpdates method. Before and after each call it
 * re-checks that nothing outside the drain changed, and every outcome is serialized into a report
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static partial class IxdeZaNativeLightingDrain
    {
        /// <summary>
        /// Besides its name, this value caps the number of trace samples a publication report may
        /// hold.
        /// </summary>
        private const int VoxelCountPerChunk = 4096;
        private const int MaxLightQueueNodes = 12000000;
        /// <summary>
        /// Also caps the total number of trace rows counted across all samples of one publication
        /// report.
        /// </summary>
        private const int MaxCapturedLightQueueInputs = 65536;
        private const string CapturedScopeAdmissionOperation =
            "ChunkRedraw(chunk,includeNeighbours:false,refreshLightmap:true,refreshMesh:true,ignoreFrustum:true)";
        private const string DeclaredResidentAdmissionOperation =
            "ChunkRedraw(chunk,includeNeighbours:false,refreshLightmap:true,refreshMesh:false,ignoreFrustum:true)";
        private const string DeclaredResidentAdmissionProfile =
            "DeclaredResidentLightingAdmissionV1";
        private const string DeclaredResidentEmissiveAdmissionProfile =
            "DeclaredResidentEmissiveLightingAdmissionV1";
        private const int MinChunkXz = -8388608;
        private const int MaxChunkXz = 8388607;
        private const int MinChunkY = -32768;
        private const int MaxChunkY = 32767;
        private const BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static bool TryCaptureResidentObservation(
            VoxelPlayEnvironment env,
            out ResidentObservation observation,
            out string failure)
        {
            observation = null;
            failure = null;
            try
            {
                if (env == null) { failure = "Environment is null."; return false; }
                List<VoxelChunk> chunks = env.GetChunks(ChunkModifiedFilter.None);
                if (chunks == null || chunks.Count > 3000)
                {
                    failure = "Environment resident chunk scope must contain between 0 and 3000 chunks.";
                    return false;
                }
                // Chunks are deduplicated both by reference and by their coordinate key, so two
                // objects at the same position are rejected as well as one object listed twice.
                HashSet<VoxelChunk> references = new HashSet<VoxelChunk>(new ChunkReferenceComparer());
                HashSet<string> coordinates = new HashSet<string>(StringComparer.Ordinal);
                ResidentObservation captured = new ResidentObservation { totalChunks = chunks.Count };
                foreach (VoxelChunk chunk in chunks)
                {
                    // The reference is tested against null first; the second comparison goes
                    // through any equality operator the chunk type defines.
                    if ((object)chunk == null || chunk == null) { failure = "Environment resident chunk scope contains a null chunk."; return false; }
                    if (!TryChunkCoordinate(chunk.position, out int x, out int y, out int z))
                    {
                        failure = "Chunk has non-finite, out-of-range, or non-center-aligned native coordinates.";
                        return false;
                    }
                    // The check short-circuits: a repeated reference fails before its coordinate
                    // is added, and both cases report the same message with the coordinate.
                    if (!references.Add(chunk) || !coordinates.Add(Coord(x, y, z)))
                    {
                        failure = "Duplicate chunk reference or coordinate in native resident scope: " + Coord(x, y, z);
                        return false;
                    }
                    // occupied starts at -1 and is not filled in by this capture.
                    captured.chunks.Add(new ChunkLightingState
                    {
                        x = x, y = y, z = z,
                        isPopulated = chunk.isPopulated,
                        needsLightmapRebuild = chunk.needsLightmapRebuild,
                        needsMeshRebuild = chunk.needsMeshRebuild,
                        inqueue = chunk.inqueue,
                        renderState = (int)chunk.renderState,
                        ignoreFrustum = chunk.ignoreFrustum,
                        renderingFrame = chunk.renderingFrame,
                        visibleInFrustum = chunk.visibleInFrustum,
                        frustumCheckIteration = chunk.frustumCheckIteration,
                        occupied = -1
                    });
                }
                // Sorting by x, then y, then z gives a stable order regardless of the
                // environment's list order; for example (0,1,5) comes before (0,2,0), which comes
                // before (1,0,0).
                captured.chunks.Sort((a, b) =>
                {
                    int compare = a.x.CompareTo(b.x);
                    if (compare != 0) return compare;
                    compare = a.y.CompareTo(b.y);
                    return compare != 0 ? compare : a.z.CompareTo(b.z);
                });
                // Every accepted chunk was added to the list, so this matches the count set when
                // the observation was created.
                captured.totalChunks = captured.chunks.Count;
                captured.pendingLightmaps = captured.chunks.Count(c => c.needsLightmapRebuild);
                captured.renderQueueCount = env.chunksInRenderQueueCount;
                captured.meshQueueCount = env.chunksInMeshQueueCount;
                // The render queue may not hold more entries than there are distinct resident
                // chunks, while the mesh queue count is only required to be non-negative.
                // TryValidateRenderQueue fills captured.renderQueue and may set its own failure
                // text.
                if (captured.renderQueueCount < 0 || captured.renderQueueCount > references.Count ||
                    captured.meshQueueCount < 0 ||
                    !TryValidateRenderQueue(env, references, captured.renderQueueCount,
                        captured.renderQueue, out failure))
                {
                    // The count checks set no failure text of their own, so this default is used
                    // only when the queue validator was not reached or left failure empty.
                    if (failure == null) failure = "Invalid native render queue count.";
                    return false;
                }
                // Scheduler admission is captured last, so a failure here still leaves observation
                // null.
                if (!TryCaptureSchedulerAdmission(
                        env,
                        out captured.schedulerAdmission,
                        out failure))
                {
                    return false;
                }
                observation = captured;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception discards the partial capture, so callers never receive a
                // half-filled observation.
                observation = null;
                failure = "Resident observation could not be captured: " + DescribeException(exception);
                return false;
            }
        }

        /// <summary>
        /// Appends one sample to the report's trace, combining its latest mesh and water-seam
        /// snapshots with the recorded per-chunk states.
        /// </summary>
        private static void CapturePublicationTrace(
            PublicationReport report,
            string phase)
        {
            // Throws rather than truncating once the report already holds 4096 samples.
            if (report.trace.Count >= VoxelCountPerChunk)
                throw new InvalidOperationException("Publication trace sample cap exceeded.");
            IxdeZaNativeMeshObservation.Snapshot mesh =
                report.latestMeshObservation;
            IxdeZaNativeWaterSeamObservation.Snapshot water =
                report.latestWaterSeam;
            PublicationTrace sample = new PublicationTrace
            {
                phase = phase,
                frame = Time.frameCount,
                iteration = report.iterations,
                renderQueue = report.after.renderQueue,
                updatedChunks = mesh.updatedChunks.Count,
                activeJobs = mesh.activeJobs.Count,
                pendingWater = water.pendingCount,
                lastCursor = mesh.lastCursor,
                generationCursor = mesh.generationCursor,
                readyCursor = mesh.readyCursor,
                uploadCursor = mesh.uploadCursor
            };
            foreach (IxdeZaNativeWaterSeamObservation.ChunkRow row in
                     water.surfaceWaterChunks)
            {
                // traceRows lives on the report and is shared by the water rows and the ready-job
                // rows of every sample, so the 65536 cap applies to the whole trace and not to a
                // single sample.
                if ((++report.traceRows) > MaxCapturedLightQueueInputs)
                    throw new InvalidOperationException(
                        "Publication trace row cap exceeded.");
                // First throws if no recorded chunk state has this water row's coordinates, so
                // each surface-water chunk must appear in latestChunkStates.
                ChunkLightingState chunk = report.latestChunkStates.First(candidate =>
                    candidate.x == row.x && candidate.y == row.y &&
                    candidate.z == row.z);
                sample.water.Add(new WaterPublicationTrace
                {
                    x = row.x, y = row.y, z = row.z,
                    renderingFrame = chunk.renderingFrame,
                    requestedRevision = row.requestedRevision,
                    appliedRevision = row.appliedRevision,
                    inqueue = chunk.inqueue,
                    needsMeshRebuild = chunk.needsMeshRebuild,
                    pendingSuppression = water.pendingSuppressions.Any(candidate =>
                        candidate.x == row.x && candidate.y == row.y &&
                        candidate.z == row.z)
                });
            }
            // Ready-for-upload mesh jobs are recorded only for the "mesh-generate" phase; other
            // phases carry water rows only.
            if (phase == "mesh-generate")
            {
                foreach (IxdeZaNativeMeshObservation.ActiveJob active in
                         mesh.activeJobs.Where(job => job.readyForUpload))
                {
                    if ((++report.traceRows) > MaxCapturedLightQueueInputs)
                        throw new InvalidOperationException(
                            "Publication trace row cap exceeded.");
                    sample.readyModelJobs.Add(active);
                }
            }
            report.trace.Add(sample);
        }

        /// <summary>
        /// Same as RunWithExpectedWaterSeamPolicy with the water-seam policy expected to be
        /// attached.
        /// </summary>
        public static string Run(VoxelPlayEnvironment env,
            int maxIterations, int timeoutMilliseconds, string admissionProfile,
            bool allowNonServerMode)
        {
            return RunWithExpectedWaterSeamPolicy(env, maxIterations,
                timeoutMilliseconds, admissionProfile, allowNonServerMode,
                expectedWaterSeamPolicyAttached: true);
        }

        /// <summary>
        /// Passes no input hook and no worker-pump admission or receipt to the shared core.
        /// </summary>
        public static string RunWithExpectedWaterSeamPolicy(
            VoxelPlayEnvironment env,
            int maxIterations, int timeoutMilliseconds, string admissionProfile,
            bool allowNonServerMode, bool expectedWaterSeamPolicyAttached,
            string neighborhoodTarget = null)
        {
            return RunWithExpectedWaterSeamPolicyCore(
                env, maxIterations, timeoutMilliseconds, admissionProfile,
                allowNonServerMode, expectedWaterSeamPolicyAttached,
                neighborhoodTarget, null, null, null);
        }

        /// <summary>
        /// The only entry point that forwards a worker-pump admission and its original receipt; it
        /// passes no neighborhood target and no input hook.
        /// </summary>
        internal static string RunWithWorkerPumpAdmission(
            VoxelPlayEnvironment env,
            int maxIterations, int timeoutMilliseconds, string admissionProfile,
            bool allowNonServerMode, bool expectedWaterSeamPolicyAttached,
            NativeWorkerWorldSession.PublicationPumpAdmission admission,
            NativeWorkerWorldSession.PublicationAdmissionReceipt originalReceipt)
        {
            return RunWithExpectedWaterSeamPolicyCore(
                env, maxIterations, timeoutMilliseconds, admissionProfile,
                allowNonServerMode, expectedWaterSeamPolicyAttached, null,
                null, admission, originalReceipt);
        }

        /// <summary>
        /// Fixes the profile to the declared-resident emissive one, refuses non-server mode,
        /// expects the water-seam policy, and forwards the caller's input hook.
        /// </summary>
        public static string RunDeclaredResidentEmissiveLightingAdmissionV1(
            VoxelPlayEnvironment env, int maxIterations,
            int timeoutMilliseconds,
            Func<string> validateInputs)
        {
            return RunWithExpectedWaterSeamPolicyCore(
                env, maxIterations, timeoutMilliseconds,
                DeclaredResidentEmissiveAdmissionProfile, false, true, null,
                validateInputs, null, null);
        }

        /// <summary>
        /// Drains the environment's native sun and torch removal and spread queues for the captured
        /// scope. Every exit, including failures, returns the serialized report.
        /// </summary>
        public static string RunCapturedEmitterSourceQueuesV1(
            VoxelPlayEnvironment env, int maxIterations,
            int timeoutMilliseconds, Func<string> validateInputs)
        {
            SourceQueueDrainReport report = new SourceQueueDrainReport();
            // The start time is read before any validation, so time spent in the checks below
            // counts against the timeout.
            long started = env != null && env.stopWatch != null
                ? env.stopWatch.ElapsedMilliseconds : 0L;
            try
            {
                if (validateInputs == null)
                {
                    report.failure = "Source queue drain requires an input attestation hook.";
                    return SerializeSource(report, started, env);
                }
                if (env == null)
                {
                    report.failure = "Environment is null.";
                    return SerializeSource(report, started, env);
                }
                string inputFailure = ValidateInputs(env, maxIterations,
                    timeoutMilliseconds, false);
                if (inputFailure != null)
                {
                    report.failure = inputFailure;
                    return SerializeSource(report, started, env);
                }
                // This entry point adds a 30000 ms ceiling on top of the shared input checks.
                if (timeoutMilliseconds > 30000)
                {
                    report.failure = "Source queue drain timeoutMilliseconds must not exceed 30000.";
                    return SerializeSource(report, started, env);
                }
                string contextFailure;
                if (!TryValidateSourceExecutionContext(env, out contextFailure))
                {
                    report.failure = contextFailure;
                    return SerializeSource(report, started, env);
                }

                // The global lighting settings are recorded here so that ValidateTopology can
                // compare them with the live values on every pass of the drain loop.
                report.globalIllumination = env.globalIllumination;
                report.lightSunAttenuation = env.world.lightSunAttenuation;
                report.lightSunAttenUnderground = env.world.lightSunAttenUnderground;
                report.noLightValue = env.noLightValue;
                List<ChunkIdentity> scope;
                string scopeFailure;
                if (!TryCaptureScope(env, report.topology, out scope, out scopeFailure))
                {
                    report.failure = scopeFailure;
                    return SerializeSource(report, started, env);
                }
                List<VoxelChunk> lightingChunks =
                    scope.Select(c => c.chunk).ToList();
                // Reference-based set of the scoped chunks; the water guard and the queue reader
                // both receive it.
                var ownedReferences = new HashSet<VoxelChunk>(
                    lightingChunks, new ChunkReferenceComparer());
                string graphFailure;
                // The number of null cache markers counted here becomes the baseline; any later
                // count that differs aborts the drain.
                if (!IxdeZaFiniteLightingBundle.TryValidateLiveResidentGraph(
                        env, lightingChunks, out report.nullCacheMarkers,
                        out graphFailure))
                {
                    report.failure = "Resident cache/link graph rejected: " + graphFailure;
                    return SerializeSource(report, started, env);
                }
                IxdeZaEmissiveLightingCallbacks.Attestation callbacks;
                string callbackFailure;
                if (!IxdeZaEmissiveLightingCallbacks.TryCapture(
                        env, out callbacks, out callbackFailure))
                {
                    report.failure = callbackFailure;
                    return SerializeSource(report, started, env);
                }
                IxdeZaNativeProducerSettlement.State producer;
                try
                {
                    // The producer is captured for the completed generation lifecycle; an
                    // exception here is reported as an unsupported lifecycle rather than a native
                    // failure.
                    producer = IxdeZaNativeProducerSettlement.CaptureForEmissiveLighting(
                        env, IsekaiLandmarkGenerator.GenerationLifecycleState.Completed, null);
                }
                catch (Exception unsupported)
                {
                    report.failure = "Emissive producer lifecycle is unsupported: " +
                        DescribeException(unsupported);
                    return SerializeSource(report, started, env);
                }

                string waterFailure;
                // The water callback guard must be present and have nothing pending; when capture
                // succeeds but suppressions are pending, waterFailure is null and the fixed
                // message is used.
                if (!IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(
                        env, ownedReferences, true, out report.beforeWaterCallbackGuard,
                        out waterFailure) ||
                    report.beforeWaterCallbackGuard.pendingCount != 0)
                {
                    report.failure = waterFailure ?? "Water callback guard has pending suppression state.";
                    return SerializeSource(report, started, env);
                }
                // The callback list is copied, so this before-snapshot is separate from the
                // attestation object used in the loop.
                report.beforeCallbackGuards =
                    new List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor>(
                        callbacks.callbacks);
                string attestationFailure;
                // Runs the caller's hook together with the callback and producer checks, once here
                // and twice in every loop pass.
                if (!TryValidateSourceExternalState(env, lightingChunks, callbacks,
                        validateInputs, producer, out attestationFailure))
                {
                    report.failure = attestationFailure;
                    return SerializeSource(report, started, env);
                }

                // The lightmap step is found by reflection; without an exact parameterless void
                // method of this name nothing is run and the outcome is reported as a native
                // failure.
                MethodInfo lightmapMethod = FindExactNoArgumentVoid(
                    env.GetType(), "ProcessLightmapUpdates");
                if (lightmapMethod == null)
                {
                    report.outcome = "native-operation-failed";
                    report.failure = "Exact private ProcessLightmapUpdates() method is unavailable.";
                    return SerializeSource(report, started, env);
                }
                string readFailure;
                if (!TryReadSourceQueueState(env, scope, ownedReferences,
                        out report.before, out report.beforeQueueInputs, out readFailure))
                {
                    report.outcome = "unsupported-input";
                    report.failure = readFailure;
                    return SerializeSource(report, started, env);
                }
                // Seeding after with a copy of before lets the loop condition see the initial
                // pending queues.
                report.after = CopyState(report.before);
                report.initialChunkStates = CaptureSourceChunkStates(scope);
                CaptureSourceLightingPayloads(lightingChunks, report.beforeLightingPayloads);
                // The deadline is absolute on the environment stopwatch; for example, started 1000
                // with a 5000 ms timeout gives a deadline at 6000 ms.
                long ownDeadline = started + timeoutMilliseconds;
                report.topologyUnchanged = true;
                // Each pass checks the bounds, re-validates, re-reads the queues, invokes the
                // native step once, then re-validates and re-reads again. For example, with
                // maxIterations 3 and queues that empty after the second call, iterations ends at
                // 2 and the loop exits on its condition.
                while (HasPendingSourceLightQueues(report.after))
                {
                    // The iteration bound is checked before the next call, so at most
                    // maxIterations native calls are made.
                    if (report.iterations >= maxIterations ||
                        env.stopWatch.ElapsedMilliseconds >= ownDeadline)
                    {
                        report.outcome = "incomplete";
                        report.failure = "Source lighting drain reached its cooperative iteration or time bound.";
                        break;
                    }
                    string topologyFailure;
                    int markers;
                    // Topology, settings, resident graph and marker count must all be unchanged
                    // before the native call; the first non-null failure text wins, falling back
                    // to a fixed message for a changed marker count.
                    if (!ValidateTopology(env, scope, report.topology,
                            report.globalIllumination, report.noLightValue,
                            report.lightSunAttenuation, report.lightSunAttenUnderground,
                            out topologyFailure) ||
                        !IxdeZaFiniteLightingBundle.TryValidateLiveResidentGraph(
                            env, lightingChunks, out markers, out graphFailure) ||
                        markers != report.nullCacheMarkers)
                    {
                        report.topologyUnchanged = false;
                        report.outcome = "unsupported-input";
                        report.failure = topologyFailure ??
                            graphFailure ?? "Resident cache marker inventory changed.";
                        break;
                    }
                    if (!TryValidateSourceExternalState(env, lightingChunks,
                            callbacks, validateInputs, producer, out attestationFailure))
                    {
                        report.outcome = "unsupported-input";
                        report.failure = attestationFailure;
                        break;
                    }
                    if (!TryReadSourceQueueState(env, scope, ownedReferences,
                            out report.after, out report.afterQueueInputs, out readFailure))
                    {
                        report.outcome = "unsupported-input";
                        report.failure = readFailure;
                        break;
                    }
                    // Queues can empty between passes, so this re-read avoids a needless native
                    // call and an extra iteration.
                    if (!HasPendingSourceLightQueues(report.after)) break;
                    // The iteration is counted before the call, so a call that throws still
                    // counts.
                    report.iterations++;
                    try
                    {
                        lightmapMethod.Invoke(env, null);
                    }
                    catch (Exception exception)
                    {
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(exception);
                        break;
                    }
                    // A single native call can overrun the deadline, so time is checked right
                    // after it, before any further validation.
                    if (env.stopWatch.ElapsedMilliseconds >= ownDeadline)
                    {
                        report.outcome = "incomplete";
                        report.failure = "Source lighting drain exceeded its cooperative time bound after a native call.";
                        break;
                    }
                    // The same checks are repeated after the call so that changes made by the
                    // native step itself are detected.
                    if (!ValidateTopology(env, scope, report.topology,
                            report.globalIllumination, report.noLightValue,
                            report.lightSunAttenuation, report.lightSunAttenUnderground,
                            out topologyFailure) ||
                        !IxdeZaFiniteLightingBundle.TryValidateLiveResidentGraph(
                            env, lightingChunks, out markers, out graphFailure) ||
                        markers != report.nullCacheMarkers)
                    {
                        report.topologyUnchanged = false;
                        report.outcome = "unsupported-input";
                        report.failure = topologyFailure ??
                            graphFailure ?? "Resident cache marker inventory changed.";
                        break;
                    }
                    if (!TryValidateSourceExternalState(env, lightingChunks,
                            callbacks, validateInputs, producer, out attestationFailure))
                    {
                        report.outcome = "unsupported-input";
                        report.failure = attestationFailure;
                        break;
                    }
                    if (!TryReadSourceQueueState(env, scope, ownedReferences,
                            out report.after, out report.afterQueueInputs, out readFailure))
                    {
                        report.outcome = "unsupported-input";
                        report.failure = readFailure;
                        break;
                    }
                    // Reaching the deadline only stops the loop while queues are still pending; if
                    // they are empty the loop ends normally.
                    if (env.stopWatch.ElapsedMilliseconds >= ownDeadline &&
                        HasPendingSourceLightQueues(report.after))
                    {
                        report.outcome = "incomplete";
                        report.failure = "Source lighting drain reached its cooperative time bound with queues pending.";
                        break;
                    }
                }

                QueueState finalState;
                List<LightQueueInput> finalInputs;
                // A final read refreshes the after state whatever way the loop ended; a read
                // failure is recorded only if no earlier failure exists, so the first cause is
                // kept.
                if (TryReadSourceQueueState(env, scope, ownedReferences,
                        out finalState, out finalInputs, out readFailure))
                {
                    report.after = finalState;
                    report.afterQueueInputs = finalInputs;
                }
                else if (report.failure == null)
                {
                    report.outcome = "unsupported-input";
                    report.failure = readFailure;
                }
                IxdeZaEmissiveLightingCallbacks.Attestation afterCallbacks;
                string afterCallbackFailure;
                // After-drain callback and water snapshots follow the same rule: each failure is
                // recorded only when nothing has failed before.
                if (IxdeZaEmissiveLightingCallbacks.TryCapture(
                        env, out afterCallbacks, out afterCallbackFailure))
                {
                    report.afterCallbackGuards =
                        new List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor>(
                            afterCallbacks.callbacks);
                }
                else if (report.failure == null)
                {
                    report.outcome = "unsupported-input";
                    report.failure = afterCallbackFailure;
                }
                string afterWaterFailure;
                if (IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(
                        env, ownedReferences, true, out report.afterWaterCallbackGuard,
                        out afterWaterFailure))
                {
                    // Pending water suppressions after the drain count as a failure even though
                    // the guard itself was captured.
                    if (report.afterWaterCallbackGuard.pendingCount != 0 && report.failure == null)
                    {
                        report.outcome = "unsupported-input";
                        report.failure = "Water callback guard has pending suppression state after drain.";
                    }
                }
                else if (report.failure == null)
                {
                    report.outcome = "unsupported-input";
                    report.failure = afterWaterFailure;
                }
                // Final chunk states and lighting payloads are captured on every non-exception
                // path, including failures, so the report always shows before and after.
                report.finalChunkStates = CaptureSourceChunkStates(scope);
                CaptureSourceLightingPayloads(lightingChunks, report.afterLightingPayloads);
                if (report.failure == null)
                {
                    // Success requires all four source queues to be zero; with no earlier failure,
                    // any remaining entry turns the outcome into incomplete.
                    report.completed = report.after.sunRemoval == 0 &&
                        report.after.sunSpread == 0 &&
                        report.after.torchRemoval == 0 &&
                        report.after.torchSpread == 0;
                    report.outcome = report.completed ? "completed" : "incomplete";
                    if (!report.completed)
                        report.failure = "One or more native source light queues remain pending.";
                }
                return SerializeSource(report, started, env);
            }
            catch (Exception exception)
            {
                // Any unexpected exception, including from the checks before the loop, is reported
                // as a native failure with whatever the report held so far.
                report.outcome = "native-operation-failed";
                report.failure = DescribeException(exception);
                return SerializeSource(report, started, env);
            }
        }
    }
}
