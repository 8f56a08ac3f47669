/*
 * Plays the host for the example: it loads the plugins, fills the game's databases with two items,
 * one enchantment and one recipe, then runs the game's startup steps in order. The databases are
 * filled before their InitRuntime calls, which build the lookups by id and name from what was
 * added. The loot settings are set only after the first frame has passed, so anything that reads
 * them must wait across frames.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace Example
{
    /// <summary>The host's part: BepInEx loads the plugins, then the game starts and runs a few frames.</summary>
    public static class Program
    {
        public static void Main()
        {
            // Order matters: the content library is loaded before the mod whose Awake calls it,
            // and the chainloader runs each Awake in exactly this order.
            Chainloader.Load(typeof(SULFURTogether.SulfurTogetherPlugin), typeof(ContentLibPlugin), typeof(ExampleContentMod));

            // Creating this sets AsyncAssetLoading.Instance, which AssetAccess reads, so it must
            // exist before any item or enchantment is looked up.
            var loading = new AsyncAssetLoading();
            // Ids start at 1: InitRuntime puts id n at index n-1, so id 1 lands at index 0 and id
            // 2 at index 1.
            loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Scroll_Sharpness", id = new ItemId(1), appliesEnchantment = new EnchantmentId(1) });
            loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Scrap_Iron", id = new ItemId(2) });
            loading.enchantmentDatabase.definitions.Add(new EnchantmentDefinition { name = "Sharpness", id = new EnchantmentId(1) });
            // Item names double as text terms; LocalizedDisplayName looks up the item's name in
            // the current language, en.
            GameLocalization.SetText("en", "Scroll_Sharpness", "Scroll of Sharpness");
            GameLocalization.SetText("en", "Scrap_Iron", "Iron Scrap");
            var sharpnessRecipe = new RecipeData
            {
                id = new RecipeId(1), name = "Scroll_Sharpness", createsItem = new ItemId(1), quantityCreated = 1, canBeCrafted = true,
                itemsNeeded = new List<IngredientDefinition> { new IngredientDefinition { item = new ItemId(2), quantity = 2 } },
            };
            // The recipe database takes its recipes at construction; InitRuntime indexes them by
            // name later, where two recipes of one name would throw.
            loading.recipeDatabase = new RecipeDatabase(sharpnessRecipe);
            FontLocalizer.fonts.Add(new TMP_FontAsset { name = "NotoSansSC-Regular SDF", faceInfo = new FaceInfo { familyName = "Noto Sans SC", pointSize = 90 }, atlasPadding = 9 });

            // The startup steps in the game's order: the font cache first, then each database's
            // InitRuntime, which rebuilds its lookup from the definitions added above.
            FontLocalizer.LoadFontCache();
            loading.itemDatabase.InitRuntime();
            loading.enchantmentDatabase.InitRuntime();
            loading.recipeDatabase.InitRuntime();
            // The first frame passes while settings is still null.
            MonoBehaviour.AdvanceFrame();
            // The loot settings load a frame later, as the game's do.
            loading.settings = new GameSettings { LootSettings = new LootSettings
            {
                enchantmentLootTable = new LootTable { name = "Scrolls" }, enchantmentOilLootTable = new LootTable { name = "Oils" },
                attachmentLootTable = new LootTable { name = "Attachments" }, gadgetLootTable = new LootTable { name = "Gadgets" },
                valuablesLootTable = new LootTable { name = "Valuables" },
            } };
            // Two more frames pass with the loot settings in place.
            MonoBehaviour.AdvanceFrame();
            MonoBehaviour.AdvanceFrame();
        }
    }
}
