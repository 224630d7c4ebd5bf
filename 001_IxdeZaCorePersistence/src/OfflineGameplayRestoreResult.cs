/*
 * Gathers the outcome of one offline restore in a single object. The internal constructor rejects
 * null for every required store and authority and accepts null for each optional one. It also
 * splits the ability stage result into three separate properties. The remaining state is filled in
 * afterwards through internal setters, so only code in this assembly can complete it, and readers
 * must expect those values to be null or default until then.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Every store and authority staged by one offline restore, none of them yet published to live
/// gameplay. The optional household, workstation, structure and appearance state is set by the
/// coordinator after construction.
/// </summary>
public sealed class OfflineGameplayRestoreResult
{
    internal OfflineGameplayRestoreResult(
        WorldSaveImage world,
        InventoryStore inventoryStore,
        EquipmentStore equipmentStore,
        ProgressionStore progressionStore,
        FarmingAuthority farmingAuthority,
        GatheringNodeState[] gatheringNodes,
        ChunkRevisionStore chunkRevisionStore,
        AbilityRestoreStageResult abilities,
        CreatureInteractionAuthority? creatureAuthority,
        TimedProjectileItemAuthority? projectileAuthority,
        SurfaceAttachmentAuthority? attachmentAuthority,
        DroppedItemStore? dropStore,
        VoxelTemplateAuthority? templateAuthority)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        InventoryStore = inventoryStore ?? throw new ArgumentNullException(nameof(inventoryStore));
        EquipmentStore = equipmentStore ?? throw new ArgumentNullException(nameof(equipmentStore));
        ProgressionStore = progressionStore ?? throw new ArgumentNullException(nameof(progressionStore));
        FarmingAuthority = farmingAuthority ?? throw new ArgumentNullException(nameof(farmingAuthority));
        // The array reference itself backs GatheringNodes, so later changes to the caller's array
        // show through this read-only view.
        GatheringNodes = gatheringNodes ?? throw new ArgumentNullException(nameof(gatheringNodes));
        ChunkRevisionStore = chunkRevisionStore ?? throw new ArgumentNullException(nameof(chunkRevisionStore));
        // Only the stage result is null-checked; its three members are copied as they are, without
        // checks of their own.
        if (abilities == null) throw new ArgumentNullException(nameof(abilities));
        AbilityAuthority = abilities.AbilityAuthority;
        FormulaAuthority = abilities.FormulaAuthority;
        AbilityLoadoutStore = abilities.LoadoutStore;
        // The five optional values are stored unchecked; null is a legal value for each, so
        // consumers must test before use.
        CreatureAuthority = creatureAuthority;
        ProjectileAuthority = projectileAuthority;
        AttachmentAuthority = attachmentAuthority;
        DropStore = dropStore;
        TemplateAuthority = templateAuthority;
    }

    public WorldSaveImage World { get; }
    public InventoryStore InventoryStore { get; }
    public EquipmentStore EquipmentStore { get; }
    public ProgressionStore ProgressionStore { get; }
    public FarmingAuthority FarmingAuthority { get; }
    public IReadOnlyList<GatheringNodeState> GatheringNodes { get; }
    public ChunkRevisionStore ChunkRevisionStore { get; }
    public AbilityAuthority AbilityAuthority { get; }
    public AbilityFormulaAuthority FormulaAuthority { get; }
    public AbilityLoadoutStore AbilityLoadoutStore { get; }
    public CreatureInteractionAuthority? CreatureAuthority { get; }
    public TimedProjectileItemAuthority? ProjectileAuthority { get; }
    public SurfaceAttachmentAuthority? AttachmentAuthority { get; }
    public DroppedItemStore? DropStore { get; }
    public VoxelTemplateAuthority? TemplateAuthority { get; }
    /// <summary>
    /// Workstations and Containers stay null until the coordinator sets them; the dictionaries are
    /// exposed mutable, so holders of the result can change their entries.
    /// </summary>
    public Dictionary<ContentKey, WorkstationStore>? Workstations { get; internal set; }
    /// <summary>
    /// This stays zero until it is set alongside the workstations; as a plain long it cannot tell
    /// an unset value from a real zero time.
    /// </summary>
    public long WorkstationsCapturedUnixSeconds { get; internal set; }
    public StructurePlacementCheckpoint? Structures { get; internal set; }
    public Dictionary<ContentKey, WorkstationStore>? Containers { get; internal set; }
    public RespawnAnchorSaveState RespawnAnchor { get; internal set; }
    public CharacterAppearanceCheckpoint? Appearance { get; internal set; }
}
