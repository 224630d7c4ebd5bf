/*
 * Declares surface attachment messages: a place or recover command, its result, an owner state
 * message with the last accepted sequence, and observer snapshots with their requests. Attachments
 * are described by a support voxel and a face. The observer wire also gives the target voxel.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaSurfaceAttachmentCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    /// <summary>
    /// Kind is a raw byte holding IxdeZaSurfaceAttachmentCommandKind. Values start at 1, so 0 names
    /// no kind.
    /// </summary>
    public byte Kind;
    public ulong Sequence;
    public uint ExpectedInventoryRevision;
    public int SelectedSlot;
    public int SupportChunkX;
    public int SupportChunkY;
    public int SupportChunkZ;
    public int SupportLocalIndex;
    public byte Face;
    public ulong AttachmentId;
}

public enum IxdeZaSurfaceAttachmentCommandKind : byte
{
    Place = 1,
    Recover = 2
}

public struct IxdeZaSurfaceAttachmentObserverWire
{
    public ulong EntityId;
    public ulong OwnerId;
    public string ItemKey;
    public int SupportChunkX;
    public int SupportChunkY;
    public int SupportChunkZ;
    public int SupportLocalIndex;
    public int TargetChunkX;
    public int TargetChunkY;
    public int TargetChunkZ;
    public int TargetLocalIndex;
    public byte Face;
    public byte Debit;
}

public struct IxdeZaSurfaceAttachmentResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong OwnerId;
    /// <summary>
    /// The same ulong sequence is also sent in IxdeZaSurfaceAttachmentOwnerStateBroadcast.
    /// </summary>
    public ulong LastAcceptedSequence;
    public byte TransportStatus;
    public int AuthorityStatus;
    public string Message;
}

public struct IxdeZaSurfaceAttachmentOwnerStateBroadcast : IBroadcast
{
    public ulong OwnerId;
    public ulong LastAcceptedSequence;
}

public struct IxdeZaSurfaceAttachmentSnapshotBroadcast : IBroadcast
{
    public ulong Revision;
    public IxdeZaSurfaceAttachmentObserverWire[] Attachments;
}

public struct IxdeZaSurfaceAttachmentSnapshotRequestBroadcast : IBroadcast
{
    /// <summary>
    /// The request sends the revision the client holds, which matches Revision in the snapshot.
    /// </summary>
    public ulong KnownRevision;
}

public enum IxdeZaSurfaceAttachmentTransportStatus : byte
{
    /// <summary>
    /// Executed is 0, so a default TransportStatus byte reads as Executed.
    /// </summary>
    Executed,
    Unauthenticated,
    Malformed,
    ServerUnavailable
}
