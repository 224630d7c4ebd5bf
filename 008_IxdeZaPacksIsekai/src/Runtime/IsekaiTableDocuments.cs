/*
 * Declares plain data holders for three kinds of table documents: dungeons with modules and
 * collapse profiles, commissions with their boards, and formula templates with grid cells. Each
 * document class carries a schemaVersion integer beside arrays of row objects, and rows nest
 * further rows either as arrays or as single objects, such as a commission's objectives and
 * reward. The types hold no behaviour; they are marked Serializable and expose only public fields,
 * so other code fills and reads them. Rows name one another through string fields rather than
 * object references, and nothing here checks that those names match.
 */
using System;

namespace IxdeZa.Packs.Isekai.Runtime
{
    [Serializable]
    internal sealed class DungeonTableDocument
    {
        /// <summary>
        /// The value is only stored; none of these classes compares it against anything.
        /// </summary>
        public int schemaVersion;
        public DungeonRow[] dungeons;
        public DungeonModuleRow[] modules;
        public CollapseProfileRow[] collapseProfiles;
    }

    [Serializable]
    internal sealed class DungeonRow
    {
        public string key;
        public string entranceLandmarkKey;
        /// <summary>
        /// Both bounds are stored as given; nothing here requires minModules to be at most
        /// maxModules.
        /// </summary>
        public int minModules;
        public int maxModules;
        public string bossCreatureKey;
        public string defaultCollapseProfileKey;
        public string[] allowedModuleKeys;
    }

    [Serializable]
    internal sealed class DungeonModuleRow
    {
        public string key;
        public string kind;
        public string[] connectors;
        public int width;
        public int height;
        public int length;
        public int requiredTraversalCapability;
        public string[] possibleEncounters;
    }

    [Serializable]
    internal sealed class CollapseProfileRow
    {
        public string key;
        public int warningDurationTicks;
        public int escapeCountdownTicks;
        public CollapseEventRow[] events;
    }

    [Serializable]
    internal sealed class CollapseEventRow
    {
        public int triggerOffsetTicks;
        public string kind;
        public int targetNodeIndex;
        /// <summary>
        /// A newly constructed row starts this field at -1, unlike every other int field in these
        /// classes, which starts at zero; whether a deserialized row keeps -1 for an absent value
        /// depends on the serializer used.
        /// </summary>
        public int secondaryNodeIndex = -1;
        public int warningDurationTicks;
        public int damageAmount;
    }

    [Serializable]
    internal sealed class CommissionTableDocument
    {
        public int schemaVersion;
        public CommissionBoardRow[] boards;
        public CommissionRow[] commissions;
    }

    [Serializable]
    internal sealed class CommissionBoardRow
    {
        public string key;
        public int cycleDurationTicks;
        public int slotCount;
        public int minCombatCount;
        public int minEconomicCount;
        public string[] commissionKeys;
    }

    [Serializable]
    internal sealed class CommissionRow
    {
        public string key;
        public string category;
        public string displayNameKey;
        public string descriptionKey;
        public ObjectiveRow[] objectives;
        /// <summary>
        /// This is a single object rather than an array, so each commission holds at most one
        /// RewardRow, and the field may be null.
        /// </summary>
        public RewardRow reward;
        public int requiredReputation;
        public string requiredFactionKey;
        public int durationTicks;
    }

    [Serializable]
    internal sealed class ObjectiveRow
    {
        public string key;
        public string kind;
        public string targetContentKey;
        public int targetCount;
        public string regionKey;
        public float requiredRadius;
        public bool requiresReservation;
        public int timeLimitTicks;
    }

    [Serializable]
    internal sealed class RewardRow
    {
        public int currencyReward;
        public string reputationFactionKey;
        public int reputationReward;
        public ItemRewardRow[] itemRewards;
    }

    [Serializable]
    internal sealed class ItemRewardRow
    {
        public string itemKey;
        public int amount;
    }

    /// <summary>
    /// Declared public, unlike the dungeon and commission types above, which are internal, so code
    /// outside this assembly can reach the formula template types.
    /// </summary>
    [Serializable]
    public sealed class FormulaTemplateTableDocument
    {
        public int schemaVersion;
        public FormulaTemplateRow[] templates;
    }

    [Serializable]
    public sealed class FormulaTemplateRow
    {
        public string group;
        public string templateKey;
        public string displayNameKey;
        public string blueprintId;
        public int revision;
        public bool isProtected;
        public string[] prerequisites;
        public FormulaCellRow[] cells;
    }

    [Serializable]
    public sealed class FormulaCellRow
    {
        /// <summary>
        /// The x and y fields give the cell's grid position; nothing here limits their range or
        /// rejects two cells that share the same x and y.
        /// </summary>
        public int x;
        public int y;
        public string pieceKey;
        public int quarterTurns;
        public int literalValue;
    }
}
