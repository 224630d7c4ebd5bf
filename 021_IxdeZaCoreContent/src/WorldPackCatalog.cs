/*
 * Keeps installed world-pack definitions keyed by manifest id, and turns a chosen root pack plus
 * its dependencies into an ActiveWorldPackSet. Enabling walks the dependency closure and has
 * WorldPackGraph order it. It then flattens each pack's content declarations in that order,
 * validates them and freezes them into a registry. A chain of builders then resolves each kind of
 * extension descriptor against that registry and checks it against tables built earlier. Failures
 * found here are reported as WorldPackCatalogException, and the active set is replaced only after
 * the whole build succeeds.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// Explicit installation and active-set state. Installed packs do not affect gameplay by themselves.
/// </summary>
public sealed class WorldPackCatalog
{
    /// <summary>
    /// Installed definitions keyed by manifest id, one entry per id as enforced by Install. An
    /// entry here does nothing by itself; only Enable reads these definitions to build a set.
    /// </summary>
    private readonly Dictionary<ContentKey, WorldPackDefinition> _installed = new();
    public int InstalledCount => _installed.Count;
    /// <summary>
    /// Set only by the public Enable, which assigns a fully built set, and cleared by Disable;
    /// EnableWithKeyLayout never touches it. Uninstall reads it to refuse removing packs that are
    /// part of it.
    /// </summary>
    public ActiveWorldPackSet? Active { get; private set; }

    /// <summary>
    /// Returns a fresh array on each call, so callers cannot change the catalog through it. Ids are
    /// sorted by ordinal comparison of the key text, so the listing does not follow dictionary
    /// order.
    /// </summary>
    public IReadOnlyList<ContentKey> InstalledPackIds
    {
        get
        {
            // Returns the shared empty array, so nothing is allocated when no pack is installed.
            if (_installed.Count == 0) return Array.Empty<ContentKey>();
            var names = new ContentKey[_installed.Count];
            _installed.Keys.CopyTo(names, 0);
            // Sorting is skipped for a single id. Example: key texts "b", "A", "a" come out as
            // "A", "a", "b", because ordinal comparison orders by code unit and uppercase letters
            // come first.
            if (names.Length > 1) Array.Sort(names, static (left, right) => string.CompareOrdinal(left.Value, right.Value));
            return names;
        }
    }

    /// <summary>
    /// Only stores the definition under its manifest id. Dependencies and versions are not checked
    /// here but when a set is enabled, so packs can be installed in any order.
    /// </summary>
    public void Install(WorldPackDefinition definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        var id = definition.Manifest.Id;
        // Installing an id again is rejected even when the version differs; the old pack must be
        // uninstalled first.
        if (_installed.ContainsKey(id)) throw new WorldPackCatalogException(WorldPackCatalogError.DuplicateInstall, $"WorldPack '{id}' is already installed.");
        _installed.Add(id, definition);
    }

    /// <summary>
    /// Three guards run in order: the pack must be installed, it must not be in the active set, and
    /// no installed pack may list it as a dependency. The entry is removed only when all three
    /// pass.
    /// </summary>
    public void Uninstall(ContentKey packId)
    {
        if (!_installed.ContainsKey(packId)) throw new WorldPackCatalogException(WorldPackCatalogError.PackNotInstalled, $"WorldPack '{packId}' is not installed.");
        // This check comes before the dependent scan, so an active pack reports ActivePackInUse
        // even when other packs also depend on it.
        if (Active is not null && Active.ContainsPack(packId)) throw new WorldPackCatalogException(WorldPackCatalogError.ActivePackInUse, $"WorldPack '{packId}' is active and must be disabled first.");
        WorldPackDefinition? dependent = null;
        // Scans every installed manifest and matches dependency entries by pack id only; version
        // ranges play no part here. The inner break ends the scan of one manifest, the outer check
        // ends the whole search, and the first dependent found is named in the error.
        foreach (var candidate in _installed.Values)
        {
            foreach (var dependency in candidate.Manifest.Dependencies)
                if (dependency.PackId == packId) { dependent = candidate; break; }
            if (dependent is not null) break;
        }
        if (dependent is not null) throw new WorldPackCatalogException(WorldPackCatalogError.DependencyInUse, $"WorldPack '{packId}' is required by installed pack '{dependent.Manifest.Id}'.");
        _installed.Remove(packId);
    }

    /// <summary>
    /// Builds a set from the root and its dependencies and makes it the active set.
    /// </summary>
    public ActiveWorldPackSet Enable(ContentKey rootPackId) => Enable(rootPackId, null, true);

    /// <summary>
    /// Builds the same kind of set but passes leadingKeys on to the registry freeze. It returns the
    /// set without replacing Active, so the current active set stays in place.
    /// </summary>
    public ActiveWorldPackSet EnableWithKeyLayout(ContentKey rootPackId, IReadOnlyList<ContentKey> leadingKeys)
        => leadingKeys is null ? throw new ArgumentNullException(nameof(leadingKeys)) : Enable(rootPackId, leadingKeys, false);

    /// <summary>
    /// Any step can throw. Because Active is assigned only at the very end, a failure anywhere
    /// leaves the previous active set as it was.
    /// </summary>
    private ActiveWorldPackSet Enable(ContentKey rootPackId, IReadOnlyList<ContentKey>? leadingKeys, bool makeActive)
    {
        var selected = new Dictionary<ContentKey, WorldPackDefinition>();
        // Fills selected with the root and every transitive dependency, checking presence, version
        // ranges and cycles along the way. A root that is not installed fails here with
        // PackNotInstalled.
        Collect(rootPackId, new HashSet<ContentKey>(), selected);
        IReadOnlyList<WorldPackManifest> ordered;
        try
        {
            // Only manifests go to the graph; the definitions are looked up again by id once the
            // order is known.
            var manifests = new WorldPackManifest[selected.Count];
            var count = 0;
            foreach (var definition in selected.Values) manifests[count++] = definition.Manifest;
            // WorldPackGraph decides the pack order. Its exceptions are remapped so that callers
            // only see catalog error codes.
            ordered = WorldPackGraph.Resolve(manifests);
        }
        catch (WorldPackGraphException exception) { throw FromGraph(exception); }
        // Walks the ordered manifests back to their definitions while summing content counts, so
        // the declaration array gets its exact size. Example: packs with 3 and 5 declarations give
        // an array of 8.
        var definitions = new WorldPackDefinition[ordered.Count];
        var declarationCount = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            // Every id the graph returns can be found in selected, because the graph's input was
            // built from selected.
            var definition = selected[ordered[i].Id];
            definitions[i] = definition;
            declarationCount += definition.Content.Count;
        }
        var declarations = declarationCount == 0 ? Array.Empty<ContentDeclaration>() : new ContentDeclaration[declarationCount];
        var declarationIndex = 0;
        // Copies declarations pack by pack in resolved order and, within a pack, in declaration
        // order. The validator and the registry builder receive them in this order.
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var contentDeclarations = producedDefinition.Content;
            for (var contentIndex = 0; contentIndex < contentDeclarations.Count; contentIndex++)
                declarations[declarationIndex++] = contentDeclarations[contentIndex];
        }
        // Only Error-severity issues stop the build, and the first one in Issues order becomes the
        // exception message. Issues of other severities pass, and the report's PackSetHash is
        // carried into the built set.
        var contractReport = ContentContractValidator.Validate(ordered, declarations);
        foreach (var issue in contractReport.Issues)
        {
            if (issue.Severity == ContentValidationSeverity.Error)
                throw new WorldPackCatalogException(
                    WorldPackCatalogError.InvalidDefinition,
                    issue.Code + " " + issue.Location + ": " + issue.Message);
        }
        FrozenContentRegistry content;
        try
        {
            // Declares every flattened declaration and then freezes the registry; leadingKeys is
            // null for a plain Enable. Registry and argument failures become InvalidDefinition
            // with the original kept as inner exception; other exception types pass through
            // unchanged.
            var builder = new ContentRegistryBuilder();
            for (var i = 0; i < declarations.Length; i++) builder.Declare(declarations[i]);
            content = builder.BuildAndFreeze(leadingKeys);
        }
        catch (Exception exception) when (exception is ContentRegistryException or ArgumentException)
        {
            throw new WorldPackCatalogException(WorldPackCatalogError.InvalidDefinition, exception.Message, exception);
        }
        // The builder order matters. Actions need stats, creature interactions need actions,
        // ability effects need stats and status effects, and abilities need stats and effects.
        // Portals need dimensions, and travel rules need both dimensions and portals.
        var stats = BuildStats(definitions, content);
        var actions = BuildActions(definitions, content, stats);
        var quests = BuildQuests(definitions, content);
        var creatureInteractions = BuildCreatureInteractions(definitions, content, actions);
        var localizationTables = BuildLocalizationTables(definitions, content);
        var statusEffects = BuildStatusEffects(definitions, content);
        var abilityEffects = BuildAbilityEffects(definitions, content, stats, statusEffects);
        var abilities = BuildAbilities(definitions, content, stats, abilityEffects);
        var attributes = BuildAttributes(definitions, content);
        var masteries = BuildMasteries(definitions, content);
        var unlocks = BuildUnlocks(definitions, content);
        var crops = BuildCrops(definitions, content);
        var gatheringNodes = BuildGatheringNodes(definitions, content);
        var questObjectives = BuildQuestObjectives(definitions, content);
        var craftingRecipes = BuildCraftingRecipes(definitions, content);
        var formulaPieces = BuildFormulaPieces(definitions, content);
        var markets = BuildMarkets(definitions, content);
        var settlements = BuildSettlements(definitions, content);
        var dimensions = BuildDimensions(definitions, content);
        var portals = BuildPortals(definitions, content, dimensions);
        // Also produces a portal-to-rule index, which is handed to the set together with the
        // rules.
        var travelRules = BuildTravelRules(definitions, dimensions, portals, out var travelRulesByPortal);
        // The root's manifest is passed first; the definitions array keeps the resolved pack
        // order.
        var selectedSet = new ActiveWorldPackSet(
            selected[rootPackId].Manifest, definitions, content, contractReport.PackSetHash, stats, actions, quests, creatureInteractions, abilities,
            abilityEffects, statusEffects, localizationTables, attributes, masteries, unlocks, crops, gatheringNodes,
            questObjectives, craftingRecipes, formulaPieces, markets, settlements, dimensions, portals,
            travelRules, travelRulesByPortal);
        selectedSet.SourceCatalog = this; selectedSet.SourceRootPackId = rootPackId;
        // The public Enable passes true; EnableWithKeyLayout passes false and only returns the
        // set.
        if (makeActive) Active = selectedSet;
        return selectedSet;
    }

    /// <summary>
    /// Drops the active set and nothing else; installed packs stay installed, and Uninstall no
    /// longer sees any pack as active.
    /// </summary>
    public void Disable() => Active = null;

    /// <summary>
    /// Depth-first walk that adds a pack to closure only after all its dependencies have been
    /// walked. visiting holds the packs on the current path, closure the finished ones. Example: if
    /// A depends on B and B depends on A, Collect(A) marks A, Collect(B) marks B, and the nested
    /// Collect(A) finds A still in visiting and throws DependencyCycle.
    /// </summary>
    private void Collect(ContentKey packId, HashSet<ContentKey> visiting, Dictionary<ContentKey, WorldPackDefinition> closure)
    {
        // A finished pack returns at once, so a dependency shared by several packs is walked only
        // once.
        if (closure.ContainsKey(packId)) return;
        if (!_installed.TryGetValue(packId, out var definition)) throw new WorldPackCatalogException(WorldPackCatalogError.PackNotInstalled, $"WorldPack '{packId}' is not installed.");
        if (!visiting.Add(packId)) throw new WorldPackCatalogException(WorldPackCatalogError.DependencyCycle, $"A dependency cycle includes WorldPack '{packId}'.");
        for (var i = 0; i < definition.Manifest.Dependencies.Count; i++)
        {
            var dependency = definition.Manifest.Dependencies[i];
            // Every dependency edge is checked, even when its target was already collected through
            // another pack, so each dependent's version range is tested against the installed
            // version.
            if (!_installed.TryGetValue(dependency.PackId, out var dependencyDefinition)) throw new WorldPackCatalogException(WorldPackCatalogError.MissingDependency, $"WorldPack '{packId}' requires missing pack '{dependency.PackId}'.");
            if (!dependency.Version.Contains(dependencyDefinition.Manifest.Version)) throw new WorldPackCatalogException(WorldPackCatalogError.VersionMismatch, $"WorldPack '{packId}' requires '{dependency.PackId}' {dependency.Version}, but found {dependencyDefinition.Manifest.Version}.");
            Collect(dependency.PackId, visiting, closure);
        }
        // Leaving the path before being marked finished lets other branches reach this pack again
        // without a cycle error.
        visiting.Remove(packId);
        closure.Add(packId, definition);
    }

    /// <summary>
    /// Stats are keyed by ContentKey rather than by handle, because actions, ability effects and
    /// ability costs look them up by key.
    /// </summary>
    private static Dictionary<ContentKey, WorldStatDefinition> BuildStats(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var stats = new Dictionary<ContentKey, WorldStatDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Stats;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                // The duplicate check comes before the kind check, so a stat described twice fails
                // as a duplicate even if its kind is also wrong.
                if (!stats.TryAdd(definition.Key, definition)) throw Invalid($"Stat extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(content.Resolve(definition.Key)).Kind != ContentKind.Stat)
                    throw Invalid($"Stat extension '{definition.Key}' does not resolve to Stat content.");
            }
        }
        // This is the reverse check: every Stat declaration in the selected packs must have a
        // descriptor, so stat content and stat descriptors match one to one.
        EnsureDeclaredExtensions(definitions, ContentKind.Stat, stats, "Stat");
        return stats;
    }

    /// <summary>
    /// Attributes are keyed by resolved handle, and duplicates are detected on that handle.
    /// </summary>
    private static Dictionary<ContentHandle, WorldAttributeDefinition> BuildAttributes(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var attributes = new Dictionary<ContentHandle, WorldAttributeDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Attributes;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var handle = content.Resolve(definition.Key);
                if (!attributes.TryAdd(handle, definition)) throw Invalid($"Attribute extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(handle).Kind != ContentKind.Attribute)
                    throw Invalid($"Attribute extension '{definition.Key}' does not resolve to Attribute content.");
            }
        }
        // Every Attribute declaration must have a descriptor.
        EnsureDeclaredExtensions(definitions, content, ContentKind.Attribute, attributes, "Attribute");
        return attributes;
    }

    /// <summary>
    /// Turns each crop descriptor into a ResolvedCropDefinition with its keys replaced by registry
    /// handles. Stage durations, yield bounds, quality thresholds and the regrow flag are passed
    /// through unchanged.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedCropDefinition> BuildCrops(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedCropDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Crops;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                ContentHandle key = content.Resolve(definition.Key), seed = content.Resolve(definition.SeedKey), output = content.Resolve(definition.OutputKey);
                // Care actions keep the descriptor's order.
                var actions = new ContentHandle[definition.AcceptedCareActionKeys.Count];
                for (var actionIndex = 0; actionIndex < actions.Length; actionIndex++) actions[actionIndex] = content.Resolve(definition.AcceptedCareActionKeys[actionIndex]);
                // Optional references: an invalid key means nothing is required and maps to
                // ContentHandle.Invalid instead of being resolved.
                var soil = definition.RequiredSoilBlockKey.IsValid ? content.Resolve(definition.RequiredSoilBlockKey) : ContentHandle.Invalid;
                var tool = definition.RequiredToolKey.IsValid ? content.Resolve(definition.RequiredToolKey) : ContentHandle.Invalid;
                var resolved = new ResolvedCropDefinition(key, seed, output, definition.StageDurationTicks,
                    actions, definition.MinimumYield, definition.MaximumYield, soil, tool,
                    definition.QualityCareThresholdHigh, definition.QualityCareThresholdMasterwork, definition.RegrowsAfterHarvest);
                // A crop may be described only once; a failing kind check below throws as well, so
                // the partly filled dictionary is thrown away with the whole build.
                if (!result.TryAdd(key, resolved)) throw Invalid($"Crop extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.Crop)
                    throw Invalid($"Crop extension '{definition.Key}' targets content that is not a crop.");
            }
        }
        return result;
    }

    /// <summary>
    /// Works like crops: the yield item is required, while tool and mastery map to
    /// ContentHandle.Invalid when their keys are invalid. Tier, stock, respawn, yield, distance and
    /// quality numbers are copied through.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedGatheringNodeDefinition> BuildGatheringNodes(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedGatheringNodeDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.GatheringNodes;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                ContentHandle key = content.Resolve(definition.Key), yield = content.Resolve(definition.YieldItemKey);
                var tool = definition.RequiredToolKey.IsValid ? content.Resolve(definition.RequiredToolKey) : ContentHandle.Invalid;
                var mastery = definition.AssociatedMasteryKey.IsValid ? content.Resolve(definition.AssociatedMasteryKey) : ContentHandle.Invalid;
                var resolved = new ResolvedGatheringNodeDefinition(key, yield, tool, definition.RequiredToolTier, definition.MaxStock, definition.RespawnDurationTicks,
                    definition.MinimumYield, definition.MaximumYield, mastery, definition.MaxInteractionDistance,
                    definition.QualityThresholdHigh, definition.QualityThresholdMasterwork);
                if (!result.TryAdd(key, resolved)) throw Invalid($"Gathering node extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.GatheringNode)
                    throw Invalid($"Gathering node extension '{definition.Key}' targets content that is not a gathering node.");
            }
        }
        return result;
    }

    /// <summary>
    /// Target content and region are optional and resolved only when their keys are valid. The
    /// objective kind, count, radius, location, reservation flag and time limit are copied as
    /// given.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedQuestObjectiveDefinition> BuildQuestObjectives(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedQuestObjectiveDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.QuestObjectives;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                var target = definition.TargetContentKey.IsValid ? content.Resolve(definition.TargetContentKey) : ContentHandle.Invalid;
                var region = definition.RegionKey.IsValid ? content.Resolve(definition.RegionKey) : ContentHandle.Invalid;
                var resolved = new ResolvedQuestObjectiveDefinition(key, definition.Kind, target, definition.TargetCount, region,
                    definition.RequiredRadius, definition.TargetLocation, definition.RequiresReservation, definition.TimeLimitTicks);
                if (!result.TryAdd(key, resolved)) throw Invalid($"Quest objective extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.QuestObjective)
                    throw Invalid($"Quest objective extension '{definition.Key}' targets content that is not a quest objective.");
            }
        }
        return result;
    }

    /// <summary>
    /// Resolves a recipe's result item, four optional requirements (tool, station, knowledge,
    /// mastery) and every ingredient item to handles. Ingredients keep their order and quantities,
    /// and repeated ingredient items are not merged here.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedCraftingRecipeDefinition> BuildCraftingRecipes(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedCraftingRecipeDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.CraftingRecipes;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                var resultItem = content.Resolve(definition.ResultItemKey);
                var tool = definition.RequiredToolKey.IsValid ? content.Resolve(definition.RequiredToolKey) : ContentHandle.Invalid;
                var station = definition.RequiredStationKey.IsValid ? content.Resolve(definition.RequiredStationKey) : ContentHandle.Invalid;
                var knowledge = definition.RequiredKnowledgeKey.IsValid ? content.Resolve(definition.RequiredKnowledgeKey) : ContentHandle.Invalid;
                var mastery = definition.AssociatedMasteryKey.IsValid ? content.Resolve(definition.AssociatedMasteryKey) : ContentHandle.Invalid;
                // Sized to the ingredient count, because exactly one resolved entry is added per
                // descriptor ingredient.
                var ingredients = new List<ResolvedCraftingIngredient>(definition.Ingredients.Count);
                for (var ingredientIndex = 0; ingredientIndex < definition.Ingredients.Count; ingredientIndex++)
                {
                    var ingredient = definition.Ingredients[ingredientIndex];
                    ingredients.Add(new ResolvedCraftingIngredient(content.Resolve(ingredient.ItemKey), ingredient.Quantity));
                }
                var resolved = new ResolvedCraftingRecipeDefinition(key, ingredients, resultItem, definition.ResultQuantity, tool,
                    definition.RequiredToolTier, station, definition.RequiredStationTier, knowledge, mastery,
                    definition.Difficulty, definition.QualityThresholdHigh, definition.QualityThresholdMasterwork,
                    definition.MaxStationDistance);
                if (!result.TryAdd(key, resolved)) throw Invalid($"Crafting recipe extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.CraftingRecipe)
                    throw Invalid($"Crafting recipe extension '{definition.Key}' targets content that is not a crafting recipe.");
            }
        }
        return result;
    }

    /// <summary>
    /// Formula pieces are stored exactly as given, keyed by resolved handle, after the duplicate
    /// and kind checks.
    /// </summary>
    private static Dictionary<ContentHandle, AbilityFormulaPieceDefinition> BuildFormulaPieces(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, AbilityFormulaPieceDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.FormulaPieces;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                if (!result.TryAdd(key, definition)) throw Invalid($"Formula piece extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.AbilityFormulaPiece)
                    throw Invalid($"Formula piece extension '{definition.Key}' targets content that is not a formula piece.");
            }
        }
        return result;
    }

    /// <summary>
    /// Gives each market its own commodity table keyed by item handle. Currency settings, quote
    /// lifetime and per-commodity stock, replenish and spread numbers are passed through as given.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedMarketDefinition> BuildMarkets(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedMarketDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Markets;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var marketKey = content.Resolve(definition.Key);
                var commodities = new Dictionary<ContentHandle, ResolvedMarketCommodityDefinition>(
                    definition.Commodities.Count);
                for (var commodityIndex = 0; commodityIndex < definition.Commodities.Count; commodityIndex++)
                {
                    var commodity = definition.Commodities[commodityIndex];
                    var item = content.Resolve(commodity.ItemKey);
                    var resolved = new ResolvedMarketCommodityDefinition(
                        item,
                        commodity.BasePrice,
                        commodity.InitialStock,
                        commodity.TargetStock,
                        commodity.MaxStock,
                        commodity.ReplenishRatePerThousandTicks,
                        commodity.PriceSpreadPermille);
                    // A market may list an item only once; the same item may still appear in
                    // different markets.
                    if (!commodities.TryAdd(item, resolved))
                        throw Invalid($"Market '{definition.Key}' declares commodity '{commodity.ItemKey}' more than once.");
                }

                var resolvedMarket = new ResolvedMarketDefinition(
                    marketKey,
                    definition.Key,
                    definition.InitialCurrency,
                    definition.TargetCurrency,
                    definition.MaxCurrency,
                    definition.CurrencyReplenishRatePerThousandTicks,
                    commodities,
                    definition.QuoteLifetimeTicks);
                // The market is stored under its handle, while definition.Key is also passed on,
                // so the resolved market carries both forms of its id.
                if (!result.TryAdd(marketKey, resolvedMarket))
                    throw Invalid($"Market extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(marketKey).Kind != ContentKind.Market)
                    throw Invalid($"Market extension '{definition.Key}' targets content that is not a market.");
            }
        }

        return result;
    }

    /// <summary>
    /// Here the kind check comes first, then the owning faction must resolve to Faction content,
    /// and the duplicate check runs last.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedSettlementDefinition> BuildSettlements(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedSettlementDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Settlements;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                if (content.GetDeclaration(key).Kind != ContentKind.Settlement)
                    throw Invalid($"Settlement extension '{definition.Key}' targets content that is not a settlement.");

                var faction = content.Resolve(definition.OwningFactionKey);
                if (content.GetDeclaration(faction).Kind != ContentKind.Faction)
                    throw Invalid(
                        $"Settlement extension '{definition.Key}' references owning faction '{definition.OwningFactionKey}' that is not a faction.");

                // A missing market stays null rather than ContentHandle.Invalid; when one is given
                // it must resolve to Market content.
                ContentHandle? market = null;
                if (definition.MarketKey is { } marketKey)
                {
                    var resolvedMarket = content.Resolve(marketKey);
                    if (content.GetDeclaration(resolvedMarket).Kind != ContentKind.Market)
                        throw Invalid(
                            $"Settlement extension '{definition.Key}' references market '{marketKey}' that is not a market.");
                    market = resolvedMarket;
                }
                ContentHandle? commissionBoard = null;
                // A commission board key, when present, is resolved to a handle; otherwise it
                // stays null.
                if (definition.CommissionBoardKey is { } boardKey)
                    commissionBoard = content.Resolve(boardKey);
                var resolved = new ResolvedSettlementDefinition(
                    key,
                    definition.Key,
                    definition.Tier,
                    faction,
                    definition.AvailableServices,
                    market,
                    commissionBoard);
                if (!result.TryAdd(key, resolved))
                    throw Invalid($"Settlement extension '{definition.Key}' is defined more than once.");
            }
        }

        // Every Settlement declaration must have a descriptor.
        EnsureDeclaredExtensions(definitions, content, ContentKind.Settlement, result, "Settlement");
        return result;
    }

    /// <summary>
    /// One table holds descriptors for two kinds: each key must resolve to either Knowledge or
    /// Title content.
    /// </summary>
    private static Dictionary<ContentHandle, PermanentUnlockDefinition> BuildUnlocks(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, PermanentUnlockDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Unlocks;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                if (!result.TryAdd(key, definition)) throw Invalid($"Unlock extension '{definition.Key}' is defined more than once.");
                var kind = content.GetDeclaration(key).Kind;
                if (kind != ContentKind.Knowledge && kind != ContentKind.Title)
                    throw Invalid($"Unlock extension '{definition.Key}' does not resolve to Knowledge or Title content.");
            }
        }
        // Title is passed as the second kind, so declarations of either kind must have an unlock
        // descriptor.
        EnsureDeclaredExtensions(definitions, content, ContentKind.Knowledge, result, "Unlock", ContentKind.Title);
        return result;
    }

    private static Dictionary<ContentHandle, MasteryDefinition> BuildMasteries(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, MasteryDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Masteries;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                if (!result.TryAdd(key, definition)) throw Invalid($"Mastery extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(key).Kind != ContentKind.Mastery)
                    throw Invalid($"Mastery extension '{definition.Key}' does not resolve to Mastery content.");
            }
        }
        EnsureDeclaredExtensions(definitions, content, ContentKind.Mastery, result, "Mastery");
        return result;
    }

    /// <summary>
    /// Runs three checks per table. The key must be Localization content and unique; each locale
    /// and message key pair may be defined by one table only; and a message key must carry the same
    /// ordered placeholder names in every locale.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedLocalizationTableDefinition> BuildLocalizationTables(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedLocalizationTableDefinition>();
        // Maps each locale and message key pair to the table that first defined it, so the
        // duplicate error can name both tables.
        var entryOwners = new Dictionary<(LocaleId Locale, ContentKey Key), ContentKey>();
        // Records, for each message key, the first locale seen and its placeholder list; later
        // locales are compared against that first entry.
        var placeholders = new Dictionary<ContentKey, (LocaleId Locale, IReadOnlyList<string> Names)>();

        for (var packIndex = 0; packIndex < definitions.Length; packIndex++)
        {
            var producedDefinition = definitions[packIndex];
            var tables = producedDefinition.LocalizationTables;
            for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
            {
                var table = tables[tableIndex];
                var key = content.Resolve(table.Key);
                if (content.GetDeclaration(key).Kind != ContentKind.Localization)
                    throw Invalid($"Localization table '{table.Key}' does not resolve to Localization content.");
                // Tables are keyed by handle, so two tables with the same key fail here even when
                // their locales differ.
                if (!result.TryAdd(key, new ResolvedLocalizationTableDefinition(key, table)))
                    throw Invalid($"Localization table '{table.Key}' for locale '{table.Locale}' is defined more than once.");

                for (var entryIndex = 0; entryIndex < table.Entries.Count; entryIndex++)
                {
                    var entry = table.Entries[entryIndex];
                    var owner = (Locale: table.Locale, Key: entry.Key);
                    if (!entryOwners.TryAdd(owner, table.Key))
                        throw Invalid(
                            $"Locale '{table.Locale}' defines message '{entry.Key}' more than once in localization tables '{entryOwners[owner]}' and '{table.Key}'.");

                    // Example: "greeting" first seen in locale en with placeholders [name]; a fr
                    // entry with [name] passes, while one with [Name] or [name, count] fails.
                    if (placeholders.TryGetValue(entry.Key, out var expected))
                    {
                        if (!PlaceholdersEqual(expected.Names, entry.Placeholders))
                            throw Invalid(
                                $"Localization message '{entry.Key}' placeholder set differs between locales '{expected.Locale}' and '{table.Locale}'.");
                    }
                    else
                    {
                        placeholders.Add(entry.Key, (table.Locale, entry.Placeholders));
                    }
                }
            }
        }

        EnsureDeclaredExtensions(definitions, content, ContentKind.Localization, result, "Localization");
        return result;
    }

    /// <summary>
    /// Compares ordinally and by position after comparing counts, so the same names in a different
    /// order are unequal, for example [a, b] and [b, a].
    /// </summary>
    private static bool PlaceholdersEqual(
        IReadOnlyList<string> left,
        IReadOnlyList<string> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Actions stay keyed by ContentKey. Each action's stat must be in the stats table built
    /// earlier, its RequiredMinimum must lie within the stat's inclusive bounds, and the action's
    /// declaration must list the stat among its references.
    /// </summary>
    private static Dictionary<ContentKey, WorldActionDefinition> BuildActions(WorldPackDefinition[] definitions, FrozenContentRegistry content, Dictionary<ContentKey, WorldStatDefinition> stats)
    {
        var result = new Dictionary<ContentKey, WorldActionDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Actions;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                if (!result.TryAdd(definition.Key, definition)) throw Invalid($"Action extension '{definition.Key}' is defined more than once.");
                var declaration = content.GetDeclaration(content.Resolve(definition.Key));
                if (declaration.Kind != ContentKind.Action) throw Invalid($"Action extension '{definition.Key}' does not resolve to Action content.");
                if (!stats.TryGetValue(definition.StatKey, out var stat)) throw Invalid($"Action extension '{definition.Key}' references inactive stat '{definition.StatKey}'.");
                // Example: a stat bounded 0 to 100 accepts a required minimum of 0 or 100 and
                // rejects -1 or 101.
                if (definition.RequiredMinimum < stat.Minimum || definition.RequiredMinimum > stat.Maximum)
                    throw Invalid($"Action extension '{definition.Key}' requires {definition.RequiredMinimum}, outside stat '{stat.Key}' bounds.");
                // The descriptor's stat key must also appear in the declaration's References; the
                // builders below apply the same rule to each cross-reference they check.
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.StatKey)) throw Invalid($"Action content '{definition.Key}' must declare reference '{definition.StatKey}'.");
            }
        }
        // Every Action declaration must have a descriptor.
        EnsureDeclaredExtensions(definitions, ContentKind.Action, result, "Action");
        return result;
    }

    /// <summary>
    /// Each outcome must be QuestOutcome content, the reward must be a Technique and the reputation
    /// faction a Faction. Each of these keys must also appear in the quest declaration's
    /// references. Each outcome is checked for kind and then reference in turn; the reward and
    /// faction kinds are checked before their reference checks.
    /// </summary>
    private static Dictionary<ContentKey, WorldQuestDefinition> BuildQuests(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentKey, WorldQuestDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Quests;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                if (!result.TryAdd(definition.Key, definition)) throw Invalid($"Quest extension '{definition.Key}' is defined more than once.");
                var declaration = content.GetDeclaration(content.Resolve(definition.Key));
                if (declaration.Kind != ContentKind.Quest) throw Invalid($"Quest extension '{definition.Key}' does not resolve to Quest content.");
                for (var outcomeIndex = 0; outcomeIndex < definition.Outcomes.Count; outcomeIndex++)
                {
                    var outcomeKey = definition.Outcomes[outcomeIndex];
                    if (content.GetDeclaration(content.Resolve(outcomeKey)).Kind != ContentKind.QuestOutcome)
                        throw Invalid($"Quest '{definition.Key}' outcome '{outcomeKey}' does not resolve to QuestOutcome content.");
                    if(!ContentRegistryBuilder.ContainsKey(declaration.References,outcomeKey)) throw Invalid($"Quest content '{definition.Key}' must declare outcome reference '{outcomeKey}'.");
                }
                if (content.GetDeclaration(content.Resolve(definition.RewardTechniqueKey)).Kind != ContentKind.Technique)
                    throw Invalid($"Quest '{definition.Key}' reward '{definition.RewardTechniqueKey}' does not resolve to Technique content.");
                if (content.GetDeclaration(content.Resolve(definition.ReputationFactionKey)).Kind != ContentKind.Faction)
                    throw Invalid($"Quest '{definition.Key}' faction '{definition.ReputationFactionKey}' does not resolve to Faction content.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.RewardTechniqueKey)) throw Invalid($"Quest content '{definition.Key}' must declare reward reference '{definition.RewardTechniqueKey}'.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.ReputationFactionKey)) throw Invalid($"Quest content '{definition.Key}' must declare faction reference '{definition.ReputationFactionKey}'.");
            }
        }
        EnsureDeclaredExtensions(definitions, ContentKind.Quest, result, "Quest");
        return result;
    }

    /// <summary>
    /// Keyed by creature key. The purify and seal actions must both be in the action table built
    /// earlier, and the creature declaration must reference both; the message does not say which of
    /// the two failed.
    /// </summary>
    private static Dictionary<ContentKey, WorldCreatureInteractionDefinition> BuildCreatureInteractions(WorldPackDefinition[] definitions, FrozenContentRegistry content, Dictionary<ContentKey, WorldActionDefinition> actions)
    {
        var result = new Dictionary<ContentKey, WorldCreatureInteractionDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.CreatureInteractions;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                if (!result.TryAdd(definition.CreatureKey, definition)) throw Invalid($"Creature interaction '{definition.CreatureKey}' is defined more than once.");
                var declaration = content.GetDeclaration(content.Resolve(definition.CreatureKey));
                if (declaration.Kind != ContentKind.Creature) throw Invalid($"Creature interaction '{definition.CreatureKey}' does not resolve to Creature content.");
                if (!actions.ContainsKey(definition.PurifyActionKey) || !actions.ContainsKey(definition.SealActionKey))
                    throw Invalid($"Creature interaction '{definition.CreatureKey}' references an inactive action.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.PurifyActionKey) || !ContentRegistryBuilder.ContainsKey(declaration.References,definition.SealActionKey)) throw Invalid($"Creature content '{definition.CreatureKey}' must declare purify and seal action references.");
            }
        }
        // The label "interaction descriptor" makes the error name the missing descriptor type for
        // a creature without one.
        EnsureDeclaredExtensions(definitions, ContentKind.Creature, result, "Creature", "interaction descriptor");
        return result;
    }

    /// <summary>
    /// The kind check runs before the duplicate check, and each status is stored together with its
    /// resolved handle.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedStatusEffectDefinition> BuildStatusEffects(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentHandle, ResolvedStatusEffectDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.StatusEffects;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                if (content.GetDeclaration(key).Kind != ContentKind.StatusEffect)
                    throw Invalid($"Status effect extension '{definition.Key}' does not resolve to StatusEffect content.");
                if (!result.TryAdd(key, new ResolvedStatusEffectDefinition(key, definition)))
                    throw Invalid($"Status effect extension '{definition.Key}' is defined more than once.");
            }
        }

        EnsureDeclaredExtensions(definitions, content, ContentKind.StatusEffect, result, "StatusEffect");
        return result;
    }

    /// <summary>
    /// Works in two passes. The first gathers raw descriptors by key and checks kinds and
    /// completeness; then the child-effect graph is checked for cycles; only after that are
    /// payloads and children resolved to handles.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedAbilityEffectDefinition> BuildAbilityEffects(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content,
        Dictionary<ContentKey, WorldStatDefinition> stats,
        Dictionary<ContentHandle, ResolvedStatusEffectDefinition> statuses)
    {
        var rawEffects = new Dictionary<ContentKey, AbilityEffectDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.AbilityEffects;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                if (!rawEffects.TryAdd(definition.Key, definition))
                    throw Invalid($"Ability effect extension '{definition.Key}' is defined more than once.");
                if (content.GetDeclaration(content.Resolve(definition.Key)).Kind != ContentKind.AbilityEffect)
                    throw Invalid($"Ability effect extension '{definition.Key}' does not resolve to AbilityEffect content.");
            }
        }

        EnsureDeclaredExtensions(definitions, ContentKind.AbilityEffect, rawEffects, "AbilityEffect");
        // Runs before resolution: it rejects cycles and child keys with no descriptor, so nested
        // effects resolved below cannot loop.
        EnsureEffectGraphAcyclic(rawEffects);

        var result = new Dictionary<ContentHandle, ResolvedAbilityEffectDefinition>();
        foreach (var rawEffect in rawEffects.Values)
        {
            var key = content.Resolve(rawEffect.Key);
            var declaration = content.GetDeclaration(key);
            // Stays default when the effect has no payload key.
            var payload = default(ContentHandle);
            if (rawEffect.PayloadKey.IsValid)
            {
                payload = content.Resolve(rawEffect.PayloadKey);
                var payloadKind = content.GetDeclaration(payload).Kind;
                // Damage, Heal and ModifyStat payloads must be Stat content present in the stats
                // table; ApplyStatus payloads must be StatusEffect content present in the status
                // table. Other families accept any payload kind, but every payload must still be a
                // declared reference.
                if ((rawEffect.Family is AbilityEffectFamily.Damage or AbilityEffectFamily.Heal
                        or AbilityEffectFamily.ModifyStat)
                    && (payloadKind != ContentKind.Stat || !stats.ContainsKey(rawEffect.PayloadKey)))
                {
                    throw Invalid($"Ability effect '{rawEffect.Key}' payload '{rawEffect.PayloadKey}' must resolve to an active Stat.");
                }
                if (rawEffect.Family == AbilityEffectFamily.ApplyStatus
                    && (payloadKind != ContentKind.StatusEffect || !statuses.ContainsKey(payload)))
                {
                    throw Invalid($"Ability effect '{rawEffect.Key}' payload '{rawEffect.PayloadKey}' must resolve to an active StatusEffect.");
                }
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,rawEffect.PayloadKey)) throw Invalid($"AbilityEffect content '{rawEffect.Key}' must declare payload reference '{rawEffect.PayloadKey}'.");
            }

            // Children keep descriptor order; each must be an active effect and must be listed in
            // the effect declaration's references.
            var children = new ContentHandle[rawEffect.ChildEffectKeys.Count];
            for (var i = 0; i < rawEffect.ChildEffectKeys.Count; i++)
            {
                var childKey = rawEffect.ChildEffectKeys[i];
                if (!rawEffects.ContainsKey(childKey))
                    throw Invalid($"Ability effect '{rawEffect.Key}' references inactive child effect '{childKey}'.");
                children[i] = content.Resolve(childKey);
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,childKey)) throw Invalid($"AbilityEffect content '{rawEffect.Key}' must declare child effect reference '{childKey}'.");
            }

            // Add is used here because rawEffects already rejected duplicate keys in the first
            // pass.
            result.Add(key, new ResolvedAbilityEffectDefinition(
                key,
                rawEffect.Family,
                rawEffect.Magnitude,
                payload,
                rawEffect.DurationTicks,
                rawEffect.RadiusMillimeters,
                children));
        }

        return result;
    }

    /// <summary>
    /// Each cost's resource must be an active stat (checked by key), must resolve to Stat content
    /// and must be referenced. Each effect key must resolve to an effect built earlier and be
    /// referenced. The duplicate check runs last, after all references are resolved.
    /// </summary>
    private static Dictionary<ContentHandle, ResolvedAbilityDefinition> BuildAbilities(
        WorldPackDefinition[] definitions,
        FrozenContentRegistry content,
        Dictionary<ContentKey, WorldStatDefinition> stats,
        Dictionary<ContentHandle, ResolvedAbilityEffectDefinition> effects)
    {
        var result = new Dictionary<ContentHandle, ResolvedAbilityDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Abilities;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                var declaration = content.GetDeclaration(key);
                if (declaration.Kind != ContentKind.Ability)
                    throw Invalid($"Ability extension '{definition.Key}' does not resolve to Ability content.");

                var costs = new ResolvedAbilityCostDefinition[definition.Costs.Count];
                for (var costIndex = 0; costIndex < definition.Costs.Count; costIndex++)
                {
                    var rawCost = definition.Costs[costIndex];
                    if (!stats.ContainsKey(rawCost.ResourceKey))
                        throw Invalid($"Ability '{definition.Key}' references inactive resource stat '{rawCost.ResourceKey}'.");
                    var resource = content.Resolve(rawCost.ResourceKey);
                    if (content.GetDeclaration(resource).Kind != ContentKind.Stat)
                        throw Invalid($"Ability '{definition.Key}' resource '{rawCost.ResourceKey}' does not resolve to Stat content.");
                    if(!ContentRegistryBuilder.ContainsKey(declaration.References,rawCost.ResourceKey)) throw Invalid($"Ability content '{definition.Key}' must declare cost reference '{rawCost.ResourceKey}'.");
                    costs[costIndex] = new ResolvedAbilityCostDefinition(resource, rawCost.Amount);
                }

                var effectHandles = new ContentHandle[definition.EffectKeys.Count];
                for (var effectIndex = 0; effectIndex < definition.EffectKeys.Count; effectIndex++)
                {
                    var effectKey = definition.EffectKeys[effectIndex];
                    var effect = content.Resolve(effectKey);
                    if (!effects.ContainsKey(effect))
                        throw Invalid($"Ability '{definition.Key}' references inactive ability effect '{effectKey}'.");
                    if(!ContentRegistryBuilder.ContainsKey(declaration.References,effectKey)) throw Invalid($"Ability content '{definition.Key}' must declare effect reference '{effectKey}'.");
                    effectHandles[effectIndex] = effect;
                }

                if (!result.TryAdd(key, new ResolvedAbilityDefinition(
                        key,
                        costs,
                        definition.Targeting,
                        definition.Cast,
                        definition.Cooldown,
                        effectHandles)))
                    throw Invalid($"Ability extension '{definition.Key}' is defined more than once.");
            }
        }

        // Every Ability declaration must have a descriptor.
        EnsureDeclaredExtensions(definitions, content, ContentKind.Ability, result, "Ability");
        return result;
    }

    /// <summary>
    /// Three-state depth-first search: no entry means not yet visited, 1 means on the current path,
    /// 2 means fully explored. Each key starts a walk, and keys already finished return at once.
    /// </summary>
    private static void EnsureEffectGraphAcyclic(Dictionary<ContentKey, AbilityEffectDefinition> effects)
    {
        var states = new Dictionary<ContentKey, byte>();
        foreach (var key in effects.Keys)
            VisitEffect(key, effects, states);
    }

    private static void VisitEffect(
        ContentKey key,
        Dictionary<ContentKey, AbilityEffectDefinition> effects,
        Dictionary<ContentKey, byte> states)
    {
        // Example: A to B to A marks A as 1, then B as 1, then meets A at 1 and throws. In a
        // diamond A to B to D and A to C to D, D is marked 2 on the first path and skipped on the
        // second.
        if (states.TryGetValue(key, out var state))
        {
            if (state == 2) return;
            if (state == 1)
                throw Invalid($"Ability effect graph contains a cycle at '{key}'.");
        }
        // A child key with no descriptor among the selected packs fails here, before any child is
        // resolved.
        if (!effects.TryGetValue(key, out var definition))
            throw Invalid($"Ability effect graph references inactive effect '{key}'.");

        states[key] = 1;
        for (var i = 0; i < definition.ChildEffectKeys.Count; i++)
            VisitEffect(definition.ChildEffectKeys[i], effects, states);
        states[key] = 2;
    }

    /// <summary>
    /// Keyed by ContentKey. The world generation key must resolve to WorldGeneration content and be
    /// referenced by the dimension's declaration; TryResolve lets an unknown key be reported with
    /// this message.
    /// </summary>
    private static Dictionary<ContentKey, WorldDimensionDefinition> BuildDimensions(WorldPackDefinition[] definitions, FrozenContentRegistry content)
    {
        var result = new Dictionary<ContentKey, WorldDimensionDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Dimensions;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                var declaration = content.GetDeclaration(key);
                if (declaration.Kind != ContentKind.Dimension) throw Invalid($"Dimension extension '{definition.Key}' does not resolve to Dimension content.");
                if (!content.TryResolve(definition.WorldGenerationKey, out var generation) || content.GetDeclaration(generation).Kind != ContentKind.WorldGeneration)
                    throw Invalid($"Dimension '{definition.Key}' references inactive world generation '{definition.WorldGenerationKey}'.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.WorldGenerationKey)) throw Invalid($"Dimension content '{definition.Key}' must declare world generation reference '{definition.WorldGenerationKey}'.");
                // The duplicate check runs last, after all reference checks.
                if (!result.TryAdd(definition.Key, definition)) throw Invalid($"Dimension '{definition.Key}' is defined more than once.");
            }
        }
        return result;
    }

    /// <summary>
    /// Checks each travel rule against the dimensions and portals built earlier. It also fills
    /// rulesByPortal, which maps every anchored portal to the one rule that governs it.
    /// </summary>
    private static Dictionary<ContentKey, WorldTravelRule> BuildTravelRules(WorldPackDefinition[] definitions, Dictionary<ContentKey, WorldDimensionDefinition> dimensions, Dictionary<ContentKey, WorldPortalDefinition> portals, out Dictionary<ContentKey, WorldTravelRule> rulesByPortal)
    {
        var result = new Dictionary<ContentKey, WorldTravelRule>();
        rulesByPortal = new Dictionary<ContentKey, WorldTravelRule>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.TravelRules;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                // Both dimensions must be in the built dimension table; travel rules do not
                // consult the content registry.
                if (!dimensions.ContainsKey(definition.SourceDimension)) throw Invalid($"Travel rule '{definition.Key}' references inactive source dimension '{definition.SourceDimension}'.");
                if (!dimensions.ContainsKey(definition.DestinationDimension)) throw Invalid($"Travel rule '{definition.Key}' references inactive destination dimension '{definition.DestinationDimension}'.");
                if (!result.TryAdd(definition.Key, definition)) throw Invalid($"Travel rule '{definition.Key}' is defined more than once.");
                // Every anchor of every arrival must name a registered portal. That portal must
                // run from the rule's source to its destination in the same direction, with a
                // spawn position and yaw exactly equal to the anchor's.
                for (var arrivalIndex = 0; arrivalIndex < definition.Arrivals.Count; arrivalIndex++)
                {
                    var anchors = definition.Arrivals[arrivalIndex].Anchors;
                    for (var anchorIndex = 0; anchorIndex < anchors.Count; anchorIndex++)
                    {
                        var anchor = anchors[anchorIndex];
                        if (!portals.TryGetValue(anchor.Key, out var portal))
                            throw Invalid($"Travel rule '{definition.Key}' anchor '{anchor.Key}' is not a registered portal.");
                        if (portal.SourceDimension != definition.SourceDimension
                            || portal.DestinationDimension != definition.DestinationDimension)
                            throw Invalid($"Travel rule '{definition.Key}' anchor portal '{anchor.Key}' does not connect the rule's dimensions.");
                        if (!portal.TargetSpawnPosition.Equals(anchor.Position)
                            || portal.TargetSpawnYaw != anchor.Yaw)
                            throw Invalid($"Travel rule '{definition.Key}' anchor '{anchor.Key}' pose does not match its portal's target spawn.");
                        // A portal may appear in several anchors of the same rule, compared by
                        // reference, but never under two different rules.
                        if (rulesByPortal.TryGetValue(anchor.Key, out var existing))
                        {
                            if (!ReferenceEquals(existing, definition))
                                throw Invalid($"Portal '{anchor.Key}' is governed by more than one travel rule.");
                        }
                        else
                        {
                            rulesByPortal.Add(anchor.Key, definition);
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Each portal must be Portal content and link two built dimensions that its declaration
    /// references. If it names a frame block, that block must resolve to Voxel content. Portals are
    /// keyed by ContentKey, matching the lookups that travel rules make.
    /// </summary>
    private static Dictionary<ContentKey, WorldPortalDefinition> BuildPortals(WorldPackDefinition[] definitions, FrozenContentRegistry content, Dictionary<ContentKey, WorldDimensionDefinition> dimensions)
    {
        var result = new Dictionary<ContentKey, WorldPortalDefinition>();
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var descriptors = producedDefinition.Portals;
            for (var i = 0; i < descriptors.Count; i++)
            {
                var definition = descriptors[i];
                var key = content.Resolve(definition.Key);
                var declaration = content.GetDeclaration(key);
                if (declaration.Kind != ContentKind.Portal) throw Invalid($"Portal extension '{definition.Key}' does not resolve to Portal content.");
                if (!dimensions.ContainsKey(definition.SourceDimension)) throw Invalid($"Portal '{definition.Key}' references inactive source dimension '{definition.SourceDimension}'.");
                if (!dimensions.ContainsKey(definition.DestinationDimension)) throw Invalid($"Portal '{definition.Key}' references inactive destination dimension '{definition.DestinationDimension}'.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.SourceDimension)) throw Invalid($"Portal content '{definition.Key}' must declare source dimension reference '{definition.SourceDimension}'.");
                if(!ContentRegistryBuilder.ContainsKey(declaration.References,definition.DestinationDimension)) throw Invalid($"Portal content '{definition.Key}' must declare destination dimension reference '{definition.DestinationDimension}'.");
                if (definition.FrameBlockKey.IsValid && (!content.TryResolve(definition.FrameBlockKey, out var frame) || content.GetDeclaration(frame).Kind != ContentKind.Voxel))
                    throw Invalid($"Portal '{definition.Key}' references inactive frame voxel '{definition.FrameBlockKey}'.");
                if (!result.TryAdd(definition.Key, definition)) throw Invalid($"Portal '{definition.Key}' is defined more than once.");
            }
        }
        return result;
    }

    /// <summary>
    /// Completeness check for tables keyed by ContentKey. It scans every declaration of every
    /// selected pack and fails on the first one of the given kind with no entry in registered;
    /// descriptorLabel only changes the wording of the message.
    /// </summary>
    private static void EnsureDeclaredExtensions<TValue>(WorldPackDefinition[] definitions, ContentKind kind, Dictionary<ContentKey, TValue> registered, string kindLabel, string descriptorLabel = "extension descriptor")
    {
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var declarations = producedDefinition.Content;
            for (var i = 0; i < declarations.Count; i++)
            {
                var declaration = declarations[i];
                if (declaration.Kind == kind && !registered.ContainsKey(declaration.Key))
                    throw Invalid($"{kindLabel} content '{declaration.Key}' has no {descriptorLabel}.");
            }
        }
    }

    /// <summary>
    /// Same check for tables keyed by handle, so each matching declaration is resolved first.
    /// ContentKind.Unknown means there is no second kind; any other value makes declarations of
    /// that kind required too, as unlocks do for Title.
    /// </summary>
    private static void EnsureDeclaredExtensions<TValue>(WorldPackDefinition[] definitions, FrozenContentRegistry content, ContentKind primaryKind, Dictionary<ContentHandle, TValue> registered, string kindLabel, ContentKind secondaryKind = ContentKind.Unknown)
    {
        for (var definitionIndex = 0; definitionIndex < definitions.Length; definitionIndex++)
        {
            var producedDefinition = definitions[definitionIndex];
            var declarations = producedDefinition.Content;
            for (var i = 0; i < declarations.Count; i++)
            {
                var declaration = declarations[i];
                if ((declaration.Kind == primaryKind || (secondaryKind != ContentKind.Unknown && declaration.Kind == secondaryKind)) && !registered.ContainsKey(content.Resolve(declaration.Key)))
                    throw Invalid($"{kindLabel} content '{declaration.Key}' has no extension descriptor.");
            }
        }
    }

    /// <summary>
    /// All builder failures share the InvalidDefinition code; only the message tells them apart.
    /// </summary>
    private static WorldPackCatalogException Invalid(string message) => new(WorldPackCatalogError.InvalidDefinition, message);

    /// <summary>
    /// Maps the graph's missing-dependency, version and cycle codes to the catalog's matching
    /// codes, and any other code to InvalidDefinition. The original exception is kept as inner
    /// exception.
    /// </summary>
    private static WorldPackCatalogException FromGraph(WorldPackGraphException exception)
    {
        var error = exception.Code switch
        {
            WorldPackGraphError.MissingDependency => WorldPackCatalogError.MissingDependency,
            WorldPackGraphError.VersionMismatch => WorldPackCatalogError.VersionMismatch,
            WorldPackGraphError.DependencyCycle => WorldPackCatalogError.DependencyCycle,
            _ => WorldPackCatalogError.InvalidDefinition
        };
        return new WorldPackCatalogException(error, exception.Message, exception);
    }
}
