/*
 * Moves insured items whose id falls in the library's item-number range out of a save state's
 * INSURED_ITEMS and into a stash entry under StashKey before a write, so the serialized insured
 * list carries none of them. Begin captures the prior insured list, the stash dictionary and any
 * existing hold in a Swap before it changes the state. It returns null when there is nothing to
 * move. Swap.End restores those captured references after the write. PutBack moves whatever is
 * still in the stash entry back to the insured list and then deletes the entry.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Keeps library items in a save's insured pile out of the list the game serializes.
    /// <para>
    /// The insured library items are moved aside into the save's stash for the duration of the
    /// write and put back the moment it completes, and the load side restores anything left in
    /// that stash slot.
    /// </para>
    /// </summary>
    internal static class InsuredHold
    {
        /// <summary>
        /// The stash key the library parks insured library items under for the duration of a
        /// write.
        /// </summary>
        internal const string StashKey = "contentlib|insured";

        /// <summary>
        /// Returns null both when the insured list is null and when no entry is a library item, so
        /// the caller has nothing to end. The first loop only collects items and leaves the state
        /// unchanged.
        /// </summary>
        internal static Swap? Begin(SulfurSaveState state)
        {
            List<InventoryData>? insured = state.INSURED_ITEMS;
            if (insured == null)
                return null;

            List<InventoryData>? moved = null;
            foreach (InventoryData item in insured)
            {
                if (!IsLibraryHost(item))
                    continue;
                (moved ?? (moved = new List<InventoryData>())).Add(item);
            }

            if (moved == null)
                return null;

            // The capacity is exact because every item that is not moved is kept. The remaining
            // items keep their original order.
            var keep = new List<InventoryData>(insured.Count - moved.Count);
            foreach (InventoryData item in insured)
            {
                if (!IsLibraryHost(item))
                    keep.Add(item);
            }

            // The Swap must be built before STASH is replaced or the hold entry is overwritten, so
            // that it records the dictionary and hold as they were before the write.
            var swap = new Swap(state, insured, state.STASH);
            var hold = new List<InventoryData>();
            // An existing hold is copied ahead of the new items, so nothing already parked under
            // the key is lost when the entry is overwritten.
            if (swap.HadHold && swap.OriginalHold?.list is List<InventoryData> original)
                hold.AddRange(original);
            hold.AddRange(moved);
            (state.STASH ??= new SerializableDictionary<string, SerializableList<InventoryData>>())[StashKey] = new SerializableList<InventoryData>(hold);
            // The insured list is replaced rather than edited in place, so the original list held
            // by the Swap stays whole for End.
            state.INSURED_ITEMS = keep;
            return swap;
        }

        /// <summary>
        /// Returns how many items went back to the insured list, and returns 0 when there is no
        /// stash or no entry under the key.
        /// </summary>
        internal static int PutBack(SulfurSaveState state, List<InventoryData> strays)
        {
            if (state.STASH == null || !state.STASH.TryGetValue(StashKey, out SerializableList<InventoryData>? hold))
                return 0;

            int returned = 0;
            if (hold?.list != null && hold.list.Count > 0)
            {
                List<InventoryData> insured = state.INSURED_ITEMS == null
                    ? new List<InventoryData>(hold.list.Count)
                    : new List<InventoryData>(state.INSURED_ITEMS);

                foreach (InventoryData item in hold.list)
                {
                    if (item == null)
                        continue;
                    // Items whose id is ItemId.None go to the strays list and are not counted as
                    // returned.
                    if (item.id.value == ItemId.None.value)
                    {
                        strays.Add(item);
                        continue;
                    }

                    insured.Add(item);
                    returned++;
                }
                state.INSURED_ITEMS = insured;
            }

            // The entry is removed even when its list was null or empty, so a stale key cannot
            // persist.
            state.STASH.Remove(StashKey);
            return returned;
        }

        /// <summary>
        /// Null counts as not a library item, so null entries stay in the kept insured list during
        /// Begin.
        /// </summary>
        private static bool IsLibraryHost(InventoryData? item) => item != null && Registry.Numbering.IsItemNumber(item.id.value);

        internal sealed class Swap
        {
            private readonly SulfurSaveState _state;
            private readonly List<InventoryData>? _insured;
            private readonly SerializableDictionary<string, SerializableList<InventoryData>>? _stash;

            internal Swap(SulfurSaveState state, List<InventoryData>? insured, SerializableDictionary<string, SerializableList<InventoryData>>? stash)
            {
                _state = state;
                _insured = insured;
                _stash = stash;
                HadHold = stash != null && stash.TryGetValue(StashKey, out _);
                OriginalHold = HadHold ? stash![StashKey] : null;
            }

            internal bool HadHold { get; }

            internal SerializableList<InventoryData>? OriginalHold { get; }

            /// <summary>
            /// Restores the exact list and dictionary objects captured at Begin. If STASH was null
            /// before, for example, Begin created a new dictionary, and End drops it by setting
            /// STASH back to null. Otherwise the hold entry in that same dictionary reverts to its
            /// earlier value, or is removed when none existed.
            /// </summary>
            internal void End()
            {
                _state.INSURED_ITEMS = _insured;
                if (_stash == null)
                {
                    _state.STASH = null;
                    return;
                }

                _state.STASH = _stash;
                if (HadHold)
                    _stash[StashKey] = OriginalHold!;
                else
                    _stash.Remove(StashKey);
            }
        }
    }
}
