using System.Collections.Generic;
using System.IO;
using BepInEx;
using Branedor.Sulfur.ContentLib.Registry;
using Branedor.Sulfur.ContentLib.Texts;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Names, descriptions and flavor text for items and enchantments you declare. Call
    /// from your plugin's <c>Awake()</c>.
    /// </summary>
    public static class ContentTexts
    {
        /// <summary>
        /// Reads the language files next to your plugin's .dll, owned by your plugin's GUID.
        /// Returns how many texts were added.
        /// </summary>
        public static int LoadFrom(BaseUnityPlugin plugin)
        {
            // Info and Metadata are missing on a plugin BepInEx did not load, so no GUID can be
            // taken as owner.
            if (plugin == null || plugin.Info == null || plugin.Info.Metadata == null)
            {
                LibraryLog.Source.LogError("ContentTexts.LoadFrom: the plugin is null or not loaded by BepInEx.");
                return 0;
            }
            // The plugin's GUID becomes the owner name that the merged texts are filed under.
            return LoadFrom(plugin, plugin.Info.Metadata.GUID);
        }

        /// <summary>
        /// Reads the language files for <paramref name="owner"/> from
        /// <paramref name="plugin"/>'s directory. Only item and enchantment text keys are taken.
        /// </summary>
        public static int LoadFrom(BaseUnityPlugin plugin, string owner)
        {
            if (plugin == null || plugin.Info == null || string.IsNullOrEmpty(owner))
            {
                LibraryLog.Source.LogError("ContentTexts.LoadFrom: the plugin or the owner is missing.");
                return 0;
            }
            // An empty Location leaves the directory null. Passing an empty string to
            // GetDirectoryName would throw instead.
            string location = plugin.Info.Location, directory = string.IsNullOrEmpty(location)
                ? null : Path.GetDirectoryName(location);
            List<string> languages;
            // The key filter keeps only item and enchantment keys. Problems found in the files
            // come back through the callback and are logged as warnings.
            Dictionary<string, Dictionary<string, string>> textsByLanguage = LangFiles.Read(directory,
                TextStore.IsContentFileKey,
                problem => LibraryLog.Source.LogWarning($"Texts of '{owner}': {problem}."),
                out languages);
            int count = 0;
            foreach (KeyValuePair<string, Dictionary<string, string>> language in textsByLanguage)
            {
                LibraryState.Texts.MergeFile(owner, language.Key, language.Value);
                // Counts texts across all languages: one key given in three language files adds 3.
                count += language.Value.Count;
            }
            if (count == 0)
                LibraryLog.Source.LogWarning($"Texts of '{owner}': no 'item.*' or 'enchantment.*' entry in any <language code>.json in or next to '{directory}'.");
            else
                LibraryLog.Source.LogInfo($"Texts of '{owner}': {count} text(s) in {textsByLanguage.Count} language(s) from '{string.Join("', '", languages.ToArray())}'.");
            // Announced after every language is merged. True here marks a file load, while the
            // single-text setters below pass false.
            ContentTextPublisher.TextsChanged(true);
            return count;
        }

        /// <summary>The name of item <paramref name="key"/> in one language.</summary>
        public static bool SetItemName(string key, string languageCode, string text)
        {
            // A null key becomes empty only to build the term. Set still validates the key the
            // caller passed before the term is used.
            return Set(key, languageCode,
                TextStore.ItemTerm(key ?? string.Empty, TextKind.Name), text, "SetItemName");
        }

        /// <summary>The description of item <paramref name="key"/> in one language.</summary>
        public static bool SetItemDescription(string key, string languageCode, string text)
        {
            return Set(key, languageCode,
                TextStore.ItemTerm(key ?? string.Empty, TextKind.Description), text, "SetItemDescription");
        }

        /// <summary>
        /// Optional flavor text for item <paramref name="key"/> in one language.
        /// </summary>
        public static bool SetItemFlavor(string key, string languageCode, string text)
        {
            return Set(key, languageCode,
                TextStore.ItemTerm(key ?? string.Empty, TextKind.Flavor), text, "SetItemFlavor");
        }

        /// <summary>The name of enchantment <paramref name="key"/> in one language.</summary>
        public static bool SetEnchantmentName(string key, string languageCode, string text)
        {
            return Set(key, languageCode,
                TextStore.EnchantmentTerm(key ?? string.Empty), text, "SetEnchantmentName");
        }

        private static bool Set(string key, string languageCode, string term, string text, string method)
        {
            string stopped;
            // The key is checked rather than the term, so the error names exactly what the caller
            // passed.
            if (!ContentKey.TryValidate(key, out stopped))
            {
                LibraryLog.Source.LogError($"ContentTexts.{method}: '{key}' is not a content key: {stopped}.");
                return false;
            }
            if (string.IsNullOrEmpty(languageCode))
            {
                LibraryLog.Source.LogError($"ContentTexts.{method}: no language code for '{key}'.");
                return false;
            }
            // Only the key and the language code are checked. The text reaches the store as given.
            LibraryState.Texts.SetDirect(term, languageCode, text);
            ContentTextPublisher.TextsChanged(false);
            return true;
        }
    }
}
