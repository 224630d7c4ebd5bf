/*
 * Checks that a native stage receipt matches the Prepare request that produced it, and exposes a
 * prepared voxel template as a read-only execution view on one thread. The static validator checks
 * the request envelope first, then the identity, closure, topology, publication, overlay, witness
 * and arrival fields, and last recomputes support and clearance from the receipt's post-images.
 * Each failure returns Invalid for a mismatch, TransientNotReady for work that has not settled, or
 * FaultedEpoch for an unhealthy native owner. The execution plan is built by Take, which binds a
 * preparation, frozen content and a budget reservation. Until Dispose, its Writes, Reads and
 * ReadRevisions collections compute each entry on demand from the preparation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class NativeStageReceiptValidator
    {
        /// <summary>
        /// Runs the structural checks, then compares the receipt's arrival flags with a fresh
        /// measurement. That measurement uses the caller's own context, the receipt's support and
        /// clearance query evidence, and the post-images keyed by coordinate. An agreeing success
        /// returns Success, and disagreeing flags return Invalid.
        /// </summary>
        public static VoxelBackendResult Validate(NativePrepareRequest request,
            NativeStageReceipt receipt, NativeArrivalValidationContext ownContext)
        {
            var guard = ValidateStructure(request, receipt);
            if (!guard.IsSuccess) return guard;
            // The caller's context must describe the same arrival shape as the request, so that
            // its support distance, minimum up normal and solid bindings apply to this capsule.
            if (ownContext == null || ownContext.ShapeDigest != request.Arrival.ShapeDigest) return Invalid(
                 "An independently resolved matching own arrival context is required.");
            var query = receipt.Arrival.QueryEvidence;
            if (query == null) return Invalid("Full support and clearance query evidence is required for admission.");
            try
            {
                // ToDictionary throws ArgumentException if two post-images share a coordinate; the
                // catch below turns that into an Invalid result.
                var result = NativeArrivalQueryVerifier.ValidatePublishedImages(
                     query.SupportOwned, query.ClearanceOwned, request.Arrival,
                     ownContext.SupportDistance, ownContext.MinimumUpNormal,
                     receipt.AfterImages.ToDictionary(image => image.Coordinate,
                     image => image.PayloadOwned), ownContext.SolidBindings);
                // The receipt's flags must match the recomputed ones exactly, in both directions.
                if (result.SupportVerified != receipt.Arrival.SupportVerified ||
                    result.ClearanceVerified != receipt.Arrival.ClearanceVerified)
                {
                    return Invalid("Arrival flags disagree with the full query measurements and post-images.");
                }
                if (!result.SupportVerified || !result.ClearanceVerified)
                {
                    return VoxelBackendResult.Reject(VoxelBackendResultCode.TransientNotReady,
                         "Native arrival measurements do not establish support and clearance.");
                }
                return VoxelBackendResult.Success();
            }
            catch (Exception exception) when (exception is System.IO.InvalidDataException ||
                 exception is ArgumentException || exception is OverflowException)
            {
                return Invalid("Arrival query evidence rejected: " + exception.Message);
            }
        }

        /// <summary>
        /// Envelope overload: checks the envelope binding, then the full Prepare validation. The
        /// cast below holds because ValidateStructure returns success only when Body is a
        /// NativePrepareRequest.
        /// </summary>
        public static VoxelBackendResult Validate(
            NativeRequest request, NativeStageReceipt receipt,
            NativeArrivalValidationContext ownContext)
        {
            var guard = ValidateStructure(request, receipt);
            if (!guard.IsSuccess) return guard;
            return Validate((NativePrepareRequest)request.Body, receipt, ownContext);
        }

        /// <summary>
        /// Returns Invalid for identity, closure, topology, overlay, seed/policy or arrival
        /// mismatches. It returns TransientNotReady when chunks, producers or arrival checks have
        /// not settled, and FaultedEpoch when the native owner is unhealthy. The checks run in a
        /// fixed order, and the first failure decides the result code.
        /// </summary>
        public static VoxelBackendResult ValidateStructure(
            NativePrepareRequest request, NativeStageReceipt receipt)
        {
            if (request == null || receipt == null) return Invalid(
                 "A Prepare request and stage receipt are required.");
            var identity = request.Identity;
            if (receipt.SessionDigest != identity.SessionDigest ||
                receipt.RequestDigest != request.RequestDigest ||
                receipt.RecipeDigest != request.Recipe.Digest ||
                receipt.OverlaySetDigest != request.OverlaySetDigest)
            {
                return Invalid("Stage identity does not match the original Prepare request.");
            }
            // SequenceEqual is order-sensitive, so the same chunks in a different order fail here.
            // The loop below depends on that order to pair images with declared topologies.
            if (!receipt.Closure.SequenceEqual(request.Closure))
                return Invalid("Stage closure differs from its declared closure.");
            // Before- and after-images are matched to closure entries by position. Both must carry
            // the declared topology, and both must be fully published.
            for (var index = 0; index < request.Closure.Count; index++)
            {
                var before = receipt.BeforeImages[index];
                var after = receipt.AfterImages[index];
                if (!SameTopology(before.Topology, request.Topologies[index]) ||
                    !SameTopology(after.Topology, request.Topologies[index]))
                    return Invalid("Observed topology differs from the declared topology.");
                if (!Published(before.Observation) || !Published(after.Observation))
                {
                    return VoxelBackendResult.Reject(
                         VoxelBackendResultCode.TransientNotReady,
                         "Native chunk publication has not settled.");
                }
            }
            // An overlay is checked only when an after-image exists for its coordinate. Both the
            // recorded hash and the raw bytes must then equal the saved snapshot.
            foreach (var overlay in request.SavedOverlays)
            {
                var after = receipt.AfterImages.FirstOrDefault(row =>
                     row.Coordinate == overlay.Coordinate);
                if (after != null &&
                    (after.PayloadHash != overlay.ExpectedPayloadHash ||
                     !after.PayloadOwned.SequenceEqual(overlay.PayloadOwned)))
                {
                    return Invalid("Post-overlay bytes differ from the requested saved snapshot.");
                }
            }
            var witness = receipt.Witness;
            if (witness.ObservedSeed != identity.GenerationProvenance.Seed ||
                witness.PolicyDigest != identity.PolicyDigest ||
                witness.GeometryDigest != identity.GeometryDigest ||
                witness.ColumnDigest != identity.ColumnDigest)
            {
                return Invalid("Stage seed or policy identity differs from its native session.");
            }
            // A faulted or unknown lifecycle, an unpinned owner or an unhealthy seed context is
            // reported as FaultedEpoch rather than a transient state.
            if (witness.Faulted || witness.UnknownLifecycle || !witness.PinnedOwner ||
                !witness.SeedContextHealthy)
            {
                return VoxelBackendResult.Reject(
                     VoxelBackendResultCode.FaultedEpoch,
                     "Native owner, seed or producer lifetime is not healthy.");
            }
            // Every queue counter must be exactly zero; one nonzero row is enough to report
            // outstanding work.
            if (witness.DetailBusy || witness.Counters.Any(row => row.Count != 0))
            {
                return VoxelBackendResult.Reject(
                     VoxelBackendResultCode.TransientNotReady,
                     "Native producers or publication queues have outstanding work.");
            }
            var arrival = receipt.Arrival;
            // The arrival must refer to the requested intent by digest, and its position must pass
            // the request's exact-position test.
            if (arrival.IntentDigest != request.Arrival.Digest ||
                !request.Arrival.HasExactPosition(arrival.Position)) return Invalid(
                 "Arrival observation differs from the requested capsule or exact pose.");
            if (!arrival.SupportVerified || !arrival.ClearanceVerified) return VoxelBackendResult.Reject(
                 VoxelBackendResultCode.TransientNotReady,
                 "Arrival support and clearance have not been verified.");
            // Converts the arrival position to a chunk coordinate using 16-unit cells and floor
            // division. For example, X = 31.9 gives 1 and X = -0.5 gives -1, so negative positions
            // fall into the cell below zero rather than into cell 0.
            var x = Math.Floor(arrival.Position.X / 16d);
            var y = Math.Floor(arrival.Position.Y / 16d);
            var z = Math.Floor(arrival.Position.Z / 16d);
            // The arrival's chunk must be one of the declared closure coordinates.
            if (!request.Closure.Any(coordinate =>
                    coordinate.X == x && coordinate.Y == y && coordinate.Z == z))
                return Invalid("Arrival is outside the declared native closure.");
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Envelope checks: the request must be a Prepare with transaction sequence 0 and a Prepare
        /// body. The session digest, epoch and request sequence must bind it to the receipt. Only
        /// then does it defer to the body-level checks.
        /// </summary>
        public static VoxelBackendResult ValidateStructure(
            NativeRequest request, NativeStageReceipt receipt)
        {
            if (request == null || receipt == null ||
                request.Kind != NativeRequestKind.Prepare ||
                request.TransactionSequence != 0 ||
                !(request.Body is NativePrepareRequest prepare))
            {
                return Invalid("A stage receipt requires its original Prepare envelope.");
            }
            if (request.SessionDigest != prepare.Identity.SessionDigest ||
                request.Epoch != prepare.Identity.Epoch ||
                request.RequestSequence != receipt.RequestSequence)
            {
                return Invalid("Stage receipt does not bind the original request envelope.");
            }
            return ValidateStructure(prepare, receipt);
        }

        /// <summary>
        /// A chunk counts as published only when it is populated and has no pending lightmap or
        /// mesh rebuild. It must not be queued, its render state must equal 2, its applied geometry
        /// revision must equal the requested one, and no user edit may be pending or awaiting
        /// upload.
        /// </summary>
        private static bool Published(NativeLiveChunkObservation observation) =>
            observation.Populated && !observation.NeedsLightmapRebuild &&
            !observation.NeedsMeshRebuild && !observation.InQueue &&
            observation.RenderState == 2 &&
            observation.RequestedGeometryRevision ==
            observation.AppliedGeometryRevision && !observation.UserEditPending &&
            !observation.UserEditAwaitingUpload;

        /// <summary>
        /// Two topologies match when their coordinate and all six directional fields are equal.
        /// </summary>
        private static bool SameTopology(NativeChunkTopology left, NativeChunkTopology right) =>
            left.Coordinate == right.Coordinate && left.Top == right.Top &&
            left.Bottom == right.Bottom && left.Left == right.Left &&
            left.Right == right.Right && left.Forward == right.Forward &&
            left.Back == right.Back;

        /// <summary>
        /// Shorthand for a rejection with the Invalid code.
        /// </summary>
        private static VoxelBackendResult Invalid(string message) => VoxelBackendResult.Reject(
             VoxelBackendResultCode.Invalid, message);
    }

    /// <summary>
    /// Execution-only template projection.
    /// </summary>
    internal sealed class NativeTemplateExecutionPlanV2 : IVoxelTemplateExecutionPlan, IDisposable
    {
        /// <summary>
        /// The fields below hold the plan's state from Take until Dispose. _metadata is the
        /// liveness marker: it is non-null exactly while the plan is usable.
        /// </summary>
        private NativeTemplatePreparationV2? _preparation;
        private FrozenContentRegistry? _content;
        private NativeStorageBudget? _budget;
        private NativeStorageBudget.GrowingReservation? _metadata;
        private ChunkCoord[]? _chunkKeys;
        private OwnedSequence<VoxelTemplateWrite>? _writes;
        private OwnedDictionary<VoxelAddress, VoxelTemplateRead>? _reads;
        private OwnedDictionary<ChunkCoord, uint>? _revisions;
        /// <summary>
        /// Captured when the object is built. Every guarded member compares the current thread
        /// against it.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;

        private NativeTemplateExecutionPlanV2() { }

        /// <summary>
        /// Throws unless the caller runs on the thread that created the plan. It does not check
        /// liveness, so Dispose and iterator disposal can use it after the plan is released.
        /// </summary>
        private void RequireRoot()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Native execution projection belongs to its owner thread.");
        }

        /// <summary>
        /// Checks the owning thread and that Dispose has not run. It then reads the preparation's
        /// read-target count and discards the result, so every guarded access also touches the
        /// preparation.
        /// </summary>
        private void RequireLive()
        {
            RequireRoot();
            if (_metadata == null)
                throw new ObjectDisposedException(nameof(NativeTemplateExecutionPlanV2));
            _ = _preparation!.Intent.ReadTargets.Count;
        }

        public FrozenContentRegistry Content
        {
            get
            {
                RequireLive();
                return _content!;
            }
        }

        public IReadOnlyList<VoxelTemplateWrite> Writes
        {
            get
            {
                RequireLive();
                return _writes!;
            }
        }

        public IReadOnlyDictionary<VoxelAddress, VoxelTemplateRead> Reads
        {
            get
            {
                RequireLive();
                return _reads!;
            }
        }

        public IReadOnlyDictionary<ChunkCoord, uint> ReadRevisions
        {
            get
            {
                RequireLive();
                return _revisions!;
            }
        }

        internal IReadOnlyList<NativeChunkHash> ReadTargets
        {
            get
            {
                RequireLive();
                return _preparation!.Intent.ReadTargets;
            }
        }

        internal IReadOnlyList<ChunkCoord> WriteTargets
        {
            get
            {
                RequireLive();
                return _preparation!.Intent.WriteTargets;
            }
        }
        /// <summary>
        /// Compares by reference, so a different budget with equal state still counts as unbound.
        /// </summary>
        internal bool IsBoundToBudget(NativeStorageBudget budget)
        {
            RequireLive();
            return ReferenceEquals(_budget, budget);
        }

        /// <summary>
        /// Builds the plan from a preparation that is bound to the given budget and whose content
        /// hashes match the frozen registry. It reserves metadata storage, collects the distinct
        /// read chunks and wires up the lazy views. Execution is claimed only after everything else
        /// has succeeded.
        /// </summary>
        internal static NativeTemplateExecutionPlanV2 Take(
            NativeTemplatePreparationV2 preparation, FrozenContentRegistry content,
            NativeStorageBudget budget)
        {
            if (preparation == null || content == null || budget == null)
                throw new ArgumentNullException();
            if (!preparation.IsBoundToBudget(budget) ||
                preparation.ReadFacts.ContentMappingHash != content.MappingHash ||
                preparation.ReadFacts.ContentHash != content.ContentHash)
                throw new ArgumentException("Execution projection requires one exact budget and frozen content mapping.");
            preparation.RequireUnclaimedExecution();
            // Starts with an 8192-byte reservation and grows it below by 16 per read chunk. The
            // checked multiplication turns an overflowing count into an OverflowException, which
            // the finally block answers by releasing the reservation.
            NativeStorageBudget.GrowingReservation? metadata = budget.ReserveGrowing(8192L);
            ChunkCoord[]? chunkKeys = null;
            try
            {
                int chunkCount = preparation.ReadFacts.ChunkCount;
                metadata.Add(checked((long)chunkCount * 16));
                chunkKeys = new ChunkCoord[chunkCount];
                var rows = preparation.ReadFacts.Facts;
                int writeIndex = 0;
                // Collects one key per run of consecutive facts that share a chunk, which expects
                // facts grouped by chunk. For example, facts in chunks A, A, B, C, C give keys A,
                // B, C and writeIndex 3, which must equal ChunkCount.
                for (int index = 0; index < rows.Count; index++)
                {
                    if (index == 0 || rows[index - 1].Address.Chunk != rows[index].Address.Chunk)
                        chunkKeys[writeIndex++] = rows[index].Address.Chunk;
                }
                if (writeIndex != chunkCount)
                    throw new InvalidOperationException("Read chunk inventory changed during projection.");
                var result = new NativeTemplateExecutionPlanV2
                { _preparation = preparation, _content = content, _budget = budget, _chunkKeys = chunkKeys };
                // None of these views copies data. Each one reads the preparation again through
                // its callbacks whenever it is accessed.
                result._writes = new OwnedSequence<VoxelTemplateWrite>(result,
                    owner => owner._preparation!.Intent.Writes.Count, (owner, index) =>
                        owner.WriteAt(index));
                result._reads = new OwnedDictionary<VoxelAddress, VoxelTemplateRead>(result,
                    owner => owner._preparation!.ReadFacts.Facts.Count,
                    (owner, index) => owner.ReadAt(index), TryRead);
                result._revisions = new OwnedDictionary<ChunkCoord, uint>(result,
                    owner => owner._chunkKeys!.Length, (owner, index) => owner.RevisionAt(index), TryRevision);
                // After the claim, ownership of the reservation and the key array moves to the
                // result. Clearing the locals stops the finally block from releasing them.
                preparation.ClaimExecution();
                result._metadata = metadata;
                metadata = null;
                chunkKeys = null;
                return result;
            }
            finally
            {
                // Runs only on failure paths, wiping the partial key array and releasing the
                // reservation so a failed Take keeps no budget.
                if (chunkKeys != null) Array.Clear(chunkKeys, 0, chunkKeys.Length);
                metadata?.Dispose();
            }
        }

        /// <summary>
        /// An invalid content key maps to VoxelValue.Empty instead of a registry lookup.
        /// </summary>
        private VoxelValue Value(ContentKey key) => key.IsValid
            ? new VoxelValue(_content!.Resolve(key)) : VoxelValue.Empty;

        /// <summary>
        /// Projects a stored write into the public form, resolving its content and casting its
        /// quarter-turn yaw to int.
        /// </summary>
        private VoxelTemplateWrite WriteAt(int index)
        {
            NativeTemplateWriteV2 row = _preparation!.Intent.Writes[index];
            return new VoxelTemplateWrite(row.Address, new VoxelTemplateState(Value(row.ContentKey),
                (int)row.YawQuarterTurns, row.Rgba));
        }

        private VoxelTemplateRead ReadValue(NativeTemplateReadV2 row) => new(Value(row.ContentKey),
            row.Reserved, row.SupportsUpperFace, row.ChunkRevision, row.CanReplaceForFoundation);

        private KeyValuePair<VoxelAddress, VoxelTemplateRead> ReadAt(int index)
        {
            NativeTemplateReadV2 row = _preparation!.ReadFacts.Facts[index];
            return new KeyValuePair<VoxelAddress, VoxelTemplateRead>(row.Address, ReadValue(row));
        }

        /// <summary>
        /// Looks up the revision for the chunk at this key position. A missing revision means the
        /// preparation no longer agrees with the keys captured at Take, so it throws.
        /// </summary>
        private KeyValuePair<ChunkCoord, uint> RevisionAt(int index)
        {
            ChunkCoord chunk = _chunkKeys![index];
            if (!_preparation!.ReadFacts.TryGetRevision(chunk, out uint revision))
                throw new InvalidOperationException("Execution revision inventory changed.");
            return new KeyValuePair<ChunkCoord, uint>(chunk, revision);
        }

        /// <summary>
        /// Dictionary lookup used by Reads: a fact found at the address is projected, and an absent
        /// address gives false with a default value.
        /// </summary>
        private static bool TryRead(NativeTemplateExecutionPlanV2 owner,
            VoxelAddress address, out VoxelTemplateRead value)
        {
            if (owner._preparation!.ReadFacts.TryGetFact(address, out NativeTemplateReadV2? row))
            {
                value = owner.ReadValue(row);
                return true;
            }
            value = default;
            return false;
        }
        private static bool TryRevision(NativeTemplateExecutionPlanV2 owner,
            ChunkCoord chunk, out uint value)
        { return owner._preparation!.ReadFacts.TryGetRevision(chunk, out value); }

        /// <summary>
        /// Returns false at the first recorded chunk whose revision in the store differs. A plan
        /// with no read chunks is always current.
        /// </summary>
        public bool IsCurrent(ChunkRevisionStore revisions)
        {
            RequireLive(); if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            foreach (KeyValuePair<ChunkCoord, uint> pair in _revisions!)
                if (revisions.GetRevision(pair.Key) != pair.Value) return false;
            return true;
        }

        /// <summary>
        /// Compares recorded reads with the view. The view's content registry must be the plan's
        /// exact instance both before and after the comparison, or the result is Faulted. Liveness
        /// is checked again after each call into the view, so a plan disposed during those calls
        /// throws instead of returning a stale result.
        /// </summary>
        public VoxelTemplatePlanStatus ValidateReads(IVoxelTemplateReadView view)
        {
            RequireLive(); if (view == null) throw new ArgumentNullException(nameof(view));
            FrozenContentRegistry content = view.Content; RequireLive();
            if (!ReferenceEquals(content, _content)) return VoxelTemplatePlanStatus.Faulted;
            VoxelTemplatePlanStatus result = _preparation!.ReadFacts.CompareValues(view); RequireLive();
            content = view.Content; RequireLive();
            return ReferenceEquals(content, _content) ? result : VoxelTemplatePlanStatus.Faulted;
        }

        /// <summary>
        /// Same bracketing as ValidateReads, but it compares physical values through
        /// ComparePhysicalValues.
        /// </summary>
        internal VoxelTemplatePlanStatus ValidateWorkerPhysicalReads(IVoxelTemplateReadView view)
        {
            RequireLive(); if (view == null) throw new ArgumentNullException(nameof(view));
            FrozenContentRegistry content = view.Content; RequireLive();
            if (!ReferenceEquals(content, _content)) return VoxelTemplatePlanStatus.Faulted;
            VoxelTemplatePlanStatus result =
                _preparation!.ReadFacts.ComparePhysicalValues(view); RequireLive();
            content = view.Content; RequireLive();
            return ReferenceEquals(content, _content) ? result : VoxelTemplatePlanStatus.Faulted;
        }

        /// <summary>
        /// Finds the first read target at the given coordinate and requires the payload's 256-bit
        /// hash to equal that target's recorded hash. It throws if the hash differs or no target
        /// has that coordinate.
        /// </summary>
        internal void RequireWorkerReadImage(ChunkCoord coordinate, byte[] payload)
        {
            RequireLive();
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            IReadOnlyList<NativeChunkHash> targets = _preparation!.Intent.ReadTargets;
            for (int index = 0; index < targets.Count; index++)
            {
                NativeChunkHash target = targets[index];
                if (target.Coordinate != coordinate) continue;
                if (Hash256.Compute(payload) != target.PayloadHash)
                    throw new InvalidOperationException(
                        "Worker native read image differs from the supplied read closure.");
                RequireLive(); return;
            }
            throw new InvalidOperationException(
                "Worker native read chunk is missing from the supplied read closure.");
        }

        /// <summary>
        /// Safe to call more than once: a second call finds _metadata null and returns. The
        /// preparation is disposed and the key array cleared before the reservation is released
        /// last.
        /// </summary>
        public void Dispose()
        {
            RequireRoot();
            if (_metadata == null) return;
            _preparation!.Dispose(); _preparation = null;
            Array.Clear(_chunkKeys!, 0, _chunkKeys!.Length); _chunkKeys = null;
            _content = null; _budget = null; _writes = null; _reads = null; _revisions = null;
            NativeStorageBudget.GrowingReservation metadata = _metadata; _metadata = null;
            metadata.Dispose();
        }

        /// <summary>
        /// Read-only dictionary view whose entries, keys and values are all computed by index from
        /// the owner. Lookups go through the supplied delegate instead of scanning entries, and
        /// every member checks that the owner is still live.
        /// </summary>
        private sealed class OwnedDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
        {
            private readonly NativeTemplateExecutionPlanV2 _owner;
            private readonly Lookup<TKey, TValue> _lookup;
            private readonly OwnedSequence<KeyValuePair<TKey, TValue>> _entries;
            private readonly OwnedSequence<TKey> _keys;
            private readonly OwnedSequence<TValue> _values;
            internal OwnedDictionary(NativeTemplateExecutionPlanV2 owner,
                Func<NativeTemplateExecutionPlanV2, int> count,
                Func<NativeTemplateExecutionPlanV2, int, KeyValuePair<TKey, TValue>> at,
                Lookup<TKey, TValue> lookup)
            {
                _owner = owner; _lookup = lookup;
                _entries = new(owner, count, at);
                // Keys and values call the entry projection again for each index, so each key or
                // value read rebuilds the whole pair.
                _keys = new(owner, count, (current, index) => at(current, index).Key);
                _values = new(owner, count, (current, index) => at(current, index).Value);
            }
            public int Count => _entries.Count;
            public IEnumerable<TKey> Keys { get { _owner.RequireLive(); return _keys; } }
            public IEnumerable<TValue> Values { get { _owner.RequireLive(); return _values; } }
            /// <summary>
            /// Goes through TryGetValue, so a missing key throws KeyNotFoundException after the
            /// liveness check.
            /// </summary>
            public TValue this[TKey key] =>
                TryGetValue(key, out TValue value) ? value : throw new KeyNotFoundException();
            public bool ContainsKey(TKey key) { _owner.RequireLive(); return _lookup(_owner, key, out _); }
            public bool TryGetValue(TKey key, out TValue value) { _owner.RequireLive(); return _lookup(_owner, key, out value); }
            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _entries.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
        private delegate bool Lookup<TKey, TValue>(NativeTemplateExecutionPlanV2 owner, TKey key, out TValue value);
        /// <summary>
        /// Read-only list over the owner whose count and items come from delegates each time they
        /// are read. The list therefore follows the preparation's current contents rather than a
        /// snapshot.
        /// </summary>
        private sealed class OwnedSequence<T> : IReadOnlyList<T>
        {
            internal readonly NativeTemplateExecutionPlanV2 Owner;
            private readonly Func<NativeTemplateExecutionPlanV2, int> _count;
            private readonly Func<NativeTemplateExecutionPlanV2, int, T> _at;
            internal OwnedSequence(NativeTemplateExecutionPlanV2 owner,
                Func<NativeTemplateExecutionPlanV2, int> count,
                Func<NativeTemplateExecutionPlanV2, int, T> at)
            { Owner = owner; _count = count; _at = at; }
            public int Count { get { Owner.RequireLive(); return _count(Owner); } }
            /// <summary>
            /// The uint cast also rejects negative indexes: -1 becomes 4294967295, which is never
            /// below Count.
            /// </summary>
            public T this[int index] { get { Owner.RequireLive(); if ((uint)index >= Count) throw new ArgumentOutOfRangeException(nameof(index)); return _at(Owner, index); } }
            public IEnumerator<T> GetEnumerator()
            { Owner.RequireLive(); return new Iterator<T>(this); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Enumerator over an OwnedSequence that reads Count and items through the sequence on
        /// every step, so each step also checks that the owner is live.
        /// </summary>
        private sealed class Iterator<T> : IEnumerator<T>
        {
            private readonly OwnedSequence<T> _source;
            private int _index = -1; private bool _disposed;
            internal Iterator(OwnedSequence<T> source) => _source = source;
            public bool MoveNext()
            {
                _source.Owner.RequireLive(); if (_disposed) throw new ObjectDisposedException(nameof(Iterator<T>));
                // The index stops advancing at Count, so calling MoveNext again after the end
                // keeps returning false.
                if (_index < _source.Count) _index++;
                return _index < _source.Count;
            }
            public T Current
            {
                // Throws before the first MoveNext, after the end, or after disposal. Otherwise it
                // reads through the sequence indexer.
                get { _source.Owner.RequireLive(); if (_disposed || (uint)_index >= _source.Count) throw new InvalidOperationException(); return _source[_index]; }
            }
            object System.Collections.IEnumerator.Current => Current;
            public void Reset()
            { _source.Owner.RequireLive(); if (_disposed) throw new ObjectDisposedException(nameof(Iterator<T>)); _index = -1; }
            /// <summary>
            /// Checks only the owning thread, not liveness, so a foreach whose plan was disposed
            /// inside the loop can still dispose its enumerator.
            /// </summary>
            public void Dispose() { _source.Owner.RequireRoot(); _disposed = true; }
        }
    }
}
