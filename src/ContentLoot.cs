using System;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Loot and shop placement. Call from your plugin's <c>Awake()</c>: placement is applied
    /// after ContentManifest.Sealed, once the game's loot settings are loaded. The library
    /// takes the item from the manifest when the entries are applied.
    /// </summary>
    public static class ContentLoot
    {
        /// <summary>
        /// Adds a loot table entry: <paramref name="weight"/> is the chance weight relative
        /// to the other entries in the table.
        /// A recipe page table (LootTableKind.RecipePages*) adds the entry to the drops of
        /// that region's recipe page tables.
        /// When set, <paramref name="when"/> gates eligibility at draw time: returning
        /// false, or throwing, means the entry does not take part in that draw.
        /// </summary>
        public static bool AddToLoot(string itemKey, LootTableKind table, int weight, Func<bool> when = null)
        {
            string stopped;
            // Only the request is recorded here. The item is looked up once the entries are
            // applied after the seal, so its key need not be declared before this call.
            if (LootRegistry.TryAddLoot(itemKey, table, weight, when, out stopped))
                return true;
            // The reason is logged here, so a caller that ignores the false result still leaves a
            // trace in the log.
            LibraryLog.Source.LogError($"Loot entry for '{itemKey}' was not added: {stopped}.");
            return false;
        }

        /// <summary>
        /// Adds a shopkeeper stock entry: <paramref name="weight"/> relative to the vendor's
        /// other entries.
        /// Pass <paramref name="always"/> for guaranteed stock (the weight is then not checked);
        /// <paramref name="when"/> gates the entry exactly like AddToLoot.
        /// </summary>
        public static bool AddToShop(string itemKey, string vendorUnitName, int weight,
            bool always = false, Func<bool> when = null)
        {
            string stopped;
            // With always set, the weight is stored unchecked. A second entry for the same item at
            // the same vendor is still refused.
            if (LootRegistry.TryAddShop(itemKey, vendorUnitName, weight, always, when, out stopped))
                return true;
            LibraryLog.Source.LogError($"Shop entry for '{itemKey}' was not added: {stopped}.");
            return false;
        }
    }
}
