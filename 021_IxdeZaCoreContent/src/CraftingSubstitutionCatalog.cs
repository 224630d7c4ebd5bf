/*
 * Groups interchangeable crafting ingredients and uses those groups to work out what a recipe will
 * actually consume. Groups are registered from handles or from keys resolved against a
 * FrozenContentRegistry. Each group is appended to a list and indexed under every member, and
 * registrations only accumulate. AreSubstitutes and TryGetSubstitutes read that index.
 * TryResolveCosts takes each ingredient first from the exact item, then from its substitutes in
 * group registration order, charging a working copy of the available counts.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

public sealed class CraftingSubstitutionCatalog
{
    private readonly List<ResolvedCraftingIngredientGroup> _groups = new();
    /// <summary>
    /// Maps each member handle to every group that contains it, so an item in two groups lists both
    /// and gets substitutes from both.
    /// </summary>
    private readonly Dictionary<ContentHandle, List<ResolvedCraftingIngredientGroup>> _groupsByMember = new();

    public IReadOnlyList<ResolvedCraftingIngredientGroup> Groups => _groups.AsReadOnly();

    /// <summary>
    /// A group whose member list ends up empty is dropped and never appears in Groups or the index.
    /// Registering the same key twice adds a second group rather than replacing the first.
    /// </summary>
    public void RegisterGroup(ContentKey groupKey, IEnumerable<ContentHandle> members)
    {
        var group = new ResolvedCraftingIngredientGroup(groupKey, members);
        if (group.Members.Count == 0)
            return;

        _groups.Add(group);
        foreach (var member in group.Members)
        {
            if (!_groupsByMember.TryGetValue(member, out var memberGroups))
            {
                memberGroups = new List<ResolvedCraftingIngredientGroup>();
                _groupsByMember[member] = memberGroups;
            }

            memberGroups.Add(group);
        }
    }

    public void RegisterGroup(CraftingIngredientGroup group, FrozenContentRegistry content)
    {
        if (group == null)
        {
            throw new ArgumentNullException(nameof(group));
        }

        if (content == null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        // Keys that fail to resolve, or that resolve to an invalid handle, are skipped silently.
        // If none resolve, the group is empty and the other overload drops it.
        var members = new List<ContentHandle>();
        foreach (ContentKey memberKey in group.Members)
        {
            if (content.TryResolve(memberKey, out ContentHandle member) && member.IsValid)
            {
                members.Add(member);
            }
        }

        RegisterGroup(group.Key, members);
    }

    /// <summary>
    /// Two equal valid handles count as substitutes even when neither is in any group. Otherwise
    /// only the groups indexed under itemA are searched for itemB.
    /// </summary>
    public bool AreSubstitutes(ContentHandle itemA, ContentHandle itemB)
    {
        if (!itemA.IsValid || !itemB.IsValid)
            return false;
        if (itemA == itemB)
            return true;

        if (_groupsByMember.TryGetValue(itemA, out var groups))
        {
            for (int i = 0; i < groups.Count; i++)
                if (groups[i].Contains(itemB))
                    return true;
        }

        return false;
    }

    /// <summary>
    /// Collects the other members of every group containing the item, in group registration order
    /// and then member order. The item itself and repeats across groups are left out. It returns
    /// true only when at least one other member exists.
    /// </summary>
    public bool TryGetSubstitutes(ContentHandle item, out IReadOnlyList<ContentHandle> substitutes)
    {
        if (!item.IsValid || !_groupsByMember.TryGetValue(item, out var groups))
        {
            substitutes = null!;
            return false;
        }

        var result = new List<ContentHandle>();
        var seen = new HashSet<ContentHandle>();
        for (int i = 0; i < groups.Count; i++)
        {
            var members = groups[i].Members;
            for (int j = 0; j < members.Count; j++)
            {
                var member = members[j];
                if (member == item || !seen.Add(member))
                    continue;
                result.Add(member);
            }
        }

        substitutes = result.AsReadOnly();
        return result.Count > 0;
    }

    public bool CanFulfill(
        IReadOnlyList<ResolvedCraftingIngredient> ingredients,
        IReadOnlyDictionary<ContentHandle, int> availableCounts)
    {
        return TryResolveCosts(ingredients, availableCounts, out _);
    }

    /// <summary>
    /// Allocates ingredients greedily in list order, so an earlier ingredient can use up a
    /// substitute that a later one would also draw on. For example, needing 5 of A with A:2 and B:4
    /// available, where B substitutes A, gives costs A×2 and B×3 and leaves B at 1.
    /// </summary>
    public bool TryResolveCosts(
        IReadOnlyList<ResolvedCraftingIngredient> ingredients,
        IReadOnlyDictionary<ContentHandle, int> availableCounts,
        out List<ResolvedCraftingIngredient> resolvedCosts)
    {
        resolvedCosts = new List<ResolvedCraftingIngredient>();
        // No ingredients succeed at once with an empty cost list, even when availableCounts is
        // null.
        if (ingredients == null || ingredients.Count == 0)
            return true;
        if (availableCounts == null)
            return false;

        // Counting down a copy leaves the caller's dictionary untouched, while each later
        // ingredient sees what earlier ones consumed.
        var remaining = new Dictionary<ContentHandle, int>(availableCounts);
        for (int i = 0; i < ingredients.Count; i++)
        {
            var ingredient = ingredients[i];
            int needed = ingredient.Quantity;

            if (remaining.TryGetValue(ingredient.Item, out int directAvailable) && directAvailable > 0)
            {
                int used = Math.Min(needed, directAvailable);
                // The checked cast throws OverflowException if a single allocation exceeds 65535.
                resolvedCosts.Add(new ResolvedCraftingIngredient(ingredient.Item, checked((ushort)used)));
                remaining[ingredient.Item] = directAvailable - used;
                needed -= used;
            }

            if (needed > 0 && TryGetSubstitutes(ingredient.Item, out var substitutes))
            {
                for (int j = 0; j < substitutes.Count && needed > 0; j++)
                {
                    var substitute = substitutes[j];
                    if (!remaining.TryGetValue(substitute, out int substituteAvailable) || substituteAvailable <= 0)
                        continue;

                    int used = Math.Min(needed, substituteAvailable);
                    resolvedCosts.Add(new ResolvedCraftingIngredient(substitute, checked((ushort)used)));
                    remaining[substitute] = substituteAvailable - used;
                    needed -= used;
                }
            }

            // Once any ingredient cannot be covered, the partial cost list is discarded and
            // resolvedCosts is set to null.
            if (needed > 0)
            {
                resolvedCosts = null!;
                return false;
            }
        }

        return true;
    }
}
