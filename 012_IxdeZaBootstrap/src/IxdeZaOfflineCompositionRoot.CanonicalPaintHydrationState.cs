/*
 * Two nested classes of the composition root carry one canonical chunk paint from the live parent
 * world into a separate child environment, plus a small exception that carries cleanup ownership.
 * CanonicalPaintHydrationState captures frozen images of the parent's inputs once, each under its
 * own budget reservation: seed, columns with caves and height cache, biome context, per-biome
 * material selections and, optionally, the vegetation queue. It then re-checks that those inputs
 * have not changed and retires the live source captures. Only after that may one child be
 * prepared, hydrated and optionally given vegetation, before the lease is released and Dispose
 * frees the frozen images. CanonicalPaintWitnessRequest records the root's state for one chunk
 * coordinate at construction and keeps re-validating it through deadline, shared-allowance,
 * absence and pending-vegetation checks.
 */
using System.Threading.Tasks;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        internal sealed partial class CanonicalPaintHydrationState : IDisposable
        {
            /// <summary>
            /// Resolved once by reflection and may be null. Capture checks it before the first
            /// read. RequireSourceCurrent reads it without a check, but it only gets past its guard
            /// after a Capture that passed that check.
            /// </summary>
            private static readonly FieldInfo Generation = typeof(TerrainDefaultGenerator).GetField("generation", BindingFlags.Instance | BindingFlags.NonPublic);

            /// <summary>
            /// Single use. _metadata is reserved first, so a Capture that throws part-way can never
            /// be retried, and the partly filled fields stay set for Dispose to release. Each stage
            /// reserves from the shared budget before copying. The final RequireSourceCurrent
            /// catches any change to the parent during the copies, and _captured becomes true only
            /// if that check passes.
            /// </summary>
            internal void Capture(IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment env,
                WorldDefinition world, VoxelPlay4LayeredTerrainGenerator terrain)
            {
                RequireThread();
                if (_metadata != null || _captured || _retiring)
                    throw new InvalidOperationException("Canonical historical capture is single-use.");
                _metadata = _budget.ReserveAuthorityProof(131072L);
                if (_captureVegetation)
                {
                    try
                    {
                        _vegetation = NativeVegetationRingInputs.Capture(env, root._packBindings, root._content,
                            _budget, _deadline);
                    }
                    catch (NativeVegetationRingInputs.ConstructionFailure failure)
                    {
                        // The partly built owner is kept so that Dispose can release whatever it
                        // already reserved, and the original failure is rethrown.
                        _vegetation = failure.CleanupOwner;
                        throw;
                    }
                }
                root.DrainBackgroundSave();
                if (root._identitySession == null || !root._identitySession.TryGetAdmittedGenerationProvenance(
                    out _provenance))
                    throw new InvalidOperationException("Canonical history requires admitted generation provenance.");
                root.RequirePlainNativeModelContext(_provenance);
                _frozenContent = root._content;
                VoxelPlay4WorldContentRegistry registry = IxdeZaWorldSelection.WorldContentRegistry;
                VoxelPlay4WorldGenerationPreset preset;
                // A missing preset, a preset without strata, missing biomes, or more than 255
                // biomes all abort the capture before any native input is copied.
                if (!registry.TryGetPreset(_provenance.TemplateKey, out preset) || preset.Strata == null
                    || world.biomes == null || world.biomes.Length > byte.MaxValue)
                    throw new InvalidOperationException("Canonical history requires bounded declared native policies and biome roles.");
                // The default biome acts as one extra role slot after the array. Biomes [A,B,A]
                // with default B give roleCount 4 and distinctCount 2.
                int roleCount = world.biomes.Length + (world.defaultBiome == null ? 0 : 1), distinctCount = 0;
                for (int roleIndex = 0; roleIndex < roleCount; roleIndex++)
                {
                    BiomeDefinition role = roleIndex < world.biomes.Length ? world.biomes[roleIndex] : world.defaultBiome;
                    // Any null entry fails the whole capture, including a null inside the biomes
                    // array; a null default just adds no slot.
                    if (role == null)
                        throw new InvalidOperationException("Canonical history has an unavailable biome role.");
                    bool duplicate = false;
                    // Duplicates are found by reference, not by value, with a quadratic scan whose
                    // size the 255-biome limit bounds.
                    for (int previous = 0; previous < roleIndex; previous++)
                        if (ReferenceEquals(previous < world.biomes.Length ? world.biomes[previous] : world.defaultBiome, role)) duplicate = true;
                    if (!duplicate) distinctCount++;
                }
                // Reached only when the biomes array is empty and no default biome is set.
                if (distinctCount == 0)
                    throw new InvalidOperationException("Canonical history has no effective biome role.");
                // These parallel arrays are all indexed by distinct-role position, in order of
                // first appearance.
                _roles = new BiomeDefinition[distinctCount];
                _stamps = new int[distinctCount];
                _keys = new Dictionary<BiomeDefinition, ContentKey>(distinctCount);
                _selections = new VoxelFrozenBiomeMaterialSelection[distinctCount];
                _bytes = new long[distinctCount];
                _cells = new long[distinctCount];
                _rows = new long[distinctCount];
                _bands = new long[distinctCount];
                int distinctIndex = 0;
                for (int roleIndex = 0; roleIndex < roleCount; roleIndex++)
                {
                    BiomeDefinition role = roleIndex < world.biomes.Length ? world.biomes[roleIndex] : world.defaultBiome;
                    // _keys also serves as the seen-set here. This pass therefore visits roles in
                    // the same order as the counting pass and fills exactly distinctCount slots;
                    // [A,B,A]+B yields _roles [A,B].
                    if (_keys.ContainsKey(role)) continue;
                    _keys.Add(role, NativeRootBiomeBinding.KeyFor(role, preset, registry));
                    _roles[distinctIndex] = role;
                    // The captured biomeGeneration values are the stamps that RequireSourceCurrent
                    // compares before effect.
                    _stamps[distinctIndex++] = role.biomeGeneration;
                }
                _tint = env.enableBiomeTinting;
                _width = env.biomeTransitionWidth;
                // The cursor is always captured, but it is only used, and later only compared,
                // when biome tinting is off.
                _cursor = (int)VoxelFrozenColumnInputs.BiomeHistoryCursor.GetValue(null);
                if (Generation == null)
                    throw new InvalidOperationException("Pinned parent generation metadata changed.");
                _generation = (int)Generation.GetValue(terrain);
                // The world seed goes in reinterpreted as unsigned; PrepareChildBindings and
                // Hydrate compare seeds through the same int/uint round trip.
                _seed = NativeRootSeedInputs.Capture(env, (uint)world.seed, _budget);
                try
                {
                    _columns = NativeRootColumnInputs.CaptureWithCavesAndHeightCache(env, preset, registry,
                        root._content, _budget, _deadline);
                }
                catch (NativeRootColumnInputs.ConstructionFailure failure)
                {
                    _columns = failure.CleanupOwner;
                    throw;
                }
                try
                {
                    _context = NativeRootBiomeContextInputs.Capture(env, preset, _keys, _budget);
                }
                catch (NativeRootBiomeContextInputs.ConstructionFailure failure)
                {
                    _context = failure.CleanupOwner;
                    throw;
                }
                try
                {
                    _materials = NativeRootBiomeMaterialInputs.CaptureWithStrataAndSky(env, root._packBindings,
                        root._content, _budget, preset.Strata, preset.SkyIslands);
                }
                catch (NativeRootBiomeMaterialInputs.ConstructionFailure failure)
                {
                    _materials = failure.CleanupOwner;
                    throw;
                }
                long selectionBytes = 0L;
                for (int index = 0; index < distinctCount; index++)
                {
                    _bytes[index] = _materials.SelectedRetainedBytesWithStrataOreBandsAndSky(_roles[index],
                        out _cells[index], out _rows[index], out _bands[index]);
                    // Checked addition makes an overflowing total throw OverflowException before
                    // anything is reserved for it.
                    selectionBytes = checked(selectionBytes + _bytes[index]);
                }
                // The total selection size is reserved before any selection is copied, and the
                // scratch reservation covers both the selection copies and the snapshot copy. The
                // scratch is released right after the snapshot, or by RetireSources if Capture
                // fails in between.
                _selectionTicket = _budget.ReserveAuthorityProof(selectionBytes);
                _copyScratch = _budget.ReserveAuthorityProof(1114112L);
                for (int index = 0; index < distinctCount; index++)
                    _selections[index] = _materials.CopySelectedWithStrataOreBandsAndSky(_roles[index],
                        _bytes[index], _cells[index], _rows[index], _bands[index], _keys[_roles[index]]);
                long snapshotBytes = _columns.InitializedFullColumnWithCavesAndParentHeightCacheRetainedBytes();
                _snapshotTicket = _budget.ReserveAuthorityProof(snapshotBytes);
                _columns.CopyInitializedFullColumnWithCavesAndParentHeightCache(_tint, _width, _tint ? (int?)null : _cursor,
                    _keys, _context.CreateBorrowedNativeContext(_seed.ContextHash), snapshotBytes,
                    out VoxelFrozenColumnInputs snapshot);
                _copyScratch.Dispose();
                _copyScratch = null;
                _snapshot = snapshot;
                RequireSourceCurrent(root, env, terrain);
                _captured = true;
            }

            /// <summary>
            /// Throws once sources are retired, so it is only usable between a successful Capture
            /// and RetireSources. It checks each live source capture, the plain-model context, the
            /// tint and width settings, the generation counter, the cursor and every biome stamp
            /// against what Capture recorded.
            /// </summary>
            internal void RequireSourceCurrent(IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment env,
                VoxelPlay4LayeredTerrainGenerator terrain)
            {
                RequireThread();
                if (_retiring || _sourcesRetired || _snapshot == null || _seed == null || _columns == null
                    || _context == null || _materials == null)
                    throw new InvalidOperationException("Canonical history capture is unavailable.");
                if (_vegetation != null) _vegetation.RequireCurrent();
                if (_requirePendingVegetation)
                {
                    if (_vegetation == null)
                        throw new InvalidOperationException("Pending vegetation image is unavailable before effect.");
                    int first = _vegetation.First;
                    int last = _vegetation.Last;
                    // If first is negative, the span is last+1; otherwise it is the wrapped
                    // distance. For example, first 19990 and last 10 give (10-19990+20000)%20000 =
                    // 20, and first equal to last gives 0, which is rejected.
                    int ringInterval = first < 0 ? last + 1 : (last - first + 20000) % 20000;
                    if (_vegetation.Count <= 0 || ringInterval <= 0)
                        throw new InvalidOperationException("Natural pending vegetation eligibility did not survive into the actual captured BEFORE image.");
                }
                root.RequirePlainNativeModelContext(_provenance);
                _seed.RequireCurrent();
                _columns.RequireCurrent();
                _context.RequireCurrent();
                _materials.RequireCurrent();
                if (env.enableBiomeTinting != _tint
                    || BitConverter.SingleToInt32Bits(env.biomeTransitionWidth) != BitConverter.SingleToInt32Bits(_width)
                    || (int)Generation.GetValue(terrain) != _generation
                    || (!_tint && (int)VoxelFrozenColumnInputs.BiomeHistoryCursor.GetValue(null) != _cursor))
                    throw new InvalidOperationException("Canonical parent generation/history or biome decision context changed before effect.");
                // A nulled role entry or any biome whose generation stamp moved fails the check.
                for (int index = 0; index < _roles.Length; index++)
                    if (_roles[index] == null || _roles[index].biomeGeneration != _stamps[index])
                        throw new InvalidOperationException("Canonical biome generation stamp changed before effect.");
            }

            /// <summary>
            /// Zero means no allowance yet. The first call sets the value and later calls can only
            /// shrink it: 500, then 400, then 600 leaves 400. Vegetation is then held to that
            /// shared end.
            /// </summary>
            internal void FreezeAllowance(long sharedEnd)
            {
                RequireThread();
                _sharedEnd = _sharedEnd == 0L ? sharedEnd : Math.Min(_sharedEnd, sharedEnd);
                if (_vegetation != null) _vegetation.RequirePassiveExpiry(_sharedEnd);
            }

            /// <summary>
            /// Idempotent. It disposes the live source captures and clears the roles and key map,
            /// which makes RequireSourceCurrent fail from here on. Vegetation is only retired, not
            /// disposed, because InstallVegetation still installs from it and Dispose frees it
            /// later.
            /// </summary>
            internal void RetireSources()
            {
                RequireThread();
                if (_sourcesRetired) return;
                if (_copyScratch != null)
                {
                    _copyScratch.Dispose();
                    _copyScratch = null;
                }
                if (_materials != null)
                {
                    _materials.Dispose();
                    _materials = null;
                }
                if (_context != null)
                {
                    _context.Dispose();
                    _context = null;
                }
                if (_columns != null)
                {
                    _columns.Dispose();
                    _columns = null;
                }
                if (_seed != null)
                {
                    _seed.Dispose();
                    _seed = null;
                }
                if (_vegetation != null)
                    _vegetation.RetireSource();
                if (_roles != null) Array.Clear(_roles, 0, _roles.Length);
                _roles = null;
                _keys?.Clear();
                _keys = null;
                _sourcesRetired = true;
            }

            /// <summary>
            /// Allowed only after capture and retirement, before the single claim, and only with
            /// the same budget instance. _selections[0] always exists because Capture requires at
            /// least one distinct role. If a failure comes after the owner was created, the
            /// exception carries that owner so the caller can clean it up; _busy is cleared on
            /// every path.
            /// </summary>
            internal NativeOwnedPaintBindingsPreparation PrepareChildBindings(VoxelPlayEnvironment child,
                IxdeZaPackRuntimeBindings factoryBindings, NativeStorageBudget budget)
            {
                RequireThread();
                if (_closed || _retiring || _busy || _claimed || !_captured || !_sourcesRetired
                    || !ReferenceEquals(budget, _budget))
                    throw new InvalidOperationException("Canonical historical initialization is unavailable.");
                _busy = true;
                NativeOwnedPaintBindingsPreparation owner = null;
                try
                {
                    VoxelFrozenPaintInitializationContext init = _snapshot.ReadPaintInitializationContext(
                        _selections[0].CapturedSky);
                    // The provenance seed goes through the same uint-to-int reinterpretation used
                    // for world.seed, so the values compare in one domain.
                    if (init.Seed != unchecked((int)(uint)_provenance.Seed))
                        throw new InvalidOperationException("Historical child seed differs from provenance.");
                    CheckAllowance();
                    owner = NativeOwnedPaintBindingsPreparation.Prepare(child, factoryBindings,
                        _frozenContent, budget, _deadline);
                    owner.ApplyHistoricalInitialization(init);
                    CheckAllowance();
                    return owner;
                }
                catch (Exception failure)
                {
                    if (owner != null)
                        throw new NativeOwnedPaintBindingsPreparation.PreparationFailure(failure, owner);
                    throw;
                }
                finally
                {
                    _busy = false;
                }
            }

            /// <summary>
            /// Hydrates exactly one chunk into the child. A chunk's position must be its coordinate
            /// times 16 plus 8 on each axis: coordinate (1,-2,0) needs position (24,-24,8).
            /// </summary>
            internal CanonicalChildHydration Hydrate(VoxelPlayEnvironment child,
                VoxelPlay4WorldContentRegistry registry, VoxelPlay4ChunkCodec codec, VoxelChunk chunk,
                NativeStorageBudget budget, ChunkCoord coordinate, byte[] before, bool smooth, bool above)
            {
                RequireThread();
                if (_closed || _retiring || !_captured || !_sourcesRetired || _claimed || _busy || !ReferenceEquals(budget, _budget)
                    || child == null || registry == null || codec == null || chunk == null || child.world == null
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(child.world, chunk)
                    || chunk.position.x != coordinate.X * 16.0 + 8.0 || chunk.position.y != coordinate.Y * 16.0 + 8.0
                    || chunk.position.z != coordinate.Z * 16.0 + 8.0)
                    throw new InvalidOperationException("Canonical child hydration requires its one exact historical image and ledger.");
                WorldDefinition originalWorld = child.world;
                VoxelPlayTerrainGenerator originalTerrain = originalWorld.terrainGenerator;
                Voxel[] originalVoxels = chunk.voxels;
                VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelProperty>> originalProperties = chunk.voxelsProperties;
                Dictionary<int, MicroVoxels> originalMicro = chunk.microVoxels;
                bool originalSmooth = chunk.hasSmoothCandidate, originalAbove = chunk.isAboveSurface;
                // The target chunk must be unpopulated, unmodified, not a cloud, and have a voxel
                // array of exactly StructureTidyLargestFloatingGroup entries.
                if (originalWorld.seed != unchecked((int)(uint)_provenance.Seed) || originalVoxels == null
                    || originalVoxels.Length != StructureTidyLargestFloatingGroup || chunk.isPopulated || chunk.modified || chunk.isCloud)
                    throw new InvalidOperationException("Canonical child inputs are not pristine or have a different seed.");
                _busy = true;
                try
                {
                    if (_deadline.IsExpired)
                        throw new TimeoutException("Original canonical child deadline expired.");
                    CheckAllowance();
                    if (child == null || chunk == null || (object)child.world != originalWorld
                        || originalWorld == null || !VoxelPlay4RuntimeWorldOwnership.Owns(originalWorld, chunk)
                        || (object)originalWorld.terrainGenerator != originalTerrain || originalWorld.seed != unchecked((int)(uint)_provenance.Seed)
                        || chunk.position.x != coordinate.X * 16.0 + 8.0 || chunk.position.y != coordinate.Y * 16.0 + 8.0
                        || chunk.position.z != coordinate.Z * 16.0 + 8.0 || !ReferenceEquals(chunk.voxels, originalVoxels)
                        || !ReferenceEquals(chunk.voxelsProperties, originalProperties) || !ReferenceEquals(chunk.microVoxels, originalMicro)
                        || chunk.hasSmoothCandidate != originalSmooth || chunk.isAboveSurface != originalAbove
                        || chunk.isPopulated || chunk.modified || chunk.isCloud)
                        throw new InvalidOperationException("Canonical child operands changed during the original clock callback.");
                    codec.RequireInitializedPaintSourceBindings(child, _frozenContent);
                    // The claim is taken before any installation. A failure below therefore still
                    // consumes the single hydration, and _child stays leased, so Dispose refuses
                    // until ReleaseChild is called.
                    _claimed = true;
                    _child = new CanonicalChildHydration(this) { Environment = child, Codec = codec };
                    try
                    {
                        _child.CodecBorrow = codec.BorrowOwnedPaintBindings();
                        VoxelFrozenColumnInputs.PaintNumericInstallation installation;
                        try
                        {
                            _child.Installation = _snapshot.InstallInitializedPaintNumericInputs(
                                child.world.terrainGenerator as TerrainDefaultGenerator, _budget);
                        }
                        catch (VoxelFrozenColumnInputs.PaintNumericConstructionFailure failure)
                        {
                            // The partly built installation is kept on the child so that the
                            // CanonicalHydrationFailure thrown below carries it for cleanup.
                            _child.Installation = failure.CleanupOwner;
                            throw;
                        }
                        installation = _child.Installation;
                        // Material operands, terrain roles, sky islands and strata come from the
                        // first selection, and only biome selections are installed per distinct
                        // role. The installs run in the order written here, with two allowance
                        // checks between them.
                        installation.InstallMaterialOperands(_selections[0], codec);
                        for (int index = 0; index < _selections.Length; index++)
                            installation.InstallBiomeSelection(_selections[index], registry, codec);
                        installation.InstallTerrainPaintRoles(_selections[0], codec);
                        installation.InstallSkyIslands(_selections[0], codec);
                        installation.InstallInitializedCaves(_snapshot);
                        installation.InstallStrataPolicyWithOreBands(_selections[0], registry, codec);
                        CheckAllowance();
                        installation.InstallInitializedBiomeContext(_snapshot, registry, codec);
                        installation.InstallInitializedBeforeChunkInputs(chunk, before, smooth, above);
                        CheckAllowance();
                        return _child;
                    }
                    catch (Exception failure)
                    {
                        // Every failure after the claim is wrapped together with the leased child,
                        // so the caller receives the object that owns whatever was installed.
                        throw new CanonicalHydrationFailure(failure, _child);
                    }
                }
                finally
                {
                    _busy = false;
                }
            }

            /// <summary>
            /// Valid at most once, for the exact child returned by Hydrate, and only when
            /// vegetation was captured. A non-null VegetationInstallation blocks a second call. An
            /// installation failure keeps its partial owner on the child before wrapping.
            /// </summary>
            internal void InstallVegetation(CanonicalChildHydration child, NativeStorageBudget budget)
            {
                RequireThread();
                if (_closed || _retiring || _busy || !_captureVegetation || !_captured || !_sourcesRetired
                    || !_claimed || _vegetation == null || !ReferenceEquals(budget, _budget)
                    || child == null || !ReferenceEquals(_child, child) || child.Installation == null
                    || child.CodecBorrow == null || child.Codec == null
                    || child.Environment == null || child.VegetationInstallation != null)
                    throw new InvalidOperationException("Canonical vegetation requires this exact active completed child hydration and ledger.");
                _busy = true;
                try
                {
                    CheckAllowance();
                    try
                    {
                        child.VegetationInstallation = _vegetation.InstallIntoOwnedChild(child.Environment,
                            child.Codec, budget, child.Installation);
                    }
                    catch (NativeVegetationRingInputs.InstallationFailure failure)
                    {
                        child.VegetationInstallation = failure.CleanupOwner;
                        throw new CanonicalHydrationFailure(failure, child);
                    }
                }
                finally
                {
                    _busy = false;
                }
            }

            /// <summary>
            /// Only ends the lease; it frees none of the child's installations. It refuses a
            /// foreign child or one still inside a busy call.
            /// </summary>
            internal void ReleaseChild(CanonicalChildHydration child)
            {
                RequireThread();
                if (_busy || !ReferenceEquals(_child, child))
                    throw new InvalidOperationException("Canonical child lease is foreign or still executing.");
                _child = null;
            }

            /// <summary>
            /// Idempotent through _closed, and it refuses while a child is leased or a call is
            /// running. _retiring is set first so re-entrant calls are rejected. Frozen images are
            /// released before the budget tickets that account for them, and the metadata
            /// reservation taken first by Capture goes last.
            /// </summary>
            public void Dispose()
            {
                RequireThread();
                if (_closed) return;
                if (_busy || _child != null)
                    throw new InvalidOperationException("Canonical historical images remain leased to a child.");
                _retiring = true;
                RetireSources();
                if (_vegetation != null) { _vegetation.Dispose(); _vegetation = null; }
                if (_snapshot != null)
                {
                    // The snapshot gets no Dispose call here; its captured caves, parent height
                    // cache and native biome context are closed one by one.
                    _snapshot.CloseCapturedCaves();
                    _snapshot.CloseCapturedParentHeightCache();
                    _snapshot.CloseNativeBiomeContext();
                    _snapshot = null;
                }
                if (_snapshotTicket != null) { _snapshotTicket.Dispose(); _snapshotTicket = null; }
                if (_selections != null)
                {
                    for (int index = 0; index < _selections.Length; index++)
                    {
                        if (_selections[index] != null) _selections[index].Dispose();
                        _selections[index] = null;
                    }
                    _selections = null;
                }
                if (_selectionTicket != null) { _selectionTicket.Dispose(); _selectionTicket = null; }
                _stamps = null; _bytes = null; _cells = null; _rows = null; _bands = null; _frozenContent = null;
                if (_metadata != null) { _metadata.Dispose(); _metadata = null; }
                _closed = true;
            }
        }

        internal sealed class CanonicalPaintAdmissionFailure : InvalidOperationException
        {
            /// <summary>
            /// This owner must still be disposed by whoever catches the exception; the message says
            /// that retry belongs on the owner thread.
            /// </summary>
            internal readonly IDisposable CleanupOwner;

            internal CanonicalPaintAdmissionFailure(Exception error, IDisposable owner)
                : base("Canonical admission cleanup requires owner-thread retry.", error)
            {
                CleanupOwner = owner;
            }
        }

        internal sealed partial class CanonicalPaintWitnessRequest : IDisposable, ICanonicalChunkPaintScope
        {
            private IxdeZaOfflineCompositionRoot _root;
            private VoxelPlayEnvironment _environment;
            private WorldDefinition _world;
            private VoxelPlay4LayeredTerrainGenerator _terrain;
            private VoxelPlay4Backend _backend;
            private FrozenContentRegistry _content;
            private object _session;
            private object _bindings;
            /// <summary>
            /// The managed thread that built the request.
            /// </summary>
            private readonly int _thread;
            private readonly int _epoch;
            private readonly int _lifetime;
            private readonly int _seed;
            private readonly int _switches;
            private readonly WorldId _worldId;
            private readonly Hash256 _packHash;
            private object _caves;
            private object _sky;
            private object _strata;
            private readonly ChunkCoord _coordinate;
            private readonly NativeStorageBudget _budget;
            private readonly NativeDeadline _deadline;
            private readonly CancellationToken _cancellation;
            private bool _canceled;
            private bool _claimed;
            private int _frame;
            private int _phase;
            /// <summary>
            /// A Stopwatch timestamp that CheckSharedExpiry compares against GetTimestamp.
            /// </summary>
            private long _sharedEnd;
            /// <summary>
            /// Guards _canceled, and Cancel also reads _claimed under this lock, so a cancel and a
            /// claim cannot interleave inside Cancel.
            /// </summary>
            private readonly object _cancelGate = new object();
            private readonly bool _waitForVegetation;
            private bool _vegetationEligible;
            private FieldInfo _vegetationFirst;
            private FieldInfo _vegetationLast;
            private FieldInfo _cacheField;
            private FieldInfo _chunkField;
            private IDictionary _cache;
            private VoxelPlay4ChunkCodec _codec;
            private VoxelChunk _borrowed;
            private Voxel[] _voxels;
            private object _properties;
            private object _micro;
            private byte[] _comparison;
            private IDisposable _comparisonTicket;
            internal IDisposable Metadata;
            private CanonicalChunkPaintWitness _record;
            internal Exception Failure;
            internal bool Active;
            internal bool Generating;
            internal bool Terminal;
            internal bool Cleaning;
            internal CancellationTokenRegistration Registration;
            /// <summary>
            /// Continuations run asynchronously, so completing this source never runs awaiting code
            /// inline on the completing thread.
            /// </summary>
            private readonly TaskCompletionSource<CanonicalChunkPaintWitness> _source;
            internal Exception CleanupFailure;
            private MethodInfo _singleCreateMethod;

            /// <summary>
            /// True only while a vegetation-waiting request is still live: not yet observed
            /// eligible, not terminal and not canceled.
            /// </summary>
            internal bool WaitingForVegetation
            {
                get { return _waitForVegetation && !_vegetationEligible && !Terminal && !Canceled; }
            }

            internal Task<CanonicalChunkPaintWitness> Completion
            {
                get { return _source.Task; }
            }

            internal bool PaintCompleted
            {
                get { return _record != null && _record.Completed; }
            }

            internal VoxelPlayEnvironment Environment { get { return _environment; } }
            internal VoxelPlay4LayeredTerrainGenerator Terrain { get { return _terrain; } }

            internal bool Canceled
            {
                get { lock (_cancelGate) return _canceled; }
            }

            /// <summary>
            /// Root state is recorded once here. The world and terrain may be null, and then seed,
            /// switches, caves, sky and strata fall back to 0 or null. The witness record and the
            /// completion source are created here too.
            /// </summary>
            internal CanonicalPaintWitnessRequest(IxdeZaOfflineCompositionRoot root, ChunkCoord coordinate,
                NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation, IDisposable metadata,
                bool captureHydration, bool captureVegetation = false, bool waitForVegetation = false, long postedAt = 0L)
            {
                _root = root;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _coordinate = coordinate;
                _epoch = root._runtimeAttemptEpoch;
                _lifetime = root._templateSourceLifetime;
                _environment = root.environment;
                _world = _environment == null ? null : _environment.world;
                _terrain = _world == null ? null : _world.terrainGenerator as VoxelPlay4LayeredTerrainGenerator;
                _backend = root._backend;
                _content = root._content;
                _session = root._identitySession;
                _bindings = root._packBindings;
                _budget = budget;
                _deadline = deadline;
                _cancellation = cancellation;
                Metadata = metadata;
                _waitForVegetation = waitForVegetation;
                // For waiting requests the post time is the initial shared end, and later updates
                // only ever lower it with Math.Min.
                if (waitForVegetation) _sharedEnd = postedAt;
                _worldId = root._identityWorldId;
                _packHash = root._packSetHash;
                _seed = _world == null ? 0 : _world.seed;
                _switches = Switches(_environment);
                _caves = _terrain == null ? null : _terrain.Caves;
                _sky = _terrain == null ? null : _terrain.SkyIslands;
                _strata = _terrain == null ? null : _terrain.Strata;
                _record = new CanonicalChunkPaintWitness(coordinate, _worldId, _packHash, _epoch, unchecked((uint)_seed),
                    captureHydration, budget, deadline, captureVegetation, waitForVegetation);
                _source = new TaskCompletionSource<CanonicalChunkPaintWitness>(this,
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            /// <summary>
            /// X and Z must fit signed 24-bit (-8388608 to 8388607) and Y signed 16-bit, because
            /// those are the widths NativeHash packs. Values outside them would wrap onto another
            /// coordinate's key.
            /// </summary>
            internal static void ValidateCoordinate(ChunkCoord c)
            {
                if (c.X < -(1 << 23) || c.X > (1 << 23) - 1 || c.Z < -(1 << 23) || c.Z > (1 << 23) - 1
                    || c.Y < short.MinValue || c.Y > short.MaxValue)
                    throw new ArgumentOutOfRangeException("c", "Coordinate aliases the pinned native chunk-key range.");
            }

            private long Hash { get { return NativeHash(_coordinate); } }

            internal static long NativeHash(ChunkCoord coordinate)
            {
                // Each axis is offset to unsigned before masking (+ binds tighter than &). X then
                // fills bits 40 to 63, Y bits 24 to 39 and Z bits 0 to 23. The origin packs as
                // 0x800000 << 40 | 0x8000 << 24 | 0x800000, which sets bit 63, so the key is
                // negative whenever X is zero or more.
                return ((long)(coordinate.X + (1 << 23) & 0xffffff) << 40)
                    | ((long)(coordinate.Y + 32768 & 0xffff) << 24)
                    | (uint)(coordinate.Z + (1 << 23) & 0xffffff);
            }

            /// <summary>
            /// Fails when the named field is missing, static, or not an int, so a later GetValue
            /// cast to int cannot fail on type.
            /// </summary>
            private static FieldInfo PendingCursor(string name)
            {
                FieldInfo field = typeof(VoxelPlayEnvironment).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null || field.FieldType != typeof(int) || field.IsStatic)
                    throw new InvalidOperationException("Pinned pending vegetation cursor changed: " + name);
                return field;
            }

            internal bool TryObservePendingVegetation()
            {
                if (!_waitForVegetation || _vegetationEligible || !Active)
                    throw new InvalidOperationException("Pending vegetation polling is outside its exclusive waiting request.");
                CheckSharedExpiry();
                _sharedEnd = Math.Min(_sharedEnd, _deadline.CaptureSharedExpiry(
                    () => Stopwatch.GetTimestamp(), Stopwatch.Frequency));
                RequireCurrent();
                RequireAbsent();
                CheckSharedExpiry();
                int first = (int)_vegetationFirst.GetValue(_environment);
                int last = (int)_vegetationLast.GetValue(_environment);
                int count = _environment.vegetationInCreationQueueCount;
                if (first < -1 || first >= 20000 || last < -1
                    || last >= 20000 || count < 0
                    || count > 1048576)
                    throw new InvalidOperationException("Pending vegetation raw header is outside its pinned bounds.");
                // For example, first -1 and last 4 give a span of 5, and first 19998 and last 2
                // give (2-19998+20000)%20000 = 4.
                int interval = first < 0 ? last + 1
                    : (last - first + 20000) % 20000;
                _vegetationEligible = count > 0 && interval > 0;
                return _vegetationEligible;
            }

            /// <summary>
            /// Has no effect once the request is claimed, so a claimed request can no longer become
            /// canceled.
            /// </summary>
            internal void Cancel() { lock (_cancelGate) if (!_claimed) _canceled = true; }

            internal void RequireAbsent()
            {
                // _cache is probed with the packed NativeHash key, and the environment by the
                // chunk's center; a hit in either one rejects the paint.
                if (_cache.Contains(Hash) || _environment.GetChunk(Center, false) != null)
                    throw new InvalidOperationException("Canonical paint requires no cached resident or empty history for the exact coordinate.");
            }

            /// <summary>
            /// Checks the original deadline; CheckSharedExpiry separately checks the shared
            /// allowance, which may end earlier.
            /// </summary>
            internal void CheckOriginalDeadline()
            {
                if (_deadline.Remaining <= System.TimeSpan.Zero) throw new TimeoutException("Canonical generation exceeded its original deadline.");
            }

            internal void CheckSharedExpiry()
            {
                if (Stopwatch.GetTimestamp() >= _sharedEnd)
                    throw new TimeoutException("Canonical generation exceeded its shared original allowance.");
            }

            private static int Switches(VoxelPlayEnvironment e)
            {
                // Bit flags: 1 multithreaded generation, 2 trees, 4 vegetation, 8 ores and 16
                // detail generators. Multithreading plus ores gives 9.
                return e == null ? 0 : (e.multiThreadGeneration ? 1 : 0) | (e.enableTrees ? 2 : 0)
                    | (e.enableVegetation ? 4 : 0) | (e.enableOres ? 8 : 0)
                    | (e.enableDetailGenerators ? 16 : 0);
            }

            /// <summary>
            /// Fails if another enrollment owner exists or a root scene mutation is in progress.
            /// </summary>
            internal void RequireExclusiveAdmission()
            {
                RequireCurrent();
                if (_root._templateAgentEnrollmentOwner != null || _root._templateRootSceneMutationDepth != 0)
                    throw new InvalidOperationException("Competing owner acquired canonical generation's scene window.");
            }

            internal void BeginServiceFrame()
            {
                _frame = UnityEngine.Time.frameCount;
            }

            /// <summary>
            /// A waiting request keeps the smaller of its existing end and the new allowance; any
            /// other request replaces the end on every call. The codec is borrowed only after the
            /// current and absence checks pass, and the allowance is checked again afterwards.
            /// </summary>
            internal void PrepareCall()
            {
                _frame = UnityEngine.Time.frameCount;
                long allowance = _deadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency);
                _sharedEnd = _waitForVegetation ? Math.Min(_sharedEnd, allowance) : allowance;
                RequireCurrent(); RequireAbsent();
                _codec = _backend.BorrowCanonicalPaintCodec(_environment, _content);
                CheckSharedExpiry();
            }

            bool ICanonicalChunkPaintScope.Matches(VoxelChunk chunk)
            {
                // A chunk matches only when its position equals this request's center; null never
                // matches.
                return chunk != null && SamePosition(chunk.position, Center);
            }
        }
    }
}
