/*
 * Carries the immutable outcome of one Linux publication attempt: its state, whether a rename was
 * attempted, the native error code and a generation number.
 */
namespace IxdeZa.Core.Persistence;

public readonly struct LinuxPublicationReceipt
{
    internal LinuxPublicationReceipt(
        LinuxPublicationState state,
        bool attempted,
        int error,
        long generation)
    {
        State = state;
        RenameAttempted = attempted;
        NativeError = error;
        Generation = generation;
    }

    public LinuxPublicationState State { get; }

    public bool RenameAttempted { get; }

    public int NativeError { get; }

    public long Generation { get; }

    /// <summary>
    /// A generation of zero reads as absent, so a default receipt is neither present nor committed.
    /// </summary>
    public bool IsPresent => Generation != 0;

    public bool IsCommitted =>
        IsPresent &&
        State == LinuxPublicationState.Committed;
}
