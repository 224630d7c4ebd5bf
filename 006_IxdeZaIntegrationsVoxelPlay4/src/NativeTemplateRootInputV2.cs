/*
 * Captures, on one thread within one Unity frame, every chunk image a template plan reads, hashes
 * each one and encodes a preparation that references those hashes. Create sorts the plan's read
 * addresses and chunk coordinates, captures each chunk image against the shared budget, builds and
 * encodes the preparation, then re-checks the live chunks before returning. Each later accessor
 * requires the same thread and frame, an undisposed instance, and a plan and backend that still
 * share one content object. RequireReadImages re-hashes the live chunks against the captured
 * digests to detect changes since capture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class NativeTemplateRootInputV2 : IDisposable
    {
        private readonly VoxelTemplatePlan _plan;
        private readonly VoxelPlay4Backend _backend;
        private readonly NativeStorageBudget _budget;
        /// <summary>
        /// Captured at construction; RequireCurrent rejects another thread or any later frame, so
        /// the instance is usable only in the frame that made it.
        /// </summary>
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        /// <summary>
        /// _hashes and _images are parallel and in sorted coordinate order; _readAddresses is
        /// sorted by chunk X, Y, Z, then local index.
        /// </summary>
        private NativeChunkHash[] _hashes;
        private NativeTemplateSourceImageV2[] _images;
        private VoxelAddress[] _readAddresses;
        private NativeTemplateV2Encoding _encoding;
        private IDisposable _metadata;

        private NativeTemplateRootInputV2(VoxelTemplatePlan plan, VoxelPlay4Backend backend,
            NativeStorageBudget budget, NativeChunkHash[] hashes, NativeTemplateSourceImageV2[] images,
            VoxelAddress[] addresses, NativeTemplateV2Encoding encoding, IDisposable metadata)
        {
            _plan = plan; _backend = backend; _budget = budget; _hashes = hashes; _images = images;
            _readAddresses = addresses; _encoding = encoding; _metadata = metadata;
        }

        public static NativeTemplateRootInputV2 Create(VoxelTemplatePlan plan, VoxelPlay4Backend backend,
            NativeStorageBudget budget)
        {
            if (plan == null || backend == null || budget == null) throw new ArgumentNullException();
            if (!ReferenceEquals(plan.Content, backend.Content)) throw new InvalidOperationException("V2 root input changed its frozen native content.");
            // Reservation is 1024 + 160 per read chunk + 32 per read address; e.g. 4 chunks and
            // 100 addresses reserve 4864 bytes.
            long metadataLength = checked(1024L + 160L * (long)plan.ReadRevisions.Count + 32L * (long)plan.Reads.Count);
            IDisposable metadata;
            if (!budget.TryReserve(metadataLength, out metadata))
                throw new InvalidOperationException("V2 root input metadata capacity is unavailable.");
            NativeChunkHash[] hashes = null; NativeTemplateSourceImageV2[] images = null;
            VoxelAddress[] addresses = null; ChunkCoord[] coordinates = null;
            NativeTemplatePreparationV2 preparation = null; NativeTemplateV2Encoding encoding = null;
            NativeTemplateRootInputV2 result = null;
            try
            {
                addresses = new VoxelAddress[plan.Reads.Count];
                int index = 0; foreach (VoxelAddress address in plan.Reads.Keys) addresses[index++] = address;
                // Sorting by chunk X, Y, Z, then LocalIndex gives an order that doesn't depend on
                // dictionary enumeration.
                Array.Sort(addresses, delegate(VoxelAddress left, VoxelAddress right)
                {
                    int c = left.Chunk.X.CompareTo(right.Chunk.X); if (c == 0) c = left.Chunk.Y.CompareTo(right.Chunk.Y);
                    if (c == 0) c = left.Chunk.Z.CompareTo(right.Chunk.Z); return c != 0 ? c : left.LocalIndex.CompareTo(right.LocalIndex);
                });
                hashes = new NativeChunkHash[plan.ReadRevisions.Count]; images = new NativeTemplateSourceImageV2[hashes.Length];
                coordinates = new ChunkCoord[hashes.Length]; index = 0;
                foreach (ChunkCoord coordinate in plan.ReadRevisions.Keys) coordinates[index++] = coordinate;
                // Coordinates use their default sort order, which fixes the order of hashes and
                // images; the captured bytes are capped at 64 MiB in total.
                Array.Sort(coordinates); index = 0; long physicalTotal = 0L;
                foreach (ChunkCoord coordinate in coordinates)
                {
                    byte[] image; NativeStorageBudget.PayloadAllocation allocation;
                    VoxelBackendResult result0 = backend.CaptureChunkImagePaid(coordinate, budget, out image, out allocation);
                    if (!result0.IsSuccess) throw new InvalidOperationException("V2 root read image is unavailable: " + result0.Message);
                    try
                    {
                        physicalTotal = checked(physicalTotal + (long)image.Length);
                        if (physicalTotal > 67108864L)
                            throw new InvalidOperationException("V2 full read-image set exceeds its logical transfer bound.");
                        NativeTemplateSourceImageV2 wrapped = new NativeTemplateSourceImageV2(coordinate, image, allocation);
                        // Once wrapped, the image and allocation belong to the wrapper; nulling
                        // the locals keeps the inner finally from zeroing or releasing them, while
                        // a throw before this point zeroes the captured bytes and releases the
                        // allocation.
                        images[index] = wrapped; allocation = null; image = null;
                        hashes[index++] = new NativeChunkHash(coordinate, wrapped.Digest);
                    }
                    finally { if (image != null) Array.Clear(image, 0, image.Length); if (allocation != null) allocation.Dispose(); }
                }
                // The preparation only feeds the encoding and is never nulled, so the finally
                // disposes it on success as well as on failure.
                preparation = NativeTemplatePreparationV2.FromPlan(plan, hashes, budget);
                encoding = NativeTemplatePreparationV2Codec.Encode(preparation, budget);
                // The instance takes over the arrays, encoding and metadata, and the locals are
                // nulled so cleanup skips them; RequireReadImages then confirms no chunk changed
                // during capture, and a failure there disposes the instance in finally.
                result = new NativeTemplateRootInputV2(plan, backend, budget, hashes, images, addresses, encoding, metadata);
                hashes = null; images = null; addresses = null; encoding = null; metadata = null;
                result.RequireReadImages();
                NativeTemplateRootInputV2 output = result; result = null; return output;
            }
            finally
            {
                // Nested finally blocks release each remaining resource even if an earlier Dispose
                // throws.
                if (result != null) result.Dispose();
                try { if (preparation != null) preparation.Dispose(); }
                finally
                {
                    try { if (encoding != null) encoding.Dispose(); }
                    finally
                    {
                        if (hashes != null) Array.Clear(hashes, 0, hashes.Length);
                        if (images != null) { foreach (NativeTemplateSourceImageV2 internalValue in images) if (internalValue != null) internalValue.Dispose(); Array.Clear(images, 0, images.Length); }
                        if (coordinates != null) Array.Clear(coordinates, 0, coordinates.Length);
                        if (addresses != null) Array.Clear(addresses, 0, addresses.Length);
                        if (metadata != null) metadata.Dispose();
                    }
                }
            }
        }

        private void RequireCurrent()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId || _frame != Time.frameCount)
                throw new InvalidOperationException("V2 root input changed authority thread or frame.");
            if (_metadata == null || _encoding == null) throw new ObjectDisposedException("NativeTemplateRootInputV2");
            // Plan and backend must still reference the content object compared in Create.
            if (!ReferenceEquals(_plan.Content, _backend.Content)) throw new InvalidOperationException("V2 root input changed frozen native content.");
        }

        public Hash256 Digest { get { RequireCurrent(); return _encoding.Digest; } }
        public int Length { get { RequireCurrent(); return _encoding.Length; } }
        public int ReadAddressCount { get { RequireCurrent(); return _readAddresses.Length; } }
        public VoxelAddress ReadAddressAt(int index) { RequireCurrent(); return _readAddresses[index]; }
        public int SourceImageCount { get { RequireCurrent(); return _images.Length; } }
        public ChunkCoord SourceImageCoordinateAt(int index) { RequireCurrent(); return _images[index].Coordinate; }
        public Hash256 SourceImageHashAt(int index) { RequireCurrent(); return _images[index].Digest; }
        public int SourceImageLengthAt(int index) { RequireCurrent(); return _images[index].Length; }
        public void CopySourceImageAt(int index, byte[] admittedDestination, int offset)
        { RequireCurrent(); _images[index].CopyTo(admittedDestination, offset); RequireCurrent(); }
        public void CopyTo(byte[] admittedDestination, int offset) { RequireCurrent(); _encoding.CopyTo(admittedDestination, offset); }

        public void RequireReadImages()
        {
            RequireReadImagesCore(NativeTemplateImageValidation.Active);
        }

        internal void RequireReadImagesReadOnly()
        {
            RequireReadImagesCore(NativeTemplateImageValidation.BoundReadOnly);
        }

        /// <summary>
        /// Active uses the backend's normal paid hash capture, BoundReadOnly its read-only variant,
        /// and any other value throws; each captured digest must equal the chunk's current hash,
        /// and a changed chunk count also throws.
        /// </summary>
        private void RequireReadImagesCore(NativeTemplateImageValidation validation)
        {
            if (validation != NativeTemplateImageValidation.Active &&
                validation != NativeTemplateImageValidation.BoundReadOnly)
                throw new ArgumentOutOfRangeException("validation");
            RequireCurrent();
            if (_hashes.Length != _plan.ReadRevisions.Count) throw new InvalidOperationException("V2 root read inventory changed.");
            foreach (NativeChunkHash item in _hashes)
            {
                Hash256 current; VoxelBackendResult result = validation ==
                    NativeTemplateImageValidation.BoundReadOnly
                    ? _backend.CaptureChunkHashReadOnlyPaid(item.Coordinate, _budget, out current)
                    : _backend.CaptureChunkHashPaid(item.Coordinate, _budget, out current);
                if (!result.IsSuccess || current != item.PayloadHash) throw new InvalidOperationException("V2 root full native read image changed.");
            }
            RequireCurrent();
        }

        /// <summary>
        /// The thread check precedes the disposed check, so Dispose from another thread throws even
        /// after disposal; the frame isn't checked, so a later frame may dispose. Images, then
        /// encoding, then metadata are released, each in the finally of the one before.
        /// </summary>
        public void Dispose()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("V2 root input changed authority thread on disposal.");
            if (_metadata == null) return;
            NativeTemplateV2Encoding encoding = _encoding; _encoding = null;
            IDisposable metadata = _metadata; _metadata = null;
            NativeTemplateSourceImageV2[] images = _images; _images = null;
            Array.Clear(_hashes, 0, _hashes.Length); _hashes = null;
            Array.Clear(_readAddresses, 0, _readAddresses.Length); _readAddresses = null;
            try { foreach (NativeTemplateSourceImageV2 image in images) image.Dispose(); }
            finally { Array.Clear(images, 0, images.Length); try { encoding.Dispose(); } finally { metadata.Dispose(); } }
        }
    }
}
