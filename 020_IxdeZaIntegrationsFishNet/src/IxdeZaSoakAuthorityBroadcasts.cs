/*
 * Declares soak control and status messages, plus a voxel write wire that names content by a
 * string key rather than a numeric handle. The status message reports counts of reconnects,
 * repairs and mismatch rejections.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaSoakControlBroadcast : IBroadcast
{
    public byte Action;
    public byte Operation;
    public uint ExpectedRevision;
    public uint ContentHandle;
    public bool Abort;
    public string Message;
}

public struct IxdeZaSoakStatusBroadcast : IBroadcast
{
    public byte Kind;
    public string Role;
    public bool Success;
    public string Message;
    public uint Revision;
    public uint ContentHandle;
    public int Reconnects;
    public int Repairs;
    public int MismatchRejections;
}

public struct IxdeZaStableVoxelWriteWire
{
    public int LocalIndex;
    public string ContentKey;
}
