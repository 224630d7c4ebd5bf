// Stand-in for FishNet.Transporting.ServerConnectionStateArgs: a change of the local server's state.
namespace FishNet.Transporting
{
    public partial struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ServerConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }
}
