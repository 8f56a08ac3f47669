/*
 * Checks that recipe data is complete and consistent before a release, and builds a string
 * identifying a recipe on the grid by its ingredients and kind. Item existence is asked of the
 * caller's itemExists delegate, so these rules do not read the game's databases themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib.Registry
{
    /// <summary>
    /// The facts a workbench release requires of a recipe, separated from every check that needs the game's
    /// databases.
    /// </summary>
    internal static class RecipeRules
    {
        /// <summary>
        /// The largest amount of the result a recipe may create.
        /// </summary>
        internal const int MaxQuantityCreated = 9;

        /// <summary>
        /// Checks run in order, and the first failure fills error and returns false. Example:
        /// quantityCreated 0 or 10 is rejected, and 1 to 9 passes.
        /// </summary>
        internal static bool TryValidate(RecipeData recipe, Func<ItemId, bool> itemExists, out string error)
        {
            if (!recipe.createsItem.IsValid) { error = "createsItem is not set"; return false; }
            if (!itemExists(recipe.createsItem))
            {
                error = "createsItem (" + recipe.createsItem.value + ") is not an item of this game";
                return false;
            }
            if (recipe.quantityCreated < 1 || recipe.quantityCreated > MaxQuantityCreated)
            {
                error = "quantityCreated is " + recipe.quantityCreated + "; it must be 1 to " + MaxQuantityCreated;
                return false;
            }
            if (recipe.itemsNeeded == null || recipe.itemsNeeded.Count == 0)
            {
                error = "itemsNeeded is empty";
                return false;
            }
            // Tracks item numbers already seen, so an item listed twice fails instead of being
            // counted twice.
            HashSet<ushort> seen = new HashSet<ushort>();
            foreach (IngredientDefinition ingredient in recipe.itemsNeeded)
            {
                if (!ingredient.item.IsValid) { error = "an ingredient has no item"; return false; }
                if (!itemExists(ingredient.item))
                {
                    error = "ingredient " + ingredient.item.value + " is not an item of this game";
                    return false;
                }
                if (ingredient.quantity < 1)
                {
                    error = "ingredient " + ingredient.item.value + " has quantity " + ingredient.quantity + "; it must be at least 1";
                    return false;
                }
                if (!seen.Add(ingredient.item.value))
                {
                    error = "ingredient " + ingredient.item.value + " is listed twice; list it once with the total quantity";
                    return false;
                }
            }
            // Only the three listed recipe types pass; any other numeric value is rejected.
            if (recipe.type != RecipeData.Types.Standard && recipe.type != RecipeData.Types.Requires
                && recipe.type != RecipeData.Types.Enchantment)
            {
                error = "type is " + (int)recipe.type + ", which is not a recipe type of this game";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// The grid's identity for a recipe: its ingredient set and its enchanting flag.
        /// </summary>
        internal static string Signature(RecipeData recipe)
        {
            // Sorting by item number makes the ingredient order irrelevant. Example: items 12 ×2
            // and 5 ×1 in a crafting recipe give "c:5x1,12x2". itemsNeeded must not be null here.
            IEnumerable<string> parts = recipe.itemsNeeded
                .OrderBy(delegate(IngredientDefinition i) { return i.item.value; })
                .Select(delegate(IngredientDefinition i) { return i.item.value + "x" + i.quantity; });
            return (recipe.type == RecipeData.Types.Enchantment ? "e" : "c") + ":" + string.Join(",", parts);
        }
    }
}
