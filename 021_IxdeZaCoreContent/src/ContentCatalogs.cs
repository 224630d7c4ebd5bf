/*
 * Defines immutable content definitions for crops, dungeon modules, dungeons and gathering nodes.
 * Each comes in two forms: a key-based form built from authored ContentKey values, and a resolved
 * form holding ContentHandle values. The key-based constructors reject invalid required keys and
 * out-of-range counts, durations and distances by throwing. The resolved constructors check less,
 * except the gathering node, which repeats the same checks on handles. Crop and gathering node
 * quality thresholds are adjusted in every form so that the high threshold is at least 1 and
 * masterwork is above high. Every property is get-only and set once in a constructor, so instances
 * do not change after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// Authored crop definition. The required seed, output and care-action keys must pass IsValid,
/// while the soil and tool keys are optional.
/// </summary>
public sealed class CropDefinition
{
    /// <summary>
    /// Shorter overload for crops with no soil or tool requirement. It passes default keys, quality
    /// thresholds of 1 and 2, and no regrowth, so both constructors share the same validation path.
    /// </summary>
    public CropDefinition(
        ContentKey key,
        ContentKey seedKey,
        ContentKey outputKey,
        uint stageDurationTicks,
        IEnumerable<ContentKey> acceptedCareActionKeys,
        int minimumYield,
        int maximumYield)
        : this(key, seedKey, outputKey, stageDurationTicks, acceptedCareActionKeys, minimumYield, maximumYield, default, default, 1, 2, false)
    {
    }

    public CropDefinition(
        ContentKey key,
        ContentKey seedKey,
        ContentKey outputKey,
        uint stageDurationTicks,
        IEnumerable<ContentKey> acceptedCareActionKeys,
        int minimumYield,
        int maximumYield,
        ContentKey requiredSoilBlockKey,
        ContentKey requiredToolKey,
        int qualityCareThresholdHigh = 1,
        int qualityCareThresholdMasterwork = 2,
        bool regrowsAfterHarvest = false)
    {
        // The crop, seed and output keys are all required, so any of them failing IsValid stops
        // construction with an ArgumentException naming that parameter.
        if (!key.IsValid) throw new ArgumentException("Crop key must be valid.", nameof(key));
        if (!seedKey.IsValid) throw new ArgumentException("Seed key must be valid.", nameof(seedKey));
        if (!outputKey.IsValid) throw new ArgumentException("Output key must be valid.", nameof(outputKey));
        // The duration is unsigned, so zero is the only out-of-range value to reject here.
        if (stageDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(stageDurationTicks));
        if (minimumYield <= 0) throw new ArgumentOutOfRangeException(nameof(minimumYield));
        // Equal bounds are allowed and give a fixed yield: minimum 3 with maximum 3 always yields
        // 3, while maximum 2 with minimum 3 throws.
        if (maximumYield < minimumYield) throw new ArgumentException("Maximum yield must be greater than or equal to minimum yield.", nameof(maximumYield));

        Key = key;
        SeedKey = seedKey;
        OutputKey = outputKey;
        StageDurationTicks = stageDurationTicks;
        // The care actions are exposed as a read-only wrapper, so callers of
        // AcceptedCareActionKeys cannot add or remove entries through it. The entries themselves
        // are validated in the loop after all assignments.
        AcceptedCareActionKeys = Array.AsReadOnly(ContentRegistryBuilder.CopyToArray(acceptedCareActionKeys));
        MinimumYield = minimumYield;
        MaximumYield = maximumYield;
        // The soil and tool keys skip the IsValid check, so a default key is accepted and stored
        // as given.
        RequiredSoilBlockKey = requiredSoilBlockKey;
        RequiredToolKey = requiredToolKey;
        // The high threshold is raised to at least 1: an input of 0 or -3 becomes 1.
        QualityCareThresholdHigh = Math.Max(1, qualityCareThresholdHigh);
        // Masterwork is forced above the already adjusted high threshold. For example, high 1 with
        // masterwork 1 gives 2; high 5 with masterwork 3 gives 6; high 1 with masterwork 4 stays
        // 4.
        QualityCareThresholdMasterwork = Math.Max(QualityCareThresholdHigh + 1, qualityCareThresholdMasterwork);
        RegrowsAfterHarvest = regrowsAfterHarvest;

        // Care-action keys are checked only after every property is assigned. A bad key still
        // throws from the constructor, so no partly built definition is handed out.
        foreach (ContentKey actionKey in AcceptedCareActionKeys)
        {
            if (!actionKey.IsValid)
                throw new ArgumentException("Care action keys must be valid.", nameof(acceptedCareActionKeys));
        }
    }

    public ContentKey Key { get; }
    public ContentKey SeedKey { get; }
    public ContentKey OutputKey { get; }
    public uint StageDurationTicks { get; }
    public ReadOnlyCollection<ContentKey> AcceptedCareActionKeys { get; }
    public int MinimumYield { get; }
    public int MaximumYield { get; }
    public ContentKey RequiredSoilBlockKey { get; }
    public ContentKey RequiredToolKey { get; }
    public int QualityCareThresholdHigh { get; }
    public int QualityCareThresholdMasterwork { get; }
    public bool RegrowsAfterHarvest { get; }
}

/// <summary>
/// Crop definition after keys have been turned into handles. The constructors store the values
/// without validity or range checks; only the quality thresholds are adjusted.
/// </summary>
public sealed class ResolvedCropDefinition
{
    /// <summary>
    /// Same defaults as the key-based short overload: default soil and tool handles, thresholds 1
    /// and 2, and no regrowth.
    /// </summary>
    public ResolvedCropDefinition(
        ContentHandle crop,
        ContentHandle seed,
        ContentHandle output,
        uint stageDurationTicks,
        IEnumerable<ContentHandle> acceptedCareActions,
        int minimumYield,
        int maximumYield)
        : this(crop, seed, output, stageDurationTicks, acceptedCareActions, minimumYield, maximumYield, default, default, 1, 2, false)
    {
    }

    public ResolvedCropDefinition(
        ContentHandle crop,
        ContentHandle seed,
        ContentHandle output,
        uint stageDurationTicks,
        IEnumerable<ContentHandle> acceptedCareActions,
        int minimumYield,
        int maximumYield,
        ContentHandle requiredSoilBlock,
        ContentHandle requiredTool,
        int qualityCareThresholdHigh = 1,
        int qualityCareThresholdMasterwork = 2,
        bool regrowsAfterHarvest = false)
    {
        Crop = crop;
        Seed = seed;
        Output = output;
        StageDurationTicks = stageDurationTicks;
        // The care-action handles are exposed through a read-only wrapper, as in the key-based
        // form.
        AcceptedCareActions = Array.AsReadOnly(ContentRegistryBuilder.CopyToArray(acceptedCareActions));
        MinimumYield = minimumYield;
        MaximumYield = maximumYield;
        RequiredSoilBlock = requiredSoilBlock;
        RequiredTool = requiredTool;
        // Same threshold rule as CropDefinition: high is at least 1, and masterwork is at least
        // high plus 1, so high 0 with masterwork 0 becomes 1 and 2.
        QualityCareThresholdHigh = Math.Max(1, qualityCareThresholdHigh);
        QualityCareThresholdMasterwork = Math.Max(QualityCareThresholdHigh + 1, qualityCareThresholdMasterwork);
        RegrowsAfterHarvest = regrowsAfterHarvest;
    }

    public ContentHandle Crop { get; }
    public ContentHandle Seed { get; }
    public ContentHandle Output { get; }
    public uint StageDurationTicks { get; }
    public ReadOnlyCollection<ContentHandle> AcceptedCareActions { get; }
    public int MinimumYield { get; }
    public int MaximumYield { get; }
    public ContentHandle RequiredSoilBlock { get; }
    public ContentHandle RequiredTool { get; }
    public int QualityCareThresholdHigh { get; }
    public int QualityCareThresholdMasterwork { get; }
    public bool RegrowsAfterHarvest { get; }
}

/// <summary>
/// Positive integer dimensions of a dungeon module. The constructor rejects zero or negative
/// values, but default(DungeonModuleBounds) bypasses it and gives 0x0x0.
/// </summary>
public readonly struct DungeonModuleBounds : IEquatable<DungeonModuleBounds>
{
    public DungeonModuleBounds(int width, int height, int length)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
        Width = width;
        Height = height;
        Length = length;
    }

    public int Width { get; }
    public int Height { get; }
    public int Length { get; }

    /// <summary>
    /// Two bounds are equal only when all three dimensions match, so 2x3x4 and 4x3x2 are different.
    /// </summary>
    public bool Equals(DungeonModuleBounds other)
    {
        return Width == other.Width && Height == other.Height && Length == other.Length;
    }

    public override bool Equals(object? obj) => obj is DungeonModuleBounds other && Equals(other);
    /// <summary>
    /// The hash combines the same three fields used by Equals, so equal bounds hash alike in
    /// dictionaries and sets.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, Length);
    /// <summary>
    /// Formats as, for example, "(2x3x4)", in width, height, length order.
    /// </summary>
    public override string ToString() => $"({Width}x{Height}x{Length})";
}

public sealed class DungeonModuleDefinition
{
    /// <summary>
    /// Authored dungeon module. The kind must be a declared enum value and connectors cannot be
    /// None, while the traversal capability and encounters are stored without checks.
    /// </summary>
    public DungeonModuleDefinition(
        ContentKey key,
        DungeonModuleKind kind,
        ModuleConnectorDirection connectors,
        DungeonModuleBounds bounds,
        int requiredTraversalCapability = 0,
        IReadOnlyList<ContentKey>? possibleEncounters = null)
    {
        if (!key.IsValid)
            throw new ArgumentException("Module key must be valid.", nameof(key));
        // Enum.IsDefined catches integers cast to DungeonModuleKind that match no declared member.
        if (!Enum.IsDefined(typeof(DungeonModuleKind), kind))
            throw new ArgumentOutOfRangeException(nameof(kind));
        // A module whose connectors equal None could not be joined to any other module, so it is
        // rejected.
        if (connectors == ModuleConnectorDirection.None)
            throw new ArgumentException("Module must have at least one connector.", nameof(connectors));

        Key = key;
        Kind = kind;
        Connectors = connectors;
        Bounds = bounds;
        RequiredTraversalCapability = requiredTraversalCapability;
        // A null encounter list becomes an empty array, so PossibleEncounters is never null. A
        // non-null list is stored as given rather than copied, so the caller should not change it
        // afterward.
        PossibleEncounters = possibleEncounters ?? Array.Empty<ContentKey>();
    }

    public ContentKey Key { get; }
    public DungeonModuleKind Kind { get; }
    public ModuleConnectorDirection Connectors { get; }
    public DungeonModuleBounds Bounds { get; }
    public int RequiredTraversalCapability { get; }
    public IReadOnlyList<ContentKey> PossibleEncounters { get; }
}

public sealed class ResolvedDungeonModuleDefinition
{
    /// <summary>
    /// Resolved module form. Only the handle is validated; the kind and connectors are stored
    /// without the enum and None checks the key-based form applies.
    /// </summary>
    public ResolvedDungeonModuleDefinition(
        ContentHandle handle,
        DungeonModuleKind kind,
        ModuleConnectorDirection connectors,
        DungeonModuleBounds bounds,
        int requiredTraversalCapability = 0,
        IReadOnlyList<ContentHandle>? possibleEncounters = null)
    {
        if (!handle.IsValid)
            throw new ArgumentException("Module handle must be valid.", nameof(handle));

        Handle = handle;
        Kind = kind;
        Connectors = connectors;
        Bounds = bounds;
        RequiredTraversalCapability = requiredTraversalCapability;
        // As in the key-based form, a null encounter list becomes an empty array and a supplied
        // list is kept as passed.
        PossibleEncounters = possibleEncounters ?? Array.Empty<ContentHandle>();
    }

    public ContentHandle Handle { get; }
    public DungeonModuleKind Kind { get; }
    public ModuleConnectorDirection Connectors { get; }
    public DungeonModuleBounds Bounds { get; }
    public int RequiredTraversalCapability { get; }
    public IReadOnlyList<ContentHandle> PossibleEncounters { get; }
}

public sealed class DungeonDefinition
{
    /// <summary>
    /// Authored dungeon. The reconnect, collapse warning and escape countdown durations default to
    /// 1200, 200 and 1200 ticks when omitted.
    /// </summary>
    public DungeonDefinition(
        ContentKey key,
        ContentKey entranceLandmarkKey,
        int minModules,
        int maxModules,
        ContentKey bossCreatureKey,
        ContentKey defaultCollapseProfileKey,
        IReadOnlyList<ContentKey> allowedModuleKeys,
        uint reconnectGraceTicks = 1200,
        uint baseCollapseWarningTicks = 200,
        uint baseEscapeCountdownTicks = 1200)
    {
        // The dungeon, entrance landmark, boss creature and default collapse profile keys are all
        // required.
        if (!key.IsValid) throw new ArgumentException("Dungeon key must be valid.", nameof(key));
        if (!entranceLandmarkKey.IsValid) throw new ArgumentException("Entrance landmark key must be valid.", nameof(entranceLandmarkKey));
        if (!bossCreatureKey.IsValid) throw new ArgumentException("Boss creature key must be valid.", nameof(bossCreatureKey));
        if (!defaultCollapseProfileKey.IsValid) throw new ArgumentException("Default collapse profile key must be valid.", nameof(defaultCollapseProfileKey));
        // Module counts form an inclusive range with a positive lower bound. For example, min 4
        // with max 4 fixes the size at four modules, and min 5 with max 3 throws.
        if (minModules <= 0) throw new ArgumentOutOfRangeException(nameof(minModules), "Min modules must be positive.");
        if (maxModules < minModules) throw new ArgumentOutOfRangeException(nameof(maxModules), "Max modules cannot be less than min modules.");
        // A null or empty module list is rejected, so a constructed dungeon always has at least
        // one allowed module key.
        if (allowedModuleKeys == null || allowedModuleKeys.Count == 0) 
            throw new ArgumentException("Allowed module keys cannot be empty.", nameof(allowedModuleKeys));

        Key = key;
        EntranceLandmarkKey = entranceLandmarkKey;
        MinModules = minModules;
        MaxModules = maxModules;
        BossCreatureKey = bossCreatureKey;
        DefaultCollapseProfileKey = defaultCollapseProfileKey;
        // The allowed-module list is stored by reference, so the caller should not change it after
        // construction.
        AllowedModuleKeys = allowedModuleKeys;

        ReconnectGraceTicks = reconnectGraceTicks;
        BaseCollapseWarningTicks = baseCollapseWarningTicks;
        BaseEscapeCountdownTicks = baseEscapeCountdownTicks;
    }

    public ContentKey Key { get; }
    public ContentKey EntranceLandmarkKey { get; }
    public int MinModules { get; }
    public int MaxModules { get; }
    public ContentKey BossCreatureKey { get; }
    public ContentKey DefaultCollapseProfileKey { get; }
    public IReadOnlyList<ContentKey> AllowedModuleKeys { get; }

    public uint ReconnectGraceTicks { get; }
    public uint BaseCollapseWarningTicks { get; }
    public uint BaseEscapeCountdownTicks { get; }
}

public sealed class ResolvedDungeonDefinition
{
    /// <summary>
    /// Resolved dungeon form. Only the dungeon's own handle is checked, and the module counts and
    /// other handles are stored as given.
    /// </summary>
    public ResolvedDungeonDefinition(
        ContentHandle handle,
        ContentHandle entranceLandmarkHandle,
        int minModules,
        int maxModules,
        ContentHandle bossCreatureHandle,
        ContentHandle defaultCollapseProfileHandle,
        IReadOnlyList<ContentHandle> allowedModuleHandles,
        uint reconnectGraceTicks = 1200,
        uint baseCollapseWarningTicks = 200,
        uint baseEscapeCountdownTicks = 1200)
    {
        if (!handle.IsValid)
            throw new ArgumentException("Dungeon handle must be valid.", nameof(handle));

        Handle = handle;
        EntranceLandmarkHandle = entranceLandmarkHandle;
        MinModules = minModules;
        MaxModules = maxModules;
        BossCreatureHandle = bossCreatureHandle;
        DefaultCollapseProfileHandle = defaultCollapseProfileHandle;
        // Unlike the key-based form, which throws on a null list, a null list here becomes an
        // empty array.
        AllowedModuleHandles = allowedModuleHandles ?? Array.Empty<ContentHandle>();

        ReconnectGraceTicks = reconnectGraceTicks;
        BaseCollapseWarningTicks = baseCollapseWarningTicks;
        BaseEscapeCountdownTicks = baseEscapeCountdownTicks;
    }

    public ContentHandle Handle { get; }
    public ContentHandle EntranceLandmarkHandle { get; }
    public int MinModules { get; }
    public int MaxModules { get; }
    public ContentHandle BossCreatureHandle { get; }
    public ContentHandle DefaultCollapseProfileHandle { get; }
    public IReadOnlyList<ContentHandle> AllowedModuleHandles { get; }

    public uint ReconnectGraceTicks { get; }
    public uint BaseCollapseWarningTicks { get; }
    public uint BaseEscapeCountdownTicks { get; }
}

public sealed class GatheringNodeDefinition
{
    /// <summary>
    /// Authored gathering node. Only the node key and yield item key are required. The defaults
    /// give 3 stock, a 100-tick respawn, a yield of exactly 1, an interaction distance of 5 and
    /// quality thresholds 1 and 2.
    /// </summary>
    public GatheringNodeDefinition(
        ContentKey key,
        ContentKey yieldItemKey,
        ContentKey requiredToolKey = default,
        int requiredToolTier = 0,
        int maxStock = 3,
        uint respawnDurationTicks = 100,
        int minimumYield = 1,
        int maximumYield = 1,
        ContentKey associatedMasteryKey = default,
        float maxInteractionDistance = 5.0f,
        int qualityThresholdHigh = 1,
        int qualityThresholdMasterwork = 2)
    {
        if (!key.IsValid) throw new ArgumentException("Gathering node key must be valid.", nameof(key));
        if (!yieldItemKey.IsValid) throw new ArgumentException("Yield item key must be valid.", nameof(yieldItemKey));
        // Stock, yield and respawn duration must be positive, and the yield range is inclusive, so
        // minimum 2 with maximum 2 always yields 2.
        if (maxStock <= 0) throw new ArgumentOutOfRangeException(nameof(maxStock));
        if (respawnDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(respawnDurationTicks));
        if (minimumYield <= 0) throw new ArgumentOutOfRangeException(nameof(minimumYield));
        if (maximumYield < minimumYield) throw new ArgumentException("Maximum yield must be greater than or equal to minimum yield.", nameof(maximumYield));
        // The interaction distance must be greater than zero; 0 or -1.5 throws.
        if (maxInteractionDistance <= 0) throw new ArgumentOutOfRangeException(nameof(maxInteractionDistance));

        Key = key;
        YieldItemKey = yieldItemKey;
        // The tool and mastery keys are optional and stored without an IsValid check, so default
        // keys are accepted.
        RequiredToolKey = requiredToolKey;
        // A negative tool tier is raised to 0 rather than rejected: -2 is stored as 0.
        RequiredToolTier = Math.Max(0, requiredToolTier);
        MaxStock = maxStock;
        RespawnDurationTicks = respawnDurationTicks;
        MinimumYield = minimumYield;
        MaximumYield = maximumYield;
        AssociatedMasteryKey = associatedMasteryKey;
        MaxInteractionDistance = maxInteractionDistance;
        QualityThresholdHigh = Math.Max(1, qualityThresholdHigh);
        // Masterwork is kept above high after high is raised to at least 1. For example, inputs 0
        // and 0 become 1 and 2, and 3 and 2 become 3 and 4.
        QualityThresholdMasterwork = Math.Max(QualityThresholdHigh + 1, qualityThresholdMasterwork);
    }

    public ContentKey Key { get; }
    public ContentKey YieldItemKey { get; }
    public ContentKey RequiredToolKey { get; }
    public int RequiredToolTier { get; }
    public int MaxStock { get; }
    public uint RespawnDurationTicks { get; }
    public int MinimumYield { get; }
    public int MaximumYield { get; }
    public ContentKey AssociatedMasteryKey { get; }
    public float MaxInteractionDistance { get; }
    public int QualityThresholdHigh { get; }
    public int QualityThresholdMasterwork { get; }
}

public sealed class ResolvedGatheringNodeDefinition
{
    /// <summary>
    /// Resolved gathering node. It has no default parameters and repeats the key-based checks on
    /// handles, so the same ranges hold whichever form is constructed.
    /// </summary>
    public ResolvedGatheringNodeDefinition(
        ContentHandle node,
        ContentHandle yieldItem,
        ContentHandle requiredTool,
        int requiredToolTier,
        int maxStock,
        uint respawnDurationTicks,
        int minimumYield,
        int maximumYield,
        ContentHandle associatedMastery,
        float maxInteractionDistance,
        int qualityThresholdHigh,
        int qualityThresholdMasterwork)
    {
        if (!node.IsValid) throw new ArgumentException("Gathering node handle must be valid.", nameof(node));
        if (!yieldItem.IsValid) throw new ArgumentException("Yield item handle must be valid.", nameof(yieldItem));
        if (maxStock <= 0) throw new ArgumentOutOfRangeException(nameof(maxStock));
        if (respawnDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(respawnDurationTicks));
        if (minimumYield <= 0) throw new ArgumentOutOfRangeException(nameof(minimumYield));
        if (maximumYield < minimumYield) throw new ArgumentException("Maximum yield must be >= minimum yield.", nameof(maximumYield));
        if (maxInteractionDistance <= 0) throw new ArgumentOutOfRangeException(nameof(maxInteractionDistance));

        Node = node;
        YieldItem = yieldItem;
        RequiredTool = requiredTool;
        // As in the key-based form, a negative tier is raised to 0, and the thresholds below get
        // the same high-at-least-1, masterwork-above-high adjustment.
        RequiredToolTier = Math.Max(0, requiredToolTier);
        MaxStock = maxStock;
        RespawnDurationTicks = respawnDurationTicks;
        MinimumYield = minimumYield;
        MaximumYield = maximumYield;
        AssociatedMastery = associatedMastery;
        MaxInteractionDistance = maxInteractionDistance;
        QualityThresholdHigh = Math.Max(1, qualityThresholdHigh);
        QualityThresholdMasterwork = Math.Max(QualityThresholdHigh + 1, qualityThresholdMasterwork);
    }

    public ContentHandle Node { get; }
    public ContentHandle YieldItem { get; }
    public ContentHandle RequiredTool { get; }
    public int RequiredToolTier { get; }
    public int MaxStock { get; }
    public uint RespawnDurationTicks { get; }
    public int MinimumYield { get; }
    public int MaximumYield { get; }
    public ContentHandle AssociatedMastery { get; }
    public float MaxInteractionDistance { get; }
    public int QualityThresholdHigh { get; }
    public int QualityThresholdMasterwork { get; }
}
