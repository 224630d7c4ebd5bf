using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public static partial class IxdeZaNativeLightingDrain
    {
        /// <summary>
        /// A reflected native call wraps its real fault, so the innermost single cause is named:
        /// its type and message.
        /// </summary>
        private static string DescribeException(Exception exception)
        {
            if (exception == null) return "Unknown failure.";
            while ((exception is TargetInvocationException || exception is TypeInitializationException) && exception.InnerException != null)
                exception = exception.InnerException;
            AggregateException aggregate = exception as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1) return DescribeException(aggregate.InnerExceptions[0]);
            return exception.GetType().Name + ": " + exception.Message;
        }

        private static string Serialize(Report report, long started, VoxelPlayEnvironment env)
        {
            // Elapsed time stays unchanged without an environment or stopwatch and never goes
            // negative.
            if (env != null && env.stopWatch != null) report.elapsedMilliseconds = Math.Max(0, env.stopWatch.ElapsedMilliseconds - started);
            return JsonUtility.ToJson(report, true);
        }

        private static string Serialize(PublicationReport report, long started, VoxelPlayEnvironment env)
        {
            if (env != null && env.stopWatch != null) report.elapsedMilliseconds = Math.Max(0, env.stopWatch.ElapsedMilliseconds - started);
            return JsonUtility.ToJson(report, true);
        }

        /// <summary>
        /// A native chunk sits at its centre, coordinate × 16 + 8 on each axis. The position must
        /// be finite, exactly centred, and its coordinate inside the signed 24-bit (x, z) and
        /// 16-bit (y) ranges.
        /// </summary>
        private static bool TryChunkCoordinate(Vector3d position, out int x, out int y, out int z)
        {
            x = y = z = 0;
            double fx = Math.Floor(position.x / 16.0), fy = Math.Floor(position.y / 16.0), fz = Math.Floor(position.z / 16.0);
            if (double.IsNaN(fx) || double.IsInfinity(fx) || double.IsNaN(fy) || double.IsInfinity(fy) || double.IsNaN(fz) || double.IsInfinity(fz)) return false;
            if (fx < MinChunkXz || fx > MaxChunkXz || fz < MinChunkXz || fz > MaxChunkXz || fy < MinChunkY || fy > MaxChunkY) return false;
            if (position.x != fx * 16.0 + 8.0 || position.y != fy * 16.0 + 8.0 || position.z != fz * 16.0 + 8.0) return false;
            x = (int)fx; y = (int)fy; z = (int)fz;
            return true;
        }

        private static string Coord(int x, int y, int z)
        {
            return x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Centres order the same way as their coordinates: x, then y, then z.
        /// </summary>
        private static int CompareCoordinates(ChunkIdentity a, ChunkIdentity b)
        {
            int compare = a.position.x.CompareTo(b.position.x);
            if (compare != 0) return compare;
            compare = a.position.y.CompareTo(b.position.y);
            return compare != 0 ? compare : a.position.z.CompareTo(b.position.z);
        }

        /// <summary>
        /// Bit-for-bit, so -0.0 against 0.0 or another NaN payload also counts as moved.
        /// </summary>
        private static bool SamePosition(Vector3d a, Vector3d b)
        {
            return BitConverter.DoubleToInt64Bits(a.x) == BitConverter.DoubleToInt64Bits(b.x) &&
                BitConverter.DoubleToInt64Bits(a.y) == BitConverter.DoubleToInt64Bits(b.y) &&
                BitConverter.DoubleToInt64Bits(a.z) == BitConverter.DoubleToInt64Bits(b.z);
        }

        private static QueueState CopyState(QueueState state)
        {
            if (state == null) return new QueueState();
            return new QueueState
            {
                pendingLightmaps = state.pendingLightmaps, renderQueue = state.renderQueue, meshQueue = state.meshQueue,
                sunRemoval = state.sunRemoval, sunSpread = state.sunSpread, torchRemoval = state.torchRemoval,
                torchSpread = state.torchSpread, waterSources = state.waterSources
            };
        }

        /// <summary>
        /// Each type level is searched with DeclaredOnly, so private members of base types are
        /// found and the most derived declaration wins.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, InstanceFlags | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(name, InstanceFlags | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0) return property;
            }
            return null;
        }

        /// <summary>
        /// The private render-queue pump: an instance CheckRenderChunkQueue(long) returning void.
        /// </summary>
        private static MethodInfo FindNativePump(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo method = current.GetMethod("CheckRenderChunkQueue", InstanceFlags | BindingFlags.DeclaredOnly, null, new Type[] { typeof(long) }, null);
                if (method != null && !method.IsStatic && method.ReturnType == typeof(void)) return method;
            }
            return null;
        }

        /// <summary>
        /// Lighting is drained when no scoped chunk awaits a lightmap, the four light queues are
        /// empty and nothing is left in the render queue that would light another chunk. A state
        /// never read (-1) is not drained.
        /// </summary>
        private static bool LightingQueuesDrained(QueueState state)
        {
            return state != null && state.pendingLightmaps == 0 && state.renderQueue == 0 &&
                state.sunRemoval == 0 && state.sunSpread == 0 && state.torchRemoval == 0 && state.torchSpread == 0;
        }

        /// <summary>
        /// Publication is drained when lighting is, the mesh queue is empty, the mesher has no
        /// updated chunk, active job or cursor gap, no scoped chunk still needs a mesh, and the
        /// water seam holds no pending suppression (with an absent policy, verified absent).
        /// </summary>
        private static bool PublicationQueuesDrained(QueueState state, IxdeZaNativeMeshObservation.Snapshot mesh, IxdeZaNativeWaterSeamObservation.Snapshot water, bool absentWaterPolicy)
        {
            if (!LightingQueuesDrained(state) || state.meshQueue != 0) return false;
            if (mesh == null || mesh.updatedChunks == null || mesh.activeJobs == null || mesh.scopeChunks == null ||
                mesh.updatedChunks.Count != 0 || mesh.activeJobs.Count != 0 ||
                mesh.generationCursor != mesh.lastCursor || mesh.uploadCursor != mesh.readyCursor ||
                mesh.scopeChunks.Any(chunk => chunk.needsMeshRebuild || chunk.needsLightmapRebuild))
                return false;
            if (water == null || !water.policyPresenceVerified || water.pendingCount != 0) return false;
            return absentWaterPolicy ? !water.attached : water.attached && water.environmentMatched;
        }

        private static void SetLightQueueCount(QueueState state, int queue, int count)
        {
            switch (queue)
            {
                case 0: state.sunRemoval = count; break;
                case 1: state.sunSpread = count; break;
                case 2: state.torchRemoval = count; break;
                case 3: state.torchSpread = count; break;
                default: throw new ArgumentOutOfRangeException("queue");
            }
        }

        /// <summary>
        /// The render queue is read through the chunks it marks: every resident chunk that is
        /// queued must belong to the scope, and their number must equal the native count. When
        /// capture is given, the queued chunks are appended to it in coordinate order.
        /// </summary>
        private static bool TryValidateRenderQueue(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, int count, List<RenderQueueEntry> capture, out string failure)
        {
            failure = null;
            List<VoxelChunk> resident = env.GetChunks();
            if (resident == null || scope == null) { failure = "Native render queue scope is unavailable."; return false; }
            var queued = new List<RenderQueueEntry>();
            foreach (VoxelChunk chunk in resident)
            {
                if ((object)chunk == null || !chunk.inqueue) continue;
                int x, y, z;
                if (!scope.Contains(chunk) || !TryChunkCoordinate(chunk.position, out x, out y, out z))
                {
                    failure = "Native render queue holds a chunk outside the captured scope.";
                    return false;
                }
                queued.Add(new RenderQueueEntry { x = x, y = y, z = z, renderState = (int)chunk.renderState, ignoreFrustum = chunk.ignoreFrustum });
            }
            if (count < 0 || queued.Count != count)
            {
                failure = "Native render queue count " + count.ToString(CultureInfo.InvariantCulture) + " differs from its " +
                    queued.Count.ToString(CultureInfo.InvariantCulture) + " queued resident chunks.";
                return false;
            }
            if (capture != null)
            {
                queued.Sort((a, b) =>
                {
                    int compare = a.x.CompareTo(b.x);
                    if (compare != 0) return compare;
                    compare = a.y.CompareTo(b.y);
                    return compare != 0 ? compare : a.z.CompareTo(b.z);
                });
                capture.AddRange(queued);
            }
            return true;
        }

        /// <summary>
        /// Reads the first count nodes of one native light queue (a list with open values and
        /// count). Every node must name a scoped chunk and a voxel inside it; removal nodes also
        /// carry the light level they remove.
        /// </summary>
        private static bool TryCaptureLightQueue(VoxelPlayEnvironment env, string name, int count, HashSet<VoxelChunk> scope, List<LightQueueInput> inputs, out string failure)
        {
            failure = null;
            FieldInfo queueField = FindField(env.GetType(), name);
            object queue = queueField == null ? null : queueField.GetValue(env);
            FieldInfo countField = queue == null ? null : FindField(queue.GetType(), "count");
            FieldInfo valuesField = queue == null ? null : FindField(queue.GetType(), "values");
            Array values = valuesField == null ? null : valuesField.GetValue(queue) as Array;
            if (countField == null || countField.FieldType != typeof(int) || values == null || (int)countField.GetValue(queue) != count || count < 0 || count > values.Length)
            {
                failure = "Native light queue layout or count is unavailable: " + name;
                return false;
            }
            if (count == 0) return true;
            Type nodeType = values.GetType().GetElementType();
            bool removal = name.EndsWith("RemovalQueue", StringComparison.Ordinal);
            FieldInfo chunkField = FindField(nodeType, "chunk"), voxelField = FindField(nodeType, "voxelIndex"), lightField = removal ? FindField(nodeType, "light") : null;
            if (chunkField == null || voxelField == null || voxelField.FieldType != typeof(int) || (removal && (lightField == null || lightField.FieldType != typeof(int))))
            {
                failure = "Native light queue node layout is unsupported: " + name;
                return false;
            }
            for (int ordinal = 0; ordinal < count; ordinal++)
            {
                object node = values.GetValue(ordinal);
                VoxelChunk chunk = node == null ? null : chunkField.GetValue(node) as VoxelChunk;
                int voxelIndex = node == null ? -1 : (int)voxelField.GetValue(node);
                int x, y, z;
                if ((object)chunk == null || !scope.Contains(chunk) || voxelIndex < 0 || voxelIndex >= VoxelCountPerChunk || !TryChunkCoordinate(chunk.position, out x, out y, out z))
                {
                    failure = "Native light queue " + name + " references a voxel outside the captured scope at ordinal " + ordinal.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
                inputs.Add(new LightQueueInput
                {
                    queue = name, ordinal = ordinal, x = x, y = y, z = z, voxelIndex = voxelIndex,
                    hasRemovalLight = removal, removalLight = removal ? (int)lightField.GetValue(node) : 0
                });
            }
            return true;
        }

        /// <summary>
        /// The native scheduler's admission inputs, each read under its own name as a field or
        /// property; a missing or retyped input fails the capture.
        /// </summary>
        private static bool TryCaptureSchedulerAdmission(VoxelPlayEnvironment env, out SchedulerAdmission admission, out string failure)
        {
            admission = null;
            failure = null;
            try
            {
                Vector3d anchor;
                var captured = new SchedulerAdmission();
                if (!TryReadMember(env, "currentAnchorPos", out anchor, out failure) ||
                    !TryReadMember(env, "forceChunkSqrDistance", out captured.forceChunkSqrDistance, out failure) ||
                    !TryReadMember(env, "effectiveChunksXZDistance", out captured.effectiveChunksXZDistance, out failure) ||
                    !TryReadMember(env, "onlyRenderInFrustum", out captured.onlyRenderInFrustum, out failure) ||
                    !TryReadMember(env, "isServerMode", out captured.isServerMode, out failure) ||
                    !TryReadMember(env, "lastChunkDistanceSqr", out captured.lastChunkDistanceSqr, out failure) ||
                    !TryReadMember(env, "frustumCheckIteration", out captured.frustumCheckIteration, out failure) ||
                    !TryReadMember(env, "frustumPlanesNormals", out captured.frustumPlanesNormals, out failure) ||
                    !TryReadMember(env, "frustumPlanesDistances", out captured.frustumPlanesDistances, out failure))
                    return false;
                captured.anchorX = anchor.x; captured.anchorY = anchor.y; captured.anchorZ = anchor.z;
                // The plane arrays are copied so a later native frustum update cannot alter them.
                if (captured.frustumPlanesNormals != null) captured.frustumPlanesNormals = (Vector3[])captured.frustumPlanesNormals.Clone();
                if (captured.frustumPlanesDistances != null) captured.frustumPlanesDistances = (float[])captured.frustumPlanesDistances.Clone();
                admission = captured;
                return true;
            }
            catch (Exception exception)
            {
                failure = "Native scheduler admission could not be captured: " + DescribeException(exception);
                return false;
            }
        }

        private static bool TryReadMember<T>(object target, string name, out T value, out string failure)
        {
            value = default(T);
            failure = null;
            FieldInfo field = FindField(target.GetType(), name);
            if (field != null && field.FieldType == typeof(T)) { value = (T)field.GetValue(target); return true; }
            PropertyInfo property = FindProperty(target.GetType(), name);
            if (property != null && property.PropertyType == typeof(T) && property.CanRead) { value = (T)property.GetValue(target, null); return true; }
            failure = "Native scheduler admission input is unavailable: " + name;
            return false;
        }

        /// <summary>
        /// Records the scheduler admission the drain starts from. On success the failure stays
        /// null, since the drain loop treats any carried reason as a stop.
        /// </summary>
        private static bool TryReadSchedulerAdmission(VoxelPlayEnvironment env, Report report, out string failure)
        {
            SchedulerAdmission admission;
            if (!TryCaptureSchedulerAdmission(env, out admission, out failure)) return false;
            report.schedulerAdmission = admission;
            report.admissionInputsCaptured = true;
            return true;
        }

        /// <summary>
        /// An absent water policy must be verified absent with no render callbacks at all;
        /// otherwise the attached policy is observed over the scope.
        /// </summary>
        private static bool TryCapturePublicationWaterSeam(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, bool absentWaterPolicy, out IxdeZaNativeWaterSeamObservation.Snapshot snapshot, out string failure)
        {
            return absentWaterPolicy
                ? IxdeZaNativeWaterSeamObservation.TryCaptureExpectedAbsentWithoutRenderCallbacks(env, scope, out snapshot, out failure)
                : IxdeZaNativeWaterSeamObservation.TryCaptureExpectedPresence(env, scope, true, out snapshot, out failure);
        }

        /// <summary>
        /// The three fallback templates the mesher reads for a missing neighbour, in the order
        /// underground, above terrain, cave air. Null when any is missing.
        /// </summary>
        private static Voxel[][] CaptureFallbackArrayReferences(VoxelPlayEnvironment env)
        {
            if (env == null || env.emptyChunkUnderground == null || env.emptyChunkAboveTerrain == null || env.emptyChunkCaveAir == null) return null;
            return new Voxel[][] { env.emptyChunkUnderground, env.emptyChunkAboveTerrain, env.emptyChunkCaveAir };
        }

        private static bool SameFallbackArrayReferences(Voxel[][] initial, VoxelPlayEnvironment env)
        {
            return initial != null && initial.Length == 3 && env != null &&
                ReferenceEquals(initial[0], env.emptyChunkUnderground) &&
                ReferenceEquals(initial[1], env.emptyChunkAboveTerrain) &&
                ReferenceEquals(initial[2], env.emptyChunkCaveAir);
        }

        /// <summary>
        /// The mesher reads a missing neighbour from one of the three fallback templates. Every
        /// boundary row must start in the scope and either point back into it or have no
        /// neighbour; a neighbour outside the scope is refused. The templates must still be the
        /// captured ones. count is the number of rows the mesher fills from a template.
        /// </summary>
        private static bool TryValidateNativeMissingNeighborSelections(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, IxdeZaNativeMeshBoundary.Snapshot boundary, Voxel[][] fallbackReferences, out int count, out string failure)
        {
            count = 0;
            failure = null;
            if (env == null || scope == null || boundary == null || boundary.neighbors == null)
            {
                failure = "Native missing-neighbor selection inputs are unavailable.";
                return false;
            }
            if (!SameFallbackArrayReferences(fallbackReferences, env))
            {
                failure = "Native missing-neighbor fallback templates are not the captured arrays.";
                return false;
            }
            var sources = new HashSet<string>(StringComparer.Ordinal);
            foreach (VoxelChunk chunk in scope)
            {
                int x, y, z;
                if ((object)chunk == null || !TryChunkCoordinate(chunk.position, out x, out y, out z))
                {
                    failure = "Native missing-neighbor scope holds an invalid chunk.";
                    return false;
                }
                sources.Add(Coord(x, y, z));
            }
            foreach (IxdeZaNativeMeshBoundary.BoundaryRow row in boundary.neighbors)
            {
                if (row == null || !sources.Contains(Coord(row.sourceX, row.sourceY, row.sourceZ)))
                {
                    failure = "Native missing-neighbor selection row lies outside the captured scope.";
                    return false;
                }
                if (row.boundaryKind == "absent" && !row.hasTarget) { count++; continue; }
                if (row.boundaryKind != "scope" || !row.hasTarget || !sources.Contains(Coord(row.targetX, row.targetY, row.targetZ)))
                {
                    failure = "Native mesh selection reads a neighbor outside the captured scope: " + Coord(row.targetX, row.targetY, row.targetZ);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drives one publication drain and hands its serialized report to completed exactly
        /// once. A fault escaping the drain becomes a native-operation-failed report; an
        /// enumeration abandoned by its caller reports nothing.
        /// </summary>
        private static IEnumerable<object> RunPublicationGuarded(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed, bool allowFrameYield, bool allowNonServerMode, bool finiteTerrainPublicationV1 = false, bool attached = false, NativeWorkerWorldSession.PublicationPumpAdmission workerAdmission = null, NativeWorkerWorldSession.PublicationAdmissionReceipt originalWorkerReceipt = null)
        {
            var report = new PublicationReport
            {
                profile = !finiteTerrainPublicationV1 ? "NativePublicationV1" : attached ? "FiniteTerrainAttachedPublicationV1" : "FiniteTerrainPublicationV1",
                outcome = "unsupported-input",
                scope = "Native publication drain over the resident scope: render-queue lighting, mesh submit, generate and upload; no full rendering parity claim."
            };
            long started = env != null && env.stopWatch != null ? env.stopWatch.ElapsedMilliseconds : 0L;
            bool delivered = false;
            Action<string> once = value => { if (delivered) return; delivered = true; completed(value); };
            using (IEnumerator<object> run = RunPublicationCore(env, maxIterations, timeoutMilliseconds, once, allowFrameYield, report, started, allowNonServerMode, finiteTerrainPublicationV1, null, null, null, workerAdmission, originalWorkerReceipt).GetEnumerator())
            {
                while (true)
                {
                    bool advanced;
                    object current = null;
                    try
                    {
                        advanced = run.MoveNext();
                        if (advanced) current = run.Current;
                    }
                    catch (Exception exception)
                    {
                        report.completed = false;
                        report.outcome = "native-operation-failed";
                        report.failure = DescribeException(exception);
                        once(Serialize(report, started, env));
                        yield break;
                    }
                    if (!advanced) break;
                    yield return current;
                }
            }
            if (!delivered) once(Serialize(report, started, env));
        }

        /// <summary>
        /// Observes, without any native call, whether the finite resident scope is settled: inputs
        /// valid, lighting, render, mesh and water queues drained, boundary and fallback templates
        /// as the mesher reads them. The report is returned even on failure, with as much as was
        /// captured (its boundary rows included).
        /// </summary>
        internal static bool TryCaptureSettledPublication(VoxelPlayEnvironment env, bool expectedWaterPolicyAttached, out PublicationReport report, out string failure)
        {
            bool absentWaterPolicy = !expectedWaterPolicyAttached;
            report = new PublicationReport
            {
                profile = expectedWaterPolicyAttached ? "FiniteTerrainAttachedPublicationV1" : "FiniteTerrainPublicationV1",
                outcome = "unsupported-input",
                scope = "Settled native publication observation only; no native call is made."
            };
            long started = env != null && env.stopWatch != null ? env.stopWatch.ElapsedMilliseconds : 0L;
            try
            {
                failure = ValidateInputs(env, VoxelCountPerChunk, 30000, false);
                if (failure != null) return false;
                report.strictServerInputsVerified = true;
                report.globalIllumination = env.globalIllumination;
                report.lightSunAttenuation = env.world.lightSunAttenuation;
                report.lightSunAttenUnderground = env.world.lightSunAttenUnderground;
                report.noLightValue = env.noLightValue;
                List<ChunkIdentity> scope;
                if (!TryCaptureScope(env, report.boundary, out scope, out failure)) return false;
                report.boundaryCaptured = true;
                if (!TryReadState(env, scope, report, true, out report.before, out failure)) { report.outcome = "native-operation-failed"; return false; }
                report.after = CopyState(report.before);
                var meshBoundaryScope = new HashSet<VoxelChunk>(scope.Select(c => c.chunk), new ChunkReferenceComparer());
                if (!IxdeZaNativeMeshBoundary.TryCapture(env, meshBoundaryScope, out report.initialMeshBoundary, out failure) ||
                    !IxdeZaNativeFallbackArrays.TryCapture(env, out report.initialFallbackArrays, out failure) ||
                    !TryCapturePublicationWaterSeam(env, meshBoundaryScope, absentWaterPolicy, out report.initialWaterSeam, out failure))
                    return false;
                report.initialFallbackArrayReferences = CaptureFallbackArrayReferences(env);
                if (report.initialFallbackArrayReferences == null) { failure = "Native fallback array reference inventory is unavailable."; return false; }
                if (expectedWaterPolicyAttached) report.initialRenderCallback = IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(env);
                report.latestWaterSeam = report.initialWaterSeam;
                if (!ValidatePublicationConfig(env, report, false, false, absentWaterPolicy, out failure)) return false;
                if (!TryValidateNativeMissingNeighborSelections(env, meshBoundaryScope, report.initialMeshBoundary, report.initialFallbackArrayReferences, out report.nativeMissingNeighborSelectionCount, out failure)) return false;
                report.nativeMissingNeighborSelectionVerified = true;
                report.topologyUnchanged = true;
                if (!PublicationQueuesDrained(report.after, report.latestMeshObservation, report.latestWaterSeam, absentWaterPolicy))
                {
                    failure = "Native publication queues are not settled.";
                    return false;
                }
                report.finalMeshBoundary = report.initialMeshBoundary;
                report.finalFallbackArrays = report.initialFallbackArrays;
                report.finalWaterSeam = report.latestWaterSeam;
                report.finalWaterSeam.complete = true;
                report.finalMeshBoundary.complete = true;
                report.outcome = "publication-queues-drained";
                report.completed = true;
                return true;
            }
            catch (Exception exception)
            {
                report.completed = false;
                report.outcome = "native-operation-failed";
                failure = DescribeException(exception);
                return false;
            }
            finally
            {
                if (env != null && env.stopWatch != null) report.elapsedMilliseconds = Math.Max(0, env.stopWatch.ElapsedMilliseconds - started);
            }
        }
    }
}
