using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaDoorNetworkProbeControl : IBroadcast
    {
        public byte Step;
        public byte Role;
        public int ChunkX;
        public int ChunkY;
        public int ChunkZ;
        public int LocalIndex;
        public uint Revision;
        public uint ContentHandle;
        public int Status;
        public bool Success;
        public string Message;
    }
}
