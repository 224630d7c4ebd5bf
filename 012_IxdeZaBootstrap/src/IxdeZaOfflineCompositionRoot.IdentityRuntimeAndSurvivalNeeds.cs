/*
 * Sets up identity-aware offline world startup and the survival-needs interactions that depend on
 * it. EnsureIdentityWorldIdBeforeGeneration must run before generation: it fixes the world ID,
 * generation seed and preset key for a new or loaded world, and on load it activates the content
 * pack and checks the save's content compatibility first. CompleteIdentityRuntime then dispatches
 * on whichever lifecycle preparation field is set. The new-world path builds the managed stores
 * and authorities in order, captures the initial save images, completes the save and adopts the
 * ready session. Hunger, thirst and consumables are registered with the survival authority, and
 * eating and drinking requests go through it; the methods share the class's fields rather than
 * passing state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Component.Spawning;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using Fish = FishNet.Managing;
using IxdeZa.Core.World;
using FishNet.Managing;
using IxdeZa.UI;
using IxdeZa.Bootstrap;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using InventorySnapshot = IxdeZa.Core.Entities.InventorySnapshot;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Resolves the fields that world generation reads: _identityWorldId,
        /// _identityGenerationSeed and _selectedGenerationPresetKey. On load it also sets
        /// _activePack, _content and _identityLoadPreparation. Every failure throws
        /// InvalidOperationException.
        /// </summary>
        private void EnsureIdentityWorldIdBeforeGeneration()
        {
            // A null launch kind means a launch without identity handling. All three generation
            // fields are cleared so a world ID or seed left over from an earlier launch cannot
            // reach generation.
            if (_identityLaunchKind == null)
            {
                _identityWorldId = default(WorldId);
                _identityGenerationSeed = null;
                _selectedGenerationPresetKey = null;
                return;
            }
            // Both the New and Load branches need the save path, so it is checked once before the
            // switch.
            if (string.IsNullOrWhiteSpace(_saveBasePath))
            {
                throw new InvalidOperationException(
                    "Identity-aware generation requires a resolved save path.");
            }

            switch (_identityLaunchKind.Value)
            {
                case IxdeZaIdentityOfflineLaunchKind.New:
                    // A world ID that is already valid is kept. Otherwise the launch-options
                    // override is used if set, or a fresh Guid if not.
                    if (!_identityWorldId.IsValid)
                    {
                        _identityWorldId = new WorldId(
                            IxdeZaIdentityOfflineLaunchOptions.NewWorldIdOverride
                            ?? Guid.NewGuid());
                    }
                    // The seed is derived only from the world ID, so the same ID always produces
                    // the same seed for a new world.
                    _identityGenerationSeed = IxdeZaWorldSelection
                        .DeriveWorldSeed(_identityWorldId);
                    break;

                case IxdeZaIdentityOfflineLaunchKind.Load:
                    // The compatibility outputs are reset before any check so that a throw further
                    // down leaves None and an empty key list instead of stale results.
                    _savedContentCompatibility =
                        SavedContentCompatibility.None;
                    _savedContentMissingKeys = Array.Empty<ContentKey>();
                    // A second load while a preparation or session is still held is refused, so
                    // the earlier one is never silently replaced.
                    if (_identityLoadPreparation != null
                        || _identitySession != null)
                    {
                        throw new InvalidOperationException(
                            "The identity-aware load already owns a "
                            + "preparation or admitted session.");
                    }
                    // The sample voxel's name is part of the hash passed to Activate, so the load
                    // cannot continue without it.
                    VoxelDefinition sampleVoxel =
                        Resources.Load<VoxelDefinition>(SampleVoxelResourcePath);
                    if (sampleVoxel == null)
                    {
                        throw new InvalidOperationException(
                            "Sample voxel is missing.");
                    }
                    // Activate the world pack before touching the save so the
                    // saved content identity is checked against it.
                    _activePack = BuiltInWorldPackFactory.Activate(
                        _selectedPack,
                        Hash256.Compute(System.Text.Encoding.UTF8.GetBytes(
                            "Worlds/DefaultWorld/Voxels/SampleVoxel|"
                            + sampleVoxel.name)));
                    // PrepareLoadActivation may hand back a different pack than the one it was
                    // given. The reassignment keeps the adjusted pack, and the two out parameters
                    // report compatibility and any missing keys.
                    _activePack = SavedContentIdentity.PrepareLoadActivation(
                        _saveBasePath,
                        _activePack,
                        out _savedContentCompatibility,
                        out _savedContentMissingKeys);
                    // Only RemovedRequiredContent is fatal. Other compatibility results continue,
                    // at most with the warnings below, and the error message lists the missing
                    // keys joined by commas.
                    if (_savedContentCompatibility ==
                        SavedContentCompatibility.RemovedRequiredContent)
                    {
                        throw new InvalidOperationException(
                            "The saved world uses content this build no "
                            + "longer declares: "
                            + string.Join(", ", _savedContentMissingKeys)
                            + ".");
                    }
                    // _content is taken from the adjusted pack, so the adoption flags checked next
                    // describe the pack the load actually uses.
                    _content = _activePack.Content;
                    // Audible, never silent: the saved keys arrived under a new
                    // mapping number but keep their recorded gameplay keys, and
                    // newer keys simply follow them into the migration table.
                    if (_content.IsMappingIdentityAdopted)
                    {
                        Debug.LogWarning(
                            "IXDEZA_SAVE_KEYS_ADDED mapping="
                            + _content.MappingHash
                            + " native=" + _content.NativeMappingHash
                            + " count=" + _content.Count
                            + ". Saved handles keep their recorded keys; "
                            + "newer keys follow them.");
                    }
                    if (_content.IsContentIdentityAdopted)
                    {
                        Debug.LogWarning(
                            "IXDEZA_OUTDATED_SAVE content="
                            + _content.ContentHash
                            + " native=" + _content.NativeContentHash
                            + " templates="
                            + _content.AdoptedTemplateSourceCount
                            + ". Opening with the current content "
                            + "definitions; the world may misbehave.");
                    }
                    // The template policy is passed straight into BeginLoad, so it has to be
                    // composed first.
                    ComposeIdentityTemplatePolicy();
                    _identityLoadPreparation =
                        OfflineWorldLifecycle.BeginLoad(
                            _saveBasePath,
                            _selectedGameplayMode,
                            _activePack,
                            _templatePolicy);
                    // A world ID fixed before loading, for example by the catalog, must equal the
                    // ID stored in the save. An invalid ID skips the check and takes the saved
                    // one.
                    if (_identityWorldId.IsValid
                        && _identityWorldId
                            != _identityLoadPreparation.WorldId)
                    {
                        throw new InvalidOperationException(
                            "The catalog world ID does not match the saved "
                            + "world family.");
                    }
                    _identityWorldId = _identityLoadPreparation.WorldId;
                    WorldSaveImage savedWorld =
                        _identityLoadPreparation.World;
                    // Generation validation runs with the save's own world ID, after the ID has
                    // been adopted from the preparation.
                    IxdeZaWorldSelection.ValidateSavedGeneration(
                        _selectedPack,
                        _identityWorldId,
                        _content,
                        savedWorld);
                    ValidateIdentityOwnerDataScope(
                        _identityLoadPreparation);
                    if (savedWorld.HasGenerationProvenance)
                    {
                        // The saved seed type is wider than uint. A value above uint.MaxValue,
                        // such as 4294967296, is rejected here so the cast below never truncates.
                        if (savedWorld.GenerationProvenance.Seed >
                            uint.MaxValue)
                        {
                            throw new InvalidOperationException(
                                "The saved world generation seed is not "
                                + "supported by VP4.");
                        }
                        _identityGenerationSeed = (uint)savedWorld
                            .GenerationProvenance.Seed;
                        _selectedGenerationPresetKey = savedWorld
                            .GenerationProvenance.TemplateKey;
                    }
                    else
                    {
                        // A save without generation provenance clears the seed and preset key, so
                        // generation receives no seed from the identity fields.
                        _identityGenerationSeed = null;
                        _selectedGenerationPresetKey = null;
                    }
                    break;

                default:
                    throw new InvalidOperationException(
                        "The identity-aware launch option is invalid.");
            }
        }

        /// <summary>
        /// Dispatches on whichever preparation is present. A new-world preparation is checked
        /// first, and having neither throws.
        /// </summary>
        private void CompleteIdentityRuntime()
        {
            if (_identityNewPreparation != null)
            {
                CompleteIdentityNewRuntime();
                return;
            }
            if (_identityLoadPreparation != null)
            {
                CompleteIdentityLoadRuntime();
                return;
            }
            throw new InvalidOperationException(
                "The identity-aware lifecycle preparation is unavailable.");
        }

        /// <summary>
        /// Finishes a new world: it builds the runtime state, captures initial save images,
        /// completes the preparation into a ready session and adopts it. One stopwatch times every
        /// labelled startup phase.
        /// </summary>
        private void CompleteIdentityNewRuntime()
        {
            OfflineWorldNewPreparation preparation =
                _identityNewPreparation;
            _actor = preparation.Actor;
            _entityIds = preparation.Entities;
            Stopwatch clock = Stopwatch.StartNew();
            // Managed state must come first because the creature, combat, attachment and template
            // steps below read the _inventories, _chunkRevisions, _entityIds and _farmingAuthority
            // it creates.
            CreateIdentityNewManagedState();
            LogStartupPhase("new.managed-state", clock);
            SpawnIdentityNewCreatures();
            LogStartupPhase("new.creatures", clock);
            ComposeTimedProjectilePersistenceRuntime();
            ComposeMeleeRuntime();
            LogStartupPhase("new.combat", clock);
            _surfaceAttachmentAuthority =
                CreateSurfaceAttachmentAuthority(
                    _inventories,
                    _entityIds);
            _templateAuthority =
                CreateIdentityTemplateAuthority(
                    _inventories,
                    _chunkRevisions,
                    _entityIds);
            // Provenance can only be created when the pack and preset support it. The result picks
            // which save-image constructor is used below.
            bool hasGenerationProvenance =
                IxdeZaWorldSelection.TryCreateGenerationProvenance(
                    _selectedPack,
                    preparation.WorldId,
                    _content,
                    _selectedGenerationPresetKey,
                    out WorldGenerationProvenance generationProvenance);
            // A world with provenance is written with header version 7 and its provenance. Without
            // provenance it is written with version 6. Both start with no chunk snapshots and the
            // farming authority's active crops.
            WorldSaveImage world = hasGenerationProvenance
                ? new WorldSaveImage(
                    CreateWorldSaveHeader(7),
                    generationProvenance,
                    Array.Empty<WorldChunkSnapshot>(),
                    _farmingAuthority.ActiveCrops)
                : new WorldSaveImage(
                    CreateWorldSaveHeader(6),
                    Array.Empty<WorldChunkSnapshot>(),
                    _farmingAuthority.ActiveCrops);
            InventorySaveImage inventory =
                CaptureIdentityInventory();
            ProgressionSaveImage progression =
                CaptureIdentityProgression();
            AbilitySaveImage abilities =
                CaptureIdentityAbility();
            LogStartupPhase("new.capture", clock);
            WorldDimensionSaveImage multiDimensionArchive = null;
            // The multi-dimension archive is built only when provenance exists, both the ground
            // and floating-islands dimensions are defined, and archive creation succeeds.
            // Otherwise null goes to CompleteNew. The spawn position is the actor's ability owner
            // position, falling back to the ground dimension's default spawn.
            if (hasGenerationProvenance && _activePack.TryGetDimension(
                    BuiltInWorldPackIds.GroundDimension,
                    out WorldDimensionDefinition groundDefinition)
                && _activePack.TryGetDimension(
                    BuiltInWorldPackIds.FloatingIslandsDimension,
                    out WorldDimensionDefinition floatingDefinition)
                && IxdeZaWorldSelection
                    .TryCreateMultiDimensionArchive(
                        preparation.WorldId,
                        _actor,
                        _activePack,
                        out WorldDimensionSaveImage readyArchive,
                        FindFirstActorOrDefault(abilities.Actors, _actor)
                            ?.OwnerPosition
                        ?? groundDefinition.DefaultSpawnPosition,
                        groundProvenanceOverride: generationProvenance))
            {
                multiDimensionArchive = readyArchive;
            }
            LogStartupPhase("new.dimension-archive", clock);
            // CompleteNew receives all captured images, so those captures must have run against
            // the state built above.
            OfflineWorldReadySession ready =
                preparation.CompleteNew(
                    world,
                    inventory,
                    progression,
                    abilities,
                    multiDimensionArchive);
            LogStartupPhase("new.complete-save", clock);
            // A layout that cannot be recorded only logs a warning with the save path; startup
            // carries on.
            if (!SavedContentIdentity.TryRecordNewWorldLayout(
                    _saveBasePath,
                    _content))
            {
                Debug.LogWarning(
                    "IXDEZA_SAVE_LAYOUT_UNWRITTEN path="
                    + _saveBasePath);
            }
            // The session is stored and the new preparation cleared, so a later
            // CompleteIdentityRuntime will not run the new-world path again.
            _identitySession = ready;
            _identityNewPreparation = null;
            AdoptReadyIdentity(ready, restored: false);
            LogStartupPhase("new.adopt", clock);
            // InitializeSurvivalNeeds is called again after adoption, so registration uses the
            // actor and dimension as they stand once the session is adopted.
            InitializeSurvivalNeeds();
        }

        /// <summary>
        /// Builds every per-world store and authority for a new world in dependency order: stores,
        /// then the pack-specific ability pieces, then the ability authority, then the dependent
        /// state and transactions.
        /// </summary>
        private void CreateIdentityNewManagedState()
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Projectile custody must be cleared before the stores it could refer to are replaced.
            RequireProjectileCustodyClearedBeforeReplacement();
            PrepareOwnedProjectileCaptureProfile();
            LogStartupPhase("managed.capture-profile", clock);
            _inventories = CreateInventoryStore();
            // The actor's inventory is created with the configured slot and hotbar counts before
            // any authority that takes _inventories is constructed.
            _inventories.Create(_actor, InventorySlotCount, HotbarSlotCount);
            _progressions = new ProgressionStore();
            _progressions.Create(_actor);
            _equipmentStore = new EquipmentStore();
            _farmingAuthority = new FarmingAuthority(
                _activePack,
                new CropInstanceIdAllocator(),
                new FarmWorkOrderIdAllocator());
            _chunkRevisions = new ChunkRevisionStore();
            // The backend's mutation admission is bound to the fresh chunk revision store, so
            // voxel edits are counted against this world's revisions.
            _backend.BindMutationAdmission(_chunkRevisions);
            BindInitialVoxelCallers();
            LogStartupPhase("managed.stores", clock);
            // Only the Isekai pack gets formula and loadout stores, an equipment entry for the
            // actor, starter capabilities and an ability world query. Other packs leave the
            // formula pieces null.
            if (_selectedPack
                == IxdeZaBuiltInPack.IsekaiAdventureV1)
            {
                _formulaAuthority = new AbilityFormulaAuthority();
                _formulaLoadoutStore = new AbilityLoadoutStore();
                _formulaLoadoutStore.Create(_actor);
                _equipmentStore.Create(_actor);
                EnsureOfflineIsekaiStarterCapabilities();
                LogStartupPhase("managed.starter-capabilities", clock);
                PrepareIdentityAbilityWorldQuery();
                LogStartupPhase("managed.world-query", clock);
            }
            else
            {
                _formulaAuthority = null;
                _formulaLoadoutStore = null;
            }
            // The ability authority is created after the world query is prepared, because the
            // query is one of its constructor arguments.
            _abilityAuthority = CreateAbilityAuthority(
                _abilityWorldQuery,
                _formulaAuthority);
            _abilityAuthority.BindDamageImmunity(
                IsCreativeDamageImmune);
            // The query and the authority refer to each other, so the query is bound here once the
            // authority exists. The owner is also registered as a friendly player.
            if (_abilityWorldQuery != null)
            {
                _abilityWorldQuery.BindAuthority(_abilityAuthority);
                _abilityWorldQuery.RegisterFriendlyPlayer(_actor);
            }
            // The actor is registered at the position resolved for it before the dependent state,
            // which uses the authority, is composed.
            _abilityAuthority.RegisterActor(
                _actor,
                ResolveIdentityAbilityPosition(_actor));
            LogStartupPhase("managed.ability-authority", clock);
            // ComposeIdentityDependentState throws for the Isekai pack if the ability authority is
            // missing, so it must run after the authority is created above.
            ComposeIdentityDependentState();
            LogStartupPhase("managed.dependent-state", clock);
            ConfigureIdentityTransactions();
            LogStartupPhase("managed.transactions", clock);
            // Adopting with null or default data starts workstations, household, respawn anchor
            // and appearance empty, as a new world expects.
            AdoptWorkstations(null, 0L);
            AdoptHousehold(null, default(RespawnAnchorSaveState));
            AdoptAppearance(null);
            LogStartupPhase("managed.adopt", clock);
            BeginStructurePlacements();
            LogStartupPhase("managed.structure-placements", clock);
            // HasRestoredSave is set to false because this path builds a new world rather than
            // restoring one.
            HasRestoredSave = false;
            RefreshInventory();
            LogStartupPhase("managed.inventory-refresh", clock);
        }

        /// <summary>
        /// Builds the gameplay authorities that depend on the pack, progressions and inventories,
        /// and resets the creature and guild fields for the new composition.
        /// </summary>
        private void ComposeIdentityDependentState()
        {
            // One evidence ID allocator is shared by gathering and crafting, so mastery evidence
            // IDs from both come from a single sequence.
            MasteryEvidenceIdAllocator evidenceIds =
                new MasteryEvidenceIdAllocator();
            _masteryEvidenceIds = evidenceIds;
            _masteryAuthority = new MasteryAuthority(
                _activePack,
                _progressions);
            _permanentUnlockAuthority =
                new PermanentUnlockAuthority(
                    _activePack,
                    _progressions);
            _gatheringAuthority = new GatheringAuthority(
                _activePack,
                evidenceIds,
                _inventories);
            Stopwatch craftingClock = Stopwatch.StartNew();
            // The substitution catalog is built only when the field is null. A later composition
            // reuses the existing catalog rather than rebuilding it from _content.
            _craftingSubstitutions ??=
                BuiltInCraftingSubstitutions.CreateCatalog(_content);
            LogStartupPhase(
                "dependent.crafting-substitutions",
                craftingClock);
            _craftingAuthority = new CraftingAuthority(
                _activePack,
                evidenceIds,
                _inventories,
                substitutions: _craftingSubstitutions);
            _settlementMarketAuthority =
                new SettlementMarketAuthority(_activePack);
            _commissionBoardRuntime = new CommissionBoardRuntime();
            // The mastery evidence adapter exists only for the Isekai pack and is null for every
            // other pack.
            _masteryEvidenceAdapter =
                _selectedPack
                == IxdeZaBuiltInPack.IsekaiAdventureV1
                ? new IsekaiMasteryEvidenceAdapter(_activePack)
                : null;
            _attributeProgression =
                new AttributeProgressionRuntime(_activePack, _progressions);
            _questProgression =
                new QuestProgressionRuntime(_activePack, _progressions);
            // Guild, creature and special-entity references are cleared so nothing from a previous
            // world survives into this composition.
            _guildQuestHandoff = null;
            _guildGameplay = null;
            _creatureAuthority = null;
            _forestSpriteEntity = EntityId.Invalid;
            _roadMimicEntity = EntityId.Invalid;
            if (_selectedPack
                == IxdeZaBuiltInPack.IsekaiAdventureV1)
            {
                if (_abilityAuthority == null)
                {
                    throw new InvalidOperationException(
                        "The identity-aware Isekai owner ability authority "
                        + "is unavailable.");
                }
                // An existing projectile runtime is reused, but it must be bound to the current
                // ability authority. A runtime left from an earlier authority causes the throw
                // below.
                _abilityProjectiles ??=
                    new IxdeZaAbilityProjectileRuntime(
                        AbilityTicksPerSecond,
                        _abilityAuthority);
                if (!_abilityProjectiles.IsBoundTo(_abilityAuthority))
                {
                    throw new InvalidOperationException(
                        "Ability projectiles must share the live identity "
                        + "ability authority.");
                }
                _isekaiAbilities = new IsekaiAbilityRuntime(
                    _activePack,
                    _progressions,
                    _abilityAuthority,
                    true);
                // Synchronizing the owner at the default position must succeed. A failure throws
                // rather than leaving the Isekai ability runtime without its actor.
                if (!_isekaiAbilities.SynchronizeActor(
                        _actor,
                        position: default,
                        out _))
                {
                    throw new InvalidOperationException(
                        "Could not synchronize the identity-aware Isekai "
                        + "owner ability actor.");
                }
            }
            else
            {
                _isekaiAbilities = null;
            }
            // Survival needs: constructed only when the authority chain
            // (pack + ability + inventory) is live.
            if (_activePack != null
                && _abilityAuthority != null
                && _inventories != null)
            {
                // The survival authority needs the pack, ability authority and inventories. Needs
                // are registered right away, and CompleteIdentityNewRuntime registers them again
                // later.
                _survivalNeedsAuthority = new SurvivalNeedsAuthority(
                    _activePack,
                    _abilityAuthority,
                    _inventories);
                InitializeSurvivalNeeds();
            }
        }

        /// <summary>
        /// True when needs must track the active dimension (Isekai only).
        /// </summary>
        private bool NeedsFollowDimension
        {
            // Requires both the Isekai pack and a valid active dimension. Either condition alone
            // gives false.
            get
            {
                return _selectedPack
                    == IxdeZaBuiltInPack.IsekaiAdventureV1
                    && ActiveDimension.IsValid;
            }
        }

        /// <summary>True when hunger applies here.</summary>
        private bool HungerAppliesHere { get { return true; } }

        /// <summary>True when thirst applies here.</summary>
        private bool ThirstAppliesHere { get { return true; } }

        /// <summary>
        /// Registers the owner's survival-needs domain and content-backed consumable
        /// items.
        /// </summary>
        private void InitializeSurvivalNeeds()
        {
            // Registration is skipped without an authority, a pack or a valid actor. An early call
            // before those exist simply does nothing.
            if (_survivalNeedsAuthority == null
                || _activePack == null
                || !_actor.IsValid)
            {
                return;
            }
            // Records the dimension the needs are registered under.
            _needsDimension = ActiveDimension;
            // The combat profile's health handle serves as the damage status. A pack without a
            // combat profile leaves it default.
            ContentHandle damageStatus =
                _activePack.CombatProfile?.Health
                ?? default(ContentHandle);
            ContentHandle hunger = default(ContentHandle);
            ContentHandle thirst = default(ContentHandle);
            // Only KingdomTown and the Isekai pack resolve hunger and thirst. For any other pack
            // both stay default, so no needs profile is registered.
            if (_selectedPack
                    == IxdeZaBuiltInPack.KingdomTown
                || _selectedPack
                    == IxdeZaBuiltInPack.IsekaiAdventureV1)
            {
                _activePack.Content.TryResolve(
                    BuiltInWorldPackIds.Hunger, ref hunger);
                _activePack.Content.TryResolve(
                    BuiltInWorldPackIds.Thirst, ref thirst);
            }
            // Needs are composed only when the content declares them; absent keys
            // leave the actor unregistered.
            bool anyNeeds = hunger.IsValid || thirst.IsValid;
            // anyNeeds is computed before these filters, so whether registration happens depends
            // on the content that resolved, not on where the needs apply.
            if (!HungerAppliesHere)
            {
                hunger = default(ContentHandle);
            }
            if (!ThirstAppliesHere)
            {
                thirst = default(ContentHandle);
            }
            if (anyNeeds)
            {
                // The profile combines the resolved hunger, thirst and damage-status handles with
                // the prepare-frame seconds and fixed tuning values.
                SurvivalNeedsProfile profile = new SurvivalNeedsProfile(
                    hunger,
                    thirst,
                    damageStatus,
                    KingdomTownPrepareFrameSeconds,
                    0.1f,
                    4f,
                    2,
                    3f,
                    3,
                    80,
                    60,
                    5f,
                    1);
                // The actor is registered before the consumables, so the consumables are added to
                // an authority that already has the owner's domain.
                _survivalNeedsAuthority.RegisterActor(_actor, profile);
                RegisterSurvivalConsumables();
            }
        }

        /// <summary>
        /// Registers every provisioned nourishment the active content resolves
        /// as a consumable with its hunger, thirst and health restoration.
        /// </summary>
        private void RegisterSurvivalConsumables()
        {
            // Walks the Isekai nourishment list for every pack. An item the active content cannot
            // resolve is skipped, so packs without these items register nothing.
            if (_survivalNeedsAuthority == null
                || _activePack == null)
            {
                return;
            }
            // One handle is reused through a ref argument. It is only read after TryResolve
            // succeeds, which is when it holds the current item.
            ContentHandle foodHandle = default(ContentHandle);
            foreach (IsekaiProvisionContent.Nourishment nourishment
                in IsekaiProvisionContent.Nourishments)
            {
                if (_activePack.Content.TryResolve(
                        nourishment.Item,
                        ref foodHandle))
                {
                    // Each rule carries the nourishment's hunger, thirst and health amounts along
                    // with a default handle, zero and the structure clearance rise.
                    _survivalNeedsAuthority
                        .RegisterConsumable(
                            new ConsumableItemRule(
                                foodHandle,
                                nourishment.Hunger,
                                nourishment.Thirst,
                                nourishment.Health,
                                default,
                                0,
                                StructureClearanceMaxRise));
                }
            }
        }

        /// <summary>
        /// Consumes a selected inventory item through the survival authority
        /// (inventory -> owner domain, in that order so an owner mismatch never
        /// removes the food). Returns true when the caller should stop falling
        /// through to other consumers.
        /// </summary>
        private bool TryConsumeInventoryItem(
            int slot,
            ContentKey itemKey,
            uint expectedRevision)
        {
            // Returns false when there is no authority or valid actor, or when the key does not
            // resolve in _content, so the caller can try other consumers.
            if (_survivalNeedsAuthority == null || !_actor.IsValid)
            {
                return false;
            }
            ContentHandle handle = default(ContentHandle);
            if (!_content.TryResolve(itemKey, ref handle))
            {
                return false;
            }
            // The slot, the caller's expected inventory revision and the resolved handle are all
            // forwarded. Only an accepted result changes anything here.
            if (_survivalNeedsAuthority.ConsumeItem(
                    _actor,
                    expectedRevision,
                    slot,
                    handle).IsAccepted)
            {
                // The inventory view is refreshed only after an accepted consume, because a
                // rejection leaves the inventory as it was.
                RefreshInventory();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Consumes the selected hotbar consumable through the survival authority.
        /// When no need has room, reports a polite rejection without touching the
        /// inventory.
        /// </summary>
        private bool TryEatSelectedItem()
        {
            // Returns false only when no meal was attempted. True means the input was handled,
            // even if nothing was eaten.
            if (_survivalNeedsAuthority == null
                || _inventory == null
                || !_actor.IsValid)
            {
                return false;
            }
            int selectedSlot = _inventory.SelectedHotbarSlot;
            ItemStack selectedStack =
                _inventory.GetSlot(selectedSlot);
            // An empty slot or a non-consumable item returns false so the input can fall through
            // to other actions.
            if (selectedStack.IsEmpty
                || !_survivalNeedsAuthority.TryGetConsumable(
                        selectedStack.Item,
                        out _))
            {
                return false;
            }
            // Autorepeat guard: holding the key would otherwise send several
            // consume requests before the UI caught up with the inventory.
            if (Time.realtimeSinceStartup < _nextMealAt)
            {
                // Input that arrives during the cooldown is swallowed: it returns true and does
                // nothing.
                return true;
            }
            // Starts a 0.6-second cooldown shared with drinking through _nextMealAt. For example,
            // eating at 10.0 s blocks both until 10.6 s. It is set before the needs check, so a
            // rejected attempt also starts it.
            _nextMealAt = Time.realtimeSinceStartup + 0.6f;
            SurvivalNeedsSnapshot needs = default(SurvivalNeedsSnapshot);
            if (!_survivalNeedsAuthority.TryGetNeedsSnapshot(
                    _actor,
                    out needs))
            {
                return false;
            }
            // A need has room only if it applies here and is below its maximum.
            bool hungerRoom = HungerAppliesHere
                && needs.CurrentHunger < needs.MaxHunger;
            bool thirstRoom = ThirstAppliesHere
                && needs.CurrentThirst < needs.MaxThirst;
            // When hunger and thirst are full and health is at its maximum, the player sees a
            // rejection and the inventory is never touched.
            if (!hungerRoom
                && !thirstRoom
                && needs.CurrentHealth >= needs.MaxHealth)
            {
                SetRejectedStatus("Bạn chưa cần ăn lúc này.");
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Warning);
                return true;
            }
            ContentKey foodKey =
                _content.GetDeclaration(
                    selectedStack.Item).Key;
            // The inventory's current revision is passed as the expected revision, tying the
            // request to the state that was just read.
            if (TryConsumeInventoryItem(
                    selectedSlot,
                    foodKey,
                    _inventory.Revision))
            {
                // Uses the localized item name when one exists, otherwise the raw key value.
                string foodName = BuiltInItemPresentationNames
                    .TryGet(foodKey, localized: true, out string translated)
                    ? translated
                    : foodKey.Value;
                CompleteAcceptedAction(
                    $"Đã ăn {foodName}{NourishmentNote(foodKey)}.");
                // Meal afflictions are applied only after an accepted consume, using the same food
                // key.
                ApplyMealAfflictions(foodKey);
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionAccepted,
                    IxdeZaUiMessageSeverity.Warning);
            }
            return true;
        }

        /// <summary>
        /// True when the voxel renders as a liquid or standing-water cube.
        /// </summary>
        internal static bool IsFluidVoxel(VoxelChunk chunk, int voxelIndex)
        {
            if (chunk == null
                || chunk.voxels == null
                || voxelIndex < 0
                || voxelIndex >= chunk.voxels.Length)
            {
                return false;
            }
            Voxel voxel = chunk.voxels[voxelIndex];
            if (voxel.isEmpty || voxel.type == null)
            {
                return false;
            }
            // Counts as fluid only when the render type is CubeLiquid or CubeStanding. Empty
            // voxels and voxels without a type are never fluid.
            RenderType render = voxel.type.renderType;
            return render == RenderType.CubeLiquid
                || render == RenderType.CubeStanding;
        }

        private static string NourishmentNote(ContentKey food)
        {
            // Food without a nourishment profile gets an empty note, so the eaten message then has
            // no parenthesis.
            IsekaiProvisionContent.Nourishment profile =
                default(IsekaiProvisionContent.Nourishment);
            if (!IsekaiProvisionContent.TryGetNourishment(food, out profile))
            {
                return string.Empty;
            }
            List<string> pieces = new List<string>(3);
            // Each non-zero amount adds one piece. Positive values get an explicit "+", while
            // negative values already carry "-" from the number. For example Hunger 3, Thirst 0,
            // Health -1 gives " (+3 no, -1 máu)".
            if (profile.Hunger != 0)
            {
                pieces.Add(
                    (profile.Hunger > 0 ? "+" : string.Empty)
                    + profile.Hunger
                    + " no");
            }
            if (profile.Thirst != 0)
            {
                pieces.Add(
                    (profile.Thirst > 0 ? "+" : string.Empty)
                    + profile.Thirst
                    + " nước");
            }
            if (profile.Health != 0)
            {
                pieces.Add(
                    (profile.Health > 0 ? "+" : string.Empty)
                    + profile.Health
                    + " máu");
            }
            return pieces.Count == 0
                ? string.Empty
                : " (" + string.Join(", ", pieces) + ")";
        }

        /// <summary>
        /// Raycast hit on water within reach and actor is thirsty: restore thirst
        /// without consuming inventory (the source is the world).
        /// </summary>
        private bool TryDrinkAtClickedWater(
            VoxelChunk chunk,
            int voxelIndex)
        {
            // Needs the authority, the voxel environment, a valid actor and thirst applying here.
            // Without them it returns false so the click can go to other handlers.
            if (_survivalNeedsAuthority == null
                || environment == null
                || !_actor.IsValid
                || !ThirstAppliesHere)
            {
                return false;
            }
            Vector3d origin = environment.GetVoxelPosition(
                chunk,
                voxelIndex);
            bool waterAdjacent = false;
            // Probes the WaterProbeSteps offsets from the clicked voxel's position and stops at
            // the first sample that renders as liquid or standing water.
            for (int sampleIndex = 0;
                sampleIndex < WaterProbeSteps.Length;
                sampleIndex++)
            {
                Vector3 sample = WaterProbeSteps[sampleIndex];
                // Samples that fall outside any loaded chunk are skipped rather than ending the
                // probe.
                if (!environment.GetVoxelIndex(
                        origin + sample,
                        out VoxelChunk sampleChunk,
                        out int sampleVoxelIndex,
                        false))
                {
                    continue;
                }
                Voxel adjacent = sampleChunk.voxels[sampleVoxelIndex];
                if (adjacent.isEmpty)
                {
                    continue;
                }
                RenderType render = adjacent.type.renderType;
                if (render == RenderType.CubeLiquid
                    || render == RenderType.CubeStanding)
                {
                    waterAdjacent = true;
                    break;
                }
            }
            // Without water near the click it returns false and the click is not treated as
            // drinking.
            if (!waterAdjacent)
            {
                return false;
            }
            SurvivalNeedsSnapshot survivalNeedsBeforeDrink =
                default(SurvivalNeedsSnapshot);
            if (!_survivalNeedsAuthority.TryGetNeedsSnapshot(
                    _actor,
                    out survivalNeedsBeforeDrink))
            {
                return false;
            }
            // Full thirst gives a rejection and returns true. Unlike eating, this check comes
            // before the cooldown and does not start it.
            if (survivalNeedsBeforeDrink.CurrentThirst
                >= survivalNeedsBeforeDrink.MaxThirst)
            {
                SetRejectedStatus("Bạn chưa khát.");
                return true;
            }
            // Same autorepeat guard as eating.
            if (Time.realtimeSinceStartup < _nextMealAt)
            {
                return true;
            }
            // The shared cooldown starts before the drink, so a failed drink still blocks eating
            // and drinking for 0.6 seconds.
            _nextMealAt = Time.realtimeSinceStartup + 0.6f;
            // The success message and feedback appear only when the authority reports a drink. The
            // method returns true either way because the click was used for drinking.
            if (TryDrinkFromWaterSource())
            {
                CompleteAcceptedAction("Đã uống nước.");
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionAccepted,
                    IxdeZaUiMessageSeverity.Warning);
            }
            return true;
        }

        /// <summary>
        /// Centre-screen raycast along the view within a short reach; drinks when
        /// a fluid voxel is hit.
        /// </summary>
        private bool TryDrinkAlongView()
        {
            // Needs the environment, its main camera and the controller. Without any of them it
            // returns false.
            if (environment == null
                || environment.cameraMain == null
                || controller == null)
            {
                return false;
            }
            // The ray is cast from the centre of the viewport, the crosshair point.
            Ray ray = environment.cameraMain.ViewportPointToRay(
                new Vector3(0.5f, 0.5f));
            VoxelHitInfo hitInfo = new VoxelHitInfo();
            // Reach is limited to 5 units, against voxel colliders on the controller's crosshair
            // layer mask.
            if (!environment.RayCast(
                    ray.origin,
                    ray.direction,
                    ref hitInfo,
                    5f,
                    0,
                    ColliderTypes.Voxel,
                    controller.crosshairHitLayerMask,
                    false,
                    false,
                    IgnoreWaterOption.Exclude))
            {
                return false;
            }
            // A hit without a chunk or with a negative voxel index cannot be inspected, so it is
            // treated as a miss.
            if (hitInfo.chunk == null || hitInfo.voxelIndex < 0)
            {
                return false;
            }
            // Only a hit on a fluid voxel goes on to the adjacency and thirst checks in
            // TryDrinkAtClickedWater.
            if (!IsFluidVoxel(hitInfo.chunk, hitInfo.voxelIndex))
            {
                return false;
            }
            return TryDrinkAtClickedWater(hitInfo.chunk, hitInfo.voxelIndex);
        }

        /// <summary>
        /// Public entry that drinks directly through the authority, with no adjacency probe, thirst
        /// pre-check or cooldown. The restored amount is discarded and only success is returned.
        /// </summary>
        public bool TryDrinkFromWaterSource()
        {
            if (_survivalNeedsAuthority == null
                || !_actor.IsValid)
            {
                return false;
            }
            return _survivalNeedsAuthority.DrinkFromWaterSource(
                _actor,
                out int thirstRestored);
        }

    }
}
