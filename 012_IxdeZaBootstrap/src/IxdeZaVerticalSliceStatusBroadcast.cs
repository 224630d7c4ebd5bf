using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaVerticalSliceStatusBroadcast : IBroadcast
    {
        public byte Kind;
        public byte Action;
        public uint Sequence;
        public string Role;
        public bool Success;
        public string Message;
        public int CommandStatus;
        public ulong ActorId;
        public uint ChunkRevision;
        public uint VoxelContent;
        public int DropCount;
        public int DropViewCount;
        public int ResolvedDropViewCount;
        public ushort ItemQuantity;
        public uint InventoryRevision;
    }
}
