/*
 * Verifies, once the registry is sealed, that the game's item and enchantment databases still
 * agree with the library's tables. Run gathers problems into one list: foreign definitions inside
 * the library's ranges, vanilla and library ids that do not resolve to their own entries, library
 * items whose id, name or linked enchantment changed, raw-list entries carrying library ids, and
 * indexer patch audits. Problems above the library's ranges and audit notices are only logged. Any
 * problem in the main list faults the library once, with all reasons joined. The when text only
 * labels the log lines.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib.Patches;
using Branedor.Sulfur.ContentLib.Registry;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib.Bootstrap
{
    /// <summary>
    /// Checks what the bootstrap left behind: vanilla and library entries must resolve to themselves,
    /// no foreign definition may sit inside the library's ranges, and the indexer patches must be in
    /// place. Any problem faults the library.
    /// </summary>
    internal static class SelfCheck
    {
        /// <summary>
        /// Returns quietly before the registry is sealed, and with a warning when the library is
        /// already faulted, so this check never calls Fault on a faulted library.
        /// </summary>
        internal static void Run(string when)
        {
            if (LibraryState.Declarations.Phase != RegistryPhase.Sealed)
            {
                return;
            }
            if (LibraryState.IsFaulted)
            {
                LibraryLog.Source.LogWarning("Self-check (" + when + ") skipped: the library is faulted ("
                    + LibraryState.FaultReason + ").");
                return;
            }

            ContentTables tables = LibraryState.Tables;
            AsyncAssetLoading loading = AsyncAssetLoading.Instance;
            List<ItemDefinition> itemList = loading.itemDatabase.GetRawList();
            List<EnchantmentDefinition> enchantmentList = loading.enchantmentDatabase.GetRawList();

            List<string> problems = new List<string>();
            List<int> foreignItems = IntegrityScan.OccupiedItemIds(itemList);
            if (foreignItems.Count > 0)
            {
                problems.Add(foreignItems.Count + " foreign item definition(s) inside the item range (first id "
                    + foreignItems[0] + ")");
            }
            List<int> foreignEnchantments = IntegrityScan.OccupiedEnchantmentIds(
                enchantmentList, tables.EnchantmentWindowStart);
            if (foreignEnchantments.Count > 0)
            {
                problems.Add(foreignEnchantments.Count + " foreign enchantment(s) inside the window (first id "
                    + foreignEnchantments[0] + ")");
            }

            // Vanilla ids run from 1 up to the start of the library's own range, so only the first
            // and last listed ids are probed (see CheckListed); both counts go into the passed
            // summary.
            int vanillaItems = CheckListed(itemList, 1, Numbering.ItemFirst,
                id => AssetAccess.GetAsset(new ItemId((ushort)id)), "vanilla item", problems);
            int vanillaEnchantments = CheckListed(enchantmentList, 1, tables.EnchantmentWindowStart,
                id => AssetAccess.GetAsset(new EnchantmentId((ushort)id)), "vanilla enchantment", problems);

            // Each library item is checked in this order: destroyed, then id or name changed, then
            // resolution, then enchantment link. Continue stops at the first failure, so an item
            // adds at most one problem and later checks never touch a destroyed object.
            foreach (KeyValuePair<string, ushort> pair in tables.LiveItemNumbers)
            {
                ItemDefinition item = tables.ItemsByKey[pair.Key];
                if (item == null)
                {
                    problems.Add("library item '" + pair.Key + "' was destroyed");
                    continue;
                }
                if (item.id.value != pair.Value || item.name != pair.Key)
                {
                    problems.Add("library item '" + pair.Key + "' was changed after the bootstrap (id "
                        + item.id.value + ", name '" + item.name + "')");
                    continue;
                }
                // ReferenceEquals demands the very same object, not merely an equal one, and
                // bypasses Unity's overloaded equality.
                if (!object.ReferenceEquals(AssetAccess.GetAsset(new ItemId(pair.Value)), item))
                {
                    problems.Add("library item '" + pair.Key + "' (" + pair.Value
                        + ") does not resolve to its definition");
                    continue;
                }
                // Both sides use 0 for no enchantment: an item with no live link expects 0, and an
                // invalid appliesEnchantment reads as 0. For example, an item linked to
                // enchantment number 300 that applies nothing gives applies 0 and expected 300,
                // which is a problem.
                int expected = ExpectedEnchantmentNumber(tables, pair.Key);
                int applies = item.appliesEnchantment.IsValid ? item.appliesEnchantment.value : 0;
                if (applies != expected)
                {
                    problems.Add("library item '" + pair.Key + "' applies enchantment id " + applies
                        + ", the bootstrap linked " + expected + " (0 = none)");
                }
            }
            // Enchantments get the same checks as items, except the link check, which only items
            // carry.
            foreach (KeyValuePair<string, ushort> pair in tables.EnchantmentNumbers)
            {
                EnchantmentDefinition enchantment = tables.EnchantmentsByKey[pair.Key];
                if (enchantment == null)
                {
                    problems.Add("library enchantment '" + pair.Key + "' was destroyed");
                    continue;
                }
                if (enchantment.id.value != pair.Value || enchantment.name != pair.Key)
                {
                    problems.Add("library enchantment '" + pair.Key + "' was changed after the bootstrap (id "
                        + enchantment.id.value + ", name '" + enchantment.name + "')");
                    continue;
                }
                if (!object.ReferenceEquals(
                    AssetAccess.GetAsset(new EnchantmentId(pair.Value)), enchantment))
                {
                    problems.Add("library enchantment '" + pair.Key + "' (" + pair.Value
                        + ") does not resolve to its definition");
                }
            }

            // Here the raw lists are scanned by each definition's own id rather than its position,
            // which catches listed entries that claim a library id.
            List<int> strayItems = IntegrityScan.ListedIdsInRange(itemList, d => d.id.value,
                Numbering.ItemFirst, Numbering.ItemEndExclusive);
            if (strayItems.Count > 0)
            {
                problems.Add(strayItems.Count + " listed item definition(s) carry an id inside the item range"
                    + " (first at list id " + strayItems[0] + ")");
            }
            List<int> strayEnchantments = IntegrityScan.ListedIdsInRange(enchantmentList, d => d.id.value,
                tables.EnchantmentWindowStart, Numbering.EnchantmentEndExclusive);
            if (strayEnchantments.Count > 0)
            {
                problems.Add(strayEnchantments.Count + " listed enchantment(s) carry an id inside the window"
                    + " (first at list id " + strayEnchantments[0] + ")");
            }

            List<string> notices = new List<string>();
            // The indexer patch audits may add hard problems or softer notices; notices are logged
            // as warnings and never fault the library.
            IndexerPatchAudit.Audit(ItemIndexerPatch.Target(),
                "ItemDatabase.get_Item", problems, notices);
            IndexerPatchAudit.Audit(EnchantmentIndexerPatch.Target(),
                "EnchantmentDatabase.get_Item", problems, notices);
            foreach (string notice in notices)
            {
                LibraryLog.Source.LogWarning("Self-check (" + when + "): " + notice + ".");
            }

            // An id inside the library range that no library item holds must resolve to nothing.
            // ReferenceEquals with null counts any returned object, even a destroyed one. A result
            // of 0 means every number is taken, and the probe is skipped.
            int unassigned = FirstUnassignedItemNumber(tables);
            if (unassigned != 0
                && !object.ReferenceEquals(AssetAccess.GetAsset(new ItemId((ushort)unassigned)), null))
            {
                problems.Add("unassigned library id " + unassigned + " resolves to a definition");
            }

            // Ids above the library's ranges belong to others. ushort.MaxValue + 1 (65536) is the
            // exclusive end, so id 65535 is included. Problems found there are logged as errors
            // but kept out of problems, so they never fault the library.
            int beyond = 0;
            List<string> beyondProblems = new List<string>();
            beyond += CheckListed(itemList, Numbering.ItemEndExclusive, ushort.MaxValue + 1,
                id => AssetAccess.GetAsset(new ItemId((ushort)id)), "item above the library range", beyondProblems);
            beyond += CheckListed(enchantmentList, Numbering.EnchantmentEndExclusive,
                ushort.MaxValue + 1, id => AssetAccess.GetAsset(new EnchantmentId((ushort)id)),
                "enchantment above the library window", beyondProblems);
            string passedSummary = "vanilla probes " + vanillaItems + " item(s) and " + vanillaEnchantments
                + " enchantment(s), library " + tables.LiveItemNumbers.Count + " item(s) and "
                + tables.EnchantmentsByKey.Count + " enchantment(s), " + beyond
                + " id(s) above the library's ranges";
            foreach (string problem in beyondProblems)
            {
                LibraryLog.Source.LogError("Self-check (" + when + "): " + problem
                    + ". That range is not this library's.");
            }

            // All problems fault the library together, as one reason joined with semicolons.
            if (problems.Count == 0)
            {
                LibraryLog.Source.LogInfo("Self-check (" + when + ") passed: " + passedSummary + ".");
                return;
            }
            LibraryState.Fault("self-check (" + when + ") failed: " + string.Join("; ", problems));
        }

        /// <summary>
        /// Checks that each id the scan lists between <paramref name="first"/> and
        /// <paramref name="endExclusive"/> resolves to its raw-list entry: only the first and last ids
        /// when the range starts at 1, otherwise every occupied id. Returns how many ids were checked.
        /// </summary>
        private static int CheckListed<T>(List<T> rawList, int first, int endExclusive,
            Func<int, T> resolve, string what, List<string> problems) where T : class
        {
            List<int> listed = first == 1
                ? IntegrityScan.FirstAndLastIds(rawList, first, endExclusive)
                : IntegrityScan.OccupiedIds(rawList, first, endExclusive);
            foreach (int id in listed)
            {
                // The raw list is read as one-based: id n is expected at index n - 1, so id 1 must
                // resolve to rawList[0].
                if (!object.ReferenceEquals(resolve(id), rawList[id - 1]))
                {
                    problems.Add(what + " " + id + " does not resolve to its database entry");
                }
            }
            return listed.Count;
        }

        /// <summary>
        /// Returns the number the bootstrap gave the enchantment linked to this item key, or 0 when
        /// the item has no live link.
        /// </summary>
        internal static int ExpectedEnchantmentNumber(ContentTables tables, string itemKey)
        {
            string enchantmentKey;
            return tables.LiveEnchantmentKeyByItemKey.TryGetValue(itemKey, out enchantmentKey)
                ? tables.EnchantmentNumbers[enchantmentKey]
                : 0;
        }

        /// <summary>
        /// Returns the lowest number in the library item range that no live key holds, or 0 when
        /// all are held; Run treats 0 as nothing to probe.
        /// </summary>
        private static int FirstUnassignedItemNumber(ContentTables tables)
        {
            for (int value = Numbering.ItemFirst; value < Numbering.ItemEndExclusive; value++)
            {
                if (!tables.LiveItemKeys.ContainsKey((ushort)value))
                {
                    return value;
                }
            }
            return 0;
        }
    }
}
