/*
 * Two read-only view types feed the crafting UI. The ingredient view clamps its counts to zero or
 * more and reports whether the stock on hand covers the need. The recipe view rejects an invalid
 * recipe key and turns null strings and lists into empty ones. It counts unmet ingredients once,
 * when it is built, and works out how many crafts the ingredients on hand would allow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Read-only view of one crafting ingredient: how many the player has against how many the
    /// recipe needs.
    /// </summary>
    public readonly struct IxdeZaCraftingIngredientView
    {
        /// <summary>
        /// Negative counts are clamped to zero, so an ingredient with a need of zero or less always
        /// counts as met.
        /// </summary>
        public IxdeZaCraftingIngredientView(IxdeZa.Core.Content.ContentKey itemKey, string name, int have, int need)
        {
            ItemKey = itemKey;
            Name = name ?? string.Empty;
            Have = Math.Max(0, have);
            Need = Math.Max(0, need);
        }

        public IxdeZa.Core.Content.ContentKey ItemKey { get; }
        public string Name { get; }
        public int Have { get; }
        public int Need { get; }
        public bool IsMet => Have >= Need;
    }

    public sealed class IxdeZaCraftingRecipeView
    {
        public IxdeZaCraftingRecipeView(
            IxdeZa.Core.Content.ContentKey recipeKey,
            IxdeZa.Core.Content.ContentKey productKey,
            string productName,
            int resultQuantity,
            IxdeZa.Core.Content.ContentKey stationKey,
            string stationName,
            bool stationMet,
            bool canCraft,
            string blocker,
            IReadOnlyList<IxdeZaCraftingIngredientView> ingredients)
        {
            // Only the recipe key is checked; the product and station keys are stored even if they
            // are invalid.
            if (!recipeKey.IsValid) throw new ArgumentException("Recipe key must be valid.", nameof(recipeKey));
            RecipeKey = recipeKey;
            ProductKey = productKey;
            ProductName = productName ?? string.Empty;
            // A result quantity of zero or less becomes 1.
            ResultQuantity = Math.Max(1, resultQuantity);
            StationKey = stationKey;
            StationName = stationName ?? string.Empty;
            StationMet = stationMet;
            CanCraft = canCraft;
            Blocker = blocker ?? string.Empty;
            Ingredients = ingredients ?? Array.Empty<IxdeZaCraftingIngredientView>();
            var missing = 0;
            // This count is taken once here, not on each read of MissingIngredients.
            for (var i = 0; i < Ingredients.Count; i++) if (!Ingredients[i].IsMet) missing++;
            MissingIngredients = missing;
        }

        public IxdeZa.Core.Content.ContentKey RecipeKey { get; }
        public IxdeZa.Core.Content.ContentKey ProductKey { get; }
        public string ProductName { get; }
        public int ResultQuantity { get; }
        public IxdeZa.Core.Content.ContentKey StationKey { get; }
        public string StationName { get; }
        public bool StationMet { get; }
        public bool CanCraft { get; }
        public string Blocker { get; }
        public IReadOnlyList<IxdeZaCraftingIngredientView> Ingredients { get; }
        public int MissingIngredients { get; }

        /// <summary>How many times the inputs alone allow; 1 when no ingredient has a need.</summary>
        public int TimesByIngredients
        {
            get
            {
                var times = int.MaxValue;
                for (var i = 0; i < Ingredients.Count; i++)
                    if (Ingredients[i].Need > 0) times = Math.Min(times, Ingredients[i].Have / Ingredients[i].Need);
                // int.MaxValue is left only when no ingredient needs anything, including an empty
                // list, and that case reports 1.
                return times == int.MaxValue ? 1 : times;
            }
        }
    }
}
