/*
 * Converts Voxel Play chunk contents between the live native form and a versioned little-endian
 * byte payload keyed by stable content keys. The native form is a 4096-element Voxel array, a
 * per-cell property hash set and a microvoxel dictionary. Capture walks the native collections and
 * maps runtime type indices and property integers back to keys through the bidirectional
 * dictionaries built in the constructor, producing a StableChunkImage; encoding then measures the
 * exact length, run-length groups the cells and writes into a buffer of exactly that size.
 * Decoding validates every field while rebuilding the same image type, and Materialize resolves
 * keys to live definitions to build a PreparedChunk that ApplyPrepared swaps into a chunk.
 * Budgeted paths charge NativeStorageBudget reservations before they allocate, and an owned
 * variant is tied to one owner object and thread, counts leases, and drops its bindings when
 * closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Converts Voxel Play chunk state between native runtime integers and a deterministic, stable payload.
    /// Opaque world authority, topology revisions, hashes, and exact archival bytes are not owned here.
    /// </summary>
    public sealed class VoxelPlay4ChunkCodec
    {
        /// <summary>
        /// Forward half of the voxel binding, from stable key to live definition. The constructor
        /// fills it once, and closing owned bindings sets it to null; after that, every guarded
        /// method throws before touching it.
        /// </summary>
        private Dictionary<ContentKey, VoxelDefinition> _definitionByKey = new Dictionary<ContentKey, VoxelDefinition>();
        /// <summary>
        /// Reverse half of the voxel binding, keyed by object identity so each distinct definition
        /// instance maps to exactly one key. Capture uses it to turn a microvoxel's secondary
        /// definition back into a key, and RequirePaintBinding uses it to confirm the pairing
        /// round-trips.
        /// </summary>
        private Dictionary<VoxelDefinition, ContentKey> _keyByDefinition = new Dictionary<VoxelDefinition, ContentKey>(
            ReferenceEqualityComparer<VoxelDefinition>.Instance);
        /// <summary>
        /// Stable property key to Voxel Play runtime property integer, consulted by Materialize
        /// when rebuilding property sets.
        /// </summary>
        private Dictionary<ContentKey, int> _propertyRuntimeByKey = new Dictionary<ContentKey, int>();
        /// <summary>
        /// Inverse of the property map, consulted by CaptureProperties; the constructor rejects any
        /// runtime integer that would appear twice.
        /// </summary>
        private Dictionary<int, ContentKey> _propertyKeyByRuntime = new Dictionary<int, ContentKey>();
        /// <summary>
        /// Leading 32-bit little-endian word of every payload; both DecodeStable and the storage
        /// pre-scan reject a payload whose first word differs.
        /// </summary>
        private const uint Magic = 0x43584E57u;
        /// <summary>
        /// Format version written right after the magic; any other value is refused on decode.
        /// </summary>
        private const ushort Version = 1;
        /// <summary>
        /// Occupancy words per microvoxel cell: 64 words of 64 bits give 4096 bits, so
        /// CountOccupied can never exceed CellCountV1.
        /// </summary>
        private const int GridWordCount = 64;
        /// <summary>
        /// Payload size cap of 64 MiB, checked on the measured length before encoding and on the
        /// raw length before decoding.
        /// </summary>
        private const int MaximumPayloadBytes = 67108864;
        /// <summary>
        /// Cap on entries in the content key table, checked by the reader and by AddUsedKey on the
        /// budgeted capture path.
        /// </summary>
        private const int MaximumContentKeys = 8192;
        /// <summary>
        /// Cap on entries in the property key table, checked on both encode and decode.
        /// </summary>
        private const int MaximumPropertyKeys = 4096;
        /// <summary>
        /// Per-cell property limit; on decode a row also cannot list more values than the property
        /// table has entries, because its key indices must strictly ascend.
        /// </summary>
        private const int MaximumPropertiesPerVoxel = 1024;
        /// <summary>
        /// UTF-8 byte limit for each key string, well inside the unsigned 16-bit length prefix.
        /// </summary>
        private const int MaximumKeyBytes = 512;
        /// <summary>
        /// UTF-8 byte limit for each property string value.
        /// </summary>
        private const int MaximumStringBytes = 4096;
        /// <summary>
        /// Fixed number of cells per chunk in format version 1; written in the header and required
        /// of every native voxel array and every run set.
        /// </summary>
        private const int CellCountV1 = 4096;
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid data instead of substituting, so
        /// malformed bytes surface as DecoderFallbackException, which DecodeStable converts to
        /// InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Registry used to resolve keys to declarations; RequireInitializedPaintSourceBindings
        /// compares it by reference with the registry a caller supplies.
        /// </summary>
        private readonly FrozenContentRegistry _content;

        internal void RequireOwnedVegetationBindings(VoxelPlay.VoxelPlayEnvironment environment,
            FrozenContentRegistry content)
        {
            RequireCodecOpen();
            // Only codecs built by CreateOwnedPaint carry a token, so a plain codec is refused
            // here.
            if (_ownedPaintToken == null)
                throw new InvalidOperationException(
                    "Vegetation installation requires genuinely owned codec bindings.");
            // The general index checks run first; they also reject a null or uninitialized
            // environment before its world is read below.
            RequireInitializedPaintSourceBindings(environment, content);
            foreach (KeyValuePair<ContentKey, VoxelDefinition> binding in _definitionByKey)
            {
                // Each bound definition must be exactly of type VoxelDefinition, not a subclass,
                // and must be accepted by VoxelPlay4RuntimeWorldOwnership.Owns for the
                // environment's world; a single failing binding rejects the whole codec.
                if (binding.Value == null || binding.Value.GetType() != typeof(VoxelDefinition)
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(environment.world, binding.Value))
                    throw new InvalidOperationException(
                        "Vegetation child codec contains an unowned primitive definition.");
            }
        }

        internal void RequireInitializedPaintSourceBindings(VoxelPlay.VoxelPlayEnvironment environment,
            FrozenContentRegistry content)
        {
            RequireCodecOpen();
            // The environment must be initialized and must use the very registry instance this
            // codec was built with; an equal but separate registry is refused.
            if (environment == null || !environment.initialized || !ReferenceEquals(_content, content)
                || environment.voxelDefinitions == null)
                throw new InvalidOperationException(
                    "Paint source codec differs from its initialized frozen world.");
            foreach (KeyValuePair<ContentKey, VoxelDefinition> binding in _definitionByKey)
            {
                // RequirePaintBinding re-checks the key against the registry and the reverse map,
                // so a binding that no longer round-trips fails here as well.
                VoxelDefinition definition = RequirePaintBinding(binding.Key);
                // Indices 0 through 2 are reserved (see CaptureCells), so a bound definition must
                // sit above them, inside the environment's definition array, and be the same
                // object stored at that slot. Example: a definition with index 7 passes only if
                // voxelDefinitions has at least 8 entries and voxelDefinitions[7] is that
                // definition.
                if (definition == null || definition.index <= 2
                    || definition.index >= environment.voxelDefinitions.Length
                    || !ReferenceEquals(environment.voxelDefinitions[definition.index], definition))
                    throw new InvalidOperationException(
                        "Paint source codec native index binding changed.");
            }
        }

        internal VoxelDefinition RequirePaintBinding(ContentKey key)
        {
            RequireCodecOpen();
            // All five conditions must hold: the key is valid, it resolves in the registry, its
            // declaration is of kind Voxel, it has a non-null bound definition, and the reverse
            // map sends that definition back to the same key.
            if (!key.IsValid || !_content.TryResolve(key, out ContentHandle handle)
                || _content.GetDeclaration(handle).Kind != ContentKind.Voxel
                || !_definitionByKey.TryGetValue(key, out VoxelDefinition definition)
                || definition == null
                || !_keyByDefinition.TryGetValue(definition, out ContentKey reverseKey)
                || reverseKey != key)
                throw new InvalidOperationException(
                    "Captured material key has no bijective frozen child voxel binding.");
            return definition;
        }

        internal ContentKey RequirePaintBindingKey(ContentKey key)
        {
            VoxelDefinition definition = RequirePaintBinding(key);
            // RequirePaintBinding has already proven this entry exists and equals key, so the
            // indexer cannot throw here.
            return _keyByDefinition[definition];
        }

        internal void RequirePaintBiomeKey(ContentKey key)
        {
            RequireCodecOpen();
            // Biomes have no binding in this codec, so only the registry declaration kind is
            // checked and no dictionary is consulted.
            if (!key.IsValid || !_content.TryResolve(key, out ContentHandle handle)
                || _content.GetDeclaration(handle).Kind != ContentKind.Biome)
                throw new InvalidOperationException(
                    "Selected biome key is not a frozen child Biome declaration.");
        }

        public void RequireKnownStableKeys(byte[] payload)
        {
            RequireCodecOpen();
            // A full decode runs first, so malformed input throws InvalidDataException before any
            // key is examined.
            StableChunkImage image = DecodeStable(payload);
            // Every key in the declared table is checked, including keys no cell uses, because
            // Materialize resolves the whole declared table.
            foreach (ContentKey key in image.ContentKeys)
            {
                if (!_content.TryResolve(key, out ContentHandle handle)
                    || _content.GetDeclaration(handle).Kind != ContentKind.Voxel
                    || !_definitionByKey.ContainsKey(key))
                    throw new InvalidDataException(
                        "Archived stable voxel key has no own frozen binding: " + key);
            }
            // Property keys only need a runtime binding; unlike content keys they are not looked
            // up in the registry.
            foreach (ContentKey key in image.PropertyKeys)
            {
                if (!_propertyRuntimeByKey.ContainsKey(key))
                    throw new InvalidDataException(
                        "Archived stable property key has no own frozen binding: " + key);
            }
        }


        internal static long MeasureMaterializedStorage(StableChunkImage image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            // Starts from a fixed amount plus the 4096-element native Voxel array, then adds
            // charges for each structure Materialize will allocate.
            long bytes = checked(4224L
                + (4L * 1024L) * UnsafeUtility.SizeOf<Voxel>());
            // A flat 512 bytes for every key of either table, since Materialize builds a
            // dictionary entry for each.
            bytes = checked(bytes + 512L * (image.ContentKeys.Count + image.PropertyKeys.Count));
            if (image.Properties.Count != 0)
            {
                // The outer property set is charged at 36 bytes per slot for the FastHashCapacity
                // tier of the row count.
                bytes = checked(bytes + 256L
                    + FastHashCapacity(image.Properties.Count) * 36L);
            }
            foreach (PropertyCell cell in image.Properties)
            {
                // Each row adds a fixed charge plus its inner set at 68 bytes per slot, and each
                // string two bytes per UTF-16 character plus overhead. Example: a row with 3
                // values, one holding a 10-character string, adds 512 + 89 × 68 + 128 + 20 = 6712
                // bytes.
                bytes = checked(bytes + 512L + FastHashCapacity(cell.Values.Count) * 68L);
                foreach (PropertyValue value in cell.Values)
                {
                    if (value.StringValue != null)
                        bytes = checked(bytes + 128L + 2L * value.StringValue.Length);
                }
            }
            foreach (MicroCell micro in image.Micro)
            {
                // Microvoxel rows are charged for the 64-word grid, the palette converted to
                // Color32, and the index array.
                bytes = checked(bytes + 1024L + micro.Grid.Length * 8L
                    + (long)micro.Palette.Length * UnsafeUtility.SizeOf<Color32>()
                    + micro.ColorIndices.Length);
            }
            return bytes;
        }

        private static int FastHashCapacity(int count)
        {
            // Rounds a count up to the next tier of this fixed ladder: 89 stays 89, while 90 and
            // 100 are both charged as 179 slots. Counts above 5779 are refused outright.
            if (count <= 89) return 89;
            if (count <= 179) return 179;
            if (count <= 359) return 359;
            if (count <= 719) return 719;
            if (count <= 1439) return 1439;
            if (count <= 2879) return 2879;
            if (count <= 5779) return 5779;
            throw new InvalidOperationException(
                "V2 property graph exceeds the supported VP4 backing bound.");
        }

        internal PreparedChunk MaterializePaid(StableChunkImage image,
            NativeStorageBudget.GrowingReservation residentStorage)
        {
            if (residentStorage == null)
                throw new ArgumentNullException(nameof(residentStorage));
            // The measured cost is added to the caller's growing reservation before any
            // allocation; if Materialize then throws, the charge stays on that reservation for its
            // owner to release.
            residentStorage.Add(MeasureMaterializedStorage(image));
            return Materialize(image);
        }

        internal PreparedChunk MaterializePaid(StableChunkImage image, NativeStorageBudget budget,
            out IDisposable residentStorage)
        {
            // Cleared first so the out parameter is null on every throwing path.
            residentStorage = null;
            if (budget == null) throw new ArgumentNullException(nameof(budget));
            long bytes = MeasureMaterializedStorage(image);
            // The whole measured cost is reserved up front; if the budget cannot cover it, nothing
            // is allocated.
            if (!budget.TryReserve(bytes, out IDisposable reservation))
                throw new InvalidOperationException(
                    "V2 resident chunk graph budget exhausted before materialization.");
            try
            {
                PreparedChunk prepared = Materialize(image);
                // The reservation passes to the caller only after materialization succeeds; the
                // caller must dispose it to release the charge.
                residentStorage = reservation;
                return prepared;
            }
            catch
            {
                // On any failure the reservation is released here, because the caller never
                // received it.
                reservation.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Raised when building an owned codec fails and disposing its budget ticket also fails.
        /// The inner AggregateException holds both errors, and CleanupOwner hands the still-held
        /// ticket to the caller so the release can be attempted again.
        /// </summary>
        internal sealed class OwnedPaintConstructionFailure : InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;

            internal OwnedPaintConstructionFailure(Exception error, Exception cleanup,
                IDisposable owner) : base(
                    "Owned codec construction retains map-payment cleanup ownership.",
                    new AggregateException(error, cleanup))
            {
                CleanupOwner = owner;
            }
        }
        /// <summary>
        /// Set only by CreateOwnedPaint; a non-null value marks the codec as owned and is the
        /// object CloseOwnedPaintBindings compares by reference.
        /// </summary>
        private object _ownedPaintToken;
        /// <summary>
        /// Managed thread id of the creator; while the codec is owned, RequireCodecOpen refuses
        /// calls from any other thread.
        /// </summary>
        private int _ownedPaintThread;
        /// <summary>
        /// Number of outstanding OwnedPaintBorrow leases, capped at 64; closing requires it to be
        /// zero.
        /// </summary>
        private int _ownedPaintBorrows;
        /// <summary>
        /// Once true, RequireCodecOpen throws ObjectDisposedException for every guarded method.
        /// </summary>
        private bool _ownedPaintClosed;
        /// <summary>
        /// Budget ticket from ReserveAuthorityProof, disposed on close.
        /// </summary>
        private IDisposable _ownedPaintTicket;
        internal static VoxelPlay4ChunkCodec CreateOwnedPaint(FrozenContentRegistry content,
            IReadOnlyList<VoxelPlay4Binding> voxels, IReadOnlyList<VoxelPlay4PropertyBinding> properties,
            NativeStorageBudget budget, object owner)
        {
            if (content == null || voxels == null || budget == null || owner == null)
                throw new ArgumentNullException();
            // Property bindings are optional and count as zero when absent.
            int propertyCount = properties == null ? 0 : properties.Count;
            // Both counts are bounded at 65535 before the reservation is sized.
            if (voxels.Count > 65535 || propertyCount > 65535)
                throw new InvalidOperationException(
                    "Owned codec binding vectors exceed their storage model.");
            // The reservation is a fixed base plus 512 bytes per voxel and property binding.
            // Example: 10 voxel bindings and 2 property bindings reserve 131072 + 512 × 12 =
            // 137216 bytes.
            long bytes = checked(131072L + 512L * (voxels.Count + (long)propertyCount));
            IDisposable ticket = budget.ReserveAuthorityProof(bytes);
            try
            {
                // The object initializer runs only after the constructor has validated every
                // binding, so a duplicate or non-voxel binding throws into the catch below while
                // the ticket is still held.
                return new VoxelPlay4ChunkCodec(content, voxels, properties)
                {
                    _ownedPaintToken = owner,
                    _ownedPaintThread = Thread.CurrentThread.ManagedThreadId,
                    _ownedPaintTicket = ticket
                };
            }
            catch (Exception error)
            {
                // The ticket is released when construction fails; if that release also fails, both
                // errors and the ticket are thrown together so the ticket is not lost.
                try { ticket.Dispose(); }
                catch (Exception cleanup) { throw new OwnedPaintConstructionFailure(error, cleanup, ticket); }
                // The release succeeded, so the original construction error propagates unchanged.
                throw;
            }
        }

        private void RequireCodecOpen()
        {
            // Checked first, so a closed codec reports ObjectDisposedException even on the
            // creating thread.
            if (_ownedPaintClosed) throw new ObjectDisposedException(nameof(VoxelPlay4ChunkCodec));
            // Plain codecs have no token and can be used from any thread; owned codecs only from
            // the thread recorded at creation.
            if (_ownedPaintToken != null
                && _ownedPaintThread != Thread.CurrentThread.ManagedThreadId)
            {
                throw new InvalidOperationException(
                    "Owned native codec belongs to its authority thread.");
            }
        }

        internal IDisposable BorrowOwnedPaintBindings()
        {
            RequireCodecOpen();
            // A plain codec has nothing to lease and returns null, so callers must accept a null
            // disposable.
            if (_ownedPaintToken == null) return null;
            // At most 64 leases may be outstanding at once; the 65th borrow throws.
            if (_ownedPaintBorrows >= 64)
                throw new InvalidOperationException(
                    "Owned codec metadata lease capacity exhausted.");
            var borrow = new OwnedPaintBorrow(this);
            _ownedPaintBorrows++;
            return borrow;
        }

        internal void CloseOwnedPaintBindings(object owner)
        {
            // Only the exact owner object, on the creating thread, may close the codec; a plain
            // codec cannot be closed at all.
            if (owner == null || _ownedPaintToken == null || !ReferenceEquals(owner, _ownedPaintToken)
                || _ownedPaintThread != Thread.CurrentThread.ManagedThreadId)
            {
                throw new InvalidOperationException(
                    "Only this owned codec's authority may close its binding storage.");
            }
            // Closing is refused while any lease from BorrowOwnedPaintBindings is still
            // outstanding.
            if (_ownedPaintBorrows != 0)
                throw new InvalidOperationException(
                    "Hydration still borrows owned codec binding storage.");
            // The closed flag is set before the maps are dropped, so any later guarded call throws
            // ObjectDisposedException instead of dereferencing a null dictionary.
            _ownedPaintClosed = true;
            _definitionByKey = null;
            _keyByDefinition = null;
            _propertyRuntimeByKey = null;
            _propertyKeyByRuntime = null;
            // The ticket field is cleared after disposal, so a second close by the owner does not
            // dispose the ticket again.
            if (_ownedPaintTicket != null)
            {
                _ownedPaintTicket.Dispose();
                _ownedPaintTicket = null;
            }
        }

        private sealed class OwnedPaintBorrow : IDisposable
        {
            private VoxelPlay4ChunkCodec _codec;
            internal OwnedPaintBorrow(VoxelPlay4ChunkCodec codec) { _codec = codec; }
            public void Dispose()
            {
                // Disposal is idempotent: the first call clears _codec, and later calls return at
                // once.
                if (_codec == null) return;
                // Applies the thread check, so a lease must be returned on the codec's owning
                // thread.
                _codec.RequireCodecOpen();
                // Prevents the lease counter from going negative.
                if (_codec._ownedPaintBorrows < 1)
                    throw new InvalidOperationException(
                        "Owned codec borrow count is inconsistent.");
                _codec._ownedPaintBorrows--;
                _codec = null;
            }
        }

        /// <summary>
        /// Detached, key-based snapshot of one chunk. It holds 4096 cell records in index order,
        /// property and microvoxel rows, and the content and property key tables an encoder writes.
        /// </summary>
        public sealed class StableChunkImage
        {
            internal readonly CellRecord[] Cells;
            internal readonly List<PropertyCell> Properties;
            internal readonly List<MicroCell> Micro;
            internal readonly IReadOnlyList<ContentKey> ContentKeys;
            internal readonly IReadOnlyList<ContentKey> PropertyKeys;

            internal StableChunkImage(CellRecord[] cells, List<PropertyCell> properties,
                List<MicroCell> micro, IReadOnlyList<ContentKey> contentKeys = null,
                IReadOnlyList<ContentKey> propertyKeys = null)
            {
                Cells = cells;
                Properties = properties;
                Micro = micro;
                // Rebuilds, in SortedSet order, the content keys actually referenced by Content
                // cells and microvoxel secondaries, whatever table was declared.
                var used = new SortedSet<ContentKey>();
                var usedProperties = new SortedSet<ContentKey>();
                foreach (CellRecord record in cells)
                {
                    if (record.Tag == CellTag.Content) used.Add(record.ContentKey);
                }
                foreach (MicroCell value in micro)
                {
                    if (value.HasSecondary) used.Add(value.SecondaryKey);
                }
                foreach (PropertyCell cell in properties)
                {
                    foreach (PropertyValue value in cell.Values)
                        usedProperties.Add(value.Key);
                }
                // UsedContentKeys always reflects actual references. ContentKeys is the declared
                // table when one is passed, as DecodeStable does; otherwise it is the same sorted
                // used set.
                UsedContentKeys = new List<ContentKey>(used).AsReadOnly();
                ContentKeys = contentKeys ?? UsedContentKeys;
                // Likewise, PropertyKeys falls back to the sorted set of every key found in the
                // property rows.
                PropertyKeys = propertyKeys ?? new List<ContentKey>(usedProperties);
            }

            public int CellCount => CellCountV1;
            public IReadOnlyList<ContentKey> UsedContentKeys { get; }

            /// <summary>
            /// Builds the run list and applies the same size arithmetic that EncodeCapturedCore
            /// checks its output against.
            /// </summary>
            internal int MeasureEncodedLength()
            {
                return MeasureCapturedLength(
                    ContentKeys,
                    PropertyKeys,
                    BuildRuns(Cells),
                    Properties,
                    Micro);
            }

            /// <summary>
            /// The image's own key tables are passed as the declared order, so a decoded image
            /// re-encodes with the table it was read with.
            /// </summary>
            public byte[] Encode()
            {
                return EncodeCaptured(
                    Cells,
                    Properties,
                    Micro,
                    ContentKeys,
                    PropertyKeys);
            }
        }

        /// <summary>
        /// Plain RGBA byte quadruple stored in images; converted from Color32 in CaptureMicroVoxels
        /// and back to Color32 in Materialize.
        /// </summary>
        internal readonly struct Rgba32
        {
            internal readonly byte r;
            internal readonly byte g;
            internal readonly byte b;
            internal readonly byte a;

            internal Rgba32(byte red, byte green, byte blue, byte alpha)
            {
                r = red;
                g = green;
                b = blue;
                a = alpha;
            }
        }

        /// <summary>
        /// Per-cell classification, written as the first byte of each run; byte values above 2 are
        /// rejected on decode.
        /// </summary>
        internal enum CellTag : byte
        {
            /// <summary>
            /// Runtime type index 0.
            /// </summary>
            Empty = 0,
            /// <summary>
            /// Runtime type index 2.
            /// </summary>
            Hole = 1,
            /// <summary>
            /// Any runtime type index above 2; runs with this tag also carry a content key index.
            /// </summary>
            Content = 2
        }

        /// <summary>
        /// Everything the format keeps about one cell. Equality compares all nine fields.
        /// </summary>
        internal readonly struct CellRecord : IEquatable<CellRecord>
        {
            public CellRecord(
                CellTag tag,
                ContentKey contentKey,
                byte opaque,
                byte light,
                byte torch,
                byte flags,
                byte red,
                byte green,
                byte blue)
            {
                Tag = tag;
                ContentKey = contentKey;
                Opaque = opaque;
                Light = light;
                Torch = torch;
                Flags = flags;
                Red = red;
                Green = green;
                Blue = blue;
            }

            public CellTag Tag { get; }
            public ContentKey ContentKey { get; }
            public byte Opaque { get; }
            public byte Light { get; }
            public byte Torch { get; }
            public byte Flags { get; }
            public byte Red { get; }
            public byte Green { get; }
            public byte Blue { get; }

            /// <summary>
            /// Used by BuildRuns: neighbouring cells merge only when every field matches, so a
            /// single differing light or color byte starts a new run.
            /// </summary>
            public bool Equals(CellRecord other)
            {
                return Tag == other.Tag && ContentKey == other.ContentKey && Opaque == other.Opaque
                    && Light == other.Light && Torch == other.Torch && Flags == other.Flags
                    && Red == other.Red && Green == other.Green && Blue == other.Blue;
            }
        }

        /// <summary>
        /// One record repeated Length times over consecutive cell indices; lengths lie between 1
        /// and 4096.
        /// </summary>
        internal readonly struct CellRun
        {
            public CellRun(CellRecord record, int length)
            {
                Record = record;
                Length = length;
            }

            public CellRecord Record { get; }
            public int Length { get; }
        }

        /// <summary>
        /// One cell's properties: VoxelIndex in 0..4095, with values sorted by key on capture.
        /// </summary>
        internal sealed class PropertyCell
        {
            public PropertyCell(int voxelIndex, List<PropertyValue> values)
            {
                VoxelIndex = voxelIndex;
                Values = values;
            }

            public int VoxelIndex { get; }
            public List<PropertyValue> Values { get; }
        }

        /// <summary>
        /// One property entry; StringValue may be null, which the format records with a zero tag
        /// byte and no string.
        /// </summary>
        internal readonly struct PropertyValue
        {
            public PropertyValue(ContentKey key, float floatValue, string stringValue)
            {
                Key = key;
                FloatValue = floatValue;
                StringValue = stringValue;
            }

            public ContentKey Key { get; }
            public float FloatValue { get; }
            public string StringValue { get; }
        }

        /// <summary>
        /// Microvoxel state of one Content cell: layout 0..2, an optional secondary content key
        /// with a height of 0..16, and an occupancy count equal to the set bits of the 64-word
        /// grid. The palette is either empty with no indices, or holds up to 255 colors with 4096
        /// index bytes.
        /// </summary>
        internal sealed class MicroCell
        {
            public MicroCell(int voxelIndex, byte layout, bool hasSecondary, ContentKey secondaryKey,
                int secondaryHeight, int count, ulong[] grid, Rgba32[] palette, byte[] colorIndices)
            {
                VoxelIndex = voxelIndex;
                Layout = layout;
                HasSecondary = hasSecondary;
                SecondaryKey = secondaryKey;
                SecondaryHeight = secondaryHeight;
                Count = count;
                Grid = grid;
                Palette = palette;
                ColorIndices = colorIndices;
            }

            public int VoxelIndex { get; }
            public byte Layout { get; }
            public bool HasSecondary { get; }
            public ContentKey SecondaryKey { get; }
            public int SecondaryHeight { get; }
            public int Count { get; }
            public ulong[] Grid { get; }
            public Rgba32[] Palette { get; }
            public byte[] ColorIndices { get; }
        }

        /// <summary>
        /// Forward-only reader that MeasureStableDecodeStorage uses to walk a payload's structure
        /// without building any objects. Every read goes through Skip, which throws
        /// InvalidDataException instead of reading past the end.
        /// </summary>
        private struct StorageCursor
        {
            private readonly byte[] _bytes;
            private int _position;
            internal StorageCursor(byte[] bytes) { _bytes = bytes; _position = 0; }
            internal void Skip(int count)
            {
                // Written as a comparison against the remaining length, so the check cannot
                // overflow; negative counts are refused as well.
                if (count < 0 || count > _bytes.Length - _position)
                    throw new InvalidDataException("Stable chunk storage scan is truncated.");
                _position += count;
            }
            /// <summary>
            /// Bounds are checked before indexing, so a truncated payload raises
            /// InvalidDataException rather than IndexOutOfRangeException.
            /// </summary>
            internal int U8() { int index = _position; Skip(1); return _bytes[index]; }
            internal int U16()
            {
                // Little-endian, matching BinaryWriter: bytes 0x34, 0x12 read as 0x1234.
                int index = _position; Skip(2); return _bytes[index] | (_bytes[index + 1] << 8);
            }
            /// <summary>
            /// Operands evaluate left to right, so the first U16 supplies the low half and the
            /// second the high half.
            /// </summary>
            internal uint U32() { return (uint)(U16() | (U16() << 16)); }
            /// <summary>
            /// Skips a length-prefixed string and returns its byte length for the UTF-8 total.
            /// </summary>
            internal int String(int maximum)
            {
                int count = U16();
                if (count > maximum)
                    throw new InvalidDataException("Stable chunk string storage exceeds its bound.");
                Skip(count);
                return count;
            }
            /// <summary>
            /// Walks a key table, adding its entry count to strings and each key's byte length to
            /// utf8.
            /// </summary>
            internal int Keys(int maximum, ref long strings, ref long utf8)
            {
                int count = U16();
                if (count > maximum)
                    throw new InvalidDataException("Stable chunk key storage exceeds its bound.");
                strings += count;
                for (int index = 0; index < count; index++) utf8 += String(MaximumKeyBytes);
                return count;
            }
            /// <summary>
            /// Called after the microvoxel section to reject trailing bytes.
            /// </summary>
            internal void RequireEnd()
            {
                if (_position != _bytes.Length)
                    throw new InvalidDataException("Stable chunk storage scan has trailing data.");
            }
        }

        /// <summary>
        /// Holds a captured image so serialization can run later; the image itself is not exposed.
        /// </summary>
        public sealed class CapturedChunk
        {
            private readonly StableChunkImage _image;

            internal CapturedChunk(StableChunkImage image)
            {
                _image = image;
            }

            public byte[] Encode()
            {
                return _image.Encode();
            }
        }

        /// <summary>
        /// Native objects ready to be swapped into a VoxelChunk by ApplyPrepared; Properties and
        /// MicroVoxels are null when the image had none.
        /// </summary>
        internal sealed class PreparedChunk
        {
            public PreparedChunk(Voxel[] voxels, FastHashSet<FastHashSet<VoxelProperty>> properties,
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
        /// <param name="content">Frozen bidirectional content binding owned outside this codec.</param>
        /// <param name="voxelBindings">The complete child bindings for the registry.</param>
        /// <param name="propertyBindings">Optional bindings for every property runtime integer used by chunks.</param>
        public VoxelPlay4ChunkCodec(FrozenContentRegistry content, IEnumerable<VoxelPlay4Binding> voxelBindings,
            IEnumerable<VoxelPlay4PropertyBinding> propertyBindings = null)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            if (voxelBindings == null) throw new ArgumentNullException(nameof(voxelBindings));

            foreach (VoxelPlay4Binding binding in voxelBindings)
            {
                ContentDeclaration declaration;
                // GetDeclaration reports an unknown handle with ArgumentOutOfRangeException, which
                // is rewrapped as an ArgumentException naming the bindings parameter.
                try { declaration = content.GetDeclaration(binding.Content); }
                catch (ArgumentOutOfRangeException exception)
                {
                    throw new ArgumentException(
                        $"Voxel binding handle {binding.Content} is not present in the frozen registry.",
                        nameof(voxelBindings),
                        exception);
                }
                if (declaration.Kind != ContentKind.Voxel)
                    throw new ArgumentException(
                        $"Content handle {binding.Content} is not a voxel declaration.",
                        nameof(voxelBindings));
                // Each stable key may be bound once, and each definition object once by identity,
                // so the two maps stay exact inverses.
                if (_definitionByKey.ContainsKey(declaration.Key))
                    throw new ArgumentException(
                        $"Stable voxel key {declaration.Key} is bound more than once.",
                        nameof(voxelBindings));
                if (_keyByDefinition.ContainsKey(binding.Definition))
                    throw new ArgumentException(
                        "Voxel definition " + binding.Definition.name + " is aliased by more than one stable key.",
                        nameof(voxelBindings));

                _definitionByKey.Add(declaration.Key, binding.Definition);
                _keyByDefinition.Add(binding.Definition, declaration.Key);
            }

            // Without property bindings, both property maps stay empty, so any captured or decoded
            // property fails later.
            if (propertyBindings == null) return;
            foreach (VoxelPlay4PropertyBinding binding in propertyBindings)
            {
                if (_propertyRuntimeByKey.ContainsKey(binding.Key))
                    throw new ArgumentException(
                        $"Stable property key {binding.Key} is bound more than once.",
                        nameof(propertyBindings));
                // Runtime integers must also be unique, so capture can map each one back to a
                // single key.
                if (_propertyKeyByRuntime.ContainsKey(binding.RuntimeId))
                    throw new ArgumentException(
                        $"Runtime property integer {binding.RuntimeId} is bound to more than one stable key.",
                        nameof(propertyBindings));
                _propertyRuntimeByKey.Add(binding.Key, binding.RuntimeId);
                _propertyKeyByRuntime.Add(binding.RuntimeId, binding.Key);
            }
        }

        /// <summary>
        /// Captures and serializes one active Voxel Play chunk. The returned bytes are stable,
        /// but callers must still bind them together with their own revision and integrity metadata.
        /// </summary>
        public byte[] Encode(VoxelPlay.VoxelChunk chunk)
        {
            return Capture(chunk).Encode();
        }

        internal byte[] Encode(VoxelPlay.VoxelChunk chunk, NativeStorageBudget budget)
        {
            // A null budget selects the unbudgeted path; otherwise only the chunk's three native
            // collections are passed on.
            return budget == null
                ? Encode(chunk)
                : Encode(chunk.voxels, chunk.voxelsProperties, chunk.microVoxels, budget);
        }

        /// <summary>Captures the live chunk without serializing it, leaving publication scheduling to the caller.</summary>
        public CapturedChunk Capture(VoxelPlay.VoxelChunk chunk)
        {
            return new CapturedChunk(CaptureStable(chunk));
        }

        /// <summary>Captures native runtime state into a detached, stable world-domain image.</summary>
        public StableChunkImage CaptureStable(VoxelPlay.VoxelChunk chunk)
        {
            RequireCodecOpen();
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            // The native array must have exactly CellCountV1 entries.
            if (chunk.voxels == null || chunk.voxels.Length != 4096)
                throw new InvalidOperationException("Invalid native voxel array length.");

            // Type indices are read from the bound definitions at capture time, so the map
            // reflects the environment's current assignment.
            Dictionary<ushort, ContentKey> typeToKey = BuildCurrentTypeIndexMap();
            CellRecord[] cells = CaptureCells(chunk.voxels, typeToKey);
            // Cells are captured first, because microvoxel capture checks that each entry sits on
            // a Content cell.
            return new StableChunkImage(
                cells,
                CaptureProperties(chunk.voxelsProperties),
                CaptureMicroVoxels(cells, chunk.microVoxels));
        }

        /// <summary>
        /// Lower-level native fence state used by the composite entry point before it commits to a
        /// complete native graph. It performs no native-object hashing.
        /// </summary>
        internal byte[] Encode(
            Voxel[] voxels,
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            Dictionary<int, MicroVoxels> microVoxels)
        {
            return EncodeCapturedNative(voxels, properties, microVoxels, null);
        }

        private byte[] EncodeCapturedNative(
            Voxel[] voxels,
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            Dictionary<int, MicroVoxels> microVoxels,
            NativeStorageBudget.GrowingReservation captureStorage)
        {
            return EncodeCapturedNative(
                voxels,
                properties,
                microVoxels,
                captureStorage,
                null,
                out NativeStorageBudget.PayloadAllocation outputOwner);
        }

        private byte[] EncodeCapturedNative(
            Voxel[] voxels,
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            Dictionary<int, MicroVoxels> microVoxels,
            NativeStorageBudget.GrowingReservation captureStorage,
            NativeStorageBudget outputBudget,
            out NativeStorageBudget.PayloadAllocation outputOwner)
        {
            RequireCodecOpen();
            if (voxels == null || voxels.Length != 4096)
                throw new InvalidOperationException(
                    $"A stable chunk payload requires exactly {CellCountV1} voxel cells.");

            // Same capture sequence as CaptureStable, but when captureStorage is supplied each
            // step charges it for the collections it grows.
            Dictionary<ushort, ContentKey> typeToKey = BuildCurrentTypeIndexMap(captureStorage);
            CellRecord[] cells = CaptureCells(voxels, typeToKey);
            List<PropertyCell> propertyCells = CaptureProperties(properties, captureStorage);
            List<MicroCell> microCells = CaptureMicroVoxels(cells, microVoxels, captureStorage);
            // Null declared tables make the encoder write only the keys actually referenced, in
            // sorted order.
            return EncodeCapturedCore(
                cells,
                propertyCells,
                microCells,
                null,
                null,
                captureStorage: captureStorage,
                outputBudget: outputBudget,
                outputOwner: out outputOwner);
        }

        internal byte[] EncodeOwnedFence(Voxel[] voxels,
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            Dictionary<int, MicroVoxels> microVoxels, NativeStorageBudget budget,
            out NativeStorageBudget.PayloadAllocation outputOwner)
        {
            // Without a budget this falls back to the unbudgeted encode and hands back no
            // allocation.
            if (budget == null)
            {
                outputOwner = null;
                return Encode(voxels, properties, microVoxels);
            }
            // Reserves room for the 4096 captured cell records plus a fixed margin before
            // CaptureCells allocates them.
            long cellBytes = checked(128L + CellCountV1 * UnsafeUtility.SizeOf<CellRecord>());
            if (!budget.TryReserve(cellBytes, out IDisposable cellReservation))
                throw new InvalidOperationException(
                    "Native cell capture storage is unavailable before allocation.");
            // Both reservations end when encoding returns or throws; only the output buffer's
            // allocation survives, returned through outputOwner for the caller to dispose.
            using (cellReservation)
            using (NativeStorageBudget.GrowingReservation captureStorage = budget.ReserveGrowing(1L))
                return EncodeCapturedNative(voxels, properties, microVoxels, captureStorage,
                    budget, out outputOwner);
        }

        internal byte[] Encode(
            Voxel[] voxels,
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            Dictionary<int, MicroVoxels> microVoxels,
            NativeStorageBudget budget)
        {
            if (budget == null) return Encode(voxels, properties, microVoxels);
            // Same reservations as EncodeOwnedFence, but the output buffer is an ordinary array
            // allocated outside the budget.
            long cellBytes = checked(128L + CellCountV1 * UnsafeUtility.SizeOf<CellRecord>());
            if (!budget.TryReserve(cellBytes, out IDisposable cellReservation))
                throw new InvalidOperationException(
                    "Native cell capture storage is unavailable before allocation.");
            using (cellReservation)
            using (NativeStorageBudget.GrowingReservation captureStorage = budget.ReserveGrowing(1L))
                return EncodeCapturedNative(voxels, properties, microVoxels, captureStorage);
        }

        public void ApplyVerified(VoxelPlay.VoxelChunk chunk, byte[] payload)
        {
            // Prepare fully decodes and materializes before the chunk is touched, so a malformed
            // payload leaves the chunk unchanged.
            PreparedChunk prepared = Prepare(payload);
            ApplyPrepared(chunk, prepared);
        }

        internal PreparedChunk Prepare(byte[] payload)
        {
            return Materialize(DecodeStable(payload));
        }

        internal PreparedChunk Materialize(StableChunkImage image)
        {
            RequireCodecOpen();
            if (image == null) throw new ArgumentNullException(nameof(image));

            // Resolve the complete material graph before cloning any native owner.
            var typeByKey = new Dictionary<ContentKey, VoxelDefinition>();
            var usedTypes = new HashSet<ushort>();
            // Every declared key must resolve, be voxel content, and have a bound definition with
            // a live index above 2; a key listed in the table but used by no cell still has to
            // pass.
            foreach (ContentKey key in image.ContentKeys)
            {
                if (!_content.TryResolve(key, out ContentHandle handle))
                    throw new InvalidDataException($"Stable content key {key} is unknown.");
                if (_content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                    throw new InvalidDataException(
                        $"Stable content key {key} is not voxel content.");
                if (!_definitionByKey.TryGetValue(key, out VoxelDefinition binding))
                    throw new InvalidDataException(
                        $"Stable content key {key} has no live voxel binding.");
                if (binding.index <= 2)
                    throw new InvalidDataException(
                        $"Stable content key {key} has an unresolved live voxel index.");
                // A second key whose definition shares a live index with an earlier one is
                // rejected, keeping the key-to-index mapping one-to-one.
                if (!usedTypes.Add(binding.index))
                    throw new InvalidDataException(
                        $"Stable content key {key} aliases live voxel index {binding.index}.");
                typeByKey.Add(key, binding);
            }

            var propertyRuntimeByKey = new Dictionary<ContentKey, int>();
            // Only the keys in the image's property table are translated; on decode,
            // ReadProperties has already limited rows to those keys.
            foreach (ContentKey key in image.PropertyKeys)
            {
                if (!_propertyRuntimeByKey.TryGetValue(key, out int runtimeId))
                    throw new InvalidDataException($"Stable property key {key} is unknown.");
                propertyRuntimeByKey.Add(key, runtimeId);
            }

            var voxels = new Voxel[CellCountV1];
            for (int index = 0; index < voxels.Length; index++)
            {
                CellRecord cell = image.Cells[index];
                // Hole cells restore type index 2 and Empty cells 0, mirroring CaptureCells. Alpha
                // is fixed at 255 because only red, green and blue are stored.
                var voxel = new Voxel
                {
                    typeIndex = cell.Tag == CellTag.Content
                        ? typeByKey[cell.ContentKey].index
                        : cell.Tag == CellTag.Hole ? (ushort)2 : (ushort)0,
                    opaque = cell.Opaque,
                    light = cell.Light,
                    torchLight = cell.Torch,
                    color = new Color32(cell.Red, cell.Green, cell.Blue, 255)
                };
                // The color goes through Voxel's color setter. Reading red, green and blue back
                // detects any difference from the stored bytes, and the chunk is rejected rather
                // than restored with other colors.
                if (voxel.red != cell.Red || voxel.green != cell.Green || voxel.blue != cell.Blue)
                    throw new InvalidDataException(
                        "The active Voxel Play tint configuration cannot restore this chunk's stored colors.");
                // Flags are restored from the single byte that GetFlags produced at capture.
                voxel.SetFlags(cell.Flags);
                voxels[index] = voxel;
            }

            FastHashSet<FastHashSet<VoxelProperty>> properties = null;
            // A chunk without properties gets null rather than an empty set, matching
            // CaptureProperties, which treats null as having no rows.
            if (image.Properties.Count > 0)
            {
                properties = new FastHashSet<FastHashSet<VoxelProperty>>(image.Properties.Count);
                foreach (PropertyCell stablePropertyCell in image.Properties)
                {
                    var propertyCell = new FastHashSet<VoxelProperty>(stablePropertyCell.Values.Count);
                    foreach (PropertyValue value in stablePropertyCell.Values)
                    {
                        // Keys are unique within a row, and row indices are unique across the
                        // image; ReadProperties enforces both for decoded input.
                        propertyCell.Add(propertyRuntimeByKey[value.Key], new VoxelProperty
                        {
                            floatValue = value.FloatValue,
                            stringValue = value.StringValue
                        }, false);
                    }
                    properties.Add(stablePropertyCell.VoxelIndex, propertyCell, false);
                }
            }

            Dictionary<int, MicroVoxels> micro = null;
            if (image.Micro.Count > 0)
            {
                micro = new Dictionary<int, MicroVoxels>(image.Micro.Count);
                foreach (MicroCell stableMicro in image.Micro)
                {
                    // Grid and index arrays are cloned, so the native chunk never shares arrays
                    // with the image. An empty palette or index array becomes null, the inverse of
                    // the capture conversion. The secondary key comes from the content table, so
                    // the typeByKey lookup finds it.
                    micro.Add(stableMicro.VoxelIndex, new MicroVoxels
                    {
                        gridData = (ulong[])stableMicro.Grid.Clone(),
                        count = stableMicro.Count,
                        layout = (MicroVoxelLayout)stableMicro.Layout,
                        secondaryType = stableMicro.HasSecondary ? typeByKey[stableMicro.SecondaryKey] : null,
                        secondaryTypeHeight = stableMicro.SecondaryHeight,
                        palette = stableMicro.Palette.Length == 0
                            ? null
                            : Array.ConvertAll(stableMicro.Palette,
                                c => new Color32(c.r, c.g, c.b, c.a)),
                        colorIndices = stableMicro.ColorIndices.Length == 0
                            ? null
                            : (byte[])stableMicro.ColorIndices.Clone(),
                        needsMeshDataUpdate = true,
                        isShared = false,
                        placedInCell = true
                    });
                }
            }

            return new PreparedChunk(voxels, properties, micro);
        }

        /// <summary>Applies fully staged native data with no content lookup or allocation-heavy decode.</summary>
        internal static void ApplyPrepared(VoxelPlay.VoxelChunk chunk, PreparedChunk prepared)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            if (prepared == null) throw new ArgumentNullException(nameof(prepared));
            // The target's existing array length is checked even though the array is replaced
            // wholesale below.
            if (chunk.voxels == null || chunk.voxels.Length != CellCountV1)
                throw new InvalidOperationException(
                    $"The target chunk must have exactly {CellCountV1} voxel cells.");

            // Arrays and collections are assigned, not copied, so two chunks given the same
            // PreparedChunk would share one voxel array.
            chunk.voxels = prepared.Voxels;
            chunk.voxelsProperties = prepared.Properties;
            chunk.microVoxels = prepared.MicroVoxels;
            // Derived from the new dictionary, so it is false when that dictionary is null or
            // empty.
            chunk.usesMicroVoxels = prepared.MicroVoxels != null && prepared.MicroVoxels.Count > 0;
            // The signature fields are overwritten with -1 and hasSmoothCandidate is set to true,
            // so no value computed from the previous voxel array is kept.
            chunk.voxelSignature = -1;
            chunk.smoothVoxelSignature = -1;
            chunk.hasSmoothCandidate = true;
        }

        private CellRecord[] CaptureCells(Voxel[] voxels, Dictionary<ushort, ContentKey> keyByTypeIndex)
        {
            var cells = new CellRecord[voxels.Length];
            for (int index = 0; index < voxels.Length; index++)
            {
                Voxel voxel = voxels[index];
                CellTag tag;
                var contentKey = default(ContentKey);
                // Index 0 becomes Empty and index 2 becomes Hole. Index 1, or an index above 2
                // without a bound key, is refused, so every captured Content cell carries a key.
                if (voxel.typeIndex == 0)
                {
                    tag = CellTag.Empty;
                }
                else if (voxel.typeIndex == 2)
                {
                    tag = CellTag.Hole;
                }
                else if (voxel.typeIndex > 2)
                {
                    tag = CellTag.Content;
                    if (!keyByTypeIndex.TryGetValue(voxel.typeIndex, out contentKey))
                        throw new InvalidOperationException(
                            $"Voxel {index} uses unbound runtime type index {voxel.typeIndex}.");
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Voxel {index} uses unsupported reserved type index {voxel.typeIndex}.");
                }
                // Color is read as three separate channels; alpha is not stored.
                cells[index] = new CellRecord(
                    tag,
                    contentKey,
                    voxel.opaque,
                    voxel.light,
                    voxel.torchLight,
                    voxel.GetFlags(),
                    voxel.red,
                    voxel.green,
                    voxel.blue);
            }
            return cells;
        }

        private List<PropertyCell> CaptureProperties(
            FastHashSet<FastHashSet<VoxelProperty>> properties,
            NativeStorageBudget.GrowingReservation storage = null)
        {
            RequireCodecOpen();
            // Storage charges are estimates added before each allocation; with no storage, the
            // method only validates and copies.
            storage?.Add(128L);
            var result = new List<PropertyCell>();
            if (properties == null) return result;

            foreach (KeyValuePair<int, FastHashSet<VoxelProperty>> cell in properties)
            {
                // A row needs a cell index within 0..4095 and at least one property; empty rows
                // are rejected rather than skipped.
                if (cell.Key < 0 || cell.Key >= CellCountV1 || cell.Value == null || cell.Value.Count == 0)
                    throw new InvalidOperationException("Voxel property state contains an invalid or empty cell entry.");
                int propertyCount = cell.Value.Count;
                if (propertyCount > MaximumPropertiesPerVoxel)
                    throw new InvalidOperationException(
                        "A voxel exceeds the property count limit.");
                storage?.Add(256L + (long)propertyCount * UnsafeUtility.SizeOf<PropertyValue>());

                var values = new List<PropertyValue>(propertyCount);
                foreach (KeyValuePair<int, VoxelProperty> property in cell.Value)
                {
                    VoxelProperty value = property.Value;
                    // Each runtime property integer must have a stable binding.
                    if (!_propertyKeyByRuntime.TryGetValue(property.Key, out ContentKey key))
                        throw new InvalidOperationException(
                            $"Voxel property runtime integer {property.Key} has no stable binding.");
                    string stringValue = value.stringValue;
                    ValidateString(stringValue);
                    if (values.Count >= MaximumPropertiesPerVoxel)
                        throw new InvalidOperationException(
                            "A voxel exceeds the property count limit.");
                    // Charges follow List growth, where an empty list first grows to 4 and then
                    // doubles. Example: adding a fifth value to a full list of capacity 4 charges
                    // for capacity 8.
                    if (values.Count == values.Capacity)
                    {
                        int grown = values.Capacity == 0
                            ? 4 : checked(values.Capacity * 2);
                        storage?.Add(128L + grown * UnsafeUtility.SizeOf<PropertyValue>());
                    }
                    values.Add(new PropertyValue(key, value.floatValue, stringValue));
                }
                // Sorting by key makes the output independent of hash-set enumeration order and
                // yields the ascending key indices ReadProperties requires when the table is the
                // sorted used set.
                values.Sort((left, right) => left.Key.CompareTo(right.Key));
                if (result.Count >= CellCountV1)
                    throw new InvalidOperationException(
                        "Stable chunk has too many property rows.");
                storage?.Add(128L);
                // The row list starts at capacity 0, so its first row charges for capacity 4, its
                // fifth for 8, and its ninth for 16.
                if (result.Count == result.Capacity)
                {
                    int grown = result.Capacity == 0
                        ? 4 : checked(result.Capacity * 2);
                    storage?.Add(128L + grown * (long)IntPtr.Size);
                }
                result.Add(new PropertyCell(cell.Key, values));
            }

            result.Sort((left, right) => left.VoxelIndex.CompareTo(right.VoxelIndex));
            return result;
        }

        private List<MicroCell> CaptureMicroVoxels(
            CellRecord[] cells,
            Dictionary<int, MicroVoxels> microVoxels,
            NativeStorageBudget.GrowingReservation storage = null)
        {
            storage?.Add(128L);
            var result = new List<MicroCell>();
            if (microVoxels == null) return result;

            foreach (KeyValuePair<int, MicroVoxels> item in microVoxels)
            {
                int index = item.Key;
                MicroVoxels source = item.Value;
                if (index < 0 || index >= CellCountV1 || source == null)
                    throw new InvalidOperationException("Microvoxel state contains an invalid cell entry.");
                // Microvoxels may only sit on Content cells, the same rule ReadMicroVoxels
                // enforces.
                if (cells[index].Tag != CellTag.Content)
                    throw new InvalidOperationException("Microvoxel state cannot be attached to an empty or hole cell.");
                ulong[] source_grid = source.gridData;
                if (source_grid == null || source_grid.Length != GridWordCount)
                    throw new InvalidOperationException("Microvoxel occupancy must contain exactly 64 words.");
                storage?.Add(640L);
                // The grid is cloned before counting, so later changes to the live chunk cannot
                // alter the captured copy.
                var grid = (ulong[])source_grid.Clone();
                int count = source.count;
                MicroVoxelLayout layout = source.layout;
                int secondaryHeight = source.secondaryTypeHeight;
                VoxelDefinition secondary = source.secondaryType;
                int actualCount = CountOccupied(grid);
                // The stored count must equal the number of set bits. Example: a grid whose only
                // nonzero word is 0xFF must have count 8.
                if (count != actualCount)
                    throw new InvalidOperationException(
                        "Microvoxel stored count does not match its occupancy grid.");
                if (!IsValidLayout((byte)layout))
                    throw new InvalidOperationException("Microvoxel layout is invalid.");
                // The height range 0..16 fits the single byte written and matches the decoder's
                // bound.
                if (secondaryHeight < 0 || secondaryHeight > 16)
                    throw new InvalidOperationException("Microvoxel secondary height is invalid.");
                bool hasSecondary = secondary != null;
                var secondaryKey = default(ContentKey);
                // The secondary definition is found by identity in the reverse map; its key later
                // joins the content key table.
                if (hasSecondary && !_keyByDefinition.TryGetValue(secondary, out secondaryKey))
                    throw new InvalidOperationException(
                        "Microvoxel secondary definition has no stable content binding.");

                Color32[] source_palette = source.palette;
                byte[] source_colorIndices = source.colorIndices;
                int paletteCount = source_palette == null ? 0 : source_palette.Length;
                // Keeping the palette to 255 colors lets its length fit the one-byte field.
                if (paletteCount > 255)
                    throw new InvalidOperationException("Microvoxel palette exceeds 255 colors.");
                if (paletteCount > 0)
                    storage?.Add(256L + paletteCount * UnsafeUtility.SizeOf<Rgba32>());
                Rgba32[] palette = paletteCount == 0
                    ? Array.Empty<Rgba32>()
                    : Array.ConvertAll(source_palette, c => new Rgba32(c.r, c.g, c.b, c.a));
                byte[] indices = Array.Empty<byte>();
                if (palette.Length != 0)
                {
                    // A non-empty palette needs one index byte for each of the 4096 positions, and
                    // each index may be at most the palette length; ReadMicroVoxels applies the
                    // same test.
                    if (source_colorIndices == null || source_colorIndices.Length != CellCountV1)
                        throw new InvalidOperationException(
                            "A microvoxel palette requires 4096 color indices.");
                    storage?.Add(128L + source_colorIndices.Length);
                    indices = (byte[])source_colorIndices.Clone();
                    for (int cell = 0; cell < indices.Length; cell++)
                        if (indices[cell] > palette.Length)
                            throw new InvalidOperationException(
                                "A microvoxel color index exceeds its palette.");
                }
                else if (source_colorIndices != null && source_colorIndices.Length != 0)
                {
                    // Indices without a palette are refused; an absent or empty index array is
                    // accepted.
                    throw new InvalidOperationException(
                        "Microvoxel color indices require a non-empty palette.");
                }

                if (result.Count >= CellCountV1)
                    throw new InvalidOperationException(
                        "Stable chunk has too many micro rows.");
                storage?.Add(128L);
                if (result.Count == result.Capacity)
                {
                    int grown = result.Capacity == 0
                        ? 4 : checked(result.Capacity * 2);
                    storage?.Add(128L + grown * (long)IntPtr.Size);
                }
                result.Add(new MicroCell(index, (byte)layout, hasSecondary, secondaryKey,
                    secondaryHeight, count, grid, palette, indices));
            }

            result.Sort((left, right) => left.VoxelIndex.CompareTo(right.VoxelIndex));
            return result;
        }

        private Dictionary<ushort, ContentKey> BuildCurrentTypeIndexMap(
            NativeStorageBudget.GrowingReservation storage = null)
        {
            int count = _definitionByKey.Count;
            if (storage != null)
            {
                // Charges 68 bytes per slot for 2n + 3 slots plus a fixed 512. Example: 10
                // bindings charge 512 + 23 × 68 = 2076 bytes.
                long capacity = checked((2L * count) + 3L);
                storage.Add(512L + capacity * 68L);
            }
            var map = storage == null
                ? new Dictionary<ushort, ContentKey>()
                : new Dictionary<ushort, ContentKey>(count);
            foreach (KeyValuePair<ContentKey, VoxelDefinition> binding in _definitionByKey)
            {
                // Indices 0 to 2 are reserved for Empty, index 1 and Hole, so a bound definition
                // there is refused. An index shared by two keys is refused too, so CaptureCells
                // maps each index to one key.
                ushort typeIndex = binding.Value.index;
                if (typeIndex <= 2)
                    throw new InvalidOperationException(
                        $"Voxel definition for {binding.Key} has unresolved runtime type index {typeIndex}.");
                if (map.ContainsKey(typeIndex))
                    throw new InvalidOperationException(
                        $"Runtime voxel type index {typeIndex} is shared by multiple stable keys.");
                map.Add(typeIndex, binding.Key);
            }
            return map;
        }

        private static byte[] EncodeCaptured(
            CellRecord[] cells,
            List<PropertyCell> propertyCells,
            List<MicroCell> microCells,
            IReadOnlyList<ContentKey> declaredContentKeys = null,
            IReadOnlyList<ContentKey> declaredPropertyKeys = null,
            NativeStorageBudget.GrowingReservation captureStorage = null)
        {
            // Forwards with no output budget, so the buffer is a plain array and the allocation
            // out value is discarded.
            return EncodeCapturedCore(
                cells,
                propertyCells,
                microCells,
                declaredContentKeys,
                declaredPropertyKeys,
                captureStorage,
                null,
                out NativeStorageBudget.PayloadAllocation outputOwner);
        }

        private static byte[] EncodeCapturedCore(
            CellRecord[] cells,
            List<PropertyCell> propertyCells,
            List<MicroCell> microCells,
            IReadOnlyList<ContentKey> declaredContentKeys,
            IReadOnlyList<ContentKey> declaredPropertyKeys,
            NativeStorageBudget.GrowingReservation captureStorage,
            NativeStorageBudget outputBudget,
            out NativeStorageBudget.PayloadAllocation outputOwner)
        {
            outputOwner = null;
            captureStorage?.Add(256L);
            // Collects content keys from Content cells and microvoxel secondaries.
            var used = new SortedSet<ContentKey>();
            foreach (CellRecord record in cells)
            {
                if (record.Tag == CellTag.Content)
                    AddUsedKey(used, record.ContentKey, MaximumContentKeys, captureStorage);
            }
            foreach (MicroCell value in microCells)
            {
                if (value.HasSecondary)
                    AddUsedKey(used, value.SecondaryKey, MaximumContentKeys, captureStorage);
            }
            captureStorage?.Add(256L + used.Count * (long)IntPtr.Size);
            // Without a declared table, the sorted used set becomes the table; a declared table is
            // written as given.
            var orderedKeys = declaredContentKeys == null
                ? new List<ContentKey>(used) : new List<ContentKey>(declaredContentKeys);
            // Each key's position in the table becomes the 16-bit index written in runs and
            // microvoxel rows; IndexKeys throws on a duplicate key.
            Dictionary<ContentKey, ushort> indexByKey = IndexKeys(orderedKeys, captureStorage);
            captureStorage?.Add(256L);

            var usedProperties = new SortedSet<ContentKey>();
            for (int cellIndex = 0; cellIndex < propertyCells.Count; cellIndex++)
            {
                for (int valueIndex = 0;
                    valueIndex < propertyCells[cellIndex].Values.Count;
                    valueIndex++)
                {
                    AddUsedKey(usedProperties,
                        propertyCells[cellIndex].Values[valueIndex].Key,
                        MaximumPropertyKeys, captureStorage);
                }
            }
            captureStorage?.Add(256L + usedProperties.Count * (long)IntPtr.Size);
            var orderedProperties = declaredPropertyKeys == null
                ? new List<ContentKey>(usedProperties)
                : new List<ContentKey>(declaredPropertyKeys);
            // A property table with more than 4096 entries is refused before indexing.
            if (orderedProperties.Count > MaximumPropertyKeys)
                throw new InvalidOperationException(
                    $"Stable chunk payload uses more than {MaximumPropertyKeys} distinct property keys.");
            Dictionary<ContentKey, ushort> propertyIndices = IndexKeys(orderedProperties, captureStorage);
            // Runs and the length are computed before allocation so the buffer can be sized
            // exactly.
            List<CellRun> runs = BuildRuns(cells, captureStorage);
            // Measuring also enforces the key, string and payload size limits before any output is
            // allocated.
            int length = MeasureCapturedLength(
                orderedKeys, orderedProperties, runs, propertyCells, microCells);
            NativeStorageBudget.PayloadAllocation allocation = null;
            byte[] result = null;
            try
            {
                // Charges for the transient byte arrays that WriteString creates, sized from the
                // longest string.
                if (captureStorage != null)
                    captureStorage.Add(MeasureWriterScratch(
                        orderedKeys, orderedProperties, propertyCells));
                // With an output budget the buffer comes from its allocation; otherwise it is a
                // new array of the measured length.
                allocation = outputBudget == null
                    ? null : outputBudget.ReservePayloadAllocation(length);
                result = allocation == null ? new byte[length] : allocation.CreateBuffer();
                // The stream wraps the exact-size buffer and cannot grow, so writing past the
                // measured length fails.
                using (var stream = new MemoryStream(result, 0, result.Length, true, true))
                using (var writer = new BinaryWriter(stream, StrictUtf8, true))
                {
                    // Header: magic, version and cell count, followed by the content and then the
                    // property key table.
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write((ushort)CellCountV1);
                    WriteKeyTable(writer, orderedKeys);
                    WriteKeyTable(writer, orderedProperties);
                    // Run section: the run count, then each run laid out by WriteRun.
                    writer.Write(checked((ushort)runs.Count));
                    for (int index = 0; index < runs.Count; index++)
                        WriteRun(writer, runs[index], indexByKey);

                    // Property section: for each row, the cell index and value count, then for
                    // each value the key index, the float and a nullable string.
                    writer.Write(checked((ushort)propertyCells.Count));
                    for (int cellIndex = 0; cellIndex < propertyCells.Count; cellIndex++)
                    {
                        PropertyCell cell = propertyCells[cellIndex];
                        writer.Write(checked((ushort)cell.VoxelIndex));
                        writer.Write(checked((ushort)cell.Values.Count));
                        for (int valueIndex = 0; valueIndex < cell.Values.Count; valueIndex++)
                        {
                            PropertyValue value = cell.Values[valueIndex];
                            writer.Write(propertyIndices[value.Key]);
                            writer.Write(value.FloatValue);
                            WriteNullableString(writer, value.StringValue);
                        }
                    }

                    // Microvoxel section: index, layout, secondary tag and optional key index,
                    // height, count, 64 grid words, palette length and RGBA bytes, then the 4096
                    // index bytes only when the palette is non-empty.
                    writer.Write(checked((ushort)microCells.Count));
                    for (int index = 0; index < microCells.Count; index++)
                    {
                        MicroCell cell = microCells[index];
                        writer.Write(checked((ushort)cell.VoxelIndex));
                        writer.Write(cell.Layout);
                        writer.Write(cell.HasSecondary ? (byte)1 : (byte)0);
                        if (cell.HasSecondary) writer.Write(indexByKey[cell.SecondaryKey]);
                        writer.Write((byte)cell.SecondaryHeight);
                        writer.Write(checked((ushort)cell.Count));
                        for (int word = 0; word < GridWordCount; word++)
                            writer.Write(cell.Grid[word]);
                        writer.Write((byte)cell.Palette.Length);
                        for (int color = 0; color < cell.Palette.Length; color++)
                        {
                            writer.Write(cell.Palette[color].r);
                            writer.Write(cell.Palette[color].g);
                            writer.Write(cell.Palette[color].b);
                            writer.Write(cell.Palette[color].a);
                        }
                        if (cell.Palette.Length != 0) writer.Write(cell.ColorIndices);
                    }
                    writer.Flush();
                    // A mismatch between MeasureCapturedLength and the bytes actually written is
                    // raised as an error rather than returning a partly filled buffer.
                    if (stream.Position != length)
                        throw new InvalidOperationException(
                            "Stable chunk measured length differs from encoded bytes.");
                    // The allocation is handed to the caller only after a complete write.
                    outputOwner = allocation;
                    return result;
                }
            }
            catch
            {
                // On failure the partly written buffer is zeroed and its allocation released
                // before rethrowing.
                if (result != null) Array.Clear(result, 0, result.Length);
                allocation?.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Estimates writer scratch as a fixed 2176 bytes plus the longest UTF-8 byte count among
        /// all key and property strings, since strings are encoded one at a time.
        /// </summary>
        private static long MeasureWriterScratch(
            IReadOnlyList<ContentKey> contentKeys,
            IReadOnlyList<ContentKey> propertyKeys,
            IReadOnlyList<PropertyCell> propertyCells)
        {
            int maximumUtf8 = 0;
            foreach (ContentKey key in contentKeys)
                maximumUtf8 = Math.Max(maximumUtf8, StrictUtf8.GetByteCount(key.Value));
            foreach (ContentKey key in propertyKeys)
                maximumUtf8 = Math.Max(maximumUtf8, StrictUtf8.GetByteCount(key.Value));
            foreach (PropertyCell cell in propertyCells)
                foreach (PropertyValue value in cell.Values)
                    if (value.StringValue != null)
                        maximumUtf8 = Math.Max(maximumUtf8, StrictUtf8.GetByteCount(value.StringValue));
            return checked(128L + 2048L + maximumUtf8);
        }

        private static void AddUsedKey(
            SortedSet<ContentKey> keys,
            ContentKey key,
            int maximum,
            NativeStorageBudget.GrowingReservation storage)
        {
            // Without a budget the set simply grows. With one, a new key is counted against
            // maximum and charged 128 bytes before insertion, and an existing key costs nothing.
            if (storage == null)
            {
                keys.Add(key);
                return;
            }
            if (keys.Contains(key)) return;
            if (keys.Count == maximum)
                throw new InvalidOperationException(
                    "Stable chunk payload has too many distinct keys.");
            storage.Add(128L);
            keys.Add(key);
        }

        private static int MeasureCapturedLength(
            IReadOnlyList<ContentKey> contentKeys,
            IReadOnlyList<ContentKey> propertyKeys,
            IReadOnlyList<CellRun> runs,
            IReadOnlyList<PropertyCell> propertyCells,
            IReadOnlyList<MicroCell> microCells)
        {
            // The fixed header is 18 bytes: four for the magic plus seven 16-bit fields for
            // version, cell count, both key table counts, run count, property row count and
            // microvoxel row count.
            long length = 4L + sizeof(ushort) + sizeof(ushort) + sizeof(ushort)
                + sizeof(ushort) + sizeof(ushort) + sizeof(ushort) + sizeof(ushort);
            foreach (ContentKey key in contentKeys)
                length = checked(length + sizeof(ushort) + EncodedStringLength(key.Value, MaximumKeyBytes));
            foreach (ContentKey key in propertyKeys)
                length = checked(length + sizeof(ushort) + EncodedStringLength(key.Value, MaximumKeyBytes));
            // A run is its tag, a 2-byte length and seven attribute bytes, 10 in all, plus two for
            // the content index of a Content run.
            foreach (CellRun run in runs)
                length = checked(length + (run.Record.Tag == CellTag.Content ? 12 : 10));
            foreach (PropertyCell cell in propertyCells)
            {
                length = checked(length + sizeof(ushort) + sizeof(ushort));
                foreach (PropertyValue value in cell.Values)
                {
                    // Each value costs its key index, float and tag byte; a present string adds
                    // its 2-byte length and UTF-8 bytes.
                    length = checked(length + sizeof(ushort) + sizeof(float) + 1);
                    if (value.StringValue != null)
                        length = checked(length + sizeof(ushort) + EncodedStringLength(value.StringValue, MaximumStringBytes));
                }
            }
            // A microvoxel row without a palette or secondary takes 2 + 1 + 1 + 1 + 2 + 512 + 1 =
            // 520 bytes; a 3-color palette adds 12 + 4096.
            foreach (MicroCell cell in microCells)
                length = checked(length + sizeof(ushort) + 1 + 1 + (cell.HasSecondary ? sizeof(ushort) : 0) + 1
                    + sizeof(ushort) + (GridWordCount * sizeof(ulong)) + 1 + 4 * cell.Palette.Length
                    + (cell.Palette.Length == 0 ? 0 : cell.ColorIndices.Length));
            // The total is kept as a long and compared with the 64 MiB cap before narrowing to
            // int.
            if (length > MaximumPayloadBytes)
                throw new InvalidOperationException("Stable chunk payload exceeds the maximum encoded size.");
            return checked((int)length);
        }

        private static int EncodedStringLength(string value, int maximum)
        {
            // The strict encoding throws on invalid UTF-16, and an oversized string is refused
            // here, before any output is allocated.
            int bytes = StrictUtf8.GetByteCount(value);
            if (bytes > maximum)
                throw new InvalidOperationException("Encoded string exceeds its length limit.");
            return bytes;
        }

        internal static long MeasureStableDecodeStorage(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length == 0 || payload.Length > MaximumPayloadBytes)
                throw new InvalidDataException("Stable chunk payload length is outside the allowed range.");
            // Walks the whole payload with StorageCursor, applying the structural checks, to
            // estimate decode storage without allocating keys, strings or cell arrays.
            var scan = new StorageCursor(payload);
            // Header fields are read in the order written, a 32-bit magic then 16-bit version and
            // cell count, and the || chain stops at the first mismatch.
            if (scan.U32() != Magic || scan.U16() != Version || scan.U16() != CellCountV1)
                throw new InvalidDataException("Stable chunk storage header is invalid.");
            long strings = 0, utf8 = 0;
            int contents = scan.Keys(MaximumContentKeys, ref strings, ref utf8);
            int properties = scan.Keys(MaximumPropertyKeys, ref strings, ref utf8);
            int runs = scan.U16();
            if (runs == 0 || runs > CellCountV1)
                throw new InvalidDataException("Stable chunk run count is invalid.");
            int total = 0;
            for (int index = 0; index < runs; index++)
            {
                // Each run adds its length to total, which must stay within 4096; Content runs
                // also check their key index against the table size.
                int tag=scan.U8(), count=scan.U16();
                if (tag>2 || count==0 || count>CellCountV1-total)
                    throw new InvalidDataException("Stable chunk run is invalid.");
                total+=count;
                if (tag==(int)CellTag.Content && scan.U16()>=contents)
                    throw new InvalidDataException("Stable chunk content index is invalid.");
                // Skips the seven attribute bytes.
                scan.Skip(7);
            }
            if (total!=CellCountV1)
                throw new InvalidDataException("Stable chunk runs are incomplete.");
            int propertyCells=scan.U16();
            if (propertyCells>CellCountV1)
                throw new InvalidDataException("Stable chunk property count is invalid.");
            long values=0;
            for (int index=0;index<propertyCells;index++)
            {
                scan.Skip(2);
                int count=scan.U16();
                // A row's value count is bounded by the per-voxel limit and by the property table
                // size.
                if (count==0||count>MaximumPropertiesPerVoxel||count>properties)
                    throw new InvalidDataException("Stable chunk property row count is invalid.");
                values+=count;
                for (int value=0;value<count;value++)
                {
                    // Skips the 2-byte key index and the 4-byte float, then reads the string tag.
                    scan.Skip(6);
                    int tag=scan.U8();
                    if (tag>1)
                        throw new InvalidDataException("Stable chunk nullable string tag is invalid.");
                    if (tag==1) { strings++; utf8+=scan.String(MaximumStringBytes); }
                }
            }
            int micro=scan.U16();
            if (micro>CellCountV1)
                throw new InvalidDataException("Stable chunk micro count is invalid.");
            long palettes=0, indexedCells=0;
            for (int index=0;index<micro;index++)
            {
                // Skips index and layout; layout and ordering checks are performed by
                // DecodeStable, not here.
                scan.Skip(3);
                int secondary=scan.U8();
                if (secondary>1)
                    throw new InvalidDataException("Stable chunk secondary tag is invalid.");
                if (secondary==1) scan.Skip(2);
                // Skips height (1), occupied count (2) and the 512 grid bytes.
                scan.Skip(2 + 512 + 1);
                int palette=scan.U8();
                palettes+=palette;
                scan.Skip(palette*4);
                // A non-empty palette is followed by 4096 index bytes.
                if (palette>0) { indexedCells++; scan.Skip(CellCountV1); }
            }
            scan.RequireEnd();
            // Sums cell records, key tables, property values, row references, grids, palettes and
            // index arrays, five bytes per UTF-8 byte, and 128 bytes per counted unit: 20 fixed, 2
            // per string, 3 per property row, 5 per microvoxel row and 1 per key.
            return checked(CellCountV1 * (long)UnsafeUtility.SizeOf<CellRecord>()
                + (2L*contents + properties)*UnsafeUtility.SizeOf<ContentKey>()
                + values * (long)UnsafeUtility.SizeOf<PropertyValue>()
                + ((long)propertyCells + micro)*IntPtr.Size
                + micro*GridWordCount*8L + palettes*UnsafeUtility.SizeOf<Rgba32>()
                + indexedCells*CellCountV1 + 5L*utf8 + 128L*(20L + 2L*strings
                    + 3L*propertyCells + 5L*micro + contents + properties));
        }

        private static List<CellRun> BuildRuns(CellRecord[] cells,
            NativeStorageBudget.GrowingReservation storage = null)
        {
            storage?.Add(128L);
            var runs = new List<CellRun>();
            int index = 0;
            // Greedy grouping in index order: each run extends while the next record is equal.
            // Example: 4096 identical Empty cells give one run of length 4096, encoded in 10
            // bytes, while alternating records give 4096 runs of length 1.
            while (index < cells.Length)
            {
                CellRecord record = cells[index];
                int length = 1;
                while (index + length < cells.Length && record.Equals(cells[index + length]))
                    length++;
                // Charges follow List doubling from 4 and apply only on the budgeted path.
                if (storage != null && runs.Count == runs.Capacity)
                {
                    int grown = runs.Capacity == 0 ? 4 : checked(runs.Capacity * 2);
                    storage.Add(128L
                        + grown * UnsafeUtility.SizeOf<CellRun>());
                }
                runs.Add(new CellRun(record, length));
                index += length;
            }
            return runs;
        }

        private static void WriteRun(
            BinaryWriter writer,
            CellRun run,
            IReadOnlyDictionary<ContentKey, ushort> contentKeyIndices)
        {
            // Layout matches ReadCells: tag, 16-bit length, a content key index for Content only,
            // then opaque, light, torch, flags, red, green and blue.
            writer.Write((byte)run.Record.Tag);
            writer.Write(checked((ushort)run.Length));
            if (run.Record.Tag == CellTag.Content)
                writer.Write(contentKeyIndices[run.Record.ContentKey]);
            writer.Write(run.Record.Opaque);
            writer.Write(run.Record.Light);
            writer.Write(run.Record.Torch);
            writer.Write(run.Record.Flags);
            writer.Write(run.Record.Red);
            writer.Write(run.Record.Green);
            writer.Write(run.Record.Blue);
        }

        private static Dictionary<ContentKey, ushort> IndexKeys(
            IReadOnlyList<ContentKey> keys,
            NativeStorageBudget.GrowingReservation storage = null)
        {
            // Uses the same 2n + 3 slot estimate as BuildCurrentTypeIndexMap.
            if (storage != null)
            {
                long capacity = checked(2L * keys.Count + 3L);
                storage.Add(512L + capacity * 68L);
            }
            var result = new Dictionary<ContentKey, ushort>(keys.Count);
            // A key's table position becomes its index; Dictionary.Add throws on a duplicate key.
            for (int index = 0; index < keys.Count; index++)
                result.Add(keys[index], checked((ushort)index));
            return result;
        }

        private static void WriteKeyTable(BinaryWriter writer, IReadOnlyList<ContentKey> keys)
        {
            // The count, then each key as a length-prefixed UTF-8 string; ReadStableKeyTable reads
            // them back in the same order.
            writer.Write(checked((ushort)keys.Count));
            for (int index = 0; index < keys.Count; index++)
                WriteString(writer, keys[index].Value, MaximumKeyBytes);
        }

        private static void WriteNullableString(BinaryWriter writer, string value)
        {
            // Tag 0 means null and tag 1 is followed by the string, so an empty string is written
            // as tag 1 with length 0 and stays distinct from null.
            if (value == null)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)1);
            WriteString(writer, value, MaximumStringBytes);
        }

        private static string ReadNullableString(BinaryReader reader)
        {
            byte tag = reader.ReadByte();
            if (tag == 0) return null;
            // Tags other than 0 and 1 are rejected.
            if (tag != 1)
                throw new InvalidDataException("Nullable string tag is invalid.");
            return ReadString(reader, MaximumStringBytes);
        }

        private static void WriteString(BinaryWriter writer, string value, int maximumBytes)
        {
            byte[] bytes = StrictUtf8.GetBytes(value);
            if (bytes.Length > maximumBytes)
                throw new InvalidOperationException("Encoded string exceeds its length limit.");
            // The length prefix is the UTF-8 byte count, not the character count. Example: a
            // 3-character string with one two-byte character writes length 4.
            writer.Write(checked((ushort)bytes.Length));
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader, int maximumBytes)
        {
            int length = reader.ReadUInt16();
            if (length > maximumBytes)
                throw new InvalidDataException("Encoded string exceeds its length limit.");
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into EndOfStreamException here.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();
            // Strict decoding throws on invalid UTF-8 rather than substituting characters.
            return StrictUtf8.GetString(bytes);
        }

        private static void ValidateString(string value)
        {
            // Null is allowed; only the UTF-8 byte length of a present string is limited.
            if (value != null && StrictUtf8.GetByteCount(value) > MaximumStringBytes)
                throw new InvalidOperationException("Voxel property string exceeds its length limit.");
        }

        private static CellRecord[] ReadCells(
            BinaryReader reader,
            IReadOnlyList<ContentKey> contentKeys)
        {
            int runCount = reader.ReadUInt16();
            // At least one run, and at most one run per cell.
            if (runCount <= 0 || runCount > CellCountV1)
                throw new InvalidDataException("Voxel run count is invalid.");

            var cells = new CellRecord[CellCountV1];
            int next = 0;
            for (int run = 0; run < runCount; run++)
            {
                var tag = (CellTag)reader.ReadByte();
                if (tag != CellTag.Empty && tag != CellTag.Hole && tag != CellTag.Content)
                    throw new InvalidDataException("Voxel run tag is invalid.");
                int length = reader.ReadUInt16();
                // A run may not overrun the 4096 cells, and the check after the loop requires the
                // runs to cover the chunk exactly.
                if (length <= 0 || next + length > cells.Length)
                    throw new InvalidDataException("Voxel run length is invalid.");
                ContentKey contentKey = default;
                if (tag == CellTag.Content)
                {
                    int contentIndex = reader.ReadUInt16();
                    if (contentIndex >= contentKeys.Count)
                        throw new InvalidDataException("Voxel run content index is invalid.");
                    contentKey = contentKeys[contentIndex];
                }

                byte opaque = reader.ReadByte();
                byte light = reader.ReadByte();
                byte torch = reader.ReadByte();
                byte flags = reader.ReadByte();
                byte red = reader.ReadByte();
                byte green = reader.ReadByte();
                byte blue = reader.ReadByte();
                CellRecord record = new CellRecord(
                    tag,
                    contentKey,
                    opaque,
                    light,
                    torch,
                    flags,
                    red,
                    green,
                    blue);
                // Each run is expanded by copying the same record into every index it covers.
                for (int cell = 0; cell < length; cell++) cells[next++] = record;
            }
            if (next != cells.Length)
                throw new InvalidDataException("Voxel runs do not cover the complete chunk.");
            return cells;
        }

        private static List<PropertyCell> ReadProperties(
            BinaryReader reader,
            IReadOnlyList<ContentKey> propertyRuntimeIds)
        {
            int cellCount = reader.ReadUInt16();
            if (cellCount > CellCountV1)
                throw new InvalidDataException("Voxel property cell count is invalid.");
            if (cellCount == 0) return new List<PropertyCell>();

            var result = new List<PropertyCell>(cellCount);
            int lastCell = -1;
            for (int cellNumber = 0; cellNumber < cellCount; cellNumber++)
            {
                int cellIndex = reader.ReadUInt16();
                // Cell indices must strictly ascend, which also rules out duplicates; capture
                // sorts rows the same way.
                if (cellIndex <= lastCell || cellIndex >= CellCountV1)
                    throw new InvalidDataException("Voxel property cell indices are invalid or duplicated.");
                lastCell = cellIndex;
                int propertyCount = reader.ReadUInt16();
                // A row needs at least one value, and no more than the per-voxel limit or the
                // table size.
                if (propertyCount <= 0 || propertyCount > MaximumPropertiesPerVoxel
                    || propertyCount > propertyRuntimeIds.Count)
                    throw new InvalidDataException("Voxel property count is invalid.");
                var values = new List<PropertyValue>(propertyCount);
                int lastKey = -1;
                for (int propertyNumber = 0; propertyNumber < propertyCount; propertyNumber++)
                {
                    int keyIndex = reader.ReadUInt16();
                    // Key indices must also strictly ascend within a row, so no property repeats
                    // in a cell.
                    if (keyIndex <= lastKey || keyIndex >= propertyRuntimeIds.Count)
                        throw new InvalidDataException("Voxel property key index is invalid or duplicated.");
                    lastKey = keyIndex;
                    float floatValue = reader.ReadSingle();
                    values.Add(new PropertyValue(
                        propertyRuntimeIds[keyIndex],
                        floatValue,
                        ReadNullableString(reader)));
                }
                result.Add(new PropertyCell(cellIndex, values));
            }
            return result;
        }

        private static List<MicroCell> ReadMicroVoxels(
            BinaryReader reader,
            IReadOnlyList<ContentKey> contentKeys,
            IReadOnlyList<CellRecord> voxels)
        {
            int cellCount = reader.ReadUInt16();
            if (cellCount > CellCountV1)
                throw new InvalidDataException("Microvoxel cell count is invalid.");
            if (cellCount == 0) return new List<MicroCell>();

            var result = new List<MicroCell>(cellCount);
            int lastCell = -1;
            for (int item = 0; item < cellCount; item++)
            {
                int index = reader.ReadUInt16();
                // Indices must strictly ascend, and each must point at a Content cell already
                // decoded, so ReadCells has to run first.
                if (index <= lastCell || index >= CellCountV1 || voxels[index].Tag != CellTag.Content)
                    throw new InvalidDataException("Microvoxel cell index is invalid, duplicated, or attached to an empty cell.");
                lastCell = index;
                byte layout = reader.ReadByte();
                if (!IsValidLayout(layout))
                    throw new InvalidDataException("Microvoxel layout is invalid.");
                byte secondaryTag = reader.ReadByte();
                if (secondaryTag > 1)
                    throw new InvalidDataException("Microvoxel secondary-content tag is invalid.");
                var secondaryKey = default(ContentKey);
                if (secondaryTag == 1)
                {
                    int secondaryIndex = reader.ReadUInt16();
                    if (secondaryIndex >= contentKeys.Count)
                        throw new InvalidDataException("Microvoxel secondary-content index is invalid.");
                    secondaryKey = contentKeys[secondaryIndex];
                }
                int secondaryHeight = reader.ReadByte();
                if (secondaryHeight > 16)
                    throw new InvalidDataException("Microvoxel secondary height is invalid.");
                int encodedCount = reader.ReadUInt16();
                // A count above 4096 is impossible for 4096 grid bits and is refused before the
                // grid is read.
                if (encodedCount > CellCountV1)
                    throw new InvalidDataException("Microvoxel occupied count is invalid.");
                var grid = new ulong[GridWordCount];
                for (int word = 0; word < grid.Length; word++) grid[word] = reader.ReadUInt64();
                if (CountOccupied(grid) != encodedCount)
                    throw new InvalidDataException("Microvoxel occupied count does not match its grid.");
                int paletteCount = reader.ReadByte();
                var palette = paletteCount == 0 ? Array.Empty<Rgba32>() : new Rgba32[paletteCount];
                for (int color = 0; color < paletteCount; color++)
                    palette[color] = new Rgba32(
                        reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                byte[] indices = Array.Empty<byte>();
                if (paletteCount > 0)
                {
                    // A palette is always followed by exactly 4096 index bytes; each may be at
                    // most the palette length.
                    indices = reader.ReadBytes(CellCountV1);
                    if (indices.Length != CellCountV1) throw new EndOfStreamException();
                    for (int cell = 0; cell < indices.Length; cell++)
                        if (indices[cell] > paletteCount)
                            throw new InvalidDataException(
                                "Microvoxel color index exceeds its palette.");
                }
                result.Add(new MicroCell(index, layout, secondaryTag == 1, secondaryKey,
                    secondaryHeight, encodedCount, grid, palette, indices));
            }
            return result;
        }

        /// <summary>
        /// Decodes the versioned archival payload into an isolated image keyed by stable content keys.
        /// </summary>
        public static StableChunkImage DecodeStable(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length == 0 || payload.Length > MaximumPayloadBytes)
                throw new InvalidDataException("Stable chunk payload length is outside the allowed range.");

            // Admit receives the raw payload before the try block, so its exceptions are not
            // converted below.
            NativeStableDecodeScope.Admit(payload);
            try
            {
                using (var stream = new MemoryStream(payload, false))
                using (var reader = new BinaryReader(stream, StrictUtf8, true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw new InvalidDataException("Stable chunk payload magic is invalid.");
                    if (reader.ReadUInt16() != Version)
                        throw new InvalidDataException("Stable chunk payload version is unsupported.");
                    if (reader.ReadUInt16() != CellCountV1)
                        throw new InvalidDataException("Stable chunk payload has an invalid cell count.");

                    // Key tables come first because cell runs and microvoxel rows refer to them by
                    // index.
                    List<ContentKey> contentKeys = ReadStableKeyTable(reader, MaximumContentKeys);
                    List<ContentKey> propertyKeys = ReadStableKeyTable(reader, MaximumPropertyKeys);

                    CellRecord[] cells = ReadCells(reader, contentKeys);
                    List<PropertyCell> properties = ReadProperties(reader, propertyKeys);
                    List<MicroCell> micro = ReadMicroVoxels(reader, contentKeys, cells);
                    // Trailing bytes after the microvoxel section are refused, so a valid payload
                    // has exactly one accepted length.
                    if (stream.Position != stream.Length)
                        throw new InvalidDataException("Stable chunk payload contains trailing data.");
                    // The decoded tables are passed as declared tables, so re-encoding keeps them
                    // even when a key is unused.
                    return new StableChunkImage(
                        cells,
                        properties,
                        micro,
                        contentKeys,
                        propertyKeys);
                }
            }
            catch (InvalidDataException)
            {
                // Errors already reported as InvalidDataException pass through unchanged.
                throw;
            }
            catch (Exception exception) when (exception is EndOfStreamException
                || exception is IOException
                || exception is DecoderFallbackException
                || exception is ArgumentException
                || exception is OverflowException)
            {
                // Low-level stream, reader, UTF-8 decoder, argument and overflow failures are all
                // reported as InvalidDataException, with the original kept as the inner exception.
                throw new InvalidDataException("Stable chunk payload is malformed.", exception);
            }
        }

        private static List<ContentKey> ReadStableKeyTable(BinaryReader reader, int maximum)
        {
            int count = reader.ReadUInt16();
            if (count > maximum)
                throw new InvalidDataException("Stable key table exceeds the allowed count.");
            var keys = new List<ContentKey>(count);
            string previous = null;
            for (int index = 0; index < count; index++)
            {
                string stable = ReadString(reader, MaximumKeyBytes);
                // Strictly ascending ordinal order is required, which rejects both duplicates and
                // reordered tables. Example: a then b passes, while b then a, or a then a, throws.
                if (previous != null && string.CompareOrdinal(previous, stable) >= 0)
                    throw new InvalidDataException("Stable key table is duplicated or unsorted.");
                previous = stable;
                // The string must also parse as a ContentKey.
                if (!ContentKey.TryParse(stable, out ContentKey declared))
                    throw new InvalidDataException("Stable key is malformed.");
                keys.Add(declared);
            }
            return keys;
        }

        private static bool IsValidLayout(byte layout)
        {
            // Accepts byte values 0, 1 and 2 only; capture and decode both use this test.
            return layout <= 2;
        }

        private static int CountOccupied(IReadOnlyList<ulong> grid)
        {
            int count = 0;
            for (int word = 0; word < grid.Count; word++)
            {
                ulong value = grid[word];
                // Clearing the lowest set bit on each pass counts set bits in as many iterations
                // as there are ones. Example: 0b1011 becomes 0b1010, then 0b1000, then 0 in three
                // steps.
                while (value != 0UL)
                {
                    value &= value - 1UL;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, so any Equals or
        /// GetHashCode override on the type is bypassed.
        /// </summary>
        private sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T>
            where T : class
        {
            public static readonly ReferenceEqualityComparer<T> Instance =
                new ReferenceEqualityComparer<T>();

            public bool Equals(T left, T right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(T value)
            {
                return RuntimeHelpers.GetHashCode(value);
            }
        }
    }
}
