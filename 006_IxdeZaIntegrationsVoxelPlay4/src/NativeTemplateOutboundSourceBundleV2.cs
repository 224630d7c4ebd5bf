/*
 * Captures, checks and then serves a template root input's preparation bytes and source images.
 * Capture runs once: it reserves budget for the whole set, copies each part, compares every copy
 * with the hash the input reports, and hands the copies and the reservation to a new instance. The
 * accessors then copy bytes out until Dispose wipes them and releases the reservation.
 */
using System;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// A detached copy of a root input's preparation and source images, taken on the root thread
    /// and frame, that the V2 channel sends afterwards. Every byte is charged to the budget it was
    /// captured under until disposal.
    /// </summary>
    public sealed class NativeTemplateOutboundSourceBundleV2 : IDisposable
    {
        /// <summary>
        /// Kept only so RequireBudget can confirm that a caller presents the same budget instance.
        /// </summary>
        private readonly NativeStorageBudget _budget;
        private readonly Hash256 _preparationDigest;
        /// <summary>
        /// Non-null exactly while the bundle is live; Dispose clears it first, and every accessor
        /// uses it as the liveness flag.
        /// </summary>
        private byte[] _preparation;
        private NativeChunkHash[] _sources;
        private byte[][] _images;
        private IDisposable _storage;

        private NativeTemplateOutboundSourceBundleV2(NativeStorageBudget budget, Hash256 preparationDigest,
            byte[] preparation, NativeChunkHash[] sources, byte[][] images, IDisposable storage)
        {
            _budget = budget; _preparationDigest = preparationDigest; _preparation = preparation;
            _sources = sources; _images = images; _storage = storage;
        }

        public static NativeTemplateOutboundSourceBundleV2 Capture(NativeTemplateRootInputV2 input,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            return CaptureCore(input, budget, deadline, false);
        }

        /// <summary>Checks the live images through the backend's read-only hash capture.</summary>
        public static NativeTemplateOutboundSourceBundleV2 CaptureReadOnly(NativeTemplateRootInputV2 input,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            return CaptureCore(input, budget, deadline, true);
        }

        private static NativeTemplateOutboundSourceBundleV2 CaptureCore(NativeTemplateRootInputV2 input,
            NativeStorageBudget budget, NativeDeadline deadline, bool readOnly)
        {
            if (input == null || budget == null || deadline == null) throw new ArgumentNullException();
            Check(deadline);
            RequireImages(input, readOnly);
            int count = input.SourceImageCount;
            // Between 1 and 256 source images are accepted; an empty set is rejected as well as an
            // oversized one.
            if (count <= 0 || count > 256) throw new InvalidOperationException("V2 outbound source count is invalid.");
            long total = input.Length;
            // The checked sum adds every image length to the preparation length and throws
            // OverflowException rather than wrapping.
            for (int i = 0; i < count; i++) total = checked(total + input.SourceImageLengthAt(i));
            if (total > 2L * NativeTemplateSourceRecordLayoutV2.MaxRecordBytes)
                throw new InvalidOperationException("V2 outbound source set exceeds its transfer bound.");
            // The reservation covers 1024 bytes, plus 160 per source, plus all copied bytes. For
            // example, a 1000-byte preparation with two images of 500 and 700 bytes reserves 1024
            // + 320 + 2200 = 3544.
            IDisposable storage = budget.ReserveGrowing(checked(1024L + 160L * count + total));
            byte[] preparation = null; byte[][] images = new byte[count][];
            try
            {
                preparation = new byte[input.Length];
                input.CopyTo(preparation, 0);
                Hash256 preparationDigest = input.Digest;
                // The copy is hashed and compared with the input's digest, so bytes that do not
                // match what the input claims are never kept.
                if (Hash256.Compute(preparation) != preparationDigest)
                    throw new InvalidOperationException("V2 outbound preparation differs from its digest.");
                var sources = new NativeChunkHash[count];
                for (int i = 0; i < count; i++)
                {
                    // The deadline is checked before each image so a large set can stop part way
                    // with a TimeoutException.
                    Check(deadline);
                    images[i] = new byte[input.SourceImageLengthAt(i)];
                    input.CopySourceImageAt(i, images[i], 0);
                    Hash256 hash = Hash256.Compute(images[i]);
                    if (hash != input.SourceImageHashAt(i))
                        throw new InvalidOperationException("V2 outbound source image differs from its root hash.");
                    sources[i] = new NativeChunkHash(input.SourceImageCoordinateAt(i), hash);
                }
                // The image requirement and the deadline are checked again after copying, so a
                // capture that loses either condition while running is discarded.
                RequireImages(input, readOnly);
                Check(deadline);
                var result = new NativeTemplateOutboundSourceBundleV2(budget, preparationDigest, preparation, sources,
                    images, storage);
                // Clearing the locals transfers ownership to the result, so on success the finally
                // block wipes and releases nothing.
                preparation = null; images = null; storage = null;
                return result;
            }
            finally
            {
                // On any failure the partial copies are zeroed and the reservation is released
                // before the exception leaves.
                if (preparation != null) Array.Clear(preparation, 0, preparation.Length);
                if (images != null) foreach (byte[] image in images) if (image != null) Array.Clear(image, 0, image.Length);
                storage?.Dispose();
            }
        }

        private static void RequireImages(NativeTemplateRootInputV2 input, bool readOnly)
        {
            if (readOnly) input.RequireReadImagesReadOnly(); else input.RequireReadImages();
        }

        private static void Check(NativeDeadline deadline)
        {
            if (deadline.IsExpired) throw new TimeoutException("V2 outbound source capture expired.");
        }

        private void RequireLive()
        {
            // Volatile.Read makes a Dispose done on another thread visible here.
            if (Volatile.Read(ref _preparation) == null) throw new ObjectDisposedException(nameof(NativeTemplateOutboundSourceBundleV2));
        }

        public int SourceCount { get { RequireLive(); return _sources.Length; } }
        public int PreparationLength { get { RequireLive(); return _preparation.Length; } }
        public Hash256 PreparationDigest { get { RequireLive(); return _preparationDigest; } }
        public NativeChunkHash SourceAt(int index) { RequireLive(); return _sources[index]; }
        public int SourceLengthAt(int index) { RequireLive(); return _images[index].Length; }

        internal void RequireBudget(NativeStorageBudget budget)
        {
            RequireLive();
            if (!ReferenceEquals(budget, _budget)) throw new InvalidOperationException("V2 outbound bundle belongs to another budget.");
        }

        public void CopyPreparation(byte[] destination, int offset) { RequireLive(); Copy(_preparation, destination, offset); }
        public void CopySourceAt(int index, byte[] destination, int offset) { RequireLive(); Copy(_images[index], destination, offset); }

        /// <summary>
        /// The check allows a copy that ends exactly at the destination's end: with a 100-byte
        /// destination and a 60-byte source, offset 40 is accepted and 41 is rejected.
        /// </summary>
        private static void Copy(byte[] source, byte[] destination, int offset)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            if (offset < 0 || offset > destination.Length - source.Length) throw new ArgumentException("V2 destination is too small.");
            Buffer.BlockCopy(source, 0, destination, offset, source.Length);
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose call see the preparation array;
            // later calls return at once.
            byte[] preparation = Interlocked.Exchange(ref _preparation, null);
            if (preparation == null) return;
            Array.Clear(preparation, 0, preparation.Length);
            foreach (byte[] image in _images) Array.Clear(image, 0, image.Length);
            _images = null; _sources = null;
            // Releases the budget reservation taken at capture.
            _storage.Dispose(); _storage = null;
        }
    }
}
