namespace IxdeZa.Core.Entities
{
    /// <summary>
    /// Progression mutation failure codes with distinct values 0 to 24, covering quests,
    /// reputation, bonds, attribute points, ownership and retraining; members from OwnerNotFound
    /// onward are aliases.
    /// </summary>
    public enum ProgressionMutationError
    {
        None = 0,
        EntityNotFound = 1,
        InvalidQuest = 2,
        InvalidOutcome = 3,
        InvalidReward = 4,
        RevisionMismatch = 5,
        QuestAlreadyStarted = 6,
        QuestNotActive = 7,
        ReputationOverflow = 8,
        InvalidBond = 9,
        BondAlreadyFormed = 10,
        InvalidAttributePointGrant = 11,
        AttributePointOverflow = 12,
        InvalidAttribute = 13,
        InvalidAttributeAllocation = 14,
        InsufficientAttributePoints = 15,
        AttributeCapExceeded = 16,
        NoAttributeAllocations = 17,
        MutationReserved = 18,
        IncorrectOwner = 19,
        DuplicateMutationRequest = 20,
        RetrainNotAllowed = 21,
        RetrainRestricted = 22,
        UnsupportedAction = 23,
        InvalidArgument = 24,
        /// <summary>
        /// Each alias carries its target's number, so a switch cannot list an alias and its target
        /// as separate cases, and ToString may return either name.
        /// </summary>
        OwnerNotFound = EntityNotFound,
        UnknownActor = EntityNotFound,
        OwnerMismatch = IncorrectOwner,
        /// <summary>
        /// InvalidHandle maps to InvalidOutcome, value 3, rather than to a code of its own.
        /// </summary>
        InvalidHandle = InvalidOutcome,
        StaleRevision = RevisionMismatch,
        StaleClientState = RevisionMismatch,
        QuestNotReady = QuestNotActive,
        NonPositiveAttributePoints = InvalidAttributePointGrant,
        InvalidAttributeId = InvalidAttribute,
        NonPositiveAttributeAmount = InvalidAttributeAllocation,
        InvalidAmount = InvalidAttributeAllocation,
        InsufficientPoints = InsufficientAttributePoints,
        MaximumRankReached = AttributeCapExceeded,
        /// <summary>
        /// Conflict equals MutationReserved, value 18, and InvalidActionKind below equals
        /// UnsupportedAction, value 23.
        /// </summary>
        Conflict = MutationReserved,
        InvalidActionKind = UnsupportedAction,
    }
}
