/*
 * Checks each job of the content library through the game's own entry points: patched database
 * getters, loot and shop calls, the dev spawn menu, font loading, localization, saves and the
 * co-op requirement. Every test starts with TestGame.Start, and the declarations of the test mod
 * 'test.mod' show only in the counts, keys and texts asserted here. The state is static and shared
 * across tests, so the asserts read results that do not change from test to test, such as the log
 * and the sealed manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Branedor.Sulfur.ContentLib;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DataStorage;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using SULFURTogether.Api;
using TMPro;
using UnityEngine;
using Xunit;
using static ContentLib.Tests.TestGame;

namespace ContentLib.Tests
{
    /// <summary>One test a job of the library, through the game's own calls.</summary>
    public class JobTests
    {
        public JobTests() => Start();

        [Fact]
        public void Load_AppliesEveryPatchAndLogs()
        {
            Assert.True(Logged("SULFUR Content Lib 0.2.1 loaded."));
            // Every method the library patches; an unpatched method gives no patch info and fails
            // the test as surely as a missing owner.
            var targets = new[]
            {
                AccessTools.Method(typeof(RecipeDatabase), "InitRuntime"), AccessTools.Method(typeof(ItemDatabase), "InitRuntime"),
                AccessTools.PropertyGetter(typeof(ItemDatabase), "Item"), AccessTools.PropertyGetter(typeof(EnchantmentDatabase), "Item"),
                AccessTools.Method(typeof(DevToolsManager), "PopulateSpawnMenuItems"), AccessTools.Method(typeof(PlayerProgress), "IsRecipeLearned"),
                AccessTools.Method(typeof(LootManager), "SelectItemsFromTable"), AccessTools.Method(typeof(LootTable), "AddEntriesFrom"),
                AccessTools.PropertyGetter(typeof(ShopKeeper), "VendorTableWithExpansions"), AccessTools.Method(typeof(FontLocalizer), "LoadFontCache"),
                AccessTools.Method(typeof(SulfurSaveState), "ReadFromDisk"), AccessTools.Method(typeof(SulfurSaveState), "WriteToDisk"),
                AccessTools.Method(typeof(SulfurSaveState), "SaveBackupOfActive"), AccessTools.Method(typeof(GameManager), "LoadStashData"),
            };
            foreach (var target in targets)
                Assert.Contains(ContentLibPlugin.PluginGuid, Harmony.GetPatchInfo(target).Owners);
        }

        [Fact]
        public void Items_AreNumberedByKeyAndAnsweredByTheGame()
        {
            ItemDefinition blade = Item("test.mod:blade");
            // FNV-1a over the key's UTF-8 bytes, with uint arithmetic wrapping on overflow; the id
            // is 32768 plus the hash modulo 7232, so it falls in 32768 to 39999. This holds only
            // while no other key of the test mod probes into blade's slot.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes("test.mod:blade"))
                hash = (hash ^ b) * 16777619;
            Assert.Equal(32768 + hash % 7232, blade.id.value);
            Assert.Equal("test.mod:blade", blade.name);
            // The game's own item indexer and AssetAccess both answer the library's id with the
            // same instance.
            Assert.Same(blade, Loading.itemDatabase[blade.id]);
            Assert.Same(blade, AssetAccess.GetAsset(blade.id));
            Assert.True(ContentManifest.TryGetKey(blade.id, out string key));
            Assert.Equal("test.mod:blade", key);
            Assert.False(ContentManifest.TryGetKey(new ItemId(1), out _));
            // Seven item declarations: the three built, and the four checked just below, which are
            // absent from the manifest.
            Assert.True(Logged("Content built: 3 item(s), 1 enchantment(s), 1 recipe(s); not built: 4 item(s)"));
            Assert.True(Logged("Content of 'test.mod': 3 item(s)"));
            foreach (string failed in new[] { "test.mod:throws", "test.mod:null", "test.mod:vanilla", "test.mod:twin" })
                Assert.False(ContentManifest.TryGetItem(failed, out _));
            Assert.True(Logged("The factory for 'test.mod:twin' returned a definition already used by another key"));
            // Declaring after the seal returns false and logs instead of throwing.
            Assert.False(ContentRegistry.DeclareItem("test.mod:late", () => new ItemDefinition()));
            Assert.True(Logged("Item 'test.mod:late' was not declared: the registry is sealed"));
        }

        [Fact]
        public void Enchantments_AreNumberedBelow500AndLinkedBothWays()
        {
            ItemDefinition scroll = Item("test.mod:scroll");
            Assert.True(ContentManifest.TryGetEnchantment("test.mod:flame", out EnchantmentDefinition flame));
            // The only enchantment takes 499, the top of the numbers below 500.
            Assert.Equal(499, flame.id.value);
            Assert.Same(flame, Loading.enchantmentDatabase[flame.id]);
            Assert.Equal(flame.id, scroll.appliesEnchantment);
            Assert.Contains(scroll, flame.appliedBy);
            Assert.True(ContentManifest.TryGetKey(flame, out string key));
            Assert.Equal("test.mod:flame", key);
            // The library drops the enchantment id 1 that 'test.mod:inherits' inherited, leaving
            // no valid link, and logs it.
            Assert.False(Item("test.mod:inherits").appliesEnchantment.IsValid);
            Assert.True(Logged("Item 'test.mod:inherits' inherited enchantment id 1"));
        }

        [Fact]
        public void Recipes_FollowTheGamesOwnAndOneAtATimeWhenTheSetFails()
        {
            // The game's two recipes come first; the library's recipe goes at index 2 with id 3,
            // one more than its index, and the clashing recipe is left out.
            RecipeData[] list = Loading.recipeDatabase.GetRawList();
            Assert.Equal(3, list.Length);
            Assert.Equal("test.mod:blade_recipe", list[2].name);
            Assert.Equal(3, list[2].id.value);
            Assert.True(Loading.recipeDatabase.TryGetRecipe("test.mod:blade_recipe", out RecipeData installed));
            Assert.Equal(Item("test.mod:blade").id, installed.createsItem);
            Assert.True(Logged("Recipe 'test.mod:clash' was not built: the game could not rebuild its recipe lists with it"));
            // TryGetRecipe hands out a copy: clearing its ingredients leaves the next lookup with
            // its single ingredient.
            Assert.True(ContentManifest.TryGetRecipe("test.mod:blade_recipe", out RecipeData copy));
            copy.itemsNeeded.Clear();
            Assert.True(ContentManifest.TryGetRecipe("test.mod:blade_recipe", out RecipeData again));
            Assert.Single(again.itemsNeeded);
            // A fresh PlayerProgress counts library recipes as learned, but not the game's own
            // ones.
            var progress = new PlayerProgress();
            Assert.True(progress.IsRecipeLearned("test.mod:blade_recipe"));
            Assert.False(progress.IsRecipeLearned("Sword"));
        }

        [Fact]
        public void Seal_RunsHandlersOnceAndTheSelfCheckPasses()
        {
            Assert.True(ContentManifest.IsSealed);
            Assert.False(ContentManifest.IsFaulted);
            Assert.Equal(1, TestContentMod.SealedRuns);
            // A handler added after the seal runs at once, so late is already 1; SealedRuns stays
            // 1 even though Start runs before every test.
            int late = 0;
            ContentManifest.Sealed += () => late++;
            Assert.Equal(1, late);
            Assert.True(Logged("Self-check (bootstrap) passed"));
            // Reinitialising the item database runs the self-check again.
            Loading.itemDatabase.InitRuntime();
            Assert.True(Logged("Self-check (item database re-initialised) passed"));
        }

        [Fact]
        public void Texts_ReachTheGamesLocalization()
        {
            // Item texts sit under the item key, and under the key with '_description' or
            // '_flavor' added, for each language code.
            Assert.Equal("Blade", GameLocalization.GetText("en", "test.mod:blade"));
            Assert.Equal("A sharp blade.", GameLocalization.GetText("en", "test.mod:blade_description"));
            Assert.Equal("Klinge", GameLocalization.GetText("de", "test.mod:blade"));
            Assert.Equal("Flamme", GameLocalization.GetText("de", "test.mod:flame"));
            Assert.Equal("Blade", Item("test.mod:blade").LocalizedDisplayName);
            // An unreadable 'fr.json' is logged and the other languages still load.
            Assert.True(Logged("Texts of 'test.mod': 'fr.json' could not be read"));
            Assert.True(ContentTexts.SetItemFlavor("test.mod:blade", "en", "Sharp."));
            Assert.Equal("Sharp.", GameLocalization.GetText("en", "test.mod:blade_flavor"));
            // Bad arguments return false and log; they do not throw.
            Assert.False(ContentTexts.SetItemName("no key", "en", "x"));
            Assert.True(Logged("ContentTexts.SetItemName: 'no key' is not a content key"));
            Assert.False(ContentTexts.SetItemName("test.mod:blade", "", "x"));
            Assert.True(Logged("ContentTexts.SetItemName: no language code for 'test.mod:blade'"));
        }

        [Fact]
        public void ItemTemplates_CloneAndLoadSprites()
        {
            ItemDefinition sword = AssetAccess.GetAsset(new ItemId(1));
            // Clone gives a separate definition: renaming and renumbering it leaves the game's
            // Sword as it was.
            ItemDefinition clone = ItemTemplates.Clone(sword);
            clone.name = "changed";
            clone.id = new ItemId(77);
            Assert.Equal("Sword", sword.name);
            Assert.Equal(1, sword.id.value);

            var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["test.mod"].Instance;
            Directory.CreateDirectory(Path.Combine(Folder, "Assets"));
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 32, 0, 0, 0, 16 };
            // icon.png is written to the plugin folder itself, not to Assets, yet
            // 'Assets/icon.png' finds it below.
            File.WriteAllBytes(Path.Combine(Folder, "icon.png"), png);
            File.WriteAllText(Path.Combine(Folder, "Assets", "text.png"), "not an image");
            Sprite sprite = ItemTemplates.LoadSprite(plugin, "Assets/icon.png");
            Assert.Equal(32, sprite.texture.width);
            Assert.Equal(16, sprite.rect.height);
            // A second load of the same path returns the same sprite instance.
            Assert.Same(sprite, ItemTemplates.LoadSprite(plugin, "Assets/icon.png"));
            // Failures return null and log: a file that is not an image, a missing file, and a
            // path climbing out of the plugin folder.
            Assert.Null(ItemTemplates.LoadSprite(plugin, "Assets/text.png"));
            Assert.True(Logged("text.png' is not a PNG or JPG image"));
            Assert.Null(ItemTemplates.LoadSprite(plugin, "missing.png"));
            Assert.True(Logged("no file 'missing.png'"));
            Assert.Null(ItemTemplates.LoadSprite(plugin, "../icon.png"));
            Assert.True(Logged("'../icon.png' cannot be used: the path must stay inside your plugin's folder"));
        }

        [Fact]
        public void Loot_JoinsTablesDrawsAndRegionMerges()
        {
            LootSettings settings = Loading.settings.LootSettings;
            ItemDefinition blade = Item("test.mod:blade"), scroll = Item("test.mod:scroll");
            // The valuables table stays empty before and after the draws: the scroll comes in at
            // draw time, only while TestContentMod.LootOpen is true.
            Assert.Contains(settings.gadgetLootTable.entries, e => e.lootItem == blade && e.lootWeight == 5);
            Assert.Empty(settings.valuablesLootTable.entries);
            TestContentMod.LootOpen = true;
            Assert.Equal(new[] { scroll }, LootManager.SelectItemsFromTable(settings.valuablesLootTable, 1));
            TestContentMod.LootOpen = false;
            Assert.Empty(LootManager.SelectItemsFromTable(settings.valuablesLootTable, 1));
            Assert.Empty(settings.valuablesLootTable.entries);
            // Blade's condition in that table throws; it counts as false and the draw goes on.
            Assert.True(Logged("The condition for 'test.mod:blade' in the Valuables loot table threw and counts as false"));

            var copy = new LootTable();
            // Copying entries from the town's single-recipe region table brings in blade with
            // weight 7.
            copy.AddEntriesFrom(new LootTable { name = "LooseLoot_SingleRecipes_Town" });
            Assert.Contains(copy.entries, e => e.lootItem == blade && e.lootWeight == 7);
            // Adding loot after the seal is refused.
            Assert.False(ContentLoot.AddToLoot("test.mod:scroll", LootTableKind.Scrolls, 1));
        }

        [Fact]
        public void Shop_StocksTheMatchingVendor()
        {
            ItemDefinition blade = Item("test.mod:blade"), scroll = Item("test.mod:scroll");
            var keeper = new ShopKeeper { Npc = new Npc { UnitIdentifier = "Vendor_A" } };
            TestContentMod.ShopOpen = false;
            // With ShopOpen false, Vendor_A still always stocks blade but offers nothing
            // sometimes; with it true the scroll joins the sometimes list at weight 50 and blade
            // is not added twice. Vendor_B gets nothing.
            VendorTable closed = keeper.VendorTableWithExpansions;
            Assert.Equal(new[] { blade }, closed.alwaysAvailable);
            Assert.Empty(closed.sometimesAvailable);
            TestContentMod.ShopOpen = true;
            VendorTable open = keeper.VendorTableWithExpansions;
            Assert.Single(open.alwaysAvailable);
            Assert.Contains(open.sometimesAvailable, e => e.vendorItem == scroll && e.lootWeight == 50);
            Assert.Empty(new ShopKeeper { Npc = new Npc { UnitIdentifier = "Vendor_B" } }.VendorTableWithExpansions.alwaysAvailable);
        }

        [Fact]
        public void DevSpawnMenu_ListsLibraryItemsFirst()
        {
            var menu = new DevToolsManager();
            menu.PopulateSpawnMenuItems();
            // The library's 'Content mods' category comes first and holds the three built items
            // keyed by id; the game's 'Items' category stays.
            var first = menu.ItemListsByCategory.First();
            Assert.Equal("Content mods", first.Key);
            Assert.Same(Item("test.mod:blade"), first.Value[Item("test.mod:blade").id]);
            Assert.Equal(3, first.Value.Count);
            Assert.Contains("Items", menu.ItemListsByCategory.Keys);
        }

        [Fact]
        public void FontCache_GetsTheGlyphFallbackOnce()
        {
            TMP_FontAsset light = FontLocalizer.fonts[0], serif = FontLocalizer.fonts[1], other = FontLocalizer.fonts[2];
            // The light and serif fonts each get one fallback, sampled at 72 and 90 points, with
            // padding 5 on the light one's; the third font gets none.
            TMP_FontAsset fallback = Assert.Single(light.fallbackFontAssetTable);
            Assert.Equal(72, fallback.faceInfo.pointSize);
            Assert.Equal(5, fallback.atlasPadding);
            Assert.Equal(90, Assert.Single(serif.fallbackFontAssetTable).faceInfo.pointSize);
            Assert.Null(other.fallbackFontAssetTable);
            Assert.True(Logged("'NotoSansSC-Light SDF' falls back to Noto Sans SC Light"));
            // A second load does not add another fallback.
            FontLocalizer.LoadFontCache();
            Assert.Single(light.fallbackFontAssetTable);
        }

        [Fact]
        public void CoopRequirement_IsRegistered()
        {
            // The library registers one Required co-op requirement whose digest has the v1 form
            // with 40 hex digits and which claims ids 32768 to 39999.
            SessionRequirement requirement = Assert.Single(NetSessionRequirements.Registered);
            Assert.Equal("branedor.sulfur.contentlib", requirement.Id);
            Assert.Equal(SessionRequirementTier.Required, requirement.Tier);
            Assert.Matches("^v1\\.[0-9a-f]{40}$", requirement.Digest());
            SessionIdClaim claim = Assert.Single(requirement.Claims);
            Assert.Equal(32768, claim.First);
            Assert.Equal(39999, claim.Last);
        }
    }
}
