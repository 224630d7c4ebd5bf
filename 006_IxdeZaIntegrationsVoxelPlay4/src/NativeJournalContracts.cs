/*
 * Declares the contracts around a native acceptance journal and its evidence. A journal exposes
 * its session identity, a faulted flag and its current reservation, and returns a reservation for
 * each intent; the derived journals add a bound revision store and a recovery baseline set through
 * BindRecoveryBaseline. The evidence interfaces report publication attempts with completed and
 * faulted flags, and capture prepared chunk payloads, with the owned variant taking a storage
 * budget and offering a read-fence check.
 */
using System.Collections.Generic;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public interface INativeAcceptanceJournal
    {
        NativeSessionIdentity Identity { get; }
        bool IsFaulted { get; }
        NativeJournalReservation CurrentReservation { get; }
        NativeJournalReservation Reserve(NativeJournalIntent intent);
    }

    public interface INativeRevisionBoundJournal : INativeAcceptanceJournal
    {
        ChunkRevisionStore RevisionStore { get; }
    }

    public interface INativeBaselineBoundJournal : INativeRevisionBoundJournal, INativeAcceptanceJournal
    {
        NativeRecoveryBaseline RecoveryBaseline { get; }
        void BindRecoveryBaseline(NativeRecoveryBaseline baseline);
    }

    public interface INativeMutationPublicationEvidence
    {
        IReadOnlyList<NativeNotificationAttempt> NativePublicationAttempts { get; }
        bool NativePublicationCompleted { get; }
        bool NativePublicationFaulted { get; }
    }

    internal interface INativeOwnedPreparedPayloadEvidenceV2
    {
        NativeOwnedPreparedPayloadBatchV2 CaptureOwnedPreparedPayloads(NativeStorageBudget budget);
        void RequireCurrentReadFence();
    }

    public interface INativePreparedMutationPayloadEvidence
    {
        IReadOnlyList<NativePreparedChunkPayload> CapturePreparedPayloads();
    }
}
