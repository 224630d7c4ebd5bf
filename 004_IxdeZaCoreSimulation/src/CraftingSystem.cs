using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Outcome of a crafting check or attempt. A null message becomes empty. Only accepted crafts carry
/// a result stack, a quality and evidence.
/// </summary>
public readonly struct CraftingTransactionResult
{
    public CraftingTransactionResult(
        CraftingTransactionStatus status,
        string message,
        ItemStack resultStack = default,
        CraftingQuality quality = CraftingQuality.Standard,
        MasteryEvidence evidence = default,
        ushort noveltyPermille = 1000,
        InventorySnapshot? inventorySnapshot = null)
    {
        Status = status;
        Message = message ?? string.Empty;
        ResultStack = resultStack;
        Quality = quality;
        Evidence = evidence;
        NoveltyPermille = noveltyPermille;
        InventorySnapshot = inventorySnapshot;
    }

    public CraftingTransactionStatus Status { get; }
    public string Message { get; }
    public ItemStack ResultStack { get; }
    public CraftingQuality Quality { get; }
    public MasteryEvidence Evidence { get; }
    public ushort NoveltyPermille { get; }
    public InventorySnapshot? InventorySnapshot { get; }

    public bool IsAccepted => Status == CraftingTransactionStatus.Accepted;
    /// <summary>
    /// Evidence counts only when its actor is valid and its outcome magnitude is non-zero.
    /// </summary>
    public bool HasEvidence => Evidence.Actor.IsValid && Evidence.OutcomeMagnitude != 0;

    public static CraftingTransactionResult Accept(
        ItemStack resultStack,
        CraftingQuality quality,
        MasteryEvidence evidence,
        ushort noveltyPermille,
        InventorySnapshot snapshot) =>
        new(
            CraftingTransactionStatus.Accepted,
            string.Empty,
            resultStack,
            quality,
            evidence,
            noveltyPermille,
            snapshot);

    /// <summary>
    /// Rejections report zero novelty and a default stack and evidence. A snapshot is attached only
    /// when the caller has one, such as after a failed exchange.
    /// </summary>
    public static CraftingTransactionResult Reject(
        CraftingTransactionStatus status,
        string message,
        InventorySnapshot? snapshot = null) =>
        new(
            status,
            message,
            default,
            CraftingQuality.Standard,
            default,
            0,
            snapshot);
}

/// <summary>
/// The inventory store, novelty ledger and substitution catalog are optional. With no inventory
/// store, a craft that passes its checks is accepted without moving any items.
/// </summary>
public sealed class CraftingAuthority
{
    private readonly ActiveWorldPackSet _pack;
    private readonly MasteryEvidenceIdAllocator _evidenceIds;
    private readonly InventoryStore? _inventories;
    private readonly MasteryNoveltyLedger? _noveltyLedger;
    private readonly CraftingSubstitutionCatalog? _substitutions;
    /// <summary>
    /// Tickets are added only after the inventory step succeeds, so a rejected attempt can be
    /// retried with the same ticket. Ticket 0 is never recorded.
    /// </summary>
    private readonly HashSet<ulong> _processedTickets = new();

    public CraftingAuthority(
        ActiveWorldPackSet pack,
        MasteryEvidenceIdAllocator evidenceIds,
        InventoryStore? inventories = null,
        MasteryNoveltyLedger? noveltyLedger = null,
        CraftingSubstitutionCatalog? substitutions = null)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _evidenceIds = evidenceIds ?? throw new ArgumentNullException(nameof(evidenceIds));
        _inventories = inventories;
        _noveltyLedger = noveltyLedger;
        _substitutions = substitutions;
    }

    public CraftingSubstitutionCatalog? Substitutions => _substitutions;

    /// <summary>
    /// Checks run in a fixed order: recipe, knowledge, station (identity, tier, distance), then
    /// tool (identity, tier). The first failure is returned. Station or tool arguments are ignored
    /// when the recipe needs none. A null knowledge collection counts as knowing nothing.
    /// </summary>
    public CraftingTransactionResult CheckRequirements(
        ContentHandle recipeHandle,
        ContentHandle equippedTool = default,
        int toolTier = 0,
        ContentHandle activeStation = default,
        int stationTier = 0,
        float stationDistance = 0f,
        IReadOnlyCollection<ContentHandle>? knownKnowledge = null)
    {
        if (!_pack.TryGetCraftingRecipe(recipeHandle, out ResolvedCraftingRecipeDefinition? recipe))
        {
            return CraftingTransactionResult.Reject(CraftingTransactionStatus.RecipeNotFound, "Recipe definition not found.");
        }

        if (recipe.RequiredKnowledge.IsValid)
        {
            if (!ContainsHandle(knownKnowledge, recipe.RequiredKnowledge))
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.MissingKnowledge,
                    "Recipe requires prerequisite knowledge.");
            }
        }

        if (recipe.RequiredStation.IsValid)
        {
            // The handle must equal the recipe's station exactly. A default handle always fails
            // here.
            if (!activeStation.IsValid || activeStation != recipe.RequiredStation)
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.MissingStation,
                    "Required crafting station is not active.");
            }

            if (stationTier < recipe.RequiredStationTier)
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.InsufficientStationTier,
                    "Crafting station tier is insufficient.");
            }

            // A distance equal to the maximum still passes.
            if (stationDistance > recipe.MaxStationDistance)
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.OutOfRange,
                    "Actor is out of range from the crafting station.");
            }
        }

        if (recipe.RequiredTool.IsValid)
        {
            if (!equippedTool.IsValid || equippedTool != recipe.RequiredTool)
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.MissingTool,
                    "Required crafting tool is not equipped.");
            }

            if (toolTier < recipe.RequiredToolTier)
            {
                return CraftingTransactionResult.Reject(
                    CraftingTransactionStatus.InsufficientToolTier,
                    "Crafting tool tier is insufficient.");
            }
        }

        return new CraftingTransactionResult(
            CraftingTransactionStatus.Accepted,
            string.Empty,
            default,
            CraftingQuality.Standard,
            default,
            1000,
            null);
    }

    /// <summary>
    /// Order: actor, duplicate ticket, recipe, requirements, inventory exchange, quality, ticket
    /// record, mastery evidence. Any rejection returns before the ticket is recorded.
    /// </summary>
    public CraftingTransactionResult TryCraft(
        EntityId actor,
        ContentHandle recipeHandle,
        ContentHandle equippedTool = default,
        int toolTier = 0,
        ContentHandle activeStation = default,
        int stationTier = 0,
        float stationDistance = 0f,
        uint expectedInventoryRevision = 0,
        ushort maximumStack = 99,
        ulong intentTicket = 0,
        IReadOnlyCollection<ContentHandle>? knownKnowledge = null,
        int crafterSkillBonus = 0)
    {
        if (!actor.IsValid)
        {
            return CraftingTransactionResult.Reject(CraftingTransactionStatus.Rejected, "Actor must be valid.");
        }

        // Duplicates are caught before any lookup. Ticket 0 opts out of de-duplication.
        if (intentTicket != 0 && _processedTickets.Contains(intentTicket))
        {
            return CraftingTransactionResult.Reject(CraftingTransactionStatus.Duplicate, "Duplicate crafting intent ticket.");
        }

        // The recipe is needed below, so it is fetched here even though CheckRequirements fetches
        // it again.
        if (!_pack.TryGetCraftingRecipe(recipeHandle, out ResolvedCraftingRecipeDefinition? recipe))
        {
            return CraftingTransactionResult.Reject(CraftingTransactionStatus.RecipeNotFound, "Crafting recipe definition not found.");
        }

        CraftingTransactionResult requirementsCheck = CheckRequirements(
            recipeHandle,
            equippedTool,
            toolTier,
            activeStation,
            stationTier,
            stationDistance,
            knownKnowledge);

        if (!requirementsCheck.IsAccepted)
        {
            return requirementsCheck;
        }

        InventorySnapshot? snapshot = null;
        if (_inventories is not null)
        {
            List<ItemStack>? ingredientsToSubtract = null;

            // Quantities are totalled per item across slots, so slots holding 30 and 50 of one
            // item give 80. If no snapshot is available, the recipe's own ingredients are used and
            // no substitution is tried.
            if (_substitutions is not null && _inventories.TryGetSnapshot(actor, out InventorySnapshot currentSnapshot))
            {
                var inventoryAmounts = new Dictionary<ContentHandle, int>();
                for (int i = 0; i < currentSnapshot.Slots.Count; i++)
                {
                    ItemStack slot = currentSnapshot.Slots[i];
                    if (!slot.IsEmpty && slot.Item.IsValid)
                    {
                        inventoryAmounts.TryGetValue(slot.Item, out int oldAmount);
                        inventoryAmounts[slot.Item] = oldAmount + slot.Quantity;
                    }
                }

                // This rejection carries no snapshot, unlike failures from the exchange.
                if (!_substitutions.TryResolveCosts(recipe.Ingredients, inventoryAmounts, out List<ResolvedCraftingIngredient>? resolvedCosts))
                {
                    return CraftingTransactionResult.Reject(CraftingTransactionStatus.InsufficientIngredients, "Insufficient crafting ingredients in inventory.");
                }

                ingredientsToSubtract = new List<ItemStack>(resolvedCosts.Count);
                for (int i = 0; i < resolvedCosts.Count; i++)
                {
                    ingredientsToSubtract.Add(new ItemStack(resolvedCosts[i].Item, resolvedCosts[i].Quantity));
                }
            }
            else
            {
                ingredientsToSubtract = new List<ItemStack>(recipe.Ingredients.Count);
                for (int i = 0; i < recipe.Ingredients.Count; i++)
                {
                    ingredientsToSubtract.Add(new ItemStack(recipe.Ingredients[i].Item, recipe.Ingredients[i].Quantity));
                }
            }

            ItemStack resultToAdd = new ItemStack(recipe.ResultItem, recipe.ResultQuantity);

            // Ingredients and result go through a single call checked against the expected
            // inventory revision. On failure, the error is mapped to a status and nothing later
            // runs.
            if (!_inventories.TryExchange(
                    actor,
                    expectedInventoryRevision,
                    ingredientsToSubtract,
                    resultToAdd,
                    maximumStack,
                    out snapshot,
                    out InventoryMutationError error))
            {
                return error switch
                {
                    InventoryMutationError.MissingItem => CraftingTransactionResult.Reject(CraftingTransactionStatus.InsufficientIngredients, "Insufficient crafting ingredients in inventory.", snapshot),
                    InventoryMutationError.CapacityExceeded => CraftingTransactionResult.Reject(CraftingTransactionStatus.InventoryFull, "Inventory does not have capacity for the crafted result.", snapshot),
                    InventoryMutationError.RevisionMismatch => CraftingTransactionResult.Reject(CraftingTransactionStatus.RevisionMismatch, "Inventory revision mismatch.", snapshot),
                    _ => CraftingTransactionResult.Reject(CraftingTransactionStatus.Rejected, $"Inventory exchange failed: {error}", snapshot)
                };
            }
        }

        // Resolve Quality Tier
        int craftScore = toolTier + stationTier + crafterSkillBonus;

        // Thresholds are inclusive and checked from highest to lowest. Tool 2 + station 1 + bonus
        // 2 gives 5. With High at 4 and Masterwork at 6, that is High with base 600.
        CraftingQuality quality;
        ushort noveltyPermilleBase;
        if (craftScore >= recipe.QualityThresholdMasterwork)
        {
            quality = CraftingQuality.Masterwork;
            noveltyPermilleBase = 1000;
        }
        else if (craftScore >= recipe.QualityThresholdHigh)
        {
            quality = CraftingQuality.High;
            noveltyPermilleBase = 600;
        }
        else
        {
            quality = CraftingQuality.Standard;
            noveltyPermilleBase = 200;
        }

        // The ticket is spent once the exchange has succeeded, before evidence is built.
        if (intentTicket != 0)
        {
            _processedTickets.Add(intentTicket);
        }

        MasteryEvidence evidence = default;
        // Stays 1000 when the recipe has no mastery or there is no ledger.
        ushort noveltyPermille = 1000;

        // Evidence is built only for recipes tied to a mastery. Otherwise it stays default.
        if (recipe.AssociatedMastery.IsValid)
        {
            ulong recipeIndex = recipe.Recipe.Value;
            ulong itemIndex = recipe.ResultItem.Value;

            if (_noveltyLedger is not null)
            {
                // Called once per accepted craft with the recipe and result item values.
                noveltyPermille = _noveltyLedger.CalculateNoveltyAndRecord(
                    actor,
                    recipe.AssociatedMastery,
                    recipeIndex,
                    itemIndex);
            }

            MasteryEvidenceId evidenceId = _evidenceIds.Allocate();
            // 500 + 100 × Difficulty, clamped to 500–1000. Difficulty 3 gives 800, 7 gives 1000,
            // and a negative value gives 500. The clamp keeps the checked cast in range.
            ushort impactStrength = checked((ushort)Math.Max(500, Math.Min(1000, 500 + (recipe.Difficulty * 100))));

            // The evidence carries the quality base (200, 600 or 1000). The result's
            // NoveltyPermille carries the ledger value instead.
            evidence = new MasteryEvidence(
                evidenceId,
                actor,
                recipe.AssociatedMastery,
                MasteryEvidenceKind.CraftCompletion,
                recipeIndex,
                itemIndex,
                recipe.ResultQuantity,
                1000,
                impactStrength,
                noveltyPermilleBase,
                1);
        }

        return CraftingTransactionResult.Accept(
            new ItemStack(recipe.ResultItem, recipe.ResultQuantity),
            quality,
            evidence,
            noveltyPermille,
            snapshot!);
    }

    /// <summary>
    /// A null collection matches nothing. Collections that implement ICollection use their own
    /// Contains, so a set gets its fast lookup. Anything else is scanned in order.
    /// </summary>
    private static bool ContainsHandle(IReadOnlyCollection<ContentHandle>? handles, ContentHandle target)
    {
        if (handles is null)
        {
            return false;
        }

        if (handles is ICollection<ContentHandle> coll)
        {
            return coll.Contains(target);
        }

        foreach (ContentHandle h in handles)
        {
            if (h == target)
            {
                return true;
            }
        }

        return false;
    }
}
