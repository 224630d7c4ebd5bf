using System;
using System.Threading;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        internal sealed partial class TemplateManagedOccupancyLease
        {
            /// <summary>
            /// Throws unless the lease still stands for the live root: same thread, attempt,
            /// session, authorities and agent enrollment, still the enrollment owner, and, while it
            /// holds scene reservations, the scene not invalidated and every motor, the controller
            /// and the creature presentation still reserved by it. A commit in progress
            /// (committing) may already have moved the save generation on.
            /// </summary>
            internal void RequireCurrent(bool committing)
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Template occupancy lease changed thread.");
                if (_pose == null) throw new ObjectDisposedException(nameof(TemplateManagedOccupancyLease));
                if (_root._runtimeAttemptEpoch != _epoch || !ReferenceEquals(_root._identitySession, _session)
                    || !ReferenceEquals(_root._abilityAuthority, _ability)
                    || !ReferenceEquals(_root._creatureAuthority, _creatures)
                    || !ReferenceEquals(_root._drops, _drops)
                    || !ReferenceEquals(_root._surfaceAttachmentAuthority, _attachments)
                    || _root._offlineAgentEnrollmentEpoch != _agentEnrollmentEpoch
                    || !ReferenceEquals(_root._templateAgentEnrollmentOwner, this))
                    throw new InvalidOperationException("Template occupancy lease is no longer current.");
                if (!committing && (_root.SaveGeneration != _generation || _session.Generation != _sessionGeneration))
                    throw new InvalidOperationException("Template occupancy lease outlived its save generation.");
                if (!HoldsSceneReservation) return;
                if (_sceneInvalidated) throw new InvalidOperationException("Template scene reservation was invalidated.");
                RequireAgentMotors(_agents);
                RequireAgentMotors(_agentReservations);
                _phaseController.RequireTemplateControllerMotion(this, _root.environment);
                if (_presentationScene != null) _presentationScene.RequireTemplatePresentation(this, _creatures, _ability);
            }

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
