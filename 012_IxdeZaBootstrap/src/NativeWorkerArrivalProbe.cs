/*
 * Decides whether a capsule-shaped body could stand at a requested pose inside a declared set of
 * voxel chunks, and records deterministic byte witnesses of what the live physics engine and voxel
 * data showed. TryCapture checks the intent and the float precision first, then builds a Capture
 * over the closure chunks. Capture lists the voxel cells around the capsule for clearance and for
 * support, and then a downward capsule cast and an overlap query run against the scene. A
 * publication observer is checked before and after the queries, and the second result gates both
 * verdicts. Witness serializes each query into sorted bytes, and Evidence bundles them with the
 * observation; any exception becomes a false return carrying its message.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal static class NativeWorkerArrivalProbe
    {
        /// <summary>
        /// The capacity test uses a strict less-than, so a query that fills all 257 slots counts as
        /// possibly truncated. At most 256 results are ever treated as complete.
        /// </summary>
        private const int HitCapacity = 257;

        /// <summary>
        /// Returns true only when the pose is both supported and unobstructed. When it returns
        /// false after the queries ran, evidence is still filled, so callers can inspect what
        /// blocked the pose.
        /// </summary>
        internal static bool TryCapture(
            VoxelPlayEnvironment environment,
            VoxelPlay4ChunkCodec codec,
            IReadOnlyCollection<ChunkCoord> closure,
            bool expectedWaterPolicyAttached,
            NativeArrivalIntent intent,
            out Evidence evidence,
            out string failure,
            IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile producerProfile = null)
        {
            // Outputs are cleared first, so any exception leaves evidence null; evidence is
            // assigned only after every throwing step has passed.
            evidence = null;
            failure = null;
            try
            {
                if (codec == null) throw new ArgumentNullException(nameof(codec));
                // Any exception from these checks lands in the catch block below and becomes the
                // failure message.
                IxdeZaNativeArrivalProfiles.RequireOwnStandingProfile(intent);
                intent.RequireCoveredBy(closure);
                var observer = new NativeWorkerPublicationObserver(
                    environment,
                    closure,
                    expectedWaterPolicyAttached,
                    producerProfile);
                // The first publication check must pass before physics is touched; its failure
                // text is returned unchanged.
                if (!observer.TryCapture(out _, out failure)) return false;
                Vector3 exact = ExactPhysicsPosition(intent.Position);
                Vector3 center = exact + new Vector3(
                    (float)intent.CenterOffset.X,
                    (float)intent.CenterOffset.Y,
                    (float)intent.CenterOffset.Z);
                float radius = (float)intent.Radius;
                float height = (float)intent.Height;
                // Distance from the capsule center to each hemisphere center. Example: radius 0.3
                // and height 1.8 give 0.9 - 0.3 = 0.6, so the endpoints sit 0.6 below and above
                // center. When height equals twice the radius, the value is 0 and the capsule is a
                // sphere.
                float halfSegment = height * 0.5f - radius;
                Vector3 bottom = center - Vector3.up * halfSegment;
                Vector3 top = center + Vector3.up * halfSegment;
                IxdeZaNativeArrivalProfiles.ReadStandingPhysicsSettings(
                    out float supportDistance,
                    out float minimumUp);
                RequirePhysicsPrecision(center, radius, height, supportDistance);
                Vector3d pivot = VoxelPlayEnvironment.worldPivot;
                // Cell lookups below pass physics-space points straight in as world coordinates,
                // so a shifted pivot is rejected.
                if (pivot.x != 0d || pivot.y != 0d || pivot.z != 0d)
                    throw new InvalidDataException(
                        "This physical profile requires the native owner's unchanged zero origin.");
                // Coverage is required at the pose and again one support distance lower, so the
                // downward sweep also stays inside the closure.
                RequireQueryCoverage(intent, center, radius, height, closure);
                RequireQueryCoverage(
                    intent,
                    center + Vector3.down * supportDistance,
                    radius,
                    height,
                    closure);
                // Throws if any closure chunk is missing or unpopulated, which ends the attempt
                // before any query runs.
                var capture = new Capture(environment, codec, closure);
                // Clearance pass: checks solid cells against the radius and reports the result
                // through clearanceInterior.
                List<CellRecord> clearanceCells = capture.BodyCells(
                    bottom,
                    top,
                    radius,
                    true,
                    out bool clearanceInterior);
                // Support pass: extends the cell range down by supportDistance to cover the swept
                // volume; its clear flag is ignored.
                List<CellRecord> supportCells = capture.BodyCells(
                    bottom,
                    top,
                    radius,
                    false,
                    out _,
                    supportDistance);
                // Pushes pending transform changes into the physics scene so the queries see
                // current collider positions.
                Physics.SyncTransforms();
                var hits = new RaycastHit[HitCapacity];
                var overlaps = new Collider[HitCapacity];
                int supportCount = Physics.CapsuleCastNonAlloc(
                    bottom,
                    top,
                    radius,
                    Vector3.down,
                    hits,
                    supportDistance,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                // Uses all layers and ignores triggers, like the cast, so any solid collider of
                // any kind counts as an obstruction.
                int clearanceCount = Physics.OverlapCapsuleNonAlloc(
                    bottom,
                    top,
                    radius,
                    overlaps,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                bool capacity = supportCount < HitCapacity && clearanceCount < HitCapacity;
                var supportHits = new List<ColliderRecord>();
                var clearanceHits = new List<ColliderRecord>();
                bool supported = false;
                bool geometryNative = true;
                for (int index = 0; index < supportCount; index++)
                {
                    RaycastHit hit = hits[index];
                    // A NaN, infinite or negative distance throws rather than being skipped, so
                    // one bad hit fails the whole capture.
                    if (float.IsNaN(hit.distance) || float.IsInfinity(hit.distance) || hit.distance < 0f)
                        throw new InvalidDataException("Physics returned an invalid support distance.");
                    ColliderRecord record = capture.Collider(hit.collider);
                    record.HasContact = true;
                    record.Point = hit.point;
                    record.Normal = hit.normal;
                    record.Distance = hit.distance;
                    record.Triangle = hit.triangleIndex;
                    // Samples half a support distance behind the surface along the reversed
                    // normal, to pick the cell under the contact. Example: a hit at y 10.0 with
                    // normal up and supportDistance 0.1 probes y 9.95, which lies in cell row 9.
                    record.SupportCell = capture.CellAt(hit.point - hit.normal * (supportDistance * 0.5f));
                    supportHits.Add(record);
                    // A single non-native hit clears this flag, and that later vetoes support even
                    // if another hit qualifies.
                    geometryNative &= record.Native;
                    // Support needs at least one hit that passes every test. Because normal.y > 0
                    // is checked on its own, a downward or flat normal is refused even when
                    // minimumUp is zero or negative.
                    supported |= record.Native
                        && record.SupportCell.Solid
                        && hit.distance >= 0f
                        && hit.distance <= supportDistance
                        && hit.normal.y > 0f
                        && hit.normal.y >= minimumUp;
                }
                // Overlaps get no contact data; each is still resolved through Collider, which
                // throws on a null entry.
                for (int index = 0; index < clearanceCount; index++)
                    clearanceHits.Add(capture.Collider(overlaps[index]));
                string publicationFailure;
                // The observer is read again after the queries, and this later result decides both
                // verdicts and takes priority in the failure text.
                bool published = observer.TryCapture(out _, out publicationFailure);
                supported &= capacity && geometryNative && published;
                // Clearance needs zero overlaps of any collider type, not just native ones, as
                // well as the voxel clearance check.
                bool unobstructed = capacity && clearanceInterior && clearanceCount == 0 && published;
                // Witnesses are built even on failure, so the evidence describes rejected poses
                // too.
                byte[] support = Witness(
                    "support",
                    intent,
                    bottom,
                    top,
                    radius,
                    supportDistance,
                    minimumUp,
                    capacity,
                    supportHits,
                    supportCells);
                byte[] clearance = Witness(
                    "clearance",
                    intent,
                    bottom,
                    top,
                    radius,
                    supportDistance,
                    minimumUp,
                    capacity,
                    clearanceHits,
                    clearanceCells);
                var arrival = new NativeArrivalObservation(
                    intent.Position,
                    supported,
                    unobstructed,
                    intent.Digest,
                    new NativeArrivalQueryEvidence(support, clearance));
                // The last argument counts distinct (chunk, index) pairs across both cell lists,
                // so a cell seen by both passes is counted once.
                evidence = new Evidence(
                    arrival,
                    support,
                    clearance,
                    supportCount,
                    clearanceCount,
                    clearanceCells
                        .Concat(supportCells)
                        .Select(row => (row.Chunk, row.Index))
                        .Distinct()
                        .Count());
                if (supported && unobstructed) return true;
                // The failure message is chosen in this order: publication, buffer overflow,
                // missing support, then obstruction.
                failure = publicationFailure
                    ?? (!capacity
                        ? "Physics query hit buffer overflow."
                        : !supported
                            ? "No eligible native collider and solid voxel support at the intended pose."
                            : "Native collider or conservative solid-cell volume intersects the arrival capsule.");
                return false;
            }
            catch (Exception exception)
            {
                // Any exception becomes a false return. Evidence stays null because the assignment
                // above is the last step that can be reached before a throw.
                failure = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Each double must survive the float round trip bit for bit. Example: 1.5 passes, but 0.1
        /// fails, because the float nearest 0.1 widens to 0.100000001490116.
        /// </summary>
        private static Vector3 ExactPhysicsPosition(AbilityVector position)
        {
            var converted = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
            if (BitConverter.DoubleToInt64Bits(position.X) != BitConverter.DoubleToInt64Bits(converted.x)
                || BitConverter.DoubleToInt64Bits(position.Y) != BitConverter.DoubleToInt64Bits(converted.y)
                || BitConverter.DoubleToInt64Bits(position.Z) != BitConverter.DoubleToInt64Bits(converted.z))
                throw new InvalidDataException("Arrival pose cannot be represented exactly by the native physics engine.");
            return converted;
        }

        internal static void RequirePhysicsPrecision(
            Vector3 center,
            float radius,
            float height,
            float supportDistance)
        {
            // Requires a finite positive radius, a height of at least twice the radius, and a
            // finite positive support distance.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f
                || float.IsNaN(height) || float.IsInfinity(height) || height < radius * 2f
                || float.IsNaN(supportDistance) || float.IsInfinity(supportDistance)
                    || supportDistance <= 0f)
                throw new InvalidDataException("Native capsule query geometry is invalid.");
            foreach (float component in new[] { center.x, center.y, center.z })
            {
                if (float.IsNaN(component) || float.IsInfinity(component))
                    throw new InvalidDataException("Native capsule query center is non-finite.");
                float magnitude = Math.Abs(component);
                // Adding 1 to the bit pattern of a non-negative float gives the next representable
                // value, so next minus magnitude is the float spacing at that coordinate.
                int bits = BitConverter.ToInt32(BitConverter.GetBytes(magnitude), 0);
                float next = BitConverter.ToSingle(BitConverter.GetBytes(bits + 1), 0);
                // The spacing must stay below the support distance. With supportDistance 0.05, a
                // magnitude of 2^18 has spacing 2^-5 (0.03125) and passes, while 2^19 has spacing
                // 2^-4 (0.0625) and fails.
                if ((double)next - magnitude >= supportDistance)
                    throw new InvalidDataException("Native float spacing erases the standing contact margin.");
            }
            float segment = height * 0.5f - radius;
            float bottom = center.y - segment;
            float top = center.y + segment;
            // Checks that each float offset actually moves the value. If rounding swallows the
            // radius, segment or support reach, the capsule would degenerate. Radius is tested
            // only on x and z; y is covered by the segment and the support reach.
            if ((segment > 0f && (!(bottom < center.y) || !(top > center.y)))
                || !(bottom - supportDistance < bottom)
                || !(center.x - radius < center.x) || !(center.x + radius > center.x)
                || !(center.z - radius < center.z) || !(center.z + radius > center.z))
                throw new InvalidDataException("Rounded native capsule geometry or support reach collapsed.");
        }

        private static void RequireQueryCoverage(
            NativeArrivalIntent intent,
            Vector3 center,
            float radius,
            float height,
            IReadOnlyCollection<ChunkCoord> closure)
        {
            // Builds a stand-alone intent centered exactly on the given point with zero offset,
            // and lets its own coverage check decide.
            new NativeArrivalIntent(
                intent.CapsuleProfileKey,
                new AbilityVector(center.x, center.y, center.z),
                new AbilityVector(0d, 0d, 0d),
                radius,
                height).RequireCoveredBy(closure);
        }

        /// <summary>
        /// Layout: a tagged version string, the length-prefixed intent bytes, the endpoints, the
        /// radius, the direction (down for support, zero for clearance), the distance (zero for
        /// clearance), minimumUp, two fixed integers, the completeness flag, then the colliders and
        /// the cells. Sorting makes the bytes independent of the order in which physics returns
        /// results.
        /// </summary>
        private static byte[] Witness(
            string kind,
            NativeArrivalIntent intent,
            Vector3 lower,
            Vector3 upper,
            float radius,
            float distance,
            float minimumUp,
            bool complete,
            IReadOnlyList<ColliderRecord> hits,
            IReadOnlyList<CellRecord> cells)
        {
            using var memory = new MemoryStream();
            // leaveOpen is true, so the outer using alone disposes the stream; BinaryWriter writes
            // numbers little-endian.
            using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, true))
            {
                Text(writer, "ixdeza.native-arrival-" + kind + "-query.v1");
                byte[] intentBytes = intent.CanonicalBytes();
                writer.Write(intentBytes.Length);
                writer.Write(intentBytes);
                Vector(writer, lower);
                Vector(writer, upper);
                writer.Write(radius);
                Vector(writer, kind == "support" ? Vector3.down : Vector3.zero);
                writer.Write(kind == "support" ? distance : 0f);
                writer.Write(minimumUp);
                writer.Write(-1);
                writer.Write(1);
                writer.Write(complete);
                // Colliders are ordered by the ordinal order of their base64 encodings, which
                // gives a total order over the encoded bytes.
                byte[][] encoded = hits.Select(EncodeCollider).OrderBy(value => Convert.ToBase64String(value), StringComparer.Ordinal).ToArray();
                writer.Write(encoded.Length);
                foreach (byte[] value in encoded) { writer.Write(value.Length); writer.Write(value); }
                writer.Write(cells.Count);
                foreach (CellRecord cell in cells.OrderBy(row => row.Chunk).ThenBy(row => row.Index)) WriteCell(writer, cell);
                writer.Flush();
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The native flag controls whether a chunk coordinate follows, and the contact flag
        /// controls the contact fields. Clearance records always write false and stop there.
        /// </summary>
        private static byte[] EncodeCollider(ColliderRecord hit)
        {
            using var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, true))
            {
                writer.Write(hit.Native);
                if (hit.Native) Coordinate(writer, hit.Chunk);
                Text(writer, hit.Type);
                Vector(writer, hit.BoundsCenter);
                Vector(writer, hit.BoundsSize);
                writer.Write(hit.Vertices);
                writer.Write(hit.Indices);
                writer.Write(hit.HasContact);
                if (hit.HasContact)
                {
                    Vector(writer, hit.Point);
                    Vector(writer, hit.Normal);
                    writer.Write(hit.Distance);
                    writer.Write(hit.Triangle);
                    WriteCell(writer, hit.SupportCell);
                }
                writer.Flush();
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Payload is the hash of the whole chunk encoding, so every cell from the same chunk
        /// carries the same bytes.
        /// </summary>
        private static void WriteCell(BinaryWriter writer, CellRecord cell)
        {
            Coordinate(writer, cell.Chunk);
            writer.Write(cell.Index);
            writer.Write(cell.Solid);
            writer.Write(cell.Micro);
            writer.Write(cell.Payload.ToByteArray());
        }

        private static void Coordinate(BinaryWriter writer, ChunkCoord coordinate)
        {
            writer.Write(coordinate.X); writer.Write(coordinate.Y); writer.Write(coordinate.Z);
        }

        /// <summary>
        /// Uses an int32 length prefix followed by UTF-8 bytes, rather than the writer's own string
        /// format; anything over 512 bytes, such as a long collider type name, throws.
        /// </summary>
        private static void Text(BinaryWriter writer, string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            if (bytes.Length > 512) throw new InvalidDataException("Witness text exceeds bound.");
            writer.Write(bytes.Length); writer.Write(bytes);
        }

        /// <summary>
        /// Rejecting non-finite values turns a bad physics result into a failed capture instead of
        /// an unreadable witness.
        /// </summary>
        private static void Vector(BinaryWriter writer, Vector3 vector)
        {
            if (float.IsNaN(vector.x) || float.IsInfinity(vector.x)
                || float.IsNaN(vector.y) || float.IsInfinity(vector.y)
                || float.IsNaN(vector.z) || float.IsInfinity(vector.z))
                throw new InvalidDataException("Physics produced a non-finite observation.");
            writer.Write(vector.x); writer.Write(vector.y); writer.Write(vector.z);
        }

        /// <summary>
        /// Witness arrays are cloned both on the way in and on the way out, so neither the caller's
        /// array nor a returned copy can change the stored bytes.
        /// </summary>
        internal sealed class Evidence
        {
            private readonly byte[] _support;
            private readonly byte[] _clearance;

            internal Evidence(NativeArrivalObservation arrival, byte[] support, byte[] clearance, int supportHits, int clearanceHits, int populatedCells)
            {
                Arrival = arrival;
                _support = (byte[])support.Clone();
                _clearance = (byte[])clearance.Clone();
                SupportHitCount = supportHits;
                ClearanceHitCount = clearanceHits;
                PopulatedVoxelCells = populatedCells;
            }

            internal NativeArrivalObservation Arrival { get; }
            internal byte[] SupportWitness => (byte[])_support.Clone();
            internal byte[] ClearanceWitness => (byte[])_clearance.Clone();
            internal int SupportHitCount { get; }
            internal int ClearanceHitCount { get; }
            internal int PopulatedVoxelCells { get; }
        }

        /// <summary>
        /// Index is the position within the chunk's voxels array; Solid and Micro are read from
        /// that voxel at capture time.
        /// </summary>
        private sealed class CellRecord
        {
            internal ChunkCoord Chunk;
            internal int Index;
            internal bool Solid;
            internal bool Micro;
            internal Hash256 Payload;
        }

        /// <summary>
        /// Native is set only for a chunk's own enabled mesh collider with vertices; otherwise only
        /// Type and the bounds are filled.
        /// </summary>
        private sealed class ColliderRecord
        {
            internal bool Native;
            internal bool HasContact;
            internal ChunkCoord Chunk;
            internal string Type;
            internal int Vertices;
            internal int Triangle;
            internal uint Indices;
            internal float Distance;
            internal Vector3 BoundsCenter;
            internal Vector3 BoundsSize;
            internal Vector3 Point;
            internal Vector3 Normal;
            internal CellRecord SupportCell;
        }

        /// <summary>
        /// Maps live chunk objects to their closure coordinates and caches each chunk's payload
        /// hash, so a chunk is encoded at most once per Capture.
        /// </summary>
        private sealed class Capture
        {
            private readonly VoxelPlayEnvironment _environment;
            private readonly VoxelPlay4ChunkCodec _codec;
            private readonly Dictionary<VoxelChunk, ChunkCoord> _chunks = new Dictionary<VoxelChunk, ChunkCoord>();
            private readonly Dictionary<VoxelChunk, Hash256> _payloads = new Dictionary<VoxelChunk, Hash256>();
            internal Capture(VoxelPlayEnvironment environment, VoxelPlay4ChunkCodec codec, IEnumerable<ChunkCoord> closure)
            {
                _environment = environment; _codec = codec;
                foreach (ChunkCoord coordinate in closure)
                {
                    // Looks up the chunk at the center of its 16-unit cell. Example: coordinate
                    // (1, -2, 0) is probed at (24, -24, 8).
                    VoxelChunk chunk = environment.GetChunk(new Vector3d(coordinate.X * 16d + 8d, coordinate.Y * 16d + 8d, coordinate.Z * 16d + 8d), false);
                    if (chunk == null || !chunk.isPopulated) throw new InvalidDataException("Declared native query chunk is unavailable.");
                    // Add throws on a repeated chunk, for example a closure that lists a
                    // coordinate twice; TryCapture turns that into a failure.
                    _chunks.Add(chunk, coordinate);
                }
            }
            internal CellRecord CellAt(Vector3 point)
            {
                return CellAt(new Vector3d(point.x, point.y, point.z));
            }

            private CellRecord CellAt(Vector3d point)
            {
                // Any point that resolves to a chunk outside the closure throws, which keeps every
                // recorded cell inside the declared set.
                if (!_environment.GetVoxelIndex(point, out VoxelChunk chunk, out int index, false)
                    || chunk == null || !chunk.isPopulated || !_chunks.TryGetValue(chunk, out ChunkCoord coordinate))
                    throw new InvalidDataException("Physics query touched an unknown or outside-closure voxel.");
                if (!_payloads.TryGetValue(chunk, out Hash256 payload))
                {
                    // The payload is hashed lazily, on the first cell read from each chunk.
                    payload = Hash256.Compute(_codec.Encode(chunk));
                    _payloads.Add(chunk, payload);
                }
                Voxel voxel = chunk.voxels[index];
                VoxelDefinition definition = _environment.GetVoxelDefinition(voxel.typeIndex);
                return new CellRecord
                {
                    Chunk = coordinate,
                    Index = index,
                    Payload = payload,
                    Solid = voxel.hasContent && definition != null && definition.isSolid,
                    Micro = chunk.usesMicroVoxels && chunk.microVoxels != null && chunk.microVoxels.ContainsKey(index)
                };
            }

            /// <summary>
            /// Walks every integer cell in the capsule's bounding box, widened by the radius and
            /// extended down by supportSweep. Example: lower (0.5, 1.0, 0.5), upper (0.5, 2.2, 0.5)
            /// and radius 0.3 give x 0..0, y 0..2 and z 0..0, which is 3 cells.
            /// </summary>
            internal List<CellRecord> BodyCells(
                Vector3 lower,
                Vector3 upper,
                float radius,
                bool checkClearance,
                out bool clear,
                float supportSweep = 0f)
            {
                var rows = new List<CellRecord>();
                clear = true;
                double radiusSquared = (double)radius * radius;
                for (int x = (int)Math.Floor((double)lower.x - radius); x <= Math.Floor((double)upper.x + radius); x++)
                for (int y = (int)Math.Floor((double)lower.y - radius - supportSweep); y <= Math.Floor((double)upper.y + radius); y++)
                for (int z = (int)Math.Floor((double)lower.z - radius); z <= Math.Floor((double)upper.z + radius); z++)
                {
                    // The bound is checked before each add, so at most 4096 cells are recorded and
                    // the next one throws.
                    if (rows.Count >= 4096) throw new InvalidDataException("Arrival voxel observation exceeds its bound.");
                    // Sampling the cell center keeps the lookup from landing on a shared face
                    // between cells.
                    CellRecord row = CellAt(new Vector3d(x + 0.5d, y + 0.5d, z + 0.5d));
                    rows.Add(row);
                    double dx = Math.Max((double)x - lower.x, Math.Max(0d, lower.x - (x + 1d)));
                    double dy = Math.Max((double)y - upper.y, Math.Max(0d, lower.y - (y + 1d)));
                    double dz = Math.Max((double)z - lower.z, Math.Max(0d, lower.z - (z + 1d)));
                    if (checkClearance && row.Solid && dx * dx + dy * dy + dz * dz < radiusSquared) clear = false;
                }
                return rows;
            }

            /// <summary>
            /// Records the type name and world bounds for every collider, then tests whether it is
            /// the chunk's own mesh collider.
            /// </summary>
            internal ColliderRecord Collider(Collider collider)
            {
                if (collider == null) throw new InvalidDataException("Physics returned a missing collider.");
                var row = new ColliderRecord
                {
                    Type = collider.GetType().FullName,
                    BoundsCenter = collider.bounds.center,
                    BoundsSize = collider.bounds.size
                };
                VoxelChunk chunk = collider.GetComponentInParent<VoxelChunk>();
                if (chunk != null && _chunks.TryGetValue(chunk, out ChunkCoord coordinate)
                    && ReferenceEquals(chunk.mc, collider)
                    && collider is MeshCollider mesh && mesh.enabled
                    && mesh.sharedMesh != null && mesh.sharedMesh.vertexCount > 0)
                {
                    row.Native = true;
                    row.Chunk = coordinate;
                    row.Vertices = mesh.sharedMesh.vertexCount;
                    for (int submesh = 0; submesh < mesh.sharedMesh.subMeshCount; submesh++)
                        row.Indices = checked(row.Indices + mesh.sharedMesh.GetIndexCount(submesh));
                }
                return row;
            }
        }
    }
}
