using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaTimedProjectileProbeControl : IBroadcast
    {
        public byte Stage;
        public bool Success;
        public string Message;
        public float AimX;
        public float AimY;
        public float AimZ;
        public ulong InstanceId;
        public string ItemKey;
    }
}
