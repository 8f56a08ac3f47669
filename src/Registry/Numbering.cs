using System;
using System.Collections.Generic;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // Integer-id assignment. Item ids occupy [ItemFirst, ItemEndExclusive): each key hashes with FNV-1a over its UTF-8
    // bytes into that range, and a taken slot is resolved by linear probing, in sorted-key order, so the binding is
    // independent of declaration order and stable for a fixed key set. Enchantment ids occupy the window just below
    // EnchantmentEndExclusive: the sorted keys take consecutive numbers from EnchantmentWindowStart(count). Never
    // lower the keys.
    internal static class Numbering
    {
        internal const int ItemFirst = 0x8000;
        internal const int ItemEndExclusive = 40000;
        /// <summary>
        /// This must equal ItemEndExclusive - ItemFirst, which is 40000 - 32768 = 7232, or the
        /// slots and the id range disagree.
        /// </summary>
        internal const int ItemCapacity = 7232;
        // The number just above the enchantment window.
        internal const int EnchantmentEndExclusive = 500;
        /// <summary>
        /// The limit is 500 - 1, so a full window starts at 1 and number 0 is never assigned.
        /// </summary>
        internal const int EnchantmentMaxCapacity = 499;

        internal static bool IsItemNumber(int value)
        {
            return value >= ItemFirst && value < ItemEndExclusive;
        }

        // The first number of the enchantment window for a given count: the window ends just below
        // EnchantmentEndExclusive.
        internal static int EnchantmentWindowStart(int count)
        {
            // For a count of 3 the window starts at 497 and holds 497, 498 and 499.
            return EnchantmentEndExclusive - count;
        }

        // keys are the raw declared keys; throws on a duplicate, which validation guarantees cannot happen. The
        // returned overflow list holds the keys left out when the item range filled, in sorted-key order.
        internal static Dictionary<string, ushort> NumberItems(IEnumerable<string> keys, out List<string> overflow)
        {
            List<string> sorted = SortDistinct(keys);
            Dictionary<string, ushort> result = new Dictionary<string, ushort>(sorted.Count, StringComparer.Ordinal);
            bool[] taken = new bool[ItemCapacity];
            overflow = new List<string>();
            foreach (string key in sorted)
            {
                // Once all 7232 slots are taken, the remaining sorted keys overflow. This also
                // prevents an endless probe below. Which keys overflow depends only on the key
                // set.
                if (result.Count == ItemCapacity)
                {
                    overflow.Add(key);
                    continue;
                }
                // Slot s becomes number 32768 + s, at most 39999, so the cast to ushort never
                // truncates. Adding one key can move later-sorted keys whose probe it now blocks.
                int slot = (int)(Fnv1a.Hash(key) % ItemCapacity);
                while (taken[slot])
                {
                    // Probing wraps from slot 7231 back to 0.
                    slot = slot + 1 == ItemCapacity ? 0 : slot + 1;
                }
                taken[slot] = true;
                result.Add(key, (ushort)(ItemFirst + slot));
            }
            return result;
        }

        // The sorted keys take consecutive numbers from the window start for their count (EnchantmentWindowStart).
        // Throws if more keys arrive than the window can hold.
        internal static Dictionary<string, ushort> NumberEnchantments(IEnumerable<string> keys)
        {
            List<string> sorted = SortDistinct(keys);
            if (sorted.Count > EnchantmentMaxCapacity)
            {
                throw new ArgumentException(sorted.Count + " enchantments cannot fit below " + EnchantmentEndExclusive + ".", "keys");
            }
            // The start depends on the count, so adding a key shifts the others. {a,b} numbers as
            // a=498, b=499, while {a,b,c} numbers as a=497, b=498, c=499.
            int windowStart = EnchantmentWindowStart(sorted.Count);
            // Sorted key i takes the number windowStart + i.
            Dictionary<string, ushort> result = new Dictionary<string, ushort>(sorted.Count, StringComparer.Ordinal);
            for (int index = 0; index < sorted.Count; index++)
            {
                result.Add(sorted[index], (ushort)(windowStart + index));
            }
            return result;
        }

        // The sorted distinct key list both numberings consume: ordinal sort plus the duplicate throw.
        private static List<string> SortDistinct(IEnumerable<string> keys)
        {
            List<string> sorted = new List<string>(keys);
            sorted.Sort(StringComparer.Ordinal);
            // After the ordinal sort, equal keys are adjacent, so checking neighbours finds every
            // duplicate.
            for (int i = 1; i < sorted.Count; i++)
            {
                if (string.Equals(sorted[i - 1], sorted[i], System.StringComparison.Ordinal))
                {
                    throw new ArgumentException("Duplicate key '" + sorted[i] + "'.", "keys");
                }
            }
            return sorted;
        }
    }
}
