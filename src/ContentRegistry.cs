using System;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// The content-declaration API: register items, recipes and enchantments for the whole
    /// game. Call from your plugin's <c>Awake()</c>.
    /// A false result means the declaration was not added and the reason was already logged.
    /// </summary>
    public static class ContentRegistry
    {
        /// <summary>
        /// Declares an item under <paramref name="key"/>. The factory produces the item's
        /// definition when the library builds its declarations.
        /// Returns false when the declaration is refused.
        /// </summary>
        public static bool DeclareItem(string key, Func<ItemDefinition> factory)
        {
            string stopped;
            // Only the factory is kept here. The definition exists once the library builds its
            // declarations, and TryGetItem answers false for this key until then.
            if (LibraryState.Declarations.TryDeclareItem(key, factory, out stopped))
                return true;
            LibraryLog.Source.LogError($"Item '{key}' was not declared: {stopped}.");
            return false;
        }

        /// <summary>
        /// Declares an enchantment under <paramref name="key"/>, applied by the item
        /// <paramref name="appliedByItemKey"/> names.
        /// </summary>
        public static bool DeclareEnchantment(
            string key, string appliedByItemKey, Func<EnchantmentDefinition> factory)
        {
            string stopped;
            // Refusal reasons come back through stopped and are logged below with the enchantment
            // key.
            if (LibraryState.Declarations.TryDeclareEnchantment(key, appliedByItemKey,
                factory, out stopped))
                return true;
            LibraryLog.Source.LogError($"Enchantment '{key}' was not declared: {stopped}.");
            return false;
        }

        /// <summary>
        /// Declares a recipe under <paramref name="key"/>. Equivalent
        /// to DeclareRecipe(key, factory, knownFromStart: false).
        /// </summary>
        public static bool DeclareRecipe(string key, Func<RecipeData> factory)
        {
            // Routes through the three-argument overload, so refusals are logged in one place.
            return DeclareRecipe(key, factory, false);
        }

        /// <summary>
        /// Declares a recipe under <paramref name="key"/>. <paramref name="knownFromStart"/>
        /// marks it as a recipe the player knows from the start of the game.
        /// </summary>
        public static bool DeclareRecipe(string key, Func<RecipeData> factory, bool knownFromStart)
        {
            string stopped;
            // A null key is logged as empty quotes, because string interpolation prints null as
            // nothing.
            if (LibraryState.Declarations.TryDeclareRecipe(key, factory, knownFromStart, out stopped))
                return true;
            LibraryLog.Source.LogError($"Recipe '{key}' was not declared: {stopped}.");
            return false;
        }
    }
}
