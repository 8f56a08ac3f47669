/*
 * Collects loot and shop requests during plugin Awake, checking the key, table, weight and
 * duplicates, then applies the loot requests once, after the manifest is sealed and the game's
 * LootSettings exist. ApplyWhenSettingsLoad runs as a coroutine that calls EnsureLootApplied every
 * frame until it succeeds; from then on _lootApplied refuses new loot requests. Unconditional
 * requests are written straight into the game's LootTable objects. Conditional requests are kept
 * in Conditional, keyed by table object, and recipe page requests in ByTableName, keyed by table
 * name, for ConditionalFor and MergedInto to hand out at draw time. Shop requests stay in Shops
 * and are filtered per vendor by ForVendor, with Ask evaluating each condition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Requests for loot tables and shopkeeper stock: library items placed next to
    /// the game's own entries. Loot requests are collected during plugin Awake and
    /// rejected once they have been applied to the game's tables.
    /// </summary>
    internal static class LootRegistry
    {
        /// <summary>
        /// Inclusive upper bound for loot weights: TryAddLoot accepts 1 to 10000.
        /// </summary>
        internal const int MaxLootWeight = 10000;
        /// <summary>
        /// Inclusive upper bound for non-guaranteed shop weights, 1 to 1000; guaranteed entries
        /// skip this check.
        /// </summary>
        internal const int MaxShopWeight = 1000;

        /// <summary>
        /// Loot requests in declaration order, read by EnsureLootApplied when it applies them.
        /// </summary>
        private static readonly List<LootRequest> Loot = new List<LootRequest>();
        /// <summary>
        /// Shop requests, read at stock time by ForVendor and at apply time only for the
        /// unbuilt-item report.
        /// </summary>
        private static readonly List<ShopRequest> Shops = new List<ShopRequest>();
        /// <summary>
        /// Set once the settings are found; it ends the coroutine, makes EnsureLootApplied return
        /// at once and makes TryAddLoot refuse new requests.
        /// </summary>
        private static bool _lootApplied;

        /// <summary>
        /// Conditional loot, keyed by the runtime LootTable object.
        /// </summary>
        private static readonly Dictionary<LootTable, List<ConditionalEntry>> Conditional
            = new Dictionary<LootTable, List<ConditionalEntry>>();

        /// <summary>
        /// Recipe page entries keyed by LootTable name, for draws from region recipe
        /// page tables.
        /// </summary>
        private static readonly Dictionary<string, List<ConditionalEntry>> ByTableName
            = new Dictionary<string, List<ConditionalEntry>>(StringComparer.Ordinal);

        /// <summary>
        /// Each entry is the key, a bar, then the place label, so Ask logs a throwing condition
        /// once for each key and place.
        /// </summary>
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Records a loot request. The same item may be added to a table only once.
        /// </summary>
        internal static bool TryAddLoot(string key, LootTableKind table, int weight,
            Func<bool> when, out string error)
        {
            // TryValidate fills in error itself when the key is refused.
            if (!ContentKey.TryValidate(key, out error))
                return false;
            // Catches out-of-range casts: (LootTableKind)99 gives the error "there is no loot
            // table 99".
            if (!Enum.IsDefined(typeof(LootTableKind), table))
            {
                error = "there is no loot table " + (int)table;
                return false;
            }
            // A weight of 0 or 10001 is refused with the allowed range in the message.
            if (weight < 1 || weight > MaxLootWeight)
            {
                error = "the weight is " + weight + "; it must be 1 to " + MaxLootWeight;
                return false;
            }
            // Checked after the argument checks, so a bad argument still reports its own reason
            // when it arrives late.
            if (_lootApplied)
            {
                error = "loot entries join the game's tables while the game starts; add them in your plugin's Awake";
                return false;
            }
            // Duplicates are checked per table and key with ordinal comparison, so one item may be
            // placed in several tables.
            for (int i = 0; i < Loot.Count; i++)
                if (Loot[i].Table == table && string.Equals(Loot[i].Key, key, StringComparison.Ordinal))
                {
                    error = "the item is already added to the " + table + " table";
                    return false;
                }
            Loot.Add(new LootRequest { Key = key, Table = table, Weight = weight, When = when });
            error = null;
            return true;
        }

        internal static bool TryAddShop(string key, string vendor, int weight, bool always,
            Func<bool> when, out string error)
        {
            if (!ContentKey.TryValidate(key, out error))
                return false;
            if (string.IsNullOrEmpty(vendor))
            {
                error = "no vendor was named";
                return false;
            }
            // A guaranteed entry skips the range check, so any weight, 0 included, is stored as
            // given.
            if (!always)
            {
                if (weight < 1 || weight > MaxShopWeight)
                {
                    error = "the weight is " + weight + "; it must be 1 to " + MaxShopWeight;
                    return false;
                }
            }
            // Duplicates are checked per key and vendor; this method has no applied check, so shop
            // requests are taken at any time.
            for (int i = 0; i < Shops.Count; i++)
                if (string.Equals(Shops[i].Key, key, StringComparison.Ordinal)
                    && string.Equals(Shops[i].Vendor, vendor, StringComparison.Ordinal))
                {
                    error = "the item is already added to vendor '" + vendor + "'";
                    return false;
                }
            Shops.Add(new ShopRequest { Key = key, Vendor = vendor, Weight = weight, Always = always, When = when });
            error = null;
            return true;
        }

        internal sealed class LootRequest
        {
            internal string Key;
            internal LootTableKind Table;
            internal int Weight;
            internal Func<bool> When;
        }

        internal sealed class ShopRequest
        {
            internal string Key;
            internal string Vendor;
            internal int Weight;
            internal bool Always;
            internal Func<bool> When;
        }

        /// <summary>
        /// A request resolved for draw time: Item is the built definition and Where is the label
        /// Ask uses when the condition throws.
        /// </summary>
        internal sealed class ConditionalEntry
        {
            internal string Key;
            internal ItemDefinition Item;
            internal int Weight;
            internal Func<bool> When;
            internal string Where;
        }

        /// <summary>
        /// The conditional entries of a LootTable, or null.
        /// </summary>
        internal static List<ConditionalEntry> ConditionalFor(LootTable table)
        {
            List<ConditionalEntry> entries;
            // Null when the table is null or has no conditional entries, so callers must handle
            // null.
            return table != null && Conditional.TryGetValue(table, out entries) ? entries : null;
        }

        /// <summary>
        /// The entries registered under the name of <paramref name="table"/>, or null.
        /// </summary>
        internal static List<ConditionalEntry> MergedInto(LootTable table)
        {
            List<ConditionalEntry> entries;
            // The Count test short-circuits before table.name is read when no recipe page entry
            // was registered.
            return table != null && ByTableName.Count > 0
                && ByTableName.TryGetValue(table.name, out entries) ? entries : null;
        }

        /// <summary>
        /// The name of a region's recipe page table; null for kinds that are not recipe
        /// page tables.
        /// </summary>
        internal static string RegionTableName(LootTableKind kind)
        {
            // The returned names are matched against LootTable.name in MergedInto, so they must
            // equal the game's table names exactly.
            switch (kind)
            {
                case LootTableKind.RecipePagesTown: return "LooseLoot_SingleRecipes_Town";
                case LootTableKind.RecipePagesDungeon: return "LooseLoot_SingleRecipes_Dungeon";
                case LootTableKind.RecipePagesCastle: return "LooseLoot_SingleRecipes_Castle";
                case LootTableKind.RecipePagesCaves: return "LooseLoot_SingleRecipes_Caves";
                case LootTableKind.RecipePagesSewers: return "LooseLoot_SingleRecipes_Sewers";
                case LootTableKind.RecipePagesDesert: return "LooseLoot_SingleRecipes_Desert";
                case LootTableKind.RecipePagesForest: return "LooseLoot_SingleRecipes_Forest";
                case LootTableKind.RecipePagesFortress: return "LooseLoot_SingleRecipes_Fortress";
                default: return null;
            }
        }

        /// <summary>
        /// Fills <paramref name="into"/> with the shop entries for a vendor whose
        /// condition holds now; entries whose condition is false are left out.
        /// </summary>
        internal static void ForVendor(string vendor, List<ShopRequest> into)
        {
            // Clearing first lets a caller reuse one list across calls.
            into.Clear();
            for (int i = 0; i < Shops.Count; i++)
            {
                ShopRequest request = Shops[i];
                if (!string.Equals(request.Vendor, vendor, StringComparison.Ordinal))
                    continue;
                // The condition runs on every call, so the stock can differ between calls; the
                // label carries the vendor name, so a throwing condition is logged once per
                // vendor.
                if (request.When == null || Ask(request.When, request.Key, "the stock of vendor '" + vendor + "'"))
                    into.Add(request);
            }
        }

        /// <summary>
        /// Evaluates a condition; a throw counts as false and is logged once per key and place.
        /// </summary>
        internal static bool Ask(Func<bool> when, string key, string where)
        {
            try
            {
                return when();
            }
            catch (Exception ex)
            {
                // HashSet.Add returns false for a repeated pair, so only the first throw per key
                // and place is logged, while every throw still yields false.
                if (ReportedFailures.Add(key + "|" + where))
                    LibraryLog.Source.LogError(
                        "The condition for '" + key + "' in " + where +
                        " threw and counts as false: " + ex);
                return false;
            }
        }

        internal static string TableLabel(LootTableKind kind)
        {
            // LootTableKind.Oils gives "the Oils loot table", used as the Where label and in log
            // text.
            return "the " + kind + " loot table";
        }

        private static LootTable TableOf(LootSettings settings, LootTableKind kind)
        {
            // Only five kinds map to a LootSettings field; recipe page kinds are routed by
            // RegionTableName before this is reached, and any other kind returns null and is
            // reported as a missing table.
            switch (kind)
            {
                case LootTableKind.Scrolls: return settings.enchantmentLootTable;
                case LootTableKind.Oils: return settings.enchantmentOilLootTable;
                case LootTableKind.Attachments: return settings.attachmentLootTable;
                case LootTableKind.Gadgets: return settings.gadgetLootTable;
                case LootTableKind.Valuables: return settings.valuablesLootTable;
                default: return null;
            }
        }

        /// <summary>
        /// Retries each frame until the loot requests have been applied.
        /// </summary>
        internal static IEnumerator ApplyWhenSettingsLoad()
        {
            // The second test skips the yield when the first attempt succeeds; otherwise the
            // coroutine waits one frame and tries again.
            while (!_lootApplied)
            {
                EnsureLootApplied();
                if (!_lootApplied)
                    yield return null;
            }
        }

        internal static void EnsureLootApplied()
        {
            // Before the seal the items are not built, so TryGetItem could not find them;
            // returning leaves _lootApplied false so the coroutine retries.
            if (_lootApplied || !ContentManifest.IsSealed)
                return;
            // The settings come from the game's asset loader and are null until it has loaded
            // them, in which case this returns and is retried next frame.
            var loader = StaticInstance<AsyncAssetLoading>.Instance;
            LootSettings settings = loader != null && loader.settings != null
                ? loader.settings.LootSettings : null;
            if (settings == null)
                return;
            // Set before the work, so the apply happens once even when some requests fail, and
            // later TryAddLoot calls are refused.
            _lootApplied = true;

            // Shop entries are checked here even when there are no loot requests, since the early
            // return below comes after.
            ReportUnbuiltShopItems();

            if (Loot.Count == 0)
                return;

            int added = 0;
            int conditionalAdded = 0;
            int pageAdded = 0;
            for (int i = 0; i < Loot.Count; i++)
            {
                LootRequest request = Loot[i];
                try
                {
                    // Recipe page requests are registered by the region table's name.
                    string regionTable = RegionTableName(request.Table);
                    // Recipe page requests never touch a LootTable here; they only need the built
                    // item and are stored by table name.
                    if (regionTable != null)
                    {
                        ItemDefinition pageItem;
                        if (!ContentManifest.TryGetItem(request.Key, out pageItem))
                        {
                            LibraryLog.Source.LogWarning(
                                "Loot entry for '" + request.Key + "' was not added: the item was not built.");
                            continue;
                        }
                        List<ConditionalEntry> list;
                        if (!ByTableName.TryGetValue(regionTable, out list))
                        {
                            list = new List<ConditionalEntry>();
                            ByTableName[regionTable] = list;
                        }
                        list.Add(new ConditionalEntry
                        {
                            Key = request.Key,
                            Item = pageItem,
                            Weight = request.Weight,
                            When = request.When,
                            Where = TableLabel(request.Table)
                        });
                        pageAdded++;
                        continue;
                    }

                    LootTable table = TableOf(settings, request.Table);
                    ItemDefinition definition;
                    // A missing table or unbuilt item is warned about and skipped, and the
                    // remaining requests are still applied.
                    if (table == null || !ContentManifest.TryGetItem(request.Key, out definition))
                    {
                        LibraryLog.Source.LogWarning(
                            "Loot entry for '" + request.Key + "' was not added: " +
                            (table == null ? "the game has no " + request.Table + " table" : "the item was not built") + ".");
                        continue;
                    }

                    // A condition defers the entry to draw time instead of the table itself.
                    if (request.When != null)
                    {
                        List<ConditionalEntry> list;
                        if (!Conditional.TryGetValue(table, out list))
                        {
                            list = new List<ConditionalEntry>();
                            Conditional[table] = list;
                        }
                        // Conditional entries are not added to the table, so the game's own draw
                        // never sees them unless a draw-time patch adds them.
                        list.Add(new ConditionalEntry
                        {
                            Key = request.Key,
                            Item = definition,
                            Weight = request.Weight,
                            When = request.When,
                            Where = TableLabel(request.Table)
                        });
                        conditionalAdded++;
                        continue;
                    }

                    // Skips the item when the table already holds it, for example through the
                    // game's own entry; such a request is not counted in added.
                    if (!table.ContainsItem(definition))
                    {
                        table.AddEntry(definition, request.Weight);
                        added++;
                    }
                }
                catch (Exception ex)
                {
                    // One failing request is logged and the loop goes on with the next one.
                    LibraryLog.Source.LogError("Loot entry for '" + request.Key + "' was not added: " + ex);
                }
            }
            // The three counts plus skipped requests make up the requested total; for 5 requests
            // with 2 added, 1 conditional and 1 page, one was skipped.
            LibraryLog.Source.LogInfo(
                "Loot: added " + added + " entries to the game's tables; " +
                conditionalAdded + " more take part in draws while their condition holds, and " +
                pageAdded + " join region recipe pages where a placed loot spot draws them " +
                "(" + Loot.Count + " requested).");
        }

        /// <summary>
        /// Logs library shop entries whose item was never built.
        /// </summary>
        private static void ReportUnbuiltShopItems()
        {
            // This only reports; the requests stay in Shops, and ForVendor still returns them.
            for (int i = 0; i < Shops.Count; i++)
            {
                ShopRequest request = Shops[i];
                ItemDefinition definition;
                if (!ContentManifest.TryGetItem(request.Key, out definition))
                    LibraryLog.Source.LogWarning(
                        "Shop entry for '" + request.Key + "' at vendor '" + request.Vendor +
                        "' was not added: the item was not built.");
            }
        }
    }
}
