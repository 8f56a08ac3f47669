using System;
using System.Collections.Generic;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib.Bootstrap
{
    /// <summary>
    /// The raw-list bookkeeping checks, as pure logic over plain lists: decide over
    /// counts, read from the databases through thin adapters.
    /// </summary>
    internal static class IntegrityScan
    {
        /// <summary>
        /// 1-based ids whose slot holds an entry, for the window [<paramref name="first"/>,
        /// <paramref name="endExclusive"/>). Entries beyond the window are not counted.
        /// </summary>
        internal static List<int> OccupiedIds<T>(IList<T> rawList, int first, int endExclusive) where T : class
        {
            // Id n lives at index n - 1. Example: first 32768, end 40000 checks indices
            // 32767–39998, i.e. ids 32768–39999.
            var occupied = new List<int>();
            if (rawList == null)
            {
                return occupied;
            }

            // Also clamps to the list length, so a short list just reports fewer ids.
            int count = Math.Min(rawList.Count, endExclusive - 1);
            for (int index = first - 1; index < count; index++)
            {
                // Skips negative indices when first is below 1.
                if (index >= 0 && rawList[index] != null)
                {
                    occupied.Add(index + 1);
                }
            }

            return occupied;
        }

        internal static List<int> OccupiedItemIds<T>(IList<T> rawItemList) where T : class
        {
            return OccupiedIds(rawItemList, Numbering.ItemFirst, Numbering.ItemEndExclusive);
        }

        internal static List<int> OccupiedEnchantmentIds<T>(IList<T> rawEnchantmentList, int windowStart) where T : class
        {
            return OccupiedIds(rawEnchantmentList, windowStart, Numbering.EnchantmentEndExclusive);
        }

        /// <summary>
        /// 1-based slots whose entry's own id falls in the window.
        /// </summary>
        internal static List<int> ListedIdsInRange<T>(IList<T> rawList, Func<T, int> ownId, int first, int endExclusive)
            where T : class
        {
            var listed = new List<int>();
            if (rawList == null)
            {
                return listed;
            }

            for (int index = 0; index < rawList.Count; index++)
            {
                T entry = rawList[index];
                if (entry == null)
                {
                    continue;
                }

                int id = ownId(entry);
                if (id >= first && id < endExclusive)
                {
                    // Records the slot number, not the entry's own id; the two may differ.
                    listed.Add(index + 1);
                }
            }

            return listed;
        }

        /// <summary>The highest 1-based id below <paramref name="endExclusive"/> whose slot holds an entry, or 0.</summary>
        internal static int HighestListedId<T>(IList<T> rawList, int endExclusive) where T : class
        {
            if (rawList == null)
            {
                return 0;
            }

            // Caps the result at endExclusive - 1; with 500, at most 499.
            int count = Math.Min(rawList.Count, endExclusive - 1);
            for (int index = count - 1; index >= 0; index--)
            {
                if (rawList[index] != null)
                {
                    return index + 1;
                }
            }

            // Also returned for an empty list or one holding only nulls.
            return 0;
        }

        /// <summary>The first and last occupied 1-based ids in the window, for reports.</summary>
        internal static List<int> FirstAndLastIds<T>(IList<T> rawList, int first, int endExclusive) where T : class
        {
            List<int> occupied = OccupiedIds(rawList, first, endExclusive);
            var result = new List<int>();
            // Empty when nothing is occupied, one element when exactly one id is, otherwise first
            // and last.
            if (occupied.Count > 0)
            {
                result.Add(occupied[0]);
                if (occupied.Count > 1)
                {
                    result.Add(occupied[occupied.Count - 1]);
                }
            }

            return result;
        }
    }
}
