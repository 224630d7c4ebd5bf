namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Result of a farming tile state transition.
    /// </summary>
    public readonly struct FarmingTransactionResult
    {
        public FarmingTransactionResult(FarmingTransactionStatus status, string message, CropState state)
        {
            Status = status;
            // A null message becomes an empty string, so callers can read Message without a null
            // check.
            Message = message ?? string.Empty;
            State = state;
        }

        /// <summary>The transaction status.</summary>
        public FarmingTransactionStatus Status { get; }

        /// <summary>Explanation of the operation result.</summary>
        public string Message { get; }

        /// <summary>The resulting crop state.</summary>
        public CropState State { get; }

        /// <summary>True if the transaction succeeded.</summary>
        public bool IsAccepted => Status == FarmingTransactionStatus.Accepted;

        /// <summary>Creates an accepted transaction result.</summary>
        public static FarmingTransactionResult Accept(CropState state)
        {
            // Accepted results always carry an empty message; the text is only used to explain
            // rejections.
            return new FarmingTransactionResult(FarmingTransactionStatus.Accepted, string.Empty, state);
        }

        /// <summary>Creates a rejected transaction result.</summary>
        public static FarmingTransactionResult Reject(FarmingTransactionStatus status, string message, CropState? state = null)
        {
            // Rejections can be created with no crop state.
            return new FarmingTransactionResult(status, message, state!);
        }
    }
}
