namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Values start at 1, so zero is not a defined read error.
    /// </summary>
    public enum IdentityAwareGenerationCandidateReadError
    {
        IoFailure = 1,
        IdentityMismatch,
        ChecksumMismatch,
        SizeLimitExceeded,
        InvalidData,
        // Another name that callers use for the same error: the reader reports denied access as
        // an IO failure.
        AccessDenied = IoFailure
    }

    public enum IdentityAwareGenerationPublishError
    {
        InvalidCandidate = 1,
        WriterFaulted,
        IoFailure
    }
}
