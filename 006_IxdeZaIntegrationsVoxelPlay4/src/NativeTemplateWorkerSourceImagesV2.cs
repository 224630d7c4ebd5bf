/*
 * Holds received source chunk images as budget-backed byte buffers, each paired with its
 * coordinate and hash. FromRoot checks the inventory bounds, reserves metadata and one payload
 * allocation per image, then copies each image and checks it against the root's recorded hash.
 * Take moves every resource into a new instance bound to the same budget and deadline, which
 * leaves the old one inert. Each accessor goes through RequireLive (creating thread, not disposed,
 * deadline live). Dispose zeroes the buffers before it releases allocations and metadata.
 */
using System;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The received source images as independently owned payload storages.
    /// </summary>
    internal sealed class NativeTemplateWorkerSourceImagesV2 : IDisposable
    {
        private readonly NativeStorageBudget _budget;
        private readonly NativeDeadline _deadline;
        /// <summary>
        /// Null means disposed or already moved out by Take; RequireLive and Dispose both key off
        /// it.
        /// </summary>
        private IDisposable _metadata;
        private NativeStorageBudget.PayloadAllocation[] _allocations;
        private byte[][] _payloads;
        private NativeChunkHash[] _hashes;
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Creates empty slots; FromRoot fills them one by one, and Dispose skips slots that are
        /// still null.
        /// </summary>
        private NativeTemplateWorkerSourceImagesV2(int count, NativeStorageBudget budget,
            NativeDeadline deadline, IDisposable metadata)
        {
            _budget = budget;
            _deadline = deadline;
            _metadata = metadata;
            _allocations = new NativeStorageBudget.PayloadAllocation[count];
            _payloads = new byte[count][];
            _hashes = new NativeChunkHash[count];
        }

        private NativeTemplateWorkerSourceImagesV2(NativeStorageBudget budget, NativeDeadline deadline,
            IDisposable metadata,
            NativeStorageBudget.PayloadAllocation[] allocations, byte[][] payloads,
            NativeChunkHash[] hashes)
        {
            _budget = budget;
            _deadline = deadline;
            _metadata = metadata;
            _allocations = allocations;
            _payloads = payloads;
            _hashes = hashes;
        }

        /// <summary>
        /// Wraps already-copied allocations, payloads and hashes; ownership passes
        /// to the new instance.
        /// </summary>
        internal static NativeTemplateWorkerSourceImagesV2 TakeCopied(NativeStorageBudget budget,
            NativeDeadline deadline,
            IDisposable metadata,
            NativeStorageBudget.PayloadAllocation[] allocations, byte[][] payloads,
            NativeChunkHash[] hashes)
        {
            // Adopts the arrays as given. Dispose walks payloads and indexes allocations at the
            // same positions, so allocations must be at least as long as payloads.
            return new NativeTemplateWorkerSourceImagesV2(
                budget, deadline, metadata, allocations, payloads, hashes);
        }

        /// <summary>
        /// Copies and hashes every source image of the root. On failure each acquired
        /// allocation disposes its storage and releases its reservation. On success
        /// the returned instance owns the image slots.
        /// </summary>
        internal static NativeTemplateWorkerSourceImagesV2 FromRoot(NativeTemplateRootInputV2 root, NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (root == null || budget == null || deadline == null) throw new ArgumentNullException();
            if (deadline.IsExpired) throw new TimeoutException("V2 source receive deadline expired.");

            int count = root.SourceImageCount;
            // Accepts between 1 and 256 images.
            if (count == 0 || count > 256)
                throw new InvalidOperationException("V2 source receive inventory is unbounded.");

            long total = 0L;
            for (int i = 0; i < count; i++)
            {
                int length = root.SourceImageLengthAt(i);
                // The sum is checked, and the bound is tested after adding each image. For
                // example, lengths 1000 and 2000 give a total of 3000, which is within the
                // 67,108,864 limit, while a zero or negative length fails at once.
                total = checked(total + length);
                if (length <= 0 || total > 67108864L)
                    throw new InvalidOperationException("V2 source image set exceeds its logical bound.");
            }

            // Reserve metadata for the validated receive inventory.
            IDisposable metadata;
            // For three images the reservation is 1024 + 3 × 160 = 1504.
            if (!budget.TryReserve(checked(1024L + count * 160L), out metadata))
                throw new InvalidOperationException("V2 source receive metadata budget exhausted.");

            NativeTemplateWorkerSourceImagesV2 result = null;
            try
            {
                result = new NativeTemplateWorkerSourceImagesV2(count, budget, deadline, metadata);
                // Ownership of the reservation now sits with result, whose Dispose in the finally
                // block releases it on failure.
                metadata = null;
                // Ordinal-agreement guard before any image commitment.
                root.RequireReadImages();

                // Every allocation is reserved before any copy, so a budget shortfall fails before
                // any bytes move; entries already reserved are released through result.Dispose.
                for (int i = 0; i < count; i++)
                    result._allocations[i] = budget.ReservePayloadAllocation(
                        root.SourceImageLengthAt(i));

                // Copy and hash one image at a time under the receive deadline.
                for (int i = 0; i < count; i++)
                {
                    if (deadline.IsExpired) throw new TimeoutException("V2 source receive deadline expired.");

                    // The buffer goes into its slot before the copy, so a failure after this point
                    // still has it zeroed by Dispose.
                    byte[] image = result._allocations[i].CreateBuffer();
                    result._payloads[i] = image;
                    root.CopySourceImageAt(i, image, 0);

                    Hash256 got = Hash256.Compute(image);
                    if (got != root.SourceImageHashAt(i))
                        throw new InvalidOperationException(
                            "V2 received source image differs from its root hash.");

                    // The recorded hash is the one computed from the copied bytes, which has just
                    // been shown equal to the root's.
                    result._hashes[i] = new NativeChunkHash(root.SourceImageCoordinateAt(i), got);
                }

                root.RequireReadImages();
                if (deadline.IsExpired) throw new TimeoutException("V2 source receive deadline expired.");

                // Clearing result before returning keeps the finally block from disposing the
                // committed instance.
                NativeTemplateWorkerSourceImagesV2 committed = result; result = null;
                return committed;
            }
            finally { result?.Dispose(); metadata?.Dispose(); }
        }

        private void RequireLive()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException(
                    "V2 source images belong to the receiving owner thread.");

            if (_metadata == null) throw new ObjectDisposedException(nameof(NativeTemplateWorkerSourceImagesV2));
            if (_deadline.IsExpired) throw new TimeoutException("V2 source receive deadline expired.");
        }

        internal int Count { get { RequireLive(); return _payloads.Length; } }

        /// <summary>
        /// The index relies on the array bounds alone.
        /// </summary>
        internal NativeChunkHash HashAt(int index) { RequireLive(); return _hashes[index]; }

        internal void RequireContext(NativeStorageBudget budget, NativeDeadline deadline)
        {
            RequireLive();
            // Identity, not equality: an equivalent but distinct budget or deadline is still
            // rejected.
            if (!ReferenceEquals(_budget, budget) || !ReferenceEquals(_deadline, deadline))
                throw new InvalidOperationException(
                    "V2 source images belong to another budget or deadline.");
        }

        /// <summary>
        /// Rehashes the stored bytes on every call and returns the stored array itself, not a copy.
        /// </summary>
        internal byte[] RequirePayloadAt(int index, NativeChunkHash expected)
        {
            RequireLive();
            // The expected read target must match both the recorded and the recomputed digest.
            if (_hashes[index].Coordinate != expected.Coordinate
                || _hashes[index].PayloadHash != expected.PayloadHash
                || Hash256.Compute(_payloads[index]) != expected.PayloadHash)
                throw new InvalidOperationException("V2 source image changed after receive.");

            return _payloads[index];
        }

        /// <summary>
        /// After this call the original has null fields, so later access throws
        /// ObjectDisposedException and its Dispose returns early.
        /// </summary>
        internal NativeTemplateWorkerSourceImagesV2 Take(NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            RequireContext(budget, deadline);
            NativeTemplateWorkerSourceImagesV2 result = new NativeTemplateWorkerSourceImagesV2(
                _budget, _deadline, _metadata, _allocations, _payloads, _hashes);
            _metadata = null; _allocations = null; _payloads = null; _hashes = null;
            return result;
        }

        // Copies one image into a caller buffer that must hold it whole at the offset.
        internal void CopyImageAt(int index, byte[] destination, int offset)
        {
            RequireLive();
            byte[] payload = _payloads[index];
            // With a 100-byte destination and a 40-byte payload, offsets 0 to 60 pass and 61
            // fails; a null destination is caught first by short-circuiting.
            if (destination == null || offset < 0 || offset > destination.Length - payload.Length)
                throw new ArgumentException("V2 image copy destination is too small.");

            Buffer.BlockCopy(payload, 0, destination, offset, payload.Length);
        }

        public void Dispose()
        {
            // The thread is checked even on an already-disposed instance, before the idempotent
            // early return.
            if (Thread.CurrentThread.ManagedThreadId != _thread)
                throw new InvalidOperationException(
                    "V2 source-image disposal belongs to the receiving owner thread.");

            IDisposable metadata = _metadata;
            if (metadata == null) return;
            _metadata = null;

            byte[][] payloads = _payloads;
            _payloads = null;
            NativeStorageBudget.PayloadAllocation[] allocations = _allocations;
            _allocations = null;
            NativeChunkHash[] hashes = _hashes;
            _hashes = null;

            try
            {
                for (int i = 0; i < payloads.Length; i++)
                {
                    // Contents are zeroed before each allocation is released.
                    if (payloads[i] != null) Array.Clear(payloads[i], 0, payloads[i].Length);
                    allocations[i]?.Dispose();
                }
            }
            finally
            {
                // Runs even if an allocation's Dispose throws, so the slot arrays are cleared and
                // the metadata reservation is always released.
                Array.Clear(payloads, 0, payloads.Length);
                Array.Clear(allocations, 0, allocations.Length);
                Array.Clear(hashes, 0, hashes.Length);
                metadata.Dispose();
            }
        }
    }
}
