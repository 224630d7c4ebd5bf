// Part of the FishNet stand-in (the raw-broadcast members the project calls on ClientManager):
// the answer to RequestUnregisterRawBroadcast.
namespace FishNet.Managing.Client
{
    public enum RawCloseStatus : byte
    {
        Success = 0,
        /// <summary>A delivery is running; unregistering completes when it returns.</summary>
        Busy = 1,
        /// <summary>The registration does not belong to this ClientManager.</summary>
        Rejected = 2
    }
}
