// Stand-in for FishNet.Transporting.IPAddressType: which bind address a transport setting is for.
namespace FishNet.Transporting
{
    public enum IPAddressType : byte
    {
        IPv4 = 0,
        IPv6 = 1
    }
}
