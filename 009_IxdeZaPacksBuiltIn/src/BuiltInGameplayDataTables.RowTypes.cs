/*
 * Defines immutable rows that hold built-in gameplay table values and turn them into content
 * definitions when asked. Each constructor stores its arguments as given and rejects only a null
 * array. Each Materialize method then passes the stored values to the matching definition
 * constructor. Crafting recipes keep their ingredients as IngredientRow values and convert them to
 * CraftingIngredient objects only when materialized.
 */
namespace IxdeZa.Packs.BuiltIn
{
    using System;
    using System.Collections.Generic;
    using IxdeZa.Core.Content;

    internal static partial class BuiltInGameplayDataTables
    {
        /// <summary>
        /// Holds one quest's keys and reward amounts. The outcomes array is kept by reference, not
        /// copied, and Materialize passes that same array to the definition, so later changes to
        /// the caller's array show through in both.
        /// </summary>
        private readonly struct QuestRow
        {
            public QuestRow(
                ContentKey key,
                ContentKey[] outcomes,
                ContentKey rewardTechniqueKey,
                ContentKey reputationFactionKey,
                int reputationReward,
                int attributePointReward)
            {
                Key = key;
                // A null outcomes array throws ArgumentNullException here, while an empty array is
                // accepted and stored.
                Outcomes = outcomes ?? throw new ArgumentNullException(nameof(outcomes));
                RewardTechniqueKey = rewardTechniqueKey;
                ReputationFactionKey = reputationFactionKey;
                ReputationReward = reputationReward;
                AttributePointReward = attributePointReward;
            }

            public ContentKey Key { get; }

            public ContentKey[] Outcomes { get; }

            public ContentKey RewardTechniqueKey { get; }

            public ContentKey ReputationFactionKey { get; }

            public int ReputationReward { get; }

            public int AttributePointReward { get; }

            /// <summary>
            /// Builds a new WorldQuestDefinition on every call from the stored values, leaving the
            /// row itself unchanged.
            /// </summary>
            public WorldQuestDefinition Materialize()
            {
                return new WorldQuestDefinition(
                    Key,
                    Outcomes,
                    RewardTechniqueKey,
                    ReputationFactionKey,
                    ReputationReward,
                    AttributePointReward);
            }
        }

        /// <summary>
        /// One ingredient entry of a recipe. Because the quantity is a ushort, only counts from 0
        /// to 65535 can be held.
        /// </summary>
        private readonly struct IngredientRow
        {
            public IngredientRow(ContentKey itemKey, ushort quantity)
            {
                ItemKey = itemKey;
                Quantity = quantity;
            }

            public ContentKey ItemKey { get; }

            public ushort Quantity { get; }
        }

        private readonly struct CraftingRecipeRow
        {
            /// <summary>
            /// Only the key, ingredients and result item are required. Every omitted argument takes
            /// the default in the signature, and the values are stored without being checked
            /// against one another.
            /// </summary>
            public CraftingRecipeRow(
                ContentKey key,
                IngredientRow[] ingredients,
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
                float maxStationDistance = 5.0f)
            {
                Key = key;
                // Rejects only a null array. The array is stored by reference and may be empty.
                Ingredients = ingredients ?? throw new ArgumentNullException(nameof(ingredients));
                ResultItemKey = resultItemKey;
                ResultQuantity = resultQuantity;
                RequiredToolKey = requiredToolKey;
                RequiredToolTier = requiredToolTier;
                RequiredStationKey = requiredStationKey;
                RequiredStationTier = requiredStationTier;
                RequiredKnowledgeKey = requiredKnowledgeKey;
                AssociatedMasteryKey = associatedMasteryKey;
                Difficulty = difficulty;
                QualityThresholdHigh = qualityThresholdHigh;
                QualityThresholdMasterwork = qualityThresholdMasterwork;
                MaxStationDistance = maxStationDistance;
            }

            /// <summary>
            /// The form the data table rows use: ingredients as an item-to-count map (in the
            /// map's order), then result count, difficulty, station, station tier and the high
            /// quality threshold.
            /// </summary>
            public CraftingRecipeRow(
                ContentKey key,
                Dictionary<ContentKey, int> ingredients,
                ContentKey resultItemKey,
                ushort resultQuantity,
                int difficulty,
                ContentKey requiredStationKey,
                int requiredStationTier,
                int qualityThresholdHigh)
                : this(key, ToRows(ingredients), resultItemKey, resultQuantity,
                    requiredStationKey: requiredStationKey, requiredStationTier: requiredStationTier,
                    difficulty: difficulty, qualityThresholdHigh: qualityThresholdHigh)
            {
            }

            /// <summary>
            /// Runs while the chained constructor's arguments are evaluated, so a null map throws
            /// here, before the main constructor's own null check. A map with no entries yields an
            /// empty array.
            /// </summary>
            private static IngredientRow[] ToRows(Dictionary<ContentKey, int> ingredients)
            {
                if (ingredients is null) throw new ArgumentNullException(nameof(ingredients));
                var rows = new IngredientRow[ingredients.Count];
                var index = 0;
                // The checked cast throws OverflowException for any count outside 0 to 65535. For
                // example, a count of 3 becomes 3, while -1 or 70000 aborts construction of the
                // whole row.
                foreach (var pair in ingredients) rows[index++] = new IngredientRow(pair.Key, checked((ushort)pair.Value));
                return rows;
            }

            public ContentKey Key { get; }

            public IngredientRow[] Ingredients { get; }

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

            /// <summary>
            /// Copies each ingredient row into a fresh CraftingIngredient array on every call,
            /// keeping index order, so the definition never receives the row's own Ingredients
            /// array. All other stored values pass through unchanged in property order.
            /// </summary>
            public CraftingRecipeDefinition Materialize()
            {
                // The new array matches the row's length, so an empty ingredient list gives an
                // empty array rather than null.
                var ingredients = new CraftingIngredient[Ingredients.Length];
                for (var i = 0; i < Ingredients.Length; i++)
                {
                    ingredients[i] = new CraftingIngredient(Ingredients[i].ItemKey, Ingredients[i].Quantity);
                }

                return new CraftingRecipeDefinition(
                    Key,
                    ingredients,
                    ResultItemKey,
                    ResultQuantity,
                    RequiredToolKey,
                    RequiredToolTier,
                    RequiredStationKey,
                    RequiredStationTier,
                    RequiredKnowledgeKey,
                    AssociatedMasteryKey,
                    Difficulty,
                    QualityThresholdHigh,
                    QualityThresholdMasterwork,
                    MaxStationDistance);
            }
        }
    }
}
