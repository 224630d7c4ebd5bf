/*
 * Holds a captured chunk's stable byte image together with its neighbor topology and a live
 * observation, and checks that the three agree before any of them is exposed. NativeChunkImage
 * copies or adopts the payload, checks it against the expected Hash256, decodes it through
 * NativeExecutionContractV1 and compares the last cell's light and torch with the observation.
 * NativeChunkTopology records up to six face neighbors of one coordinate, each checked to be the
 * exact adjacent coordinate inside the signed 24-bit X/Z and signed 16-bit Y range.
 * ValidateClosure checks a whole set of topologies against a declared closure: a link must exist
 * exactly where the neighbor is in the closure, and every link must be reciprocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>
/// Immutable once built: the payload is private and leaves only as a clone, or inside the assembly
/// through PayloadOwned.
/// </summary>
public sealed class NativeChunkImage {
    /// <summary>
    /// Bytes that passed the hash and light checks; public callers only ever receive copies of this
    /// array.
    /// </summary>
    readonly byte[] _payload;
    /// <summary>
    /// Public path: the caller's array is cloned, so later writes to it cannot change the stored
    /// image.
    /// </summary>
    public NativeChunkImage(ChunkCoord coordinate, byte[] stablePayload,
        Hash256 expectedPayloadHash, NativeChunkTopology topology,
        NativeLiveChunkObservation observation)
        : this(coordinate, stablePayload, expectedPayloadHash, topology, observation, false) {
    }
    /// <summary>
    /// Takes ownership of payload without copying it; the caller must not write to the array
    /// afterwards, because the hash is checked only once, here at construction.
    /// </summary>
    internal static NativeChunkImage AdoptPayload(ChunkCoord coordinate,
        byte[] payload, Hash256 hash, NativeChunkTopology topology,
        NativeLiveChunkObservation observation) {
        return new NativeChunkImage(coordinate, payload, hash, topology, observation, true);
    }
    NativeChunkImage(ChunkCoord coordinate, byte[] stablePayload,
        Hash256 expectedPayloadHash, NativeChunkTopology topology,
        NativeLiveChunkObservation observation, bool adopt) {
        // The payload must be 1 to 67,108,864 bytes (64 * 1024 * 1024), and the topology must
        // describe the same coordinate as the image.
        if (stablePayload == null) throw new System.ArgumentNullException(nameof(stablePayload));
        if (stablePayload.Length == 0) throw new System.ArgumentException("Stable payload cannot be empty.", nameof(stablePayload));
        if (stablePayload.Length > 64 * 1024 * 1024) throw new System.ArgumentOutOfRangeException(nameof(stablePayload));
        if (expectedPayloadHash.IsZero) throw new System.ArgumentException("Expected stable payload hash is required.", nameof(expectedPayloadHash));
        if (topology == null) throw new System.ArgumentNullException(nameof(topology));
        if (observation == null) throw new System.ArgumentNullException(nameof(observation));
        if (topology.Coordinate != coordinate)
            throw new System.ArgumentException("Topology coordinate must match image coordinate.", nameof(topology));
        Coordinate = coordinate;
        // Cloning happens before hashing, so the hash check covers exactly the bytes that are kept
        // and not a caller array that might still change.
        _payload = adopt ? stablePayload : (byte[])stablePayload.Clone();
        if (Hash256.Compute(_payload) != expectedPayloadHash)
            throw new InvalidDataException("Stable chunk payload hash does not match the expected hash.");
        // The decoded image is used only for the light comparison below and is not stored.
        VoxelPlay4ChunkCodec.StableChunkImage decoded = NativeExecutionContractV1.Instance.DecodeStable("VoxelPlayNative", "WNXC/1", 1, _payload);
        // Cell index 4095 must carry the same light and torch values as the observation's
        // LastLight and LastTorch, which ties the live observation to this exact payload.
        if (decoded.Cells[4095].Light != observation.LastLight || decoded.Cells[4095].Torch != observation.LastTorch)
            throw new InvalidDataException("Live last-cell light observation does not match the stable image.");
        PayloadHash = expectedPayloadHash;
        Topology = topology;
        Observation = observation;
    }

    public ChunkCoord Coordinate { get; }
    public int PayloadLength => _payload.Length;
    /// <summary>
    /// Returns a fresh copy on each read, so callers cannot alter _payload through it.
    /// </summary>
    public byte[] StablePayload => (byte[])_payload.Clone();
    /// <summary>
    /// Returns false cheaply on null, a different hash or a different length, then compares every
    /// byte, so equal hashes alone are not taken as proof of equal content.
    /// </summary>
    public bool HasSameStablePayload(NativeChunkImage other) {
        if (other == null || PayloadHash != other.PayloadHash || _payload.Length != other._payload.Length) return false;
        for (int i = 0; i < _payload.Length; i++) if (_payload[i] != other._payload[i]) return false;
        return true;
    }
    /// <summary>
    /// Zero-copy access for code inside the assembly; such callers share the stored array and must
    /// not write to it.
    /// </summary>
    internal byte[] PayloadOwned => _payload;
    /// <summary>
    /// Does the same comparison as the overload above, but checks the deadline before the loop,
    /// every 4096 bytes inside it (at i = 0, 4096, 8192, ...), and once more after it, so a large
    /// payload cannot run far past the deadline.
    /// </summary>
    public bool HasSameStablePayload(NativeChunkImage other, NativeDeadline deadline) {
        WindowsNativeWorkerJob.CheckActive(deadline);
        if (other == null || PayloadHash != other.PayloadHash || _payload.Length != other._payload.Length) return false;
        for (int i = 0; i < _payload.Length; i++) {
            if ((i & 4095) == 0) WindowsNativeWorkerJob.CheckActive(deadline);
            if (_payload[i] != other._payload[i]) return false;
        }
        WindowsNativeWorkerJob.CheckActive(deadline);
        return true;
    }
    public Hash256 PayloadHash { get; }
    public NativeChunkTopology Topology { get; }
    public NativeLiveChunkObservation Observation { get; }
}

/// <summary>
/// Six optional neighbor links for one chunk; a null link means there is no neighbor on that face.
/// </summary>
public sealed class NativeChunkTopology {
    public ChunkCoord Coordinate { get; }
    public NativeChunkTopology(ChunkCoord coordinate, ChunkCoord? top,
        ChunkCoord? bottom, ChunkCoord? left, ChunkCoord? right,
        ChunkCoord? forward, ChunkCoord? back) {
        // Each non-null link must be exactly the coordinate plus its unit offset; for example, for
        // (5, -2, 9) Top must be (5, -1, 9) and Left must be (4, -2, 9).
        ValidateCoordinateBounds(coordinate);
        ValidateFace(coordinate, top, 0, 1, 0, nameof(top));
        ValidateFace(coordinate, bottom, 0, -1, 0, nameof(bottom));
        ValidateFace(coordinate, left, -1, 0, 0, nameof(left));
        ValidateFace(coordinate, right, 1, 0, 0, nameof(right));
        ValidateFace(coordinate, forward, 0, 0, 1, nameof(forward));
        ValidateFace(coordinate, back, 0, 0, -1, nameof(back));
        Coordinate = coordinate;
        Top = top; Bottom = bottom; Left = left; Right = right;
        Forward = forward; Back = back;
    }
    public ChunkCoord? Top { get; }
    public ChunkCoord? Bottom { get; }
    public ChunkCoord? Left { get; }
    public ChunkCoord? Right { get; }
    public ChunkCoord? Forward { get; }
    public ChunkCoord? Back { get; }

    /// <summary>
    /// Both inputs are copied with a bound of 256 entries. The closure must be non-empty and free
    /// of duplicates, the rows must be non-null, and the rows must cover exactly the closure's
    /// coordinates.
    /// </summary>
    public static void ValidateClosure(IEnumerable<NativeChunkTopology> topologies,
        IEnumerable<ChunkCoord> closure) {
        ChunkCoord[] declared = NativeProcessCanonical.CopyBounded(closure, 256, nameof(closure));
        if (declared.Length == 0) throw new ArgumentException("Closure cannot be empty.", nameof(closure));
        HashSet<ChunkCoord> set = new(declared);
        if (set.Count != declared.Length)
            throw new ArgumentException("Closure coordinates must be unique.", nameof(closure));
        NativeChunkTopology[] rows = NativeProcessCanonical.CopyBounded(topologies, 256, nameof(topologies));
        if (rows.Any(x => x == null)) throw new ArgumentException("Topology rows cannot be null.", nameof(topologies));
        // ToDictionary throws if two rows share a coordinate; the count and key check that follows
        // rejects any row set that differs from the closure.
        Dictionary<ChunkCoord, NativeChunkTopology> byCoordinate = rows.ToDictionary(x => x.Coordinate);
        if (byCoordinate.Count != set.Count || set.Any(c => !byCoordinate.ContainsKey(c)))
            throw new ArgumentException("Topology coordinates must equal the declared closure.");
        // Bounds and face links are checked again here, because membership in the closure decides
        // whether each link must be present.
        foreach (NativeChunkTopology row in byCoordinate.Values) {
            ValidateCoordinateBounds(row.Coordinate);
            Validate(row, row.Top, 0, 1, 0);
            Validate(row, row.Bottom, 0, -1, 0);
            Validate(row, row.Left, -1, 0, 0);
            Validate(row, row.Right, 1, 0, 0);
            Validate(row, row.Forward, 0, 0, 1);
            Validate(row, row.Back, 0, 0, -1);
        }
        // Reciprocity pass. The dictionary lookup cannot miss: the pass above already required
        // every link to point into the closure, and the closure equals the dictionary's keys.
        foreach (NativeChunkTopology row in byCoordinate.Values)
        foreach (NativeChunkFace face in Enum.GetValues(typeof(NativeChunkFace))) {
            ChunkCoord? neighbor = row.GetFace(face);
            if (neighbor == null) continue;
            ChunkCoord? back = byCoordinate[row.GetFace(face)!.Value].GetFace(Opposite(face));
            if (back != row.Coordinate)
                throw new ArgumentException("Topology links must be reciprocal.");
        }

        // A link is expected exactly when the neighbor is in range and inside the closure.
        // Example: with closure {(0,0,0), (1,0,0)}, the row at (0,0,0) must have Right = (1,0,0)
        // and every other face null. The sums are computed in long so that a coordinate at the
        // edge of int cannot wrap.
        void Validate(NativeChunkTopology row, ChunkCoord? link, int dx, int dy, int dz) {
            long x = (long)row.Coordinate.X + dx, y = (long)row.Coordinate.Y + dy, z = (long)row.Coordinate.Z + dz;
            bool expected = x >= -8388608 && x <= 8388607 && z >= -8388608 && z <= 8388607 && y >= -32768 && y <= 32767 &&
                set.Contains(new ChunkCoord((int)x, (int)y, (int)z));
            if (expected != link.HasValue ||
                link.HasValue && (link.Value.X != x || link.Value.Y != y || link.Value.Z != z))
                throw new ArgumentException("Topology link does not exactly match closure adjacency.");
        }
    }
    /// <summary>
    /// Any face value not matched above maps to Back; Opposite likewise maps it to Forward.
    /// </summary>
    ChunkCoord? GetFace(NativeChunkFace face) => face switch {
        NativeChunkFace.Forward => Forward,
        NativeChunkFace.Right => Right,
        NativeChunkFace.Left => Left,
        NativeChunkFace.Bottom => Bottom,
        NativeChunkFace.Top => Top,
        _ => Back
    };
    static NativeChunkFace Opposite(NativeChunkFace face) => face switch {
        NativeChunkFace.Forward => NativeChunkFace.Back,
        NativeChunkFace.Right => NativeChunkFace.Left,
        NativeChunkFace.Left => NativeChunkFace.Right,
        NativeChunkFace.Bottom => NativeChunkFace.Top,
        NativeChunkFace.Top => NativeChunkFace.Bottom,
        _ => NativeChunkFace.Forward
    };

    /// <summary>
    /// X and Z must fit a signed 24-bit range and Y a signed 16-bit range.
    /// </summary>
    internal static void ValidateCoordinateBounds(ChunkCoord value) {
        if (value.X < -8388608 || value.X > 8388607 || value.Z < -8388608 || value.Z > 8388607 || value.Y < -32768 || value.Y > 32767)
            throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>
    /// Used by the constructor; unlike the closure check, it never requires a neighbor to be
    /// present, only that any link given is correct.
    /// </summary>
    static void ValidateFace(ChunkCoord origin, ChunkCoord? target, int dx, int dy, int dz, string argument) {
        if (target == null) return;
        ChunkCoord actual = target.Value;
        long x = (long)origin.X + dx, y = (long)origin.Y + dy, z = (long)origin.Z + dz;
        if (x < -8388608 || x > 8388607 || z < -8388608 || z > 8388607 || y < -32768 || y > 32767 ||
            actual.X != x || actual.Y != y || actual.Z != z)
            throw new ArgumentException("Face link must be the exact adjacent in-range coordinate.", argument);
    }
}
