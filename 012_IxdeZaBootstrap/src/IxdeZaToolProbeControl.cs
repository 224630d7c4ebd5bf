using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaToolProbeControl : IBroadcast
    {
        public int Step;
        public uint ChunkRevision;
        public uint InventoryRevision;
        public int Slot;
        public bool Success;
        public string Message;
    }
}
