/*
 * Byte enums for how a native finalization ends and which fault it met. Only the fault codes have
 * a zero value, None.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeFinalizationOutcome : byte
    {
        AcceptedPublished = 1,
        AcceptedPublicationFault = 2,
        RolledBack = 3,
        Quarantined = 4,
        /// <summary>
        /// Accepted, Rolledback and Failed are aliases and carry the same numbers as their targets.
        /// </summary>
        Accepted = AcceptedPublished,
        Rolledback = RolledBack,
        // The names the worker entry uses for a fenced or failed finalization.
        DurablyFenced = Quarantined,
        Failed = AcceptedPublicationFault
    }

    public enum NativeFinalizationFaultCode : byte
    {
        None = 0,
        NotificationFailed = 1,
        NativeSealFault = 2,
        OwnerHealthLost = 3,
        Deadline = 4,
        TransportLost = 5
    }
}
