/*
 * Saves a voxel world's chunks, crops and gathering nodes through an atomic save store, in one of
 * two modes fixed when the service is built. Legacy mode comes from the public constructor. It
 * captures dirty chunks into WorldSaveImage packages laid over a dictionary baseline, and it
 * commits by re-decoding the published image and marking the captured revisions saved. Owned mode
 * comes from the Reserve factories and pays a proof budget up front for fixed banks. On one thread
 * it then runs InitializeOwnedCaptures, then PrepareOwnedCapture (which fills a "next" candidate
 * bank and returns a view), then a save or coordinator publish, then promotion, which swaps the
 * next bank with the baseline bank. Owned state is guarded by a busy flag, by a sequence number
 * that makes old views stale, and by an uncertainty flag. That flag blocks further work until
 * recovery decides whether an interrupted write landed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    public sealed partial class OfflineWorldSaveService : IDisposable
    {
        /// <summary>
        /// Size of the first proof payment, taken in ReserveOwnedCapturesCore.
        /// InitializeOwnedCaptures pays the rest of the quote, which is the quote minus this
        /// amount. The quote also counts an array of this many bytes, matching the 4096-byte
        /// verification buffer allocated at initialization.
        /// </summary>
        public const long OwnedCaptureControlBytes = 4096;
        /// <summary>
        /// Non-null only in owned mode. Every owned entry point and RequireLegacySaveMode test this
        /// field to tell the two modes apart. It is also the issuer that the backend, the revision
        /// store and any I/O host must be bound to before the service accepts them.
        /// </summary>
        private IVoxelAuthorityProofBudget? _ownedBudget;
        /// <summary>
        /// _ownedControl is the payment made at reservation and _ownedStorage the larger payment
        /// made at initialization. Dispose releases storage first and control second, and control
        /// only on its first call.
        /// </summary>
        private IDisposable? _ownedControl, _ownedStorage;
        /// <summary>
        /// Managed thread ID recorded at reservation. RequireOwnedThread rejects calls from any
        /// other thread, which is how the owned banks, counters and shared hasher are kept to a
        /// single caller without locks.
        /// </summary>
        private int _ownedThread;
        private int _ownedMaximumChunks, _ownedMaximumPayloadBytes, _ownedMaximumCrops, _ownedMaximumGatheringNodes;
        /// <summary>
        /// Lifecycle flags. Started and Ready mark initialization and Retired is set by Dispose.
        /// Busy marks an operation in progress and rejects reentry, including from receiver
        /// callbacks. Active means a capture view is outstanding. HashPoisoned is set when the
        /// hasher throws and stops all further owned work. Uncertain means a write began but its
        /// outcome is unknown. GenerationAware allows schema 7 and the third identity slot.
        /// </summary>
        private bool _ownedStarted, _ownedReady, _ownedRetired, _ownedBusy, _ownedActive, _ownedHashPoisoned, _ownedUncertain, _ownedGenerationAware;
        private bool _ownedHasBaseProvenance, _ownedHasNextProvenance;
        /// <summary>
        /// Advanced once per successful PrepareOwnedCapture. A view carries the value it was issued
        /// with and becomes stale once the candidate is released, promoted or rolled back, or once
        /// a later capture moves this counter on.
        /// </summary>
        private long _ownedSequence;
        /// <summary>
        /// Double-buffered chunk rows. _ownedBase holds the current baseline, sorted by coordinate,
        /// and _ownedNext holds the candidate being built or parsed. Promotion and SwapNextToBase
        /// exchange the two references instead of copying rows.
        /// </summary>
        private OwnedRow[]? _ownedBase, _ownedNext;
        private OwnedCropRow[]? _ownedBaseCrops, _ownedNextCrops;
        private OwnedGatheringRow[]? _ownedBaseGatheringNodes, _ownedNextGatheringNodes;
        /// <summary>
        /// Gathering-node definition keys live in fixed 256-byte ASCII slots, one per node, so node
        /// i's key starts at i * 256. A gathering row records only its slot and key length.
        /// </summary>
        private byte[]? _ownedBaseGatheringKeys, _ownedNextGatheringKeys;
        /// <summary>
        /// The revision of each dirty chunk as seen at capture, passed to MarkSaved on promotion.
        /// The seed parser also uses this array as scratch space to detect duplicate chunk
        /// coordinates.
        /// </summary>
        private CapturedRevision[]? _ownedCaptured;
        /// <summary>
        /// The identity banks hold the pack ID at offset 0, the version text at 256 and, for
        /// generation-aware services, the template key at 512. _ownedEncoded is the single prepaid
        /// buffer for encoding and reading images. _ownedVerification is a 4096-byte scratch buffer
        /// for one-byte read-ahead probes and streamed hashing.
        /// </summary>
        private byte[]? _ownedBaseIdentity, _ownedNextIdentity, _ownedEncoded, _ownedVerification;
        /// <summary>
        /// Byte copy of the baseline digest, refreshed on every promotion or swap and handed to the
        /// I/O host when it reconciles an uncertain outcome.
        /// </summary>
        private byte[]? _ownedBaselineDigestBytes;
        private int _ownedBaseCount, _ownedCount, _ownedDirtyCount, _ownedEncodedLength;
        private int _ownedBaseCropCount, _ownedCropCount;
        private int _ownedBaseGatheringCount, _ownedGatheringCount;
        private long _ownedPayloadBytes, _ownedGatheringKeyBytes;
        private OwnedHeader _ownedBaseHeader, _ownedHeader;
        private OwnedProvenance _ownedBaseProvenance, _ownedNextProvenance;
        /// <summary>
        /// Revision store of the current candidate, set on capture and cleared with the candidate.
        /// The two binding fields instead persist after the first capture and pin every later
        /// capture to the same backend and revision store instances.
        /// </summary>
        private ChunkRevisionStore? _ownedRevisions;
        private InMemoryVoxelBackend? _ownedBackendBinding;
        private ChunkRevisionStore? _ownedRevisionBinding;
        /// <summary>
        /// One SHA-256 instance reused for every hash the service computes. It is reinitialized
        /// before each use. The thread check keeps it from being shared across threads.
        /// </summary>
        private SHA256Managed? _ownedHasher;
        /// <summary>
        /// Optional host that, when attached, takes over publication and the reconciling of
        /// uncertain outcomes. Without one, owned saves write through _store directly.
        /// </summary>
        private OwnedSaveIoCustodyHost? _ownedIoHost;
        private IOwnedSaveOutcomeReceiver? _ownedIoReceiver;
        private OwnedSaveIoReceipt _ownedLastIoReceipt;
        /// <summary>
        /// Digest and length of the last encoded candidate image and of the current baseline image,
        /// both taken over the whole image with its trailing body hash. Self-recovery hashes the
        /// file on disk and compares the result against each pair.
        /// </summary>
        private Hash256 _ownedLastCandidateDigest, _ownedBaselineDigest;
        private int _ownedLastCandidateLength, _ownedBaselineLength;
        private bool _ownedHasBaselineDigest;
        /// <summary>
        /// Operation counter used to number receipts. Each locally built receipt takes the next
        /// value, and host receipts with a higher ID pull it forward.
        /// </summary>
        private long _ownedIoOperationId;
        private readonly AtomicWorldSaveStore _store;
        /// <summary>
        /// Baseline family. It is set once a baseline is seeded, restored, adopted or promoted, and
        /// it records the schema version. Later owned captures and owned seeds must keep that
        /// schema and the same content identity.
        /// </summary>
        private bool _hasBaselineFamily;
        private ushort _baselineSchemaVersion;
        /// <summary>
        /// Provenance of a legacy generation-aware baseline. Owned swaps reset it to default,
        /// because owned provenance is held in _ownedBaseProvenance and the template slot of the
        /// identity bank.
        /// </summary>
        private WorldGenerationProvenance _baselineGenerationProvenance;
        /// <summary>
        /// Estimated heap cost of an array with the given payload. It adds 40 bytes and rounds up
        /// to a multiple of 8. For example, 64 * 10 = 640 payload bytes give (40 + 640 + 7) &amp;
        /// ~7 = 680. Checked arithmetic makes an overflowing estimate throw.
        /// </summary>
        private static long OwnedArrayBytes(long payload) => checked(40 + payload + 7) & ~7L;
        /// <summary>
        /// Quote for a chunk-only schema 6 service with no crop or gathering-node capacity, the
        /// same limits ReserveOwnedCaptures(store, budget, chunks, payload) uses.
        /// </summary>
        public static long QuoteOwnedCaptureBytes(int maximumChunks, int maximumPayloadBytes)
        {
            return QuoteOwnedCaptureBytesCore(maximumChunks, maximumPayloadBytes, generationAware: false, 0, 0);
        }

        /// <summary>
        /// Quote for a generation-aware service. It differs from the plain quote only by the larger
        /// identity banks and the provenance room in the encode buffer.
        /// </summary>
        public static long QuoteOwnedGenerationAwareCaptureBytes(int maximumChunks, int maximumPayloadBytes)
        {
            return QuoteOwnedCaptureBytesCore(maximumChunks, maximumPayloadBytes, generationAware: true, 0, 0);
        }

        /// <summary>
        /// Quote that includes crop and gathering-node capacity. A zero for either adds no banks
        /// for that domain, and includeGenerationProvenance selects the schema 7 sizes.
        /// </summary>
        public static long QuoteOwnedCaptureBytes(int maximumChunks, int maximumPayloadBytes, int maximumCrops, int maximumGatheringNodes, bool includeGenerationProvenance = false)
        {
            return QuoteOwnedCaptureBytesCore(maximumChunks, maximumPayloadBytes, includeGenerationProvenance, maximumCrops, maximumGatheringNodes);
        }

        /// <summary>
        /// Checks the limits, then sums the sizes of the arrays InitializeOwnedCaptures allocates
        /// for those limits. The terms cover the two row arrays, two copies of the payload
        /// allowance with a per-chunk allowance, the captured-revision array, two identity banks,
        /// the encode buffer, the verification buffer, the crop and gathering banks, and a fixed
        /// allowance. The reservation factories call this first, so out-of-range limits throw
        /// before any payment is made.
        /// </summary>
        private static long QuoteOwnedCaptureBytesCore(int maximumChunks, int maximumPayloadBytes, bool generationAware, int maximumCrops, int maximumGatheringNodes)
        {
            if (maximumChunks < 1 || maximumChunks > 1048576) throw new ArgumentOutOfRangeException(nameof(maximumChunks));
            if (maximumPayloadBytes < 4 || maximumPayloadBytes > 67108864) throw new ArgumentOutOfRangeException(nameof(maximumPayloadBytes));
            if (maximumCrops < 0 || maximumCrops > 1000000) throw new ArgumentOutOfRangeException(nameof(maximumCrops));
            if (maximumGatheringNodes < 0 || maximumGatheringNodes > 1000000) throw new ArgumentOutOfRangeException(nameof(maximumGatheringNodes));
            long chunks = maximumChunks, payload = maximumPayloadBytes, crops = maximumCrops, gatheringNodes = maximumGatheringNodes;
            // Identity banks are 256 bytes per slot: two slots for pack ID and version, and a
            // third for the template key when generation-aware.
            int identityBytes = generationAware ? 768 : 512;
            // Encode-buffer overhead traced from EncodeOwnedCaptureToBuffer: 4 magic + 2 schema +
            // 4+256 pack + 4+256 version + 96 header hashes + 4 chunk count + 4 crop count + 4
            // node count + 32 trailing hash = 666. Provenance adds 2 + 16 + 4+256 + 32 + 8 + 4 +
            // 32 = 354, giving 1020. Each crop record is 55 bytes and each node at most 304 bytes
            // with a 256-byte key.
            long auxiliaryBytes = (generationAware ? 1020L : 666L) + 55L * crops + 304L * gatheringNodes;
            // Crop rows and gathering rows are double-buffered like chunk rows. Each gathering
            // node also gets a 256-byte key slot in both key banks. A capacity of zero contributes
            // nothing, matching the null banks in that case.
            long domainBytes = (crops > 0 ? 2 * OwnedArrayBytes(64 * crops) : 0) + (gatheringNodes > 0 ? 2 * OwnedArrayBytes(48 * gatheringNodes) + 2 * OwnedArrayBytes(256 * gatheringNodes) : 0);
            // The 54 * chunks term is the per-chunk record header in the encode buffer: three
            // coordinates, revision, flags, length and a 32-byte hash. For 1 chunk and 4 payload
            // bytes with schema 6, the encode-buffer term is OwnedArrayBytes(666 + 54 + 4) = (40 +
            // 724 + 7) & ~7 = 768. The whole sum is checked, so a quote that overflows throws
            // instead of wrapping.
            return checked(OwnedCaptureControlBytes + 2 * OwnedArrayBytes(64 * chunks) + 2 * (payload + 47 * chunks) + OwnedArrayBytes(16 * chunks) + 2 * OwnedArrayBytes(identityBytes) + OwnedArrayBytes(auxiliaryBytes + 54 * chunks + payload) + OwnedArrayBytes(OwnedCaptureControlBytes) + domainBytes + 928);
        }

        /// <summary>
        /// Creates an owned-mode service for chunk-only schema 6 captures. It is usable only after
        /// InitializeOwnedCaptures, called on the same thread.
        /// </summary>
        public static OfflineWorldSaveService ReserveOwnedCaptures(
            AtomicWorldSaveStore store, IVoxelAuthorityProofBudget originalBudget, int maximumChunks, int maximumPayloadBytes)
        {
            return ReserveOwnedCapturesCore(store, originalBudget, maximumChunks, maximumPayloadBytes, false, 0, 0);
        }

        /// <summary>
        /// Creates an owned-mode service that can capture and adopt schema 7 images with generation
        /// provenance as well as schema 6 ones.
        /// </summary>
        public static OfflineWorldSaveService ReserveOwnedGenerationAwareCaptures(
            AtomicWorldSaveStore store, IVoxelAuthorityProofBudget originalBudget, int maximumChunks, int maximumPayloadBytes)
        {
            return ReserveOwnedCapturesCore(store, originalBudget, maximumChunks, maximumPayloadBytes, true, 0, 0);
        }

        /// <summary>
        /// Creates an owned-mode service with crop and gathering-node capacity. Images carrying
        /// either domain can be seeded only if the matching capacity is above zero.
        /// </summary>
        public static OfflineWorldSaveService ReserveOwnedCaptures(
            AtomicWorldSaveStore store, IVoxelAuthorityProofBudget originalBudget, int maximumChunks, int maximumPayloadBytes, int maximumCrops, int maximumGatheringNodes, bool includeGenerationProvenance = false)
        {
            return ReserveOwnedCapturesCore(store, originalBudget, maximumChunks, maximumPayloadBytes, includeGenerationProvenance, maximumCrops, maximumGatheringNodes);
        }

        /// <summary>
        /// Checks the arguments and the limits before paying, takes only the control payment now,
        /// and records the calling thread. No banks exist until InitializeOwnedCaptures runs, so
        /// owned operations other than that call fail the ready check.
        /// </summary>
        private static OfflineWorldSaveService ReserveOwnedCapturesCore(
            AtomicWorldSaveStore store, IVoxelAuthorityProofBudget originalBudget, int maximumChunks, int maximumPayloadBytes,
            bool generationAware, int maximumCrops, int maximumGatheringNodes)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (originalBudget == null) throw new ArgumentNullException(nameof(originalBudget));
            // Called only for its range checks. InitializeOwnedCaptures recomputes the same quote
            // for the storage payment.
            QuoteOwnedCaptureBytesCore(maximumChunks, maximumPayloadBytes, generationAware, maximumCrops, maximumGatheringNodes);
            // A null from the budget means the payment was refused. That becomes an exception, so
            // a service is never built without its control payment.
            IDisposable control = originalBudget.ReserveAuthorityProof(OwnedCaptureControlBytes)
                ?? throw new InvalidOperationException("Owned capture requires original control payment.");
            return new OfflineWorldSaveService(store)
            {
                _ownedBudget = originalBudget,
                _ownedControl = control,
                _ownedThread = Environment.CurrentManagedThreadId,
                _ownedMaximumChunks = maximumChunks,
                _ownedMaximumPayloadBytes = maximumPayloadBytes,
                _ownedMaximumCrops = maximumCrops,
                _ownedMaximumGatheringNodes = maximumGatheringNodes,
                _ownedGenerationAware = generationAware
            };
        }

        /// <summary>
        /// Second phase of owned setup, allowed once and only on the reserving thread. It pays the
        /// remaining quote and allocates every fixed-size bank. If the payment or an allocation
        /// throws, _ownedStarted stays set and _ownedReady stays false. In that case this method
        /// cannot run again and every ready check fails, leaving Dispose as the only way to release
        /// what was paid.
        /// </summary>
        public void InitializeOwnedCaptures()
        {
            RequireOwnedThread();
            if (_ownedStarted || _ownedRetired || _ownedBusy) throw new InvalidOperationException("Owned capture initialization lifetime.");
            _ownedStarted = true;
            _ownedBusy = true;
            try
            {
                // The quote minus the control already paid, so the two payments together equal
                // QuoteOwnedCaptureBytesCore for these limits.
                _ownedStorage = _ownedBudget!.ReserveAuthorityProof(
                    QuoteOwnedCaptureBytesCore(_ownedMaximumChunks, _ownedMaximumPayloadBytes, _ownedGenerationAware, _ownedMaximumCrops, _ownedMaximumGatheringNodes) - OwnedCaptureControlBytes)
                    ?? throw new InvalidOperationException("Owned capture requires original storage payment.");
                _ownedBase = new OwnedRow[_ownedMaximumChunks];
                _ownedNext = new OwnedRow[_ownedMaximumChunks];
                _ownedCaptured = new CapturedRevision[_ownedMaximumChunks];
                if (_ownedMaximumCrops > 0)
                {
                    _ownedBaseCrops = new OwnedCropRow[_ownedMaximumCrops];
                    _ownedNextCrops = new OwnedCropRow[_ownedMaximumCrops];
                }
                if (_ownedMaximumGatheringNodes > 0)
                {
                    _ownedBaseGatheringNodes = new OwnedGatheringRow[_ownedMaximumGatheringNodes];
                    _ownedNextGatheringNodes = new OwnedGatheringRow[_ownedMaximumGatheringNodes];
                    // One 256-byte ASCII slot per node in each bank, matching the 1 to 256 byte
                    // key limit enforced on capture and on parse.
                    _ownedBaseGatheringKeys = new byte[checked(256 * _ownedMaximumGatheringNodes)];
                    _ownedNextGatheringKeys = new byte[checked(256 * _ownedMaximumGatheringNodes)];
                }
                int idLength = _ownedGenerationAware ? 768 : 512;
                _ownedBaseIdentity = new byte[idLength];
                _ownedNextIdentity = new byte[idLength];
                _ownedVerification = new byte[4096];
                long auxiliaryBytes = (_ownedGenerationAware ? 1020L : 666L)
                    + 55L * _ownedMaximumCrops + 304L * _ownedMaximumGatheringNodes;
                // Sized for the largest image the limits allow: the fixed overhead, a 54-byte
                // header per chunk, and every payload byte together. StreamFileIntoOwnedEncoded
                // and ParseAndPopulateOwnedCandidate refuse anything longer than this buffer.
                _ownedEncoded = new byte[checked((int)(auxiliaryBytes + 54L * _ownedMaximumChunks
                    + _ownedMaximumPayloadBytes))];
                _ownedBaselineDigestBytes = new byte[32];
                _ownedHasher = new SHA256Managed();
                // Set last, so a throw anywhere above leaves the service not ready.
                _ownedReady = true;
            }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Throws NotSupportedException in legacy mode and InvalidOperationException on a foreign
        /// thread. It does not check lifetime, so it passes before initialization and after
        /// Dispose.
        /// </summary>
        private void RequireOwnedThread()
        {
            if (_ownedBudget == null || _ownedControl == null) throw new NotSupportedException("Owned capture storage is not configured.");
            if (_ownedThread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("Owned capture belongs to another thread.");
        }
        /// <summary>
        /// Gate for most owned work. With allowView false it also fails while a capture view is
        /// outstanding. This keeps calls that overwrite the candidate banks, such as capture,
        /// seeding, slot validation and restores, from running under a live view. View-reading and
        /// publication paths pass true.
        /// </summary>
        private void RequireOwnedReady(bool allowView = false)
        {
            RequireOwnedThread();
            // A poisoned hasher stops every gated call permanently, since the hash state after a
            // thrown transform is unknown.
            if (!_ownedReady || _ownedRetired || _ownedBusy || _ownedHashPoisoned || (!allowView && _ownedActive))
                throw new InvalidOperationException("Owned capture lifetime is unavailable.");
        }

        /// <summary>
        /// Blocks new publication and reads while this service, or its attached host, has an
        /// unresolved outcome or pending custody, so a second write cannot start while an earlier
        /// one is in doubt.
        /// </summary>
        private void RequireNoPendingOwnedIo()
        {
            if (_ownedUncertain || (_ownedIoHost != null && (_ownedIoHost.PendingCustody != OwnedSaveCustodyFlags.None || _ownedIoHost.HasUncertainOutcome)))
                throw new InvalidOperationException("Owned I/O custody or uncertainty remains unresolved.");
        }
        /// <summary>
        /// Legacy-only members call this. Owned services keep their baseline in fixed banks and
        /// never build or adopt WorldSaveImage graphs.
        /// </summary>
        private void RequireLegacySaveMode()
        {
            if (_ownedBudget != null) throw new NotSupportedException("Owned capture cannot export or adopt legacy raw save graphs.");
        }

        /// <summary>
        /// True from the moment a write began without a known result until recovery reports it
        /// committed or rolled back.
        /// </summary>
        public bool HasUncertainOwnedPublication { get { RequireOwnedThread(); return _ownedUncertain; } }

        /// <summary>
        /// Chunk-only owned capture. Crops and gathering nodes come from the baseline because
        /// hasExplicitGathering is false.
        /// </summary>
        public OwnedCaptureView PrepareOwnedCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.None, System.Threading.CancellationToken cancellation = default)
        {
            return PrepareOwnedCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, default, hasGenerationProvenance: false,
                backend, revisions, null, null, null, hasExplicitGathering: false,
                flags, cancellation);
        }

        /// <summary>
        /// Owned capture with an explicit crop list. Gathering nodes are whatever
        /// GatheringNodeSavePersistence.Capture returns for the given authority, null included.
        /// </summary>
        public OwnedCaptureView PrepareOwnedCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            IReadOnlyList<CropState> crops, GatheringAuthority? gatheringAuthority = null,
            ChunkPayloadFlags flags = ChunkPayloadFlags.None,
            System.Threading.CancellationToken cancellation = default)
        {
            return PrepareOwnedCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, default, hasGenerationProvenance: false,
                backend, revisions, crops, null, gatheringAuthority, hasExplicitGathering: true,
                flags, cancellation);
        }

        /// <summary>
        /// Internal overload that takes crops from the farming authority's ActiveCrops instead of a
        /// list, and gathering nodes from the authority given.
        /// </summary>
        internal OwnedCaptureView PrepareOwnedCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            FarmingAuthority? farmingAuthority, GatheringAuthority? gatheringAuthority,
            ChunkPayloadFlags flags, System.Threading.CancellationToken cancellation)
        {
            return PrepareOwnedCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, default, hasGenerationProvenance: false,
                backend, revisions, null, farmingAuthority, gatheringAuthority, hasExplicitGathering: true,
                flags, cancellation);
        }

        /// <summary>
        /// Generation-aware owned capture that carries crops and nodes over from the baseline,
        /// writing a schema 7 image.
        /// </summary>
        public OwnedCaptureView PrepareOwnedGenerationAwareCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions, ChunkPayloadFlags flags = ChunkPayloadFlags.None,
            System.Threading.CancellationToken cancellation = default)
        {
            return PrepareOwnedGenerationAwareCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, generationProvenance,
                backend, revisions, null, null, null, hasExplicitGathering: false,
                flags, cancellation);
        }

        /// <summary>
        /// Generation-aware owned capture with an explicit crop list and gathering authority.
        /// </summary>
        public OwnedCaptureView PrepareOwnedGenerationAwareCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions,
            IReadOnlyList<CropState> crops, GatheringAuthority? gatheringAuthority = null,
            ChunkPayloadFlags flags = ChunkPayloadFlags.None,
            System.Threading.CancellationToken cancellation = default)
        {
            return PrepareOwnedGenerationAwareCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, generationProvenance,
                backend, revisions, crops, null, gatheringAuthority, hasExplicitGathering: true,
                flags, cancellation);
        }

        internal OwnedCaptureView PrepareOwnedGenerationAwareCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions,
            FarmingAuthority? farmingAuthority, GatheringAuthority? gatheringAuthority,
            ChunkPayloadFlags flags, System.Threading.CancellationToken cancellation)
        {
            return PrepareOwnedGenerationAwareCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, generationProvenance,
                backend, revisions, null, farmingAuthority, gatheringAuthority, hasExplicitGathering: true,
                flags, cancellation);
        }

        /// <summary>
        /// Requires a generation-aware reservation and valid provenance. It calls ResolveTemplate
        /// against the content before any candidate state is written, so a failure there leaves the
        /// banks untouched.
        /// </summary>
        private OwnedCaptureView PrepareOwnedGenerationAwareCaptureCore(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions,
            IReadOnlyList<CropState>? crops, FarmingAuthority? farmingAuthority,
            GatheringAuthority? gatheringAuthority, bool hasExplicitGathering,
            ChunkPayloadFlags flags, System.Threading.CancellationToken cancellation)
        {
            RequireOwnedThread();
            if (!_ownedGenerationAware) throw new NotSupportedException("Owned generation-aware save requires generation-aware reservation.");
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (!generationProvenance.IsValid) throw new ArgumentException("Valid generation provenance is required.", nameof(generationProvenance));
            generationProvenance.ResolveTemplate(content);
            return PrepareOwnedCaptureCore(
                gamePackId, gamePackVersion, packSetHash, content, generationProvenance, hasGenerationProvenance: true,
                backend, revisions, crops, farmingAuthority, gatheringAuthority, hasExplicitGathering,
                flags, cancellation);
        }

        /// <summary>
        /// Builds a candidate image in the next banks and returns a view on it. It validates
        /// bindings, writes identity and provenance, and checks them against the baseline family.
        /// It then fills the crop and node banks and merges rows in two passes under the dirty
        /// snapshot and a stable backend scope. The first pass only measures, so capacity errors
        /// show up before any payload is cloned. The second copies and must see the same count and
        /// bytes. Any failure clears the candidate, and the sequence advances only on success.
        /// </summary>
        private OwnedCaptureView PrepareOwnedCaptureCore(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance, bool hasGenerationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions,
            IReadOnlyList<CropState>? crops, FarmingAuthority? farmingAuthority, GatheringAuthority? gatheringAuthority, bool hasExplicitGathering,
            ChunkPayloadFlags flags,
            System.Threading.CancellationToken cancellation)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            // Owned capture encodes content-only chunk payloads, so any payload flag is rejected.
            // Callers relying on the legacy default flags must pass None here.
            if (flags != ChunkPayloadFlags.None) throw new NotSupportedException("Owned capture currently supports content-only schema6.");
            // Only an InMemoryVoxelBackend bound to this budget, paired with a revision store
            // bound to the same budget, is accepted. Other IVoxelBackend implementations fail
            // here.
            if (!(backend is InMemoryVoxelBackend inMemory) || !inMemory.IsBoundToProofBudget(_ownedBudget!) || !revisions!.IsBoundToProofBudget(_ownedBudget!))
                throw new ArgumentException("Owned capture requires the original shared issuer and sealed content backend.");
            // After the first successful capture the backend and revision store are pinned,
            // because the baseline rows were merged from those instances. Any other instance is
            // refused.
            if (_ownedBackendBinding != null && (!ReferenceEquals(inMemory, _ownedBackendBinding) || !ReferenceEquals(revisions, _ownedRevisionBinding)))
                throw new ArgumentException("Owned capture source identity cannot change.");
            // Schema 7 carries generation provenance and schema 6 does not. The schema chosen here
            // is also the one written into the identity header.
            ushort schemaVersion = hasGenerationProvenance ? (ushort)7 : (ushort)6;
            WorldSaveHeader header = new(schemaVersion, gamePackId, gamePackVersion, packSetHash, content.MappingHash, content.ContentHash);
            // Computed with checked arithmetic, but stored into _ownedSequence only when the
            // capture succeeds, so a failed capture uses up no sequence number.
            long candidateSequence = checked(_ownedSequence + 1);
            _ownedBusy = true;
            InMemoryVoxelBackend.StableCaptureScope stable = default;
            try
            {
                cancellation.ThrowIfCancellationRequested();
                WriteOwnedIdentity(header);
                if (hasGenerationProvenance) WriteOwnedProvenance(generationProvenance);
                else { _ownedHasNextProvenance = false; _ownedNextProvenance = default; }
                // Once a baseline exists, the capture must keep its schema, the full 512 bytes of
                // pack and version identity, the header hashes and, for schema 7, the same
                // provenance. Owned mode offers no migration path.
                if (_hasBaselineFamily)
                {
                    if (_baselineSchemaVersion != schemaVersion) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"World save baseline schema v{_baselineSchemaVersion} cannot be captured as schema v{schemaVersion} without explicit migration.");
                    if (!OwnedHeaderMatchesBaseline()) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Owned baseline content identity cannot change.");
                    if (hasGenerationProvenance && !OwnedProvenanceMatchesBaseline()) throw new WorldSaveException(WorldSaveError.InvalidFormat, "World generation provenance cannot change while capturing an existing save baseline.");
                }
                // Runs before the dirty snapshot is borrowed, so a crop or node capacity error
                // aborts without touching the backend.
                PopulateOwnedCandidateDomains(crops, farmingAuthority, gatheringAuthority, hasExplicitGathering, content);
                using ChunkRevisionStore.DirtyCaptureSnapshot dirty = revisions.BorrowDirtyCapture();
                // The dirty snapshot borrowed just above stays held until the method returns. It
                // must describe this same backend, and after the copy pass IsCurrent reports
                // whether the dirty set moved on.
                dirty.RequireBackend(inMemory);
                // The stable scope is filled by reference into the local declared before the try,
                // and the using below releases it on every path.
                VoxelBackendResult borrow = inMemory.TryBorrowStableCapture(ref stable);
                if (!borrow.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend capture failed: {borrow.Code}: {borrow.Message}");
                using (stable)
                {
                    // Measuring pass. With copy false, dirty chunks contribute only their measured
                    // lengths and no payload is captured or cloned.
                    BuildOwnedRows(dirty, stable, inMemory, copy: false, cancellation, out int count, out long bytes);
                    // A capacity check on the measured totals, made before the copying pass
                    // allocates anything.
                    if (count > _ownedMaximumChunks || bytes > _ownedMaximumPayloadBytes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned snapshot history or payload capacity exceeded.");
                    // The copying pass rebuilds _ownedNext from the start. Different totals, or a
                    // dirty set that is no longer current, mean the world changed during capture,
                    // and the capture is rejected.
                    BuildOwnedRows(dirty, stable, inMemory, copy: true, cancellation, out int secondCount, out long secondBytes);
                    if (secondCount != count || secondBytes != bytes || !dirty.IsCurrent()) throw new WorldSaveException(WorldSaveError.IoFailure, "World state changed during owned capture.");
                    _ownedCount = count;
                    _ownedPayloadBytes = bytes;
                    _ownedDirtyCount = dirty.Count;
                    // Records each dirty chunk's revision at capture time, so promotion marks
                    // exactly these revisions saved, even if the chunks change again later.
                    for (int i = 0; i < _ownedDirtyCount; i++) _ownedCaptured![i] = new CapturedRevision(dirty.Coordinate(i), dirty.Revision(i));
                    // The first successful capture sets the bindings that later captures must
                    // match.
                    _ownedBackendBinding = inMemory;
                    _ownedRevisionBinding = revisions;
                    _ownedRevisions = revisions;
                    _ownedSequence = candidateSequence;
                    _ownedActive = true;
                    // The view carries this sequence. Any later release, promotion or rollback
                    // makes it stale.
                    return new OwnedCaptureView(this, candidateSequence);
                }
            }
            catch { ClearOwnedCandidate(); throw; }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Merges the sorted baseline rows with the dirty coordinates into _ownedNext. The merge
        /// requires dirty coordinates in ascending CompareTo order. On equal coordinates the dirty
        /// chunk wins and both cursors advance; otherwise the smaller coordinate is taken. For
        /// example, baseline A, C with dirty B, C gives A (baseline), B (dirty), C (dirty). Dirty
        /// rows are captured fresh and hashed; baseline rows are cloned.
        /// </summary>
        private void BuildOwnedRows(ChunkRevisionStore.DirtyCaptureSnapshot dirty, InMemoryVoxelBackend.StableCaptureScope stable, InMemoryVoxelBackend backend, bool copy, System.Threading.CancellationToken cancellation, out int count, out long bytes)
        {
            int oldIndex = 0; int dirtyIndex = 0; count = 0; bytes = 0;
            while (oldIndex < _ownedBaseCount || dirtyIndex < dirty.Count)
            {
                cancellation.ThrowIfCancellationRequested();
                // Take the dirty coordinate when the baseline is exhausted or the dirty coordinate
                // sorts at or before the current baseline row.
                bool useDirty = dirtyIndex < dirty.Count && (oldIndex == _ownedBaseCount || dirty.Coordinate(dirtyIndex).CompareTo(_ownedBase![oldIndex].Chunk) <= 0);
                ChunkCoord chunk = useDirty ? dirty.Coordinate(dirtyIndex) : _ownedBase![oldIndex].Chunk;
                // Dirty lengths come from the stable scope, so the measuring pass learns sizes
                // without capturing any payload.
                int length = useDirty ? stable.MeasurePayloadLength(chunk) : _ownedBase![oldIndex].Payload.Length;
                bytes = checked(bytes + length);
                // Checked before the row is written, so reaching the chunk limit throws instead of
                // indexing past _ownedNext, and payload totals stop at the prepaid maximum.
                if (count == _ownedMaximumChunks || bytes > _ownedMaximumPayloadBytes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned snapshot capacity exceeded before copying.");
                if (copy)
                {
                    if (useDirty)
                    {
                        // The backend lends a payload buffer. It is cloned before hashing and
                        // handed back in the finally on every path. A length that differs from the
                        // measured one aborts the copy.
                        VoxelBackendResult result = backend.CaptureChunk(chunk, out byte[] payload);
                        if (!result.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, "Owned backend capture failed.");
                        // The row's hash is computed over the clone, which is the array the row
                        // keeps.
                        try { if (payload.Length != length) throw new InvalidOperationException("Stable capture length changed."); byte[] stored = (byte[])payload.Clone(); _ownedNext![count] = new OwnedRow(chunk, dirty.Revision(dirtyIndex), ChunkPayloadFlags.None, ComputeOwnedHash(stored, stored.Length), stored); }
                        finally { backend.ReleaseCapturedChunk(payload); }
                    }
                    else { var old = _ownedBase![oldIndex]; _ownedNext![count] = new OwnedRow(old.Chunk, old.Revision, old.Flags, old.Hash, (byte[])old.Payload.Clone()); }
                }
                // A dirty coordinate equal to the current baseline row consumes that row as well,
                // so the chunk appears once with its new payload.
                if (useDirty) { if (oldIndex < _ownedBaseCount && _ownedBase![oldIndex].Chunk == chunk) oldIndex++; dirtyIndex++; } else oldIndex++;
                count++;
            }
        }

        /// <summary>
        /// Hashes the first count bytes of data.
        /// </summary>
        private Hash256 ComputeOwnedHash(byte[] data, int count)
        {
            return ComputeOwnedHash(data, 0, count);
        }

        /// <summary>
        /// Hashes count bytes from offset with the shared hasher. TransformFinalBlock receives an
        /// empty range of the verification buffer only to finish the hash. Any exception sets
        /// _ownedHashPoisoned before rethrowing, which disables further gated owned work.
        /// </summary>
        private Hash256 ComputeOwnedHash(byte[] data, int offset, int count)
        {
            try
            {
                _ownedHasher!.Initialize();
                // A zero count skips TransformBlock, and the result is the SHA-256 of an empty
                // input.
                if (count > 0) _ownedHasher.TransformBlock(data, offset, count, null, 0);
                _ownedHasher.TransformFinalBlock(_ownedVerification!, 0, 0);
                return Hash256.FromBytes(_ownedHasher.Hash!, 0);
            }
            catch { _ownedHashPoisoned = true; throw; }
        }

        /// <summary>
        /// Publishes a view's candidate through _store and promotes it on success. The dirty
        /// snapshot is held from encoding through promotion. If the store reported that the write
        /// began before an exception, the outcome is unknown: the service is marked uncertain, an
        /// Uncertain receipt is stored, and the exception still propagates. A failure before the
        /// write leaves the view and candidate in place.
        /// </summary>
        public void SaveOwnedCapture(string path, OwnedCaptureView capture, System.Threading.CancellationToken cancellation = default)
        {
            RequireOwnedView(capture._sequence);
            // A view issued by another service can carry a matching sequence number, so the owner
            // reference is compared as well.
            if (!ReferenceEquals(capture._owner, this)) throw new ArgumentException("Foreign owned capture.", nameof(capture));
            RequireNoPendingOwnedIo();
            // The store must provide the encoded-write path that owned saves use.
            _store.RequireOwnedEncodedSink();
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            cancellation.ThrowIfCancellationRequested();
            _ownedBusy = true;
            bool writeStarted = false;
            try
            {
                using ChunkRevisionStore.DirtyCaptureSnapshot dirty = _ownedRevisions!.BorrowDirtyCapture();
                // The dirty snapshot borrowed above is held across encoding, writing and
                // promotion. Promotion marks the captured revisions saved while it is still held.
                cancellation.ThrowIfCancellationRequested();
                _ownedEncodedLength = EncodeOwnedCaptureToBuffer();
                // The digest is recorded before writing, so a later recovery can tell whether the
                // file on disk is this image.
                RecordOwnedCandidateDigest(_ownedEncoded!, _ownedEncodedLength);
                cancellation.ThrowIfCancellationRequested();
                // The store sets writeStarted through the ref parameter. The catch below reads it
                // to tell failures before writing from failures after writing began.
                _store.SaveOwnedEncoded(path, _ownedEncoded!, _ownedEncodedLength, _ownedVerification!, ref writeStarted);
                // Swaps the banks, marks the captured revisions saved and ends the view. The
                // view's later Dispose then finds no active candidate and returns.
                PromoteOwnedCandidateBaseline();
                _ownedLastIoReceipt = new OwnedSaveIoReceipt(
                    checked(_ownedIoOperationId + 1), OwnedSaveOutcomeStatus.Committed,
                    OwnedSaveIoStage.Completed, OwnedSaveIoError.None, 0, 0, _ownedLastCandidateLength, _ownedLastCandidateLength,
                    true, false, true, OwnedSaveCustodyFlags.None);
                // Receipts take consecutive operation IDs, so this commit is one above the last
                // receipt recorded.
                _ownedIoOperationId = _ownedLastIoReceipt.OperationId;
            }
            catch (Exception ex)
            {
                if (writeStarted)
                {
                    // Uncertainty blocks further publication and reads through
                    // RequireNoPendingOwnedIo. ReleaseOwnedView then keeps the candidate so
                    // recovery can promote it.
                    _ownedUncertain = true;
                    _ownedLastIoReceipt = new OwnedSaveIoReceipt(
                        checked(_ownedIoOperationId + 1), OwnedSaveOutcomeStatus.Uncertain,
                        OwnedSaveIoStage.CommitReplace,
                        ex is WorldSaveException wse ? OwnedSaveIoReceipt.FromWorldSaveError(wse.Code) : OwnedSaveIoError.IoFailure,
                        ex.InnerException?.HResult ?? ex.HResult, 0, _ownedLastCandidateLength, _ownedLastCandidateLength,
                        true, false, false, OwnedSaveCustodyFlags.None);
                    _ownedIoOperationId = _ownedLastIoReceipt.OperationId;
                }
                throw;
            }
            finally
            {
                // Only the logical length is reset. The buffer contents stay until overwritten or
                // until Dispose zeroes them.
                _ownedEncodedLength = 0;
                _ownedBusy = false;
            }
        }

        /// <summary>
        /// Little-endian writers that advance offset. They check no bounds beyond the array's own,
        /// so callers size the buffer first.
        /// </summary>
        private static void OwnedWrite16(byte[] bytes, ref int offset, ushort value) { bytes[offset++] = (byte)value; bytes[offset++] = (byte)(value >> 8); }
        private static void OwnedWrite32(byte[] bytes, ref int offset, uint value) { for (int i = 0; i < 4; i++) { bytes[offset++] = (byte)value; value >>= 8; } }
        private static void OwnedWrite64(byte[] bytes, ref int offset, ulong value) { for (int i = 0; i < 8; i++) { bytes[offset++] = (byte)value; value >>= 8; } }
        private static void OwnedCopy(byte[] source, int start, byte[] destination, ref int offset, int count) { for (int i = 0; i < count; i++) destination[offset++] = source[start + i]; }
        private static void OwnedWriteHash(byte[] bytes, ref int offset, Hash256 hash) { hash.CopyTo(bytes, offset); offset += 32; }

        /// <summary>
        /// Writes the pack ID at offset 0 and the version text at offset 256 of the next identity
        /// bank, and fills _ownedHeader. The version length is computed before any byte is written.
        /// For 1.10.0-beta: digits 1 + 2 + 1, two dots, and 1 + 4 for "-beta", giving 11. Bytes
        /// past each text are not cleared here. The 512-byte comparison in
        /// OwnedHeaderMatchesBaseline relies on ClearOwnedCandidate having zeroed the bank.
        /// </summary>
        private void WriteOwnedIdentity(WorldSaveHeader header)
        {
            string pack = header.GamePackId.Value;
            SemanticVersion version = header.GamePackVersion;
            // Counts major, minor and patch digits, two dots, and an optional '-' pre-release and
            // '+' build suffix, matching exactly what the writes below emit.
            long versionLength = OwnedDigits(version.Major) + OwnedDigits(version.Minor) + OwnedDigits(version.Patch) + 2
                + (version.PreRelease == null ? 0 : 1 + version.PreRelease.Length)
                + (version.BuildMetadata == null ? 0 : 1 + version.BuildMetadata.Length);
            if (pack.Length is < 1 or > 256 || versionLength > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned save identity exceeds256 ASCII bytes.");
            int offset = 0;
            OwnedAscii(pack, _ownedNextIdentity!, ref offset);
            // The version always starts at offset 256 whatever the pack length, so every slot has
            // a fixed position.
            offset = 256; OwnedDecimal(version.Major, _ownedNextIdentity!, ref offset); _ownedNextIdentity![offset++] = (byte)'.';
            OwnedDecimal(version.Minor, _ownedNextIdentity!, ref offset); _ownedNextIdentity[offset++] = (byte)'.'; OwnedDecimal(version.Patch, _ownedNextIdentity!, ref offset);
            if (version.PreRelease != null) { _ownedNextIdentity![offset++] = (byte)'-'; OwnedAscii(version.PreRelease, _ownedNextIdentity, ref offset); }
            if (version.BuildMetadata != null) { _ownedNextIdentity![offset++] = (byte)'+'; OwnedAscii(version.BuildMetadata, _ownedNextIdentity, ref offset); }
            // The header keeps only lengths for pack and version. The text itself stays in the
            // identity bank that the encoder copies from.
            _ownedHeader = new OwnedHeader { SchemaVersion = header.SchemaVersion, PackLength = pack.Length, VersionLength = (int)versionLength, PackHash = header.PackSetHash, MappingHash = header.MappingHash, ContentHash = header.ContentHash };
        }
        /// <summary>
        /// Writes the template key into the third identity slot at offset 512 and keeps the
        /// remaining provenance fields by value. The key must be 1 to 256 ASCII characters.
        /// </summary>
        private void WriteOwnedProvenance(WorldGenerationProvenance provenance)
        {
            string template = provenance.TemplateKey.Value;
            if (template.Length is < 1 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Generation template key exceeds 256 ASCII bytes.");
            int offset = 512;
            OwnedAscii(template, _ownedNextIdentity!, ref offset);
            _ownedHasNextProvenance = true;
            // The template length is stored so the encoder and comparisons read exactly that many
            // bytes from slot 512.
            _ownedNextProvenance = new OwnedProvenance {
                SchemaVersion = provenance.SchemaVersion, WorldId = provenance.WorldId, TemplateLength = template.Length,
                TemplateSourceHash = provenance.TemplateSourceHash, Seed = provenance.Seed,
                GeneratorVersion = provenance.GeneratorVersion, ConfigHash = provenance.ConfigHash
            };
        }
        /// <summary>
        /// Number of decimal digits: 0 to 9 give 1, 10 to 99 give 2, 407 gives 3.
        /// </summary>
        private static int OwnedDigits(int value)
        {
            int digits = 1; while (value >= 10) { digits++; value /= 10; }
            return digits;
        }
        /// <summary>
        /// Fills digits right to left, ending at offset plus the digit count. For 407 the bytes
        /// become '4','0','7'. Offset is then moved past them.
        /// </summary>
        private static void OwnedDecimal(int value, byte[] bytes, ref int offset)
        {
            int needed = OwnedDigits(value); int cursor = offset + needed;
            for (int i = cursor - 1; i >= offset; i--)
            {
                bytes[i] = (byte)('0' + value % 10);
                value /= 10;
            }
            offset = cursor;
        }

        /// <summary>
        /// Copies one byte per character. A character above 127 throws, and the characters before
        /// it remain written.
        /// </summary>
        private static void OwnedAscii(string text, byte[] bytes, ref int offset)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > 127) throw new NotSupportedException("Owned save identity must be ASCII.");
                bytes[offset++] = (byte)text[i];
            }
        }

        /// <summary>
        /// Compares every header field, then all 512 bytes of the pack and version slots, padding
        /// included. The padding is zero in both banks because each is cleared before it is filled.
        /// </summary>
        private bool OwnedHeaderMatchesBaseline()
        {
            if (_ownedHeader.SchemaVersion != _ownedBaseHeader.SchemaVersion || _ownedHeader.PackLength != _ownedBaseHeader.PackLength
                || _ownedHeader.VersionLength != _ownedBaseHeader.VersionLength || _ownedHeader.PackHash != _ownedBaseHeader.PackHash
                || _ownedHeader.MappingHash != _ownedBaseHeader.MappingHash || _ownedHeader.ContentHash != _ownedBaseHeader.ContentHash)
                return false;
            for (int i = 0; i < 512; i++) if (_ownedNextIdentity![i] != _ownedBaseIdentity![i]) return false;
            return true;
        }

        /// <summary>
        /// If either side lacks provenance, the two match only when both lack it. Otherwise every
        /// field and the template bytes up to the template length must be equal.
        /// </summary>
        private bool OwnedProvenanceMatchesBaseline()
        {
            if (!_ownedHasNextProvenance || !_ownedHasBaseProvenance) return _ownedHasNextProvenance == _ownedHasBaseProvenance;
            if (_ownedNextProvenance.SchemaVersion != _ownedBaseProvenance.SchemaVersion || _ownedNextProvenance.WorldId != _ownedBaseProvenance.WorldId
                || _ownedNextProvenance.TemplateLength != _ownedBaseProvenance.TemplateLength || _ownedNextProvenance.TemplateSourceHash != _ownedBaseProvenance.TemplateSourceHash
                || _ownedNextProvenance.Seed != _ownedBaseProvenance.Seed || _ownedNextProvenance.GeneratorVersion != _ownedBaseProvenance.GeneratorVersion
                || _ownedNextProvenance.ConfigHash != _ownedBaseProvenance.ConfigHash) return false;
            for (int i = 512; i < 512 + _ownedNextProvenance.TemplateLength; i++)
                if (_ownedNextIdentity![i] != _ownedBaseIdentity![i]) return false;
            return true;
        }

        /// <summary>
        /// A view is live only while a candidate is active and its sequence still matches.
        /// allowView lets this check pass while that view exists.
        /// </summary>
        private void RequireOwnedView(long sequence)
        {
            RequireOwnedReady(true);
            if (!_ownedActive || _ownedSequence != sequence) throw new InvalidOperationException("Owned capture capability is stale.");
        }
        /// <summary>
        /// Called from the view's Dispose. A stale or repeated release returns quietly. A release
        /// while an operation is running on this service throws.
        /// </summary>
        private void ReleaseOwnedView(long sequence)
        {
            RequireOwnedThread();
            if (!_ownedActive || _ownedSequence != sequence) return;
            // A view disposed from inside a receiver callback or decoder during publication is
            // refused rather than clearing the candidate mid-operation.
            if (_ownedBusy) throw new InvalidOperationException("Owned capture is borrowed by publication.");
            _ownedActive = false;
            // An in-doubt image remains inert but borrowed until winner identity is known.
            if (!_ownedUncertain) ClearOwnedCandidate();
        }
        /// <summary>
        /// Zeroes every next bank and count, and the captured revisions, so the next capture or
        /// parse starts from a zeroed identity bank, which the full-slot comparisons require. It
        /// leaves the baseline banks, the encode buffer, the digests and the bindings alone.
        /// </summary>
        private void ClearOwnedCandidate()
        {
            if (_ownedNext != null) Array.Clear(_ownedNext, 0, _ownedNext.Length);
            if (_ownedNextCrops != null) Array.Clear(_ownedNextCrops, 0, _ownedNextCrops.Length);
            if (_ownedNextGatheringNodes != null) Array.Clear(_ownedNextGatheringNodes, 0, _ownedNextGatheringNodes.Length);
            if (_ownedNextGatheringKeys != null) Array.Clear(_ownedNextGatheringKeys, 0, _ownedNextGatheringKeys.Length);
            if (_ownedCaptured != null) Array.Clear(_ownedCaptured, 0, _ownedCaptured.Length);
            if (_ownedNextIdentity != null) Array.Clear(_ownedNextIdentity, 0, _ownedNextIdentity.Length);
            _ownedCount = _ownedDirtyCount = _ownedCropCount = _ownedGatheringCount = 0; _ownedPayloadBytes = _ownedGatheringKeyBytes = 0;
            _ownedHeader = default; _ownedHasNextProvenance = false; _ownedNextProvenance = default; _ownedRevisions = null;
        }

        /// <summary>
        /// Baseline counts read from the base banks. They are zero before any baseline exists.
        /// </summary>
        public int OwnedBaselineCropCount { get { RequireOwnedReady(true); return _hasBaselineFamily ? _ownedBaseCropCount : 0; } }
        public int OwnedBaselineGatheringNodeCount { get { RequireOwnedReady(true); return _hasBaselineFamily ? _ownedBaseGatheringCount : 0; } }
        /// <summary>
        /// Copies one baseline crop out of the bank. The index must be below the baseline crop
        /// count.
        /// </summary>
        public CropState CopyOwnedBaselineCrop(int index)
        {
            RequireOwnedReady(true);
            if (!_hasBaselineFamily || (uint)index >= (uint)_ownedBaseCropCount) throw new ArgumentOutOfRangeException(nameof(index));
            return ReconstructCropRow(_ownedBaseCrops![index]);
        }

        /// <summary>
        /// Returns a new array of reconstructed crops, or the shared empty array when there are
        /// none.
        /// </summary>
        internal CropState[] CopyOwnedBaselineCropsArray()
        {
            RequireOwnedReady(true);
            if (!_hasBaselineFamily || _ownedBaseCropCount == 0) return Array.Empty<CropState>();
            CropState[] result = new CropState[_ownedBaseCropCount];
            for (int i = 0; i < _ownedBaseCropCount; i++) result[i] = ReconstructCropRow(_ownedBaseCrops![i]);
            return result;
        }

        /// <summary>
        /// Maps the ten stored fields back into a CropState, one for one.
        /// </summary>
        private static CropState ReconstructCropRow(in OwnedCropRow row)
        {
            return new CropState(
                row.Id,
                row.Owner,
                row.Address,
                row.Crop,
                row.Stage,
                row.StageStartedTick,
                row.CareAccepted,
                row.Quality,
                row.CareCount,
                row.WorkOrderId);
        }

        /// <summary>
        /// Copies one baseline node with its definition key parsed from its key slot.
        /// </summary>
        public GatheringNodeSaveState CopyOwnedBaselineGatheringNode(int index)
        {
            RequireOwnedReady(true);
            if (!_hasBaselineFamily || (uint)index >= (uint)_ownedBaseGatheringCount) throw new ArgumentOutOfRangeException(nameof(index));
            return ReconstructGatheringRow(_ownedBaseGatheringNodes![index], _ownedBaseGatheringKeys!);
        }

        /// <summary>
        /// Turns saved nodes into live states for the active pack set. Each saved definition key
        /// must resolve to a registered gathering node, and its stock may not exceed that
        /// definition's MaxStock. The MaxStock placed in the live state comes from the definition,
        /// not from the save.
        /// </summary>
        internal GatheringNodeState[] ResolveOwnedBaselineGatheringNodes(ActiveWorldPackSet definitions)
        {
            RequireOwnedReady(true);
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (!_hasBaselineFamily || _ownedBaseGatheringCount == 0) return Array.Empty<GatheringNodeState>();
            GatheringNodeState[] result = new GatheringNodeState[_ownedBaseGatheringCount];
            for (int i = 0; i < _ownedBaseGatheringCount; i++)
            {
                GatheringNodeSaveState saved = ReconstructGatheringRow(_ownedBaseGatheringNodes![i], _ownedBaseGatheringKeys!);
                // The content lookup turns the saved key into a handle, which then selects the
                // pack set's resolved gathering definition.
                ContentHandle definition = definitions.Content.Resolve(saved.DefinitionKey);
                if (!definitions.TryGetGatheringNode(definition, out ResolvedGatheringNodeDefinition descriptor))
                    throw new InvalidOperationException($"Saved gathering node '{saved.DefinitionKey}' is not registered by the active WorldPack set.");
                if (saved.CurrentStock > descriptor.MaxStock)
                    throw new InvalidOperationException($"Saved gathering node '{saved.DefinitionKey}' has stock {saved.CurrentStock} above max {descriptor.MaxStock}.");
                result[i] = new GatheringNodeState(saved.Id, definition, saved.Address, saved.CurrentStock,
                    descriptor.MaxStock, saved.NextRespawnTick, saved.ClaimedOwner, saved.ReservationExpiryTick);
            }
            return result;
        }

        /// <summary>
        /// Reads KeyLength bytes from the node's 256-byte slot and parses them as a content key.
        /// </summary>
        private static GatheringNodeSaveState ReconstructGatheringRow(in OwnedGatheringRow row, byte[] keyBank)
        {
            ContentKey key = ContentKey.Parse(Encoding.ASCII.GetString(keyBank, row.KeySlot * 256, row.KeyLength));
            return new GatheringNodeSaveState(row.Id, key, row.Address, row.CurrentStock, row.NextRespawnTick, row.ClaimedOwner, row.ReservationExpiryTick);
        }

        /// <summary>
        /// Linear scan of the baseline rows. It throws before a baseline has been seeded, as the
        /// legacy lookup does.
        /// </summary>
        private bool OwnedContainsBaseline(ChunkCoord chunk)
        {
            RequireOwnedReady(true);
            if (!_hasBaselineFamily) throw new InvalidOperationException("The save baseline has not been seeded.");
            for (int i = 0; i < _ownedBaseCount; i++) if (_ownedBase![i].Chunk == chunk) return true;
            return false;
        }

        /// <summary>
        /// Returns true only for a schema 7 baseline with recorded provenance, rebuilt from the
        /// stored fields and the template slot.
        /// </summary>
        private bool OwnedTryGetBaselineGenerationProvenance(out WorldGenerationProvenance provenance)
        {
            RequireOwnedReady(true);
            provenance = default;
            if (!_hasBaselineFamily || _baselineSchemaVersion != 7 || !_ownedHasBaseProvenance) return false;
            provenance = ReconstructOwnedProvenance(_ownedBaseProvenance, _ownedBaseIdentity!);
            return true;
        }

        private static WorldGenerationProvenance ReconstructOwnedProvenance(in OwnedProvenance raw, byte[] identityBank)
        {
            // The template key is read from identity slot 512 for the stored length.
            ContentKey key = ContentKey.Parse(Encoding.ASCII.GetString(identityBank, 512, raw.TemplateLength));
            return new WorldGenerationProvenance(raw.SchemaVersion, raw.WorldId, key, raw.TemplateSourceHash, raw.Seed, raw.GeneratorVersion, raw.ConfigHash);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DropOwnedHasher()
        {
            // The field is cleared before the hasher is disposed, so nothing can reach a disposed
            // hasher through it.
            SHA256Managed? hasher = _ownedHasher;
            _ownedHasher = null;
            hasher?.Dispose();
        }

        /// <summary>
        /// Does nothing in legacy mode. Refuses to retire while a view, an operation or host
        /// custody is pending. Buffers holding save bytes are zeroed before they are dropped. The
        /// storage payment, then the control payment (on the first call only), is released last,
        /// under _ownedBusy, so a nested call made during that release is rejected.
        /// </summary>
        public void Dispose()
        {
            if (_ownedBudget == null) return;
            RequireOwnedThread();
            if (_ownedBusy || _ownedActive) throw new InvalidOperationException("Owned save still has a live reader/publication.");
            if (_ownedIoHost != null)
            {
                if (_ownedIoHost.PendingCustody != OwnedSaveCustodyFlags.None
                    || _ownedIoHost.HasUncertainOutcome)
                    throw new InvalidOperationException(
                        "Owned I/O custody or uncertainty remains unresolved.");
            }
            IDisposable? control = _ownedRetired ? null : _ownedControl;
            // From here the service counts as retired, so the ready checks fail even if one of the
            // releases below throws.
            _ownedRetired = true; _ownedReady = false;
            if (_ownedEncoded != null) Array.Clear(_ownedEncoded, 0, _ownedEncoded.Length);
            if (_ownedBaselineDigestBytes != null) Array.Clear(_ownedBaselineDigestBytes, 0, _ownedBaselineDigestBytes.Length);
            _ownedBase = _ownedNext = null; _ownedCaptured = null;
            _ownedBaseCrops = _ownedNextCrops = null;
            _ownedBaseGatheringNodes = _ownedNextGatheringNodes = null;
            if (_ownedBaseGatheringKeys != null) Array.Clear(_ownedBaseGatheringKeys, 0, _ownedBaseGatheringKeys.Length);
            if (_ownedNextGatheringKeys != null) Array.Clear(_ownedNextGatheringKeys, 0, _ownedNextGatheringKeys.Length);
            _ownedBaseGatheringKeys = _ownedNextGatheringKeys = null;
            _ownedBaseCropCount = _ownedCropCount = _ownedBaseGatheringCount = _ownedGatheringCount = 0;
            _ownedGatheringKeyBytes = 0;
            _ownedBaseIdentity = _ownedNextIdentity = _ownedEncoded = _ownedVerification = null;
            _ownedBaselineDigestBytes = null;
            _ownedRevisions = null; _ownedBackendBinding = null; _ownedRevisionBinding = null;
            // Dropping the host and receiver here means a later publish could not reach them,
            // which is why pending custody was checked above.
            _ownedIoHost = null; _ownedIoReceiver = null;
            _ownedBaseHeader = _ownedHeader = default; _ownedHasBaseProvenance = _ownedHasNextProvenance = false;
            _ownedBaseProvenance = _ownedNextProvenance = default;
            DropOwnedHasher();
            _ownedBusy = true;
            try { _ownedStorage?.Dispose(); _ownedStorage = null; control?.Dispose(); }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// The most recent receipt from an owned publish, commit, retirement or recovery.
        /// </summary>
        public OwnedSaveIoReceipt LastOwnedIoReceipt
        {
            get { RequireOwnedThread(); return _ownedLastIoReceipt; }
        }

        public OwnedSaveCustodyFlags PendingOwnedIoCustody
        {
            get
            {
                RequireOwnedThread();
                // Legacy and host-less owned services report no custody.
                return _ownedIoHost == null ? OwnedSaveCustodyFlags.None : _ownedIoHost.PendingCustody;
            }
        }

        /// <summary>
        /// Sets, or clears with null, the default receiver used when a publish or recovery call
        /// passes none. Unlike most owned members, it is allowed before initialization.
        /// </summary>
        public void AttachOwnedOutcomeReceiver(IOwnedSaveOutcomeReceiver? receiver)
        {
            RequireOwnedThread();
            if (_ownedRetired || _ownedBusy) throw new InvalidOperationException("Owned capture lifetime is unavailable.");
            _ownedIoReceiver = receiver;
        }

        /// <summary>
        /// The host must be bound to the same proof budget and have nothing pending. It can be
        /// attached only while no view is outstanding and no outcome is unresolved. Attaching again
        /// replaces the earlier host.
        /// </summary>
        public void AttachOwnedIoCustodyHost(OwnedSaveIoCustodyHost host)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (!host.IsBoundToProofBudget(_ownedBudget!))
                throw new ArgumentException("Owned I/O host must share the original proof budget.", nameof(host));
            if (host.PendingCustody != OwnedSaveCustodyFlags.None
                || host.HasUncertainOutcome)
                throw new InvalidOperationException(
                    "Owned I/O host has unresolved custody or uncertainty.");
            _ownedIoHost = host;
        }

        /// <summary>
        /// Without a host there is no custody to retire. An uncertain service returns its last
        /// receipt unchanged; otherwise a Retired receipt with the current operation ID is returned
        /// without being stored. With a host, the host's result becomes the last receipt, and the
        /// host stays attached.
        /// </summary>
        public OwnedSaveIoReceipt TryRetireOwnedIoCustody(
            IOwnedSaveOutcomeReceiver? receiver = null)
        { RequireOwnedThread();
            if (!_ownedReady || _ownedRetired || _ownedBusy) throw new InvalidOperationException("Owned capture lifetime is unavailable.");
            if (_ownedIoHost == null)
            {
                if (_ownedUncertain) return _ownedLastIoReceipt;
                return new OwnedSaveIoReceipt(_ownedIoOperationId, OwnedSaveOutcomeStatus.Retired, OwnedSaveIoStage.Completed, OwnedSaveIoError.None, 0, 0, 0, 0, false, false, false, OwnedSaveCustodyFlags.None);
            }
            _ownedBusy = true;
            try
            {
                // The per-call receiver takes precedence over the attached default.
                OwnedSaveIoReceipt retired = _ownedIoHost.TryRetireCustody(receiver ?? _ownedIoReceiver);
                _ownedLastIoReceipt = retired; return retired;
            }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Hashes the whole encoded image, trailing body hash included, so the digest equals a hash
        /// of the file as written. Both self-recovery and the coordinator manifest use it.
        /// </summary>
        private void RecordOwnedCandidateDigest(byte[] encoded, int encodedLength)
        {
            _ownedLastCandidateDigest = ComputeOwnedHash(encoded, 0, encodedLength);
            _ownedLastCandidateLength = encodedLength;
        }

        /// <summary>
        /// Turns the candidate into the baseline after a confirmed commit. The arrays are swapped,
        /// so the old baseline becomes the next bank, and ClearOwnedCandidate at the end zeroes it.
        /// Each captured revision is passed to MarkSaved on the candidate's revision store, so this
        /// requires _ownedRevisions to still be set. The view ends here.
        /// </summary>
        private void PromoteOwnedCandidateBaseline()
        {
            var oldRows = _ownedBase; _ownedBase = _ownedNext; _ownedNext = oldRows;
            byte[]? oldIdentity = _ownedBaseIdentity; _ownedBaseIdentity = _ownedNextIdentity; _ownedNextIdentity = oldIdentity;
            var oldCrops = _ownedBaseCrops; _ownedBaseCrops = _ownedNextCrops; _ownedNextCrops = oldCrops;
            var oldGatherings = _ownedBaseGatheringNodes; _ownedBaseGatheringNodes = _ownedNextGatheringNodes; _ownedNextGatheringNodes = oldGatherings;
            byte[]? oldGatheringKeys = _ownedBaseGatheringKeys; _ownedBaseGatheringKeys = _ownedNextGatheringKeys; _ownedNextGatheringKeys = oldGatheringKeys;
            _ownedBaseCount = _ownedCount; _ownedBaseCropCount = _ownedCropCount;
            _ownedBaseGatheringCount = _ownedGatheringCount;
            _ownedBaseHeader = _ownedHeader; _ownedHasBaseProvenance = _ownedHasNextProvenance; _ownedBaseProvenance = _ownedNextProvenance;
            _ownedBaselineDigest = _ownedLastCandidateDigest;
            // The byte copy of the digest is what the I/O host receives during recovery.
            _ownedBaselineDigest.CopyTo(_ownedBaselineDigestBytes!, 0);
            _ownedBaselineLength = _ownedLastCandidateLength;
            _ownedHasBaselineDigest = true;
            _hasBaselineFamily = true; _baselineSchemaVersion = _ownedHeader.SchemaVersion;
            // Owned provenance now lives in _ownedBaseProvenance, so the legacy field is reset.
            _baselineGenerationProvenance = default;
            for (int i = 0; i < _ownedDirtyCount; i++) _ownedRevisions!.MarkSaved(_ownedCaptured![i].Chunk, _ownedCaptured![i].Revision);
            _ownedActive = false; ClearOwnedCandidate();
        }

        /// <summary>
        /// Coordinator setup check: the coordinator's file system must be the same one the store
        /// writes through.
        /// </summary>
        internal void RequireOwnedCoordinatorSink(IAtomicFileSystem fileSystem)
        {
            RequireOwnedReady(true);
            _store.RequireOwnedEncodedSink();
            if (!_store.SharesFileSystem(fileSystem)) throw new NotSupportedException("Owned save coordinator must share the owner's synchronous system atomic sink.");
        }

        /// <summary>
        /// Encodes the view's candidate and writes it to a generation slot with read-back
        /// verification, then returns its length and digest for the manifest. Nothing is promoted,
        /// and the view stays live until CommitOwnedCoordinatorCapture. A failure here sets no
        /// uncertainty, because the slot is not yet referenced by a committed manifest.
        /// </summary>
        internal void PublishOwnedCoordinatorSlot(string slotPath, OwnedCaptureView capture, out int encodedLength, out Hash256 encodedDigest)
        {
            RequireOwnedView(capture._sequence);
            if (!ReferenceEquals(capture._owner, this)) throw new ArgumentException("Foreign owned capture.", nameof(capture));
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            if (string.IsNullOrWhiteSpace(slotPath)) throw new ArgumentException("Save slot path is required.", nameof(slotPath));
            _ownedBusy = true;
            try
            {
                using ChunkRevisionStore.DirtyCaptureSnapshot dirty = _ownedRevisions!.BorrowDirtyCapture();
                // The dirty snapshot borrowed above is held while the image is encoded and
                // written.
                _ownedEncodedLength = EncodeOwnedCaptureToBuffer();
                RecordOwnedCandidateDigest(_ownedEncoded!, _ownedEncodedLength);
                _store.WriteAndVerifyOwnedSlot(slotPath, _ownedEncoded!, _ownedEncodedLength, _ownedVerification!);
                encodedLength = _ownedLastCandidateLength;
                encodedDigest = _ownedLastCandidateDigest;
            }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Promotes the view's candidate after the coordinator has published its manifest. The
        /// receipt reports the baseline length, which promotion has just taken from the candidate.
        /// </summary>
        internal void CommitOwnedCoordinatorCapture(OwnedCaptureView capture)
        {
            RequireOwnedView(capture._sequence);
            if (!ReferenceEquals(capture._owner, this)) throw new ArgumentException("Foreign owned capture.", nameof(capture));
            _ownedBusy = true;
            try
            {
                using ChunkRevisionStore.DirtyCaptureSnapshot dirty = _ownedRevisions!.BorrowDirtyCapture();
                // Promotion marks the captured revisions saved while the dirty snapshot borrowed
                // above is held.
                PromoteOwnedCandidateBaseline();
                _ownedLastIoReceipt = new OwnedSaveIoReceipt(
                    checked(_ownedIoOperationId + 1), OwnedSaveOutcomeStatus.Committed,
                    OwnedSaveIoStage.Completed, OwnedSaveIoError.None, 0, 0, _ownedBaselineLength, _ownedBaselineLength,
                    true, false, true, OwnedSaveCustodyFlags.None);
                _ownedIoOperationId = _ownedLastIoReceipt.OperationId;
            }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// True when any template receipt in the ability image names an entity that owns a crop in
        /// the chosen bank. A null image or template set gives false.
        /// </summary>
        internal bool OwnedCandidateHasCropOwnerConflicts(AbilitySaveImage? ability, bool useCandidate)
        {
            if (ability?.Templates == null) return false;
            return OwnedCandidateHasCropOwnerConflicts(ability.Templates.Receipts, useCandidate);
        }

        /// <summary>
        /// Same test over placement receipts. A null or empty list has no conflicts.
        /// </summary>
        internal bool OwnedCandidateHasCropOwnerConflicts(IReadOnlyList<TemplatePlacementReceipt>? receipts, bool useCandidate)
        {
            if (receipts == null || receipts.Count == 0) return false;
            for (int i = 0; i < receipts.Count; i++)
                if (IsOwnedCropOwner(receipts[i].Id, useCandidate)) return true;
            return false;
        }
        internal bool OwnedCandidateHasCropOwnerConflicts(IReadOnlyList<EntityId>? templateReceiptIds, bool useCandidate)
        {
            if (templateReceiptIds == null || templateReceiptIds.Count == 0) return false;
            for (int i = 0; i < templateReceiptIds.Count; i++)
                if (IsOwnedCropOwner(templateReceiptIds[i], useCandidate)) return true;
            return false;
        }

        /// <summary>
        /// useCandidate selects the next bank and its count. Otherwise the baseline bank is used,
        /// counted only once a baseline exists.
        /// </summary>
        private bool IsOwnedCropOwner(EntityId owner, bool useCandidate)
        {
            int total = useCandidate ? _ownedCropCount : (_hasBaselineFamily ? _ownedBaseCropCount : 0);
            OwnedCropRow[]? rows = useCandidate ? _ownedNextCrops : _ownedBaseCrops;
            if (total == 0 || rows == null) return false;
            for (int i = 0; i < total; i++) if (rows[i].Owner == owner) return true;
            return false;
        }

        /// <summary>
        /// Loads a slot file into the encode buffer and checks its length and digest against the
        /// manifest values. It parses the file into the next banks, enforcing the current family if
        /// one exists, then checks compatibility and crop-owner joins. Nothing is promoted; the
        /// finally clears the candidate on every path. compatibilityFailure marks a returned
        /// compatibility error, or an UnsupportedSchema or LimitExceeded exception, as opposed to
        /// corruption.
        /// </summary>
        internal WorldSaveCompatibilityError ValidateCandidateSlotFile(
            string path, int expectedLength, Hash256 expectedDigest,
            ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            AbilitySaveImage? ability, out bool compatibilityFailure,
            bool allowGenerationAware = false, WorldId expectedWorldId = default,
            IReadOnlyList<EntityId>? templateReceiptIds = null)
        {
            // The view-free ready check matters because the finally clears the next banks, which a
            // live view would be reading.
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            compatibilityFailure = false;
            _ownedBusy = true;
            try
            {
                int length = StreamFileIntoOwnedEncoded(path);
                // The digest is checked over the raw bytes before parsing, so a file that does not
                // match the manifest is rejected without being interpreted.
                if (length != expectedLength || ComputeOwnedHash(_ownedEncoded!, 0, length) != expectedDigest)
                    throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The world save bundle length does not match its generation manifest.");
                ParseAndPopulateOwnedCandidate(_ownedEncoded!, 0, length,
                    enforceCurrentBaselineFamily: _hasBaselineFamily, out _, out OwnedHeader candidateHeader,
                    out _, out _);
                // Compatibility is judged against the parsed candidate header and identity, not
                // the baseline.
                WorldSaveCompatibilityError error = EvaluateOwnedCompatibility(
                    _ownedHeader, _ownedNextIdentity!, _ownedHasNextProvenance, _ownedNextProvenance,
                    expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content,
                    allowGenerationAware, expectedWorldId, throwOnMissingExpectedWorldId: false);
                if (error != WorldSaveCompatibilityError.None)
                {
                    compatibilityFailure = true;
                    return error;
                }
                // Template receipts that name a crop owner make the checkpoint invalid. The
                // ability image's receipts are used when it is given, otherwise the bare ID list.
                if (ability != null
                    ? OwnedCandidateHasCropOwnerConflicts(ability, useCandidate: true)
                    : OwnedCandidateHasCropOwnerConflicts(templateReceiptIds, useCandidate: true))
                    throw new SaveGenerationException(SaveGenerationError.IncompatibleContent, "Template checkpoint entity joins are invalid.");
                return WorldSaveCompatibilityError.None;
            }
            catch (WorldSaveException ex)
            {
                // Schema and limit errors count as compatibility failures. Checksum and format
                // errors do not, and every error is rethrown.
                compatibilityFailure = ex.Code == WorldSaveError.UnsupportedSchema || ex.Code == WorldSaveError.LimitExceeded;
                throw;
            }
            finally { ClearOwnedCandidate(); _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Hashes the caller's bytes as given, then writes them to path with read-back verification
        /// through the shared verification buffer.
        /// </summary>
        internal void WriteAndVerifyCoordinatorAuxFile(string path, byte[] bytes, out Hash256 digest)
        {
            RequireOwnedReady(true);
            _store.RequireOwnedEncodedSink();
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            _ownedBusy = true;
            try { digest = ComputeOwnedHash(bytes, 0, bytes.Length); _store.WriteAndVerifyOwnedSlot(path, bytes, bytes.Length, _ownedVerification!); }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Encodes the manifest at the start of the encode buffer, which must hold at least 191
        /// bytes, and writes it with verification required. The writeStarted flag is not used to
        /// mark uncertainty here.
        /// </summary>
        internal void PublishCoordinatorManifest(string manifestPath, SaveGenerationManifest manifest)
        {
            RequireOwnedReady(true);
            _store.RequireOwnedEncodedSink();
            if (string.IsNullOrWhiteSpace(manifestPath)) throw new ArgumentException("Manifest path is required.", nameof(manifestPath));
            if (_ownedEncoded == null || _ownedEncoded.Length < 191)
                throw new InvalidOperationException("Prepaid owned encode buffer is smaller than a generation manifest.");
            bool writeStarted = false;
            _ownedBusy = true;
            try
            {
                _ownedEncodedLength = SaveGenerationCodec.EncodeInto(manifest, _ownedEncoded, 0, _ownedHasher!);
                _store.SaveOwnedEncoded(manifestPath, _ownedEncoded, _ownedEncodedLength, _ownedVerification!, ref writeStarted, requireVerifiedWrite: true);
            }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Returns false when the manifest file does not exist. Otherwise it reads at most 191
        /// bytes, probes for one more, and decodes what it read. I/O and access errors are wrapped
        /// as IoFailure, and a SaveGenerationException passes through unchanged.
        /// </summary>
        internal bool TryReadCoordinatorManifest(string manifestPath, out SaveGenerationManifest manifest)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            if (string.IsNullOrWhiteSpace(manifestPath)) throw new ArgumentException("Manifest path is required.", nameof(manifestPath));
            if (_ownedEncoded == null || _ownedEncoded.Length < 191) throw new InvalidOperationException("Prepaid owned encode buffer is smaller than a generation manifest.");
            manifest = default;
            if (!System.IO.File.Exists(manifestPath)) return false;
            _ownedBusy = true;
            try
            {
                int count = 0;
                using (System.IO.FileStream stream = new(manifestPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1))
                {
                    while (count < 191)
                    {
                        int read = stream.Read(_ownedEncoded, count, 191 - count);
                        if (read == 0) break;
                        count += read;
                    }
                    // A readable extra byte means the file is longer than a manifest, which is
                    // reported as InvalidFormat.
                    if (stream.Read(_ownedVerification!, 0, 1) != 0) throw new SaveGenerationException(SaveGenerationError.InvalidFormat, "Save generation manifest length is invalid.");
                }
                manifest = SaveGenerationCodec.DecodeRange(_ownedEncoded, 0, count, _ownedHasher!);
                return true;
            }
            catch (SaveGenerationException) { throw; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { throw new SaveGenerationException(SaveGenerationError.IoFailure, "Reading save generation manifest failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Verifies an inventory bundle against its manifest length and digest, then decodes it in
        /// full.
        /// </summary>
        internal InventorySaveImage ReadAndDecodeOwnedInventory(
            string path, int expectedLength, Hash256 expectedDigest)
        {
            return ReadVerifiedAuxBundle(
                path, expectedLength, expectedDigest, "inventory", DecodeOwnedInventoryDelegate);
        }

        /// <summary>
        /// Verifies and fully decodes a progression bundle.
        /// </summary>
        internal ProgressionSaveImage ReadAndDecodeOwnedProgression(
            string path, int expectedLength, Hash256 expectedDigest)
        {
            return ReadVerifiedAuxBundle(
                path, expectedLength, expectedDigest, "progression", DecodeOwnedProgressionDelegate);
        }

        /// <summary>
        /// Verifies and fully decodes an ability bundle.
        /// </summary>
        internal AbilitySaveImage ReadAndDecodeOwnedAbility(
            string path, int expectedLength, Hash256 expectedDigest)
        {
            return ReadVerifiedAuxBundle(
                path, expectedLength, expectedDigest, "ability", DecodeOwnedAbilityDelegate);
        }

        /// <summary>
        /// Validates ability bundle metadata and compatibility without applying anything. A
        /// compatibility problem comes back through the out parameter instead of as an exception.
        /// </summary>
        internal AbilitySaveCodec.AbilitySaveStructureSummary
            ReadAndValidateOwnedAbilityStructure(
                string path, int expectedLength, Hash256 expectedDigest,
                ContentKey expectedGamePackId,
                SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash,
                FrozenContentRegistry content, ActiveWorldPackSet definitions,
                out AbilitySaveCompatibilityError compatibilityError)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                return AbilitySaveCodec.ValidateMetaAndCompatibilityRange(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "ability"),
                    0, expectedLength, expectedGamePackId, expectedGamePackVersion,
                    expectedPackSetHash, content, definitions,
                    out compatibilityError, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (AbilitySaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading ability save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Validates the inventory header and structure and reports the owning entities, without
        /// touching any store.
        /// </summary>
        internal InventorySaveHeader ReadAndValidateOwnedInventoryHeader(
            string path, int expectedLength, Hash256 expectedDigest,
            out HashSet<EntityId> inventoryOwners)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                return InventorySaveCodec.ValidateHeaderAndStructureRange(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "inventory"),
                    0, expectedLength, out inventoryOwners, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (InventorySaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading inventory save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Validates the progression header and compatibility and reports the owning entities,
        /// without touching any store.
        /// </summary>
        internal ProgressionSaveHeader ReadAndValidateOwnedProgressionCompatibility(
            string path, int expectedLength, Hash256 expectedDigest,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            out ProgressionSaveCompatibilityError compatibilityError,
            out HashSet<EntityId> progressionOwners)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                return ProgressionSaveCodec.ValidateHeaderAndCompatibilityRange(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "progression"),
                    0, expectedLength, expectedGamePackId, expectedGamePackVersion,
                    expectedPackSetHash, content, out compatibilityError,
                    out progressionOwners, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (ProgressionSaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading progression save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Decodes the verified inventory bundle directly into the inventory and equipment stores.
        /// </summary>
        internal void CommitOwnedCoordinatorInventoryRestore(
            string path, int expectedLength, Hash256 expectedDigest,
            InventoryStore inventories, EquipmentStore equipmentStore)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                InventorySaveCodec.DecodeIntoStores(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "inventory"),
                    0, expectedLength, inventories, equipmentStore, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (InventorySaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading inventory save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Decodes the verified bundle into the progression store. A reported compatibility error
        /// is then raised as IncompatibleContent.
        /// </summary>
        internal void CommitOwnedCoordinatorProgressionRestore(
            string path, int expectedLength, Hash256 expectedDigest,
            ProgressionStore progressions, ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash,
            FrozenContentRegistry content)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                ProgressionSaveCodec.DecodeIntoStore(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "progression"),
                    0, expectedLength, progressions, expectedGamePackId, expectedGamePackVersion,
                    expectedPackSetHash, content, out ProgressionSaveCompatibilityError error,
                    _ownedHasher!);
                if (error != ProgressionSaveCompatibilityError.None)
                    throw new SaveGenerationException(SaveGenerationError.IncompatibleContent,
                        "Save generation content contract is incompatible.");
            }
            catch (SaveGenerationException) { throw; }
            catch (ProgressionSaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading progression save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Decodes the verified ability bundle into the given authority and stores at restoreTick.
        /// The optional arguments are passed to AbilitySaveCodec as given.
        /// </summary>
        internal void CommitOwnedCoordinatorAbilityRestore(
            string path, int expectedLength, Hash256 expectedDigest,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash,
            FrozenContentRegistry content, ActiveWorldPackSet definitions,
            AbilityAuthority? authority,
            ulong restoreTick, Func<EntityId, AbilityVector>? positionResolver = null,
            AbilityFormulaAuthority? formulaAuthority = null,
            AbilityLoadoutStore? loadoutStore = null,
            Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider = null)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                AbilitySaveCodec.DecodeIntoAuthorities(
                    ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, "ability"),
                    0, expectedLength, expectedGamePackId, expectedGamePackVersion,
                    expectedPackSetHash, content, definitions, authority, restoreTick,
                    positionResolver, formulaAuthority, loadoutStore,
                    formulaCompileContextProvider, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (AbilitySaveException) { throw; }
            catch (Exception ex) when (
                ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure,
                "Reading ability save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Shared shape of the Read-and-decode methods. It verifies the bundle, decodes the range
        /// with the shared hasher, and wraps I/O or access errors in SaveGenerationException. Other
        /// exception types propagate as thrown.
        /// </summary>
        private T ReadVerifiedAuxBundle<T>(
            string path, int expectedLength, Hash256 expectedDigest,
            string label, Func<byte[], int, int, SHA256Managed, T> decodeRange)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try
            {
                byte[] bytes = ReadVerifiedAuxBuffer(path, expectedLength, expectedDigest, label);
                return decodeRange(bytes, 0, expectedLength, _ownedHasher!);
            }
            catch (SaveGenerationException) { throw; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { throw new SaveGenerationException(SaveGenerationError.IoFailure, "Reading " + label + " save bundle failed.", ex); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Verification shared by the auxiliary bundle readers. The file length must equal the
        /// manifest length before reading, the full length must then be read, no further byte may
        /// exist, and the SHA-256 must match. Bundles that fit reuse the encode buffer; larger ones
        /// get a new array.
        /// </summary>
        private byte[] ReadVerifiedAuxBuffer(
            string path, int expectedLength, Hash256 expectedDigest, string label)
        {
            if (!System.IO.File.Exists(path)) throw new SaveGenerationException(SaveGenerationError.NoRecoverableGeneration, "Missing " + label + " save bundle.");
            // A negative expected length is reported as a manifest mismatch before it can reach
            // the allocation below.
            if (expectedLength < 0) throw new SaveGenerationException(SaveGenerationError.ChecksumMismatch, "The " + label + " save bundle does not match its generation manifest.");
            byte[] bytes;
            using (System.IO.FileStream stream = new(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1))
            {
                if (stream.Length != expectedLength) throw new SaveGenerationException(SaveGenerationError.ChecksumMismatch, "The " + label + " save bundle does not match its generation manifest.");
                // The returned array may be the encode buffer itself, so decoders finish reading
                // it before the caller's finally resets state.
                bytes = expectedLength <= _ownedEncoded!.Length ? _ownedEncoded! : new byte[expectedLength];
                int count = 0;
                while (count < expectedLength)
                {
                    int read = stream.Read(bytes, count, expectedLength - count);
                    if (read == 0) break;
                    count += read;
                }
                if (count != expectedLength || stream.Read(_ownedVerification!, 0, 1) != 0) throw new SaveGenerationException(SaveGenerationError.ChecksumMismatch, "The " + label + " save bundle does not match its generation manifest.");
            }
            // The digest covers exactly expectedLength bytes, ignoring any stale bytes left past
            // that point in a reused buffer.
            if (ComputeOwnedHash(bytes, 0, expectedLength) != expectedDigest) throw new SaveGenerationException(SaveGenerationError.ChecksumMismatch, "The " + label + " save bundle does not match its generation manifest.");
            return bytes;
        }

        /// <summary>
        /// Restores the world from a verified slot file. The image is parsed without enforcing the
        /// current family, so a restore may change the baseline's identity. Every chunk is applied
        /// to the backend, each with its own payload copy, before any revision is restored. The
        /// parsed image then becomes the baseline through SwapNextToBase.
        /// </summary>
        internal void CommitOwnedCoordinatorRestore(
            string path, int expectedLength, Hash256 expectedDigest,
            IVoxelBackend backend, ChunkRevisionStore revisions)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            if (backend == null) throw new ArgumentNullException(nameof(backend));
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            _ownedBusy = true;
            try
            {
                int length = StreamFileIntoOwnedEncoded(path);
                if (length != expectedLength)
                    throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The world save bundle length does not match its generation manifest.");
                if (ComputeOwnedHash(_ownedEncoded!, 0, length) != expectedDigest)
                    throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The world save bundle does not match its generation manifest.");
                // A family change is allowed here, unlike seeding, because enforcement is turned
                // off.
                ParseAndPopulateOwnedCandidate(_ownedEncoded!, 0, length, enforceCurrentBaselineFamily: false,
                    out ushort schema, out OwnedHeader header, out Hash256 wholeDigest, out int count);
                for (int i = 0; i < count; i++)
                {
                    OwnedRow row = _ownedNext![i];
                    // The backend receives a clone, so the row's payload stays with the baseline
                    // bank after the swap.
                    VoxelBackendResult result = backend.ApplyVerifiedChunk(row.Chunk, (byte[])row.Payload.Clone());
                    if (!result.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend restore failed for {row.Chunk}: {result.Code}: {result.Message}");
                }
                // Revisions are restored only once every chunk has been applied.
                for (int i = 0; i < count; i++) revisions.RestoreRevision(_ownedNext![i].Chunk, _ownedNext![i].Revision, false);
                SwapNextToBase(schema, header, count, wholeDigest, length);
                ClearOwnedCandidate();
            }
            catch { ClearOwnedCandidate(); throw; }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Receipt-returning publish. With a host, the image is encoded here and the host publishes
        /// it. A Committed status promotes, Uncertain marks the service uncertain, and any other
        /// status leaves the view live. Without a host, an operation ID is reserved and announced
        /// first, then the store writes with verification. In that path, failures other than
        /// cancellation before the write are returned as receipts, not thrown.
        /// </summary>
        public OwnedSaveIoReceipt SaveOwnedCaptureWithReceipt(
            string path, OwnedCaptureView capture, IOwnedSaveOutcomeReceiver? receiver = null,
            System.Threading.CancellationToken cancellation = default)
        {
            RequireOwnedView(capture._sequence);
            if (!ReferenceEquals(capture._owner, this))
                throw new ArgumentException("Foreign owned capture.", nameof(capture));
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            cancellation.ThrowIfCancellationRequested();
            // The per-call receiver overrides the attached default for every notification in this
            // call.
            IOwnedSaveOutcomeReceiver? supplementaryReceiver = receiver ?? _ownedIoReceiver;
            _ownedBusy = true;
            bool writeStarted = false;
            if (_ownedIoHost != null)
            {
                try
                {
                    using ChunkRevisionStore.DirtyCaptureSnapshot dirty = _ownedRevisions!.BorrowDirtyCapture();
                    cancellation.ThrowIfCancellationRequested();
                    _ownedEncodedLength = EncodeOwnedCaptureToBuffer();
                    RecordOwnedCandidateDigest(_ownedEncoded!, _ownedEncodedLength);
                    cancellation.ThrowIfCancellationRequested();
                    // The dirty snapshot borrowed above is held while the host publishes and, on
                    // commit, while promotion runs.
                    OwnedSaveIoReceipt receipt = _ownedIoHost.PublishOwnedBytes(
                        path, _ownedEncoded!, _ownedEncodedLength, supplementaryReceiver);
                    // Host receipts may carry a higher operation ID. The counter follows them, so
                    // locally built receipts keep rising.
                    if (receipt.OperationId > _ownedIoOperationId) _ownedIoOperationId = receipt.OperationId;
                    if (receipt.Status == OwnedSaveOutcomeStatus.Committed)
                        PromoteOwnedCandidateBaseline();
                    else if (receipt.Status == OwnedSaveOutcomeStatus.Uncertain)
                        _ownedUncertain = true;
                    _ownedLastIoReceipt = receipt;
                    return receipt;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation in the host path becomes a clean rejection with a fresh ID and
                    // the host's current custody, then is rethrown. The candidate and view remain.
                    long sequence = checked(_ownedIoOperationId + 1);
                    _ownedIoOperationId = sequence;
                    var canceled = new OwnedSaveIoReceipt(sequence, OwnedSaveOutcomeStatus.RejectedClean, OwnedSaveIoStage.Preflight, OwnedSaveIoError.None, 0, 0, 0, 0,
                        false, false, false, _ownedIoHost.PendingCustody);
                    _ownedLastIoReceipt = canceled;
                    OwnedSaveIoCustodyHost.NotifyOutcome(supplementaryReceiver, canceled);
                    throw;
                }
                finally { _ownedEncodedLength = 0; _ownedBusy = false; }
            }
            // The ID is reserved before any work, so the reservation and the final receipt of this
            // call share it.
            long operationId = checked(_ownedIoOperationId + 1);
            _ownedIoOperationId = operationId;
            var reservation = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.Reserved,
                OwnedSaveIoStage.ReserveOperation, OwnedSaveIoError.None, 0, 0, 0, 0,
                false, false, false, OwnedSaveCustodyFlags.None);
            _ownedLastIoReceipt = reservation;
            // Exceptions from the receiver's reservation callback are swallowed, so a throwing
            // receiver does not abort the save.
            try { supplementaryReceiver?.OnOperationReserved(reservation); } catch { }
            try
            {
                using ChunkRevisionStore.DirtyCaptureSnapshot dirty = _ownedRevisions!.BorrowDirtyCapture();
                cancellation.ThrowIfCancellationRequested();
                _ownedEncodedLength = EncodeOwnedCaptureToBuffer();
                RecordOwnedCandidateDigest(_ownedEncoded!, _ownedEncodedLength);
                cancellation.ThrowIfCancellationRequested();
                // Unlike SaveOwnedCapture's call, this one requires a verified write.
                _store.SaveOwnedEncoded(path, _ownedEncoded!, _ownedEncodedLength, _ownedVerification!, ref writeStarted, requireVerifiedWrite: true);
                PromoteOwnedCandidateBaseline();
                var committed = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.Committed, OwnedSaveIoStage.Completed, OwnedSaveIoError.None,
                    0, 0, _ownedLastCandidateLength, _ownedLastCandidateLength,
                    true, false,
                    true, OwnedSaveCustodyFlags.None);
                _ownedLastIoReceipt = committed;
                OwnedSaveIoCustodyHost.NotifyOutcome(supplementaryReceiver, committed);
                return committed;
            }
            catch (OperationCanceledException) when (!writeStarted)
            {
                var canceled = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.RejectedClean, OwnedSaveIoStage.Preflight, OwnedSaveIoError.None,
                    0, 0, 0, 0, false, false, false, OwnedSaveCustodyFlags.None);
                _ownedLastIoReceipt = canceled;
                OwnedSaveIoCustodyHost.NotifyOutcome(supplementaryReceiver, canceled);
                throw;
            }
            catch (Exception ex)
            {
                OwnedSaveIoError error = ex is WorldSaveException wse ? OwnedSaveIoReceipt.FromWorldSaveError(wse.Code) : OwnedSaveIoError.IoFailure;
                int native = ex.InnerException?.HResult ?? ex.HResult;
                if (writeStarted)
                {
                    // The candidate is kept for recovery. The receipt is returned, not thrown, so
                    // the caller learns the ID to reconcile.
                    _ownedUncertain = true;
                    var uncertain = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.Uncertain, OwnedSaveIoStage.CommitReplace, error, native,
                        0, _ownedLastCandidateLength, _ownedLastCandidateLength, true, false,
                        false, OwnedSaveCustodyFlags.None);
                    _ownedLastIoReceipt = uncertain;
                    OwnedSaveIoCustodyHost.NotifyOutcome(supplementaryReceiver, uncertain);
                    return uncertain;
                }
                // The store never set writeStarted. The candidate and view stay live, so the
                // caller can publish again or release the view.
                var failed = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.FailedRetained, OwnedSaveIoStage.WriteTemp, error, native,
                    0, _ownedLastCandidateLength, 0, false, false, false, OwnedSaveCustodyFlags.None);
                _ownedLastIoReceipt = failed;
                OwnedSaveIoCustodyHost.NotifyOutcome(supplementaryReceiver, failed);
                return failed;
            }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        /// <summary>
        /// Resolves an in-doubt publish. A host holding an uncertain outcome decides it:
        /// RecoveredCommitted promotes the kept candidate and RecoveredRolledBack discards it.
        /// Otherwise the file at path is hashed here. A match with the candidate commits. A match
        /// with the baseline, or a missing file when no baseline exists, rolls back. Anything else
        /// stays Uncertain, with IoFailure or ChecksumMismatch.
        /// </summary>
        public OwnedSaveIoReceipt TryRecoverUncertainOwnedPublication(string path, IOwnedSaveOutcomeReceiver? receiver = null)
        {
            RequireOwnedThread();
            if (!_ownedReady || _ownedRetired || _ownedBusy) throw new InvalidOperationException("Owned capture lifetime is unavailable.");
            IOwnedSaveOutcomeReceiver? supplementaryReceiver = receiver ?? _ownedIoReceiver;
            // Nothing is in doubt, so the last receipt is returned and the path is not read.
            if (!_ownedUncertain) return _ownedLastIoReceipt;
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            _ownedBusy = true;
            if (_ownedIoHost != null && _ownedIoHost.HasUncertainOutcome)
            {
                try
                {
                    // The baseline digest is offered only when one exists, so the host can
                    // recognise an untouched previous file.
                    OwnedSaveIoReceipt recovered = _ownedIoHost.TryRecoverUncertainOutcome(path,
                        _ownedHasBaselineDigest, _ownedHasBaselineDigest ? _ownedBaselineDigestBytes : null,
                        _ownedBaselineLength, supplementaryReceiver);
                    if (recovered.OperationId > _ownedIoOperationId) _ownedIoOperationId = recovered.OperationId;
                    if (recovered.Status == OwnedSaveOutcomeStatus.RecoveredCommitted)
                    {
                        // Promotion needs the kept candidate rows and revision store.
                        // ReleaseOwnedView leaves both in place while the service is uncertain.
                        if (_ownedNext == null || _ownedRevisions == null) throw new InvalidOperationException("Candidate baseline or revision binding is unavailable for recovery commit.");
                        using ChunkRevisionStore.DirtyCaptureSnapshot cleared = _ownedRevisions.BorrowDirtyCapture();
                        PromoteOwnedCandidateBaseline();
                        _ownedUncertain = false;
                    }
                    else if (recovered.Status == OwnedSaveOutcomeStatus.RecoveredRolledBack)
                    {
                        // Rolling back ends any view and zeroes the kept candidate. The baseline
                        // banks were never changed by the in-doubt write.
                        _ownedUncertain = false; _ownedActive = false; ClearOwnedCandidate();
                    }
                    _ownedLastIoReceipt = recovered;
                    return recovered;
                }
                finally { _ownedBusy = false; }
            }
            // Self-reconciliation takes its own operation ID whatever it concludes.
            long operationId = checked(_ownedIoOperationId + 1);
            _ownedIoOperationId = operationId;
            try
            {
                int native = 0;
                // length -1 means no file and -2 a read failure. native is forced non-zero on
                // failure, so neither outcome test below can match.
                long length = -1;
                Hash256 digest = default;
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        using System.IO.FileStream stream = new(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1);
                        _ownedHasher!.Initialize();
                        long total = 0; int count;
                        // Streams the file through the 4096-byte verification buffer into the
                        // hasher. The hasher is used directly, so a failure is caught just below
                        // instead of poisoning the service.
                        while ((count = stream.Read(_ownedVerification!, 0, _ownedVerification!.Length)) > 0) { _ownedHasher.TransformBlock(_ownedVerification, 0, count, null, 0); total += count; }
                        _ownedHasher.TransformFinalBlock(_ownedVerification, 0, 0);
                        digest = Hash256.FromBytes(_ownedHasher.Hash!, 0); length = total;
                    }
                }
                catch (Exception ex) { native = ex.HResult != 0 ? ex.HResult : -1; length = -2; }
                // Same length and digest as the last encoded candidate: the write landed, so the
                // candidate is promoted under a fresh dirty snapshot.
                if (native == 0 && length == _ownedLastCandidateLength && digest == _ownedLastCandidateDigest && _ownedNext != null && _ownedRevisions != null)
                {
                    using ChunkRevisionStore.DirtyCaptureSnapshot cleared = _ownedRevisions.BorrowDirtyCapture();
                    PromoteOwnedCandidateBaseline(); _ownedUncertain = false;
                    var committed = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.RecoveredCommitted, OwnedSaveIoStage.Reconcile, OwnedSaveIoError.None,
                        0, 0, _ownedLastCandidateLength, _ownedLastCandidateLength, true, false, true, OwnedSaveCustodyFlags.None);
                    _ownedLastIoReceipt = committed;
                    OwnedSaveIoCustodyHost.NotifyRecovery(supplementaryReceiver, committed);
                    return committed;
                }
                // With a baseline, matching its digest means the previous file is still there.
                // Before any baseline, a missing file means nothing was written.
                if (native == 0 && ((!_ownedHasBaselineDigest && length < 0) || (_ownedHasBaselineDigest && length == _ownedBaselineLength && digest == _ownedBaselineDigest)))
                {
                    _ownedUncertain = false; _ownedActive = false; ClearOwnedCandidate();
                    var rolledBack = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.RecoveredRolledBack, OwnedSaveIoStage.Reconcile, OwnedSaveIoError.None,
                        0, 0, 0, 0, true, false, false, OwnedSaveCustodyFlags.None);
                    _ownedLastIoReceipt = rolledBack;
                    OwnedSaveIoCustodyHost.NotifyRecovery(supplementaryReceiver, rolledBack);
                    return rolledBack;
                }
                // Neither image matched. The service stays uncertain, and another attempt can be
                // made once the file settles.
                var unresolved = new OwnedSaveIoReceipt(operationId, OwnedSaveOutcomeStatus.Uncertain, OwnedSaveIoStage.Reconcile,
                    native != 0 ? OwnedSaveIoError.IoFailure : OwnedSaveIoError.ChecksumMismatch, native, 0, 0, 0,
                    true, false, false, OwnedSaveCustodyFlags.None);
                _ownedLastIoReceipt = unresolved;
                OwnedSaveIoCustodyHost.NotifyRecovery(supplementaryReceiver, unresolved);
                return unresolved;
            }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Reads a whole file into the encode buffer and returns the byte count. Files longer than
        /// the buffer are refused up front by Length, and again by a one-byte probe after reading
        /// in case the file grew. A file shorter than its reported Length returns fewer bytes. I/O
        /// and access errors become IoFailure.
        /// </summary>
        private int StreamFileIntoOwnedEncoded(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            if (!System.IO.File.Exists(path)) throw new WorldSaveException(WorldSaveError.NoRecoverableSave, "Owned baseline save file does not exist.");
            int total = 0;
            try
            {
                using System.IO.FileStream stream = new(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1);
                // Checked before any read, so an oversized file never partly overwrites the
                // buffer.
                if (stream.Length > _ownedEncoded!.Length) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned baseline file exceeds prepaid capacity.");
                while (total < _ownedEncoded!.Length)
                {
                    int count = stream.Read(_ownedEncoded, total, _ownedEncoded.Length - total);
                    if (count == 0) break;
                    total += count;
                }
                if (stream.Read(_ownedVerification!, 0, 1) != 0) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned baseline file exceeds prepaid capacity.");
            }
            catch (WorldSaveException) { throw; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { throw new WorldSaveException(WorldSaveError.IoFailure, "Owned baseline load failed.", ex); }
            return total;
        }

        /// <summary>
        /// Adopts the file at path as the baseline after full parsing and validation. If a baseline
        /// exists, the file must belong to the same family.
        /// </summary>
        public void LoadOwnedBaseline(string path)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            _store.RequireOwnedEncodedSink();
            _ownedBusy = true;
            try { int count = StreamFileIntoOwnedEncoded(path); SeedOwnedBaselineCore(_ownedEncoded!, 0, count); }
            finally { _ownedEncodedLength = 0; _ownedBusy = false; }
        }

        public void SeedOwnedBaselineFromEncoded(byte[] encodedBytes)
        {
            if (encodedBytes == null) throw new ArgumentNullException(nameof(encodedBytes));
            SeedOwnedBaselineFromEncoded(encodedBytes, 0, encodedBytes.Length);
        }

        /// <summary>
        /// Adopts an image held by the caller. It is parsed in place but must still fit the prepaid
        /// encode capacity.
        /// </summary>
        public void SeedOwnedBaselineFromEncoded(byte[] encodedBytes, int offset, int count)
        {
            RequireOwnedReady();
            RequireNoPendingOwnedIo();
            if (encodedBytes == null) throw new ArgumentNullException(nameof(encodedBytes));
            // Written as offset > Length - count, so offset + count cannot overflow.
            if (offset < 0 || count < 0 || offset > encodedBytes.Length - count)
                throw new ArgumentOutOfRangeException(nameof(count));
            _ownedBusy = true;
            try { SeedOwnedBaselineCore(encodedBytes, offset, count); }
            finally { _ownedBusy = false; }
        }

        /// <summary>
        /// Parses into the next banks, swaps them into the baseline, then zeroes the old baseline
        /// now sitting in the next banks. No revisions are marked saved.
        /// </summary>
        private void SeedOwnedBaselineCore(byte[] bytes, int offset, int count)
        {
            ParseAndPopulateOwnedCandidate(bytes, offset, count,
                enforceCurrentBaselineFamily: _hasBaselineFamily,
                out ushort schema, out OwnedHeader header, out Hash256 wholeDigest, out int chunkCount);
            SwapNextToBase(schema, header, chunkCount, wholeDigest, count);
            ClearOwnedCandidate();
        }

        /// <summary>
        /// Makes the parsed next banks the baseline, taking the header, digest and length from the
        /// parse. Unlike promotion it marks no revisions saved, and it leaves clearing the
        /// swapped-out bank to the caller.
        /// </summary>
        private void SwapNextToBase(
            ushort schema, in OwnedHeader parsedHeader, int chunkCount,
            in Hash256 wholeDigest, int encodedLength)
        {
            var oldRows = _ownedBase; _ownedBase = _ownedNext; _ownedNext = oldRows;
            byte[]? oldIdentity = _ownedBaseIdentity;
            _ownedBaseIdentity = _ownedNextIdentity; _ownedNextIdentity = oldIdentity;
            var oldCrops = _ownedBaseCrops; _ownedBaseCrops = _ownedNextCrops; _ownedNextCrops = oldCrops;
            var oldGatherings = _ownedBaseGatheringNodes; _ownedBaseGatheringNodes = _ownedNextGatheringNodes; _ownedNextGatheringNodes = oldGatherings;
            byte[]? oldGatheringKeys = _ownedBaseGatheringKeys; _ownedBaseGatheringKeys = _ownedNextGatheringKeys; _ownedNextGatheringKeys = oldGatheringKeys;
            _ownedBaseCount = chunkCount;
            _ownedBaseCropCount = _ownedCropCount;
            _ownedBaseGatheringCount = _ownedGatheringCount;
            _ownedBaseHeader = parsedHeader;
            _ownedHasBaseProvenance = _ownedHasNextProvenance;
            _ownedBaseProvenance = _ownedNextProvenance;
            _ownedBaselineDigest = wholeDigest;
            _ownedBaselineDigest.CopyTo(_ownedBaselineDigestBytes!, 0);
            _ownedBaselineLength = encodedLength;
            _ownedHasBaselineDigest = true;
            _hasBaselineFamily = true;
            _baselineSchemaVersion = schema;
            _baselineGenerationProvenance = default;
        }

        /// <summary>
        /// Parses and validates an encoded image into the next banks. The 32-byte trailer must be
        /// the SHA-256 of everything before it, checked before any field is read. Fields then
        /// follow EncodeOwnedCaptureToBuffer's layout: magic, schema, header, optional provenance,
        /// chunks, crops and nodes, with nothing left over. Chunk records are validated in one pass
        /// and copied in a second, after the crop and node sections pass.
        /// </summary>
        private void ParseAndPopulateOwnedCandidate(
            byte[] bytes, int offset, int count, bool enforceCurrentBaselineFamily,
            out ushort schema, out OwnedHeader parsedHeader, out Hash256 wholeDigest, out int chunkCount)
        {
            if (count > _ownedEncoded!.Length) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned baseline encoded image exceeds prepaid capacity.");
            // Images under 154 bytes are refused as truncated before any hashing.
            if (count < 154) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save file is truncated.");
            int bodyLength = count - 32;
            int bodyEnd = offset + bodyLength;
            // The body hash is compared with the trailer before the format is trusted in any other
            // way, so a corrupt image fails as ChecksumMismatch.
            if (ComputeOwnedHash(bytes, offset, bodyLength) != Hash256.FromBytes(bytes, bodyEnd))
                throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "Save checksum does not match its body.");
            int cursor = offset;
            if (OwnedReadU32(bytes, ref cursor) != 1398296151u) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save magic is invalid.");
            // Schema 7 is accepted only by a generation-aware reservation, which has the third
            // identity slot to hold its template key.
            schema = OwnedReadU16(bytes, ref cursor); if (schema != 6 && !(schema == 7 && _ownedGenerationAware)) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"Owned baseline supports schema v{(ushort)6}" + (_ownedGenerationAware ? $" or v{(ushort)7}" : string.Empty) + $", got v{schema}.");
            parsedHeader = ParseAndValidateOwnedHeader(bytes, schema, ref cursor, bodyEnd,
                out int packOffset, out int packLen, out int versionOffset, out int versionLen);
            bool hasProvenance = schema == 7;
            int templateOffset = 0, templateLength = 0;
            OwnedProvenance provenance = default;
            if (hasProvenance) provenance = ParseAndValidateOwnedProvenance(bytes, ref cursor, bodyEnd, out templateOffset, out templateLength);
            // When adopting into an existing family, the schema, the raw identity bytes and the
            // provenance must equal the baseline's.
            if (enforceCurrentBaselineFamily)
            {
                if (_baselineSchemaVersion != schema) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"World save baseline schema v{_baselineSchemaVersion} cannot adopt schema v{schema} without explicit migration.");
                if (!OwnedSeedHeaderMatchesCurrentBaseline(bytes, packOffset, packLen, versionOffset, versionLen, parsedHeader)) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Owned baseline content identity cannot change.");
                if (hasProvenance && !OwnedSeedProvenanceMatchesCurrentBaseline(bytes, templateOffset, templateLength, provenance)) throw new WorldSaveException(WorldSaveError.InvalidFormat, "World generation provenance cannot change while adopting an existing save baseline.");
            }
            if (cursor + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save chunk count is truncated.");
            chunkCount = OwnedReadI32(bytes, ref cursor);
            // Checked before scanning, so _ownedCaptured and _ownedNext are never indexed past the
            // reservation.
            if (chunkCount < 0 || chunkCount > _ownedMaximumChunks) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned baseline chunk count exceeds prepaid capacity.");
            int chunkSectionStart = cursor;
            // Validates every chunk record and payload hash. Rows are copied only later, after the
            // remaining sections pass.
            ValidateAndScanOwnedSchema6Chunks(bytes, ref cursor, bodyEnd, chunkCount);
            try
            {
                int cropCount = ValidateAndPopulateOwnedCrops(bytes, ref cursor, bodyEnd);
                int gatheringCount = ValidateAndPopulateOwnedGatheringNodes(bytes, ref cursor, bodyEnd);
                // Every byte of the body must be consumed by the sections above.
                if (cursor != bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save body contains trailing bytes.");
                PopulateSortedOwnedRows(bytes, chunkSectionStart, chunkCount);
                // The identity bank is zeroed before the slices are copied, so its padding is zero
                // for the 512-byte identity comparison.
                System.Array.Clear(_ownedNextIdentity!, 0, _ownedNextIdentity!.Length);
                Buffer.BlockCopy(bytes, packOffset, _ownedNextIdentity!, 0, packLen);
                Buffer.BlockCopy(bytes, versionOffset, _ownedNextIdentity!, 256, versionLen);
                if (hasProvenance) { Buffer.BlockCopy(bytes, templateOffset, _ownedNextIdentity!, 512, templateLength); _ownedHasNextProvenance = true; _ownedNextProvenance = provenance; }
                else { _ownedHasNextProvenance = false; _ownedNextProvenance = default; }
                _ownedCount = chunkCount;
                _ownedCropCount = cropCount;
                _ownedGatheringCount = gatheringCount;
                _ownedHeader = parsedHeader;
                // The digest covers the full image including the trailer, matching
                // RecordOwnedCandidateDigest, so recovery can compare a file on disk with this
                // baseline.
                wholeDigest = ComputeOwnedHash(bytes, offset, count);
            }
            catch { ClearOwnedCandidate(); throw; }
        }

        /// <summary>
        /// Fills the candidate crop and gathering-node banks. Without explicit domains the
        /// baseline's rows are carried forward unchanged, so a chunk-only capture keeps them.
        /// Otherwise the crops come from the list or the farming authority and the nodes from the
        /// gathering authority, each sorted by ID as the legacy capture sorts them.
        /// </summary>
        private void PopulateOwnedCandidateDomains(IReadOnlyList<CropState>? crops, FarmingAuthority? farmingAuthority,
            GatheringAuthority? gatheringAuthority, bool hasExplicitGathering, FrozenContentRegistry content)
        {
            if (!hasExplicitGathering)
            {
                // Before any baseline exists, nothing is carried forward and both counts stay
                // zero.
                int baseCrops = _hasBaselineFamily ? _ownedBaseCropCount : 0;
                int baseNodes = _hasBaselineFamily ? _ownedBaseGatheringCount : 0;
                if (baseCrops > 0) Array.Copy(_ownedBaseCrops!, _ownedNextCrops!, baseCrops);
                if (baseNodes > 0)
                {
                    Array.Copy(_ownedBaseGatheringNodes!, _ownedNextGatheringNodes!, baseNodes);
                    // Baseline nodes occupy slots 0 to baseNodes - 1, so copying the first 256 *
                    // baseNodes key bytes keeps every KeySlot valid.
                    Buffer.BlockCopy(_ownedBaseGatheringKeys!, 0, _ownedNextGatheringKeys!, 0, 256 * baseNodes);
                    for (int i = 0; i < baseNodes; i++) _ownedGatheringKeyBytes += _ownedNextGatheringNodes![i].KeyLength;
                }
                _ownedCropCount = baseCrops;
                _ownedGatheringCount = baseNodes;
                return;
            }
            // Crops come from the explicit list first, then the farming authority, then nothing.
            IReadOnlyCollection<CropState> cropSource = (IReadOnlyCollection<CropState>?)crops ?? farmingAuthority?.ActiveCrops ?? Array.Empty<CropState>();
            // The count is checked before any row is written, so the loop cannot run past the crop
            // bank.
            if (cropSource.Count > _ownedMaximumCrops) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned crop count exceeds prepaid capacity.");
            int cropCount = 0;
            foreach (CropState crop in cropSource)
            {
                if (crop == null) throw new ArgumentException("Crop snapshots cannot contain null entries.", nameof(crops));
                _ownedNextCrops![cropCount++] = new OwnedCropRow(crop.Id, crop.Owner, crop.Address, crop.Crop, crop.Stage,
                    crop.StageStartedTick, crop.CareAccepted, crop.Quality, crop.CareCount, crop.WorkOrderId);
            }
            if (cropCount > 1) Array.Sort(_ownedNextCrops!, 0, cropCount, Comparer<OwnedCropRow>.Create((a, b) => a.Id.CompareTo(b.Id)));
            _ownedCropCount = cropCount;
            // Nodes are taken through GatheringNodeSavePersistence, which also turns definitions
            // into content keys.
            GatheringNodeSaveState[] nodes = GatheringNodeSavePersistence.Capture(gatheringAuthority, content);
            if (nodes.Length > _ownedMaximumGatheringNodes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned gathering-node count exceeds prepaid capacity.");
            for (int i = 0; i < nodes.Length; i++)
            {
                string key = nodes[i].DefinitionKey.Value;
                if (key.Length is < 1 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Saved gathering node definition key exceeds limit.");
                // Node i's key goes to slot i, so KeySlot always equals the node's index in the
                // bank.
                int offset = i * 256;
                OwnedAscii(key, _ownedNextGatheringKeys!, ref offset);
                _ownedGatheringKeyBytes += key.Length;
                _ownedNextGatheringNodes![i] = new OwnedGatheringRow(nodes[i].Id, i, key.Length, nodes[i].Address, nodes[i].CurrentStock,
                    nodes[i].NextRespawnTick, nodes[i].ClaimedOwner, nodes[i].ReservationExpiryTick);
            }
            _ownedGatheringCount = nodes.Length;
        }

        /// <summary>
        /// Writes the candidate into the prepaid encode buffer in the layout that
        /// ParseAndPopulateOwnedCandidate reads (the world save codec's schema 6, or 7 with
        /// provenance) and appends the SHA-256 of the body. Returns the encoded length.
        /// </summary>
        private int EncodeOwnedCaptureToBuffer()
        {
            byte[] bytes = _ownedEncoded!;
            int offset = 0;
            OwnedWrite32(bytes, ref offset, 1398296151u);
            OwnedWrite16(bytes, ref offset, _ownedHeader.SchemaVersion);
            OwnedWrite32(bytes, ref offset, (uint)_ownedHeader.PackLength);
            OwnedCopy(_ownedNextIdentity!, 0, bytes, ref offset, _ownedHeader.PackLength);
            OwnedWrite32(bytes, ref offset, (uint)_ownedHeader.VersionLength);
            OwnedCopy(_ownedNextIdentity!, 256, bytes, ref offset, _ownedHeader.VersionLength);
            OwnedWriteHash(bytes, ref offset, _ownedHeader.PackHash);
            OwnedWriteHash(bytes, ref offset, _ownedHeader.MappingHash);
            OwnedWriteHash(bytes, ref offset, _ownedHeader.ContentHash);
            // Provenance follows the header hashes only for schema 7, mirroring
            // ParseAndValidateOwnedProvenance.
            if (_ownedHeader.SchemaVersion == 7)
            {
                OwnedWrite16(bytes, ref offset, _ownedNextProvenance.SchemaVersion);
                // The world GUID is written with Guid.TryWriteBytes and read back with the Guid
                // span constructor, which use the same byte order.
                _ownedNextProvenance.WorldId.Value.TryWriteBytes(new Span<byte>(bytes, offset, 16)); offset += 16;
                OwnedWrite32(bytes, ref offset, (uint)_ownedNextProvenance.TemplateLength);
                OwnedCopy(_ownedNextIdentity!, 512, bytes, ref offset, _ownedNextProvenance.TemplateLength);
                OwnedWriteHash(bytes, ref offset, _ownedNextProvenance.TemplateSourceHash);
                OwnedWrite64(bytes, ref offset, _ownedNextProvenance.Seed);
                OwnedWrite32(bytes, ref offset, _ownedNextProvenance.GeneratorVersion);
                OwnedWriteHash(bytes, ref offset, _ownedNextProvenance.ConfigHash);
            }
            // Chunk record: X, Y, Z, revision, flags, payload length and hash, 54 bytes before the
            // payload. Records follow the row order, sorted by coordinate.
            OwnedWrite32(bytes, ref offset, (uint)_ownedCount);
            for (int i = 0; i < _ownedCount; i++)
            {
                OwnedRow row = _ownedNext![i];
                OwnedWrite32(bytes, ref offset, unchecked((uint)row.Chunk.X));
                OwnedWrite32(bytes, ref offset, unchecked((uint)row.Chunk.Y));
                OwnedWrite32(bytes, ref offset, unchecked((uint)row.Chunk.Z));
                OwnedWrite32(bytes, ref offset, row.Revision);
                OwnedWrite16(bytes, ref offset, unchecked((ushort)row.Flags));
                OwnedWrite32(bytes, ref offset, (uint)row.Payload.Length);
                OwnedWriteHash(bytes, ref offset, row.Hash);
                OwnedCopy(row.Payload, 0, bytes, ref offset, row.Payload.Length);
            }
            // Crop record of 55 bytes: ID, owner, chunk X/Y/Z, local index, crop handle, stage
            // byte, stage tick, care flag byte, quality byte, care count and work order ID.
            OwnedWrite32(bytes, ref offset, (uint)_ownedCropCount);
            for (int i = 0; i < _ownedCropCount; i++)
            {
                OwnedCropRow crop = _ownedNextCrops![i];
                OwnedWrite64(bytes, ref offset, crop.Id.Value);
                OwnedWrite64(bytes, ref offset, crop.Owner.Value);
                OwnedWrite32(bytes, ref offset, unchecked((uint)crop.Address.Chunk.X));
                OwnedWrite32(bytes, ref offset, unchecked((uint)crop.Address.Chunk.Y));
                OwnedWrite32(bytes, ref offset, unchecked((uint)crop.Address.Chunk.Z));
                OwnedWrite32(bytes, ref offset, unchecked((uint)crop.Address.LocalIndex));
                OwnedWrite32(bytes, ref offset, crop.Crop.Value);
                bytes[offset++] = (byte)crop.Stage;
                OwnedWrite32(bytes, ref offset, crop.StageStartedTick);
                bytes[offset++] = crop.CareAccepted ? (byte)1 : (byte)0;
                bytes[offset++] = (byte)crop.Quality;
                OwnedWrite32(bytes, ref offset, unchecked((uint)crop.CareCount));
                OwnedWrite64(bytes, ref offset, crop.WorkOrderId.Value);
            }
            // Node record: ID, key length and key bytes, chunk X/Y/Z, local index, stock, respawn
            // tick, claimed owner and reservation expiry, 48 fixed bytes plus the key.
            OwnedWrite32(bytes, ref offset, (uint)_ownedGatheringCount);
            for (int i = 0; i < _ownedGatheringCount; i++)
            {
                OwnedGatheringRow node = _ownedNextGatheringNodes![i];
                OwnedWrite64(bytes, ref offset, node.Id.Value);
                OwnedWrite32(bytes, ref offset, (uint)node.KeyLength);
                OwnedCopy(_ownedNextGatheringKeys!, node.KeySlot * 256, bytes, ref offset, node.KeyLength);
                OwnedWrite32(bytes, ref offset, unchecked((uint)node.Address.Chunk.X));
                OwnedWrite32(bytes, ref offset, unchecked((uint)node.Address.Chunk.Y));
                OwnedWrite32(bytes, ref offset, unchecked((uint)node.Address.Chunk.Z));
                OwnedWrite32(bytes, ref offset, unchecked((uint)node.Address.LocalIndex));
                OwnedWrite32(bytes, ref offset, unchecked((uint)node.CurrentStock));
                OwnedWrite32(bytes, ref offset, node.NextRespawnTick);
                OwnedWrite64(bytes, ref offset, node.ClaimedOwner.Value);
                OwnedWrite32(bytes, ref offset, node.ReservationExpiryTick);
            }
            // Hashes everything written so far and appends it, forming the trailer the parser
            // checks first.
            Hash256 body = ComputeOwnedHash(bytes, 0, offset);
            OwnedWriteHash(bytes, ref offset, body);
            return offset;
        }

        /// <summary>
        /// Copies the chunk section that ValidateAndScanOwnedSchema6Chunks already checked into
        /// the candidate rows, sorted by coordinate as captures keep them.
        /// </summary>
        private void PopulateSortedOwnedRows(byte[] bytes, int cursor, int chunkCount)
        {
            for (int i = 0; i < chunkCount; i++)
            {
                ChunkCoord chunk = new(OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor));
                uint revision = OwnedReadU32(bytes, ref cursor);
                var flags = (ChunkPayloadFlags)OwnedReadU16(bytes, ref cursor);
                int length = OwnedReadI32(bytes, ref cursor);
                Hash256 hash = Hash256.FromBytes(bytes, cursor); cursor += 32;
                // Each payload gets its own array, so rows do not point into the encode buffer,
                // which is reused by the next read or encode.
                byte[] payload = new byte[length];
                Buffer.BlockCopy(bytes, cursor, payload, 0, length);
                cursor += length;
                _ownedNext![i] = new OwnedRow(chunk, revision, flags, hash, payload);
            }
            if (chunkCount > 1) Array.Sort(_ownedNext!, 0, chunkCount, Comparer<OwnedRow>.Create((a, b) => a.Chunk.CompareTo(b.Chunk)));
        }

        /// <summary>
        /// Reads the crop section into the next crop bank. A non-empty section is refused if the
        /// reservation has no crop capacity. All records are bounds-checked together at 55 bytes
        /// each before any is read.
        /// </summary>
        private int ValidateAndPopulateOwnedCrops(byte[] bytes, ref int cursor, int bodyEnd)
        {
            if (cursor + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save crop section is truncated.");
            int count = OwnedReadI32(bytes, ref cursor);
            if (count > 0 && _ownedMaximumCrops == 0) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, "Owned baseline was not reserved for crop persistence.");
            if (count < 0 || count > _ownedMaximumCrops) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned crop count exceeds prepaid capacity.");
            if (count == 0) return 0;
            if ((long)55 * count > bodyEnd - cursor) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save crop records are truncated.");
            for (int i = 0; i < count; i++)
            {
                ulong rawId = OwnedReadU64(bytes, ref cursor); if (rawId == 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved crop ID must be valid.");
                ulong owner = OwnedReadU64(bytes, ref cursor); if (owner == 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved crop owner must be valid.");
                ChunkCoord chunk = new(OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor));
                int index = OwnedReadI32(bytes, ref cursor); if (index < 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved crop local index is invalid.");
                uint cropHandle = OwnedReadU32(bytes, ref cursor); var stageByte = (CropStage)bytes[cursor++];
                // A zero handle becomes ContentHandle.Invalid only when the stage is Growing.
                // Otherwise the raw value is kept as a handle.
                var cropHandleValue = cropHandle == 0 && stageByte == CropStage.Growing
                    ? ContentHandle.Invalid : new ContentHandle(cropHandle);
                uint stageStarted = OwnedReadU32(bytes, ref cursor); bool accepted = bytes[cursor++] != 0;
                var qualityByte = (CropQuality)bytes[cursor++];
                // A stored quality of None is read as Normal, and the care count below is clamped
                // so a negative value becomes zero.
                var quality = qualityByte == CropQuality.None ? CropQuality.Normal : qualityByte;
                int care = Math.Max(0, OwnedReadI32(bytes, ref cursor));
                var workOrder = new FarmWorkOrderId(OwnedReadU64(bytes, ref cursor));
                var id = new CropInstanceId(rawId);
                // Quadratic duplicate check against the rows already read in this section.
                for (int prior = 0; prior < i; prior++) if (_ownedNextCrops![prior].Id == id) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Duplicate crop ID in save image.");
                _ownedNextCrops![i] = new OwnedCropRow(id, new EntityId(owner), new VoxelAddress(chunk, index),
                    cropHandleValue, stageByte, stageStarted, accepted, quality, care, workOrder);
            }
            return count;
        }

        /// <summary>
        /// Reads the node section into the next node bank. Records vary in length, so bounds are
        /// checked per record. The first check covers 12 bytes of ID and key length, then the key
        /// plus 36 fixed bytes (address 16, stock 4, respawn 4, claim 8, expiry 4). Node IDs and
        /// addresses must each be unique within the section.
        /// </summary>
        private int ValidateAndPopulateOwnedGatheringNodes(byte[] bytes, ref int cursor, int bodyEnd)
        {
            if (cursor + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save gathering-node section is truncated.");
            int count = OwnedReadI32(bytes, ref cursor);
            if (count > 0 && _ownedMaximumGatheringNodes == 0) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, "Owned baseline was not reserved for gathering-node persistence.");
            if (count < 0 || count > _ownedMaximumGatheringNodes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned gathering-node count exceeds prepaid capacity.");
            if (count == 0) return 0;
            for (int i = 0; i < count; i++)
            {
                if (cursor + 12 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save gathering-node record is truncated.");
                ulong rawId = OwnedReadU64(bytes, ref cursor); if (rawId == 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved gathering node ID must be valid.");
                int keyLength = OwnedReadI32(bytes, ref cursor); if (keyLength is < 1 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Saved gathering node definition key exceeds limit.");
                if (cursor + keyLength + 36 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save gathering-node body is truncated.");
                // The key must pass the content-key syntax before it is stored, so
                // ReconstructGatheringRow's parse sees only valid keys.
                int keyStart = cursor; if (!IsValidOwnedContentKey(bytes, keyStart, keyLength)) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved gathering node definition key is invalid.");
                cursor += keyLength;
                ChunkCoord chunk = new(OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor));
                int index = OwnedReadI32(bytes, ref cursor); if (index < 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved gathering node local index is invalid.");
                int stock = OwnedReadI32(bytes, ref cursor); if (stock < 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Saved gathering node stock cannot be negative.");
                uint respawn = OwnedReadU32(bytes, ref cursor);
                ulong rawClaim = OwnedReadU64(bytes, ref cursor);
                // A raw zero means unclaimed and maps to the default EntityId.
                EntityId claim = rawClaim == 0 ? default : new EntityId(rawClaim);
                uint expiry = OwnedReadU32(bytes, ref cursor);
                var id = new GatheringNodeId(rawId); var address = new VoxelAddress(chunk, index);
                for (int prior = 0; prior < i; prior++)
                {
                    if (_ownedNextGatheringNodes![prior].Id == id) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Duplicate gathering node ID in save image.");
                    if (_ownedNextGatheringNodes![prior].Address == address) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Duplicate gathering node address in save image.");
                }
                // The key is copied into slot i, and the row below records that slot, matching the
                // capture path.
                Buffer.BlockCopy(bytes, keyStart, _ownedNextGatheringKeys!, i * 256, keyLength);
                _ownedNextGatheringNodes![i] = new OwnedGatheringRow(id, i, keyLength, address, stock, respawn, claim, expiry);
            }
            return count;
        }

        /// <summary>
        /// Checks the current baseline against an expected identity. A schema 7 baseline is
        /// evaluated as generation-aware and then requires a valid expectedWorldId, throwing when
        /// none is given.
        /// </summary>
        internal WorldSaveCompatibilityError ValidateOwnedBaselineCompatibility(
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            WorldId expectedWorldId = default)
        {
            RequireOwnedReady(true);
            if (!expectedGamePackId.IsValid) throw new ArgumentException("Expected game-pack ID must be valid.", nameof(expectedGamePackId));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (!_hasBaselineFamily) throw new InvalidOperationException("The save baseline has not been seeded.");
            return EvaluateOwnedCompatibility(
                _ownedBaseHeader, _ownedBaseIdentity!, _ownedHasBaseProvenance, _ownedBaseProvenance,
                expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content,
                allowGenerationAware: _baselineSchemaVersion == 7, expectedWorldId,
                throwOnMissingExpectedWorldId: true);
        }

        /// <summary>
        /// Returns the first mismatch in a fixed order: schema, world ID presence, pack ID text,
        /// version, pack-set hash, mapping hash and content hash. For schema 7 it then checks
        /// provenance presence, world ID and template resolution. A template that fails to resolve
        /// maps to GenerationTemplateMismatch instead of throwing.
        /// </summary>
        private static WorldSaveCompatibilityError EvaluateOwnedCompatibility(
            in OwnedHeader header, byte[] identityBank, bool hasProvenance, in OwnedProvenance rawProvenance,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            bool throwOnMissingExpectedWorldId)
        {
            if (allowGenerationAware)
            {
                if (header.SchemaVersion != 7) return WorldSaveCompatibilityError.UnsupportedSchema;
                if (!expectedWorldId.IsValid)
                {
                    // Callers validating the baseline must supply a world ID. Slot validation
                    // instead reports the absence as a mismatch.
                    if (throwOnMissingExpectedWorldId) throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
                    return WorldSaveCompatibilityError.GenerationWorldMismatch;
                }
            }
            else if (header.SchemaVersion != 6) return WorldSaveCompatibilityError.UnsupportedSchema;
            if (!OwnedAsciiMatches(identityBank, 0, header.PackLength, expectedGamePackId.Value)) return WorldSaveCompatibilityError.GamePackMismatch;
            // The version is compared after parsing, so equality follows SemanticVersion's own
            // comparison rather than the raw bytes.
            if (!OwnedSemanticVersionMatches(identityBank, 256, header.VersionLength, expectedGamePackVersion)) return WorldSaveCompatibilityError.GamePackVersionMismatch;
            if (header.PackHash != expectedPackSetHash) return WorldSaveCompatibilityError.PackSetMismatch;
            if (header.MappingHash != content.MappingHash) return WorldSaveCompatibilityError.MappingMismatch;
            if (header.ContentHash != content.ContentHash) return WorldSaveCompatibilityError.ContentMismatch;
            if (header.SchemaVersion == 7)
            {
                if (!hasProvenance) return WorldSaveCompatibilityError.GenerationProvenanceMissing;
                WorldGenerationProvenance provenance = ReconstructOwnedProvenance(rawProvenance, identityBank);
                if (provenance.WorldId != expectedWorldId) return WorldSaveCompatibilityError.GenerationWorldMismatch;
                try { provenance.ResolveTemplate(content); }
                catch (WorldGenerationContractException) { return WorldSaveCompatibilityError.GenerationTemplateMismatch; }
            }
            return WorldSaveCompatibilityError.None;
        }

        /// <summary>
        /// Reads the pack ID (1 to 256 bytes, content-key syntax) and the version (5 to 256 bytes,
        /// semantic-version syntax; 0.0.0 is 5 bytes), then requires three non-zero 32-byte hashes.
        /// It returns the offsets so callers can copy or compare the raw text.
        /// </summary>
        private OwnedHeader ParseAndValidateOwnedHeader(
            byte[] bytes, ushort schemaVersion, ref int cursor, int bodyEnd,
            out int packOffset, out int packLen, out int versionOffset, out int versionLen)
        {
            if (cursor + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save pack length is truncated.");
            packLen = OwnedReadI32(bytes, ref cursor);
            if (packLen is < 1 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned save pack ID exceeds limit.");
            if (cursor + packLen > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save pack ID is truncated.");
            packOffset = cursor;
            if (!IsValidOwnedContentKey(bytes, packOffset, packLen))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save game-pack ID is invalid.");
            cursor += packLen;
            if (cursor + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save version length is truncated.");
            versionLen = OwnedReadI32(bytes, ref cursor);
            if (versionLen is < 5 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned save version exceeds limit.");
            if (cursor + versionLen > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save version is truncated.");
            versionOffset = cursor;
            if (!IsValidOwnedSemanticVersion(bytes, versionOffset, versionLen))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save game-pack version is invalid.");
            cursor += versionLen;
            if (cursor + 96 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save header hashes are truncated.");
            Hash256 packHash = Hash256.FromBytes(bytes, cursor); cursor += 32;
            Hash256 mappingHash = Hash256.FromBytes(bytes, cursor); cursor += 32;
            Hash256 contentHash = Hash256.FromBytes(bytes, cursor); cursor += 32;
            // An all-zero pack, mapping or content hash is refused.
            if (packHash.IsZero || mappingHash.IsZero || contentHash.IsZero)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save header hash must be non-zero.");
            return new OwnedHeader
            {
                SchemaVersion = schemaVersion, PackLength = packLen, VersionLength = versionLen,
                PackHash = packHash, MappingHash = mappingHash, ContentHash = contentHash
            };
        }

        /// <summary>
        /// Reads the provenance block: schema, which must be 1; a non-empty world GUID; a template
        /// key in content-key syntax; template source hash; seed; generator version; and config
        /// hash. The hashes and generator version must be non-zero. Bounds for the fixed tail are
        /// checked once the template length is known.
        /// </summary>
        private OwnedProvenance ParseAndValidateOwnedProvenance(
            byte[] bytes, ref int cursor, int bodyEnd,
            out int templateOffset, out int templateLen)
        {
            if (cursor + 2 + 16 + 4 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save generation provenance header is truncated.");
            ushort provenanceSchema = OwnedReadU16(bytes, ref cursor);
            if (provenanceSchema != 1) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"Generation provenance schema v{provenanceSchema} is not supported.");
            Guid worldId = new(new ReadOnlySpan<byte>(bytes, cursor, 16)); cursor += 16;
            if (worldId == Guid.Empty) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generation world ID is invalid.");
            var world = new WorldId(worldId);
            templateLen = OwnedReadI32(bytes, ref cursor);
            if (templateLen is < 1 or > 256) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Generation template key exceeds limit.");
            // Covers the template plus source hash 32, seed 8, generator version 4 and config hash
            // 32 in one check.
            if (cursor + templateLen + 32 + 8 + 4 + 32 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save generation provenance body is truncated.");
            templateOffset = cursor;
            if (!IsValidOwnedContentKey(bytes, templateOffset, templateLen)) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generation template key is invalid.");
            cursor += templateLen;
            Hash256 templateHash = Hash256.FromBytes(bytes, cursor); cursor += 32;
            if (templateHash.IsZero) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Template source hash must be non-zero.");
            ulong seed = OwnedReadU64(bytes, ref cursor);
            uint generatorVersion = OwnedReadU32(bytes, ref cursor);
            if (generatorVersion == 0) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generator version must be non-zero.");
            Hash256 configHash = Hash256.FromBytes(bytes, cursor); cursor += 32;
            if (configHash.IsZero) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Generation config hash must be non-zero.");
            return new OwnedProvenance
            {
                SchemaVersion = provenanceSchema, WorldId = world, TemplateLength = templateLen,
                TemplateSourceHash = templateHash, Seed = seed, GeneratorVersion = generatorVersion, ConfigHash = configHash
            };
        }

        /// <summary>
        /// Validates each chunk record in place without copying it. Flags must be None. The payload
        /// length must be positive and fit with its hash before bodyEnd, and the running payload
        /// total must stay within capacity. The payload's SHA-256 must equal the stored hash, and
        /// coordinates must be unique. Coordinates are collected in _ownedCaptured for the
        /// duplicate test.
        /// </summary>
        private void ValidateAndScanOwnedSchema6Chunks(
            byte[] bytes, ref int cursor, int bodyEnd, int chunkCount)
        {
            long captured = 0;
            for (int i = 0; i < chunkCount; i++)
            {
                if (cursor + 54 > bodyEnd) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save chunk header is truncated.");
                ChunkCoord chunk = new(OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor), OwnedReadI32(bytes, ref cursor));
                uint revision = OwnedReadU32(bytes, ref cursor);
                ushort flags = OwnedReadU16(bytes, ref cursor);
                if (flags != (ushort)ChunkPayloadFlags.None) throw new WorldSaveException(WorldSaveError.UnsupportedSchema, "Owned baseline currently supports content-only schema6.");
                int payloadLen = OwnedReadI32(bytes, ref cursor);
                // Equivalent to cursor + 32 + payloadLen <= bodyEnd, but written without adding
                // payloadLen so a huge length cannot overflow.
                if (payloadLen <= 0 || payloadLen > bodyEnd - (cursor + 32)) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Save chunk payload length is invalid.");
                captured = checked(captured + payloadLen);
                if (captured > _ownedMaximumPayloadBytes) throw new WorldSaveException(WorldSaveError.LimitExceeded, "Owned baseline payload capacity exceeded.");
                Hash256 expected = Hash256.FromBytes(bytes, cursor); cursor += 32;
                if (ComputeOwnedHash(bytes, cursor, payloadLen) != expected)
                    throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "Save chunk checksum does not match.");
                cursor += payloadLen;
                // Quadratic duplicate check over the coordinates already scanned in this image.
                for (int prior = 0; prior < i; prior++) if (_ownedCaptured![prior].Chunk == chunk) throw new WorldSaveException(WorldSaveError.InvalidFormat, "Save chunk coordinate is duplicated.");
                _ownedCaptured![i] = new CapturedRevision(chunk, revision);
            }
        }

        /// <summary>
        /// Compares a parsed image's header and raw pack and version bytes with the baseline bank,
        /// looking only within the parsed lengths.
        /// </summary>
        private bool OwnedSeedHeaderMatchesCurrentBaseline(byte[] bytes, int packOffset,
            int packLen, int versionOffset, int versionLen, in OwnedHeader header)
        {
            if (header.SchemaVersion != _ownedBaseHeader.SchemaVersion || header.PackLength != _ownedBaseHeader.PackLength
                || header.VersionLength != _ownedBaseHeader.VersionLength || header.PackHash != _ownedBaseHeader.PackHash
                || header.MappingHash != _ownedBaseHeader.MappingHash || header.ContentHash != _ownedBaseHeader.ContentHash)
                return false;
            for (int i = 0; i < packLen; i++) if (bytes[packOffset + i] != _ownedBaseIdentity![i]) return false;
            for (int i = 0; i < versionLen; i++) if (bytes[versionOffset + i] != _ownedBaseIdentity![256 + i]) return false;
            return true;
        }

        /// <summary>
        /// Fails when the baseline has no provenance. Otherwise every field and the template bytes
        /// must match.
        /// </summary>
        private bool OwnedSeedProvenanceMatchesCurrentBaseline(byte[] bytes,
            int templateOffset, int templateLen, in OwnedProvenance provenance)
        {
            if (!_ownedHasBaseProvenance || provenance.SchemaVersion != _ownedBaseProvenance.SchemaVersion
                || provenance.WorldId != _ownedBaseProvenance.WorldId || provenance.TemplateLength != _ownedBaseProvenance.TemplateLength
                || provenance.TemplateSourceHash != _ownedBaseProvenance.TemplateSourceHash || provenance.Seed != _ownedBaseProvenance.Seed
                || provenance.GeneratorVersion != _ownedBaseProvenance.GeneratorVersion || provenance.ConfigHash != _ownedBaseProvenance.ConfigHash)
                return false;
            for (int i = 0; i < templateLen; i++) if (bytes[templateOffset + i] != _ownedBaseIdentity![512 + i]) return false;
            return true;
        }

        /// <summary>
        /// Byte-by-byte comparison with the expected string's characters cast to bytes. The lengths
        /// must match first.
        /// </summary>
        private static bool OwnedAsciiMatches(byte[] buffer, int offset, int length, string expected)
        {
            if (expected == null || length != expected.Length) return false;
            for (int i = 0; i < length; i++) if (buffer[offset + i] != (byte)expected[i]) return false;
            return true;
        }

        private static bool OwnedSemanticVersionMatches(byte[] buffer, int offset, int length, SemanticVersion version)
            => SemanticVersion.TryParse(Encoding.ASCII.GetString(buffer, offset, length), out SemanticVersion parsed) && parsed == version;

        /// <summary>
        /// Little-endian readers. Callers check bounds before calling.
        /// </summary>
        private static ushort OwnedReadU16(byte[] bytes, ref int offset) { ushort value = (ushort)(bytes[offset] | (bytes[offset + 1] << 8)); offset += 2; return value; }
        private static uint OwnedReadU32(byte[] bytes, ref int offset) { int value = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24); offset += 4; return unchecked((uint)value); }
        private static ulong OwnedReadU64(byte[] bytes, ref int offset) { ulong value = 0; for (int i = 0; i < 8; i++) value |= ((ulong)bytes[offset++] << (i * 8)); return value; }
        private static int OwnedReadI32(byte[] bytes, ref int offset) { unchecked { return (int)OwnedReadU32(bytes, ref offset); } }

        /// <summary>
        /// Accepts namespace:path with exactly one colon and both sides non-empty. The namespace
        /// allows lower-case letters, digits, '_', '-' and '.'. The path also allows '/' except at
        /// either end or doubled. For example a:b/c passes, while a:/c, a:b//c and A:b fail.
        /// </summary>
        private static bool IsValidOwnedContentKey(byte[] bytes, int offset, int length)
        {
            int separatorCount = 0;
            int separatorIndex = -1;
            for (int i = 0; i < length; i++)
            {
                if (bytes[offset + i] == (byte)':')
                {
                    if (separatorCount++ != 0 || separatorIndex >= 0) return false;
                    separatorIndex = i;
                }
            }
            if (separatorCount != 1 || separatorIndex <= 0 || separatorIndex >= length - 1)
                return false;
            return IsValidContentKeySegment(bytes, offset, separatorIndex, false)
                && IsValidContentKeySegment(bytes, offset + separatorIndex + 1,
                    length - separatorIndex - 1, true);
        }

        private static bool IsValidContentKeySegment(byte[] bytes, int start, int length, bool allowSlash)
        {
            bool previousSlash = false;
            for (int i = start; i < start + length; i++)
            {
                byte value = bytes[i];
                bool isSlash = value == (byte)'/';
                // A byte fails if it is outside the allowed set, or if it is a slash at the
                // segment's first or last position or directly after another slash.
                if (!((value >= (byte)'a' && value <= (byte)'z')
                    || (value >= (byte)'0' && value <= (byte)'9')
                    || value == (byte)'_' || value == (byte)'-' || value == (byte)'.'
                    || (allowSlash && isSlash))
                    || (isSlash && (i == start || i == start + length - 1 || previousSlash)))
                {
                    return false;
                }
                previousSlash = isSlash;
            }
            return true;
        }

        /// <summary>
        /// Checks semantic-version syntax on raw bytes. The first '+' starts build metadata, and a
        /// second '+', or a '+' at either end, fails. The first '-' before it starts the
        /// pre-release. The core must be three dot-separated integers without leading zeros.
        /// Example: 1.2.3-rc.1+007 passes, while 1.02.3 and 1.2.3-01 fail.
        /// </summary>
        private static bool IsValidOwnedSemanticVersion(byte[] bytes, int offset, int length)
        {
            int prerelease = -1, build = -1;
            for (int i = 0; i < length; i++)
            {
                byte value = bytes[offset + i];
                if (value > 127) return false;
                if (value == (byte)'+')
                {
                    if (build >= 0 || i == 0 || i == length - 1) return false;
                    build = i;
                }
                else if (value == (byte)'-' && prerelease < 0 && build < 0)
                {
                    prerelease = i;
                }
            }

            // The core ends at the pre-release or build marker, whichever comes first, or at the
            // end.
            int coreEnd = build >= 0 ? build : prerelease >= 0 ? prerelease : length;
            int firstDot = -1, secondDot = -1;
            for (int i = 0; i < coreEnd; i++)
            {
                if (bytes[offset + i] != (byte)'.') continue;
                if (firstDot < 0) firstDot = i;
                else if (secondDot < 0) secondDot = i;
                else return false;
            }
            // Both dots must lie strictly inside the core, with at least one byte between them and
            // after the second. In 10.2.3 the dots are at 2 and 4 with coreEnd 6.
            if (firstDot <= 0 || secondDot <= firstDot + 1 || secondDot >= coreEnd - 1) return false;

            if (!TryParseCoreIntBytes(bytes, offset, firstDot)
                || !TryParseCoreIntBytes(bytes, offset + firstDot + 1, secondDot - firstDot - 1)
                || !TryParseCoreIntBytes(bytes, offset + secondDot + 1, coreEnd - secondDot - 1))
                return false;

            if (prerelease >= 0)
            {
                // The pre-release runs up to the build marker or the end and must be non-empty.
                int remaining = (build >= 0 ? build : length) - prerelease - 1;
                if (remaining <= 0 || !IsValidSemVerIdentifiersBytes(bytes, offset + prerelease + 1, remaining, rejectLeadingZeroNumeric: true))
                    return false;
            }
            if (build >= 0)
            {
                int remaining = length - build - 1;
                if (remaining <= 0 || !IsValidSemVerIdentifiersBytes(bytes, offset + build + 1, remaining, rejectLeadingZeroNumeric: false))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects empty input, a leading zero on more than one digit, non-digits and values above
        /// int.MaxValue, so 2147483648 fails.
        /// </summary>
        private static bool TryParseCoreIntBytes(byte[] bytes, int start, int length)
        {
            if (length <= 0 || (length > 1 && bytes[start] == (byte)'0')) return false;
            long parsed = 0;
            for (int i = 0; i < length; i++)
            {
                byte value = bytes[start + i];
                if (value < (byte)'0' || value > (byte)'9') return false;
                parsed = (parsed * 10L) + (value - (byte)'0');
                if (parsed > int.MaxValue) return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on '.' and requires each identifier to be non-empty and made of ASCII letters,
        /// digits or '-'. The loop runs one past the end so the last identifier is checked too.
        /// </summary>
        private static bool IsValidSemVerIdentifiersBytes(byte[] bytes, int start, int length, bool rejectLeadingZeroNumeric)
        {
            int identifierStart = start;
            for (int cursor = start; cursor <= start + length; cursor++)
            {
                if (cursor != start + length && bytes[cursor] != (byte)'.') continue;
                int identifierLength = cursor - identifierStart;
                if (identifierLength <= 0) return false;
                bool numeric = true;
                for (int i = identifierStart; i < cursor; i++)
                {
                    byte value = bytes[i];
                    bool digit = value >= (byte)'0' && value <= (byte)'9';
                    bool alphanumeric = value >= (byte)'a' && value <= (byte)'z'
                        || value >= (byte)'A' && value <= (byte)'Z'
                        || value == (byte)'-';
                    if (!digit && !alphanumeric) return false;
                    if (!digit) numeric = false;
                }
                // Only pre-release numeric identifiers reject leading zeros; build identifiers
                // keep them.
                if (rejectLeadingZeroNumeric && numeric && identifierLength > 1 && bytes[identifierStart] == (byte)'0') return false;
                identifierStart = cursor + 1;
            }
            return true;
        }

        /// <summary>
        /// Identity token for legacy capture packages. Adopting a baseline replaces it. That both
        /// reveals an adoption that happened during a capture and makes older packages fail
        /// ValidateCaptureOwnership.
        /// </summary>
        private object _captureProducer = new object();
        /// <summary>
        /// Legacy baseline: the latest saved or restored snapshot for each chunk. Captures copy it
        /// and overlay the dirty chunks.
        /// </summary>
        private Dictionary<ChunkCoord, WorldChunkSnapshot> _snapshots = new Dictionary<ChunkCoord, WorldChunkSnapshot>();
        /// <summary>
        /// Legacy baseline crops, copied into each legacy image.
        /// </summary>
        private CropState[] _crops = Array.Empty<CropState>();

        /// <summary>
        /// Builds a legacy-mode service. Owned mode comes only from the Reserve factories, which
        /// set the budget fields through an object initializer.
        /// </summary>
        public OfflineWorldSaveService(AtomicWorldSaveStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        internal bool IsOwnedMode { get { return _ownedBudget != null; } }

        /// <summary>
        /// Owned services scan the baseline rows and legacy services look up the snapshot
        /// dictionary. Both throw before any baseline exists.
        /// </summary>
        internal bool ContainsBaselineChunk(ChunkCoord chunk)
        {
            if (_ownedBudget != null) return OwnedContainsBaseline(chunk);
            if (!_hasBaselineFamily) throw new InvalidOperationException("The save baseline has not been seeded.");
            return _snapshots.ContainsKey(chunk);
        }

        /// <summary>
        /// Legacy returns true for any schema WorldSaveHeader calls generation-aware. Owned
        /// requires schema 7 with recorded provenance.
        /// </summary>
        internal bool TryGetBaselineGenerationProvenance(out WorldGenerationProvenance provenance)
        {
            if (_ownedBudget != null) return OwnedTryGetBaselineGenerationProvenance(out provenance);
            provenance = default;
            if (!_hasBaselineFamily || !WorldSaveHeader.IsGenerationAwareSchema(_baselineSchemaVersion)) return false;
            provenance = _baselineGenerationProvenance;
            return true;
        }

        /// <summary>
        /// Captures with the baseline's own schema and provenance. When farming is given, the image
        /// is rebuilt with the authority's active crops, sorted by ID, in place of the baseline
        /// crops. The package is reissued with the current producer token, so it still passes the
        /// ownership check.
        /// </summary>
        internal WorldSaveCapturePackage PrepareCurrentBaselineCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags, FarmingAuthority? farming = null)
        {
            RequireLegacySaveMode();
            if (!_hasBaselineFamily) throw new InvalidOperationException("The save baseline has not been seeded.");
            WorldSaveCapturePackage package = WorldSaveHeader.IsGenerationAwareSchema(_baselineSchemaVersion)
                ? PrepareGenerationAwareCapture(gamePackId, gamePackVersion, packSetHash, content, _baselineGenerationProvenance, backend, revisions, flags)
                : PrepareCapture(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags);
            if (farming == null) return package;
            var activeCrops = new List<CropState>(farming.ActiveCrops);
            activeCrops.Sort((left, right) => left.Id.CompareTo(right.Id));
            WorldSaveImage image = package.Image;
            WorldSaveImage rebuilt = image.HasGenerationProvenance
                ? new WorldSaveImage(image.Header, image.GenerationProvenance, image.Chunks, CopyCrops(activeCrops), (IEnumerable<GatheringNodeSaveState>?)null)
                : new WorldSaveImage(image.Header, image.Chunks, CopyCrops(activeCrops), (IEnumerable<GatheringNodeSaveState>?)null);
            var captured = new WorldChunkSnapshot[package.Captured.Count];
            for (int i = 0; i < captured.Length; i++) captured[i] = package.Captured[i];
            return new WorldSaveCapturePackage(rebuilt, captured, _captureProducer);
        }

        /// <summary>
        /// Legacy path: prepares, saves and commits under one mutation scope. Owned path: routes to
        /// PrepareOwnedCapture with these flags, which must be ChunkPayloadFlags.None, because
        /// owned capture refuses any other flags and the default here is not None. The view is
        /// disposed even when saving throws.
        /// </summary>
        public void CaptureDirtyAndSave(
            string path, ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels)
        {
            if (_ownedBudget != null)
            {
                OwnedCaptureView capture = PrepareOwnedCapture(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags, default);
                try { SaveOwnedCapture(path, capture, default); }
                finally { capture.Dispose(); }
                return;
            }
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            using (ChunkRevisionStore.MutationScope mutation = revisions.EnterMutation())
            {
                // The scope reports IsEntered false when mutations are reserved elsewhere, and the
                // save does not proceed.
                if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
                WorldSaveCapturePackage package = PrepareCapture(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags);
                _store.Save(path, package.Image);
                CommitCapture(package, revisions);
            }
        }

        public WorldSaveCapturePackage PrepareCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels)
        {
            // Schema 6 legacy capture. ValidateCaptureFamily allows it over a schema 6 or schema 4
            // baseline.
            RequireLegacySaveMode();
            ValidateCaptureFamily(6, default, hasGenerationProvenance: false);
            return PrepareCaptureInternal(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags, default, hasGenerationProvenance: false);
        }

        /// <summary>
        /// Schema 7 legacy capture. The provenance must be valid, resolve against the content and,
        /// if a baseline exists, equal the baseline's.
        /// </summary>
        public WorldSaveCapturePackage PrepareGenerationAwareCapture(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels)
        {
            RequireLegacySaveMode();
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (!generationProvenance.IsValid) throw new ArgumentException("Valid generation provenance is required.", nameof(generationProvenance));
            generationProvenance.ResolveTemplate(content);
            ValidateCaptureFamily(7, generationProvenance, hasGenerationProvenance: true);
            return PrepareCaptureInternal(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags, generationProvenance, hasGenerationProvenance: true);
        }

        /// <summary>
        /// Captures dirty chunks and lays them over a copy of the baseline dictionary, leaving
        /// _snapshots unchanged until commit. Funded revision stores go through the borrowed dirty
        /// snapshot. Otherwise the dirty list and revisions are read before and after capture. Any
        /// difference, or a producer token replaced in between, throws so the caller retries.
        /// </summary>
        private WorldSaveCapturePackage PrepareCaptureInternal(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags, WorldGenerationProvenance generationProvenance, bool hasGenerationProvenance)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (backend == null) throw new ArgumentNullException(nameof(backend));
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            if (revisions.IsFundedDirectory)
                return PrepareCaptureFromDirtyLoan(gamePackId, gamePackVersion, packSetHash, content, backend, revisions, flags, generationProvenance, hasGenerationProvenance);
            object producer = _captureProducer;
            IReadOnlyList<ChunkCoord> dirty = revisions.CaptureDirty();
            uint[] capturedRevisions = new uint[dirty.Count];
            for (int i = 0; i < dirty.Count; i++) capturedRevisions[i] = revisions.GetRevision(dirty[i]);
            var captured = new WorldChunkSnapshot[dirty.Count];
            // The copy keeps the baseline untouched if capture fails or the package is never
            // committed.
            var snapshots = new Dictionary<ChunkCoord, WorldChunkSnapshot>(_snapshots);
            for (int i = 0; i < dirty.Count; i++)
            {
                ChunkCoord chunk = dirty[i];
                VoxelBackendResult result = backend.CaptureChunk(chunk, out byte[] payload);
                if (!result.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend capture failed for {chunk}: {result.Code}: {result.Message}");
                WorldChunkSnapshot snapshot;
                // A payload lent by a backend that implements IChunkCapturedPayloadOwner is handed
                // back once the snapshot is built, even if building throws.
                try { snapshot = new WorldChunkSnapshot(chunk, capturedRevisions[i], flags, payload); }
                finally { (backend as IChunkCapturedPayloadOwner)?.ReleaseCapturedChunk(payload); }
                captured[i] = snapshot;
                snapshots[chunk] = snapshot;
            }
            IReadOnlyList<ChunkCoord> after = revisions.CaptureDirty();
            // A replaced producer token means a baseline was adopted during capture, which makes
            // the overlay base out of date.
            bool changed = producer != _captureProducer || after.Count != dirty.Count;
            for (int i = 0; !changed && i < dirty.Count; i++)
                changed = after[i] != dirty[i] || revisions.GetRevision(dirty[i]) != capturedRevisions[i];
            if (changed) throw new WorldSaveException(WorldSaveError.IoFailure, "World state changed during capture; retry with a fresh snapshot.");
            WorldSaveHeader header = new(hasGenerationProvenance ? (ushort)7 : (ushort)6, gamePackId, gamePackVersion, packSetHash, content.MappingHash, content.ContentHash);
            WorldSaveImage image = hasGenerationProvenance
                ? new WorldSaveImage(header, generationProvenance, snapshots.Values, CopyCrops(_crops), (IEnumerable<GatheringNodeSaveState>?)null)
                : new WorldSaveImage(header, snapshots.Values, CopyCrops(_crops), (IEnumerable<GatheringNodeSaveState>?)null);
            return new WorldSaveCapturePackage(image, captured, _captureProducer);
        }

        /// <summary>
        /// Funded-directory variant. The dirty set and revisions come from one borrowed snapshot,
        /// and a stable capture scope is held throughout. The backend must be an
        /// InMemoryVoxelBackend, or the cast throws. IsCurrent takes the place of the
        /// before-and-after list comparison.
        /// </summary>
        private WorldSaveCapturePackage PrepareCaptureFromDirtyLoan(
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions,
            ChunkPayloadFlags flags, WorldGenerationProvenance provenance, bool hasGenerationProvenance)
        {
            using (ChunkRevisionStore.DirtyCaptureSnapshot dirty = revisions.BorrowDirtyCapture())
            {
                dirty.RequireBackend(backend);
                InMemoryVoxelBackend.StableCaptureScope stable = default;
                VoxelBackendResult borrow = ((InMemoryVoxelBackend)backend).TryBorrowStableCapture(ref stable);
                if (!borrow.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend capture failed: {borrow.Code}: {borrow.Message}");
                using (stable)
                {
                    object producer = _captureProducer;
                    var captured = new WorldChunkSnapshot[dirty.Count];
                    var snapshots = new Dictionary<ChunkCoord, WorldChunkSnapshot>(_snapshots);
                    for (int i = 0; i < dirty.Count; i++)
                    {
                        ChunkCoord chunk = dirty.Coordinate(i);
                        VoxelBackendResult result = backend.CaptureChunk(chunk, out byte[] payload);
                        if (!result.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend capture failed for {chunk}: {result.Code}: {result.Message}");
                        WorldChunkSnapshot snapshot;
                        try { snapshot = new WorldChunkSnapshot(chunk, dirty.Revision(i), flags, payload); }
                        finally { ((IChunkCapturedPayloadOwner)backend).ReleaseCapturedChunk(payload); }
                        captured[i] = snapshot;
                        snapshots[chunk] = snapshot;
                    }
                    if (producer != _captureProducer || !dirty.IsCurrent())
                        throw new WorldSaveException(WorldSaveError.IoFailure, "World state changed during capture; retry with a fresh snapshot.");
                    WorldSaveHeader header = new(hasGenerationProvenance ? (ushort)7 : (ushort)6, gamePackId, gamePackVersion, packSetHash, content.MappingHash, content.ContentHash);
                    WorldSaveImage image = hasGenerationProvenance
                        ? new WorldSaveImage(header, provenance, snapshots.Values, CopyCrops(_crops), (IEnumerable<GatheringNodeSaveState>?)null)
                        : new WorldSaveImage(header, snapshots.Values, CopyCrops(_crops), (IEnumerable<GatheringNodeSaveState>?)null);
                    return new WorldSaveCapturePackage(image, captured, _captureProducer);
                }
            }
        }

        /// <summary>
        /// Commits a package using its own image as the published one.
        /// </summary>
        public void CommitCapture(WorldSaveCapturePackage package, ChunkRevisionStore revisions)
        {
            RequireLegacySaveMode();
            if (package == null) throw new ArgumentNullException(nameof(package));
            CommitPublishedCapture(package, package.Image, revisions);
        }

        /// <summary>
        /// Encodes the published image and decodes it again to form the next baseline, and checks
        /// that it matches the package's content and generation contract. It then adopts it and
        /// marks the captured revisions saved, all inside a mutation scope.
        /// </summary>
        public void CommitPublishedCapture(WorldSaveCapturePackage package, WorldSaveImage publishedWorld, ChunkRevisionStore revisions)
        {
            RequireLegacySaveMode();
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            using (ChunkRevisionStore.MutationScope mutation = revisions.EnterMutation())
            {
                if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
                if (package == null) throw new ArgumentNullException(nameof(package));
                ValidateCaptureOwnership(package);
                if (publishedWorld == null) throw new ArgumentNullException(nameof(publishedWorld));
                CommitPreparedCapture(package, PreparePublishedBaseline(WorldSaveCodec.Encode(publishedWorld)), revisions);
            }
        }

        internal static PreparedBaseline PreparePublishedBaseline(byte[] encodedWorld)
        {
            return new PreparedBaseline(encodedWorld);
        }

        internal void CommitPreparedCapture(WorldSaveCapturePackage package, PreparedBaseline baseline, ChunkRevisionStore revisions)
        {
            CommitPreparedCapture(package, baseline, revisions, null);
        }

        /// <summary>
        /// With a template lease, the mutation scope and every MarkSaved call go through that
        /// lease. Otherwise the ordinary scope is used. Adoption happens before any revision is
        /// marked saved.
        /// </summary>
        internal void CommitPreparedCapture(WorldSaveCapturePackage package, PreparedBaseline baseline, ChunkRevisionStore revisions, ChunkRevisionStore.TemplateMutationLease? lease)
        {
            RequireLegacySaveMode();
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            using (ChunkRevisionStore.MutationScope mutation = lease == null ? revisions.EnterMutation() : revisions.EnterMutation(lease))
            {
                if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
                ValidateCaptureOwnership(package);
                if (baseline == null) throw new ArgumentNullException(nameof(baseline));
                // The decoded baseline must carry the same header and provenance as the captured
                // image.
                baseline.ValidateAgainst(package.Image);
                // Adoption replaces the producer token, so this package, and any other from
                // before, can no longer be committed.
                baseline.AdoptInto(this);
                for (int i = 0; i < package.Captured.Count; i++)
                {
                    WorldChunkSnapshot snapshot = package.Captured[i];
                    if (lease == null) revisions.MarkSaved(snapshot.Chunk, snapshot.Revision);
                    else revisions.MarkSaved(snapshot.Chunk, snapshot.Revision, lease);
                }
            }
        }

        internal void ValidateCaptureOwnership(WorldSaveCapturePackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (!package.IsProducedBy(_captureProducer))
                throw new ArgumentException("The world capture package was produced by a different save service.", nameof(package));
        }

        /// <summary>
        /// Adopts a restored image as the baseline without touching the backend or the revisions.
        /// </summary>
        public void SeedRestoredBaseline(WorldSaveImage restoredWorld)
        {
            RequireLegacySaveMode();
            if (restoredWorld == null) throw new ArgumentNullException(nameof(restoredWorld));
            PreparePublishedBaseline(WorldSaveCodec.Encode(restoredWorld)).AdoptInto(this);
        }

        private static CropState[] CopyCrops(WorldSaveImage source)
        {
            return CopyCrops(source.Crops);
        }

        /// <summary>
        /// Copies each crop into a new CropState, including AcceptedCareInStage.
        /// </summary>
        private static CropState[] CopyCrops(IReadOnlyList<CropState> source)
        {
            CropState[] result = new CropState[source.Count];
            for (int i = 0; i < result.Length; i++)
            {
                CropState crop = source[i];
                result[i] = new CropState(crop.Id, crop.Owner, crop.Address, crop.Crop, crop.Stage, crop.StageStartedTick,
                    crop.CareAccepted, crop.Quality, crop.CareCount, crop.WorkOrderId, crop.AcceptedCareInStage);
            }
            return result;
        }

        /// <summary>
        /// Loads a save and checks compatibility. Incompatibility throws InvalidFormat with the
        /// error in the message. Nothing is applied until CommitRestore.
        /// </summary>
        public WorldRestorePackage PrepareRestore(
            string path, ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash, FrozenContentRegistry content)
        {
            RequireLegacySaveMode();
            WorldRestorePackage package = _store.Load(path);
            WorldSaveCompatibilityError error = WorldSaveCompatibility.Validate(package.Image.Header, expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content);
            if (error != WorldSaveCompatibilityError.None)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Save compatibility check failed: {error}.");
            return package;
        }

        /// <summary>
        /// Loads a save and checks it with the generation-aware rules against the expected world
        /// ID. Nothing is applied until CommitRestore.
        /// </summary>
        public WorldRestorePackage PrepareGenerationAwareRestore(
            string path, WorldId expectedWorldId, ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash, FrozenContentRegistry content)
        {
            RequireLegacySaveMode();
            WorldRestorePackage package = _store.Load(path);
            WorldSaveCompatibilityError error = WorldSaveCompatibility.ValidateGenerationAware(package.Image, expectedWorldId, expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content);
            if (error != WorldSaveCompatibilityError.None)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Generation-aware save compatibility check failed: {error}.");
            return package;
        }

        /// <summary>
        /// Applies every chunk to the backend first, then rebuilds the baseline dictionary and
        /// restores revisions, then adopts the crops and the family. _snapshots is cleared only
        /// after the chunk loop, so a backend failure leaves the previous baseline dictionary in
        /// place.
        /// </summary>
        public void CommitRestore(WorldRestorePackage package, IVoxelBackend backend, ChunkRevisionStore revisions)
        {
            RequireLegacySaveMode();
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            using (ChunkRevisionStore.MutationScope mutation = revisions.EnterMutation())
            {
                if (!mutation.IsEntered) throw new InvalidOperationException("Chunk mutations are reserved.");
                if (package == null) throw new ArgumentNullException(nameof(package));
                if (backend == null) throw new ArgumentNullException(nameof(backend));
                for (int i = 0; i < package.Image.Chunks.Count; i++)
                {
                    WorldChunkSnapshot snapshot = package.Image.Chunks[i];
                    VoxelBackendResult result = backend.ApplyVerifiedChunk(snapshot.Chunk, snapshot.CopyPayload());
                    if (!result.IsSuccess) throw new WorldSaveException(WorldSaveError.IoFailure, $"Backend restore failed for {snapshot.Chunk}: {result.Code}: {result.Message}");
                }
                _snapshots.Clear();
                for (int i = 0; i < package.Image.Chunks.Count; i++)
                {
                    WorldChunkSnapshot snapshot = package.Image.Chunks[i];
                    _snapshots.Add(snapshot.Chunk, snapshot);
                    revisions.RestoreRevision(snapshot.Chunk, snapshot.Revision, false);
                }
                _crops = CopyCrops(package.Image);
                AdoptBaselineFamily(package.Image);
            }
        }

        /// <summary>
        /// Without a baseline any schema is allowed. Otherwise the schema must match, apart from
        /// the accepted changes from 4 to 6 and from 5 to 7. A generation-aware capture must also
        /// carry the baseline's provenance.
        /// </summary>
        private void ValidateCaptureFamily(ushort requestedSchemaVersion, WorldGenerationProvenance requestedProvenance, bool hasGenerationProvenance)
        {
            if (!_hasBaselineFamily) return;
            bool migration = (_baselineSchemaVersion == 4 && requestedSchemaVersion == 6) || (_baselineSchemaVersion == 5 && requestedSchemaVersion == 7);
            if (_baselineSchemaVersion != requestedSchemaVersion && !migration)
                throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"World save baseline schema v{_baselineSchemaVersion} cannot be captured as schema v{requestedSchemaVersion} without explicit migration.");
            if (hasGenerationProvenance && _baselineGenerationProvenance != requestedProvenance)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "World generation provenance cannot change while capturing an existing save baseline.");
        }

        private void AdoptBaselineFamily(WorldSaveImage image)
        {
            _hasBaselineFamily = true;
            _baselineSchemaVersion = image.Header.SchemaVersion;
            _baselineGenerationProvenance = image.HasGenerationProvenance ? image.GenerationProvenance : default;
        }

        /// <summary>
        /// Every header field, and the presence and value of provenance, must be equal between the
        /// captured and published images.
        /// </summary>
        private static void ValidatePublishedCaptureContract(WorldSaveImage captured, WorldSaveImage published)
        {
            WorldSaveHeader capturedHeader = captured.Header;
            WorldSaveHeader publishedHeader = published.Header;
            if (capturedHeader.SchemaVersion != publishedHeader.SchemaVersion || capturedHeader.GamePackId != publishedHeader.GamePackId
                || capturedHeader.GamePackVersion != publishedHeader.GamePackVersion || capturedHeader.PackSetHash != publishedHeader.PackSetHash
                || capturedHeader.MappingHash != publishedHeader.MappingHash || capturedHeader.ContentHash != publishedHeader.ContentHash
                || captured.HasGenerationProvenance != published.HasGenerationProvenance
                || (captured.HasGenerationProvenance && captured.GenerationProvenance != published.GenerationProvenance))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Published world does not match the capture package content and generation contract.");
        }

        /// <summary>
        /// Codec entry points held as static delegates and passed to ReadVerifiedAuxBundle.
        /// </summary>
        private static readonly Func<byte[], int, int, SHA256Managed, InventorySaveImage> DecodeOwnedInventoryDelegate = InventorySaveCodec.DecodeRange;
        private static readonly Func<byte[], int, int, SHA256Managed, ProgressionSaveImage> DecodeOwnedProgressionDelegate = ProgressionSaveCodec.DecodeRange;
        private static readonly Func<byte[], int, int, SHA256Managed, AbilitySaveImage> DecodeOwnedAbilityDelegate = AbilitySaveCodec.DecodeRange;

        /// <summary>
        /// Stored chunk row. Rows built by capture or parse each get their own payload array.
        /// </summary>
        private readonly struct OwnedRow
        {
            internal readonly ChunkCoord Chunk; internal readonly uint Revision;
            internal readonly ChunkPayloadFlags Flags; internal readonly Hash256 Hash; internal readonly byte[] Payload;
            internal OwnedRow(ChunkCoord chunk, uint revision, ChunkPayloadFlags flags, Hash256 hash, byte[] payload) { Chunk = chunk; Revision = revision; Flags = flags; Hash = hash; Payload = payload; }
        }
        /// <summary>
        /// Coordinate and revision pair, used both for MarkSaved on promotion and for the duplicate
        /// scan while parsing.
        /// </summary>
        private readonly struct CapturedRevision { internal readonly ChunkCoord Chunk; internal readonly uint Revision; internal CapturedRevision(ChunkCoord chunk, uint revision) { Chunk = chunk; Revision = revision; } }

        /// <summary>
        /// Fixed-size crop row holding the ten CropState fields that the encoder writes.
        /// </summary>
        private readonly struct OwnedCropRow
        {
            internal readonly CropInstanceId Id; internal readonly EntityId Owner;
            internal readonly VoxelAddress Address; internal readonly ContentHandle Crop;
            internal readonly CropStage Stage; internal readonly uint StageStartedTick;
            internal readonly bool CareAccepted; internal readonly CropQuality Quality;
            internal readonly int CareCount; internal readonly FarmWorkOrderId WorkOrderId;
            internal OwnedCropRow(
                CropInstanceId id, EntityId owner, VoxelAddress address, ContentHandle crop,
                CropStage stage, uint stageStartedTick, bool careAccepted, CropQuality quality,
                int careCount, FarmWorkOrderId workOrderId)
            {
                Id = id; Owner = owner; Address = address; Crop = crop; Stage = stage;
                StageStartedTick = stageStartedTick; CareAccepted = careAccepted;
                Quality = quality; CareCount = careCount; WorkOrderId = workOrderId;
            }
        }

        /// <summary>
        /// Gathering row. The definition key sits in the key bank at KeySlot * 256 for KeyLength
        /// bytes.
        /// </summary>
        private readonly struct OwnedGatheringRow
        {
            internal readonly GatheringNodeId Id;
            internal readonly int KeySlot; internal readonly int KeyLength;
            internal readonly VoxelAddress Address; internal readonly int CurrentStock;
            internal readonly uint NextRespawnTick; internal readonly EntityId ClaimedOwner;
            internal readonly uint ReservationExpiryTick;
            internal OwnedGatheringRow(
                GatheringNodeId id, int keySlot, int keyLength, VoxelAddress address, int currentStock,
                uint nextRespawnTick, EntityId claimedOwner, uint reservationExpiryTick)
            {
                Id = id; KeySlot = keySlot; KeyLength = keyLength; Address = address; CurrentStock = currentStock;
                NextRespawnTick = nextRespawnTick; ClaimedOwner = claimedOwner; ReservationExpiryTick = reservationExpiryTick;
            }
        }

        /// <summary>
        /// Zero-allocation handle to a captured original-authority
        /// candidate. The handle reads owned rows and owns one same-stack
        /// reentrancy lease.
        /// </summary>
        public readonly struct OwnedCaptureView : IDisposable
        {
            internal readonly OfflineWorldSaveService? _owner;
            internal readonly long _sequence;
            internal OwnedCaptureView(OfflineWorldSaveService owner, long sequence) { _owner = owner; _sequence = sequence; }
            /// <summary>
            /// Every view member goes through this check, so a stale view throws instead of
            /// returning rows from another capture.
            /// </summary>
            private OfflineWorldSaveService Owner {
                get
                {
                    if (_owner == null) throw new InvalidOperationException("Owned capture capability is missing.");
                    _owner.RequireOwnedView(_sequence);
                    return _owner;
                }
            }
            public int Count { get { return Owner._ownedCount; } }
            /// <summary>
            /// Indexes are checked against the candidate count, not the bank length, so slots past
            /// the count are unreachable.
            /// </summary>
            private OwnedRow Row(int index) { var owner = Owner; if ((uint)index >= (uint)owner._ownedCount) throw new ArgumentOutOfRangeException(nameof(index)); return owner._ownedNext![index]; }
            public ChunkCoord Coordinate(int index) { return Row(index).Chunk; }
            public uint Revision(int index) { return Row(index).Revision; }
            public ChunkPayloadFlags Flags(int index) { return Row(index).Flags; }
            public Hash256 PayloadHash(int index) { return Row(index).Hash; }
            public int PayloadLength(int index) { return Row(index).Payload.Length; }
            public byte PayloadByte(int index, int offset) { var row = Row(index); if ((uint)offset >= (uint)row.Payload.Length) throw new ArgumentOutOfRangeException(nameof(offset)); return row.Payload[offset]; }
            /// <summary>
            /// Disposing a default view does nothing. Otherwise release ends the candidate unless a
            /// write is in doubt.
            /// </summary>
            public void Dispose() { _owner?.ReleaseOwnedView(_sequence); }
        }

        /// <summary>
        /// A decoded baseline waiting to be adopted. It can be adopted only once.
        /// </summary>
        internal sealed class PreparedBaseline
        {
            private readonly WorldSaveImage _world;
            private readonly CropState[] _crops;
            private Dictionary<ChunkCoord, WorldChunkSnapshot>? _snapshots;

            /// <summary>
            /// The baseline is built by decoding the encoded bytes, so it holds what the codec
            /// reads back. Adding to the dictionary throws on a duplicate coordinate.
            /// </summary>
            internal PreparedBaseline(byte[] encodedWorld)
            {
                _world = WorldSaveCodec.Decode(encodedWorld);
                _crops = CopyCrops(_world);
                _snapshots = new Dictionary<ChunkCoord, WorldChunkSnapshot>(_world.Chunks.Count);
                for (int i = 0; i < _world.Chunks.Count; i++)
                {
                    WorldChunkSnapshot snapshot = _world.Chunks[i];
                    _snapshots.Add(snapshot.Chunk, snapshot);
                }
            }

            internal void ValidateAgainst(WorldSaveImage capture)
            {
                ValidatePublishedCaptureContract(capture, _world);
            }

            /// <summary>
            /// Takes the snapshot dictionary atomically, so a second adoption throws. It installs
            /// the dictionary with the crops and family, then replaces the owner's producer token.
            /// </summary>
            internal void AdoptInto(OfflineWorldSaveService owner)
            {
                if (owner == null) throw new ArgumentNullException(nameof(owner));
                owner.RequireLegacySaveMode();
                var producer = new object();
                Dictionary<ChunkCoord, WorldChunkSnapshot>? snapshots =
                    Interlocked.Exchange(ref _snapshots, null);
                if (snapshots == null)
                    throw new InvalidOperationException("The prepared save baseline has already been adopted.");
                owner._snapshots = snapshots;
                owner._crops = _crops;
                owner.AdoptBaselineFamily(_world);
                owner._captureProducer = producer;
            }
        }
        /// <summary>
        /// Header mirror whose pack ID and version text live in the identity bank. Only their
        /// lengths are kept here.
        /// </summary>
        private struct OwnedHeader
        {
            internal ushort SchemaVersion; internal int PackLength; internal int VersionLength;
            internal Hash256 PackHash; internal Hash256 MappingHash; internal Hash256 ContentHash;
        }
        /// <summary>
        /// Provenance mirror. The template key lives in the identity bank at offset 512, and only
        /// its length is kept here.
        /// </summary>
        private struct OwnedProvenance
        {
            internal ushort SchemaVersion; internal WorldId WorldId; internal int TemplateLength;
            internal Hash256 TemplateSourceHash; internal ulong Seed; internal uint GeneratorVersion; internal Hash256 ConfigHash;
        }
    }
}
