// Stand-in for the game's asset loader, databases, localization and font loading: plain lists in memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>A scene singleton: the last one created is the instance.</summary>
    public class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        protected StaticInstance()
        {
            Instance = (T)this;
        }

        public static T Instance { get; private set; }
    }

    public sealed class GameSettings
    {
        public LootSettings LootSettings { get; set; }
    }

    public sealed class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public ItemDatabase itemDatabase = new ItemDatabase();
        public EnchantmentDatabase enchantmentDatabase = new EnchantmentDatabase();
        public RecipeDatabase recipeDatabase = new RecipeDatabase();
        /// <summary>Null until the game's settings have loaded.</summary>
        public GameSettings settings;
        public TMP_FontAsset[] fontCache;
    }

    public static class AssetAccess
    {
        public static ItemDefinition GetAsset(ItemId id) => AsyncAssetLoading.Instance.itemDatabase[id];

        public static EnchantmentDefinition GetAsset(EnchantmentId id) => AsyncAssetLoading.Instance.enchantmentDatabase[id];
    }

    public sealed class ItemDatabase : ScriptableObject
    {
        /// <summary>The game's item assets; InitRuntime lists each at its id.</summary>
        public List<ItemDefinition> definitions = new List<ItemDefinition>();
        private readonly List<ItemDefinition> rawList = new List<ItemDefinition>();

        public ItemDefinition this[ItemId id]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => id.value >= 1 && id.value <= rawList.Count ? rawList[id.value - 1] : null;
        }

        public List<ItemDefinition> GetRawList() => rawList;

        public bool Contains(ItemDefinition definition) => definitions.Contains(definition);

        /// <summary>Id n at index n-1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRuntime() => Lists.Place(definitions, rawList, d => d.id.value);
    }

    public sealed class EnchantmentDatabase : ScriptableObject
    {
        public List<EnchantmentDefinition> definitions = new List<EnchantmentDefinition>();
        private readonly List<EnchantmentDefinition> rawList = new List<EnchantmentDefinition>();

        public EnchantmentDefinition this[EnchantmentId id]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => id.value >= 1 && id.value <= rawList.Count ? rawList[id.value - 1] : null;
        }

        public List<EnchantmentDefinition> GetRawList() => rawList;

        public bool Contains(EnchantmentDefinition definition) => definitions.Contains(definition);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRuntime() => Lists.Place(definitions, rawList, d => d.id.value);
    }

    internal static class Lists
    {
        internal static void Place<T>(List<T> definitions, List<T> rawList, Func<T, int> id) where T : class
        {
            rawList.Clear();
            foreach (T definition in definitions)
            {
                while (rawList.Count < id(definition))
                    rawList.Add(null);
                rawList[id(definition) - 1] = definition;
            }
        }
    }

    public sealed class RecipeDatabase : ScriptableObject
    {
        private RecipeData[] recipes;
        private readonly Dictionary<string, RecipeData> byName = new Dictionary<string, RecipeData>();

        public RecipeDatabase(params RecipeData[] recipes)
        {
            this.recipes = recipes;
        }

        public RecipeData[] GetRawList() => recipes;

        public bool TryGetRecipe(string name, out RecipeData recipe) => byName.TryGetValue(name, out recipe);

        /// <summary>Rebuilds the lookups from the recipe list; a bad entry, such as two recipes of one name, throws.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRuntime()
        {
            byName.Clear();
            foreach (RecipeData recipe in recipes)
                byName.Add(recipe.name, recipe);
        }
    }

    /// <summary>The game's texts by language code and term.</summary>
    public static class GameLocalization
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public static string CurrentLanguage { get; } = "en";

        public static void SetText(string languageCode, string term, string text)
        {
            if (!Texts.TryGetValue(languageCode, out Dictionary<string, string> terms))
                Texts[languageCode] = terms = new Dictionary<string, string>(StringComparer.Ordinal);
            terms[term] = text;
        }

        public static string GetText(string languageCode, string term)
            => Texts.TryGetValue(languageCode, out Dictionary<string, string> terms)
                && terms.TryGetValue(term, out string text) ? text : null;
    }

    public static class FontLocalizer
    {
        /// <summary>The game's own font assets.</summary>
        public static List<TMP_FontAsset> fonts = new List<TMP_FontAsset>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFontCache()
        {
            AsyncAssetLoading.Instance.fontCache = fonts.ToArray();
        }
    }
}
