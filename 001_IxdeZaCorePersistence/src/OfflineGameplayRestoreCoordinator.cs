/*
 * Rebuilds offline gameplay state from world, inventory, progression and ability save images
 * against the active content packs, then hands the world chunks to a snapshot restore backend.
 * Restore checks its arguments and the allowed factory and escrow combinations first. It then
 * copies the images, validates joins across them, owner and agent scope, and content identity.
 * Next it stages every store in dependency order: inventory before projectiles, attachments and
 * templates; abilities before projectiles; chunk revisions before templates; all owner ids before
 * drops. Only after the result is fully assembled does it prepare the backend mutation, and then
 * either returns it unapplied in validate-only mode or applies and completes it.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Publishes a grid-construction-decoded server-offline snapshot through the
/// chunk backend's stage/apply transaction. No network, listener, server session,
/// socket, or transport table is touched.
/// </summary>
public sealed class OfflineGameplayRestoreCoordinator
{
    /// <summary>
    /// One instance per coordinator; it prepares the ability package and stages actors on the path
    /// used when no saved actor carries creature state.
    /// </summary>
    private readonly AbilityPersistenceService _abilityPersistence = new();

    /// <summary>
    /// Forwards to RestoreInternal with validateOnly false, a default construction escrow, ordinal
    /// 0 and a default raw-retirement escrow; the inventory and producer escrows take their
    /// defaults. Callers of this entry therefore choose owned construction only through
    /// fundOwnedInventory, ownedProjectileDefinitionCapacity or ownedProjectileFactory, and each of
    /// those still needs a constructionAccount.
    /// </summary>
    public OfflineGameplayRestoreResult Restore(
        WorldSaveImage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ActiveWorldPackSet definitions,
        IChunkSnapshotRestoreBackend backend,
        ulong restoreTick,
        IAbilityWorldQuery? worldQuery = null,
        Func<EntityId, AbilityVector>? positionResolver = null,
        Func<EntityId, FormulaCompileContext?>? formulaCompileContextProvider = null,
        WorldId expectedWorldId = default,
        EntityId expectedOwner = default,
        Func<InventoryStore, AbilityAuthority, TimedProjectileItemAuthority>? projectileFactory = null,
        Func<InventoryStore, SurfaceAttachmentAuthority>? attachmentFactory = null,
        ulong reservedEntityHighWaterMark = 0,
        FrozenItemCatalog? dropItems = null,
        VoxelGridLayout? dropLayout = null,
        IReadOnlyCollection<EntityId>? admittedAgents = null,
        Func<InventoryStore, ChunkRevisionStore, VoxelTemplateAuthority>? templateFactory = null,
        IEntityIdAllocator? templateAllocator = null,
        CoreMemoryAccount? constructionAccount = null,
        Func<InventoryStore, AbilityAuthority, TimedProjectileRawRetirementFactory, TimedProjectileItemAuthority>? ownedProjectileFactory = null,
        bool fundOwnedInventory = false,
        int ownedProjectileDefinitionCapacity = -1)
        => RestoreInternal(
            world,
            inventory,
            progression,
            ability,
            definitions,
            backend,
            restoreTick,
            worldQuery,
            positionResolver,
            formulaCompileContextProvider,
            expectedWorldId,
            expectedOwner,
            projectileFactory,
            attachmentFactory,
            reservedEntityHighWaterMark,
            dropItems,
            dropLayout,
            admittedAgents,
            templateFactory,
            templateAllocator,
            validateOnly: false,
            constructionAccount,
            default,
            0,
            ownedProjectileFactory,
            default,
            fundOwnedInventory,
            ownedProjectileDefinitionCapacity);

    /// <summary>
    /// Does all validation and staging before the backend is touched, so any throw before the
    /// prepare call leaves the backend's chunks unchanged. With validateOnly set it stops after a
    /// successful prepare and disposes the prepared mutation without applying it.
    /// </summary>
    internal OfflineGameplayRestoreResult RestoreInternal(
        WorldSaveImage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ActiveWorldPackSet definitions,
        IChunkSnapshotRestoreBackend backend,
        ulong restoreTick,
        IAbilityWorldQuery? worldQuery = null,
        Func<EntityId, AbilityVector>? positionResolver = null,
        Func<EntityId, FormulaCompileContext?>? formulaCompileContextProvider = null,
        WorldId expectedWorldId = default,
        EntityId expectedOwner = default,
        Func<InventoryStore, AbilityAuthority, TimedProjectileItemAuthority>? projectileFactory = null,
        Func<InventoryStore, SurfaceAttachmentAuthority>? attachmentFactory = null,
        ulong reservedEntityHighWaterMark = 0,
        FrozenItemCatalog? dropItems = null,
        VoxelGridLayout? dropLayout = null,
        IReadOnlyCollection<EntityId>? admittedAgents = null,
        Func<InventoryStore, ChunkRevisionStore, VoxelTemplateAuthority>? templateFactory = null,
        IEntityIdAllocator? templateAllocator = null,
        bool validateOnly = false,
        CoreMemoryAccount? constructionAccount = null,
        AbilityAuthority.ConstructionEscrow constructionEscrow = default,
        int constructionOrdinal = 0,
        Func<InventoryStore, AbilityAuthority, TimedProjectileRawRetirementFactory, TimedProjectileItemAuthority>? ownedProjectileFactory = null,
        TimedProjectileItemAuthority.RawRetirementEscrow rawRetirementEscrow = default,
        bool fundOwnedInventory = false,
        int ownedProjectileDefinitionCapacity = -1,
        InventoryStore.ConstructionEscrow inventoryEscrow = default,
        TimedProjectileItemAuthority.OwnedProducerConstructionEscrow ownedProducerEscrow = default)
    {
        // The six core inputs are required; every optional section below is driven by what the
        // ability image contains, not by these checks.
        if (world is null)
            throw new ArgumentNullException(nameof(world));

        if (inventory is null)
            throw new ArgumentNullException(nameof(inventory));

        if (progression is null)
            throw new ArgumentNullException(nameof(progression));

        if (ability is null)
            throw new ArgumentNullException(nameof(ability));

        if (definitions is null)
            throw new ArgumentNullException(nameof(definitions));

        if (backend is null)
            throw new ArgumentNullException(nameof(backend));

        // -1 is the sentinel for no owned definition capacity. Any value of 0 or more selects
        // owned-producer construction inside the projectile constructor delegate, and also
        // requires a construction account.
        if (ownedProjectileDefinitionCapacity < -1)
            throw new ArgumentOutOfRangeException(
                nameof(ownedProjectileDefinitionCapacity),
                "Owned projectile definition capacity cannot be less than -1.");
        // Exactly one projectile path may be chosen: the legacy two-argument factory, or the owned
        // factory that receives a single-use constructor delegate.
        if (projectileFactory is not null && ownedProjectileFactory is not null)
            throw new InvalidOperationException("Restore cannot combine legacy and owned projectile factories.");
        // Later construction calls pass constructionAccount with the null-forgiving operator. This
        // check and the next one are what keep it non-null on every path that reaches those calls.
        if (ownedProjectileFactory is not null && constructionAccount is null)
            throw new InvalidOperationException("Owned raw-retirement projectile construction requires an explicit construction account.");
        if ((fundOwnedInventory || ownedProjectileDefinitionCapacity >= 0 || inventoryEscrow.IsAssigned || ownedProducerEscrow.IsAssigned) && constructionAccount is null)
            throw new InvalidOperationException("Owned dependency construction requires an explicit construction account.");
        // The projectile constructor delegate gives the producer escrow precedence over the
        // raw-retirement escrow, so accepting both would silently ignore one of them.
        if (rawRetirementEscrow.IsAssigned && ownedProducerEscrow.IsAssigned)
            throw new InvalidOperationException("Restore cannot combine raw-retirement and full-producer escrows.");
        // A capacity of -1 skips this check. For example, a producer escrow sized for 8
        // definitions with a capacity of 16 throws here, while a capacity of 8 passes.
        if (ownedProducerEscrow.IsAssigned
            && ownedProjectileDefinitionCapacity >= 0
            && ownedProjectileDefinitionCapacity != ownedProducerEscrow.MaximumItemDefinitions)
            throw new InvalidOperationException("Owned projectile definition capacity does not match the supplied producer escrow.");

        // Later validation and creature staging read the array returned by CopyToArray rather than
        // the caller's collection.
        admittedAgents = admittedAgents is null
            ? null
            : AbilityActorSaveState.CopyToArray(admittedAgents);

        // The world image is copied field by field, chunk payloads included. The other three
        // images are rebuilt through their constructors from the caller's headers and collections.
        WorldSaveImage worldImage = CopyWorldImage(world);
        InventorySaveImage inventoryImage = new(
            inventory.Header,
            inventory.Inventories,
            inventory.Equipments);

        ProgressionSaveImage progressionImage = new(
            progression.Header,
            progression.Progressions);

        AbilitySaveImage abilityImage = new(
            ability.Header,
            ability.Actors,
            ability.Projectiles,
            ability.Attachments,
            ability.Drops,
            ability.Templates,
            ability.Workstations,
            ability.Structures,
            ability.Parked,
            ability.Household,
            ability.Appearance);

        // Cross-image join checks run before anything is staged, so an image set that does not
        // agree is rejected with no stores built.
        VoxelTemplatePersistence.ValidateJoins(
            abilityImage,
            inventoryImage,
            progressionImage,
            worldImage);

        // Both dependencies are later used with the null-forgiving operator when templates are
        // staged, so they are demanded here up front.
        if (abilityImage.Templates is not null
            && (templateFactory is null || templateAllocator is null))
        {
            throw new InvalidOperationException(
                "Template state requires a staged authority factory and shared allocator.");
        }

        // Owner scope is validated only when at least one saved actor records an owner position;
        // an empty actor list skips it.
        if (HasOwnerPositions(abilityImage.Actors))
        {
            CreatureAbilityPersistence.ValidateOwnerScope(
                abilityImage,
                expectedOwner,
                admittedAgents);
        }

        // && binds tighter than ||, so this runs when any actor has an agent position, or when
        // admittedAgents holds at least one id. An empty admitted list with no agent positions
        // skips it.
        if (HasAgentPositions(abilityImage.Actors)
            || admittedAgents is not null
            && admittedAgents.Count != 0)
        {
            CreatureAbilityPersistence.ValidateAgentJoins(
                abilityImage,
                inventoryImage,
                progressionImage,
                expectedOwner,
                admittedAgents);
        }

        // The attachment factory is later invoked with the null-forgiving operator, so its absence
        // must be rejected before staging starts.
        if (abilityImage.Attachments is not null && attachmentFactory is null)
        {
            throw new InvalidOperationException(
                "Attachment state requires a staged authority factory.");
        }

        // Either projectile factory satisfies this; which one is used is settled by the earlier
        // mutual-exclusion check.
        if (abilityImage.Projectiles is not null
            && projectileFactory is null
            && ownedProjectileFactory is null)
        {
            throw new InvalidOperationException(
                "Projectile state requires a staged projectile authority factory.");
        }

        // Content identity is checked before the ability package is prepared, so packs or a
        // backend that do not match fail before any restore work.
        ValidateContentIdentity(
            worldImage,
            inventoryImage,
            progressionImage,
            abilityImage,
            definitions,
            backend,
            expectedWorldId);

        // The package is only consumed on the non-creature staging path. It is still prepared for
        // every restore, which runs its checks on each image set.
        AbilityRestorePackage abilityPackage = _abilityPersistence.PrepareRestore(
            abilityImage,
            definitions.RootManifest.Id,
            definitions.RootManifest.Version,
            definitions.PackSetHash,
            definitions.Content,
            definitions,
            WorldSaveRecoverySource.Current);

        // Inventory comes from one of three sources: the supplied escrow at constructionOrdinal,
        // owned construction charged to the account, or a plain store. Both owned paths throw with
        // the returned status on failure.
        InventoryStore? stagedInventory;
        if (inventoryEscrow.IsAssigned)
        {
            CoreMemoryStatus constructionStatus = inventoryEscrow.TryCreate(
                constructionAccount!, constructionOrdinal, out stagedInventory);
            if (constructionStatus != CoreMemoryStatus.Success || stagedInventory is null)
                throw new InvalidOperationException(
                    "Owned inventory store construction failed: " + constructionStatus);
        }
        else if (fundOwnedInventory)
        {
            CoreMemoryStatus constructionStatus = InventoryStore.TryCreateWithOwnedConstruction(
                constructionAccount!, out stagedInventory);
            if (constructionStatus != CoreMemoryStatus.Success || stagedInventory is null)
                throw new InvalidOperationException(
                    "Owned inventory store construction failed: " + constructionStatus);
        }
        else stagedInventory = new InventoryStore();
        // Every later authority that takes an inventory is checked against this exact instance, so
        // it must be fully loaded before those factories run.
        stagedInventory.ReplaceAll(inventoryImage.Inventories);

        EquipmentStore stagedEquipment = new();
        stagedEquipment.ReplaceAll(inventoryImage.Equipments);

        ProgressionStore stagedProgression = new();
        stagedProgression.ReplaceAll(progressionImage.Progressions);

        // These stores remain staged until the coordinator returns a complete
        // result. No gameplay authority is published here before backend Apply.
        FarmingAuthority stagedFarming = new(
            definitions,
            new CropInstanceIdAllocator(),
            new FarmWorkOrderIdAllocator());

        // A second crop copy is taken, so the farming authority and the world image in the result
        // do not share crop objects.
        stagedFarming.Load(CopyCrops(worldImage));

        // Saved gathering nodes are resolved against the active definitions into live node state.
        GatheringNodeState[] stagedGathering =
            GatheringNodeSavePersistence.Resolve(worldImage.GatheringNodes, definitions);

        AbilityRestoreStageResult abilityRestore;
        CreatureInteractionAuthority? stagedCreatures = null;
        // Creature restore is chosen as soon as any single actor carries creature state. It yields
        // both the ability stage and a creature authority; otherwise stagedCreatures stays null.
        if (HasCreatures(abilityImage.Actors))
        {
            // Creature staging is scoped to an admitted owner, so a default (invalid) owner id is
            // refused rather than passed on.
            if (!expectedOwner.IsValid)
                throw new InvalidOperationException(
                    "Creature restore requires an explicit admitted owner.");

            CreatureAbilityRestoreStage stagedCreatureAbilities = CreatureAbilityPersistence.StageRestoreActors(
                abilityImage,
                definitions,
                expectedOwner,
                restoreTick,
                worldQuery,
                positionResolver,
                formulaCompileContextProvider,
                admittedAgents,
                constructionAccount,
                constructionEscrow,
                constructionOrdinal);
            abilityRestore = stagedCreatureAbilities.Abilities;
            stagedCreatures = stagedCreatureAbilities.Creatures;
        }
        else
        {
            abilityRestore = _abilityPersistence.StageRestoreActors(
                abilityPackage,
                definitions,
                restoreTick,
                worldQuery,
                positionResolver,
                formulaCompileContextProvider,
                constructionAccount,
                constructionEscrow,
                constructionOrdinal);
        }

        // Projectiles are staged after abilities because both factories receive the staged ability
        // authority.
        TimedProjectileItemAuthority? stagedProjectiles = null;
        if (abilityImage.Projectiles is { } projectiles)
        {
            if (ownedProjectileFactory is not null)
            {
                // Captured by the delegate below. They record whether it ran, whether it may still
                // run, its status and the instance it built.
                bool constructorInvoked = false;
                bool closed = false;
                TimedProjectileItemAuthority? constructed = null;
                CoreMemoryStatus constructStatus = CoreMemoryStatus.Success;
                // Single-use constructor handed to the owned factory. A second call, or any call
                // after the factory has returned, yields LifecycleViolation with a null authority.
                // Construction prefers the producer escrow, then owned-producer construction when
                // the capacity is 0 or more, then the raw-retirement escrow, and otherwise owned
                // raw-retirement construction.
                TimedProjectileRawRetirementFactory constructible = (
                    ActiveWorldPackSet pack,
                    InventoryStore inv,
                    AbilityAuthority act,
                    ContentHandle health,
                    IEnumerable<TimedProjectileItemDefinition> items,
                    ITimedProjectileLaunchQuery query,
                    out TimedProjectileItemAuthority? authority,
                    int cap,
                    uint rate,
                    int steps) =>
                {
                    if (closed || constructorInvoked)
                    {
                        authority = null;
                        return CoreMemoryStatus.LifecycleViolation;
                    }
                    constructorInvoked = true;
                    if (ownedProducerEscrow.IsAssigned)
                        constructStatus = ownedProducerEscrow.TryCreate(
                            constructionAccount!, constructionOrdinal, pack, inv, act, health, items, query,
                            out authority, cap, rate, steps);
                    else if (ownedProjectileDefinitionCapacity >= 0)
                        constructStatus = TimedProjectileItemAuthority.TryCreateWithOwnedProducerConstruction(
                            constructionAccount!, pack, inv, act, health, items, ownedProjectileDefinitionCapacity,
                            query, out authority, cap, rate, steps);
                    else constructStatus = rawRetirementEscrow.IsAssigned
                        ? rawRetirementEscrow.TryCreate(
                            constructionAccount!, constructionOrdinal, pack, inv, act, health, items, query,
                            out authority, cap, rate, steps)
                        : TimedProjectileItemAuthority.TryCreateWithOwnedRawRetirement(
                            constructionAccount!, pack, inv, act, health, items, query,
                            out authority, cap, rate, steps);
                    // Only a successful construction is remembered, so a failed attempt cannot
                    // later pass the identity check.
                    if (constructStatus == CoreMemoryStatus.Success)
                        constructed = authority;
                    return constructStatus;
                };
                // closed is set in finally, so a delegate kept by the factory cannot build a
                // second instance, even if the factory throws.
                try { stagedProjectiles = ownedProjectileFactory(
                    stagedInventory, abilityRestore.AbilityAuthority, constructible); }
                finally { closed = true; }
                // The factory must call the delegate exactly once successfully and return that
                // same object. Returning another instance, even one that is properly bound, is
                // rejected.
                if (!constructorInvoked || constructStatus != CoreMemoryStatus.Success
                    || constructed is null || !ReferenceEquals(stagedProjectiles, constructed))
                    throw new InvalidOperationException(
                        "Owned projectile factory must construct and return the exact raw-retirement instance: "
                        + constructStatus);
            }
            else stagedProjectiles = projectileFactory!(
                stagedInventory, abilityRestore.AbilityAuthority);
            // Both factory paths end here. The authority must report binding to the staged ability
            // authority and inventory, not to live stores.
            if (stagedProjectiles is null
                || !stagedProjectiles.IsBoundTo(abilityRestore.AbilityAuthority, stagedInventory))
            {
                throw new InvalidOperationException(
                    "Projectile restore must use the staged actor and inventory stores.");
            }
            // The checkpoint is replayed at restoreTick, the same tick used for actor staging.
            stagedProjectiles.RestoreCheckpoint(projectiles, restoreTick);
        }

        SurfaceAttachmentAuthority? stagedAttachments = null;
        if (abilityImage.Attachments is { } attachments)
        {
            stagedAttachments = attachmentFactory!(stagedInventory);
            if (stagedAttachments is null || !stagedAttachments.IsBoundTo(stagedInventory))
            {
                throw new InvalidOperationException(
                    "Attachment restore must use the staged inventory store.");
            }
            // Attachments restore against reservedEntityHighWaterMark, the same bound later given
            // to drops and templates.
            stagedAttachments.RestoreCheckpoint(attachments, reservedEntityHighWaterMark);
        }

        DroppedItemStore? stagedDrops = null;
        if (abilityImage.Drops is { } drops)
        {
            if (dropItems is null || dropLayout is null)
            {
                throw new InvalidOperationException(
                    "Drop restore requires the active item catalog and world grid.");
            }

            // Collects every entity id already used elsewhere in the images: actors, inventory,
            // equipment and progression owners, crop owners, attachment objects and template
            // receipts. Repeats collapse in the set, and the actor count is only a starting
            // capacity.
            HashSet<EntityId> reserved = new(abilityImage.Actors.Count);
            for (int actorIndex = 0;
                 actorIndex < abilityImage.Actors.Count;
                 actorIndex++)
            {
                reserved.Add(abilityImage.Actors[actorIndex].Actor);
            }
            foreach (InventorySnapshot inventoryState in inventoryImage.Inventories)
                reserved.Add(inventoryState.Owner);
            foreach (EquipmentSnapshot equipmentState in inventoryImage.Equipments)
                reserved.Add(equipmentState.Owner);
            foreach (ProgressionSnapshot progressionState in progressionImage.Progressions)
                reserved.Add(progressionState.Owner);
            foreach (CropState crop in worldImage.Crops)
                reserved.Add(crop.Owner);
            if (abilityImage.Attachments is not null)
            {
                foreach (SurfaceAttachmentObject attachment
                    in abilityImage.Attachments.Objects)
                {
                    reserved.Add(attachment.Id);
                }
            }
            if (abilityImage.Templates is not null)
            {
                foreach (TemplatePlacementReceipt receipt
                    in abilityImage.Templates.Receipts)
                {
                    reserved.Add(receipt.Id);
                }
            }

            // Drops are staged with both the high-water mark and the reserved set, so restored
            // drop ids can be checked against ids owned by other sections.
            stagedDrops = DroppedItemPersistence.StageRestore(
                drops,
                definitions.Content,
                dropItems,
                dropLayout,
                reservedEntityHighWaterMark,
                reserved);
        }

        // Each chunk is mirrored twice: into the backend's restore payload, built from a fresh
        // payload copy, and into the revision store at its saved revision. Templates need the
        // revisions, so this runs before them.
        ChunkRevisionStore stagedRevisions = new();
        ChunkSnapshotRestoreData[] restoreChunks = new ChunkSnapshotRestoreData[
            worldImage.Chunks.Count];
        for (int i = 0; i < restoreChunks.Length; i++)
        {
            WorldChunkSnapshot chunk = worldImage.Chunks[i];
            restoreChunks[i] = new ChunkSnapshotRestoreData(
                chunk.Chunk,
                chunk.CopyPayload());
            stagedRevisions.RestoreRevision(chunk.Chunk, chunk.Revision);
        }

        // Templates must be bound to the staged inventory and revisions, the shared allocator, and
        // the same backend that will apply the chunks.
        VoxelTemplateAuthority? stagedTemplates = null;
        if (abilityImage.Templates is { } templates)
        {
            stagedTemplates = templateFactory!(
                stagedInventory,
                stagedRevisions);
            if (stagedTemplates is null
                || !stagedTemplates.IsBoundTo(
                    stagedInventory,
                    templateAllocator!,
                    stagedRevisions,
                    backend))
            {
                throw new InvalidOperationException(
                    "Template restore must use staged inventory/revisions and the shared allocator/backend.");
            }
            stagedTemplates.RestoreCheckpoint(
                templates,
                reservedEntityHighWaterMark);
        }

        // The core result is built first. The sections below attach to it as properties and can
        // still throw before the backend is touched.
        OfflineGameplayRestoreResult result = new(
            worldImage,
            stagedInventory,
            stagedEquipment,
            stagedProgression,
            stagedFarming,
            stagedGathering,
            stagedRevisions,
            abilityRestore,
            stagedCreatures,
            stagedProjectiles,
            stagedAttachments,
            stagedDrops,
            stagedTemplates);
        // The capture time is stored alongside the staged workstations.
        if (abilityImage.Workstations is { } workstations)
        {
            if (dropItems is null || dropLayout is null)
                throw new InvalidOperationException("Workstation restore requires the active item catalog and world grid.");
            result.Workstations = WorkstationPersistence.StageRestore(
                workstations, definitions.Content, dropItems, dropLayout);
            result.WorkstationsCapturedUnixSeconds = abilityImage.Workstations.CapturedUnixSeconds;
        }
        // Structures are kept as saved, once their grid edge matches the active layout and every
        // dimension they name resolves to a Dimension declaration. For example, a key that
        // resolves to a non-dimension kind throws.
        if (abilityImage.Structures is { } structures)
        {
            if (dropLayout is null)
                throw new InvalidOperationException("Structure placement restore requires the active world grid.");
            if (structures.ChunkEdge != dropLayout.ChunkEdge)
                throw new InvalidOperationException("Structure placement grid mismatch.");
            for (int i = 0; i < structures.Dimensions.Count; i++)
            {
                if (!definitions.Content.TryResolve(
                        structures.Dimensions[i].Dimension, out ContentHandle dimHandle)
                    || definitions.Content.GetDeclaration(dimHandle).Kind != ContentKind.Dimension)
                    throw new InvalidOperationException(
                        "A placed structure stands in a dimension the active registry does not have.");
            }
            result.Structures = structures;
        }
        // Household containers are staged against the catalog and grid, and the saved respawn
        // anchor is carried on unchanged.
        if (abilityImage.Household is { } household)
        {
            if (dropItems is null || dropLayout is null)
                throw new InvalidOperationException("Household restore requires the active item catalog and world grid.");
            if (household.ChunkEdge != dropLayout.ChunkEdge)
                throw new InvalidOperationException("Household grid mismatch.");
            result.Containers = HouseholdPersistence.StageContainers(
                household, definitions.Content, dropItems, dropLayout);
            result.RespawnAnchor = household.Respawn;
        }
        // Appearance is copied through without validation, whatever value the image holds.
        result.Appearance = abilityImage.Appearance;

        // With no chunks the backend is never prepared or applied, even when validateOnly is
        // false. Its identity and readiness were still checked earlier.
        if (restoreChunks.Length == 0)
            return result;

        // Any exception from prepare is wrapped as an IoFailure save exception, and a partially
        // produced mutation is disposed first.
        IPreparedVoxelMutation? prepared = null;
        VoxelBackendResult prepare;
        try
        {
            prepare = backend.TryPrepareSnapshotRestore(restoreChunks, out prepared);
        }
        catch (Exception exception)
        {
            prepared?.Dispose();
            throw BackendException("prepare", exception);
        }

        // A reported success with no mutation counts as a rejection too; missingMutation selects
        // the message that describes that case.
        if (!prepare.IsSuccess || prepared is null)
        {
            prepared?.Dispose();
            throw BackendRejection("prepare", prepare, missingMutation: prepared is null);
        }

        // The using block disposes the prepared mutation on every exit: the validate-only return,
        // apply failure and normal completion.
        using (prepared)
        {
            if (validateOnly)
                return result;

            VoxelBackendResult applied;
            try
            {
                // An exception thrown by Apply is wrapped as an IoFailure carrying the original
                // exception.
                applied = prepared.Apply();
            }
            catch (Exception exception)
            {
                throw BackendException("apply", exception);
            }

            if (!applied.IsSuccess)
                throw BackendRejection("apply", applied, missingMutation: false);

            // Complete is reached only after a successful Apply; disposal follows when the using
            // block ends.
            prepared.Complete();
        }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order: world, inventory, progression, ability, backend mapping hash,
    /// backend content hash, then readiness. The first failure throws, so later mismatches go
    /// unreported.
    /// </summary>
    private static void ValidateContentIdentity(
        WorldSaveImage world,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        AbilitySaveImage ability,
        ActiveWorldPackSet definitions,
        IChunkSnapshotRestoreBackend backend,
        WorldId expectedWorldId)
    {
        ContentKey expectedKey = definitions.RootManifest.Id;
        SemanticVersion expectedVersion = definitions.RootManifest.Version;
        Hash256 expectedPackSet = definitions.PackSetHash;
        FrozenContentRegistry expectedRegistry = definitions.Content;

        // Schema version 7 goes through generation-aware validation, which needs a valid
        // expectedWorldId and throws from inside the conditional when it is missing. Every other
        // schema version is checked from its header alone.
        WorldSaveCompatibilityError worldError = world.Header.SchemaVersion == 7
            ? (expectedWorldId.IsValid
                ? WorldSaveCompatibility.ValidateGenerationAware(
                    world,
                    expectedWorldId,
                    expectedKey,
                    expectedVersion,
                    expectedPackSet,
                    expectedRegistry)
                : throw Incompatible("world", "GenerationWorldExpectationMissing"))
            : WorldSaveCompatibility.Validate(
                world.Header,
                expectedKey,
                expectedVersion,
                expectedPackSet,
                expectedRegistry);
        if (worldError != WorldSaveCompatibilityError.None)
            throw Incompatible("world", worldError.ToString());

        InventorySaveCompatibilityError inventoryError =
            InventorySaveCompatibility.Validate(
                inventory.Header,
                expectedKey,
                expectedVersion,
                expectedPackSet,
                expectedRegistry);
        if (inventoryError != InventorySaveCompatibilityError.None)
            throw Incompatible("inventory", inventoryError.ToString());

        ProgressionSaveCompatibilityError progressionError =
            ProgressionSaveCompatibility.Validate(
                progression,
                expectedKey,
                expectedVersion,
                expectedPackSet,
                expectedRegistry);
        if (progressionError != ProgressionSaveCompatibilityError.None)
            throw Incompatible("progression", progressionError.ToString());

        AbilitySaveCompatibilityError abilityError =
            AbilitySaveCompatibility.Validate(
                ability,
                expectedKey,
                expectedVersion,
                expectedPackSet,
                expectedRegistry,
                definitions);
        if (abilityError != AbilitySaveCompatibilityError.None)
            throw Incompatible("ability", abilityError.ToString());

        // The backend must use the same content mapping and content as the active registry, or its
        // chunk payloads would be read against different content.
        if (backend.ContentMappingHash != expectedRegistry.MappingHash)
            throw Incompatible("backend", "MappingMismatch");

        if (backend.ContentHash != expectedRegistry.ContentHash)
            throw Incompatible("backend", "ContentMismatch");

        // Readiness is checked last and reported as an IoFailure, not as an InvalidFormat
        // incompatibility.
        if (!backend.IsReady)
            throw new WorldSaveException(
                WorldSaveError.IoFailure,
                "Chunk snapshot restore backend is not ready.");
    }

    /// <summary>
    /// Linear scan that stops at the first actor with an owner position; an empty list yields
    /// false.
    /// </summary>
    private static bool HasOwnerPositions(
        IReadOnlyList<AbilityActorSaveState> actors)
    {
        for (int i = 0; i < actors.Count; i++)
        {
            if (actors[i].OwnerPosition.HasValue)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Same scan as the owner helper, testing agent positions instead.
    /// </summary>
    private static bool HasAgentPositions(
        IReadOnlyList<AbilityActorSaveState> actors)
    {
        for (int i = 0; i < actors.Count; i++)
        {
            if (actors[i].AgentPosition.HasValue)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True as soon as any actor carries creature state, which sends the whole restore down the
    /// creature staging path.
    /// </summary>
    private static bool HasCreatures(
        IReadOnlyList<AbilityActorSaveState> actors)
    {
        for (int i = 0; i < actors.Count; i++)
        {
            if (actors[i].Creature is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds every chunk with a fresh payload copy, keeping coordinate, revision and flags, and
    /// also copies crops and gathering nodes. A count of zero uses the shared empty array.
    /// </summary>
    private static WorldSaveImage CopyWorldImage(WorldSaveImage source)
    {
        int chunkCount = source.Chunks.Count;
        WorldChunkSnapshot[] chunks = chunkCount == 0
            ? Array.Empty<WorldChunkSnapshot>()
            : new WorldChunkSnapshot[chunkCount];

        for (int i = 0; i < chunkCount; i++)
        {
            WorldChunkSnapshot sourceChunk = source.Chunks[i];
            chunks[i] = new WorldChunkSnapshot(
                sourceChunk.Chunk,
                sourceChunk.Revision,
                sourceChunk.Flags,
                sourceChunk.CopyPayload());
        }

        // Provenance is carried over only when the source has it, by choosing the matching
        // constructor.
        return source.HasGenerationProvenance
            ? new WorldSaveImage(
                source.Header,
                source.GenerationProvenance!,
                chunks,
                CopyCrops(source),
                CopyGatheringNodes(source))
            : new WorldSaveImage(
                source.Header,
                chunks,
                CopyCrops(source),
                CopyGatheringNodes(source));
    }

    /// <summary>
    /// Builds new crop records field by field, so later farming changes do not reach the caller's
    /// image.
    /// </summary>
    private static CropState[] CopyCrops(WorldSaveImage source)
    {
        int count = source.Crops.Count;
        if (count == 0)
            return Array.Empty<CropState>();

        CropState[] copy = new CropState[count];
        for (int i = 0; i < count; i++)
        {
            CropState crop = source.Crops[i];
            copy[i] = new CropState(
                crop.Id,
                crop.Owner,
                crop.Address,
                crop.Crop,
                crop.Stage,
                crop.StageStartedTick,
                crop.CareAccepted,
                crop.Quality,
                crop.CareCount,
                crop.WorkOrderId,
                crop.AcceptedCareInStage);
        }

        return copy;
    }

    /// <summary>
    /// Builds new gathering node records field by field, keeping stock, respawn tick, claim owner
    /// and reservation expiry.
    /// </summary>
    private static GatheringNodeSaveState[] CopyGatheringNodes(WorldSaveImage source)
    {
        int count = source.GatheringNodes.Count;
        if (count == 0)
            return Array.Empty<GatheringNodeSaveState>();

        GatheringNodeSaveState[] copy = new GatheringNodeSaveState[count];
        for (int i = 0; i < count; i++)
        {
            GatheringNodeSaveState node = source.GatheringNodes[i];
            copy[i] = new GatheringNodeSaveState(
                node.Id,
                node.DefinitionKey,
                node.Address,
                node.CurrentStock,
                node.NextRespawnTick,
                node.ClaimedOwner,
                node.ReservationExpiryTick);
        }

        return copy;
    }

    /// <summary>
    /// Gives InvalidFormat errors a uniform message; for example, bundle "backend" with reason
    /// "MappingMismatch" reads "Offline gameplay restore backend content identity is incompatible:
    /// MappingMismatch."
    /// </summary>
    private static WorldSaveException Incompatible(
        string bundle,
        string reason)
    {
        return new WorldSaveException(
            WorldSaveError.InvalidFormat,
            "Offline gameplay restore " + bundle
            + " content identity is incompatible: " + reason + ".");
    }

    /// <summary>
    /// When prepare reports success but gives no mutation, the detail names that case; otherwise it
    /// is the backend code and message, as in "Chunk snapshot restore apply failed: code: message."
    /// </summary>
    private static WorldSaveException BackendRejection(
        string phase,
        VoxelBackendResult result,
        bool missingMutation)
    {
        string detail = missingMutation && result.IsSuccess
            ? "success without a prepared mutation"
            : $"{result.Code}: {result.Message}";

        return new WorldSaveException(
            WorldSaveError.IoFailure,
            "Chunk snapshot restore " + phase + " failed: " + detail + ".");
    }

    /// <summary>
    /// Keeps the backend's exception as the inner exception and reports it under the phase that
    /// threw.
    /// </summary>
    private static WorldSaveException BackendException(
        string phase,
        Exception exception)
    {
        return new WorldSaveException(
            WorldSaveError.IoFailure,
            "Chunk snapshot restore " + phase + " failed.",
            exception);
    }
}
