using System;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4;

public sealed partial class NativeWorkerPipeChannel
{
    /// <summary>
    /// A proxy may use this channel while it is open, its completion admission is not faulted, no
    /// managed disposal is pending and the pipe to its held child is still authenticated.
    /// </summary>
    internal bool IsHealthyForProxy=>
        Volatile.Read(ref _disposed)==0
        &&!IsCompletionFaulted
        &&!IsManagedDisposalRequested
        &&_transport.IsAuthenticated;

    public sealed partial class NativeWorkerPreparedConversation
    {
        /// <summary>
        /// The caller's reservation is still the journal's current one and not yet accepted, on a
        /// channel that is still healthy.
        /// </summary>
        public bool IsCurrentUnaccepted=>
            !_disposed&&!_rolledBack&&_channel!=null&&_journal!=null&&_reservation!=null
            &&!_journal.IsFaulted
            &&ReferenceEquals(_journal.CurrentReservation,_reservation)
            &&!_reservation.IsAccepted
            &&_channel.IsHealthyForProxy;

        /// <summary>
        /// Runs phase 0 (Apply), 1 (Seal) or 2 (Accept) in order on the reserved pipe. The first
        /// two need the unaccepted reservation; Accept needs it recorded as accepted, and a
        /// matched Accept records the publication. Any failure faults the channel.
        /// </summary>
        private bool TryPhase(int phase,NativeRequestKind kind,bool accepted)
        {
            if(Thread.CurrentThread.ManagedThreadId!=_ownerThread
                ||_disposed||_publicationMatched||_rolledBack||_phase!=phase)
                return false;
            try
            {
                bool reservationReady=accepted
                    ? _reservation.IsAccepted&&ReferenceEquals(_journal.CurrentReservation,_reservation)
                        &&_channel.IsHealthyForProxy
                    : IsCurrentUnaccepted;
                if(!reservationReady
                    ||Volatile.Read(ref _channel._disposed)!=0
                    ||(long)_channel._next!=(long)_sequence+phase
                    ||!_raw.TryExchange(phase,kind))
                    return Fail(accepted);
                _channel._next++;
                _phase++;
                if(accepted)
                {
                    _publicationMatched=true;
                    _reservation.RecordPublicationOutcome(true);
                    _channel.ClearMutationTranscript();
                }
                return true;
            }
            catch
            {
                return Fail(accepted);
            }
        }
    }
}
