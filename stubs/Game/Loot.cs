// Stand-in for the game's loot tables and draw, shopkeepers, developer spawn menu and player progress.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    [Serializable]
    public class LootEntry
    {
        public ItemDefinition lootItem;
        public int lootWeight;
    }

    public class LootTable : ScriptableObject
    {
        public List<LootEntry> entries = new List<LootEntry>();

        public bool ContainsItem(ItemDefinition item) => entries.Exists(e => e.lootItem == item);

        public void AddEntry(ItemDefinition item, int weight) => entries.Add(new LootEntry { lootItem = item, lootWeight = weight });

        /// <summary>Copies the other table's entries into this one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEntriesFrom(LootTable table)
        {
            foreach (LootEntry entry in table.entries)
                entries.Add(new LootEntry { lootItem = entry.lootItem, lootWeight = entry.lootWeight });
        }
    }

    public sealed class LootSettings
    {
        public LootTable enchantmentLootTable;
        public LootTable enchantmentOilLootTable;
        public LootTable attachmentLootTable;
        public LootTable gadgetLootTable;
        public LootTable valuablesLootTable;
    }

    public static class LootManager
    {
        private static readonly System.Random Random = new System.Random();

        /// <summary>Draws <paramref name="count"/> items by weight from the table's entries.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDefinition> SelectItemsFromTable(LootTable lootTable, int count)
        {
            var drawn = new List<ItemDefinition>();
            int total = 0;
            foreach (LootEntry entry in lootTable.entries)
                total += entry.lootWeight;
            for (int i = 0; i < count && total > 0; i++)
            {
                int roll = Random.Next(total);
                foreach (LootEntry entry in lootTable.entries)
                {
                    roll -= entry.lootWeight;
                    if (roll < 0)
                    {
                        drawn.Add(entry.lootItem);
                        break;
                    }
                }
            }
            return drawn;
        }
    }

    public sealed class VendorEntry
    {
        public ItemDefinition vendorItem;
        public int lootWeight;
    }

    public sealed class VendorTable
    {
        public List<ItemDefinition> alwaysAvailable = new List<ItemDefinition>();
        public List<VendorEntry> sometimesAvailable = new List<VendorEntry>();
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public class Npc : MonoBehaviour
    {
        public string UnitIdentifier;
    }

    public class ShopKeeper : MonoBehaviour
    {
        public Npc Npc;
        public VendorTable vendorTable = new VendorTable();

        /// <summary>A fresh table on each read, from the shopkeeper's own.</summary>
        public VendorTable VendorTableWithExpansions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new VendorTable
            {
                alwaysAvailable = new List<ItemDefinition>(vendorTable.alwaysAvailable),
                sometimesAvailable = new List<VendorEntry>(vendorTable.sometimesAvailable),
            };
        }
    }

    [Serializable]
    public class ShopKeeperInventoryData
    {
        public List<InventoryData> items;
        public List<InventoryData> itemsHidden;
    }
}

namespace PerfectRandom.Sulfur.Core.DevTools
{
    public class DevToolsManager : MonoBehaviour
    {
        private readonly Dictionary<string, Dictionary<ItemId, ItemDefinition>> itemListsByCategory =
            new Dictionary<string, Dictionary<ItemId, ItemDefinition>>();

        public IReadOnlyDictionary<string, Dictionary<ItemId, ItemDefinition>> ItemListsByCategory => itemListsByCategory;

        /// <summary>Lists every item of the database under the "Items" category.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateSpawnMenuItems()
        {
            if (!itemListsByCategory.TryGetValue("Items", out Dictionary<ItemId, ItemDefinition> items))
                itemListsByCategory["Items"] = items = new Dictionary<ItemId, ItemDefinition>();
            foreach (ItemDefinition item in AsyncAssetLoading.Instance.itemDatabase.GetRawList())
                if (item != null)
                    items[item.id] = item;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.DataStorage
{
    public class PlayerProgress
    {
        public HashSet<string> learnedRecipes = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsRecipeLearned(string recipeName) => learnedRecipes.Contains(recipeName);
    }
}
