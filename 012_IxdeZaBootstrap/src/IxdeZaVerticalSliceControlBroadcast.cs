using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaVerticalSliceControlBroadcast : IBroadcast
    {
        public byte Action;
        public uint Sequence;
        public int ChunkX;
        public int ChunkY;
        public int ChunkZ;
        public int LocalIndex;
        public ulong DropEntity;
        public bool Success;
        public string Message;
    }
}
