// Stand-in for FishNet.Transporting.FishyUnityTransport.FishyUnityTransport: the project imports its namespace (FishNet.Transporting.FishyUnityTransport) and calls nothing in it.
namespace FishNet.Transporting.FishyUnityTransport
{
    public sealed partial class FishyUnityTransport
    {
    }
}
