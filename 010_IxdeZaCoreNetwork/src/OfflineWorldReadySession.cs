/*
 * Keeps one owner's admitted offline world open and publishes each new durable generation of it.
 * The current committed state is held in five fields (identity directory, allocator state, commit
 * fence, generation candidate, receipt bundle) and replaced together only after a publication is
 * verified. Save, dimension travel, Creative inventory and block commits, template placement and
 * background saves share one pipeline: reload the durable stores, check that the fence still
 * anchors the current candidate, build generation N+1 in the other slot, validate it, publish it,
 * read it back, commit the fence, then install the result in memory. Any failure inside that
 * pipeline faults the session and releases the world family. Two locks are always nested
 * publication-then-state, and some entry points must run on the constructing thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network;

/// <summary>
/// Session object for one admitted world family; callers read committed state through the
/// properties and advance it only through the publication methods, and must call Close or Dispose
/// to release the family.
/// </summary>
public sealed class OfflineWorldReadySession : IDisposable
{
    /// <summary>
    /// Thread that built the session; EnsureAuthorityThread rejects reservation, background-save,
    /// template and recovery calls from any other thread.
    /// </summary>
    private readonly int _authorityThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Guards short reads and writes of the mutable fields below; it is taken inside
    /// _publicationGate wherever both are held, so the acquisition order stays
    /// publication-then-state and cannot deadlock.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Serialises whole publications; every write to _candidate in this class happens while this
    /// gate is held, so a holder can read the candidate without it being replaced mid-operation.
    /// </summary>
    private readonly object _publicationGate = new();
    /// <summary>
    /// Starts true and is cleared by Close, FaultAndRelease and the template failure paths; nothing
    /// in this class sets it back to true, so a session cannot be re-admitted.
    /// </summary>
    private bool _admitted = true;
    /// <summary>
    /// Per-dimension parked state keyed by dimension, rebuilt from the parked checkpoint after each
    /// dimension travel and emptied when the session retires.
    /// </summary>
    private readonly Dictionary<ContentKey, WorldDimensionLocalState> _dimensionLocalStates = new();
    /// <summary>
    /// Non-null while a background storage task is in flight; EnsureAdmitted treats it as a pending
    /// publication, so other publications are refused until it is completed or drained.
    /// </summary>
    private BackgroundSave? _backgroundSave;
    /// <summary>
    /// Evidence recorded when a template placement binds a durable decision;
    /// OpenTemplateRecoveryInternal accepts a recovery lease only if its evidence equals this
    /// anchor.
    /// </summary>
    private VoxelMutationRecoveryEvidence _templateRecoveryAnchor;
    /// <summary>
    /// Base path stored with the anchor above; while it is null or empty, template recovery is
    /// refused.
    /// </summary>
    private string? _templateRecoveryPath;
    /// <summary>
    /// True only for the span of a template commit; it makes EnsureAdmitted throw, IsAdmitted
    /// report false and Close refuse, so nothing else publishes or closes mid-template.
    /// </summary>
    private bool _templatePublication;
    /// <summary>
    /// At most one Creative reservation exists at a time; TryBeginCreativePublicationReservation
    /// sets it and the reservation's Dispose clears it.
    /// </summary>
    private CreativePublicationReservation? _creativeReservation;
    /// <summary>
    /// Cleared to null only after the family has been disposed in ReleaseFamilyAfterAcknowledgment;
    /// template recovery requires it to be null.
    /// </summary>
    private OfflineWorldFamilyIntentSession? _family;
    private readonly TrustedOfflineProfileContext _profile;
    private readonly OfflineVoxelTemplatePolicy? _templatePolicy;
    /// <summary>
    /// Durable lineage stamped into every candidate and receipt bundle this session builds, and
    /// compared against incoming Creative mutations.
    /// </summary>
    private readonly ulong _lineage;
    private PlayerIdentityDirectory _directory;
    private WorldEntityAllocatorState _allocator;
    /// <summary>
    /// Must equal the freshly loaded durable fence at the start of each publication, otherwise
    /// another writer has moved the world and the publication fails.
    /// </summary>
    private WorldCommitFence _fence;
    /// <summary>
    /// Current committed generation; its manifest supplies the generation number and slot that each
    /// next candidate is derived from.
    /// </summary>
    private IdentityAwareGenerationCandidate _candidate;
    private CreativeWorldReceiptBundle _receipts;
    private bool _closed;
    private bool _faulted;
    /// <summary>
    /// Test hook invoked at fixed points: before generation publication, after it, and after fence
    /// publication; set to null on retirement.
    /// </summary>
    private Action<OfflineWorldLifecycleCheckpoint>? _checkpoint;
    /// <summary>
    /// Allocator that owns the publication-reservation count and the prefetch failure; every
    /// publication path takes one reservation from it and gives it back when done.
    /// </summary>
    private readonly OfflineWorldLifecycleEntityAllocator _entities;
    private readonly OfflineWorldSaveService _worldSaves;
    /// <summary>
    /// Restore result handed to the constructor; exposed through RestoreResult and dropped on
    /// retirement.
    /// </summary>
    private OfflineGameplayRestoreResult? _restoreResult;
    /// <summary>
    /// The constructor seeds the twelve fields from here through attachments from the restore
    /// result; markets, commissions and gathering are set only by BindCreativeMutationStores.
    /// </summary>
    private InventoryStore? _creativeInventories;
    private EquipmentStore? _creativeEquipment;
    private ProgressionStore? _creativeProgression;
    private AbilityFormulaAuthority? _creativeFormulas;
    private AbilityLoadoutStore? _creativeLoadouts;
    private AbilityAuthority? _creativeAbilities;
    private DroppedItemStore? _creativeDrops;
    private ChunkRevisionStore? _creativeChunks;
    private TimedProjectileItemAuthority? _creativeProjectiles;
    private CreatureInteractionAuthority? _creativeCreatures;
    private FarmingAuthority? _creativeFarming;
    private SurfaceAttachmentAuthority? _creativeAttachments;
    private SettlementMarketAuthority? _creativeMarkets;
    private CommissionBoardRuntime? _creativeCommissions;
    private GatheringAuthority? _creativeGathering;
    /// <summary>
    /// Becomes true after the first successful bind; from then on, a rebind must pass identical
    /// references for every store, including optional ones that were null.
    /// </summary>
    private bool _creativeMutationStoresBound;

    /// <summary>
    /// Rejects null for every reference-type dependency except the restore result, checkpoint and
    /// template policy; it does not cross-check mode, packs and owner, which the later preflight
    /// does.
    /// </summary>
    internal OfflineWorldReadySession(
        OfflineWorldFamilyIntentSession family,
        TrustedOfflineProfileContext profile,
        WorldGameplayMode mode,
        ActiveWorldPackSet packs,
        ulong lineage,
        BootSessionEpoch bootEpoch,
        ActorReservationReference owner,
        OfflineWorldLifecycleEntityAllocator entities,
        PlayerIdentityDirectory directory,
        WorldEntityAllocatorState allocator,
        WorldCommitFence fence,
        IdentityAwareGenerationCandidate candidate,
        CreativeWorldReceiptBundle receipts,
        OfflineWorldSaveService worldSaves,
        OfflineGameplayRestoreResult? restoreResult,
        Action<OfflineWorldLifecycleCheckpoint>? checkpoint,
        OfflineVoxelTemplatePolicy? templatePolicy = null)
    {
        _family = family ?? throw new ArgumentNullException(nameof(family));
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _lineage = lineage;
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _allocator = allocator;
        _fence = fence;
        _candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        _receipts = receipts ?? throw new ArgumentNullException(nameof(receipts));
        Mode = mode;
        Packs = packs ?? throw new ArgumentNullException(nameof(packs));
        BootEpoch = bootEpoch;
        Owner = owner;
        _entities = entities ?? throw new ArgumentNullException(nameof(entities));
        // Public view of the same allocator object held in _entities, so callers and the session
        // share reservations.
        Entities = _entities;
        _worldSaves = worldSaves ?? throw new ArgumentNullException(nameof(worldSaves));
        _restoreResult = restoreResult;
        // With a null restore result, all of these stay null and BindCreativeMutationStores must
        // supply the stores before Creative publication can be reserved.
        _creativeInventories = restoreResult?.InventoryStore;
        _creativeEquipment = restoreResult?.EquipmentStore;
        _creativeProgression = restoreResult?.ProgressionStore;
        _creativeFormulas = restoreResult?.FormulaAuthority;
        _creativeLoadouts = restoreResult?.AbilityLoadoutStore;
        _creativeAbilities = restoreResult?.AbilityAuthority;
        _creativeDrops = restoreResult?.DropStore;
        _creativeChunks = restoreResult?.ChunkRevisionStore;
        _creativeProjectiles = restoreResult?.ProjectileAuthority;
        _creativeCreatures = restoreResult?.CreatureAuthority;
        _creativeFarming = restoreResult?.FarmingAuthority;
        _creativeAttachments = restoreResult?.AttachmentAuthority;
        _checkpoint = checkpoint;
        _templatePolicy = templatePolicy;
    }

    /// <summary>True only if the newly admitted baseline contains this chunk.</summary>
    public bool HasSavedChunkBaseline(ChunkCoord chunk)
    {
        // Takes both gates so a publication cannot swap the baseline between the admission check
        // and the lookup; EnsureAdmitted also throws while any publication is pending.
        lock (_publicationGate)
        {
            lock (_stateGate)
            {
                EnsureAdmitted();
                return _worldSaves.ContainsBaselineChunk(chunk);
            }
        }
    }

    /// <summary>
    /// Reports the provenance recorded in the admitted baseline; returns false when the save
    /// service has none, and throws when the session is not admitted or a publication is pending.
    /// </summary>
    public bool TryGetAdmittedGenerationProvenance(out Generation.WorldGenerationProvenance provenance)
    {
        lock (_publicationGate)
        {
            lock (_stateGate)
            {
                EnsureAdmitted();
                return _worldSaves.TryGetBaselineGenerationProvenance(out provenance);
            }
        }
    }

    public ActorReservationReference Owner { get; }
    public EntityId Actor => Owner.ActorId;
    public IEntityIdAllocator Entities { get; }
    public WorldId WorldId => Owner.WorldId;
    public WorldGameplayMode Mode { get; }
    public ActiveWorldPackSet Packs { get; }
    public BootSessionEpoch BootEpoch { get; }
    /// <summary>
    /// Reads the committed manifest without an admission check, so it still reports the last
    /// committed generation after Close or a fault.
    /// </summary>
    public ulong Generation
    {
        get
        {
            lock (_stateGate)
            {
                var manifest = _candidate.Manifest;
                return manifest.Generation;
            }
        }
    }
    /// <summary>
    /// Immutable after construction, so no lock is taken.
    /// </summary>
    public ulong DurableLineage => _lineage;
    public OperationStreamId CreativeOperationStreamId
    {
        get
        {
            lock (_stateGate)
            {
                return _receipts.StreamId;
            }
        }
    }
    public ulong CreativeCommittedHighWater
    {
        get
        {
            lock (_stateGate)
            {
                return _receipts.CommittedHighWater;
            }
        }
    }
    /// <summary>
    /// Decodes a fresh image from the current candidate on every call; null means the candidate
    /// carries no dimension state, which dimension travel rejects.
    /// </summary>
    public WorldDimensionSaveImage? Dimensions
    {
        get
        {
            lock (_stateGate)
            {
                return IdentityAwareWorldBundle.DecodeDimensions(_candidate);
            }
        }
    }
    /// <summary>
    /// Cache for ActiveDimension: the candidate instance the cached value was decoded from, and
    /// that value.
    /// </summary>
    private IdentityAwareGenerationCandidate? _activeDimensionSource;
    private ContentKey? _activeDimension;

    public ContentKey? ActiveDimension
    {
        get
        {
            lock (_stateGate)
            {
                // Each successful publication installs a new candidate object, so a reference
                // change is enough to know the cache is stale; for example, after Save moves from
                // generation 4 to 5 the next read decodes again, and repeated reads at generation
                // 5 reuse the cached key.
                if (!ReferenceEquals(_activeDimensionSource, _candidate))
                {
                    _activeDimension = IdentityAwareWorldBundle.DecodeDimensions(_candidate)?.ActivePoint.Dimension;
                    _activeDimensionSource = _candidate;
                }
                return _activeDimension;
            }
        }
    }

    /// <summary>Semantic inventory history covered by this topology/identity generation.</summary>
    public uint CommittedInventoryRevision
    {
        get
        {
            lock (_publicationGate)
            {
                // Admission is checked under _stateGate, but decoding runs with only
                // _publicationGate held, which is enough because candidate replacement also
                // requires that gate.
                lock (_stateGate) EnsureAdmitted();
                var inventory = InventorySaveCodec.Decode(_candidate.CopyBundle(IdentityAwareBundleKind.Inventory));
                // Throws ArgumentException naming Actor if the committed inventory bundle has no
                // inventory for the owner actor.
                return FindInventory(inventory, Actor, nameof(Actor)).Revision;
            }
        }
    }
    /// <summary>Exact in-memory runtime stores rebuilt for the admitted ready generation.</summary>
    public OfflineGameplayRestoreResult? RestoreResult
    {
        get
        {
            lock (_stateGate)
            {
                // Checks only admitted, closed and faulted; unlike EnsureAdmitted it still answers
                // while a publication is pending.
                if (!_admitted || _closed || _faulted) throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState, "A closed or faulted session cannot export its restore result.");
                return _restoreResult;
            }
        }
    }

    /// <summary>Deterministically sorted persisted actor IDs admitted for this owner generation.</summary>
    public IReadOnlyList<EntityId> AdmittedAgents
    {
        get
        {
            lock (_publicationGate)
            {
                lock (_stateGate) EnsureAdmitted();
                var decoded = AbilitySaveCodec.Decode(
                    _candidate.CopyBundle(IdentityAwareBundleKind.Ability));
                // Builds a new array from the committed ability bundle on each call, so callers
                // may keep or modify the result without touching session state.
                var result = OfflineGenerationPreflight.ExtractAdmittedAgents(decoded.Actors);
                // Sorting makes the order independent of how actors were stored in the bundle;
                // zero or one entry needs no sort.
                if (result.Length > 1) Array.Sort(result);
                return result;
            }
        }
    }

    /// <summary>Persisted high-water mark; reserved unused IDs remain allocated.</summary>
    public ulong EntityHighWaterMark
    {
        get
        {
            lock (_publicationGate)
            {
                lock (_stateGate) EnsureAdmitted();
                // Loads the durable allocator store rather than the cached _allocator, so the
                // value reflects what is on disk at the time of the call.
                var state = _family.AllocatorStore.Load();
                return state.HighWater;
            }
        }
    }
    /// <summary>
    /// Folds every blocking condition into one answer: terminal state, an in-progress template
    /// publication, a failed entity prefetch, or a background storage task that has already
    /// faulted.
    /// </summary>
    public bool IsAdmitted
    {
        get
        {
            lock (_stateGate)
                return _admitted && !_closed && !_faulted && !_templatePublication
                    && _entities.PrefetchFailure is null
                    && _backgroundSave?.Storage?.IsFaulted != true;
        }
    }

    /// <summary>
    /// Lets callers learn whether a reservation must be disposed before Close will succeed.
    /// </summary>
    public bool HasPendingCreativePublication
    {
        get
        {
            lock (_stateGate) return _creativeReservation is not null;
        }
    }

    /// <summary>
    /// Registers the live runtime stores that Creative publication reserves; repeating the call
    /// with the same references is accepted, while any different reference after seeding or binding
    /// is rejected.
    /// </summary>
    public void BindCreativeMutationStores(
        InventoryStore inventories,
        EquipmentStore equipment,
        ProgressionStore progression,
        AbilityFormulaAuthority? formulas,
        AbilityLoadoutStore? loadouts,
        AbilityAuthority abilities,
        DroppedItemStore drops,
        ChunkRevisionStore chunks,
        TimedProjectileItemAuthority? projectiles,
        CreatureInteractionAuthority? creatures,
        FarmingAuthority farming,
        SurfaceAttachmentAuthority? attachments,
        SettlementMarketAuthority? markets,
        CommissionBoardRuntime? commissions,
        GatheringAuthority? gathering)
    {
        // These seven stores are required; the remaining parameters are optional, but formulas and
        // loadouts must be supplied or omitted as a pair.
        if (farming is null) throw new ArgumentNullException(nameof(farming));
        if (chunks is null) throw new ArgumentNullException(nameof(chunks));
        if (drops is null) throw new ArgumentNullException(nameof(drops));
        if (abilities is null) throw new ArgumentNullException(nameof(abilities));
        if (inventories is null) throw new ArgumentNullException(nameof(inventories));
        if (equipment is null) throw new ArgumentNullException(nameof(equipment));
        if (progression is null) throw new ArgumentNullException(nameof(progression));
        // The inequality of two null tests acts as an exclusive-or: it throws when exactly one of
        // the two is supplied.
        if ((formulas is null) != (loadouts is null))
        {
            throw new ArgumentException("Formula authority and loadout store must be bound together or both absent.");
        }

        lock (_publicationGate)
        {
            lock (_stateGate)
            {
                EnsureAdmitted();
                // Binding is only allowed in Creative mode; other modes throw before any reference
                // is compared.
                EnsureCreativeMutationMode();
                // Once the inventory store is known, whether from restore or from an earlier bind,
                // the core stores must be the same objects; drops are compared only when already
                // known or bound, because a restore result may leave them null.
                if (_creativeInventories is not null &&
                    (!ReferenceEquals(_creativeInventories, inventories) ||
                    !ReferenceEquals(_creativeEquipment, equipment) ||
                    !ReferenceEquals(_creativeProgression, progression) ||
                    !ReferenceEquals(_creativeFormulas, formulas) ||
                    !ReferenceEquals(_creativeLoadouts, loadouts) ||
                    !ReferenceEquals(_creativeAbilities, abilities) ||
                    ((_creativeDrops is not null || _creativeMutationStoresBound) && !ReferenceEquals(_creativeDrops, drops)) ||
                    !ReferenceEquals(_creativeChunks, chunks)))
                {
                    throw new InvalidOperationException(
                        "Creative mutation stores are already bound.");
                }
                // Optional authorities follow the same rule: once seeded or bound, the same
                // reference must come back, and a null must stay null.
                if ((_creativeMutationStoresBound || _creativeProjectiles is not null) &&
                    !ReferenceEquals(_creativeProjectiles, projectiles))
                {
                    throw new InvalidOperationException("Creative projectile authority is already bound.");
                }
                // Projectiles must be wired to the exact ability and inventory stores being bound,
                // so a reservation covers one coherent set of stores.
                if (projectiles is not null &&
                    !projectiles.IsBoundTo(abilities, inventories))
                {
                    throw new ArgumentException(
                        "Creative projectiles must share the bound actor and inventory stores.",
                        nameof(projectiles));
                }
                if ((_creativeMutationStoresBound || _creativeCreatures is not null) &&
                    !ReferenceEquals(_creativeCreatures, creatures))
                {
                    throw new InvalidOperationException("Creative creature authority is already bound.");
                }
                if ((_creativeMutationStoresBound || _creativeFarming is not null) &&
                    !ReferenceEquals(_creativeFarming, farming))
                {
                    throw new InvalidOperationException("Creative farming authority is already bound.");
                }
                if ((_creativeMutationStoresBound || _creativeAttachments is not null) &&
                    !ReferenceEquals(_creativeAttachments, attachments))
                {
                    throw new InvalidOperationException("Creative attachment authority is already bound.");
                }
                // Creatures, farming, markets and gathering must use the session's frozen pack
                // set, so content handles match the ones used in validation.
                if (creatures is not null &&
                    !creatures.IsBoundTo(Packs, abilities))
                {
                    throw new ArgumentException("Creative creatures must share the frozen pack and actor authority.", nameof(creatures));
                }
                if (!farming.IsBoundTo(Packs))
                {
                    throw new ArgumentException("Creative farming must share the frozen pack set.", nameof(farming));
                }
                if (attachments is not null &&
                    !attachments.IsBoundTo(inventories, Entities))
                {
                    throw new ArgumentException(
                        "Creative attachments must share the inventory store and entity allocator.",
                        nameof(attachments));
                }
                // Markets and commissions are never seeded from restore, so they are compared only
                // after a first bind.
                if (_creativeMutationStoresBound &&
                    (!ReferenceEquals(_creativeMarkets, markets) ||
                    !ReferenceEquals(_creativeCommissions, commissions)))
                    throw new InvalidOperationException(
                        "Creative economy authorities are already bound.");
                if (markets is not null && !markets.IsBoundTo(Packs))
                {
                    throw new ArgumentException(
                        "Creative markets must share the frozen pack set.", nameof(markets));
                }
                if (_creativeMutationStoresBound &&
                    !ReferenceEquals(_creativeGathering, gathering))
                    throw new InvalidOperationException(
                        "Creative gathering authority is already bound.");
                if (gathering is not null && !gathering.IsBoundTo(Packs, inventories))
                {
                    throw new ArgumentException(
                        "Creative gathering must share the frozen pack and inventory store.",
                        nameof(gathering));
                }
                // Fields are assigned only after every check has passed, so a rejected call leaves
                // the earlier binding untouched.
                _creativeInventories = inventories;
                _creativeEquipment = equipment;
                _creativeProgression = progression;
                _creativeFormulas = formulas;
                _creativeLoadouts = loadouts;
                _creativeAbilities = abilities;
                _creativeDrops = drops;
                _creativeChunks = chunks;
                _creativeProjectiles = projectiles;
                _creativeCreatures = creatures;
                _creativeFarming = farming;
                _creativeAttachments = attachments;
                _creativeMarkets = markets;
                _creativeCommissions = commissions;
                _creativeGathering = gathering;
                _creativeMutationStoresBound = true;
            }
        }
    }

    /// <summary>Deferred reserve half of a two-phase publication.</summary>
    public bool TryBeginCreativePublicationReservation(
        out CreativePublicationReservation? reservation)
    {
        // Checked before any lock, so a call from another thread fails without blocking.
        EnsureAuthorityThread();
        reservation = null;
        lock (_publicationGate)
        {
            lock (_stateGate)
            {
                // Terminal states throw, while the busy states below return false, so a caller can
                // retry a false result but not an exception.
                if (!_admitted || _closed || _faulted || _entities.PrefetchFailure is not null)
                {
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        "The offline world session is no longer admitted.");
                }
                EnsureCreativeMutationMode();
                // Only one publication may be in progress: an existing reservation, a background
                // save or a template commit makes this return false.
                if (_creativeReservation is not null ||
                    _backgroundSave is not null ||
                    _templatePublication)
                {
                    return false;
                }
                // The stores must have been bound, not merely seeded from restore, before a
                // reservation can be taken.
                if (_creativeInventories is null ||
                    _creativeEquipment is null ||
                    _creativeProgression is null ||
                    _creativeAbilities is null ||
                    _creativeDrops is null ||
                    _creativeChunks is null ||
                    _creativeFarming is null ||
                    !_creativeMutationStoresBound)
                {
                    return false;
                }
                // Entity reservation is taken first; the finally block gives it back if any later
                // step fails or returns false.
                if (!_entities.TryReservePublication()) return false;
                // Each child handle starts null so the finally block can dispose exactly the
                // reservations acquired before a failure.
                IDisposable? inventory = null, equipment = null, progression = null,
                    formulas = null, loadouts = null, abilityAuthority = null, drops = null,
                    chunks = null, farming = null;
                IDisposable? projectiles = null, attachments = null, creatures = null;
                IDisposable? markets = null, commissions = null, gathering = null;
                try
                {
                    // The chain stops at the first store that refuses, and optional stores are
                    // skipped when null; for example, if the chunk store refuses, inventory
                    // through drops are already held and are disposed in the finally block.
                    if (!_creativeInventories.TryReserveMutations(out inventory) ||
                        !_creativeEquipment.TryReserveMutations(out equipment) ||
                        !_creativeProgression.TryReserveMutations(out progression) ||
                        (_creativeFormulas is not null &&
                        !_creativeFormulas.TryReserveMutations(out formulas)) ||
                        (_creativeLoadouts is not null &&
                        !_creativeLoadouts.TryReserveMutations(out loadouts)) ||
                        !_creativeAbilities.TryReserveMutations(out abilityAuthority) ||
                        !_creativeDrops.TryReserveMutations(out drops) ||
                        !_creativeChunks.TryReserveMutations(out chunks) ||
                        (_creativeProjectiles is not null &&
                        !_creativeProjectiles.TryReserveMutations(out projectiles)) ||
                        (_creativeCreatures is not null &&
                        !_creativeCreatures.TryReserveMutations(out creatures)) ||
                        !_creativeFarming.TryReserveMutations(out farming) ||
                        (_creativeAttachments is not null &&
                        !_creativeAttachments.TryReserveMutations(out attachments)) ||
                        (_creativeMarkets is not null &&
                        !_creativeMarkets.TryReserveMutations(out markets)) ||
                        (_creativeCommissions is not null &&
                        !_creativeCommissions.TryReserveMutations(out commissions)) ||
                        (_creativeGathering is not null &&
                        !_creativeGathering.TryReserveMutations(out gathering)))
                    {
                        return false;
                    }
                    // Snapshots the generation, fence, stream and high-water at reservation time
                    // and takes ownership of every child handle acquired.
                    reservation = new CreativePublicationReservation(
                        this, _candidate.Manifest.Generation, _fence, _receipts.StreamId,
                        _receipts.CommittedHighWater, inventory, equipment, progression,
                        formulas, loadouts, abilityAuthority, drops, chunks, projectiles,
                        creatures, farming, attachments, markets, commissions, gathering);
                    _creativeReservation = reservation;
                    return true;
                }
                finally
                {
                    // Runs on both false returns and exceptions; releases children in reverse
                    // acquisition order, then the entity reservation, and is skipped only after a
                    // reservation object was created.
                    if (reservation is null)
                    {
                        gathering?.Dispose(); commissions?.Dispose(); markets?.Dispose();
                        attachments?.Dispose(); farming?.Dispose(); creatures?.Dispose();
                        projectiles?.Dispose();
                        chunks?.Dispose(); drops?.Dispose(); abilityAuthority?.Dispose();
                        loadouts?.Dispose(); formulas?.Dispose(); progression?.Dispose();
                        equipment?.Dispose(); inventory?.Dispose();
                        _entities.ReleasePublicationReservation();
                    }
                }
            }
        }
    }

    /// <summary>Capture only after a verified chunk scan and revision stage.</summary>
    public WorldSaveCapturePackage PrepareCapture(
        World.IVoxelBackend backend,
        ChunkRevisionStore revisions,
        ChunkPayloadFlags flags = ChunkPayloadFlags.AllState,
        FarmingAuthority? farming = null)
    {
        // No authority-thread check here; holding _publicationGate keeps the baseline steady while
        // the capture is built from the given backend and revision store.
        if (backend is null) throw new ArgumentNullException(nameof(backend));
        if (revisions is null) throw new ArgumentNullException(nameof(revisions));
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            return _worldSaves.PrepareCurrentBaselineCapture(
                Packs.RootManifest.Id, Packs.RootManifest.Version, Packs.PackSetHash,
                Packs.Content, backend, revisions, flags, farming);
        }
    }

    /// <summary>Stages inventory stores, validates a coherent family ownership preflight, and publishes.</summary>
    public ulong Save(
        WorldSaveCapturePackage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        GatheringAuthority? gatheringAuthority = null)
    {
        if (world is null) throw new ArgumentNullException(nameof(world));
        if (inventory is null) throw new ArgumentNullException(nameof(inventory));
        if (progression is null) throw new ArgumentNullException(nameof(progression));
        if (ability is null) throw new ArgumentNullException(nameof(ability));
        if (revisions is null) throw new ArgumentNullException(nameof(revisions));
        // The chunk mutation scope is entered before any lock and released when the method
        // returns; if another holder has it, Save throws, whereas TryBeginBackgroundSave returns
        // false instead.
        using var mutationScope = revisions.EnterMutation();
        if (!mutationScope.IsEntered) throw OfflineWorldLifecycle.Failure(
            OfflineWorldLifecycleError.InvalidState, "Chunk mutations are reserved.");
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            // Ownership is checked before the try block, so a foreign capture is rejected without
            // faulting the session.
            _worldSaves.ValidateCaptureOwnership(world);
            try
            {
                // Reloads the durable identity directory and requires the owner record to still be
                // active before anything is built.
                var preflightDirectory = _family.IdentityDirectoryStore.Load();
                OfflineWorldLifecycle.EnsureOwnerRecord(
                    preflightDirectory, _profile, Owner, PlayerBindingLifecycle.Active);

                var preflightAllocator = _family.AllocatorStore.Load();
                var preflightFence = _family.CommitFenceStore.Load();
                // The durable fence must equal the cached fence and still name the current
                // candidate's generation and manifest hash; otherwise another writer has advanced
                // the world and nothing is published.
                if (preflightFence != _fence ||
                    (preflightFence.CommittedGeneration != _candidate.Manifest.Generation ||
                    preflightFence.ManifestHash != _candidate.ManifestHash))
                {
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.PublicationFailed,
                        "CURRENT commit fence no longer anchors " +
                        "this ready session's generation.");
                }
                var currentRequirements = OfflineWorldLifecycle.Requirements(
                    preflightDirectory, _profile, Mode, Packs, WorldId, _lineage, Owner,
                    preflightAllocator, _templatePolicy);

                // Explicit guard so the +1 below cannot wrap around to zero.
                if (_candidate.Manifest.Generation == ulong.MaxValue)
                    throw new OverflowException(
                        "Identity-aware world generation space is exhausted.");
                ulong nextGeneration = _candidate.Manifest.Generation + 1UL;
                // Slots alternate between 0 and 1: slot 0 gives 1 and slot 1 gives 0; any larger
                // slot value makes the checked cast throw OverflowException, because 1 - 2 = -1.
                var nextSlot = checked((byte)(1 - _candidate.Manifest.Slot));
                // The receipt history and high-water move forward unchanged and are restamped with
                // the new generation.
                var nextReceipts = new CreativeWorldReceiptBundle(
                    Owner, _lineage, nextGeneration, _receipts.StreamId,
                    _receipts.CommittedHighWater, _receipts.Receipts);
                // Live gathering nodes are added to the captured world; the two constructor forms
                // keep generation provenance exactly when the capture had it.
                var gatheringNodes = GatheringNodeSavePersistence.Capture(
                    gatheringAuthority, Packs.Content);
                var captureWithGathering = world.Image.HasGenerationProvenance
                    ? new WorldSaveImage(
                        world.Image.Header, world.Image.GenerationProvenance,
                        world.Image.Chunks, world.Image.Crops, gatheringNodes)
                    : new WorldSaveImage(
                        world.Image.Header, world.Image.Chunks, world.Image.Crops, gatheringNodes);
                var candidate = OfflineWorldLifecycle.CreateCandidate(
                    nextGeneration, nextSlot, WorldId, Mode, Owner, _lineage,
                    captureWithGathering, inventory, progression, ability, nextReceipts,
                    _candidate);
                // Checks that the candidate is a valid successor of the current generation under
                // the freshly loaded fence and requirements before anything is written.
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, candidate, preflightFence, currentRequirements);

                var publisher = new IdentityAwareGenerationPublisher(
                    new SystemBoundedAtomicFileSystem(), _family.BasePath);
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeSaveGenerationPublication);
                // Writes the candidate into the other slot; the checkpoints before and after let
                // tests stop at either side of the write.
                publisher.Publish(candidate);
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveGenerationPublication);

                // Reads the other slot back from disk and validates it again, so the fence is
                // committed only for bytes that actually reached storage.
                var durableCandidate = new IdentityAwareGenerationCandidateReader(
                    new SystemBoundedAtomicFileSystem()).Read(
                    _family.BasePath, IdentityAwareManifestSource.OtherSlot,
                    WorldId, Mode, Owner, _lineage);
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, durableCandidate, preflightFence, currentRequirements);
                var expectedFence = preflightFence;
                // Publishes the fence against the expected preflight value, then reloads it; the
                // readback must match the returned fence, the next generation and the durable
                // manifest hash.
                var committedFence = _family.CommitFenceStore.Publish(
                    expectedFence, durableCandidate.CopyManifest());
                var loadedFence = _family.CommitFenceStore.Load();
                if (committedFence != loadedFence ||
                    loadedFence.CommittedGeneration != nextGeneration ||
                    loadedFence.ManifestHash != durableCandidate.ManifestHash)
                {
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.PublicationFailed,
                        "The save commit-fence readback does not match " +
                        "the published generation.");
                }
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveFencePublication);

                // The in-memory baseline is rebuilt from the durable bytes read back, not from the
                // capture passed in, so memory and disk hold the same image.
                var preparedBaseline = OfflineWorldSaveService.PreparePublishedBaseline(
                    IdentityAwareWorldBundle.CopyActiveWorldBytes(durableCandidate));
                _worldSaves.CommitPreparedCapture(world, preparedBaseline, revisions);
                // Receipts are decoded from the durable bundle so the installed bundle is exactly
                // what was committed.
                var ownedReceipts = CreativeWorldReceiptCodec.Decode(
                    durableCandidate.CopyBundle(IdentityAwareBundleKind.Receipts));

                // Exact durable bytes become current only after CURRENT and memory both update.
                lock (_stateGate)
                {
                    _directory = preflightDirectory;
                    _allocator = preflightAllocator;
                    _fence = loadedFence;
                    _candidate = durableCandidate;
                    _receipts = ownedReceipts;
                }
                return nextGeneration;
            }
            catch
            {
                // Any failure after preflight starts, including the overflow checks, faults the
                // session and releases the family before the original exception propagates.
                FaultAndRelease();
                throw;
            }
        }
    }

    /// <summary>Sole author for persisted dimension travel.</summary>
    public ulong AuthorizeDimensionTravel(
        ContentKey portalKey,
        AbilityVector actorSourcePosition,
        WorldSaveCapturePackage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        GatheringAuthority? gatheringAuthority = null)
    {
        // Inputs that would make the portal checks meaningless, such as an invalid key or a
        // non-finite position, are rejected before any lock is taken.
        if (!portalKey.IsValid) throw new ArgumentException("Portal key must be valid.", nameof(portalKey));
        if (!actorSourcePosition.IsFinite) throw new ArgumentException("Actor source position must be finite.", nameof(actorSourcePosition));
        if (world is null) throw new ArgumentNullException(nameof(world));
        if (inventory is null) throw new ArgumentNullException(nameof(inventory));
        if (progression is null) throw new ArgumentNullException(nameof(progression));
        if (ability is null) throw new ArgumentNullException(nameof(ability));
        if (revisions is null) throw new ArgumentNullException(nameof(revisions));
        using var mutationScope = revisions.EnterMutation();
        if (!mutationScope.IsEntered) throw OfflineWorldLifecycle.Failure(
            OfflineWorldLifecycleError.InvalidState, "Chunk mutations are reserved.");
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            _worldSaves.ValidateCaptureOwnership(world);
            try
            {
                // === PHASE 1: Validate portal and source position ===
                if (!Packs.TryGetPortal(portalKey, out var portal))
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        $"Portal '{portalKey}' is not registered in active packs.");

                // Reads the Dimensions property, which briefly takes _stateGate while
                // _publicationGate is already held, in the usual order.
                var dimensionsImage = Dimensions;
                if (dimensionsImage is null)
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        "Session does not contain dimension state.");

                // Travel is only allowed through a portal whose source is the currently active
                // dimension.
                if (dimensionsImage.ActivePoint.Dimension != portal.SourceDimension)
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        $"Portal source dimension '{portal.SourceDimension}' " +
                        $"does not match active dimension "+
                        $"'{dimensionsImage.ActivePoint.Dimension}'.");

                // Squared distance is compared with the squared radius plus a small tolerance; for
                // example, radius 2 and an offset of (1, 1, 1) give 3, which is at most 4.0001 and
                // is accepted, while an offset of (2, 1, 0) gives 5 and is rejected.
                double deltaX = actorSourcePosition.X - portal.SourcePosition.X;
                double deltaY = actorSourcePosition.Y - portal.SourcePosition.Y;
                double deltaZ = actorSourcePosition.Z - portal.SourcePosition.Z;
                double distanceSquared = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
                if (distanceSquared > portal.ActivationRadius * portal.ActivationRadius + 0.0001)
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        "Actor source position is outside portal activation radius.");

                // The destination dimension must already exist in the archive; travel never
                // creates a dimension.
                if (!OfflineGenerationPreflight.ContainsDimension(
                        dimensionsImage.Dimensions, portal.DestinationDimension))
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.InvalidState,
                        $"Destination dimension '{portal.DestinationDimension}' " +
                        $"does not exist in the archive.");

                var preflightDirectory = _family.IdentityDirectoryStore.Load();
                OfflineWorldLifecycle.EnsureOwnerRecord(
                    preflightDirectory, _profile, Owner, PlayerBindingLifecycle.Active);

                var preflightAllocator = _family.AllocatorStore.Load();
                var preflightFence = _family.CommitFenceStore.Load();
                if (preflightFence != _fence ||
                    (preflightFence.CommittedGeneration != _candidate.Manifest.Generation ||
                    preflightFence.ManifestHash != _candidate.ManifestHash))
                {
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.PublicationFailed,
                        "CURRENT commit fence no longer anchors " +
                        "this ready session's generation.");
                }
                // The authorization is passed into the requirements so the advancement preflight
                // can account for the dimension change.
                var authorization = new DimensionTravelAuthorization(
                    portalKey, portal.SourceDimension, portal.DestinationDimension,
                    actorSourcePosition, portal.TargetSpawnPosition, portal.TargetSpawnYaw);
                var currentRequirements = OfflineWorldLifecycle.Requirements(
                    preflightDirectory, _profile, Mode, Packs, WorldId, _lineage, Owner,
                    preflightAllocator, _templatePolicy, authorization);

                // === PHASE 2: Build generation transaction ===

                if (_candidate.Manifest.Generation == ulong.MaxValue)
                    throw new OverflowException(
                        "Identity-aware world generation space is exhausted.");
                ulong nextGeneration = _candidate.Manifest.Generation + 1UL;
                var nextSlot = checked((byte)(1 - _candidate.Manifest.Slot));
                var nextReceipts = new CreativeWorldReceiptBundle(
                    Owner, _lineage, nextGeneration, _receipts.StreamId,
                    _receipts.CommittedHighWater, _receipts.Receipts);
                var gatheringNodes = GatheringNodeSavePersistence.Capture(
                    gatheringAuthority, Packs.Content);
                var captureWithGathering = world.Image.HasGenerationProvenance
                    ? new WorldSaveImage(
                        world.Image.Header, world.Image.GenerationProvenance,
                        world.Image.Chunks, world.Image.Crops, gatheringNodes)
                    : new WorldSaveImage(
                        world.Image.Header, world.Image.Chunks, world.Image.Crops, gatheringNodes);

                // Parked state comes from the committed ability bundle, not from the passed image,
                // so the destination's parked state reflects what was last made durable.
                WorldParkedDimensionCheckpoint? priorParked = AbilitySaveCodec.Decode(
                    _candidate.CopyBundle(IdentityAwareBundleKind.Ability)).Parked;
                var sourceParkedState = WorldDimensionLocalState.FromAbility(
                    portal.SourceDimension, ability);
                // The source dimension's current state is parked, and the destination's parked
                // entry is looked up so it can be restored below.
                var nextParked = WorldParkedDimensionCheckpoint.AfterTravel(
                    priorParked, sourceParkedState, portal.DestinationDimension);
                // Remains null when there is no prior parked checkpoint or the destination has no
                // parked entry; the null-conditional reads below then fall back.
                WorldDimensionLocalState destinationParkedState = null!;
                priorParked?.TryGet(portal.DestinationDimension, out destinationParkedState);
                // When the capture has projectile state, its configuration and use counts are
                // kept, the projectile list is taken from the destination's parked state, or
                // empty, and the next instance id is the larger of the two; for example, 40 in the
                // capture and 55 parked gives 55.
                var restoredProjectiles = ability.Projectiles is null ? destinationParkedState?.Projectiles : new(
                    ability.Projectiles.ConfigurationHash,
                    ability.Projectiles.TicksPerSecond,
                    Math.Max(ability.Projectiles.NextInstanceId,
                        destinationParkedState?.Projectiles?.NextInstanceId ?? 0UL),
                    destinationParkedState?.Projectiles?.Projectiles ??
                        Array.Empty<TimedProjectileCheckpointEntry>(),
                    ability.Projectiles.Uses);
                // Parked destination state wins; otherwise an empty set is built with the current
                // configuration, and a section absent from the capture stays null.
                var restoredAttachments = destinationParkedState?.Attachments ??
                    (ability.Attachments is null ? null : new(ability.Attachments.ConfigurationHash, ability.Attachments.ChunkEdge, Array.Empty<SurfaceAttachmentObject>(), new Dictionary<EntityId, ulong>()));
                var restoredDrops = destinationParkedState?.Drops ??
                    (ability.Drops is null ? null : new(ability.Drops.ChunkEdge, 0UL, Array.Empty<DroppedItemSaveState>()));
                var restoredTemplates = destinationParkedState?.Templates ??
                    (ability.Templates is null ? null : new(ability.Templates.ConfigurationHash, ability.Templates.ChunkEdge, Array.Empty<TemplatePlacementReceipt>(), new Dictionary<EntityId, ulong>()));
                // Only the owner actor is rebuilt, with the portal's target spawn position as its
                // final constructor argument; all other actor states are copied unchanged.
                var updatedActorStates = new AbilityActorSaveState[ability.Actors.Count];
                for (int i = 0; i < ability.Actors.Count; i++)
                {
                    var current = ability.Actors[i];
                    updatedActorStates[i] = current.Actor == Owner.ActorId
                        ? new AbilityActorSaveState(
                            current.Actor,
                            current.Revision,
                            current.Resources,
                            current.UnlockedAbilities,
                            current.Cooldowns,
                            current.Statuses,
                            current.Formulas,
                            current.Loadouts,
                            current.FormulaCooldowns,
                            current.Creature,
                            current.AgentPosition,
                            portal.TargetSpawnPosition)
                        : current;
                }
                var updatedAbilityImage = new AbilitySaveImage(
                    ability.Header,
                    updatedActorStates,
                    restoredProjectiles,
                    restoredAttachments,
                    restoredDrops,
                    restoredTemplates,
                    ability.Workstations,
                    ability.Structures,
                    nextParked,
                    ability.Household,
                    ability.Appearance);

                // Records the point where the actor left the source dimension, keeping the
                // previous active yaw.
                var updatedDimensionPoint = new WorldDimensionPoint(
                    portal.SourceDimension, actorSourcePosition, dimensionsImage.ActivePoint.Yaw);

                // Builds the dimensions image for the new generation with the destination as
                // active at the portal's spawn position and yaw.
                var updatedDimensionsImage = IdentityAwareWorldBundle.CaptureTravel(
                    dimensionsImage, captureWithGathering,
                    portal.DestinationDimension,
                    portal.TargetSpawnPosition, portal.TargetSpawnYaw,
                    updatedDimensionPoint);

                // Candidate with committed topology-aware dimensions bundle
                var candidate = OfflineWorldLifecycle.CreateCandidate(
                    nextGeneration, nextSlot, WorldId, Mode, Owner, _lineage, captureWithGathering,
                    inventory, progression, updatedAbilityImage, nextReceipts,
                    _candidate, null, updatedDimensionsImage);

                // Explicit generation-preflight advancement/ownership collision check
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, candidate, preflightFence, currentRequirements);

                // Publication, readback and fence commit follow the same sequence and checks as
                // Save.
                var publisher = new IdentityAwareGenerationPublisher(
                    new SystemBoundedAtomicFileSystem(), _family.BasePath);
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeSaveGenerationPublication);
                publisher.Publish(candidate);
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveGenerationPublication);

                var durableCandidate = new IdentityAwareGenerationCandidateReader(
                    new SystemBoundedAtomicFileSystem()).Read(
                    _family.BasePath, IdentityAwareManifestSource.OtherSlot,
                    WorldId, Mode, Owner, _lineage);
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, durableCandidate, preflightFence, currentRequirements);
                var expectedFence = preflightFence;
                var committedFence = _family.CommitFenceStore.Publish(
                    expectedFence, durableCandidate.CopyManifest());
                var loadedFence = _family.CommitFenceStore.Load();
                if (committedFence != loadedFence ||
                    loadedFence.CommittedGeneration != nextGeneration ||
                    loadedFence.ManifestHash != durableCandidate.ManifestHash)
                {
                    throw OfflineWorldLifecycle.Failure(
                        OfflineWorldLifecycleError.PublicationFailed,
                        "The save commit-fence readback does not match " +
                        "the published generation.");
                }
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveFencePublication);

                // The baseline committed to the save service comes from the source dimension's
                // durable world bytes; FindSingleDimension throws if that dimension is missing or
                // listed twice.
                var durableDimensionsImage = IdentityAwareWorldBundle.DecodeDimensions(durableCandidate);
                var sourceDimension = FindSingleDimension(
                    durableDimensionsImage.Dimensions, portal.SourceDimension);
                var preparedBaseline = OfflineWorldSaveService.PreparePublishedBaseline(
                    sourceDimension.WorldBytes);
                _worldSaves.CommitPreparedCapture(world, preparedBaseline, revisions);
                // The save service is then seeded with the active world of the durable dimensions
                // image.
                _worldSaves.SeedRestoredBaseline(
                    IdentityAwareWorldBundle.ActiveWorld(durableDimensionsImage));
                var ownedReceipts = CreativeWorldReceiptCodec.Decode(
                    durableCandidate.CopyBundle(IdentityAwareBundleKind.Receipts));

                lock (_stateGate)
                {
                    _directory = preflightDirectory;
                    _allocator = preflightAllocator;
                    _fence = loadedFence;
                    _candidate = durableCandidate;
                    _receipts = ownedReceipts;

                    // Update in-memory indexed dimension local states
                    _dimensionLocalStates.Clear();
                    // A later entry with the same dimension key overwrites an earlier one.
                    foreach (var state in nextParked.Dimensions)
                    {
                        _dimensionLocalStates[state.Dimension] = state;
                    }
                }

                return nextGeneration;
            }
            catch
            {
                FaultAndRelease();
                throw;
            }
        }
    }

    /// <summary>
    /// Returns a freshly decoded copy of the committed ability bundle; only _stateGate is taken.
    /// </summary>
    public AbilitySaveImage CopyCommittedAbility()
    {
        lock (_stateGate)
        {
            EnsureAdmitted();
            return AbilitySaveCodec.Decode(_candidate.CopyBundle(IdentityAwareBundleKind.Ability));
        }
    }

    /// <summary>
    /// Read-only classification of a retry against the current receipt window; nothing is
    /// published.
    /// </summary>
    public CreativeWorldReceiptRetryResult ClassifyCreativeInventoryRetry(
        CreativeInventoryMutation mutation)
    {
        if (mutation is null) throw new ArgumentNullException(nameof(mutation));
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            EnsureCreativeMutationMode();
            // Holding _publicationGate keeps _receipts from being replaced during classification.
            return CreativeWorldReceiptValidator.ClassifyRetry(_receipts, mutation);
        }
    }

    public OfflineCreativeInventoryCommitResult CommitCreativeInventoryMutation(
        CreativeInventoryMutation mutation,
        WorldSaveCapturePackage world,
        InventorySaveImage stagedInventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        CreativeInventoryReceiptResult stagedResult)
    {
        if (mutation is null) throw new ArgumentNullException(nameof(mutation));
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            EnsureCreativeMutationMode();
            // A duplicate returns the stored receipt with false and publishes nothing; this
            // happens before the capture arguments are null-checked, so a duplicate retry needs
            // only the mutation.
            var retry = CreativeWorldReceiptValidator.ClassifyRetry(_receipts, mutation);
            if (retry.Decision == CreativeOperationRetryDecision.Duplicate)
                return new(false, retry.Receipt!);
            if (retry.Decision != CreativeOperationRetryDecision.Accept)
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    $"The Creative inventory mutation is not eligible for publication: {retry.Decision}.");
            // Receipt schema 1 streams are refused here until an ordinary save has rewritten the
            // stream.
            if (_receipts.SourceSchemaVersion != 2)
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    "A schema-1 Creative receipt stream must be promoted by a receipt-preserving save before mutation publication.");
            if (world is null) throw new ArgumentNullException(nameof(world));
            if (stagedInventory is null) throw new ArgumentNullException(nameof(stagedInventory));
            if (progression is null) throw new ArgumentNullException(nameof(progression));
            if (ability is null) throw new ArgumentNullException(nameof(ability));
            if (revisions is null) throw new ArgumentNullException(nameof(revisions));
            using var mutationScope = revisions.EnterMutation();
            if (!mutationScope.IsEntered) throw OfflineWorldLifecycle.Failure(
                OfflineWorldLifecycleError.InvalidState, "Chunk mutations are reserved.");
            _worldSaves.ValidateCaptureOwnership(world);
            // The staged inventory must be exactly the mutation's effect before the shared
            // pipeline runs; the receipt factory runs inside that pipeline once the next
            // generation number is known.
            ValidateCreativeInventoryStage(mutation, stagedInventory, stagedResult);
            var committed = PublishCreativeStage(
                world, stagedInventory, progression, ability, revisions,
                generation => AppendCreativeInventoryReceipt(generation, mutation, stagedResult));
            return new(true, committed);
        }
    }

    /// <summary>
    /// Shared publish pipeline for Creative commits; unlike Save, it publishes the capture's world
    /// image as given, without adding gathering nodes, and returns the receipt it committed.
    /// </summary>
    private CreativeWorldReceipt PublishCreativeStage(
        WorldSaveCapturePackage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        Func<ulong, CreativeWorldReceiptBundle> createReceipts,
        Action? verifyStage = null)
    {
        try
        {
            var preflightDirectory = _family.IdentityDirectoryStore.Load();
            OfflineWorldLifecycle.EnsureOwnerRecord(
                preflightDirectory, _profile, Owner, PlayerBindingLifecycle.Active);
            var preflightAllocator = _family.AllocatorStore.Load();
            var preflightFence = _family.CommitFenceStore.Load();
            if (preflightFence != _fence ||
                preflightFence.CommittedGeneration != _candidate.Manifest.Generation ||
                preflightFence.ManifestHash != _candidate.ManifestHash)
            {
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.PublicationFailed,
                    "CURRENT commit fence no longer anchors this ready session's generation.");
            }
            var currentRequirements = OfflineWorldLifecycle.Requirements(
                preflightDirectory, _profile, Mode, Packs, WorldId, _lineage, Owner,
                preflightAllocator, _templatePolicy);
            if (_candidate.Manifest.Generation == ulong.MaxValue)
                throw new OverflowException("Identity-aware world generation space is exhausted.");
            ulong nextGeneration = _candidate.Manifest.Generation + 1UL;
            byte nextSlot = checked((byte)(1 - _candidate.Manifest.Slot));
            // The factory is called once, with the new generation number, and must append the new
            // receipt last.
            var nextReceipts = createReceipts(nextGeneration);
            var candidate = OfflineWorldLifecycle.CreateCandidate(
                nextGeneration, nextSlot, WorldId, Mode, Owner, _lineage,
                world.Image, inventory, progression, ability, nextReceipts, _candidate);
            OfflineGenerationPreflight.ValidateAdvancement(
                _candidate, candidate, preflightFence, currentRequirements);
            var publisher = new IdentityAwareGenerationPublisher(
                new SystemBoundedAtomicFileSystem(), _family.BasePath);
            _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeSaveGenerationPublication);
            // Runs after the pre-publication checkpoint and right before storage, so any change to
            // the staged state by then is caught before bytes are written.
            verifyStage?.Invoke();
            var publicationWork = new IdentityAwareGenerationPublicationWork(
                candidate, preflightFence);
            publicationWork.Publish(publisher);
            _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveGenerationPublication);
            // Reads back the generation that publication work wrote and validates it as a
            // successor again.
            var durable = publicationWork.ReadCurrent(
                new SystemBoundedAtomicFileSystem(), _family.BasePath);
            var durableCandidate = durable.Candidate;
            OfflineGenerationPreflight.ValidateAdvancement(
                _candidate, durableCandidate, preflightFence, currentRequirements);
            // The durable fence must still be in the state the publication work expects before the
            // fence is advanced.
            durable.ValidateFenceBeforeCommit(_family.CommitFenceStore.Load());
            var expectedFence = preflightFence;
            var committedFence = _family.CommitFenceStore.Publish(
                expectedFence, durableCandidate.CopyManifest());
            var loadedFence = _family.CommitFenceStore.Load();
            if (committedFence != loadedFence ||
                loadedFence.CommittedGeneration != nextGeneration ||
                loadedFence.ManifestHash != durableCandidate.ManifestHash)
            {
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.PublicationFailed,
                    "The Creative operation commit-fence readback does not match the published generation.");
            }
            _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveFencePublication);
            var preparedBaseline = OfflineWorldSaveService.PreparePublishedBaseline(
                IdentityAwareWorldBundle.CopyActiveWorldBytes(durableCandidate));
            _worldSaves.CommitPreparedCapture(world, preparedBaseline, revisions);
            var ownedReceipts = CreativeWorldReceiptCodec.Decode(
                durableCandidate.CopyBundle(IdentityAwareBundleKind.Receipts));
            // The committed receipt is the last in the durable window, because both append helpers
            // add the new receipt last.
            var committedReceipt = ownedReceipts.Receipts[^1];
            lock (_stateGate)
            {
                _directory = preflightDirectory;
                _allocator = preflightAllocator;
                _fence = loadedFence;
                _candidate = durableCandidate;
                _receipts = ownedReceipts;
            }
            return committedReceipt;
        }
        catch
        {
            // As in Save, any failure faults the session and releases the family before
            // rethrowing.
            FaultAndRelease();
            throw;
        }
    }

    /// <summary>Drains unpublished entity IDs, then closes the per-family session mutex.</summary>
    public void Close()
    {
        // Monitor.IsEntered is true when this same thread already holds the gate, for example from
        // a checkpoint callback during a publication; closing from there is refused.
        if (Monitor.IsEntered(_publicationGate))
            throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                "Ready-session close cannot reenter an owned publication frame.");
        OfflineWorldFamilyIntentSession? capturedFamily;
        lock (_stateGate)
        {
            // A pending reservation or template commit must be resolved first; Close leaves the
            // session unchanged in that case.
            if (_creativeReservation is not null || _templatePublication)
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "Creative publication reservation must resolve before closing the world.");
            // Marks the session terminal under _stateGate before draining, so any new call fails
            // admission while cleanup runs without the state lock.
            _entities.MarkClosed();
            _admitted = false; _closed = true; capturedFamily = _family;
        }
        lock (_publicationGate)
        {
            // Order: wait for the background task, drain the entity allocator, release the family,
            // then clear references; retirement checks that the earlier steps left nothing
            // pending.
            DrainBackgroundSave();
            _entities.Drain();
            ReleaseFamilyAfterAcknowledgment(capturedFamily);
            lock (_stateGate) RetireOwnedGameplayEdges();
        }
    }

    /// <summary>
    /// Drops every borrowed runtime store only after terminal cleanup; it throws if the session is
    /// still open, the family is still held, or any publication is pending.
    /// </summary>
    private void RetireOwnedGameplayEdges()
    {
        if (!_closed || _admitted || _family is not null || _backgroundSave is not null ||
            _creativeReservation is not null || _templatePublication)
        {
            throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                "Ready borrower retirement requires acknowledged terminal cleanup.");
        }
        _dimensionLocalStates.Clear();
        _restoreResult = null;
        _creativeInventories = null; _creativeEquipment = null;
        _creativeProgression = null; _creativeFormulas = null;
        _creativeLoadouts = null; _creativeAbilities = null;
        _creativeDrops = null; _creativeChunks = null;
        _creativeProjectiles = null; _creativeCreatures = null;
        _creativeFarming = null; _creativeAttachments = null;
        _creativeMarkets = null; _creativeCommissions = null; _creativeGathering = null;
        _creativeMutationStoresBound = false;
        _checkpoint = null;
    }

    private void ReleaseFamilyAfterAcknowledgment(OfflineWorldFamilyIntentSession? captured)
    {
        // The family is disposed before the field is cleared; if the field then holds a different
        // family than the one captured, the release throws and leaves that family in place.
        captured?.Dispose();
        lock (_stateGate)
        {
            if (ReferenceEquals(_family, captured)) _family = null;
            if (_family is not null) throw OfflineWorldLifecycle.Failure(
                OfflineWorldLifecycleError.InvalidState,
                "Ready-session family custody changed during release and remains pending.");
        }
    }

    /// <summary>Releases the per-family mutex.</summary>
    public void Dispose() => Close();
    private void EnsureCreativeMutationMode()
    {
        // Guard for all Creative-only operations; Survival or other modes throw InvalidState.
        if (Mode != WorldGameplayMode.Creative)
            throw OfflineWorldLifecycle.Failure(
                OfflineWorldLifecycleError.InvalidState,
                "Creative inventory mutation publication requires an admitted Creative world.");
    }

    private void ValidateCreativeInventoryStage(
        CreativeInventoryMutation mutation,
        InventorySaveImage stagedInventory,
        CreativeInventoryReceiptResult result)
    {
        // The mutation must name this session's owner, lineage and receipt stream.
        if (mutation.Owner != Owner ||
            mutation.DurableLineage != _lineage ||
            mutation.StreamId != _receipts.StreamId)
        {
            throw OfflineWorldLifecycle.Failure(
                OfflineWorldLifecycleError.IdentityMismatch,
                "The Creative inventory mutation does not match the admitted owner, lineage, and operation stream.");
        }
        // The staged result must be exactly one revision ahead; for example, expected 7 requires
        // result 8, and uint.MaxValue is rejected first because adding 1 would wrap to 0.
        if (mutation.ExpectedInventoryRevision == uint.MaxValue)
            throw new OverflowException("Inventory revision space is exhausted.");
        uint expectedResultRevision = mutation.ExpectedInventoryRevision + 1U;
        if (result.InventoryRevision != expectedResultRevision)
            throw new ArgumentException(
                "The Creative inventory result must advance the expected inventory revision exactly once.",
                nameof(result));

        // The baseline for comparison is the committed inventory bundle, not the live store.
        var currentInventory = InventorySaveCodec.Decode(
            _candidate.CopyBundle(IdentityAwareBundleKind.Inventory));
        var currentSnapshot = FindInventory(currentInventory, Actor, nameof(mutation));
        InventorySnapshot? stagedSnapshot = null;
        // Takes the first staged inventory owned by the actor; a missing one is rejected just
        // below.
        for (int inventoryIndex = 0; inventoryIndex < stagedInventory.Inventories.Count; inventoryIndex++)
        {
            var candidate = stagedInventory.Inventories[inventoryIndex];
            if (candidate.Owner != Actor) continue;
            stagedSnapshot = candidate;
            break;
        }
        if (stagedSnapshot is null || stagedSnapshot.Revision != result.InventoryRevision)
            throw new ArgumentException(
                "The staged inventory must contain the admitted owner at the committed result revision.",
                nameof(stagedInventory));
        // The expected revision must match the fenced generation, so a mutation built against an
        // older inventory fails.
        if (currentSnapshot.Revision != mutation.ExpectedInventoryRevision)
            throw new ArgumentException(
                "The Creative inventory mutation expected revision does not match the fenced generation.",
                nameof(mutation));
        // A Creative mutation may change slot contents only; slot count, hotbar size and selected
        // hotbar slot must stay as they are.
        if (stagedSnapshot.SlotCount != currentSnapshot.SlotCount ||
            stagedSnapshot.HotbarSlotCount != currentSnapshot.HotbarSlotCount ||
            stagedSnapshot.SelectedHotbarSlot != currentSnapshot.SelectedHotbarSlot)
        {
            throw new ArgumentException(
                "A Creative inventory mutation cannot change inventory shape or hotbar selection.",
                nameof(stagedInventory));
        }
        ValidateEquipmentUnchanged(currentInventory, stagedInventory);

        // Every operation except clear must name an item by stable key that resolves to item
        // content in the active packs.
        ContentHandle resolvedItem = ContentHandle.Invalid;
        if (mutation.Operation != CreativeOperation.ClearInventory)
        {
            if (!Packs.Content.TryResolve(mutation.ItemKey, out resolvedItem) ||
                Packs.Content.GetDeclaration(resolvedItem).Kind != ContentKind.Item)
            {
                throw new ArgumentException(
                    "The Creative inventory mutation must reference active item content by stable key.",
                    nameof(mutation));
            }
        }
        switch (mutation.Operation)
        {
            case CreativeOperation.GiveItem:
                // A grant reports slot -1 and the full quantity; where the items land is checked
                // only through per-item totals.
                if (result.Slot != -1 ||
                    result.Quantity != mutation.Quantity)
                {
                    throw new ArgumentException(
                        "A staged Creative grant must commit the full requested quantity with slot -1.",
                        nameof(result));
                }
                ValidateGrantDelta(currentSnapshot, stagedSnapshot, resolvedItem, mutation.Quantity, stagedInventory);
                break;
            case CreativeOperation.RemoveItem:
                // The removal slot must be in range and match the result; for example, slot 2
                // holding the item ×10 with a removal of 4 needs result quantity 6 and a staged
                // stack of the same item ×6.
                if (result.Slot != mutation.Slot ||
                    mutation.Slot < 0 || mutation.Slot >= stagedSnapshot.SlotCount)
                {
                    throw new ArgumentException(
                        "A staged Creative removal result must identify the requested inventory slot.",
                        nameof(result));
                }
                var originalStack = currentSnapshot.GetSlot(mutation.Slot);
                if (originalStack.IsEmpty || originalStack.Item != resolvedItem ||
                    originalStack.Quantity < mutation.Quantity)
                {
                    throw new ArgumentException(
                        "The fenced inventory does not contain the requested removal quantity in the target slot.",
                        nameof(mutation));
                }
                if (result.Quantity != originalStack.Quantity - mutation.Quantity)
                {
                    throw new ArgumentException(
                        "A staged Creative removal result must leave the fenced quantity less the requested quantity.",
                        nameof(result));
                }
                // Every slot other than the target must compare equal to the fenced inventory.
                for (int slot = 0; slot < stagedSnapshot.SlotCount; slot++)
                {
                    if (slot == mutation.Slot) continue;
                    if (stagedSnapshot.GetSlot(slot) != currentSnapshot.GetSlot(slot))
                    {
                        throw new ArgumentException(
                            "A Creative removal cannot modify inventory slots other than its target.",
                            nameof(stagedInventory));
                    }
                }
                var stagedStack = stagedSnapshot.GetSlot(mutation.Slot);
                // Removing the whole stack, such as 10 from 10, leaves result quantity 0 and
                // requires the staged slot to be empty.
                if (result.Quantity == 0)
                {
                    if (!stagedStack.IsEmpty)
                        throw new ArgumentException(
                            "A zero removal result requires an empty staged slot.",
                            nameof(stagedInventory));
                }
                else if (stagedStack.IsEmpty || stagedStack.Item != resolvedItem ||
                    stagedStack.Quantity != result.Quantity)
                {
                    throw new ArgumentException(
                        "The staged removal slot does not match the authoritative remaining quantity.",
                        nameof(stagedInventory));
                }
                break;
            case CreativeOperation.ClearInventory:
                // Clear reports slot -1 and quantity 0, and every owner slot must be empty
                // afterwards.
                if (result.Slot != -1 || result.Quantity != 0)
                    throw new ArgumentException(
                        "A staged clear result requires slot -1 and quantity zero.", nameof(result));
                for (int slot = 0; slot < stagedSnapshot.SlotCount; slot++)
                {
                    if (!stagedSnapshot.GetSlot(slot).IsEmpty)
                        throw new ArgumentException(
                            "A staged Creative clear must empty every owner inventory slot.",
                            nameof(stagedInventory));
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mutation));
        }
    }

    /// <summary>
    /// Returns the first inventory with the given owner, or throws ArgumentException attributed to
    /// the given parameter name.
    /// </summary>
    private static InventorySnapshot FindInventory(
        InventorySaveImage image,
        EntityId owner,
        string parameterName)
    {
        for (int inventoryIndex = 0; inventoryIndex < image.Inventories.Count; inventoryIndex++)
        {
            if (image.Inventories[inventoryIndex].Owner == owner)
                return image.Inventories[inventoryIndex];
        }
        throw new ArgumentException(
            "The expected inventory owner is missing from the generation.",
            parameterName);
    }

    /// <summary>
    /// Compares per-item totals over the union of items before and after; for example, before {A:
    /// 5, B: 3} with a grant of A ×10 requires after {A: 15, B: 3}, and any extra or missing item
    /// fails.
    /// </summary>
    private static void ValidateGrantDelta(
        InventorySnapshot before,
        InventorySnapshot after,
        ContentHandle grantedItem,
        ushort quantity,
        InventorySaveImage stagedInventory)
    {
        var beforeTotals = InventoryTotals(before);
        var afterTotals = InventoryTotals(after);
        var items = new HashSet<ContentHandle>(beforeTotals.Keys);
        items.UnionWith(afterTotals.Keys);
        foreach (var item in items)
        {
            beforeTotals.TryGetValue(item, out var originalQuantity);
            afterTotals.TryGetValue(item, out var stagedQuantity);
            // Checked addition turns a total that overflows uint into OverflowException instead of
            // a wrapped value.
            uint expectedQuantity = item == grantedItem
                ? checked(originalQuantity + quantity)
                : originalQuantity;
            if (stagedQuantity != expectedQuantity)
                throw new ArgumentException(
                    "A staged Creative grant must preserve every other item quantity and add exactly the requested item quantity.",
                    nameof(stagedInventory));
        }
    }

    /// <summary>
    /// Sums quantities per item across all non-empty slots, so items split over several stacks
    /// count together.
    /// </summary>
    private static Dictionary<ContentHandle, uint> InventoryTotals(InventorySnapshot snapshot)
    {
        var totals = new Dictionary<ContentHandle, uint>();
        for (int slot = 0; slot < snapshot.SlotCount; slot++)
        {
            var stack = snapshot.GetSlot(slot);
            if (stack.IsEmpty) continue;
            totals.TryGetValue(stack.Item, out var existing);
            totals[stack.Item] = checked(existing + stack.Quantity);
        }
        return totals;
    }

    /// <summary>
    /// Equipment rows are compared by position, so reordering rows also counts as a change.
    /// </summary>
    private static void ValidateEquipmentUnchanged(
        InventorySaveImage current, InventorySaveImage staged)
    {
        if (current.Equipments.Count != staged.Equipments.Count)
            throw new ArgumentException(
                "Creative inventory mutation cannot add or remove equipment rows.",
                nameof(staged));
        for (int equipmentIndex = 0; equipmentIndex < current.Equipments.Count; equipmentIndex++)
        {
            var before = current.Equipments[equipmentIndex];
            var after = staged.Equipments[equipmentIndex];
            if (before.Owner != after.Owner || before.Revision != after.Revision ||
                before.Items.Count != after.Items.Count)
            {
                throw new ArgumentException(
                    "Creative inventory mutation cannot change equipment state.",
                    nameof(staged));
            }
            for (int itemIndex = 0; itemIndex < before.Items.Count; itemIndex++)
            {
                if (before.Items[itemIndex] != after.Items[itemIndex])
                    throw new ArgumentException(
                        "Creative inventory mutation cannot change equipment state.",
                        nameof(staged));
            }
        }
    }

    /// <summary>
    /// Keeps at most 256 receipts: a full window of 256 drops its oldest entry, copies indexes 1 to
    /// 255 and adds the new one (256); a window of 10 copies all 10 and adds one (11).
    /// </summary>
    private CreativeWorldReceiptBundle AppendCreativeInventoryReceipt(
        ulong generation, CreativeInventoryMutation mutation,
        CreativeInventoryReceiptResult result)
    {
        var committed = CreativeOperationReceiptCodec.CreateCommittedReceipt(
            mutation, generation, result);
        var receipt = CreativeWorldReceipt.FromInventory(committed);
        var receipts = new List<CreativeWorldReceipt>(
            Math.Min(256,
                _receipts.Receipts.Count + 1));
        for (int existingIndex = _receipts.Receipts.Count == 256 ? 1 : 0;
            existingIndex < _receipts.Receipts.Count;
            existingIndex++)
        {
            receipts.Add(_receipts.Receipts[existingIndex]);
        }
        receipts.Add(receipt);
        // The mutation's sequence becomes the new committed high-water.
        return new(Owner, _lineage, generation, _receipts.StreamId,
                mutation.Sequence, receipts);
    }

    /// <summary>
    /// The first check covers terminal states, the second any pending publication; both throw
    /// InvalidState.
    /// </summary>
    private void EnsureAdmitted()
    {
        if (!_admitted || _closed || _faulted || _entities.PrefetchFailure is not null)
            throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                "The offline world session is closed, faulted, or no longer admitted.");
        if (_creativeReservation is not null || _backgroundSave is not null || _templatePublication)
            throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                "A world publication is pending.");
    }

    /// <summary>
    /// Marks the session terminal, then drains and releases; cleanup failures are swallowed so the
    /// caller's original exception is the one that propagates. Every caller in this class already
    /// holds _publicationGate.
    /// </summary>
    private void FaultAndRelease()
    {
        OfflineWorldFamilyIntentSession? capturedFamily;
        lock (_stateGate)
        {
            _entities.MarkClosed();
            _faulted = true; _admitted = false; _closed = true; capturedFamily = _family;
        }
        try
        {
            DrainBackgroundSave();
            _entities.Drain();
            ReleaseFamilyAfterAcknowledgment(capturedFamily);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the only snapshot for the dimension; throws when there is none or more than one.
    /// </summary>
    private static WorldDimensionSnapshot FindSingleDimension(
        IReadOnlyList<WorldDimensionSnapshot> dimensions, ContentKey dimension)
    {
        WorldDimensionSnapshot? found = null;
        for (int i = 0; i < dimensions.Count; i++)
        {
            var item = dimensions[i];
            if (item.Dimension != dimension) continue;
            if (found is not null) throw new InvalidOperationException("Sequence contains more than one matching element");
            found = item;
        }
        return found ?? throw new InvalidOperationException("Sequence contains no matching element");
    }
    /// <summary>
    /// Lets internal callers learn whether TryCompleteBackgroundSave still has work to install.
    /// </summary>
    internal bool HasPendingBackgroundSave { get { lock (_stateGate) return _backgroundSave is not null; } }

    /// <summary>
    /// Carries everything the install step needs to check and apply a background save; Storage is
    /// set after construction, inside the same _stateGate block that registers the save.
    /// </summary>
    internal sealed class BackgroundSave
    {
        internal BackgroundSave(
            OfflineWorldReadySession owner, WorldSaveCapturePackage capture,
            ChunkRevisionStore revisions, PlayerIdentityDirectory directory,
            WorldEntityAllocatorState allocator, OperationStreamId streamId,
            ulong highWater, BackgroundSavePreparationTimings preparationTimings)
        {
            Owner = owner; Capture = capture; Revisions = revisions; Directory = directory;
            Allocator = allocator; StreamId = streamId; HighWater = highWater;
            PreparationTimings = preparationTimings;
        }
        internal OfflineWorldReadySession Owner { get; }
        internal Task<BackgroundSaveStorageResult> Storage { get; set; } = null!;
        internal WorldSaveCapturePackage Capture { get; }
        internal ChunkRevisionStore Revisions { get; }
        internal PlayerIdentityDirectory Directory { get; }
        internal WorldEntityAllocatorState Allocator { get; }
        internal OperationStreamId StreamId { get; }
        internal ulong HighWater { get; }
        internal BackgroundSavePreparationTimings PreparationTimings { get; }
    }
    /// <summary>
    /// Stopwatch timestamp differences (units of Stopwatch.Frequency) for each preparation phase;
    /// in deferred mode the encoding and preflight values are 0 because that work runs on the
    /// worker.
    /// </summary>
    internal readonly struct BackgroundSavePreparationTimings
    {
        internal BackgroundSavePreparationTimings(
            long trustedState, long candidateEncoding, long advancementPreflight)
        {
            TrustedStateTicks = trustedState;
            CandidateEncodingTicks = candidateEncoding;
            AdvancementPreflightTicks = advancementPreflight;
        }
        internal long TrustedStateTicks { get; }
        internal long CandidateEncodingTicks { get; }
        internal long AdvancementPreflightTicks { get; }
    }
    /// <summary>
    /// Built on the worker thread, so the baseline preparation and receipt decoding also run off
    /// the authority thread.
    /// </summary>
    internal sealed class BackgroundSaveStorageResult
    {
        private readonly IdentityAwareGenerationCommitResult _durable;
        internal BackgroundSaveStorageResult(IdentityAwareGenerationCommitResult durable)
        {
            _durable = durable ?? throw new ArgumentNullException(nameof(durable));
            Baseline = OfflineWorldSaveService.PreparePublishedBaseline(
                IdentityAwareWorldBundle.CopyActiveWorldBytes(durable.Candidate));
            Receipts = CreativeWorldReceiptCodec.Decode(
                durable.Candidate.CopyBundle(IdentityAwareBundleKind.Receipts));
        }
        internal IdentityAwareGenerationCandidate Candidate => _durable.Candidate;
        internal WorldCommitFence ExpectedFence => _durable.ExpectedFence;
        internal WorldCommitFence Fence => _durable.Fence;
        internal OfflineWorldSaveService.PreparedBaseline Baseline { get; }
        internal CreativeWorldReceiptBundle Receipts { get; }
    }

    /// <summary>Deferred guard for one unpublished session-lifetime EntityId.</summary>
    public sealed class CreativePublicationReservation : IDisposable
    {
        /// <summary>
        /// Set to null when release completes; Volatile access lets a repeated Dispose see that and
        /// return.
        /// </summary>
        private OfflineWorldReadySession? _owner;
        private IDisposable? _inventoryReservation;
        private IDisposable? _equipmentReservation;
        private IDisposable? _progressionReservation;
        private IDisposable? _formulaReservation;
        private IDisposable? _loadoutReservation;
        private IDisposable? _abilityReservation;
        private IDisposable? _dropReservation;
        private IDisposable? _chunkReservation;
        private IDisposable? _projectileReservation;
        private IDisposable? _creatureReservation;
        private IDisposable? _farmingReservation;
        private IDisposable? _attachmentReservation;
        private IDisposable? _marketReservation;
        private IDisposable? _commissionReservation;
        private IDisposable? _gatheringReservation;
        internal CreativePublicationReservation(
            OfflineWorldReadySession owner,
            ulong generation,
            WorldCommitFence fence,
            OperationStreamId streamId,
            ulong committedHighWater,
            IDisposable inventoryReservation,
            IDisposable equipmentReservation,
            IDisposable progressionReservation,
            IDisposable? formulaReservation,
            IDisposable? loadoutReservation,
            IDisposable abilityReservation,
            IDisposable dropReservation,
            IDisposable chunkReservation,
            IDisposable? projectileReservation,
            IDisposable? creatureReservation,
            IDisposable farmingReservation,
            IDisposable? attachmentReservation,
            IDisposable? marketReservation,
            IDisposable? commissionReservation,
            IDisposable? gatheringReservation)
        {
            _owner = owner;
            _inventoryReservation = inventoryReservation;
            _equipmentReservation = equipmentReservation;
            _progressionReservation = progressionReservation;
            _formulaReservation = formulaReservation;
            _loadoutReservation = loadoutReservation;
            _abilityReservation = abilityReservation;
            _dropReservation = dropReservation;
            _chunkReservation = chunkReservation;
            _projectileReservation = projectileReservation;
            _creatureReservation = creatureReservation;
            _farmingReservation = farmingReservation;
            _attachmentReservation = attachmentReservation;
            _marketReservation = marketReservation;
            _commissionReservation = commissionReservation;
            _gatheringReservation = gatheringReservation;
            Generation = generation; Fence = fence;
            StreamId = streamId; CommittedHighWater = committedHighWater;
        }
        public ulong Generation { get; }
        public WorldCommitFence Fence { get; }
        public OperationStreamId StreamId { get; }
        public ulong CommittedHighWater { get; }
        /// <summary>
        /// Releases every child reservation and the entity reservation, then detaches from the
        /// owner; calling it again after success does nothing.
        /// </summary>
        public void Dispose()
        {
            var owner = Volatile.Read(ref _owner); if (owner is null) return;
            owner.EnsureAuthorityThread();
            // Refuses to run from inside the owner's state frame, such as a callback made while
            // _stateGate is held.
            if (Monitor.IsEntered(owner._stateGate))
                throw new InvalidOperationException("Creative reservation release cannot reenter its owner's state frame.");
            lock (owner._stateGate)
            {
                if (!ReferenceEquals(_owner, owner) || !ReferenceEquals(owner._creativeReservation, this))
                    throw new InvalidOperationException("Creative publication reservation ownership changed.");
                // Children are released in reverse acquisition order; each failure is recorded but
                // does not stop the others, and the first one is rethrown with its original stack.
                Exception? first = null;
                TryReleaseChild(ref _gatheringReservation, ref first);
                TryReleaseChild(ref _commissionReservation, ref first);
                TryReleaseChild(ref _marketReservation, ref first);
                TryReleaseChild(ref _attachmentReservation, ref first);
                TryReleaseChild(ref _farmingReservation, ref first);
                TryReleaseChild(ref _creatureReservation, ref first);
                TryReleaseChild(ref _projectileReservation, ref first);
                TryReleaseChild(ref _chunkReservation, ref first);
                TryReleaseChild(ref _dropReservation, ref first);
                TryReleaseChild(ref _abilityReservation, ref first);
                TryReleaseChild(ref _loadoutReservation, ref first);
                TryReleaseChild(ref _formulaReservation, ref first);
                TryReleaseChild(ref _progressionReservation, ref first);
                TryReleaseChild(ref _equipmentReservation, ref first);
                TryReleaseChild(ref _inventoryReservation, ref first);
                // After a rethrow the reservation stays registered on the owner, and released
                // children are already null, so a later Dispose retries only the children that are
                // still held.
                if (first is not null) ExceptionDispatchInfo.Capture(first).Throw();
                // A child whose field was not cleared, because its reference was swapped during
                // disposal, also blocks completion.
                if (_gatheringReservation is not null || _commissionReservation is not null ||
                    _marketReservation is not null || _attachmentReservation is not null ||
                    _farmingReservation is not null || _creatureReservation is not null ||
                    _projectileReservation is not null || _chunkReservation is not null ||
                    _dropReservation is not null || _abilityReservation is not null ||
                    _loadoutReservation is not null || _formulaReservation is not null ||
                    _progressionReservation is not null || _equipmentReservation is not null ||
                    _inventoryReservation is not null)
                    throw new InvalidOperationException("Creative publication child release remains pending.");
                // Ownership is rechecked before and after the allocator release so the reservation
                // slot is cleared only if it still belongs to this object.
                if (!ReferenceEquals(_owner, owner) || !ReferenceEquals(owner._creativeReservation, this))
                    throw new InvalidOperationException("Creative publication reservation ownership changed during release.");
                owner._entities.ReleasePublicationReservation();
                if (!ReferenceEquals(_owner, owner) || !ReferenceEquals(owner._creativeReservation, this))
                    throw new InvalidOperationException("Creative publication reservation ownership changed during allocator release.");
                owner._creativeReservation = null; Volatile.Write(ref _owner, null);
            }
        }
        /// <summary>
        /// Clears the field only if it still holds the instance that was disposed; a failure leaves
        /// it set and is recorded only if no earlier failure exists.
        /// </summary>
        private static void TryReleaseChild(ref IDisposable? reservation, ref Exception? firstFailure)
        {
            var captured = reservation; if (captured is null) return;
            try
            {
                captured.Dispose();
                if (ReferenceEquals(reservation, captured)) reservation = null;
            }
            catch (Exception failure) { firstFailure ??= failure; }
        }
    }
    /// <summary>
    /// Non-blocking start of a save: it returns false instead of waiting when the chunk mutation
    /// scope, the publication gate or a reservation is unavailable, and throws for closed or
    /// faulted sessions and for foreign captures.
    /// </summary>
    internal bool TryBeginBackgroundSave(
        WorldSaveCapturePackage world, InventorySaveImage inventory,
        ProgressionSaveImage progression, AbilitySaveImage ability,
        ChunkRevisionStore revisions, out BackgroundSave operation,
        GatheringAuthority? gatheringAuthority = null,
        IBoundedAtomicFileSystem? storage = null,
        bool preflightOnWorker = false)
    {
        EnsureAuthorityThread();
        operation = null!;
        if (world is null) throw new ArgumentNullException(nameof(world));
        if (inventory is null) throw new ArgumentNullException(nameof(inventory));
        if (progression is null) throw new ArgumentNullException(nameof(progression));
        if (ability is null) throw new ArgumentNullException(nameof(ability));
        if (revisions is null) throw new ArgumentNullException(nameof(revisions));
        // The mutation scope is released when this method returns, before the storage task
        // finishes.
        using var mutationScope = revisions.EnterMutation();
        if (!mutationScope.IsEntered) return false;
        if (!Monitor.TryEnter(_publicationGate)) return false;
        try
        {
            lock (_stateGate)
            {
                if (_backgroundSave is not null || _creativeReservation is not null) return false;
                EnsureAdmitted(); _worldSaves.ValidateCaptureOwnership(world);
                // Reserved under _stateGate together with the checks above; the outer catch gives
                // it back if preparation fails.
                if (!_entities.TryReservePublication()) return false;
            }
            try
            {
                // Times the durable-state reload and requirements building for the timings record.
                long stateStart = Stopwatch.GetTimestamp();
                var preflightDirectory = _family.IdentityDirectoryStore.Load();
                OfflineWorldLifecycle.EnsureOwnerRecord(preflightDirectory, _profile, Owner, PlayerBindingLifecycle.Active);
                var preflightAllocator = _family.AllocatorStore.Load();
                var preflightFence = _family.CommitFenceStore.Load();
                if (preflightFence != _fence || preflightFence.CommittedGeneration != _candidate.Manifest.Generation || preflightFence.ManifestHash != _candidate.ManifestHash) throw new InvalidOperationException("The commit fence no longer anchors this ready session.");
                var currentRequirements = OfflineWorldLifecycle.Requirements(
                    preflightDirectory, _profile, Mode, Packs, WorldId, _lineage, Owner,
                    preflightAllocator, _templatePolicy);
                long stateTicks = Stopwatch.GetTimestamp();
                if (_candidate.Manifest.Generation == ulong.MaxValue) throw new OverflowException("Identity-aware world generation space is exhausted.");
                ulong generation = _candidate.Manifest.Generation + 1UL;
                var receipts = new CreativeWorldReceiptBundle(
                    Owner, _lineage, generation, _receipts.StreamId,
                    _receipts.CommittedHighWater, _receipts.Receipts);
                var gatheringNodes = GatheringNodeSavePersistence.Capture(
                    gatheringAuthority, Packs.Content);
                var captureWithGathering = world.Image.HasGenerationProvenance
                    ? new WorldSaveImage(
                        world.Image.Header, world.Image.GenerationProvenance,
                        world.Image.Chunks, world.Image.Crops, gatheringNodes)
                    : new WorldSaveImage(
                        world.Image.Header, world.Image.Chunks, world.Image.Crops, gatheringNodes);
                // Same alternating-slot rule as the other publication paths.
                var slot = checked((byte)(1 - _candidate.Manifest.Slot));
                // Deferred mode moves candidate encoding and advancement preflight onto the
                // worker; only the durable-state preflight runs here.
                if (preflightOnWorker)
                {
                    _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeSaveGenerationPublication);
                    // Admission is checked again after the checkpoint callback, and once more
                    // while registering, so a session that became terminal meanwhile is not given
                    // a task.
                    lock (_stateGate) EnsureAdmitted();
                    var deferred = new DeferredGenerationPreflight(
                        generation, slot, WorldId, Mode, Owner, _lineage,
                        captureWithGathering, inventory, progression, ability, receipts,
                        _candidate, preflightFence, currentRequirements);
                    operation = new BackgroundSave(this, world, revisions,
                        preflightDirectory, preflightAllocator, _receipts.StreamId,
                        _receipts.CommittedHighWater, new(
                            stateTicks - stateStart, 0L, 0L));
                    lock (_stateGate)
                    {
                        EnsureAdmitted(); _backgroundSave = operation;
                        // Registering the save and starting its task in one _stateGate block means
                        // observers never see a registered save without a Storage task.
                        operation.Storage = StartDeferredBackgroundStorage(
                            deferred, storage ?? new SystemBoundedAtomicFileSystem(), _family.BasePath);
                    }
                    return true;
                }
                var candidate = OfflineWorldLifecycle.CreateCandidate(
                    generation, slot, WorldId, Mode, Owner, _lineage,
                    captureWithGathering, inventory, progression, ability, receipts,
                    _candidate);
                long advancementStart = Stopwatch.GetTimestamp();
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, candidate, preflightFence, currentRequirements);
                long advancementEnd = Stopwatch.GetTimestamp();
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeSaveGenerationPublication);
                lock (_stateGate) EnsureAdmitted();
                var publicationWork = new IdentityAwareGenerationPublicationWork(
                    candidate, preflightFence);
                operation = new BackgroundSave(this, world, revisions,
                    preflightDirectory, preflightAllocator, _receipts.StreamId,
                    _receipts.CommittedHighWater, new(
                        stateTicks - stateStart,
                        advancementStart - stateTicks,
                        advancementEnd - advancementStart));
                lock (_stateGate)
                {
                    EnsureAdmitted(); _backgroundSave = operation;
                    operation.Storage = StartBackgroundStorage(
                        publicationWork, storage ?? new SystemBoundedAtomicFileSystem(), _family.BasePath);
                }
                return true;
            }
            catch { FaultAndRelease(); _entities.ReleasePublicationReservation(); throw; }
        }
        finally { Monitor.Exit(_publicationGate); }
    }
    /// <summary>
    /// Candidate preparation, validation, storage and commit all run on a thread-pool thread; any
    /// exception surfaces through the task.
    /// </summary>
    private static Task<BackgroundSaveStorageResult> StartDeferredBackgroundStorage(
        DeferredGenerationPreflight deferred,
        IBoundedAtomicFileSystem storage,
        string basePath)
    {
        return Task.Run(() =>
        {
            var work = deferred.Prepare();
            return new BackgroundSaveStorageResult(work.PublishAndCommit(storage, basePath));
        });
    }

    /// <summary>
    /// Only storage and commit run on the worker; the candidate was built and validated on the
    /// calling thread.
    /// </summary>
    private static Task<BackgroundSaveStorageResult> StartBackgroundStorage(
        IdentityAwareGenerationPublicationWork work,
        IBoundedAtomicFileSystem storage,
        string basePath)
    {
        return Task.Run(() =>
            new BackgroundSaveStorageResult(work.PublishAndCommit(storage, basePath)));
    }

    /// <summary>
    /// Immutable bundle of inputs so the worker can build and validate the candidate exactly as the
    /// inline path would.
    /// </summary>
    private sealed class DeferredGenerationPreflight
    {
        private readonly ulong _generation;
        private readonly byte _slot;
        private readonly WorldId _world;
        private readonly WorldGameplayMode _mode;
        private readonly ActorReservationReference _owner;
        private readonly ulong _lineage;
        private readonly WorldSaveImage _image;
        private readonly InventorySaveImage _inventory;
        private readonly ProgressionSaveImage _progression;
        private readonly AbilitySaveImage _ability;
        private readonly CreativeWorldReceiptBundle _receipts;
        private readonly IdentityAwareGenerationCandidate _predecessor;
        private readonly WorldCommitFence _fence;
        private readonly OfflineGenerationPreflightRequirements _requirements;

        internal DeferredGenerationPreflight(
            ulong generation, byte slot, WorldId world, WorldGameplayMode mode,
            ActorReservationReference owner, ulong lineage, WorldSaveImage image,
            InventorySaveImage inventory, ProgressionSaveImage progression,
            AbilitySaveImage ability, CreativeWorldReceiptBundle receipts,
            IdentityAwareGenerationCandidate predecessor,
            WorldCommitFence fence,
            OfflineGenerationPreflightRequirements requirements)
        {
            _generation = generation;
            _slot = slot;
            _world = world;
            _mode = mode;
            _owner = owner;
            _lineage = lineage;
            _image = image;
            _inventory = inventory;
            _progression = progression;
            _ability = ability;
            _receipts = receipts;
            _predecessor = predecessor;
            _fence = fence;
            _requirements = requirements;
        }

        /// <summary>
        /// Throws from the worker if the advancement check fails; the failure reaches
        /// TryCompleteBackgroundSave through the task.
        /// </summary>
        internal IdentityAwareGenerationPublicationWork Prepare()
        {
            var candidate = OfflineWorldLifecycle.CreateCandidate(
                _generation, _slot, _world, _mode, _owner, _lineage, _image,
                _inventory, _progression, _ability, _receipts, _predecessor);
            OfflineGenerationPreflight.ValidateAdvancement(
                _predecessor, candidate, _fence, _requirements);
            return new(candidate, _fence);
        }
    }

    /// <summary>
    /// Installs a finished background save; it returns false while the gate is busy or the task is
    /// still running, so the caller can poll again later.
    /// </summary>
    internal bool TryCompleteBackgroundSave(BackgroundSave operation, out ulong generation)
    {
        EnsureAuthorityThread();
        generation = 0UL;
        if (operation is null) throw new ArgumentNullException(nameof(operation));
        // Checked before TryEnter so a stale or foreign operation throws even when the gate is
        // busy.
        lock (_stateGate) EnsureBackgroundSaveOwner(operation);
        if (!Monitor.TryEnter(_publicationGate)) return false;
        try
        {
            lock (_stateGate) EnsureBackgroundSaveOwner(operation);
            if (!operation.Storage.IsCompleted) return false;
            try
            {
                // GetResult rethrows any worker failure, which the catch below turns into a
                // session fault.
                var result = operation.Storage.GetAwaiter().GetResult();
                // The session must still be at the generation the save was based on, with the same
                // receipt stream and high-water; otherwise installing would overwrite newer state.
                if (result.ExpectedFence != _fence ||
                    _candidate.ManifestHash != _fence.ManifestHash ||
                    _candidate.Manifest.Generation != _fence.CommittedGeneration ||
                    operation.StreamId != _receipts.StreamId ||
                    operation.HighWater != _receipts.CommittedHighWater)
                {
                    throw new InvalidOperationException(
                        "The ready generation changed before background save installation.");
                }
                _worldSaves.ValidateCaptureOwnership(operation.Capture);
                _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterSaveFencePublication);
                lock (_stateGate)
                {
                    if (!_admitted || _closed || _faulted ||
                        !ReferenceEquals(_backgroundSave, operation))
                    {
                        throw new InvalidOperationException(
                            "The world closed before background save installation.");
                    }
                    // Baseline, committed state and the clearing of _backgroundSave all happen in
                    // one _stateGate block, so readers never see half of them.
                    _worldSaves.CommitPreparedCapture(
                        operation.Capture, result.Baseline, operation.Revisions);
                    _directory = operation.Directory;
                    _allocator = operation.Allocator;
                    _candidate = result.Candidate;
                    _fence = result.Fence;
                    _receipts = result.Receipts;
                    _backgroundSave = null;
                }
                // The entity reservation from the begin call is returned only after installation
                // succeeds.
                _entities.ReleasePublicationReservation();
                generation = result.Fence.CommittedGeneration;
                return true;
            }
            catch { FaultAndRelease(); throw; }
        }
        finally { Monitor.Exit(_publicationGate); }
    }

    /// <summary>
    /// The operation must belong to this session, be the registered save, and the session must
    /// still be admitted.
    /// </summary>
    private void EnsureBackgroundSaveOwner(BackgroundSave operation)
    {
        if (!ReferenceEquals(operation.Owner, this) || !ReferenceEquals(_backgroundSave, operation) ||
            !_admitted || _closed || _faulted)
        {
            throw new InvalidOperationException("The background save no longer owns this admitted session.");
        }
    }
    private void EnsureAuthorityThread()
    {
        if (Environment.CurrentManagedThreadId != _authorityThreadId)
            throw new InvalidOperationException("World publication ownership requires the session authority thread.");
    }
    /// <summary>
    /// Blocks until any running storage task ends, ignoring its outcome, then unregisters it and
    /// returns its entity reservation.
    /// </summary>
    private void DrainBackgroundSave()
    {
        BackgroundSave? captured;
        lock (_stateGate) captured = _backgroundSave;
        if (captured is null) return;
        try { captured.Storage?.GetAwaiter().GetResult(); }
        catch { }
        lock (_stateGate) _backgroundSave = null;
        _entities.ReleasePublicationReservation();
    }

    /// <summary>
    /// Read-only retry classification for block mutations, under the same gates as the inventory
    /// variant.
    /// </summary>
    public CreativeWorldReceiptRetryResult ClassifyCreativeBlockRetry(
        CreativeBlockMutation mutation)
    {
        if (mutation is null) throw new ArgumentNullException(nameof(mutation));
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            EnsureCreativeMutationMode();
            return CreativeWorldReceiptValidator.ClassifyRetry(_receipts, mutation);
        }
    }

    /// <summary>
    /// Publishes a Creative block edit that has already been applied to the world, with a receipt;
    /// a duplicate returns its stored receipt without publishing.
    /// </summary>
    public OfflineCreativeBlockCommitResult CommitCreativeBlockMutation(
        CreativeBlockMutation mutation, WorldSaveCapturePackage world,
        InventorySaveImage inventory, ProgressionSaveImage progression,
        AbilitySaveImage ability, ChunkRevisionStore revisions,
        InventoryVoxelTransactionService.PreparedCreativeVoxelMutation edit)
    {
        if (mutation is null) throw new ArgumentNullException(nameof(mutation));
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            EnsureCreativeMutationMode();
            var retry = CreativeWorldReceiptValidator.ClassifyRetry(_receipts, mutation);
            if (retry.Decision == CreativeOperationRetryDecision.Duplicate)
                return new(false, retry.Receipt!);
            // A non-accepted decision and a schema 1 receipt stream both fail here with the same
            // message.
            if (retry.Decision != CreativeOperationRetryDecision.Accept ||
                _receipts.SourceSchemaVersion != 2)
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.InvalidState,
                    $"The Creative block mutation is not eligible for publication: {retry.Decision}.");
            if (world is null) throw new ArgumentNullException(nameof(world));
            if (inventory is null) throw new ArgumentNullException(nameof(inventory));
            if (progression is null) throw new ArgumentNullException(nameof(progression));
            if (ability is null) throw new ArgumentNullException(nameof(ability));
            if (revisions is null) throw new ArgumentNullException(nameof(revisions));
            using var mutationScope = revisions.EnterMutation();
            if (!mutationScope.IsEntered) throw OfflineWorldLifecycle.Failure(
                OfflineWorldLifecycleError.InvalidState, "Chunk mutations are reserved.");
            if (edit is null) throw new ArgumentNullException(nameof(edit));
            _worldSaves.ValidateCaptureOwnership(world);
            // The prepared edit must match the mutation field by field: actor, operation, address
            // and expected chunk revision.
            if (mutation.Owner != Owner || mutation.DurableLineage != _lineage ||
                mutation.StreamId != _receipts.StreamId ||
                edit.Actor != Actor || edit.Operation != mutation.Operation ||
                edit.Address != mutation.Address ||
                edit.ExpectedChunkRevision != mutation.ExpectedChunkRevision)
            {
                throw OfflineWorldLifecycle.Failure(
                    OfflineWorldLifecycleError.IdentityMismatch,
                    "The Creative block edit does not match the admitted owner, stream, and request.");
            }
            // Place is checked against the voxel written, break against the voxel removed; in both
            // cases the stable key must resolve to that exact active voxel.
            var requestedValue = mutation.Operation == CreativeOperation.PlaceBlock
                ? edit.ResultingValue.Content : edit.PreviousValue.Content;
            var resolvedVoxel = ContentHandle.Invalid;
            if (!Packs.Content.TryResolve(mutation.StableVoxelKey, out resolvedVoxel) ||
                Packs.Content.GetDeclaration(resolvedVoxel).Kind != ContentKind.Voxel ||
                resolvedVoxel != requestedValue)
            {
                throw new ArgumentException(
                    "The Creative block request must identify the resolved active voxel by stable key.",
                    nameof(mutation));
            }
            if (mutation.Operation == CreativeOperation.BreakBlock && !edit.ResultingValue.IsEmpty)
                throw new ArgumentException("A Creative break must result in an empty target.",
                    nameof(edit));
            // A block edit must leave every inventory and all equipment unchanged, and the edit's
            // own inventory view must match the owner's staged inventory.
            var previousInventory = InventorySaveCodec.Decode(
                _candidate.CopyBundle(IdentityAwareBundleKind.Inventory));
            ValidateBlockInventoryUnchanged(previousInventory, inventory);
            var afterInventory = FindInventory(inventory, Actor, nameof(inventory));
            ValidateSameInventory(edit.Inventory, afterInventory);
            // For each chunk the edit touched, the capture must hold exactly one snapshot at the
            // revision store's current revision with the applied payload.
            Action verifyStage = () =>
            {
                if (!edit.ValidateForPublication())
                    throw new InvalidOperationException(
                        "Creative block authority or staged state changed before publication.");
                foreach (var delta in edit.DeltaBatch.Deltas)
                {
                    var captured = FindSingleCapturedChunk(world.Captured, delta.Chunk);
                    if (captured is null ||
                        captured.Revision != revisions.GetRevision(delta.Chunk) ||
                        !edit.MatchesCapturedChunk(captured.Chunk, captured.Revision,
                            captured.CopyPayload()))
                    {
                        throw new ArgumentException(
                            "The world capture does not contain the applied Creative block edit.",
                            nameof(world));
                    }
                }
            };
            // Run once now to fail early, then again inside PublishCreativeStage right before
            // storage.
            verifyStage();
            var committed = PublishCreativeStage(
                world, inventory, progression, ability, revisions,
                generation => AppendCreativeBlockReceipt(generation, mutation, edit),
                verifyStage);
            return new(true, committed);
        }
    }

    /// <summary>
    /// The result records the chunk revision one past the expected one, for example 41 to 42
    /// (checked against overflow), and the placed voxel's stable key only for PlaceBlock.
    /// </summary>
    private CreativeWorldReceiptBundle AppendCreativeBlockReceipt(
        ulong generation,
        CreativeBlockMutation mutation,
        InventoryVoxelTransactionService.PreparedCreativeVoxelMutation edit)
    {
        var result = new CreativeBlockMutationResult(
            mutation.Operation,
            CreativeBlockMutationCodec.ComputeCanonicalPayloadHash(mutation),
            generation,
            mutation.Address,
            checked(mutation.ExpectedChunkRevision + 1U),
            mutation.Operation == CreativeOperation.PlaceBlock
                ? Packs.Content.GetDeclaration(edit.ResultingValue.Content).Key
                : default);
        // Validated before it enters the receipt window; the window keeps at most 256 entries,
        // exactly as in the inventory receipt helper.
        CreativeBlockMutationCodec.ValidateResult(mutation, result, generation);
        var receipts = new List<CreativeWorldReceipt>(
            Math.Min(256,
                _receipts.Receipts.Count + 1));
        for (int existingIndex = _receipts.Receipts.Count == 256 ? 1 : 0;
            existingIndex < _receipts.Receipts.Count;
            existingIndex++)
        {
            receipts.Add(_receipts.Receipts[existingIndex]);
        }
        receipts.Add(CreativeWorldReceipt.FromBlock(mutation.Sequence, result));
        return new(Owner, _lineage, generation, _receipts.StreamId,
            mutation.Sequence, receipts);
    }
    /// <summary>
    /// Returns null when the chunk is not captured, and throws when it appears more than once.
    /// </summary>
    internal static WorldChunkSnapshot? FindSingleCapturedChunk(
        IReadOnlyList<WorldChunkSnapshot> captured, ChunkCoord chunk)
    {
        WorldChunkSnapshot? found = null;
        for (int index = 0; index < captured.Count; index++)
        {
            var item = captured[index];
            if (item.Chunk != chunk) continue;
            if (found is not null) throw new InvalidOperationException("Sequence contains more than one matching element");
            found = item;
        }
        return found;
    }
    /// <summary>
    /// Inventory counts must match, and each earlier inventory must have an identical counterpart
    /// by owner, so inventories may be reordered but not changed.
    /// </summary>
    private static void ValidateBlockInventoryUnchanged(
        InventorySaveImage before,
        InventorySaveImage after)
    {
        if (before.Inventories.Count != after.Inventories.Count)
            throw new ArgumentException("A Creative block edit cannot add or remove inventories.", nameof(after));
        for (int index = 0; index < before.Inventories.Count; index++)
            ValidateSameInventory(before.Inventories[index],
                FindInventory(after, before.Inventories[index].Owner, nameof(after)));
        ValidateEquipmentUnchanged(before, after);
    }
    /// <summary>
    /// Compares owner, revision, shape and every slot; any difference throws.
    /// </summary>
    private static void ValidateSameInventory(
        InventorySnapshot before, InventorySnapshot after)
    {
        if (before.Owner != after.Owner || before.Revision != after.Revision ||
            before.SlotCount != after.SlotCount ||
            before.HotbarSlotCount != after.HotbarSlotCount ||
            before.SelectedHotbarSlot != after.SelectedHotbarSlot)
            throw new ArgumentException(
                "A Creative block edit must preserve the fenced inventory.",
                nameof(after));
        for (int slot = 0; slot < before.SlotCount; slot++)
            if (before.GetSlot(slot) != after.GetSlot(slot))
                throw new ArgumentException(
                    "A Creative block edit cannot consume or grant items.",
                    nameof(after));
    }

    /// <summary>
    /// Read directly from the allocator without locks or admission checks.
    /// </summary>
    public int PrefetchedEntityIdCount => _entities.ReservedCount;

    /// <summary>
    /// Prefetch may only start while the session is admitted and no publication is pending.
    /// </summary>
    public void StartEntityIdPrefetch()
    {
        lock (_publicationGate)
        {
            lock (_stateGate) EnsureAdmitted();
            _entities.StartPrefetch();
        }
    }

    /// <summary>
    /// Returns at once when prefetch is healthy; otherwise it faults the session under the
    /// publication gate and throws with the prefetch failure as the inner exception.
    /// </summary>
    public void CheckEntityIdPrefetchHealth()
    {
        var failure = _entities.PrefetchFailure;
        if (failure is null) return;
        lock (_publicationGate)
        {
            FaultAndRelease();
        }
        throw new OfflineWorldLifecycleException(
            OfflineWorldLifecycleError.PublicationFailed,
            "Durable entity-ID reservation failed: " + failure.Message, failure);
    }

    /// <summary>
    /// Uses the default bounded atomic file system.
    /// </summary>
    public OfflineTemplateRecoveryInspection OpenTemplateRecovery(
        VoxelAuthorityRecoveryLease source, IVoxelAuthorityProofBudget budget)
    {
        return OpenTemplateRecoveryInternal(source, budget, new SystemBoundedAtomicFileSystem());
    }

    internal OfflineTemplateRecoveryInspection OpenTemplateRecoveryInternal(
        VoxelAuthorityRecoveryLease source,
        IVoxelAuthorityProofBudget budget,
        IBoundedAtomicFileSystem files)
    {
        // Recovery runs on the authority thread, and the lease must use the exact budget object it
        // was given.
        EnsureAuthorityThread();
        if (source is null || budget is null || files is null)
            throw new ArgumentNullException("Recovery source, budget and storage are required.");
        if (!source.UsesProofBudget(budget))
            throw new InvalidOperationException(
                "Durable inspection must share its held source's exact proof budget.");
        lock (_publicationGate)
        {
            lock (_stateGate)
            {
                // Recovery is allowed only after this session has closed and released its family,
                // so no live publisher can race the inspection.
                if (!_closed || _admitted || _family is not null)
                    throw new InvalidOperationException(
                        "Durable recovery requires the original publisher to close and release its family first.");
            }
            var evidence = source.RetainedEvidence;
            var anchor = _templateRecoveryAnchor;
            // The lease's evidence must equal the anchor recorded by this session's template
            // publication, belong to this actor, world and lineage, and carry a publication
            // outcome.
            if (string.IsNullOrEmpty(_templateRecoveryPath) ||
                !anchor.Candidate.IsValid ||
                !evidence.Receipt.Equals(anchor.Receipt) ||
                !evidence.Candidate.Equals(anchor.Candidate) ||
                !evidence.AuthorityWitness.Equals(anchor.AuthorityWitness) ||
                evidence.Receipt.Actor != Actor ||
                evidence.Candidate.World != WorldId.Value ||
                evidence.Candidate.Lineage != _lineage ||
                evidence.Outcome == VoxelDurablePublicationOutcome.None)
            {
                throw new InvalidOperationException(
                    "Retained recovery must belong to this exact original preflighted publication.");
            }
            // Both retained-state captures run before the inspection opens.
            source.CaptureRetainedState(false);
            source.CaptureRetainedState(true);
            return OfflineTemplateRecoveryInspection.Open(
                _templateRecoveryPath, WorldId, Mode, Owner, _lineage, source, evidence, budget, files);
        }
    }

    /// <summary>
    /// True only while a template commit is in progress on the expected committed generation and no
    /// other blocking condition is present.
    /// </summary>
    public bool IsCurrentTemplatePublication(ulong expectedGeneration)
    {
        lock (_stateGate)
            return _templatePublication && _admitted && !_closed && !_faulted
                && _candidate is not null
                && _candidate.Manifest.Generation == expectedGeneration
                && _entities.PrefetchFailure is null
                && _backgroundSave?.Storage?.IsFaulted != true;
    }

    public OfflineTemplateCommitResult CommitTemplatePlacement(
        WorldSaveCapturePackage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        InventoryStore inventories,
        World.IVoxelBackend backend,
        VoxelTemplateAuthority authority,
        VoxelTemplateAuthority.PreparedTemplatePlacement edit,
        GatheringAuthority? gatheringAuthority = null,
        Action? requireRootOwner = null)
    {
        // Same as the internal variant with the default storage.
        return CommitTemplatePlacementInternal(
            world, inventory, progression, ability, revisions, inventories, backend,
            authority, edit, null, gatheringAuthority, requireRootOwner);
    }

    /// <summary>
    /// Publishes an applied template placement; the outcome can be Committed, RolledBack or
    /// RequiresReopen, and several paths leave the session de-admitted and faulted.
    /// </summary>
    internal OfflineTemplateCommitResult CommitTemplatePlacementInternal(
        WorldSaveCapturePackage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ChunkRevisionStore revisions,
        InventoryStore inventories,
        World.IVoxelBackend backend,
        VoxelTemplateAuthority authority,
        VoxelTemplateAuthority.PreparedTemplatePlacement edit,
        IBoundedAtomicFileSystem? storage = null,
        GatheringAuthority? gatheringAuthority = null,
        Action? requireRootOwner = null)
    {
        EnsureAuthorityThread();
        if (edit is null) throw new ArgumentNullException(nameof(edit));
        lock (_publicationGate)
        {
            // Flags that decide cleanup: whether the entity reservation and template flag need
            // undoing, whether the durable outcome is known, whether storage may hold a write, and
            // whether the fault has already been raised.
            bool publicationReserved = false;
            bool publicationMarked = false;
            bool outcomeSettled = false;
            bool storageAttempted = false;
            bool faultRaised = false;
            VoxelTemplateAuthority.PreparedTemplatePlacement.CompletionSeal? completion = null;
            try
            {
                lock (_stateGate) EnsureAdmitted();
                // Template publication needs a template policy and every capture; a missing one
                // throws before any reservation is taken.
                if (_templatePolicy is null || authority is null || world is null ||
                    inventory is null || progression is null || ability is null ||
                    revisions is null || inventories is null || backend is null)
                {
                    throw new ArgumentException(
                        "Template publication requires policy, authority and all coordinated captures.");
                }
                // The edit must come from this authority and policy, be applied, and belong to
                // this actor and mode; the authority must be wired to these exact stores and
                // content.
                if (!edit.IsOwnedBy(authority) ||
                    !edit.UsesPolicy(_templatePolicy.Catalog, _templatePolicy.Layout) ||
                    !authority.IsBoundTo(inventories, Entities, revisions, backend) ||
                    !ReferenceEquals(authority.Content, Packs.Content) ||
                    !edit.IsApplied ||
                    edit.Receipt.Actor != Actor ||
                    edit.Receipt.Creative != (Mode == WorldGameplayMode.Creative))
                {
                    throw new ArgumentException(
                        "Template edit does not belong to this admitted owner and runtime.");
                }
                _worldSaves.ValidateCaptureOwnership(world);
                // The inventory after the edit must match both the staged capture and the live
                // store.
                ValidateSameInventory(edit.AfterInventory, FindInventory(inventory, Actor, nameof(inventory)));
                if (!inventories.TryGetSnapshot(Actor, out var liveInventory))
                    throw new ArgumentException("Template owner inventory is unavailable.");
                ValidateSameInventory(edit.AfterInventory, liveInventory);
                // The encoded template checkpoint in the ability capture must be byte-identical to
                // the authority's current checkpoint.
                if (ability.Templates is null ||
                    !OfflineWorldLifecycle.BytesEqual(
                        VoxelTemplateCheckpointCodec.Encode(authority.CaptureCheckpoint()),
                        VoxelTemplateCheckpointCodec.Encode(ability.Templates)))
                {
                    throw new ArgumentException(
                        "Ability capture does not contain the exact staged template history.");
                }
                // Each distinct chunk written by the plan is checked once against the capture.
                var touchedChunks = new HashSet<ChunkCoord>();
                for (int writeIndex = 0; writeIndex < edit.Plan.Writes.Count; writeIndex++)
                {
                    var chunk = edit.Plan.Writes[writeIndex].Address.Chunk;
                    if (!touchedChunks.Add(chunk)) continue;
                    var captured = FindSingleCapturedChunk(world.Captured, chunk);
                    if (captured is null ||
                        !edit.MatchesCapturedChunk(chunk, captured.Revision, captured.CopyPayload()))
                    {
                        throw new ArgumentException(
                            "World capture does not contain the exact applied template chunks.");
                    }
                }
                // Unlike the reservation path, a busy allocator throws here instead of returning
                // false.
                if (!_entities.TryReservePublication())
                    throw new InvalidOperationException("Entity allocation is busy.");
                publicationReserved = true;
                // The template flag is set under the lock only after admission is rechecked, and
                // from here on EnsureAdmitted refuses other publications.
                lock (_stateGate)
                {
                    EnsureAdmitted();
                    _templatePublication = true;
                    publicationMarked = true;
                }

                var preflightDirectory = _family.IdentityDirectoryStore.Load();
                OfflineWorldLifecycle.EnsureOwnerRecord(
                    preflightDirectory, _profile, Owner, PlayerBindingLifecycle.Active);
                var preflightAllocator = _family.AllocatorStore.Load();
                var preflightFence = _family.CommitFenceStore.Load();
                if (preflightFence != _fence ||
                    preflightFence.ManifestHash != _candidate.ManifestHash ||
                    preflightFence.CommittedGeneration != _candidate.Manifest.Generation)
                {
                    throw new InvalidOperationException("The commit fence no longer anchors this session.");
                }
                // Checked addition throws OverflowException at ulong.MaxValue, matching the
                // explicit guards in the other paths.
                ulong nextGeneration = checked(_candidate.Manifest.Generation + 1UL);
                var nextReceipts = new CreativeWorldReceiptBundle(
                    Owner, _lineage, nextGeneration, _receipts.StreamId,
                    _receipts.CommittedHighWater, _receipts.Receipts);
                // Packs that declare gathering nodes require the live gathering authority so the
                // nodes are captured.
                if (Packs.GatheringNodeCount != 0 && gatheringAuthority is null)
                    throw new ArgumentException(
                        "Template publication requires the live gathering authority for this pack.");
                if (gatheringAuthority is not null && !gatheringAuthority.IsBoundTo(Packs, inventories))
                    throw new ArgumentException(
                        "Gathering capture must share the active pack and inventory store.");
                var gatheringNodes = GatheringNodeSavePersistence.Capture(
                    gatheringAuthority, Packs.Content);
                var captureWithGathering = world.Image.HasGenerationProvenance
                    ? new WorldSaveImage(
                        world.Image.Header, world.Image.GenerationProvenance,
                        world.Image.Chunks, world.Image.Crops, gatheringNodes)
                    : new WorldSaveImage(
                        world.Image.Header, world.Image.Chunks, world.Image.Crops, gatheringNodes);
                var candidate = OfflineWorldLifecycle.CreateCandidate(
                    nextGeneration, checked((byte)(1 - _candidate.Manifest.Slot)), WorldId, Mode,
                    Owner, _lineage, captureWithGathering, inventory, progression, ability,
                    nextReceipts, _candidate);
                OfflineGenerationPreflight.ValidateAdvancement(
                    _candidate, candidate, preflightFence,
                    OfflineWorldLifecycle.Requirements(
                        preflightDirectory, _profile, Mode, Packs, WorldId, _lineage, Owner,
                        preflightAllocator, _templatePolicy));
                // The baseline is prepared from the candidate before storage, because the durable
                // bytes are not read back in this path.
                var preparedBaseline = OfflineWorldSaveService.PreparePublishedBaseline(
                    IdentityAwareWorldBundle.CopyActiveWorldBytes(candidate));
                var publicationWork = new IdentityAwareGenerationPublicationWork(
                    candidate, preflightFence);
                // Binds the durable outcome to this exact predecessor and candidate; a returned
                // decision also becomes the recovery anchor.
                var durableDecision = edit.BindDurablePublication(
                    new VoxelDurablePublicationCandidate(
                        WorldId.Value, _lineage, preflightFence.CommittedGeneration,
                        preflightFence.ManifestHash, candidate.ManifestHash));
                if (durableDecision is not null)
                {
                    _templateRecoveryAnchor = durableDecision.Evidence;
                    _templateRecoveryPath = _family.BasePath;
                }
                // Prepared before storage so each outcome below can accept, dispose, quarantine or
                // retain it.
                completion = edit.PrepareCompletion();
                storage ??= new SystemBoundedAtomicFileSystem();
                Exception? storageFailure = null;
                durableDecision?.MarkStorageAttempted();
                IdentityAwareGenerationCommitResult committed;
                try
                {
                    // Set before the write so a throw from storage counts as a possible durable
                    // write in the catch block.
                    storageAttempted = true;
                    committed = publicationWork.PublishAndCommit(storage, _family.BasePath);
                }
                catch (IdentityAwareGenerationPublicationWorkException publicationFailure)
                {
                    storageFailure = publicationFailure;
                    // After a storage failure, reconciliation reads the durable state to learn
                    // which generation actually committed.
                    var reconciliation = publicationWork.Reconcile(storage, _family.BasePath);
                    // The previous generation is still committed, so nothing new is durable: the
                    // completion is disposed to roll the edit back, and storage is no longer
                    // treated as attempted.
                    if (reconciliation.Status == IdentityAwareGenerationReconciliationStatus.PreviousCommitted)
                    {
                        durableDecision?.ObservePreviousCommitted();
                        storageAttempted = false;
                        try
                        {
                            completion.Dispose();
                            completion = null;
                        }
                        catch
                        {
                            outcomeSettled = true;
                            throw;
                        }
                        // Rollback is committed durably but was not verified natively, so the
                        // session is faulted and the caller must reopen.
                        if (!edit.IsRollbackVerified)
                        {
                            outcomeSettled = true;
                            FaultTemplatePublicationOnce(ref faultRaised);
                            return new OfflineTemplateCommitResult(
                                OfflineTemplateCommitStatus.RequiresReopen, 0UL, edit.Receipt,
                                new InvalidOperationException(
                                    "Previous generation is committed, but native rollback was not verified.",
                                    publicationFailure));
                        }
                        // Reports the unchanged current generation with the storage failure.
                        return new OfflineTemplateCommitResult(
                            OfflineTemplateCommitStatus.RolledBack, _candidate.Manifest.Generation,
                            edit.Receipt, publicationFailure);
                    }
                    // Any status other than submitted-committed leaves the durable outcome
                    // unknown: the session is de-admitted, the completion quarantined and the
                    // caller told to reopen.
                    if (reconciliation.Status != IdentityAwareGenerationReconciliationStatus.SubmittedCommitted)
                    {
                        outcomeSettled = true;
                        lock (_stateGate) _admitted = false;
                        try
                        {
                            completion.Quarantine();
                            edit.Dispose();
                        }
                        finally
                        {
                            FaultTemplatePublicationOnce(ref faultRaised);
                        }
                        return new OfflineTemplateCommitResult(
                            OfflineTemplateCommitStatus.RequiresReopen, 0UL, edit.Receipt,
                            reconciliation.Failure ?? publicationFailure);
                    }
                    // The submitted generation did commit despite the failure, so execution
                    // continues with the reconciled commit result.
                    committed = reconciliation.Commit;
                }
                durableDecision?.ObserveSubmittedCommitted();
                outcomeSettled = true;
                // The root-owner callback runs before and after accepting the completion, so
                // either call can abort around it.
                requireRootOwner?.Invoke();
                completion.Accept();
                requireRootOwner?.Invoke();
                _worldSaves.CommitPreparedCapture(world, preparedBaseline, revisions, edit.RevisionLease);
                lock (_stateGate)
                {
                    _directory = preflightDirectory;
                    _allocator = preflightAllocator;
                    _fence = committed.Fence;
                    _candidate = committed.Candidate;
                    // The receipt bundle built for this generation is installed directly, not
                    // decoded from durable bytes.
                    _receipts = nextReceipts;
                }
                // Cleared so later cleanup cannot dispose or retain the accepted completion.
                completion = null;
                edit.Dispose();
                // Committed may carry the storage failure when reconciliation found that the
                // submitted generation committed.
                return new OfflineTemplateCommitResult(
                    OfflineTemplateCommitStatus.Committed, nextGeneration, edit.Receipt, storageFailure);
            }
            catch
            {
                // When storage may hold a write or the outcome was settled, the session is
                // de-admitted, the completion kept for recovery and the edit disposed, and the
                // fault is raised even if those steps throw.
                if (storageAttempted | outcomeSettled)
                {
                    outcomeSettled = true;
                    lock (_stateGate) _admitted = false;
                    try
                    {
                        completion?.RetainForRecovery();
                    }
                    finally
                    {
                        try
                        {
                            edit.Dispose();
                        }
                        finally
                        {
                            FaultTemplatePublicationOnce(ref faultRaised);
                        }
                    }
                }
                throw;
            }
            finally
            {
                try
                {
                    // With no settled outcome, the completion and edit are released; the session
                    // faults if release throws, or if rollback needed verification and was not
                    // verified (&& binds before ||).
                    if (!outcomeSettled)
                    {
                        bool released = false;
                        try
                        {
                            try
                            {
                                completion?.Dispose();
                            }
                            finally
                            {
                                edit.Dispose();
                            }
                            released = true;
                        }
                        finally
                        {
                            if (!released || edit.RequiresRollbackVerification && !edit.IsRollbackVerified)
                                FaultTemplatePublicationOnce(ref faultRaised);
                        }
                    }
                }
                finally
                {
                    // Always clears the template flag and returns the entity reservation, but only
                    // if this call set them.
                    lock (_stateGate)
                    {
                        if (publicationMarked) _templatePublication = false;
                    }
                    if (publicationReserved) _entities.ReleasePublicationReservation();
                }
            }
        }
    }

    /// <summary>
    /// Keeps FaultAndRelease to a single call per template commit, even when several cleanup paths
    /// request it.
    /// </summary>
    private void FaultTemplatePublicationOnce(ref bool attempted)
    {
        if (attempted) return;
        attempted = true;
        FaultAndRelease();
    }
}
