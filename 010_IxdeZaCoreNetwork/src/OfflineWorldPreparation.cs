/*
 * Two single-use preparation types turn an open offline world family into an
 * OfflineWorldReadySession: one writes and publishes the first generation of a new world, the
 * other restores a generation that was already accepted on disk. Each holds the family session,
 * profile, lineage, identity directory and entity allocator until CompleteNew or CompleteLoad
 * passes them to the session. After that hand-off it drops its family reference and marks itself
 * completed. A failed completion or a Dispose drains the entity allocator, releases the family and
 * leaves the preparation closed, so no later completion is possible. Completion and disposal run
 * under a per-instance lock and reject reentry from the same thread, such as a call from a
 * checkpoint callback.
 */
using System;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network
{
    public sealed class OfflineWorldNewPreparation : IDisposable
    {
        /// <summary>
        /// Not readonly because a successful completion sets it to null; null then means the
        /// session now owns the family, and Dispose leaves it alone.
        /// </summary>
        private OfflineWorldFamilyIntentSession _family;
        private readonly TrustedOfflineProfileContext _profile;
        private readonly OfflineVoxelTemplatePolicy? _templatePolicy;
        /// <summary>
        /// Passed unchanged into the receipts, the candidate, the requirements check, the readback
        /// and the ready session, so all of them describe the same lineage.
        /// </summary>
        private readonly ulong _lineage;
        /// <summary>
        /// Directory in which the owner is not yet active; CompleteNew activates the owner from it
        /// and publishes the result as its replacement.
        /// </summary>
        private readonly PlayerIdentityDirectory _pendingDirectory;
        /// <summary>
        /// Optional hook called between durable steps; it runs on the completing thread while the
        /// lock is held.
        /// </summary>
        private readonly Action<OfflineWorldLifecycleCheckpoint>? _checkpoint;
        /// <summary>
        /// Drained on failure or disposal; on success the same instance is passed to the session.
        /// </summary>
        private readonly OfflineWorldLifecycleEntityAllocator _entities;
        /// <summary>
        /// Set only after the session is built; _closed is set on failure or disposal, and either
        /// flag makes EnsureOpen throw.
        /// </summary>
        private bool _completed;
        private bool _closed;
        private readonly object _gate = new object();

        /// <summary>
        /// Every reference argument except checkpoint and templatePolicy is rejected when null, and
        /// Entities exposes the same allocator object as _entities.
        /// </summary>
        internal OfflineWorldNewPreparation(
            OfflineWorldFamilyIntentSession family,
            TrustedOfflineProfileContext profile,
            WorldGameplayMode mode,
            ActiveWorldPackSet packs,
            ulong lineage,
            BootSessionEpoch bootEpoch,
            PlayerIdentityDirectory pendingDirectory,
            ActorReservationReference owner,
            OfflineWorldLifecycleEntityAllocator entities,
            Action<OfflineWorldLifecycleCheckpoint>? checkpoint,
            OfflineVoxelTemplatePolicy? templatePolicy = null)
        {
            _family = family ?? throw new ArgumentNullException(nameof(family));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _lineage = lineage;
            _pendingDirectory = pendingDirectory ?? throw new ArgumentNullException(nameof(pendingDirectory));
            Mode = mode;
            Packs = packs ?? throw new ArgumentNullException(nameof(packs));
            BootEpoch = bootEpoch;
            Owner = owner;
            _entities = entities ?? throw new ArgumentNullException(nameof(entities));
            Entities = _entities;
            _checkpoint = checkpoint;
            _templatePolicy = templatePolicy;
        }

        public ActorReservationReference Owner { get; }
        /// <summary>
        /// Actor and WorldId are read from Owner on each access rather than stored separately.
        /// </summary>
        public EntityId Actor => Owner.ActorId;
        public IEntityIdAllocator Entities { get; }
        public WorldId WorldId => Owner.WorldId;
        public WorldGameplayMode Mode { get; }
        public ActiveWorldPackSet Packs { get; }
        public BootSessionEpoch BootEpoch { get; }

        /// <summary>
        /// Same as the full overload with no dimension image.
        /// </summary>
        public OfflineWorldReadySession CompleteNew(
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability)
        {
            return CompleteNew(world, inventory, progression, ability, null);
        }

        public OfflineWorldReadySession CompleteNew(
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            WorldDimensionSaveImage? dimensions)
        {
            // The C# lock is reentrant on the same thread, so without this check a checkpoint
            // callback calling CompleteNew would enter the block a second time instead of failing.
            if (Monitor.IsEntered(_gate))
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "New-world completion cannot be reentered on the same preparation.");
            }

            lock (_gate)
            {
                EnsureOpen();
                try
                {
                    // A new operation stream id is drawn on each attempt and recorded in the
                    // initial receipts.
                    var authoritativeOperationStream = new OperationStreamId(Guid.NewGuid());
                    var receipts = CreativeWorldReceiptBundle.CreateInitial(Owner, _lineage,
                        authoritativeOperationStream);
                    // The candidate is generation 1, which is what the fence readback below
                    // requires.
                    var candidate = OfflineWorldLifecycle.CreateCandidate(
                        1UL, 0, WorldId, Mode, Owner, _lineage,
                        world, inventory, progression, ability, receipts, null,
                        dimensions);
                    // The stored allocator state feeds the requirements check and is later handed
                    // to the session.
                    var allocator = _family.AllocatorStore.Load();
                    var requirements = OfflineWorldLifecycle.Requirements(
                        _pendingDirectory, _profile, Mode, Packs, WorldId, _lineage,
                        Owner, allocator, _templatePolicy);
                    // Validation runs before anything is written, so a bad candidate fails without
                    // publishing.
                    OfflineGenerationPreflight.ValidateInitial(candidate, requirements);

                    var publisher = new IdentityAwareGenerationPublisher(
                        new SystemBoundedAtomicFileSystem(), _family.BasePath);
                    _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeNewGenerationPublication);
                    publisher.Publish(candidate);
                    _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterNewGenerationPublication);
                    // The published generation is read back through the current pointer and
                    // validated again, so the session is built from what is actually on disk
                    // rather than from the in-memory candidate.
                    var publishedCandidate = new IdentityAwareGenerationCandidateReader(
                        new SystemBoundedAtomicFileSystem()).Read(_family.BasePath,
                        IdentityAwareManifestSource.CurrentPointer, WorldId, Mode, Owner, _lineage);
                    OfflineGenerationPreflight.ValidateInitial(publishedCandidate, requirements);
                    var manifest = publishedCandidate.CopyManifest();
                    // The fence is initialised from the published manifest and then reloaded to
                    // confirm what the store actually holds.
                    var initialFence = _family.CommitFenceStore.InitializeNew(manifest);
                    var fence = _family.CommitFenceStore.Load();
                    // All three conditions must hold; for example, a fence reloading with
                    // generation 2, or with a hash other than the published manifest's, fails the
                    // completion.
                    if (fence != initialFence || fence.CommittedGeneration != 1UL ||
                        fence.ManifestHash != publishedCandidate.ManifestHash)
                        throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.PublicationFailed,
                            "The initial commit-fence readback does not match the published generation.");
                    _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterNewFencePublication);

                    // The owner record in the published manifest must match Owner for activation
                    // to succeed; the directory's error text is carried into the failure message.
                    if (!_pendingDirectory.TryActivate(Owner, publishedCandidate.Manifest.Owner,
                        out var activeDirectory, out var identityCommit, out var identityError))
                        throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.IdentityMismatch,
                            "The offline owner could not be activated: " + identityError + ".");
                    // The store receives both the pending and the activated directory, and the
                    // reloaded copy is then checked for an active owner record.
                    _family.IdentityDirectoryStore.Publish(_pendingDirectory, activeDirectory);
                    var completePublishedDirectory = _family.IdentityDirectoryStore.Load();
                    OfflineWorldLifecycle.EnsureOwnerRecord(completePublishedDirectory, _profile, Owner,
                        PlayerBindingLifecycle.Active);
                    // Seeding with the world decoded from the published generation means later
                    // saves diff against what is on disk.
                    var saveService = new OfflineWorldSaveService(new AtomicWorldSaveStore(
                        new SystemAtomicFileSystem()));
                    var activeWorld = IdentityAwareWorldBundle.DecodeActiveWorld(publishedCandidate);
                    saveService.SeedRestoredBaseline(activeWorld);
                    // A checkpoint callback may call Dispose, which re-enters the lock and closes
                    // the preparation; this check keeps a session from being built over a released
                    // family.
                    EnsureOpen();
                    // A new world has no restored gameplay state, so null is passed in that
                    // position.
                    var session = new OfflineWorldReadySession(
                        _family, _profile, Mode, Packs, _lineage, BootEpoch, Owner,
                        _entities, completePublishedDirectory, allocator, fence,
                        publishedCandidate, CreativeWorldReceiptCodec.Decode(publishedCandidate.CopyBundle(
                            IdentityAwareBundleKind.CreativeReceipt)), saveService, null, _checkpoint,
                        _templatePolicy);
                    // Clearing the field transfers the family to the session, so a later Dispose
                    // returns at its first check.
                    _family = null;
                    _completed = true;
                    return session;
                }
                catch
                {
                    // Any failure closes the preparation; errors during cleanup are swallowed so
                    // that the original exception is the one rethrown.
                    _closed = true;
                    try
                    {
                        // The call receives both the field by reference and this copy taken before
                        // it.
                        var family = _family;
                        _entities.CloseAndDrain();
                        OfflineWorldLifecycle.ReleaseRetainedFamily(ref _family, family);
                    }
                    catch
                    {
                    }

                    // Rethrows the original exception with its stack intact.
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Reentry is refused only while this thread holds the lock and the preparation is
            // already closed; a Dispose from a checkpoint during a completion that is still open
            // goes ahead.
            if (Monitor.IsEntered(_gate) && _closed)
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "New preparation disposal cannot be reentered.");
            }

            lock (_gate)
            {
                // After a successful hand-off nothing is drained, because the allocator and family
                // belong to the session; in any other state, including one already closed, the
                // drain and release run again.
                if (_completed && _family == null) return;
                _closed = true;
                var family = _family;
                _entities.CloseAndDrain();
                OfflineWorldLifecycle.ReleaseRetainedFamily(ref _family, family);
            }
        }

        /// <summary>
        /// Shared guard for completion; it throws once either flag is set.
        /// </summary>
        private void EnsureOpen()
        {
            if (_completed || _closed)
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "The new-world preparation is already completed or closed.");
            }
        }
    }

    public sealed class OfflineWorldLoadPreparation : IDisposable
    {
        private OfflineWorldFamilyIntentSession _family;
        private readonly TrustedOfflineProfileContext _profile;
        private readonly OfflineVoxelTemplatePolicy? _templatePolicy;
        private readonly ulong _lineage;
        private readonly PlayerIdentityDirectory _directory;
        private readonly WorldEntityAllocatorState _allocator;
        /// <summary>
        /// Not readonly because a fence repair replaces it with the reloaded fence before the
        /// session is built.
        /// </summary>
        private WorldCommitFence _fence;
        private readonly IdentityAwareGenerationCandidate? _predecessor;
        /// <summary>
        /// The accepted generation; every save image and the receipts are decoded from it.
        /// </summary>
        private readonly IdentityAwareGenerationCandidate _candidate;
        /// <summary>
        /// When set, CompleteLoad advances the stored fence to this candidate before restoring.
        /// </summary>
        private readonly bool _repairFence;
        /// <summary>
        /// When set, CompleteLoad rewrites the current manifest under BasePath from this candidate.
        /// </summary>
        private readonly bool _normalizeCurrentManifest;
        private readonly Action<OfflineWorldLifecycleCheckpoint>? _checkpoint;
        private readonly OfflineWorldLifecycleEntityAllocator _entities;
        private bool _completed;
        private bool _closed;
        private readonly object _gate = new object();

        /// <summary>
        /// Reference arguments other than checkpoint, templatePolicy and predecessor are rejected
        /// when null; Entities exposes the same allocator object as _entities.
        /// </summary>
        internal OfflineWorldLoadPreparation(
            OfflineWorldFamilyIntentSession family,
            TrustedOfflineProfileContext profile,
            WorldGameplayMode mode,
            ActiveWorldPackSet packs,
            ulong lineage,
            BootSessionEpoch bootEpoch,
            PlayerIdentityDirectory directory,
            ActorReservationReference owner,
            OfflineWorldLifecycleEntityAllocator entities,
            WorldEntityAllocatorState allocator,
            WorldCommitFence fence,
            IdentityAwareGenerationCandidate? predecessor,
            IdentityAwareGenerationCandidate candidate,
            bool repairFence,
            bool normalizeCurrentManifest,
            Action<OfflineWorldLifecycleCheckpoint>? checkpoint,
            OfflineVoxelTemplatePolicy? templatePolicy = null)
        {
            _family = family ?? throw new ArgumentNullException(nameof(family));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _lineage = lineage;
            _directory = directory ?? throw new ArgumentNullException(nameof(directory));
            _allocator = allocator;
            _fence = fence;
            _predecessor = predecessor;
            _candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
            _repairFence = repairFence;
            _normalizeCurrentManifest = normalizeCurrentManifest;
            _checkpoint = checkpoint;
            _templatePolicy = templatePolicy;
            Mode = mode;
            Packs = packs ?? throw new ArgumentNullException(nameof(packs));
            BootEpoch = bootEpoch;
            Owner = owner;
            _entities = entities ?? throw new ArgumentNullException(nameof(entities));
            Entities = _entities;
        }

        public ActorReservationReference Owner { get; }
        public EntityId Actor => Owner.ActorId;
        public IEntityIdAllocator Entities { get; }
        public WorldId WorldId => Owner.WorldId;
        public WorldGameplayMode Mode { get; }
        public ActiveWorldPackSet Packs { get; }
        public BootSessionEpoch BootEpoch { get; }
        /// <summary>
        /// Each of these properties decodes the candidate again on every access; nothing is cached.
        /// </summary>
        public WorldSaveImage World => DecodeWorld(_candidate);
        public InventorySaveImage Inventory => DecodeInventory(_candidate);
        public ProgressionSaveImage Progression => DecodeProgression(_candidate);
        public AbilitySaveImage Ability => DecodeAbility(_candidate);

        /// <summary>
        /// Restores the accepted generation into the backend and fresh runtime stores and hands
        /// everything to a ready session. A CURRENT found one generation past the fence first
        /// advances the fence to it; a generation recovered from the backup alone is written back
        /// as CURRENT. A failure closes the preparation and releases the family.
        /// </summary>
        public OfflineWorldReadySession CompleteLoad(
            IChunkSnapshotRestoreBackend backend,
            ulong restoreTick,
            IAbilityWorldQuery? worldQuery = null,
            Func<EntityId, AbilityVector>? positionResolver = null,
            Func<InventoryStore, AbilityAuthority, TimedProjectileItemAuthority>? projectileFactory = null,
            Func<InventoryStore, SurfaceAttachmentAuthority>? attachmentFactory = null,
            Func<InventoryStore, ChunkRevisionStore, VoxelTemplateAuthority>? templateFactory = null,
            FrozenItemCatalog? dropItems = null,
            VoxelGridLayout? dropLayout = null)
        {
            // The backend is checked before the reentry check, so a null backend fails without
            // touching the lock.
            if (backend is null) throw new ArgumentNullException(nameof(backend));
            if (Monitor.IsEntered(_gate))
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "Load completion cannot be reentered on the same preparation.");
            }

            lock (_gate)
            {
                EnsureOpen();
                try
                {
                    if (_repairFence)
                    {
                        // The backup is the fenced predecessor, so the fence advances from it to
                        // CURRENT exactly as a save would have.
                        var repaired = _family.CommitFenceStore.Publish(_fence, _candidate.CopyManifest());
                        // The fence is reloaded and compared with what Publish returned, so a
                        // store that wrote something else is caught.
                        var loaded = _family.CommitFenceStore.Load();
                        if (repaired != loaded ||
                            loaded.CommittedGeneration != _candidate.Manifest.Generation ||
                            loaded.ManifestHash != _candidate.ManifestHash)
                            throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.PublicationFailed,
                                "The repaired commit-fence readback does not match the recovered generation.");
                        // The session receives the reloaded fence, not the one found at
                        // preparation time.
                        _fence = loaded;
                        _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterLoadFenceRepair);
                    }
                    // Normalisation runs after any fence repair, so the fence already points at
                    // this generation when the current manifest is rewritten.
                    if (_normalizeCurrentManifest)
                    {
                        _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.BeforeLoadManifestNormalization);
                        OfflineWorldLifecycle.NormalizeCurrentManifest(_family.BasePath, _candidate);
                        _checkpoint?.Invoke(OfflineWorldLifecycleCheckpoint.AfterLoadManifestNormalization);
                    }

                    // Each image is decoded once here and shared by the restore and the save
                    // baseline.
                    var world = DecodeWorld(_candidate);
                    var inventory = DecodeInventory(_candidate);
                    var progression = DecodeProgression(_candidate);
                    var ability = DecodeAbility(_candidate);
                    // The restore receives a formula context provider built from the persisted
                    // snapshots, the stored allocator high-water mark, the agents admitted from
                    // the ability actors, and the same entity allocator the session will own.
                    var restored = new OfflineGameplayRestoreCoordinator().Restore(
                        world, inventory, progression, ability, Packs, backend, restoreTick,
                        worldQuery, positionResolver,
                        CreatePersistedFormulaCompileContextProvider(Packs, progression, inventory),
                        WorldId, Actor, projectileFactory, attachmentFactory, _allocator.HighWater,
                        dropItems, dropLayout, OfflineGenerationPreflight.ExtractAdmittedAgents(ability.Actors),
                        templateFactory, Entities);
                    // Later saves diff against the generation on disk, as after a new world.
                    var saveService = new OfflineWorldSaveService(new AtomicWorldSaveStore(
                        new SystemAtomicFileSystem()));
                    saveService.SeedRestoredBaseline(world);
                    // A checkpoint may have closed the preparation; no session is built over a
                    // released family.
                    EnsureOpen();
                    // Receipts come from the Receipts bundle of the candidate, and the restored
                    // gameplay state is passed on to the session.
                    var session = new OfflineWorldReadySession(
                        _family, _profile, Mode, Packs, _lineage, BootEpoch, Owner,
                        _entities, _directory, _allocator, _fence, _candidate,
                        CreativeWorldReceiptCodec.Decode(_candidate.CopyBundle(IdentityAwareBundleKind.Receipts)),
                        saveService, restored, _checkpoint, _templatePolicy);
                    // Clearing the field transfers the family to the session, so a later Dispose
                    // returns early.
                    _family = null;
                    _completed = true;
                    return session;
                }
                catch
                {
                    // As for a new world: a failed completion cannot be retried on this
                    // preparation.
                    _closed = true;
                    try
                    {
                        // The release call receives both the field by reference and this copy
                        // taken before it.
                        var family = _family;
                        _entities.CloseAndDrain();
                        OfflineWorldLifecycle.ReleaseRetainedFamily(ref _family, family);
                    }
                    catch
                    {
                    }

                    // Rethrows the original completion error; any cleanup error has already been
                    // discarded.
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Refuses only a same-thread reentry after the preparation is closed; a Dispose from a
            // checkpoint while completion is still open goes ahead and closes it.
            if (Monitor.IsEntered(_gate) && _closed)
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "Load preparation disposal cannot be reentered.");
            }

            lock (_gate)
            {
                // In any state other than a completed hand-off, including one already closed, the
                // drain and release run again.
                if (_completed && _family == null) return;
                _closed = true;
                var family = _family;
                _entities.CloseAndDrain();
                OfflineWorldLifecycle.ReleaseRetainedFamily(ref _family, family);
            }
        }

        private void EnsureOpen()
        {
            if (_completed || _closed)
            {
                throw OfflineWorldLifecycle.Failure(OfflineWorldLifecycleError.InvalidState,
                    "The load preparation is already completed or closed.");
            }
        }

        /// <summary>
        /// The decode helpers serve both the public properties and CompleteLoad, so they see the
        /// same data.
        /// </summary>
        private static WorldSaveImage DecodeWorld(IdentityAwareGenerationCandidate candidate) =>
            IdentityAwareWorldBundle.DecodeActiveWorld(candidate);

        private static InventorySaveImage DecodeInventory(IdentityAwareGenerationCandidate candidate) =>
            InventorySaveCodec.Decode(candidate.CopyBundle(IdentityAwareBundleKind.Inventory));

        private static ProgressionSaveImage DecodeProgression(IdentityAwareGenerationCandidate candidate) =>
            ProgressionSaveCodec.Decode(candidate.CopyBundle(IdentityAwareBundleKind.Progression));

        private static AbilitySaveImage DecodeAbility(IdentityAwareGenerationCandidate candidate) =>
            AbilitySaveCodec.Decode(candidate.CopyBundle(IdentityAwareBundleKind.Ability));

        /// <summary>
        /// Both lookup tables are built eagerly from the persisted images, but an actor is looked
        /// up only when the returned function is called.
        /// </summary>
        private static Func<EntityId, FormulaCompileContext> CreatePersistedFormulaCompileContextProvider(
            ActiveWorldPackSet packs,
            ProgressionSaveImage progression,
            InventorySaveImage inventory)
        {
            var progressions = new System.Collections.Generic.Dictionary<EntityId, ProgressionSnapshot>();
            for (var index = 0; index < progression.Progressions.Count; index++)
            {
                var item = progression.Progressions[index];
                // Dictionary.Add throws if two progression snapshots share an owner, so such an
                // image fails here before any restore.
                progressions.Add(item.Owner, item);
            }

            var equipment = new System.Collections.Generic.Dictionary<EntityId, EquipmentSnapshot>();
            for (var index = 0; index < inventory.Equipments.Count; index++)
            {
                var item = inventory.Equipments[index];
                // Equipment snapshots are likewise limited to one per owner.
                equipment.Add(item.Owner, item);
            }

            // For example, with progressions for actors A and B but equipment only for A, asking
            // for B throws the equipment message, while asking for A builds a context.
            return actor =>
            {
                if (!progressions.TryGetValue(actor, out var progressionSnapshot))
                    throw new InvalidOperationException(
                        "Persisted formula progression is unavailable during isolated restore.");
                if (!equipment.TryGetValue(actor, out var equipmentSnapshot))
                    throw new InvalidOperationException(
                        "Persisted formula equipment is unavailable during isolated restore.");
                // The formula budget is derived from the actor's equipment snapshot, and the
                // policy passed in admits every formula domain.
                return new FormulaCompileContext(
                    packs,
                    progressionSnapshot,
                    equipmentSnapshot.DeriveFormulaBudget(),
                    AllowAllFormulaDomainPolicy.Instance);
            };
        }
    }
}
