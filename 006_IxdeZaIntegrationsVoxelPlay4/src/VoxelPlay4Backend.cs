/*
 * Connects a Voxel Play world to the kernel's transactional voxel interfaces. It maps content
 * handles to native voxel definitions and reads cells. It turns write lists, template plans,
 * snapshot payloads and source-import images into one prepared mutation, which is then applied,
 * completed, quarantined or rolled back. Every mutating path enters a ChunkRevisionStore admission
 * scope and refuses while _outstandingMutation is set, and readiness (type-index bindings, the
 * authored tree runtime, quarantine) is checked again around work that touches the environment.
 * Prepared changes are built on cloned arrays and published by swapping array references, while
 * ChunkStateSnapshot keeps the prior references so they can be restored. Template mutations carry
 * a TemplateMutationFence that re-encodes the chunks they read to prove nothing drifted, and a
 * separate path registers generated overlay writes and schedules or defers native chunk creation.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Unity.Collections.LowLevel.Unsafe;
    using UnityEngine;
    using IxdeZa.Core.Content;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.World;
    using VoxelPlay;

    public sealed partial class VoxelPlay4Backend : ITransactionalVoxelBackend, IChunkSnapshotRestoreBackend, IVoxelPayloadProposalBackend
           , IChunkSnapshotTargetLoader, IVoxelTemplatePayloadProposalBackend
           , IVoxelTemplateTransactionalBackend, IVoxelTemplateRevisionAdmissionBackend, IMicroVoxelOccupancyBackend
    {
        /// <summary>
        /// Set by BindTemplateOccupancy and cleared by ReleaseTemplateOccupancy, both only under an
        /// entered admission scope with no outstanding mutation; template preparation rejects with
        /// NotReady while this is null.
        /// </summary>
        private TemplateReadView _templateReads;
        /// <summary>
        /// The world, generator and runtime captured for the protected authored-tree generator.
        /// Readiness checks compare the live environment against these by reference, so a replaced
        /// world, generator or runtime is treated as a fault instead of being rebound quietly.
        /// </summary>
        private WorldDefinition _authoredTreeWorld;
        private VoxelAuthoredDesignGenerator _authoredTreeGenerator;
        private VoxelAuthoredTreeRuntime _authoredTreeRuntime;
        /// <summary>
        /// Explains why the authored tree is not ready; ReadinessMessage prefers it over the
        /// binding message, and IsAuthoredTreeReady sets it to null once the runtime reports
        /// healthy.
        /// </summary>
        private string _authoredTreeReadinessMessage;
        /// <summary>
        /// Latched by IsAuthoredTreeReady when a binding check throws. No shown code resets it, so
        /// once set, IsReady stays false and read-only capture keeps refusing for the life of this
        /// backend.
        /// </summary>
        private bool _authoredTreeFault;
        private readonly VoxelPlayEnvironment _environment;
        private readonly FrozenContentRegistry _content;
        private readonly VoxelPlay4ChunkCodec _codec;
        /// <summary>
        /// Static, so proposal tokens are unique across all backend instances in the process;
        /// GetProposalIdentity increments it atomically, and the first token handed out is 1.
        /// </summary>
        private static long _nextProposalInstanceToken;
        /// <summary>
        /// The single prepared mutation not yet released. Every prepare path rejects while it is
        /// set, and Release clears it only when given this same instance.
        /// </summary>
        private PreparedVoxelMutation _outstandingMutation;
        /// <summary>
        /// Set when a completion seal is quarantined. It forces IsReady to false and makes
        /// ReadinessMessage report quarantine; no shown code clears it, so recovery needs a new
        /// backend.
        /// </summary>
        private bool _requiresReconciliation;
        /// <summary>
        /// Largest number of changed cells that still takes the narrow redraw in
        /// RedrawAfterMutation; a 65-cell edit falls back to the full neighbourhood redraw.
        /// </summary>
        private const int NarrowRedrawMaxCells = 64;

        /// <summary>
        /// Hands out the shared codec only to a caller holding the very same environment and
        /// registry objects (compared by reference, not by equality), and only after the codec
        /// confirms its paint-source bindings were initialised for them.
        /// </summary>
        internal VoxelPlay4ChunkCodec BorrowCanonicalPaintCodec(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry content)
        {
            if (environment != _environment || content != _content)
            {
                throw new InvalidOperationException(
                    "Canonical source differs from the existing backend context.");
            }

            _codec.RequireInitializedPaintSourceBindings(environment, content);
            return _codec;
        }
        /// <summary>
        /// Looked up on the active world on every access instead of being cached, so after a world
        /// swap this returns that world's overlay or null.
        /// </summary>
        public VoxelGeneratedWriteOverlay GeneratedWrites
        {
            get
            {
                return _environment != null ? VoxelGeneratedWriteOverlay.Find(_environment.world) : null;
            }
        }

        /// <summary>
        /// True only when the chunk already exists, is populated and has a voxel array; this check
        /// never forces the chunk to be created.
        /// </summary>
        public bool IsChunkPopulated(ChunkCoord chunkCoord)
        {
            VoxelChunk unused;
            return TryGetChunk(chunkCoord, forceCreation: false, out unused);
        }

        /// <summary>
        /// No-op when the active world has no overlay.
        /// </summary>
        public void ClearGeneratedWrites()
        {
            VoxelGeneratedWriteOverlay overlay = GeneratedWrites;

            if (overlay != null)
            {
                overlay.Clear();
            }
        }
        /// <summary>
        /// Validates every write before anything is registered, so a rejected batch leaves the
        /// overlay untouched; afterwards it asks Voxel Play to create the target chunk so that the
        /// overlay can be applied to it.
        /// </summary>
        public VoxelBackendResult TryRegisterGeneratedWrites(
            ChunkCoord chunkCoord,
            IReadOnlyList<VoxelWrite> writes,
            bool suppressTrees)
        {
            if (!IsReady)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    ReadinessMessage);
            }

            VoxelGeneratedWriteOverlay overlay = GeneratedWrites;

            if (overlay == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    "The active world has no generated-write overlay.");
            }

            if (writes == null || writes.Count == 0)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidWrite,
                    "Generated writes require at least one write.");
            }

            // Parallel arrays: slot i describes writes[i]. An empty value leaves definitions[i]
            // null, and RequestGeneratedChunkCreation skips null slots when it chooses the
            // placement that creates the chunk.
            int[] localIndices = new int[writes.Count];
            VoxelDefinition[] definitions = new VoxelDefinition[writes.Count];

            for (int i = 0; i < writes.Count; i++)
            {
                VoxelWrite write = writes[i];

                // All writes must name the requested chunk, because the overlay registration below
                // is keyed by one chunk coordinate.
                if (write.Address.Chunk != chunkCoord)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidWrite,
                        "Every generated write must target the requested chunk.");
                }

                int localIndex = write.Address.LocalIndex;

                // 4096 is 16×16×16, the cell count of one 16-unit chunk, so valid local indices
                // run from 0 to 4095; an index of -1 or 4096 rejects the whole batch.
                if (localIndex < 0 || localIndex >= 4096)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidWrite,
                        "A generated write lies outside its chunk.");
                }

                localIndices[i] = localIndex;

                if (!write.Value.IsEmpty)
                {
                    VoxelDefinition definition;

                    // A handle that is absent from the bindings, or bound to a null definition,
                    // aborts the batch with MappingMissing before any registration.
                    if (!_definitions.TryGetValue(write.Value.Content, out definition)
                        || definition == null)
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.MappingMissing,
                            string.Format(
                                "Content handle {0} has no VP4 binding.",
                                write.Value.Content));
                    }

                    definitions[i] = definition;
                }
            }

            // Registration happens only after the whole loop has passed, which keeps overlay
            // contents all-or-nothing per call.
            overlay.Register(
                chunkCoord.X,
                chunkCoord.Y,
                chunkCoord.Z,
                localIndices,
                definitions,
                suppressTrees);
            // Creation is requested after registration, so that the overlay already holds these
            // writes when the native chunk comes into being.
            RequestGeneratedChunkCreation(chunkCoord, localIndices, definitions, suppressTrees);

            return VoxelBackendResult.Success();
        }

        public bool IsChunkModified(ChunkCoord chunkCoord)
        {
            VoxelChunk chunk;
            // An unpopulated or absent chunk reports false; otherwise the native modified flag is
            // returned as is.
            return TryGetChunk(chunkCoord, forceCreation: false, out chunk) && chunk.modified;
        }

        /// <summary>
        /// Returns false when there is no overlay, the chunk is not populated, or the overlay
        /// reports that it applied nothing; only a successful application triggers a full redraw of
        /// the chunk.
        /// </summary>
        public bool TryApplyGeneratedWritesToCreatedChunk(ChunkCoord chunkCoord)
        {
            VoxelGeneratedWriteOverlay overlay = GeneratedWrites;
            VoxelChunk chunk;

            if (overlay == null
                || !TryGetChunk(chunkCoord, forceCreation: false, out chunk)
                || chunk == null)
            {
                return false;
            }

            if (!overlay.ApplyToCreatedChunk(chunk))
            {
                return false;
            }

            _environment.ChunkRedraw(chunk, true, true, true, false);
            return true;
        }
        /// <summary>
        /// Sweeps stray trees from overlay-generated chunks and redraws each chunk the overlay
        /// reports as touched. roundRobin is passed straight to the overlay, and the return value
        /// is the overlay's count of removals; the result is 0 without an overlay or an initialised
        /// environment.
        /// </summary>
        public int SweepStrayTreesInGeneratedChunks(int roundRobin)
        {
            VoxelGeneratedWriteOverlay overlay = GeneratedWrites;

            if (overlay == null || _environment == null || !_environment.initialized)
            {
                return 0;
            }

            // The shared list is cleared both before and after use, so no chunk reference outlives
            // a single call.
            _strayTreeChunks.Clear();
            int removed = overlay.SweepStrayTrees(_environment, roundRobin, _strayTreeChunks);

            for (int i = 0; i < _strayTreeChunks.Count; i++)
            {
                _environment.ChunkRedraw(_strayTreeChunks[i], true, true, true, false);
            }

            _strayTreeChunks.Clear();
            return removed;
        }
        /// <summary>
        /// Incremented once for each RequestGeneratedChunkCreation call that finds a non-empty
        /// write, whether the placement runs at once or is deferred.
        /// </summary>
        public int GeneratedWriteCreationRequests { get; private set; }

        /// <summary>
        /// When set and it returns true for a chunk, the creation placement is queued in
        /// _deferredCreations instead of being sent to the environment at once.
        /// </summary>
        public Func<ChunkCoord, bool> DeferGeneratedChunkCreation { get; set; }

        /// <summary>
        /// Sends every queued placement regardless of chunk readiness and then empties the queue.
        /// Without an environment the queue is dropped and 0 is returned, so queued entries are
        /// never kept for a later environment.
        /// </summary>
        public int ReleaseDeferredGeneratedChunkCreation()
        {
            int released = _deferredCreations.Count;

            if (released == 0 || _environment == null)
            {
                _deferredCreations.Clear();
                return 0;
            }

            foreach ((ChunkCoord coord, int localIndex, VoxelDefinition definition, DeferredVoxelWriteFlags flags)
                in _deferredCreations)
            {
                // Targets the chunk centre, coordinate × 16 + 8 on each axis; for example chunk
                // (1,0,-2) becomes (24,8,-24).
                Vector3d position = new Vector3d(
                    coord.X * 16d + 8d,
                    coord.Y * 16d + 8d,
                    coord.Z * 16d + 8d);

                _environment.VoxelPlaceDeferred(
                    position,
                    localIndex,
                    definition,
                    definition.tintColor,
                    null,
                    flags,
                    (byte)0,
                    0);
            }

            _deferredCreations.Clear();
            return released;
        }

        /// <summary>
        /// Releases at most limit entries whose chunk passes ready, where a null ready accepts
        /// every chunk, and keeps the rest in their original order. A non-positive limit releases
        /// nothing, and a missing environment drops the whole queue.
        /// </summary>
        public int ReleaseDeferredGeneratedChunkCreation(
            Func<ChunkCoord, bool> ready,
            int limit)
        {
            if (_deferredCreations.Count == 0 || limit <= 0)
            {
                return 0;
            }

            if (_environment == null)
            {
                _deferredCreations.Clear();
                return 0;
            }

            int released = 0;
            int retained = 0;

            for (int i = 0; i < _deferredCreations.Count; i++)
            {
                (ChunkCoord coord, int localIndex, VoxelDefinition definition, DeferredVoxelWriteFlags flags)
                    = _deferredCreations[i];

                // Entries over the limit, or not ready yet, are compacted toward the front at
                // retained. For example, queue [A,B,C] with limit 1 and every chunk ready issues
                // A, copies B to slot 0 and C to slot 1, and leaves retained at 2.
                if (released >= limit || (ready != null && !ready.Invoke(coord)))
                {
                    _deferredCreations[retained++] = _deferredCreations[i];
                    continue;
                }

                Vector3d position = new Vector3d(
                    coord.X * 16d + 8d,
                    coord.Y * 16d + 8d,
                    coord.Z * 16d + 8d);

                _environment.VoxelPlaceDeferred(
                    position,
                    localIndex,
                    definition,
                    definition.tintColor,
                    null,
                    flags,
                    (byte)0,
                    0);
                released++;
            }

            // Trims the tail slots left behind by the in-place compaction; in the example above
            // this removes one entry and leaves [B,C].
            _deferredCreations.RemoveRange(retained, _deferredCreations.Count - retained);
            return released;
        }

        public int DeferredGeneratedChunkCreations
        {
            get { return _deferredCreations.Count; }
        }

        public void ClearDeferredGeneratedChunkCreation()
        {
            _deferredCreations.Clear();
        }

        /// <summary>
        /// Uses the first write that has a definition as the single placement that makes Voxel Play
        /// create the chunk. A batch of only empty writes registers overlay data but requests no
        /// native creation and does not bump the counter.
        /// </summary>
        private void RequestGeneratedChunkCreation(
            ChunkCoord chunkCoord,
            int[] cells,
            VoxelDefinition[] definitions,
            bool suppressTrees)
        {
            int selected = -1;

            for (int i = 0; i < definitions.Length && selected < 0; i++)
            {
                if (definitions[i] != null)
                {
                    selected = i;
                }
            }

            if (selected < 0)
            {
                return;
            }

            Vector3d position = new Vector3d(
                chunkCoord.X * 16d + 8d,
                chunkCoord.Y * 16d + 8d,
                chunkCoord.Z * 16d + 8d);
            // Every creation placement asks for chunk creation, an immediate redraw and a refresh
            // of neighbours; when suppressTrees is true, tree creation is skipped as well.
            DeferredVoxelWriteFlags flags = DeferredVoxelWriteFlags.CreateChunk
                | DeferredVoxelWriteFlags.RedrawNow
                | DeferredVoxelWriteFlags.NeighborRefresh;

            if (suppressTrees)
            {
                flags |= DeferredVoxelWriteFlags.SkipTreeCreation;
            }

            VoxelDefinition definition = definitions[selected];
            GeneratedWriteCreationRequests++;

            // The deferral predicate is consulted only after the counter was bumped, so
            // GeneratedWriteCreationRequests counts deferred requests as well.
            if (DeferGeneratedChunkCreation != null && DeferGeneratedChunkCreation(chunkCoord))
            {
                _deferredCreations.Add((
                    chunkCoord,
                    cells[selected],
                    definition,
                    flags));
                return;
            }

            _environment.VoxelPlaceDeferred(
                position,
                cells[selected],
                definition,
                definition.tintColor,
                null,
                flags,
                (byte)0,
                0);
        }

        /// <summary>
        /// Entry point for worker-built V2 plans. The plan must already be bound to this budget,
        /// and preparation then validates its worker physical reads and charges fence images to the
        /// budget.
        /// </summary>
        internal VoxelBackendResult TryPrepareNativeTemplate(
            NativeTemplateExecutionPlanV2 plan,
            NativeStorageBudget budget,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            if (plan == null || budget == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    "An owned execution projection and budget are required.");
            }
            if (!plan.IsBoundToBudget(budget))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    "Execution projection belongs to another admitted budget.");
            }
            return TryPrepareTemplateExecution(
                plan,
                out mutation,
                workerPhysicalReads: true,
                workerBudget: budget);
        }

        /// <summary>
        /// Hashes a chunk's encoded image without requiring IsReady. Bindings are checked both
        /// before and after encoding, so a binding change during the encode rejects the digest
        /// instead of returning it.
        /// </summary>
        internal VoxelBackendResult CaptureChunkHashReadOnlyPaid(
            ChunkCoord coordinate,
            NativeStorageBudget budget,
            out Hash256 digest)
        {
            digest = default(Hash256);
            if (budget == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    "Read-image budget is required.");
            }
            VoxelBackendResult boundary = ValidateReadOnlyCaptureBindings();
            if (!boundary.IsSuccess)
            {
                return boundary;
            }
            VoxelBackendResult captured = EncodeReadImagePaid(coordinate, budget, out byte[] image,
                out NativeStorageBudget.PayloadAllocation imageOwner);
            if (!captured.IsSuccess)
            {
                return captured;
            }
            try
            {
                boundary = ValidateReadOnlyCaptureBindings();
                if (!boundary.IsSuccess)
                {
                    return boundary;
                }
                // The hash is computed only after the second binding check succeeds.
                digest = Hash256.Compute(image);
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                // Runs on every path after a successful encode: the image bytes are zeroed before
                // their budget allocation is returned.
                Array.Clear(image, 0, image.Length);
                imageOwner.Dispose();
            }
        }

        /// <summary>
        /// Unlike IsReady, this never calls IsAuthoredTreeReady, so it cannot capture an owner,
        /// latch a fault or disable the environment; it only reports the current state.
        /// </summary>
        private VoxelBackendResult ValidateReadOnlyCaptureBindings()
        {
            if (_environment == null || !_environment.initialized || _environment.world == null
                || _requiresReconciliation
                || _contentByTypeIndex.Count != _definitions.Count
                || !string.IsNullOrEmpty(_bindingReadinessMessage))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    "Read-only native bindings are unavailable.");
            }
            // Even with the counts matching, each resolved index must still point at the same
            // definition object in the environment's table.
            VoxelBackendResult current = ValidateCurrentTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            try
            {
                // The tree check signals failure by throwing; the exception is turned into a
                // NotReady result instead of being latched as a fault.
                RequireBoundAuthoredTreeReadOnly();
            }
            catch (InvalidOperationException exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    exception.Message);
            }
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Read-only counterpart of IsAuthoredTreeReady: it throws InvalidOperationException
        /// instead of mutating state. With no protected generator present it passes only if nothing
        /// was ever bound; otherwise every captured reference must still match exactly.
        /// </summary>
        private void RequireBoundAuthoredTreeReadOnly()
        {
            if (_authoredTreeFault)
            {
                throw new InvalidOperationException(
                    "The protected backend's existing fault remains latched.");
            }

            VoxelAuthoredDesignGenerator selectedGenerator = FindProtectedTreeGenerator();
            if ((object)selectedGenerator == null)
            {
                if ((object)_authoredTreeWorld != null || (object)_authoredTreeGenerator != null
                    || _authoredTreeRuntime != null)
                {
                    throw new InvalidOperationException(
                        "The previously bound protected tree owner was removed.");
                }
                return;
            }

            if (!ReferenceEquals(_environment.world, _authoredTreeWorld)
                || !ReferenceEquals(selectedGenerator, _authoredTreeGenerator)
                || _authoredTreeRuntime == null
                || !VoxelAuthoredTreeRuntime.TryGet(_environment, out VoxelAuthoredTreeRuntime runtime)
                || !ReferenceEquals(runtime, _authoredTreeRuntime)
                || !ReferenceEquals(runtime.Inputs, selectedGenerator.TreeInputs))
            {
                throw new InvalidOperationException(
                    "The exact protected backend binding is missing or changed.");
            }

            // Final health check delegated to the runtime, which throws on failure.
            runtime.RequireBoundHealthReadOnly();
        }

        /// <summary>
        /// Attaches one restore observer per environment; a second attach before the first scope is
        /// disposed throws. The returned scope detaches itself when disposed.
        /// </summary>
        public static RestoreObservationScope ObserveVerifiedChunkRestore(
            VoxelPlayEnvironment environment,
            System.Action<ChunkCoord, VoxelChunk, string> callback)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            lock (RestoreObserverGate)
            {
                if (RestoreObservers.TryGetValue(environment, out _))
                {
                    throw new InvalidOperationException(
                        "A restore observer is already attached to this environment.");
                }

                RestoreObservationScope scope = new RestoreObservationScope(environment, callback);
                RestoreObservers.Add(environment, scope);
                return scope;
            }
        }

        /// <summary>
        /// The lookup happens under the gate, but the callback runs outside it, so a slow or
        /// throwing observer never holds the lock.
        /// </summary>
        private void ObserveVerifiedRestore(
            ChunkCoord coord,
            VoxelChunk chunk,
            string phase)
        {
            RestoreObservationScope scope;

            lock (RestoreObserverGate)
            {
                RestoreObservers.TryGetValue(_environment, out scope);
            }

            scope?.Observe(coord, chunk, phase);
        }

        /// <summary>
        /// Accepts only a PreparedVoxelMutation from this backend that was built for snapshot
        /// observation and has no template fence, which is the shape PrepareClosedSourceImportV2
        /// produces.
        /// </summary>
        internal void RetireClosedSourceImportMutation(IPreparedVoxelMutation mutation)
        {
            if (!(mutation is PreparedVoxelMutation prepared)
                || !prepared.IsClosedSourceImportFor(this))
            {
                throw new InvalidOperationException(
                    "Retirement requires the exact closed source-import mutation.");
            }

            prepared.RetireAfterNativeOwnerDestroyed();
        }

        /// <summary>
        /// True only if the coordinate still resolves to this exact chunk object; a chunk recreated
        /// at the same coordinate fails the check.
        /// </summary>
        internal bool IsExactSourceImportChunk(ChunkCoord coordinate, VoxelChunk expected)
        {
            return TryGetChunk(coordinate, forceCreation: false, out VoxelChunk current)
                && ReferenceEquals(current, expected);
        }

        /// <summary>
        /// Turns worker-supplied source images into a prepared whole-chunk replacement for up to
        /// 256 populated chunks. Each image must match the expected hash list in order. Ownership
        /// of the admission scope, metadata reservation, materialised allocations and image copy
        /// passes to the returned import only at the end; any earlier failure releases them and
        /// rethrows.
        /// </summary>
        internal NativeTemplateWorkerSourceImportV2 PrepareClosedSourceImportV2(
            NativeTemplateWorkerSourceImagesV2 images,
            IReadOnlyList<NativeChunkHash> expected,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (images == null || expected == null || budget == null || deadline == null)
            {
                throw new ArgumentNullException();
            }

            images.RequireContext(budget, deadline);
            int count = images.Count;
            // The inventory must hold 1 to 256 entries, and exactly as many as the expected proof
            // list.
            if (count == 0 || count > 256
                || expected.Count != count)
            {
                throw new InvalidOperationException(
                    "V2 source import requires the exact bounded read inventory.");
            }

            ChunkCoord previous = default(ChunkCoord);
            for (int index = 0; index < count; index++)
            {
                NativeChunkHash entry = expected[index];
                // Expected coordinates must be strictly ascending by ChunkCoord.CompareTo, so a
                // repeated or out-of-order coordinate fails. Each entry must also match the image
                // at the same position in both coordinate and payload hash.
                if (entry == null || (index != 0 && previous.CompareTo(entry.Coordinate) >= 0)
                    || images.HashAt(index).Coordinate != entry.Coordinate
                    || images.HashAt(index).PayloadHash != entry.PayloadHash)
                {
                    throw new InvalidOperationException(
                        "V2 source import read inventory differs from its expected proof.");
                }
                previous = entry.Coordinate;
            }

            VoxelBackendResult bindings = ValidateTypeIndexBindings();
            if (!bindings.IsSuccess)
            {
                throw new InvalidOperationException(bindings.Message);
            }
            // Checked after the binding validation but before admission is entered, so this
            // rejection holds nothing that needs releasing.
            if (_outstandingMutation != null)
            {
                throw new InvalidOperationException("Another native mutation is outstanding.");
            }

            // Admission is entered here and belongs to this method until PreparedVoxelMutation
            // takes it over; the catch block disposes it directly only if that handover never
            // happened.
            ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation();
            if (!admission.IsEntered)
            {
                throw new InvalidOperationException(
                    "Native mutation admission is reserved.");
            }

            IDisposable metadata = null;
            IDisposable[] images0 = null;
            VoxelChunk[] chunks = null;
            int[] versions = null;
            PreparedVoxelMutation prepared = null;
            NativeTemplateWorkerSourceImagesV2 imageCopy = null;
            try
            {
                // Reserves 4096 bytes plus 2048 per chunk for metadata; for example, 10 chunks
                // reserve 24,576 bytes. The arithmetic is checked, so an overflow throws instead
                // of wrapping.
                if (!budget.TryReserve(checked(4096L + count * 2048L), out metadata))
                {
                    throw new InvalidOperationException(
                        "V2 source import metadata capacity exhausted.");
                }
                images0 = new IDisposable[count];
                chunks = new VoxelChunk[count];
                versions = new int[count];
                var changes = new List<PreparedChunkMutation>(count);
                for (int index = 0; index < count; index++)
                {
                    // The deadline is checked before each chunk, so an expired import stops
                    // between chunks and unwinds through the catch block.
                    if (deadline.IsExpired)
                    {
                        throw new TimeoutException(
                            "V2 source import deadline expired.");
                    }
                    NativeChunkHash entry = expected[index];
                    byte[] image = images.RequirePayloadAt(index, entry);
                    // Decoding and materialisation run inside a decode scope bound to the budget.
                    // The materialised allocation's owner is stored at images0[index] at once, so
                    // the catch block can release it if a later step fails.
                    using (NativeStableDecodeScope.Enter(budget, null))
                    {
                        VoxelPlay4ChunkCodec.StableChunkImage stable =
                            VoxelPlay4ChunkCodec.DecodeStable(image);
                        VoxelPlay4ChunkCodec.PreparedChunk materialized =
                            _codec.MaterializePaid(stable, budget, out images0[index]);
                        // Import never forces creation; each target must already be populated.
                        if (!TryGetChunk(entry.Coordinate, forceCreation: false, out VoxelChunk target))
                        {
                            throw new InvalidOperationException(
                                "V2 source import target is not populated.");
                        }
                        chunks[index] = target;
                        // The content version is recorded next to the chunk so the returned import
                        // can detect later edits to the target.
                        versions[index] = target.contentVersion;
                        // The whole chunk is replaced, so every placeholder is marked for
                        // invalidation instead of only the written cells.
                        changes.Add(new PreparedChunkMutation(
                            entry.Coordinate,
                            target,
                            new ChunkStateSnapshot(target),
                            new PreparedMutation(
                                materialized.Voxels,
                                materialized.Properties,
                                materialized.MicroVoxels),
                            invalidateAllPlaceholders: true));
                    }
                }

                // Bindings are checked again because decoding and materialisation ran against the
                // environment's definition table.
                bindings = ValidateTypeIndexBindings();
                if (!bindings.IsSuccess)
                {
                    throw new InvalidOperationException(bindings.Message);
                }
                // From here the prepared mutation owns the admission scope.
                prepared = new PreparedVoxelMutation(this, changes, admission, observeSnapshotRestore: true);
                imageCopy = images.Take(budget, deadline);
                NativeTemplateWorkerSourceImportV2 result =
                    new NativeTemplateWorkerSourceImportV2(
                        prepared,
                        imageCopy,
                        images0,
                        chunks,
                        versions,
                        metadata,
                        this,
                        budget,
                        deadline,
                        _environment);
                // Only after the result exists do the locals get nulled. That hands ownership to
                // the result, so the catch block would find nothing left to release.
                _outstandingMutation = prepared;
                prepared = null;
                imageCopy = null;
                images0 = null;
                chunks = null;
                versions = null;
                metadata = null;
                return result;
            }
            catch
            {
                // Cleanup for any failure before the handover; each resource is released only if
                // it was created.
                try
                {
                    prepared?.Dispose();
                }
                finally
                {
                    // Once a prepared mutation exists it owns admission, so admission is disposed
                    // directly only when construction never got that far.
                    if (prepared == null)
                    {
                        admission.Dispose();
                    }
                    imageCopy?.Dispose();
                    if (images0 != null)
                    {
                        foreach (IDisposable image in images0)
                        {
                            image?.Dispose();
                        }
                    }
                    if (chunks != null)
                    {
                        Array.Clear(chunks, 0, chunks.Length);
                    }
                    if (versions != null)
                    {
                        Array.Clear(versions, 0, versions.Length);
                    }
                    metadata?.Dispose();
                }
                // The original exception is rethrown after cleanup, so callers see the real
                // failure instead of a result code.
                throw;
            }
        }

        public FrozenContentRegistry Content
        {
            get { return _content; }
        }

        public bool IsBoundTo(ChunkRevisionStore revisions)
        {
            // Compared by reference, so a second store with equal contents does not count as
            // bound.
            return ReferenceEquals(_mutationAdmission, revisions);
        }

        /// <summary>
        /// Installs a new template read view that combines native reads with additionalOccupancy; a
        /// null answer from that callback makes the view's TryRead fail for the address. The
        /// admission scope is held only to prove that no mutation is reserved or outstanding while
        /// the view is swapped.
        /// </summary>
        public IVoxelTemplateReadView BindTemplateOccupancy(
            Func<VoxelAddress, bool?> additionalOccupancy,
            Func<IDisposable> beginReadBatch = null)
        {
            if (additionalOccupancy == null)
            {
                throw new ArgumentNullException("additionalOccupancy");
            }
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered || _outstandingMutation != null)
                {
                    throw new InvalidOperationException(
                        "Cannot replace template read coverage while mutations are reserved.");
                }
                _templateReads = new TemplateReadView(
                    this,
                    additionalOccupancy,
                    beginReadBatch);
                return _templateReads;
            }
        }

        /// <summary>
        /// Clears the read view only if the caller passes the exact view currently bound, and only
        /// while no mutation is reserved or outstanding.
        /// </summary>
        internal void ReleaseTemplateOccupancy(IVoxelTemplateReadView expected)
        {
            if (expected == null)
            {
                throw new ArgumentNullException("expected");
            }
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered || _outstandingMutation != null
                    || !ReferenceEquals(_templateReads, expected))
                {
                    throw new InvalidOperationException(
                        "Cannot release a foreign or mutation-reserved template read binding.");
                }
                _templateReads = null;
            }
        }

        /// <summary>
        /// Preparation without a revision lease: admission is entered directly on the current
        /// store.
        /// </summary>
        public VoxelBackendResult TryPrepareTemplate(
            VoxelTemplatePlan plan,
            out IPreparedVoxelMutation mutation)
        {
            return TryPrepareTemplateExecution(plan, out mutation);
        }

        /// <summary>
        /// Leased variant: the lease is passed to EnterMutation, and a missing lease is rejected
        /// before any admission is attempted.
        /// </summary>
        public VoxelBackendResult TryPrepareTemplate(
            VoxelTemplatePlan plan,
            ChunkRevisionStore.TemplateMutationLease lease,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            if (lease == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    "Template revision owner is absent.");
            }
            return TryPrepareTemplateExecution(
                plan,
                out mutation,
                workerPhysicalReads: false,
                workerBudget: null,
                revisionLease: lease);
        }

        /// <summary>
        /// Shared template path. It enters admission, checks the registry, read coverage,
        /// exclusivity and bindings, validates the plan's reads, and groups the writes by chunk. It
        /// then builds a fence over the read chunks, prepares the mutation and validates the fence
        /// once more. If any step fails after the fence exists, both the fence and the admission
        /// are released.
        /// </summary>
        private VoxelBackendResult TryPrepareTemplateExecution(
            IVoxelTemplateExecutionPlan plan,
            out IPreparedVoxelMutation mutation,
            bool workerPhysicalReads = false,
            NativeStorageBudget workerBudget = null,
            ChunkRevisionStore.TemplateMutationLease revisionLease = null)
        {
            mutation = null;
            ChunkRevisionStore.MutationScope admission = revisionLease == null
                ? _mutationAdmission.EnterMutation()
                : _mutationAdmission.EnterMutation(revisionLease);
            if (!admission.IsEntered)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
            }
            // Tracks whether a mutation now owns the admission scope and the fence; the finally
            // block disposes them only when it does not.
            bool handedOff = false;
            TemplateMutationFence fence = null;
            try
            {
                if (plan == null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload,
                        "A whole template plan is required.");
                }
                // The plan must have been resolved against this exact registry object, not merely
                // an equal one.
                if (!ReferenceEquals(plan.Content, _content))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.MappingMissing,
                        "Template registry does not match this backend.");
                }
                if (_templateReads == null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady,
                        "Template occupancy coverage has not been bound.");
                }
                if (_outstandingMutation != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady,
                        "Another prepared mutation is outstanding.");
                }
                VoxelBackendResult current = ValidateTypeIndexBindings();
                if (!current.IsSuccess)
                {
                    return current;
                }
                // Worker plans are checked against physical read images through the V2 cast; only
                // TryPrepareNativeTemplate passes true, and always with a V2 plan.
                VoxelTemplatePlanStatus status = workerPhysicalReads
                    ? ((NativeTemplateExecutionPlanV2)plan)
                        .ValidateWorkerPhysicalReads(_templateReads)
                    : plan.ValidateReads(_templateReads);
                if (status != VoxelTemplatePlanStatus.Valid)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        "Template dependencies are unavailable, occupied or stale.");
                }
                // Sorted by chunk coordinate, so prepared chunks come out in ascending order;
                // RequireNativeProjectionReady later demands exactly that order.
                var grouped = new SortedDictionary<ChunkCoord, List<ResolvedWrite>>();
                foreach (VoxelTemplateWrite requested in plan.Writes)
                {
                    VoxelDefinition definition = null;
                    // An empty state needs no definition; a non-empty state whose handle has no
                    // entry rejects the whole plan.
                    if (!requested.State.Value.IsEmpty
                        && !_definitions.TryGetValue(
                            requested.State.Value.Content,
                            out definition))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.MappingMissing,
                            "Template voxel has no native binding.");
                    }
                    if (!grouped.TryGetValue(
                        requested.Address.Chunk,
                        out List<ResolvedWrite> writes))
                    {
                        grouped.Add(
                            requested.Address.Chunk,
                            writes = new List<ResolvedWrite>());
                    }
                    // The template state travels with the write so that PrepareChunkMutation
                    // applies the template's colour and rotation instead of the definition's
                    // defaults.
                    writes.Add(new ResolvedWrite(
                        new VoxelWrite(requested.Address, requested.State.Value),
                        definition,
                        requested.State));
                }

                // The fence is built before preparation, so its before-images capture the read
                // chunks as they are when the plan is accepted.
                fence = new TemplateMutationFence(
                    this,
                    plan,
                    _templateReads,
                    workerPhysicalReads,
                    workerBudget);
                VoxelBackendResult prepared = PrepareResolvedChunks(
                    grouped,
                    admission,
                    fence,
                    out mutation);
                // A non-null mutation owns the admission scope and the fence from here on, even if
                // the result below is a failure.
                handedOff = mutation != null;
                if (!prepared.IsSuccess)
                {
                    return prepared;
                }
                // A first boundary check right after preparation, inside a read batch, so a plan
                // whose reads drifted is never returned as prepared.
                VoxelBackendResult boundary = fence.Validate(
                    applied: false, beginBatch: true);
                if (boundary.IsSuccess)
                {
                    return prepared;
                }
                // handedOff stays true here, so the finally block leaves the admission scope and
                // the fence to the mutation being disposed.
                mutation.Dispose();
                mutation = null;
                return boundary;
            }
            catch (Exception exception)
            {
                // NotSupportedException maps to MappingMissing, because PrepareChunkMutation and
                // BindPrepared throw it when the native configuration cannot represent template
                // state; any other exception is CorruptPayload.
                mutation?.Dispose();
                mutation = null;
                return VoxelBackendResult.Reject(
                    exception is NotSupportedException
                    ? VoxelBackendResultCode.MappingMissing : VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                if (!handedOff)
                {
                    fence?.Dispose();
                    admission.Dispose();
                }
            }
        }

        /// <summary>
        /// Unpacks big-endian RGBA: 0x11223344 becomes r=0x11, g=0x22, b=0x33, a=0x44.
        /// </summary>
        private static Color32 TemplateColor(uint rgba)
        {
            return new Color32(
                (byte)(rgba >> 24),
                (byte)(rgba >> 16),
                (byte)(rgba >> 8),
                (byte)rgba);
        }

        /// <summary>
        /// Inverse of TemplateColor; packing Color32(0x11,0x22,0x33,0x44) gives back 0x11223344,
        /// which PrepareChunkMutation relies on to prove the colour survived Voxel.Set.
        /// </summary>
        private static uint TemplateRgba(Color32 color)
        {
            return ((uint)color.r << 24) | ((uint)color.g << 16)
                | ((uint)color.b << 8) | color.a;
        }

        /// <summary>
        /// Prepares the template and encodes before and after payloads. CapturePreparedPayloads
        /// disposes the mutation, so this never applies anything.
        /// </summary>
        public VoxelBackendResult TryCaptureTemplateProposed(
            VoxelTemplatePlan plan,
            out IReadOnlyList<VoxelChunkPayloadProposal> chunks)
        {
            chunks = null;
            VoxelBackendResult result = TryPrepareTemplate(plan, out IPreparedVoxelMutation mutation);
            if (!result.IsSuccess)
            {
                return result;
            }
            return CapturePreparedPayloads(mutation, out chunks);
        }

        /// <summary>
        /// Decides whether a cell supports a block above it and whether it can be replaced for a
        /// foundation. It returns false only when the attachment classifier cannot classify the
        /// cell; TemplateReadView and BindPrepared treat that as an unreadable cell.
        /// </summary>
        private static bool TrySupport(
            Voxel[] voxels,
            Dictionary<int, MicroVoxels> micros,
            int index,
            out bool support,
            out bool canReplaceForFoundation)
        {
            canReplaceForFoundation = false;
            Voxel voxel = voxels[index];
            MicroVoxels micro = null;
            bool sparse = micros != null && micros.TryGetValue(index, out micro);
            VoxelDefinition definition = voxel.type;

            // A plain voxel rendered as a cutout cross, with no micro voxels, that is not solid,
            // has no colliders, is not liquid and has no custom render definition, counts as
            // non-supporting but replaceable for a foundation.
            if (voxel.hasContent && !sparse
                && definition != null
                && definition.renderType == RenderType.CutoutCross
                && !definition.isSolid
                && !definition.generateColliders
                && !definition.isLiquid
                && definition.customVoxelDefinitionForRendering == null)
            {
                support = false;
                canReplaceForFoundation = true;
                return true;
            }

            bool classified = VoxelPlay4AttachmentReadView.TryClassify(
                definition,
                voxel.hasContent,
                sparse,
                micro,
                voxel.GetTextureRotation(),
                out IxdeZa.Core.World.AttachmentFaces faces,
                out _);
            // Every other cell supports the cell above only when its classified attachment faces
            // include the positive-Y planar face.
            support = classified
                && (faces & IxdeZa.Core.World.AttachmentFaces.PositiveYPlanar) != 0;
            return classified;
        }

        /// <summary>
        /// Scans the world's detail generators for authored generators that have tree inputs. A
        /// missing world yields no generators, and finding more than one throws, which
        /// IsAuthoredTreeReady latches as a fault.
        /// </summary>
        private VoxelAuthoredDesignGenerator FindProtectedTreeGenerator()
        {
            VoxelAuthoredDesignGenerator selected = null;
            foreach (VoxelPlayDetailGenerator generator in _environment.world?.detailGenerators
                ?? Array.Empty<VoxelPlayDetailGenerator>())
            {
                if (generator is VoxelAuthoredDesignGenerator authored
                    && authored.TreeInputs != null)
                {
                    if (selected != null)
                    {
                        throw new InvalidOperationException(
                            "Multiple protected authored generators are unsupported.");
                    }
                    selected = authored;
                }
            }
            return selected;
        }

        /// <summary>
        /// Records the world, generator and runtime currently present. The runtime is recorded only
        /// if one exists; IsAuthoredTreeReady fills it in later if it appears afterwards.
        /// </summary>
        private void CaptureAuthoredTreeOwner()
        {
            VoxelAuthoredDesignGenerator generator = FindProtectedTreeGenerator();
            if ((object)generator == null)
            {
                return;
            }
            _authoredTreeWorld = _environment.world;
            _authoredTreeGenerator = generator;
            if (VoxelAuthoredTreeRuntime.TryGet(_environment, out VoxelAuthoredTreeRuntime runtime))
            {
                _authoredTreeRuntime = runtime;
            }
        }

        /// <summary>
        /// Readiness of the protected tree runtime, with side effects. It may capture the owner
        /// late and caches the runtime. Any InvalidOperationException, including the one for
        /// multiple generators, latches _authoredTreeFault, stores the message and disables the
        /// environment.
        /// </summary>
        private bool IsAuthoredTreeReady()
        {
            if (_authoredTreeFault)
            {
                return false;
            }
            try
            {
                VoxelAuthoredDesignGenerator generator = FindProtectedTreeGenerator();
                // Once a generator has been captured, the world and the selected generator must
                // remain the very same objects.
                if ((object)_authoredTreeGenerator != null
                    && (!ReferenceEquals(_environment.world, _authoredTreeWorld)
                        || !ReferenceEquals(generator, _authoredTreeGenerator)))
                {
                    throw new InvalidOperationException(
                        "The protected backend's prepared world or generator changed.");
                }
                // No protected generator and none captured: nothing to guard, so the tree is
                // ready.
                if ((object)generator == null)
                {
                    return true;
                }
                // A generator that appears after construction is captured here on first check.
                if ((object)_authoredTreeGenerator == null)
                {
                    CaptureAuthoredTreeOwner();
                }
                // The runtime must exist, must equal any runtime captured before, and must use the
                // generator's own TreeInputs object.
                if (!VoxelAuthoredTreeRuntime.TryGet(
                        _environment, out VoxelAuthoredTreeRuntime runtime)
                    || (_authoredTreeRuntime != null
                        && !ReferenceEquals(runtime, _authoredTreeRuntime))
                    || !ReferenceEquals(runtime.Inputs, generator.TreeInputs))
                {
                    throw new InvalidOperationException(
                        "The protected backend requires its exact owned tree runtime.");
                }
                _authoredTreeRuntime = runtime;
                if (runtime.HasGenerationFault)
                {
                    throw new InvalidOperationException(
                        runtime.FaultReason ?? "The protected tree runtime is faulted.");
                }
                // Initialisation that is still pending is a temporary not-ready state: the message
                // is set, but nothing is latched and the environment stays enabled.
                if (!runtime.IsNativeInitializationComplete)
                {
                    _authoredTreeReadinessMessage =
                        "Protected native initialization has not completed its owned callback.";
                    return false;
                }
                runtime.RequireHealthy();
                _authoredTreeReadinessMessage = null;
                return true;
            }
            catch (InvalidOperationException exception)
            {
                // Latches the fault and disables the environment, so every later IsReady call
                // stops at the first check of this method.
                _authoredTreeFault = true;
                _authoredTreeReadinessMessage = exception.Message;
                _environment.enabled = false;
                return false;
            }
        }

        /// <summary>
        /// Convenience overload without property bindings; it passes null through to the codec.
        /// </summary>
        public VoxelPlay4Backend(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings)
            : this(environment, content, bindings, null)
        {
        }

        /// <summary>
        /// Reused by SweepStrayTreesInGeneratedChunks to collect the chunks needing a redraw. Field
        /// initialisers run before any constructor body, wherever they are declared.
        /// </summary>
        private readonly List<VoxelChunk> _strayTreeChunks = new List<VoxelChunk>();
        /// <summary>
        /// FIFO queue of deferred creation placements: chunk, local cell, definition and flags,
        /// released by the ReleaseDeferredGeneratedChunkCreation overloads.
        /// </summary>
        private readonly List<(ChunkCoord, int, VoxelDefinition, DeferredVoxelWriteFlags)> _deferredCreations =
            new List<(ChunkCoord, int, VoxelDefinition, DeferredVoxelWriteFlags)>();
        /// <summary>
        /// Exactly one native definition per content handle; the constructor rejects duplicates.
        /// </summary>
        private readonly Dictionary<ContentHandle, VoxelDefinition> _definitions =
            new Dictionary<ContentHandle, VoxelDefinition>();
        /// <summary>
        /// Reverse map from native type index to handle, rebuilt by RefreshTypeIndexBindings.
        /// Readiness requires its count to equal _definitions.Count, meaning every definition
        /// resolved to a distinct index.
        /// </summary>
        private readonly Dictionary<ushort, ContentHandle> _contentByTypeIndex =
            new Dictionary<ushort, ContentHandle>();
        /// <summary>
        /// The resolved bindings as of the last refresh; ValidateCurrentTypeIndexBindings re-checks
        /// each against the environment's live table.
        /// </summary>
        private TypeIndexBinding[] _typeIndexBindings = Array.Empty<TypeIndexBinding>();
        /// <summary>
        /// Keyed by chunk instance, so the entry goes away with the chunk, and a chunk recreated at
        /// the same coordinate gets a new token that ValidateProposed will reject.
        /// </summary>
        private readonly ConditionalWeakTable<VoxelChunk, ProposalIdentity> _proposalIdentities =
            new ConditionalWeakTable<VoxelChunk, ProposalIdentity>();
        /// <summary>
        /// A private store by default; BindMutationAdmission can replace it with a shared one.
        /// </summary>
        private ChunkRevisionStore _mutationAdmission = new ChunkRevisionStore();
        /// <summary>
        /// Starts non-empty, so the backend is not ready until RefreshTypeIndexBindings resolves
        /// every binding and sets it to the empty string.
        /// </summary>
        private string _bindingReadinessMessage = "Stable voxel bindings have not been resolved.";

        public VoxelPlay4Backend(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            IEnumerable<VoxelPlay4PropertyBinding> propertyBindings)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            _environment = environment;
            _content = content ?? throw new ArgumentNullException("content");
            if (bindings == null)
            {
                throw new ArgumentNullException("bindings");
            }

            // Materialised once so the codec and the validation loop below see the same sequence
            // of bindings.
            List<VoxelPlay4Binding> bindingList = new List<VoxelPlay4Binding>(bindings);
            _codec = new VoxelPlay4ChunkCodec(content, bindingList, propertyBindings);
            foreach (VoxelPlay4Binding binding in bindingList)
            {
                // GetDeclaration is called for each handle, and a handle not declared as Voxel
                // content is rejected with ArgumentException.
                if (content.GetDeclaration(binding.Content).Kind != ContentKind.Voxel)
                {
                    throw new ArgumentException(
                        string.Format("Content handle {0} is not a voxel declaration.", binding.Content),
                        "bindings");
                }
                // TryAdd fails on a second binding for the same handle, which is reported as an
                // argument error.
                if (!_definitions.TryAdd(binding.Content, binding.Definition))
                {
                    throw new ArgumentException(
                        string.Format("Content handle {0} is bound more than once.", binding.Content),
                        "bindings");
                }
            }

            // Captures the tree owner before resolving indices; an index that is unregistered or
            // aliased leaves _bindingReadinessMessage set, so IsReady stays false.
            CaptureAuthoredTreeOwner();
            RefreshTypeIndexBindings();
            _environment.smartBiomeSurface = false;
        }

        public bool IsReady
        {
            get
            {
                // Short-circuit order matters: IsAuthoredTreeReady, which can latch a fault and
                // disable the environment, runs only when every cheaper condition has already
                // passed.
                return !_requiresReconciliation
                    && _environment.initialized
                    && _contentByTypeIndex.Count == _definitions.Count
                    && string.IsNullOrEmpty(_bindingReadinessMessage)
                    && IsAuthoredTreeReady();
            }
        }

        public Hash256 ContentMappingHash
        {
            get { return _content.MappingHash; }
        }

        public bool ResolveCharacterIntersection { get; set; }

        public Hash256 ContentHash
        {
            get { return _content.ContentHash; }
        }

        public string ReadinessMessage
        {
            // Reports the first failing condition in a fixed order: quarantine, then an
            // uninitialised environment, then the tree message, then the binding message. A ready
            // backend returns the empty string. Evaluating IsReady here can trigger the tree
            // check's side effects.
            get
            {
                if (_requiresReconciliation)
                {
                    return "Backend quarantined after uncertain storage publication; reopen a verified session.";
                }
                if (!_environment.initialized)
                {
                    return "Voxel Play environment is not initialized.";
                }
                if (!IsReady)
                {
                    return _authoredTreeReadinessMessage ?? _bindingReadinessMessage;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Moves mutation admission to another store while holding reservations on both the current
        /// and the target store. If either is busy it throws and leaves the current store in place;
        /// passing the current store is a no-op.
        /// </summary>
        public void BindMutationAdmission(ChunkRevisionStore revisions)
        {
            if (revisions == null)
            {
                throw new ArgumentNullException("revisions");
            }
            if (ReferenceEquals(revisions, _mutationAdmission))
            {
                return;
            }
            if (!_mutationAdmission.TryReserveMutations(out IDisposable currentReservation))
            {
                throw new InvalidOperationException("The backend mutation admission is busy.");
            }
            using (currentReservation)
            {
                if (!revisions.TryReserveMutations(out IDisposable targetReservation))
                {
                    throw new InvalidOperationException("The target mutation admission is busy.");
                }
                using (targetReservation)
                {
                    _mutationAdmission = revisions;
                }
            }
        }

        /// <summary>
        /// Rebuilds the index maps from the environment's definition table under admission and
        /// refuses while a prepared mutation is outstanding. Each binding ends up either resolved
        /// or listed in the readiness message, never both.
        /// </summary>
        public void RefreshTypeIndexBindings()
        {
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered)
                {
                    throw new InvalidOperationException("Backend mutations are reserved.");
                }
                if (_outstandingMutation != null)
                {
                    throw new InvalidOperationException(
                        "Voxel bindings cannot be refreshed while a prepared mutation is outstanding.");
                }

                _contentByTypeIndex.Clear();
                List<TypeIndexBinding> resolved = new List<TypeIndexBinding>(_definitions.Count);
                List<string> unresolved = new List<string>();
                foreach (KeyValuePair<ContentHandle, VoxelDefinition> pair in _definitions)
                {
                    ContentKey key = _content.GetDeclaration(pair.Key).Key;
                    ushort index = pair.Value.index;
                    // A definition whose runtime index is 0, 1 or 2 is reported as an unresolved
                    // runtime index and excluded from the maps.
                    if (index <= 2)
                    {
                        unresolved.Add(string.Format("{0} (unresolved runtime index {1})", key, index));
                        continue;
                    }

                    // An index at or beyond voxelDefinitionsCount, or a null table, counts as
                    // registered to nothing.
                    VoxelDefinition registered = _environment.voxelDefinitions != null
                        && index < _environment.voxelDefinitionsCount
                        ? _environment.GetVoxelDefinition(index)
                        : null;
                    // The registered definition must be the very same object. For example, index 7
                    // held by a different definition adds "key (runtime index 7 is registered to
                    // thatName)" to the readiness message.
                    if (!ReferenceEquals(registered, pair.Value))
                    {
                        string registeredName = registered != null ? registered.name : "none";
                        unresolved.Add(string.Format(
                            "{0} (runtime index {1} is registered to {2})", key, index, registeredName));
                    }
                    else if (!_contentByTypeIndex.TryAdd(index, pair.Key))
                    {
                        // Two handles whose definitions report the same index: the first one
                        // claims it, and the later one is listed as an alias.
                        unresolved.Add(string.Format(
                            "{0} (runtime index {1} aliases another stable voxel key)", key, index));
                    }
                    else
                    {
                        resolved.Add(new TypeIndexBinding(index, pair.Key, pair.Value));
                    }
                }

                _typeIndexBindings = resolved.ToArray();
                // Empty means every binding resolved; otherwise all failures are joined into one
                // comma-separated message.
                _bindingReadinessMessage = unresolved.Count == 0
                    ? string.Empty
                    : "Unresolved VP4 voxel bindings: " + string.Join(", ", unresolved);
            }
        }

        /// <summary>
        /// A binding is current only when the definition still reports this index and the
        /// environment's table holds that same object at the index, within both the registered
        /// count and the array length.
        /// </summary>
        private bool IsCurrentBinding(ushort index, VoxelDefinition definition)
        {
            VoxelDefinition[] definitions = _environment.voxelDefinitions;
            return definition != null
                && definition.index == index
                && definitions != null
                && index < _environment.voxelDefinitionsCount
                && index < definitions.Length
                && ReferenceEquals(definitions[index], definition);
        }

        /// <summary>
        /// Readiness first, then the per-index check; most prepare, capture and apply paths call
        /// this both before and after they touch native data.
        /// </summary>
        private VoxelBackendResult ValidateTypeIndexBindings()
        {
            if (!IsReady)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady,
                    ReadinessMessage);
            }
            return ValidateCurrentTypeIndexBindings();
        }

        /// <summary>
        /// Walks the bindings as of the last refresh, without rebuilding them, and names the first
        /// one whose native slot changed.
        /// </summary>
        private VoxelBackendResult ValidateCurrentTypeIndexBindings()
        {
            foreach (TypeIndexBinding binding in _typeIndexBindings)
            {
                if (!IsCurrentBinding(binding.Index, binding.Definition))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady,
                        string.Format(
                            "Native voxel binding for {0} changed at index {1}; restore the owning registry before publication.",
                            _content.GetDeclaration(binding.Content).Key,
                            binding.Index));
                }
            }
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Returns false when the backend is not ready, the chunk is unavailable or the index is
        /// outside its voxel array. An empty cell succeeds with VoxelValue.Empty.
        /// </summary>
        public bool TryRead(VoxelAddress address, out VoxelValue value)
        {
            value = VoxelValue.Empty;
            if (!IsReady
                || !TryGetChunk(address.Chunk, forceCreation: false, out VoxelChunk chunk)
                || !IsValidAddress(chunk, address))
            {
                return false;
            }

            Voxel voxel = chunk.voxels[address.LocalIndex];
            if (!voxel.hasContent)
            {
                return true;
            }

            // A type index that maps to no handle, or whose binding has drifted, fails the read
            // instead of being reported as empty.
            if (!_contentByTypeIndex.TryGetValue(voxel.typeIndex, out ContentHandle content)
                || !IsCurrentBinding(voxel.typeIndex, _definitions[content]))
            {
                return false;
            }

            value = new VoxelValue(content);
            return true;
        }

        /// <summary>
        /// Reports occupancy in units of 4096 for a full cell: an empty cell gives 0, a cell with a
        /// micro-voxel entry gives its count clamped to 0..4096, and any other filled cell gives
        /// 4096.
        /// </summary>
        public bool TryReadOccupancy(VoxelAddress address, out int occupiedUnits)
        {
            occupiedUnits = 0;
            if (!IsReady
                || !TryGetChunk(address.Chunk, forceCreation: false, out VoxelChunk chunk)
                || !IsValidAddress(chunk, address))
            {
                return false;
            }

            Voxel voxel = chunk.voxels[address.LocalIndex];
            if (!voxel.hasContent)
            {
                occupiedUnits = 0;
                return true;
            }

            if (chunk.usesMicroVoxels
                && chunk.microVoxels != null
                && chunk.microVoxels.TryGetValue(address.LocalIndex, out MicroVoxels micro)
                && micro != null)
            {
                occupiedUnits = Math.Max(0, Math.Min(4096, micro.count));
                return true;
            }

            occupiedUnits = 4096;
            return true;
        }

        /// <summary>
        /// Single-chunk convenience path: it prepares, applies and completes in one call. The outer
        /// admission scope covers the whole sequence, and the mutation is disposed on every path
        /// once it has been prepared.
        /// </summary>
        public VoxelBackendResult Commit(ChunkCoord chunkCoord, IReadOnlyList<VoxelWrite> writes)
        {
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
                }
                if (!IsReady)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady, ReadinessMessage);
                }
                if (writes == null || writes.Count == 0)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidWrite,
                        "A commit requires at least one write.");
                }
                // Every write must target the named chunk, although the prepare path itself could
                // handle several chunks.
                for (int i = 0; i < writes.Count; i++)
                {
                    if (writes[i].Address.Chunk != chunkCoord)
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.InvalidWrite,
                            "Every legacy commit write must target the requested chunk.");
                    }
                }

                VoxelBackendResult prepared = TryPrepare(writes, out IPreparedVoxelMutation mutation);
                if (!prepared.IsSuccess)
                {
                    return prepared;
                }
                try
                {
                    // A failed Apply returns its result without Complete; Dispose in the finally
                    // block then releases the mutation.
                    VoxelBackendResult applied = mutation.Apply();
                    if (!applied.IsSuccess)
                    {
                        return applied;
                    }
                    mutation.Complete();
                    return VoxelBackendResult.Success();
                }
                finally
                {
                    mutation.Dispose();
                }
            }
        }

        /// <summary>
        /// Enters admission and hands it to TryPrepareCore; if no mutation comes back, the scope is
        /// disposed here, otherwise the mutation owns it.
        /// </summary>
        public VoxelBackendResult TryPrepare(
            IReadOnlyList<VoxelWrite> writes,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation();
            if (!admission.IsEntered)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
            }
            try
            {
                return TryPrepareCore(writes, admission, out mutation);
            }
            finally
            {
                if (mutation == null)
                {
                    admission.Dispose();
                }
            }
        }

        /// <summary>
        /// Resolves each write to its definition and groups the writes by chunk in sorted order.
        /// Duplicate addresses anywhere in the batch, or a handle with no binding, reject the whole
        /// batch before any chunk is examined.
        /// </summary>
        private VoxelBackendResult TryPrepareCore(
            IReadOnlyList<VoxelWrite> writes,
            ChunkRevisionStore.MutationScope admission,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            if (writes == null || writes.Count == 0)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidWrite,
                    "A prepared mutation requires at least one write.");
            }
            if (_outstandingMutation != null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    "Another prepared voxel mutation is still outstanding.");
            }

            var grouped = new SortedDictionary<ChunkCoord, List<ResolvedWrite>>();
            var addresses = new HashSet<VoxelAddress>();
            for (int i = 0; i < writes.Count; i++)
            {
                VoxelWrite write = writes[i];
                // Uniqueness is checked across the whole batch; PrepareResolvedChunks checks again
                // per chunk against the chunk's real voxel array.
                if (!addresses.Add(write.Address))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidWrite,
                        "Prepared writes must have unique voxel addresses.");
                }

                VoxelDefinition definition = null;
                if (!write.Value.IsEmpty
                    && !_definitions.TryGetValue(write.Value.Content, out definition))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.MappingMissing,
                        string.Format("Content handle {0} has no VP4 binding.", write.Value.Content));
                }

                if (!grouped.TryGetValue(write.Address.Chunk, out List<ResolvedWrite> chunkWrites))
                {
                    chunkWrites = new List<ResolvedWrite>();
                    grouped.Add(write.Address.Chunk, chunkWrites);
                }
                chunkWrites.Add(new ResolvedWrite(write, definition));
            }

            return PrepareResolvedChunks(grouped, admission, null, out mutation);
        }

        /// <summary>
        /// Builds one PreparedChunkMutation per grouped chunk, in ascending coordinate order. It
        /// collects placement bounds when character resolution is on, checks the bindings again,
        /// attaches the template fence's after-images, and registers the result as the outstanding
        /// mutation. Any early return leaves no outstanding mutation behind.
        /// </summary>
        private VoxelBackendResult PrepareResolvedChunks(
            SortedDictionary<ChunkCoord, List<ResolvedWrite>> grouped,
            ChunkRevisionStore.MutationScope admission,
            TemplateMutationFence templateFence,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            List<PreparedChunkMutation> preparedChunks = new List<PreparedChunkMutation>(grouped.Count);
            List<Bounds> placements = new List<Bounds>();
            try
            {
                foreach (KeyValuePair<ChunkCoord, List<ResolvedWrite>> group in grouped)
                {
                    // Preparation never forces creation; every target chunk must already be
                    // populated.
                    if (!TryGetChunk(group.Key, forceCreation: false, out VoxelChunk chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkUnavailable,
                            string.Format("Chunk {0} is not populated.", group.Key));
                    }

                    HashSet<int> cells = new HashSet<int>();
                    for (int i = 0; i < group.Value.Count; i++)
                    {
                        VoxelAddress address = group.Value[i].Write.Address;
                        // Indices are checked against the chunk's actual voxel array length, and
                        // the set both rejects duplicates and becomes the list of changed cells.
                        if (!IsValidAddress(chunk, address) || !cells.Add(address.LocalIndex))
                        {
                            return VoxelBackendResult.Reject(
                                VoxelBackendResultCode.InvalidWrite,
                                "Prepared writes must contain unique valid addresses.");
                        }
                        // Placement bounds are gathered only for writes that place a voxel, since
                        // clearing a cell cannot trap a character.
                        if (ResolveCharacterIntersection && group.Value[i].Definition != null)
                        {
                            placements.Add(GetPlacementBounds(
                                chunk, address.LocalIndex, group.Value[i].Definition));
                        }
                    }

                    preparedChunks.Add(PrepareChunkMutation(group.Key, chunk, group.Value, cells));
                }
            }
            catch (Exception exception)
            {
                // NotSupportedException counts as MappingMissing only on the template path; for
                // plain writes every exception maps to CorruptPayload.
                return VoxelBackendResult.Reject(
                    templateFence != null && exception is NotSupportedException
                    ? VoxelBackendResultCode.MappingMissing : VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }

            // Preparation read definitions and the chunk state from the environment, so the
            // bindings are checked again before the result is published.
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }

            // The fence records the after-images before the mutation exists; a failure here
            // propagates to TryPrepareTemplateExecution's catch block.
            templateFence?.BindPrepared(preparedChunks);
            PreparedVoxelMutation result = new PreparedVoxelMutation(
                this, preparedChunks, admission, placements, templateFence, false);
            // From now on, every other prepare path rejects until this mutation is released.
            _outstandingMutation = result;
            mutation = result;
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Prepares the writes only to encode before and after payloads; the mutation is disposed
        /// inside CapturePreparedPayloads and never applied.
        /// </summary>
        public VoxelBackendResult TryCaptureProposed(
            IReadOnlyList<VoxelWrite> writes,
            out IReadOnlyList<VoxelChunkPayloadProposal> chunks)
        {
            chunks = null;
            VoxelBackendResult result = TryPrepare(writes, out IPreparedVoxelMutation mutation);
            if (!result.IsSuccess)
            {
                return result;
            }
            return CapturePreparedPayloads(mutation, out chunks);
        }

        private VoxelBackendResult CapturePreparedPayloads(
            IPreparedVoxelMutation mutation,
            out IReadOnlyList<VoxelChunkPayloadProposal> chunks)
        {
            chunks = null;
            // The prepared mutation is disposed on every path out of this block, including
            // failures, so capturing never applies it.
            using (mutation)
            {
                try
                {
                    PreparedVoxelMutation prepared = (PreparedVoxelMutation)mutation;
                    // Checked here as well as in preparation, because this path publishes payloads
                    // and must not do so from a faulted tree runtime.
                    if (!IsAuthoredTreeReady())
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.NotReady,
                            _authoredTreeReadinessMessage);
                    }

                    List<VoxelChunkPayloadProposal> proposals =
                        new List<VoxelChunkPayloadProposal>(prepared.Chunks.Count);
                    foreach (PreparedChunkMutation row in prepared.Chunks)
                    {
                        // The baseline comes from the live chunk and the proposal from the
                        // prepared arrays, so the two payloads differ exactly by the requested
                        // writes.
                        byte[] baseline = _codec.Encode(row.Chunk);
                        byte[] proposed = _codec.Encode(
                            row.Prepared.Voxels,
                            row.Prepared.Properties,
                            row.Prepared.MicroVoxels);
                        // The instance token and content version are recorded so that
                        // ValidateProposed can detect a replaced chunk object or an intervening
                        // edit.
                        proposals.Add(new VoxelChunkPayloadProposal(
                            row.Coord,
                            baseline,
                            proposed,
                            GetProposalIdentity(row.Chunk).Token,
                            row.Chunk.contentVersion));
                    }

                    chunks = proposals.AsReadOnly();
                    return VoxelBackendResult.Success();
                }
                catch (Exception exception)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Confirms that each proposed chunk is still the same object, at the same version, with
        /// byte-identical payload to its captured baseline. Any difference rejects the whole list.
        /// </summary>
        public VoxelBackendResult ValidateProposed(IReadOnlyList<VoxelChunkPayloadProposal> chunks)
        {
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            if (chunks == null || chunks.Count == 0)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    "At least one proposed chunk is required.");
            }
            if (_outstandingMutation != null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    "A prepared voxel mutation is still outstanding.");
            }

            HashSet<ChunkCoord> seen = new HashSet<ChunkCoord>();
            for (int i = 0; i < chunks.Count; i++)
            {
                VoxelChunkPayloadProposal proposal = chunks[i];
                // A null proposal or a repeated coordinate rejects the list before any chunk is
                // examined.
                if (proposal == null || !seen.Add(proposal.Chunk))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload,
                        "Proposed chunks must be non-null and unique.");
                }
                if (!TryGetChunk(proposal.Chunk, forceCreation: false, out VoxelChunk chunk))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.ChunkUnavailable,
                        string.Format("Chunk {0} is not populated.", proposal.Chunk));
                }
                // A token mismatch means the chunk object was replaced; a version mismatch means
                // it was edited after capture.
                if (GetProposalIdentity(chunk).Token != proposal.ChunkInstanceToken
                    || chunk.contentVersion != proposal.BaselineVersion)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        string.Format(
                            "Chunk {0} changed identity or version after proposal capture.",
                            proposal.Chunk));
                }

                VoxelBackendResult captured = CaptureChunk(proposal.Chunk, out byte[] payload);
                if (!captured.IsSuccess)
                {
                    return captured;
                }

                // Length first, then a byte-by-byte comparison; a single differing byte is enough
                // to reject.
                byte[] baseline = proposal.CopyBaselinePayload();
                if (payload.Length != baseline.Length)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        string.Format("Chunk {0} changed payload after proposal capture.", proposal.Chunk));
                }
                for (int b = 0; b < payload.Length; b++)
                {
                    if (payload[b] != baseline[b])
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.CorruptPayload,
                            string.Format("Chunk {0} changed payload after proposal capture.", proposal.Chunk));
                    }
                }
            }
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Assigns a token lazily on first request, so a chunk that was never proposed has no entry
        /// yet.
        /// </summary>
        private ProposalIdentity GetProposalIdentity(VoxelChunk chunk)
        {
            return _proposalIdentities.GetValue(
                chunk,
                _ => new ProposalIdentity(
                    checked((ulong)Interlocked.Increment(ref _nextProposalInstanceToken))));
        }

        /// <summary>
        /// Decodes a bounded batch of snapshots and materialises each one only to prove that it
        /// resolves against the current bindings, then forces every target chunk to be loaded.
        /// Nothing is applied, and the materialised results are discarded.
        /// </summary>
        public VoxelBackendResult EnsureSnapshotTargets(IReadOnlyList<ChunkSnapshotRestoreData> snapshots)
        {
            // Decoding runs before admission is entered, so a malformed batch is rejected without
            // holding a scope; the result is checked only after admission succeeds.
            VoxelBackendResult decoded = DecodeSnapshotBatch(
                snapshots,
                true,
                out SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> images);
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
                }
                if (!decoded.IsSuccess)
                {
                    return decoded;
                }
                VoxelBackendResult current = ValidateTypeIndexBindings();
                if (!current.IsSuccess)
                {
                    return current;
                }
                if (_outstandingMutation != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        "A prepared voxel mutation is still outstanding.");
                }
                try
                {
                    // Materialisation fails on an image that cannot be bound to the current
                    // definitions; its output is not kept.
                    foreach (VoxelPlay4ChunkCodec.StableChunkImage image in images.Values)
                    {
                        _codec.Materialize(image);
                    }
                    current = ValidateTypeIndexBindings();
                    if (!current.IsSuccess)
                    {
                        return current;
                    }
                    // Chunks are forced into existence only after every image has passed, so a bad
                    // image never triggers loading.
                    foreach (ChunkCoord coord in images.Keys)
                    {
                        if (!TryGetChunk(coord, forceCreation: true, out VoxelChunk unused))
                        {
                            return VoxelBackendResult.Reject(
                                VoxelBackendResultCode.ChunkUnavailable,
                                string.Format("Chunk {0} could not be loaded.", coord));
                        }
                    }
                    return ValidateTypeIndexBindings();
                }
                catch (Exception exception)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload,
                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Decodes without the bounds, then prepares a whole-chunk restore under admission. The
        /// scope is disposed here unless a mutation took ownership of it.
        /// </summary>
        public VoxelBackendResult TryPrepareSnapshotRestore(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            VoxelBackendResult decoded = DecodeSnapshotBatch(
                snapshots,
                false,
                out SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> images);
            ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation();
            if (!admission.IsEntered)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
            }
            try
            {
                return decoded.IsSuccess
                    ? TryPrepareSnapshotRestoreCore(images, admission, out mutation)
                    : decoded;
            }
            finally
            {
                if (mutation == null)
                {
                    admission.Dispose();
                }
            }
        }

        /// <summary>
        /// Decodes each snapshot into a stable image keyed by chunk. In bounded mode the batch is
        /// limited to 64 targets and 67,108,864 bytes (64 MiB) of total payload. Duplicates or
        /// nulls reject, and any exception is reported as InvalidPayload.
        /// </summary>
        private static VoxelBackendResult DecodeSnapshotBatch(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots,
            bool boundedTargets,
            out SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> images)
        {
            images = null;
            try
            {
                int count = snapshots != null ? snapshots.Count : 0;
                if (count == 0 || (boundedTargets && count > 64))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload,
                        "Invalid snapshot target count.");
                }

                var decoded = new SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage>();
                long total = 0L;
                for (int i = 0; i < count; i++)
                {
                    ChunkSnapshotRestoreData snapshot = snapshots[i];
                    if (snapshot == null || decoded.ContainsKey(snapshot.Chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.InvalidPayload,
                            "Invalid or duplicate snapshot target.");
                    }
                    byte[] payload = snapshot.CopyPayload();
                    // A running total over the copied payloads; for example, two 40 MiB payloads
                    // pass on the first and fail on the second at 80 MiB.
                    total += payload.Length;
                    if (boundedTargets && total > 67108864L)
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.InvalidPayload,
                            "Snapshot target payload exceeds its bound.");
                    }
                    decoded.Add(snapshot.Chunk, VoxelPlay4ChunkCodec.DecodeStable(payload));
                }

                images = decoded;
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Materialises every image before it looks at any chunk, so a bad image fails without a
        /// partial change list. Each target must already be populated, and every placeholder is
        /// invalidated because whole chunks are replaced.
        /// </summary>
        private VoxelBackendResult TryPrepareSnapshotRestoreCore(
            SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> images,
            ChunkRevisionStore.MutationScope admission,
            out IPreparedVoxelMutation mutation)
        {
            mutation = null;
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            if (_outstandingMutation != null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    "Another prepared voxel mutation is still outstanding.");
            }

            var materialized = new SortedDictionary<ChunkCoord, VoxelPlay4ChunkCodec.PreparedChunk>();
            try
            {
                foreach (KeyValuePair<ChunkCoord, VoxelPlay4ChunkCodec.StableChunkImage> image in images)
                {
                    materialized.Add(image.Key, _codec.Materialize(image.Value));
                }
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }

            List<PreparedChunkMutation> changes = new List<PreparedChunkMutation>(materialized.Count);
            try
            {
                foreach (KeyValuePair<ChunkCoord, VoxelPlay4ChunkCodec.PreparedChunk> row in materialized)
                {
                    if (!TryGetChunk(row.Key, forceCreation: false, out VoxelChunk chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkUnavailable,
                            string.Format("Chunk {0} is not populated.", row.Key));
                    }
                    changes.Add(new PreparedChunkMutation(
                        row.Key,
                        chunk,
                        new ChunkStateSnapshot(chunk),
                        new PreparedMutation(row.Value.Voxels, row.Value.Properties, row.Value.MicroVoxels),
                        invalidateAllPlaceholders: true));
                }
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }

            current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }

            // Marked for restore observation, so Apply reports BeforeApply and AfterApply phases
            // for each chunk to any attached observer.
            PreparedVoxelMutation prepared = new PreparedVoxelMutation(
                this, changes, admission, observeSnapshotRestore: true);
            _outstandingMutation = prepared;
            mutation = prepared;
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Encodes the live chunk through the shared codec after a full readiness and binding
        /// check; encoding failures become CorruptPayload.
        /// </summary>
        public VoxelBackendResult CaptureChunk(ChunkCoord chunkCoord, out byte[] payload)
        {
            payload = null;
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            if (!TryGetChunk(chunkCoord, forceCreation: false, out VoxelChunk chunk))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.ChunkUnavailable,
                    string.Format("Chunk {0} is not populated.", chunkCoord));
            }
            try
            {
                payload = _codec.Encode(chunk);
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Like CaptureChunk, but the image is paid from the budget. The image is zeroed and its
        /// allocation returned in the finally block, so only the digest leaves this method.
        /// </summary>
        public VoxelBackendResult CaptureChunkHashPaid(
            ChunkCoord chunkCoord,
            NativeStorageBudget budget,
            out Hash256 digest)
        {
            digest = default(Hash256);
            VoxelBackendResult captured = CaptureChunkImagePaid(
                chunkCoord, budget, out byte[] image, out NativeStorageBudget.PayloadAllocation imageOwner);
            if (!captured.IsSuccess)
            {
                return captured;
            }
            try
            {
                digest = Hash256.Compute(image);
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                Array.Clear(image, 0, image.Length);
                imageOwner.Dispose();
            }
        }

        /// <summary>
        /// Budget-paid capture that first requires full readiness; the caller receives both the
        /// bytes and their allocation, and must zero the bytes and dispose the allocation.
        /// </summary>
        internal VoxelBackendResult CaptureChunkImagePaid(
            ChunkCoord chunkCoord,
            NativeStorageBudget budget,
            out byte[] payload,
            out NativeStorageBudget.PayloadAllocation outputOwner)
        {
            payload = null;
            outputOwner = null;
            if (budget == null)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    "Read-image budget is required.");
            }
            VoxelBackendResult current = ValidateTypeIndexBindings();
            if (!current.IsSuccess)
            {
                return current;
            }
            return EncodeReadImagePaid(chunkCoord, budget, out payload, out outputOwner);
        }

        /// <summary>
        /// Encodes the live voxel, property and micro-voxel state into a budget-owned image. If
        /// encoding fails, any partial output is zeroed and released, and both out values are left
        /// null.
        /// </summary>
        private VoxelBackendResult EncodeReadImagePaid(
            ChunkCoord chunkCoord,
            NativeStorageBudget budget,
            out byte[] payload,
            out NativeStorageBudget.PayloadAllocation outputOwner)
        {
            payload = null;
            outputOwner = null;
            if (!TryGetChunk(chunkCoord, forceCreation: false, out VoxelChunk chunk))
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.ChunkUnavailable,
                    string.Format("Chunk {0} is not populated.", chunkCoord));
            }
            try
            {
                payload = _codec.EncodeOwnedFence(
                    chunk.voxels, chunk.voxelsProperties, chunk.microVoxels, budget, out outputOwner);
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                if (payload != null)
                {
                    Array.Clear(payload, 0, payload.Length);
                }
                outputOwner?.Dispose();
                payload = null;
                outputOwner = null;
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Replaces one chunk with a verified payload under admission. The payload is decoded
        /// before the chunk is forced into existence, and the bindings are checked again after
        /// creation. PublishPrepared then applies the payload, restores the prior state if applying
        /// fails, and reports each phase to a restore observer.
        /// </summary>
        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunkCoord, byte[] payload)
        {
            VoxelChunk chunk;
            VoxelPlay4ChunkCodec.PreparedChunk prepared;
            using (ChunkRevisionStore.MutationScope admission = _mutationAdmission.EnterMutation())
            {
                if (!admission.IsEntered)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.NotReady, "Backend mutations are reserved.");
                }
                if (_outstandingMutation != null)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        "A prepared voxel mutation is still outstanding.");
                }
                VoxelBackendResult current = ValidateTypeIndexBindings();
                if (!current.IsSuccess)
                {
                    return current;
                }
                if (payload == null || payload.Length == 0)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload, "Chunk payload is empty.");
                }
                try
                {
                    // Decoding first means a malformed payload never causes a chunk to be created.
                    prepared = _codec.Prepare(payload);
                    if (!TryGetChunk(chunkCoord, forceCreation: true, out chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkUnavailable,
                            string.Format("Chunk {0} could not be created.", chunkCoord));
                    }
                    current = ValidateTypeIndexBindings();
                    if (!current.IsSuccess)
                    {
                        return current;
                    }

                    // Observer phases run in the order BeforeApply, then AfterApply inside the
                    // publish step, then AfterRedrawAttempt only when publication succeeded.
                    ObserveVerifiedRestore(chunkCoord, chunk, "BeforeApply");
                    VoxelBackendResult published = PublishPrepared(
                        chunkCoord,
                        chunk,
                        () =>
                        {
                            VoxelPlay4ChunkCodec.ApplyPrepared(chunk, prepared);
                            ObserveVerifiedRestore(chunkCoord, chunk, "AfterApply");
                        },
                        VoxelBackendResultCode.InvalidPayload);
                    if (published.IsSuccess)
                    {
                        ObserveVerifiedRestore(chunkCoord, chunk, "AfterRedrawAttempt");
                    }
                    return published;
                }
                catch (Exception exception)
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.InvalidPayload,
                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Checks that a replica chunk matches its reload source in everything except lighting, by
        /// decoding both, zeroing light and torchLight, re-encoding, and comparing the length and
        /// the hash.
        /// </summary>
        public VoxelBackendResult VerifyReplicaReloadSource(ChunkCoord coord, byte[] source)
        {
            VoxelBackendResult captured = CaptureChunk(coord, out byte[] replicaPayload);
            if (!captured.IsSuccess)
            {
                return captured;
            }
            try
            {
                VoxelPlay4ChunkCodec.PreparedChunk reloaded = _codec.Prepare(source);
                VoxelPlay4ChunkCodec.PreparedChunk replica = _codec.Prepare(replicaPayload);
                foreach (Voxel[] voxels in new[] { reloaded.Voxels, replica.Voxels })
                {
                    for (int i = 0; i < voxels.Length; i++)
                    {
                        // Lighting is zeroed on both copies, so a difference that exists only in
                        // computed light does not fail the check.
                        voxels[i].light = 0;
                        voxels[i].torchLight = 0;
                    }
                }

                byte[] reloadedGameplay = _codec.Encode(reloaded.Voxels, reloaded.Properties, reloaded.MicroVoxels);
                byte[] replicaGameplay = _codec.Encode(replica.Voxels, replica.Properties, replica.MicroVoxels);
                if (reloadedGameplay.Length != replicaGameplay.Length
                    || Hash256.Compute(reloadedGameplay) != Hash256.Compute(replicaGameplay))
                {
                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        "Replica gameplay payload differs from its reload source.");
                }
                return VoxelBackendResult.Success();
            }
            catch (Exception exception)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.InvalidPayload,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        private bool TryGetChunk(ChunkCoord coord, bool forceCreation, out VoxelChunk chunk)
        {
            // Uses the chunk's origin corner, coordinate × 16; for example (2,0,-1) becomes
            // (32,0,-16). The generated-write paths use the centre, +8, instead.
            Vector3d position = new Vector3d(coord.X * 16d, coord.Y * 16d, coord.Z * 16d);
            chunk = _environment.GetChunk(position, forceCreation);
            if (forceCreation && chunk != null && !chunk.isPopulated)
            {
                // A forced chunk that is not yet populated gets an area check, then a second
                // non-forcing lookup.
                _environment.ChunkCheckArea(position, Vector3.zero, false);
                chunk = _environment.GetChunk(position, false);
            }
            // Success requires a chunk that is populated and has a voxel array, whether or not
            // creation was forced.
            return chunk != null && chunk.isPopulated && chunk.voxels != null;
        }

        private static bool IsValidAddress(VoxelChunk chunk, VoxelAddress address)
        {
            // Bounds against the chunk's actual voxel array, not a fixed 4096.
            return chunk.voxels != null
                && address.LocalIndex >= 0
                && address.LocalIndex < chunk.voxels.Length;
        }

        /// <summary>
        /// Snapshots the chunk, runs apply and registers the changes. If either throws, the
        /// snapshot is restored and the failure is returned. A redraw failure after that only logs
        /// a warning, because the change is already accepted.
        /// </summary>
        private VoxelBackendResult PublishPrepared(
            ChunkCoord chunkCoord,
            VoxelChunk chunk,
            System.Action apply,
            VoxelBackendResultCode failureCode)
        {
            // The snapshot holds the pre-apply array references, so restoring swaps them back
            // without copying.
            ChunkStateSnapshot original = new ChunkStateSnapshot(chunk);
            try
            {
                apply();
                _environment.RegisterChunkChanges(chunk);
            }
            catch (Exception exception)
            {
                original.Restore(chunk);
                return VoxelBackendResult.Reject(
                    failureCode,
                    exception.GetType().Name + ": " + exception.Message);
            }

            try
            {
                _environment.ChunkRedraw(chunk, true, true, true, true);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    string.Format("VP4 redraw scheduling failed after accepted chunk mutation at {0}: ", chunkCoord)
                    + exception.GetType().Name + ": " + exception.Message);
            }
            return VoxelBackendResult.Success();
        }

        private Bounds GetPlacementBounds(VoxelChunk chunk, int localIndex, VoxelDefinition definition)
        {
            // Starts from a full unit cube at the voxel position, which is treated as the cell
            // centre.
            Vector3 center = (Vector3)_environment.GetVoxelPosition(chunk, localIndex);
            Vector3 size = Vector3.one;
            MicroVoxels micro = definition.microVoxels;
            // A definition with occupied micro voxels narrows the box to their bounds, in
            // 1/16-unit steps.
            if (micro != null
                && micro.count > 0
                && micro.GetOccupiedBounds(
                    out int minX, out int minY, out int minZ,
                    out int maxX, out int maxY, out int maxZ))
            {
                // Max indices become exclusive. For example minX=0, maxX=7 gives maxX=8, a centre
                // offset of (0+8)×0.0625×0.5−0.5 = −0.25 and a size of 0.5; a full 0..15 range
                // gives offset 0 and size 1.
                maxX++;
                maxY++;
                maxZ++;
                center += new Vector3(
                    (minX + maxX) * 0.0625f * 0.5f - 0.5f,
                    (minY + maxY) * 0.0625f * 0.5f - 0.5f,
                    (minZ + maxZ) * 0.0625f * 0.5f - 0.5f);
                size = new Vector3(maxX - minX, maxY - minY, maxZ - minZ) * 0.0625f;
            }
            // Shrunk by 0.002 so that a box merely touching a character's face does not count as
            // intersecting.
            return new Bounds(center, size - Vector3.one * 0.002f);
        }

        /// <summary>
        /// World-space box around a capsule controller. For example radius 0.5, height 2, unit
        /// scale and an upright transform give halfSegment 0.5, extents (0.5,1,0.5) and size
        /// (1,2,1).
        /// </summary>
        private static Bounds GetCharacterBounds(CharacterController character)
        {
            Transform transform = character.transform;
            Vector3 scale = transform.lossyScale;
            // The radius is scaled by the larger horizontal scale, so a non-uniform scale grows
            // the box instead of shrinking it.
            float radius = character.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float halfSegment = Mathf.Max(0f, character.height * Mathf.Abs(scale.y) * 0.5f - radius);
            Vector3 axis = transform.up * halfSegment;
            Vector3 extents = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z))
                + Vector3.one * radius;
            return new Bounds(transform.TransformPoint(character.center), extents * 2f);
        }

        /// <summary>
        /// For each CharacterController overlapping any placement box, picks the first clear
        /// offset: straight up first, then the four horizontal pushes ordered from shortest to
        /// longest. It throws if a character has no clear destination, which Apply treats as a
        /// failure and rolls back.
        /// </summary>
        private List<CharacterEscape> PlanCharacterEscapes(IReadOnlyList<Bounds> placements)
        {
            List<CharacterEscape> escapes = new List<CharacterEscape>();
            if (placements == null || placements.Count == 0)
            {
                return escapes;
            }

            CharacterController[] characters = UnityEngine.Object.FindObjectsByType<CharacterController>();
            foreach (CharacterController character in characters)
            {
                Bounds body = GetCharacterBounds(character);
                bool overlaps = false;
                Bounds blocked = default(Bounds);
                foreach (Bounds placement in placements)
                {
                    // All overlapping placements merge into one blocked box, so a single push
                    // clears every block the character touches.
                    if (body.Intersects(placement))
                    {
                        if (!overlaps)
                        {
                            blocked = placement;
                        }
                        else
                        {
                            blocked.Encapsulate(placement);
                        }
                        overlaps = true;
                    }
                }

                if (!overlaps)
                {
                    continue;
                }

                // Each push clears the blocked box plus 0.02; for example a body with min.x 3.9
                // against a block with max.x 4.5 is pushed right by 0.62.
                Vector3[] sideways =
                {
                    Vector3.right * (blocked.max.x - body.min.x + 0.02f),
                    Vector3.left * (body.max.x - blocked.min.x + 0.02f),
                    Vector3.forward * (blocked.max.z - body.min.z + 0.02f),
                    Vector3.back * (body.max.z - blocked.min.z + 0.02f),
                };
                // Sorted by length, so the smallest horizontal push is tried first among the four.
                Array.Sort(sideways, (a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));

                List<Vector3> offsets = new List<Vector3>();
                // Up is tried first regardless of its length, ahead of every horizontal push.
                offsets.Add(Vector3.up * (blocked.max.y - body.min.y + 0.02f));
                offsets.AddRange(sideways);

                bool moved = false;
                foreach (Vector3 offset in offsets)
                {
                    Bounds destination = new Bounds(body.center + offset, body.size);
                    if (IsCharacterDestinationClear(destination, character, characters, escapes))
                    {
                        escapes.Add(new CharacterEscape(
                            character,
                            character.transform.position,
                            character.transform.position + offset));
                        moved = true;
                        break;
                    }
                }

                if (!moved)
                {
                    // The exception propagates into Apply's catch block, which undoes any
                    // character moves and restores every chunk.
                    throw new InvalidOperationException(
                        "Không có chỗ trống để đẩy người chơi ra khỏi voxel.");
                }
            }
            return escapes;
        }

        /// <summary>
        /// A destination is clear only when every cell it covers is loaded and holds no voxel whose
        /// placement box it intersects, no other character's body (at its planned position, if that
        /// character is being moved) overlaps it, and no non-character, non-chunk collider overlaps
        /// it.
        /// </summary>
        private bool IsCharacterDestinationClear(
            Bounds body,
            CharacterController self,
            CharacterController[] characters,
            List<CharacterEscape> planned)
        {
            // Shrinks the box slightly so that cell edges and faces it merely touches are not
            // scanned or counted as overlaps.
            body.Expand(-0.002f);
            for (int y = Mathf.FloorToInt(body.min.y); y <= Mathf.FloorToInt(body.max.y); y++)
            {
                for (int z = Mathf.FloorToInt(body.min.z); z <= Mathf.FloorToInt(body.max.z); z++)
                {
                    for (int x = Mathf.FloorToInt(body.min.x); x <= Mathf.FloorToInt(body.max.x); x++)
                    {
                        // Each covered integer cell is probed at its centre; a cell that is
                        // unloaded or not populated counts as blocked.
                        if (!_environment.GetVoxelIndex(
                                new Vector3d(x + 0.5, y + 0.5, z + 0.5),
                                out VoxelChunk chunk,
                                out int voxelIndex,
                                false)
                            || !chunk.isPopulated)
                        {
                            return false;
                        }

                        Voxel voxel = chunk.voxels[voxelIndex];
                        if (voxel.hasContent)
                        {
                            VoxelDefinition definition = _environment.GetVoxelDefinition(voxel.typeIndex);
                            // A voxel with no definition at its type index blocks, because its
                            // shape cannot be measured.
                            if (definition == null
                                || body.Intersects(GetPlacementBounds(chunk, voxelIndex, definition)))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            foreach (CharacterController other in characters)
            {
                if (other == self)
                {
                    continue;
                }

                Bounds otherBody = GetCharacterBounds(other);
                // Other characters are checked at the destinations already planned for them, so
                // two escapes cannot land in the same spot.
                foreach (CharacterEscape escape in planned)
                {
                    if (escape.Character == other)
                    {
                        otherBody.center += escape.Destination - escape.Original;
                    }
                }
                if (body.Intersects(otherBody))
                {
                    return false;
                }
            }

            // Flushes pending transform changes to the physics scene before the overlap query.
            Physics.SyncTransforms();
            foreach (Collider collider in Physics.OverlapBox(
                body.center, body.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
            {
                // The character itself, other controllers (already checked above) and colliders
                // belonging to voxel chunks are ignored; any other collider blocks.
                if (collider == self
                    || collider is CharacterController
                    || collider.GetComponentInParent<VoxelChunk>() != null)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the replacement state for one chunk on copies: a cloned voxel array, the
        /// properties minus the written cells, and a shallow copy of the micro-voxel map. The live
        /// chunk stays untouched until the mutation is applied. The result carries a snapshot of
        /// the live references and the list of changed cells.
        /// </summary>
        private PreparedChunkMutation PrepareChunkMutation(
            ChunkCoord chunkCoord,
            VoxelChunk chunk,
            IReadOnlyList<ResolvedWrite> writes,
            ISet<int> localIndices)
        {
            Voxel[] voxels = (Voxel[])chunk.voxels.Clone();
            // Written cells lose their per-voxel properties; the inner property sets of other
            // cells are added by reference, not copied.
            FastHashSet<FastHashSet<VoxelProperty>> properties =
                CopyPropertiesExcept(chunk.voxelsProperties, localIndices);
            // A shallow copy: MicroVoxels objects of unchanged cells are shared with the live
            // chunk, while written cells get new entries or removals.
            Dictionary<int, MicroVoxels> microVoxels = chunk.microVoxels == null
                ? null
                : new Dictionary<int, MicroVoxels>(chunk.microVoxels);

            for (int i = 0; i < writes.Count; i++)
            {
                ResolvedWrite write = writes[i];
                int localIndex = write.Write.Address.LocalIndex;
                if (write.Write.Value.IsEmpty)
                {
                    // Clearing keeps the cell's light byte and drops its micro-voxel entry.
                    byte light = voxels[localIndex].light;
                    voxels[localIndex].Clear(light);
                    microVoxels?.Remove(localIndex);
                    continue;
                }

                Voxel voxel = voxels[localIndex];
                int rotation = voxel.GetTextureRotation();
                // Rotation carries over only when both the old type (an index above 2 with a
                // definition) and the new definition render as Transp6tex.
                bool keepRotation = voxel.typeIndex > 2
                    && voxel.typeIndex < _environment.voxelDefinitions.Length
                    && _environment.voxelDefinitions[voxel.typeIndex] != null
                    && _environment.voxelDefinitions[voxel.typeIndex].renderType == RenderType.Transp6tex
                    && write.Definition.renderType == RenderType.Transp6tex;

                // Template writes set the exact colour and quarter-turn yaw from the template
                // state instead of the tint and any kept rotation.
                if (write.TemplateState.HasValue)
                {
                    VoxelTemplateState state = write.TemplateState.Value;
                    voxel.Set(write.Definition, TemplateColor(state.Rgba));
                    voxel.SetTextureRotation((int)state.YawQuarterTurns);
                    // Reads both values back; if Voxel.Set or SetTextureRotation did not keep
                    // them, the write throws NotSupportedException, which the template path
                    // reports as MappingMissing.
                    if (TemplateRgba(voxel.color) != state.Rgba
                        || voxel.GetTextureRotation() != state.YawQuarterTurns)
                    {
                        throw new NotSupportedException(
                            "The active native voxel configuration cannot retain template appearance.");
                    }
                }
                else
                {
                    voxel.Set(write.Definition, write.Definition.tintColor);
                    if (keepRotation)
                    {
                        voxel.SetTextureRotation(rotation);
                    }
                }

                // Voxel is a struct, so the copy is updated here, including opacity from the micro
                // voxels, and stored back into the cloned array at the end of the loop.
                MicroVoxels placed = PreparePlacedMicroVoxels(write.Definition.microVoxels, ref voxel);
                if (placed == null)
                {
                    microVoxels?.Remove(localIndex);
                }
                else
                {
                    if (microVoxels == null)
                    {
                        microVoxels = new Dictionary<int, MicroVoxels>();
                    }
                    microVoxels[localIndex] = placed;
                }
                voxels[localIndex] = voxel;
            }

            // An empty map is normalised to null, so that ApplyPreparedMutation clears
            // usesMicroVoxels.
            if (microVoxels != null && microVoxels.Count == 0)
            {
                microVoxels = null;
            }

            // The snapshot captures the live chunk's references at prepare time; Apply uses it
            // both for the version check and for restore.
            return new PreparedChunkMutation(
                chunkCoord,
                chunk,
                new ChunkStateSnapshot(chunk),
                new PreparedMutation(voxels, properties, microVoxels),
                new List<int>(localIndices),
                false);
        }

        /// <summary>
        /// Clears the outstanding slot only for the matching instance, so a stale mutation cannot
        /// release a newer one.
        /// </summary>
        private void Release(PreparedVoxelMutation mutation)
        {
            if (ReferenceEquals(_outstandingMutation, mutation))
            {
                _outstandingMutation = null;
            }
        }

        /// <summary>
        /// Publishes one accepted chunk: it invalidates placeholders, registers the changes, then
        /// schedules a redraw. Failures in registration or redraw are logged and flagged through
        /// publicationFaulted instead of thrown, and notificationAttempted is set just before
        /// registration is tried.
        /// </summary>
        private void PublishAccepted(
            PreparedChunkMutation prepared,
            out bool notificationAttempted,
            out bool publicationFaulted)
        {
            notificationAttempted = false;
            publicationFaulted = false;
            InvalidatePlaceholders(prepared);
            try
            {
                notificationAttempted = true;
                _environment.RegisterChunkChanges(prepared.Chunk);
            }
            catch (Exception exception)
            {
                publicationFaulted = true;
                Debug.LogWarning(
                    string.Format("VP4 change registration failed after accepted chunk mutation at {0}: ", prepared.Coord)
                    + exception.GetType().Name + ": " + exception.Message);
            }
            try
            {
                RedrawAfterMutation(prepared);
            }
            catch (Exception exception)
            {
                publicationFaulted = true;
                Debug.LogWarning(
                    string.Format("VP4 redraw scheduling failed after accepted chunk mutation at {0}: ", prepared.Coord)
                    + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// When set, a wide redraw goes to this sink instead of ChunkRedraw; the narrow path never
        /// uses it.
        /// </summary>
        public System.Action<VoxelChunk> NeighbourhoodRedrawSink { get; set; }

        /// <summary>
        /// A full-chunk change, an empty or missing cell list, more than 64 cells, or any edit that
        /// adds or removes a light emitter gets the wide redraw. Otherwise the chunk and each
        /// existing face neighbour are redrawn with the first flag false.
        /// </summary>
        private void RedrawAfterMutation(PreparedChunkMutation prepared)
        {
            IReadOnlyList<int> cells = prepared.PlaceholderInvalidationIndices;
            VoxelChunk chunk = prepared.Chunk;
            if (prepared.InvalidateAllPlaceholders
                || cells == null
                || cells.Count == 0
                || cells.Count > NarrowRedrawMaxCells
                || ChangesLightSource(prepared, cells))
            {
                System.Action<VoxelChunk> sink = NeighbourhoodRedrawSink;
                if (sink != null)
                {
                    sink(chunk);
                    return;
                }
                _environment.ChunkRedraw(chunk, true, true, true, false);
                return;
            }

            _environment.ChunkRedraw(chunk, false, true, true, false);
            // Neighbours are compared as objects to null, so a null neighbour is skipped.
            if ((object)chunk.left != null)
            {
                _environment.ChunkRedraw(chunk.left, false, true, true, false);
            }
            if ((object)chunk.right != null)
            {
                _environment.ChunkRedraw(chunk.right, false, true, true, false);
            }
            if ((object)chunk.bottom != null)
            {
                _environment.ChunkRedraw(chunk.bottom, false, true, true, false);
            }
            if ((object)chunk.top != null)
            {
                _environment.ChunkRedraw(chunk.top, false, true, true, false);
            }
            if ((object)chunk.back != null)
            {
                _environment.ChunkRedraw(chunk.back, false, true, true, false);
            }
            if ((object)chunk.forward != null)
            {
                _environment.ChunkRedraw(chunk.forward, false, true, true, false);
            }
        }

        /// <summary>
        /// True if any changed cell held or now holds a light-emitting type. An out-of-range cell,
        /// a cell missing from the snapshot, or a missing table also returns true, which forces the
        /// wide redraw.
        /// </summary>
        private bool ChangesLightSource(PreparedChunkMutation prepared, IReadOnlyList<int> cells)
        {
            Voxel[] voxels = prepared.Chunk.voxels;
            VoxelDefinition[] definitions = _environment.voxelDefinitions;
            if (voxels == null || definitions == null)
            {
                return true;
            }
            for (int i = 0; i < cells.Count; i++)
            {
                int cell = cells[i];
                if (cell < 0 || cell >= voxels.Length
                    || !prepared.Original.TryGetTypeIndex(cell, out ushort originalType))
                {
                    return true;
                }
                // The original type comes from the pre-apply snapshot and the new type from the
                // chunk's current array, which holds the applied voxels.
                if (EmitsLight(definitions, originalType) || EmitsLight(definitions, voxels[cell].typeIndex))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool EmitsLight(VoxelDefinition[] definitions, ushort typeIndex)
        {
            // An index beyond the definition table counts as emitting, which keeps the redraw wide
            // when in doubt.
            if (typeIndex >= definitions.Length)
            {
                return true;
            }
            VoxelDefinition definition = definitions[typeIndex];
            return (object)definition != null && definition.lightIntensity > 0;
        }

        /// <summary>
        /// Destroys placeholders either for every key in the chunk (whole-chunk replacement) or
        /// only for the cells the mutation changed; a chunk with no placeholders is left alone.
        /// </summary>
        private void InvalidatePlaceholders(PreparedChunkMutation prepared)
        {
            if (prepared.Chunk.placeholders == null || prepared.Chunk.placeholders.Count == 0)
            {
                return;
            }
            if (prepared.InvalidateAllPlaceholders)
            {
                // Keys are collected into a separate list first, so the destroy calls run over
                // that list instead of the placeholder entries being walked; entries with negative
                // keys are skipped.
                List<int> indices = new List<int>(prepared.Chunk.placeholders.Count);
                for (int i = 0; i < prepared.Chunk.placeholders.Count; i++)
                {
                    int key = prepared.Chunk.placeholders.entries[i].key;
                    if (key >= 0)
                    {
                        indices.Add(key);
                    }
                }
                for (int i = 0; i < indices.Count; i++)
                {
                    _environment.VoxelPlaceholderDestroy(prepared.Chunk, indices[i], 0f);
                }
                return;
            }
            if (prepared.PlaceholderInvalidationIndices == null)
            {
                return;
            }
            for (int i = 0; i < prepared.PlaceholderInvalidationIndices.Count; i++)
            {
                _environment.VoxelPlaceholderDestroy(
                    prepared.Chunk, prepared.PlaceholderInvalidationIndices[i], 0f);
            }
        }

        /// <summary>
        /// Copies the property table without the excluded cells, and returns null when the source
        /// is null or empty or when nothing remains after exclusion.
        /// </summary>
        private static FastHashSet<FastHashSet<VoxelProperty>> CopyPropertiesExcept(
            FastHashSet<FastHashSet<VoxelProperty>> source,
            ISet<int> excludedCells)
        {
            if (source == null || source.Count == 0)
            {
                return null;
            }
            FastHashSet<FastHashSet<VoxelProperty>> copy =
                new FastHashSet<FastHashSet<VoxelProperty>>(source.Count);
            foreach (KeyValuePair<int, FastHashSet<VoxelProperty>> entry in source)
            {
                if (!excludedCells.Contains(entry.Key))
                {
                    copy.Add(entry.Key, entry.Value, false);
                }
            }
            return copy.Count != 0 ? copy : null;
        }

        /// <summary>
        /// Returns null for no micro voxels, an empty set or a full single-material set, so that
        /// such cells are stored as plain voxels. Otherwise it returns a clone marked as placed in
        /// a cell and not shared, and sets the voxel's opacity from the occupied proportion.
        /// </summary>
        private static MicroVoxels PreparePlacedMicroVoxels(MicroVoxels source, ref Voxel voxel)
        {
            if (source == null || source.isEmpty || source.isFullSingleMaterial)
            {
                return null;
            }
            MicroVoxels placed = source.Clone();
            placed.placedInCell = true;
            placed.isShared = false;
            voxel.opaque = placed.GetOpaqueProportional();
            return placed;
        }

        /// <summary>
        /// Publishes by swapping array references instead of copying, and resets both signatures to
        /// -1 and hasSmoothCandidate to true. contentVersion is left unchanged here, and
        /// TemplateMutationFence.Validate relies on that after apply.
        /// </summary>
        private static void ApplyPreparedMutation(VoxelChunk chunk, PreparedMutation prepared)
        {
            chunk.voxels = prepared.Voxels;
            chunk.voxelsProperties = prepared.Properties;
            chunk.microVoxels = prepared.MicroVoxels;
            chunk.usesMicroVoxels = prepared.MicroVoxels != null && prepared.MicroVoxels.Count > 0;
            chunk.voxelSignature = -1;
            chunk.smoothVoxelSignature = -1;
            chunk.hasSmoothCandidate = true;
        }

        /// <summary>
        /// One observer per environment, held weakly so the entry disappears with the environment;
        /// every access goes through RestoreObserverGate.
        /// </summary>
        private static readonly System.Runtime.CompilerServices
            .ConditionalWeakTable<VoxelPlayEnvironment, RestoreObservationScope> RestoreObservers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<VoxelPlayEnvironment, RestoreObservationScope>();
        private static readonly object RestoreObserverGate = new object();
        /// <summary>
        /// Handle for an attached restore observer. The first exception from its callback is stored
        /// in Failure and stops further callbacks, and disposing it detaches the observer only if
        /// it is still the one registered.
        /// </summary>
        public sealed class RestoreObservationScope : IDisposable
        {
            private VoxelPlayEnvironment _observedEnvironment;
            private System.Action<ChunkCoord, VoxelChunk, string> _callback;

            public string Failure { get; private set; }

            internal RestoreObservationScope(
                VoxelPlayEnvironment environment,
                System.Action<ChunkCoord, VoxelChunk, string> callback)
            {
                _observedEnvironment = environment;
                _callback = callback;
            }

            internal void Observe(ChunkCoord coord, VoxelChunk chunk, string phase)
            {
                // After the first failure the callback is dropped, so later phases are skipped and
                // Failure keeps the first exception text.
                if (_callback == null || Failure != null)
                {
                    return;
                }
                try
                {
                    _callback(coord, chunk, phase);
                }
                catch (Exception exception)
                {
                    Failure = exception.ToString();
                    _callback = null;
                }
            }

            public void Dispose()
            {
                lock (RestoreObserverGate)
                {
                    // Removes the registry entry only if it still maps to this scope, so disposing
                    // a stale scope cannot detach a newer observer.
                    if (_observedEnvironment != null
                        && RestoreObservers.TryGetValue(_observedEnvironment, out RestoreObservationScope current)
                        && ReferenceEquals(current, this))
                    {
                        RestoreObservers.Remove(_observedEnvironment);
                    }
                    _observedEnvironment = null;
                    _callback = null;
                }
            }
        }
        private sealed partial class PreparedVoxelMutation : IPreparedVoxelMutation, ISealableVoxelMutation,
            INativePreparedMutationPayloadEvidence, INativeOwnedPreparedPayloadEvidenceV2,
            INativeMutationPublicationEvidence, IVoxelMutationRollbackVerification
        {
            /// <summary>
            /// Set on the first projection attempt, even if that attempt fails, because payload
            /// projection may be attempted only once.
            /// </summary>
            private bool _nativePayloadProjectionAttempted;
            private bool _sourceImportRetired;
            /// <summary>
            /// States: Prepared until Apply succeeds, then Applied, and then Completed, RolledBack
            /// or Quarantined.
            /// </summary>
            private const int PreparedState = 0;
            private const int AppliedState = 1;
            private const int CompletedState = 2;
            private const int RolledBackState = 3;
            private const int QuarantinedState = 4;

            private readonly VoxelPlay4Backend _owner;
            private readonly ChunkRevisionStore.MutationScope _admission;
            private readonly IReadOnlyList<PreparedChunkMutation> _chunks;
            private readonly IReadOnlyList<Bounds> _placements;
            private readonly TemplateMutationFence _templateFence;
            private readonly bool _observeSnapshotRestore;
            private List<CharacterEscape> _escapes;
            /// <summary>
            /// Frame and thread recorded at construction; EnsureOwningExecutionContext rejects any
            /// use on a different thread or in a later frame.
            /// </summary>
            private readonly int _preparedFrame;
            private readonly int _ownerThreadId;
            private int _state;
            private bool _completionSealed;
            private bool _applyStarted;
            /// <summary>
            /// Built in pairs, one entry per chunk, with the same coordinates: the first array is
            /// created with attempted false and exposed through NativePublicationAttempts, the
            /// second with attempted true.
            /// </summary>
            private readonly NativeNotificationAttempt[] _publicationAttempts;
            private readonly NativeNotificationAttempt[] _attemptedPublications;

            /// <summary>
            /// Encodes before and prepared payloads for every chunk, charging the encodes to the
            /// fence's worker budget when there is one. The combined size across all chunks must
            /// stay within 67,108,864 bytes (64 MiB).
            /// </summary>
            public IReadOnlyList<NativePreparedChunkPayload> CapturePreparedPayloads()
            {
                RequireNativeProjectionReady();
                _nativePayloadProjectionAttempted = true;
                NativePreparedChunkPayload[] result = new NativePreparedChunkPayload[_chunks.Count];
                long total = 0;
                for (int i = 0; i < result.Length; i++)
                {
                    PreparedChunkMutation row = _chunks[i];
                    NativeStorageBudget workerBudget = _templateFence?.WorkerBudget;
                    byte[] before = _owner._codec.Encode(row.Chunk, workerBudget);
                    byte[] prepared = _owner._codec.Encode(
                        row.Prepared.Voxels,
                        row.Prepared.Properties,
                        row.Prepared.MicroVoxels,
                        workerBudget);
                    total += (long)before.Length + prepared.Length;
                    if (total > 67108864L)
                    {
                        throw new InvalidOperationException(
                            "Native before/prepared payloads exceed the complete 64 MiB image bound.");
                    }
                    result[i] = new NativePreparedChunkPayload(
                        row.Coord, row.Chunk.contentVersion, before, prepared);
                }
                return new System.Collections.ObjectModel.ReadOnlyCollection<NativePreparedChunkPayload>(result);
            }

            /// <summary>
            /// Gate for payload projection: it requires the owning thread and frame, a
            /// still-prepared and unsealed mutation with no earlier projection attempt, 1 to 256
            /// chunks, current bindings, a ready tree and a valid fence. It also requires every
            /// target to be the same object at its prepared version, in strictly ascending
            /// coordinate order.
            /// </summary>
            private void RequireNativeProjectionReady()
            {
                EnsureOwningExecutionContext();
                if (_state != PreparedState || _completionSealed)
                {
                    throw new InvalidOperationException(
                        "Native payload projection requires the same still-prepared mutation.");
                }
                if (_nativePayloadProjectionAttempted)
                {
                    throw new InvalidOperationException(
                        "Native prepared payload serialization can only be attempted once.");
                }
                if (_chunks.Count == 0 || _chunks.Count > 256)
                {
                    throw new InvalidOperationException(
                        "Native payload projection requires 1 to 256 exact targets.");
                }
                VoxelBackendResult bindings = _owner.ValidateTypeIndexBindings();
                if (!bindings.IsSuccess)
                {
                    throw new InvalidOperationException(bindings.Message);
                }
                if (!_owner.IsAuthoredTreeReady())
                {
                    throw new InvalidOperationException(_owner._authoredTreeReadinessMessage);
                }
                if (_templateFence != null)
                {
                    VoxelBackendResult boundary = _templateFence.Validate(
                        applied: false, beginBatch: true);
                    if (!boundary.IsSuccess)
                    {
                        throw new InvalidOperationException(boundary.Message);
                    }
                }
                for (int i = 0; i < _chunks.Count; i++)
                {
                    PreparedChunkMutation row = _chunks[i];
                    if (!_owner.TryGetChunk(
                            row.Coord,
                            forceCreation: false,
                            out VoxelChunk current)
                        || !ReferenceEquals(current, row.Chunk)
                        || !row.Original.HasVersion(row.Chunk.contentVersion))
                    {
                        throw new InvalidOperationException(
                            "Native prepared target identity or version changed before projection.");
                    }
                    // Grouping through SortedDictionary produces this order, so a violation means
                    // the list was built some other way.
                    if (i > 0 && _chunks[i - 1].Coord.CompareTo(row.Coord) >= 0)
                    {
                        throw new InvalidOperationException(
                            "Native prepared targets must be unique and ordered.");
                    }
                }
            }

            /// <summary>
            /// V2 projection into a batch paid from the worker budget; it requires the fence's own
            /// budget object. Each pair of encodes is handed to the batch, and any encode not
            /// handed over is zeroed and released. A failure disposes the whole batch and rethrows.
            /// </summary>
            public NativeOwnedPreparedPayloadBatchV2 CaptureOwnedPreparedPayloads(
                NativeStorageBudget budget)
            {
                if (budget == null || _templateFence == null
                    || !ReferenceEquals(_templateFence.WorkerBudget, budget))
                {
                    throw new InvalidOperationException(
                        "V2 projected payloads require the exact worker fence budget.");
                }
                RequireNativeProjectionReady();
                _nativePayloadProjectionAttempted = true;
                NativeOwnedPreparedPayloadBatchV2 batch =
                    NativeOwnedPreparedPayloadBatchV2.Create(_chunks.Count, budget);
                long total = 0;
                try
                {
                    for (int i = 0; i < _chunks.Count; i++)
                    {
                        PreparedChunkMutation row = _chunks[i];
                        byte[] before = _owner._codec.EncodeOwnedFence(
                            row.Chunk.voxels,
                            row.Chunk.voxelsProperties,
                            row.Chunk.microVoxels,
                            budget,
                            out NativeStorageBudget.PayloadAllocation beforeOwner);
                        byte[] prepared = null;
                        NativeStorageBudget.PayloadAllocation preparedOwner = null;
                        try
                        {
                            prepared = _owner._codec.EncodeOwnedFence(
                                row.Prepared.Voxels,
                                row.Prepared.Properties,
                                row.Prepared.MicroVoxels,
                                budget,
                                out preparedOwner);
                            // The total is checked arithmetic and capped at 64 MiB across all
                            // before and prepared images.
                            total = checked(total + before.Length + prepared.Length);
                            if (total > 67108864L)
                            {
                                throw new InvalidOperationException(
                                    "V2 before/prepared payloads exceed the complete 64 MiB image bound.");
                            }
                            batch.Add(
                                row.Coord,
                                before,
                                beforeOwner,
                                prepared,
                                preparedOwner);
                            // Nulling the owners marks the handover to the batch, so the finally
                            // block below releases nothing on success.
                            beforeOwner = null;
                            preparedOwner = null;
                        }
                        finally
                        {
                            if (preparedOwner != null)
                            {
                                Array.Clear(prepared, 0, prepared.Length);
                                preparedOwner.Dispose();
                            }
                            if (beforeOwner != null)
                            {
                                Array.Clear(before, 0, before.Length);
                                beforeOwner.Dispose();
                            }
                        }
                    }
                    return batch;
                }
                catch
                {
                    batch.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// For a projected worker mutation, re-validates the read fence twice: once with a new
            /// read batch and once without, so drift both after projection and at batch release is
            /// caught.
            /// </summary>
            public void RequireCurrentReadFence()
            {
                EnsureOwningExecutionContext();
                if (_state != PreparedState || _completionSealed || !_nativePayloadProjectionAttempted
                    || _templateFence?.WorkerBudget == null)
                {
                    throw new InvalidOperationException(
                        "V2 read-fence recheck requires the live projected worker mutation.");
                }
                VoxelBackendResult boundary = _templateFence.Validate(
                    applied: false,
                    beginBatch: true);
                if (!boundary.IsSuccess)
                {
                    throw new InvalidOperationException(
                        "V2 read fence changed after write projection: " + boundary.Message);
                }
                boundary = _templateFence.Validate(
                    applied: false,
                    beginBatch: false);
                if (!boundary.IsSuccess)
                {
                    throw new InvalidOperationException(
                        "V2 read fence changed at batch release: " + boundary.Message);
                }
            }

            /// <summary>
            /// Identifies the shape PrepareClosedSourceImportV2 builds: same owner, snapshot
            /// observation on, and no template fence.
            /// </summary>
            internal bool IsClosedSourceImportFor(VoxelPlay4Backend owner)
            {
                return ReferenceEquals(_owner, owner) && _observeSnapshotRestore
                    && _templateFence == null;
            }

            internal IReadOnlyList<PreparedChunkMutation> Chunks
            {
                get { return _chunks; }
            }
            /// <summary>
            /// No shown code sets it; its private setter is there for this class to report that a
            /// rollback has been verified.
            /// </summary>
            public bool IsRollbackVerified { get; private set; }

            public IReadOnlyList<NativeNotificationAttempt> NativePublicationAttempts { get; }
            public bool NativePublicationCompleted { get; private set; }
            public bool NativePublicationFaulted { get; private set; }

            /// <summary>
            /// Captures the owning frame and thread and builds the publication-attempt arrays for
            /// each chunk; placements and the fence are optional and may be null.
            /// </summary>
            public PreparedVoxelMutation(
                VoxelPlay4Backend owner,
                IReadOnlyList<PreparedChunkMutation> chunks,
                ChunkRevisionStore.MutationScope admission,
                IReadOnlyList<Bounds> placements = null,
                TemplateMutationFence templateFence = null,
                bool observeSnapshotRestore = false)
            {
                _owner = owner;
                _admission = admission;
                _chunks = chunks;
                _placements = placements;
                _templateFence = templateFence;
                _observeSnapshotRestore = observeSnapshotRestore;
                _preparedFrame = Time.frameCount;
                _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
                _publicationAttempts = new NativeNotificationAttempt[chunks.Count];
                _attemptedPublications = new NativeNotificationAttempt[chunks.Count];
                for (int i = 0; i < chunks.Count; i++)
                {
                    _publicationAttempts[i] = new NativeNotificationAttempt(chunks[i].Coord, attempted: false);
                    _attemptedPublications[i] = new NativeNotificationAttempt(chunks[i].Coord, attempted: true);
                }
                NativePublicationAttempts = Array.AsReadOnly(_publicationAttempts);
            }

            /// <summary>
            /// Applies every chunk or none. It first checks the thread and frame, the bindings, the
            /// fence, and that each chunk is the same object at its prepared version. It then swaps
            /// in the prepared arrays and moves characters clear. Any exception undoes the
            /// character moves and restores every chunk snapshot before returning CorruptPayload.
            /// </summary>
            public VoxelBackendResult Apply()
            {
                // The state is checked before the thread and frame, so a second Apply throws even
                // from the owning context.
                if (_state != PreparedState)
                {
                    throw new InvalidOperationException(
                        "A prepared voxel mutation can only be applied once.");
                }
                EnsureOwningExecutionContext();
                VoxelBackendResult current = _owner.ValidateTypeIndexBindings();
                if (!current.IsSuccess)
                {
                    return current;
                }
                if (_templateFence != null)
                {
                    VoxelBackendResult boundary = _templateFence.Validate(
                        applied: false, beginBatch: true);
                    if (!boundary.IsSuccess)
                    {
                        return boundary;
                    }
                }
                for (int index = 0; index < _chunks.Count; index++)
                {
                    PreparedChunkMutation requested = _chunks[index];
                    if (!_owner.TryGetChunk(
                            requested.Coord,
                            forceCreation: false,
                            out VoxelChunk chunk)
                        || !ReferenceEquals(chunk, requested.Chunk))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.ChunkUnavailable,
                            string.Format(
                                "Chunk {0} changed identity before the prepared mutation was applied.",
                                requested.Coord));
                    }
                    ChunkStateSnapshot baseline = requested.Original;
                    if (!baseline.HasVersion(requested.Chunk.contentVersion))
                    {
                        return VoxelBackendResult.Reject(
                            VoxelBackendResultCode.CorruptPayload,
                            string.Format(
                                "Chunk {0} changed version before the prepared mutation was applied.",
                                requested.Coord));
                    }
                }

                try
                {
                    // Set before the first swap, so the rest of the mutation can tell that chunks
                    // may have been touched.
                    _applyStarted = true;
                    for (int index = 0; index < _chunks.Count; index++)
                    {
                        if (_observeSnapshotRestore)
                        {
                            _owner.ObserveVerifiedRestore(_chunks[index].Coord, _chunks[index].Chunk,
                                "BeforeApply");
                        }
                        VoxelPlay4Backend.ApplyPreparedMutation(
                            _chunks[index].Chunk, _chunks[index].Prepared);
                        if (_observeSnapshotRestore)
                        {
                            _owner.ObserveVerifiedRestore(_chunks[index].Coord, _chunks[index].Chunk,
                                "AfterApply");
                        }
                    }
                    // Escapes are planned after every chunk is swapped, so destination checks see
                    // the new voxels.
                    _escapes = _owner.PlanCharacterEscapes(_placements);
                    foreach (CharacterEscape escape in _escapes)
                    {
                        escape.Move(restore: false);
                    }
                    _state = AppliedState;
                    return VoxelBackendResult.Success();
                }
                catch (Exception exception)
                {
                    // Characters already moved are put back before the chunks are restored.
                    if (_escapes != null)
                    {
                        foreach (CharacterEscape escape in _escapes)
                        {
                            escape.Move(restore: true);
                        }
                    }
                    // Every chunk is restored, including those not yet swapped; restoring an
                    // untouched chunk writes back the references it already holds.
                    for (int index = 0; index < _chunks.Count; index++)
                    {
                        ChunkStateSnapshot original = _chunks[index].Original;
                        original.Restore(_chunks[index].Chunk);
                    }

                    return VoxelBackendResult.Reject(
                        VoxelBackendResultCode.CorruptPayload,
                        exception.GetType().Name + ": " + exception.Message);
                }
            }

            /// <summary>
            /// Returns at once if already completed; otherwise it seals and accepts in one step,
            /// and the using block's Dispose does nothing because Accept has marked the seal
            /// finished.
            /// </summary>
            public void Complete()
            {
                if (_state == CompletedState)
                {
                    return;
                }

                using (IVoxelMutationCompletionSeal seal = PrepareCompletion())
                {
                    seal.Accept();
                }
            }

            /// <summary>
            /// Only an applied, unsealed mutation on its owning thread and frame can be sealed.
            /// Template mutations must also pass the fence in applied mode, which checks
            /// after-values and allows a written chunk's revision to be one higher.
            /// </summary>
            public IVoxelMutationCompletionSeal PrepareCompletion()
            {
                if (_state != AppliedState)
                {
                    throw new InvalidOperationException(
                        "Only an applied voxel mutation can be completed.");
                }
                if (_completionSealed)
                {
                    throw new InvalidOperationException(
                        "Voxel completion is already sealed.");
                }

                EnsureOwningExecutionContext();
                if (!_owner.IsAuthoredTreeReady())
                {
                    throw new InvalidOperationException(_owner._authoredTreeReadinessMessage);
                }
                if (_templateFence != null)
                {
                    VoxelBackendResult current = _owner.ValidateTypeIndexBindings();
                    VoxelBackendResult boundary = current.IsSuccess
                        ? _templateFence.Validate(applied: true) : current;
                    if (!boundary.IsSuccess)
                    {
                        throw new InvalidOperationException(boundary.Message);
                    }
                }
                // Once sealed, no second seal or projection is allowed; the seal must be accepted,
                // quarantined or disposed.
                _completionSealed = true;
                return new CompletionSeal(this);
            }

            public void Dispose()
            {
                // Disposal always goes through Rollback.
                Rollback();
            }

            private void EnsureOwningExecutionContext()
            {
                if (Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
                {
                    throw new InvalidOperationException(
                        "A prepared voxel mutation must remain on its owning managed thread.");
                }
                // Any later frame, not just a different thread, invalidates the mutation, so a
                // prepared mutation must be applied and completed within the frame it was created
                // in.
                if (Time.frameCount != _preparedFrame)
                {
                    throw new InvalidOperationException(
                        "A prepared voxel mutation cannot be held across frames.");
                }
            }

            /// <summary>
            /// One-shot outcome of a sealed completion: Accept publishes, Quarantine marks the
            /// backend for reconciliation, and disposing without either rolls back. After any of
            /// the three, Dispose does nothing.
            /// </summary>
            private sealed class CompletionSeal : IVoxelMutationCompletionSeal
            {
                private readonly PreparedVoxelMutation _mutation;
                private bool _finished;

                internal CompletionSeal(PreparedVoxelMutation mutation)
                {
                    _mutation = mutation;
                }

                public void Accept()
                {
                    if (_finished)
                    {
                        throw new InvalidOperationException("Voxel completion seal is consumed.");
                    }
                    // _finished is set only after AcceptSealed returns, so if AcceptSealed throws,
                    // a later Dispose still rolls back.
                    _mutation.AcceptSealed();
                    _finished = true;
                }

                public void Quarantine()
                {
                    _mutation.EnsureOwningExecutionContext();
                    if (_finished || _mutation._state != AppliedState)
                    {
                        throw new InvalidOperationException("Voxel completion seal is not pending.");
                    }
                    // Quarantine latches the owner's reconciliation flag, which takes the backend
                    // out of readiness until a new session is opened.
                    _mutation._owner._requiresReconciliation = true;
                    _mutation._state = QuarantinedState;
                    _finished = true;
                }

                public void Dispose()
                {
                    if (_finished)
                    {
                        return;
                    }
                    _mutation.EnsureOwningExecutionContext();
                    _mutation.Rollback();
                    _finished = true;
                }
            }
        }

        /// <summary>
        /// Template read view that combines a native read, the caller's occupancy callback,
        /// attachment classification and the chunk's current revision into one VoxelTemplateRead.
        /// </summary>
        private sealed class TemplateReadView : IVoxelTemplateReadView, IVoxelTemplateReadBatchProvider
        {
            private readonly VoxelPlay4Backend _owner;
            private readonly Func<VoxelAddress, bool?> _occupancy;
            private readonly Func<IDisposable> _beginBatch;

            internal TemplateReadView(
                VoxelPlay4Backend owner,
                Func<VoxelAddress, bool?> occupancy,
                Func<IDisposable> beginBatch)
            {
                _owner = owner;
                _occupancy = occupancy;
                _beginBatch = beginBatch;
            }

            public IDisposable BeginTemplateReadBatch()
            {
                return _beginBatch?.Invoke();
            }
            public FrozenContentRegistry Content
            {
                get { return _owner.Content; }
            }

            public bool TryRead(VoxelAddress address, out VoxelTemplateRead state)
            {
                state = default(VoxelTemplateRead);
                // The read fails if the owner cannot read the cell, for example when the backend
                // is not ready or a binding has drifted, or if the chunk is unavailable.
                if (!_owner.TryRead(address, out VoxelValue value)
                    || !_owner.TryGetChunk(address.Chunk, forceCreation: false, out VoxelChunk chunk))
                {
                    return false;
                }
                // A null from the occupancy callback means unknown and fails the read, as does a
                // cell the attachment classifier cannot classify.
                bool? occupancy = _occupancy(address);
                if (!occupancy.HasValue
                    || !VoxelPlay4Backend.TrySupport(
                        chunk.voxels, chunk.microVoxels, address.LocalIndex,
                        out bool support, out bool foundationReplacement))
                {
                    return false;
                }
                state = new VoxelTemplateRead(
                    value,
                    occupancy.Value,
                    support,
                    _owner._mutationAdmission.GetRevision(address.Chunk),
                    foundationReplacement);
                return true;
            }
        }

        /// <summary>
        /// Guards a template mutation by recording, for each chunk the plan read, its identity,
        /// position, version, revision, voxel clone and encoded image. It also records the value,
        /// support and foundation state expected for each read address after the writes. Validate
        /// compares the live world against either the before or the after picture.
        /// </summary>
        private sealed class TemplateMutationFence : IDisposable
        {
            private readonly VoxelPlay4Backend _owner;
            private readonly IVoxelTemplateExecutionPlan _plan;
            private readonly TemplateReadView _reads;
            private readonly bool _workerPhysicalReads;
            private readonly NativeStorageBudget _workerBudget;
            /// <summary>
            /// Growing reservation for voxel-array clones, created only when a worker budget is
            /// present; otherwise clones are not charged.
            /// </summary>
            private readonly NativeStorageBudget.GrowingReservation _voxelCloneStorage;
            internal NativeStorageBudget WorkerBudget { get { return _workerBudget; } }
            private readonly Dictionary<ChunkCoord, NativeFence> _chunks = new Dictionary<ChunkCoord, NativeFence>();
            private readonly Dictionary<VoxelAddress, VoxelValue> _afterValues =
                new Dictionary<VoxelAddress, VoxelValue>();
            private readonly Dictionary<VoxelAddress, bool> _afterSupports =
                new Dictionary<VoxelAddress, bool>();
            private readonly Dictionary<VoxelAddress, bool> _afterFoundationReplacements =
                new Dictionary<VoxelAddress, bool>();
            private readonly HashSet<ChunkCoord> _written = new HashSet<ChunkCoord>();

            internal TemplateMutationFence(
                VoxelPlay4Backend owner,
                IVoxelTemplateExecutionPlan plan,
                TemplateReadView reads,
                bool workerPhysicalReads,
                NativeStorageBudget workerBudget)
            {
                _owner = owner;
                _plan = plan;
                _reads = reads;
                _workerPhysicalReads = workerPhysicalReads;
                _workerBudget = workerBudget;
                // Reserves an initial byte; each clone then grows the reservation through
                // ReserveVoxelClone.
                _voxelCloneStorage = workerBudget?.ReserveGrowing(1L);
                try
                {
                    foreach (KeyValuePair<ChunkCoord, uint> revision in plan.ReadRevisions)
                    {
                        if (!owner.TryGetChunk(
                            revision.Key,
                            forceCreation: false,
                            out VoxelChunk chunk))
                        {
                            throw new InvalidOperationException(
                                "Template dependency chunk is unavailable.");
                        }
                        // Charged before cloning: a fixed 128 bytes plus length × the Voxel struct
                        // size.
                        ReserveVoxelClone(chunk.voxels.Length);
                        byte[] bytes = owner._codec.EncodeOwnedFence(
                            chunk.voxels, chunk.voxelsProperties, chunk.microVoxels,
                            workerBudget, out NativeStorageBudget.PayloadAllocation owner0);
                        try
                        {
                            // Worker plans must supply the exact physical image that was just
                            // encoded, or the fence refuses to build.
                            if (workerPhysicalReads)
                            {
                                ((NativeTemplateExecutionPlanV2)plan).RequireWorkerReadImage(
                                    revision.Key, bytes);
                            }
                            _chunks.Add(revision.Key, new NativeFence(
                                chunk, bytes, owner0, owner._mutationAdmission.GetRevision(revision.Key),
                                (Voxel[])chunk.voxels.Clone()));
                            // Ownership moves to the NativeFence; if Add throws, the finally block
                            // zeroes and releases the image instead.
                            owner0 = null;
                        }
                        finally
                        {
                            if (owner0 != null)
                            {
                                Array.Clear(bytes, 0, bytes.Length);
                                owner0.Dispose();
                            }
                        }
                    }
                    // Read addresses start with their plan values as the expected after-state.
                    foreach (KeyValuePair<VoxelAddress, VoxelTemplateRead> source in plan.Reads)
                    {
                        _afterValues.Add(source.Key, source.Value.Value);
                        _afterSupports.Add(source.Key, source.Value.SupportsUpperFace);
                        _afterFoundationReplacements.Add(
                            source.Key,
                            source.Value.CanReplaceForFoundation);
                    }
                    foreach (VoxelTemplateWrite write in plan.Writes)
                    {
                        // A written address's expected after-value is overridden by the write, and
                        // its chunk is marked as written for the revision-successor rule.
                        _afterValues[write.Address] = write.State.Value;
                        _written.Add(write.Address.Chunk);
                    }
                }
                catch
                {
                    // A partly built fence releases the images it already holds before rethrowing.
                    Dispose();
                    throw;
                }
            }

            private void ReserveVoxelClone(int length)
            {
                _voxelCloneStorage?.Add(
                    checked(128L + (long)length * UnsafeUtility.SizeOf<Voxel>()));
            }

            /// <summary>
            /// Releases every chunk's images and the clone reservation, and leaves the chunk map
            /// empty.
            /// </summary>
            public void Dispose()
            {
                foreach (NativeFence fence in _chunks.Values)
                {
                    fence.Dispose();
                }
                _chunks.Clear();
                _voxelCloneStorage?.Dispose();
            }

            /// <summary>
            /// Stores the prepared voxels and encoded image as each chunk's after-state and
            /// recomputes support and foundation for the plan's read addresses in that chunk. A
            /// written chunk that is not among the plan's read revisions makes the dictionary
            /// lookup throw.
            /// </summary>
            internal void BindPrepared(IReadOnlyList<PreparedChunkMutation> chunks)
            {
                foreach (PreparedChunkMutation row in chunks)
                {
                    NativeFence fence = _chunks[row.Coord];
                    ReserveVoxelClone(row.Prepared.Voxels.Length);
                    fence.AfterVoxels = (Voxel[])row.Prepared.Voxels.Clone();
                    byte[] bytes = _owner._codec.EncodeOwnedFence(
                        row.Prepared.Voxels, row.Prepared.Properties, row.Prepared.MicroVoxels,
                        _workerBudget, out NativeStorageBudget.PayloadAllocation owner);
                    try
                    {
                        fence.SetAfter(bytes, owner);
                        owner = null;
                    }
                    finally
                    {
                        if (owner != null)
                        {
                            Array.Clear(bytes, 0, bytes.Length);
                            owner.Dispose();
                        }
                    }
                    foreach (VoxelAddress address in _plan.Reads.Keys.Where(a => a.Chunk == row.Coord))
                    {
                        if (!TrySupport(
                            row.Prepared.Voxels,
                            row.Prepared.MicroVoxels,
                            address.LocalIndex,
                            out bool support,
                            out bool foundationReplacement))
                        {
                            // An after-state cell that cannot be classified throws
                            // NotSupportedException, which the template path reports as
                            // MappingMissing.
                            throw new NotSupportedException(
                                "Template requires a supported native geometry read.");
                        }
                        _afterSupports[address] = support;
                        _afterFoundationReplacements[address] = foundationReplacement;
                    }
                }
            }

            /// <summary>
            /// Compares the current world with the before picture (applied false) or the after
            /// picture (applied true); beginBatch controls whether a read batch is opened. Any
            /// exception becomes a CorruptPayload rejection instead of propagating.
            /// </summary>
            internal VoxelBackendResult Validate(
                bool applied,
                bool beginBatch = true)
            {
                try
                {
                    using (beginBatch ? _reads.BeginTemplateReadBatch() : null)
                    {
                        foreach (KeyValuePair<VoxelAddress, VoxelTemplateRead> read in _plan.Reads)
                        {
                            // A read that fails or comes back reserved means another party has
                            // claimed or lost the cell.
                            if (!_reads.TryRead(read.Key, out VoxelTemplateRead current)
                                || current.Reserved)
                            {
                                return Reject("Template dependency became unavailable or occupied.");
                            }
                            // Worker plans compare against the revision the fence captured; other
                            // plans compare against the revision recorded in the plan.
                            uint expectedRevision = _workerPhysicalReads
                                ? _chunks[read.Key.Chunk].Revision : read.Value.ChunkRevision;
                            // After apply, a written chunk may show exactly one revision more; for
                            // example expected 7 accepts 8, but not 9. At uint.MaxValue no
                            // successor is accepted.
                            bool successor = !_workerPhysicalReads && applied
                                && _written.Contains(read.Key.Chunk)
                                && expectedRevision < uint.MaxValue
                                && current.ChunkRevision == expectedRevision + 1u;
                            if (current.ChunkRevision != expectedRevision && !successor)
                            {
                                return Reject("Template dependency revision changed.");
                            }
                            // Value, support and foundation must all equal the expected
                            // after-state when applied, or the plan's recorded read otherwise.
                            if (current.Value != (applied ? _afterValues[read.Key] : read.Value.Value)
                                || current.SupportsUpperFace != (applied
                                    ? _afterSupports[read.Key]
                                    : read.Value.SupportsUpperFace)
                                || current.CanReplaceForFoundation != (applied
                                    ? _afterFoundationReplacements[read.Key]
                                    : read.Value.CanReplaceForFoundation))
                            {
                                return Reject("Template dependency geometry changed.");
                            }
                        }
                        foreach (KeyValuePair<ChunkCoord, NativeFence> row in _chunks)
                        {
                            NativeFence fence = row.Value;
                            // Each fenced chunk must be the same object at the same position and
                            // content version, with voxels equal to the matching clone; the
                            // version is compared with the pre-apply value in both modes.
                            if (!_owner.TryGetChunk(row.Key, false, out VoxelChunk current)
                                || !ReferenceEquals(current, fence.Chunk)
                                || !current.position.Equals(fence.Position)
                                || current.contentVersion != fence.Version
                                || !current.voxels.SequenceEqual(
                                    applied ? fence.AfterVoxels : fence.BeforeVoxels))
                            {
                                return Reject(
                                    "Template native chunk identity/version/state changed.");
                            }
                            // The voxel comparison above leaves out properties and micro voxels,
                            // so a fresh encode is compared byte for byte to catch changes in
                            // those.
                            byte[] bytes = _owner._codec.EncodeOwnedFence(
                                current.voxels, current.voxelsProperties,
                                current.microVoxels, _workerBudget,
                                out NativeStorageBudget.PayloadAllocation owner);
                            try
                            {
                                if (!bytes.SequenceEqual(applied ? fence.After : fence.Before))
                                {
                                    return Reject(
                                        "Template native properties or micro state changed.");
                                }
                            }
                            finally
                            {
                                if (owner != null)
                                {
                                    Array.Clear(bytes, 0, bytes.Length);
                                    owner.Dispose();
                                }
                            }
                        }
                        return VoxelBackendResult.Success();
                    }
                }
                catch (Exception exception)
                {
                    return Reject(exception.GetType().Name + ": " + exception.Message);
                }
            }

            private static VoxelBackendResult Reject(string message)
            {
                return VoxelBackendResult.Reject(
                    VoxelBackendResultCode.CorruptPayload, message);
            }

            /// <summary>
            /// Per-chunk fence record. Before and After start as the same array and object, so
            /// disposal must not clear a shared array twice and clears the after-image only when it
            /// is a distinct, owned one.
            /// </summary>
            private sealed class NativeFence : IDisposable
            {
                internal readonly VoxelChunk Chunk;
                internal readonly Vector3d Position;
                internal readonly int Version;
                internal readonly uint Revision;
                internal Voxel[] BeforeVoxels;
                internal byte[] Before;
                internal Voxel[] AfterVoxels;
                internal byte[] After;
                private NativeStorageBudget.PayloadAllocation _beforeOwner;
                private NativeStorageBudget.PayloadAllocation _afterOwner;
                internal NativeFence(
                    VoxelChunk chunk,
                    byte[] payload,
                    NativeStorageBudget.PayloadAllocation owner,
                    uint revision,
                    Voxel[] beforeVoxels)
                {
                    Chunk = chunk;
                    Position = chunk.position;
                    Version = chunk.contentVersion;
                    Revision = revision;
                    BeforeVoxels = beforeVoxels;
                    // Until SetAfter is called, the after-state aliases the before-state.
                    Before = payload; AfterVoxels = BeforeVoxels;
                    After = payload; _beforeOwner = owner;
                }

                /// <summary>
                /// Only BindPrepared calls this; it gives the fence a separate after-image and its
                /// allocation.
                /// </summary>
                internal void SetAfter(byte[] payload, NativeStorageBudget.PayloadAllocation owner)
                {
                    After = payload;
                    _afterOwner = owner;
                }

                /// <summary>
                /// Zeroes owned images and returns both allocations; the after-image is zeroed only
                /// when it differs from the before-image.
                /// </summary>
                public void Dispose()
                {
                    byte[] sharedWhenEqual = Before;
                    byte[] afterWhenDistinct = After;
                    Before = null; After = null;
                    BeforeVoxels = null; AfterVoxels = null;
                    if (_beforeOwner != null) Array.Clear(sharedWhenEqual, 0, sharedWhenEqual.Length);
                    if (_afterOwner != null && afterWhenDistinct != sharedWhenEqual)
                        Array.Clear(afterWhenDistinct, 0, afterWhenDistinct.Length);
                    _afterOwner?.Dispose(); _afterOwner = null;
                    _beforeOwner?.Dispose(); _beforeOwner = null;
                }
            }
        }

        /// <summary>
        /// One resolved binding: native index, content handle and definition object, as recorded at
        /// the last refresh.
        /// </summary>
        private readonly struct TypeIndexBinding
        {
            internal readonly ushort Index;
            internal readonly ContentHandle Content;
            internal readonly VoxelDefinition Definition;

            internal TypeIndexBinding(ushort index, ContentHandle content, VoxelDefinition definition)
            {
                Index = index;
                Content = content;
                Definition = definition;
            }
        }
        /// <summary>
        /// Per-chunk-instance token used to detect a chunk object that was replaced between
        /// proposal capture and validation.
        /// </summary>
        private sealed class ProposalIdentity
        {
            public ProposalIdentity(ulong token)
            {
                Token = token;
            }

            public ulong Token { get; }
        }

        /// <summary>
        /// A planned move for one controller, keeping its original position and enabled state so
        /// the move can be undone exactly.
        /// </summary>
        private sealed class CharacterEscape
        {
            public CharacterEscape(
                CharacterController character,
                Vector3 original,
                Vector3 destination)
            {
                Character = character;
                Original = original;
                Destination = destination;
                OriginalEnabled = character != null && character.enabled;
            }

            public CharacterController Character { get; }

            public Vector3 Original { get; }

            public Vector3 Destination { get; }

            public bool OriginalEnabled { get; }

            public bool IsRestored
            {
                // Restored only if the enabled state and all three position components match the
                // originals exactly; a destroyed controller counts as not restored.
                get
                {
                    if (Character == null)
                    {
                        return false;
                    }

                    Vector3 position = Character.transform.position;
                    return Character.enabled == OriginalEnabled
                        && position.x == Original.x
                        && position.y == Original.y
                        && position.z == Original.z;
                }
            }

            /// <summary>
            /// Moves the controller to its destination, or back to its original position when
            /// restore is true. A first-person controller moves itself; otherwise the controller is
            /// disabled around the direct transform write. Afterwards the original enabled state is
            /// put back when restoring, or the current one is kept when moving out.
            /// </summary>
            public void Move(bool restore)
            {
                if (Character == null)
                {
                    return;
                }

                bool wasEnabled = restore ? OriginalEnabled : Character.enabled;
                VoxelPlayFirstPersonController firstPerson =
                    Character.GetComponent<VoxelPlayFirstPersonController>();
                Vector3 target = restore ? Original : Destination;

                if (firstPerson != null)
                {
                    firstPerson.MoveTo(target);
                }
                else
                {
                    Character.enabled = false;
                    Character.transform.position = target;
                }
                Character.enabled = wasEnabled;
            }
        }

        /// <summary>
        /// A write paired with its resolved definition, null for an empty value, and with an
        /// optional template state that overrides tint and rotation.
        /// </summary>
        private readonly struct ResolvedWrite
        {
            public ResolvedWrite(VoxelWrite write, VoxelDefinition definition,
                VoxelTemplateState? templateState = null)
            {
                Write = write;
                Definition = definition;
                TemplateState = templateState;
            }

            public VoxelWrite Write { get; }

            public VoxelDefinition Definition { get; }

            public VoxelTemplateState? TemplateState { get; }
        }

        /// <summary>
        /// One chunk's part of a mutation: the target object, a snapshot of its prior state, the
        /// prepared replacement, and the placeholder cells to invalidate, or a flag to invalidate
        /// them all.
        /// </summary>
        private sealed class PreparedChunkMutation
        {
            public PreparedChunkMutation(
                ChunkCoord coord,
                VoxelChunk chunk,
                ChunkStateSnapshot original,
                PreparedMutation prepared,
                IReadOnlyList<int> placeholderInvalidationIndices = null,
                bool invalidateAllPlaceholders = false)
            {
                Coord = coord;
                Chunk = chunk;
                Original = original;
                Prepared = prepared;
                PlaceholderInvalidationIndices = placeholderInvalidationIndices;
                InvalidateAllPlaceholders = invalidateAllPlaceholders;
            }

            public ChunkCoord Coord { get; }

            public VoxelChunk Chunk { get; }

            public ChunkStateSnapshot Original { get; }

            public PreparedMutation Prepared { get; }

            public IReadOnlyList<int> PlaceholderInvalidationIndices { get; }

            public bool InvalidateAllPlaceholders { get; }
        }

        /// <summary>
        /// The replacement arrays that ApplyPreparedMutation swaps into the chunk; Properties and
        /// MicroVoxels may be null.
        /// </summary>
        private sealed class PreparedMutation
        {
            public PreparedMutation(
                Voxel[] voxels,
                FastHashSet<FastHashSet<VoxelProperty>> properties,
                Dictionary<int, MicroVoxels> microVoxels)
            {
                Voxels = voxels;
                Properties = properties;
                MicroVoxels = microVoxels;
            }

            public Voxel[] Voxels { get; }

            public FastHashSet<FastHashSet<VoxelProperty>> Properties { get; }

            public Dictionary<int, MicroVoxels> MicroVoxels { get; }
        }

        /// <summary>
        /// Captures the chunk's array references and state flags without copying them. Restore
        /// swaps them back, which is only correct because prepared changes are built on separate
        /// arrays.
        /// </summary>
        private readonly struct ChunkStateSnapshot
        {
            private readonly Voxel[] _voxels;
            private readonly FastHashSet<FastHashSet<VoxelProperty>> _properties;
            private readonly Dictionary<int, MicroVoxels> _microVoxels;
            private readonly bool _usesMicroVoxels;
            private readonly int _voxelSignature;
            private readonly int _smoothVoxelSignature;
            private readonly bool _hasSmoothCandidate;
            private readonly int _contentVersion;
            private readonly bool _modified;
            private readonly bool _persisted;
            private readonly int _modifiedTimestamp;

            public ChunkStateSnapshot(VoxelChunk chunk)
            {
                _voxels = chunk.voxels;
                _properties = chunk.voxelsProperties;
                _microVoxels = chunk.microVoxels;
                _usesMicroVoxels = chunk.usesMicroVoxels;
                _voxelSignature = chunk.voxelSignature;
                _smoothVoxelSignature = chunk.smoothVoxelSignature;
                _hasSmoothCandidate = chunk.hasSmoothCandidate;
                _contentVersion = chunk.contentVersion;
                _modified = chunk.modified;
                _persisted = chunk.persisted;
                _modifiedTimestamp = chunk.modifiedTimestamp;
            }

            /// <summary>
            /// Reads the type index from the captured array; an out-of-range index or a null array
            /// returns false.
            /// </summary>
            public bool TryGetTypeIndex(int voxelIndex, out ushort typeIndex)
            {
                typeIndex = 0;
                if (_voxels == null || voxelIndex < 0 || voxelIndex >= _voxels.Length)
                {
                    return false;
                }

                typeIndex = _voxels[voxelIndex].typeIndex;
                return true;
            }

            /// <summary>
            /// Writes back every captured field, including contentVersion and the modified,
            /// persisted and timestamp flags, so a restored chunk appears never to have changed.
            /// </summary>
            public void Restore(VoxelChunk chunk)
            {
                chunk.voxels = _voxels;
                chunk.voxelsProperties = _properties;
                chunk.microVoxels = _microVoxels;
                chunk.usesMicroVoxels = _usesMicroVoxels;
                chunk.voxelSignature = _voxelSignature;
                chunk.smoothVoxelSignature = _smoothVoxelSignature;
                chunk.hasSmoothCandidate = _hasSmoothCandidate;
                chunk.contentVersion = _contentVersion;
                chunk.modified = _modified;
                chunk.persisted = _persisted;
                chunk.modifiedTimestamp = _modifiedTimestamp;
            }

            public bool HasVersion(int contentVersion)
            {
                // True only when the chunk's version equals the one captured at snapshot time.
                return contentVersion == _contentVersion;
            }

            public bool MatchesRestoredState(VoxelChunk chunk)
            {
                // Checks whether a chunk currently holds exactly the captured references and field
                // values, as a restore would leave it.
                return object.ReferenceEquals(chunk.voxels, _voxels)
                    && object.ReferenceEquals(chunk.voxelsProperties, _properties)
                    && object.ReferenceEquals(chunk.microVoxels, _microVoxels)
                    && chunk.usesMicroVoxels == _usesMicroVoxels
                    && chunk.voxelSignature == _voxelSignature
                    && chunk.smoothVoxelSignature == _smoothVoxelSignature
                    && chunk.hasSmoothCandidate == _hasSmoothCandidate
                    && chunk.contentVersion == _contentVersion
                    && chunk.modified == _modified
                    && chunk.persisted == _persisted
                    && chunk.modifiedTimestamp == _modifiedTimestamp;
            }
        }
    }
}
