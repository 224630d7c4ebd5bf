/*
 * Allocator store failure reasons; numbering starts at 1, so default 0 names no member.
 */
namespace IxdeZa.Core.Persistence
{
    public enum AllocatorStoreError
    {
        InvalidData = 1,
        MissingCurrent,
        AlreadyInitialized,
        StaleExpectedSnapshot,
        InvalidPublication,
        WriterFaulted,
        IoFailure,
        IncompatibleIdentity,
        SizeLimitExceeded
    }
}
