// Stand-in for FishNet.Transporting.LocalConnectionState: the state of the local server or client.
namespace FishNet.Transporting
{
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3
    }
}
