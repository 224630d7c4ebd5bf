/*
 * Result codes for submitting and executing world commands. The numbered members hold the values 0
 * to 10, and every other member is an alias that shares one of those values. Because aliases equal
 * their target, code cannot tell them apart by comparison.
 */
namespace IxdeZa.Core.Application
{
    public enum WorldCommandStatus : int
    {
        Accepted = 0,
        QueueFull = 1,
        UnknownCommand = 2,
        Unauthorized = 3,
        NotReady = 4,
        Invalid = 5,
        Conflict = 6,
        NoChange = 7,
        BackendRejected = 8,
        InternalError = 9,
        MiningProgress = 10,
        // Other names that callers use for the same statuses.
        Applied = Accepted,
        Succeeded = Accepted,
        RateLimited = QueueFull,
        AuthenticationRequired = Unauthorized,
        AuthorizationFailed = Unauthorized,
        AuthorityRejected = Unauthorized,
        PlayerNotFound = Unauthorized,
        Busy = NotReady,
        AuthorityUnavailable = NotReady,
        InvalidRequest = Invalid,
        ValidationFailed = Invalid,
        ToolRequirementMissing = Invalid,
        Rejected = Invalid,
        Stale = Conflict,
        StaleReplica = Conflict,
        InventoryChanged = Conflict,
        TargetNotFound = NoChange,
        Failed = InternalError,
        ExecutionFailed = InternalError,
        Pending = MiningProgress,
        Coalesced = MiningProgress
    }
}
