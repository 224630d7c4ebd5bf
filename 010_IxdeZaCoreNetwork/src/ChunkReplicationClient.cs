/*
 * Applies replicated voxel deltas and whole-chunk snapshots to a voxel backend, keeping each
 * chunk's revision in a ChunkRevisionStore and, when a recovery cache is given, re-caching the
 * resulting chunk state. A client built over a FixedContentReplicationSession forwards content
 * deltas and revision reads to that session and rejects every other apply call. Otherwise each
 * apply first holds a cache use scope. It then holds either a store publication (funded directory
 * mode, single chunk, in-memory backend) or a store mutation scope, checks that revisions line up,
 * writes to the backend, advances the revision and refreshes the cache. Batches go through
 * prepared mutations on backends that support them, and the stored revisions are rolled back if
 * completion throws.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
namespace IxdeZa.Core.Network
{
    public sealed class ChunkReplicationClient
    {
        /// <summary>
        /// Upper bound for one snapshot's payload and for the summed payloads of a snapshot batch:
        /// 64 * 1024 * 1024 = 67,108,864 bytes.
        /// </summary>
        private const int MaximumSnapshotBytes = 64 * 1024 * 1024;
        private readonly SessionCompatibility _compatibility;
        private readonly IVoxelBackend _backend;
        private readonly ChunkRevisionStore _revisions;
        /// <summary>
        /// Count of open SnapshotInstallation scopes; IsInstallingSnapshot reports it as nonzero,
        /// so it stays true until the last open scope is disposed.
        /// </summary>
        private int _snapshotInstallDepth;
        /// <summary>
        /// Set only by the internal constructor, which leaves the other fields unassigned, so every
        /// public apply path tests it first and returns BackendRejected.
        /// </summary>
        private readonly FixedContentReplicationSession? _fixedSession;
        public ChunkSnapshotCache? RecoveryCache { get; }
        public bool IsInstallingSnapshot => _snapshotInstallDepth != 0;
        /// <summary>
        /// Increments the install depth on creation and decrements it on Dispose; used with a using
        /// declaration so the depth drops even when an apply returns early or throws.
        /// </summary>
        private readonly struct SnapshotInstallation : IDisposable
        {
            private readonly ChunkReplicationClient _owner;
            public SnapshotInstallation(ChunkReplicationClient owner) { _owner = owner; owner._snapshotInstallDepth++; }
            public void Dispose() { _owner._snapshotInstallDepth--; }
        }
        /// <summary>
        /// A chunk's revision and dirty flag as read before a batch advances them, so
        /// CompleteWithRevisions can put both back.
        /// </summary>
        private readonly struct RevisionCheckpoint
        {
            public RevisionCheckpoint(ChunkCoord chunk, uint revision, bool dirty) { Chunk = chunk; Revision = revision; Dirty = dirty; }
            public ChunkCoord Chunk { get; }
            public uint Revision { get; }
            public bool Dirty { get; }
        }
        /// <summary>
        /// Rejects null dependencies, then lets the revision store and, if present, the recovery
        /// cache check the backend before the client keeps them.
        /// </summary>
        public ChunkReplicationClient(SessionCompatibility compatibility, IVoxelBackend backend, ChunkRevisionStore revisions, ChunkSnapshotCache? recoveryCache = null)
        {
            _compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
            _revisions.RequireDirectoryBackend(_backend);
            recoveryCache?.RequireBackend(_backend);
            RecoveryCache = recoveryCache;
        }
        /// <summary>
        /// Assigns only the session; the backend, revision store and compatibility fields stay
        /// unset.
        /// </summary>
        internal ChunkReplicationClient(FixedContentReplicationSession session) { _fixedSession = session; }
        /// <summary>
        /// Returns the client the session hands out rather than constructing one here; a null
        /// session throws.
        /// </summary>
        public static ChunkReplicationClient CreateFixedContent(FixedContentReplicationSession session) { return (session ?? throw new ArgumentNullException(nameof(session))).GetClient(); }
        /// <summary>
        /// Forwards to the fixed-content session; a regular client has no session and answers
        /// BackendRejected.
        /// </summary>
        public DeltaApplyStatus ApplyContentDelta(Guid sessionEpoch, ChunkCoord chunk, uint baseRevision, uint revision, IReadOnlyList<VoxelWrite> borrowedWrites) { return _fixedSession is null ? DeltaApplyStatus.BackendRejected : _fixedSession.Apply(sessionEpoch, chunk, baseRevision, revision, borrowedWrites); }
        /// <summary>
        /// Applies one delta only when the store's revision for the chunk equals
        /// delta.BaseRevision: with stored revision 7, a delta with base 7 and revision 8 is
        /// committed and the chunk becomes 8, while base 6 gets SnapshotRequired. A failed commit
        /// returns BackendRejected with the revision untouched; on success the new revision is
        /// stored as not dirty before the cache is refreshed from the backend.
        /// </summary>
        public DeltaApplyStatus Apply(VoxelDelta delta)
        {
            if (_fixedSession is not null) return DeltaApplyStatus.BackendRejected;
            using ChunkSnapshotCache.UseScope useScope = RecoveryCache?.EnterUse(_backend) ?? default;
            // Funded directory stores take the publication path instead of the mutation scope
            // below; the cache use scope is already held.
            if (_revisions.IsFundedDirectory) return ApplyDirectoryDelta(delta);
            using ChunkRevisionStore.MutationScope mutation = _revisions.EnterMutation();
            // Another mutation holds the store, so nothing is touched and the caller gets
            // MutationReserved.
            if (!mutation.IsEntered) return DeltaApplyStatus.MutationReserved;
            if (delta is null) throw new ArgumentNullException(nameof(delta));
            if (_revisions.GetRevision(delta.Chunk) != delta.BaseRevision) return DeltaApplyStatus.SnapshotRequired;
            var result = _backend.Commit(delta.Chunk, delta.Writes);
            if (!result.IsSuccess) return DeltaApplyStatus.BackendRejected;
            _revisions.RestoreRevision(delta.Chunk, delta.Revision, dirty: false);
            RetainAppliedChunk(delta.Chunk);
            return DeltaApplyStatus.Applied;
        }
        public uint GetRevision(ChunkCoord chunk) { return _fixedSession is null ? _revisions.GetRevision(chunk) : _fixedSession.GetRevision(chunk); }
        /// <summary>
        /// Same revision rule as Apply, but the change is reserved on the store through
        /// TryBeginPublication: Busy maps to MutationReserved, and any result other than Started
        /// maps to BackendRejected. Publish is reached only after a successful commit, so a
        /// rejected commit disposes the publication scope unpublished.
        /// </summary>
        private DeltaApplyStatus ApplyDirectoryDelta(VoxelDelta delta)
        {
            if (delta is null) throw new ArgumentNullException(nameof(delta));
            if (_revisions.GetRevision(delta.Chunk) != delta.BaseRevision) return DeltaApplyStatus.SnapshotRequired;
            InMemoryVoxelBackend backend = (InMemoryVoxelBackend)_backend;
            var admission = _revisions.TryBeginPublication(backend, delta.Chunk, delta.Revision, out var publication);
            if (admission == ChunkRevisionStore.PublicationAdmission.Busy) return DeltaApplyStatus.MutationReserved;
            if (admission != ChunkRevisionStore.PublicationAdmission.Started) return DeltaApplyStatus.BackendRejected;
            using ChunkRevisionStore.PublicationScope pending = publication;
            var result = backend.Commit(delta.Chunk, delta.Writes);
            if (!result.IsSuccess) return DeltaApplyStatus.BackendRejected;
            pending.Publish();
            RetainAppliedChunk(delta.Chunk);
            return DeltaApplyStatus.Applied;
        }
        /// <summary>
        /// Applies several deltas as one prepared mutation. Every base revision is checked before
        /// preparing and again once the mutation is prepared, and any mismatch returns
        /// SnapshotRequired.
        /// </summary>
        public DeltaApplyStatus ApplyBatch(VoxelDeltaBatch batch)
        {
            if (_fixedSession is not null) return DeltaApplyStatus.BackendRejected;
            using ChunkSnapshotCache.UseScope useScope = RecoveryCache?.EnterUse(_backend) ?? default;
            // Funded directory mode accepts only a one-delta batch, handed to Apply(VoxelDelta);
            // larger batches are rejected.
            if (_revisions.IsFundedDirectory) { _revisions.RequireDirectoryBackend(_backend); if (batch is null) throw new ArgumentNullException(nameof(batch)); return batch.Count == 1 ? Apply(batch.Deltas[0]) : DeltaApplyStatus.BackendRejected; }
            using ChunkRevisionStore.MutationScope mutation = _revisions.EnterMutation();
            if (!mutation.IsEntered) return DeltaApplyStatus.MutationReserved;
            if (batch is null) throw new ArgumentNullException(nameof(batch));
            foreach (VoxelDelta delta in batch.Deltas)
            {
                if (_revisions.GetRevision(delta.Chunk) != delta.BaseRevision) return DeltaApplyStatus.SnapshotRequired;
            }
            // Without transactional support the batch cannot be applied as one unit, so only a
            // single delta falls back to Apply(VoxelDelta).
            if (_backend is not ITransactionalVoxelBackend transactional)
            {
                return batch.Count == 1 ? Apply(batch.Deltas[0]) : DeltaApplyStatus.BackendRejected;
            }
            // Writes of all deltas are joined in batch order into one array for a single
            // preparation.
            VoxelWrite[] writes = FlattenWrites(batch.Deltas);
            VoxelBackendResult prepare = transactional.TryPrepare(writes, out IPreparedVoxelMutation? prepared);
            if (!prepare.IsSuccess) return DeltaApplyStatus.BackendRejected;
            // A success result must come with a mutation; a missing one is thrown rather than
            // reported as a status.
            if (prepared is null) throw new InvalidOperationException("Successful preparation returned no voxel mutation.");
            using (prepared)
            {
                foreach (VoxelDelta delta in batch.Deltas)
                {
                    // Checked again after preparation; returning here disposes the prepared
                    // mutation without applying it.
                    if (_revisions.GetRevision(delta.Chunk) != delta.BaseRevision) return DeltaApplyStatus.SnapshotRequired;
                }
                if (!prepared.Apply().IsSuccess) return DeltaApplyStatus.BackendRejected;
                // Stores each delta's new revision and completes the mutation, undoing the
                // revisions if completion throws.
                CompleteWithRevisions(prepared, BuildRevisionPairs(batch.Deltas));
            }
            // All chunks of the batch leave the cache before the first recapture starts.
            foreach (VoxelDelta delta in batch.Deltas)
            {
                RecoveryCache?.Invalidate(delta.Chunk);
            }
            foreach (VoxelDelta delta in batch.Deltas)
            {
                RetainAppliedChunk(delta.Chunk);
            }
            return DeltaApplyStatus.Applied;
        }
        /// <summary>
        /// Installs 1 to 64 snapshots through one prepared restore. Each entry must be non-null,
        /// name a chunk not seen earlier in the list, pass ValidateSnapshot and carry a revision no
        /// older than the stored one (equal is allowed). Copied payload sizes are summed in a long,
        /// and the batch fails with InvalidPayload once the sum passes MaximumSnapshotBytes: two 40
        /// MiB payloads total 80 MiB and are rejected at the second.
        /// </summary>
        public SnapshotApplyStatus ApplySnapshotBatch(IReadOnlyList<ChunkSnapshotEnvelope> snapshots)
        {
            if (_fixedSession is not null) return SnapshotApplyStatus.BackendRejected;
            using ChunkSnapshotCache.UseScope useScope = RecoveryCache?.EnterUse(_backend) ?? default;
            // Funded directory mode accepts only a single snapshot, routed to
            // Apply(ChunkSnapshotEnvelope).
            if (_revisions.IsFundedDirectory) { _revisions.RequireDirectoryBackend(_backend); if (snapshots is null) throw new ArgumentNullException(nameof(snapshots)); return snapshots.Count == 1 ? Apply(snapshots[0]) : SnapshotApplyStatus.BackendRejected; }
            using ChunkRevisionStore.MutationScope mutation = _revisions.EnterMutation();
            if (!mutation.IsEntered) return SnapshotApplyStatus.MutationReserved;
            if (snapshots is null) throw new ArgumentNullException(nameof(snapshots));
            // An empty list or one with more than 64 entries is rejected before any payload is
            // copied.
            if (snapshots.Count == 0 || snapshots.Count > 64) return SnapshotApplyStatus.InvalidPayload;
            var seen = new HashSet<ChunkCoord>();
            var restores = new List<ChunkSnapshotRestoreData>(snapshots.Count);
            long totalPayload = 0;
            foreach (ChunkSnapshotEnvelope snapshot in snapshots)
            {
                if (snapshot is null || !seen.Add(snapshot.Chunk)) return SnapshotApplyStatus.InvalidPayload;
                SnapshotApplyStatus status = ValidateSnapshot(snapshot, out byte[] payload);
                // Applied here only means the snapshot passed validation.
                if (status != SnapshotApplyStatus.Applied) { return status; }
                totalPayload += payload.Length;
                if (totalPayload > MaximumSnapshotBytes) return SnapshotApplyStatus.InvalidPayload;
                if (snapshot.Revision < _revisions.GetRevision(snapshot.Chunk)) return SnapshotApplyStatus.InvalidPayload;
                restores.Add(new ChunkSnapshotRestoreData(snapshot.Chunk, payload));
            }
            // Backends without batch restore take only a one-snapshot list, which
            // Apply(ChunkSnapshotEnvelope) then handles on its own.
            if (_backend is not IChunkSnapshotRestoreBackend restoreBackend)
            {
                return snapshots.Count == 1 ? Apply(snapshots[0]) : SnapshotApplyStatus.BackendRejected;
            }
            // Besides each snapshot matching the client's hashes, the backend's own mapping and
            // content hashes must match the client's.
            if (restoreBackend.ContentMappingHash != _compatibility.MappingHash || restoreBackend.ContentHash != _compatibility.ContentHash) return SnapshotApplyStatus.CompatibilityMismatch;
            // IsInstallingSnapshot is true from here until the method returns, covering target
            // loading, restore, revision completion and cache retention.
            using var installation = new SnapshotInstallation(this);
            // Backends that load targets prepare every destination chunk first; a failure rejects
            // the batch before any restore is prepared.
            if (_backend is IChunkSnapshotTargetLoader targetLoader
                && !targetLoader.EnsureSnapshotTargets(restores).IsSuccess)
                return SnapshotApplyStatus.BackendRejected;
            VoxelBackendResult prepare = restoreBackend.TryPrepareSnapshotRestore(restores, out IPreparedVoxelMutation? prepared);
            if (!prepare.IsSuccess) return SnapshotApplyStatus.BackendRejected;
            if (prepared is null) throw new InvalidOperationException("Successful snapshot preparation returned no mutation.");
            using (prepared)
            {
                if (!prepared.Apply().IsSuccess) return SnapshotApplyStatus.BackendRejected;
                // Revisions come from the envelopes, in list order.
                CompleteWithRevisions(prepared, BuildSnapshotRevisionPairs(snapshots));
            }
            foreach (ChunkSnapshotEnvelope snapshot in snapshots) RetainAcceptedSnapshot(snapshot);
            return SnapshotApplyStatus.Applied;
        }
        /// <summary>
        /// Records every listed chunk's current revision and dirty flag, writes the new revisions
        /// as clean, then completes the mutation. If a revision write or Complete throws, every
        /// recorded state is written back, including chunks not yet advanced, and the exception is
        /// rethrown unchanged.
        /// </summary>
        private void CompleteWithRevisions(IPreparedVoxelMutation mutation, IReadOnlyList<KeyValuePair<ChunkCoord, uint>> revisions)
        {
            var checkpoints = new RevisionCheckpoint[revisions.Count];
            for (int i = 0; i < revisions.Count; i++)
            {
                ChunkCoord chunk = revisions[i].Key;
                checkpoints[i] = new RevisionCheckpoint(chunk, _revisions.GetRevision(chunk), _revisions.IsDirty(chunk));
            }
            try
            {
                foreach (KeyValuePair<ChunkCoord, uint> entry in revisions)
                    _revisions.RestoreRevision(entry.Key, entry.Value, dirty: false);
                mutation.Complete();
            }
            catch
            {
                for (int i = 0; i < checkpoints.Length; i++)
                {
                    RevisionCheckpoint checkpoint = checkpoints[i];
                    _revisions.RestoreRevision(checkpoint.Chunk, checkpoint.Revision, checkpoint.Dirty);
                }
                throw;
            }
        }
        /// <summary>
        /// Counts first so that one exact-size array is filled: deltas with 2 and 3 writes give an
        /// array of 5, where indices 0 and 1 come from the first delta. No deltas give an empty
        /// array.
        /// </summary>
        private static VoxelWrite[] FlattenWrites(IReadOnlyList<VoxelDelta> deltas)
        {
            int count = 0;
            for (int i = 0; i < deltas.Count; i++) count += deltas[i].Writes.Count;
            var writes = new VoxelWrite[count];
            int offset = 0;
            for (int i = 0; i < deltas.Count; i++)
            {
                IReadOnlyList<VoxelWrite> deltaWrites = deltas[i].Writes;
                for (int j = 0; j < deltaWrites.Count; j++) writes[offset++] = deltaWrites[j];
            }
            return writes;
        }
        /// <summary>
        /// Pairs each delta's chunk with its target revision, in delta order.
        /// </summary>
        private static KeyValuePair<ChunkCoord, uint>[] BuildRevisionPairs(IReadOnlyList<VoxelDelta> deltas)
        {
            var revisions = new KeyValuePair<ChunkCoord, uint>[deltas.Count];
            for (int i = 0; i < deltas.Count; i++) revisions[i] = new KeyValuePair<ChunkCoord, uint>(deltas[i].Chunk, deltas[i].Revision);
            return revisions;
        }
        /// <summary>
        /// Same pairing for snapshots, taking each envelope's own revision.
        /// </summary>
        private static KeyValuePair<ChunkCoord, uint>[] BuildSnapshotRevisionPairs(IReadOnlyList<ChunkSnapshotEnvelope> snapshots)
        {
            var revisions = new KeyValuePair<ChunkCoord, uint>[snapshots.Count];
            for (int i = 0; i < snapshots.Count; i++) revisions[i] = new KeyValuePair<ChunkCoord, uint>(snapshots[i].Chunk, snapshots[i].Revision);
            return revisions;
        }
        /// <summary>
        /// Installs one snapshot. An in-memory backend takes the envelope's own buffer through
        /// ApplyOwnedInMemory, while any other backend gets a validated copy from ValidateSnapshot.
        /// A revision older than the stored one is refused as InvalidPayload and an equal one is
        /// reinstalled; the stored revision is set clean only after the backend accepts the chunk.
        /// </summary>
        public SnapshotApplyStatus Apply(ChunkSnapshotEnvelope snapshot)
        {
            if (_fixedSession is not null) return SnapshotApplyStatus.BackendRejected;
            using ChunkSnapshotCache.UseScope useScope = RecoveryCache?.EnterUse(_backend) ?? default;
            if (_revisions.IsFundedDirectory) return ApplyDirectorySnapshot(snapshot);
            using ChunkRevisionStore.MutationScope mutation = _revisions.EnterMutation();
            if (!mutation.IsEntered) return SnapshotApplyStatus.MutationReserved;
            if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
            // Checked before ValidateSnapshot, so in-memory backends skip the copy it makes.
            if (_backend is InMemoryVoxelBackend memoryBackend) return ApplyOwnedInMemory(snapshot, memoryBackend);
            SnapshotApplyStatus status = ValidateSnapshot(snapshot, out byte[] payload);
            if (status != SnapshotApplyStatus.Applied) return status;
            if (snapshot.Revision < _revisions.GetRevision(snapshot.Chunk)) return SnapshotApplyStatus.InvalidPayload;
            using var installation = new SnapshotInstallation(this);
            var result = _backend.ApplyVerifiedChunk(snapshot.Chunk, payload);
            if (!result.IsSuccess) return SnapshotApplyStatus.BackendRejected;
            _revisions.RestoreRevision(snapshot.Chunk, snapshot.Revision, dirty: false);
            RetainAcceptedSnapshot(snapshot);
            return SnapshotApplyStatus.Applied;
        }
        /// <summary>
        /// Validates the envelope in place before reserving a publication for the snapshot's
        /// revision. The checks are schema, the three compatibility hashes, declared length within
        /// 1..MaximumSnapshotBytes, and the length and hash of the owned buffer. The owned payload
        /// goes to the backend without copying, and Publish runs only if that succeeds.
        /// </summary>
        private SnapshotApplyStatus ApplyDirectorySnapshot(ChunkSnapshotEnvelope snapshot)
        {
            if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
            if (snapshot.SchemaVersion != ChunkSnapshotEnvelope.CurrentSchemaVersion) return SnapshotApplyStatus.UnsupportedSchema;
            if (snapshot.PackSetHash != _compatibility.PackSetHash || snapshot.MappingHash != _compatibility.MappingHash || snapshot.ContentHash != _compatibility.ContentHash) return SnapshotApplyStatus.CompatibilityMismatch;
            if (snapshot.PayloadLength <= 0 || snapshot.PayloadLength > MaximumSnapshotBytes || !snapshot.HasValidOwnedPayload()) return SnapshotApplyStatus.InvalidPayload;
            if (snapshot.Revision < _revisions.GetRevision(snapshot.Chunk)) return SnapshotApplyStatus.InvalidPayload;
            InMemoryVoxelBackend backend = (InMemoryVoxelBackend)_backend;
            var admission = _revisions.TryBeginPublication(backend, snapshot.Chunk, snapshot.Revision, out var publication);
            if (admission == ChunkRevisionStore.PublicationAdmission.Busy) return SnapshotApplyStatus.MutationReserved;
            if (admission != ChunkRevisionStore.PublicationAdmission.Started) return SnapshotApplyStatus.BackendRejected;
            using ChunkRevisionStore.PublicationScope pending = publication;
            using var installation = new SnapshotInstallation(this);
            var apply = snapshot.ApplyOwnedPayloadTo(backend);
            if (!apply.IsSuccess) return SnapshotApplyStatus.BackendRejected;
            pending.Publish();
            RetainAcceptedSnapshot(snapshot);
            return SnapshotApplyStatus.Applied;
        }
        /// <summary>
        /// Same checks as ApplyDirectorySnapshot, run inside the store's mutation scope and storing
        /// the revision directly instead of publishing.
        /// </summary>
        private SnapshotApplyStatus ApplyOwnedInMemory(ChunkSnapshotEnvelope snapshot, InMemoryVoxelBackend backend)
        {
            if (snapshot.SchemaVersion != ChunkSnapshotEnvelope.CurrentSchemaVersion) return SnapshotApplyStatus.UnsupportedSchema;
            if (snapshot.PackSetHash != _compatibility.PackSetHash || snapshot.MappingHash != _compatibility.MappingHash || snapshot.ContentHash != _compatibility.ContentHash) return SnapshotApplyStatus.CompatibilityMismatch;
            if (snapshot.PayloadLength <= 0 || snapshot.PayloadLength > MaximumSnapshotBytes || !snapshot.HasValidOwnedPayload()) return SnapshotApplyStatus.InvalidPayload;
            if (snapshot.Revision < _revisions.GetRevision(snapshot.Chunk)) return SnapshotApplyStatus.InvalidPayload;
            using var installation = new SnapshotInstallation(this);
            var apply = snapshot.ApplyOwnedPayloadTo(backend);
            if (!apply.IsSuccess) return SnapshotApplyStatus.BackendRejected;
            _revisions.RestoreRevision(snapshot.Chunk, snapshot.Revision, dirty: false);
            RetainAcceptedSnapshot(snapshot);
            return SnapshotApplyStatus.Applied;
        }
        /// <summary>
        /// Caches the received envelope itself after dropping any earlier entry for its chunk.
        /// </summary>
        private void RetainAcceptedSnapshot(ChunkSnapshotEnvelope snapshot)
        {
            if (RecoveryCache is null) return;
            RecoveryCache.Invalidate(snapshot.Chunk);
            RecoveryCache.Retain(snapshot);
        }
        /// <summary>
        /// Rebuilds a cache entry from the backend's current chunk state after a delta, stamped
        /// with the revision the store now holds and the client's compatibility hashes. A failed
        /// capture leaves the chunk uncached. Any exception, such as the envelope constructor
        /// refusing an empty capture, is swallowed after another invalidate, so a cache problem
        /// does not turn an applied delta into a failure.
        /// </summary>
        private void RetainAppliedChunk(ChunkCoord chunk)
        {
            if (RecoveryCache is null) return;
            RecoveryCache.Invalidate(chunk);
            try
            {
                if (!_backend.CaptureChunk(chunk, out byte[] payload).IsSuccess) return;
                try
                {
                    RecoveryCache.Retain(new ChunkSnapshotEnvelope(
                        ChunkSnapshotEnvelope.CurrentSchemaVersion, chunk, _revisions.GetRevision(chunk),
                        _compatibility.PackSetHash, _compatibility.MappingHash, _compatibility.ContentHash,
                        ChunkPayloadFlags.None, payload));
                }
                finally
                {
                    // The envelope keeps its own clone, so the captured buffer can go back to a
                    // backend that owns it whether Retain succeeded or threw.
                    if (_backend is IChunkCapturedPayloadOwner owner)
                    {
                        owner.ReleaseCapturedChunk(payload);
                    }
                }
            }
            catch
            {
                RecoveryCache.Invalidate(chunk);
            }
        }
        /// <summary>
        /// Returns Applied as the success signal, with payload set to a fresh copy; on any other
        /// result payload is null. Checks run cheapest first: schema, compatibility hashes,
        /// declared length within 1..MaximumSnapshotBytes, then the copy's length and hash.
        /// </summary>
        private SnapshotApplyStatus ValidateSnapshot(ChunkSnapshotEnvelope snapshot, out byte[] payload)
        {
            payload = null!;
            if (snapshot.SchemaVersion != ChunkSnapshotEnvelope.CurrentSchemaVersion) return SnapshotApplyStatus.UnsupportedSchema;
            if (snapshot.PackSetHash != _compatibility.PackSetHash || snapshot.MappingHash != _compatibility.MappingHash || snapshot.ContentHash != _compatibility.ContentHash)
                return SnapshotApplyStatus.CompatibilityMismatch;
            if (snapshot.PayloadLength <= 0 || snapshot.PayloadLength > MaximumSnapshotBytes) return SnapshotApplyStatus.InvalidPayload;
            payload = snapshot.CopyPayload();
            // The copy, not the envelope's buffer, is hashed, so the bytes checked are the bytes
            // later handed to the backend.
            if (payload.Length != snapshot.PayloadLength || Hash256.Compute(payload) != snapshot.PayloadHash) return SnapshotApplyStatus.InvalidPayload;
            return SnapshotApplyStatus.Applied;
        }
    }
}
