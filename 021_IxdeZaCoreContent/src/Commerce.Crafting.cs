/*
 * Immutable crafting data in two forms: authored recipes and ingredient groups that name items by
 * ContentKey, and resolved counterparts that name them by ContentHandle. Each constructor
 * validates its inputs. It throws on invalid keys or handles, zero quantities, null or empty
 * ingredient lists, or a non-positive station distance. It then copies the supplied sequences into
 * read-only lists, so later changes to the caller's collection do not reach the object. Numeric
 * tuning values are clamped rather than rejected. The resolved recipe and ingredient mirror the
 * authored ones field for field but take handles that are already resolved.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// INGREDIENT-ONLY authored data: an item key and a quantity.
    /// </summary>
    public readonly struct CraftingIngredient : IEquatable<CraftingIngredient>
    {
        /// <summary>
        /// These checks only cover values built through this constructor;
        /// default(CraftingIngredient) skips them and has Quantity 0, which is why the recipe
        /// constructor checks every entry again.
        /// </summary>
        public CraftingIngredient(ContentKey itemKey, ushort quantity)
        {
            if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
            if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
            ItemKey = itemKey;
            Quantity = quantity;
        }
        public ContentKey ItemKey { get; }
        public ushort Quantity { get; }
        /// <summary>
        /// Value equality: two ingredients are equal only when both the key and the quantity match,
        /// so the same item listed with different quantities counts as distinct.
        /// </summary>
        public bool Equals(CraftingIngredient other) => ItemKey.Equals(other.ItemKey) && Quantity == other.Quantity;
        public override bool Equals(object obj) => obj is CraftingIngredient other && Equals(other);
        /// <summary>
        /// Combines the key hash and the quantity by multiplying by 397 and then XOR-ing; unchecked
        /// lets the multiplication wrap instead of throwing in a checked build context.
        /// </summary>
        public override int GetHashCode() => unchecked((ItemKey.GetHashCode() * 397) ^ Quantity);
        /// <summary>
        /// Renders as the key's text, then "x", then the quantity, e.g. quantity 3 ends the string
        /// with "x3".
        /// </summary>
        public override string ToString() => $"{ItemKey}x{Quantity}";
        public static bool operator ==(CraftingIngredient left, CraftingIngredient right) => left.Equals(right);
        public static bool operator !=(CraftingIngredient left, CraftingIngredient right) => !left.Equals(right);
    }

    /// <summary>
    /// Handle-based twin of CraftingIngredient with the same validation, equality and hash rules;
    /// its default value likewise has Quantity 0 and a handle that never went through the check.
    /// </summary>
    public readonly struct ResolvedCraftingIngredient : IEquatable<ResolvedCraftingIngredient>
    {
        public ResolvedCraftingIngredient(ContentHandle item, ushort quantity)
        {
            if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
            if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
            Item = item;
            Quantity = quantity;
        }
        public ContentHandle Item { get; }
        public ushort Quantity { get; }
        public bool Equals(ResolvedCraftingIngredient other) => Item.Equals(other.Item) && Quantity == other.Quantity;
        public override bool Equals(object obj) => obj is ResolvedCraftingIngredient other && Equals(other);
        public override int GetHashCode() => unchecked((Item.GetHashCode() * 397) ^ Quantity);
        public override string ToString() => $"{Item}x{Quantity}";
        public static bool operator ==(ResolvedCraftingIngredient left, ResolvedCraftingIngredient right)
            => left.Equals(right);
        public static bool operator !=(ResolvedCraftingIngredient left, ResolvedCraftingIngredient right)
            => !left.Equals(right);
    }

    public sealed class CraftingRecipeDefinition
    {
        /// <summary>
        /// The optional requirement keys default to default(ContentKey) and are stored without a
        /// validity check, so an unset tool, station, knowledge or mastery key is kept exactly as
        /// given.
        /// </summary>
        public CraftingRecipeDefinition(
            ContentKey key,
            IEnumerable<CraftingIngredient> ingredients,
            ContentKey resultItemKey,
            ushort resultQuantity = 1,
            ContentKey requiredToolKey = default,
            int requiredToolTier = 0,
            ContentKey requiredStationKey = default,
            int requiredStationTier = 0,
            ContentKey requiredKnowledgeKey = default,
            ContentKey associatedMasteryKey = default,
            int difficulty = 1,
            int qualityThresholdHigh = 1,
            int qualityThresholdMasterwork = 2,
            float maxStationDistance = 5f)
        {
            if (!key.IsValid) throw new ArgumentException("Recipe key must be valid.", nameof(key));
            if (ingredients == null) throw new ArgumentNullException(nameof(ingredients));
            if (!resultItemKey.IsValid) throw new ArgumentException(
                "Result item key must be valid.", nameof(resultItemKey));
            if (resultQuantity == 0) throw new ArgumentOutOfRangeException(nameof(resultQuantity));
            // Only the station distance is rejected when out of range; the other numeric settings
            // below are clamped instead.
            if (maxStationDistance <= 0f) throw new ArgumentOutOfRangeException(nameof(maxStationDistance));

            // Copying first enumerates the caller's sequence exactly once and detaches the recipe
            // from that collection.
            var materialized = new List<CraftingIngredient>(ingredients);
            if (materialized.Count == 0) throw new ArgumentException(
                "Recipe must have at least one ingredient.", nameof(ingredients));
            // Each entry is checked again because a default-valued ingredient in the sequence
            // never ran the ingredient constructor's checks; such an entry has Quantity 0 and
            // fails here.
            for (int i = 0; i < materialized.Count; i++)
            {
                if (!materialized[i].ItemKey.IsValid || materialized[i].Quantity == 0)
                    throw new ArgumentException(
                        "All ingredients must be valid with quantity > 0.", nameof(ingredients));
            }
            Key = key;
            Ingredients = materialized.AsReadOnly();
            ResultItemKey = resultItemKey;
            ResultQuantity = resultQuantity;
            RequiredToolKey = requiredToolKey;
            // Negative tiers become 0, e.g. requiredToolTier -2 is stored as 0; the station tier
            // follows the same rule.
            RequiredToolTier = Math.Max(0, requiredToolTier);
            RequiredStationKey = requiredStationKey;
            RequiredStationTier = Math.Max(0, requiredStationTier);
            RequiredKnowledgeKey = requiredKnowledgeKey;
            AssociatedMasteryKey = associatedMasteryKey;
            // Difficulty below 1 is raised to 1, e.g. 0 or -5 becomes 1.
            Difficulty = Math.Max(1, difficulty);
            QualityThresholdHigh = Math.Max(1, qualityThresholdHigh);
            // The masterwork threshold is derived from the already clamped high threshold: with
            // High 0 and Masterwork 1 passed in, High = max(1, 0) = 1 and Masterwork = max(2, 1) =
            // 2.
            QualityThresholdMasterwork = Math.Max(QualityThresholdHigh + 1, qualityThresholdMasterwork);
            MaxStationDistance = maxStationDistance;
        }

        public ContentKey Key { get; }
        /// <summary>
        /// Read-only wrapper over the private list built in the constructor.
        /// </summary>
        public IReadOnlyList<CraftingIngredient> Ingredients { get; }
        public ContentKey ResultItemKey { get; }
        public ushort ResultQuantity { get; }
        public ContentKey RequiredToolKey { get; }
        public int RequiredToolTier { get; }
        public ContentKey RequiredStationKey { get; }
        public int RequiredStationTier { get; }
        public ContentKey RequiredKnowledgeKey { get; }
        public ContentKey AssociatedMasteryKey { get; }
        public int Difficulty { get; }
        public int QualityThresholdHigh { get; }
        public int QualityThresholdMasterwork { get; }
        public float MaxStationDistance { get; }
    }

    /// <summary>Recipe with all item references resolved to handles.</summary>
    public sealed class ResolvedCraftingRecipeDefinition
    {
        /// <summary>
        /// Every parameter is required here, unlike the authored recipe; the requirement handles
        /// are stored without a validity check.
        /// </summary>
        public ResolvedCraftingRecipeDefinition(
            ContentHandle recipe,
            IEnumerable<ResolvedCraftingIngredient> ingredients,
            ContentHandle resultItem,
            ushort resultQuantity,
            ContentHandle requiredTool,
            int requiredToolTier,
            ContentHandle requiredStation,
            int requiredStationTier,
            ContentHandle requiredKnowledge,
            ContentHandle associatedMastery,
            int difficulty,
            int qualityThresholdHigh,
            int qualityThresholdMasterwork,
            float maxStationDistance)
        {
            if (!recipe.IsValid) throw new ArgumentException("Recipe handle must be valid.", nameof(recipe));
            if (ingredients == null) throw new ArgumentNullException(nameof(ingredients));
            if (!resultItem.IsValid) throw new ArgumentException(
                "Result item handle must be valid.", nameof(resultItem));
            if (resultQuantity == 0) throw new ArgumentOutOfRangeException(nameof(resultQuantity));
            if (maxStationDistance <= 0f) throw new ArgumentOutOfRangeException(nameof(maxStationDistance));
            // Copies the sequence and requires at least one entry; the clamping below follows the
            // same rules as the authored recipe.
            var materialized = new List<ResolvedCraftingIngredient>(ingredients);
            if (materialized.Count == 0) throw new ArgumentException(
                "Recipe must have at least one ingredient.", nameof(ingredients));
            Recipe = recipe;
            Ingredients = materialized.AsReadOnly();
            ResultItem = resultItem;
            ResultQuantity = resultQuantity;
            RequiredTool = requiredTool;
            RequiredToolTier = Math.Max(0, requiredToolTier);
            RequiredStation = requiredStation;
            RequiredStationTier = Math.Max(0, requiredStationTier);
            RequiredKnowledge = requiredKnowledge;
            AssociatedMastery = associatedMastery;
            Difficulty = Math.Max(1, difficulty);
            QualityThresholdHigh = Math.Max(1, qualityThresholdHigh);
            // Same rule as the authored recipe: the masterwork threshold is at least one above the
            // clamped high threshold.
            QualityThresholdMasterwork = Math.Max(QualityThresholdHigh + 1, qualityThresholdMasterwork);
            MaxStationDistance = maxStationDistance;
        }
        public ContentHandle Recipe { get; }
        public IReadOnlyList<ResolvedCraftingIngredient> Ingredients { get; }
        public ContentHandle ResultItem { get; }
        public ushort ResultQuantity { get; }
        public ContentHandle RequiredTool { get; }
        public int RequiredToolTier { get; }
        public ContentHandle RequiredStation { get; }
        public int RequiredStationTier { get; }
        public ContentHandle RequiredKnowledge { get; }
        public ContentHandle AssociatedMastery { get; }
        public int Difficulty { get; }
        public int QualityThresholdHigh { get; }
        public int QualityThresholdMasterwork { get; }
        public float MaxStationDistance { get; }
    }

    /// <summary>
    /// A keyed list of distinct, valid member item keys.
    /// </summary>
    public sealed class CraftingIngredientGroup
    {
        public CraftingIngredientGroup(ContentKey key, IEnumerable<ContentKey> members)
        {
            if (!key.IsValid) throw new ArgumentException("Group key must be valid.", nameof(key));
            if (members == null) throw new ArgumentNullException(nameof(members));
            Key = key;
            var materialized = new List<ContentKey>();
            var set = new HashSet<ContentKey>();
            // Invalid keys are dropped without error and each repeat is skipped, so members keep
            // the position of their first appearance, e.g. [a, b, a, invalid] gives Members [a,
            // b].
            foreach (ContentKey member in members)
            {
                if (member.IsValid && set.Add(member)) materialized.Add(member);
            }
            // Throws only when filtering leaves nothing, so a list of only invalid keys fails just
            // as an empty one does.
            if (materialized.Count == 0)
            {
                throw new ArgumentException(
                    "Group must contain at least one valid member key.", nameof(members));
            }
            Members = materialized.AsReadOnly();
        }

        public ContentKey Key { get; }
        public IReadOnlyList<ContentKey> Members { get; }
    }

    /// <summary>
    /// Handle form of an ingredient group, with hash-based membership tests.
    /// </summary>
    public sealed class ResolvedCraftingIngredientGroup
    {
        /// <summary>
        /// The group key stays a ContentKey while the members become handles.
        /// </summary>
        public ResolvedCraftingIngredientGroup(
            ContentKey key,
            IEnumerable<ContentHandle> members)
        {
            if (!key.IsValid) throw new ArgumentException("Group key must be valid.", nameof(key));
            if (members == null) throw new ArgumentNullException(nameof(members));
            Key = key;
            var materialized = new List<ContentHandle>();
            var set = new HashSet<ContentHandle>();
            // Same filtering as the authored group, but an empty result is accepted here; the
            // group then has no members and Contains returns false for every handle.
            foreach (ContentHandle member in members)
            {
                if (member.IsValid && set.Add(member)) materialized.Add(member);
            }
            Members = materialized.AsReadOnly();
            // The set that filtered out duplicates is kept for Contains, so lookups use hashing
            // instead of scanning Members.
            _memberSet = set;
        }
        public ContentKey Key { get; }
        public IReadOnlyList<ContentHandle> Members { get; }
        private readonly HashSet<ContentHandle> _memberSet;
        public bool Contains(ContentHandle item) => _memberSet.Contains(item);
    }
}
