// Stand-in for the game's save state and its save files: one JSON file a slot in the folder the host names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;

namespace PerfectRandom.Sulfur.Core
{
    public enum LoadResults
    {
        Success,
        NotFound,
        Corrupt,
    }

    public enum SaveResults
    {
        Success,
        Error,
    }

    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    [Serializable]
    public class SerializableList<T>
    {
        public List<T> list;

        public SerializableList()
        {
        }

        public SerializableList(List<T> list)
        {
            this.list = list;
        }
    }

    [Serializable]
    public class QuestRequirement
    {
        public ItemId ItemId;
    }

    [Serializable]
    public class SulfurSaveState
    {
        /// <summary>The save the game is playing on.</summary>
        public static SulfurSaveState active;

        /// <summary>Where the save files are; the host names it.</summary>
        public static string SaveFolder = "saves";

        [JsonIgnore] public LoadResults loadResult;
        public int slotIndex;
        public SerializableDictionary<string, int> PLAYER_RECORDS;
        public List<InventoryData> INVENTORY;
        public List<InventoryData> INSURED_ITEMS;
        public SerializableDictionary<string, SerializableList<InventoryData>> STASH;
        public SerializableDictionary<string, ShopKeeperInventoryData> SHOPKEEPER_INVENTORY;
        public List<ItemId> SACRIFICED_WEAPONS;
        public SerializableDictionary<ItemId, int> WEAPON_PRINTER_COUNTER;
        public SerializableDictionary<string, SerializableList<QuestRequirement>> QUESTGIVER_CURRENT_QUEST;

        public static string PathOf(int slot, bool backup)
            => Path.Combine(SaveFolder, "slot" + slot + (backup ? ".backup" : string.Empty) + ".json");

        /// <summary>Yields the state read from the slot's file.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator<SulfurSaveState> ReadFromDisk(int slot, bool backup)
        {
            string path = PathOf(slot, backup);
            SulfurSaveState state;
            if (!File.Exists(path))
                state = new SulfurSaveState { loadResult = LoadResults.NotFound };
            else
            {
                try
                {
                    state = JsonConvert.DeserializeObject<SulfurSaveState>(File.ReadAllText(path));
                    state.loadResult = LoadResults.Success;
                }
                catch (JsonException)
                {
                    state = new SulfurSaveState { loadResult = LoadResults.Corrupt };
                }
            }
            state.slotIndex = slot;
            yield return state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteToDisk(SulfurSaveState data, Action<SaveResults> onCompleted)
        {
            SaveResults result = Write(data, PathOf(data.slotIndex, false));
            onCompleted?.Invoke(result);
        }

        /// <summary>Writes the active state as its slot's backup.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveBackupOfActive(Action<SaveResults> onCompleted)
        {
            SaveResults result = Write(active, PathOf(active.slotIndex, true));
            onCompleted?.Invoke(result);
        }

        private static SaveResults Write(SulfurSaveState state, string path)
        {
            Directory.CreateDirectory(SaveFolder);
            File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
            return SaveResults.Success;
        }
    }

    public class GameManager : StaticInstance<GameManager>
    {
        /// <summary>Shows a stash section of the active save in its grid; an empty identifier is the main "Stash".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStashData(string stashIdentifier)
        {
            string section = string.IsNullOrEmpty(stashIdentifier) ? "Stash" : stashIdentifier;
            ItemGrid grid = UIManager.Instance.InventoryUI.GetStashItemGrid(stashIdentifier);
            grid.Clear();
            if (SulfurSaveState.active?.STASH != null && SulfurSaveState.active.STASH.TryGetValue(section, out SerializableList<InventoryData> items))
                foreach (InventoryData item in items.list)
                    grid.AddItem(item);
        }
    }
}
