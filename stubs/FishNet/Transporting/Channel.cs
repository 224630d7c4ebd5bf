// Stand-in for FishNet.Transporting.Channel: reliable (ordered) or unreliable delivery.
namespace FishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1
    }
}
