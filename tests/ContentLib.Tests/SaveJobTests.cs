/*
 * Drives whole save jobs through the game's own paths. A raw file written in another run's
 * numbering is read back and must come out rebased. Content that is gone must be quarantined when
 * the player holds it and dropped elsewhere. The stash load must then restore every quarantined
 * key that now resolves. The second test writes saves and checks that the map is stamped, that
 * insured library items are parked, and that early, foreign-mapped or blocked states are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branedor.Sulfur.ContentLib.Saves;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using Xunit;
using static ContentLib.Tests.TestGame;

namespace ContentLib.Tests
{
    /// <summary>The save jobs, through the game's own read, write, backup and stash load.</summary>
    public class SaveJobTests
    {
        /// <summary>
        /// Item numbers as another run gave them. test.mod:gone has no item in this run, so it
        /// drives the lost-content path; the other two must be renumbered to this run's numbers.
        /// </summary>
        private static readonly Dictionary<string, ushort> OtherRun =
            new Dictionary<string, ushort> { ["test.mod:blade"] = 33001, ["test.mod:gone"] = 33002, ["test.mod:scroll"] = 33003 };

        /// <summary>
        /// xUnit builds a new instance for each test, so TestGame.Start runs before every test.
        /// </summary>
        public SaveJobTests() => Start();

        /// <summary>
        /// Builds a one-count inventory entry for item number id; null attachment or enchantment
        /// lists become empty arrays. SaveRuleTests uses it as well.
        /// </summary>
        internal static InventoryData Held(ushort id, ushort[] attachments = null, ushort[] enchantments = null)
            => new InventoryData(new ItemId(id), 0, 0, 1, 0, CaliberTypes.None, null,
                (attachments ?? new ushort[0]).Select(a => new ItemId(a)).ToArray(),
                (enchantments ?? new ushort[0]).Select(e => new ItemId(e)).ToArray(), 0, 1, 1, false, false);

        /// <summary>
        /// Writes the state as raw JSON straight to the slot's file or backup path, so no stamping
        /// or write guard runs.
        /// </summary>
        private static void WriteFile(SulfurSaveState state, bool backup = false)
        {
            // WriteAllText fails when the folder is missing; CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(SulfurSaveState.SaveFolder);
            File.WriteAllText(SulfurSaveState.PathOf(state.slotIndex, backup), JsonConvert.SerializeObject(state));
        }

        /// <summary>
        /// Records holding a foreign entry plus a map stamped from map, so reading and restamping
        /// can be seen to leave other owners' records alone.
        /// </summary>
        private static SerializableDictionary<string, int> Records(Dictionary<string, ushort> map)
        {
            var records = new SerializableDictionary<string, int> { ["other.mod|setting"] = 1 };
            SaveMap.Stamp(records, map);
            return records;
        }

        /// <summary>
        /// The slot-1 file holds a blade at 33001 and a gone item at 33002 carrying a blade
        /// attachment and a scroll enchantment. It also refers to the gone item in shop stock,
        /// sacrifices, the printer counter and a quest, and has two entries already in quarantine.
        /// </summary>
        [Fact]
        public void SaveRead_RebasesQuarantinesAndDropsLostContent_ThenTheStashLoadRestores()
        {
            // This run's numbers for the two keys that the stash load should bring back.
            ushort blade = Item("test.mod:blade").id.value, scroll = Item("test.mod:scroll").id.value;
            WriteFile(new SulfurSaveState
            {
                slotIndex = 1,
                PLAYER_RECORDS = Records(OtherRun),
                INVENTORY = new List<InventoryData> { Held(33001), Held(33002, new ushort[] { 33001 }, new ushort[] { 33003 }) },
                SHOPKEEPER_INVENTORY = new SerializableDictionary<string, ShopKeeperInventoryData>
                {
                    ["Vendor_A"] = new ShopKeeperInventoryData { items = new List<InventoryData> { Held(33002), Held(1) } },
                },
                SACRIFICED_WEAPONS = new List<ItemId> { new ItemId(33002), new ItemId(1) },
                WEAPON_PRINTER_COUNTER = new SerializableDictionary<ItemId, int> { [new ItemId(33002)] = 3 },
                QUESTGIVER_CURRENT_QUEST = new SerializableDictionary<string, SerializableList<QuestRequirement>>
                {
                    ["lost"] = new SerializableList<QuestRequirement>(new List<QuestRequirement> { new QuestRequirement { ItemId = new ItemId(33002) } }),
                    ["kept"] = new SerializableList<QuestRequirement>(new List<QuestRequirement> { new QuestRequirement { ItemId = new ItemId(33001) } }),
                },
                STASH = new SerializableDictionary<string, SerializableList<InventoryData>>
                {
                    ["contentlib|quarantine"] = new SerializableList<InventoryData>(new List<InventoryData>
                    {
                        new InventoryData { identifier = "contentlib|v1|key|test.mod:blade" },
                        new InventoryData { identifier = "contentlib|v1|unidentified|33500" },
                    }),
                },
            });

            // Reading through the game normalizes on load; the checks below cover each part of the
            // save it touched.
            SulfurSaveState state = Read(1, false);

            Assert.Equal(blade, Assert.Single(state.INVENTORY).id.value);
            List<InventoryData> quarantine = state.STASH["contentlib|quarantine"].list;
            // The two entries already there come first. Then come the parts taken off the lost
            // item (attachment, then enchantment), and last the lost item itself.
            Assert.Equal(new[] { "contentlib|v1|key|test.mod:blade", "contentlib|v1|unidentified|33500", "contentlib|v1|key|test.mod:blade",
                "contentlib|v1|key|test.mod:scroll", "contentlib|v1|key|test.mod:gone" }, quarantine.Select(q => q.identifier));
            // Quarantined entries are held by identifier alone, none with a valid item id.
            Assert.All(quarantine, q => Assert.False(q.id.IsValid));
            // The lost item is stored bare, because its attachment became an entry of its own.
            Assert.Empty(quarantine[4].attachmentIds);
            // Outside the player's hands lost content is dropped, not quarantined: only number 1
            // stays in stock and sacrifices, and the printer counter empties.
            Assert.Equal(1, Assert.Single(state.SHOPKEEPER_INVENTORY["Vendor_A"].items).id.value);
            Assert.Equal(new[] { new ItemId(1) }, state.SACRIFICED_WEAPONS);
            Assert.Empty(state.WEAPON_PRINTER_COUNTER);
            // The quest asking for the lost item is removed; the other keeps its requirement,
            // renumbered to the live blade.
            Assert.Equal(blade, Assert.Single(state.QUESTGIVER_CURRENT_QUEST).Value.list[0].ItemId.value);
            Assert.Equal(blade, state.PLAYER_RECORDS["contentlib|v1|item|test.mod:blade"]);
            Assert.Equal(1, state.PLAYER_RECORDS["other.mod|setting"]);

            // The stash load works on the active save, so the normalized state is made active
            // first.
            SulfurSaveState.active = state;
            GameManager.Instance.LoadStashData(string.Empty);

            // Key entries whose content is live come back as items in quarantine order. The
            // unidentified number and the gone key stay behind.
            Assert.Equal(new ushort[] { blade, blade, scroll }, state.STASH["Stash"].list.Select(i => i.id.value));
            Assert.Equal(new[] { "contentlib|v1|unidentified|33500", "contentlib|v1|key|test.mod:gone" },
                state.STASH["contentlib|quarantine"].list.Select(q => q.identifier));
            // The third restored item, the scroll, is also placed in the stash grid at slot (2,
            // 0).
            Assert.Same(Item("test.mod:scroll"), UI.InventoryUI.stashGrid.GetSlotAt(2, 0).ItemInSlot.itemDefinition);
            Assert.True(Logged("Quarantine: restored 3 item(s) to the stash"));
        }

        /// <summary>
        /// Checks the written file and the caller's state separately, then three kinds of refusal.
        /// </summary>
        [Fact]
        public void SaveWrite_StampsAndParksInsuredItems_AndRefusesUnsafeStates()
        {
            ushort blade = Item("test.mod:blade").id.value;
            // One library item and one game item (number 1) are insured.
            var state = new SulfurSaveState { slotIndex = 3, INSURED_ITEMS = new List<InventoryData> { Held(blade), Held(1) } };
            SaveResults? result = null;
            SulfurSaveState.WriteToDisk(state, r => result = r);
            Assert.Equal(SaveResults.Success, result);
            // Parsed as raw JSON so the file, not the state in memory, is checked.
            JObject file = JObject.Parse(File.ReadAllText(SulfurSaveState.PathOf(3, false)));
            Assert.Equal(blade, (int)file["PLAYER_RECORDS"]["contentlib|v1|item|test.mod:blade"]);
            Assert.Equal(1, (int)Assert.Single(file["INSURED_ITEMS"])["id"]);
            // In the file the library item sits in a contentlib|insured stash list instead of
            // INSURED_ITEMS.
            Assert.Equal(blade, (int)file["STASH"]["contentlib|insured"]["list"][0]["id"]);
            // The parking is undone after writing: the caller keeps both insured items and gains
            // no stash.
            Assert.Equal(2, state.INSURED_ITEMS.Count);
            Assert.Null(state.STASH);

            // Read before the seal, and has gained a library item since.
            ReadBeforeSeal.INVENTORY = new List<InventoryData> { Held(blade) };
            // Counted first, so exactly one new alert shows the refusal was reported.
            int alerts = UI.alerts.Count;
            SulfurSaveState.WriteToDisk(ReadBeforeSeal, r => result = r);
            Assert.Equal(SaveResults.Error, result);
            Assert.Equal(alerts + 1, UI.alerts.Count);
            Assert.True(Logged("Save write for slot 9 blocked (1 so far): it was read before the library was ready"));
            // The slot-9 file on disk must not have received the new inventory.
            Assert.DoesNotContain("INVENTORY\": [", File.ReadAllText(SulfurSaveState.PathOf(9, false)));

            // Never read, and carries another run's map.
            SulfurSaveState.WriteToDisk(new SulfurSaveState { slotIndex = 4, PLAYER_RECORDS = Records(OtherRun) }, r => result = r);
            // A state never read from disk whose map differs from this run's is refused, and no
            // file is created.
            Assert.Equal(SaveResults.Error, result);
            Assert.False(File.Exists(SulfurSaveState.PathOf(4, false)));

            // An invalid map blocks the save for the session.
            WriteFile(new SulfurSaveState { slotIndex = 2, PLAYER_RECORDS = new SerializableDictionary<string, int> { ["contentlib|v1|item|test.mod:blade"] = 33001 } });
            SulfurSaveState blocked = Read(2, false);
            // The read does not throw; it logs the problem and leaves the slot blocked.
            Assert.True(Logged("SAVE PROTECTED: slot 2 could not be normalized: the save's content map is invalid: the checksum record is missing"));
            // Blocked while it is not the active save: its write is refused all the same.
            SulfurSaveState.WriteToDisk(blocked, r => result = r);
            Assert.Equal(SaveResults.Error, result);
            // Making the blocked state active changes nothing: its backup is refused too and no
            // backup file appears.
            SulfurSaveState.active = blocked;
            SulfurSaveState.SaveBackupOfActive(r => result = r);
            Assert.Equal(SaveResults.Error, result);
            Assert.False(File.Exists(SulfurSaveState.PathOf(2, true)));
        }
    }
}
