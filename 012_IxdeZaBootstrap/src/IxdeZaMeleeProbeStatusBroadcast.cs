using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaMeleeProbeStatusBroadcast : IBroadcast
    {
        public byte Kind;
        public ulong ActorId;
        public bool Success;
        public string Message;
    }
}
