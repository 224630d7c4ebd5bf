namespace IxdeZa.Core.Network
    {
    /// <summary>Explicit handshake rejection codes.</summary>
    public enum HandshakeRejectionCode : int
        {
        /// <summary>
        /// None = 0 is the default value. Later members are numbered by position, so inserting or
        /// reordering changes their integer values.
        /// </summary>
        None = 0,
        Malformed,
        ProtocolMismatch,
        GamePackMismatch,
        GamePackVersionMismatch,
        PackSetHashMismatch,
        MappingHashMismatch,
        ContentHashMismatch,
        ResumeRejected,
        // The names the session authenticator uses for the same codes.
        MalformedHello = Malformed,
        ResumeNotFound = ResumeRejected,
        }

    /// <summary>Why a client cannot accept a voxel revision.</summary>
    public enum DeltaApplyStatus : int
        {
        /// <summary>
        /// Applied = 0, so a default-initialised status reads as Applied.
        /// </summary>
        Applied = 0,
        SnapshotRequired,
        BackendRejected,
        MutationReserved,
        /// <summary>A delta that arrived but could not be decoded.</summary>
        MalformedDelta,
        /// <summary>A delivery that breaks the receiver's contract (wrong buffer, state or payload).</summary>
        ContractViolation,
        /// <summary>A delivery made while the receiver was still applying another one.</summary>
        Reentrant,
        // A revision gap is what makes a snapshot required.
        RevisionGap = SnapshotRequired,
        }

    /// <summary>Why a client cannot accept chunk content.</summary>
    public enum SnapshotApplyStatus : int
        {
        Applied = 0,
        UnsupportedSchema,
        CompatibilityMismatch,
        InvalidPayload,
        BackendRejected,
        MutationReserved,
        Corrupt = InvalidPayload,
        }

    /// <summary>Client cache retention reason.</summary>
    public enum SnapshotCacheStatus : int
        {
        Retained = 0,
        InvalidPayload,
        CompatibilityMismatch,
        StaleRevision,
        ConflictingRevision,
        CapacityExceeded,
        }

    /// <summary>How a repeated request identifier was classified.</summary>
    public enum IdempotencyStatus : byte
        {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is not a named status.
        /// </summary>
        FirstSeen = 1,
        DuplicateAccepted,
        DuplicateRejected,
        Expired,
        }

    /// <summary>Why a movement request was rejected.</summary>
    public enum MovementRejectionCode : int
        {
        None = 0,
        UnknownActor,
        StaleSequence,
        InvalidPosition,
        SpeedExceeded,
        }
}
