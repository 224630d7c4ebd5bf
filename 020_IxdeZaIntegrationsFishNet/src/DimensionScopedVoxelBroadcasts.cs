/*
 * Declares the FishNet broadcast structs for voxel traffic tied to one dimension route: an
 * admission message, plus chunk snapshot, snapshot request, voxel command, command result and
 * voxel delta messages. Each one carries a DimensionRouteScopeWire as its first field, with world
 * id, dimension key, session nonce and epoch. A receiver can therefore match any of them against
 * the scope it was admitted to.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct DimensionAdmissionBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
}

/// <summary>
/// This is a plain struct, not a broadcast, and it only travels inside the other messages. Its
/// three strings are null in a default value.
/// </summary>
public struct DimensionRouteScopeWire
{
    public string WorldId;
    public string DimensionKey;
    public string SessionNonce;
    public ulong Epoch;
}

/// <summary>
/// Same fields as IxdeZaChunkSnapshotBroadcast with Scope added in front. The two types share
/// no code, so a field added to one is absent from the other.
/// </summary>
public struct DimensionScopedChunkSnapshotBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
    public ushort SchemaVersion;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint Revision;
    public string PackSetHash;
    public string MappingHash;
    public string ContentHash;
    public ushort Flags;
    public int DeclaredPayloadLength;
    public string DeclaredPayloadHash;
    public byte[] Payload;
}

public struct DimensionScopedChunkSnapshotRequestBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint KnownRevision;
}

public struct DimensionScopedVoxelCommandBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
    public ulong RequestId;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
    public byte Operation;
    public uint ContentHandle;
    public uint ExpectedRevision;
}

public struct DimensionScopedVoxelCommandResultBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
    public ulong RequestId;
    public bool Accepted;
    public int Status;
    public string Message;
}

public struct DimensionScopedVoxelDeltaBroadcast : IBroadcast
{
    public DimensionRouteScopeWire Scope;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    /// <summary>
    /// BaseRevision and Revision travel side by side, so a receiver can check that the delta starts
    /// from the revision it holds before applying Writes.
    /// </summary>
    public uint BaseRevision;
    public uint Revision;
    public IxdeZaVoxelWriteWire[] Writes;
}
