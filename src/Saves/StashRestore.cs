using System.Collections.Generic;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using Branedor.Sulfur.ContentLib.Registry;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Returns restorable quarantine entries to the stash, on load. The game renders
    /// a stash through its own grid, which throws at items it has no definition for,
    /// so quarantine is stored in a key the game never draws. Once an entry names a
    /// content key the live maps can place, it is given the live number, handed to the
    /// stash grid and moved into the main stash section.
    /// </summary>
    internal static class StashRestore
    {
        /// <summary>The stash section the game reads as its main stash.</summary>
        internal const string MainStashKey = "Stash";

        /// <summary>
        /// Entries worth returning now: stamped, and naming a content key the live
        /// maps can place. Anything else stays in the store to be noticed later.
        /// </summary>
        internal static List<KeyValuePair<InventoryData, string>> SelectRestorable(
            List<InventoryData> quarantine, IReadOnlyDictionary<string, ushort> live)
        {
            var selected = new List<KeyValuePair<InventoryData, string>>();
            if (quarantine == null) return selected;

            foreach (InventoryData entry in quarantine)
            {
                // Entries without a readable key, or whose key the live map lacks, stay in the
                // store untouched.
                if (QuarantineFormat.TryGetKey(entry, out string key) && live.ContainsKey(key))
                    selected.Add(new KeyValuePair<InventoryData, string>(entry, key));
            }
            return selected;
        }

        internal static void Run()
        {
            ContentTables tables = LibraryState.Tables;
            SulfurSaveState state = SulfurSaveState.active;
            // Returning early leaves the quarantine store as it is, so a later load can try again.
            if (tables == null || LibraryState.IsFaulted || state?.STASH == null) return;

            // Only a state the normalizer has finished with is restored from.
            if (!SaveStateTracker.TryGet(state, out SaveStateStatus status, out _) ||
                status != SaveStateStatus.Normalized)
            {
                return;
            }

            if (!state.STASH.TryGetValue(QuarantineFormat.StashKey, out SerializableList<InventoryData> holder) ||
                holder?.list == null)
            {
                return;
            }

            var restorable = SelectRestorable(holder.list, tables.LiveItemNumbers);
            if (restorable.Count == 0) return;

            ItemGrid grid = UIManager.Instance?.InventoryUI?.GetStashItemGrid(string.Empty);
            // Without the stash grid nothing can be placed, so every entry stays quarantined.
            if (grid == null) return;

            int restored = 0;
            int noRoom = 0;
            foreach (KeyValuePair<InventoryData, string> candidate in restorable)
            {
                ItemDefinition definition = tables.ItemsByKey[candidate.Value];

                // Deprecated definitions and ones that unlock a checkpoint when brought
                // home are not placed; they stay quarantined.
                if (definition.deprecated || definition.unlocksCheckpointWhenBroughtToChurch)
                {
                    continue;
                }

                Vector2Int size = definition.inventorySize;
                // A negative coordinate means the grid has no free space of this size.
                Vector2Int position = grid.GetPossibleSpace(size, false, false, false);
                if (position.x < 0 || position.y < 0)
                {
                    noRoom++;
                    continue;
                }

                // On failure the entry has already been reverted and stays in the store.
                if (!TryPlace(grid, candidate.Key, definition, tables.LiveItemNumbers[candidate.Value], position, size))
                    continue;

                // The loop runs over the separate restorable list, so removing from holder.list
                // does not disturb it.
                holder.list.Remove(candidate.Key);

                // The game looks the main stash section up by this exact key and throws
                // from inside a button callback when it is absent; a player may never
                // have earned one.
                if (!state.STASH.TryGetValue(MainStashKey, out SerializableList<InventoryData> section) ||
                    section?.list == null)
                {
                    section = new SerializableList<InventoryData>(new List<InventoryData>());
                    state.STASH[MainStashKey] = section;
                }
                // The entry moves to the main section only after the grid accepted it, so the
                // saved stash matches what the grid shows.
                section.list.Add(candidate.Key);
                restored++;
            }

            if (restored > 0 || noRoom > 0)
            {
                LibraryLog.Source.LogInfo(
                    $"Quarantine: restored {restored} item(s) to the stash; {noRoom} did not fit and stay quarantined; " +
                    $"{holder.list.Count} entr(y/ies) remain.");
            }
        }

        /// <summary>
        /// Places the entry through the game's own AddItem, with the live number and
        /// the given position and size. If AddItem throws, the entry reverts to the
        /// shape it had before and stays quarantined for a later load.
        /// </summary>
        private static bool TryPlace(ItemGrid grid, InventoryData entry, ItemDefinition definition, ushort number,
            Vector2Int position, Vector2Int size)
        {
            // Every field overwritten below is captured first, so Revert restores the exact
            // quarantined shape.
            ItemId oldId = entry.id;
            string oldIdentifier = entry.identifier;
            int[] oldPosition = entry.position;
            bool oldEquipped = entry.equipped;
            bool oldRotated = entry.rotated;
            int oldX = entry.xSize, oldY = entry.ySize;
            string[] oldAttachments = entry.attachments;
            string[] oldEnchantments = entry.enchantments;
            var oldAttributes = entry.attributes;

            void Revert()
            {
                entry.id = oldId;
                entry.identifier = oldIdentifier;
                entry.position = oldPosition;
                entry.equipped = oldEquipped;
                entry.rotated = oldRotated;
                entry.xSize = oldX;
                entry.ySize = oldY;
                entry.attachments = oldAttachments;
                entry.enchantments = oldEnchantments;
                entry.attributes = oldAttributes;
            }

            entry.id = new ItemId(number);
            // With a live number the entry no longer needs its quarantine identifier.
            entry.identifier = null;
            entry.attachments = null;
            entry.enchantments = null;
            entry.position = new[] { position.x, position.y };
            entry.equipped = false;
            entry.rotated = false;
            entry.xSize = size.x;
            entry.ySize = size.y;
            // Existing attributes are kept; only a missing attribute set is replaced.
            if (entry.attributes?.itemAttributes == null) entry.attributes = QuarantineFormat.NoAttributes();

            try
            {
                grid.AddItem(entry);
            }
            catch (System.Exception e)
            {
                LibraryLog.Source.LogError($"Quarantine: restoring '{definition.name}' threw; it stays quarantined: {e}");
                Revert();
                return false;
            }

            // A mismatch here is only logged. AddItem returned normally, so the entry still counts
            // as restored and leaves the quarantine.
            GridSlot slot = grid.GetSlotAt(position.x, position.y);
            if (slot == null || slot.ItemInSlot == null || slot.ItemInSlot.itemDefinition != definition)
            {
                LibraryLog.Source.LogError(
                    $"Quarantine: '{definition.name}' was handed to the game but is not in the stash grid at {position}; " +
                    "the game may have dropped it on the floor.");
            }
            return true;
        }
    }
}
