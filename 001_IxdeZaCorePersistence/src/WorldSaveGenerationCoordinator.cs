/*
 * Saves and restores one world as four bundle files (world, inventory, progression, ability) bound
 * together by a generation manifest at basePath + ".wnsave". A save captures the stores, writes
 * every bundle into the slot the current manifest does not use, and reads each one back. It then
 * publishes a manifest holding the next generation number and each bundle's length and hash, and
 * only after that commits the world capture. Restore tries the manifest and then its ".bak" copy,
 * checking every bundle's length, hash and content contract before applying anything.
 * OfflineWorldSaveService.IsOwnedMode picks between a legacy path decoded here and an owned path
 * delegated to that service.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    /// <summary>
    /// Atomically publishes matching world, inventory, and progression bundles.
    /// The sidecar-owning generation manifest is the only source of truth.
    /// </summary>
    public sealed class WorldSaveGenerationCoordinator
    {
        /// <summary>
        /// Every manifest and bundle existence check, legacy read and legacy write goes through
        /// this file system; owned mode also passes it to RequireOwnedCoordinatorSink so the world
        /// service is tied to the same sink.
        /// </summary>
        private readonly IAtomicFileSystem _fileSystem;
        /// <summary>
        /// Decides the mode through IsOwnedMode. In owned mode it does all bundle reads, writes,
        /// manifest publishing and restore commits; in legacy mode it prepares and commits world
        /// captures and restores.
        /// </summary>
        private readonly OfflineWorldSaveService _worldSaves;
        /// <summary>
        /// Used only on legacy paths, to capture inventory images when saving and to commit
        /// inventory packages when restoring.
        /// </summary>
        private readonly InventoryPersistenceService _inventorySaves;
        /// <summary>
        /// Built by the constructor rather than injected, so every coordinator has its own
        /// progression capture and restore service.
        /// </summary>
        private readonly ProgressionPersistenceService _progressionSaves;
        /// <summary>
        /// Built by the constructor. It supplies empty ability images when no ability authority is
        /// given, captures ability state on legacy saves, and commits ability packages on restore.
        /// </summary>
        private readonly AbilityPersistenceService _abilitySaves;
        /// <summary>
        /// Checked against basePath at the start of every save, prepare and single-call restore,
        /// before any manifest is read.
        /// </summary>
        private readonly SaveFamilyGuard _familyGuard;

        /// <summary>
        /// The three injected services must be non-null. The progression, ability and family-guard
        /// helpers are created here, and the guard shares the injected file system.
        /// </summary>
        public WorldSaveGenerationCoordinator(
            IAtomicFileSystem fileSystem,
            OfflineWorldSaveService worldSaves,
            InventoryPersistenceService inventorySaves)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _worldSaves = worldSaves ?? throw new ArgumentNullException(nameof(worldSaves));
            _inventorySaves = inventorySaves ?? throw new ArgumentNullException(nameof(inventorySaves));
            _progressionSaves = new ProgressionPersistenceService();
            _abilitySaves = new AbilityPersistenceService();
            _familyGuard = new SaveFamilyGuard(fileSystem);
        }

        /// <summary>
        /// Generation of the last successful save or restore. It changes only after a save
        /// publishes its manifest and commits, or after a restore is prepared or committed; it
        /// stays unchanged when an operation throws.
        /// </summary>
        public ulong LastGeneration { get; private set; }

        /// <summary>
        /// Save without ability state, for callers that have no ability authority. Every
        /// ability-related argument is passed on as null or zero, and no generation provenance is
        /// recorded. In owned mode the caller must pass flags explicitly, because the default
        /// combination is rejected there.
        /// </summary>
        public ulong Save(
            string basePath,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null)
        {
            // Named arguments make it clear which slots stay empty. The null abilities sends
            // SaveInternal to the empty-ability encoding in both modes.
            return SaveInternal(
                basePath,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content,
                backend,
                revisions,
                inventories,
                progressions,
                definitions: null,
                abilities: null,
                abilityTick: 0,
                flags,
                formulaAuthority: null,
                loadoutStore: null,
                equipmentStore,
                gatheringAuthority,
                projectiles: null,
                attachments: null,
                drops: null,
                creatures: null,
                creatureOwner: default,
                admittedAgents: null,
                templates: null,
                templateAllocator: null,
                generationProvenance: default,
                hasGenerationProvenance: false,
                farmingAuthority);
        }

        /// <summary>
        /// Save with ability state. Definitions and abilities are mandatory here, while the
        /// projectile, attachment, drop, creature, agent and template authorities stay optional.
        /// Leaving one out can still fail if the previous generation persisted that kind of state.
        /// </summary>
        public ulong Save(
            string basePath,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong abilityTick,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            TimedProjectileItemAuthority projectiles = null,
            SurfaceAttachmentAuthority attachments = null,
            DroppedItemCheckpoint drops = null,
            CreatureInteractionAuthority creatures = null,
            EntityId creatureOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            VoxelTemplateAuthority templates = null,
            IEntityIdAllocator templateAllocator = null,
            FarmingAuthority farmingAuthority = null)
        {
            // Both are checked before SaveInternal so this overload always writes a real ability
            // bundle rather than the empty one.
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            return SaveInternal(
                basePath,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content,
                backend,
                revisions,
                inventories,
                progressions,
                definitions,
                abilities,
                abilityTick,
                flags,
                formulaAuthority,
                loadoutStore,
                equipmentStore,
                gatheringAuthority,
                projectiles,
                attachments,
                drops,
                creatures,
                creatureOwner,
                admittedAgents,
                templates,
                templateAllocator,
                default,
                false,
                farmingAuthority);
        }

        /// <summary>
        /// Same as the first Save, except that the world bundle records generationProvenance and
        /// the provenance flag is set, so SaveInternal validates it and resolves its template
        /// first.
        /// </summary>
        public ulong SaveGenerationAware(
            string basePath,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null)
        {
            // Arguments are positional here, so their order must follow SaveInternal's parameter
            // list exactly: the two nulls and zero after progressions are definitions, abilities
            // and abilityTick, and the generation provenance comes just before the true flag.
            return SaveInternal(
                basePath,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content,
                backend,
                revisions,
                inventories,
                progressions,
                null,
                null,
                0,
                flags,
                null,
                null,
                equipmentStore,
                gatheringAuthority,
                null,
                null,
                null,
                null,
                default,
                null,
                null,
                null,
                generationProvenance,
                true,
                farmingAuthority);
        }

        /// <summary>
        /// Generation-aware variant of the ability-bearing Save. Its farmingAuthority parameter
        /// sits before projectiles, unlike the non-generation overload, but SaveInternal receives
        /// it in its usual last position.
        /// </summary>
        public ulong SaveGenerationAware(
            string basePath,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            WorldGenerationProvenance generationProvenance,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong abilityTick,
            ChunkPayloadFlags flags = ChunkPayloadFlags.VoxelProperties | ChunkPayloadFlags.MicroVoxels,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null,
            TimedProjectileItemAuthority projectiles = null,
            SurfaceAttachmentAuthority attachments = null,
            DroppedItemCheckpoint drops = null,
            CreatureInteractionAuthority creatures = null,
            EntityId creatureOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            VoxelTemplateAuthority templates = null,
            IEntityIdAllocator templateAllocator = null)
        {
            // Same mandatory pair as the other ability overload; the provenance itself is checked
            // later inside SaveInternal.
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            return SaveInternal(
                basePath,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content,
                backend,
                revisions,
                inventories,
                progressions,
                definitions,
                abilities,
                abilityTick,
                flags,
                formulaAuthority,
                loadoutStore,
                equipmentStore,
                gatheringAuthority,
                projectiles,
                attachments,
                drops,
                creatures,
                creatureOwner,
                admittedAgents,
                templates,
                templateAllocator,
                generationProvenance,
                true,
                farmingAuthority);
        }

        /// <summary>
        /// Performs one coordinated save and returns the new generation number. Steps in order:
        /// enter chunk admission, validate arguments, reserve templates, load the previous
        /// generation, and refuse to drop any state kind that generation held. Next it captures and
        /// encodes the four bundles, writes them to the other slot, publishes the manifest, and
        /// commits the capture. Any throw before the manifest is published leaves the previous
        /// manifest in place, because only the inactive slot was touched.
        /// </summary>
        private ulong SaveInternal(
            string basePath,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong abilityTick,
            ChunkPayloadFlags flags,
            AbilityFormulaAuthority formulaAuthority,
            AbilityLoadoutStore loadoutStore,
            EquipmentStore equipmentStore,
            GatheringAuthority gatheringAuthority,
            TimedProjectileItemAuthority projectiles = null,
            SurfaceAttachmentAuthority attachments = null,
            DroppedItemCheckpoint drops = null,
            CreatureInteractionAuthority creatures = null,
            EntityId creatureOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            VoxelTemplateAuthority templates = null,
            IEntityIdAllocator templateAllocator = null,
            WorldGenerationProvenance generationProvenance = default,
            bool hasGenerationProvenance = false,
            FarmingAuthority farmingAuthority = null)
        {
            // Checked before admission because EnterRevisionAdmission needs a store to enter; the
            // remaining arguments are validated inside the admission scope.
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            // Read once, so a single save never mixes owned and legacy steps.
            var ownedMode = _worldSaves.IsOwnedMode;
            if (ownedMode)
            {
                // Owned mode requires the world service to be bound to this coordinator's file
                // system before anything is written.
                _worldSaves.RequireOwnedCoordinatorSink(_fileSystem);
                // The public overloads default flags to VoxelProperties | MicroVoxels, so an
                // owned-mode save succeeds only when the caller passes ChunkPayloadFlags.None
                // explicitly.
                if (flags != ChunkPayloadFlags.None)
                    throw new NotSupportedException("Owned save generation currently supports ChunkPayloadFlags.None.");
            }
            // Holds chunk-mutation admission for the whole save, so the captured chunks, revisions
            // and the later commit all see one state. In owned mode a funded directory store gets
            // a default scope instead of entering a mutation.
            using (var admission = EnterRevisionAdmission(revisions, ownedMode))
            {
                ValidateArguments(basePath, content, backend, revisions, inventories, progressions);
                // Provenance is checked only when a generation-aware overload asked for it; the
                // other overloads pass the default value, which is never inspected.
                if (hasGenerationProvenance)
                {
                    if (!generationProvenance.IsValid)
                        throw new ArgumentException("Valid generation provenance is required.", nameof(generationProvenance));
                    // Resolves the provenance against the current content before any capture; if
                    // it cannot be resolved, the save fails with nothing written.
                    generationProvenance.ResolveTemplate(content);
                }
                // Reserves template mutations for the whole capture and publish. When templates is
                // null the helper returns null, and a using statement over a null resource simply
                // skips disposal.
                using (ReserveTemplatesForSave(templates, templateAllocator, inventories, revisions, backend))
                {
                    // Turns the admitted agents into an array once; the reassigned parameter means
                    // every later check and capture reads that same array.
                    var admittedArray = admittedAgents == null
                        ? null : AbilityActorSaveState.CopyToArray(admittedAgents);
                    admittedAgents = admittedArray;
                    // An attachment authority bound to a different inventory store would capture
                    // attachments whose holders are missing from the inventory bundle.
                    if (attachments != null && !attachments.IsBoundTo(inventories))
                        throw new ArgumentException("Attachment save requires the same inventory store.", nameof(attachments));
                    // Projectiles must share both the actor store and the inventory store with
                    // this save. A null abilities passed here still reaches IsBoundTo when
                    // projectiles is non-null.
                    if (projectiles != null && !projectiles.IsBoundTo(abilities, inventories))
                        throw new ArgumentException("Projectile save requires the same actor and inventory stores.", nameof(projectiles));
                    // Runs the family guard before the manifest is inspected, so a blocked
                    // basePath fails without any read or write.
                    _familyGuard.ThrowIfLegacyAccessIsUnsafe(basePath);
                    var manifestPath = GetManifestPath(basePath);
                    // Records whether any manifest exists before recovery. It separates a first
                    // save (nothing exists) from a damaged or incompatible save (something exists
                    // but fails to load).
                    var sourceRootExists = _fileSystem.Exists(manifestPath)
                        || _fileSystem.Exists(manifestPath + ".bak");
                    // Loads the previous generation from the current manifest, falling back to
                    // ".bak". In owned mode only metadata is read (the metaOnly argument equals
                    // ownedMode); in legacy mode the full package is decoded. Provenance-aware
                    // validation and the expected world ID apply only when this save carries
                    // provenance.
                    var recovered = TryLoadRecoverableMeta(
                        basePath,
                        gamePackId,
                        gamePackVersion,
                        packSetHash,
                        content,
                        definitions,
                        ownedMode,
                        ownedMode,
                        hasGenerationProvenance,
                        hasGenerationProvenance ? generationProvenance.WorldId : default,
                        out var legacyPackage,
                        out var ownedPackage,
                        out var ownedMeta,
                        out var sourceRootIncompatible,
                        out var sourceMetaFailure);
                    // The previous manifest supplies the generation and slot that the new ones are
                    // derived from. When recovery failed it is default, but it is then read only
                    // if recovered is true.
                    var previousManifest = ownedMode
                        ? (ownedMeta.HasValue ? ownedMeta.Manifest : default)
                        : (legacyPackage != null ? legacyPackage.Manifest : default);
                    // Summarises what state kinds the previous generation persisted: agent actors,
                    // creatures, drops, attachments, templates, projectiles, workstations,
                    // structures. The guards below compare this with the authorities passed to
                    // this save.
                    var previousAbilityMeta = recovered
                        ? (
                            ownedMode
                                ? ownedMeta.AbilityMeta
                                : AbilitySaveCodec.AbilitySaveStructureSummary.FromImage(legacyPackage.Ability.Image))
                        : default(AbilitySaveCodec.AbilitySaveStructureSummary);
                    // A previous generation with creature mappings cannot be overwritten by a save
                    // that has no creature authority, because the new bundle would silently lose
                    // those mappings.
                    if (recovered && creatures == null && previousAbilityMeta.HasCreatures)
                    {
                        throw new InvalidOperationException(
                            "Cannot discard persisted creature mappings without their authority.");
                    }
                    if (recovered)
                    {
                        // Every agent actor from the previous generation must appear in the
                        // admitted set. With no admitted set, ContainsEntityId returns false, so
                        // any persisted agent makes the save throw.
                        for (var i = 0; i < previousAbilityMeta.AgentActors.Length; i++)
                        {
                            if (!ContainsEntityId(admittedArray, previousAbilityMeta.AgentActors[i]))
                                throw new InvalidOperationException(
                                    "Cannot discard a persisted agent; capture its admitted current state.");
                        }
                    }
                    // Workstation and structure checkpoints are never captured by this
                    // coordinator, so a previous generation holding either always stops the save
                    // here, whatever authorities are passed.
                    if (recovered && previousAbilityMeta.HasWorkstations)
                        throw new InvalidOperationException(
                            "Cannot discard a workstation checkpoint; save through the coordinated " +
                            "gameplay lifecycle, which captures it.");
                    if (recovered && previousAbilityMeta.HasStructures)
                        throw new InvalidOperationException(
                            "Cannot discard a structure placement checkpoint; save through the coordinated " +
                            "gameplay lifecycle, which captures it.");
                    // Each of these four kinds may be re-saved only when its authority is
                    // supplied. A drop checkpoint that is now empty must still be passed in so the
                    // empty state gets written.
                    if (recovered && previousAbilityMeta.HasDrops && drops == null)
                        throw new InvalidOperationException(
                            "Cannot discard a drop checkpoint; capture its current state, including empty state.");
                    if (recovered && previousAbilityMeta.HasAttachments && attachments == null)
                        throw new InvalidOperationException(
                            "Cannot discard an attachment checkpoint without its authority.");
                    if (recovered && previousAbilityMeta.HasTemplates && templates == null)
                        throw new InvalidOperationException(
                            "Cannot discard a template checkpoint without its authority.");
                    if (recovered && previousAbilityMeta.HasProjectiles && projectiles == null)
                        throw new InvalidOperationException(
                            "Cannot overwrite projectile state without its authority; use the coordinated gameplay lifecycle.");
                    // Nothing recovered while a manifest exists means the save is damaged or
                    // incompatible. The save refuses to start a new generation 1 over it, and
                    // reports whichever cause TryLoadRecoverableMeta found, together with its last
                    // failure.
                    if (!recovered && sourceRootExists)
                    {
                        throw sourceRootIncompatible
                            ? new SaveGenerationException(
                                SaveGenerationError.IncompatibleContent,
                                "The existing save generation belongs to an incompatible WorldPack or content contract.",
                                sourceMetaFailure)
                            : new SaveGenerationException(
                                SaveGenerationError.NoRecoverableGeneration,
                                "A save manifest exists but no generation is recoverable.",
                                sourceMetaFailure);
                    }
                    // First save is generation 1; otherwise previous + 1, for example 7 becomes 8.
                    // NextGeneration throws instead of wrapping at ulong.MaxValue.
                    var generation = recovered
                        ? NextGeneration(previousManifest.Generation)
                        : 1UL;
                    // Alternates slots, so the new bundles never overwrite the files the current
                    // manifest points to. Previous slot 0 gives 1, previous slot 1 gives 0, and a
                    // first save uses slot 0.
                    var slot = recovered ? checked((byte)(1 - previousManifest.Slot)) : (byte)0;
                    // Legacy mode captures images here so agent-join validation can inspect them;
                    // owned mode encodes straight from the stores later and leaves these images
                    // null.
                    var inventoryImage = ownedMode
                        ? null
                        : _inventorySaves.Capture(
                        gamePackId,
                        gamePackVersion,
                        packSetHash,
                        content,
                        inventories,
                        equipmentStore);
                    var progressionImage = ownedMode
                        ? null
                        : _progressionSaves.Capture(
                        gamePackId,
                        gamePackVersion,
                        packSetHash,
                        content,
                        progressions);
                    // These stay null on the paths that don't produce them. The three checkpoint
                    // outputs are filled only by the owned EncodeFromAuthorities call and are then
                    // checked against the stores before the inventory and progression bytes are
                    // encoded.
                    AbilitySaveImage abilityImage = null;
                    byte[] abilityBytes = null;
                    VoxelTemplateCheckpoint templateCheckpoint = null;
                    HashSet<EntityId> checkpointSupporters = null;
                    SurfaceAttachmentCheckpoint attachmentCheckpoint = null;
                    if (ownedMode)
                    {
                        // Without an ability authority the ability bundle is the empty encoding
                        // for this content contract.
                        if (abilities == null)
                        {
                            // Admitted agents still have to fit the creature owner's scope, so
                            // they are checked against an empty captured image even though no
                            // ability state will be saved.
                            if (admittedAgents != null && admittedAgents.Count != 0)
                                CreatureAbilityPersistence.ValidateOwnerScope(
                                    _abilitySaves.CaptureEmpty(
                                        gamePackId,
                                        gamePackVersion,
                                        packSetHash,
                                        content),
                                    creatureOwner,
                                    admittedAgents);
                            // Encodes the empty bundle directly instead of encoding the empty
                            // image used for the check just above.
                            abilityBytes = AbilitySaveCodec.EncodeEmpty(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content);
                        }
                        else
                        {
                            // Encodes ability state straight from the live authorities and
                            // returns, through its out parameters, the template checkpoint, its
                            // supporter set and the attachment checkpoint for the later join
                            // check.
                            abilityBytes = AbilitySaveCodec.EncodeFromAuthorities(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                definitions,
                                abilities,
                                abilityTick,
                                formulaAuthority,
                                loadoutStore,
                                projectiles,
                                attachments,
                                drops,
                                creatures,
                                creatureOwner,
                                admittedAgents,
                                templates,
                                inventories,
                                progressions,
                                out templateCheckpoint,
                                out checkpointSupporters,
                                out attachmentCheckpoint);
                        }
                    }
                    else
                    {
                        // Picks the legacy capture: an empty image without abilities, the
                        // creature-aware capture when a creature authority exists, and otherwise
                        // the plain ability capture with the optional authorities passed by name.
                        abilityImage = abilities == null
                            ? _abilitySaves.CaptureEmpty(gamePackId, gamePackVersion, packSetHash, content)
                            : creatures != null
                                ? CreatureAbilityPersistence.Capture(
                                definitions,
                                creatureOwner,
                                abilities,
                                creatures,
                                abilityTick,
                                formulaAuthority,
                                loadoutStore,
                                projectiles,
                                attachments,
                                drops,
                                admittedAgents,
                                templates)
                                : _abilitySaves.Capture(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                definitions,
                                abilities,
                                abilityTick,
                                formulaAuthority: formulaAuthority,
                                loadoutStore: loadoutStore,
                                projectiles: projectiles,
                                attachments: attachments,
                                drops: drops,
                                templates: templates);
                        // Without a creature authority, admitted agents' positions are added to
                        // the image afterwards; the creature-aware capture is given admittedAgents
                        // directly and is not followed by this step.
                        if (creatures == null && admittedAgents != null && admittedAgents.Count != 0)
                            abilityImage = CreatureAbilityPersistence.CaptureAgentPositions(
                                abilityImage,
                                abilities,
                                creatureOwner,
                                admittedAgents);
                        // Runs when the image carries any agent pose or any agent was admitted,
                        // checking that the agents join consistently with the inventory and
                        // progression images about to be saved.
                        if (HasPersistedAgentPoses(abilityImage)
                            || (admittedAgents != null && admittedAgents.Count != 0))
                            CreatureAbilityPersistence.ValidateAgentJoins(
                                abilityImage,
                                inventoryImage,
                                progressionImage,
                                creatureOwner,
                                admittedAgents);
                    }
                    // Only one of these is used per save: worldBytes and worldCapture in legacy
                    // mode, ownedCapture in owned mode.
                    byte[] worldBytes = null;
                    WorldSaveCapturePackage worldCapture = null;
                    OfflineWorldSaveService.OwnedCaptureView ownedCapture = default;
                    if (ownedMode)
                    {
                        // Prepares the owned world capture. It must be disposed, which the finally
                        // block below does once it has been created.
                        ownedCapture = hasGenerationProvenance
                            ? _worldSaves.PrepareOwnedGenerationAwareCapture(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                generationProvenance,
                                backend,
                                revisions,
                                farmingAuthority,
                                gatheringAuthority,
                                flags,
                                CancellationToken.None)
                            : _worldSaves.PrepareOwnedCapture(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                backend,
                                revisions,
                                farmingAuthority,
                                gatheringAuthority,
                                flags,
                                CancellationToken.None);
                    }
                    // Opens the region whose finally disposes the owned capture; a throw from the
                    // preparation above never reaches it.
                    try
                    {
                    byte[] inventoryBytes;
                    byte[] progressionBytes;
                    if (ownedMode)
                    {
                        // Checks the template checkpoint's entity joins against the live stores
                        // and the world service's candidate capture before inventory and
                        // progression are encoded from those stores.
                        if (templateCheckpoint != null)
                            VoxelTemplatePersistence.ValidateJoinsForOwnedWorldFromStores(
                                templateCheckpoint,
                                checkpointSupporters,
                                attachmentCheckpoint,
                                drops,
                                inventories,
                                equipmentStore,
                                progressions,
                                _worldSaves,
                                useCandidate: true);
                        // Owned mode encodes inventory and progression straight from the stores,
                        // not from captured images.
                        inventoryBytes = InventorySaveCodec.EncodeFromStores(
                            gamePackId,
                            gamePackVersion,
                            packSetHash,
                            content,
                            inventories,
                            equipmentStore);
                        progressionBytes = ProgressionSaveCodec.EncodeFromStore(
                            gamePackId,
                            gamePackVersion,
                            packSetHash,
                            content,
                            progressions);
                    }
                    else
                    {
                        // Legacy world capture. Its image is rebuilt below with crops and
                        // gathering nodes, and the capture object itself is what CommitCapture
                        // receives after the manifest is published.
                        worldCapture = hasGenerationProvenance
                            ? _worldSaves.PrepareGenerationAwareCapture(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                generationProvenance,
                                backend,
                                revisions,
                                flags)
                            : _worldSaves.PrepareCapture(
                                gamePackId,
                                gamePackVersion,
                                packSetHash,
                                content,
                                backend,
                                revisions,
                                flags);
                        // Gathering node states are captured for the world bundle alongside the
                        // chunks.
                        var nodeStates = GatheringNodeSavePersistence.Capture(gatheringAuthority, content);
                        // Without a farming authority the crops already in the captured image are
                        // kept. Otherwise the live crops are copied and sorted by Id, so the same
                        // crops always produce the same bytes.
                        IReadOnlyList<CropState> cropStates = farmingAuthority == null
                            ? worldCapture.Image.Crops
                            : CopySortedCrops(farmingAuthority.ActiveCrops);
                        // Rebuilds the world image with these crops and nodes, using the
                        // provenance-carrying constructor only when the captured image has
                        // provenance, so provenance is neither lost nor invented.
                        var withCrops = worldCapture.Image.HasGenerationProvenance
                            ? new WorldSaveImage(
                                worldCapture.Image.Header,
                                worldCapture.Image.GenerationProvenance,
                                worldCapture.Image.Chunks,
                                cropStates,
                                nodeStates)
                            : new WorldSaveImage(worldCapture.Image.Header, worldCapture.Image.Chunks, cropStates, nodeStates);
                        // These bytes are what the slot file receives; their length and hash go
                        // into the manifest.
                        worldBytes = WorldSaveCodec.Encode(withCrops);
                        // Validates template entity joins across all four legacy images before
                        // anything is encoded to disk.
                        VoxelTemplatePersistence.ValidateJoins(abilityImage, inventoryImage, progressionImage,
                            withCrops);
                        inventoryBytes = InventorySaveCodec.Encode(inventoryImage);
                        progressionBytes = ProgressionSaveCodec.Encode(progressionImage);
                    }
                    // Owned mode already holds encoded ability bytes; legacy mode encodes its
                    // image only now.
                    var abilityBytesForPublish = ownedMode ? abilityBytes : AbilitySaveCodec.Encode(abilityImage);
                    // Everything from the first slot write up to the manifest publish is treated
                    // as one I/O step, so unexpected exceptions are reported as IoFailure.
                    try
                    {
                        int worldLength;
                        Hash256 worldHash;
                        Hash256 inventoryHash;
                        Hash256 progressionHash;
                        Hash256 abilityHash;
                        if (ownedMode)
                        {
                            // The owned world service writes the world slot file and returns the
                            // length and hash that the manifest must record.
                            _worldSaves.PublishOwnedCoordinatorSlot(
                                GetWorldSlotPath(basePath, slot),
                                ownedCapture,
                                out worldLength,
                                out worldHash);
                            // Each auxiliary bundle is written to the same slot and verified by
                            // the world service, which also returns the hash it wrote.
                            _worldSaves.WriteAndVerifyCoordinatorAuxFile(
                                GetInventorySlotPath(basePath, slot),
                                inventoryBytes,
                                out inventoryHash);
                            _worldSaves.WriteAndVerifyCoordinatorAuxFile(
                                GetProgressionSlotPath(basePath, slot),
                                progressionBytes,
                                out progressionHash);
                            _worldSaves.WriteAndVerifyCoordinatorAuxFile(
                                GetAbilitySlotPath(basePath, slot),
                                abilityBytesForPublish,
                                out abilityHash);
                        }
                        else
                        {
                            // Writes all four bundles to the new slot, each read back and decoded
                            // immediately. Any failure stops the save before the manifest is
                            // touched.
                            WriteAndVerifyWorld(GetWorldSlotPath(basePath, slot), worldBytes);
                            WriteAndVerifyInventory(GetInventorySlotPath(basePath, slot), inventoryBytes);
                            WriteAndVerifyProgression(GetProgressionSlotPath(basePath, slot), progressionBytes);
                            WriteAndVerifyAbility(GetAbilitySlotPath(basePath, slot), abilityBytesForPublish);
                            // The manifest stores the in-memory bytes' length and hash; later
                            // reads compare the files against these values in ReadVerifiedBundle.
                            worldLength = worldBytes.Length;
                            worldHash = Hash256.Compute(worldBytes);
                            inventoryHash = Hash256.Compute(inventoryBytes);
                            progressionHash = Hash256.Compute(progressionBytes);
                            abilityHash = Hash256.Compute(abilityBytesForPublish);
                        }

                        // Builds the manifest for the new generation and slot, with each bundle's
                        // length and hash. Recovery rejects any bundle whose file differs from
                        // these values.
                        var manifest = new SaveGenerationManifest(
                            3,
                            generation,
                            slot,
                            worldLength,
                            worldHash,
                            inventoryBytes.Length,
                            inventoryHash,
                            progressionBytes.Length,
                            progressionHash,
                            abilityBytesForPublish.Length,
                            abilityHash);
                        // The manifest is published last, so readers move to the new slot only
                        // after all four bundles are in place.
                        if (ownedMode)
                            _worldSaves.PublishCoordinatorManifest(
                                GetManifestPath(basePath),
                                manifest);
                        else
                            PublishManifest(GetManifestPath(basePath), manifest);
                    }
                    catch (SaveGenerationException)
                    {
                        // Save-generation errors keep their own code instead of becoming
                        // IoFailure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure during writes or publish is wrapped with the original
                        // as its inner exception.
                        throw new SaveGenerationException(
                            SaveGenerationError.IoFailure,
                            "Coordinated save generation failed.",
                            ex);
                    }

                    // The capture is committed only after the manifest is published; if publishing
                    // throws, the in-memory capture is never committed.
                    if (ownedMode)
                        _worldSaves.CommitOwnedCoordinatorCapture(ownedCapture);
                    else
                        _worldSaves.CommitCapture(worldCapture, revisions);
                    // Set only here, after a successful publish and commit, so a failed save
                    // leaves the previous value.
                    LastGeneration = generation;
                    return generation;
                    }
                    finally
                    {
                        // Releases the owned capture on success and on every failure after it was
                        // prepared.
                        if (ownedMode)
                            ownedCapture.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reserves template mutations for one save and returns the guard that releases them. It
        /// returns null when no template authority is given.
        /// </summary>
        private static IDisposable ReserveTemplatesForSave(
            VoxelTemplateAuthority templates,
            IEntityIdAllocator allocator,
            InventoryStore inventories,
            ChunkRevisionStore revisions,
            IVoxelBackend backend)
        {
            // Null lets the caller's using statement skip disposal.
            if (templates == null) return null;
            // The template authority must be bound to exactly the stores this save captures, and
            // an allocator is required whenever templates are saved.
            if (allocator == null
                || !templates.IsBoundTo(inventories, allocator, revisions, backend))
                throw new ArgumentException(
                    "Template save requires the same inventory, allocator, revisions and backend.");
            // Fails when mutations cannot be reserved, which the message ties to a pending
            // template placement; an ordinary save then publishes nothing.
            if (!templates.TryReserveMutations(out var guard))
                throw new InvalidOperationException(
                    "Ordinary save cannot publish a pending template placement.");
            return guard;
        }

        /// <summary>
        /// Legacy prepare without ability definitions: it decodes and validates a full package
        /// without applying it, and passes it to CommitRestore afterwards.
        /// </summary>
        public bool TryPrepareRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            out CoordinatedRestorePackage package)
        {
            return TryPrepareRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                null,
                out package);
        }

        /// <summary>
        /// Same as the first prepare, but ability compatibility is validated against the given
        /// definitions.
        /// </summary>
        public bool TryPrepareRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            out CoordinatedRestorePackage package)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            return TryPrepareRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                out package);
        }

        /// <summary>
        /// Shared legacy prepare. Owned services are rejected here because their packages come from
        /// the owned prepare methods.
        /// </summary>
        private bool TryPrepareRestoreInternal(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            out CoordinatedRestorePackage package)
        {
            if (_worldSaves.IsOwnedMode)
                throw new NotSupportedException("Owned save service requires TryPrepareOwnedRestore and CommitOwnedRestore.");

            CoordinatedRestorePackage candidate = null;
            // Runs the shared core in legacy mode with no generation-aware validation; the owned
            // out value is discarded.
            var prepared = TryPrepareRestoreCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                false,
                false,
                default,
                out candidate,
                out _);
            package = candidate;
            return prepared;
        }

        /// <summary>
        /// Owned prepare without definitions or an expected world; generation-aware world bundles
        /// are not accepted through this overload.
        /// </summary>
        public bool TryPrepareOwnedRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            out CoordinatedOwnedRestorePackage package)
        {
            return TryPrepareOwnedRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                null,
                false,
                default,
                out package);
        }

        /// <summary>
        /// Owned prepare validated against ability definitions, still without a generation-aware
        /// world.
        /// </summary>
        public bool TryPrepareOwnedRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            out CoordinatedOwnedRestorePackage package)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            return TryPrepareOwnedRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                false,
                default,
                out package);
        }

        /// <summary>
        /// Owned prepare for generation-aware saves; the world bundle must belong to
        /// expectedWorldId.
        /// </summary>
        public bool TryPrepareOwnedRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            WorldId expectedWorldId,
            out CoordinatedOwnedRestorePackage package)
        {
            // Rejects an invalid world ID up front, because generation-aware validation compares
            // the saved world against it.
            if (!expectedWorldId.IsValid)
                throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
            return TryPrepareOwnedRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                null,
                true,
                expectedWorldId,
                out package);
        }

        /// <summary>
        /// Generation-aware owned prepare with ability definitions; the world ID is checked before
        /// definitions.
        /// </summary>
        public bool TryPrepareOwnedRestore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            WorldId expectedWorldId,
            ActiveWorldPackSet definitions,
            out CoordinatedOwnedRestorePackage package)
        {
            if (!expectedWorldId.IsValid)
                throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            return TryPrepareOwnedRestoreInternal(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                true,
                expectedWorldId,
                out package);
        }

        /// <summary>
        /// Shared owned prepare. It requires owned mode and the coordinator sink, then decodes a
        /// full owned package through the core.
        /// </summary>
        private bool TryPrepareOwnedRestoreInternal(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            out CoordinatedOwnedRestorePackage package)
        {
            if (!_worldSaves.IsOwnedMode)
                throw new NotSupportedException("TryPrepareOwnedRestore requires an owned OfflineWorldSaveService.");
            _worldSaves.RequireOwnedCoordinatorSink(_fileSystem);

            CoordinatedRestorePackage ignored = null;
            // Unlike TryRestoreOwned, this path decodes full images (metaOnly false) so the
            // returned package can be committed later; the legacy out value is ignored.
            return TryPrepareRestoreCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                true,
                allowGenerationAware,
                expectedWorldId,
                out ignored,
                out package);
        }

        /// <summary>
        /// Single-call owned restore without ability state. It reads only metadata and then commits
        /// every bundle from its slot file.
        /// </summary>
        public bool TryRestoreOwned(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null)
        {
            return TryRestoreOwnedCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                null,
                false,
                default,
                backend,
                revisions,
                inventories,
                progressions,
                null,
                0,
                null,
                null,
                null,
                null,
                equipmentStore,
                gatheringAuthority,
                default,
                null,
                farmingAuthority);
        }

        /// <summary>
        /// Single-call owned restore with ability state; the ability bundle is committed into the
        /// given authority.
        /// </summary>
        public bool TryRestoreOwned(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            AbilityAuthority abilities,
            ulong abilityTick,
            Func<EntityId, AbilityVector> positionResolver = null,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            EntityId agentOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            FarmingAuthority farmingAuthority = null)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            return TryRestoreOwnedCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                false,
                default,
                backend,
                revisions,
                inventories,
                progressions,
                abilities,
                abilityTick,
                positionResolver,
                formulaAuthority,
                loadoutStore,
                formulaCompileContextProvider,
                equipmentStore,
                gatheringAuthority,
                agentOwner,
                admittedAgents,
                farmingAuthority);
        }

        /// <summary>
        /// Generation-aware single-call restore without ability state.
        /// </summary>
        public bool TryRestoreOwned(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            WorldId expectedWorldId,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null)
        {
            // The expected world ID has to be valid before any file is read.
            if (!expectedWorldId.IsValid)
                throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
            return TryRestoreOwnedCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                null,
                true,
                expectedWorldId,
                backend,
                revisions,
                inventories,
                progressions,
                null,
                0,
                null,
                null,
                null,
                null,
                equipmentStore,
                gatheringAuthority,
                default,
                null,
                farmingAuthority);
        }

        /// <summary>
        /// Generation-aware single-call restore with ability state.
        /// </summary>
        public bool TryRestoreOwned(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            WorldId expectedWorldId,
            ActiveWorldPackSet definitions,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            AbilityAuthority abilities,
            ulong abilityTick,
            Func<EntityId, AbilityVector> positionResolver = null,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            EntityId agentOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            FarmingAuthority farmingAuthority = null)
        {
            if (!expectedWorldId.IsValid)
                throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            return TryRestoreOwnedCore(
                basePath,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions,
                true,
                expectedWorldId,
                backend,
                revisions,
                inventories,
                progressions,
                abilities,
                abilityTick,
                positionResolver,
                formulaAuthority,
                loadoutStore,
                formulaCompileContextProvider,
                equipmentStore,
                gatheringAuthority,
                agentOwner,
                admittedAgents,
                farmingAuthority);
        }

        /// <summary>
        /// Validates the recoverable generation from metadata alone, then commits world, inventory
        /// and progression, ability state when an authority is given, and baseline gathering and
        /// farming. Returns false only when no manifest or backup exists; otherwise it either
        /// restores or throws.
        /// </summary>
        private bool TryRestoreOwnedCore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            AbilityAuthority abilities,
            ulong abilityTick,
            Func<EntityId, AbilityVector> positionResolver,
            AbilityFormulaAuthority formulaAuthority,
            AbilityLoadoutStore loadoutStore,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider,
            EquipmentStore equipmentStore,
            GatheringAuthority gatheringAuthority,
            EntityId agentOwner,
            IReadOnlyCollection<EntityId> admittedAgents,
            FarmingAuthority farmingAuthority)
        {
            // Only an owned world service can read and commit bundles straight from slot files.
            if (!_worldSaves.IsOwnedMode)
                throw new NotSupportedException("TryRestoreOwned requires an owned OfflineWorldSaveService.");
            _worldSaves.RequireOwnedCoordinatorSink(_fileSystem);
            // These checks run before admission is entered, so a bad argument never reserves chunk
            // mutations.
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Save base path is required.", nameof(basePath));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (backend == null) throw new ArgumentNullException(nameof(backend));
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            if (inventories == null) throw new ArgumentNullException(nameof(inventories));
            if (progressions == null) throw new ArgumentNullException(nameof(progressions));

            // Holds admission for the whole restore; a funded directory store gets a default scope
            // instead.
            using (EnterRevisionAdmission(revisions, true))
            {
            // Guards basePath before any manifest is read.
            _familyGuard.ThrowIfLegacyAccessIsUnsafe(basePath);
            // Taken before loading so a missing save (return false) can be told apart from a
            // damaged one (throw).
            var sourceRootExists = _fileSystem.Exists(GetManifestPath(basePath))
                                   || _fileSystem.Exists(GetManifestPath(basePath) + ".bak");
            // Metadata-only load in owned mode: it yields the manifest, the ability structure
            // summary and the inventory and progression owner sets, without decoding full images.
            if (TryLoadRecoverableMeta(
                    basePath,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions,
                    true,
                    true,
                    allowGenerationAware,
                    expectedWorldId,
                    out _,
                    out var ownedPackage,
                    out var ownedMeta,
                    out var incompatible,
                    out var failure))
            {
                // Without an ability authority, the generation may hold no agent actors and no
                // checkpoint kinds, since nothing here could receive them.
                if (abilities == null)
                {
                    ValidateAbilityConstraintsForBaseRestore(ownedMeta.AbilityMeta);
                }
                else if (ownedMeta.AbilityMeta.HasProjectiles
                         || ownedMeta.AbilityMeta.HasAttachments
                         || ownedMeta.AbilityMeta.HasDrops
                         || ownedMeta.AbilityMeta.HasTemplates
                         || ownedMeta.AbilityMeta.HasWorkstations
                         || ownedMeta.AbilityMeta.HasStructures)
                {
                    // Even with an ability authority, this single-call restore refuses any
                    // checkpoint kind.
                    throw new InvalidOperationException(
                        "Use staged gameplay restore for projectile state.");
                }
                else if (ownedMeta.AbilityMeta.AgentActors.Length != 0
                         || (admittedAgents != null && admittedAgents.Count != 0))
                {
                    // When agents were persisted or are admitted now, their joins are checked
                    // against the owner sets read from the inventory and progression bundles.
                    CreatureAbilityPersistence.ValidateAgentJoinsFromOwnerSets(
                        ownedMeta.AbilityMeta,
                        ownedMeta.InventoryOwners,
                        ownedMeta.ProgressionOwners,
                        agentOwner,
                        admittedAgents);
                }
                // The world is restored first, from the slot path that the validated manifest
                // names, checked against that manifest's length and hash.
                _worldSaves.CommitOwnedCoordinatorRestore(
                    ownedMeta.WorldSlotPath,
                    ownedMeta.Manifest.WorldLength,
                    ownedMeta.Manifest.WorldHash,
                    backend,
                    revisions);
                // Inventory and progression are read from the same slot as the world, so all
                // restored bundles belong to one generation.
                _worldSaves.CommitOwnedCoordinatorInventoryRestore(
                    GetInventorySlotPath(basePath, ownedMeta.Manifest.Slot),
                    ownedMeta.Manifest.InventoryLength,
                    ownedMeta.Manifest.InventoryHash,
                    inventories,
                    equipmentStore);
                _worldSaves.CommitOwnedCoordinatorProgressionRestore(
                    GetProgressionSlotPath(basePath, ownedMeta.Manifest.Slot),
                    ownedMeta.Manifest.ProgressionLength,
                    ownedMeta.Manifest.ProgressionHash,
                    progressions,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content);
                // Ability state is restored only when an authority was given; without one, any
                // ability bundle is left unread.
                if (abilities != null)
                {
                    // A manifest without an ability bundle leaves the authority untouched but
                    // clears the loadout store to an empty list, so no loadouts survive from
                    // before the restore.
                    if (ownedMeta.Manifest.HasAbilityBundle)
                        _worldSaves.CommitOwnedCoordinatorAbilityRestore(
                            GetAbilitySlotPath(basePath, ownedMeta.Manifest.Slot),
                            ownedMeta.Manifest.AbilityLength,
                            ownedMeta.Manifest.AbilityHash,
                            expectedGamePackId,
                            expectedGamePackVersion,
                            expectedPackSetHash,
                            content,
                            definitions,
                            abilities,
                            abilityTick,
                            positionResolver,
                            formulaAuthority,
                            loadoutStore,
                            formulaCompileContextProvider);
                    else
                        loadoutStore?.ReplaceAll(Array.Empty<AbilityLoadoutSnapshot>());
                }

                // Gathering nodes and crops are reloaded from the baseline the owned world service
                // holds after the world restore, not from a separate bundle.
                if (gatheringAuthority != null)
                    gatheringAuthority.Load(
                        _worldSaves.ResolveOwnedBaselineGatheringNodes(gatheringAuthority.Pack));
                if (farmingAuthority != null)
                    farmingAuthority.Load(_worldSaves.CopyOwnedBaselineCropsArray());

                // Records the restored generation only after every commit has returned.
                LastGeneration = ownedMeta.Manifest.Generation;
                return true;
            }

            // No manifest and no backup means there is simply no save, so false is returned
            // instead of an error.
            if (!sourceRootExists)
                return false;
            // Otherwise the save exists but cannot be used, and the error code says whether
            // content is incompatible or nothing is recoverable.
            throw incompatible
                ? new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "Neither save generation matches the active WorldPack and content contract.",
                    failure)
                : new SaveGenerationException(
                    SaveGenerationError.NoRecoverableGeneration,
                    "Neither the current nor backup save generation is recoverable.",
                    failure);
            }
        }

        /// <summary>
        /// Shared prepare for both modes. It fully decodes the current or backup generation into a
        /// package without applying it, setting only LastGeneration.
        /// </summary>
        private bool TryPrepareRestoreCore(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            bool ownedMode,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            out CoordinatedRestorePackage legacyPackage,
            out CoordinatedOwnedRestorePackage ownedPackage)
        {
            // The same argument checks as the restore paths, plus the family guard, before the
            // file system is queried.
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Save base path is required.", nameof(basePath));
            if (content == null) throw new ArgumentNullException(nameof(content));
            _familyGuard.ThrowIfLegacyAccessIsUnsafe(basePath);

            var sourceRootExists = _fileSystem.Exists(GetManifestPath(basePath))
                                   || _fileSystem.Exists(GetManifestPath(basePath) + ".bak");
            // metaOnly is false here, so owned mode also decodes full images into a package that
            // CommitOwnedRestore can apply.
            if (TryLoadRecoverableMeta(
                    basePath,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions,
                    ownedMode,
                    false,
                    allowGenerationAware,
                    expectedWorldId,
                    out legacyPackage,
                    out ownedPackage,
                    out _,
                    out var incompatible,
                    out var failure))
            {
                // Reads the generation from whichever package the mode filled; the other one is
                // null.
                LastGeneration = ownedMode ? ownedPackage.Generation : legacyPackage.Generation;
                return true;
            }

            // Clears both outputs before returning false; by this point TryLoadRecoverableMeta has
            // already set them.
            if (!sourceRootExists)
            {
                legacyPackage = null;
                ownedPackage = null;
                return false;
            }
            // Same classification as the single-call restore: incompatible content versus nothing
            // recoverable.
            throw incompatible
                ? new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "Neither save generation matches the active WorldPack and content contract.",
                    failure)
                : new SaveGenerationException(
                    SaveGenerationError.NoRecoverableGeneration,
                    "Neither the current nor backup save generation is recoverable.",
                    failure);
        }

        /// <summary>
        /// Legacy commit without ability state. It rejects packages that hold agents or checkpoint
        /// kinds, then applies world, inventory and progression under a chunk mutation scope.
        /// </summary>
        public void CommitRestore(
            CoordinatedRestorePackage package,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null)
        {
            if (_worldSaves.IsOwnedMode)
                throw new NotSupportedException("Owned save service requires CommitOwnedRestore.");
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            // Enters the mutation directly, so unlike the owned paths a funded directory store
            // gets no exemption.
            using (var scope = revisions.EnterMutation())
            {
                // A scope that was not entered means another holder has reserved chunk mutations.
                if (!scope.IsEntered)
                    throw new InvalidOperationException("Chunk mutations are reserved.");
                if (package == null) throw new ArgumentNullException(nameof(package));
                // Refuses packages whose ability bundle needs an authority or staged restore,
                // before any store changes.
                ValidateAbilityConstraintsForBaseRestore(package.Ability.Image);
                // Order is world, inventory, progression; LastGeneration is set only after all
                // three return.
                _worldSaves.CommitRestore(package.World, backend, revisions);
                _inventorySaves.CommitRestore(package.Inventory, inventories, equipmentStore);
                _progressionSaves.CommitRestore(package.Progression, progressions);
                LastGeneration = package.Generation;
            }
        }

        /// <summary>
        /// Legacy commit with ability state. It validates agent joins and rejects every staged
        /// section, then applies all four bundles.
        /// </summary>
        public void CommitRestore(
            CoordinatedRestorePackage package,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong abilityTick,
            Func<EntityId, AbilityVector> positionResolver = null,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            EntityId agentOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null)
        {
            if (_worldSaves.IsOwnedMode)
                throw new NotSupportedException("Owned save service requires CommitOwnedRestore.");
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            // Same non-exempt mutation scope as the base commit.
            using (var scope = revisions.EnterMutation())
            {
                if (!scope.IsEntered)
                    throw new InvalidOperationException("Chunk mutations are reserved.");
                if (package == null) throw new ArgumentNullException(nameof(package));
                if (definitions == null) throw new ArgumentNullException(nameof(definitions));
                if (abilities == null) throw new ArgumentNullException(nameof(abilities));
                // Converts admitted agents to an array once so the join check reads a single
                // collection.
                admittedAgents = admittedAgents == null
                    ? null
                    : AbilityActorSaveState.CopyToArray(admittedAgents);
                // Joins are validated against the package's own inventory and progression images
                // before anything is applied.
                if (HasPersistedAgentPoses(package.Ability.Image)
                    || (admittedAgents != null && admittedAgents.Count != 0))
                    CreatureAbilityPersistence.ValidateAgentJoins(
                        package.Ability.Image,
                        package.Inventory.Image,
                        package.Progression.Image,
                        agentOwner,
                        admittedAgents);
                // Any staged section present in the image, including parked, household and
                // appearance data, blocks this commit before any store is changed.
                if (package.Ability.Image.Projectiles != null
                    || package.Ability.Image.Attachments != null
                    || package.Ability.Image.Drops != null
                    || package.Ability.Image.Templates != null
                    || package.Ability.Image.Workstations != null
                    || package.Ability.Image.Structures != null
                    || package.Ability.Image.Parked != null
                    || package.Ability.Image.Household != null
                    || package.Ability.Image.Appearance != null)
                    throw new InvalidOperationException(
                        "Use staged gameplay restore for projectile state.");
                // World first, then inventory, progression and ability; the generation is recorded
                // last.
                _worldSaves.CommitRestore(package.World, backend, revisions);
                _inventorySaves.CommitRestore(package.Inventory, inventories, equipmentStore);
                _progressionSaves.CommitRestore(package.Progression, progressions);
                _abilitySaves.CommitRestore(
                    package.Ability,
                    definitions,
                    abilities,
                    abilityTick,
                    positionResolver,
                    formulaAuthority,
                    loadoutStore,
                    formulaCompileContextProvider);
                LastGeneration = package.Generation;
            }
        }

        /// <summary>Commits an owned package under the authoritative chunk-mutation exclusion.</summary>
        public void CommitOwnedRestore(
            CoordinatedOwnedRestorePackage package,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            FarmingAuthority farmingAuthority = null)
        {
            // Owned packages are committed only through an owned world service bound to this
            // coordinator's sink.
            if (!_worldSaves.IsOwnedMode)
                throw new NotSupportedException("CommitOwnedRestore requires an owned OfflineWorldSaveService.");
            _worldSaves.RequireOwnedCoordinatorSink(_fileSystem);
            // Admission is entered before the package is checked for null.
            using (EnterRevisionAdmission(revisions, true))
            {
                if (package == null) throw new ArgumentNullException(nameof(package));
                // Without an ability authority, a package with agents or checkpoint kinds is
                // refused before any change.
                ValidateAbilityConstraintsForBaseRestore(package.Ability.Image);
                // The world is restored from the prepared package's slot path and checked against
                // its manifest's length and hash; inventory and progression come from the
                // package's decoded images.
                _worldSaves.CommitOwnedCoordinatorRestore(
                    package.WorldSlotPath,
                    package.Manifest.WorldLength,
                    package.Manifest.WorldHash,
                    backend,
                    revisions);
                _inventorySaves.CommitRestore(package.Inventory, inventories, equipmentStore);
                _progressionSaves.CommitRestore(package.Progression, progressions);
                // Gathering nodes and crops come from the world service's baseline after the world
                // restore.
                if (gatheringAuthority != null)
                    gatheringAuthority.Load(
                        _worldSaves.ResolveOwnedBaselineGatheringNodes(gatheringAuthority.Pack));
                if (farmingAuthority != null)
                    farmingAuthority.Load(_worldSaves.CopyOwnedBaselineCropsArray());
                LastGeneration = package.Generation;
            }
        }

        /// <summary>
        /// Owned commit with ability state. It applies the same join and staged-section checks as
        /// the legacy ability commit, then restores baselines.
        /// </summary>
        public void CommitOwnedRestore(
            CoordinatedOwnedRestorePackage package,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong abilityTick,
            Func<EntityId, AbilityVector> positionResolver = null,
            AbilityFormulaAuthority formulaAuthority = null,
            AbilityLoadoutStore loadoutStore = null,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider = null,
            EquipmentStore equipmentStore = null,
            GatheringAuthority gatheringAuthority = null,
            EntityId agentOwner = default,
            IReadOnlyCollection<EntityId> admittedAgents = null,
            FarmingAuthority farmingAuthority = null)
        {
            if (!_worldSaves.IsOwnedMode)
                throw new NotSupportedException("CommitOwnedRestore requires an owned OfflineWorldSaveService.");
            _worldSaves.RequireOwnedCoordinatorSink(_fileSystem);
            // Same admission rule as the base owned commit.
            using (EnterRevisionAdmission(revisions, true))
            {
                if (package == null) throw new ArgumentNullException(nameof(package));
                if (definitions == null) throw new ArgumentNullException(nameof(definitions));
                if (abilities == null) throw new ArgumentNullException(nameof(abilities));
                admittedAgents = admittedAgents == null
                    ? null
                    : AbilityActorSaveState.CopyToArray(admittedAgents);
                if (HasPersistedAgentPoses(package.Ability.Image)
                    || (admittedAgents != null && admittedAgents.Count != 0))
                    CreatureAbilityPersistence.ValidateAgentJoins(
                        package.Ability.Image,
                        package.Inventory.Image,
                        package.Progression.Image,
                        agentOwner,
                        admittedAgents);
                // Refuses staged sections before the world or any store is changed.
                if (package.Ability.Image.Projectiles != null
                    || package.Ability.Image.Attachments != null
                    || package.Ability.Image.Drops != null
                    || package.Ability.Image.Templates != null
                    || package.Ability.Image.Workstations != null
                    || package.Ability.Image.Structures != null
                    || package.Ability.Image.Parked != null
                    || package.Ability.Image.Household != null
                    || package.Ability.Image.Appearance != null)
                    throw new InvalidOperationException(
                        "Use staged gameplay restore for projectile state.");
                _worldSaves.CommitOwnedCoordinatorRestore(
                    package.WorldSlotPath,
                    package.Manifest.WorldLength,
                    package.Manifest.WorldHash,
                    backend,
                    revisions);
                _inventorySaves.CommitRestore(package.Inventory, inventories, equipmentStore);
                _progressionSaves.CommitRestore(package.Progression, progressions);
                // Ability state is applied from the package's decoded image.
                _abilitySaves.CommitRestore(
                    package.Ability,
                    definitions,
                    abilities,
                    abilityTick,
                    positionResolver,
                    formulaAuthority,
                    loadoutStore,
                    formulaCompileContextProvider);
                // Here the gathering baseline is resolved from the definitions argument rather
                // than from the authority's Pack.
                if (gatheringAuthority != null)
                    gatheringAuthority.Load(
                        _worldSaves.ResolveOwnedBaselineGatheringNodes(definitions));
                if (farmingAuthority != null)
                    farmingAuthority.Load(_worldSaves.CopyOwnedBaselineCropsArray());
                LastGeneration = package.Generation;
            }
        }

        /// <summary>
        /// True when any saved actor carries an agent position; a null image counts as having none.
        /// </summary>
        private static bool HasPersistedAgentPoses(AbilitySaveImage image)
        {
            if (image == null) return false;
            var actors = image.Actors;
            for (var i = 0; i < actors.Count; i++)
                if (actors[i].AgentPosition.HasValue) return true;
            return false;
        }

        /// <summary>
        /// Linear search; a null array contains nothing, which makes every persisted agent count as
        /// missing.
        /// </summary>
        private static bool ContainsEntityId(EntityId[] values, EntityId target)
        {
            if (values == null) return false;
            for (var i = 0; i < values.Length; i++)
                if (values[i] == target) return true;
            return false;
        }

        /// <summary>
        /// Converts the active crops to an array and sorts it by Id, so crop order in the world
        /// bundle is fixed.
        /// </summary>
        private static CropState[] CopySortedCrops(IReadOnlyCollection<CropState> activeCrops)
        {
            var crops = AbilityActorSaveState.CopyToArray(activeCrops);
            // Zero or one crop is already in order, so sorting is skipped.
            if (crops.Length > 1)
                Array.Sort(crops, (a, b) => a.Id.CompareTo(b.Id));
            return crops;
        }

        /// <summary>
        /// Enters chunk-mutation admission for the revision store. When allowFunded is set and the
        /// store is a funded directory, it returns a default scope without entering anything.
        /// </summary>
        private static ChunkRevisionStore.MutationScope EnterRevisionAdmission(
            ChunkRevisionStore revisions,
            bool allowFunded)
        {
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            // Only owned paths pass allowFunded as true; the legacy save passes false.
            if (allowFunded && revisions.IsFundedDirectory)
                return default;
            // Fails fast when mutations are already reserved instead of waiting.
            var scope = revisions.EnterMutation();
            if (!scope.IsEntered)
                throw new InvalidOperationException("Chunk mutations are reserved.");
            return scope;
        }

        /// <summary>
        /// Image overload: builds the structure summary from a decoded image and applies the same
        /// rules as the summary overload.
        /// </summary>
        private static void ValidateAbilityConstraintsForBaseRestore(
            AbilitySaveImage abilityImage)
        {
            var abilityMeta = AbilitySaveCodec.AbilitySaveStructureSummary
                .FromImage(abilityImage);
            ValidateAbilityConstraintsForBaseRestore(abilityMeta);
        }

        /// <summary>
        /// Base restores cannot receive agent actors or any checkpoint kind, so either throws
        /// before anything is applied.
        /// </summary>
        private static void ValidateAbilityConstraintsForBaseRestore(
            in AbilitySaveCodec.AbilitySaveStructureSummary abilityMeta)
        {
            // Agent records need an ability authority and an owner, which a base restore lacks.
            if (abilityMeta.AgentActors.Length != 0)
                throw new InvalidOperationException(
                    "Agent records require explicit authoritative gameplay restore.");
            // Each of these kinds needs staged gameplay restore, whatever the message wording.
            if (abilityMeta.HasProjectiles
                || abilityMeta.HasAttachments
                || abilityMeta.HasDrops
                || abilityMeta.HasTemplates
                || abilityMeta.HasWorkstations
                || abilityMeta.HasStructures)
                throw new InvalidOperationException(
                    "Use staged gameplay restore for projectile state.");
        }

        /// <summary>
        /// The manifest path is basePath + ".wnsave"; backup and temp copies append ".bak" and
        /// ".tmp". For basePath "w" these are "w.wnsave", "w.wnsave.bak" and "w.wnsave.tmp".
        /// </summary>
        public static string GetManifestPath(string basePath)
        {
            return basePath + ".wnsave";
        }

        /// <summary>
        /// Slot bundle paths embed the slot digit, for example "w.slot1.wnworld"; ValidateSlot
        /// throws for any slot above 1.
        /// </summary>
        public static string GetWorldSlotPath(string basePath, byte slot)
        {
            return basePath + ".slot" + ValidateSlot(slot) + ".wnworld";
        }

        public static string GetInventorySlotPath(string basePath, byte slot)
        {
            return basePath + ".slot" + ValidateSlot(slot) + ".wninv";
        }

        public static string GetProgressionSlotPath(string basePath, byte slot)
        {
            return basePath + ".slot" + ValidateSlot(slot) + ".wnprog";
        }

        public static string GetAbilitySlotPath(string basePath, byte slot)
        {
            return basePath + ".slot" + ValidateSlot(slot) + ".wnability";
        }

        /// <summary>
        /// Metadata recovered in owned meta-only mode. A default instance has HasValue false, which
        /// is how an absent previous generation is represented.
        /// </summary>
        private readonly struct OwnedRecoveryMeta
        {
            /// <summary>
            /// Set to true only by the constructor.
            /// </summary>
            internal readonly bool HasValue;
            internal readonly SaveGenerationManifest Manifest;
            internal readonly WorldSaveRecoverySource Source;
            internal readonly string WorldSlotPath;
            /// <summary>
            /// Structure summary of the ability bundle, or a synthesized empty summary when the
            /// manifest has no ability bundle.
            /// </summary>
            internal readonly AbilitySaveCodec.AbilitySaveStructureSummary AbilityMeta;
            /// <summary>
            /// Entity owners read from the inventory and progression headers; single-call restores
            /// use them for agent join checks.
            /// </summary>
            internal readonly HashSet<EntityId> InventoryOwners;
            internal readonly HashSet<EntityId> ProgressionOwners;

            internal OwnedRecoveryMeta(
                SaveGenerationManifest manifest,
                WorldSaveRecoverySource source,
                string worldSlotPath,
                AbilitySaveCodec.AbilitySaveStructureSummary abilityMeta,
                HashSet<EntityId> inventoryOwners,
                HashSet<EntityId> progressionOwners)
            {
                HasValue = true;
                Manifest = manifest;
                Source = source;
                WorldSlotPath = worldSlotPath;
                AbilityMeta = abilityMeta;
                InventoryOwners = inventoryOwners;
                ProgressionOwners = progressionOwners;
            }
        }

        /// <summary>
        /// Tries the current manifest and then its backup, returning on the first one that fully
        /// validates. If both fail, incompatible is true when either failed on content, and
        /// lastFailure prefers the primary failure.
        /// </summary>
        private bool TryLoadRecoverableMeta(
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            bool ownedMode,
            bool metaOnly,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            out CoordinatedRestorePackage legacyPackage,
            out CoordinatedOwnedRestorePackage ownedPackage,
            out OwnedRecoveryMeta ownedMeta,
            out bool incompatible,
            out Exception lastFailure)
        {
            var manifestPath = GetManifestPath(basePath);
            // A current generation that validates always wins; the backup is never read.
            if (TryLoadCandidate(
                    manifestPath,
                    WorldSaveRecoverySource.Current,
                    basePath,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions,
                    ownedMode,
                    metaOnly,
                    allowGenerationAware,
                    expectedWorldId,
                    out legacyPackage,
                    out ownedPackage,
                    out ownedMeta,
                    out var primaryIncompatible,
                    out var primaryFailure))
            {
                incompatible = false;
                lastFailure = null;
                return true;
            }

            // The backup manifest is the ".bak" copy next to the manifest, the same path
            // PublishManifest hands to CommitTemp.
            var backupManifestPath = manifestPath + ".bak";
            if (TryLoadCandidate(
                    backupManifestPath,
                    WorldSaveRecoverySource.Backup,
                    basePath,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions,
                    ownedMode,
                    metaOnly,
                    allowGenerationAware,
                    expectedWorldId,
                    out legacyPackage,
                    out ownedPackage,
                    out ownedMeta,
                    out var backupIncompatible,
                    out var backupFailure))
            {
                incompatible = false;
                lastFailure = null;
                return true;
            }

            // Example: a corrupt current manifest plus a backup with an incompatible content
            // contract gives incompatible true, with the current manifest's failure reported.
            incompatible = primaryIncompatible || backupIncompatible;
            lastFailure = primaryFailure ?? backupFailure;
            return false;
        }

        /// <summary>
        /// Loads one manifest and everything it points to. It returns true only after every bundle
        /// matches the manifest and the expected content contract. Expected exceptions are caught
        /// and classified, so a bad candidate yields false instead of throwing.
        /// </summary>
        private bool TryLoadCandidate(
            string manifestPath,
            WorldSaveRecoverySource source,
            string basePath,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            bool ownedMode,
            bool metaOnly,
            bool allowGenerationAware,
            WorldId expectedWorldId,
            out CoordinatedRestorePackage legacyPackage,
            out CoordinatedOwnedRestorePackage ownedPackage,
            out OwnedRecoveryMeta ownedMeta,
            out bool incompatible,
            out Exception failure)
        {
            // Clears every output first, so a false return never carries partial data.
            legacyPackage = null;
            ownedPackage = null;
            ownedMeta = default;
            incompatible = false;
            failure = null;
            // A missing manifest is a plain false with no failure and no incompatibility.
            if (!_fileSystem.Exists(manifestPath)) return false;

            try
            {
                InventorySaveImage inventory = null;
                ProgressionSaveImage progression = null;
                AbilitySaveImage ability = null;
                // The owned branch reads every bundle through the world service, which checks each
                // one against the manifest's length and hash.
                if (ownedMode)
                {
                    // An unreadable owned manifest is a plain false, recorded neither as
                    // incompatibility nor as a failure.
                    if (!_worldSaves.TryReadCoordinatorManifest(manifestPath, out var manifest))
                        return false;
                    InventorySaveHeader inventoryHeader;
                    HashSet<EntityId> inventoryOwners = null;
                    HashSet<EntityId> progressionOwners = null;
                    // Meta-only reads return just headers and owner sets; full reads decode the
                    // images that a later commit applies.
                    if (metaOnly)
                    {
                        inventoryHeader = _worldSaves.ReadAndValidateOwnedInventoryHeader(
                            GetInventorySlotPath(basePath, manifest.Slot),
                            manifest.InventoryLength,
                            manifest.InventoryHash,
                            out inventoryOwners);
                    }
                    else
                    {
                        // The full read keeps the decoded inventory for the package and takes its
                        // header for the contract checks.
                        inventory = _worldSaves.ReadAndDecodeOwnedInventory(
                            GetInventorySlotPath(basePath, manifest.Slot),
                            manifest.InventoryLength,
                            manifest.InventoryHash);
                        inventoryHeader = inventory.Header;
                    }
                    ProgressionSaveHeader progressionHeader;
                    ProgressionSaveCompatibilityError progressionCompatibility;
                    // Progression compatibility comes back from the meta-only reader; on the full
                    // path it is computed from the decoded image.
                    if (metaOnly)
                    {
                        progressionHeader = _worldSaves.ReadAndValidateOwnedProgressionCompatibility(
                            GetProgressionSlotPath(basePath, manifest.Slot),
                            manifest.ProgressionLength,
                            manifest.ProgressionHash,
                            expectedGamePackId,
                            expectedGamePackVersion,
                            expectedPackSetHash,
                            content,
                            out progressionCompatibility,
                            out progressionOwners);
                    }
                    else
                    {
                        progression = _worldSaves.ReadAndDecodeOwnedProgression(
                            GetProgressionSlotPath(basePath, manifest.Slot),
                            manifest.ProgressionLength,
                            manifest.ProgressionHash);
                        progressionHeader = progression.Header;
                        // Validated against the expected pack, version, pack-set hash and content.
                        progressionCompatibility = ProgressionSaveCompatibility.Validate(
                            progression,
                            expectedGamePackId,
                            expectedGamePackVersion,
                            expectedPackSetHash,
                            content);
                    }
                    AbilitySaveCodec.AbilitySaveStructureSummary abilityMeta = default;
                    AbilitySaveHeader abilityHeader;
                    AbilitySaveCompatibilityError abilityCompatibility;
                    // Meta-only ability handling: read the structure from the bundle, or
                    // synthesize an empty one when the manifest has none.
                    if (metaOnly)
                    {
                        // A present ability bundle is validated for structure and compatibility
                        // against the definitions.
                        if (manifest.HasAbilityBundle)
                        {
                            abilityMeta = _worldSaves.ReadAndValidateOwnedAbilityStructure(
                                GetAbilitySlotPath(basePath, manifest.Slot),
                                manifest.AbilityLength,
                                manifest.AbilityHash,
                                expectedGamePackId,
                                expectedGamePackVersion,
                                expectedPackSetHash,
                                content,
                                definitions,
                                out abilityCompatibility);
                            abilityHeader = abilityMeta.Header;
                        }
                        else
                        {
                            // With no ability bundle, a header is built from the expected contract
                            // and the content's mapping and content hashes, so the sibling
                            // contract check can still compare ability fields.
                            abilityHeader = new AbilitySaveHeader(
                                15,
                                AbilityPersistenceScope.Save,
                                expectedGamePackId,
                                expectedGamePackVersion,
                                expectedPackSetHash,
                                content.MappingHash,
                                content.ContentHash);
                            abilityCompatibility = AbilitySaveCompatibility.ValidateHeaderAndDefinitions(
                                abilityHeader,
                                false,
                                expectedGamePackId,
                                expectedGamePackVersion,
                                expectedPackSetHash,
                                content,
                                definitions);
                            // An empty summary with no agents, creatures or checkpoints, so that
                            // save and restore guards see nothing persisted.
                            abilityMeta = new AbilitySaveCodec.AbilitySaveStructureSummary(
                                abilityHeader,
                                0,
                                false,
                                false,
                                false,
                                false,
                                false,
                                Array.Empty<EntityId>(),
                                Array.Empty<EntityId>(),
                                null,
                                false,
                                false,
                                false);
                        }
                    }
                    else
                    {
                        // Full read: decode the ability bundle, or use an empty captured image
                        // when the manifest has none.
                        ability = manifest.HasAbilityBundle
                            ? _worldSaves.ReadAndDecodeOwnedAbility(
                                GetAbilitySlotPath(basePath, manifest.Slot),
                                manifest.AbilityLength,
                                manifest.AbilityHash)
                            : _abilitySaves.CaptureEmpty(
                                expectedGamePackId,
                                expectedGamePackVersion,
                                expectedPackSetHash,
                                content);
                        abilityHeader = ability.Header;
                        abilityCompatibility = AbilitySaveCompatibility.Validate(
                            ability,
                            expectedGamePackId,
                            expectedGamePackVersion,
                            expectedPackSetHash,
                            content,
                            definitions);
                    }
                    // The world slot file must exist; its absence is reported as a non-recoverable
                    // generation.
                    var worldBundlePath = GetWorldSlotPath(basePath, manifest.Slot);
                    if (!_fileSystem.Exists(worldBundlePath))
                        throw new SaveGenerationException(
                            SaveGenerationError.NoRecoverableGeneration,
                            "Missing world save bundle.");
                    // Validates the world slot file against the manifest and the contract. The
                    // template receipt IDs are passed only on meta-only reads; full reads pass the
                    // decoded ability image instead.
                    var worldCompatibility = _worldSaves.ValidateCandidateSlotFile(
                        worldBundlePath,
                        manifest.WorldLength,
                        manifest.WorldHash,
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content,
                        ability,
                        out var requiresGenerationAware,
                        allowGenerationAware,
                        expectedWorldId,
                        metaOnly ? abilityMeta.TemplateReceiptIds : null);
                    // Any compatibility error or header mismatch among the bundles throws
                    // IncompatibleContent.
                    ValidateSiblingHeadersAndContract(
                        worldCompatibility,
                        inventoryHeader,
                        progressionCompatibility,
                        progressionHeader,
                        abilityCompatibility,
                        abilityHeader,
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content);
                    // Exactly one output is filled, matching metaOnly.
                    if (metaOnly)
                        ownedMeta = new OwnedRecoveryMeta(
                            manifest,
                            source,
                            worldBundlePath,
                            abilityMeta,
                            inventoryOwners,
                            progressionOwners);
                    else
                        ownedPackage = new CoordinatedOwnedRestorePackage(
                            manifest,
                            source,
                            worldBundlePath,
                            new InventoryRestorePackage(inventory, source),
                            new ProgressionRestorePackage(progression, source),
                            new AbilityRestorePackage(ability, source));
                    incompatible = false;
                    failure = null;
                    return true;
                }

                // Legacy branch: the manifest is decoded here and each bundle is read and checked
                // against it before decoding.
                var manifestBytes = _fileSystem.ReadAllBytes(manifestPath);
                var legacyManifest = SaveGenerationCodec.Decode(manifestBytes);
                // Inventory and progression are verified for length and hash first; a mismatch
                // throws ChecksumMismatch.
                var inventoryBytes = ReadVerifiedBundle(
                    GetInventorySlotPath(basePath, legacyManifest.Slot),
                    legacyManifest.InventoryLength,
                    legacyManifest.InventoryHash,
                    "inventory");
                var progressionBytes = ReadVerifiedBundle(
                    GetProgressionSlotPath(basePath, legacyManifest.Slot),
                    legacyManifest.ProgressionLength,
                    legacyManifest.ProgressionHash,
                    "progression");
                inventory = InventorySaveCodec.Decode(inventoryBytes);
                progression = ProgressionSaveCodec.Decode(progressionBytes);
                // No ability bundle in the manifest means an empty image for the expected
                // contract.
                ability = legacyManifest.HasAbilityBundle
                    ? AbilitySaveCodec.Decode(
                        ReadVerifiedBundle(
                            GetAbilitySlotPath(basePath, legacyManifest.Slot),
                            legacyManifest.AbilityLength,
                            legacyManifest.AbilityHash,
                            "ability"))
                    : _abilitySaves.CaptureEmpty(
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content);
                var worldBytes = ReadVerifiedBundle(
                    GetWorldSlotPath(basePath, legacyManifest.Slot),
                    legacyManifest.WorldLength,
                    legacyManifest.WorldHash,
                    "world");
                // The world bundle is decoded only after its bytes match the manifest.
                var world = WorldSaveCodec.Decode(worldBytes);
                // Generation-aware validation also checks the world ID; the plain check looks at
                // the header only.
                var worldCompat = allowGenerationAware
                    ? WorldSaveCompatibility.ValidateGenerationAware(
                        world,
                        expectedWorldId,
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content)
                    : WorldSaveCompatibility.Validate(
                        world.Header,
                        expectedGamePackId,
                        expectedGamePackVersion,
                        expectedPackSetHash,
                        content);
                // Checks the compatibility of every sibling and that they share one contract.
                ValidateSiblingAndHeaderCompatibility(
                    worldCompat,
                    inventory,
                    progression,
                    ability,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions);
                // The world header must match the inventory header in all five contract fields;
                // the other siblings were already matched against inventory.
                if (world.Header.GamePackId != inventory.Header.GamePackId
                    || world.Header.GamePackVersion != inventory.Header.GamePackVersion
                    || world.Header.PackSetHash != inventory.Header.PackSetHash
                    || world.Header.MappingHash != inventory.Header.MappingHash
                    || world.Header.ContentHash != inventory.Header.ContentHash)
                    throw new SaveGenerationException(
                        SaveGenerationError.IncompatibleContent,
                        "World, inventory, progression, and ability bundles do not share one content contract.");
                // Template join failures from the validator are turned into IncompatibleContent,
                // so recovery treats them as a content mismatch and falls back to the backup.
                try
                {
                    VoxelTemplatePersistence.ValidateJoins(
                        ability,
                        inventory,
                        progression,
                        world);
                }
                catch (InvalidOperationException ex)
                {
                    throw new SaveGenerationException(
                        SaveGenerationError.IncompatibleContent,
                        "Template checkpoint entity joins are invalid.",
                        ex);
                }
                legacyPackage = new CoordinatedRestorePackage(
                    legacyManifest,
                    source,
                    new WorldRestorePackage(world, source),
                    new InventoryRestorePackage(inventory, source),
                    new ProgressionRestorePackage(progression, source),
                    new AbilityRestorePackage(ability, source));
                incompatible = false;
                failure = null;
                return true;
            }
            catch (Exception ex) when (
                ex is SaveGenerationException
                || ex is WorldSaveException
                || ex is InventorySaveException
                || ex is ProgressionSaveException
                || ex is AbilitySaveException
                || ex is IOException
                || ex is ArgumentException)
            {
                // Only the listed exception types are caught; anything else propagates out of
                // recovery. Missing bundles and checksum mismatches count as non-compatibility
                // failures.
                incompatible = IsCompatibilityFailure(ex);
                failure = ex;
                return false;
            }
        }

        /// <summary>
        /// Decides whether a failure means incompatible content rather than damage: schema or
        /// content errors count, while checksum, I/O and other codes don't.
        /// </summary>
        private static bool IsCompatibilityFailure(Exception exception)
        {
            // For save-generation errors both IncompatibleContent and UnsupportedSchema count.
            if (exception is SaveGenerationException generation)
                return generation.Code == SaveGenerationError.IncompatibleContent
                    || generation.Code == SaveGenerationError.UnsupportedSchema;
            if (exception is WorldSaveException world)
                return world.Code == WorldSaveError.UnsupportedSchema;
            if (exception is InventorySaveException inventory)
                return inventory.Code == InventorySaveError.UnsupportedSchema
                    || inventory.Code == InventorySaveError.IncompatibleContent;
            if (exception is ProgressionSaveException progression)
                return progression.Code == ProgressionSaveError.UnsupportedSchema
                    || progression.Code == ProgressionSaveError.IncompatibleContent;
            // Only schema and content codes count for ability errors; any other exception type is
            // false.
            return exception is AbilitySaveException ability
                && (ability.Code == AbilitySaveError.UnsupportedSchema
                    || ability.Code == AbilitySaveError.IncompatibleContent);
        }

        /// <summary>
        /// Reads a bundle and returns its bytes only when both length and hash equal the manifest's
        /// values.
        /// </summary>
        private byte[] ReadVerifiedBundle(
            string path,
            int expectedLength,
            Hash256 expectedHash,
            string label)
        {
            // A missing file makes the generation non-recoverable instead of throwing an I/O
            // error.
            if (!_fileSystem.Exists(path))
                throw new SaveGenerationException(
                    SaveGenerationError.NoRecoverableGeneration,
                    "Missing " + label + " save bundle.");
            var bytes = _fileSystem.ReadAllBytes(path);
            // The length is compared first, so a truncated file is rejected without relying on the
            // hash alone.
            if (bytes.Length != expectedLength || Hash256.Compute(bytes) != expectedHash)
                throw new SaveGenerationException(
                    SaveGenerationError.ChecksumMismatch,
                    "The " + label + " save bundle does not match its generation manifest.");
            return bytes;
        }

        /// <summary>
        /// Computes progression and ability compatibility from full images, then runs the shared
        /// sibling check.
        /// </summary>
        private static void ValidateSiblingAndHeaderCompatibility(
            WorldSaveCompatibilityError worldCompat,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions)
        {
            ValidateSiblingHeadersAndContract(
                worldCompat,
                inventory.Header,
                ProgressionSaveCompatibility.Validate(
                    progression,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content),
                progression.Header,
                AbilitySaveCompatibility.Validate(
                    ability,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content,
                    definitions),
                ability.Header,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content);
        }

        /// <summary>
        /// First, any compatibility error among the four bundles throws. Then the inventory header
        /// must equal the progression and ability headers in game pack ID, version, pack-set hash,
        /// mapping hash and content hash.
        /// </summary>
        private static void ValidateSiblingHeadersAndContract(
            WorldSaveCompatibilityError worldCompat,
            InventorySaveHeader inventoryHeader,
            ProgressionSaveCompatibilityError progressionCompat,
            ProgressionSaveHeader progressionHeader,
            AbilitySaveCompatibilityError abilityCompat,
            AbilitySaveHeader abilityHeader,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content)
        {
            // Inventory compatibility is computed here from its header; the others arrive already
            // computed.
            if (worldCompat != WorldSaveCompatibilityError.None
                || InventorySaveCompatibility.Validate(
                    inventoryHeader,
                    expectedGamePackId,
                    expectedGamePackVersion,
                    expectedPackSetHash,
                    content) != InventorySaveCompatibilityError.None
                || progressionCompat != ProgressionSaveCompatibilityError.None
                || abilityCompat != AbilitySaveCompatibilityError.None)
                throw new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "Save generation content contract is incompatible.");
            // Inventory is the reference header, so equality with it implies all three share one
            // contract.
            if (inventoryHeader.GamePackId != progressionHeader.GamePackId
                || inventoryHeader.GamePackVersion != progressionHeader.GamePackVersion
                || inventoryHeader.PackSetHash != progressionHeader.PackSetHash
                || inventoryHeader.MappingHash != progressionHeader.MappingHash
                || inventoryHeader.ContentHash != progressionHeader.ContentHash
                || inventoryHeader.GamePackId != abilityHeader.GamePackId
                || inventoryHeader.GamePackVersion != abilityHeader.GamePackVersion
                || inventoryHeader.PackSetHash != abilityHeader.PackSetHash
                || inventoryHeader.MappingHash != abilityHeader.MappingHash
                || inventoryHeader.ContentHash != abilityHeader.ContentHash)
                throw new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "World, inventory, progression, and ability bundles do not share one content contract.");
        }

        /// <summary>
        /// Full four-image validation using the plain, non-generation world check, then the header
        /// comparison and template joins.
        /// </summary>
        private static void ValidateCompatibility(
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions)
        {
            var worldCompat = WorldSaveCompatibility.Validate(
                world.Header,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content);
            ValidateSiblingAndHeaderCompatibility(
                worldCompat,
                inventory,
                progression,
                ability,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                content,
                definitions);

            // Same world-to-inventory comparison as the legacy recovery path.
            if (world.Header.GamePackId != inventory.Header.GamePackId
                || world.Header.GamePackVersion != inventory.Header.GamePackVersion
                || world.Header.PackSetHash != inventory.Header.PackSetHash
                || world.Header.MappingHash != inventory.Header.MappingHash
                || world.Header.ContentHash != inventory.Header.ContentHash)
                throw new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "World, inventory, progression, and ability bundles do not share one content contract.");
            try
            {
                VoxelTemplatePersistence.ValidateJoins(
                    ability,
                    inventory,
                    progression,
                    world);
            }
            catch (InvalidOperationException ex)
            {
                throw new SaveGenerationException(
                    SaveGenerationError.IncompatibleContent,
                    "Template checkpoint entity joins are invalid.",
                    ex);
            }
        }

        /// <summary>
        /// Writes the bundle and decodes it back from the file, so a file that doesn't decode
        /// throws before the manifest can point to it.
        /// </summary>
        private void WriteAndVerifyWorld(string path, byte[] bytes)
        {
            _fileSystem.WriteDurable(path, bytes);
            // The decoded value is discarded; only the exception matters.
            WorldSaveCodec.Decode(_fileSystem.ReadAllBytes(path));
        }

        private void WriteAndVerifyInventory(string path, byte[] bytes)
        {
            _fileSystem.WriteDurable(path, bytes);
            InventorySaveCodec.Decode(_fileSystem.ReadAllBytes(path));
        }

        private void WriteAndVerifyProgression(string path, byte[] bytes)
        {
            _fileSystem.WriteDurable(path, bytes);
            ProgressionSaveCodec.Decode(_fileSystem.ReadAllBytes(path));
        }

        private void WriteAndVerifyAbility(string path, byte[] bytes)
        {
            _fileSystem.WriteDurable(path, bytes);
            AbilitySaveCodec.Decode(_fileSystem.ReadAllBytes(path));
        }

        /// <summary>
        /// Writes the manifest to a temp file, decodes it back, then commits the temp into place
        /// with the ".bak" path that recovery falls back to.
        /// </summary>
        private void PublishManifest(string path, SaveGenerationManifest manifest)
        {
            var temp = path + ".tmp";
            var backup = path + ".bak";
            var bytes = SaveGenerationCodec.Encode(manifest);
            // The temp file is written first, so the live manifest is untouched until CommitTemp
            // runs.
            _fileSystem.WriteDurable(temp, bytes);
            // A manifest that doesn't decode stops here, before CommitTemp.
            SaveGenerationCodec.Decode(_fileSystem.ReadAllBytes(temp));
            // Called only after the temp has been written and decoded successfully.
            _fileSystem.CommitTemp(temp, path, backup);
        }

        /// <summary>
        /// Returns the next generation number and throws GenerationOverflow rather than wrapping to
        /// zero.
        /// </summary>
        private static ulong NextGeneration(ulong generation)
        {
            // At ulong.MaxValue no higher generation exists, so saving is refused.
            if (generation == ulong.MaxValue)
                throw new SaveGenerationException(
                    SaveGenerationError.GenerationOverflow,
                    "Save generation space is exhausted.");
            return generation + 1UL;
        }

        /// <summary>
        /// Argument checks shared by save; they run inside admission, after the revisions check
        /// that precedes it.
        /// </summary>
        private static void ValidateArguments(
            string basePath,
            FrozenContentRegistry content,
            IVoxelBackend backend,
            ChunkRevisionStore revisions,
            InventoryStore inventories,
            ProgressionStore progressions)
        {
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Save base path is required.", nameof(basePath));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (backend == null) throw new ArgumentNullException(nameof(backend));
            if (revisions == null) throw new ArgumentNullException(nameof(revisions));
            if (inventories == null) throw new ArgumentNullException(nameof(inventories));
            if (progressions == null) throw new ArgumentNullException(nameof(progressions));
        }

        /// <summary>
        /// Only slots 0 and 1 exist; any other value throws, so slot paths always end in slot0 or
        /// slot1.
        /// </summary>
        private static byte ValidateSlot(byte slot)
        {
            if (slot > 1)
                throw new ArgumentOutOfRangeException(nameof(slot));
            return slot;
        }
    }
}
