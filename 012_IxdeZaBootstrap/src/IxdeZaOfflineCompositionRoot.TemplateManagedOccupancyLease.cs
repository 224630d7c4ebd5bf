namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        internal sealed partial class TemplateManagedOccupancyLease
        {
            /// <summary>
            /// Gives everything back in reverse order of reservation: the scene writers while the
            /// pose lease still holds them, the phase metadata, then the attachment, drop and
            /// creature reservations and the pose; the root's enrollment owner is cleared if it is
            /// this lease. A second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (HoldsSceneReservation) ReleaseSceneWriterEndpoints();
                _dropProjection = null;
                _attachmentProjection = null;
                if (_phaseMetadata != null) { _phaseMetadata.Dispose(); _phaseMetadata = null; }
                if (_attachmentReservation != null) { _attachmentReservation.Dispose(); _attachmentReservation = null; }
                if (_dropReservation != null) { _dropReservation.Dispose(); _dropReservation = null; }
                if (_creatureReservation != null) { _creatureReservation.Dispose(); _creatureReservation = null; }
                if (_pose != null) { _pose.Dispose(); _pose = null; }
                if (ReferenceEquals(_root._templateAgentEnrollmentOwner, this)) _root._templateAgentEnrollmentOwner = null;
            }
        }
    }
}
