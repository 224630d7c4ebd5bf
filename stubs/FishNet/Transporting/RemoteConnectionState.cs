// Stand-in for FishNet.Transporting.RemoteConnectionState: the state of a client as the server sees it.
namespace FishNet.Transporting
{
    public enum RemoteConnectionState : byte
    {
        Stopped = 0,
        Started = 2
    }
}
