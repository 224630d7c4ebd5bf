/*
 * Holds worker-produced chunk payloads and drives the publish-and-prove lifecycle of a prepared
 * voxel source import. NativeOwnedPreparedPayloadBatchV2 stores up to 256 before/prepared byte
 * arrays and their allocation owners against a budget reservation. It exposes only coordinates and
 * hash digests, and zeroes and releases everything on Dispose. NativeTemplateWorkerSourceImportV2
 * wraps an IPreparedVoxelMutation in a state machine: Apply, then BeginPublication and
 * VerifyPublishedReadImages (Accept runs both). Each proof step checks that the bound chunks are
 * unchanged by object identity, contentVersion and a rehashed full image. Both types are bound to
 * the thread that created them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal readonly struct NativePreparedDigestV2
    {
        internal NativePreparedDigestV2(ChunkCoord coordinate, Hash256 beforeHash, Hash256 preparedHash)
        {
            Coordinate = coordinate;
            BeforeHash = beforeHash;
            PreparedHash = preparedHash;
        }

        public ChunkCoord Coordinate { get; }
        public Hash256 BeforeHash { get; }
        public Hash256 PreparedHash { get; }
    }

    /// <summary>
    /// Structured, named, bounded V2 output from a worker. The result is
    /// byte-free and closer-contained; full before/after arrays stay internal.
    /// </summary>
    internal sealed class NativeOwnedPreparedPayloadBatchV2 :
        IReadOnlyList<NativePreparedDigestV2>, IDisposable
    {
        /// <summary>
        /// Set to null on Dispose; RequireLive treats null as disposed.
        /// </summary>
        private NativeStorageBudget.GrowingReservation _storage;
        private Row[] _rows;
        private int _filled;
        /// <summary>
        /// Captured at construction and checked by every member, so the batch must be created,
        /// filled, read and disposed on one thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        private NativeOwnedPreparedPayloadBatchV2(NativeStorageBudget.GrowingReservation storage, int count)
        {
            _storage = storage;
            _rows = new Row[count];
        }

        internal static NativeOwnedPreparedPayloadBatchV2 Create(int count,
            NativeStorageBudget budget)
        {
            // Count must be 1..256 and the budget non-null; either failure throws
            // ArgumentOutOfRangeException.
            if (budget == null || count <= 0 || count > 256)
                throw new ArgumentOutOfRangeException("count");
            // Reserves a fixed 4096 plus 256 per row, so 10 rows reserve 6656. If construction
            // throws, the reservation is released before the exception is rethrown.
            var storage = budget.ReserveGrowing(checked(4096L + (long)count * 256L));
            try { return new NativeOwnedPreparedPayloadBatchV2(storage, count); }
            catch { storage.Dispose(); throw; }
        }

        private void RequireLive()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("V2 projected payload batch belongs to its worker thread.");
            if (_storage == null) throw new ObjectDisposedException(nameof(NativeOwnedPreparedPayloadBatchV2));
        }

        public int Count { get { RequireLive(); return _filled; } }
        public NativePreparedDigestV2 this[int index]
        {
            get
            {
                RequireLive();
                // The unsigned cast rejects negative indices in the same comparison.
                if ((uint)index >= (uint)_filled) throw new ArgumentOutOfRangeException(nameof(index));
                return _rows[index].Digest;
            }
        }

        internal void Add(ChunkCoord coordinate, byte[] before,
            NativeStorageBudget.PayloadAllocation beforeOwner, byte[] prepared,
            NativeStorageBudget.PayloadAllocation preparedOwner)
        {
            RequireLive();
            // Rows are append-only. Adding past the count given to Create, or with any null part,
            // throws without storing anything.
            if (_filled == _rows.Length || before == null || prepared == null ||
                beforeOwner == null || preparedOwner == null)
                throw new InvalidOperationException("V2 projected payload row is incomplete or over capacity.");
            // Hashes are taken at Add time from the arrays as passed. The batch keeps references
            // to those arrays, so later writes to them do not update the digests.
            var digest = new NativePreparedDigestV2(coordinate,
                Hash256.Compute(before), Hash256.Compute(prepared));
            _rows[_filled++] = new Row { Digest = digest, Before = before,
                BeforeOwner = beforeOwner, Prepared = prepared, PreparedOwner = preparedOwner };
        }

        public IEnumerator<NativePreparedDigestV2> GetEnumerator()
        {
            // Each step goes through Count and the indexer, so enumeration re-checks the thread
            // and disposal on every item.
            for (int item = 0; item < Count; item++) yield return this[item];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// A second Dispose finds _storage null and returns.
        /// </summary>
        public void Dispose()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("V2 projected payload disposal belongs to its worker thread.");
            var storage = _storage;
            if (storage == null) return;
            // Fields are nulled before any row is freed, so later access sees the batch as
            // disposed even if freeing throws.
            _storage = null;
            var rows = _rows;
            _rows = null;
            // The reservation is released in finally even if a row's cleanup throws.
            try
            {
                for (int item = 0; item < _filled; item++)
                {
                    var row = rows[item];
                    rows[item] = default;
                    // Zeroes both byte arrays before their allocations are returned.
                    Array.Clear(row.Before, 0, row.Before.Length);
                    Array.Clear(row.Prepared, 0, row.Prepared.Length);
                    row.PreparedOwner.Dispose();
                    row.BeforeOwner.Dispose();
                }
            }
            finally { storage.Dispose(); }
        }

        private struct Row
        {
            internal NativePreparedDigestV2 Digest;
            internal byte[] Before;
            internal byte[] Prepared;
            internal NativeStorageBudget.PayloadAllocation BeforeOwner;
            internal NativeStorageBudget.PayloadAllocation PreparedOwner;
        }
    }

    /// <summary>
    /// Retained, byte-free source import proof. Source hashes were computed by
    /// the worker from exact VoxelChunk objects; complete images never cross a
    /// public result. The owner can publish through the prepared adapter, then
    /// reread the already-resident chunks to prove post-publish full images.
    /// </summary>
    internal sealed class NativeTemplateWorkerSourceImportV2 : IDisposable
    {
        private readonly VoxelPlayEnvironment _nativeEnvironment;
        private readonly VoxelPlay4Backend _backend;
        private readonly NativeStorageBudget _budget;
        private readonly NativeDeadline _deadline;
        private IPreparedVoxelMutation _mutation;
        private NativeTemplateWorkerSourceImagesV2 _images;
        private IDisposable[] _resident;
        private VoxelChunk[] _boundChunks;
        /// <summary>
        /// Entry i of _boundChunks and _preparedVersions pairs with entry i of _images: the chunk
        /// object expected at that coordinate and its contentVersion before publication.
        /// </summary>
        private int[] _preparedVersions;
        private IDisposable _metadata;
        /// <summary>
        /// States: 0 created, 1 applied successfully, 2 completed, 5 published images verified, 3
        /// after any failure or an unverified rollback, 4 released.
        /// </summary>
        private int _state;
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        internal NativeTemplateWorkerSourceImportV2(IPreparedVoxelMutation mutation,
            NativeTemplateWorkerSourceImagesV2 images, IDisposable[] resident,
            VoxelChunk[] boundChunks, int[] preparedVersions, IDisposable metadata,
            VoxelPlay4Backend backend, NativeStorageBudget budget, NativeDeadline deadline,
            VoxelPlayEnvironment nativeEnvironment)
        { _mutation = mutation; _images = images; _resident = resident;
          _boundChunks = boundChunks; _preparedVersions = preparedVersions; _metadata = metadata;
          _backend = backend; _budget = budget; _deadline = deadline; _nativeEnvironment = nativeEnvironment; }

        /// <summary>
        /// For each recorded image, checks the deadline, that the backend still maps the coordinate
        /// to the same chunk object, and that contentVersion equals the prepared value (plus one
        /// once accepted). It then checks that a fresh paid capture hashes to the recorded payload
        /// hash. Identity and version are checked again after the capture, so a change during it is
        /// caught.
        /// </summary>
        private void RequireFullReadImages(bool accepted)
        {
            for (int item = 0; item < _images.Count; item++)
            {
                if (_deadline.IsExpired)
                    throw new TimeoutException("V2 source image proof deadline expired.");
                NativeChunkHash recorded = _images.HashAt(item);
                if (!_backend.IsExactSourceImportChunk(recorded.Coordinate, _boundChunks[item]))
                    throw new InvalidOperationException("V2 source import chunk object changed.");
                int expectedVersion = accepted ? _preparedVersions[item] + 1 :
                    _preparedVersions[item];
                if (_boundChunks[item].contentVersion != expectedVersion)
                    throw new InvalidOperationException("V2 source import chunk version changed.");
                var capture = _backend.CaptureChunkHashPaid(recorded.Coordinate, _budget,
                    out Hash256 hash);
                if (!capture.IsSuccess || hash != recorded.PayloadHash)
                    throw new InvalidOperationException("V2 source import full native read image changed.");
                if (!_backend.IsExactSourceImportChunk(recorded.Coordinate, _boundChunks[item]))
                    throw new InvalidOperationException("V2 source import chunk object changed during capture.");
                if (_boundChunks[item].contentVersion != expectedVersion)
                    throw new InvalidOperationException("V2 source import chunk version changed during capture.");
                if (_deadline.IsExpired)
                    throw new TimeoutException("V2 source image proof deadline expired.");
            }
        }
        private void RequireOwner()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("V2 source import belongs to its native owner thread.");
            // State 4 means Release has run, and every caller of this check rejects it.
            if (_state == 4) throw new ObjectDisposedException(nameof(NativeTemplateWorkerSourceImportV2));
        }
        public VoxelBackendResult Apply()
        {
            RequireOwner();
            // A failed result leaves the state at 0, while an exception moves it to 3.
            if (_state != 0) throw new InvalidOperationException("V2 source import can Apply only once.");
            try
            {
                var result = _mutation.Apply();
                if (result.IsSuccess) _state = 1;
                return result;
            }
            catch { _state = 3; throw; }
        }
        /// <summary>
        /// Runs both publication steps back to back.
        /// </summary>
        public void Accept()
        {
            BeginPublication();
            VerifyPublishedReadImages();
        }
        public void BeginPublication()
        {
            RequireOwner();
            if (_state != 1) throw new InvalidOperationException("V2 source import requires a successful Apply.");
            // Before Complete, each chunk must still show its prepared version and its recorded
            // image.
            try { RequireFullReadImages(accepted: false); }
            catch { _state = 3; throw; }
            // The state becomes 2 as soon as Complete returns, before the evidence is checked. A
            // later failure then lands in 3, and Dispose will refuse to roll back.
            try { _mutation.Complete(); _state = 2; }
            catch { _state = 3; throw; }
            try { RequirePublicationEvidence(); }
            catch { _state = 3; throw; }
        }
        private void RequirePublicationEvidence()
        {
            // Publication counts only if the mutation implements
            // INativeMutationPublicationEvidence, reports completion and reports no fault.
            var evidence = _mutation as INativeMutationPublicationEvidence;
            if (evidence == null || !evidence.NativePublicationCompleted ||
                evidence.NativePublicationFaulted)
                throw new InvalidOperationException("V2 source import native publication was not clean.");
        }
        public void VerifyPublishedReadImages()
        {
            RequireOwner();
            // Verification may be repeated from state 5, and it re-proves the images each time.
            if (_state != 2 && _state != 5)
                throw new InvalidOperationException("V2 source image verification requires its accepted publication.");
            // After publication, each chunk's contentVersion must be exactly one above its
            // prepared value while its hash still matches the recorded one.
            try { RequirePublicationEvidence(); RequireFullReadImages(accepted: true); }
            catch { _state = 3; throw; }
            _state = 5;
        }
        public void Dispose()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException("V2 source import disposal belongs to its native owner thread.");
            // A repeated Dispose after release returns without doing anything.
            if (_state == 4) return;
            // Before Complete, disposal rolls the mutation back. The rollback must report itself
            // verified; otherwise the state becomes 3 and the throw below follows.
            if (_state == 0 || _state == 1)
            {
                try { _mutation.Rollback(); }
                catch { _state = 3; throw; }
                var verified = _mutation as IVoxelMutationRollbackVerification;
                if (verified == null || !verified.IsRollbackVerified) _state = 3;
            }
            // Once Complete() has been called, the mutation has published or faulted
            // in the backend; it must never be rolled back from this native owner.
            if (_state == 2 || _state == 3 || _state == 5)
                throw new InvalidOperationException("Accepted or uncertain V2 source state requires joined native retirement proof.");
            // Reached only from state 0 or 1 after a verified rollback.
            Release();
        }
        public void Retire(NativeWorkerRetirementProof proof)
        {
            RequireOwner();
            if (proof == null) throw new ArgumentNullException(nameof(proof));
            // Retire is the release path for states 2, 3 and 5. It first requires proof that
            // native work for this environment has retired.
            proof.RequireRetired(_nativeEnvironment);
            _backend.RetireClosedSourceImportMutation(_mutation);
            Release();
        }
        private void Release()
        {
            // The state is set to 4 first, so later calls see the object as released even if a
            // dispose below throws.
            _state = 4;
            try { _images.Dispose(); }
            finally
            {
                // The resident handles are disposed in finally even if disposing the images
                // throws; null entries are skipped.
                for (int item = 0; item < _resident.Length; item++) _resident[item]?.Dispose();
                Array.Clear(_resident, 0, _resident.Length);
                _resident = null;
                Array.Clear(_boundChunks, 0, _boundChunks.Length);
                _boundChunks = null;
                Array.Clear(_preparedVersions, 0, _preparedVersions.Length);
                _preparedVersions = null;
                _metadata.Dispose(); _metadata = null; _mutation = null; _images = null;
            }
        }
    }
}
