namespace IxdeZa.Core.Network
    {
    /// <summary>Why an offline generation failed preflight.</summary>
    public enum OfflineGenerationPreflightError : int
        {
        /// <summary>
        /// Numbering starts at 1 in these enums, so the default value 0 matches no named member.
        /// </summary>
        Identity = 1,
        Content,
        Data,
        Fence,
        }

    /// <summary>Outcome of an offline template commit.</summary>
    public enum OfflineTemplateCommitStatus : int
        {
        Committed = 1,
        RolledBack,
        RequiresReopen,
        // Other names that callers use for the same outcomes.
        Applied = Committed,
        Accepted = Committed,
        OutcomeUnknown = RequiresReopen,
        }

    /// <summary>Lease stages held for an offline world family.</summary>
    internal enum OfflineWorldFamilyLeaseStage : int
        {
        WorldFamily = 1,
        Security,
        Allocator,
        CommitFence,
        }

    /// <summary>Checkpoints in the offline world lifecycle.</summary>
    internal enum OfflineWorldLifecycleCheckpoint : int
        {
        /// <summary>
        /// Members follow the new, load and save phases, each with before and after points. Values
        /// are positional from 1.
        /// </summary>
        BeforeNewGenerationPublication = 1,
        AfterNewGenerationPublication,
        AfterNewFencePublication,
        BeforeLoadManifestNormalization,
        AfterLoadManifestNormalization,
        AfterLoadFenceRepair,
        BeforeSaveGenerationPublication,
        AfterSaveGenerationPublication,
        AfterSaveFencePublication,
        }

    /// <summary>Why an offline world lifecycle operation failed.</summary>
    public enum OfflineWorldLifecycleError : int
        {
        InvalidState = 1,
        IdentityMismatch,
        PendingRecoveryRequired,
        NoRecoverableGeneration,
        PublicationFailed,
        RestoreFailed,
        }
    }
