/*
 * Hooks the game's databases, developer spawn menu, loot draws and merges, vendor stock, recipe
 * learning, save reads and writes and stash loading into the content library. The classes marked
 * with a HarmonyPatch attribute name their targets declaratively. The others expose Install, which
 * finds the target by reflection and patches it only when found, logging a warning and leaving the
 * feature off otherwise. They share state read from LibraryState, LootRegistry and
 * ContentManifest. Many hooks catch their own exceptions and log them or record a library fault,
 * so a failure there does not escape into the game's call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DataStorage;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using Branedor.Sulfur.ContentLib.Registry;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib.Patches
{
    /// <summary>Runs the bootstrap once the game's recipe database is initialised.</summary>
    [HarmonyPatch(typeof(RecipeDatabase), "InitRuntime")]
    internal static class RecipeDatabaseInitPatch
    {
        /// <summary>
        /// Runs after the recipe database initialises; an exception is recorded as a library fault
        /// instead of reaching the game's initialisation.
        /// </summary>
        private static void Postfix()
        {
            try { Bootstrap.Bootstrapper.RunOnce(); }
            catch (Exception e) { LibraryState.Fault("the bootstrap hook threw " + e); }
        }
    }

    /// <summary>
    /// Re-checks the mod's numbers after the item database is re-initialised.
    /// </summary>
    [HarmonyPatch(typeof(ItemDatabase), "InitRuntime")]
    internal static class ItemDatabaseInitPatch
    {
        /// <summary>
        /// Runs after each item database initialisation, so the self-check sees the database as the
        /// game rebuilt it.
        /// </summary>
        private static void Postfix()
        {
            try { Bootstrap.SelfCheck.Run("item database re-initialised"); }
            catch (Exception e) { LibraryState.Fault("the self-check threw " + e); }
        }
    }

    /// <summary>
    /// Makes the game's own item lookup answer for content-mod items, and for no other.
    /// </summary>
    [HarmonyPatch]
    internal static class ItemIndexerPatch
    {
        /// <summary>
        /// AccessTools.Method returns null when the game has no get_Item(ItemId) overload.
        /// </summary>
        internal static MethodBase Target()
        {
            return AccessTools.Method(typeof(ItemDatabase), "get_Item", new Type[] { typeof(ItemId) });
        }

        /// <summary>
        /// Harmony calls this to find the method to patch, because the HarmonyPatch attribute on
        /// this class names no target.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// Orders this prefix after the custom item framework's prefix and at the lowest priority.
        /// Returning false skips the game's getter, and __result becomes the call's result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(KnownMods.CustomItemFrameworkHarmonyId)]
        private static bool Prefix(ItemId id, ref ItemDefinition __result)
        {
            ItemDefinition definition;
            // Not one of the library's numbers: returning true lets the game's own lookup run
            // unchanged.
            if (!TryIntercept(LibraryState.Tables, id.value, out definition)) return true;
            __result = definition;
            return false;
        }

        /// <summary>
        /// Intercepts only once tables exist and the number lies in the library's item range.
        /// Inside that range, the answer is whatever ResolveItem returns, so the game's lookup is
        /// never consulted for these numbers.
        /// </summary>
        internal static bool TryIntercept(ContentTables tables, ushort value, out ItemDefinition definition)
        {
            if (tables == null || !Numbering.IsItemNumber(value))
            {
                definition = null;
                return false;
            }
            definition = tables.ResolveItem(value);
            return true;
        }
    }

    /// <summary>Makes the game's own enchantment lookup answer for content-mod enchantments, and for no other.</summary>
    [HarmonyPatch]
    internal static class EnchantmentIndexerPatch
    {
        internal static MethodBase Target()
        {
            return AccessTools.Method(typeof(EnchantmentDatabase), "get_Item", new Type[] { typeof(EnchantmentId) });
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(KnownMods.CustomItemFrameworkHarmonyId)]
        private static bool Prefix(EnchantmentId id, ref EnchantmentDefinition __result)
        {
            EnchantmentDefinition definition;
            if (!TryIntercept(LibraryState.Tables, id.value, out definition)) return true;
            __result = definition;
            return false;
        }

        /// <summary>
        /// Unlike items, ownership here is decided by the tables themselves through
        /// OwnsEnchantmentNumber, not by a fixed numbering range.
        /// </summary>
        internal static bool TryIntercept(ContentTables tables, ushort value, out EnchantmentDefinition definition)
        {
            if (tables == null || !tables.OwnsEnchantmentNumber(value))
            {
                definition = null;
                return false;
            }
            definition = tables.ResolveEnchantment(value);
            return true;
        }
    }

    /// <summary>
    /// Lists content-mod items, grouped under one category name, in the developer spawn menu.
    /// </summary>
    internal static class DevSpawnMenuPatch
    {
        /// <summary>
        /// Key under which library items appear in the spawn menu's category dictionary.
        /// </summary>
        internal const string Category = "Content mods";

        /// <summary>
        /// Set only after Install has confirmed the field's exact type, which is what allows
        /// Prefix's cast.
        /// </summary>
        private static FieldInfo _itemListsByCategory;

        /// <summary>
        /// Installs nothing if either member is missing or the field's type differs, because Prefix
        /// casts the field's value to exactly that dictionary type.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo populate = AccessTools.Method(typeof(DevToolsManager),
                    "PopulateSpawnMenuItems");
                FieldInfo listsField = AccessTools.Field(typeof(DevToolsManager),
                    "itemListsByCategory");
                if (populate == null || listsField == null || listsField.FieldType !=
                    typeof(Dictionary<string, Dictionary<ItemId, ItemDefinition>>))
                {
                    LibraryLog.Source.LogWarning("The developer spawn menu has changed in this game version; "
                        + "content-mod items are not listed in it.");
                    return;
                }
                _itemListsByCategory = listsField;
                harmony.Patch(populate, prefix: new HarmonyMethod(typeof(DevSpawnMenuPatch), "Prefix"));
            }
            catch (Exception e) { LibraryLog.Source.LogWarning("Content-mod items are not listed in the developer spawn menu: " + e.Message); }
        }

        /// <summary>
        /// Runs before the game fills its spawn menu lists and adds the library's items to their
        /// own category.
        /// </summary>
        private static void Prefix(DevToolsManager __instance)
        {
            try
            {
                ContentTables tables = LibraryState.Tables;
                // With no library items, the menu is left as it is, and no empty category is
                // created.
                if (tables == null || tables.ItemsByKey.Count == 0) return;
                Dictionary<string, Dictionary<ItemId, ItemDefinition>> lists =
                    (Dictionary<string, Dictionary<ItemId, ItemDefinition>>)_itemListsByCategory.GetValue(__instance);
                if (lists == null) return;
                Dictionary<ItemId, ItemDefinition> category;
                // An existing category dictionary is reused, so its entries are kept.
                if (!lists.TryGetValue(Category, out category)) category = new Dictionary<ItemId, ItemDefinition>();
                // The category is moved to the first position, keeping its existing entries, and every other category survives.
                List<KeyValuePair<string, Dictionary<ItemId, ItemDefinition>>> others =
                    new List<KeyValuePair<string, Dictionary<ItemId, ItemDefinition>>>(lists);
                lists.Clear();
                lists.Add(Category, category);
                // The old entry for this category is skipped; adding it again would throw on the
                // duplicate key.
                foreach (KeyValuePair<string, Dictionary<ItemId, ItemDefinition>> pair in others)
                    if (pair.Key != Category) lists.Add(pair.Key, pair.Value);
                // Keyed by item id, so repeated calls overwrite entries rather than duplicating
                // them; null definitions are skipped.
                foreach (KeyValuePair<string, ItemDefinition> entry in tables.ItemsByKey)
                    if (entry.Value != null) category[entry.Value.id] = entry.Value;
            }
            catch (Exception e) { LibraryLog.Source.LogWarning("Could not list content-mod items in the developer spawn menu: " + e.Message); }
        }
    }

    /// <summary>Content mods' conditional loot entries: added to a loot table for one draw, each entry whose condition holds.</summary>
    internal static class LootDrawPatch
    {
        /// <summary>
        /// Patches the loot draw with both a prefix and a finalizer, so whatever the prefix swaps
        /// in is always swapped back.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(LootManager), "SelectItemsFromTable");
                if (method == null)
                {
                    LibraryLog.Source.LogWarning("Content mods' loot entries are not available: the game's loot draw was not found.");
                    return;
                }
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(LootDrawPatch), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(LootDrawPatch), "Finalizer"));
            }
            catch (Exception e) { LibraryLog.Source.LogWarning("Content mods' loot entries are not available: " + e.Message); }
        }

        // The qualifying content entries are drawn from a copy of the table's entry list, and the table's own list is put back
        // in the finalizer, also when the draw throws.
        private static void Prefix(LootTable lootTable, out List<LootEntry> __state)
        {
            // A null state tells the finalizer there is nothing to restore.
            __state = null;
            try
            {
                // The registry must have its loot applied before its conditional lists are read.
                LootRegistry.EnsureLootApplied();
                List<LootRegistry.ConditionalEntry> conditional = LootRegistry.ConditionalFor(lootTable);
                if (conditional == null) return;
                List<LootEntry> entries = null;
                for (int i = 0; i < conditional.Count; i++)
                {
                    LootRegistry.ConditionalEntry candidate = conditional[i];
                    // An entry whose condition does not hold for this draw is left out.
                    if (!LootRegistry.Ask(candidate.When, candidate.Key, candidate.Where)) continue;
                    // The copy is made only when the first entry qualifies, so a draw with no
                    // qualifying entry uses the table's list as it is.
                    if (entries == null)
                        entries = lootTable.entries != null ? new List<LootEntry>(lootTable.entries) : new List<LootEntry>();
                    entries.Add(new LootEntry { lootItem = candidate.Item, lootWeight = candidate.Weight });
                }
                // Example: a table of 5 entries with 2 qualifying conditions is drawn from 7
                // entries, and afterwards its own list holds 5 again.
                if (entries == null) return;
                __state = lootTable.entries;
                lootTable.entries = entries;
            }
            catch (Exception e) { LibraryLog.Source.LogError("Loot draw preparation failed: " + e); }
        }

        /// <summary>
        /// Restores the table's own list. Returning __exception unchanged lets any exception from
        /// the draw propagate as before.
        /// </summary>
        private static Exception Finalizer(LootTable lootTable, List<LootEntry> __state, Exception __exception)
        {
            if (__state != null && lootTable != null) lootTable.entries = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Content mods' entries reach merged loot tables too: a merge into an unnamed working copy receives the entries registered for the
    /// table it copies from, and a named, lasting table is never changed.
    /// </summary>
    internal static class LootMergePatch
    {
        /// <summary>
        /// Limits the lasting-table warning to one per process.
        /// </summary>
        private static bool _warnedPersistent;

        /// <summary>
        /// Counts, per source table name, how many join messages have been logged, capping each
        /// name at three.
        /// </summary>
        private static readonly Dictionary<string, int> Reported =
            new Dictionary<string, int>(StringComparer.Ordinal);

        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(LootTable), "AddEntriesFrom", new Type[] { typeof(LootTable) });
                if (method == null)
                {
                    LibraryLog.Source.LogWarning("Region recipe pages from content mods are not available: the game's loot merge was not found.");
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(LootMergePatch), "Postfix"));
            }
            catch (Exception e) { LibraryLog.Source.LogWarning("Region recipe pages from content mods are not available: " + e.Message); }
        }

        /// <summary>
        /// Runs after __instance has copied entries from table, then adds the library entries
        /// registered for table.
        /// </summary>
        private static void Postfix(LootTable __instance, LootTable table)
        {
            try
            {
                // A merge of a table into itself, or with a null side, is ignored.
                if (__instance == null || table == null || object.ReferenceEquals(__instance, table)) return;
                if (!string.IsNullOrEmpty(__instance.name))
                {
                    // A named table is a lasting one; only unnamed working copies receive content-mod entries.
                    if (!_warnedPersistent)
                    {
                        _warnedPersistent = true;
                        LibraryLog.Source.LogWarning("A merge into the lasting table '" + __instance.name
                            + "' was left without content-mod entries.");
                    }
                    return;
                }
                LootRegistry.EnsureLootApplied();
                // Both the conditional entries of the source table and the entries registered to
                // be merged into it join the working copy.
                int joined = Join(__instance, LootRegistry.ConditionalFor(table))
                    + Join(__instance, LootRegistry.MergedInto(table));
                if (joined > 0)
                {
                    int reported;
                    // A name seen for the first time leaves reported at 0.
                    Reported.TryGetValue(table.name, out reported);
                    // Example: the fourth merge from the same table still joins its entries but
                    // logs nothing.
                    if (reported < 3)
                    {
                        Reported[table.name] = reported + 1;
                        LibraryLog.Source.LogInfo("Loot: " + joined + " content-mod entries joined a draw merged from '"
                            + table.name + "'.");
                    }
                }
            }
            catch (Exception e) { LibraryLog.Source.LogError("Loot merge failed: " + e); }
        }

        /// <summary>
        /// Appends the entries directly to the working copy's list and returns how many joined.
        /// </summary>
        private static int Join(LootTable into, List<LootRegistry.ConditionalEntry> entries)
        {
            if (entries == null) return 0;
            int count = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                LootRegistry.ConditionalEntry candidate = entries[i];
                // An entry without a condition always joins; one with a condition joins while it holds.
                if (candidate.When != null && !LootRegistry.Ask(candidate.When, candidate.Key, candidate.Where)) continue;
                // A working copy without a list gets an empty one before the first entry is
                // appended.
                if (into.entries == null) into.entries = new List<LootEntry>();
                into.entries.Add(new LootEntry { lootItem = candidate.Item, lootWeight = candidate.Weight });
                count++;
            }
            return count;
        }
    }

    /// <summary>Content mods' merchant stock entries: added to the table the vendor's stock is read from.</summary>
    internal static class VendorStockPatch
    {
        /// <summary>
        /// Buffer reused across calls; ForVendor fills it and the loop empties it at the end.
        /// </summary>
        private static readonly List<LootRegistry.ShopRequest> Matching = new List<LootRegistry.ShopRequest>();

        internal static void Install(Harmony harmony)
        {
            try
            {
                // The return type is checked because the postfix receives __result as a
                // VendorTable.
                MethodInfo getter = AccessTools.PropertyGetter(typeof(ShopKeeper), "VendorTableWithExpansions");
                if (getter == null || getter.ReturnType != typeof(VendorTable))
                {
                    LibraryLog.Source.LogWarning("Content mods' shop entries are not available: the vendor's stock table was not found.");
                    return;
                }
                harmony.Patch(getter, postfix: new HarmonyMethod(typeof(VendorStockPatch), "Postfix"));
            }
            catch (Exception e) { LibraryLog.Source.LogWarning("Content mods' shop entries are not available: " + e.Message); }
        }

        /// <summary>
        /// Adds the library's shop requests for this vendor to the table returned by each read of
        /// the getter.
        /// </summary>
        private static void Postfix(ShopKeeper __instance, VendorTable __result)
        {
            try
            {
                // Always-stock additions go to the fixed shelf, the others to the weighted one. Nothing before the content is sealed.
                if (__instance == null || __result == null || __instance.Npc == null || !ContentManifest.IsSealed) return;
                // Collects the requests registered for this NPC's unit identifier.
                LootRegistry.ForVendor(__instance.Npc.UnitIdentifier, Matching);
                for (int i = 0; i < Matching.Count; i++)
                {
                    LootRegistry.ShopRequest request = Matching[i];
                    ItemDefinition item;
                    // A request whose key does not resolve to an item is skipped.
                    if (!ContentManifest.TryGetItem(request.Key, out item)) continue;
                    if (request.Always)
                    {
                        if (__result.alwaysAvailable == null) __result.alwaysAvailable = new List<ItemDefinition>();
                        __result.alwaysAvailable.Add(item);
                    }
                    else
                    {
                        if (__result.sometimesAvailable == null) __result.sometimesAvailable = new List<VendorEntry>();
                        __result.sometimesAvailable.Add(new VendorEntry { vendorItem = item, lootWeight = request.Weight });
                    }
                }
                Matching.Clear();
            }
            catch (Exception e) { LibraryLog.Source.LogError("Vendor stock addition failed: " + e); }
        }
    }

    /// <summary>
    /// Treats a recipe the library lists as known from the start as learned, besides those the save records.
    /// </summary>
    internal static class RecipeKnownPatch
    {
        /// <summary>
        /// Becomes true only once the patch is applied; it stays false when the method is missing,
        /// returns something other than bool, or patching throws.
        /// </summary>
        internal static bool Installed { get; private set; }

        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(PlayerProgress), "IsRecipeLearned",
                    new Type[] { typeof(string) });
                if (target == null || target.ReturnType != typeof(bool)) return;
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(RecipeKnownPatch), "Postfix"));
                Installed = true;
            }
            catch (Exception e)
            {
                LibraryLog.Source.LogWarning("Recipes known from the start will have to be discovered: " + e.Message);
            }
        }

        /// <summary>
        /// Only turns false into true, so a recipe the save already records as learned stays
        /// learned.
        /// </summary>
        private static void Postfix(string recipeName, ref bool __result)
        {
            if (!__result && recipeName != null && LibraryState.RecipesKnownFromStart.Contains(recipeName)) __result = true;
        }
    }

    /// <summary>
    /// Wraps the save read's enumerator so the save state it yields is normalised for the library's content.
    /// </summary>
    [HarmonyPatch(typeof(SulfurSaveState), "ReadFromDisk")]
    internal static class SaveReadPatch
    {
        /// <summary>
        /// The game's read returns an enumerator, so the wrapper is swapped in as the result,
        /// receiving the slot and backup flag.
        /// </summary>
        private static void Postfix(int slot, bool backup, ref IEnumerator<SulfurSaveState> __result)
        {
            if (__result != null) __result = new Saves.NormalizingEnumerator(__result, slot, backup);
        }
    }

    /// <summary>Lets the library's save guard decide on a save write, and runs its follow-up after the write.</summary>
    [HarmonyPatch(typeof(SulfurSaveState), "WriteToDisk")]
    internal static class SaveWritePatch
    {
        /// <summary>
        /// When AllowWrite returns false, the game's write is skipped; __state carries the guard's
        /// swap to the finalizer.
        /// </summary>
        private static bool Prefix(SulfurSaveState data, Action<SaveResults> onCompleted, out Saves.InsuredHold.Swap __state)
        {
            return Saves.SaveGuard.AllowWrite(data, onCompleted, out __state);
        }

        /// <summary>
        /// Harmony runs the finalizer even when the write throws, so AfterWrite always receives the
        /// swap.
        /// </summary>
        private static void Finalizer(Saves.InsuredHold.Swap __state) { Saves.SaveGuard.AfterWrite(__state); }
    }

    /// <summary>
    /// The backup of the active save goes through the same save guard as any other write.
    /// </summary>
    [HarmonyPatch(typeof(SulfurSaveState), "SaveBackupOfActive")]
    internal static class SaveBackupPatch
    {
        /// <summary>
        /// Uses the active save state as the data being written.
        /// </summary>
        private static bool Prefix(Action<SaveResults> onCompleted, out Saves.InsuredHold.Swap __state)
        {
            return Saves.SaveGuard.AllowWrite(SulfurSaveState.active, onCompleted, out __state);
        }

        private static void Finalizer(Saves.InsuredHold.Swap __state) { Saves.SaveGuard.AfterWrite(__state); }
    }

    /// <summary>
    /// After a stash load with no identifier, runs the quarantine restore, logging any exception
    /// instead of passing it to the game.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "LoadStashData")]
    internal static class StashLoadPatch
    {
        private static void Postfix(string stashIdentifier)
        {
            if (!string.IsNullOrEmpty(stashIdentifier)) return;
            try {
                Saves.StashRestore.Run();
            } catch (Exception e) {
                LibraryLog.Source.LogError("Quarantine restore threw; nothing more is restored this time: " + e);
            }
        }
    }
}
