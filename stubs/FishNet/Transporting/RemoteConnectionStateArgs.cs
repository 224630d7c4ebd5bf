// Stand-in for FishNet.Transporting.RemoteConnectionStateArgs: a client connecting to or leaving the server.
namespace FishNet.Transporting
{
    public partial struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
        }
    }
}
