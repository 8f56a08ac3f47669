/*
 * Groups the declared item, enchantment and recipe keys by owner and counts, for each owner, how
 * many of each kind the supplied predicates report as built or not built. Count walks items, then
 * enchantments, then recipes, and sends every key through For, so an owner seen in several kinds
 * shares one Counts record. The result is ordered by owner with the ordinal comparer, and Line
 * turns one owner's record into its text line.
 */
using System;
using System.Collections.Generic;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // The owner-summary lines' counting, pure over declared keys and built-state predicates; the caller supplies the
    // real predicates and prints the lines.
    internal static class OwnerSummary
    {
        /// <summary>
        /// Each key raises exactly one of its kind's two fields, so built plus not built equals the
        /// owner's declared count of that kind.
        /// </summary>
        internal sealed class Counts
        {
            internal int ItemsBuilt;
            internal int ItemsNotBuilt;
            internal int EnchantmentsBuilt;
            internal int EnchantmentsNotBuilt;
            internal int RecipesBuilt;
            internal int RecipesNotBuilt;
        }

        // The owner is the substring before the first ':' (the full key when there is no ':').
        internal static string OwnerOf(string key)
        {
            int separator = key.IndexOf(ContentKey.Separator);
            return separator >= 0 ? key.Substring(0, separator) : key;
        }

        /// <summary>
        /// Each predicate is called once per key of its kind. Example: item "a:x" built and recipe
        /// "a:y" not built give owner "a" ItemsBuilt 1 and RecipesNotBuilt 1, with every other
        /// field 0.
        /// </summary>
        internal static SortedDictionary<string, Counts> Count(
            IEnumerable<string> declaredItemKeys,
            Func<string, bool> isItemBuilt,
            IEnumerable<string> declaredEnchantmentKeys,
            Func<string, bool> isEnchantmentBuilt,
            IEnumerable<string> declaredRecipeKeys,
            Func<string, bool> isRecipeBuilt)
        {
            SortedDictionary<string, Counts> result = new SortedDictionary<string, Counts>(StringComparer.Ordinal);
            foreach (string key in declaredItemKeys)
            {
                Counts counts = For(result, key);
                if (isItemBuilt(key)) { counts.ItemsBuilt++; } else { counts.ItemsNotBuilt++; }
            }
            foreach (string key in declaredEnchantmentKeys)
            {
                Counts counts = For(result, key);
                if (isEnchantmentBuilt(key)) { counts.EnchantmentsBuilt++; } else { counts.EnchantmentsNotBuilt++; }
            }
            foreach (string key in declaredRecipeKeys)
            {
                Counts counts = For(result, key);
                if (isRecipeBuilt(key)) { counts.RecipesBuilt++; } else { counts.RecipesNotBuilt++; }
            }
            return result;
        }

        /// <summary>
        /// With the counts above, owner "a" gives "Content of 'a': 1 item(s), 0 enchantment(s), 0
        /// recipe(s); not built: 0 item(s), 0 enchantment(s), 1 recipe(s)."
        /// </summary>
        internal static string Line(string owner, Counts counts)
        {
            return "Content of '" + owner + "': "
                + counts.ItemsBuilt + " item(s), "
                + counts.EnchantmentsBuilt + " enchantment(s), "
                + counts.RecipesBuilt + " recipe(s); not built: "
                + counts.ItemsNotBuilt + " item(s), "
                + counts.EnchantmentsNotBuilt + " enchantment(s), "
                + counts.RecipesNotBuilt + " recipe(s).";
        }

        /// <summary>
        /// Creates and stores an owner's record the first time that owner appears, then returns the
        /// same instance for later keys.
        /// </summary>
        private static Counts For(SortedDictionary<string, Counts> result, string key)
        {
            string owner = OwnerOf(key);
            Counts counts;
            if (!result.TryGetValue(owner, out counts))
            {
                counts = new Counts();
                result.Add(owner, counts);
            }
            return counts;
        }
    }
}
