namespace IxdeZa.Core.Entities
{
    /// <summary>
    /// Codes are explicit, so adding or reordering members renumbers nothing; zero is None, so an
    /// unset value reads as no error.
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
        MutationReserved = 18
    }
}
