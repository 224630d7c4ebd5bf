/*
 * Failure reasons for local identity persistence and the local profile store; both number from 1,
 * leaving default 0 unnamed.
 */
namespace IxdeZa.Core.Persistence
{
    public enum LocalIdentityPersistenceError
    {
        InvalidData = 1,
        UnsupportedSchema,
        ChecksumMismatch
    }

    public enum LocalProfileStoreError
    {
        InvalidData = 1,
        MissingCurrent,
        AmbiguousArtifacts,
        WriterFaulted,
        IoFailure,
        SizeLimitExceeded
    }
}
