using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaAttachmentContentionControl : IBroadcast
    {
        public byte Step;
        public byte Role;
        public int Phase;
        public int FinalMutationPhase;
        public bool Success;
        public ulong ActorA;
        public ulong ActorB;
        public ulong Observer;
        public string Message;
    }
}
