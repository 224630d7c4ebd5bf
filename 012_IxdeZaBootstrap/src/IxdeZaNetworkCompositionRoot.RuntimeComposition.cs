/*
 * Builds the runtime object graph for the network root. It activates the chosen built-in pack,
 * derives content, compatibility and binding catalogs, prepares the primary voxel backend and a
 * registry of per-dimension backends, and creates fresh chunk-revision and drop stores. Clients
 * stop after their presenters and audio. Servers go on to build id allocators, pack-specific
 * authorities, inventories, the voxel transaction service and the command bus. The later Compose*
 * calls read fields set earlier in ComposeRuntime, so the order matters: the hitscan and
 * timed-projectile methods return early when the combat profile, inventories or ability authority
 * are missing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        private void ComposeRuntime()
        {
            // Both preparation calls run before any field below is reassigned, so they still see
            // the state left by a previous composition.
            RequireProjectileCustodyClearedBeforeReplacement();
            PrepareOwnedProjectileCaptureProfile();
            // The selection hash comes from a fixed path prefix joined with the sample voxel
            // asset's name, so renaming that asset yields a different hash passed to pack
            // activation.
            Hash256 selectionHash = Hash256.Compute(Encoding.UTF8.GetBytes(
                "Worlds/DefaultWorld/Voxels/SampleVoxel|" +
                _sampleVoxelDefinition.name));
            _activePack = BuiltInWorldPackFactory.Activate(
                _options.Pack,
                selectionHash);
            _content = _activePack.Content;
            _sampleVoxelContent = _content.Resolve(BuiltInWorldPackIds.SampleVoxel);
            _sampleItemContent = _content.Resolve(BuiltInWorldPackIds.SampleItem);
            // The compatibility value is built from the root manifest identity plus the pack-set,
            // mapping and content hashes of the pack just activated, and is later handed to the
            // dimension registry.
            _compatibility = IxdeZaDimensionProtocol.CreateCompatibility(
                _activePack.RootManifest.Id,
                _activePack.RootManifest.Version,
                _activePack.PackSetHash,
                _content.MappingHash,
                _content.ContentHash);
            _packBindings = IxdeZaWorldSelection.PackBindingRegistry.Build(_activePack);
            // One copied list of voxel bindings is shared by block audio, the item catalog, the
            // shape palette and the backend.
            List<VoxelPlay4Binding> voxelBindings = new List<VoxelPlay4Binding>(_packBindings.VoxelBindings);
            _blockAudio = GetComponent<IxdeZaBlockAudio>();
            // An existing audio component is reused, so composing again does not stack a second
            // component on the object.
            if (_blockAudio == null) _blockAudio = gameObject.AddComponent<IxdeZaBlockAudio>();
            _blockAudio.Configure(_content, voxelBindings, _environment);
            VoxelPlay4ItemCatalog voxelItems = VoxelPlay4ItemCatalog.Build(
                _content,
                _packBindings.NativeItems,
                voxelBindings);
            _itemCatalog = voxelItems.Items;
            // The block catalog is kept both as a field and as a local, because the local is
            // passed to the transaction service and to tool use further down.
            FrozenItemBlockCatalog itemBlocks = voxelItems.Blocks;
            _itemBlockCatalog = itemBlocks;
            _shapePlacementCatalog =
                IxdeZaBuiltInPalette.CreateShapePlacementCatalog(_content, 16, voxelBindings);

            // The backend is created only once and reused on later compositions. Its
            // character-intersection flag is refreshed on both branches because IsServer decides
            // it.
            if (_backend == null)
            {
                _backend = new VoxelPlay4Backend(
                    _environment,
                    _content,
                    voxelBindings,
                    _packBindings.PropertyBindings);
                _backend.ResolveCharacterIntersection = IsServer;
            }
            else
            {
                _backend.ResolveCharacterIntersection = IsServer;
            }
            // A root world id that is already valid is kept, so recomposing does not change the
            // world identity or the seed derived from it.
            if (!_rootWorldId.IsValid)
            {
                _rootWorldId = new WorldId(Guid.NewGuid());
            }

            // The last argument is computed as a long, 64 × 1024 × 1024 = 67,108,864.
            _dimensionRegistry = new ServerDimensionContextRegistry(
                _rootWorldId,
                _activePack,
                _compatibility,
                256,
                64L * 1024L * 1024L);
            ulong rootSeed = IxdeZaWorldSelection.DeriveWorldSeed(_rootWorldId);

            // The ground dimension is preferred as primary. Otherwise the key comes from
            // FindFirstDimensionKeyOrDefault over the pack's dimensions.
            if (_activePack.TryGetDimension(BuiltInWorldPackIds.GroundDimension, out WorldDimensionDefinition groundDim))
            {
                _primaryDimensionKey = groundDim.Key;
            }
            else
            {
                _primaryDimensionKey = FindFirstDimensionKeyOrDefault(_activePack.Dimensions, BuiltInWorldPackIds.GroundDimension);
            }

            // A dimension whose generation provenance cannot be created is skipped. The primary
            // dimension reuses the main backend, and every other dimension gets a new analytic
            // backend, whose exceptions abort the whole composition. Only backends reporting
            // IsReady are registered.
            foreach (WorldDimensionDefinition dim in _activePack.Dimensions)
            {
                if (!IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
                        dim.WorldGenerationKey,
                        _rootWorldId,
                        _content,
                        rootSeed,
                        out WorldGenerationProvenance dimProv))
                {
                    continue;
                }
                IVoxelBackend dimBackend = dim.Key == _primaryDimensionKey
                    ? (IVoxelBackend)_backend
                    : CreateSecondaryDimensionBackend(dim, dimProv, rootSeed);
                if (dimBackend.IsReady)
                {
                    _dimensionRegistry.Register(dim.Key, dimProv, dimBackend);
                }
            }

            // The registry is frozen and routed only when the primary dimension made it in.
            // Otherwise _dimensionRouter is not assigned here.
            if (_dimensionRegistry.Count > 0 && _dimensionRegistry.Contains(_primaryDimensionKey))
            {
                _dimensionRegistry.Freeze();
                _dimensionRouter = new ServerDimensionRouter(_dimensionRegistry);
            }

            // Revision and drop stores are replaced on every composition, on clients and servers
            // alike.
            _chunkRevisions = new ChunkRevisionStore();
            _drops = new DroppedItemStore();
            // Clients only get presenters, plus audio and portal visuals outside batch mode, and
            // then return before any server authority is built.
            if (!IsServer)
            {
                _dropPresenter = new DroppedItemPresenter(this);
                _hotbarPresenter = new HotbarPresenter(this);
                if (!Application.isBatchMode)
                {
                    _worldAudio = GetComponent<IxdeZaWorldAudio>();
                    if (_worldAudio == null) _worldAudio = gameObject.AddComponent<IxdeZaWorldAudio>();
                    _worldAudio.enabled = true;
                    _portalPresentation = new IxdeZaPortalPresentation(transform, _activePack, _worldAudio.PortalLoop);
                }

                return;
            }

            // From here on only the server runs. The creature ids and the transaction service draw
            // from this same allocator.
            _entityIds = new EntityIdAllocator();
            EntityIdAllocator ids = _entityIds;
            MasteryEvidenceIdAllocator evidenceIds = new MasteryEvidenceIdAllocator();
            CropInstanceIdAllocator cropIds = new CropInstanceIdAllocator();
            FarmWorkOrderIdAllocator workOrderIds = new FarmWorkOrderIdAllocator();
            if (_options.Pack == IxdeZaBuiltInPack.Isekai)
            {
                _formulaAuthority = new AbilityFormulaAuthority();
                _formulaLoadoutStore = new AbilityLoadoutStore();
                _equipmentStore = new EquipmentStore();
                // The world query and the ability authority reference each other. The query is
                // built first, the authority is created from it, and BindAuthority then closes the
                // loop.
                _abilityWorldQuery = new IsekaiAbilityWorldQuery(
                    _activePack,
                    new IxdeZaAbilityWorldCollisionQuery(_environment, _controller));
                _abilityAuthority = CreateAbilityAuthority(_abilityWorldQuery, _formulaAuthority);
                _abilityWorldQuery.BindAuthority(_abilityAuthority);
                _abilityProjectiles = new IxdeZaAbilityProjectileRuntime(
                    AbilityTicksPerSecond,
                    _abilityAuthority);
                _abilityProjectileCollision = new IxdeZaAbilityProjectileWorldCollisionQuery(
                    _environment);
                _creatureAuthority = new CreatureInteractionAuthority(_activePack, _abilityAuthority);
                // Both creature ids are allocated before anything else in this branch, so on a
                // fresh allocator they are the first ids handed out.
                EntityId forestSprite = ids.Allocate();
                EntityId roadMimic = ids.Allocate();
                // Without a village approach anchor the composition throws, leaving the
                // server-side fields after this point unassigned.
                if (!IxdeZaWorldSelection.TryGetIsekaiVillageApproach(_environment, out Vector3 creatureAnchor))
                {
                    throw new InvalidOperationException("Isekai network creature anchor is unavailable.");
                }

                Vector3 forestPosition = IsekaiNetworkCreatureLayout.Resolve(
                    BuiltInWorldPackIds.ForestSpriteCreature,
                    creatureAnchor,
                    ResolveCreatureGroundHeight);
                Vector3 mimicPosition = IsekaiNetworkCreatureLayout.Resolve(
                    BuiltInWorldPackIds.RoadMimicCreature,
                    creatureAnchor,
                    ResolveCreatureGroundHeight);
                // Each creature is registered as an ability actor before it is spawned in the
                // creature authority.
                _abilityAuthority.RegisterActor(
                    forestSprite,
                    new AbilityVector(forestPosition.x, forestPosition.y, forestPosition.z),
                    null,
                    null,
                    0U);
                _abilityAuthority.RegisterActor(
                    roadMimic,
                    new AbilityVector(mimicPosition.x, mimicPosition.y, mimicPosition.z),
                    null,
                    null,
                    0U);
                // Because of short-circuit evaluation, a failed forest sprite spawn means the road
                // mimic spawn is never attempted. Either failure throws.
                if (!_creatureAuthority.Spawn(forestSprite, BuiltInWorldPackIds.ForestSpriteCreature)
                    || !_creatureAuthority.Spawn(roadMimic, BuiltInWorldPackIds.RoadMimicCreature))
                {
                    throw new InvalidOperationException(
                        "Could not create authoritative Isekai creatures.");
                }

                // One progression store is shared by the mastery, unlock, attribute, quest and
                // guild handoff objects, so they all see the same progress.
                _progressions = new ProgressionStore();
                _masteryAuthority = new MasteryAuthority(_activePack, _progressions);
                _permanentUnlockAuthority = new PermanentUnlockAuthority(_activePack, _progressions);
                _farmingAuthority = new FarmingAuthority(_activePack, cropIds, workOrderIds);
                _masteryEvidenceAdapter = new IsekaiMasteryEvidenceAdapter(_activePack);
                _attributeProgression = new AttributeProgressionRuntime(_activePack, _progressions);
                _questProgression = new QuestProgressionRuntime(_activePack, _progressions);
                _guildQuestHandoff = new IsekaiGuildQuestHandoff(
                    _activePack,
                    _progressions,
                    _questProgression);
            }

            // SampleEmpty gets an ability authority with no world query and no formula authority.
            // For any other non-Isekai pack, _abilityAuthority is not assigned here.
            if (_options.Pack == IxdeZaBuiltInPack.SampleEmpty)
            {
                _abilityAuthority = CreateAbilityAuthority(null, null);
            }
            _inventories = CreateInventoryStore();
            _gatheringAuthority = new GatheringAuthority(
                _activePack,
                evidenceIds,
                _inventories);
            _craftingSubstitutions = BuiltInCraftingSubstitutions.CreateCatalog(_content);
            _craftingAuthority = new CraftingAuthority(
                _activePack,
                evidenceIds,
                _inventories,
                noveltyLedger: null,
                substitutions: _craftingSubstitutions);
            _settlementMarketAuthority = new SettlementMarketAuthority(_activePack);
            _commissionBoardRuntime = new CommissionBoardRuntime(12345, 3);
            // Board registration, guild gameplay and Isekai abilities depend on the progression,
            // quest and creature objects built in the Isekai branch above.
            if (_options.Pack == IxdeZaBuiltInPack.Isekai)
            {
                _commissionBoardRuntime.RegisterBoard(IsekaiLivingVillageCatalog.CreateMoonfallCommissionBoardPool());
                _guildGameplay = new IsekaiGuildGameplayRuntime(
                    _activePack,
                    _inventories,
                    _progressions,
                    _questProgression,
                    _creatureAuthority);
                _isekaiAbilities = new IsekaiAbilityRuntime(
                    _activePack,
                    _progressions,
                    _abilityAuthority);
            }
            _serverVoxelTransactions =
                new InventoryVoxelTransactionService(
                    _backend,
                    _chunkRevisions,
                    _inventories,
                    _drops,
                    ids,
                    itemBlocks,
                    _itemCatalog,
                    _shapePlacementCatalog,
                    _packBindings.NaturalDrops,
                    _packBindings.HarvestRequirements,
                    IxdeZaVoxelToolUse.Create(
                        _content,
                        itemBlocks,
                        _environment,
                        actor =>
                        {
                            // The actor position lookup tries a connected authoritative player
                            // first, then a server agent's ability origin, and otherwise returns
                            // null.
                            IxdeZaAuthoritativePlayer player = FindAuthoritativePlayer(actor.Value);
                            if (player != null)
                            {
                                return player.transform.position;
                            }

                            if (_serverAgents.TryGetValue(actor, out ServerAgentSession agent) &&
                                agent.TryGetOrigin(out AbilityVector origin))
                            {
                                // Agent origins come as AbilityVector components and are narrowed
                                // to float to form a Unity Vector3.
                                return new Vector3(
                                    (float)origin.X,
                                    (float)origin.Y,
                                    (float)origin.Z);
                            }

                            return null;
                        }),
                    null,
                    IxdeZaVoxelToolUse.CreateMining(_content),
                    null,
                    null,
                    IxdeZaBuiltInPalette.CreateFacingPlacementCatalog(_content));

            // All four inventory commands go to one handler, and the handler set is frozen only
            // after every registration.
            InventoryWorldCommandHandler inventoryHandler = new InventoryWorldCommandHandler(_serverVoxelTransactions);
            WorldCommandBus commandBus = new WorldCommandBus();
            commandBus.Register<BreakVoxelToDropCommand>(inventoryHandler);
            commandBus.Register<PickupDropCommand>(inventoryHandler);
            commandBus.Register<SelectHotbarSlotCommand>(inventoryHandler);
            commandBus.Register<PlaceSelectedVoxelCommand>(inventoryHandler);
            commandBus.FreezeHandlers();
            ComposeNetworkDoorInteractionAuthority();
            // The hotbar is fixed at nine slots, and the inventory size comes from
            // InventorySlotCount.
            _serverInventoryAuthority = new ServerInventoryAuthority(
                commandBus,
                _inventories,
                _drops,
                ids,
                inventorySlotCount: InventorySlotCount,
                hotbarSlotCount: 9);
            // These compositions run last because they read _inventories, _abilityAuthority,
            // _chunkRevisions and _content set above.
            ComposeNetworkAttachmentAuthority(ids);
            ComposeNetworkHitscanAuthority();
            ComposeNetworkMeleeAuthority();
            ComposeNetworkTimedProjectileAuthority();
            InitializeEnvironmentSimulation();
        }

        /// <summary>
        /// Hitscan exists wherever the pack has a combat profile. Rows whose item or ammunition
        /// key does not resolve are skipped; with none left the handler stays null.
        /// </summary>
        private void ComposeNetworkHitscanAuthority()
        {
            // The handler is cleared first, so every early return leaves hitscan disabled instead
            // of keeping a previous handler.
            _hitscanHandler = null;
            if (_activePack?.CombatProfile == null || _inventories == null || _abilityAuthority == null)
                return;
            var hitscan = new List<HitscanItemDefinition>();
            foreach (var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                if (row.Kind != BuiltInNativeItemDefinitions.RangedKind.Hitscan
                    || !_content.TryResolve(row.ItemKey, out var item)
                    || !_content.TryResolve(row.AmmunitionKey, out var ammunition)) continue;
                // Seconds become ticks at AbilityTicksPerSecond, rounded up, never below one.
                var cooldown = (uint)Math.Max(1d, Math.Ceiling(row.CooldownSeconds * AbilityTicksPerSecond));
                hitscan.Add(new HitscanItemDefinition(item, ammunition, row.Damage, row.Range, cooldown));
            }
            // An empty list means no hitscan row resolved, so no world query or authority is
            // built.
            if (hitscan.Count == 0) return;
            var world = new IxdeZaHitscanWorldQuery(
                _environment, ResolveNetworkTimedProjectileBody, ResolveNetworkCreatureEntity,
                IsNetworkRangedLegalTarget);
            _hitscanHandler = new HitscanItemCommandHandler(new HitscanItemAuthority(
                _activePack, _inventories, _abilityAuthority,
                _activePack.CombatProfile.Health, hitscan, world));
        }

        /// <summary>
        /// Timed projectiles are built like the offline root builds them: the owned V2 banks under
        /// the engine-domain capture profile, the plain authority otherwise.
        /// </summary>
        private void ComposeNetworkTimedProjectileAuthority()
        {
            // Clearing first means the early return below leaves no timed-projectile authority
            // from an earlier composition.
            ClearNetworkTimedProjectileAuthority();
            if (_activePack?.CombatProfile == null || _inventories == null || _abilityAuthority == null)
                return;
            var definitions = new List<TimedProjectileItemDefinition>();
            foreach (var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                // Unlike hitscan, a timed-projectile row only needs its item key to resolve, since
                // no ammunition is looked up.
                if (row.Kind != BuiltInNativeItemDefinitions.RangedKind.TimedProjectile
                    || !_content.TryResolve(row.ItemKey, out var item)) continue;
                definitions.Add(new TimedProjectileItemDefinition(
                    item, row.Damage, row.Radius, row.LaunchSpeed, row.Gravity, row.CollisionRadius,
                    (uint)Math.Max(1d, Math.Ceiling(row.CooldownSeconds * AbilityTicksPerSecond)),
                    (uint)Math.Max(1d, Math.Ceiling(row.FuseSeconds * AbilityTicksPerSecond))));
            }
            // The world query and chunk readiness are built even when no definitions resolved.
            // Readiness reads the revision store created in ComposeRuntime.
            _networkTimedProjectileWorldQuery = new IxdeZaTimedProjectileWorldQuery(
                _environment, ResolveNetworkTimedProjectileBody, IsNetworkRangedLegalTarget);
            _networkTimedProjectileReadiness = new IxdeZaProjectileChunkReadiness(
                _networkTimedProjectileWorldQuery, 2, _chunkRevisions);
            // The V2 path is expected to set _networkTimedProjectileAuthority itself, because the
            // handler below wraps whatever that field holds on either branch.
            if (EffectiveCaptureProfile == CoreCaptureProfile.EngineDomainV2)
                ComposeV2NetworkTimedProjectileAuthority(definitions);
            else
                _networkTimedProjectileAuthority = new TimedProjectileItemAuthority(
                    _activePack, _inventories, _abilityAuthority, _activePack.CombatProfile.Health,
                    definitions, _networkTimedProjectileWorldQuery,
                    NetworkTimedProjectileOutputCapacity, AbilityTicksPerSecond, 256);
            _networkTimedProjectileHandler = new TimedProjectileItemCommandHandler(_networkTimedProjectileAuthority);
        }

        /// <summary>
        /// A linear scan over the creature collision map that returns the entity whose body is this
        /// collider. It returns EntityId.Invalid for a null collider or no match.
        /// </summary>
        private EntityId ResolveNetworkCreatureEntity(Collider collider)
        {
            if (collider != null)
                foreach (var pair in _creatureCollisions)
                    if (pair.Value.Body == collider) return pair.Key;
            return EntityId.Invalid;
        }

        /// <summary>
        /// Outside Isekai, or without creatures, every target is illegal, as for melee.
        /// </summary>
        private bool IsNetworkRangedLegalTarget(EntityId actor, EntityId target)
        {
            // The policy is created on first use and cached, reusing the melee target rules with
            // the network melee source and creature collider resolvers.
            if (_options.Pack != IxdeZaBuiltInPack.Isekai || _creatureAuthority == null) return false;
            if (_networkRangedTargetPolicy == null)
                _networkRangedTargetPolicy = new IsekaiMeleeWorldQuery(
                    _activePack, _creatureAuthority,
                    new IxdeZaMeleeWorldCollisionQuery(_environment, ResolveNetworkMeleeSourceCollider, ResolveNetworkCreatureCollider));
            return _networkRangedTargetPolicy.IsLegalTarget(actor, target);
        }

        private IsekaiMeleeWorldQuery _networkRangedTargetPolicy;

        /// <summary>
        /// Builds the analytic backend for a non-primary dimension only after recomputing its
        /// provenance and checking that it matches exactly. It throws InvalidOperationException on
        /// any mismatch, a missing preset, a native execution contract or non-native tree
        /// admissions. Floating-island dimensions also get a sky-island policy.
        /// </summary>
        private IVoxelBackend CreateSecondaryDimensionBackend(
            WorldDimensionDefinition dim,
            WorldGenerationProvenance prov,
            ulong seed)
        {
            IxdeZaPackBindingRegistry registry = IxdeZaWorldSelection.PackBindingRegistry;
            // The provenance must be valid and must match the root world, this dimension's
            // template key and the given seed. The seed must also fit in a uint, and a fresh
            // provenance built from the same inputs must equal it.
            if (!prov.IsValid ||
                prov.WorldId != _rootWorldId ||
                prov.TemplateKey != dim.WorldGenerationKey ||
                seed != prov.Seed ||
                seed > uint.MaxValue ||
                !IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
                    dim.WorldGenerationKey,
                    _rootWorldId,
                    _content,
                    seed,
                    out WorldGenerationProvenance exactProvenance,
                    registry) ||
                exactProvenance != prov ||
                !registry.WorldContentRegistry.TryGetPreset(
                    dim.WorldGenerationKey,
                    out VoxelPlay4WorldGenerationPreset preset))
            {
                throw new InvalidOperationException(
                    "Secondary dimension generation provenance does not match its active owner and preset.");
            }

            // Presets that carry native execution or non-native tree registrations are rejected,
            // because this backend is analytic.
            if (preset.NativeExecution != null)
            {
                throw new InvalidOperationException(
                    "The analytic secondary backend cannot activate a native execution contract.");
            }

            if (preset.AuthoredDesigns != null &&
                HasNonNativeTreeAdmission(preset.AuthoredDesigns.Registrations))
            {
                throw new InvalidOperationException(
                    "The analytic secondary backend cannot activate a protected native tree preset.");
            }
            VoxelPlay4SkyIslandPolicy skyPolicy = null;
            if (dim.WorldGenerationKey == BuiltInWorldPackIds.FloatingIslandsWorldGeneration)
            {
                VoxelPlay4SkyIslandProfile profile = IxdeZaBuiltInPalette.CreateSkyIslandProfile();
                VoxelDefinition rockDef = null;
                VoxelDefinition surfaceDef = null;
                // Rock and surface voxels are loaded from Resources by their built-in asset paths.
                // Any that fail to resolve fall back to the sample voxel definition.
                if (TryFindBuiltInAsset(profile.RockKey, out BuiltInAssetEntry rockAsset))
                {
                    rockDef = Resources.Load<VoxelDefinition>(rockAsset.ResourcePath);
                }
                if (TryFindBuiltInAsset(profile.SurfaceKey, out BuiltInAssetEntry surfaceAsset))
                {
                    surfaceDef = Resources.Load<VoxelDefinition>(surfaceAsset.ResourcePath);
                }
                if (rockDef == null) rockDef = _sampleVoxelDefinition;
                if (surfaceDef == null) surfaceDef = _sampleVoxelDefinition;
                // If even the fallback is null, no sky policy is built and the backend receives
                // null.
                if (rockDef != null && surfaceDef != null)
                {
                    skyPolicy = new VoxelPlay4SkyIslandPolicy(profile, rockDef, surfaceDef);
                }
            }
            return new IxdeZaServerDimensionVoxelBackend(
                dim.Key,
                prov,
                _content,
                seed,
                skyPolicy);
        }
    }
}
