using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.ContentLib.Registry;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib.Bootstrap
{
    /// <summary>
    /// Builds the mod's recipes from their declarations and installs them in the game's recipe database,
    /// numbered after the game's own recipes.
    /// </summary>
    internal static class RecipeBuilder
    {
        /// <summary>
        /// Runs every declared factory in key order, checks the results and installs the accepted ones in
        /// the game's recipe database. A factory that throws, or a recipe that does not validate, is left
        /// out. If installing them all at once fails, each one is installed on its own. Returns the built
        /// recipes by key.
        /// </summary>
        internal static Dictionary<string, RecipeData> Build(DeclarationSet declarations)
        {
            // Ordinal comparison, so keys match only as declared, byte for byte, whatever the
            // culture.
            Dictionary<string, RecipeData> built = new Dictionary<string, RecipeData>(StringComparer.Ordinal);
            if (declarations.RecipeCount == 0)
            {
                return built;
            }
            RecipeDatabase database = AsyncAssetLoading.Instance.recipeDatabase;
            // The recipes field is reached by reflection. Its type is checked because the array
            // Append builds is written straight into it.
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(RecipeDatabase), "recipes");
            if (database == null || field == null || field.FieldType != typeof(RecipeData[]))
            {
                LibraryLog.Source.LogError("No recipe is built: the game's recipe list has changed in this game version.");
                return built;
            }

            List<KeyValuePair<string, RecipeData>> returned = new List<KeyValuePair<string, RecipeData>>();
            // Ids follow list position, so running factories in ordinal key order gives the same
            // declarations the same ids on every run.
            foreach (RecipeDeclaration recipe in declarations.Recipes.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                try
                {
                    returned.Add(new KeyValuePair<string, RecipeData>(recipe.Key, recipe.Factory()));
                }
                catch (Exception e)
                {
                    LibraryLog.Source.LogError(
                        "The factory for recipe '" + recipe.Key + "' threw; it is not built: " + e);
                }
            }

            // A null raw list counts as empty, so the first added recipe gets id 1.
            RecipeData[] existing = database.GetRawList() ?? new RecipeData[0];
            List<KeyValuePair<string, RecipeData>> accepted = Accept(returned, existing,
                id => AssetAccess.GetAsset(id) != null,
                id => AssetAccess.GetAsset(id).LocalizedDisplayName != null,
                message => LibraryLog.Source.LogError(message),
                message => LibraryLog.Source.LogWarning(message));
            if (accepted.Count == 0)
            {
                return built;
            }

            RecipeData[] after;
            Exception failure;
            // All recipes are tried at once first, so the game rebuilds its lists only once when
            // nothing fails.
            if (TryInstall(database, field, existing, accepted, out after, out failure))
            {
                Record(built, existing.Length, accepted, after);
                return built;
            }
            // Installing all of them at once failed, so each one is tried on its own: every one that
            // installs is kept and every one that fails is logged.
            LibraryLog.Source.LogWarning(
                "The game could not rebuild its recipe lists with all " + accepted.Count + " recipe(s) ("
                + failure.GetType().Name + ": " + failure.Message + "); adding them one at a time.");
            // current moves on only after a success. A failed recipe therefore leaves no gap: with
            // 100 existing recipes, if the first fails the second still gets id 101.
            RecipeData[] current = existing;
            foreach (KeyValuePair<string, RecipeData> recipe in accepted)
            {
                List<KeyValuePair<string, RecipeData>> single =
                    new List<KeyValuePair<string, RecipeData>> { recipe };
                RecipeData[] now;
                Exception offence;
                if (TryInstall(database, field, current, single, out now, out offence))
                {
                    // The single recipe lands right after current, so its index is current.Length.
                    Record(built, current.Length, single, now);
                    current = now;
                }
                else
                {
                    LibraryLog.Source.LogError("Recipe '" + recipe.Key + "' was not built: the game could not"
                        + " rebuild its recipe lists with it: " + offence);
                }
            }
            return built;
        }

        /// <summary>
        /// Builds the whole recipe list: <paramref name="existing"/>, followed by <paramref name="accepted"/>
        /// in the order given, each added recipe numbered after the ones before it. Returns <c>null</c>,
        /// writing the reason into <paramref name="error"/>, if the list would outgrow the id range.
        /// </summary>
        internal static RecipeData[] Append(RecipeData[] existing,
            IList<KeyValuePair<string, RecipeData>> accepted, out string error)
        {
            // An id is the list index plus 1 and must fit a ushort, so the list can hold at most
            // 65535 recipes. For example, 65530 existing plus 6 accepted is refused.
            if (existing.Length + accepted.Count > ushort.MaxValue)
            {
                error = "the recipe list already has " + existing.Length + " places and ids end at "
                    + ushort.MaxValue;
                return null;
            }
            RecipeData[] list = new RecipeData[existing.Length + accepted.Count];
            Array.Copy(existing, list, existing.Length);
            for (int i = 0; i < accepted.Count; i++)
            {
                RecipeData data = accepted[i].Value;
                // The recipe at index k gets id k + 1, so id 0 is never used. With 120 existing
                // recipes, the first added one sits at index 120 with id 121.
                data.id = new RecipeId((ushort)(existing.Length + i + 1));
                // The key replaces whatever name the factory set.
                data.name = accepted[i].Key;
                list[existing.Length + i] = data;
            }
            error = null;
            return list;
        }

        /// <summary>
        /// Chooses the recipes among <paramref name="returned"/> that may be accepted, in the order given.
        /// A recipe that does not validate or whose product has no name is refused; a recipe that cannot
        /// be crafted or needs the same items as another one is accepted with a warning.
        /// </summary>
        internal static List<KeyValuePair<string, RecipeData>> Accept(
            IEnumerable<KeyValuePair<string, RecipeData>> returned, RecipeData[] existing,
            Func<ItemId, bool> itemExists, Func<ItemId, bool> productHasName,
            Action<string> error, Action<string> warning)
        {
            Dictionary<string, string> recipeByIngredients = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only existing recipes with a valid id, craftable and with ingredients seed the map.
            // A later one with the same signature replaces the name stored for an earlier one.
            foreach (RecipeData data in existing)
            {
                if (data.id.IsValid && data.canBeCrafted && data.itemsNeeded != null
                    && data.itemsNeeded.Count > 0)
                {
                    recipeByIngredients[RecipeRules.Signature(data)] = data.name;
                }
            }

            List<KeyValuePair<string, RecipeData>> accepted = new List<KeyValuePair<string, RecipeData>>();
            foreach (KeyValuePair<string, RecipeData> recipe in returned)
            {
                try
                {
                    RecipeData data = recipe.Value;
                    string problem;
                    if (!RecipeRules.TryValidate(data, itemExists, out problem))
                    {
                        error("Recipe '" + recipe.Key + "' was not built: " + problem + ".");
                        continue;
                    }
                    if (!productHasName(data.createsItem))
                    {
                        error("Recipe '" + recipe.Key + "' was not built: the item it creates has no displayName.");
                        continue;
                    }
                    if (!data.canBeCrafted)
                    {
                        // Valid, but no station crafts it.
                        warning("Recipe '" + recipe.Key + "' has canBeCrafted = false: no station will craft it.");
                    }
                    else
                    {
                        // Same ingredients as another recipe: from a crafting grid only one of the two is made.
                        string signature = RecipeRules.Signature(data);
                        string rival;
                        // Accepted recipes join the map too. When two declared recipes share
                        // ingredients, the first keeps the signature and only the second is warned
                        // about.
                        if (recipeByIngredients.TryGetValue(signature, out rival))
                        {
                            warning("Recipe '" + recipe.Key + "' needs exactly the same items as recipe '"
                                + rival + "'; from a crafting grid the game crafts only one of the two.");
                        }
                        else
                        {
                            recipeByIngredients.Add(signature, recipe.Key);
                        }
                    }
                    // Warnings do not refuse a recipe; only validation and a missing name do.
                    accepted.Add(recipe);
                }
                catch (Exception e)
                {
                    // A throw while checking drops only this recipe, and the loop goes on with the
                    // rest.
                    error("Recipe '" + recipe.Key + "' was not built: checking it threw " + e);
                }
            }
            return accepted;
        }

        /// <summary>
        /// Installs <paramref name="current"/> with <paramref name="added"/> appended and calls
        /// <c>InitRuntime</c>; if that throws, puts <paramref name="current"/> back and rebuilds the
        /// game's lists from it.
        /// </summary>
        private static bool TryInstall(RecipeDatabase database, System.Reflection.FieldInfo field,
            RecipeData[] current, IList<KeyValuePair<string, RecipeData>> added,
            out RecipeData[] after, out Exception failure)
        {
            string error;
            after = Append(current, added, out error);
            if (after == null)
            {
                failure = new InvalidOperationException(error);
                return false;
            }
            try
            {
                // The field is set before InitRuntime because InitRuntime rebuilds the game's
                // lists from it.
                field.SetValue(database, after);
                database.InitRuntime();
                failure = null;
                return true;
            }
            catch (Exception e)
            {
                failure = e;
                // The previous array goes back before the retry so the game's lists match it
                // again. If the retry also throws, it is only logged, and the install still
                // reports failure.
                field.SetValue(database, current);
                try
                {
                    database.InitRuntime();
                }
                catch (Exception again)
                {
                    LibraryLog.Source.LogError(
                        "The game's recipe lists could not be rebuilt as they were: " + again);
                }
                after = null;
                return false;
            }
        }

        private static void Record(Dictionary<string, RecipeData> built, int firstIndex,
            IList<KeyValuePair<string, RecipeData>> added, RecipeData[] after)
        {
            for (int i = 0; i < added.Count; i++)
            {
                // firstIndex + i is the position Append gave the i-th added recipe, so the stored
                // value is the numbered entry.
                built[added[i].Key] = after[firstIndex + i];
            }
        }
    }
}
