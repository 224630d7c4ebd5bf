namespace IxdeZa.Core.Persistence
{
    public enum IdentityAwareBundleKind
    {
        /// <summary>
        /// Values start at 1, so zero is not a bundle kind.
        /// </summary>
        World = 1,
        Inventory = 2,
        Progression = 3,
        Ability = 4,
        Bindings = 5,
        Receipts = 6,
        // Other names that callers use for the same bundles.
        ActorBindings = Bindings,
        CreativeOperationReceipts = Receipts,
        CreativeReceipt = Receipts
    }

    public enum IdentityAwareGenerationError
    {
        InvalidData = 1,
        UnsupportedSchema,
        ChecksumMismatch,
        SizeLimitExceeded,
        BindingMismatch
    }

    /// <summary>
    /// Stages run in numeric order from candidate publication through fence readback.
    /// </summary>
    public enum IdentityAwareGenerationPublicationStage
    {
        CandidatePublication = 1,
        CurrentReadback = 2,
        InitialFenceValidation = 3,
        FencePublication = 4,
        FenceReadback = 5
    }

    public enum IdentityAwareGenerationReconciliationStatus
    {
        /// <summary>
        /// Unresolved is zero, so a default status claims neither generation committed.
        /// </summary>
        Unresolved,
        PreviousCommitted,
        SubmittedCommitted
    }

    public enum IdentityAwareManifestSource
    {
        Current = 1,
        Backup = 2,
        // Other names that callers use for the current manifest, which names the slot written last.
        CurrentPointer = Current,
        OtherSlot = Current
    }
}
