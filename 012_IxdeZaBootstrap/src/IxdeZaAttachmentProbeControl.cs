using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaAttachmentProbeControl : IBroadcast
    {
        public byte Step;
        public byte Role;
        public bool Success;
        public string Message;
    }
}
