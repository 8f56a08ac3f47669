namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// The loot tables a loot declaration can add to.
    /// </summary>
    public enum LootTableKind
    {
        /// <summary>
        /// Public enum: values follow declaration order, so reordering or inserting members changes
        /// them.
        /// </summary>
        Scrolls,
        Oils,
        Attachments,
        Gadgets,
        Valuables,
        RecipePagesTown,
        RecipePagesDungeon,
        RecipePagesCastle,
        RecipePagesCaves,
        RecipePagesSewers,
        RecipePagesDesert,
        RecipePagesForest,
        RecipePagesFortress,
    }
}
