// Stand-in for FishNet.Transporting.Multipass.Multipass: the project imports its namespace (FishNet.Transporting.Multipass) and calls nothing in it.
namespace FishNet.Transporting.Multipass
{
    public sealed partial class Multipass
    {
    }
}
