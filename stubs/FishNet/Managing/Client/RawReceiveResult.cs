// Part of the FishNet stand-in (the raw-broadcast members the project calls on ClientManager):
// what a receiver made of one raw delivery.
namespace FishNet.Managing.Client
{
    public enum RawReceiveResult : byte
    {
        Success = 0,
        ContractViolation = 1
    }
}
