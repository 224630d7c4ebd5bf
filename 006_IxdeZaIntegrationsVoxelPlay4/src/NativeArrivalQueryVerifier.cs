/*
 * Checks serialized witnesses of two native physics queries for an intended capsule arrival, a
 * downward support sweep and a clearance query, against the intended body and a closure of chunk
 * payload hashes. It reports whether support and clearance are each proven.
 * ValidatePublishedImages hashes copied chunk images and adds a per-cell callback that recomputes
 * solidity and microvoxel presence from the decoded images and own bindings, while Validate relies
 * on the given hashes alone. Both feed ValidateCore, which derives exact float geometry, parses
 * each witness through Read, ReadHit, ReadCell and the bounded Reader, then cross-checks the two
 * queries. Malformed or mismatched input throws InvalidDataException instead of returning false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class NativeArrivalQueryVerifier
    {
        /// <summary>
        /// Upper bound of 1 MiB on each serialized query witness; the Reader enforces the same
        /// limit when Read opens a witness.
        /// </summary>
        public const int MaxWitnessBytes = 1048576;

        /// <summary>
        /// Used when the full chunk images are available. Each image must decode, and every content
        /// key it uses needs an own binding. Its hash becomes the closure entry, so witness cells
        /// are checked for payload identity and also against the actual voxel contents.
        /// </summary>
        public static Result ValidatePublishedImages(
            byte[] support,
            byte[] clearance,
            NativeArrivalIntent intent,
            float supportDistance,
            float minimumUpNormal,
            IReadOnlyDictionary<ChunkCoord, byte[]> images,
            IReadOnlyDictionary<ContentKey, bool> ownSolidBindings)
        {
            if (images == null) throw new ArgumentNullException("images");
            if (ownSolidBindings == null) throw new ArgumentNullException("ownSolidBindings");
            // The closure holds 1 to 256 chunks, the same range ValidateCore demands of payloads.
            if (images.Count == 0 || images.Count > 256) throw Bad("Published image closure exceeds bounds.");
            if (support == null || clearance == null
                || support.Length == 0 || clearance.Length == 0
                || support.Length > MaxWitnessBytes || clearance.Length > MaxWitnessBytes)
            {
                throw Bad("Query witness length exceeds bounds.");
            }
            // Running total, kept in long, of witness plus image bytes, capped at 64 MiB below;
            // for example, two 1 MiB witnesses leave 62 MiB for images.
            long logicalBytes = support.Length + clearance.Length;
            var snapshots = new Dictionary<ChunkCoord, byte[]>();
            var hashes = new Dictionary<ChunkCoord, Hash256>();
            var bindings = ownSolidBindings.ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var pair in images)
            {
                try { NativeChunkTopology.ValidateCoordinateBounds(pair.Key); }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Published image coordinate is invalid.", exception);
                }
                // Because of short-circuiting, the length is added only for a nonempty image. The
                // cap is tested after every addition, so the total is rejected as soon as it
                // passes 64 MiB.
                if (pair.Value == null || pair.Value.Length == 0 || (logicalBytes += pair.Value.Length) > 64L * 1048576L)
                    throw Bad("Published images and query witnesses exceed the logical byte bound.");
                // Works on a private copy, so later changes to the caller's array cannot make the
                // hashed bytes differ from the bytes decoded in the callback.
                byte[] copy = (byte[])pair.Value.Clone();
                // Decoded here only to learn the used content keys; cell-level decoding is
                // deferred to the callback.
                VoxelPlay4ChunkCodec.StableChunkImage decoded = VoxelPlay4ChunkCodec.DecodeStable(copy);
                foreach (ContentKey key in decoded.UsedContentKeys)
                    if (!bindings.ContainsKey(key)) throw Bad("A published content key has no own frozen solidity binding.");
                snapshots.Add(pair.Key, copy);
                // The hash of exactly these bytes becomes the payload identity that every witness
                // cell for this chunk must carry.
                hashes.Add(pair.Key, Hash256.Compute(copy));
            }
            // Cache of decoded images, filled lazily so that only chunks touched by witness cells
            // are decoded a second time.
            var touched = new Dictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage>();
            return ValidateCore(support, clearance, intent, supportDistance, minimumUpNormal, hashes,
                observed =>
                {
                    VoxelPlay4ChunkCodec.StableChunkImage image;
                    if (!touched.TryGetValue(observed.Chunk, out image))
                    {
                        image = VoxelPlay4ChunkCodec.DecodeStable(snapshots[observed.Chunk]);
                        touched.Add(observed.Chunk, image);
                    }
                    // A cell counts as solid only when it holds content whose own binding is true;
                    // micro presence means any micro row has the same voxel index. Both must equal
                    // the witness's flags, or the call throws.
                    VoxelPlay4ChunkCodec.CellRecord cell = image.Cells[observed.Index];
                    bool solid = cell.Tag == VoxelPlay4ChunkCodec.CellTag.Content && bindings[cell.ContentKey];
                    bool hasMicro = image.Micro.Any(row => row.VoxelIndex == observed.Index);
                    if (solid != observed.Solid || hasMicro != observed.Micro)
                        throw Bad("Observed solidity or microvoxel presence differs from the full published payload and own binding.");
                });
        }

        /// <summary>
        /// Variant without images: cells are checked only against the given hash per chunk, and no
        /// callback compares the solidity or micro flags with contents.
        /// </summary>
        public static Result Validate(
            byte[] support,
            byte[] clearance,
            NativeArrivalIntent intent,
            float supportDistance,
            float minimumUpNormal,
            IReadOnlyDictionary<ChunkCoord, Hash256> payloads)
        {
            return ValidateCore(support, clearance, intent, supportDistance, minimumUpNormal, payloads, null);
        }

        /// <summary>
        /// Shared check. It returns a Result when the witnesses are well formed but fail to prove
        /// support or clearance, and throws for any structural or geometric mismatch.
        /// </summary>
        private static Result ValidateCore(
            byte[] support,
            byte[] clearance,
            NativeArrivalIntent intent,
            float supportDistance,
            float minimumUpNormal,
            IReadOnlyDictionary<ChunkCoord, Hash256> payloads,
            Action<Cell> verifyCell)
        {
            if (intent == null) throw new ArgumentNullException("intent");
            if (payloads == null) throw new ArgumentNullException("payloads");
            // Support distance must lie in (0, radius] and the up-normal threshold in [0, 1]. Zero
            // hashes are refused anywhere in the closure.
            if (!Finite(supportDistance) || supportDistance <= 0f || supportDistance > intent.Radius
                || !Finite(minimumUpNormal) || minimumUpNormal < 0f || minimumUpNormal > 1f
                || payloads.Count == 0 || payloads.Count > 256 || payloads.Values.Any(hash => hash.IsZero))
                throw Bad("Trusted query settings or payload closure are invalid.");
            // Any ArgumentException from the coverage check is rewrapped, so callers see
            // InvalidDataException for bad input.
            try { intent.RequireCoveredBy(payloads.Keys); }
            catch (ArgumentException error) { throw new InvalidDataException("Query closure does not cover the intended body.", error); }
            // Positions are doubles but physics runs in float. The bit comparison below accepts
            // only coordinates that survive the double-to-float-to-double round trip unchanged;
            // for example, 0.5 passes while 0.1 is rejected.
            Vector3 origin = new Vector3((float)intent.Position.X, (float)intent.Position.Y, (float)intent.Position.Z);
            if (BitConverter.DoubleToInt64Bits(intent.Position.X) != BitConverter.DoubleToInt64Bits((double)origin.x)
                || BitConverter.DoubleToInt64Bits(intent.Position.Y) != BitConverter.DoubleToInt64Bits((double)origin.y)
                || BitConverter.DoubleToInt64Bits(intent.Position.Z) != BitConverter.DoubleToInt64Bits((double)origin.z))
                throw Bad("The intended position cannot be represented exactly by native physics.");
            Vector3 center = origin + new Vector3((float)intent.CenterOffset.X, (float)intent.CenterOffset.Y, (float)intent.CenterOffset.Z);
            // The straight segment is half the height less the radius. For example, height 2 and
            // radius 0.5 give a segment of 0.5, so the end sphere centers sit 0.5 below and 0.5
            // above the center.
            float radius = (float)intent.Radius, segment = (float)intent.Height * 0.5f - radius;
            // For each center coordinate, the gap to the next larger float, found by adding one to
            // its bit pattern, must stay below the contact margin. Near 1024 the gap is about
            // 0.000122, well under a margin of 0.01; at 2^24 it is 2, and the position is refused.
            foreach (float value in new[] { center.x, center.y, center.z })
            {
                float current = Mathf.Abs(value);
                int bits = BitConverter.ToInt32(BitConverter.GetBytes(current), 0) + 1;
                float spacing = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
                if (!Finite(value) || spacing - (double)current >= (double)supportDistance)
                    throw Bad("Float spacing erases the native contact margin.");
            }
            Vector3 lower = center - Vector3.up * segment, upper = center + Vector3.up * segment;
            // Each offset must visibly change the float it is added to. Otherwise the endpoints,
            // the sweep start or the lateral extent would round back onto the center.
            if ((segment > 0f && (!(lower.y < center.y) || !(upper.y > center.y)))
                || !(lower.y - supportDistance < lower.y) || !(center.x - radius < center.x) || !(center.x + radius > center.x)
                || !(center.z - radius < center.z) || !(center.z + radius > center.z))
                throw Bad("Rounded native query geometry collapsed.");
            // Both witnesses are parsed against the same derived geometry: the support one as a
            // downward sweep of length supportDistance, the clearance one as a query with zero
            // direction and distance.
            Query suspended = Read(support, true, intent, lower, upper, radius, supportDistance, minimumUpNormal, payloads, verifyCell);
            Query contained = Read(clearance, false, intent, lower, upper, radius, supportDistance, minimumUpNormal, payloads, verifyCell);
            if (suspended.Complete != contained.Complete) throw Bad("The paired queries disagree about completion.");
            // Index of support cells by chunk and voxel index. Read has already rejected
            // duplicates, so ToDictionary cannot meet a repeated key.
            var coverage = suspended.Cells.ToDictionary(row => Tuple.Create(row.Chunk, row.Index));
            // The clearance region is the support region without the downward extension. Each
            // clearance cell must therefore reappear in the support list with identical flags and
            // payload.
            foreach (Cell observed in contained.Cells)
            {
                Cell supported;
                if (!coverage.TryGetValue(Tuple.Create(observed.Chunk, observed.Index), out supported) || !supported.Equals(observed))
                    throw Bad("Support and clearance disagree about the same observed voxel.");
            }
            bool hasAdmissibleUp = false;
            bool contactsCovered = true;
            foreach (Hit hit in suspended.Hits)
            {
                Cell contact = hit.ContactCell;
                // The contact point is moved half the margin against the normal, into the touched
                // surface; the voxel holding that sample must be the hit's contact cell.
                RequireCellAt(contact, hit.Point - hit.Normal * (supportDistance * .5f));
                Cell detected;
                if (!coverage.TryGetValue(Tuple.Create(contact.Chunk, contact.Index), out detected) || !detected.Equals(contact))
                    throw Bad("A support contact differs from the full swept cell observations.");
                // A single non-native hit leaves support unproven, even when another hit
                // qualifies.
                contactsCovered &= hit.Native;
                // An admissible hit is native, touches a solid cell within the margin and faces
                // up. Normal.y > 0 is tested separately because a zero threshold would otherwise
                // accept a horizontal normal. With a threshold of 0.7, a normal of (0, 0.6, 0.8)
                // fails.
                hasAdmissibleUp |= hit.Native && contact.Solid && hit.Distance <= supportDistance
                    && hit.Normal.y > 0f && hit.Normal.y >= minimumUpNormal;
            }
            bool overlap = true;
            // For each solid clearance cell, per-axis distances are formed from its world voxel
            // origin to the body's lower endpoint, with the y axis using both endpoints. A squared
            // sum under the squared radius clears the overlap flag.
            foreach (Cell observed in contained.Cells)
            {
                // The index decodes as x = index % 16, z = (index / 16) % 16 and y = index / 256,
                // matching Read and RequireCellAt; for example, index 531 is local x 3, y 2, z 1.
                int cx = observed.Chunk.X * 16 + (observed.Index % 16);
                int cy = observed.Chunk.Y * 16 + (observed.Index / 256);
                int cz = observed.Chunk.Z * 16 + ((observed.Index / 16) % 16);
                double dx = Math.Max((double)cx - lower.x, Math.Max(0d, lower.x - (cx + 1d)));
                double dy = Math.Max((double)cy - upper.y, Math.Max(0d, lower.y - (cy + 1d)));
                double dz = Math.Max((double)cz - lower.z, Math.Max(0d, lower.z - (cz + 1d)));
                if (observed.Solid && dx * dx + dy * dy + dz * dz < (double)radius * (double)radius) overlap = false;
            }
            // Completion needs the witness's own flag and fewer than 257 hits in each query, since
            // 257 hits means the hit buffer filled.
            bool complete = suspended.Complete && suspended.Hits.Count < 257 && contained.Hits.Count < 257;
            // Support needs completion, only native hits and an admissible upward contact.
            // Clearance needs completion, no solid overlap and no clearance hits at all.
            return new Result(complete && contactsCovered && hasAdmissibleUp, complete && overlap && contained.Hits.Count == 0);
        }

        /// <summary>
        /// Parses one witness in a fixed field order: kind tag, the intent's canonical bytes,
        /// geometry and settings compared bit for bit, query policy, completion flag, sorted hits
        /// and sorted cells, with no trailing bytes. It then recomputes which voxels the query must
        /// report and demands exactly that list.
        /// </summary>
        private static Query Read(
            byte[] bytes,
            bool support,
            NativeArrivalIntent intent,
            Vector3 lower,
            Vector3 upper,
            float radius,
            float distance,
            float minimumUp,
            IReadOnlyDictionary<ChunkCoord, Hash256> payloads,
            Action<Cell> verifyCell)
        {
            using (var reader = new Reader(bytes, MaxWitnessBytes))
            {
                string kind = support ? "support" : "clearance";
                if (reader.Text() != "ixdeza.native-arrival-" + kind + "-query.v1"
                    || !reader.Bytes(4096).SequenceEqual(intent.CanonicalBytes()))
                    throw Bad("Query kind or complete intended capsule bytes differ.");
                ExactVector(reader.Vector(), lower);
                ExactVector(reader.Vector(), upper);
                ExactFloat(reader.Single(), radius);
                // Support queries sweep straight down by the margin; clearance queries carry a
                // zero direction and a zero distance.
                ExactVector(reader.Vector(), support ? Vector3.down : Vector3.zero);
                ExactFloat(reader.Single(), support ? distance : 0f);
                ExactFloat(reader.Single(), minimumUp);
                // Layer mask -1 with ignored triggers is the only accepted query policy.
                if (reader.Int32() != -1 || reader.Int32() != (int)QueryTriggerInteraction.Ignore)
                    throw Bad("Query layer mask or trigger policy differs.");
                var query = new Query { Complete = reader.Bool() };
                int hits = reader.Count(257);
                // Count allows 257 so that a full buffer can be reported, but a full buffer cannot
                // be paired with a completion claim.
                if (hits == 257 && query.Complete) throw Bad("A full hit buffer cannot claim completion.");
                string previous = null;
                // Each hit is a length-prefixed record of up to 2048 bytes, ordered by ordinal
                // comparison of its Base64 text; equal neighbours pass this test.
                for (int i = 0; i < hits; i++)
                {
                    byte[] item = reader.Bytes(2048);
                    string current = Convert.ToBase64String(item);
                    if (previous != null && string.CompareOrdinal(previous, current) > 0)
                        throw Bad("Query contacts are not canonically sorted.");
                    previous = current;
                    query.Hits.Add(ReadHit(item, support, payloads, verifyCell));
                }
                int cells = reader.Count(4096);
                for (int i = 0; i < cells; i++)
                {
                    Cell cell = ReadCell(reader, payloads, verifyCell);
                    // Cells must be strictly increasing by chunk and then by index, which also
                    // rules out duplicates.
                    if (i > 0)
                    {
                        Cell earlier = query.Cells[i - 1];
                        int chunkOrder = earlier.Chunk.CompareTo(cell.Chunk);
                        if (chunkOrder > 0 || (chunkOrder == 0 && earlier.Index >= cell.Index))
                            throw Bad("Query cells are duplicated or not canonically sorted.");
                    }
                    query.Cells.Add(cell);
                }
                reader.End();
                // Expected coverage is every integer voxel from floor(lower - radius) to
                // floor(upper + radius) on each axis, with the y start lowered by the margin for
                // support. World x = -1 falls in chunk -1 at local 15, and local x 3, y 2, z 1 has
                // index 2 * 256 + 1 * 16 + 3 = 531.
                var expected = new List<Tuple<ChunkCoord, int>>();
                for (int x = (int)Math.Floor((double)lower.x - radius); x <= Math.Floor((double)upper.x + radius); x++)
                    for (int y = (int)Math.Floor((double)lower.y - radius - (support ? distance : 0f)); y <= Math.Floor((double)upper.y + radius); y++)
                        for (int z = (int)Math.Floor((double)lower.z - radius); z <= Math.Floor((double)upper.z + radius); z++)
                        {
                            // The guard runs before each insert, so a region of more than 4096
                            // voxels throws before the list grows past that.
                            if (expected.Count == 4096) throw Bad("Query cell coverage exceeds its bound.");
                            var chunk = new ChunkCoord((int)Math.Floor(x / 16.0), (int)Math.Floor(y / 16.0), (int)Math.Floor(z / 16.0));
                            expected.Add(Tuple.Create(chunk, (y - chunk.Y * 16) * 256 + (z - chunk.Z * 16) * 16 + (x - chunk.X * 16)));
                        }
                // The expected list is sorted the same way as the witness cells, so SequenceEqual
                // demands the same voxels in the same order, with nothing missing or extra.
                if (!query.Cells.Select(row => Tuple.Create(row.Chunk, row.Index)).SequenceEqual(
                    expected.OrderBy(row => row.Item1).ThenBy(row => row.Item2)))
                    throw Bad("Query cells do not cover exactly the full body or downward sweep.");
                return query;
            }
        }

        /// <summary>
        /// Parses one hit record. The chunk coordinate is present only for native hits, because the
        /// &amp;&amp; skips that read otherwise. Contact fields are present only in support hits.
        /// </summary>
        private static Hit ReadHit(byte[] bytes, bool support, IReadOnlyDictionary<ChunkCoord, Hash256> payloads, Action<Cell> verifyCell)
        {
            using (var reader = new Reader(bytes, 2048))
            {
                var hit = new Hit { Native = reader.Bool() };
                if (hit.Native && !payloads.ContainsKey(reader.Coordinate())) throw Bad("A native collider is outside the declared closure.");
                string name = reader.Text();
                reader.Vector();
                Vector3 size = reader.Vector();
                int layer = reader.Int32();
                uint triangleCount = reader.UInt32();
                // Every collider needs a name and a nonnegative layer and size. A native one must
                // be a MeshCollider on a nonzero layer, with a triangle count that is a positive
                // multiple of three.
                if (name.Length == 0 || layer < 0 || size.x < 0f || size.y < 0f || size.z < 0f
                    || (hit.Native && (name != typeof(MeshCollider).FullName || layer == 0
                        || triangleCount < 3 || triangleCount % 3 != 0)))
                    throw Bad("Collider type, bounds or native mesh geometry is invalid.");
                if (reader.Bool() != support) throw Bad("Query contact fields disagree with the query kind.");
                if (support)
                {
                    hit.Point = reader.Vector(); hit.Normal = reader.Vector(); hit.Distance = reader.Single();
                    int primitive = reader.Int32();
                    // Primitive -1 is accepted. Otherwise, on native colliders, primitive * 3 + 2
                    // must stay below triangleCount, computed in long to avoid overflow. With a
                    // count of 6, primitives 0 and 1 pass and 2 (giving 8) fails.
                    if (hit.Distance < 0f || primitive < -1
                        || (hit.Native && primitive >= 0 && primitive * 3L + 2 >= triangleCount)
                        || Math.Abs(hit.Normal.x) > 1f || Math.Abs(hit.Normal.y) > 1f || Math.Abs(hit.Normal.z) > 1f)
                        throw Bad("Support distance, triangle or normal is invalid.");
                    hit.ContactCell = ReadCell(reader, payloads, verifyCell);
                }
                reader.End();
                return hit;
            }
        }

        /// <summary>
        /// Reads a cell record and requires a voxel index inside a 16x16x16 chunk of the closure
        /// whose hash matches exactly. The optional callback then checks its flags against
        /// contents.
        /// </summary>
        private static Cell ReadCell(Reader reader, IReadOnlyDictionary<ChunkCoord, Hash256> payloads, Action<Cell> verifyCell)
        {
            var cell = new Cell
            {
                Chunk = reader.Coordinate(), Index = reader.Int32(), Solid = reader.Bool(), Micro = reader.Bool(),
                Payload = Hash256.FromBytes(reader.Exact(32))
            };
            Hash256 expected;
            if (cell.Index < 0 || cell.Index >= 4096 || !payloads.TryGetValue(cell.Chunk, out expected) || expected != cell.Payload)
                throw Bad("Query cell index, closure or full payload identity differs.");
            if (verifyCell != null) verifyCell(cell);
            return cell;
        }

        private static void RequireCellAt(Cell cell, Vector3 position)
        {
            // Maps a world position to a chunk and a local voxel by flooring. The sample (5.2,
            // 9.95, 3.7) lies in chunk (0, 0, 0) at local x 5, y 9, z 3, index 9 * 256 + 3 * 16 +
            // 5 = 2357.
            double x = Math.Floor(position.x / 16.0), y = Math.Floor(position.y / 16.0), z = Math.Floor(position.z / 16.0);
            if (x != cell.Chunk.X || y != cell.Chunk.Y || z != cell.Chunk.Z
                || (int)Math.Floor(position.y - y * 16) * 256 + (int)Math.Floor(position.z - z * 16) * 16
                + (int)Math.Floor(position.x - x * 16) != cell.Index)
                throw Bad("Support cell does not contain the actual inward contact sample.");
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private static void ExactVector(Vector3 actual, Vector3 expected)
        {
            ExactFloat(actual.x, expected.x); ExactFloat(actual.y, expected.y); ExactFloat(actual.z, expected.z);
        }

        /// <summary>
        /// Compares raw bit patterns, so +0 and -0 differ and no tolerance applies.
        /// </summary>
        private static void ExactFloat(float actual, float expected)
        {
            if (BitConverter.ToInt32(BitConverter.GetBytes(actual), 0) != BitConverter.ToInt32(BitConverter.GetBytes(expected), 0))
                throw Bad("Actual query geometry or settings differ from the own intended profile.");
        }

        private static InvalidDataException Bad(string message) { return new InvalidDataException(message); }

        /// <summary>
        /// Outcome of a well-formed check: two independent flags, one for support under the body
        /// and one for free space around it.
        /// </summary>
        public readonly struct Result
        {
            public Result(bool supportVerified, bool clearanceVerified)
            {
                SupportVerified = supportVerified;
                ClearanceVerified = clearanceVerified;
            }

            public bool SupportVerified { get; }
            public bool ClearanceVerified { get; }
        }

        /// <summary>
        /// One observed voxel. Equals compares every field and is used to match cells across
        /// queries and hits.
        /// </summary>
        private sealed class Cell : IEquatable<Cell>
        {
            internal ChunkCoord Chunk;
            internal int Index;
            internal bool Solid;
            internal bool Micro;
            internal Hash256 Payload;

            public bool Equals(Cell other)
            {
                return other != null && Chunk == other.Chunk && Index == other.Index
                    && Solid == other.Solid && Micro == other.Micro && Payload == other.Payload;
            }
        }

        /// <summary>
        /// Point, Normal, Distance and ContactCell are set only for support hits.
        /// </summary>
        private sealed class Hit
        {
            internal bool Native;
            internal Vector3 Point, Normal;
            internal float Distance;
            internal Cell ContactCell;
        }

        /// <summary>
        /// Complete is the witness's own completion claim, cross-checked between both queries.
        /// </summary>
        private sealed class Query
        {
            internal bool Complete;
            internal readonly List<Hit> Hits = new List<Hit>();
            internal readonly List<Cell> Cells = new List<Cell>();
        }

        /// <summary>
        /// Bounded, strict parser over a cloned witness. Every read first checks the remaining
        /// length, so truncated input yields InvalidDataException instead of an end-of-stream
        /// error.
        /// </summary>
        private sealed class Reader : IDisposable
        {
            /// <summary>
            /// Throws on invalid UTF-8 and emits no byte order mark.
            /// </summary>
            private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
            private readonly MemoryStream stream;
            private readonly BinaryReader reader;
            internal Reader(byte[] bytes, int maximum)
            {
                if (bytes == null || bytes.Length == 0 || bytes.Length > maximum) throw Bad("Query witness byte length exceeds bounds.");
                stream = new MemoryStream((byte[])bytes.Clone(), false);
                // The BinaryReader leaves the stream open, and Dispose closes both explicitly.
                reader = new BinaryReader(stream, Utf8, true);
            }

            private void Need(int count)
            {
                if (count < 0 || count > stream.Length - stream.Position) throw Bad("Truncated query witness.");
            }

            internal byte[] Exact(int count) { Need(count); return reader.ReadBytes(count); }
            internal int Int32() { Need(4); return reader.ReadInt32(); }
            internal uint UInt32() { Need(4); return reader.ReadUInt32(); }
            internal float Single()
            {
                Need(4);
                float value = reader.ReadSingle();
                if (!Finite(value)) throw Bad("Nonfinite query measurement.");
                return value;
            }
            internal Vector3 Vector() { return new Vector3(Single(), Single(), Single()); }
            internal bool Bool()
            {
                Need(1);
                byte value = reader.ReadByte();
                // Only 0 and 1 are accepted, so each boolean has a single encoding.
                if (value > 1) throw Bad("Noncanonical query boolean.");
                return value == 1;
            }
            /// <summary>
            /// Length prefixes are signed 32-bit values and must lie in [0, maximum].
            /// </summary>
            internal int Count(int maximum)
            {
                int result = Int32();
                if (result < 0 || result > maximum) throw Bad("Query collection exceeds bounds.");
                return result;
            }
            internal byte[] Bytes(int maximum) { return Exact(Count(maximum)); }
            internal string Text()
            {
                // Strings are length-prefixed UTF-8 of at most 512 bytes; invalid sequences become
                // InvalidDataException.
                try { return Utf8.GetString(Bytes(512)); }
                catch (DecoderFallbackException error) { throw new InvalidDataException("Query text is not strict UTF-8.", error); }
            }
            internal ChunkCoord Coordinate()
            {
                var value = new ChunkCoord(Int32(), Int32(), Int32());
                try { NativeChunkTopology.ValidateCoordinateBounds(value); }
                catch (ArgumentException error) { throw new InvalidDataException("Query coordinate is outside native bounds.", error); }
                return value;
            }
            /// <summary>
            /// Called after the last field, so any extra bytes make the witness invalid.
            /// </summary>
            internal void End() { if (stream.Position != stream.Length) throw Bad("Trailing query witness bytes."); }
            public void Dispose() { reader.Dispose(); stream.Dispose(); }
        }
    }

    /// <summary>
    /// Frozen copy of own contact settings and solidity bindings, checked with the same ranges that
    /// ValidateCore demands.
    /// </summary>
    public sealed class NativeArrivalValidationContext
    {
        public NativeArrivalValidationContext(
            NativeArrivalIntent ownProfile,
            float supportDistance,
            float minimumUpNormal,
            IReadOnlyDictionary<ContentKey, bool> ownSolidBindings)
        {
            if (ownProfile == null) throw new ArgumentNullException("ownProfile");
            if (ownSolidBindings == null) throw new ArgumentNullException("ownSolidBindings");
            if (float.IsNaN(supportDistance) || float.IsInfinity(supportDistance) || supportDistance <= 0f || supportDistance > ownProfile.Radius
                || float.IsNaN(minimumUpNormal) || float.IsInfinity(minimumUpNormal) || minimumUpNormal < 0f || minimumUpNormal > 1f)
                throw new ArgumentException("Own native arrival contact settings are invalid.");
            // Bindings are copied into a private dictionary behind a read-only wrapper, so later
            // changes to the caller's map do not reach this context. Every key must be valid.
            var bindings = new Dictionary<ContentKey, bool>();
            foreach (var binding in ownSolidBindings)
            {
                if (!binding.Key.IsValid) throw new ArgumentException("Own solidity bindings require stable content keys.", "ownSolidBindings");
                bindings.Add(binding.Key, binding.Value);
            }
            // Only the profile's shape digest is kept, not the profile itself.
            ShapeDigest = ownProfile.ShapeDigest;
            SupportDistance = supportDistance;
            MinimumUpNormal = minimumUpNormal;
            SolidBindings = new System.Collections.ObjectModel.ReadOnlyDictionary<ContentKey, bool>(bindings);
        }

        public Hash256 ShapeDigest { get; }
        public float SupportDistance { get; }
        public float MinimumUpNormal { get; }
        public IReadOnlyDictionary<ContentKey, bool> SolidBindings { get; }
    }
}
