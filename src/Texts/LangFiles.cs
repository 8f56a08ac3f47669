using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Branedor.Sulfur.ContentLib.Texts
{
    /// <summary>
    /// Reads a plugin's language files: one "&lt;language code&gt;.json" per language, each a flat
    /// JSON object of strings.
    /// </summary>
    internal static class LangFiles
    {
        /// <summary>
        /// Other .json files beside a plugin (its deps or runtime config) are not language files.
        /// </summary>
        private static readonly Regex LanguageCode = new Regex("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$");

        /// <summary>
        /// Language code -> (file key -> text) for the keys <paramref name="keyFilter"/> takes. A file
        /// that cannot be read or is not a JSON object, and a value that is not a string, go to
        /// <paramref name="problem"/>, and the rest still loads.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> Read(string directory,
            Func<string, bool> keyFilter, Action<string> problem, out List<string> languages)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            languages = new List<string>();
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return result;
            string[] files = Directory.GetFiles(directory, "*.json");
            // Sorted, so the languages are read in the same order on every machine.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string code = Path.GetFileNameWithoutExtension(file), name = Path.GetFileName(file);
                if (!LanguageCode.IsMatch(code))
                    continue;
                JObject texts;
                try
                {
                    texts = JToken.Parse(File.ReadAllText(file)) as JObject;
                }
                catch (Exception ex)
                {
                    problem($"'{name}' could not be read: {ex.Message}");
                    continue;
                }
                if (texts == null)
                {
                    problem($"'{name}' is not a JSON object");
                    continue;
                }
                languages.Add(name);
                var taken = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JProperty property in texts.Properties())
                {
                    if (!keyFilter(property.Name))
                        continue;
                    if (property.Value.Type != JTokenType.String)
                    {
                        problem($"'{property.Name}' in '{name}' is not a string");
                        continue;
                    }
                    taken[property.Name] = (string)property.Value;
                }
                if (taken.Count > 0)
                    result[code] = taken;
            }
            return result;
        }
    }
}
