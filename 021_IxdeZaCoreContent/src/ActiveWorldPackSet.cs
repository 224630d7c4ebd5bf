/*
 * Holds one validated activation of a set of world packs: the constructor checks every combat
 * profile's health stat, then takes private copies of all pre-resolved definition tables, which
 * become read-only lookup surfaces keyed by either content key or resolved content handle. The
 * content registry is the one piece that can change, and only on a fresh instance:
 * AdoptSavedContentIdentity clones the set with an adopted registry, and ArrangeForSavedLayout
 * asks the source catalog to re-enable the same packs in a saved key order before adopting the
 * saved mapping and content identity. Lookups come in three forms: TryGet returns false on a miss,
 * Get throws KeyNotFoundException, and TryResolve maps a key to a handle through the current
 * Content and then checks that the handle names an active definition of that kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// Immutable validated extension set.
    /// </summary>
    public sealed class ActiveWorldPackSet
    {
        /// <summary>
        /// Wraps a clone of the constructor's array, so later writes to the caller's array never
        /// reach Definitions.
        /// </summary>
        private readonly ReadOnlyCollection<WorldPackDefinition> _definitions;
        private readonly Dictionary<ContentKey, WorldStatDefinition> _stats;
        private readonly Dictionary<ContentKey, WorldActionDefinition> _actions;
        private readonly Dictionary<ContentKey, WorldQuestDefinition> _quests;
        /// <summary>
        /// Tables keyed by ContentKey are looked up by key directly; tables keyed by ContentHandle
        /// need a key resolved through Content first, as the TryResolve and key-based TryGet
        /// methods do.
        /// </summary>
        private readonly Dictionary<ContentKey, WorldCreatureInteractionDefinition>
            _creatureInteractions;
        private readonly Dictionary<ContentHandle, ResolvedAbilityDefinition> _abilities;
        private readonly Dictionary<ContentHandle, ResolvedAbilityEffectDefinition>
            _abilityEffects;
        private readonly Dictionary<ContentHandle, ResolvedStatusEffectDefinition>
            _statusEffects;
        private readonly Dictionary<ContentHandle, ResolvedLocalizationTableDefinition>
            _localizationTables;
        private readonly Dictionary<ContentHandle, WorldAttributeDefinition>
            _attributes;
        private readonly Dictionary<ContentHandle, MasteryDefinition> _masteries;
        private readonly Dictionary<ContentHandle, PermanentUnlockDefinition> _unlocks;
        private readonly Dictionary<ContentHandle, ResolvedCropDefinition> _crops;
        private readonly Dictionary<ContentHandle, ResolvedGatheringNodeDefinition>
            _gatheringNodes;
        private readonly Dictionary<ContentHandle, ResolvedQuestObjectiveDefinition>
            _questObjectives;
        private readonly Dictionary<ContentHandle, ResolvedCraftingRecipeDefinition>
            _craftingRecipes;
        private readonly Dictionary<ContentHandle, ResolvedMarketDefinition> _markets;
        private readonly Dictionary<ContentHandle, ResolvedSettlementDefinition>
            _settlements;
        private readonly Dictionary<ContentKey, WorldDimensionDefinition> _dimensions;
        private readonly Dictionary<ContentKey, WorldPortalDefinition> _portals;
        private readonly Dictionary<ContentKey, WorldTravelRule> _travelRules;
        /// <summary>
        /// A second index over travel rules, keyed by portal key rather than by the rule's own key;
        /// it is copied as passed in and is not checked against _travelRules here.
        /// </summary>
        private readonly Dictionary<ContentKey, WorldTravelRule> _travelRulesByPortal;
        private readonly Dictionary<ContentHandle, AbilityFormulaPieceDefinition>
            _formulaPieces;
        /// <summary>
        /// Same values as _localizationTables, sorted by locale and then by handle, so
        /// LocalizationTables enumerates in a fixed order that does not depend on dictionary
        /// enumeration order.
        /// </summary>
        private readonly ReadOnlyCollection<ResolvedLocalizationTableDefinition>
            _orderedLocalizationTables;
        /// <summary>
        /// Pack ids of every definition, for ContainsPack; two definitions with the same id
        /// collapse to one entry.
        /// </summary>
        private readonly HashSet<ContentKey> _packIds;
        /// <summary>
        /// Not readonly because Structures fills it on first read; a clone made by MemberwiseClone
        /// carries over whatever value it holds at that moment.
        /// </summary>
        private WorldStructureRegistry _structures;

        internal ActiveWorldPackSet(
            WorldPackManifest rootManifest,
            WorldPackDefinition[] definitions,
            FrozenContentRegistry content,
            Hash256 packSetHash,
            Dictionary<ContentKey, WorldStatDefinition> stats,
            Dictionary<ContentKey, WorldActionDefinition> actions,
            Dictionary<ContentKey, WorldQuestDefinition> quests,
            Dictionary<ContentKey, WorldCreatureInteractionDefinition>
                creatureInteractions,
            Dictionary<ContentHandle, ResolvedAbilityDefinition> abilities,
            Dictionary<ContentHandle, ResolvedAbilityEffectDefinition> abilityEffects,
            Dictionary<ContentHandle, ResolvedStatusEffectDefinition> statusEffects,
            Dictionary<ContentHandle, ResolvedLocalizationTableDefinition>
                localizationTables,
            Dictionary<ContentHandle, WorldAttributeDefinition> attributes,
            Dictionary<ContentHandle, MasteryDefinition> masteries,
            Dictionary<ContentHandle, PermanentUnlockDefinition> unlocks,
            Dictionary<ContentHandle, ResolvedCropDefinition> crops,
            Dictionary<ContentHandle, ResolvedGatheringNodeDefinition> gatheringNodes,
            Dictionary<ContentHandle, ResolvedQuestObjectiveDefinition> questObjectives,
            Dictionary<ContentHandle, ResolvedCraftingRecipeDefinition> craftingRecipes,
            Dictionary<ContentHandle, AbilityFormulaPieceDefinition> formulaPieces,
            Dictionary<ContentHandle, ResolvedMarketDefinition> markets,
            Dictionary<ContentHandle, ResolvedSettlementDefinition> settlements,
            Dictionary<ContentKey, WorldDimensionDefinition> dimensions,
            Dictionary<ContentKey, WorldPortalDefinition> portals,
            Dictionary<ContentKey, WorldTravelRule> travelRules,
            Dictionary<ContentKey, WorldTravelRule> travelRulesByPortal)
        {
            // Every combat profile's health stat must be an active stat whose
            // initial value lies above its minimum; the root pack's profile
            // becomes the active one.
            foreach (WorldPackDefinition entry in definitions)
            {
                // A pack without a combat profile is skipped and imposes no health-stat rule.
                WorldCombatProfile profile = entry.CombatProfile;
                if (profile == null) continue;
                WorldStatDefinition healthStat;
                // Two checks must both pass: the health stat key must be in the active stats
                // table, and the declaration that Content resolves for that key must be of kind
                // Stat; failing either throws before any field is assigned.
                if (!stats.TryGetValue(profile.HealthStat, out healthStat)
                    || content.GetDeclaration(content.Resolve(profile.HealthStat)).Kind
                        != ContentKind.Stat)
                {
                    throw new WorldPackCatalogException(
                        WorldPackCatalogError.InvalidDefinition,
                        $"Combat profile '{profile.Key}' requires an active stat with " +
                        "a living initial value.");
                }
                // The initial value must be strictly above the minimum: with minimum 0, initial 0
                // is rejected and initial 1 is accepted.
                if (healthStat.InitialValue <= healthStat.Minimum)
                {
                    throw new WorldPackCatalogException(
                        WorldPackCatalogError.InvalidDefinition,
                        $"Combat profile '{profile.Key}' requires an active stat with " +
                        "a living initial value.");
                }
                // Only the root pack's profile is resolved and exposed; profiles of other packs
                // are validated but not kept, and if the root pack has none, CombatProfile stays
                // null.
                if (entry.Manifest.Id == rootManifest.Id)
                {
                    CombatProfile = new ResolvedCombatProfile(
                        profile, content, healthStat);
                }
            }

            RootManifest = rootManifest;
            // A private copy keeps the activation immutable to callers.
            _definitions = Array.AsReadOnly((WorldPackDefinition[])definitions.Clone());
            Content = content;
            PackSetHash = packSetHash;
            // Each table is copied into a new dictionary, so changes the caller makes to its own
            // dictionaries after construction do not change this activation.
            _stats = new Dictionary<ContentKey, WorldStatDefinition>(stats);
            _actions = new Dictionary<ContentKey, WorldActionDefinition>(actions);
            _quests = new Dictionary<ContentKey, WorldQuestDefinition>(quests);
            _creatureInteractions =
                new Dictionary<ContentKey, WorldCreatureInteractionDefinition>(
                    creatureInteractions);
            _abilities = new Dictionary<ContentHandle, ResolvedAbilityDefinition>(abilities);
            _abilityEffects =
                new Dictionary<ContentHandle, ResolvedAbilityEffectDefinition>(
                    abilityEffects);
            _statusEffects =
                new Dictionary<ContentHandle, ResolvedStatusEffectDefinition>(
                    statusEffects);
            _localizationTables =
                new Dictionary<ContentHandle, ResolvedLocalizationTableDefinition>(
                    localizationTables);
            _attributes = new Dictionary<ContentHandle, WorldAttributeDefinition>(
                attributes);
            _masteries = new Dictionary<ContentHandle, MasteryDefinition>(masteries);
            _unlocks = new Dictionary<ContentHandle, PermanentUnlockDefinition>(unlocks);
            _crops = new Dictionary<ContentHandle, ResolvedCropDefinition>(crops);
            _gatheringNodes =
                new Dictionary<ContentHandle, ResolvedGatheringNodeDefinition>(
                    gatheringNodes);
            _questObjectives =
                new Dictionary<ContentHandle, ResolvedQuestObjectiveDefinition>(
                    questObjectives);
            _craftingRecipes =
                new Dictionary<ContentHandle, ResolvedCraftingRecipeDefinition>(
                    craftingRecipes);
            _formulaPieces =
                new Dictionary<ContentHandle, AbilityFormulaPieceDefinition>(
                    formulaPieces);
            _markets = new Dictionary<ContentHandle, ResolvedMarketDefinition>(markets);
            _settlements =
                new Dictionary<ContentHandle, ResolvedSettlementDefinition>(settlements);
            _dimensions = new Dictionary<ContentKey, WorldDimensionDefinition>(dimensions);
            _portals = new Dictionary<ContentKey, WorldPortalDefinition>(portals);
            _travelRules = new Dictionary<ContentKey, WorldTravelRule>(travelRules);
            _travelRulesByPortal =
                new Dictionary<ContentKey, WorldTravelRule>(travelRulesByPortal);
            // The ordered view of the localization tables is built once at activation.
            ResolvedLocalizationTableDefinition[] orderedTables =
                new ResolvedLocalizationTableDefinition[localizationTables.Count];
            // An empty localization table set yields an empty ordered list without calling CopyTo.
            if (orderedTables.Length != 0)
            {
                localizationTables.Values.CopyTo(orderedTables, 0);
            }
            // Sorting is skipped for zero or one table, where order is already fixed.
            if (orderedTables.Length > 1)
            {
                // Orders by locale first and breaks ties by handle; for example (fr, h2), (en,
                // h5), (en, h3) becomes (en, h3), (en, h5), (fr, h2).
                Array.Sort(orderedTables, (left, right) =>
                {
                    int byLocale = left.Locale.CompareTo(right.Locale);
                    return byLocale != 0
                        ? byLocale
                        : left.Handle.CompareTo(right.Handle);
                });
            }
            _orderedLocalizationTables = Array.AsReadOnly(orderedTables);
            _packIds = new HashSet<ContentKey>(definitions.Length);
            for (int index = 0; index < definitions.Length; index++)
            {
                _packIds.Add(definitions[index].Manifest.Id);
            }
        }

        /// <summary>
        /// Null when the root pack declares no combat profile; otherwise built from the root pack's
        /// validated profile and its health stat.
        /// </summary>
        public ResolvedCombatProfile CombatProfile { get; }
        public WorldPackManifest RootManifest { get; }

        /// <summary>
        /// Read-only view over the cloned definitions array, in the order the constructor received
        /// them.
        /// </summary>
        public IReadOnlyList<WorldPackDefinition> Definitions => _definitions;
        /// <summary>
        /// Structural registry over the active packs, built on first use.
        /// </summary>
        public WorldStructureRegistry Structures
        {
            get
            {
                // Built from the definitions on the first read and cached in _structures for later
                // reads.
                return _structures
                    ?? (_structures = WorldStructureRegistry.FromPacks(_definitions));
            }
        }
        /// <summary>
        /// The only property with a setter; it is replaced on new instances by
        /// AdoptSavedContentIdentity and ArrangeForSavedLayout, never on an instance already handed
        /// out.
        /// </summary>
        public FrozenContentRegistry Content { get; private set; }
        /// <summary>
        /// Set once at construction; ArrangeForSavedLayout compares it against a re-enabled
        /// activation to detect a changed catalog.
        /// </summary>
        public Hash256 PackSetHash { get; }
        /// <summary>
        /// Adopt a saved game's content identity as the active one. The save's
        /// mapping hash must match this activation's mapping.
        /// </summary>
        public ActiveWorldPackSet AdoptSavedContentIdentity(
            Hash256 savedMappingHash,
            Hash256 savedContentHash,
            IReadOnlyDictionary<ContentKey, Hash256> savedTemplateSources = null)
        {
            // The save's handles are only meaningful under the same key-to-handle mapping, so a
            // differing mapping hash stops adoption before the registry is touched.
            if (savedMappingHash != Content.MappingHash)
            {
                throw new InvalidOperationException(
                    "A save whose content mapping differs cannot adopt this activation: "
                    + "its handles name other content.");
            }
            // The registry performs the adoption; savedTemplateSources may be null and is passed
            // on as given.
            FrozenContentRegistry adopted = Content.AdoptContentIdentity(
                savedContentHash, savedTemplateSources);
            // When the registry hands back the same instance, there is nothing new to adopt and
            // this activation is returned unchanged.
            if (ReferenceEquals(adopted, Content))
            {
                return this;
            }
            // A shallow clone shares every table, the definitions view and the cached structures
            // with this instance; only Content differs, so the original activation keeps its own
            // registry.
            ActiveWorldPackSet result = (ActiveWorldPackSet)MemberwiseClone();
            result.Content = adopted;
            return result;
        }

        /// <summary>
        /// Set outside this class; ArrangeForSavedLayout requires it to be non-null.
        /// </summary>
        internal WorldPackCatalog SourceCatalog { get; set; }

        /// <summary>
        /// The root pack id handed back to SourceCatalog when re-enabling with a new key layout.
        /// </summary>
        internal ContentKey SourceRootPackId { get; set; }

        /// <summary>
        /// Re-enables this activation's packs from their source catalog in the
        /// saved layout's key order and adopts the saved mapping and content
        /// identity.
        /// </summary>
        public ActiveWorldPackSet ArrangeForSavedLayout(
            IReadOnlyList<ContentKey> layoutKeys,
            Hash256 savedMappingHash,
            Hash256 savedContentHash,
            IReadOnlyDictionary<ContentKey, Hash256> savedTemplateSources = null)
        {
            // Checks run in this order: null layout, missing catalog, then an already-adopted
            // identity; each throws before the catalog is called.
            if (layoutKeys == null)
            {
                throw new ArgumentNullException(nameof(layoutKeys));
            }
            if (SourceCatalog == null)
            {
                throw new InvalidOperationException(
                    "Only an activation enabled from a WorldPack catalog can be re-arranged.");
            }
            // Re-arranging changes which handles keys map to, so a registry that already took a
            // saved mapping or content identity is refused.
            if (Content.IsMappingIdentityAdopted || Content.IsContentIdentityAdopted)
            {
                throw new InvalidOperationException(
                    "An activation that already adopted a saved identity cannot be re-arranged.");
            }
            // Produces a new activation from the catalog; this instance is left as it was.
            ActiveWorldPackSet arranged =
                SourceCatalog.EnableWithKeyLayout(SourceRootPackId, layoutKeys);
            // The re-enabled set must have the same pack set hash and the same root id and version
            // as this one, or the new layout would apply to different content.
            if (arranged.PackSetHash != PackSetHash
                || arranged.RootManifest.Id != RootManifest.Id
                || arranged.RootManifest.Version != RootManifest.Version)
            {
                // The re-enabled packs no longer match this activation.
                throw new InvalidOperationException(
                    "The WorldPack catalog changed since this activation; it cannot be re-arranged.");
            }
            // The mapping identity is adopted first and the content identity second, each on the
            // registry returned by the previous step; the result replaces the new activation's
            // Content before it is returned.
            arranged.Content = arranged.Content
                .AdoptMappingIdentity(savedMappingHash)
                .AdoptContentIdentity(savedContentHash, savedTemplateSources);
            return arranged;
        }

        /// <summary>
        /// Each count is the size of the private copy taken at construction, so it does not follow
        /// later changes to the caller's dictionaries.
        /// </summary>
        public int StatCount => _stats.Count;
        public int ActionCount => _actions.Count;
        public int QuestCount => _quests.Count;
        public int CreatureInteractionCount => _creatureInteractions.Count;
        public int AbilityCount => _abilities.Count;
        public int AbilityEffectCount => _abilityEffects.Count;
        public int StatusEffectCount => _statusEffects.Count;
        public int LocalizationTableCount => _localizationTables.Count;
        public int AttributeCount => _attributes.Count;
        public int MasteryCount => _masteries.Count;
        public int UnlockCount => _unlocks.Count;
        public int CropCount => _crops.Count;
        public int GatheringNodeCount => _gatheringNodes.Count;
        public int QuestObjectiveCount => _questObjectives.Count;
        public int CraftingRecipeCount => _craftingRecipes.Count;
        public int MarketCount => _markets.Count;
        public int SettlementCount => _settlements.Count;
        public int FormulaPieceCount => _formulaPieces.Count;
        public int DimensionCount => _dimensions.Count;
        public int PortalCount => _portals.Count;
        /// <summary>
        /// Returns the pre-sorted list, not the dictionary, so callers see locale-then-handle
        /// order.
        /// </summary>
        public IReadOnlyList<ResolvedLocalizationTableDefinition>
            LocalizationTables => _orderedLocalizationTables;
        public IEnumerable<ResolvedCropDefinition> Crops => _crops.Values;
        public IEnumerable<ResolvedGatheringNodeDefinition> GatheringNodes =>
            _gatheringNodes.Values;
        public IEnumerable<ResolvedQuestObjectiveDefinition> QuestObjectives =>
            _questObjectives.Values;
        public IEnumerable<ResolvedCraftingRecipeDefinition> CraftingRecipes =>
            _craftingRecipes.Values;
        public IEnumerable<ResolvedMarketDefinition> Markets => _markets.Values;
        /// <summary>
        /// Exposes the settlement table itself through a read-only interface, unlike the other
        /// tables, which are exposed only as value sequences.
        /// </summary>
        public IReadOnlyDictionary<ContentHandle, ResolvedSettlementDefinition>
            Settlements => _settlements;
        public IEnumerable<ResolvedSettlementDefinition> AllSettlements =>
            _settlements.Values;
        public IEnumerable<AbilityFormulaPieceDefinition> FormulaPieces =>
            _formulaPieces.Values;
        public IEnumerable<WorldDimensionDefinition> Dimensions => _dimensions.Values;
        public IEnumerable<WorldPortalDefinition> Portals => _portals.Values;
        public IEnumerable<WorldTravelRule> TravelRules => _travelRules.Values;
        public int TravelRuleCount => _travelRules.Count;

        /// <summary>
        /// Matches pack ids of all definitions in the set, not only the root pack.
        /// </summary>
        public bool ContainsPack(ContentKey packId) => _packIds.Contains(packId);

        public bool TryGetStat(ContentKey key, out WorldStatDefinition definition) =>
            _stats.TryGetValue(key, out definition);

        public bool TryGetAction(ContentKey key, out WorldActionDefinition definition) =>
            _actions.TryGetValue(key, out definition);

        public bool TryGetQuest(ContentKey key, out WorldQuestDefinition definition) =>
            _quests.TryGetValue(key, out definition);

        public bool TryGetCreatureInteraction(
            ContentKey key,
            out WorldCreatureInteractionDefinition definition) =>
            _creatureInteractions.TryGetValue(key, out definition);

        public bool TryGetAbility(ContentHandle handle, out ResolvedAbilityDefinition definition) =>
            _abilities.TryGetValue(handle, out definition);

        public bool TryGetAbilityEffect(
            ContentHandle handle,
            out ResolvedAbilityEffectDefinition definition) =>
            _abilityEffects.TryGetValue(handle, out definition);

        public bool TryGetStatusEffect(
            ContentHandle handle,
            out ResolvedStatusEffectDefinition definition) =>
            _statusEffects.TryGetValue(handle, out definition);

        public bool TryGetLocalizationTable(
            ContentHandle handle,
            out ResolvedLocalizationTableDefinition definition) =>
            _localizationTables.TryGetValue(handle, out definition);

        public bool TryGetAttribute(
            ContentHandle handle,
            out WorldAttributeDefinition definition) =>
            _attributes.TryGetValue(handle, out definition);

        public bool TryGetMastery(ContentHandle handle, out MasteryDefinition definition) =>
            _masteries.TryGetValue(handle, out definition);

        public bool TryGetUnlock(ContentHandle handle, out PermanentUnlockDefinition definition) =>
            _unlocks.TryGetValue(handle, out definition);

        public bool TryGetCrop(ContentHandle handle, out ResolvedCropDefinition definition) =>
            _crops.TryGetValue(handle, out definition);

        public bool TryGetGatheringNode(
            ContentHandle handle,
            out ResolvedGatheringNodeDefinition definition) =>
            _gatheringNodes.TryGetValue(handle, out definition);

        public bool TryGetQuestObjective(
            ContentHandle handle,
            out ResolvedQuestObjectiveDefinition definition) =>
            _questObjectives.TryGetValue(handle, out definition);

        public bool TryGetCraftingRecipe(
            ContentHandle handle,
            out ResolvedCraftingRecipeDefinition definition) =>
            _craftingRecipes.TryGetValue(handle, out definition);

        public bool TryGetMarket(ContentHandle handle, out ResolvedMarketDefinition definition) =>
            _markets.TryGetValue(handle, out definition);

        /// <summary>
        /// Resolves the key through the current Content, so after an identity adoption it uses the
        /// adopted registry; an unknown key gives false and a null definition.
        /// </summary>
        public bool TryGetMarket(ContentKey key, out ResolvedMarketDefinition definition)
        {
            if (Content.TryResolve(key, out ContentHandle handle))
            {
                return TryGetMarket(handle, out definition);
            }
            definition = null;
            return false;
        }

        public bool TryGetSettlement(
            ContentHandle handle,
            out ResolvedSettlementDefinition definition) =>
            _settlements.TryGetValue(handle, out definition);

        /// <summary>
        /// Works like the key-based TryGetMarket: a key that Content cannot resolve gives false and
        /// null, while a resolved key falls through to the handle lookup.
        /// </summary>
        public bool TryGetSettlement(
            ContentKey key,
            out ResolvedSettlementDefinition definition)
        {
            if (Content.TryResolve(key, out ContentHandle handle))
            {
                return TryGetSettlement(handle, out definition);
            }

            definition = null;
            return false;
        }

        public bool TryGetFormulaPiece(
            ContentHandle handle,
            out AbilityFormulaPieceDefinition definition) =>
            _formulaPieces.TryGetValue(handle, out definition);

        public bool TryGetDimension(ContentKey key, out WorldDimensionDefinition definition) =>
            _dimensions.TryGetValue(key, out definition);

        public bool TryGetPortal(ContentKey key, out WorldPortalDefinition definition) =>
            _portals.TryGetValue(key, out definition);

        public bool TryGetTravelRule(ContentKey key, out WorldTravelRule rule) =>
            _travelRules.TryGetValue(key, out rule);

        /// <summary>
        /// Looks up the portal-keyed index, not the table of rules keyed by their own keys.
        /// </summary>
        public bool TryGetTravelRuleForPortal(ContentKey portalKey, out WorldTravelRule rule) =>
            _travelRulesByPortal.TryGetValue(portalKey, out rule);

        /// <summary>
        /// The handle is written by Content.TryResolve before the table check, so a key that
        /// resolves to non-ability content returns false with a handle still set.
        /// </summary>
        public bool TryResolveAbility(ContentKey key, out ContentHandle handle) =>
            Content.TryResolve(key, out handle) && _abilities.ContainsKey(handle);

        /// <summary>
        /// As with TryResolveAbility, a false result can still leave a resolved handle in the out
        /// parameter when the key names other content.
        /// </summary>
        public bool TryResolveLocalizationTable(ContentKey key, out ContentHandle handle) =>
            Content.TryResolve(key, out handle) && _localizationTables.ContainsKey(handle);

        public bool TryResolveAttribute(ContentKey key, out ContentHandle handle) =>
            Content.TryResolve(key, out handle) && _attributes.ContainsKey(handle);

        public bool TryResolveMastery(ContentKey key, out ContentHandle handle) =>
            Content.TryResolve(key, out handle) && _masteries.ContainsKey(handle);

        public bool TryResolveUnlock(ContentKey key, out ContentHandle handle) =>
            Content.TryResolve(key, out handle) && _unlocks.ContainsKey(handle);

        /// <summary>
        /// The throwing counterpart of TryGetStat, for callers that treat an inactive key as an
        /// error.
        /// </summary>
        public WorldStatDefinition GetStat(ContentKey key) =>
            _stats.TryGetValue(key, out WorldStatDefinition value)
                ? value
                : throw new KeyNotFoundException($"Stat extension '{key}' is not active.");

        public WorldActionDefinition GetAction(ContentKey key) =>
            _actions.TryGetValue(key, out WorldActionDefinition value)
                ? value
                : throw new KeyNotFoundException($"Action extension '{key}' is not active.");

        public WorldQuestDefinition GetQuest(ContentKey key) =>
            _quests.TryGetValue(key, out WorldQuestDefinition value)
                ? value
                : throw new KeyNotFoundException($"Quest extension '{key}' is not active.");

        public WorldCreatureInteractionDefinition GetCreatureInteraction(
            ContentKey key) =>
            _creatureInteractions.TryGetValue(
                key,
                out WorldCreatureInteractionDefinition value)
                ? value
                : throw new KeyNotFoundException(
                    $"Creature interaction '{key}' is not active.");

        /// <summary>
        /// Handle-keyed Get methods take an already resolved handle; a key has to go through the
        /// matching TryResolve method first.
        /// </summary>
        public ResolvedAbilityDefinition GetAbility(ContentHandle handle) =>
            _abilities.TryGetValue(handle, out ResolvedAbilityDefinition value)
                ? value
                : throw new KeyNotFoundException($"Ability handle '{handle}' is not active.");

        public ResolvedAbilityEffectDefinition GetAbilityEffect(ContentHandle handle) =>
            _abilityEffects.TryGetValue(handle, out ResolvedAbilityEffectDefinition value)
                ? value
                : throw new KeyNotFoundException(
                    $"Ability effect handle '{handle}' is not active.");

        public ResolvedStatusEffectDefinition GetStatusEffect(ContentHandle handle) =>
            _statusEffects.TryGetValue(handle, out ResolvedStatusEffectDefinition value)
                ? value
                : throw new KeyNotFoundException(
                    $"Status effect handle '{handle}' is not active.");

        public ResolvedLocalizationTableDefinition GetLocalizationTable(
            ContentHandle handle) =>
            _localizationTables.TryGetValue(
                handle,
                out ResolvedLocalizationTableDefinition value)
                ? value
                : throw new KeyNotFoundException(
                    $"Localization table handle '{handle}' is not active.");

        public WorldAttributeDefinition GetAttribute(ContentHandle handle) =>
            _attributes.TryGetValue(handle, out WorldAttributeDefinition value)
                ? value
                : throw new KeyNotFoundException($"Attribute handle '{handle}' is not active.");

        public PermanentUnlockDefinition GetUnlock(ContentHandle handle) =>
            _unlocks.TryGetValue(handle, out PermanentUnlockDefinition value)
                ? value
                : throw new KeyNotFoundException($"Unlock handle '{handle}' is not active.");

        /// <summary>
        /// Throws KeyNotFoundException naming the handle when it is not an active mastery, matching
        /// the other Get methods.
        /// </summary>
        public MasteryDefinition GetMastery(ContentHandle handle) =>
            _masteries.TryGetValue(handle, out MasteryDefinition value)
                ? value
                : throw new KeyNotFoundException($"Mastery handle '{handle}' is not active.");
    }
}
