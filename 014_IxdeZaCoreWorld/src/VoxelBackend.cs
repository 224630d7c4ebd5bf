/*
 * Defines the contract a voxel storage backend meets and the result codes its operations report.
 * Callers check IsReady, read single voxels through TryRead, apply a list of writes to one chunk
 * through Commit, and move whole chunks as byte payloads through CaptureChunk and
 * ApplyVerifiedChunk.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// The aliases share the underlying values of the first seven codes, so there are only seven
/// distinct results, and a switch cannot have case labels for both a code and one of its aliases.
/// </summary>
public enum VoxelBackendResultCode
{
    Success,
    NotReady,
    ChunkUnavailable,
    InvalidAddress,
    UnsupportedContent,
    InvalidPayload,
    Failure,
    // Other names the backends and their callers use for the same results.
    BackendUnavailable = NotReady,
    TransientNotReady = NotReady,
    Busy = NotReady,
    ChunkBusy = NotReady,
    ChunkNotLoaded = ChunkUnavailable,
    InvalidWrite = InvalidAddress,
    InvalidContent = UnsupportedContent,
    InvalidValue = UnsupportedContent,
    MappingMissing = UnsupportedContent,
    InvalidState = InvalidPayload,
    CorruptPayload = InvalidPayload,
    CorruptData = InvalidPayload,
    Invalid = Failure,
    InvalidArgument = Failure,
    Rejected = Failure,
    BackendRejected = Failure,
    AuthorityConflict = Failure,
    StateConflict = Failure,
    FaultedEpoch = Failure,
    UnsupportedBatch = Failure
}

public interface IVoxelBackend
{
    bool IsReady { get; }

    bool TryRead(VoxelAddress address, out VoxelValue value);

    VoxelBackendResult Commit(
        ChunkCoord chunk,
        IReadOnlyList<VoxelWrite> writes);

    VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload);

    VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload);
}
