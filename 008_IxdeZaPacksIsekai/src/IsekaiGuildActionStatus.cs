/*
 * Byte-backed result codes for guild actions, where zero is the accepted outcome and each failure
 * has its own number.
 */
namespace IxdeZa.Packs.Isekai
{
    public enum IsekaiGuildActionStatus : byte
    {
        Accepted = 0,
        OwnerNotFound = 1,
        RevisionMismatch = 2,
        InsufficientItems = 3,
        InventoryFull = 4,
        QuestNotReady = 5,
        TechniqueLocked = 6,
        TargetNotFound = 7,
        TargetNotBondEligible = 8,
        BondAlreadyFormed = 9,
        InsufficientMana = 10,
        Rejected = 11,
        ManaAlreadyFull = 12,
        // Names other callers use for the same outcomes.
        Success = Accepted,
        Applied = Accepted,
        MonsterNotFound = TargetNotFound,
        InvalidBondTarget = TargetNotBondEligible,
    }
}
