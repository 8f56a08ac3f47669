// Stand-in for the game's UI: small alerts and the stash grid, a plain width x height grid of slots.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.UI
{
    public enum UISounds
    {
        Error = 1,
    }

    public class UIManager : StaticInstance<UIManager>
    {
        public InventoryUI InventoryUI = new InventoryUI();

        /// <summary>Every alert shown, newest last.</summary>
        public List<string> alerts = new List<string>();

        public void ShowSmallAlert(string text, float duration, UISounds sound) => alerts.Add(text);
    }

    public class InventoryUI : MonoBehaviour
    {
        public ItemGrid stashGrid = new ItemGrid(10, 6);

        public ItemGrid GetStashItemGrid(string stashIdentifier) => stashGrid;
    }

    public class InventoryItem
    {
        public ItemDefinition itemDefinition;
    }

    public class GridSlot
    {
        public InventoryItem ItemInSlot;
    }

    public class ItemGrid : MonoBehaviour
    {
        private readonly GridSlot[,] slots;

        public ItemGrid(int width, int height)
        {
            slots = new GridSlot[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    slots[x, y] = new GridSlot();
        }

        public GridSlot GetSlotAt(int x, int y)
            => x >= 0 && y >= 0 && x < slots.GetLength(0) && y < slots.GetLength(1) ? slots[x, y] : null;

        /// <summary>The first free place of that size, or (-1, -1).</summary>
        public Vector2Int GetPossibleSpace(Vector2Int size, bool rotate, bool allowSwap, bool ignoreSelf)
        {
            for (int y = 0; y < slots.GetLength(1); y++)
                for (int x = 0; x < slots.GetLength(0); x++)
                    if (IsFree(x, y, size.x, size.y))
                        return new Vector2Int(x, y);
            return new Vector2Int(-1, -1);
        }

        /// <summary>Places the item at its position; its definition is looked up by id.</summary>
        public void AddItem(InventoryData data)
        {
            int x = data.position[0], y = data.position[1];
            if (!IsFree(x, y, data.xSize, data.ySize))
                throw new InvalidOperationException("no room at (" + x + ", " + y + ")");
            var item = new InventoryItem { itemDefinition = AssetAccess.GetAsset(data.id) };
            if (item.itemDefinition == null)
                throw new NullReferenceException("item " + data.id.value + " has no definition");
            for (int dx = 0; dx < data.xSize; dx++)
                for (int dy = 0; dy < data.ySize; dy++)
                    slots[x + dx, y + dy].ItemInSlot = item;
        }

        public void Clear()
        {
            foreach (GridSlot slot in slots)
                slot.ItemInSlot = null;
        }

        private bool IsFree(int x, int y, int width, int height)
        {
            for (int dx = 0; dx < width; dx++)
                for (int dy = 0; dy < height; dy++)
                {
                    GridSlot slot = GetSlotAt(x + dx, y + dy);
                    if (slot == null || slot.ItemInSlot != null)
                        return false;
                }
            return true;
        }
    }
}
