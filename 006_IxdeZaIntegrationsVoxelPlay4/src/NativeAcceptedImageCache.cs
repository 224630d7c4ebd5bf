/*
 * Holds decoded voxel values and stable payloads for an exact, sorted set of chunk coordinates,
 * and ties every read and state change to the thread that built it. PrepareReplacement checks a
 * full image set against that set and the byte budget, reserves storage, and decodes every chunk
 * into per-cell values. It returns a Publication that holds the next-generation State and leaves
 * the live one alone. That Publication answers reads only while it is the cache's single pending
 * one, and TryPublish swaps it in and releases the previous State. Fence faults the cache for good
 * and drops any pending publication; Dispose fences and then releases the live state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Supervisor-owned full-chunk cache.  Decoding and validation complete before states swap; a fenced cache
    /// cannot reopen in place.
    /// </summary>
    public sealed class NativeAcceptedImageCache : IDisposable
    {
        /// <summary>
        /// The constructor requires this registry's mapping and content hashes to equal the session
        /// identity's. DecodeValues resolves every decoded content key through it.
        /// </summary>
        private readonly FrozenContentRegistry _content;
        /// <summary>
        /// Sorted coordinate set that every replacement must match element for element. Dispose
        /// sets it to null.
        /// </summary>
        private ChunkCoord[] _closure;
        /// <summary>
        /// Limit on the summed PayloadLength of one replacement, held between 1 and 67108864 by the
        /// constructor.
        /// </summary>
        private readonly int _maximumBytes;
        /// <summary>
        /// Captured when the cache is constructed. IsOwnerThread compares against it, which
        /// confines every state access to the constructing thread.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// May be null. Then no decoded-value reservation is taken, and Retain and the decode scope
        /// receive null.
        /// </summary>
        private readonly NativeStorageBudget _storageBudget;
        /// <summary>
        /// Starts at generation 0 with no entries, so reads fail until a first publish; the first
        /// prepared replacement gets generation 1.
        /// </summary>
        private State _state = new State(0, new Dictionary<ChunkCoord, Entry>(), null);
        /// <summary>
        /// At most one outstanding publication. Preparing another one, fencing or disposing
        /// releases it.
        /// </summary>
        private Publication _pending;

        /// <summary>
        /// Pairs a chunk image, kept so its stable payload can be captured, with its 4096 decoded
        /// values indexed by LocalIndex.
        /// </summary>
        internal sealed class Entry
        {
            internal readonly NativeChunkImage Image;
            internal readonly VoxelValue[] Values;
            internal Entry(NativeChunkImage image, VoxelValue[] values) { Image = image; Values = values; }
        }

        /// <summary>
        /// One generation's entries plus the storage lease and value reservation that back them.
        /// Null-guarded fields make a second Release harmless.
        /// </summary>
        internal sealed class State
        {
            private NativeImageStorageLease _storage;
            private IDisposable _valueStorage;
            internal readonly ulong Generation;
            internal readonly Dictionary<ChunkCoord, Entry> Entries;
            internal State(ulong generation, Dictionary<ChunkCoord, Entry> entries, NativeImageStorageLease storage = null,
                IDisposable valueStorage = null)
            { Generation = generation; Entries = entries; _storage = storage; _valueStorage = valueStorage; }

            internal void Release()
            {
                Entries.Clear();
                _valueStorage?.Dispose();
                _valueStorage = null;
                _storage?.Dispose();
                _storage = null;
            }
        }

        /// <summary>
        /// Wraps a prepared next State. Each member checks the owner thread, that the cache is not
        /// faulted, and that this is still the owner's _pending, so a superseded or fenced
        /// publication answers false instead of exposing released storage.
        /// </summary>
        public sealed class Publication
        {
            private readonly NativeAcceptedImageCache _owner;
            private State _after;
            internal Publication(NativeAcceptedImageCache owner, State after) { _owner = owner; _after = after; }
            /// <summary>
            /// Clearing _after makes every later call on this publication return false.
            /// </summary>
            internal void Release() { _after?.Release(); _after = null; }
            internal bool TryRead(VoxelAddress address, out VoxelValue value)
            {
                value = VoxelValue.Empty;
                // Local indices run 0 to 4095, one per cell of a chunk.
                if (!_owner.IsOwnerThread || _owner.IsFaulted || !ReferenceEquals(_owner._pending, this) || _after == null ||
                    address.LocalIndex < 0 || address.LocalIndex >= 4096 ||
                    !_after.Entries.TryGetValue(address.Chunk, out Entry entry))
                    return false;
                value = entry.Values[address.LocalIndex];
                return true;
            }

            internal bool TryCapture(ChunkCoord coordinate, out byte[] payload)
            {
                payload = null;
                if (!_owner.IsOwnerThread || _owner.IsFaulted || !ReferenceEquals(_owner._pending, this) || _after == null ||
                    !_after.Entries.TryGetValue(coordinate, out Entry entry))
                    return false;
                payload = entry.Image.StablePayload;
                return true;
            }

            public bool TryPublish()
            {
                // Order matters: the new state is installed and the references cleared before the
                // old state is released, so the released state can never be the live one.
                if (!_owner.IsOwnerThread || _owner.IsFaulted || !ReferenceEquals(_owner._pending, this) || _after == null)
                    return false;
                State before = _owner._state;
                _owner._state = _after;
                _owner._pending = null;
                _after = null;
                before.Release();
                return true;
            }
        }

        /// <summary>
        /// Same as the full constructor with no shared storage budget.
        /// </summary>
        public NativeAcceptedImageCache(NativeSessionIdentity identity, FrozenContentRegistry content, IEnumerable<ChunkCoord> closure, int maximumBytes)
            : this(identity, content, closure, maximumBytes, null)
        {
        }

        public NativeAcceptedImageCache(NativeSessionIdentity identity, FrozenContentRegistry content, IEnumerable<ChunkCoord> closure, int maximumBytes,
            NativeStorageBudget storageBudget)
        {
            _storageBudget = storageBudget;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            if (content.MappingHash != identity.MappingHash || content.ContentHash != identity.ContentHash)
                throw new ArgumentException("Cache requires the session's exact frozen registry.", nameof(content));
            // Sorted once here, so PrepareReplacement can compare its equally sorted images with
            // SequenceEqual.
            _closure = NativeProcessCanonical.SortedCoordinates(closure, 256, nameof(closure), true);
            if (maximumBytes <= 0 || maximumBytes > 67108864) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            _maximumBytes = maximumBytes;
        }

        public NativeSessionIdentity Identity { get; }
        /// <summary>
        /// Reads 0 after Dispose, because _state is then null.
        /// </summary>
        public ulong Generation => _state?.Generation ?? 0UL;
        public bool IsFaulted { get; private set; }
        private bool IsOwnerThread => Thread.CurrentThread.ManagedThreadId == _ownerThread;

        public Publication PrepareReplacement(NativeSessionIdentity identity, IEnumerable<NativeChunkImage> images)
        {
            RequireOwner();
            if (IsFaulted) throw new InvalidOperationException("A fenced cache cannot reopen in place.");
            if (identity == null || identity.SessionDigest != Identity.SessionDigest || identity.Epoch != Identity.Epoch)
                throw new ArgumentException("Cache publication belongs to another session or epoch.", nameof(identity));
            // Guards the Generation + 1 computed when the new State is built.
            if (_state.Generation == ulong.MaxValue) throw new InvalidOperationException("Cache generation is exhausted.");
            // The old pending publication is released before any validation, so a call that throws
            // still leaves no pending publication.
            _pending?.Release();
            _pending = null;
            NativeChunkImage[] ordered = NativeProcessCanonical.CopyBounded(images, 256, nameof(images));
            if (ordered.Any(image => image == null)) throw new ArgumentException("Cache images cannot be null.", nameof(images));
            // After sorting, a sequence comparison rejects missing, extra or repeated coordinates.
            // For closure {A, B}, images {A, A} fail.
            Array.Sort(ordered, (left, right) => left.Coordinate.CompareTo(right.Coordinate));
            if (!ordered.Select(image => image.Coordinate).SequenceEqual(_closure))
                throw new ArgumentException("Cache replacement must cover the complete exact closure.", nameof(images));
            // A long running total throws as soon as the budget is crossed. With a 1000-byte
            // budget, payloads of 600 and 500 fail on the second image.
            long bytes = 0;
            foreach (NativeChunkImage image in ordered)
            {
                bytes += image.PayloadLength;
                if (bytes > _maximumBytes) throw new ArgumentException("Cache replacement exceeds its full-image byte budget.", nameof(images));
            }
            NativeChunkTopology.ValidateClosure(ordered.Select(image => image.Topology), _closure);
            NativeImageStorageLease retainedStorage = NativeImageStorageLease.Retain(ordered, _storageBudget);
            // Pooled bytes and decoded value storage are two live forms of the same bounded data.  Charge the slight
            // overcount before allocating decoded cells so neither one can escape the shared session reservation.
            IDisposable valueReservation = null;
            Dictionary<ChunkCoord, Entry> entries = null;
            try
            {
                // For example, 3 chunks give 3 × 4096 × sizeof(VoxelValue) bytes. Checked
                // arithmetic turns overflow into an exception, which the catch below cleans up
                // after.
                long decodedBytes = checked((long)ordered.Length * 4096 *
                    UnsafeUtility.SizeOf<VoxelValue>());
                if (_storageBudget != null && decodedBytes > 0 && !_storageBudget.TryReserve(decodedBytes, out valueReservation))
                    throw new InvalidOperationException("Shared decoded cache value budget exhausted.");

                entries = new Dictionary<ChunkCoord, Entry>(ordered.Length);
                foreach (NativeChunkImage image in ordered) entries.Add(image.Coordinate, new Entry(image, DecodeValues(image)));
                // The new State takes the lease and the reservation; from here on only
                // State.Release disposes them.
                _pending = new Publication(this, new State(_state.Generation + 1UL, entries, retainedStorage, valueReservation));
                return _pending;
            }
            catch
            {
                entries?.Clear();
                entries = null;
                valueReservation?.Dispose();
                retainedStorage?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Decodes inside a scope tied to the budget. It first requires every declared content key
        /// to resolve to a Voxel declaration, then resolves each Content cell. Cells with other
        /// tags keep the array's default value.
        /// </summary>
        private VoxelValue[] DecodeValues(NativeChunkImage image)
        {
            VoxelPlay4ChunkCodec.StableChunkImage decoded;
            using (NativeStableDecodeScope.Enter(_storageBudget))
            {
                decoded = VoxelPlay4ChunkCodec.DecodeStable(image.PayloadOwned);
                foreach (ContentKey key in decoded.ContentKeys)
                {
                    ContentHandle cacheHandle = default;
                    if (!_content.TryResolve(key, ref cacheHandle) || _content.GetDeclaration(cacheHandle).Kind != ContentKind.Voxel)
                        throw new InvalidDataException("Cache stable content key is not an own frozen voxel declaration: " + key);
                }
                // A second copy is deliberate: stable bytes and read-only resolved handles have independent lifetime.
                VoxelValue[] values = new VoxelValue[4096];
                for (int index = 0; index < values.Length; index++)
                {
                    VoxelPlay4ChunkCodec.CellRecord cell = decoded.Cells[index];
                    if (cell.Tag == VoxelPlay4ChunkCodec.CellTag.Content)
                    {
                        ContentHandle resolved = default;
                        if (!_content.TryResolve(cell.ContentKey, ref resolved)) throw new InvalidDataException("Cache content disappeared from its frozen registry.");
                        values[index] = new VoxelValue(resolved);
                    }
                }
                return values;
            }
        }

        /// <summary>
        /// Reads from the live state only. It returns false with VoxelValue.Empty on a foreign
        /// thread, when faulted, for an out-of-range index or for an absent chunk. After Dispose,
        /// the IsFaulted check stops it before the null _state is reached.
        /// </summary>
        public bool TryRead(VoxelAddress address, out VoxelValue value)
        {
            value = VoxelValue.Empty;
            if (!IsOwnerThread || IsFaulted || address.LocalIndex < 0 ||
                address.LocalIndex >= 4096 || !_state.Entries.TryGetValue(address.Chunk, out Entry entry)) return false;
            value = entry.Values[address.LocalIndex];
            return true;
        }

        public bool TryCapture(ChunkCoord coordinate, out byte[] payload)
        {
            payload = null;
            if (!IsOwnerThread || IsFaulted || !_state.Entries.TryGetValue(coordinate, out Entry entry)) return false;
            payload = entry.Image.StablePayload;
            return true;
        }

        /// <summary>
        /// Permanent, because nothing clears IsFaulted. The live state stays allocated until
        /// Dispose.
        /// </summary>
        public void Fence()
        {
            RequireOwner();
            IsFaulted = true;
            _pending?.Release();
            _pending = null;
        }

        /// <summary>
        /// A second Dispose on the owner thread does nothing more, because the release and null
        /// assignments tolerate an already null state.
        /// </summary>
        public void Dispose()
        {
            RequireOwner();
            Fence();
            _state?.Release();
            _state = null;
            _closure = null;
        }

        private void RequireOwner()
        {
            if (!IsOwnerThread) throw new InvalidOperationException("Cache state belongs to its authority thread.");
        }
    }
}
