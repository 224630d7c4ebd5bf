/*
 * Checks and freezes the typed content that one world pack contributes, and defines the exception
 * type that carries a catalog error code. The constructor turns each incoming collection into an
 * array and rejects null entries. It then rejects duplicate keys within each checked category and
 * requires each typed extension to have a content declaration in the same pack with the matching
 * kind. Last, it checks the combat profile against its declaration and wraps every array in a
 * read-only collection exposed through the properties. Any failed check throws from the
 * constructor, so no instance is returned for an inconsistent pack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Content;

/// <summary>Typed content contributions supported by every world pack manifest.</summary>
public sealed class WorldPackDefinition
{
    /// <summary>
    /// These wrappers are built once at the end of the constructor and never reassigned, so the
    /// lists that callers see cannot be changed through this class.
    /// </summary>
    private readonly ReadOnlyCollection<ContentDeclaration> _content;
    private readonly ReadOnlyCollection<WorldStatDefinition> _stats;
    private readonly ReadOnlyCollection<WorldActionDefinition> _actions;
    private readonly ReadOnlyCollection<WorldQuestDefinition> _quests;
    private readonly ReadOnlyCollection<WorldCreatureInteractionDefinition> _creatureInteractions;
    private readonly ReadOnlyCollection<AbilityDefinition> _abilities;
    private readonly ReadOnlyCollection<AbilityEffectDefinition> _abilityEffects;
    private readonly ReadOnlyCollection<StatusEffectDefinition> _statusEffects;
    private readonly ReadOnlyCollection<LocalizationTableDefinition> _localizationTables;
    private readonly ReadOnlyCollection<WorldAttributeDefinition> _attributes;
    private readonly ReadOnlyCollection<MasteryDefinition> _masteries;
    private readonly ReadOnlyCollection<PermanentUnlockDefinition> _unlocks;
    private readonly ReadOnlyCollection<CropDefinition> _crops;
    private readonly ReadOnlyCollection<GatheringNodeDefinition> _gatheringNodes;
    private readonly ReadOnlyCollection<QuestObjectiveDefinition> _questObjectives;
    private readonly ReadOnlyCollection<CraftingRecipeDefinition> _craftingRecipes;
    private readonly ReadOnlyCollection<MarketDefinition> _markets;
    private readonly ReadOnlyCollection<SettlementDefinition> _settlements;
    private readonly ReadOnlyCollection<WorldDimensionDefinition> _dimensions;
    private readonly ReadOnlyCollection<WorldPortalDefinition> _portals;
    private readonly ReadOnlyCollection<WorldTravelRule> _travelRules;
    private readonly ReadOnlyCollection<WorldStructureBlueprint> _structures;
    private readonly ReadOnlyCollection<WorldStructurePlacement> _structurePlacements;
    private readonly ReadOnlyCollection<AbilityFormulaPieceDefinition> _formulaPieces;

    /// <summary>
    /// The steps run in a fixed order: copy, check uniqueness, check declarations, check the combat
    /// profile, then store. The lookups in the declaration checks rely on content keys already
    /// being unique. Only content is required; every other collection may be null and is then
    /// stored as an empty list.
    /// </summary>
    public WorldPackDefinition(
        WorldPackManifest manifest,
        IEnumerable<ContentDeclaration> content,
        IEnumerable<WorldStatDefinition>? stats = null,
        IEnumerable<WorldActionDefinition>? actions = null,
        IEnumerable<WorldQuestDefinition>? quests = null,
        IEnumerable<WorldCreatureInteractionDefinition>? creatureInteractions = null,
        IEnumerable<AbilityDefinition>? abilities = null,
        IEnumerable<AbilityEffectDefinition>? abilityEffects = null,
        IEnumerable<StatusEffectDefinition>? statusEffects = null,
        IEnumerable<LocalizationTableDefinition>? localizationTables = null,
        IEnumerable<WorldAttributeDefinition>? attributes = null,
        IEnumerable<MasteryDefinition>? masteries = null,
        IEnumerable<PermanentUnlockDefinition>? unlocks = null,
        IEnumerable<CropDefinition>? crops = null,
        IEnumerable<GatheringNodeDefinition>? gatheringNodes = null,
        IEnumerable<QuestObjectiveDefinition>? questObjectives = null,
        IEnumerable<CraftingRecipeDefinition>? craftingRecipes = null,
        IEnumerable<AbilityFormulaPieceDefinition>? formulaPieces = null,
        IEnumerable<MarketDefinition>? markets = null,
        IEnumerable<SettlementDefinition>? settlements = null,
        WorldCombatProfile? combatProfile = null,
        IEnumerable<WorldDimensionDefinition>? dimensions = null,
        IEnumerable<WorldPortalDefinition>? portals = null,
        IEnumerable<WorldTravelRule>? travelRules = null,
        IEnumerable<WorldStructureBlueprint>? structures = null,
        IEnumerable<WorldStructurePlacement>? structurePlacements = null)
    {
        // The manifest is checked before any collection is enumerated, so a null manifest is
        // reported first even when other arguments are also invalid.
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        // A null content sequence throws ArgumentNullException, but an empty one is accepted; the
        // typed checks below will then reject any non-empty extension, because nothing is
        // declared.
        ContentDeclaration[] contributedContent = CopyRequired(content, nameof(content));
        WorldStatDefinition[] contributedStats = CopyOptional(stats, nameof(stats));
        WorldActionDefinition[] contributedActions = CopyOptional(actions, nameof(actions));
        WorldQuestDefinition[] contributedQuests = CopyOptional(quests, nameof(quests));
        WorldCreatureInteractionDefinition[] contributedCreatureInteractions = CopyOptional(creatureInteractions, nameof(creatureInteractions));
        AbilityDefinition[] contributedAbilities = CopyOptional(abilities, nameof(abilities));
        AbilityEffectDefinition[] contributedAbilityEffects = CopyOptional(abilityEffects, nameof(abilityEffects));
        StatusEffectDefinition[] contributedStatusEffects = CopyOptional(statusEffects, nameof(statusEffects));
        LocalizationTableDefinition[] contributedLocalizationTables = CopyOptional(localizationTables, nameof(localizationTables));
        WorldAttributeDefinition[] contributedAttributes = CopyOptional(attributes, nameof(attributes));
        MasteryDefinition[] contributedMasteries = CopyOptional(masteries, nameof(masteries));
        PermanentUnlockDefinition[] contributedUnlocks = CopyOptional(unlocks, nameof(unlocks));
        CropDefinition[] contributedCrops = CopyOptional(crops, nameof(crops));
        GatheringNodeDefinition[] contributedGatheringNodes = CopyOptional(gatheringNodes, nameof(gatheringNodes));
        QuestObjectiveDefinition[] contributedQuestObjectives = CopyOptional(questObjectives, nameof(questObjectives));
        CraftingRecipeDefinition[] contributedCraftingRecipes = CopyOptional(craftingRecipes, nameof(craftingRecipes));
        AbilityFormulaPieceDefinition[] contributedFormulaPieces = CopyOptional(formulaPieces, nameof(formulaPieces));
        MarketDefinition[] contributedMarkets = CopyOptional(markets, nameof(markets));
        SettlementDefinition[] contributedSettlements = CopyOptional(settlements, nameof(settlements));
        WorldDimensionDefinition[] contributedDimensions = CopyOptional(dimensions, nameof(dimensions));
        WorldPortalDefinition[] contributedPortals = CopyOptional(portals, nameof(portals));
        WorldTravelRule[] contributedTravelRules = CopyOptional(travelRules, nameof(travelRules));

        // Uniqueness is checked only within each category, so one key may appear in, say, both
        // stats and actions. Crops, gathering nodes, quest objectives, formula pieces, travel
        // rules, structures and placements get no key check here.
        EnsureUnique(contributedContent, static item => item.Key, "content");
        EnsureUnique(contributedStats, static item => item.Key, "stat");
        EnsureUnique(contributedActions, static item => item.Key, "action");
        EnsureUnique(contributedQuests, static item => item.Key, "quest");
        // Creature interactions are keyed by the creature they belong to, so a pack can hold at
        // most one interaction per creature.
        EnsureUnique(contributedCreatureInteractions, static item => item.CreatureKey, "creature interaction");
        EnsureUnique(contributedAbilities, static item => item.Key, "ability");
        EnsureUnique(contributedAbilityEffects, static item => item.Key, "ability effect");
        EnsureUnique(contributedStatusEffects, static item => item.Key, "status effect");
        EnsureUnique(contributedLocalizationTables, static item => item.Key, "localization table");
        EnsureUnique(contributedAttributes, static item => item.Key, "attribute");
        EnsureUnique(contributedMasteries, static item => item.Key, "mastery");
        EnsureUnique(contributedUnlocks, static item => item.Key, "unlock");
        EnsureUnique(contributedCraftingRecipes, static item => item.Key, "crafting recipe");
        EnsureUnique(contributedMarkets, static item => item.Key, "market");
        EnsureUnique(contributedSettlements, static item => item.Key, "settlement");
        EnsureUnique(contributedDimensions, static item => item.Key, "dimension");
        EnsureUnique(contributedPortals, static item => item.Key, "portal");

        // Both maps are filled from the same loop, so a key found in one is always present in the
        // other. Add cannot hit a duplicate here because content keys were made unique above.
        var declaredKinds = new Dictionary<ContentKey, ContentKind>(contributedContent.Length);
        var declaredContent = new Dictionary<ContentKey, ContentDeclaration>(contributedContent.Length);
        foreach (ContentDeclaration contributedDeclaration in contributedContent)
        {
            declaredKinds.Add(contributedDeclaration.Key, contributedDeclaration.Kind);
            declaredContent.Add(contributedDeclaration.Key, contributedDeclaration);
        }

        // Each typed extension must point at a local declaration whose kind fits. For example, an
        // unlock keyed 'k' whose declaration has kind Stat fails here and names the unlocks
        // parameter, as does an unlock whose key has no declaration at all.
        foreach (PermanentUnlockDefinition unlock in contributedUnlocks)
        {
            // Unlocks are the one category that accepts two kinds: the declaration may be either
            // Knowledge or Title.
            if (!declaredKinds.TryGetValue(unlock.Key, out ContentKind unlockedKind) || unlockedKind is not (ContentKind.Knowledge or ContentKind.Title))
            {
                throw new ArgumentException($"Unlock extension '{unlock.Key}' must have a local Knowledge or Title content declaration.", nameof(unlocks));
            }
        }
        foreach (WorldStatDefinition stat in contributedStats)
        {
            if (!declaredKinds.TryGetValue(stat.Key, out ContentKind statKind) || statKind != ContentKind.Stat)
            {
                throw new ArgumentException($"Stat extension '{stat.Key}' must have a local Stat content declaration.", nameof(stats));
            }
        }
        foreach (WorldActionDefinition action in contributedActions)
        {
            if (!declaredKinds.TryGetValue(action.Key, out ContentKind actionKind) || actionKind != ContentKind.Action)
            {
                throw new ArgumentException($"Action extension '{action.Key}' must have a local Action content declaration.", nameof(actions));
            }
        }
        foreach (WorldQuestDefinition quest in contributedQuests)
        {
            if (!declaredKinds.TryGetValue(quest.Key, out ContentKind questKind) || questKind != ContentKind.Quest)
            {
                throw new ArgumentException($"Quest extension '{quest.Key}' must have a local Quest content declaration.", nameof(quests));
            }
        }
        // Unlike the other checks, this one looks up the interaction's CreatureKey rather than a
        // Key of its own, matching the key used for its uniqueness check.
        foreach (WorldCreatureInteractionDefinition interaction in contributedCreatureInteractions)
        {
            ContentKey creatureKey = interaction.CreatureKey;
            if (!declaredKinds.TryGetValue(creatureKey, out ContentKind creatureKind) || creatureKind != ContentKind.Creature)
            {
                throw new ArgumentException($"Creature interaction '{creatureKey}' must have a local Creature content declaration.", nameof(creatureInteractions));
            }
        }
        foreach (AbilityDefinition ability in contributedAbilities)
        {
            if (!declaredKinds.TryGetValue(ability.Key, out ContentKind abilityKind) || abilityKind != ContentKind.Ability)
            {
                throw new ArgumentException($"Ability extension '{ability.Key}' must have a local Ability content declaration.", nameof(abilities));
            }
        }
        foreach (AbilityEffectDefinition effect in contributedAbilityEffects)
        {
            if (!declaredKinds.TryGetValue(effect.Key, out ContentKind effectKind) || effectKind != ContentKind.AbilityEffect)
            {
                throw new ArgumentException($"Ability effect extension '{effect.Key}' must have a local AbilityEffect content declaration.", nameof(abilityEffects));
            }
        }
        foreach (StatusEffectDefinition status in contributedStatusEffects)
        {
            if (!declaredKinds.TryGetValue(status.Key, out ContentKind statusKind) || statusKind != ContentKind.StatusEffect)
            {
                throw new ArgumentException($"Status effect extension '{status.Key}' must have a local StatusEffect content declaration.", nameof(statusEffects));
            }
        }
        foreach (LocalizationTableDefinition localization in contributedLocalizationTables)
        {
            if (!declaredKinds.TryGetValue(localization.Key, out ContentKind localizationKind) || localizationKind != ContentKind.Localization)
            {
                throw new ArgumentException($"Localization table '{localization.Key}' must have a local Localization content declaration.", nameof(localizationTables));
            }
            // The indexer cannot miss here, because TryGetValue has just found the same key in
            // declaredKinds, which was filled alongside declaredContent.
            ContentDeclaration declaration = declaredContent[localization.Key];
            // Beyond the kind check, a localization table must carry the same SourceHash as its
            // declaration, or the pack is rejected.
            if (declaration.SourceHash != localization.SourceHash)
            {
                throw new ArgumentException($"Localization declaration '{declaration.Key}' source hash must match its locale, keys and values.", nameof(localizationTables));
            }
        }
        foreach (WorldAttributeDefinition attribute in contributedAttributes)
        {
            if (!declaredKinds.TryGetValue(attribute.Key, out ContentKind attributeKind) || attributeKind != ContentKind.Attribute)
            {
                throw new ArgumentException($"Attribute extension '{attribute.Key}' must have a local Attribute content declaration.", nameof(attributes));
            }
        }
        foreach (MasteryDefinition mastery in contributedMasteries)
        {
            if (!declaredKinds.TryGetValue(mastery.Key, out ContentKind masteryKind) || masteryKind != ContentKind.Mastery)
            {
                throw new ArgumentException($"Mastery extension '{mastery.Key}' must have a local Mastery content declaration.", nameof(masteries));
            }
        }

        // The scan counts CombatProfile declarations and keeps the last one seen; that declaration
        // is only used when the count is exactly one.
        ContentDeclaration? combatDeclaration = null;
        var combatProfileCount = 0;
        for (var index = 0; index < contributedContent.Length; index++)
        {
            if (contributedContent[index].Kind == ContentKind.CombatProfile)
            {
                combatDeclaration = contributedContent[index];
                combatProfileCount++;
            }
        }

        // Because ?: binds more loosely than ||, the false branch is the whole || chain. With no
        // profile, any CombatProfile declaration is an error. With a profile, there must be
        // exactly one declaration with the same key and hash, schema version 1, and a single
        // reference equal to HealthStat. The ! is safe because a count other than one
        // short-circuits first: with two declarations the count test is true and nothing is
        // dereferenced.
        if (combatProfile is null
            ? combatProfileCount != 0
            : combatProfileCount != 1
                || combatDeclaration!.Key != combatProfile.Key
                || combatDeclaration.SourceHash != combatProfile.SourceHash
                || combatDeclaration.SchemaVersion != 1
                || combatDeclaration.References.Count != 1
                || combatDeclaration.References[0] != combatProfile.HealthStat)
        {
            throw new ArgumentException("A pack combat profile requires exactly one matching declaration, hash and health reference.", nameof(combatProfile));
        }

        // Fields are set only after every check has passed. CombatProfile is therefore null
        // exactly when the pack declares no combat profile.
        CombatProfile = combatProfile;
        _content = Array.AsReadOnly(contributedContent);
        _stats = Array.AsReadOnly(contributedStats);
        _actions = Array.AsReadOnly(contributedActions);
        _quests = Array.AsReadOnly(contributedQuests);
        _creatureInteractions = Array.AsReadOnly(contributedCreatureInteractions);
        _abilities = Array.AsReadOnly(contributedAbilities);
        _abilityEffects = Array.AsReadOnly(contributedAbilityEffects);
        _statusEffects = Array.AsReadOnly(contributedStatusEffects);
        _localizationTables = Array.AsReadOnly(contributedLocalizationTables);
        _attributes = Array.AsReadOnly(contributedAttributes);
        _masteries = Array.AsReadOnly(contributedMasteries);
        _unlocks = Array.AsReadOnly(contributedUnlocks);
        _crops = Array.AsReadOnly(contributedCrops);
        _gatheringNodes = Array.AsReadOnly(contributedGatheringNodes);
        _questObjectives = Array.AsReadOnly(contributedQuestObjectives);
        _craftingRecipes = Array.AsReadOnly(contributedCraftingRecipes);
        _markets = Array.AsReadOnly(contributedMarkets);
        _settlements = Array.AsReadOnly(contributedSettlements);
        _formulaPieces = Array.AsReadOnly(contributedFormulaPieces);
        _dimensions = Array.AsReadOnly(contributedDimensions);
        _portals = Array.AsReadOnly(contributedPortals);
        _travelRules = Array.AsReadOnly(contributedTravelRules);
        // Structures and placements are copied only here, after all other checks, so a null entry
        // in them is reported only when everything else has already passed.
        _structures = Array.AsReadOnly(CopyOptional(structures, nameof(structures)));
        _structurePlacements = Array.AsReadOnly(CopyOptional(structurePlacements, nameof(structurePlacements)));
    }

    /// <summary>
    /// When not null, this profile has been matched to the pack's single CombatProfile declaration
    /// by key, hash and health reference.
    /// </summary>
    public WorldCombatProfile? CombatProfile { get; }
    public WorldPackManifest Manifest { get; }
    /// <summary>
    /// Each property returns the stored read-only wrapper itself, so repeated reads give the same
    /// instance without further copying.
    /// </summary>
    public IReadOnlyList<ContentDeclaration> Content => _content;
    public IReadOnlyList<WorldStatDefinition> Stats => _stats;
    public IReadOnlyList<WorldActionDefinition> Actions => _actions;
    public IReadOnlyList<WorldQuestDefinition> Quests => _quests;
    public IReadOnlyList<WorldCreatureInteractionDefinition> CreatureInteractions => _creatureInteractions;
    public IReadOnlyList<AbilityDefinition> Abilities => _abilities;
    public IReadOnlyList<AbilityEffectDefinition> AbilityEffects => _abilityEffects;
    public IReadOnlyList<StatusEffectDefinition> StatusEffects => _statusEffects;
    public IReadOnlyList<LocalizationTableDefinition> LocalizationTables => _localizationTables;
    public IReadOnlyList<WorldAttributeDefinition> Attributes => _attributes;
    public IReadOnlyList<MasteryDefinition> Masteries => _masteries;
    public IReadOnlyList<PermanentUnlockDefinition> Unlocks => _unlocks;
    public IReadOnlyList<CropDefinition> Crops => _crops;
    public IReadOnlyList<GatheringNodeDefinition> GatheringNodes => _gatheringNodes;
    public IReadOnlyList<QuestObjectiveDefinition> QuestObjectives => _questObjectives;
    public IReadOnlyList<CraftingRecipeDefinition> CraftingRecipes => _craftingRecipes;
    public IReadOnlyList<MarketDefinition> Markets => _markets;
    public IReadOnlyList<SettlementDefinition> Settlements => _settlements;
    public IReadOnlyList<WorldDimensionDefinition> Dimensions => _dimensions;
    public IReadOnlyList<WorldPortalDefinition> Portals => _portals;
    public IReadOnlyList<WorldTravelRule> TravelRules => _travelRules;
    public IReadOnlyList<WorldStructureBlueprint> Structures => _structures;
    public IReadOnlyList<WorldStructurePlacement> StructurePlacements => _structurePlacements;
    public IReadOnlyList<AbilityFormulaPieceDefinition> FormulaPieces => _formulaPieces;

    /// <summary>
    /// Used only for the content collection: a null sequence throws ArgumentNullException with the
    /// caller's parameter name, while an empty one passes through.
    /// </summary>
    private static T[] CopyRequired<T>(IEnumerable<T> values, string parameterName) where T : class
    {
        if (values is null)
        {
            throw new ArgumentNullException(parameterName);
        }
        return Copy(values, parameterName);
    }

    /// <summary>
    /// A null optional collection becomes Array.Empty&lt;T&gt;() and is stored as an empty list; a
    /// non-null one gets the same null-entry check as required collections.
    /// </summary>
    private static T[] CopyOptional<T>(IEnumerable<T>? values, string parameterName) where T : class
        => values is null ? Array.Empty<T>() : Copy(values, parameterName);

    /// <summary>
    /// The null test works because T is constrained to reference types. The exception names the
    /// parameter, so a caller can tell which collection held the null entry.
    /// </summary>
    private static T[] Copy<T>(IEnumerable<T> values, string parameterName) where T : class
    {
        var copy = ContentRegistryBuilder.CopyToArray(values);
        foreach (T item in copy)
        {
            if (item is null)
            {
                throw new ArgumentException("WorldPack collections cannot contain null entries.", parameterName);
            }
        }
        return copy;
    }

    /// <summary>
    /// Collections with zero or one item cannot hold duplicates and return at once. For keys [a, b,
    /// a], the third HashSet.Add returns false and the error names 'a' together with the category
    /// label. The exception carries no parameter name; only the label identifies the collection.
    /// </summary>
    private static void EnsureUnique<T>(T[] items, Func<T, ContentKey> keySelector, string label)
    {
        if (items.Length <= 1)
        {
            return;
        }

        var keys = new HashSet<ContentKey>(items.Length);
        foreach (T item in items)
        {
            ContentKey key = keySelector(item);
            if (!keys.Add(key))
            {
                throw new ArgumentException($"WorldPack contains duplicate {label} key '{key}'.");
            }
        }
    }
}

/// <summary>
/// Derives from InvalidOperationException, so callers can catch it either by that base type or by
/// this type to read the error code.
/// </summary>
public sealed class WorldPackCatalogException : InvalidOperationException
{
    public WorldPackCatalogException(WorldPackCatalogError code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>
    /// Set once in the constructor and read-only afterwards, so the code cannot change while the
    /// exception is handled.
    /// </summary>
    public WorldPackCatalogError Code { get; }
}
