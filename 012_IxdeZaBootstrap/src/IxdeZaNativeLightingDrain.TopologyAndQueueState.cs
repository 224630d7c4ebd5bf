/*
 * Checks and records the lighting state of a fixed set of resident VoxelPlay chunks while native
 * lighting queues are drained. The topology checks rebuild each chunk's six-neighbour boundary
 * from its live neighbour links. They compare that boundary, along with chunk identity, population
 * and the lighting globals, against what was captured beforehand. The queue readers pull render,
 * mesh, light-queue and water counts out of the environment, partly through reflection, under
 * fixed capture bounds, and fill report snapshots with initial and latest chunk states. The
 * source-drain helpers check the execution context and external state, and hash each chunk's light
 * bytes into payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static partial class IxdeZaNativeLightingDrain
    {
        /// <summary>
        /// Builds the boundary record for one chunk. The chunk's grid coordinate must resolve, and
        /// each non-null neighbour link must point at the exact chunk object that scope holds for
        /// the adjacent coordinate.
        /// </summary>
        private static bool TryBoundary(VoxelChunk chunk, Dictionary<string, ChunkIdentity> scope, out ChunkBoundary boundary, out string failure)
        {
            int x;
            int y;
            int z;
            if (!TryChunkCoordinate(chunk.position, out x, out y, out z))
            {
                boundary = null;
                failure = "Chunk has non-finite, out-of-range, or non-center-aligned native coordinates.";
                return false;
            }
            // isExterior is always false here, so SameBoundary only ever compares false with false
            // for boundaries built by this method.
            boundary = new ChunkBoundary
            {
                x = x,
                y = y,
                z = z,
                isAboveSurface = chunk.isAboveSurface,
                isExterior = false
            };
            failure = null;
            // The chain short-circuits at the first neighbour that fails. On that path boundary is
            // already non-null but only partly filled, and failure names the offending coordinate.
            // Offsets are top y+1, bottom y-1, left x-1, right x+1, forward z+1 and back z-1.
            return Neighbour(chunk.top, x, y + 1, z, scope, out boundary.top, out failure) &&
                Neighbour(chunk.bottom, x, y - 1, z, scope, out boundary.bottom, out failure) &&
                Neighbour(chunk.left, x - 1, y, z, scope, out boundary.left, out failure) &&
                Neighbour(chunk.right, x + 1, y, z, scope, out boundary.right, out failure) &&
                Neighbour(chunk.forward, x, y, z + 1, scope, out boundary.forward, out failure) &&
                Neighbour(chunk.back, x, y, z - 1, scope, out boundary.back, out failure);
        }

        /// <summary>
        /// Resolves one neighbour link to the coordinate string stored in a boundary. A missing
        /// neighbour is recorded as the literal "null", so two boundaries agree only if the same
        /// links are absent.
        /// </summary>
        private static bool Neighbour(VoxelChunk neighbour, int x, int y, int z, Dictionary<string, ChunkIdentity> scope, out string value, out string failure)
        {
            failure = null;
            value = "null";
            // The cast to object forces a plain reference test, so any overloaded equality on the
            // chunk type is bypassed.
            if ((object)neighbour == null) return true;
            var coordinate = Coord(x, y, z);
            ChunkIdentity expected;
            // Matching by reference as well as by coordinate rejects a different chunk object that
            // happens to sit at an expected coordinate.
            if (!scope.TryGetValue(coordinate, out expected) || !ReferenceEquals(expected.chunk, neighbour))
            {
                failure = "Non-null neighbor lies outside the captured scope or has an unexpected coordinate: " + coordinate;
                return false;
            }
            value = coordinate;
            return true;
        }

        /// <summary>
        /// Re-reads the environment's chunk list and requires that it is still exactly the captured
        /// scope. That means the same count, the same objects at the same coordinates and
        /// positions, populated with a full voxel array, no light sources, an unchanged neighbour
        /// boundary and unchanged lighting globals. The first mismatch returns false with a
        /// message.
        /// </summary>
        private static bool ValidateTopology(VoxelPlayEnvironment env, List<ChunkIdentity> original, List<ChunkBoundary> capturedBoundary, bool globalIllumination, int noLightValue, int lightSunAttenuation, bool lightSunAttenUnderground, out string failure)
        {
            failure = null;
            var currentChunks = env.GetChunks(ChunkModifiedFilter.None);
            // A count mismatch fails at once, before any per-chunk work. A null list is treated
            // the same way.
            if (currentChunks == null || currentChunks.Count != original.Count)
            {
                failure = "Chunk scope changed during lighting drain.";
                return false;
            }
            var byCoordinate = new Dictionary<string, ChunkIdentity>(StringComparer.Ordinal);
            // Add throws if two captured identities share a coordinate string, so the captured
            // scope must hold unique coordinates.
            foreach (var o in original) byCoordinate.Add(o.coordinate, o);
            var observed = new HashSet<VoxelChunk>(new ChunkReferenceComparer());
            foreach (var chunk in currentChunks)
            {
                if (chunk == null || chunk == (VoxelChunk)null)
                {
                    failure = "Null chunk appeared during lighting drain.";
                    return false;
                }
                int x;
                int y;
                int z;
                if (!TryChunkCoordinate(chunk.position, out x, out y, out z))
                {
                    failure = "Chunk has non-finite, out-of-range, or non-center-aligned native coordinates.";
                    return false;
                }
                var coordinate = Coord(x, y, z);
                ChunkIdentity expected;
                // All identity conditions share one message. The chunk must be the captured
                // object, keep the captured position, and still hold exactly VoxelCountPerChunk
                // voxels.
                if (!byCoordinate.TryGetValue(coordinate, out expected) || !ReferenceEquals(expected.chunk, chunk) || !SamePosition(expected.position, chunk.position) || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != VoxelCountPerChunk)
                {
                    failure = "Chunk identity, position, or population changed during lighting drain: " + coordinate;
                    return false;
                }
                // The comparer tests references, so the same chunk object listed twice is caught
                // even when every other check passes.
                if (!observed.Add(chunk))
                {
                    failure = "Duplicate chunk object in current scope: " + coordinate;
                    return false;
                }
                if (chunk.lightSources != null && chunk.lightSources.Count > 0)
                {
                    failure = "Unsupported lightSources appeared during lighting drain: " + coordinate;
                    return false;
                }
                ChunkBoundary newBoundary;
                // The neighbour check uses byCoordinate, the captured scope, so a link to any
                // chunk outside the original capture fails here.
                if (!TryBoundary(chunk, byCoordinate, out newBoundary, out failure)) return false;
                // This is a linear search per chunk, keyed on grid coordinates only. The full
                // boundary comparison happens in SameBoundary.
                var oldBoundary = capturedBoundary.FirstOrDefault(b => b.x == newBoundary.x && b.y == newBoundary.y && b.z == newBoundary.z);
                if (oldBoundary == null || !SameBoundary(oldBoundary, newBoundary))
                {
                    failure = "Neighbor topology or lighting classification changed during lighting drain: " + coordinate;
                    return false;
                }
            }
            // Requires one distinct observed object for every captured identity.
            if (observed.Count != original.Count) { failure = "A chunk disappeared from the captured scope."; return false; }
            // These globals are compared against the values recorded in the report when the drain
            // began. Any change means the light values were produced under a different lighting
            // definition.
            if (env.globalIllumination != globalIllumination || env.noLightValue != noLightValue || env.world.lightSunAttenuation != lightSunAttenuation || env.world.lightSunAttenUnderground != lightSunAttenUnderground)
            {
                failure = "Lighting definition globals changed during the native drain.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// This overload and the next one only unpack the lighting globals recorded in the
        /// respective report type.
        /// </summary>
        private static bool ValidateTopology(VoxelPlayEnvironment env, List<ChunkIdentity> original, List<ChunkBoundary> capturedBoundary, Report report, out string failure)
        {
            return ValidateTopology(env, original, capturedBoundary, report.globalIllumination, report.noLightValue, report.lightSunAttenuation, report.lightSunAttenUnderground, out failure);
        }

        private static bool ValidateTopology(VoxelPlayEnvironment env, List<ChunkIdentity> original, List<ChunkBoundary> capturedBoundary, PublicationReport report, out string failure)
        {
            return ValidateTopology(env, original, capturedBoundary, report.globalIllumination, report.noLightValue, report.lightSunAttenuation, report.lightSunAttenUnderground, out failure);
        }

        /// <summary>
        /// Compares boundaries field by field, using ordinal string equality for the six neighbour
        /// coordinates. Grid coordinates are not compared here, because the caller already matched
        /// on them.
        /// </summary>
        private static bool SameBoundary(ChunkBoundary a, ChunkBoundary b)
        {
            return a.isAboveSurface == b.isAboveSurface && a.isExterior == b.isExterior &&
                a.top == b.top && a.bottom == b.bottom && a.left == b.left &&
                a.right == b.right && a.forward == b.forward && a.back == b.back;
        }

        /// <summary>
        /// Requires the environment to be initialised but disabled, in server mode, and generating
        /// synchronously. The caller must also be on the environment's recorded main thread, and
        /// effectiveGlobalIllumination must read true.
        /// </summary>
        private static bool TryValidateSourceExecutionContext(VoxelPlayEnvironment env, out string failure)
        {
            failure = null;
            try
            {
                var type = env.GetType();
                if (env.enabled || !env.serverMode || env.multiThreadGeneration)
                {
                    failure = "Source queue drain requires an initialized disabled synchronous server environment.";
                    return false;
                }
                // mainThread is read through reflection. A missing field, or a field whose type is
                // not assignable to Thread, counts as a null thread and fails the check.
                var mainThreadField = FindField(type, "mainThread");
                var mainThread = mainThreadField != null && typeof(Thread).IsAssignableFrom(mainThreadField.FieldType) ? (Thread)mainThreadField.GetValue(env) : null;
                if (mainThread == null || mainThread != Thread.CurrentThread)
                {
                    failure = "Source queue drain must run on the initialized native main thread.";
                    return false;
                }
                var effective = FindProperty(type, "effectiveGlobalIllumination");
                // The property must exist and be exactly bool before it is unboxed, so an
                // unexpected shape fails the check instead of throwing.
                if (effective == null || effective.PropertyType != typeof(bool) || !(bool)effective.GetValue(env, null))
                {
                    failure = "Effective global illumination must be enabled.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = "Source execution context could not be attested: " + DescribeException(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs a fixed sequence of preconditions and stops at the first failure. The sequence is:
        /// execution context, input validation, the caller's own input attestation, callback
        /// identity, the water seam guard, and finally the resident external state, which must be
        /// at the Published generation stage.
        /// </summary>
        private static bool TryValidateSourceExternalState(VoxelPlayEnvironment env, List<VoxelChunk> chunks, IxdeZaEmissiveLightingCallbacks.Attestation callbacks, Func<string> validateInputs, IxdeZaNativeProducerSettlement.State expectedProducer, out string failure)
        {
            failure = null;
            if (!TryValidateSourceExecutionContext(env, out failure))
            {
                return false;
            }
            string failureForTry = ValidateInputs(env, VoxelCountPerChunk, 30000, false);
            if (failureForTry != null)
            {
                failure = failureForTry;
                return false;
            }
            if (!TryInputAttestation(validateInputs, out failure))
            {
                return false;
            }
            if (!IxdeZaEmissiveLightingCallbacks.IsSame(env, callbacks, out failure))
            {
                return false;
            }
            // The producer set compares by reference, so the water observation is scoped to these
            // exact chunk objects.
            var producerSet = new HashSet<VoxelChunk>(chunks, new ChunkReferenceComparer());
            IxdeZaNativeWaterSeamObservation.Snapshot waterSnapshot;
            if (!IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(env, producerSet, true, out waterSnapshot, out failure))
            {
                return false;
            }
            // A captured snapshot is not enough on its own: the guard must also be attached to
            // this environment, have verified its policy, and hold no pending suppressions.
            if (!waterSnapshot.policyPresenceVerified || !waterSnapshot.attached || !waterSnapshot.environmentMatched || waterSnapshot.pendingCount != 0)
            {
                failure = "Water callback guard is detached, mismatched, or has pending suppressions.";
                return false;
            }
            if (!TryValidateDeclaredResidentExternalState(env, chunks, true, callbacks, expectedProducer, IsekaiLandmarkGenerator.GenerationLifecycleState.Published, out failure))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the render, mesh, light-queue and water counters for a source drain and collects
        /// the captured light-queue nodes into inputs. On failure, state and inputs may hold values
        /// that were read before the failing step.
        /// </summary>
        private static bool TryReadSourceQueueState(VoxelPlayEnvironment env, List<ChunkIdentity> scope, HashSet<VoxelChunk> inScope, out QueueState state, out List<LightQueueInput> inputs, out string failure)
        {
            state = new QueueState();
            inputs = new List<LightQueueInput>();
            failure = null;
            try
            {
                state.pendingLightmaps = scope.Count(c => c.chunk.needsLightmapRebuild);
                state.renderQueue = env.chunksInRenderQueueCount;
                state.meshQueue = env.chunksInMeshQueueCount;
                // Negative counters are rejected before the render queue is walked. Passing null
                // as the capture list validates the queue without recording its entries.
                if (state.renderQueue < 0 || state.meshQueue < 0 || !TryValidateRenderQueue(env, inScope, state.renderQueue, null, out failure))
                {
                    if (failure == null) failure = "Invalid native render or mesh queue count.";
                    return false;
                }
                var linked = FindField(env.GetType(), "linkedChunks")?.GetValue(env) as Array;
                // Every resident chunk may still need to be enqueued, so the current queue plus
                // the scope must fit in linkedChunks with one slot to spare. For example, with 101
                // slots and 40 chunks, a queue of 60 passes (60 + 40 = 100) and a queue of 61
                // fails.
                if (linked == null || state.renderQueue + scope.Count > linked.Length - 1)
                {
                    failure = "Native render queue lacks bounded headroom for the fixed resident scope.";
                    return false;
                }
                long total = 0;
                for (int q = 0; q < LightQueueFields.Length; q++)
                {
                    int count;
                    if (!TryReadFastListCount(env, LightQueueFields[q], out count))
                    {
                        failure = "Missing or unreadable native light queue counter: " + LightQueueFields[q];
                        return false;
                    }
                    // The total is kept as a long so that the sum across all queues cannot
                    // overflow. The 65536 limit applies to that running sum, not to each queue
                    // separately.
                    total += count;
                    if (count < 0 || total > 65536 || !TryCaptureLightQueue(env, LightQueueFields[q], count, inScope, inputs, out failure))
                    {
                        if (failure == null) failure = "Native source light queues exceed the 65536-node capture bound.";
                        return false;
                    }
                    // q indexes LightQueueFields, so SetLightQueueCount maps each counter to its
                    // QueueState slot by position in that array.
                    SetLightQueueCount(state, q, count);
                }
                foreach (var input in inputs)
                {
                    // Only entries flagged with hasRemovalLight are range-checked. A removal level
                    // of 0 or 16 fails.
                    if (input.hasRemovalLight && (input.removalLight < 1 || input.removalLight > 15))
                    {
                        failure = "Source removal queue contains light outside 1..15.";
                        return false;
                    }
                }
                state.waterSources = env.WaterFloodSourceCount;
                return true;
            }
            catch (Exception ex)
            {
                failure = "Source queue state could not be captured: " + DescribeException(ex);
                return false;
            }
        }


        /// <summary>
        /// Returns true only when at least one of the four sun or torch queues is non-zero. Render,
        /// mesh, water and pending lightmap counts are ignored, and a null state reads as no
        /// pending work.
        /// </summary>
        private static bool HasPendingSourceLightQueues(QueueState state)
        {
            return state != null && (state.sunRemoval != 0 || state.sunSpread != 0 ||
                state.torchRemoval != 0 || state.torchSpread != 0);
        }

        /// <summary>
        /// Walks from the given type up through its base types and returns the first instance
        /// method with no parameters and a void return. Because DeclaredOnly is used, a declaration
        /// on a derived type wins over one on a base type. A static or non-void match at one level
        /// is skipped, and the search continues upward.
        /// </summary>
        private static MethodInfo FindExactNoArgumentVoid(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                var method = current.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && !method.IsStatic && method.ReturnType == typeof(void)) return method;
            }
            return null;
        }

        /// <summary>
        /// Appends one payload per chunk: its grid coordinate, its voxel count, and the SHA-256 of
        /// the light byte of every voxel, in array order.
        /// </summary>
        private static void CaptureSourceLightingPayloads(List<VoxelChunk> chunks, List<SourceLightingPayload> output)
        {
            foreach (var chunk in chunks)
            {
                int x, y, z;
                if (!TryChunkCoordinate(chunk.position, out x, out y, out z) ||
                    chunk.voxels == null || chunk.voxels.Length != VoxelCountPerChunk)
                {
                    // A malformed chunk throws, and any payloads added for earlier chunks remain
                    // in output.
                    throw new InvalidOperationException("Source lighting payload scope changed or became malformed.");
                }
                var bytes = new byte[chunk.voxels.Length];
                for (int index = 0; index < bytes.Length; index++) bytes[index] = chunk.voxels[index].light;
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    output.Add(new SourceLightingPayload
                    {
                        x = x, y = y, z = z, voxelCount = bytes.Length,
                        lightBytesSha256 = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant()
                    });
                }
            }
        }

        /// <summary>
        /// Records the per-chunk flags without scanning voxels. occupied is set to -1, a value that
        /// CaptureChunkState, which counts voxels from zero, never produces.
        /// </summary>
        private static List<ChunkLightingState> CaptureSourceChunkStates(List<ChunkIdentity> scope)
        {
            var states = new List<ChunkLightingState>(scope.Count);
            foreach (var identity in scope)
            {
                var chunk = identity.chunk;
                int x, y, z;
                if (!TryChunkCoordinate(chunk.position, out x, out y, out z)) throw new InvalidOperationException("Source chunk coordinates changed during state capture.");
                states.Add(new ChunkLightingState
                {
                    x = x, y = y, z = z, isPopulated = chunk.isPopulated,
                    needsLightmapRebuild = chunk.needsLightmapRebuild,
                    needsMeshRebuild = chunk.needsMeshRebuild, inqueue = chunk.inqueue,
                    renderState = (int)chunk.renderState, ignoreFrustum = chunk.ignoreFrustum,
                    renderingFrame = chunk.renderingFrame, visibleInFrustum = chunk.visibleInFrustum,
                    frustumCheckIteration = chunk.frustumCheckIteration,
                    occupied = -1
                });
            }
            return states;
        }

        /// <summary>
        /// started must be a reading from the same stopwatch. The difference is clamped at zero,
        /// and elapsedMilliseconds is left unchanged when there is no environment or stopwatch.
        /// </summary>
        private static string SerializeSource(SourceQueueDrainReport report, long started, VoxelPlayEnvironment env)
        {
            if (env != null && env.stopWatch != null) report.elapsedMilliseconds = Math.Max(0, env.stopWatch.ElapsedMilliseconds - started);
            return JsonUtility.ToJson(report, true);
        }

        /// <summary>
        /// Reads the queue counters and fills the report's latest snapshots, plus the initial
        /// snapshots when captureInitialQueue is true. Every failure path replaces state with a
        /// fresh QueueState, and the report is written only after all captures succeed, so a failed
        /// read leaves the report untouched.
        /// </summary>
        private static bool TryReadState(VoxelPlayEnvironment env, List<ChunkIdentity> scope, Report report, bool captureInitialQueue, out QueueState state, out string failure)
        {
            state = new QueueState();
            failure = null;
            try
            {
                state.pendingLightmaps = scope.Count(c => c.chunk.needsLightmapRebuild);
                state.renderQueue = env.chunksInRenderQueueCount;
                state.meshQueue = env.chunksInMeshQueueCount;
                var scopeSet = new HashSet<VoxelChunk>(scope.Select(c => c.chunk), new ChunkReferenceComparer());
                var queueCapture = new List<RenderQueueEntry>();
                if (state.renderQueue < 0 || !TryValidateRenderQueue(env, scopeSet, state.renderQueue, queueCapture, out failure)) { if (failure == null) failure = "Invalid native render queue count."; state = new QueueState(); return false; }
                // The light-node bound is the smaller of 12,000,000 and four nodes per voxel of
                // scope, and the 65536 check further below also applies. An empty scope gives a
                // bound of zero, so a single queued node fails.
                long maxCapture = Math.Min(12000000, scope.Count * (long)VoxelCountPerChunk * 4);
                long total = 0;
                var lightQueueInputs = new List<LightQueueInput>();
                for (int q = 0; q < LightQueueFields.Length; q++)
                {
                    int count;
                    if (!TryReadFastListCount(env, LightQueueFields[q], out count))
                    {
                        failure = "Missing or unreadable native light queue counter: " + LightQueueFields[q];
                        state = new QueueState();
                        return false;
                    }
                    total += count;
                    if (total > maxCapture || total > 65536 || !TryCaptureLightQueue(env, LightQueueFields[q], count, scopeSet, lightQueueInputs, out failure))
                    {
                        if (failure == null) failure = "Native light queue exceeds the 65536-node capture bound.";
                        state = new QueueState();
                        return false;
                    }
                    SetLightQueueCount(state, q, count);
                }
                state.waterSources = env.WaterFloodSourceCount;
                IxdeZaNativeMeshObservation.Snapshot meshSnapshot;
                if (!IxdeZaNativeMeshObservation.TryCapture(env, scopeSet, out meshSnapshot, out failure)) { state = new QueueState(); return false; }
                // CaptureChunkState throws on unresolved coordinates. The catch below turns that
                // into a failure with a reset state.
                var chunkStates = CaptureChunkStates(scope);
                SchedulerAdmission schedulerAdmission;
                if (!TryCaptureSchedulerAdmission(env, out schedulerAdmission, out failure)) { state = new QueueState(); return false; }
                report.latestSchedulerAdmission = schedulerAdmission;
                report.latestRenderQueue = queueCapture;
                // The initial lists are copied, so each later read replaces the latest lists
                // without touching the initial ones.
                if (captureInitialQueue) report.initialRenderQueue = new List<RenderQueueEntry>(queueCapture);
                if (captureInitialQueue) report.initialMeshObservation = meshSnapshot;
                report.latestMeshObservation = meshSnapshot;
                if (captureInitialQueue) report.initialChunkStates = new List<ChunkLightingState>(chunkStates);
                report.latestChunkStates = chunkStates;
                if (captureInitialQueue) report.initialLightQueueInputs = new List<LightQueueInput>(lightQueueInputs);
                report.latestLightQueueInputs = new List<LightQueueInput>(lightQueueInputs);
                return true;
            }
            catch (Exception ex) { failure = DescribeException(ex); state = new QueueState(); return false; }
        }

        /// <summary>
        /// Does the same work as the Report overload but records no scheduler admission. When
        /// captureInitialQueue is true, the render-queue entries are captured straight into
        /// report.initialRenderQueue, and no latest render queue is kept.
        /// </summary>
        private static bool TryReadState(VoxelPlayEnvironment env, List<ChunkIdentity> scope, PublicationReport report, bool captureInitialQueue, out QueueState state, out string failure)
        {
            state = new QueueState();
            failure = null;
            try
            {
                state.pendingLightmaps = scope.Count(c => c.chunk.needsLightmapRebuild);
                state.renderQueue = env.chunksInRenderQueueCount;
                state.meshQueue = env.chunksInMeshQueueCount;
                var scopeSet = new HashSet<VoxelChunk>(scope.Select(c => c.chunk), new ChunkReferenceComparer());
                if (state.renderQueue < 0 || !TryValidateRenderQueue(env, scopeSet, state.renderQueue, captureInitialQueue ? report.initialRenderQueue : null, out failure)) { if (failure == null) failure = "Invalid native render queue count."; state = new QueueState(); return false; }
                long maxCapture = Math.Min(12000000, scope.Count * (long)VoxelCountPerChunk * 4);
                long total = 0;
                var lightQueueInputs = new List<LightQueueInput>();
                for (int q = 0; q < LightQueueFields.Length; q++)
                {
                    int count;
                    if (!TryReadFastListCount(env, LightQueueFields[q], out count))
                    {
                        failure = "Missing or unreadable native light queue counter: " + LightQueueFields[q];
                        state = new QueueState();
                        return false;
                    }
                    total += count;
                    if (total > maxCapture || total > 65536 || !TryCaptureLightQueue(env, LightQueueFields[q], count, scopeSet, lightQueueInputs, out failure))
                    {
                        if (failure == null) failure = "Native light queue exceeds the 65536-node capture bound.";
                        state = new QueueState();
                        return false;
                    }
                    SetLightQueueCount(state, q, count);
                }
                state.waterSources = env.WaterFloodSourceCount;
                IxdeZaNativeMeshObservation.Snapshot meshSnapshot;
                if (!IxdeZaNativeMeshObservation.TryCapture(env, scopeSet, out meshSnapshot, out failure)) { state = new QueueState(); return false; }
                var chunkStates = CaptureChunkStates(scope);
                if (captureInitialQueue) report.initialMeshObservation = meshSnapshot;
                report.latestMeshObservation = meshSnapshot;
                if (captureInitialQueue) report.initialChunkStates = new List<ChunkLightingState>(chunkStates);
                report.latestChunkStates = chunkStates;
                if (captureInitialQueue) report.initialLightQueueInputs = new List<LightQueueInput>(lightQueueInputs);
                report.latestLightQueueInputs = new List<LightQueueInput>(lightQueueInputs);
                return true;
            }
            catch (Exception ex) { failure = DescribeException(ex); state = new QueueState(); return false; }
        }

        /// <summary>
        /// Keeps scope order, so the states line up index by index with the captured identities.
        /// </summary>
        private static List<ChunkLightingState> CaptureChunkStates(List<ChunkIdentity> scope)
        {
            var states = new List<ChunkLightingState>(scope.Count);
            foreach (var identity in scope) states.Add(CaptureChunkState(identity.chunk));
            return states;
        }

        /// <summary>
        /// Snapshots one chunk's coordinate, flags and render bookkeeping, and counts the voxels
        /// whose hasContent is true. A null voxel array yields zero.
        /// </summary>
        private static ChunkLightingState CaptureChunkState(VoxelChunk chunk)
        {
            int x, y, z;
            if (!TryChunkCoordinate(chunk.position, out x, out y, out z)) throw new InvalidOperationException("Chunk has non-finite, out-of-range, or non-center-aligned native coordinates.");
            int occupied = 0;
            if (chunk.voxels != null)
            {
                for (int i = 0; i < chunk.voxels.Length; i++)
                {
                    if (chunk.voxels[i].hasContent) occupied++;
                }
            }
            return new ChunkLightingState
            {
                x = x,
                y = y,
                z = z,
                isPopulated = chunk.isPopulated,
                needsLightmapRebuild = chunk.needsLightmapRebuild,
                needsMeshRebuild = chunk.needsMeshRebuild,
                inqueue = chunk.inqueue,
                renderState = (int)chunk.renderState,
                ignoreFrustum = chunk.ignoreFrustum,
                renderingFrame = chunk.renderingFrame,
                visibleInFrustum = chunk.visibleInFrustum,
                frustumCheckIteration = chunk.frustumCheckIteration,
                occupied = occupied
            };
        }
    }
}
