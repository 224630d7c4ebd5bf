/*
 * Carries the outcome of classifying a retried Creative mutation: a retry decision and, only for a
 * duplicate, the receipt already committed for it. Instances come only from the two internal
 * factories, so outside code cannot pair a receipt with any other decision.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    public readonly struct CreativeWorldReceiptRetryResult
    {
        private CreativeWorldReceiptRetryResult(
            CreativeOperationRetryDecision decision,
            bool hasReceipt,
            CreativeWorldReceipt receipt)
        {
            Decision = decision;
            HasReceipt = hasReceipt;
            Receipt = receipt;
        }

        public CreativeOperationRetryDecision Decision { get; }

        public bool HasReceipt { get; }

        public CreativeWorldReceipt Receipt { get; }

        internal static CreativeWorldReceiptRetryResult WithoutReceipt(
            CreativeOperationRetryDecision decision)
        {
            return new CreativeWorldReceiptRetryResult(decision, false, null);
        }

        /// <summary>
        /// Rejects null, so a result whose HasReceipt is true always carries a receipt.
        /// </summary>
        internal static CreativeWorldReceiptRetryResult Duplicate(
            CreativeWorldReceipt receipt)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            return new CreativeWorldReceiptRetryResult(
                CreativeOperationRetryDecision.Duplicate,
                true,
                receipt);
        }
    }
}
