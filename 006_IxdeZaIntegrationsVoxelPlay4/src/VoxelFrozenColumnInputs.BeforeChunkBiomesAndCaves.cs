/*
 * Adds three stages to the paint installation: staging a decoded chunk image onto a detached chunk
 * before painting, installing row groups for selected biomes, and restoring captured Caves state,
 * each charged against the installation's NativeStorageBudget. Each install method follows the
 * same pattern. It checks its window, reserves or grows budget, and stages into pending fields. It
 * then checks the environment again and publishes. If it fails before publishing, it undoes its
 * charge. Once published data may be referenced, a failure instead sets _materialFaulted and keeps
 * ownership. Biome rows must exist before Caves can be installed, and installing Caves closes
 * further biome selection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelFrozenColumnInputs
    {
        /// <summary>
        /// Reflection handle for VoxelPlayEnvironment's private static biomeStartLoop; if the field
        /// cannot be found the initializer throws, so the enclosing type fails to initialize rather
        /// than running without it.
        /// </summary>
        internal static readonly FieldInfo BiomeHistoryCursor =
            typeof(VoxelPlayEnvironment)
                .GetField("biomeStartLoop", BindingFlags.Static
                    | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException(
                "Pinned native biome history field unavailable.");

        /// <summary>
        /// Associates an installation with each TerrainDefaultGenerator; ConditionalWeakTable keys
        /// do not keep the generator alive, so an entry goes away with its generator.
        /// </summary>
        private static readonly ConditionalWeakTable<TerrainDefaultGenerator, PaintNumericInstallation>
            PaintInstallations = new ConditionalWeakTable<TerrainDefaultGenerator, PaintNumericInstallation>();
        /// <summary>
        /// Handles to private VoxelPlay fields, resolved once through Field and shared by every
        /// installation; the names must match the VoxelPlay members exactly.
        /// </summary>
        private static readonly FieldInfo PaintEnvironment = Field(
            typeof(VoxelPlayTerrainGenerator), "env");
        private static readonly FieldInfo PaintWorld = Field(
            typeof(VoxelPlayTerrainGenerator), "world");
        private static readonly FieldInfo PaintMainThread = Field(
            typeof(VoxelPlayEnvironment), "mainThread");
        private static readonly FieldInfo PaintTerrainShore = Field(
            typeof(TerrainDefaultGenerator), "paintShore");
        private static readonly FieldInfo PaintGeneration = Field(
            typeof(TerrainDefaultGenerator), "generation");
        private static readonly FieldInfo PaintTreeFirst = Field(
            typeof(VoxelPlayEnvironment), "treeRequestFirst");
        private static readonly FieldInfo PaintTreeLast = Field(
            typeof(VoxelPlayEnvironment), "treeRequestLast");
        private static readonly FieldInfo PaintVegetationFirst = Field(
            typeof(VoxelPlayEnvironment), "vegetationRequestFirst");
        private static readonly FieldInfo PaintVegetationLast = Field(
            typeof(VoxelPlayEnvironment), "vegetationRequestLast");
        private static readonly FieldInfo PaintDeferredVegetation = Field(
            typeof(VoxelPlayEnvironment), "pendingDeferredVegetationCount");
        private static readonly FieldInfo PaintPendingWrites = Field(
            typeof(VoxelPlayEnvironment), "pendingDeferredVoxelWrites");
        private static readonly FieldInfo PaintTreeRefresh = Field(
            typeof(VoxelPlayEnvironment), "treeChunkRefreshRequests");
        private static readonly FieldInfo PaintVegetationRefresh = Field(
            typeof(VoxelPlayEnvironment), "vegetationChunkRefreshRequests");

        internal sealed partial class PaintNumericInstallation
        {
            /// <summary>
            /// Owner record for the chunk staged by InstallInitializedBeforeChunkInputs, holding
            /// the chunk, its captured position, the prepared containers, the resident handle and
            /// the metadata reservation.
            /// </summary>
            private BeforeChunk _beforeChunk;
            /// <summary>
            /// Metadata reservation with no owner record: set briefly while reserving, and again by
            /// ClearRetiredBeforeChunk just before disposal, so a failed Dispose leaves it visible
            /// and blocks new staging and painting.
            /// </summary>
            private IDisposable _beforeChunkPendingMetadata;
            /// <summary>
            /// True only while InstallInitializedBeforeChunkInputs runs; its finally block resets
            /// it.
            /// </summary>
            private bool _beforeChunkBusy;
            /// <summary>
            /// Set once a staged chunk passed every check; after that, a null _beforeChunk makes
            /// RequireBeforeChunkPaint throw instead of allowing ordinary painting.
            /// </summary>
            private bool _beforeChunkClaimed;

            /// <summary>
            /// Confirms the parent-height paint state and that the caller's budget is this
            /// installation's own instance, compared by reference, so the source and this child
            /// charge the same ledger.
            /// </summary>
            internal void RequireBeforeChunkSourceBudget(NativeStorageBudget budget)
            {
                RequireParentHeightPaint(_environment);
                if (!ReferenceEquals(_budget, budget))
                {
                    throw new InvalidOperationException(
                        "Before-paint source and child require the same storage budget.");
                }
            }

            /// <summary>
            /// Stages a decoded chunk image onto a detached regular chunk before painting. The lane
            /// must be empty: not busy, unclaimed, with no owner or pending metadata. The chunk
            /// must pass RequireBeforeChunkTarget and have no property or micro containers. On
            /// success the chunk holds the prepared containers and the captured smooth and
            /// above-surface flags, and the owner is marked Installed for RequireBeforeChunkPaint.
            /// </summary>
            internal void InstallInitializedBeforeChunkInputs(
                VoxelChunk chunk,
                byte[] payload,
                bool capturedSmooth,
                bool capturedAbove)
            {
                RequireParentHeightPaint(_environment);
                if (_beforeChunkBusy || _beforeChunkClaimed ||
                    _beforeChunk != null || _beforeChunkPendingMetadata != null)
                {
                    throw new InvalidOperationException(
                        "A before-chunk preparation already owns this paint lane.");
                }
                RequireBeforeChunkTarget(chunk);
                if (chunk.voxelsProperties != null || chunk.microVoxels != null)
                {
                    throw new InvalidOperationException(
                        "Before-chunk target requires null property and micro containers.");
                }
                if (_nativeContext.Codec == null)
                {
                    throw new InvalidOperationException(
                        "Terminal native codec binding is unavailable.");
                }
                // Fixed metadata charge; the layout check below requires the BeforeChunkPayload
                // size plus 80 bytes to fit in 512, and fails before any reservation if it does
                // not.
                const long beforeChunkMetadataBytes = 4096L;
                if (UnsafeUtility.SizeOf<BeforeChunkPayload>() + 80 > 512)
                {
                    throw new InvalidOperationException(
                        "Before-chunk metadata exceeds its paid layout.");
                }
                // Set before the first reservation so RequireBeforeChunkPaint and
                // RequireBeforeChunkRetired reject the lane for calls made while staging.
                _beforeChunkBusy = true;
                try
                {
                    // The reservation lands in the pending slot first and moves into the owner
                    // record right after the record exists, so one field owns it at each point and
                    // cleanup disposes it once.
                    _beforeChunkPendingMetadata = _budget.ReserveAuthorityProof(
                        beforeChunkMetadataBytes);
                    _beforeChunk = new BeforeChunk
                    {
                        Chunk = chunk,
                        Position = chunk.position
                    };
                    _beforeChunk.Metadata = _beforeChunkPendingMetadata;
                    _beforeChunkPendingMetadata = null;
                    // Decoding and materialization run inside a stable decode scope tied to this
                    // budget.
                    using (NativeStableDecodeScope.Enter(_budget, null))
                    {
                        VoxelPlay4ChunkCodec.StableChunkImage image =
                            VoxelPlay4ChunkCodec.DecodeStable(payload);
                        // Only plain voxel data is accepted; a non-empty property or micro graph
                        // throws, matching the empty-container requirement on the target.
                        if (image.Properties.Count != 0 ||
                            image.Micro.Count != 0)
                        {
                            throw new InvalidOperationException(
                                "Before-chunk source requires empty property and micro graphs.");
                        }
                        RequireBeforeChunkBindings(image);
                        VoxelPlay4ChunkCodec.PreparedChunk prepared;
                        IDisposable resident;
                        // Materialization charges the budget and returns a resident handle that
                        // the owner keeps until ClearRetiredBeforeChunk disposes it.
                        prepared = _nativeContext.Codec.MaterializePaid(
                            image,
                            _budget,
                            out resident);
                        _beforeChunk.Prepared = prepared;
                        _beforeChunk.Resident = resident;
                        // Everything is checked again after materialization: the environment, the
                        // target, the captured position and the bindings must be unchanged, or
                        // staging aborts before the chunk is touched.
                        RequireParentHeightPaint(_environment);
                        RequireBeforeChunkTarget(chunk);
                        if (!SamePosition(chunk.position, _beforeChunk.Position) ||
                            chunk.voxelsProperties != null ||
                            chunk.microVoxels != null)
                        {
                            throw new InvalidOperationException(
                                "Before-chunk target changed during staging.");
                        }
                        RequireBeforeChunkBindings(image);
                        // MayReference is raised before ApplyPrepared writes the containers into
                        // the chunk; from here on a failure leaves the prepared arrays in place
                        // and the catch block sets _materialFaulted instead of freeing them.
                        _beforeChunkClaimed = true;
                        _beforeChunk.MayReference = true;
                        VoxelPlay4ChunkCodec.ApplyPrepared(chunk, prepared);
                        chunk.hasSmoothCandidate = capturedSmooth;
                        chunk.isAboveSurface = capturedAbove;
                        _beforeChunk.Installed = true;
                    }
                }
                catch (Exception exception)
                {
                    // Two recovery paths. If the chunk may already reference prepared data, only
                    // _materialFaulted is set and the owner stays. Otherwise
                    // ClearRetiredBeforeChunk releases containers, resident handle and metadata,
                    // and a cleanup failure is raised together with the original one. In all cases
                    // the exception propagates.
                    if (_beforeChunk != null && _beforeChunk.MayReference)
                    {
                        _materialFaulted = true;
                    }
                    else
                    {
                        try
                        {
                            ClearRetiredBeforeChunk();
                            _beforeChunk = null;
                        }
                        catch (Exception cleanupFault)
                        {
                            _materialFaulted = true;
                            throw new AggregateException(
                                "Before-chunk staging retained cleanup ownership.",
                                exception,
                                cleanupFault);
                        }
                    }
                    throw;
                }
                finally
                {
                    _beforeChunkBusy = false;
                }
            }

            /// <summary>
            /// Each content key in the image must resolve through the codec to a definition whose
            /// index is above 2, lies inside voxelDefinitions and points back to that same
            /// instance. Example: a definition with index 7 passes only if voxelDefinitions[7] is
            /// that object.
            /// </summary>
            private void RequireBeforeChunkBindings(VoxelPlay4ChunkCodec.StableChunkImage image)
            {
                foreach (ContentKey key in image.ContentKeys)
                {
                    VoxelDefinition target = _nativeContext.Codec.RequirePaintBinding(key);
                    if (target == null || target.index <= 2 ||
                        _environment.voxelDefinitions == null ||
                        target.index >= _environment.voxelDefinitions.Length ||
                        !ReferenceEquals(
                            _environment.voxelDefinitions[target.index],
                            target))
                    {
                        throw new InvalidOperationException(
                            "Before-chunk codec native index binding changed.");
                    }
                }
            }
            /// <summary>
            /// Compares coordinates with double.Equals, which treats two NaNs as equal, unlike ==;
            /// targets are already required to be finite.
            /// </summary>
            private static bool SamePosition(Vector3d left, Vector3d right)
            {
                return left.x.Equals(right.x) && left.y.Equals(right.y) && left.z.Equals(right.z);
            }

            /// <summary>
            /// A valid target is owned by the world and has exactly 4096 voxel entries. It must not
            /// be populated, modified or a cloud chunk, and its position must be finite. It must
            /// also be detached: GetChunk at its position without creating must not return this
            /// same chunk.
            /// </summary>
            private void RequireBeforeChunkTarget(VoxelChunk chunk)
            {
                if (chunk == null ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(_environment.world, chunk) ||
                    chunk.voxels == null || chunk.voxels.Length != 4096 ||
                    chunk.isPopulated || chunk.modified || chunk.isCloud ||
                    !FiniteBeforeChunkPosition(chunk.position) ||
                    ReferenceEquals(
                        _environment.GetChunk(chunk.position, false),
                        chunk))
                {
                    throw new InvalidOperationException(
                        "Before-chunk painting requires an owned detached unpopulated regular chunk.");
                }
            }

            /// <summary>
            /// Rejects NaN and both infinities on every axis, keeping non-finite coordinates away
            /// from SamePosition and GetChunk.
            /// </summary>
            private static bool FiniteBeforeChunkPosition(Vector3d position)
            {
                return !double.IsNaN(position.x) && !double.IsInfinity(position.x) &&
                    !double.IsNaN(position.y) && !double.IsInfinity(position.y) &&
                    !double.IsNaN(position.z) && !double.IsInfinity(position.z);
            }

            /// <summary>
            /// Gate called before painting a chunk. With no owner and no claim it returns, so
            /// ordinary painting proceeds. With a claim but no owner, the installed chunk has been
            /// retired and painting is refused. With an owner, the chunk must be that installed
            /// one, still a valid target at its captured position, and its voxel, property and
            /// micro containers must still be the exact prepared instances.
            /// </summary>
            internal void RequireBeforeChunkPaint(VoxelChunk chunk)
            {
                if (_beforeChunkBusy || _beforeChunkPendingMetadata != null)
                {
                    throw new InvalidOperationException(
                        "Before-chunk preparation is busy or pending cleanup.");
                }
                BeforeChunk owner = _beforeChunk;
                if (owner == null)
                {
                    if (_beforeChunkClaimed)
                    {
                        throw new InvalidOperationException(
                            "Installed before-chunk is retired or awaiting cleanup.");
                    }
                    return;
                }
                if (!owner.Installed || !ReferenceEquals(chunk, owner.Chunk))
                {
                    throw new InvalidOperationException(
                        "Paint target differs from the installed before-chunk.");
                }
                RequireBeforeChunkTarget(chunk);
                if (!SamePosition(chunk.position, owner.Position) ||
                    owner.Prepared == null ||
                    !ReferenceEquals(chunk.voxels, owner.Prepared.Voxels) ||
                    !ReferenceEquals(chunk.voxelsProperties,
                        owner.Prepared.Properties) ||
                    !ReferenceEquals(chunk.microVoxels,
                        owner.Prepared.MicroVoxels))
                {
                    throw new InvalidOperationException(
                        "Installed before-chunk position or resident containers changed.");
                }
            }

            /// <summary>
            /// Refuses storage release while staging runs or while an installed owner may still be
            /// referenced by a live chunk; the owner's Chunk reference must be dropped first.
            /// </summary>
            private void RequireBeforeChunkRetired()
            {
                if (_beforeChunkBusy)
                {
                    throw new InvalidOperationException(
                        "Before-chunk preparation is busy.");
                }
                if (_beforeChunk != null && _beforeChunk.MayReference &&
                    _beforeChunk.Chunk != null)
                {
                    throw new InvalidOperationException(
                        "Installed before-chunk must finish Unity destruction before any storage release.");
                }
            }

            /// <summary>
            /// Tears down the owner in a fixed order. It detaches only the containers the chunk
            /// still shares with the prepared set, then zeroes and empties the prepared containers.
            /// It drops the chunk and disposes the resident handle. Last, it moves the metadata
            /// into the pending slot and disposes it there, so a failing Dispose leaves the
            /// metadata held by _beforeChunkPendingMetadata, which keeps the lane blocked.
            /// </summary>
            private void ClearRetiredBeforeChunk()
            {
                BeforeChunk owner = _beforeChunk;
                if (owner != null)
                {
                    VoxelPlay4ChunkCodec.PreparedChunk prepared = owner.Prepared;
                    if (prepared != null)
                    {
                        VoxelChunk target = owner.Chunk;
                        // Containers are nulled only if still the prepared instances, so
                        // containers the chunk received elsewhere are left alone.
                        if (!ReferenceEquals(target, null) && owner.MayReference)
                        {
                            if (ReferenceEquals(target.voxels, prepared.Voxels))
                                target.voxels = null;
                            if (ReferenceEquals(target.voxelsProperties,
                                prepared.Properties))
                                target.voxelsProperties = null;
                            if (ReferenceEquals(target.microVoxels,
                                prepared.MicroVoxels))
                                target.microVoxels = null;
                        }
                        target = null;
                        Array.Clear(prepared.Voxels, 0, prepared.Voxels.Length);
                        prepared.Properties?.Clear();
                        prepared.MicroVoxels?.Clear();
                        owner.Prepared = null;
                    }
                    owner.Chunk = null;
                    prepared = null;
                    owner.Resident?.Dispose();
                    owner.Resident = null;
                    // An occupied pending slot throws before _beforeChunk is cleared, so the owner
                    // keeps its metadata reference.
                    if (_beforeChunkPendingMetadata != null)
                    {
                        throw new InvalidOperationException(
                            "Before-chunk metadata cleanup owner is already occupied.");
                    }
                    _beforeChunkPendingMetadata = owner.Metadata;
                    owner.Metadata = null;
                    _beforeChunk = null;
                    owner = null;
                }
                // Disposes either the metadata just moved here or one left from an earlier failed
                // cleanup, then empties the slot.
                _beforeChunkPendingMetadata?.Dispose();
                _beforeChunkPendingMetadata = null;
            }

            /// <summary>
            /// Runs only when before-chunk state remains. In that case the native context, caves
            /// and sky must be retired, along with each installed biome row group and any pending
            /// rows.
            /// </summary>
            private void RequireBeforeChunkDependenciesRetired()
            {
                if (_beforeChunk == null && _beforeChunkPendingMetadata == null)
                {
                    return;
                }
                RequireNativeContextRetired();
                RequireCavesRetired();
                RequireSkyRetired();
                for (int index = 0; index < _biomeCount; index++)
                {
                    _biomeRows[index].RequireRetired();
                }
                _pendingBiomeRows?.RequireRetired();
            }
            /// <summary>
            /// Bound on installed row groups; it equals the 256-entry cap on world.biomes in
            /// ResolvePassiveBiome plus one for the default biome.
            /// </summary>
            private const int MaximumInstalledBiomes = 257;
            private readonly NativeStorageBudget _budget;
            /// <summary>
            /// Growing reservation created with the first biome; later rows, Caves charges and
            /// their removals all adjust this one object, and _biomeTicket holds the same object
            /// for disposal.
            /// </summary>
            private NativeStorageBudget.GrowingReservation _biomeGrowth;
            private IDisposable _biomeTicket;
            private BiomeRows[] _biomeRows;
            private int _biomeCount;
            /// <summary>
            /// Row group whose cleanup failed in InstallBiomeSelection, kept so release code can
            /// still retire and clear it.
            /// </summary>
            private BiomeRows _pendingBiomeRows;
            private VoxelPlay4CavePolicy _pendingCavesPolicy;
            private VoxelPlay4CavePolicy _cavesPolicy;
            private WorldDefinition _cavesWorld;
            private VoxelFrozenCavesInputs _cavesInputs;
            private VoxelFrozenCavesMask[] _cavesInitialOrder;
            private int[] _cavesAliasFirst;
            private bool[][] _cavesInitialPool;
            private string _cavesSourceHash;
            /// <summary>
            /// Bytes added to _biomeGrowth for Caves, remembered so a failed restoration removes
            /// exactly that amount.
            /// </summary>
            private long _cavesGrowth;
            private bool _cavesInstalled;
            private bool _cavesCharged;
            private bool _cavesDetached;
            private bool _cavesRuntimeEnabled;
            private float[][] _cavesStepNoise;
            private string _cavesNumericHash;
            private bool _nativePreparationClosed;
            private NativeContextGraph _nativeContext;
            private NativeContextGraph _pendingNativeContext;
            private readonly TerrainDefaultGenerator _target;
            private readonly VoxelPlayEnvironment _environment;
            private IDisposable _retained;
            /// <summary>
            /// Weak reference to the VoxelFrozenColumnInputs source; Caves installation requires
            /// its target to be the same source object.
            /// </summary>
            private WeakReference _nativeSource;
            private int _nativeTargetHistoryBaseline;
            private StepData[] _steps;
            private float[] _moisture;
            private KeyValuePair<FieldInfo, object>[] _operands;
            private bool _mayReferenceCopies;
            private bool _released;
            private bool _installed;
            private bool _materialFaulted;
            private bool _materialOperandsInstalled;
            private bool _terrainRolesInstalled;
            private ParentHeightTarget _parentHeightTarget;
            internal bool _parentHeightExpected;
            internal bool _parentHeightAdopted;
            internal bool _parentHeightPainting;
            private long _parentHeightGrowth;
            private const long SkyGrowthBytes = 16384L;
            private VoxelPlay4SkyIslandProfile _pendingSkyProfile;
            private VoxelPlay4SkyIslandProfile _skyOwnedProfile;
            private VoxelPlay4SkyIslandPolicy _pendingSkyPolicy;
            private VoxelPlay4SkyIslandPolicy _skyPolicy;
            private VoxelFrozenSkyInputs _skyInput;
            private ContentKey _skyRockKey;
            private ContentKey _skySurfaceKey;
            private VoxelDefinition _skyRock;
            private VoxelDefinition _skySurface;
            private VoxelFrozenPrimitiveDefinition _skyRockDescriptor;
            private VoxelFrozenPrimitiveDefinition _skySurfaceDescriptor;
            private VoxelPlay4ChunkCodec _skyCodec;
            private WorldDefinition _skyWorld;
            private Hash256 _skyProfileHash;
            private Action<VoxelPlayEnvironment, int, bool> _skyGuard;
            private bool _skyInstalled;
            private bool _skyCharged;
            private bool _skyDetached;
            private bool _skyRuntimeEnabled;
            /// <summary>
            /// Also the base of the first biome reservation and the Caves charge when no policy is
            /// present.
            /// </summary>
            private const long StrataPolicyBytes = 65536L;
            private VoxelPlay4StrataPolicy _pendingStrataPolicy;
            private VoxelPlay4StrataPolicy _strataPolicy;
            private VoxelDefinition _strataStone;
            private VoxelFrozenPrimitiveDefinition _strataStoneDescriptor;
            private ContentKey _strataStoneKey;
            private string _strataInputsHash;
            private int _strataSoilDepth;
            private int _strataOreCount;
            private long _strataGrowthBytes;
            private bool _strataPolicyStorageClaimed;
            private Dictionary<VoxelDefinition, (int, int)> _strataTemporaryDictionary;
            private Dictionary<VoxelDefinition, (int, int)> _strataNativeDictionary;
            private StrataOreTargetFact[] _strataOreFacts;
            private bool _strataCharged;
            private bool _strataInstalled;
            private bool _strataDetached;

            /// <summary>
            /// Adds one selected biome's paint rows. It needs the material window open, strata,
            /// caves and sky preparation still open, and a completed material operand pass. Rows
            /// are sized by preflight, charged, staged by the selection, checked again, then
            /// appended and applied.
            /// </summary>
            internal void InstallBiomeSelection(
                VoxelFrozenBiomeMaterialSelection selection,
                VoxelPlay4WorldContentRegistry childRegistry,
                VoxelPlay4ChunkCodec codec)
            {
                RequireMaterialWindow();
                RequireStrataPreparationOpen();
                RequireCavesPreparationOpen();
                RequireSkyPreparationOpen();
                BiomeRows.RequireStorageModel();
                if (!_materialOperandsInstalled)
                {
                    throw new InvalidOperationException(
                        "A completed material operand pass is required before selected biome rows.");
                }
                if (selection == null || childRegistry == null || codec == null)
                {
                    throw new ArgumentNullException(
                        "Paid selected biome and passive child bindings required.");
                }
                VoxelFrozenStrataInputs capturedStrata;
                ContentKey capturedStone;
                // Strata inputs captured by the selection are copied onto the new row group so
                // each row group carries its own strata context.
                selection.ReadCapturedStrataForRows(
                    out capturedStrata,
                    out capturedStone);
                ContentKey key = selection.BiomeKey;
                // Resolves the runtime biome and rejects a full inventory, or a key or biome that
                // already has rows.
                BiomeDefinition target = RequireSelectedBiome(
                    key,
                    childRegistry,
                    codec);
                long assemblyBytes;
                long itemCount;
                selection.PreflightPaintRows(
                    codec,
                    _environment,
                    _environment.world,
                    out assemblyBytes,
                    out itemCount);
                // Checked arithmetic throws on overflow instead of wrapping. Example:
                // assemblyBytes 100 and itemCount 3 give 128 + 800 + 192 = 1120 bytes; for the
                // first biome the reservation is 65536 + 1120 = 66656.
                long rowBytes = checked(128L + (8L * assemblyBytes) + (64L * itemCount));
                // The first biome creates the growing reservation and the fixed-size row array;
                // later biomes add to the same reservation.
                bool firstBiome = _biomeGrowth == null;
                bool added = false;
                bool installed = false;
                BiomeRows rows = null;
                try
                {
                    if (firstBiome)
                    {
                        _biomeGrowth = _budget.ReserveGrowing(
                            checked(StrataPolicyBytes + rowBytes));
                        _biomeTicket = _biomeGrowth;
                        added = true;
                        _biomeRows = new BiomeRows[MaximumInstalledBiomes];
                    }
                    else
                    {
                        _biomeGrowth.Add(rowBytes);
                        added = true;
                    }
                    rows = new BiomeRows(target, key)
                    {
                        Strata = capturedStrata,
                        StrataStoneKey = capturedStone
                    };
                    selection.StagePaintRows(
                        rows,
                        codec,
                        _environment,
                        _environment.world);
                    // After staging, the window and the resolved biome are checked again; a
                    // different BiomeDefinition instance for the same key aborts before the rows
                    // are published.
                    RequireMaterialWindow();
                    if (!ReferenceEquals(RequireSelectedBiome(key, childRegistry, codec), target))
                    {
                        throw new InvalidOperationException(
                            "Selected native biome changed during row staging.");
                    }
                    // Publishing order: store and count the rows, mark them installed, then allow
                    // references and apply. A failure from here on sets _materialFaulted instead
                    // of undoing the charge.
                    _biomeRows[_biomeCount++] = rows;
                    installed = true;
                    rows.MayReferenceRows = true;
                    rows.Apply();
                }
                catch (Exception failure)
                {
                    // Failure handling depends on how far the call got. After publication it sets
                    // _materialFaulted and rethrows; before any charge it just rethrows. Otherwise
                    // it clears the staged rows and undoes the charge, dropping the whole
                    // reservation and row array if this was the first biome. If that cleanup also
                    // fails, the rows are parked in _pendingBiomeRows and both exceptions are
                    // raised together.
                    if (installed)
                    {
                        _materialFaulted = true;
                        throw;
                    }
                    if (!added)
                    {
                        throw;
                    }
                    try
                    {
                        if (rows != null) rows.Clear();
                        if (firstBiome)
                        {
                            _biomeTicket.Dispose();
                            _biomeTicket = null;
                            _biomeGrowth = null;
                            _biomeRows = null;
                        }
                        else
                        {
                            _biomeGrowth.Remove(rowBytes);
                        }
                    }
                    catch (Exception cleanupFailure)
                    {
                        _pendingBiomeRows = rows;
                        _materialFaulted = true;
                        throw new AggregateException(
                            "Biome row staging failed while retaining cleanup ownership.",
                            failure,
                            cleanupFailure);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Capacity and uniqueness are checked against installed rows by both key and instance,
            /// so one runtime biome cannot receive two row groups under different keys.
            /// </summary>
            private BiomeDefinition RequireSelectedBiome(
                ContentKey key,
                VoxelPlay4WorldContentRegistry registry,
                VoxelPlay4ChunkCodec codec)
            {
                BiomeDefinition selected = ResolvePassiveBiome(key, registry, codec);
                if (_biomeCount >= MaximumInstalledBiomes)
                {
                    throw new InvalidOperationException(
                        "Installed biome inventory is full.");
                }
                for (int index = 0; index < _biomeCount; index++)
                {
                    if (_biomeRows[index].Key == key ||
                        ReferenceEquals(_biomeRows[index].Biome, selected))
                    {
                        throw new InvalidOperationException(
                            "Selected biome key or target already owns native rows.");
                    }
                }
                return selected;
            }

            /// <summary>
            /// The key must be a paint biome in the codec and already loaded in the child registry,
            /// and world.biomes must exist with at most 256 entries. Every listed role and the
            /// default biome are matched against the registration. The single match must be exactly
            /// BiomeDefinition, not a subclass, and owned by the world.
            /// </summary>
            private BiomeDefinition ResolvePassiveBiome(
                ContentKey key,
                VoxelPlay4WorldContentRegistry registry,
                VoxelPlay4ChunkCodec codec)
            {
                codec.RequirePaintBiomeKey(key);
                WorldDefinition world = _environment.world;
                BiomeDefinition registered;
                if (world.biomes == null || world.biomes.Length > 256 ||
                    !registry.TryGetLoadedBiome(key, out registered))
                {
                    throw new InvalidOperationException(
                        "Selected biome requires a bounded already-loaded child registration.");
                }
                BiomeDefinition selected = null;
                foreach (BiomeDefinition role in world.biomes)
                {
                    MatchBiomeRole(role, registered, ref selected);
                }
                MatchBiomeRole(world.defaultBiome, registered, ref selected);
                if (selected == null || selected.GetType() != typeof(BiomeDefinition) ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(world, selected))
                {
                    throw new InvalidOperationException(
                        "Selected native biome must be an exact live explicitly owned child asset.");
                }
                return selected;
            }

            /// <summary>
            /// A role matches when GetSourceOrSelf of the role is the registered asset. The same
            /// instance matching twice, such as a default biome that is also listed, is accepted;
            /// two different instances matching throw.
            /// </summary>
            private static void MatchBiomeRole(
                BiomeDefinition role,
                BiomeDefinition registered,
                ref BiomeDefinition selected)
            {
                if (role == null ||
                    !ReferenceEquals(
                        VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(role),
                        registered))
                {
                    return;
                }
                if (!ReferenceEquals(selected, null) && !ReferenceEquals(selected, role))
                {
                    throw new InvalidOperationException(
                        "Distinct runtime biomes match the same selected registration.");
                }
                selected = role;
            }

            /// <summary>
            /// Releases all native row-group state. Every retirement check runs before any
            /// clearing, so a still-referenced stage throws with nothing torn down. Clearing then
            /// goes from the dependent stages (parent height, sky, caves, strata) to the rows and
            /// context graphs. Disposing the ticket returns the whole growing reservation, after
            /// which the charge flags and counters are reset.
            /// </summary>
            private void ReleaseBiomeRows()
            {
                RequireNativeContextRetired();
                RequireCavesRetired();
                RequireSkyRetired();
                for (int index = 0; index < _biomeCount; index++)
                {
                    _biomeRows[index].RequireRetired();
                }
                if (_pendingBiomeRows != null) _pendingBiomeRows.RequireRetired();
                ClearRetiredParentHeight();
                ClearRetiredSky();
                ClearRetiredCaves();
                ClearRetiredStrata();
                for (int index = 0; index < _biomeCount; index++)
                {
                    _biomeRows[index].Clear();
                }
                if (_pendingBiomeRows != null) _pendingBiomeRows.Clear();
                ClearNativeContextGraphs();
                _biomeTicket?.Dispose();
                _biomeTicket = null;
                _biomeGrowth = null;
                _strataCharged = false;
                _cavesCharged = false;
                _skyCharged = false;
                _nativeContext = null;
                _pendingNativeContext = null;
                _parentHeightTarget = null;
                _parentHeightGrowth = 0;
                _parentHeightAdopted = false;
                if (_biomeRows != null)
                {
                    Array.Clear(_biomeRows, 0, _biomeRows.Length);
                    _biomeRows = null;
                }
                _biomeCount = 0;
                _pendingBiomeRows = null;
            }

            /// <summary>
            /// Restores captured Caves state from the source into this installation and the layered
            /// generator. It needs the exact source, installed material operands and terrain roles,
            /// and at least one biome row group. When a policy is present, both source and target
            /// steps must be free of random input. Installing closes further biome, material and
            /// terrain-role preparation.
            /// </summary>
            internal void InstallInitializedCaves(VoxelFrozenColumnInputs source)
            {
                RequireCavesInstallWindow(source);
                source.RequireCapturedCavesImageCurrent();
                VoxelFrozenCavesInputs capturedCaves =
                    source.CapturedCavesInputs;
                RequireCavesWorldContext(capturedCaves);
                RequireCavesRows(source);
                if (capturedCaves.PolicyPresent)
                {
                    RequireCavesNoRandom(source._steps2D);
                    RequireCavesNoRandom(_target.Steps);
                }
                // The charge is 401472 bytes with a policy and StrataPolicyBytes (65536) without
                // one; it is added to the shared biome reservation and recorded in _cavesGrowth.
                long charge = capturedCaves.PolicyPresent
                    ? 401472L
                    : StrataPolicyBytes;
                bool charged = false;
                try
                {
                    _biomeGrowth.Add(charge);
                    _cavesCharged = true;
                    _cavesGrowth = charge;
                    _cavesWorld = _environment.world;
                    // The numeric hash computed from the source must equal the one computed with a
                    // null argument; any mismatch stops before restoration.
                    _cavesNumericHash = HashCavesNumeric(source);
                    if (HashCavesNumeric(null) != _cavesNumericHash)
                    {
                        throw new InvalidOperationException(
                            "Installed numeric inputs differ from immutable captured Caves inputs.");
                    }
                    _cavesSourceHash = source.CavesInputsHash;
                    if (capturedCaves.PolicyPresent)
                    {
                        RequireProvenMonoDictionaryRuntime();
                        VoxelPlay4CavePolicy.RequireCapturedStorageModel();
                        // Strict UTF-8 without a byte order mark: invalid text throws, identities
                        // over 512 encoded bytes are rejected, and the text passes a round trip
                        // through bytes before the key is parsed.
                        UTF8Encoding identityEncoding = new UTF8Encoding(false, true);
                        if (identityEncoding.GetByteCount(
                            capturedCaves.ProfileIdentity) > 512)
                        {
                            throw new InvalidOperationException(
                                "Captured Caves identity exceeds its bound.");
                        }
                        // Floating values are rebuilt from their raw 64-bit patterns, so the
                        // profile gets exactly the captured doubles; its config hash must then
                        // equal the captured hash string.
                        VoxelPlay4CaveProfile profile = new VoxelPlay4CaveProfile(
                            ContentKey.Parse(identityEncoding.GetString(
                                identityEncoding.GetBytes(
                                    capturedCaves.ProfileIdentity))),
                            BitConverter.Int64BitsToDouble(capturedCaves.SpawnProbabilityBits),
                            capturedCaves.MinLength,
                            capturedCaves.MaxLength,
                            BitConverter.Int64BitsToDouble(capturedCaves.LinearityBits),
                            BitConverter.Int64BitsToDouble(capturedCaves.VerticalityBits),
                            capturedCaves.SurfaceOffset,
                            capturedCaves.MinimumCover,
                            capturedCaves.HorizontalReach,
                            capturedCaves.VerticalReach,
                            capturedCaves.Radius);
                        if (profile.ConfigHash.ToString() !=
                            capturedCaves.ProfileConfigHash)
                        {
                            throw new InvalidOperationException(
                                "Captured Caves profile hash mismatch.");
                        }
                        _cavesInputs = capturedCaves.WithIdentity(
                            profile.Identity.Value);
                        // The policy stays pending until every later check passes; only then is it
                        // moved into _cavesPolicy.
                        _pendingCavesPolicy = VoxelPlay4CavePolicy.CreateCaptured(
                            profile);
                        _pendingCavesPolicy.ClaimCapturedStorage(
                            RequireCavesRuntime);
                        _pendingCavesPolicy.RequireCapturedBackingStorage();
                        int maskCount = source.CavesMaskCount;
                        int uniqueCount = source.CavesUniqueMaskCount;
                        _cavesInitialOrder =
                            new VoxelFrozenCavesMask[maskCount];
                        _cavesAliasFirst = new int[uniqueCount];
                        _cavesInitialPool =
                            new bool[uniqueCount][];
                        // Alias ids must appear in first-use order: each mask's id is below
                        // uniqueCount and at most the next new id. Example: ids 0,0,1,0,2 with
                        // uniqueCount 3 give _cavesAliasFirst = 0,2,4. Ids 0,2 fail at the second
                        // mask because 2 exceeds the cursor 1.
                        int uniqueCursor = 0;
                        for (int index = 0; index < maskCount; index++)
                        {
                            VoxelFrozenCavesMask mask =
                                source.CavesMaskAt(index);
                            if ((uint)mask.AliasId >= (uint)uniqueCount ||
                                mask.AliasId > uniqueCursor)
                            {
                                throw new InvalidOperationException(
                                    "Malformed captured Caves alias order.");
                            }
                            if (mask.AliasId == uniqueCursor)
                            {
                                _cavesAliasFirst[uniqueCursor++] = index;
                            }
                            _cavesInitialOrder[index] = mask;
                        }
                        // Every unique alias must have appeared; seeing fewer than uniqueCount
                        // throws.
                        if (uniqueCursor != uniqueCount)
                        {
                            throw new InvalidOperationException(
                                "Incomplete captured Caves alias inventory.");
                        }
                        // Copies 4096 values per unique mask from the source into the initial pool
                        // used to restore the policy.
                        for (int index = 0; index < uniqueCount; index++)
                        {
                            _cavesInitialPool[index] = new bool[4096];
                            for (int local = 0; local < 4096; local++)
                            {
                                _cavesInitialPool[index][local] =
                                    source.CavesMaskValueAt(index, local);
                            }
                        }
                        // The restored policy is then checked against the same inputs, mask order,
                        // first-alias table and source hash.
                        _pendingCavesPolicy.RestoreCapturedState(
                            _cavesInputs, _cavesWorld, _cavesInitialOrder,
                            _cavesInitialPool);
                        _pendingCavesPolicy.RequireInitialCapturedImage(
                            _cavesInputs, _cavesWorld, _cavesInitialOrder,
                            _cavesAliasFirst, _cavesSourceHash);
                    }
                    else
                    {
                        _cavesInputs = capturedCaves;
                    }
                    // Everything is checked again after restoration: install window, current
                    // source image, unchanged source hash and policy presence, world context, row
                    // coverage, target steps and numeric hash.
                    RequireCavesInstallWindow(source);
                    source.RequireCapturedCavesImageCurrent();
                    if (source.CavesInputsHash != _cavesSourceHash ||
                        source.CapturedCavesInputs.PolicyPresent !=
                            capturedCaves.PolicyPresent)
                    {
                        throw new InvalidOperationException(
                            "Captured Caves source changed during restoration.");
                    }
                    RequireCavesWorldContext(_cavesInputs);
                    RequireCavesRows(source);
                    if (capturedCaves.PolicyPresent)
                    {
                        RequireCavesNoRandom(_target.Steps);
                    }
                    if (HashCavesNumeric(null) != _cavesNumericHash)
                    {
                        throw new InvalidOperationException(
                            "Caves numeric inputs changed during restoration.");
                    }
                    // Publication: the policy becomes installed and charged is raised before the
                    // generator receives it, so a failure in InstallCapturedCaves or
                    // DropInitialCavesPool sets _materialFaulted instead of undoing the charge.
                    _cavesPolicy = _pendingCavesPolicy;
                    _pendingCavesPolicy = null;
                    _cavesInstalled = true;
                    charged = true;
                    ((VoxelPlay4LayeredTerrainGenerator)_target).InstallCapturedCaves(_cavesPolicy);
                    DropInitialCavesPool(false);
                }
                catch (Exception failure)
                {
                    // Failure handling mirrors biome staging. After publication it sets
                    // _materialFaulted and rethrows, and if the charge was never added it just
                    // rethrows. Otherwise it clears unpublished Caves state and removes exactly
                    // _cavesGrowth, raising both exceptions together if that cleanup fails.
                    if (charged)
                    {
                        _materialFaulted = true;
                        throw;
                    }
                    if (!_cavesCharged)
                    {
                        throw;
                    }
                    try
                    {
                        ClearUnpublishedCaves();
                        _biomeGrowth.Remove(_cavesGrowth);
                        _cavesCharged = false;
                        _cavesGrowth = 0;
                    }
                    catch (Exception cleanupFailure)
                    {
                        _materialFaulted = true;
                        throw new AggregateException(
                            "Caves restoration retained cleanup ownership.",
                            failure,
                            cleanupFailure);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Caves may be installed once, and only for the source held in _nativeSource. The
            /// target must be exactly a VoxelPlay4LayeredTerrainGenerator, with material operands
            /// and terrain roles already installed. A reservation and at least one biome row group
            /// must exist, and the world itself must be owned.
            /// </summary>
            private void RequireCavesInstallWindow(VoxelFrozenColumnInputs source)
            {
                RequireMaterialWindow();
                RequireStrataPreparationOpen();
                if (_cavesInstalled || source == null ||
                    _nativeSource == null ||
                    !ReferenceEquals(_nativeSource.Target, source) ||
                    !source.HasCapturedCaves ||
                    _target.GetType() !=
                        typeof(VoxelPlay4LayeredTerrainGenerator) ||
                    !_materialOperandsInstalled || !_terrainRolesInstalled ||
                    _biomeGrowth == null || _biomeCount < 1 ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(
                        _environment.world, _environment.world))
                {
                    throw new InvalidOperationException(
                        "Caves requires the exact source and completed pristine owned row-group window.");
                }
            }

            /// <summary>
            /// Once Caves are installed, InstallBiomeSelection and any other stage that calls this
            /// check is refused.
            /// </summary>
            private void RequireCavesPreparationOpen()
            {
                if (_cavesInstalled)
                {
                    throw new InvalidOperationException(
                        "Caves closes later material/row/terrain-role preparation.");
                }
            }

            /// <summary>
            /// Three coverage checks. Each installed row group must reference rows and an owned
            /// biome. Each current world role, every listed biome and then the default, must match
            /// exactly one row by instance. Each captured source role, including a non-null
            /// default, must match exactly one row by key.
            /// </summary>
            private void RequireCavesRows(VoxelFrozenColumnInputs source)
            {
                WorldDefinition world = _environment.world;
                for (int index = 0; index < _biomeCount; index++)
                {
                    BiomeRows rows = _biomeRows[index];
                    if (!rows.MayReferenceRows || rows.Biome == null ||
                        !VoxelPlay4RuntimeWorldOwnership.Owns(world, rows.Biome))
                    {
                        throw new InvalidOperationException(
                            "Every Caves biome requires installed owned rows.");
                    }
                }
                // The loop runs one past the array to visit defaultBiome; a null listed role
                // throws, while a null default is skipped.
                for (int index = 0; index <= world.biomes.Length; index++)
                {
                    BiomeDefinition role = index == world.biomes.Length
                        ? world.defaultBiome : world.biomes[index];
                    if (ReferenceEquals(role, null))
                    {
                        if (index < world.biomes.Length)
                        {
                            throw new InvalidOperationException(
                                "Null Caves role.");
                        }
                        continue;
                    }
                    int count = 0;
                    for (int rowIndex = 0; rowIndex < _biomeCount; rowIndex++)
                    {
                        if (ReferenceEquals(_biomeRows[rowIndex].Biome, role))
                        {
                            count++;
                        }
                    }
                    if (count != 1)
                    {
                        throw new InvalidOperationException(
                            "Every current Caves role requires exactly one installed row.");
                    }
                }
                // The same walk over the captured source roles, where null entries at any position
                // are skipped.
                for (int index = 0; index <= source._biomes.Length; index++)
                {
                    BiomeInput roleInput = index == source._biomes.Length
                        ? source._defaultBiome : source._biomes[index];
                    if (roleInput == null)
                    {
                        continue;
                    }
                    int count = 0;
                    for (int rowIndex = 0; rowIndex < _biomeCount; rowIndex++)
                    {
                        if (_biomeRows[rowIndex].Key == roleInput.Key)
                        {
                            count++;
                        }
                    }
                    if (count != 1)
                    {
                        throw new InvalidOperationException(
                            "Every captured Caves role requires its installed row key.");
                    }
                }
            }
        }
    }
}
