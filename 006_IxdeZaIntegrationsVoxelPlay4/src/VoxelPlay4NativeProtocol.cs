/*
 * Byte enums for the native protocol: the request kinds, the dispositions, the reply kinds and the
 * rejection codes. None of them has a zero member. Many names are aliases sharing one number, so a
 * received byte maps to several names. For example, reply 8 is both RolledBack and Finalized.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeRequestKind : byte
    {
        Hello = 1,
        Prepare = 2,
        Capture = 3,
        BeginMutation = 4,
        Apply = 5,
        Seal = 6,
        Accept = 7,
        Rollback = 8,
        Quarantine = 9,
        Shutdown = 10,
        ApplyWrites = 11,
        BeginPreparedMutation = 12,
        // The names the worker entry and its preparation dispatch use.
        PreparePlayPass = Prepare,
        /// <summary>
        /// BeginTransaction and Transaction both equal BeginMutation, which is 4. A switch can hold
        /// only one case for that value.
        /// </summary>
        BeginTransaction = BeginMutation,
        Transaction = BeginMutation,
        BeginSecondaryTransaction = BeginPreparedMutation,
        RecoveryProbe = BeginPreparedMutation
    }

    public enum NativeDisposition : byte
    {
        /// <summary>
        /// These numbers differ from the same-named request and reply kinds. Accept is 1 here but 7
        /// in those enums.
        /// </summary>
        Accept = 1,
        Rollback = 2,
        Quarantine = 3
    }

    public enum NativeReplyKind : byte
    {
        Hello = 1,
        Prepared = 2,
        Captured = 3,
        MutationReady = 4,
        Applied = 5,
        Sealed = 6,
        Accepted = 7,
        RolledBack = 8,
        Quarantined = 9,
        Shutdown = 10,
        Rejected = 11,
        Unavailable = 12,
        PreflightReady = 13,
        // The reply that finalizes a Rollback request.
        Finalized = RolledBack,
        // The names the worker entry and its preparation dispatch use.
        HelloReply = Hello,
        PreparedReceipt = Prepared,
        Ack = Shutdown,
        Error = Unavailable
    }

    public enum NativeRejectionCode : byte
    {
        /// <summary>
        /// Codes begin at 1, so a zeroed byte is not a valid rejection.
        /// </summary>
        InvalidRequest = 1,
        IdentityMismatch = 2,
        UnsupportedRecipe = 3,
        InvalidOverlay = 4,
        InvalidTopology = 5,
        InvalidTransaction = 6
    }
}
