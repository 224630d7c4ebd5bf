/*
 * Holds storage-budget reservations for a bounded list of byte payloads, with one disposable owner
 * per payload, all tied to one shared reservation. That shared reservation is an image-set slot or
 * a payload plan, plus an optional metadata reservation. Every ImageOwner holds a reference on the
 * OwnerGroup and the lease holds the initial one, so the shared reservation is disposed only after
 * the lease and every owner are released. The Retain paths reserve payloads at once. Prepare
 * reserves a plan with placeholder owners, Stage binds the real payloads once, and Take hands each
 * owner out once, after staging when a plan exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Storage-budget ownership for a bounded set of image or overlay payloads.
    /// Each payload owner can be transferred once; the shared slot is released with the last owner.
    /// </summary>
    public sealed class NativeImageStorageLease : IDisposable
    {
        /// <summary>
        /// One owner per payload slot; an entry becomes null when taken or disposed, and the array
        /// itself becomes null after Dispose.
        /// </summary>
        private IDisposable[] _owners;
        private readonly OwnerGroup _group;
        /// <summary>
        /// _plan, _spares and _tokens are set only by Prepare; Stage consumes them slot by slot.
        /// </summary>
        private NativeStorageBudget.PayloadPlan _plan;
        private NativeStorageBudget.PayloadRecord[] _spares;
        private NativeStorageBudget.PayloadOwner[] _tokens;
        /// <summary>
        /// _stagingAttempted is set before binding, so Stage runs at most once; _stagingComplete is
        /// set only after Complete succeeds, and Take waits for it.
        /// </summary>
        private bool _stagingAttempted;
        private bool _stagingComplete;

        private NativeImageStorageLease(int count, OwnerGroup group)
        {
            _owners = new IDisposable[count];
            _group = group;
        }

        /// <summary>
        /// Returns null when there is no budget or the list is empty. More than 256 images, or any
        /// null image or payload, throws.
        /// </summary>
        public static NativeImageStorageLease Retain(IReadOnlyList<NativeChunkImage> images, NativeStorageBudget budget)
        {
            if (images == null)
            {
                throw new ArgumentNullException(nameof(images));
            }

            if (budget == null || images.Count == 0)
            {
                return null;
            }

            return RetainCore(images.Count, budget, index => images[index]?.PayloadOwned, 256, null);
        }

        internal static NativeImageStorageLease RetainBuffers(IReadOnlyList<byte[]> buffers, NativeStorageBudget budget)
        {
            return RetainCore(buffers.Count, budget, index => buffers[index], 256, null);
        }

        /// <summary>
        /// Example: a count of 10 with an 8-byte IntPtr gives 1024 + 10 × (768 + 64) = 9,344 bytes.
        /// A negative count becomes a huge uint and throws like a count above 1,000,000.
        /// </summary>
        internal static long OverlayRetentionModelBytes(int count)
        {
            if ((uint)count > 1000000u)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            return checked(1024L + count * (768L + 8L * IntPtr.Size));
        }

        internal static NativeImageStorageLease RetainOverlays(IReadOnlyList<NativeSavedOverlay> overlays, NativeStorageBudget budget)
        {
            if (overlays == null)
            {
                throw new ArgumentNullException(nameof(overlays));
            }

            int count = overlays.Count;
            // Computed before the null-budget check, so an out-of-range count throws even when no
            // budget is given.
            long metadataBytes = OverlayRetentionModelBytes(count);
            if (budget == null || count == 0)
            {
                return null;
            }

            IDisposable metadata;
            // The metadata reservation is taken before any payload; on success the OwnerGroup
            // becomes its owner and disposes it together with the slot.
            if (!budget.TryReserve(metadataBytes, out metadata))
            {
                throw new InvalidOperationException("Saved-overlay retention metadata is unavailable before construction.");
            }

            try
            {
                return RetainCore(count, budget, index => overlays[index]?.PayloadOwned, 1000000, metadata);
            }
            catch
            {
                // Reached when RetainCore throws, returning the metadata reservation taken above.
                metadata.Dispose();
                throw;
            }
        }

        private static NativeImageStorageLease RetainCore(
            int count,
            NativeStorageBudget budget,
            Func<int, byte[]> buffer,
            int maximumCount = 256,
            IDisposable metadata = null)
        {
            // The allowed count depends on the caller: 256 for images and buffers, 1,000,000 for
            // overlays.
            if (count < 0 || count > maximumCount)
            {
                throw new ArgumentException("Bounded image inventory required.");
            }

            if (budget == null || count == 0)
            {
                return null;
            }

            // If construction fails before the lease exists, the slot is disposed directly. After
            // that point, lease.Dispose releases the created owners and the lease's own group
            // reference, which disposes the slot.
            IDisposable imageSet = budget.ReserveImageSet();
            NativeImageStorageLease lease = null;
            try
            {
                OwnerGroup group = new OwnerGroup(imageSet, metadata);
                lease = new NativeImageStorageLease(count, group);
                for (int index = 0; index < count; index++)
                {
                    // A null payload throws partway through; owners already created are released
                    // by the catch below.
                    byte[] payload = buffer(index) ?? throw new ArgumentException("Payload inventory contains null.");
                    IDisposable retained = budget.RetainPayload(payload);
                    try
                    {
                        // The ImageOwner constructor adds a group reference, so the group count
                        // becomes 1 plus the number of owners.
                        lease._owners[index] = new ImageOwner(retained, group);
                    }
                    catch
                    {
                        // The payload reservation is not yet owned by any ImageOwner, so it is
                        // returned here.
                        retained.Dispose();
                        throw;
                    }
                }

                return lease;
            }
            catch
            {
                if (lease == null)
                {
                    imageSet.Dispose();
                }
                else
                {
                    lease.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Accepts 1 to 256 payloads totalling at most 67,108,864 bytes (64 MiB); any violation
        /// throws.
        /// </summary>
        public static NativeImageStorageLease Prepare(int count, long maximumBytes, NativeStorageBudget budget)
        {
            if (count <= 0 || count > 256 || maximumBytes <= 0L || maximumBytes > 67108864L)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (budget == null)
            {
                return null;
            }

            // The plan doubles as the group's shared slot and is disposed when the last reference
            // is released.
            NativeStorageBudget.PayloadPlan plan = budget.ReservePayloadPlan(count, maximumBytes);
            NativeImageStorageLease lease = null;
            try
            {
                OwnerGroup group = new OwnerGroup(plan, null);
                lease = new NativeImageStorageLease(count, group)
                {
                    _plan = plan,
                    _spares = new NativeStorageBudget.PayloadRecord[count],
                    _tokens = new NativeStorageBudget.PayloadOwner[count]
                };
                for (int index = 0; index < count; index++)
                {
                    // Spare records and empty tokens are allocated up front, so Stage only has to
                    // bind; each owner wraps its token.
                    lease._spares[index] = new NativeStorageBudget.PayloadRecord(budget, null);
                    lease._tokens[index] = new NativeStorageBudget.PayloadOwner();
                    lease._owners[index] = new ImageOwner(lease._tokens[index], group);
                }

                return lease;
            }
            catch
            {
                if (lease == null)
                {
                    plan.Dispose();
                }
                else
                {
                    lease.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Valid only on a prepared lease, only once, with exactly one non-null image per slot.
        /// </summary>
        public void Stage(IReadOnlyList<NativeChunkImage> images)
        {
            IDisposable[] owners = _owners ?? throw new ObjectDisposedException(nameof(NativeImageStorageLease));
            if (_plan == null || _stagingAttempted || images == null || images.Count != owners.Length)
            {
                throw new InvalidOperationException("The complete unstaged payload plan is required.");
            }

            long totalBytes = 0L;
            for (int index = 0; index < images.Count; index++)
            {
                if (images[index] == null)
                {
                    throw new ArgumentException("Payload plan cannot stage a null image.");
                }

                totalBytes += images[index].PayloadLength;
            }

            // Size is checked before anything is marked, so a rejected call leaves the lease still
            // stageable.
            if (totalBytes > _plan.MaximumBytes)
            {
                throw new InvalidOperationException("Payloads exceed the pre-Apply escrow.");
            }

            // Marked before binding, so if Bind or Complete throws, Stage cannot run again and
            // Take keeps refusing because _stagingComplete stays false.
            _stagingAttempted = true;
            for (int index = 0; index < images.Count; index++)
            {
                _plan.Bind(images[index].PayloadOwned, _spares[index], _tokens[index]);
            }

            _plan.Complete();
            _stagingComplete = true;
        }

        /// <summary>
        /// The returned owner belongs to the caller, who must dispose it to release its payload and
        /// its group reference.
        /// </summary>
        public IDisposable Take(int index)
        {
            IDisposable[] owners = _owners ?? throw new ObjectDisposedException(nameof(NativeImageStorageLease));
            if (index < 0 || index >= owners.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // Leases built by the Retain paths have no plan and can hand out owners immediately.
            if (_plan != null && !_stagingComplete)
            {
                throw new InvalidOperationException("Payload plan must be staged before transfer.");
            }

            // The exchange gives each index to at most one caller, even under concurrent calls.
            return Interlocked.Exchange(ref owners[index], null) ?? throw new InvalidOperationException("Image owner already transferred.");
        }

        public void Dispose()
        {
            // The exchange makes Dispose run its body only on the first call.
            IDisposable[] owners = Interlocked.Exchange(ref _owners, null);
            if (owners == null)
            {
                return;
            }

            for (int index = 0; index < owners.Length; index++)
            {
                // Owners not yet taken are disposed here; each one releases its payload and one
                // group reference.
                Interlocked.Exchange(ref owners[index], null)?.Dispose();
            }

            if (_spares != null)
            {
                Array.Clear(_spares, 0, _spares.Length);
            }

            if (_tokens != null)
            {
                Array.Clear(_tokens, 0, _tokens.Length);
            }

            _spares = null;
            _tokens = null;
            _plan = null;
            // Drops the lease's initial reference. The shared slot is disposed now only if every
            // taken owner is already disposed; otherwise the last owner's Dispose releases it.
            _group.Release();
        }

        /// <summary>
        /// A reference count that starts at 1 for the lease and releases the slot and metadata when
        /// it reaches zero.
        /// </summary>
        private sealed class OwnerGroup
        {
            private IDisposable _slot;
            private IDisposable _metadata;
            private int _references = 1;

            internal OwnerGroup(IDisposable slot, IDisposable metadata = null)
            {
                _slot = slot;
                _metadata = metadata;
            }

            internal void Retain()
            {
                Interlocked.Increment(ref _references);
            }

            /// <summary>
            /// At zero, disposes the slot and then the metadata. The finally block disposes the
            /// metadata even when the slot is null or its Dispose throws.
            /// </summary>
            internal void Release()
            {
                if (Interlocked.Decrement(ref _references) != 0)
                {
                    return;
                }

                try
                {
                    IDisposable slot = Interlocked.Exchange(ref _slot, null);
                    if (slot == null)
                    {
                        return;
                    }

                    slot.Dispose();
                }
                finally
                {
                    Interlocked.Exchange(ref _metadata, null)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposing it the first time releases the payload and one group reference; later calls do
        /// nothing.
        /// </summary>
        private sealed class ImageOwner : IDisposable
        {
            private IDisposable _payload;
            private readonly OwnerGroup _group;

            internal ImageOwner(IDisposable payload, OwnerGroup group)
            {
                _payload = payload;
                _group = group;
                group.Retain();
            }

            public void Dispose()
            {
                IDisposable payload = Interlocked.Exchange(ref _payload, null);
                if (payload == null)
                {
                    return;
                }

                // The payload is released before the group, so the shared slot outlives every
                // payload reservation.
                payload.Dispose();
                _group.Release();
            }
        }
    }
}
