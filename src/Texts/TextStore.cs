using System;
using System.Collections.Generic;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib.Texts
{
    /// <summary>
    /// The texts of library content by language code and game term. Language files and the
    /// single-text setters write into the same store, so the latest write of a term in a language
    /// wins.
    /// </summary>
    internal sealed class TextStore
    {
        private const string DescriptionSuffix = "_description";
        private const string FlavorSuffix = "_flavor";
        private const string ItemFilePrefix = "item.";
        private const string EnchantmentFilePrefix = "enchantment.";

        /// <summary>
        /// Language code -> term -> text.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>
        /// The (language code, term) pairs written since the last TakeChanged, in write order.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _changed = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The game names an item's texts after the item's name, which the bootstrap sets to the
        /// content key: the name under the name itself, the others under a suffix.
        /// </summary>
        internal static string ItemTerm(string key, TextKind kind)
        {
            switch (kind)
            {
                case TextKind.Description: return key + DescriptionSuffix;
                case TextKind.Flavor: return key + FlavorSuffix;
                default: return key;
            }
        }

        /// <summary>An enchantment's name is under its name, which the bootstrap sets to the key.</summary>
        internal static string EnchantmentTerm(string key)
        {
            return key;
        }

        internal static bool EndsWithReservedSuffix(string key)
        {
            return key.EndsWith(DescriptionSuffix, StringComparison.Ordinal)
                || key.EndsWith(FlavorSuffix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Other keys in a language file are the mod's own and are passed over in silence.
        /// </summary>
        internal static bool IsContentFileKey(string fileKey)
        {
            return fileKey.StartsWith(ItemFilePrefix, StringComparison.Ordinal)
                || fileKey.StartsWith(EnchantmentFilePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Merges one language file read for <paramref name="owner"/>. Keys are
        /// "item.&lt;content key&gt;.name|description|flavor" and "enchantment.&lt;content key&gt;.name";
        /// content keys may hold dots, so the kind is the part after the last dot. A key of another
        /// shape is logged and left out.
        /// </summary>
        internal void MergeFile(string owner, string languageCode, Dictionary<string, string> texts)
        {
            foreach (KeyValuePair<string, string> text in texts)
            {
                string term, stopped;
                if (TryTermOf(text.Key, out term, out stopped))
                    SetDirect(term, languageCode, text.Value);
                else
                    LibraryLog.Source.LogWarning($"Texts of '{owner}': '{text.Key}' in {languageCode}.json is left out: {stopped}.");
            }
        }

        internal void SetDirect(string term, string languageCode, string text)
        {
            Dictionary<string, string> terms;
            if (!_texts.TryGetValue(languageCode, out terms))
            {
                terms = new Dictionary<string, string>(StringComparer.Ordinal);
                _texts.Add(languageCode, terms);
            }
            terms[term] = text;
            _changed.Add(new KeyValuePair<string, string>(languageCode, term));
        }

        /// <summary>
        /// The texts written since the last call, each once with its latest value, as
        /// (language code, term, text).
        /// </summary>
        internal List<string[]> TakeChanged()
        {
            var taken = new List<string[]>();
            var seen = new HashSet<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> changed in _changed)
            {
                if (seen.Add(changed))
                    taken.Add(new[] { changed.Key, changed.Value, _texts[changed.Key][changed.Value] });
            }
            _changed.Clear();
            return taken;
        }

        private static bool TryTermOf(string fileKey, out string term, out string error)
        {
            term = null;
            bool item = fileKey.StartsWith(ItemFilePrefix, StringComparison.Ordinal);
            string rest = fileKey.Substring(item ? ItemFilePrefix.Length : EnchantmentFilePrefix.Length);
            int dot = rest.LastIndexOf('.');
            if (dot < 0)
            {
                error = "it names no text kind after the content key";
                return false;
            }
            string key = rest.Substring(0, dot), kind = rest.Substring(dot + 1);
            if (!ContentKey.TryValidate(key, out error))
            {
                error = "'" + key + "' is not a content key: " + error;
                return false;
            }
            if (!item)
            {
                if (kind != "name")
                {
                    error = "an enchantment has only a name";
                    return false;
                }
                term = EnchantmentTerm(key);
                return true;
            }
            switch (kind)
            {
                case "name": term = ItemTerm(key, TextKind.Name); return true;
                case "description": term = ItemTerm(key, TextKind.Description); return true;
                case "flavor": term = ItemTerm(key, TextKind.Flavor); return true;
                default:
                    error = "an item text is a name, description or flavor, not '" + kind + "'";
                    return false;
            }
        }
    }
}
