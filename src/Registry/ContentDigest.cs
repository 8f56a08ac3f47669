using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // The content digest: lets a pack check that it was built against the same key-to-number correspondence as the
    // library's live tables.
    //
    // The hashed bytes:
    //      item-map text (ContentMapText.Utf8) ++ LinksUtf8(links)
    // where LinksUtf8 is the ASCII text "links\n" + count as a decimal number + '\n' + one "appliedBy>enchKey"
    // line per enchantment with '\n' after each, ordered by applied-by item key with the ordinal comparer. The digest
    // is the ASCII prefix "v1." followed by the first 20 bytes of SHA-256 over those bytes as lowercase hex -
    // "v1." + 40 characters. The item-map text is a count line followed by "key=number" lines, the keys ordered with
    // the ordinal comparer, spelled by ContentMapText.
    internal static class ContentDigest
    {
        /// <summary>
        /// The prefix is part of the returned string, so digests with different prefixes never
        /// compare equal even when the hex matches.
        /// </summary>
        internal const string VersionPrefix = "v1.";
        /// <summary>
        /// 20 bytes print as 40 hex characters, so the result is always 3 + 40 = 43 characters,
        /// which is the builder capacity below.
        /// </summary>
        private const int HashBytesKept = 20;

        /// <summary>
        /// This pair is the single-entry cache for Current. It starts null, and For never passes
        /// null tables, so the first call always computes.
        /// </summary>
        private static ContentTables _cachedFor;
        private static string _cached;

        internal static string Compute(
            IEnumerable<KeyValuePair<string, ushort>> liveItemNumbers,
            IEnumerable<KeyValuePair<string, string>> liveEnchantmentKeyByItemKey)
        {
            // Both arguments are checked before either one is enumerated.
            if (liveItemNumbers == null) { throw new ArgumentNullException("liveItemNumbers"); }
            if (liveEnchantmentKeyByItemKey == null) { throw new ArgumentNullException("liveEnchantmentKeyByItemKey"); }

            // The item-map text followed by the framed links.
            byte[] hash;
            using (MemoryStream framed = new MemoryStream())
            {
                // The item map goes first and the links second. Swapping them changes every
                // digest.
                byte[] itemMap = ContentMapText.Utf8(liveItemNumbers);
                framed.Write(itemMap, 0, itemMap.Length);
                byte[] links = LinksUtf8(liveEnchantmentKeyByItemKey);
                framed.Write(links, 0, links.Length);
                using (SHA256 sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(framed.ToArray());
                }
            }
            StringBuilder digest = new StringBuilder(
                VersionPrefix, VersionPrefix.Length + 2 * HashBytesKept);
            for (int b = 0; b < HashBytesKept; b++)
            {
                // The high nibble is written before the low one, so byte 0x3A prints as "3a".
                digest.Append("0123456789abcdef"[hash[b] >> 4]).Append("0123456789abcdef"[hash[b] & 0xF]);
            }
            return digest.ToString();
        }

        /// <summary>
        /// This entry takes the state explicitly and recomputes on every call. Only Current goes
        /// through the cache.
        /// </summary>
        internal static string For(RegistryPhase phase, bool isFaulted, ContentTables tables)
        {
            return For(phase, isFaulted, tables, Hash);
        }

        private static string Hash(ContentTables tables)
        {
            return Compute(tables.LiveItemNumbers, tables.LiveEnchantmentKeyByItemKey);
        }

        // The digest of the library's current tables, computed once per table set.
        internal static string Current()
        {
            return For(LibraryState.Declarations.Phase, LibraryState.IsFaulted, LibraryState.Tables, ComputeOnce);
        }

        // The gate's refusals, then the hash. The faulted check precedes the phase check.
        private static string For(RegistryPhase phase, bool isFaulted, ContentTables tables, Func<ContentTables, string> hash)
        {
            if (isFaulted)
            {
                throw new InvalidOperationException(
                    "the library is in the faulted state; its item ids are not trusted");
            }
            if (phase != RegistryPhase.Sealed)
            {
                throw new InvalidOperationException(
                    "the registry is not sealed yet; item numbers are not final");
            }
            // Checked after the phase, so a sealed registry without tables reports this message.
            if (tables == null)
            {
                throw new InvalidOperationException("the content tables were not published");
            }
            return hash(tables);
        }

        // The result is cached per tables instance (reference compare); a new tables instance recomputes.
        private static string ComputeOnce(ContentTables tables)
        {
            if (!ReferenceEquals(tables, _cachedFor))
            {
                // If Hash throws, neither field is assigned and the previous pair stays
                // consistent.
                _cached = Hash(tables);
                _cachedFor = tables;
            }
            return _cached;
        }

        // The links section: "links\n" + the count as a decimal number + '\n' + each "appliedBy>enchKey" line
        // '\n'-terminated, ordered by applied-by item key with the ordinal comparer; empty lists frame as the ASCII
        // bytes "links\n0\n". Keys are validated and '>' and '\n' are outside their alphabet, so the framing is
        // unambiguous.
        private static byte[] LinksUtf8(IEnumerable<KeyValuePair<string, string>> links)
        {
            // The input is copied so any enumerable works and the source is never reordered.
            List<KeyValuePair<string, string>> ordered = new List<KeyValuePair<string, string>>(links);
            ordered.Sort(delegate (KeyValuePair<string, string> first, KeyValuePair<string, string> second)
            {
                // Applied-by keys come from a dictionary and are distinct, so the order is total
                // and the sort's instability cannot change the bytes.
                return string.CompareOrdinal(first.Key, second.Key);
            });
            StringBuilder text = new StringBuilder("links\n");
            // Invariant culture keeps the count's digits independent of the game's locale.
            text.Append(ordered.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<string, string> pair in ordered)
            {
                text.Append(pair.Key).Append('>').Append(pair.Value).Append('\n');
            }
            // Validated keys are ASCII, so these UTF-8 bytes are exactly the ASCII text.
            return Encoding.UTF8.GetBytes(text.ToString());
        }
    }
}
