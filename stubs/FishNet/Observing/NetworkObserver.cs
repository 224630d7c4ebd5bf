// Stand-in for FishNet.Observing.NetworkObserver: the project imports its namespace (FishNet.Observing) and calls nothing in it.
namespace FishNet.Observing
{
    public sealed partial class NetworkObserver
    {
    }
}
