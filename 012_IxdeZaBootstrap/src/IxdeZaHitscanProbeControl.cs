using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaHitscanProbeControl : IBroadcast
    {
        public byte Stage;
        public bool Success;
        public string Message;
        public float X;
        public float Y;
        public float Z;
    }
}
