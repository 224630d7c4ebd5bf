namespace IxdeZa.Integrations.VoxelPlay4
{
    using System;
    using System.Threading;
    using VoxelPlay;

    public sealed partial class VoxelPlay4Backend
    {
        private sealed partial class PreparedVoxelMutation
        {
            /// <summary>
            /// Accepting publishes every applied chunk (placeholders, change registration, redraw).
            /// Publication faults are recorded, not thrown, since the voxels are already accepted.
            /// The mutation then gives back its fence, its admission and the owner's slot.
            /// </summary>
            private void AcceptSealed()
            {
                EnsureOwningExecutionContext();
                if (_state != AppliedState)
                {
                    throw new InvalidOperationException(
                        "Only an applied voxel mutation can be accepted.");
                }
                _state = CompletedState;
                bool faulted = false;
                try
                {
                    for (int i = 0; i < _chunks.Count; i++)
                    {
                        _owner.PublishAccepted(_chunks[i], out bool attempted, out bool publicationFaulted);
                        if (attempted)
                        {
                            _publicationAttempts[i] = _attemptedPublications[i];
                        }
                        faulted |= publicationFaulted;
                    }
                }
                finally
                {
                    NativePublicationFaulted = faulted;
                    NativePublicationCompleted = true;
                    Close();
                }
            }

            /// <summary>
            /// Undoes an applied mutation: characters moved out of the way go back, then every
            /// chunk gets its snapshot back and is redrawn. The rollback counts as verified only
            /// when every chunk matches its snapshot again. A mutation never applied just closes;
            /// a finished one is left alone.
            /// </summary>
            public void Rollback()
            {
                if (_state == CompletedState || _state == RolledBackState || _state == QuarantinedState)
                {
                    return;
                }
                EnsureOwningExecutionContext();
                bool verified = true;
                try
                {
                    if (_state == AppliedState || _applyStarted)
                    {
                        if (_escapes != null)
                        {
                            foreach (CharacterEscape escape in _escapes)
                            {
                                escape.Move(restore: true);
                            }
                        }
                        for (int index = 0; index < _chunks.Count; index++)
                        {
                            ChunkStateSnapshot original = _chunks[index].Original;
                            VoxelChunk chunk = _chunks[index].Chunk;
                            original.Restore(chunk);
                            verified &= original.MatchesRestoredState(chunk);
                        }
                        if (_state == AppliedState)
                        {
                            for (int index = 0; index < _chunks.Count; index++)
                            {
                                _owner._environment.ChunkRedraw(_chunks[index].Chunk, true, true, true, true);
                            }
                        }
                    }
                }
                finally
                {
                    IsRollbackVerified = verified;
                    _state = RolledBackState;
                    Close();
                }
            }

            /// <summary>
            /// Releases a closed source import once the native owner that fed it is gone. Nothing
            /// is published or restored then: an applied, unaccepted import can no longer be
            /// verified, so it is quarantined and the backend asks for reconciliation; one never
            /// applied just closes; a finished one only records the retirement.
            /// </summary>
            internal void RetireAfterNativeOwnerDestroyed()
            {
                if (Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
                {
                    throw new InvalidOperationException(
                        "A prepared voxel mutation must remain on its owning managed thread.");
                }
                if (_sourceImportRetired)
                {
                    return;
                }
                _sourceImportRetired = true;
                if (_state == CompletedState || _state == RolledBackState || _state == QuarantinedState)
                {
                    return;
                }
                if (_state == AppliedState || _applyStarted)
                {
                    _owner._requiresReconciliation = true;
                    _state = QuarantinedState;
                }
                else
                {
                    _state = RolledBackState;
                }
                Close();
            }

            private void Close()
            {
                try
                {
                    _templateFence?.Dispose();
                }
                finally
                {
                    _owner.Release(this);
                    _admission.Dispose();
                }
            }
        }
    }
}
