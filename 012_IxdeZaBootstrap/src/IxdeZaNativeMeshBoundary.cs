/*
 * Builds a comparable record of a Voxel Play environment's mesher switches, its OnChunkRender
 * subscribers and the neighbour links of a set of chunks, reading hidden members by reflection.
 * TryCapture fills a Snapshot in three stages: it reads the flags, then the event's invocation
 * list, then copies the scope into a list, sorts it with CompareByCoordinate and calls AddRow six
 * times per chunk. Coordinate turns chunk positions into integer grid coordinates for both the
 * sort and every row. A reflection mismatch, a null chunk or any thrown exception ends the capture
 * with a false result, a null snapshot and a failure message, so callers must check the return
 * value before using the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Records what decides a chunk mesh's edges around a drain scope: the environment's mesher
    /// switches, the callbacks subscribed to OnChunkRender and, for every scope chunk, its six
    /// neighbour links. Two captures taken before and after a drain must compare equal row by row,
    /// so rows come in a fixed order: chunks by X, then Y, then Z, each with its neighbours as
    /// top, bottom, left, right, forward, back.
    /// </summary>
    public static class IxdeZaNativeMeshBoundary
    {
        /// <summary>
        /// Includes non-public instance members so the lookups below still find fields and
        /// properties the environment does not expose publicly; static members are not searched.
        /// </summary>
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Holds only plain fields so two captures can be stored and compared field by field; a
        /// capture fills every field except complete.
        /// </summary>
        [Serializable]
        public sealed class Snapshot
        {
            public bool enableColliders;
            public bool enableNavMesh;
            public bool seeThrough;
            public bool usesConnectedVoxels;
            public bool requireTextureArrayUpdate;
            public bool isServerMode;
            /// <summary>Set by the drain once its final capture is taken; a capture leaves it false.</summary>
            public bool complete;
            public List<CallbackDescriptor> callbacks;
            public List<BoundaryRow> neighbors;
        }

        /// <summary>
        /// Describes a subscriber by type and method names instead of holding the delegate, so
        /// captures compare without keeping references to targets; targetType is null when the
        /// callback has no target.
        /// </summary>
        [Serializable]
        public sealed class CallbackDescriptor
        {
            public string eventName;
            public string declaringType;
            public string methodName;
            public string assemblySimpleName;
            public string targetType;
            public bool isStatic;
        }

        /// <summary>
        /// One link of one scope chunk, with the offset naming its direction; when hasTarget is
        /// false the target coordinates stay 0.
        /// </summary>
        [Serializable]
        public sealed class BoundaryRow
        {
            public int sourceX, sourceY, sourceZ;
            public int offsetX, offsetY, offsetZ;
            public bool hasTarget;
            public int targetX, targetY, targetZ;
            /// <summary>"scope" when the neighbour is in the captured scope, "resident" when it is
            /// loaded outside it, "absent" when the link is empty.</summary>
            public string boundaryKind;
        }

        /// <summary>
        /// Both out values are reset first, so an early return never leaves stale output; an empty
        /// scope succeeds with no neighbour rows.
        /// </summary>
        public static bool TryCapture(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, out Snapshot snapshot, out string failure)
        {
            snapshot = null;
            failure = null;
            // Unity's overloaded equality also treats a destroyed environment as null.
            if (env == null) { failure = "VoxelPlayEnvironment is null or destroyed."; return false; }
            if (scope == null) { failure = "Mesh boundary scope is null."; return false; }
            try
            {
                var result = new Snapshot
                {
                    enableColliders = env.enableColliders,
                    isServerMode = env.isServerMode,
                    callbacks = new List<CallbackDescriptor>(),
                    neighbors = new List<BoundaryRow>()
                };
                // Stops at the first flag that cannot be read, keeping the failure text from
                // TryReadFlag and dropping the partly built result.
                if (!TryReadFlag(env, "enableNavMesh", out result.enableNavMesh, out failure)
                    || !TryReadFlag(env, "seeThrough", out result.seeThrough, out failure)
                    || !TryReadFlag(env, "usesConnectedVoxels", out result.usesConnectedVoxels, out failure)
                    || !TryReadFlag(env, "requireTextureArrayUpdate", out result.requireTextureArrayUpdate, out failure))
                    return false;

                // Reads the field behind OnChunkRender, because code outside the class cannot read
                // an event's invocation list through the event itself; a missing or non-delegate
                // field fails the capture instead of recording no callbacks.
                FieldInfo eventField = typeof(VoxelPlayEnvironment).GetField("OnChunkRender", InstanceMembers);
                if (eventField == null || !typeof(Delegate).IsAssignableFrom(eventField.FieldType))
                {
                    failure = "Native OnChunkRender event reflection shape changed.";
                    return false;
                }
                // A null delegate means no subscribers.
                Delegate multicast = eventField.GetValue(env) as Delegate;
                // The invocation list is in subscription order, so two captures match only if
                // subscribers were added in the same order.
                Delegate[] callbacks = multicast != null ? multicast.GetInvocationList() : Array.Empty<Delegate>();
                foreach (Delegate callback in callbacks)
                {
                    MethodInfo method = callback != null ? callback.Method : null;
                    if (method == null) { failure = "Native OnChunkRender contains a malformed callback."; return false; }
                    result.callbacks.Add(new CallbackDescriptor
                    {
                        eventName = "OnChunkRender",
                        declaringType = method.DeclaringType != null ? method.DeclaringType.FullName : null,
                        methodName = method.Name,
                        assemblySimpleName = method.Module.Assembly.GetName().Name,
                        targetType = callback.Target != null ? callback.Target.GetType().FullName : null,
                        isStatic = method.IsStatic
                    });
                }

                // Chunks are copied out because HashSet enumeration order is not defined; a null
                // entry fails the whole capture instead of being skipped.
                var chunks = new List<VoxelChunk>(scope.Count);
                foreach (VoxelChunk chunk in scope)
                {
                    if (chunk == null) { failure = "Mesh boundary scope contains a null chunk."; return false; }
                    chunks.Add(chunk);
                }
                // With chunk coordinates (1,0,0), (0,2,0) and (0,1,5), the sorted order is
                // (0,1,5), (0,2,0), (1,0,0): X decides first, Y breaks X ties and Z comes last.
                chunks.Sort(CompareByCoordinate);
                foreach (VoxelChunk chunk in chunks)
                {
                    // Each chunk yields six rows even when links are empty, so a scope of n chunks
                    // gives 6n rows and the same row index names the same link in both captures.
                    AddRow(result.neighbors, scope, chunk, chunk.top, 0, 1, 0);
                    AddRow(result.neighbors, scope, chunk, chunk.bottom, 0, -1, 0);
                    AddRow(result.neighbors, scope, chunk, chunk.left, -1, 0, 0);
                    AddRow(result.neighbors, scope, chunk, chunk.right, 1, 0, 0);
                    AddRow(result.neighbors, scope, chunk, chunk.forward, 0, 0, 1);
                    AddRow(result.neighbors, scope, chunk, chunk.back, 0, 0, -1);
                }
                snapshot = result;
                return true;
            }
            catch (Exception ex)
            {
                snapshot = null;
                failure = "Native mesh boundary capture failed: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>Reads a bool switch of the environment, public or not, as a field or a property.</summary>
        private static bool TryReadFlag(VoxelPlayEnvironment env, string name, out bool value, out string failure)
        {
            value = false;
            failure = null;
            FieldInfo field = typeof(VoxelPlayEnvironment).GetField(name, InstanceMembers);
            if (field != null && field.FieldType == typeof(bool)) { value = (bool)field.GetValue(env); return true; }
            PropertyInfo property = typeof(VoxelPlayEnvironment).GetProperty(name, InstanceMembers);
            if (property != null && property.PropertyType == typeof(bool) && property.GetIndexParameters().Length == 0)
            {
                value = (bool)property.GetValue(env);
                return true;
            }
            failure = "Native mesh boundary flag " + name + " reflection shape changed.";
            return false;
        }

        /// <summary>
        /// A null target gives absent; otherwise the scope set's own equality decides between scope
        /// and resident.
        /// </summary>
        private static void AddRow(List<BoundaryRow> rows, HashSet<VoxelChunk> scope, VoxelChunk source, VoxelChunk target, int dx, int dy, int dz)
        {
            Coordinate(source, out int sx, out int sy, out int sz);
            var row = new BoundaryRow { sourceX = sx, sourceY = sy, sourceZ = sz, offsetX = dx, offsetY = dy, offsetZ = dz };
            if (target == null)
            {
                row.boundaryKind = "absent";
            }
            else
            {
                Coordinate(target, out row.targetX, out row.targetY, out row.targetZ);
                row.hasTarget = true;
                row.boundaryKind = scope.Contains(target) ? "scope" : "resident";
            }
            rows.Add(row);
        }

        /// <summary>
        /// Two chunks whose positions floor to the same cell compare equal, and List.Sort is not
        /// stable, so their order after sorting is not fixed.
        /// </summary>
        private static int CompareByCoordinate(VoxelChunk a, VoxelChunk b)
        {
            Coordinate(a, out int ax, out int ay, out int az);
            Coordinate(b, out int bx, out int by, out int bz);
            int c = ax.CompareTo(bx);
            if (c == 0) c = ay.CompareTo(by);
            return c != 0 ? c : az.CompareTo(bz);
        }

        /// <summary>A chunk's position is its centre, so floor(position / 16) is its coordinate:
        /// 24 gives 1 and -8 gives -1.</summary>
        private static void Coordinate(VoxelChunk chunk, out int x, out int y, out int z)
        {
            // Dividing as double and flooring rounds negative values down where an int cast would
            // round toward zero: -20 / 16 is -1.25, which floors to -2 but casts to -1.
            x = (int)Math.Floor(chunk.position.x / 16d);
            y = (int)Math.Floor(chunk.position.y / 16d);
            z = (int)Math.Floor(chunk.position.z / 16d);
        }
    }
}
