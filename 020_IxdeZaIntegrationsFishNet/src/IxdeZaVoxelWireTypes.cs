/*
 * Declares the voxel messages that FishNet sends between peers: snapshot batch requests and
 * replies, state interactions, commands with their results, and single-chunk or batched deltas.
 * The structs implementing IBroadcast can be sent as broadcasts, while the two wire structs
 * without it appear only as array elements inside other messages.
 */
namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaVoxelSnapshotBatchRequest : global::FishNet.Broadcast.IBroadcast
{
    public ulong RequestId;
    public IxdeZaChunkSnapshotRequestBroadcast[] Chunks;
}

public struct IxdeZaVoxelSnapshotBatchBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public ulong RequestId;
    public IxdeZaChunkSnapshotBroadcast[] Chunks;
    public string Error;
}

public struct IxdeZaVoxelStateInteractionBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public ulong RequestId;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
    public uint ExpectedRevision;
    public uint ExpectedContentHandle;
    public byte Action;
}

public struct IxdeZaVoxelCommandBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public ulong RequestId;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
    public byte Operation;
    public uint ContentHandle;
    public uint ExpectedRevision;
}

public struct IxdeZaVoxelCommandResultBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public ulong RequestId;
    public bool Accepted;
    public int Status;
    public string Message;
}

/// <summary>
/// This is not a broadcast; it serves only as the element type of IxdeZaVoxelDeltaBroadcast.Writes.
/// </summary>
public struct IxdeZaVoxelWriteWire
{
    public int LocalIndex;
    public uint ContentHandle;
}

public struct IxdeZaVoxelDeltaBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint BaseRevision;
    public uint Revision;
    public IxdeZaVoxelWriteWire[] Writes;
}

public struct IxdeZaVoxelChunkDeltaWire
{
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint BaseRevision;
    public uint Revision;
    /// <summary>
    /// This field holds IxdeZaStableVoxelWriteWire rather than the IxdeZaVoxelWriteWire used by the
    /// single-chunk delta, so the two delta forms carry different write types.
    /// </summary>
    public IxdeZaStableVoxelWriteWire[] Writes;
}

public struct IxdeZaVoxelDeltaBatchBroadcast : global::FishNet.Broadcast.IBroadcast
{
    /// <summary>
    /// Each entry keeps its own chunk coordinates and its own pair of BaseRevision and Revision
    /// values.
    /// </summary>
    public IxdeZaVoxelChunkDeltaWire[] Chunks;
}
