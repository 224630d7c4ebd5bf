/*
 * Builds the offline session's identity-bound runtime pieces and the checks that keep saved data
 * scoped to one owner actor and its admitted agents. Startup wires a single inventory/voxel
 * transaction service into a frozen command bus. AdoptReadyIdentity then verifies the lifecycle's
 * ready session against the selected mode, pack, actor and allocator before binding mutation
 * stores. Capture methods build inventory, progression and ability save images and reject any
 * image whose records name actors outside the owner-plus-agents set;
 * ValidateIdentityOwnerDataScope applies the same rule to loaded data. The rest covers chunk
 * warm-up, saved-content compatibility, localized status text and choosing the save folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using VoxelPlay;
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
using IxdeZa.UI;
namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Passing null for restoredDrops starts with an empty drop store; a restored store is reused
    /// as is, so the transaction service and later saves see the restored drops.
    /// </summary>
    private void ConfigureIdentityTransactions(DroppedItemStore restoredDrops = null)
    {
        Stopwatch timer = Stopwatch.StartNew();
        _drops = restoredDrops ?? new DroppedItemStore();
        // Only the block table of the built catalog is kept; the tool-use rules and the
        // transaction service both consume it.
        var blocks = VoxelPlay4ItemCatalog.Build(
            _content,
            _packBindings.NativeItems,
            BuildVoxelBindings()).Blocks;
        LogStartupPhase("transactions.item-catalog", timer);
        var toolUse = IxdeZaVoxelToolUse.Create(
            _content,
            blocks,
            environment,
            ResolveVoxelActorPosition);
        LogStartupPhase("transactions.tool-use", timer);
        var mining = IxdeZaVoxelToolUse.CreateMining(_content);
        LogStartupPhase("transactions.mining", timer);
        var placementFacings = IxdeZaBuiltInPalette.CreateFacingPlacementCatalog(_content);
        LogStartupPhase("transactions.facings", timer);
        // The three nulls fill optional collaborators; the argument order must match the service
        // constructor exactly, since several neighbouring parameters are catalogs of similar
        // shape.
        var transactions = new InventoryVoxelTransactionService(
            VoxelCallers,
            _chunkRevisions,
            _inventories,
            _drops,
            _entityIds,
            blocks,
            _itemCatalog,
            _shapePlacementCatalog,
            _packBindings.NaturalDrops,
            _packBindings.HarvestRequirements,
            toolUse,
            HasCreativeBuildAuthority,
            mining,
            null,
            null,
            placementFacings);
        LogStartupPhase("transactions.service", timer);
        transactions.DroplessBreak = IxdeZaVoxelToolUse.CreateDroplessBreak(_content);
        // One service instance backs both agent and creative voxel transactions, so any state it
        // holds is shared between those paths.
        _agentVoxelTransactions = transactions;
        _creativeVoxelTransactions = transactions;
        InventoryWorldCommandHandler handler = new InventoryWorldCommandHandler(transactions);
        // All five command types are registered before FreezeHandlers is called, so every handler
        // this session uses must be added above the freeze.
        _commandBus = new WorldCommandBus(32);
        _commandBus.Register<BreakVoxelToDropCommand>(handler);
        _commandBus.Register<PickupDropCommand>(handler);
        _commandBus.Register<SelectHotbarSlotCommand>(handler);
        _commandBus.Register<PlaceSelectedVoxelCommand>(handler);
        _commandBus.Register<VoxelStateInteractionCommand>(CreateDoorInteractionHandler());
        _commandBus.FreezeHandlers();
        // The command context is built from _actor.Value, so the owner actor must already be set
        // when this method runs.
        _commandContext = new WorldCommandContext(_actor.Value, true);
        _hotbarPresenter = new HotbarPresenter(this);
        LogStartupPhase("transactions.commands", timer);
        // Environment simulation starts last, after the command bus, context and hotbar presenter
        // exist.
        InitializeEnvironmentSimulation();
        LogStartupPhase("transactions.environment-simulation", timer);
    }

    /// <summary>
    /// Returns a copy of the pack's voxel bindings so the item catalog build gets its own list; it
    /// throws if called before pack bindings are composed.
    /// </summary>
    private List<VoxelPlay4Binding> BuildVoxelBindings()
    {
        if (_packBindings == null)
        {
            throw new InvalidOperationException("Pack bindings are unavailable before runtime composition.");
        }
        return new List<VoxelPlay4Binding>(_packBindings.VoxelBindings);
    }

    /// <summary>
    /// Runs only for the Isekai pack, and the null check on _abilityWorldQuery makes repeat calls a
    /// no-op, so both collision queries are created once.
    /// </summary>
    private void PrepareIdentityAbilityWorldQuery()
    {
        if (_selectedPack != IxdeZaBuiltInPack.Isekai || _abilityWorldQuery != null)
        {
            return;
        }
        _abilityWorldQuery = new IsekaiAbilityWorldQuery(
            _activePack,
            new IxdeZaAbilityWorldCollisionQuery(environment, controller));
        _abilityProjectileCollision = new IxdeZaAbilityProjectileWorldCollisionQuery(
            environment,
            IsOfflineAbilityActorCollider);
    }

    /// <summary>
    /// Only the owner actor is resolved; any other id throws. The position comes from the
    /// controller when present, otherwise from this component's own transform.
    /// </summary>
    private AbilityVector ResolveIdentityAbilityPosition(EntityId actor)
    {
        if (actor != _actor)
        {
            throw new InvalidOperationException("Identity-aware Bootstrap cannot resolve a non-owner ability actor.");
        }
        Vector3 position = controller != null
            ? controller.transform.position
            : transform.position;
        return new AbilityVector(position.x, position.y, position.z);
    }

    /// <summary>
    /// The checks run in order: null, admission, mode and root pack id, then actor and allocator
    /// identity; the allocator must be the same instance as _entityIds, not merely equal.
    /// </summary>
    private void AdoptReadyIdentity(OfflineWorldReadySession ready, bool restored)
    {
        if (ready == null)
        {
            throw new ArgumentNullException(nameof(ready));
        }
        if (!ready.IsAdmitted)
        {
            throw new InvalidOperationException("The identity-aware lifecycle returned a non-admitted session.");
        }
        if (ready.Mode != _selectedGameplayMode ||
            ready.Packs.RootManifest.Id != _activePack.RootManifest.Id)
        {
            throw new InvalidOperationException("The ready identity session does not match the selected gameplay mode and pack.");
        }
        if (ready.Actor != _actor || !ReferenceEquals(ready.Entities, _entityIds))
        {
            throw new InvalidOperationException("The ready identity session changed its owner actor or allocator.");
        }
        // A restored session admits mutations against the chunk revision store from its restore
        // result; a fresh session uses the current _chunkRevisions.
        _backend.BindMutationAdmission(restored
            ? ready.RestoreResult.ChunkRevisionStore
            : _chunkRevisions);
        SaveGeneration = ready.Generation;
        HasRestoredSave = restored;
        if (ready.Mode == WorldGameplayMode.Creative && !restored)
        {
            // Only a fresh Creative session binds its live mutation stores into the session;
            // restored Creative and non-Creative sessions skip this.
            ready.BindCreativeMutationStores(
                _inventories,
                _equipmentStore,
                _progressions,
                _formulaAuthority,
                _formulaLoadoutStore,
                _abilityAuthority,
                _drops,
                _chunkRevisions,
                _timedProjectileAuthority,
                _creatureAuthority,
                _farmingAuthority,
                _surfaceAttachmentAuthority,
                _settlementMarketAuthority,
                _commissionBoardRuntime,
                _gatheringAuthority);
        }
        // Entity id prefetch starts only in Single mode.
        if (ready.Mode == WorldGameplayMode.Single)
        {
            ready.StartEntityIdPrefetch();
        }
    }

    /// <summary>
    /// The header ties a save to the root pack id and version, the pack-set hash and both content
    /// hashes, so a load can compare each against the running content.
    /// </summary>
    private WorldSaveHeader CreateWorldSaveHeader(ushort schemaVersion = 6)
    {
        return new WorldSaveHeader(
            schemaVersion,
            _activePack.RootManifest.Id,
            _activePack.RootManifest.Version,
            _packSetHash,
            _content.MappingHash,
            _content.ContentHash);
    }

    /// <summary>
    /// Agent admission is taken before the inventory image is captured, and the image is then
    /// scope-checked against owner plus those agents, so a capture holding any other actor's
    /// records throws instead of returning.
    /// </summary>
    private InventorySaveImage CaptureIdentityInventory(
        AbilityAuthority.TemplatePoseLease poseLease = null)
    {
        EntityId[] agents = CaptureOfflineAgentAdmission(poseLease);
        var image = _inventoryPersistence.Capture(
            _activePack.RootManifest.Id,
            _activePack.RootManifest.Version,
            _packSetHash,
            _content,
            _inventories,
            _equipmentStore);
        EnsureIdentityInventoryScope(image, _actor, agents);
        return image;
    }

    /// <summary>
    /// Follows the same order as the inventory capture: admitted agents first, then the progression
    /// image, then the scope check.
    /// </summary>
    private ProgressionSaveImage CaptureIdentityProgression(
        AbilityAuthority.TemplatePoseLease poseLease = null)
    {
        EntityId[] agents = CaptureOfflineAgentAdmission(poseLease);
        var image = _progressionPersistence.Capture(
            _activePack.RootManifest.Id,
            _activePack.RootManifest.Version,
            _packSetHash,
            _content,
            _progressions);
        EnsureIdentityProgressionScope(image, _actor, agents);
        return image;
    }

    /// <summary>
    /// Throwing wrapper over TryCaptureIdentityAbility; the not-ready message is appended to the
    /// exception text.
    /// </summary>
    private AbilitySaveImage CaptureIdentityAbility()
    {
        if (!TryCaptureIdentityAbility(out AbilitySaveImage image, out string message))
        {
            throw new InvalidOperationException(
                "Identity ability capture is not ready: " + message);
        }
        return image;
    }

    /// <summary>
    /// When the timed-projectile capture tick cannot be prepared, this returns false with image
    /// left null and the message set by the tick preparation.
    /// </summary>
    private bool TryCaptureIdentityAbility(
        out AbilitySaveImage image,
        out string notReadyMessage)
    {
        image = null;
        if (!TryPrepareTimedProjectileCaptureTick(
                out ulong captureTick,
                out notReadyMessage))
        {
            return false;
        }
        image = CaptureIdentityAbilityAtTick(captureTick);
        return true;
    }

    /// <summary>
    /// The owner's pose must sync first, because both branches end by writing the owner position
    /// from the ability authority into the image.
    /// </summary>
    private AbilitySaveImage CaptureIdentityAbilityAtTick(
        ulong captureTick,
        AbilityAuthority.TemplatePoseLease poseLease = null)
    {
        if (!SynchronizeLocalAbilityPosition(poseLease))
        {
            throw new InvalidOperationException("Owner pose is unavailable for identity save.");
        }
        // Dropped items are captured into a separate part that both branches pass into the ability
        // image.
        var drops = DroppedItemPersistence.Capture(
            _drops,
            _content,
            _itemCatalog,
            new VoxelGridLayout(16));
        EntityId[] agents = CaptureOfflineAgentAdmission(poseLease);
        // With a creature authority, creature-aware persistence builds the image, and the runtime
        // scope check and agent-position capture of the plain path are not run here.
        if (_creatureAuthority != null)
        {
            AbilitySaveImage withCreatures =
                CreatureAbilityPersistence.Capture(
                    _activePack,
                    _actor,
                    _abilityAuthority,
                    _creatureAuthority,
                    captureTick,
                    _formulaAuthority,
                    _formulaLoadoutStore,
                    _timedProjectileAuthority,
                    _surfaceAttachmentAuthority,
                    drops,
                    agents,
                    _templateAuthority);
            return WithWorkstationCheckpoint(
                CreatureAbilityPersistence.CaptureOwnerPosition(
                    withCreatures,
                    _abilityAuthority,
                    _actor,
                    agents));
        }
        // Without creatures, runtime ability actors must be exactly the owner plus admitted agents
        // before the full-scope capture runs.
        EnsureIdentityRuntimeAbilityScope(
            _abilityAuthority.CaptureActors(),
            agents);
        var image = _abilityPersistence.Capture(
            _activePack.RootManifest.Id,
            _activePack.RootManifest.Version,
            _packSetHash,
            _content,
            _activePack,
            _abilityAuthority,
            captureTick,
            AbilityPersistenceScope.Full,
            _formulaAuthority,
            _formulaLoadoutStore,
            _timedProjectileAuthority,
            _surfaceAttachmentAuthority,
            drops,
            _templateAuthority);
        // Agent positions are added to the plain image; the owner position follows in the return
        // statement.
        image = CreatureAbilityPersistence.CaptureAgentPositions(
            image,
            _abilityAuthority,
            _actor,
            agents);
        return WithWorkstationCheckpoint(
            CreatureAbilityPersistence.CaptureOwnerPosition(
                image,
                _abilityAuthority,
                _actor,
                agents));
    }

    /// <summary>
    /// The workstation checkpoint is applied only when one exists; structure, household and
    /// appearance checkpoints are then layered on in that order, innermost first.
    /// </summary>
    private AbilitySaveImage WithWorkstationCheckpoint(AbilitySaveImage image)
    {
        WorkstationCheckpoint checkpoint = CaptureWorkstationCheckpoint();
        return WithAppearanceCheckpoint(WithHouseholdCheckpoint(WithStructureCheckpoint(
            checkpoint == null ? image : image.WithWorkstations(checkpoint))));
    }

    /// <summary>
    /// Static load-time check of a prepared save: every crop must belong to the owner, and
    /// inventory and progression records must match the owner plus agents collected from the
    /// ability actors.
    /// </summary>
    private static void ValidateIdentityOwnerDataScope(
        OfflineWorldLoadPreparation preparation)
    {
        WorldSaveImage world = preparation.World;
        InventorySaveImage inventory = preparation.Inventory;
        ProgressionSaveImage progression = preparation.Progression;
        AbilitySaveImage ability = preparation.Ability;
        for (int index = 0; index < world.Crops.Count; index++)
        {
            if (world.Crops[index].Owner != preparation.Actor)
            {
                throw new InvalidOperationException(
                    "Identity-aware Bootstrap cannot load crops owned by actors without persisted CreatureKey mappings.");
            }
        }
        EntityId[] agents = CollectAdmittedAgentIds(ability.Actors);
        EnsureIdentityInventoryScope(inventory, preparation.Actor, agents);
        EnsureIdentityProgressionScope(progression, preparation.Actor, agents);
        IReadOnlyList<AbilityActorSaveState> actorStates = ability.Actors;
        // When any creature or agent actor is saved, creature-aware persistence validates owner
        // scope and the joins between ability, inventory and progression; the single-owner rule
        // below is skipped.
        if (HasAnyCreatureOrAgent(actorStates))
        {
            CreatureAbilityPersistence.ValidateOwnerScope(
                ability,
                preparation.Actor,
                agents);
            CreatureAbilityPersistence.ValidateAgentJoins(
                ability,
                inventory,
                progression,
                preparation.Actor,
                agents);
            List<ContentKey> creatureKeys = null;
            for (int index = 0; index < actorStates.Count; index++)
            {
                AbilityActorSaveState state = actorStates[index];
                // Each saved creature's position is passed to PersistedScenePosition, and its
                // CreatureKey is gathered for the population check.
                if (state.Creature != null)
                {
                    IsekaiCreatureSceneController.PersistedScenePosition(
                        state.Creature.Position);
                    creatureKeys ??= new List<ContentKey>();
                    creatureKeys.Add(state.Creature.CreatureKey);
                }
            }
            // Population validation runs only when at least one creature key was gathered; agents
            // without creatures add no keys.
            if (creatureKeys != null && creatureKeys.Count > 0)
            {
                IsekaiCreatureSceneController.ValidatePersistedPopulation(
                    preparation.Packs,
                    creatureKeys);
            }
            return;
        }
        // Without creatures or agents, the ability image must hold exactly one actor, and it must
        // be the owner.
        if (actorStates.Count != 1 || actorStates[0].Actor != preparation.Actor)
        {
            throw new InvalidOperationException(
                "Identity-aware Bootstrap requires exactly one owner ability actor; non-owner actors require persisted CreatureKey mappings.");
        }
    }

    /// <summary>
    /// Builds the admitted set from the agents plus the owner; for example, owner A and agents [B]
    /// give {A, B}, so records for A and B pass, A alone fails the count, and A with D fails
    /// membership. Null agents leave only the owner, requiring exactly one inventory record.
    /// </summary>
    private static void EnsureIdentityInventoryScope(
        InventorySaveImage inventory,
        EntityId owner,
        IReadOnlyCollection<EntityId> admittedAgents = null)
    {
        IReadOnlyCollection<EntityId> agents = admittedAgents
            ?? Array.Empty<EntityId>();
        var admitted = new HashSet<EntityId>(agents) { owner };
        // The count must equal the admitted set size, and every record owner must be in the set.
        bool scoped = inventory.Inventories.Count == admitted.Count;
        if (scoped)
        {
            for (int index = 0; index < inventory.Inventories.Count; index++)
            {
                if (!admitted.Contains(inventory.Inventories[index].Owner))
                {
                    scoped = false;
                    break;
                }
            }
        }
        if (!scoped)
        {
            throw new InvalidOperationException(
                "Identity-aware Bootstrap requires exactly owner and admitted agent inventory records.");
        }
        // Equipment records are not counted, only checked for membership, so an admitted actor
        // with no equipment record is accepted.
        for (int index = 0; index < inventory.Equipments.Count; index++)
        {
            if (!admitted.Contains(inventory.Equipments[index].Owner))
            {
                throw new InvalidOperationException(
                    "Identity-aware Bootstrap cannot load non-admitted equipment records.");
            }
        }
    }

    /// <summary>
    /// Applies the inventory rule to progression records: the count equals the owner-plus-agents
    /// set size and every owner belongs to that set.
    /// </summary>
    private static void EnsureIdentityProgressionScope(
        ProgressionSaveImage progression,
        EntityId owner,
        IReadOnlyCollection<EntityId> admittedAgents = null)
    {
        IReadOnlyCollection<EntityId> agents = admittedAgents
            ?? Array.Empty<EntityId>();
        var admitted = new HashSet<EntityId>(agents) { owner };
        bool scoped = progression.Progressions.Count == admitted.Count;
        if (scoped)
        {
            for (int index = 0; index < progression.Progressions.Count; index++)
            {
                if (!admitted.Contains(progression.Progressions[index].Owner))
                {
                    scoped = false;
                    break;
                }
            }
        }
        if (!scoped)
        {
            throw new InvalidOperationException(
                "Identity-aware Bootstrap requires exactly owner and admitted agent progression records.");
        }
    }

    /// <summary>
    /// When no agents are passed, the current offline agent admission is captured here.
    /// </summary>
    private void EnsureIdentityRuntimeAbilityScope(
        IReadOnlyList<AbilityActorRuntimeSnapshot> actors,
        IReadOnlyCollection<EntityId> admittedAgents = null)
    {
        IReadOnlyCollection<EntityId> agents = admittedAgents
            ?? CaptureOfflineAgentAdmission();
        // With a creature authority, the set comparison is replaced by a
        // CreatureAbilityPersistence.Capture call over the admitted agents at the current ability
        // tick, with null projectile, attachment, drop and template inputs.
        if (_creatureAuthority != null)
        {
            CreatureAbilityPersistence.Capture(
                _activePack,
                _actor,
                _abilityAuthority,
                _creatureAuthority,
                CurrentAbilityTick,
                _formulaAuthority,
                _formulaLoadoutStore,
                null,
                null,
                null,
                agents,
                null);
            return;
        }
        // The runtime actor list must match the owner-plus-agents set exactly in size, and every
        // actor must belong to it.
        var admitted = new HashSet<EntityId>(agents) { _actor };
        bool scoped = actors.Count == admitted.Count;
        if (scoped)
        {
            for (int index = 0; index < actors.Count; index++)
            {
                if (!admitted.Contains(actors[index].AbilityState.Actor))
                {
                    scoped = false;
                    break;
                }
            }
        }
        if (!scoped)
        {
            throw new InvalidOperationException(
                "Identity-aware Bootstrap requires exactly owner and admitted agent runtime ability actors; non-owner actors require persisted CreatureKey mappings.");
        }
    }

    /// <summary>
    /// Passing true asks the environment to create each saved chunk; AreIdentityLoadChunksPopulated
    /// then polls the same positions without creating them.
    /// </summary>
    private void RequestIdentityLoadChunks(WorldSaveImage world)
    {
        for (int index = 0; index < world.Chunks.Count; index++)
        {
            environment.GetChunk(IdentityChunkPosition(world.Chunks[index].Chunk), true);
        }
    }

    /// <summary>
    /// True only when every saved chunk exists, is populated and has voxel data; a world with no
    /// saved chunks is ready at once.
    /// </summary>
    private bool AreIdentityLoadChunksPopulated(WorldSaveImage world)
    {
        for (int index = 0; index < world.Chunks.Count; index++)
        {
            VoxelChunk chunk = environment.GetChunk(
                IdentityChunkPosition(world.Chunks[index].Chunk),
                false);
            if (chunk == null || !chunk.isPopulated || chunk.voxels == null)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Converts chunk coordinates to world units at 16 per axis; for example, chunk (2, -1, 0) maps
    /// to (32, -16, 0).
    /// </summary>
    private static Vector3d IdentityChunkPosition(ChunkCoord chunk)
        => new Vector3d(chunk.X * 16d, chunk.Y * 16d, chunk.Z * 16d);

    private SavedContentCompatibility CheckSavedContent(
        IxdeZaBuiltInPack pack,
        string basePath,
        WorldSaveHeader header)
    {
        // Catalogs are cached per pack. If the sample voxel resource cannot be loaded, the save is
        // reported as Compatible and nothing is cached, so the next call tries the load again.
        if (!_catalogContentPacks.TryGetValue(pack, out ActiveWorldPackSet catalog))
        {
            VoxelDefinition voxel = Resources.Load<VoxelDefinition>(SampleVoxelResourcePath);
            if (voxel == null)
            {
                return SavedContentCompatibility.Compatible;
            }
            // The pack set is activated with a hash of a fixed path prefix joined with the sample
            // voxel's name, then classified against the save header.
            catalog = BuiltInWorldPackFactory.Activate(
                pack,
                Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel|" + voxel.name)));
            _catalogContentPacks[pack] = catalog;
        }
        return SavedContentIdentity.Classify(basePath, header, catalog);
    }

    /// <summary>
    /// Maps the stored compatibility result to the player-facing refusal text; any result not
    /// listed, such as Compatible, yields an empty string.
    /// </summary>
    private string DescribeSavedContentRefusal()
    {
        switch (_savedContentCompatibility)
        {
            case SavedContentCompatibility.BreakingSchema:
                return "Save này được tạo trước khi danh sách nội dung thay đổi (thêm/bớt vật phẩm, khối...), nên không thể mở an toàn. Hãy tạo thế giới mới. ";
            case SavedContentCompatibility.DifferentCatalog:
                return "Save này thuộc gói thế giới hoặc phiên bản gói khác. ";
            case SavedContentCompatibility.MissingContent:
                return "Save này dùng nội dung đã bị gỡ khỏi bản game (" + DescribeMissingKeys() + "), nên không thể mở an toàn. ";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Lists at most five missing keys. For example, seven keys show the first five,
    /// comma-separated, followed by a suffix that counts the remaining two; a null list gives an
    /// empty string.
    /// </summary>
    private string DescribeMissingKeys()
    {
        IReadOnlyList<ContentKey> missing = _savedContentMissingKeys ?? Array.Empty<ContentKey>();
        var shown = new List<string>();
        for (int i = 0; i < missing.Count && i < 5; i++)
        {
            shown.Add(missing[i].Value);
        }
        string text = string.Join(", ", shown);
        return missing.Count <= 5 ? text : text + " và " + (missing.Count - 5) + " khoá khác";
    }


    /// <summary>
    /// An identity launch reports loaded or created status with the generation, adds a notice for
    /// the Isekai pack and, when the content identity was adopted, the outdated-save warning. Other
    /// launches report ready controls or restore status.
    /// </summary>
    private string BuildReadyStatus()
    {
        if (_identityLaunchKind.HasValue)
        {
            string notice = _selectedPack == IxdeZaBuiltInPack.Isekai
                ? " Nhiệm vụ công hội chưa hỗ trợ trong phiên này."
                : string.Empty;
            if (_content != null && _content.IsContentIdentityAdopted)
            {
                notice += OutdatedSaveWarning;
            }
            return (HasRestoredSave ? "Đã tải " : "Đã tạo ") + ActivePackId + " generation " + SaveGeneration
                + ". Nhấn " + QuickSaveKeyLabel + " để lưu." + notice;
        }
        if (!HasRestoredSave)
        {
            return "Sẵn sàng " + ActivePackId + ": chuột trái phá, chuột phải đặt, phím 1-9 chọn ô, "
                + QuickSaveKeyLabel + " lưu.";
        }
        return "Đã restore " + ActivePackId + " generation " + SaveGeneration
            + ". Chuột trái phá, chuột phải đặt, " + QuickSaveKeyLabel + " lưu.";
    }

    /// <summary>
    /// Falls back to the default input profile when the player UI or its bindings are null, so the
    /// label is available before the UI exists.
    /// </summary>
    private string QuickSaveKeyLabel
    {
        get { return (_playerUi?.InputBindings ?? IxdeZaGameplayInputBindingProfile.Default)
            .GetDisplayLabel(IxdeZaGameplayInputAction.QuickSave); }
    }

    /// <summary>
    /// Runs only when a creature authority exists. The completion handler is subscribed before
    /// InitializePersisted, and the scene camera falls back to Camera.main when the environment has
    /// no main camera.
    /// </summary>
    private void InitializeCreatureScene()
    {
        if (_creatureAuthority == null) return;
        var root = new GameObject("Isekai Creature Scene");
        root.transform.SetParent(transform, false);
        _creatureScene = root.AddComponent<IsekaiCreatureSceneController>();
        _creatureScene.ShowDeveloperDiagnostics = IxdeZaDeveloperDiagnostics.Enabled;
        _creatureScene.InteractionCompleted += HandleCreatureInteractionCompleted;
        Camera sceneCamera = environment != null && environment.cameraMain != null
            ? environment.cameraMain
            : Camera.main;
        _creatureScene.InitializePersisted(
            _activePack,
            _creatureAuthority,
            _abilityAuthority,
            _actor,
            sceneCamera);
    }

    /// <summary>
    /// With no guild quest handoff, progressed is null and the status message stays unchanged; only
    /// an Applied result replaces it.
    /// </summary>
    private void HandleCreatureInteractionCompleted(
        CreatureInteractionExecutionResult result)
    {
        QuestProgressionResult? progressed = _guildQuestHandoff?.Apply(_actor, result);
        if (progressed.HasValue &&
            progressed.Value.Status == QuestProgressionStatus.Applied)
        {
            _statusMessage = "Đã hoàn thành mục tiêu theo nhánh " + progressed.Value.OutcomeKey +
                ". Hãy chế tác ấn công hội (R) rồi báo cáo tại công hội (T).";
        }
    }

    /// <summary>
    /// The save folder is chosen in priority order: the inspector override, which is returned as
    /// given, then the first command-line argument with the prefix and a non-blank value, then the
    /// editor launch options, and last a per-pack folder under the platform's persistent data path.
    /// </summary>
    private string ResolvePersistenceBasePath()
    {
        if (!string.IsNullOrWhiteSpace(PersistenceBasePathOverride))
        {
            return PersistenceBasePathOverride;
        }
        foreach (string argument in System.Environment.GetCommandLineArgs())
        {
            if (argument.StartsWith(PersistenceBaseArgumentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string value = argument.Substring(PersistenceBaseArgumentPrefix.Length);
                // An argument with the prefix but a blank value is skipped and the search goes on
                // to later arguments.
                if (!string.IsNullOrWhiteSpace(value)) return Path.GetFullPath(value);
            }
        }
        if (IxdeZaEditorLaunchOptions.TryGet(out IxdeZaEditorLaunchConfiguration launchConfiguration) &&
            !string.IsNullOrWhiteSpace(launchConfiguration.PersistenceBasePath))
        {
            return Path.GetFullPath(launchConfiguration.PersistenceBasePath);
        }
        return Path.Combine(Application.persistentDataPath, "IxdeZa", "Offline",
            "content-v19",
            _selectedPack.ToString().ToLowerInvariant(), DefaultSaveName);
    }
}
