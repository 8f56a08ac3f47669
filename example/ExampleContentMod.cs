/*
 * Declares one new scroll item for the game through the content library: the item itself, an
 * enchantment tied to it, a crafting recipe, its texts, and its places in a loot table and a shop.
 * Each asset is handed over as a factory rather than built here, so Awake only records what to
 * build and under which key.
 */
using BepInEx;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Example
{
    /// <summary>A content mod: everything it adds is declared from its Awake.</summary>
    [BepInPlugin("example.embers", "Embers", "1.0.0")]
    [BepInDependency("branedor.sulfur.contentlib")]
    public sealed class ExampleContentMod : BaseUnityPlugin
    {
        /// <summary>
        /// The one key the scroll is known by; the enchantment, the recipe's lookup, the loot table
        /// and the shop all name it, so changing it here keeps them tied together.
        /// </summary>
        private const string Scroll = "example.embers:ember_scroll";

        private void Awake()
        {
            // The factories run when the game's databases are loaded, so vanilla assets can be read there.
            ContentRegistry.DeclareItem(Scroll, () => ItemTemplates.Clone(AssetAccess.GetAsset(new ItemId(1))));
            // The enchantment is a copy of the game's enchantment 1, declared with the scroll's
            // key passed alongside it.
            ContentRegistry.DeclareEnchantment("example.embers:ember", Scroll,
                () => UnityEngine.Object.Instantiate(AssetAccess.GetAsset(new EnchantmentId(1))));
            ContentRegistry.DeclareRecipe("example.embers:ember_scroll_recipe", () =>
            {
                // This factory needs the scroll built before it runs, since the result of
                // TryGetItem goes unchecked and scroll.id is read straight after.
                ContentManifest.TryGetItem(Scroll, out ItemDefinition scroll);
                // One scroll made from three of item 2, which the host in Program lists as
                // Scrap_Iron.
                return new RecipeData
                {
                    createsItem = scroll.id,
                    quantityCreated = 1,
                    canBeCrafted = true,
                    type = RecipeData.Types.Standard,
                    itemsNeeded = new() { new IngredientDefinition { item = new ItemId(2), quantity = 3 } },
                };
            }, knownFromStart: true);
            ContentTexts.LoadFrom(this);
            // Weight 20: in a draw by weight, as LootManager does it, the scroll's chance on each
            // pick is 20 over the sum of all weights in that table.
            ContentLoot.AddToLoot(Scroll, LootTableKind.Scrolls, 20);
            ContentLoot.AddToShop(Scroll, "Shopkeeper_Town", 10);
        }
    }
}
