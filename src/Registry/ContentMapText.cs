using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // The digest's item-map input: a count line followed by sorted "key=number" lines over any set of live numbers,
    // keys sorted with the ordinal comparer, one "key=number" per line.
    internal static class ContentMapText
    {
        internal static byte[] Utf8(IEnumerable<KeyValuePair<string, ushort>> entries)
        {
            // The entries are copied and sorted ordinally, as in the links section. Empty input
            // produces just "0\n".
            List<KeyValuePair<string, ushort>> ordered = new List<KeyValuePair<string, ushort>>(entries);
            ordered.Sort(delegate (KeyValuePair<string, ushort> first, KeyValuePair<string, ushort> second)
            {
                return string.CompareOrdinal(first.Key, second.Key);
            });
            StringBuilder text = new StringBuilder();
            text.Append(ordered.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<string, ushort> pair in ordered)
            {
                // The number is written as invariant decimal, so the entry for number 32768 reads
                // "key=32768\n".
                text.Append(pair.Key).Append('=')
                    .Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }
    }
}
