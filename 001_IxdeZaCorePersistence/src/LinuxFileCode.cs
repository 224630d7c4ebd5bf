/*
 * Linux file result codes; default 0 is InvalidLifetime, so unset values never read as Success.
 */
namespace IxdeZa.Core.Persistence
{
    public enum LinuxFileCode : byte
    {
        InvalidLifetime = 0,
        Success,
        Capacity,
        NativeFailure,
        VerificationFailure,
        CallLimit,
        Unsupported,
        RetirementPending
    }

}
