/*
 * Takes a size-bounded snapshot of a VoxelPlay environment's mesh-generation state, limited to a
 * caller-supplied set of chunks. TryCapture first validates each scope chunk and records its grid
 * coordinate and revision flags. It then requires single-threaded generation, exactly one mesher
 * with no live worker, and ring cursors that are in range and correctly ordered. Next it copies
 * the updated-chunk queue and every active ring slot, each as a coordinate that must belong to the
 * scope. Private fields are read by reflection with exact type matching, and the result is handed
 * out only after every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>Bounded-copy reflection capture of the native mesh queue.</summary>
    public static class IxdeZaNativeMeshObservation
    {
        /// <summary>
        /// Upper bound shared by the scope size and the updated-chunk queue length, so the scope
        /// and queue lists built here never exceed it.
        /// </summary>
        private const int MaxEntries = 3000;
        /// <summary>
        /// Rings longer than this are rejected before any slot is read.
        /// </summary>
        private const int MaxRingCapacity = 65536;
        /// <summary>
        /// Every scope chunk's voxel array must have exactly this length.
        /// </summary>
        private const int CellsPerChunk = 4096;
        /// <summary>
        /// Lets ReadRequired and ReadUInt reach private as well as public instance fields.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Serializable result holding the ring capacity and four cursors as read, plus coordinate
        /// copies instead of references to live chunks.
        /// </summary>
        [Serializable]
        public sealed class Snapshot
        {
            public int capacity;
            public int lastCursor;
            public int generationCursor;
            public int readyCursor;
            public int uploadCursor;
            /// <summary>
            /// Kept in queue order, one entry per queued chunk, so a chunk queued twice appears
            /// twice.
            /// </summary>
            public List<ChunkCoordinate> updatedChunks = new List<ChunkCoordinate>();
            /// <summary>
            /// Ordered from the slot after the upload cursor up to the last cursor.
            /// </summary>
            public List<ActiveJob> activeJobs = new List<ActiveJob>();
            /// <summary>
            /// Sorted by x, then y, then z once all scope chunks are read.
            /// </summary>
            public List<ChunkObservation> scopeChunks = new List<ChunkObservation>();
        }

        [Serializable]
        public class ChunkCoordinate
        {
            public int x;
            public int y;
            public int z;
        }

        [Serializable]
        public sealed class ChunkObservation : ChunkCoordinate
        {
            public uint requestedRevision;
            public uint appliedRevision;
            public bool userEditPending;
            public bool userEditAwaitingUpload;
            public bool needsMeshRebuild;
            public bool needsLightmapRebuild;
            public byte renderState;
        }

        [Serializable]
        public sealed class ActiveJob : ChunkCoordinate
        {
            public int slot;
            public uint geometryRevision;
            public bool uploaded;
            public bool readyForUpload;
            public int totalVoxels;
            public int modelEntryCount;
            public int priorVisibleVoxelsCount;
        }

        /// <summary>
        /// Returns true with a snapshot, or false with a reason and a null snapshot; validation
        /// failures give a specific reason and exceptions give a generic one.
        /// </summary>
        public static bool TryCapture(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, out Snapshot snapshot, out string failure)
        {
            snapshot = null;
            failure = null;
            try
            {
                if (env == null)
                {
                    return Fail("Environment is null.", out failure);
                }
                if (scope == null)
                {
                    return Fail("Scope is null.", out failure);
                }
                if (scope.Count == 0)
                {
                    return Fail("Scope is empty.", out failure);
                }
                if (scope.Count > MaxEntries)
                {
                    return Fail("Scope exceeds the 3000-chunk bound.", out failure);
                }
                // Built privately and assigned to the out parameter only at the end, so a failure
                // never exposes a partial capture.
                var captured = new Snapshot();
                // Maps each scope chunk to its coordinate, so queue and ring entries can be
                // checked for membership and resolved without recomputing positions.
                var coordinates = new Dictionary<VoxelChunk, ChunkCoordinate>(scope.Count);
                // Keyed by the coordinate text to catch two distinct chunk objects that resolve to
                // the same grid cell.
                var seenCoordinates = new HashSet<string>();
                foreach (VoxelChunk chunk in scope)
                {
                    if (chunk == null || chunk == null)
                    {
                        return Fail("Scope contains a null chunk.", out failure);
                    }
                    if (!chunk.isPopulated)
                    {
                        return Fail("Scope contains an unpopulated chunk.", out failure);
                    }
                    if (chunk.voxels == null || chunk.voxels.Length != CellsPerChunk)
                    {
                        return Fail("Scope contains a chunk without exactly 4096 voxel cells.", out failure);
                    }
                    if (!TryCoordinate(chunk.position, out ChunkCoordinate coordinate))
                    {
                        return Fail("Scope contains an invalid or unrepresentable chunk center.", out failure);
                    }
                    string identity = coordinate.x + ":" + coordinate.y + ":" + coordinate.z;
                    if (!seenCoordinates.Add(identity))
                    {
                        return Fail("Scope contains duplicate chunk coordinates.", out failure);
                    }
                    coordinates.Add(chunk, coordinate);
                    captured.scopeChunks.Add(new ChunkObservation
                    {
                        x = coordinate.x,
                        y = coordinate.y,
                        z = coordinate.z,
                        requestedRevision = ReadUInt(chunk, "geometryRevisionRequested"),
                        appliedRevision = ReadUInt(chunk, "geometryRevisionApplied"),
                        userEditPending = chunk.userEditPending,
                        userEditAwaitingUpload = chunk.userEditAwaitingUpload,
                        needsMeshRebuild = chunk.needsMeshRebuild,
                        needsLightmapRebuild = chunk.needsLightmapRebuild,
                        renderState = (byte)chunk.renderState
                    });
                }
                // Sorting makes the list order independent of the HashSet's enumeration order.
                captured.scopeChunks.Sort(CompareCoordinates);
                // Both flags are read before either is tested, so a missing field throws even when
                // the other check would already fail.
                bool effective = ReadRequired<bool>(env, "effectiveMultithreadGeneration");
                bool running = ReadRequired<bool>(env, "generationThreadsRunning");
                if (effective)
                {
                    return Fail("Multithreaded generation is enabled.", out failure);
                }
                if (running)
                {
                    return Fail("Generation workers are running.", out failure);
                }
                MeshingThread[] meshers = ReadRequired<MeshingThread[]>(env, "meshingThreads");
                if (meshers == null || meshers.Length != 1 || meshers[0] == null)
                {
                    return Fail("Exactly one initialized meshing thread is required.", out failure);
                }
                MeshingThread mesher = meshers[0];
                if (mesher.meshGenerationThread != null && mesher.meshGenerationThread.IsAlive)
                {
                    return Fail("A live mesh generation worker exists.", out failure);
                }
                // Ring of job slots whose cursors are read below; its length is the modulus for
                // all cursor arithmetic.
                MeshJobData[] ring = mesher.meshJobs;
                if (ring == null || ring.Length == 0 || ring.Length > MaxRingCapacity)
                {
                    return Fail("Mesher ring storage is missing or outside the supported capacity bound.", out failure);
                }
                int capacity = ring.Length;
                int last = mesher.meshJobMeshLastIndex;
                int generation = mesher.meshJobMeshDataGenerationIndex;
                int ready = mesher.meshJobMeshDataGenerationReadyIndex;
                int upload = mesher.meshJobMeshUploadIndex;
                // All four cursors must lie in [0, capacity) for Distance and the slot arithmetic
                // to hold.
                if (!InRange(last, capacity) || !InRange(generation, capacity) || !InRange(ready, capacity) || !InRange(upload, capacity))
                {
                    return Fail("Mesher ring cursor is outside its capacity.", out failure);
                }
                // Distances are measured forward from the upload cursor with wraparound, e.g.
                // capacity 8, upload 5, last 2 gives (2-5+8)%8 = 5; generation 7 gives 2 and ready
                // 6 gives 1, so ready <= generation <= last holds.
                int activeDistance = Distance(upload, last, capacity);
                int generationDistance = Distance(upload, generation, capacity);
                int readyDistance = Distance(upload, ready, capacity);
                if (readyDistance > generationDistance || generationDistance > activeDistance)
                {
                    return Fail("Mesher ring cursor order is malformed.", out failure);
                }
                FastList<VoxelChunk> updated = ReadRequired<FastList<VoxelChunk>>(env, "updatedChunks");
                // Count is also bounded by the backing array length so indexing values stays
                // inside it.
                if (updated == null || updated.values == null || updated.count < 0 || updated.count > MaxEntries || updated.count > updated.values.Length)
                {
                    return Fail("Updated-chunk queue is missing or malformed.", out failure);
                }
                captured.updatedChunks = new List<ChunkCoordinate>(updated.count);
                for (int index = 0; index < updated.count; index++)
                {
                    VoxelChunk chunk = updated.values[index];
                    // Every queued chunk must be one of the scope chunks; its coordinate comes
                    // from the dictionary built above.
                    if (chunk == null || chunk == null || !coordinates.TryGetValue(chunk, out ChunkCoordinate coordinate))
                    {
                        return Fail("Updated-chunk queue contains a null or out-of-scope chunk.", out failure);
                    }
                    captured.updatedChunks.Add(CopyCoordinate(coordinate));
                }
                // Cursor fields are filled only after the queue copy succeeds.
                captured.capacity = capacity;
                captured.lastCursor = last;
                captured.generationCursor = generation;
                captured.readyCursor = ready;
                captured.uploadCursor = upload;
                captured.activeJobs = new List<ActiveJob>(activeDistance);
                // Active slots are upload+1 through upload+activeDistance, wrapping; in the
                // example above that is slots 6, 7, 0, 1, 2, and equal upload and last cursors
                // yield no jobs.
                for (int offset = 1; offset <= activeDistance; offset++)
                {
                    int slot = (upload + offset) % capacity;
                    MeshJobData job = ring[slot];
                    if (job.chunk == null || job.chunk == null || !coordinates.TryGetValue(job.chunk, out ChunkCoordinate coordinate))
                    {
                        return Fail("Active mesher slot references a null or out-of-scope chunk.", out failure);
                    }
                    // The first readyDistance slots after the upload cursor count as ready; in the
                    // example only slot 6.
                    bool readyForUpload = offset <= readyDistance;
                    // totalVoxels and modelEntryCount are -1 for slots not yet ready, and
                    // modelEntryCount is also -1 when mivs is null.
                    captured.activeJobs.Add(new ActiveJob
                    {
                        slot = slot,
                        x = coordinate.x,
                        y = coordinate.y,
                        z = coordinate.z,
                        geometryRevision = ReadUInt(job, "geometryRevision"),
                        uploaded = job.uploaded,
                        readyForUpload = readyForUpload,
                        totalVoxels = readyForUpload ? job.totalVoxels : -1,
                        modelEntryCount = readyForUpload && job.mivs != null ? job.mivs.count : -1,
                        priorVisibleVoxelsCount = job.chunk.totalVisibleVoxelsCount
                    });
                }
                snapshot = captured;
                return true;
            }
            catch (Exception error)
            {
                // Reset in case an exception is thrown while the out value is being set.
                snapshot = null;
                // Reports only the exception type name, not its message.
                failure = "Native mesher state could not be captured: " + error.GetType().Name + ".";
                return false;
            }
        }
        /// <summary>
        /// Lets each check set the reason and return false in a single statement.
        /// </summary>
        private static bool Fail(string reason, out string failure)
        {
            failure = reason;
            return false;
        }
        private static bool InRange(int value, int capacity)
        {
            return value >= 0 && value < capacity;
        }
        /// <summary>
        /// Expects both cursors in [0, capacity); equal cursors give 0 and the result is always
        /// below capacity.
        /// </summary>
        private static int Distance(int from, int to, int capacity)
        {
            return (to - from + capacity) % capacity;
        }
        private static ChunkCoordinate CopyCoordinate(ChunkCoordinate source)
        {
            return new ChunkCoordinate { x = source.x, y = source.y, z = source.z };
        }
        /// <summary>
        /// Lexicographic order on x, y, z, used to sort the scope list.
        /// </summary>
        private static int CompareCoordinates(ChunkCoordinate a, ChunkCoordinate b)
        {
            int order = a.x.CompareTo(b.x);
            if (order != 0) { return order; }
            order = a.y.CompareTo(b.y);
            return order != 0 ? order : a.z.CompareTo(b.z);
        }
        /// <summary>
        /// Rejects non-finite centers, then converts each axis with its own allowed range, the y
        /// range being narrower than x and z.
        /// </summary>
        private static bool TryCoordinate(Vector3d center, out ChunkCoordinate coordinate)
        {
            coordinate = null;
            if (double.IsNaN(center.x) || double.IsInfinity(center.x) ||
                double.IsNaN(center.y) || double.IsInfinity(center.y) ||
                double.IsNaN(center.z) || double.IsInfinity(center.z))
            {
                return false;
            }
            if (!TryAxis(center.x, -8388608, 8388607, out int x) ||
                !TryAxis(center.y, -32768, 32767, out int y) ||
                !TryAxis(center.z, -8388608, 8388607, out int z))
            {
                return false;
            }
            coordinate = new ChunkCoordinate { x = x, y = y, z = z };
            return true;
        }
        private static bool TryAxis(double nativeCenter, int min, int max, out int coordinate)
        {
            coordinate = 0;
            const double origin = 8.0;
            const double span = 16.0;
            // Centers sit at origin plus a multiple of span, e.g. 24 gives (24-8)/16 = 1 and -8
            // gives -1.
            double raw = (nativeCenter - origin) / span;
            // The range is checked before rounding so the later int cast cannot overflow.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < min || raw > max)
            {
                return false;
            }
            double rounded = Math.Round(raw);
            // The center must lie within 1e-06 of the exact grid position; e.g. 20 gives raw 0.75,
            // which rounds to 1, but 8 + 16 = 24 is 4 away, so it is rejected.
            if (rounded < min || rounded > max || Math.Abs(nativeCenter - (origin + rounded * span)) > 1e-06)
            {
                return false;
            }
            coordinate = (int)rounded;
            return true;
        }
        private static T ReadRequired<T>(object target, string fieldName)
        {
            // Requires the declared type to equal T exactly; a missing field or any other type
            // throws MissingFieldException, which TryCapture's catch turns into a failure.
            FieldInfo field = target.GetType().GetField(fieldName, InstanceFlags);
            if (field == null || field.FieldType != typeof(T))
            {
                throw new MissingFieldException(target.GetType().FullName, fieldName);
            }
            return (T)field.GetValue(target);
        }
        private static uint ReadUInt(object target, string fieldName)
        {
            // Same exact-type rule as ReadRequired, applied to uint revision fields on chunks and
            // job slots.
            FieldInfo field = target.GetType().GetField(fieldName, InstanceFlags);
            if (field == null || field.FieldType != typeof(uint))
            {
                throw new MissingFieldException(target.GetType().FullName, fieldName);
            }
            return (uint)field.GetValue(target);
        }
    }
}
