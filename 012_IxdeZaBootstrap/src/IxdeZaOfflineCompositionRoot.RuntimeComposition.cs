/*
 * ComposeRuntime builds the offline session's services in a fixed order. It chooses the active
 * pack, derives content and bindings from it, sets up audio, VFX and the item and shape catalogs,
 * and creates or reuses the voxel backend. Once persistence services start, an identity launch
 * hands off to BeginIdentityRuntime and returns. Otherwise it allocates ids from zero, creates the
 * local actor and builds the Isekai-only ability, creature and guild services when that pack is
 * selected, then the shared inventory, progression, crafting and farming authorities. It ends by
 * routing voxel transactions through a frozen command bus before melee, inventory refresh and
 * environment simulation start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
        : MonoBehaviour, IHotbarView
    {
        private void ComposeRuntime()
        {
            // Runs before any service field below is reassigned.
            RequireProjectileCustodyClearedBeforeReplacement();
            PrepareOwnedProjectileCaptureProfile();
            // The bytes join a fixed voxel path and the sample voxel definition's name with "|".
            // They are always built, but Hash256.Compute runs only when both earlier pack sources
            // are null, because the right operand of ?? is evaluated lazily.
            var rule = System.Text.Encoding.UTF8.GetBytes(
                "Worlds/DefaultWorld/Voxels/SampleVoxel" +
                "|" + _sampleVoxelDefinition.name);
            // Precedence is a prepared activation, then the identity preparation's packs (a null
            // preparation falls through via ?.), then a fresh built-in activation of the selected
            // pack.
            _activePack = _preparedActivation
                ?? _identityLoadPreparation?.Packs
                ?? BuiltInWorldPackFactory.Activate(_selectedPack, Hash256.Compute(rule));
            // Content and the pack-set hash always come from whichever pack won above, so they
            // cannot disagree with _activePack.
            _content = _activePack.Content;
            _packSetHash = _activePack.PackSetHash;

            _sampleVoxelContent = _content.Resolve(
                BuiltInWorldPackIds.SampleVoxel);
            _sampleItemContent = _content.Resolve(BuiltInWorldPackIds.SampleItem);
            // Prepared bindings win; otherwise bindings are built from the active pack chosen
            // above.
            _packBindings = _preparedBindings ??
                IxdeZaWorldSelection.PackBindingRegistry.Build(_activePack);
            // One copied list feeds the block audio, voxel VFX, item catalog, shape palette, and a
            // newly created backend.
            var voxelBindings = new List<VoxelPlay4Binding>(
                _packBindings.VoxelBindings);
            // An existing IxdeZaBlockAudio on this GameObject is reused and one is added only when
            // absent, so recomposing does not stack components.
            _blockAudio = GetComponent<IxdeZaBlockAudio>();
            if (_blockAudio == null)
                _blockAudio = gameObject.AddComponent<IxdeZaBlockAudio>();
            _blockAudio.Configure(_content, voxelBindings, environment);
            _voxelVfx = IxdeZaVoxelVfx.For(gameObject);
            _voxelVfx.Configure(
                _content,
                voxelBindings,
                environment,
                VoxelVfxViewer);
            BindAbilityVfx();
            IxdeZaPostProcessing.For(gameObject);
            IxdeZaStaticPropBatcher.For(gameObject).Configure(environment);
            // Both halves of this catalog are kept; the block half is also held locally because
            // the tool-use and transaction service below take it directly.
            VoxelPlay4ItemCatalog itemCatalog = VoxelPlay4ItemCatalog.Build(
                _content,
                _packBindings.NativeItems,
                voxelBindings);
            _itemCatalog = itemCatalog.Items;
            FrozenItemBlockCatalog blockCatalog = itemCatalog.Blocks;
            _itemBlockCatalog = blockCatalog;
            _shapePlacementCatalog = IxdeZaBuiltInPalette
                .CreateShapePlacementCatalog(
                    _content,
                    16,
                    voxelBindings);
            // The backend is constructed only once. A reused backend keeps the environment,
            // content and bindings it was built with, and only its intersection flag is set again.
            if (_backend == null)
            {
                _backend = new VoxelPlay4Backend(
                    environment,
                    _content,
                    voxelBindings,
                    _packBindings.PropertyBindings);
                _backend.ResolveCharacterIntersection = true;
            }
            else
            {
                _backend.ResolveCharacterIntersection = true;
            }
            // Persistence services start before the identity branch, so both launch paths have
            // them.
            InitializePersistenceServices();
            // An identity launch returns here, so none of the zero-seeded allocators, stores or
            // the command bus below are created by this method in that case.
            if (_identityLaunchKind != null)
            {
                BeginIdentityRuntime();
                return;
            }
            // The actor is the first id drawn from this allocator; the Isekai creatures below draw
            // the next ids from it.
            _entityIds = new EntityIdAllocator(0UL);
            MasteryEvidenceIdAllocator masteryEvidenceIds =
                new MasteryEvidenceIdAllocator(0UL);
            _masteryEvidenceIds = masteryEvidenceIds;
            CropInstanceIdAllocator cropInstanceIds =
                new CropInstanceIdAllocator(0UL);
            FarmWorkOrderIdAllocator farmWorkOrderIds =
                new FarmWorkOrderIdAllocator(0UL);
            _actor = _entityIds.Allocate();
            // Formula, equipment, projectile and creature services exist only for the Isekai pack;
            // later Isekai-only blocks depend on them.
            if (_selectedPack == IxdeZaBuiltInPack.Isekai)
            {
                // Formula authority and loadout/equipment stores for the actor exist before the
                // ability authority that consumes the formula authority.
                _formulaAuthority = new AbilityFormulaAuthority();
                _formulaLoadoutStore = new AbilityLoadoutStore();
                _formulaLoadoutStore.Create(_actor);
                _equipmentStore = new EquipmentStore();
                _equipmentStore.Create(_actor);
                EnsureOfflineIsekaiStarterCapabilities();
                // The world query and the ability authority reference each other: the query is
                // built first, passed to the authority, then bound back to it on the BindAuthority
                // line.
                _abilityWorldQuery = new IsekaiAbilityWorldQuery(
                    _activePack,
                    new IxdeZaAbilityWorldCollisionQuery(
                        environment,
                        controller));
                _abilityAuthority = CreateAbilityAuthority(
                    _abilityWorldQuery,
                    _formulaAuthority);
                _abilityAuthority.BindDamageImmunity(
                    IsCreativeDamageImmune);
                _abilityWorldQuery.BindAuthority(_abilityAuthority);
                // Projectile runtime and its collision query both run off the same ability
                // authority at AbilityTicksPerSecond.
                _abilityProjectiles = new IxdeZaAbilityProjectileRuntime(
                    AbilityTicksPerSecond,
                    _abilityAuthority);
                _abilityProjectileCollision =
                    new IxdeZaAbilityProjectileWorldCollisionQuery(
                        environment,
                        IsOfflineAbilityActorCollider);
                _creatureAuthority = new CreatureInteractionAuthority(
                    _activePack,
                    _abilityAuthority,
                    null);
                // Any failure in this registration or in the two spawns throws and aborts
                // composition, leaving later fields unassigned.
                if (!_creatureAuthority.RegisterActor(_actor))
                {
                    throw new InvalidOperationException(
                        "Could not register the local Isekai actor.");
                }
                _abilityWorldQuery.RegisterFriendlyPlayer(_actor);
                // The Forest Sprite and Road Mimic are registered with the creature authority
                // under these freshly allocated ids.
                _forestSpriteEntity = _entityIds.Allocate();
                _roadMimicEntity = _entityIds.Allocate();
                if (!_creatureAuthority.Spawn(
                    _forestSpriteEntity,
                    BuiltInWorldPackIds.ForestSpriteCreature))
                {
                    throw new InvalidOperationException(
                        "Could not spawn the Forest Sprite authority record.");
                }
                if (!_creatureAuthority.Spawn(
                    _roadMimicEntity,
                    BuiltInWorldPackIds.RoadMimicCreature))
                {
                    throw new InvalidOperationException(
                        "Could not spawn the Road Mimic authority record.");
                }
            }
            else
            {
                // Other packs keep only the actor's vitals (health, hunger, thirst) in an ability
                // authority, as an identity launch of any pack does.
                _abilityAuthority = CreateAbilityAuthority();
                _abilityAuthority.BindDamageImmunity(IsCreativeDamageImmune);
                // The actor is registered at the position ResolveIdentityAbilityPosition gives for
                // it.
                _abilityAuthority.RegisterActor(_actor, ResolveIdentityAbilityPosition(_actor));
            }
            // The inventory is created for the actor with InventorySlotCount slots and a second
            // argument of 9.
            _inventories = CreateInventoryStore();
            _inventories.Create(
                _actor,
                InventorySlotCount,
                9);
            _progressions = new ProgressionStore();
            _progressions.Create(
                _actor,
                0);
            // Mastery and permanent-unlock authorities share the single progression store created
            // just above.
            _masteryAuthority = new MasteryAuthority(
                _activePack,
                _progressions);
            _permanentUnlockAuthority = new PermanentUnlockAuthority(
                _activePack,
                _progressions);
            // Farming takes the crop and work-order allocators seeded at zero earlier; those
            // allocators are not kept in fields.
            _farmingAuthority = new FarmingAuthority(
                _activePack,
                cropInstanceIds,
                farmWorkOrderIds);
            // Gathering and crafting share one mastery-evidence allocator and the same inventory
            // store, so their evidence ids come from one sequence.
            _gatheringAuthority = new GatheringAuthority(
                _activePack,
                masteryEvidenceIds,
                _inventories);
            _craftingSubstitutions = BuiltInCraftingSubstitutions
                .CreateCatalog(_content);
            _craftingAuthority = new CraftingAuthority(
                _activePack,
                masteryEvidenceIds,
                _inventories,
                null,
                _craftingSubstitutions);
            _settlementMarketAuthority = new SettlementMarketAuthority(
                _activePack);
            // A board pool is registered only for Isekai; other packs get a runtime with no boards
            // here.
            _commissionBoardRuntime = new CommissionBoardRuntime(
                12345u,
                3);
            if (_selectedPack == IxdeZaBuiltInPack.Isekai)
            {
                _commissionBoardRuntime.RegisterBoard(
                    IsekaiLivingVillageCatalog.CreateMoonfallCommissionBoardPool());
            }
            // Non-Isekai packs leave the evidence adapter null, so code reading it must handle
            // null.
            _masteryEvidenceAdapter = _selectedPack == IxdeZaBuiltInPack.Isekai
                ? new IsekaiMasteryEvidenceAdapter(_activePack)
                : null;
            _attributeProgression = new AttributeProgressionRuntime(
                _activePack,
                _progressions);
            _questProgression = new QuestProgressionRuntime(
                _activePack,
                _progressions);
            if (_selectedPack == IxdeZaBuiltInPack.Isekai)
            {
                _guildQuestHandoff = new IsekaiGuildQuestHandoff(
                    _activePack,
                    _progressions,
                    _questProgression);
                // Guild gameplay takes _creatureAuthority, which is assigned in this method only
                // on the Isekai path above.
                _guildGameplay = new IsekaiGuildGameplayRuntime(
                    _activePack,
                    _inventories,
                    _progressions,
                    _questProgression,
                    _creatureAuthority);
                _isekaiAbilities = new IsekaiAbilityRuntime(
                    _activePack,
                    _progressions,
                    _abilityAuthority,
                    true);
                // The actor is synchronized at the default vector; a false result throws rather
                // than leaving a half-initialized actor.
                if (!_isekaiAbilities.SynchronizeActor(
                    _actor,
                    default(AbilityVector),
                    out _))
                {
                    throw new InvalidOperationException(
                        "Could not initialize the local Isekai ability actor.");
                }
            }
            _drops = new DroppedItemStore();
            // Workstation, household, appearance and structure state are adopted from null or
            // default arguments rather than save data.
            AdoptWorkstations(null, 0L);
            AdoptHousehold(
                null,
                default(RespawnAnchorSaveState));
            AdoptAppearance(null);
            AdoptStructurePlacements(null);
            // The revision store is bound to the backend as mutation admission and then shared
            // with the transaction service, so both track one set of chunk revisions.
            _chunkRevisions = new ChunkRevisionStore();
            _backend.BindMutationAdmission(_chunkRevisions);
            BindInitialVoxelCallers();
            // The transaction service shares the inventory, drop store, entity allocator and block
            // catalog created above, and three optional slots are passed null.
            InventoryVoxelTransactionService voxelTransactions =
                new InventoryVoxelTransactionService(
                    VoxelCallers,
                    _chunkRevisions,
                    _inventories,
                    _drops,
                    _entityIds,
                    blockCatalog,
                    _itemCatalog,
                    _shapePlacementCatalog,
                    _packBindings.NaturalDrops,
                    _packBindings.HarvestRequirements,
                    IxdeZaVoxelToolUse.Create(
                        _content,
                        blockCatalog,
                        environment,
                        ResolveVoxelActorPosition),
                    null,
                    IxdeZaVoxelToolUse.CreateMining(_content),
                    null,
                    null,
                    IxdeZaBuiltInPalette.CreateFacingPlacementCatalog(_content));
            // Dropless breaking is assigned after construction, not through the constructor.
            voxelTransactions.DroplessBreak =
                IxdeZaVoxelToolUse.CreateDroplessBreak(_content);
            _agentVoxelTransactions = voxelTransactions;
            InventoryWorldCommandHandler inventoryHandler =
                new InventoryWorldCommandHandler(voxelTransactions);
            // Four inventory command types share one handler instance, and door state interactions
            // get their own handler; FreezeHandlers is called only after every registration.
            _commandBus = new WorldCommandBus(32);
            _commandBus.Register<BreakVoxelToDropCommand>(inventoryHandler);
            _commandBus.Register<PickupDropCommand>(inventoryHandler);
            _commandBus.Register<SelectHotbarSlotCommand>(inventoryHandler);
            _commandBus.Register<PlaceSelectedVoxelCommand>(inventoryHandler);
            _commandBus.Register<VoxelStateInteractionCommand>(
                CreateDoorInteractionHandler());
            _commandBus.FreezeHandlers();
            // The command context carries the actor's raw id value.
            _commandContext = new WorldCommandContext(_actor.Value, true);
            _hotbarPresenter = new HotbarPresenter(this);
            // Melee is composed only after the command bus exists, and environment simulation
            // starts last, after the inventory view has been refreshed.
            ComposeMeleeRuntime();
            RefreshInventory();
            InitializeEnvironmentSimulation();
        }
    }
}
