using System;
using System.Collections.Generic;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Reads and writes the save's <c>PLAYER_RECORDS</c> content map.
    /// </summary>
    internal static class SaveMap
    {
        /// <summary>Every record this library writes starts with this prefix.</summary>
        internal const string RecordPrefix = "contentlib|";

        /// <summary>One record per key: the magic name is <see cref="ItemRecordPrefix" /> + key and its value is the live number.</summary>
        internal const string ItemRecordPrefix = "contentlib|v1|item|";

        /// <summary>The magic name of the single checksum record every map carries.</summary>
        internal const string ChecksumRecord = "contentlib|v1|checksum";

        /// <summary>Extension records carry another mod's own map, and are the only library records it may write.</summary>
        internal const string ExtensionRecordPrefix = "contentlib|v1|ext|";

        /// <summary>True for an extension's own record, which this library must pass through untouched.</summary>
        internal static bool IsExtensionRecord(string? recordName)
            => recordName != null && recordName.StartsWith(ExtensionRecordPrefix, StringComparison.Ordinal);

        /// <summary>True when the name is one this library writes, including malformed variants.</summary>
        internal static bool IsLibraryRecord(string? recordName)
            => recordName != null && recordName.StartsWith(RecordPrefix, StringComparison.Ordinal);

        /// <summary>True when the dictionary already holds a library record.</summary>
        internal static bool HasAnyRecord(IDictionary<string, int>? records)
        {
            // Extension records count here, so a dictionary holding only those reads as present
            // rather than Absent.
            if (records == null)
                return false;
            foreach (string name in records.Keys)
            {
                if (IsLibraryRecord(name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the saved map without changing it. Anything this library did not write is a
        /// reason to stop rather than to guess: an unknown record, a value outside the item range,
        /// two keys that differ only by case, two keys for one number, a key that is not valid,
        /// a missing checksum, or a checksum that does not match.
        /// </summary>
        internal static SavedMap Read(IDictionary<string, int>? records)
        {
            if (!HasAnyRecord(records))
                return SavedMap.Absent();

            var numbers = new Dictionary<ushort, string>();
            var pairs = new List<KeyValuePair<string, ushort>>();
            // The set ignores case, so two keys that differ only in case are caught even though
            // they are different record names.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int? checksum = null;

            // Extension records are skipped, so they take no part in this library's map or
            // checksum.
            foreach (KeyValuePair<string, int> record in records!)
            {
                if (!IsLibraryRecord(record.Key) || IsExtensionRecord(record.Key))
                    continue;

                if (string.Equals(record.Key, ChecksumRecord, StringComparison.Ordinal))
                {
                    checksum = record.Value;
                    continue;
                }

                if (!record.Key.StartsWith(ItemRecordPrefix, StringComparison.Ordinal))
                    return SavedMap.Invalid("unknown record '" + record.Key + "' (another version of the library wrote this save?)");

                string key = record.Key.Substring(ItemRecordPrefix.Length);
                if (!ContentKey.TryValidate(key, out string? problem))
                    return SavedMap.Invalid("record '" + record.Key + "' has an invalid key: " + problem);
                if (!seenKeys.Add(key))
                    return SavedMap.Invalid("two records name keys that differ only by case ('" + key + "')");

                if (!Numbering.IsItemNumber(record.Value))
                    return SavedMap.Invalid($"record '{record.Key}' holds {record.Value}, outside {Numbering.ItemFirst}-{Numbering.ItemEndExclusive - 1}");

                var number = (ushort)record.Value;
                if (numbers.TryGetValue(number, out string? existing))
                    return SavedMap.Invalid($"number {number} is mapped to both '{existing}' and '{key}'");

                numbers.Add(number, key);
                pairs.Add(new KeyValuePair<string, ushort>(key, number));
            }

            // Every map that is not absent needs the checksum record, even one with no item
            // records.
            if (checksum == null)
                return SavedMap.Invalid("the checksum record is missing");

            // Recomputed from the item records as read, which is the same set of pairs Stamp
            // hashes from the live map.
            int expected = Checksum(pairs);
            if (checksum.Value != expected)
                return SavedMap.Invalid($"the checksum is {checksum.Value}, the records give {expected}");

            return SavedMap.Valid(numbers);
        }

        /// <summary>
        /// Stamps the dictionary to match the live map.
        /// <para>
        /// Everything this library owns is removed first, including records whose keys are
        /// invalid, so a damaged record cannot survive a stamp. Other mods' records are never
        /// touched.
        /// </para>
        /// </summary>
        internal static void Stamp(IDictionary<string, int> records, IReadOnlyDictionary<string, ushort> liveNumbers)
        {
            // Names are collected first because removing entries from a dictionary while
            // enumerating its keys throws.
            var stale = new List<string>();
            foreach (string name in records.Keys)
            {
                if (IsLibraryRecord(name) && !IsExtensionRecord(name))
                    stale.Add(name);
            }
            foreach (string name in stale)
                records.Remove(name);

            // Each key gets one record. For example, key K at 32768 is stored as
            // "contentlib|v1|item|K" with the value 32768.
            foreach (KeyValuePair<string, ushort> entry in liveNumbers)
                records[ItemRecordPrefix + entry.Key] = entry.Value;

            // The checksum is written over the same pairs just stamped, so Read accepts this map
            // in a later session.
            records[ChecksumRecord] = Checksum(liveNumbers);
        }

        /// <summary>The FNV-1a checksum over the entries' map text.</summary>
        internal static int Checksum(IEnumerable<KeyValuePair<string, ushort>> entries)
            => (int)Fnv1a.Hash(ContentMapText.Utf8(entries));
    }
}
