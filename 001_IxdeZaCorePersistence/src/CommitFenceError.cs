/*
 * Commit fence failures, from 1; names overlap AllocatorStoreError but values shift after
 * InvalidData, so casting between them mismatches.
 */
namespace IxdeZa.Core.Persistence
{
    public enum CommitFenceError
    {
        InvalidData = 1,
        UnsupportedSchema,
        ChecksumMismatch,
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
