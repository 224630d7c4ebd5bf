using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaIsekaiAcceptanceControl : IBroadcast
    {
        public byte Action;
        public uint Sequence;
        public int[] ResourceAddresses;
        public ulong TargetActorId;
        public bool Success;
        public string Message;
    }
}
