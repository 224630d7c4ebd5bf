/*
 * Keeps an in-memory server voxel map for one dimension. Each 16×16×16 chunk is filled from an
 * optional sky-island policy the first time a read, write, navigation query or capture touches it.
 * Every public member takes the single _sync lock, and the on-demand generation they call takes
 * that same lock again on the same thread, which Monitor re-entry allows. Direct edits go through
 * Commit, and whole-chunk replacement comes from ApplyVerifiedChunk or from a two-phase restore.
 * In that restore, EnsureSnapshotTargets loads the targets, TryPrepareSnapshotRestore builds the
 * after-image and takes the reservation, and the returned mutation's Apply followed by Complete or
 * Rollback swaps the map and releases it. Chunk payloads are a cell count followed by sorted
 * (local index, handle) pairs, written by CaptureChunk and read back by DecodeSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Cells are keyed by chunk plus a local index in 0..4095, and only non-empty cells are stored,
    /// so an absent key always reads as Empty.
    /// </summary>
    public sealed class IxdeZaServerDimensionVoxelBackend :
        IVoxelBackend,
        IChunkSnapshotRestoreBackend,
        IChunkSnapshotTargetLoader
    {
        #region Core state
        /// <summary>
        /// Guards _voxels, _populatedChunks and _pendingRestore, and the nested prepared mutation
        /// locks it too, so every state change in this class is serialized through this one object.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ContentKey _dimension;
        private readonly WorldGenerationProvenance _provenance;
        private readonly FrozenContentRegistry _content;
        /// <summary>
        /// Held equal to the provenance seed and no larger than UInt32.MaxValue, because generation
        /// narrows it to an int before passing it to the policy.
        /// </summary>
        private readonly ulong _seed;
        private readonly VoxelPlay4SkyIslandPolicy _skyPolicy;
        /// <summary>
        /// Resolved only when a sky policy is given; without one they keep their default values and
        /// are never read, because generation returns before using them.
        /// </summary>
        private readonly ContentHandle _rockHandle;
        private readonly ContentHandle _surfaceHandle;
        // A mutation reservation serializes every structural map mutation,
        // including deterministic materialization and direct edits.
        private Dictionary<VoxelAddress, VoxelValue> _voxels = new Dictionary<VoxelAddress, VoxelValue>();
        /// <summary>
        /// A chunk enters this set once it has been generated or replaced and nothing removes it,
        /// so it is never regenerated over later edits or restored cells. Chunks that ended up with
        /// no solid cells are still recorded here.
        /// </summary>
        private HashSet<ChunkCoord> _populatedChunks = new HashSet<ChunkCoord>();
        /// <summary>
        /// Non-null while a prepared restore holds the mutation gate; it is set by
        /// TryPrepareSnapshotRestore and cleared only by that mutation's Complete or Rollback.
        /// </summary>
        private PreparedServerSnapshotMutation _pendingRestore;

        public IxdeZaServerDimensionVoxelBackend(
            ContentKey dimension,
            WorldGenerationProvenance provenance,
            FrozenContentRegistry content,
            ulong seed,
            VoxelPlay4SkyIslandPolicy skyPolicy = null)
        {
            if (!dimension.IsValid)
            {
                throw new ArgumentException("A valid dimension key is required.", nameof(dimension));
            }

            if (!provenance.IsValid)
            {
                throw new ArgumentException(
                    "A valid generation provenance is required.",
                    nameof(provenance));
            }

            // The seed must equal the provenance seed and fit 32 bits; for example 4294967295 is
            // accepted here and becomes -1 once generation narrows it.
            if (seed != provenance.Seed || seed > uint.MaxValue)
            {
                throw new ArgumentException(
                    "The native seed must match the generation provenance and fit UInt32.",
                    nameof(seed));
            }

            _dimension = dimension;
            _provenance = provenance;
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _seed = seed;
            _skyPolicy = skyPolicy;
            // Sky materials are resolved up front, so a missing or non-voxel key fails
            // construction instead of failing inside the first generated chunk.
            if (_skyPolicy != null)
            {
                _rockHandle = ResolveVoxel(_skyPolicy.Profile.RockKey);
                _surfaceHandle = ResolveVoxel(_skyPolicy.Profile.SurfaceKey);
            }
        }
        #endregion

        /// <summary>
        /// Always true, since chunks are produced on demand under the lock and there is no loading
        /// phase to wait for.
        /// </summary>
        public bool IsReady => true;
        public ContentKey Dimension => _dimension;
        public WorldGenerationProvenance Provenance => _provenance;
        public VoxelPlay4SkyIslandPolicy SkyPolicy => _skyPolicy;
        public Hash256 ContentMappingHash => _content.MappingHash;
        public Hash256 ContentHash => _content.ContentHash;

        public int OccupiedCellCount
        {
            get
            {
                lock (_sync) return _voxels.Count;
            }
        }

        public int PopulatedChunkCount
        {
            get
            {
                lock (_sync) return _populatedChunks.Count;
            }
        }

        #region Deterministic materialization
        /// <summary>
        /// Generates a chunk's terrain at most once. It throws when a restore holds the gate and
        /// the chunk is new, or when the chunk's cells would fall outside int world coordinates.
        /// </summary>
        public void EnsureChunkPopulated(ChunkCoord chunk)
        {
            lock (_sync)
            {
                // This check comes before the restore gate, so calls for chunks that are already
                // populated stay harmless no-ops even while a restore is pending.
                if (_populatedChunks.Contains(chunk))
                {
                    return;
                }

                if (_pendingRestore != null)
                {
                    throw new InvalidOperationException(
                        "Snapshot restore owns the mutation gate.");
                }

                if (!IsRepresentableChunk(chunk))
                {
                    throw new ArgumentOutOfRangeException(nameof(chunk));
                }

                // The chunk is marked before any cells are written, and also when no policy or
                // height band applies, so empty chunks are never visited again.
                _populatedChunks.Add(chunk);
                if (_skyPolicy == null)
                {
                    return;
                }

                // Sixteen per edge gives the 4096 local indices that every other range check in
                // this class relies on.
                int chunkSize = 16;
                int originX = checked(chunk.X * chunkSize);
                int originY = checked(chunk.Y * chunkSize);
                int originZ = checked(chunk.Z * chunkSize);
                // Skips chunks lying wholly outside the profile's height band. For example, with
                // MinHeight 0, chunk Y -1 spans world rows -16..-1 and is skipped because -1 < 0.
                if (originY + chunkSize - 1 < _skyPolicy.Profile.MinHeight ||
                    originY > _skyPolicy.Profile.MaxHeight)
                {
                    return;
                }

                // The narrowing is unchecked, so seeds above int.MaxValue wrap to negative values,
                // and that is the form the policy receives.
                int seed = unchecked((int)_seed);
                for (int z = 0; z < chunkSize; z++)
                {
                    for (int x = 0; x < chunkSize; x++)
                    {
                        int worldX = originX + x;
                        int worldZ = originZ + z;
                        // When the policy reports no column, this X/Z position stays empty at
                        // every height in the chunk.
                        if (!_skyPolicy.TryGetColumn(
                            seed,
                            worldX,
                            worldZ,
                            out int descendantLowerSurfaceY,
                            out int upperSurfaceY))
                        {
                            continue;
                        }

                        // Clamps the column's world span to this chunk's rows. For example,
                        // originY 32 with lower 30 and upper 40 gives local rows 0..8, which are
                        // world rows 32..40.
                        int firstLocalY = Math.Max(
                            0,
                            descendantLowerSurfaceY - originY);
                        int lastLocalY = Math.Min(
                            chunkSize - 1,
                            upperSurfaceY - originY);
                        for (int localY = firstLocalY; localY <= lastLocalY; localY++)
                        {
                            // The layout is Y-major, then Z, then X: index = y*256 + z*16 + x, so
                            // local (x 3, y 8, z 5) becomes 8*256 + 5*16 + 3 = 2131.
                            int localIndex = localY * chunkSize * chunkSize +
                                z * chunkSize + x;
                            VoxelAddress address = new VoxelAddress(chunk, localIndex);
                            // Only the column's top cell gets the surface material. In the example
                            // above, world Y 40 (local 8) is surface and world rows 32..39 are
                            // rock.
                            ContentHandle handle = originY + localY == upperSurfaceY
                                ? _surfaceHandle
                                : _rockHandle;
                            _voxels[address] = new VoxelValue(handle);
                        }
                    }
                }
            }
        }
        #endregion

        #region IVoxelBackend
        /// <summary>
        /// Returns false only for an out-of-range address, or for an unpopulated chunk while a
        /// restore is pending. Otherwise it generates the chunk if needed and returns true,
        /// reporting a missing cell as Empty.
        /// </summary>
        public bool TryRead(VoxelAddress address, out VoxelValue value)
        {
            lock (_sync)
            {
                if (address.LocalIndex >= 4096 ||
                    !IsRepresentableChunk(address.Chunk))
                {
                    value = VoxelValue.Empty;
                    return false;
                }

                // Generation is refused while a restore holds the gate, so an unpopulated chunk
                // reads as unavailable here instead of throwing from EnsureChunkPopulated.
                if (!_populatedChunks.Contains(address.Chunk))
                {
                    if (_pendingRestore != null)
                    {
                        value = VoxelValue.Empty;
                        return false;
                    }
                    EnsureChunkPopulated(address.Chunk);
                }

                if (!_voxels.TryGetValue(address, out value))
                {
                    value = VoxelValue.Empty;
                }
                return true;
            }
        }

        /// <summary>
        /// Applies a batch of writes to one chunk all-or-nothing. Every write is validated before
        /// any cell changes, so one bad entry leaves the map untouched. An empty batch still
        /// generates the chunk and succeeds.
        /// </summary>
        public VoxelBackendResult Commit(
            ChunkCoord chunk,
            IReadOnlyList<VoxelWrite> writes)
        {
            if (writes == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidArgument,
                    "Writes collection cannot be null.");
            }

            lock (_sync)
            {
                if (_pendingRestore != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.ChunkBusy,
                        "Snapshot restore owns the mutation gate.");
                }

                if (!IsRepresentableChunk(chunk))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidAddress,
                        "Chunk exceeds native world coordinates.");
                }

                for (int index = 0; index < writes.Count; index++)
                {
                    if (writes[index].Address.Chunk != chunk ||
                        writes[index].Address.LocalIndex >= 4096)
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.InvalidAddress,
                            "Write address is outside the target chunk.");
                    }

                    // Empty values skip the registry check because they mean clearing the cell.
                    if (!writes[index].Value.IsEmpty &&
                        !IsVoxelHandle(writes[index].Value.Content))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.InvalidValue,
                            "Write content is not a voxel in the frozen registry.");
                    }
                }

                // Generation runs before the writes land, because generating afterwards would put
                // rock and surface cells back over written cells and refill cleared ones.
                if (!_populatedChunks.Contains(chunk))
                {
                    EnsureChunkPopulated(chunk);
                }

                for (int index = 0; index < writes.Count; index++)
                {
                    VoxelWrite write = writes[index];
                    // Empty is stored as absence, which keeps OccupiedCellCount and CaptureChunk
                    // limited to solid cells.
                    if (write.Value.IsEmpty)
                    {
                        _voxels.Remove(write.Address);
                    }
                    else
                    {
                        _voxels[write.Address] = write.Value;
                    }
                }
                return VoxelBackendResult.Success();
            }
        }
        #endregion

        #region Navigation queries

        /// <summary>
        /// Returns true if a character capsule at the given position collides
        /// with any solid/non-empty voxel. Unpopulated chunks are materialized
        /// on demand; while a snapshot restore is pending, an unpopulated chunk
        /// counts as a collision.
        /// </summary>
        public bool IntersectsCharacter(Vector3 position, float radius = 0.4f, float height = 1.8f)
        {
            lock (_sync)
            {
                // The bounds form the capsule's axis-aligned box in whole cells. For example, x
                // 0.5 with radius 0.4 covers cell 0 only, z -0.2 covers floor(-0.6) = -1 to
                // floor(0.2) = 0, and y 10 with height 1.8 covers rows 10..11.
                int minWorldX = Mathf.FloorToInt(position.x - radius);
                int maxWorldX = Mathf.FloorToInt(position.x + radius);
                int minWorldY = Mathf.FloorToInt(position.y);
                int maxWorldY = Mathf.FloorToInt(position.y + height);
                int minWorldZ = Mathf.FloorToInt(position.z - radius);
                int maxWorldZ = Mathf.FloorToInt(position.z + radius);
                int chunkEdge = 16;

                for (int wy = minWorldY; wy <= maxWorldY; wy++)
                {
                    for (int wz = minWorldZ; wz <= maxWorldZ; wz++)
                    {
                        for (int wx = minWorldX; wx <= maxWorldX; wx++)
                        {
                            // Float division followed by floor sends negative cells to the chunk
                            // below; for example, wx -1 gives -0.0625, which floors to chunk -1.
                            ChunkCoord chunk = new ChunkCoord(
                                Mathf.FloorToInt((float)wx / chunkEdge),
                                Mathf.FloorToInt((float)wy / chunkEdge),
                                Mathf.FloorToInt((float)wz / chunkEdge));

                            if (!_populatedChunks.Contains(chunk))
                            {
                                if (_pendingRestore != null)
                                {
                                    // During restore conservatively block movement
                                    return true;
                                }
                                EnsureChunkPopulated(chunk);
                            }

                            // Adding the edge before the second modulo turns C#'s negative
                            // remainders into 0..15; for example, -1 % 16 is -1, and (-1 + 16) %
                            // 16 = 15.
                            int localX = ((wx % chunkEdge) + chunkEdge) % chunkEdge;
                            int localY = ((wy % chunkEdge) + chunkEdge) % chunkEdge;
                            int localZ = ((wz % chunkEdge) + chunkEdge) % chunkEdge;
                            int localIndex = localY * chunkEdge * chunkEdge + localZ * chunkEdge + localX;

                            VoxelAddress address = new VoxelAddress(chunk, localIndex);
                            if (_voxels.TryGetValue(address, out VoxelValue value) && !value.IsEmpty)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Scans from a starting Y down to find the first non-empty voxel
        /// at the given X/Z column. Used to snap characters to ground on spawn.
        /// Returns true if ground was found within the scan range.
        /// </summary>
        public bool TryResolveGroundHeight(float x, float z, float startY, out float groundY)
        {
            groundY = 0f;
            int wx = Mathf.FloorToInt(x);
            int wz = Mathf.FloorToInt(z);
            int wy = Mathf.FloorToInt(startY);
            int chunkEdge = 16;

            lock (_sync)
            {
                // Checks 257 cells, from the start cell down to 256 below it inclusive, generating
                // each chunk the scan enters.
                for (int y = wy; y >= wy - 256; y--)
                {
                    ChunkCoord chunk = new ChunkCoord(
                        Mathf.FloorToInt((float)wx / chunkEdge),
                        Mathf.FloorToInt((float)y / chunkEdge),
                        Mathf.FloorToInt((float)wz / chunkEdge));

                    if (!_populatedChunks.Contains(chunk))
                    {
                        // The whole scan stops at the first unloaded chunk, even if solid ground
                        // might exist further down.
                        if (_pendingRestore != null)
                        {
                            // During restore conservatively report no ground for unloaded chunk
                            return false;
                        }
                        EnsureChunkPopulated(chunk);
                    }

                    int localX = ((wx % chunkEdge) + chunkEdge) % chunkEdge;
                    int localY = ((y % chunkEdge) + chunkEdge) % chunkEdge;
                    int localZ = ((wz % chunkEdge) + chunkEdge) % chunkEdge;
                    int localIndex = localY * chunkEdge * chunkEdge + localZ * chunkEdge + localX;

                    VoxelAddress address = new VoxelAddress(chunk, localIndex);
                    if (_voxels.TryGetValue(address, out VoxelValue value) && !value.IsEmpty)
                    {
                        // Reports the top face of the solid cell, so a solid cell at y 63 gives a
                        // ground height of 64.
                        groundY = y + 1;
                        return true;
                    }
                }

                return false;
            }
        }

        #endregion

        #region Checked snapshot transactions

        /// <summary>
        /// Used only by the constructor; it throws instead of returning a default handle, so a sky
        /// profile can never generate non-voxel content.
        /// </summary>
        private ContentHandle ResolveVoxel(ContentKey key)
        {
            if (!_content.TryResolve(key, out ContentHandle handle) || !IsVoxelHandle(handle))
            {
                throw new ArgumentException(
                    "Sky material must resolve to a voxel in the frozen registry: " + key);
            }
            return handle;
        }

        /// <summary>
        /// A handle that the registry rejects with ArgumentOutOfRangeException counts as not a
        /// voxel, so bad handles in writes or payloads produce a result code instead of an
        /// exception.
        /// </summary>
        private bool IsVoxelHandle(ContentHandle handle)
        {
            try
            {
                return handle.IsValid &&
                    _content.GetDeclaration(handle).Kind == ContentKind.Voxel;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Widening to long lets the check catch chunks whose cells would overflow int. For
        /// example, X 134217727 spans 2147483632..2147483647 and passes, while X 134217728 starts
        /// at 2147483648 and fails.
        /// </summary>
        private static bool IsRepresentableChunk(ChunkCoord chunk)
        {
            int edge = 16;
            long minX = (long)chunk.X * edge;
            long maxX = minX + edge - 1;
            long minY = (long)chunk.Y * edge;
            long maxY = minY + edge - 1;
            long minZ = (long)chunk.Z * edge;
            long maxZ = minZ + edge - 1;

            return minX >= int.MinValue && maxX <= int.MaxValue &&
                minY >= int.MinValue && maxY <= int.MaxValue &&
                minZ >= int.MinValue && maxZ <= int.MaxValue;
        }

        /// <summary>
        /// Serializes one chunk's solid cells into a payload that DecodeSnapshot accepts,
        /// generating the chunk first when needed. On rejection, payload stays null.
        /// </summary>
        public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
        {
            payload = null;
            lock (_sync)
            {
                if (!IsRepresentableChunk(chunk))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidAddress,
                        "Chunk exceeds native world coordinates.");
                }

                if (!_populatedChunks.Contains(chunk))
                {
                    // Refused rather than generated, because generation throws while a restore
                    // holds the gate.
                    if (_pendingRestore != null)
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkNotLoaded,
                            "Cannot load a baseline during prepared restore.");
                    }
                    EnsureChunkPopulated(chunk);
                }

                List<KeyValuePair<VoxelAddress, VoxelValue>> cells =
                    new List<KeyValuePair<VoxelAddress, VoxelValue>>();
                // This loop scans the whole map, so its cost grows with every occupied cell in the
                // dimension, not just this chunk's cells.
                foreach (KeyValuePair<VoxelAddress, VoxelValue> entry in _voxels)
                {
                    if (entry.Key.Chunk == chunk && !entry.Value.IsEmpty)
                    {
                        cells.Add(entry);
                    }
                }
                // Sorting by local index makes the bytes independent of dictionary enumeration
                // order, so the same cells always produce the same payload.
                cells.Sort((left, right) => left.Key.LocalIndex.CompareTo(right.Key.LocalIndex));

                using MemoryStream stream = new MemoryStream();
                using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
                // The layout is an Int32 cell count, then for each cell an Int32 local index and
                // the handle's raw value. DecodeSnapshot reads the handle back as a UInt32 and
                // demands the exact length, so writer and reader must stay in step.
                writer.Write(cells.Count);
                foreach (KeyValuePair<VoxelAddress, VoxelValue> cell in cells)
                {
                    writer.Write(cell.Key.LocalIndex);
                    writer.Write(cell.Value.Content.Value);
                }
                payload = stream.ToArray();
                return VoxelBackendResult.Success();
            }
        }

        /// <summary>
        /// Replaces one chunk's cells wholesale with a decoded payload. A new map and a new
        /// population set are built and swapped in only after decoding succeeds, so a failure
        /// leaves state unchanged. The chunk need not be populated first; adding it to the set
        /// stops later generation from overwriting the applied cells.
        /// </summary>
        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
        {
            lock (_sync)
            {
                if (_pendingRestore != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.ChunkBusy,
                        "Snapshot restore owns the mutation gate.");
                }

                VoxelBackendResult decoded = DecodeSnapshot(
                    chunk,
                    payload,
                    out Dictionary<VoxelAddress, VoxelValue> cells);
                if (!decoded.IsSuccess)
                {
                    return decoded;
                }

                var replacements = new SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>>
                {
                    [chunk] = cells
                };
                Dictionary<VoxelAddress, VoxelValue> voxels = CreateAfterImage(replacements);
                HashSet<ChunkCoord> populated = new HashSet<ChunkCoord>(_populatedChunks)
                {
                    chunk
                };
                _voxels = voxels;
                _populatedChunks = populated;
                return VoxelBackendResult.Success();
            }
        }

        /// <summary>
        /// Validates every snapshot with the same decoding the restore uses, then generates each
        /// target chunk in coordinate order, so a following TryPrepareSnapshotRestore finds its
        /// targets loaded. Nothing is generated if any snapshot fails to decode.
        /// </summary>
        public VoxelBackendResult EnsureSnapshotTargets(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots)
        {
            lock (_sync)
            {
                if (_pendingRestore != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.ChunkBusy,
                        "Snapshot restore owns the mutation gate.");
                }

                VoxelBackendResult decoded = DecodeSnapshots(snapshots, out SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>> dec);
                if (!decoded.IsSuccess)
                {
                    return decoded;
                }

                foreach (ChunkCoord chunk in dec.Keys)
                {
                    EnsureChunkPopulated(chunk);
                }

                return VoxelBackendResult.Success();
            }
        }

        /// <summary>
        /// Builds the post-restore map without touching live state and reserves the mutation gate
        /// until the returned mutation completes or rolls back. On any rejection, no reservation is
        /// taken and mutation stays null.
        /// </summary>
        public VoxelBackendResult TryPrepareSnapshotRestore(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            lock (_sync)
            {
                if (_pendingRestore != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.ChunkBusy,
                        "Another snapshot restore is outstanding.");
                }

                VoxelBackendResult decoded = DecodeSnapshots(
                    snapshots,
                    out SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>> replacements);
                if (!decoded.IsSuccess)
                {
                    return decoded;
                }

                // Restore leaves _populatedChunks unchanged, so an unpopulated target would later
                // be generated over the restored cells; such targets are refused here instead.
                foreach (ChunkCoord chunk in replacements.Keys)
                {
                    if (!_populatedChunks.Contains(chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkNotLoaded,
                            "Restore targets must be loaded before preparation.");
                    }
                }

                // The live dictionary becomes the before-image. While the gate is held, Commit,
                // ApplyVerifiedChunk and generation of new chunks are refused, so nothing edits it
                // in place before Rollback may reinstate it.
                var prepared = new PreparedServerSnapshotMutation(
                    this,
                    _voxels,
                    CreateAfterImage(replacements));
                _pendingRestore = prepared;
                mutation = prepared;
                return VoxelBackendResult.Success();
            }
        }

        /// <summary>
        /// Rejects a null or empty list, null entries and repeated chunk coordinates, and stops at
        /// the first snapshot that fails to decode, returning that result. Results are keyed in a
        /// SortedDictionary, so later loops visit chunks in coordinate order.
        /// </summary>
        private VoxelBackendResult DecodeSnapshots(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots,
            out SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>> decoded)
        {
            decoded = null;
            if (snapshots == null || snapshots.Count == 0)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptData,
                    "A restore requires at least one snapshot.");
            }

            var decodedSnapshots = new SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>>();
            foreach (ChunkSnapshotRestoreData snapshot in snapshots)
            {
                if (snapshot == null || decodedSnapshots.ContainsKey(snapshot.Chunk))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptData,
                        "Snapshot entries must be nonnull and have unique chunk coordinates.");
                }

                byte[] payload = snapshot.CopyPayload();
                VoxelBackendResult snapshotDecoded = DecodeSnapshot(
                    snapshot.Chunk,
                    payload,
                    out Dictionary<VoxelAddress, VoxelValue> cells);
                if (!snapshotDecoded.IsSuccess)
                {
                    return snapshotDecoded;
                }

                decodedSnapshots.Add(snapshot.Chunk, cells);
            }

            decoded = decodedSnapshots;
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Parses one CaptureChunk payload into cells of the given chunk and rejects the whole
        /// payload on its first problem, leaving cells null.
        /// </summary>
        private VoxelBackendResult DecodeSnapshot(
            ChunkCoord chunk,
            byte[] payload,
            out Dictionary<VoxelAddress, VoxelValue> cells)
        {
            cells = null;
            if (!IsRepresentableChunk(chunk))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidAddress,
                    "Chunk exceeds native world coordinates.");
            }
            if (payload == null || payload.Length < sizeof(int))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptData,
                    "Snapshot payload is truncated.");
            }

            using MemoryStream stream = new MemoryStream(payload, false);
            using BinaryReader reader = new BinaryReader(stream);
            int count = reader.ReadInt32();
            const int VoxelsPerChunk = 4096;
            // The count is bounded before the length product, so count*8 stays within 32768 and
            // cannot overflow. For example, a count of 2 needs exactly 4 + 2*8 = 20 bytes, and any
            // trailing or missing byte is rejected.
            if (count < 0 || count > VoxelsPerChunk ||
                payload.Length != sizeof(int) + count * (sizeof(int) + sizeof(uint)))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptData,
                    "Snapshot cell count or exact payload length is invalid.");
            }

            var decoded = new Dictionary<VoxelAddress, VoxelValue>(count);
            for (int index = 0; index < count; index++)
            {
                int local = reader.ReadInt32();
                uint rawHandle = reader.ReadUInt32();
                // A zero handle is refused because captures only ever write non-empty cells.
                if (local < 0 || local >= VoxelsPerChunk || rawHandle == 0)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptData,
                        "Snapshot contains an invalid local index or empty handle.");
                }

                ContentHandle handle = new ContentHandle(rawHandle);
                if (!IsVoxelHandle(handle))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptData,
                        "Snapshot content is not a voxel in the frozen registry.");
                }

                // TryAdd catches a local index that is repeated within one payload.
                if (!decoded.TryAdd(new VoxelAddress(chunk, local), new VoxelValue(handle)))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptData,
                        "Snapshot contains a duplicate cell.");
                }
            }
            cells = decoded;
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Copies every cell outside the replaced chunks, then adds each replacement's cells. A
        /// replaced chunk therefore ends up with exactly the snapshot's cells, and its old cells
        /// that are missing from the snapshot become empty. Add never meets a duplicate, because
        /// replaced chunks were skipped in the first pass and decoding refused repeated cells.
        /// </summary>
        private Dictionary<VoxelAddress, VoxelValue> CreateAfterImage(
            SortedDictionary<ChunkCoord, Dictionary<VoxelAddress, VoxelValue>> replacements)
        {
            var next = new Dictionary<VoxelAddress, VoxelValue>(_voxels.Count);
            foreach (KeyValuePair<VoxelAddress, VoxelValue> entry in _voxels)
            {
                if (!replacements.ContainsKey(entry.Key.Chunk))
                {
                    next.Add(entry.Key, entry.Value);
                }
            }
            foreach (Dictionary<VoxelAddress, VoxelValue> chunk in replacements.Values)
            {
                foreach (KeyValuePair<VoxelAddress, VoxelValue> entry in chunk)
                {
                    next.Add(entry.Key, entry.Value);
                }
            }
            return next;
        }

        /// <summary>
        /// Holds the before-image and after-image of one reserved restore. It moves from prepared
        /// to applied to completed, or to rolled back from either of the first two. Each step locks
        /// the owner's _sync and checks that the owner's _pendingRestore still points at this
        /// instance.
        /// </summary>
        private sealed class PreparedServerSnapshotMutation : IPreparedVoxelMutation
        {
            private readonly IxdeZaServerDimensionVoxelBackend _owner;
            private Dictionary<VoxelAddress, VoxelValue> _before;
            private Dictionary<VoxelAddress, VoxelValue> _after;
            private bool _applied;
            private bool _completed;
            private bool _disposed;

            public PreparedServerSnapshotMutation(
                IxdeZaServerDimensionVoxelBackend owner,
                Dictionary<VoxelAddress, VoxelValue> before,
                Dictionary<VoxelAddress, VoxelValue> after)
            {
                _owner = owner;
                _before = before;
                _after = after;
            }

            /// <summary>
            /// Swaps in the after-image once; a second call, or any call after Complete or
            /// Rollback, is rejected with ChunkBusy. The reservation stays held, so Rollback can
            /// still bring back the before-image.
            /// </summary>
            public VoxelBackendResult Apply()
            {
                lock (_owner._sync)
                {
                    if (_disposed || _completed || _applied ||
                        !ReferenceEquals(_owner._pendingRestore, this))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkBusy,
                            "Prepared restore is no longer applicable.");
                    }

                    _owner._voxels = _after;
                    _applied = true;
                    return VoxelBackendResult.Success();
                }
            }

            /// <summary>
            /// Calls after a successful completion return quietly, and a call before Apply throws.
            /// Releasing the gate and dropping both images makes the applied map permanent.
            /// </summary>
            public void Complete()
            {
                lock (_owner._sync)
                {
                    if (_completed)
                    {
                        return;
                    }

                    if (_disposed || !_applied ||
                        !ReferenceEquals(_owner._pendingRestore, this))
                    {
                        throw new InvalidOperationException(
                            "Apply the active restore before completing it.");
                    }

                    _completed = true;
                    _owner._pendingRestore = null;
                    _before = _after = null;
                }
            }

            /// <summary>
            /// Does nothing once the mutation is completed or already rolled back. If Apply ran,
            /// the before-image is put back; either way the gate is released and later Apply calls
            /// are rejected.
            /// </summary>
            public void Rollback()
            {
                lock (_owner._sync)
                {
                    if (_disposed || _completed)
                    {
                        return;
                    }

                    if (!ReferenceEquals(_owner._pendingRestore, this))
                    {
                        throw new InvalidOperationException(
                            "Prepared restore lost its mutation reservation.");
                    }

                    if (_applied)
                    {
                        _owner._voxels = _before;
                    }

                    _owner._pendingRestore = null;
                    _disposed = true;
                    _before = _after = null;
                }
            }

            /// <summary>
            /// Disposal is a rollback, so disposing an applied but uncompleted restore reverts it,
            /// while disposing after Complete changes nothing.
            /// </summary>
            public void Dispose()
            {
                Rollback();
            }
        }

        #endregion
    }
}
