// Stand-in for FishNet.Broadcast.IBroadcast: marks a struct that can be sent as a broadcast.
namespace FishNet.Broadcast
{
    public partial interface IBroadcast
    {
    }
}
