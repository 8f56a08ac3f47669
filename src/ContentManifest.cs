using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// The library's declarations as exported to other C# mods: read surface plus the
    /// sealed signal.
    /// </summary>
    public static class ContentManifest
    {
        /// <summary>
        /// True once every declaration is built and the tables are final. For most code
        /// the Sealed event is the right tool; this is for checks at any time.
        /// </summary>
        public static bool IsSealed
        {
            // This can be true while Tables is still null, because PublishTables returns early
            // once the library is faulted.
            get { return LibraryState.Declarations.Phase == RegistryPhase.Sealed; }
        }

        /// <summary>
        /// True when the library hit an integrity fault: its tables are not published and
        /// saves that contain library items are not written for the session.
        /// </summary>
        public static bool IsFaulted
        {
            get { return LibraryState.IsFaulted; }
        }

        /// <summary>
        /// Runs once the library has built every declaration.
        /// A handler added after the seal runs at once.
        /// </summary>
        public static event Action Sealed
        {
            // Exceptions from handlers go to the error callback given to the signal in
            // LibraryState and are logged there.
            add { LibraryState.SealedSignal.Add(value); }
            remove { LibraryState.SealedSignal.Remove(value); }
        }

        /// <summary>
        /// The declared item for <paramref name="key"/>. The definition belongs to the
        /// manifest: do not mutate it (clone first, see ItemTemplates.Clone).
        /// </summary>
        public static bool TryGetItem(string key, out ItemDefinition definition)
        {
            definition = null;
            // Read into a local once. Tables is null until published and is never published after
            // a fault, so every lookup then answers false.
            var tables = LibraryState.Tables;
            return key != null && tables != null && tables.ItemsByKey.TryGetValue(key, out definition);
        }

        /// <summary>
        /// The declared enchantment for <paramref name="key"/>, the same ownership rule
        /// as TryGetItem applies.
        /// </summary>
        public static bool TryGetEnchantment(string key, out EnchantmentDefinition definition)
        {
            definition = null;
            var tables = LibraryState.Tables;
            return key != null && tables != null && tables.EnchantmentsByKey.TryGetValue(key, out definition);
        }

        /// <summary>
        /// The recipe for <paramref name="key"/>. Returns a copy: its ingredient list is
        /// never shared with the library's recipe table.
        /// </summary>
        public static bool TryGetRecipe(string key, out RecipeData recipe)
        {
            // The out value is defined even when the key is null or unknown.
            recipe = default(RecipeData);
            if (key == null || !LibraryState.Recipes.TryGetValue(key, out recipe))
                return false;
            if (recipe.itemsNeeded != null)
                recipe.itemsNeeded = new List<IngredientDefinition>(recipe.itemsNeeded);
            return true;
        }

        /// <summary>
        /// The content key of an item at runtime by its id. Only library items answer.
        /// </summary>
        public static bool TryGetKey(ItemId id, out string key)
        {
            key = null;
            var tables = LibraryState.Tables;
            // Keyed by the raw id value. Vanilla items have no entry, so they always answer false
            // here.
            return tables != null && tables.LiveItemKeys.TryGetValue(id.value, out key);
        }

        /// <summary>
        /// The content key of an enchantment at runtime. Only library enchantments answer.
        /// </summary>
        public static bool TryGetKey(EnchantmentDefinition enchantment, out string key)
        {
            key = null;
            var tables = LibraryState.Tables;
            return tables != null && tables.TryGetEnchantmentKey(enchantment, out key);
        }
    }
}
