// Stand-in for FishNet.Transporting.ClientConnectionStateArgs: a change of the local client's state.
namespace FishNet.Transporting
{
    public partial struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ClientConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }
}
