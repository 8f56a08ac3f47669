/*
 * Builds a one-time game host for the ContentLib tests. The chainloader runs TestContentMod's
 * Awake, which declares items, an enchantment, recipes, texts, loot and shop entries.
 * TestGame.Start then seeds the vanilla items, recipes and fonts, writes and reads a save, and
 * lets the databases initialise across simulated frames. Small helpers read saves, search the log
 * and fetch items from the manifest. Everything here is static and shared, so test parallelization
 * is turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContentLib.Tests
{
    /// <summary>The test content mod: declares from its Awake, as content mods do.</summary>
    [BepInPlugin("test.mod", "Test Mod", "1.0.0")]
    public sealed class TestContentMod : BaseUnityPlugin
    {
        /// <summary>
        /// Tests set these flags to switch the conditional loot and shop entries on and off.
        /// </summary>
        internal static bool LootOpen, ShopOpen;
        /// <summary>
        /// Counts how many times the Sealed handler added in Awake has run.
        /// </summary>
        internal static int SealedRuns;
        /// <summary>
        /// Keeps the blade clone so the twin factory can hand back that same instance.
        /// </summary>
        private static ItemDefinition _blade;

        private void Awake()
        {
            // Clones vanilla item 1, the Sword seeded in Start, and keeps the result in _blade.
            ContentRegistry.DeclareItem("test.mod:blade", () => _blade = ItemTemplates.Clone(AssetAccess.GetAsset(new ItemId(1))));
            ContentRegistry.DeclareItem("test.mod:scroll", () => ItemTemplates.Clone(AssetAccess.GetAsset(new ItemId(2))));
            ContentRegistry.DeclareItem("test.mod:inherits", () => ItemTemplates.Clone(AssetAccess.GetAsset(new ItemId(2))));
            // Edge-case factories: one throws, one returns null, and one returns the vanilla asset
            // without cloning it.
            ContentRegistry.DeclareItem("test.mod:throws", () => throw new InvalidOperationException("factory broke"));
            ContentRegistry.DeclareItem("test.mod:null", () => null);
            ContentRegistry.DeclareItem("test.mod:vanilla", () => AssetAccess.GetAsset(new ItemId(1)));
            // Returns whatever the blade factory stored. If that factory has not run yet, this
            // returns null.
            ContentRegistry.DeclareItem("test.mod:twin", () => _blade);
            // Binds the enchantment to the scroll key and instantiates vanilla enchantment 1.
            ContentRegistry.DeclareEnchantment("test.mod:flame", "test.mod:scroll",
                () => UnityEngine.Object.Instantiate(AssetAccess.GetAsset(new EnchantmentId(1))));
            // The factory looks up its product in the manifest, so the blade must already be
            // registered when it runs.
            ContentRegistry.DeclareRecipe("test.mod:blade_recipe", () => Recipe("test.mod:blade", 1), knownFromStart: true);
            // A vanilla recipe carries this name too, so the game's rebuild throws on it.
            ContentRegistry.DeclareRecipe("test.mod:clash", () => Recipe("test.mod:scroll", 4));
            ContentTexts.LoadFrom(this);
            ContentTexts.SetItemName("test.mod:blade", "en", "Blade");
            // The numbers are weights. The Valuables scroll entry depends on LootOpen, and the
            // Valuables blade entry has a condition that throws.
            ContentLoot.AddToLoot("test.mod:blade", LootTableKind.Gadgets, 5);
            ContentLoot.AddToLoot("test.mod:scroll", LootTableKind.Valuables, 4, () => LootOpen);
            ContentLoot.AddToLoot("test.mod:blade", LootTableKind.Valuables, 3, () => throw new InvalidOperationException("condition broke"));
            ContentLoot.AddToLoot("test.mod:blade", LootTableKind.RecipePagesTown, 7);
            // Two shop entries for the same vendor: blade at 0 and always shown, scroll at 50 only
            // while ShopOpen is true.
            ContentLoot.AddToShop("test.mod:blade", "Vendor_A", 0, always: true);
            ContentLoot.AddToShop("test.mod:scroll", "Vendor_A", 50, when: () => ShopOpen);
            ContentManifest.Sealed += () => SealedRuns++;
        }

        /// <summary>
        /// Makes one product from `scraps` units of item 3 (Scrap_Iron). The TryGetItem result is
        /// not checked, so the product key must already be in the manifest.
        /// </summary>
        private static RecipeData Recipe(string product, int scraps)
        {
            ContentManifest.TryGetItem(product, out ItemDefinition item);
            return new RecipeData
            {
                createsItem = item.id, quantityCreated = 1, canBeCrafted = true,
                itemsNeeded = new List<IngredientDefinition> { new IngredientDefinition { item = new ItemId(3), quantity = scraps } },
            };
        }
    }

    /// <summary>The host's part, once a test process: BepInEx loads the plugins, the game starts.</summary>
    internal static class TestGame
    {
        internal static readonly string Folder = Path.GetDirectoryName(typeof(TestGame).Assembly.Location);
        internal static AsyncAssetLoading Loading;
        internal static UIManager UI;
        /// <summary>A save read before the library was sealed.</summary>
        internal static SulfurSaveState ReadBeforeSeal;
        /// <summary>
        /// Start runs only once per process, because of this guard, however many test classes call
        /// it.
        /// </summary>
        private static bool _started;

        internal static void Start()
        {
            if (_started)
                return;
            _started = true;
            // Each process gets a fresh temp save folder, so runs never share save files.
            SulfurSaveState.SaveFolder = Path.Combine(Path.GetTempPath(), "contentlib-tests-" + Guid.NewGuid().ToString("N"));
            // Loads the plugins first, so the mod's declarations are in place before any game
            // database exists.
            Chainloader.Load(typeof(SULFURTogether.SulfurTogetherPlugin), typeof(ContentLibPlugin), typeof(TestContentMod));

            Loading = new AsyncAssetLoading();
            UI = new UIManager();
            new GameManager();
            // Vanilla ids 1–3 and enchantment 1 are the templates and ingredient that the mod's
            // factories refer to.
            Loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Sword", id = new ItemId(1) });
            Loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Scroll_Sharpness", id = new ItemId(2), appliesEnchantment = new EnchantmentId(1) });
            Loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Scrap_Iron", id = new ItemId(3) });
            Loading.enchantmentDatabase.definitions.Add(new EnchantmentDefinition { name = "Sharpness", id = new EnchantmentId(1) });
            // Gives each item an English name with underscores turned into spaces, so "Scrap_Iron"
            // becomes "Scrap Iron".
            foreach (ItemDefinition item in Loading.itemDatabase.definitions)
                GameLocalization.SetText("en", item.name, item.name.Replace('_', ' '));
            // The second vanilla recipe takes the name "test.mod:clash", the same name the mod
            // declares.
            Loading.recipeDatabase = new RecipeDatabase(VanillaRecipe(1, "Sword"), VanillaRecipe(2, "test.mod:clash"));
            FontLocalizer.fonts.Add(Font("NotoSansSC-Light SDF", "Noto Sans SC", 72, 5));
            FontLocalizer.fonts.Add(Font("NotoSerif Bold SDF", "Noto Serif CJK TC", 0, 0));
            FontLocalizer.fonts.Add(Font("Arial SDF", "Arial", 60, 4));

            // Slot 9 is written and read before the databases initialise, and ReadBeforeSeal keeps
            // that early read.
            SulfurSaveState.WriteToDisk(new SulfurSaveState { slotIndex = 9 }, null);
            ReadBeforeSeal = Read(9, false);

            FontLocalizer.LoadFontCache();
            Loading.itemDatabase.InitRuntime();
            Loading.enchantmentDatabase.InitRuntime();
            Loading.recipeDatabase.InitRuntime();
            // Loot settings are assigned only after the first frame, and a second frame follows.
            MonoBehaviour.AdvanceFrame();
            Loading.settings = new GameSettings { LootSettings = new LootSettings
            {
                enchantmentLootTable = new LootTable { name = "Scrolls" }, enchantmentOilLootTable = new LootTable { name = "Oils" },
                attachmentLootTable = new LootTable { name = "Attachments" }, gadgetLootTable = new LootTable { name = "Gadgets" },
                valuablesLootTable = new LootTable { name = "Valuables" },
            } };
            MonoBehaviour.AdvanceFrame();
        }

        internal static SulfurSaveState Read(int slot, bool backup)
        {
            // Advances the enumerator once and takes only its first yielded state.
            IEnumerator<SulfurSaveState> read = SulfurSaveState.ReadFromDisk(slot, backup);
            read.MoveNext();
            return read.Current;
        }

        internal static bool Logged(string fragment)
        {
            // Locks the shared line list while scanning it, so lines added at the same time do not
            // disturb the enumeration.
            lock (BepInEx.Logging.Logger.Lines)
                return BepInEx.Logging.Logger.Lines.Any(line => line.Contains(fragment));
        }

        internal static ItemDefinition Item(string key)
        {
            // On failure, the assertion reports the missing key.
            Assert.True(ContentManifest.TryGetItem(key, out ItemDefinition item), key);
            return item;
        }

        /// <summary>
        /// Each vanilla recipe makes one Sword (item 1) from two Scrap_Iron.
        /// </summary>
        private static RecipeData VanillaRecipe(ushort id, string name) => new RecipeData
        {
            id = new RecipeId(id), name = name, createsItem = new ItemId(1), quantityCreated = 1, canBeCrafted = true,
            itemsNeeded = new List<IngredientDefinition> { new IngredientDefinition { item = new ItemId(3), quantity = 2 } },
        };

        private static TMP_FontAsset Font(string name, string family, float pointSize, int padding) => new TMP_FontAsset
        {
            name = name, faceInfo = new FaceInfo { familyName = family, pointSize = pointSize }, atlasPadding = padding,
        };
    }
}
