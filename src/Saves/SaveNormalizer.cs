using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Makes a save safe to hand to the game.
    /// <para/>
    /// Library content numbers are rebased from the save's own map onto the live numbers.
    /// <para/>
    /// Everything is computed against the save's own map and the live numbers before the
    /// first write, so a failure throws with the save untouched and the caller cancels
    /// the export. After that only list replacements and writes remain, which nothing
    /// can throw at.
    /// <para/>
    /// A defined item is never deleted by normalization, only detached from where it
    /// cannot live: an unresolvable attachment or enchantment becomes a stored item of
    /// its own, and unresolvable content the player owns is moved to the quarantine
    /// stash key. Unresolvable shop stock, sacrificed weapons and printer counters are
    /// dropped, and a quest with an unresolvable reward is removed.
    /// </summary>
    internal static class SaveNormalizer
    {
        internal static NormalizeReport Normalize(
            SulfurSaveState state,
            IReadOnlyDictionary<string, ushort> live,
            IReadOnlyDictionary<string, string> liveEnchantmentKeyByItemKey)
        {
            if (liveEnchantmentKeyByItemKey == null) throw new ArgumentNullException(nameof(liveEnchantmentKeyByItemKey));

            // The map is read before anything else, so an invalid one throws while the save is
            // still untouched and the caller can cancel the export.
            SavedMap saved = SaveMap.Read(state.PLAYER_RECORDS);
            if (saved.Status == SavedMapStatus.Invalid)
            {
                throw new SaveNormalizeException("the save's content map is invalid: " + saved.Problem);
            }

            // Numbers are resolved against the save's own map, not against whatever the live
            // registry holds for the same number.
            var resolver = new NumberResolver(saved, live);
            var plan = new Plan(resolver, liveEnchantmentKeyByItemKey);
            plan.Report.MapStatus = saved.Status;

            // Player-owned lists.
            plan.PlayerList(state.INVENTORY, items => state.INVENTORY = items);
            plan.PlayerList(state.INSURED_ITEMS, items => state.INSURED_ITEMS = items);

            // The quarantine section is not planned over, since its entries already hold only a
            // quarantine identifier; it is kept so new entries can be appended to it after the
            // commit.
            SerializableList<InventoryData> quarantineHolder = null;
            if (state.STASH != null)
            {
                foreach (KeyValuePair<string, SerializableList<InventoryData>> location in state.STASH)
                {
                    // This exact key, compared ordinally, is also the one StashRestore reads back
                    // on load.
                    if (string.Equals(location.Key, QuarantineFormat.StashKey, StringComparison.Ordinal))
                    {
                        quarantineHolder = location.Value;
                        continue;
                    }

                    SerializableList<InventoryData> holder = location.Value;
                    if (holder == null) continue;
                    // holder is declared inside the loop, so each deferred writer captures its own
                    // section and not the last one seen.
                    plan.PlayerList(holder.list, items => holder.list = items);
                }
            }

            if (state.SHOPKEEPER_INVENTORY != null)
            {
                foreach (ShopKeeperInventoryData shop in state.SHOPKEEPER_INVENTORY.Values)
                {
                    if (shop == null) continue;
                    plan.ShopList(shop.items, items => shop.items = items);
                    plan.ShopList(shop.itemsHidden, items => shop.itemsHidden = items);
                }
            }

            plan.Sacrificed(state.SACRIFICED_WEAPONS, list => state.SACRIFICED_WEAPONS = list);
            plan.PrinterCounters(state.WEAPON_PRINTER_COUNTER, counters => state.WEAPON_PRINTER_COUNTER = counters);
            plan.Quests(state.QUESTGIVER_CURRENT_QUEST, quests => state.QUESTGIVER_CURRENT_QUEST = quests);

            // Every write happens here and nothing before it has changed the state. Any throw
            // above leaves the save as it was loaded.
            plan.Commit();
            // Runs after the commit and before the quarantine list is written into the stash. It
            // therefore sees the rewritten lists and a complete NewQuarantine whose entries
            // already have their quarantined shape.
            plan.Report.InsuredReturned = InsuredHold.PutBack(state, plan.NewQuarantine);

            // Quarantine is returned to the stash when the save loads, not here: moving it
            // into the stash now would render it in the game's stash grid, and that grid
            // renders its contents as items and throws at any it has no definition for.
            if (plan.NewQuarantine.Count > 0)
            {
                if (state.STASH == null) state.STASH = new SerializableDictionary<string, SerializableList<InventoryData>>();
                // An existing quarantine list is appended to, so entries parked by an earlier save
                // are kept; a section whose list is null is replaced.
                if (quarantineHolder?.list != null) quarantineHolder.list.AddRange(plan.NewQuarantine);
                else state.STASH[QuarantineFormat.StashKey] = new SerializableList<InventoryData>(plan.NewQuarantine);
            }

            // The save's map is raised to the live numbering so the whole state carries the
            // one the game would have produced, and load-side migration sees no conflict.
            if (state.PLAYER_RECORDS == null) state.PLAYER_RECORDS = new SerializableDictionary<string, int>();
            // Stamped last, because every resolution above must read the save's original map.
            SaveMap.Stamp(state.PLAYER_RECORDS, live);
            return plan.Report;
        }

        /// <summary>
        /// Library content numbers anywhere in the state, findable without the
        /// registries. Backs the export safety net, which only has to notice that
        /// normalization got something wrong.
        /// </summary>
        internal static bool ContainsLibraryNumbers(SulfurSaveState state)
        {
            if (AnyInList(state.INVENTORY) || AnyInList(state.INSURED_ITEMS)) return true;

            if (state.STASH != null)
            {
                // This scan, unlike Normalize, includes the quarantine section. Quarantined
                // entries keep only children that are not library content, so any library number
                // found there is still a real miss.
                foreach (SerializableList<InventoryData> holder in state.STASH.Values)
                    if (holder != null && AnyInList(holder.list)) return true;
            }

            if (state.SHOPKEEPER_INVENTORY != null)
            {
                foreach (ShopKeeperInventoryData shop in state.SHOPKEEPER_INVENTORY.Values)
                {
                    if (shop == null) continue;
                    if (AnyInList(shop.items) || AnyInList(shop.itemsHidden)) return true;
                }
            }

            if (state.SACRIFICED_WEAPONS != null)
            {
                foreach (ItemId id in state.SACRIFICED_WEAPONS)
                    if (Registry.Numbering.IsItemNumber(id.value)) return true;
            }

            if (state.WEAPON_PRINTER_COUNTER != null)
            {
                foreach (ItemId id in state.WEAPON_PRINTER_COUNTER.Keys)
                    if (Registry.Numbering.IsItemNumber(id.value)) return true;
            }

            if (state.QUESTGIVER_CURRENT_QUEST != null)
            {
                foreach (SerializableList<QuestRequirement> reward in state.QUESTGIVER_CURRENT_QUEST.Values)
                {
                    if (reward?.list == null) continue;
                    foreach (QuestRequirement requirement in reward.list)
                        if (requirement != null && Registry.Numbering.IsItemNumber(requirement.ItemId.value)) return true;
                }
            }

            return false;
        }

        private static bool AnyInList(List<InventoryData> list)
        {
            if (list == null) return false;
            foreach (InventoryData item in list)
            {
                if (item == null) continue;
                if (Registry.Numbering.IsItemNumber(item.id.value) ||
                    AnyInArray(item.attachmentIds) ||
                    AnyInArray(item.enchantmentIds))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool AnyInArray(ItemId[] ids)
        {
            if (ids == null) return false;
            foreach (ItemId id in ids)
                if (Registry.Numbering.IsItemNumber(id.value)) return true;
            return false;
        }

        /// <summary>
        /// One pass over the state that decides every rewrite and every quarantine before
        /// anything is written, so a thrown resolution leaves the save untouched.
        /// </summary>
        private sealed class Plan
        {
            private readonly NumberResolver _resolver;
            private readonly IReadOnlyDictionary<string, string> _links;
            /// <summary>
            /// Deferred writes, run in the order they were planned.
            /// </summary>
            private readonly List<Action> _commits = new List<Action>();

            /// <summary>
            /// Planning only bumps these counters and never touches the state; the state changes
            /// only at Commit.
            /// </summary>
            internal NormalizeReport Report { get; } = new NormalizeReport();

            internal List<InventoryData> NewQuarantine { get; } = new List<InventoryData>();

            internal Plan(NumberResolver resolver, IReadOnlyDictionary<string, string> links)
            {
                _resolver = resolver;
                _links = links;
            }

            /// <summary>Every list and writer is already decided; from here nothing throws.</summary>
            internal void Commit()
            {
                foreach (Action action in _commits) action();
            }

            /// <summary>Inventory, insured items and stash sections: the player's own space.</summary>
            internal void PlayerList(List<InventoryData> list, Action<List<InventoryData>> assign)
            {
                if (list == null) return;

                // Nulls are carried over, so the positions of the other entries stay as the game
                // left them.
                var kept = new List<InventoryData>(list.Count);
                bool changed = false;
                foreach (InventoryData item in list)
                {
                    if (item == null) { kept.Add(null); continue; } // the game has gaps

                    Resolution resolution = _resolver.Resolve(item.id);
                    if (resolution.Lost)
                    {
                        // The item leaves this list and goes to NewQuarantine. Its fields are
                        // rewritten only at Commit.
                        Quarantine(item, resolution);
                        changed = true;
                        continue;
                    }

                    // A kept item is rewritten in place by its own commit, so a remap alone does
                    // not need a new list.
                    KeepItem(item, resolution, playerOwned: true);
                    kept.Add(item);
                }

                // The list is replaced only when an entry was removed.
                if (changed) _commits.Add(() => assign(kept));
            }

            /// <summary>Shop stock is in the save but not in the player's hands: a
            /// definition that does not load is dropped, never placed.</summary>
            internal void ShopList(List<InventoryData> list, Action<List<InventoryData>> assign)
            {
                if (list == null) return;

                var kept = new List<InventoryData>(list.Count);
                bool changed = false;
                foreach (InventoryData item in list)
                {
                    if (item == null) { kept.Add(null); continue; }

                    Resolution resolution = _resolver.Resolve(item.id);
                    if (resolution.Lost)
                    {
                        // Shop stock is never quarantined. A lost entry is simply left out of the
                        // new list.
                        Report.Dropped++;
                        changed = true;
                        continue;
                    }

                    KeepItem(item, resolution, playerOwned: false);
                    kept.Add(item);
                }

                if (changed) _commits.Add(() => assign(kept));
            }

            /// <summary>Only unresolvable members are removed.</summary>
            internal void Sacrificed(List<ItemId> list, Action<List<ItemId>> assign)
            {
                if (list == null) return;

                var kept = new List<ItemId>(list.Count);
                bool changed = false;
                foreach (ItemId id in list)
                {
                    Resolution resolution = _resolver.Resolve(id);
                    switch (resolution.Kind)
                    {
                        case ResolutionKind.NotLibrary:
                            kept.Add(id);
                            break;

                        case ResolutionKind.Mapped:
                            // A mapped id is always rebuilt, but the list is only replaced if some
                            // number actually moved.
                            kept.Add(new ItemId(resolution.Number));
                            changed |= resolution.Number != id.value;
                            if (resolution.Number != id.value) Report.Remapped++;
                            break;

                        default:
                            Report.Dropped++;
                            changed = true;
                            break;
                    }
                }

                if (changed) _commits.Add(() => assign(kept));
            }

            /// <summary>
            /// The save loader looks every gun up and throws on an undefined one, so a
            /// counter for unresolvable content is dropped.
            /// </summary>
            internal void PrinterCounters(SerializableDictionary<ItemId, int> counters, Action<SerializableDictionary<ItemId, int>> assign)
            {
                if (counters == null) return;

                var rebuilt = new SerializableDictionary<ItemId, int>();
                bool changed = false;
                foreach (KeyValuePair<ItemId, int> pair in counters)
                {
                    Resolution resolution = _resolver.Resolve(pair.Key);
                    switch (resolution.Kind)
                    {
                        case ResolutionKind.NotLibrary:
                            rebuilt.Add(pair.Key, pair.Value);
                            break;

                        case ResolutionKind.Mapped:
                            rebuilt.Add(new ItemId(resolution.Number), pair.Value);
                            // A key that maps to the same number counts as no change; rebuilt is
                            // then discarded and the original dictionary stays.
                            if (resolution.Number != pair.Key.value)
                            {
                                Report.Remapped++;
                                changed = true;
                            }
                            break;

                        default:
                            Report.Dropped++;
                            changed = true;
                            break;
                    }
                }

                if (changed) _commits.Add(() => assign(rebuilt));
            }

            /// <summary>A quest reward that cannot resolve loses its whole quest.</summary>
            internal void Quests(SerializableDictionary<string, SerializableList<QuestRequirement>> quests, Action<SerializableDictionary<string, SerializableList<QuestRequirement>>> assign)
            {
                if (quests == null) return;

                var kept = new SerializableDictionary<string, SerializableList<QuestRequirement>>();
                bool changed = false;
                foreach (KeyValuePair<string, SerializableList<QuestRequirement>> pair in quests)
                {
                    List<QuestRequirement> list = pair.Value?.list;

                    bool remove = false;
                    // Remaps are collected before the quest is judged. A quest removed partway
                    // through its scan registers no writes for the requirements already seen.
                    var remaps = new List<KeyValuePair<QuestRequirement, ushort>>();
                    if (list != null)
                    {
                        foreach (QuestRequirement requirement in list)
                        {
                            if (requirement == null) continue;
                            Resolution resolution = _resolver.Resolve(requirement.ItemId);
                            // One lost requirement is enough to remove the quest, so the rest are
                            // not resolved.
                            if (resolution.Lost) { remove = true; break; }
                            if (resolution.Kind == ResolutionKind.Mapped && resolution.Number != requirement.ItemId.value)
                                remaps.Add(new KeyValuePair<QuestRequirement, ushort>(requirement, resolution.Number));
                        }
                    }

                    if (remove)
                    {
                        Report.QuestsRemoved++;
                        changed = true;
                        continue;
                    }

                    // The same SerializableList object is kept, so the in-place requirement remaps
                    // below show up in it.
                    kept.Add(pair.Key, pair.Value);
                    foreach (KeyValuePair<QuestRequirement, ushort> remap in remaps)
                    {
                        QuestRequirement target = remap.Key;
                        ushort number = remap.Value;
                        // target and number are declared inside the loop, so each commit writes
                        // its own requirement.
                        _commits.Add(() => target.ItemId = new ItemId(number));
                        Report.Remapped++;
                    }
                }

                if (changed) _commits.Add(() => assign(kept));
            }

            private void KeepItem(InventoryData item, Resolution resolution, bool playerOwned)
            {
                // Children of shop stock are dropped rather than detached; only the player's own
                // items produce stored entries.
                ItemId[] attachments = Children(item.attachmentIds, playerOwned, detachLibraryChildren: false, enchantments: false, out bool attachmentsChanged);
                ItemId[] enchantments = Children(item.enchantmentIds, playerOwned, detachLibraryChildren: false, enchantments: true, out bool enchantmentsChanged);

                bool remapped = resolution.Kind == ResolutionKind.Mapped && resolution.Number != item.id.value;
                if (remapped) Report.Remapped++;

                if (!remapped && !attachmentsChanged && !enchantmentsChanged)
                {
                    return; // nothing to write
                }

                // The new id and arrays are fixed now. The commit only assigns them, and unchanged
                // arrays come back as the same instances.
                ItemId newId = remapped ? new ItemId(resolution.Number) : item.id;
                _commits.Add(() =>
                {
                    item.id = newId;
                    item.attachmentIds = attachments;
                    item.enchantmentIds = enchantments;
                });
            }

            /// <summary>
            /// Turns an unresolvable item into a stored entry that references nothing
            /// but its quarantine identifier. Its library attachments and enchantments
            /// are detached and stored as entries of their own.
            /// </summary>
            private void Quarantine(InventoryData item, Resolution resolution)
            {
                // Every library child is detached, not only the unresolvable ones, so the parked
                // item references no library number at all.
                ItemId[] attachments = Children(item.attachmentIds, true, detachLibraryChildren: true, enchantments: false, out _);
                ItemId[] enchantments = Children(item.enchantmentIds, true, detachLibraryChildren: true, enchantments: true, out _);
                string identifier = resolution.QuarantineIdentifier;

                _commits.Add(() =>
                {
                    item.id = ItemId.None;
                    item.identifier = identifier;
                    item.attachments = null;
                    item.enchantments = null;
                    item.attachmentIds = attachments;
                    item.enchantmentIds = enchantments;
                    item.equipped = false;
                });

                // Added before the commit runs. Until then the entry still has its old id and
                // children.
                NewQuarantine.Add(item);
                Report.Quarantined++;
            }

            /// <summary>
            /// Children of a held item. Game content is kept as it is; resolvable library
            /// content is rebased unless it has to be detached. A library child that is
            /// detached, unresolvable, or an enchantment with no live link becomes a
            /// stored entry of its own when the player owns the item, and is dropped
            /// otherwise.
            /// </summary>
            private ItemId[] Children(ItemId[] ids, bool playerOwned, bool detachLibraryChildren, bool enchantments, out bool changed)
            {
                changed = false;
                // A null or empty array is returned as it is and reported unchanged.
                if (ids == null || ids.Length == 0) return ids;

                var result = new List<ItemId>(ids.Length);
                foreach (ItemId id in ids)
                {
                    Resolution resolution = _resolver.Resolve(id);

                    if (resolution.Kind == ResolutionKind.NotLibrary)
                    {
                        result.Add(id);
                        continue;
                    }

                    // An enchantment counts as unbuilt when it maps to a live number but its key
                    // has no entry in the link map. It is treated like a lost child.
                    bool unbuilt = enchantments && resolution.Kind == ResolutionKind.Mapped
                        && !_links.ContainsKey(resolution.Key);

                    if (resolution.Kind == ResolutionKind.Mapped && !detachLibraryChildren && !unbuilt)
                    {
                        result.Add(new ItemId(resolution.Number));
                        if (resolution.Number != id.value)
                        {
                            Report.Remapped++;
                            changed = true;
                        }
                        continue;
                    }

                    // Example: a player item has children [a game id, library 500 mapped to 510,
                    // an unresolvable library id]. It ends up with [the game id, 510], one new
                    // stored entry, one Remapped and one Detached.
                    changed = true;
                    if (playerOwned)
                    {
                        NewQuarantine.Add(DetachedEntry(resolution));
                        if (unbuilt) Report.Unbuilt++;
                        else Report.Detached++;
                    }
                    else
                    {
                        Report.Dropped++;
                    }
                }

                // Returning the original array when nothing moved lets KeepItem skip or repeat the
                // write harmlessly.
                return changed ? result.ToArray() : ids;
            }

            /// <summary>
            /// A complete plain item with the carrying fields filled in, enough for the
            /// load-side restore to fit it into a grid.
            /// </summary>
            private static InventoryData DetachedEntry(Resolution resolution)
            {
                // The entry carries only the quarantine identifier. Number, position and size are
                // filled in when the restore places it.
                return new InventoryData(
                    ItemId.None, 0, 0, 1, 0,
                    (CaliberTypes)0, QuarantineFormat.NoAttributes(),
                    Array.Empty<ItemId>(), Array.Empty<ItemId>(),
                    0, 1, 1, false, false)
                {
                    identifier = resolution.QuarantineIdentifier
                };
            }
        }
    }
}
