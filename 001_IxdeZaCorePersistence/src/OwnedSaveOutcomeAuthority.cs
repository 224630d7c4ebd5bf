/*
 * Outcome status of an owned save operation, plus the callback interface that receives its receipt
 * by readonly reference on reservation, recorded outcome and completed recovery.
 */
namespace IxdeZa.Core.Persistence
{
    public enum OwnedSaveOutcomeStatus : byte
    {
        None = 0, Reserved, Committed, RejectedClean, FailedRetained,
        Uncertain, RecoveredCommitted, RecoveredRolledBack, Retired
    }

    public interface IOwnedSaveOutcomeReceiver
    {
        void OnOperationReserved(in OwnedSaveIoReceipt receipt);
        void OnOutcomeRecorded(in OwnedSaveIoReceipt receipt);
        void OnRecoveryCompleted(in OwnedSaveIoReceipt receipt);
    }

}
