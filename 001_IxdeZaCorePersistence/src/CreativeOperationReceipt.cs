namespace IxdeZa.Core.Persistence
{
    public enum CreativeOperationReceiptError
    {
        InvalidData = 1,
        UnsupportedSchema,
        UnsupportedOperation,
        ChecksumMismatch,
        SizeLimitExceeded,
        IdentityMismatch,
        GenerationMismatch,
        InvalidTransition,
        MalformedHeader = InvalidData,
        UnexpectedSize = InvalidData
    }

    public enum CreativeOperationRetryDecision
    {
        /// <summary>
        /// Values start at 1, so a default decision is not EligibleNext.
        /// </summary>
        EligibleNext = 1,
        Duplicate,
        PayloadMismatch,
        ReceiptExpired,
        FutureGap,
        SequenceExhausted,
        IdentityMismatch,
        // Another name that callers use for the same decision.
        Accept = EligibleNext
    }

    /// <summary>
    /// Byte-backed and starting at 1, so zero is neither Inventory nor Block.
    /// </summary>
    public enum CreativeReceiptResultKind : byte
    {
        Inventory = 1,
        Block = 2,
        // Another name that callers use for the same kind.
        BlockChange = Block
    }
}
