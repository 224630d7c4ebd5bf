/*
 * Validates a set of populated voxel chunks against a VoxelPlay environment and captures a
 * serializable snapshot of the water surface seam policy's state, or returns a failure message if
 * anything does not match. Capture first checks every scoped chunk and builds one row per chunk
 * holding its grid coordinate and geometry revisions. It then finds the policy's OnChunkRender
 * subscriber through reflection and reads that subscriber's private attachment, environment and
 * pending suppression fields. Pending and surface-water rows are picked from the prebuilt rows,
 * marked as refresh candidates and sorted by coordinate. Public entries report problems as false
 * plus a message, and exceptions during capture become a failure naming only the exception type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
    /// <summary>Captured return-state form of native water-seam lifecycle state, not callback-origin evidence.</summary>
    public static class IxdeZaNativeWaterSeamObservation {
        /// <summary>
        /// Upper bound on scope size. The scope failure message quotes the same limit, so the two
        /// must change together.
        /// </summary>
        private const int MaxScopeChunks = 3000;
        /// <summary>
        /// Cap on the number of OnChunkRender subscribers inspected; a longer invocation list fails
        /// instead of being walked.
        /// </summary>
        private const int MaxCallbacks = 256;
        /// <summary>
        /// A chunk is accepted only if its voxels array has exactly this length.
        /// </summary>
        private const int CellsPerChunk = 4096;
        /// <summary>
        /// Inclusive chunk-grid bounds for x and z. TryAxis applies them after converting native
        /// centers to grid indices.
        /// </summary>
        private const int MinChunkXz = -8388608;
        private const int MaxChunkXz = 8388607;
        /// <summary>
        /// Inclusive chunk-grid bounds for y, narrower than the horizontal range.
        /// </summary>
        private const int MinChunkY = -32768;
        private const int MaxChunkY = 32767;
        /// <summary>
        /// Covers public and non-public instance members, so reflection can reach private state
        /// such as the policy's fields and the event backing fields.
        /// </summary>
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Result of a successful capture. policyStatus, attached and environmentMatched are
        /// derived from expectedAttached once the reflected checks pass, not read separately.
        /// pendingCount equals pendingSuppressions.Count, and the same ChunkRow object can appear
        /// in both lists when a pending chunk is also a surface-water chunk.
        /// </summary>
        [Serializable]
        public sealed class Snapshot {
            public int schemaVersion = 1;
            public string scope = "water-seam-state-diagnostic";
            public bool expectedAttached;
            public bool policyPresenceVerified;
            public string policyStatus;
            public bool attached;
            public bool environmentMatched;
            public bool hasWater;
            public int waterLevel;
            public int scopeCount;
            public int pendingCount;
            public bool complete;
            public List<ChunkRow> surfaceWaterChunks = new List<ChunkRow>();
            public List<ChunkRow> pendingSuppressions = new List<ChunkRow>();
        }

        /// <summary>
        /// Holds a chunk's grid coordinate and render state. The revisions are copied by reflection
        /// from the chunk's geometryRevisionRequested and geometryRevisionApplied fields.
        /// isRefreshCandidate stays false unless the row lands in a result list while
        /// expectedAttached is true.
        /// </summary>
        [Serializable]
        public sealed class ChunkRow {
            public int x;
            public int y;
            public int z;
            public bool isRendered;
            public uint requestedRevision;
            public uint appliedRevision;
            public bool isRefreshCandidate;
        }

        /// <summary>
        /// Value key used to reject two scoped chunks that map to the same grid cell, even when
        /// they are different objects.
        /// </summary>
        private struct Coord : IEquatable<Coord> {
            public int x;
            public int y;
            public int z;

            public bool Equals(Coord other) { return x == other.x && y == other.y && z == other.z; }
            public override bool Equals(object obj) { return obj is Coord && Equals((Coord)obj); }
            public override int GetHashCode() { return (x * 397 ^ y) * 397 ^ z; }
        }

        /// <summary>
        /// Compares by object identity and identity hash, ignoring any Equals or GetHashCode
        /// override on T, so each distinct chunk object is one key.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

            public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
            public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Shortcut that requires the policy callback to be attached.
        /// </summary>
        public static bool TryCapture(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, out Snapshot snapshot, out string failure) {
            return TryCaptureExpectedPresence(env, scope, true, out snapshot, out failure);
        }

        /// <summary>
        /// On success snapshot is set and failure is null; on any failure snapshot stays null and
        /// failure holds the message. Steps run in order: validate env and scope, build rows, read
        /// the policy, then classify rows. Pending chunks are looked up in rows, so rows must be
        /// built first.
        /// </summary>
        public static bool TryCaptureExpectedPresence(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, bool expectedAttached, out Snapshot snapshot, out string failure) {
            snapshot = null;
            failure = null;
            try {
                if (env == null || env == null) return Fail("Environment is null or destroyed.", out failure);
                if (scope == null || scope.Count < 1 || scope.Count > MaxScopeChunks) return Fail("Scope must contain between 1 and 3000 chunks.", out failure);
                // Rows are keyed by identity, so pending entries from the policy match the exact
                // chunk objects in scope.
                Dictionary<VoxelChunk, ChunkRow> rows = new Dictionary<VoxelChunk, ChunkRow>(ReferenceComparer<VoxelChunk>.Instance);
                HashSet<Coord> coordinates = new HashSet<Coord>();
                Snapshot captured = new Snapshot { scopeCount = scope.Count, expectedAttached = expectedAttached };
                foreach (VoxelChunk chunk in scope) {
                    if (chunk == null || chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != CellsPerChunk) return Fail("Scope contains a null, destroyed, unpopulated, or malformed chunk.", out failure);
                    Coord coord;
                    // Coordinates come from the chunk center; TryAxis explains the alignment rule.
                    if (!TryCoordinate(chunk.position, out coord)) return Fail("Scope contains an unaligned or out-of-range native chunk coordinate.", out failure);
                    if (!coordinates.Add(coord)) return Fail("Scope contains duplicate chunk coordinates.", out failure);
                    rows.Add(chunk, CreateRow(chunk, coord));
                }
                VoxelPlay4WaterSurfaceSeamPolicy policy;
                HashSet<VoxelChunk> pending;
                if (!TryReadPolicy(env, expectedAttached, out policy, out pending, out failure)) return false;
                // Every pending chunk must map to a distinct scoped row, so more pending entries
                // than scoped chunks can never pass. This check rejects such input before
                // iterating.
                if (pending.Count > scope.Count) return Fail("Policy pending suppressions exceed the requested scope size.", out failure);
                captured.policyPresenceVerified = true;
                // When expectedAttached is false, TryReadPolicy has already shown that no policy
                // callback exists and returned an empty pending set, so the loop below adds
                // nothing.
                captured.policyStatus = expectedAttached ? "attached-verified" : "not-applicable-expected";
                captured.attached = expectedAttached;
                captured.environmentMatched = expectedAttached;
                captured.hasWater = env.hasWater;
                captured.waterLevel = env.waterLevel;
                captured.pendingCount = pending.Count;
                foreach (VoxelChunk chunk in pending) {
                    ChunkRow row;
                    if (chunk == null || chunk == null || !rows.TryGetValue(chunk, out row)) return Fail("Policy pending suppressions contain a null, destroyed, or out-of-scope chunk.", out failure);
                    // Refresh candidacy is asked of the policy only when the callback is expected
                    // to be attached; otherwise it is false.
                    row.isRefreshCandidate = expectedAttached && VoxelPlay4WaterSurfaceSeamPolicy.IsRefreshCandidate(env, chunk);
                    captured.pendingSuppressions.Add(row);
                }
                // Surface-water classification runs over every scoped row, whether or not the row
                // is pending.
                foreach (KeyValuePair<VoxelChunk, ChunkRow> pair in rows) {
                    if (VoxelPlay4WaterSurfaceSeamPolicy.IsSurfaceWaterChunk(env, pair.Key)) {
                        pair.Value.isRefreshCandidate = expectedAttached && VoxelPlay4WaterSurfaceSeamPolicy.IsRefreshCandidate(env, pair.Key);
                        captured.surfaceWaterChunks.Add(pair.Value);
                    }
                }
                // Sorting by x, y, z makes both lists independent of the hash set's enumeration
                // order.
                captured.surfaceWaterChunks.Sort(CompareRows);
                captured.pendingSuppressions.Sort(CompareRows);
                snapshot = captured;
                return true;
            } catch (Exception exception) {
                snapshot = null;
                // Reflection reads and ReadUIntField may throw; only the exception type name
                // reaches the failure message.
                return Fail("Water seam state could not be captured: " + exception.GetType().Name + ".", out failure);
            }
        }

        /// <summary>
        /// Captures with absence expected, then also requires OnChunkRender and
        /// OnChunkAfterFirstRender to have no subscribers at all, from any type. The snapshot is
        /// discarded if either check fails.
        /// </summary>
        public static bool TryCaptureExpectedAbsentWithoutRenderCallbacks(VoxelPlayEnvironment env, HashSet<VoxelChunk> scope, out Snapshot snapshot, out string failure) {
            if (!TryCaptureExpectedPresence(env, scope, false, out snapshot, out failure)) return false;
            if (!TryRequireNoCallbacks(env, "OnChunkRender", out failure) || !TryRequireNoCallbacks(env, "OnChunkAfterFirstRender", out failure)) { snapshot = null; return false; }
            return true;
        }

        /// <summary>
        /// Finds the policy through the environment's OnChunkRender backing delegate. When absence
        /// is expected, it succeeds with an empty pending set if no policy callback exists. When
        /// presence is expected, it needs exactly one policy callback whose target is attached and
        /// bound to env. It then returns that target's own _skipNextRender set rather than a copy.
        /// </summary>
        private static bool TryReadPolicy(VoxelPlayEnvironment env, bool expectedAttached, out VoxelPlay4WaterSurfaceSeamPolicy policy, out HashSet<VoxelChunk> pending, out string failure) {
            policy = null; pending = null; failure = null;
            EventInfo eventInfo = typeof(VoxelPlayEnvironment).GetEvent("OnChunkRender", InstanceMembers);
            // Reads the backing field that shares the event's name; its type must equal the
            // event's handler type.
            FieldInfo eventField = typeof(VoxelPlayEnvironment).GetField("OnChunkRender", InstanceMembers);
            if (eventInfo == null || eventField == null || eventInfo.EventHandlerType == null || eventField.FieldType != eventInfo.EventHandlerType || !typeof(Delegate).IsAssignableFrom(eventField.FieldType)) return Fail("Native OnChunkRender event reflection shape changed.", out failure);
            MethodInfo invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
            ParameterInfo[] parameters = invoke != null ? invoke.GetParameters() : null;
            // The handler must return void and take a single VoxelChunk, matching the policy
            // method looked up next.
            if (invoke == null || invoke.ReturnType != typeof(void) || parameters == null || parameters.Length != 1 || parameters[0].ParameterType != typeof(VoxelChunk)) return Fail("Native OnChunkRender signature changed.", out failure);
            MethodInfo target = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetMethod("OnChunkRender", InstanceMembers, null, new Type[] { typeof(VoxelChunk) }, null);
            if (target == null || target.ReturnType != typeof(void) || target.IsStatic) return Fail("Water seam policy callback reflection shape changed.", out failure);
            Delegate multicast = eventField.GetValue(env) as Delegate;
            object instance = null;
            int matches = 0;
            // A null backing delegate means no subscribers and yields an empty list.
            Delegate[] callbacks = multicast != null ? multicast.GetInvocationList() : Array.Empty<Delegate>();
            if (callbacks.Length > MaxCallbacks) return Fail("OnChunkRender callback inventory exceeds the diagnostic cap.", out failure);
            for (int cursor = 0; cursor < callbacks.Length; cursor++) {
                MethodInfo method = callbacks[cursor] != null ? callbacks[cursor].Method : null;
                if (method == null) return Fail("Native OnChunkRender contains a malformed callback.", out failure);
                // Callbacks declared by other types are skipped. Any callback from the policy type
                // must be exactly its OnChunkRender(VoxelChunk) instance method.
                if (method.DeclaringType != typeof(VoxelPlay4WaterSurfaceSeamPolicy)) continue;
                if (method != target) return Fail("Native OnChunkRender contains an unexpected water seam policy callback.", out failure);
                matches++;
                // instance keeps the last matching target; matches is checked below, so more than
                // one subscription fails.
                instance = callbacks[cursor].Target;
            }
            if (!expectedAttached) {
                if (matches != 0) return Fail("Water seam policy callback is present when absence was expected.", out failure);
                pending = new HashSet<VoxelChunk>(ReferenceComparer<VoxelChunk>.Instance);
                return true;
            }
            if (matches != 1 || instance == null) return Fail("Exactly one water seam policy callback target is required.", out failure);
            FieldInfo attached = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_attached", InstanceMembers);
            FieldInfo environment = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_environment", InstanceMembers);
            FieldInfo pendingField = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_skipNextRender", InstanceMembers);
            if (attached == null || attached.FieldType != typeof(bool) || environment == null || environment.FieldType != typeof(VoxelPlayEnvironment) || pendingField == null || pendingField.FieldType != typeof(HashSet<VoxelChunk>)) return Fail("Water seam policy state reflection shape changed.", out failure);
            // _attached must hold a boolean true.
            if (!(attached.GetValue(instance) is bool) || !(bool)attached.GetValue(instance)) return Fail("Water seam policy callback target is detached.", out failure);
            // This identity check rules out a policy attached to a different environment instance.
            if (!ReferenceEquals(environment.GetValue(instance), env)) return Fail("Water seam policy callback target belongs to another environment.", out failure);
            HashSet<VoxelChunk> set = pendingField.GetValue(instance) as HashSet<VoxelChunk>;
            if (set == null) return Fail("Water seam pending suppression collection is missing or malformed.", out failure);
            policy = (VoxelPlay4WaterSurfaceSeamPolicy)instance;
            pending = set;
            return true;
        }

        /// <summary>
        /// Checks only that the event's handler returns void. A null delegate or an empty
        /// invocation list then counts as no callbacks.
        /// </summary>
        private static bool TryRequireNoCallbacks(VoxelPlayEnvironment env, string eventName, out string failure) {
            failure = null;
            EventInfo eventInfo = typeof(VoxelPlayEnvironment).GetEvent(eventName, InstanceMembers);
            FieldInfo eventField = typeof(VoxelPlayEnvironment).GetField(eventName, InstanceMembers);
            if (eventInfo == null || eventField == null || eventInfo.EventHandlerType == null || eventField.FieldType != eventInfo.EventHandlerType || !typeof(Delegate).IsAssignableFrom(eventField.FieldType)) return Fail("Native " + eventName + " callback reflection shape changed.", out failure);
            MethodInfo invoke = eventInfo.EventHandlerType.GetMethod("Invoke");
            if (invoke == null || invoke.ReturnType != typeof(void)) return Fail("Native " + eventName + " callback signature changed.", out failure);
            Delegate value = eventField.GetValue(env) as Delegate;
            if (value == null || value.GetInvocationList().Length == 0) return true;
            return Fail("Native " + eventName + " callback inventory is not empty.", out failure);
        }

        /// <summary>
        /// isRefreshCandidate is left false here and is set later only for rows placed in a result
        /// list.
        /// </summary>
        private static ChunkRow CreateRow(VoxelChunk chunk, Coord coord) {
            return new ChunkRow { x = coord.x, y = coord.y, z = coord.z, isRendered = chunk.isRendered, requestedRevision = ReadUIntField(chunk, "geometryRevisionRequested"), appliedRevision = ReadUIntField(chunk, "geometryRevisionApplied") };
        }

        /// <summary>
        /// Throws InvalidOperationException if the field is missing or not a uint;
        /// TryCaptureExpectedPresence catches it.
        /// </summary>
        private static uint ReadUIntField(object target, string name) {
            FieldInfo field = target.GetType().GetField(name, InstanceMembers);
            if (field == null || field.FieldType != typeof(uint)) throw new InvalidOperationException("Native revision field changed: " + name);
            return (uint)field.GetValue(target);
        }

        /// <summary>
        /// All three axes must pass; x and z share the horizontal range.
        /// </summary>
        private static bool TryCoordinate(Vector3d center, out Coord coord) {
            coord = default(Coord);
            return TryAxis(center.x, MinChunkXz, MaxChunkXz, out coord.x) && TryAxis(center.y, MinChunkY, MaxChunkY, out coord.y) && TryAxis(center.z, MinChunkXz, MaxChunkXz, out coord.z);
        }

        /// <summary>
        /// Maps a native chunk center to a grid index using center = 8 + 16 * index. For example,
        /// 24 gives (24 - 8) / 16 = 1, and 8 + 16 = 24, so the index is 1; -8 gives -1. A center of
        /// 20 gives 0.75, which rounds to 1, but 24 differs from 20 by 4, so it fails as unaligned.
        /// </summary>
        private static bool TryAxis(double nativeCenter, int min, int max, out int coordinate) {
            coordinate = 0;
            if (double.IsNaN(nativeCenter) || double.IsInfinity(nativeCenter)) return false;
            double value = (nativeCenter - 8d) / 16d;
            // Checking the range before rounding keeps huge finite values away from the int cast.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) return false;
            double rounded = Math.Round(value);
            // The 1e-6 tolerance accepts centers that sit on the grid up to tiny floating-point
            // error.
            if (rounded < min || rounded > max || Math.Abs(nativeCenter - (8d + rounded * 16d)) > 1e-6) return false;
            coordinate = (int)rounded;
            return true;
        }

        /// <summary>
        /// Orders by x, then y, then z.
        /// </summary>
        private static int CompareRows(ChunkRow a, ChunkRow b) {
            int result = a.x.CompareTo(b.x);
            if (result != 0) return result;
            result = a.y.CompareTo(b.y);
            return result != 0 ? result : a.z.CompareTo(b.z);
        }

        /// <summary>
        /// Lets each check set the message and return false in a single statement.
        /// </summary>
        private static bool Fail(string message, out string failure) { failure = message; return false; }
    }
}
