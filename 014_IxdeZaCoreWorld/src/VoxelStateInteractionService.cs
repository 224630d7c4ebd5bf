/*
 * Applies one catalog-driven voxel state change for an actor, using optimistic concurrency on
 * chunk revisions. Execute holds a chunk mutation scope and compares the caller's expected
 * revision and content against the store and backend. It then resolves the destination through the
 * transition catalog and asks the injected callbacks about range, visibility and obstruction
 * before committing one write. The store's revision advances only after the backend accepts, and
 * the returned delta carries both the old and the new revision. Each failed check comes back as a
 * rejected result with a status and a message.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// Accepted results always carry a delta and rejected ones never do. Message is never null when
    /// the result is built through Accept or Reject.
    /// </summary>
    public readonly struct VoxelStateInteractionResult
    {
        private VoxelStateInteractionResult(VoxelStateInteractionStatus status, string message, VoxelDelta delta)
        {
            Status = status; Message = message ?? string.Empty; Delta = delta;
        }

        public VoxelStateInteractionStatus Status { get; }
        public string Message { get; }
        public VoxelDelta Delta { get; }
        public bool IsAccepted { get { return Status == VoxelStateInteractionStatus.Accepted; } }
        public static VoxelStateInteractionResult Accept(VoxelDelta delta)
        {
            return new VoxelStateInteractionResult(VoxelStateInteractionStatus.Accepted, string.Empty, delta ?? throw new ArgumentNullException("delta"));
        }
        public static VoxelStateInteractionResult Reject(VoxelStateInteractionStatus status, string message)
        {
            if (status == VoxelStateInteractionStatus.Accepted) throw new ArgumentException("Use Accept for accepted interactions.", "status");
            return new VoxelStateInteractionResult(status, message, null);
        }
    }

    public sealed class VoxelStateInteractionService
    {
        private readonly IVoxelBackend _backend;
        private readonly ChunkRevisionStore _chunkRevisions;
        private readonly FrozenVoxelStateTransitionCatalog _transitions;
        private readonly Func<EntityId, VoxelAddress, double?> _distanceSquared;
        private readonly Func<EntityId, VoxelAddress, bool> _lineOfSight;
        private readonly Func<EntityId, VoxelAddress, ContentHandle, bool> _destinationAllowed;
        /// <summary>
        /// Stored squared so it compares directly with the distanceSquared callback, with no square
        /// root needed.
        /// </summary>
        private readonly double _rangeSquared;

        public VoxelStateInteractionService(IVoxelBackend backend, ChunkRevisionStore chunkRevisions,
            FrozenVoxelStateTransitionCatalog transitions, double range, Func<EntityId, VoxelAddress, double?> distanceSquared,
            Func<EntityId, VoxelAddress, bool> lineOfSight, Func<EntityId, VoxelAddress, ContentHandle, bool> destinationAllowed)
        {
            _backend = backend ?? throw new ArgumentNullException("backend");
            _chunkRevisions = chunkRevisions ?? throw new ArgumentNullException("chunkRevisions");
            _transitions = transitions ?? throw new ArgumentNullException("transitions");
            // range must be positive and finite, and its square must be finite too. For example,
            // 1e200 passes the first checks but squares to infinity and is rejected.
            if (double.IsNaN(range) || double.IsInfinity(range) || range <= 0.0 || double.IsInfinity(range * range))
                throw new ArgumentOutOfRangeException("range");
            _distanceSquared = distanceSquared ?? throw new ArgumentNullException("distanceSquared");
            _lineOfSight = lineOfSight ?? throw new ArgumentNullException("lineOfSight");
            _destinationAllowed = destinationAllowed ?? throw new ArgumentNullException("destinationAllowed");
            _rangeSquared = range * range;
        }

        public FrozenVoxelStateTransitionCatalog Transitions { get { return _transitions; } }

        /// <summary>
        /// expectedChunkRevision and expectedContent are what the caller last observed. Any change
        /// since then is reported as Conflict, and nothing is written.
        /// </summary>
        public VoxelStateInteractionResult Execute(EntityId actor, VoxelAddress address, uint expectedChunkRevision, ContentHandle expectedContent, VoxelInteractionAction action)
        {
            // Every check and the commit run inside this scope, and the using block disposes it on
            // every return path.
            using (var mutation = _chunkRevisions.EnterMutation())
            {
                if (!mutation.IsEntered) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.NotReady, "Chunk mutations are reserved.");
                if (!actor.IsValid) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Invalid, "Actor is invalid.");
                if (!expectedContent.IsValid) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Invalid, "Expected voxel content is invalid.");
                if (!_backend.IsReady) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.NotReady, "Voxel backend is not ready.");
                var revision = _chunkRevisions.GetRevision(address.Chunk);
                if (revision != expectedChunkRevision) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Conflict, "Chunk revision mismatch.");
                // A revision of uint.MaxValue has no next value after a commit, so it is refused
                // even when it matches.
                if (revision == uint.MaxValue) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Conflict, "Chunk revision space is exhausted.");
                VoxelValue current;
                if (!_backend.TryRead(address, out current)) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.BackendRejected, "Voxel address is unavailable.");
                // Empty or different content means the target changed after the caller looked.
                if (current.IsEmpty || current.Content != expectedContent) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Conflict, "Voxel target changed before interaction committed.");
                ContentHandle destination;
                // The transition lookup comes before the actor callbacks, so unsupported voxels
                // report Unsupported before range or visibility is checked.
                if (!_transitions.TryResolve(current.Content, action, out destination)) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Unsupported, "Voxel does not support the requested interaction.");
                var distance = _distanceSquared(actor, address);
                // A missing, NaN, infinite or negative distance counts as unavailable. The bound
                // is inclusive: with range 4, a squared distance of 16 passes and 16.01 fails.
                if (!distance.HasValue || double.IsNaN(distance.Value) || double.IsInfinity(distance.Value) || distance.Value < 0.0 || distance.Value > _rangeSquared)
                    return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Invalid, "Voxel interaction target is unavailable or out of range.");
                if (!_lineOfSight(actor, address)) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Invalid, "Voxel interaction target is not visible.");
                if (!_destinationAllowed(actor, address, destination)) return VoxelStateInteractionResult.Reject(VoxelStateInteractionStatus.Conflict, "Destination voxel state is obstructed.");
                var write = new VoxelWrite(address, new VoxelValue(destination));
                // Exactly one write, to the address already checked, committed against that
                // address's chunk.
                var result = _backend.Commit(address.Chunk, new[] { write });
                if (!result.IsSuccess)
                {
                    // NotReady and ChunkUnavailable map to NotReady. Every other backend code
                    // becomes BackendRejected, and the backend's message is passed on.
                    var status = result.Code == VoxelBackendResultCode.NotReady || result.Code == VoxelBackendResultCode.ChunkUnavailable
                        ? VoxelStateInteractionStatus.NotReady : VoxelStateInteractionStatus.BackendRejected;
                    return VoxelStateInteractionResult.Reject(status, result.Message);
                }
                // The revision advances only here, after the backend accepted, so a rejected
                // commit leaves it unchanged.
                var newRevision = _chunkRevisions.CommitAccepted(address.Chunk);
                return VoxelStateInteractionResult.Accept(new VoxelDelta(address.Chunk, revision, newRevision, new[] { write }));
            }
        }
    }
}
