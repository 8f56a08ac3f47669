/*
 * Turns the library's declarations into game content in one pass. First it numbers items and
 * enchantments, builds them from their factories and publishes them as content tables. Then it
 * seals the declarations, after which texts, recipes, a summary and a self-check follow. RunOnce
 * drives the pass, and Build hands back a closure that logs the summary once AfterSeal has built
 * the recipes. Shared state lives in LibraryState: a fault stops the build, the published tables
 * gate recipe building, and the sealed signal is raised whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branedor.Sulfur.ContentLib.Registry;
using Branedor.Sulfur.ContentLib.Texts;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib.Bootstrap
{
    /// <summary>Builds the declared content after the game's own databases are populated.</summary>
    internal static class Bootstrapper
    {
        /// <summary>
        /// Sealing sits in an inner finally and the sealed signal in an outer finally, so neither a
        /// fault nor an exception in the build skips them once the guard below has passed.
        /// </summary>
        internal static void RunOnce()
        {
            DeclarationSet declarations = LibraryState.Declarations;
            // Stays null when the library is already faulted, when Build throws, or when Build
            // finds a reserved range taken. AfterSeal then still builds recipes but logs no
            // summary.
            Action<Dictionary<string, RecipeData>> logSummary = null;
            // A false return means an earlier call already began the bootstrap, so this call
            // neither builds nor raises the signal again.
            if (!declarations.TryBeginBootstrap())
            {
                return; // already ran
            }

            try
            {
                try
                {
                    // A fault recorded before the bootstrap skips building items and enchantments;
                    // the seal, the post-seal steps and the signal still follow.
                    if (LibraryState.IsFaulted)
                    {
                        LibraryLog.Source.LogError("No content is built: the library is faulted (" + LibraryState.FaultReason + ").");
                    }
                    else
                    {
                        logSummary = Build(declarations);
                    }
                }
                catch (Exception exception)
                {
                    // An exception from Build becomes a library fault instead of escaping, and
                    // logSummary stays null, so no summary is logged.
                    LibraryState.Fault($"the bootstrap threw {exception}");
                }
                finally
                {
                    // Seal before anything else touches the content state; the recipe build
                    // below reads the sealed declarations.
                    declarations.Seal();
                }

                // Runs outside the inner try, so its exceptions do not become a bootstrap fault;
                // AfterSeal guards each of its steps itself.
                AfterSeal(declarations, logSummary);
            }
            finally
            {
                // Raised in the outer finally, so anything waiting for the seal is released even
                // if AfterSeal throws.
                LibraryState.SealedSignal.Raise();
            }
        }

        /// <summary>
        /// Everything that must follow the seal. Each step catches its own exceptions, so a
        /// failing step does not skip the ones after it.
        /// </summary>
        private static void AfterSeal(DeclarationSet declarations, Action<Dictionary<string, RecipeData>> logSummary)
        {
            // Text publishing is only logged on failure, not faulted, so recipes and the
            // self-check still run.
            try
            {
                ContentTextPublisher.Start(ContentLibPlugin.Instance);
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogError($"Could not publish item and enchantment texts: {exception}");
            }

            // BuildRecipes catches its own exceptions and returns an empty map on failure, so it
            // needs no try here. Its result supplies the summary's recipe counts.
            Dictionary<string, RecipeData> recipes = BuildRecipes(declarations);
            try
            {
                logSummary?.Invoke(recipes);
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogError($"Could not log the content summary: {exception}");
            }

            try
            {
                // The self-check runs last, over the state all earlier steps left. Unlike the
                // other steps, an exception here faults the library.
                SelfCheck.Run("bootstrap");
            }
            catch (Exception exception)
            {
                LibraryState.Fault($"the self-check threw {exception}");
            }
        }

        /// <summary>Number, instantiate and publish items and enchantments; returns the summary logger.</summary>
        private static Action<Dictionary<string, RecipeData>> Build(DeclarationSet declarations)
        {
            // Relies on the game's databases already being populated, so vanilla assets and
            // occupied ids can be told apart from library content.
            AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
            ItemDatabase itemDatabase = loading.itemDatabase;
            EnchantmentDatabase enchantmentDatabase = loading.enchantmentDatabase;

            // Keys that get no item number come back in itemIdsSkipped. They are logged here once
            // and only counted as failed in the item loop below.
            Dictionary<string, ushort> itemNumbers =
                Numbering.NumberItems(declarations.Items.Select(d => d.Key), out List<string> itemIdsSkipped);
            foreach (string key in itemIdsSkipped)
            {
                LibraryLog.Source.LogError($"Item '{key}' was not built: all {Numbering.ItemCapacity} item numbers are taken.");
            }

            // Free enchantment numbers are the capacity minus the highest occupied slot below the
            // end of the range. For example, a capacity of 50 with slot 40 as the highest entry
            // leaves 10 numbers.
            int highestListedEnchantmentId = IntegrityScan.HighestListedId(
                enchantmentDatabase.GetRawList(), Numbering.EnchantmentEndExclusive);
            int availableEnchantmentNumbers = Numbering.EnchantmentMaxCapacity - highestListedEnchantmentId;
            var enchantmentKeys = declarations.Enchantments.Select(d => d.Key).ToList();
            // Ordinal sorting makes the cut deterministic: when too many are declared, the keys
            // that sort last are the ones dropped.
            enchantmentKeys.Sort(StringComparer.Ordinal);
            // Example: 12 declared keys and 10 free numbers log and remove the last 2 in ordinal
            // order. Those 2 then find no number in the enchantment loop and count as failed
            // there.
            if (enchantmentKeys.Count > availableEnchantmentNumbers)
            {
                foreach (string key in enchantmentKeys.Skip(availableEnchantmentNumbers))
                {
                    LibraryLog.Source.LogError(
                        $"Enchantment '{key}' was not built: only {availableEnchantmentNumbers} ids are free between the " +
                        $"highest listed enchantment ({highestListedEnchantmentId}) and {Numbering.EnchantmentEndExclusive}.");
                }

                enchantmentKeys.RemoveRange(availableEnchantmentNumbers, enchantmentKeys.Count - availableEnchantmentNumbers);
            }

            // The count after trimming sizes the content tables, which derive the enchantment
            // window start from it. The summary also uses it to decide whether to name a window.
            int enchantmentCount = enchantmentKeys.Count;
            Dictionary<string, ushort> enchantmentNumbers =
                Numbering.NumberEnchantments(enchantmentKeys);
            var tables = new ContentTables(enchantmentCount);

            // A clash with ids the game already uses is faulted inside RangesAreFree. Returning
            // null before any factory runs leaves no tables published, so BuildRecipes builds
            // nothing and no summary is logged.
            if (!RangesAreFree(itemDatabase, enchantmentDatabase, tables.EnchantmentWindowStart))
            {
                return null;
            }

            // Instance ids of every accepted definition, shared by items and enchantments. One
            // object returned for two keys is therefore built only for the first key.
            var usedInstances = new HashSet<int>();
            // Items that receive an enchantment in the second loop; any other item's inherited
            // link is cleared afterwards.
            var linkedItems = new HashSet<string>(StringComparer.Ordinal);
            int failedItems = 0;
            int failedEnchantments = 0;

            // Items are built in ordinal key order, so logs and numbering follow a fixed order
            // regardless of declaration order.
            foreach (ItemDeclaration declaration in declarations.Items.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                // Keys without a number were already logged as skipped and are only counted here.
                if (!itemNumbers.TryGetValue(declaration.Key, out ushort number))
                {
                    failedItems++;
                    continue;
                }

                ItemDefinition definition = RunFactory(declaration.Key, declaration.Factory, out bool factoryThrew);
                // A throwing factory is already logged by RunFactory, so Accept is skipped to
                // avoid a second error for the same key. Accept rejects null results, objects the
                // item database already holds, and instances an earlier key used.
                if (factoryThrew || !Accept(declaration.Key, definition, itemDatabase.Contains(definition), usedInstances))
                {
                    failedItems++;
                    continue;
                }

                // Name and id are overwritten whatever the factory set, so the declared key and
                // the library's number always win. HideAndDontSave keeps Unity from saving or
                // unloading the runtime object.
                definition.name = declaration.Key;
                definition.id = new ItemId(number);
                definition.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

                tables.AddItem(declaration.Key, number, definition);
                // Only a warning: the item stays in the tables even when the game will not give or
                // list it.
                WarnIfNotAllowed(declaration.Key, definition);
            }

            foreach (EnchantmentDeclaration declaration in declarations.Enchantments.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                // Keys trimmed for lack of free ids were logged above and are only counted here.
                if (!enchantmentNumbers.TryGetValue(declaration.Key, out ushort number))
                {
                    failedEnchantments++;
                    continue;
                }

                // The target item must have been built in the first loop. This check runs before
                // the factory, so no factory is called for an enchantment whose item failed.
                if (!tables.ItemsByKey.TryGetValue(declaration.AppliedByItemKey, out ItemDefinition target))
                {
                    LibraryLog.Source.LogError($"Enchantment '{declaration.Key}' was not built: its item '{declaration.AppliedByItemKey}' is not declared or was not built.");
                    failedEnchantments++;
                    continue;
                }

                EnchantmentDefinition definition = RunFactory(declaration.Key, declaration.Factory, out bool factoryThrew);
                // The shared usedInstances set also rejects an enchantment factory that returns an
                // object an item already used.
                if (factoryThrew || !Accept(declaration.Key, definition, enchantmentDatabase.Contains(definition), usedInstances))
                {
                    failedEnchantments++;
                    continue;
                }

                definition.name = declaration.Key;
                definition.id = new EnchantmentId(number);
                definition.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

                tables.AddEnchantment(declaration.Key, declaration.AppliedByItemKey, number, definition);

                // Back link and link table.
                target.appliesEnchantment = definition.id;
                // Links run both ways: the item already points at the new id, and here the
                // enchantment records the item that applies it. Adding the key to linkedItems
                // keeps the clearing pass from undoing this link.
                definition.RegisterAppliedBy(target);
                linkedItems.Add(declaration.AppliedByItemKey);
            }

            // Clones may inherit the enchantment id of their prototype; an id the item
            // was not declared with must not survive.
            ClearUnlinkedEnchantments(tables, linkedItems);
            // Publishing waits until every link is set and stale links are cleared, so readers of
            // the tables see the finished state. BuildRecipes treats published tables as the sign
            // that this build succeeded.
            LibraryState.PublishTables(tables);
            // The summary is logged once the recipes are built, after the seal.
            return recipes => LogSummary(declarations, tables, recipes, failedItems, failedEnchantments, enchantmentCount);
        }

        /// <summary>
        /// Logs one totals line, then one line per owner. Recipes not built are declared minus
        /// built; for example, 10 declared and 7 built report 3. The enchantment window is named
        /// only when at least one enchantment was numbered.
        /// </summary>
        private static void LogSummary(DeclarationSet declarations, ContentTables tables,
            Dictionary<string, RecipeData> recipes, int failedItems, int failedEnchantments, int enchantmentCount)
        {
            int recipesSkipped = declarations.RecipeCount - recipes.Count;
            LibraryLog.Source.LogInfo(
                $"Content built: {tables.ItemsByKey.Count} item(s), {tables.EnchantmentsByKey.Count} enchantment(s), " +
                $"{recipes.Count} recipe(s); " +
                $"not built: {failedItems} item(s), {failedEnchantments} enchantment(s), {recipesSkipped} recipe(s). " +
                $"Item range {Numbering.ItemFirst}-{Numbering.ItemEndExclusive - 1}, " +
                (enchantmentCount > 0
                    ? $"enchantment window {tables.EnchantmentWindowStart}-{Numbering.EnchantmentEndExclusive - 1}."
                    : "no enchantment window."));

            // OwnerSummary receives each kind's declared keys with a predicate telling whether
            // that key was built, so it can count built and unbuilt declarations per owner.
            foreach (KeyValuePair<string, OwnerSummary.Counts> owner in OwnerSummary.Count(
                         declarations.Items.Select(d => d.Key),
                         tables.ItemsByKey.ContainsKey,
                         declarations.Enchantments.Select(d => d.Key),
                         tables.EnchantmentsByKey.ContainsKey,
                         declarations.Recipes.Select(d => d.Key),
                         recipes.ContainsKey))
            {
                LibraryLog.Source.LogInfo(OwnerSummary.Line(owner.Key, owner.Value));
            }
        }

        /// <summary>Builds and publishes the sealed recipe declarations; returns what was built.</summary>
        private static Dictionary<string, RecipeData> BuildRecipes(DeclarationSet declarations)
        {
            // The empty map is returned from both early exits, so the summary then reports every
            // declared recipe as not built.
            var built = new Dictionary<string, RecipeData>();

            // Without published content tables there is nothing to build recipes from.
            if (LibraryState.Tables == null)
            {
                return built;
            }

            try
            {
                Dictionary<string, RecipeData> all =
                    RecipeBuilder.Build(declarations);

                // Recipes declared as known from the start. The declarations' collection is
                // sealed, so safe to iterate.
                var knownKeys = new HashSet<string>(StringComparer.Ordinal);
                // Only keys that are flagged as known from the start and that RecipeBuilder
                // actually built are collected; a flagged recipe that failed to build is left out.
                foreach (RecipeDeclaration declaration in declarations.Recipes)
                {
                    if (declaration.KnownFromStart && all.ContainsKey(declaration.Key))
                    {
                        knownKeys.Add(declaration.Key);
                    }
                }

                // Without the known-recipe patch the flags cannot take effect. The recipes are
                // still published, and a single warning gives the count.
                if (knownKeys.Count > 0 && !Patches.RecipeKnownPatch.Installed)
                {
                    LibraryLog.Source.LogWarning(
                        knownKeys.Count + " recipe(s) were declared as known from the start, but this game version does not " +
                        "let the library say so: players have to discover them.");
                }

                // Built recipes and known keys are published together. An exception from
                // RecipeBuilder or from publishing makes the method return the empty map instead.
                LibraryState.PublishRecipes(all, knownKeys);
                return all;
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogError("No recipe is built: " + exception);
                return built;
            }
        }

        /// <summary>
        /// AllowedInGame is read inside a try, so an exception from it costs only a warning and
        /// never removes the item.
        /// </summary>
        private static void WarnIfNotAllowed(string key, ItemDefinition definition)
        {
            try
            {
                if (!definition.AllowedInGame)
                {
                    LibraryLog.Source.LogWarning(
                        $"Item '{key}' is not allowed in this edition of the game (includedInEarlyAccess = " +
                        $"{definition.includedInEarlyAccess}, includedInDemo = {definition.includedInDemo}): the game will " +
                        "not give, drop or list it. Set includedInEarlyAccess = true in the factory.");
                }
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogWarning($"Could not check whether item '{key}' is allowed in this edition: {exception.Message}");
            }
        }

        /// <summary>Confirms both reserved ranges are empty before continuing; faults on a clash.</summary>
        private static bool RangesAreFree(ItemDatabase itemDatabase, EnchantmentDatabase enchantmentDatabase, int windowStart)
        {
            // The item range is checked first; on a clash the enchantment window is not scanned.
            // The scan returns 1-based ids in ascending order, so occupiedItems[0] is the lowest
            // taken id.
            List<int> occupiedItems =
                IntegrityScan.OccupiedItemIds(itemDatabase.GetRawList());
            if (occupiedItems.Count > 0)
            {
                LibraryState.Fault(
                    $"the item database already holds {occupiedItems.Count} definition(s) inside " +
                    $"{Numbering.ItemFirst}-{Numbering.ItemEndExclusive - 1} (first id {occupiedItems[0]})");
                return false;
            }

            // The scan starts at the computed window start rather than at the start of the whole
            // enchantment range, so vanilla entries below the window are allowed.
            List<int> occupiedEnchantments =
                IntegrityScan.OccupiedEnchantmentIds(enchantmentDatabase.GetRawList(), windowStart);
            if (occupiedEnchantments.Count > 0)
            {
                LibraryState.Fault(
                    $"the enchantment database already holds {occupiedEnchantments.Count} definition(s) inside " +
                    $"the window {windowStart}-{Numbering.EnchantmentEndExclusive - 1} (first id {occupiedEnchantments[0]})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the factory's result and reports a throw through threw. Callers can then tell an
        /// exception, which is logged here, from a null return, which Accept logs.
        /// </summary>
        private static T RunFactory<T>(string key, Func<T> factory, out bool threw) where T : class
        {
            threw = false;
            try
            {
                return factory();
            }
            catch (Exception exception)
            {
                threw = true;
                LibraryLog.Source.LogError($"The factory for '{key}' threw; it is not built: {exception}");
                return null;
            }
        }

        /// <summary>
        /// Checks run in order: null, vanilla asset, reused instance. The caller computes
        /// isVanillaAsset from the matching database. The instance id is added, and so reserved,
        /// only when the first two checks pass.
        /// </summary>
        private static bool Accept(string key, UnityEngine.ScriptableObject definition, bool isVanillaAsset, HashSet<int> usedInstances)
        {
            if (definition == null)
            {
                LibraryLog.Source.LogError($"The factory for '{key}' returned no definition; it is not built.");
                return false;
            }

            if (isVanillaAsset)
            {
                LibraryLog.Source.LogError($"The factory for '{key}' returned a vanilla asset ('{definition.name}'); return a clone instead. It is not built.");
                return false;
            }

            if (!usedInstances.Add(definition.GetInstanceID()))
            {
                LibraryLog.Source.LogError($"The factory for '{key}' returned a definition already used by another key; it is not built.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must run after every enchantment is linked. Any built item whose appliesEnchantment is
        /// still valid but which received no enchantment gets EnchantmentId.None, with a warning.
        /// </summary>
        private static void ClearUnlinkedEnchantments(ContentTables tables, HashSet<string> linkedItems)
        {
            foreach (KeyValuePair<string, ItemDefinition> entry in tables.ItemsByKey)
            {
                if (linkedItems.Contains(entry.Key) || !entry.Value.appliesEnchantment.IsValid)
                {
                    continue;
                }

                LibraryLog.Source.LogWarning(
                    $"Item '{entry.Key}' inherited enchantment id {entry.Value.appliesEnchantment.value} that it was " +
                    "not declared with; it was cleared. Declare the enchantment with ContentRegistry.DeclareEnchantment.");
                entry.Value.appliesEnchantment = EnchantmentId.None;
            }
        }
    }
}
