// Stand-in for the game's item and enchantment definitions and the saved shape of an item.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Items
{
    public class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public EnchantmentId appliesEnchantment;
        public bool includedInEarlyAccess = true;
        public bool includedInDemo;
        public bool deprecated;
        public bool unlocksCheckpointWhenBroughtToChurch;
        public Vector2Int inventorySize = new Vector2Int(1, 1);

        public bool AllowedInGame => includedInEarlyAccess;

        /// <summary>The current language's text for the item's name term, or null.</summary>
        public string LocalizedDisplayName => GameLocalization.GetText(GameLocalization.CurrentLanguage, name);
    }

    public class EnchantmentDefinition : ScriptableObject
    {
        public EnchantmentId id;
        public List<ItemDefinition> appliedBy = new List<ItemDefinition>();

        public void RegisterAppliedBy(ItemDefinition item)
        {
            if (!appliedBy.Contains(item))
                appliedBy.Add(item);
        }
    }

    public enum CaliberTypes
    {
        None,
    }

    [Serializable]
    public class InventoryData
    {
        public ItemId id;
        public string identifier;
        public int[] position;
        public int quantity;
        public int ammo;
        public CaliberTypes caliber;
        public ItemAttributeCollectionData attributes;
        public string[] attachments;
        public string[] enchantments;
        public ItemId[] attachmentIds;
        public ItemId[] enchantmentIds;
        public int durability;
        public int xSize;
        public int ySize;
        public bool rotated;
        public bool equipped;

        public InventoryData()
        {
        }

        public InventoryData(ItemId id, int x, int y, int quantity, int ammo, CaliberTypes caliber,
            ItemAttributeCollectionData attributes, ItemId[] attachmentIds, ItemId[] enchantmentIds,
            int durability, int xSize, int ySize, bool rotated, bool equipped)
        {
            this.id = id;
            position = new[] { x, y };
            this.quantity = quantity;
            this.ammo = ammo;
            this.caliber = caliber;
            this.attributes = attributes;
            this.attachmentIds = attachmentIds;
            this.enchantmentIds = enchantmentIds;
            this.durability = durability;
            this.xSize = xSize;
            this.ySize = ySize;
            this.rotated = rotated;
            this.equipped = equipped;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    [Serializable]
    public class ItemAttributeData
    {
    }

    [Serializable]
    public class ItemAttributeCollectionData
    {
        public ItemAttributeData[] itemAttributes;
    }
}
