/*
 * Tests the rules beneath the save, text and sprite jobs, each called directly with small
 * hand-made inputs. Live plays this run's key-to-number map. Maps stamped with other numbers play
 * saves from earlier runs, and most save tests hand their results from one piece to the next:
 * records stamped by SaveMap feed NumberResolver and SaveNormalizer. The sprite and text tests
 * check how file names and language-file keys are accepted, turned into paths or game terms, or
 * reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branedor.Sulfur.ContentLib;
using Branedor.Sulfur.ContentLib.Saves;
using Branedor.Sulfur.ContentLib.Texts;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using Xunit;
using static ContentLib.Tests.SaveJobTests;

namespace ContentLib.Tests
{
    /// <summary>The rules the save, text and sprite jobs rest on.</summary>
    public class SaveRuleTests
    {
        /// <summary>
        /// This run's numbers, used as the live map throughout.
        /// </summary>
        private static readonly Dictionary<string, ushort> Live = new Dictionary<string, ushort> { ["m:a"] = 32800, ["m:b"] = 32801 };

        /// <summary>
        /// Records holding only a map stamped from map, with its checksum.
        /// </summary>
        private static SerializableDictionary<string, int> Stamped(Dictionary<string, ushort> map)
        {
            var records = new SerializableDictionary<string, int>();
            SaveMap.Stamp(records, map);
            return records;
        }

        /// <summary>
        /// The contentlib|v1|ext record is tolerated and the other|x record ignored, while a
        /// stamped item record reads back into a number-to-key index.
        /// </summary>
        [Fact]
        public void SaveMap_ReadsOnlyWhatItStampedAndRefusesTheRest()
        {
            var records = Stamped(Live);
            records["contentlib|v1|ext|other"] = 5;
            records["other|x"] = 6;
            SavedMap read = SaveMap.Read(records);
            Assert.Equal(SavedMapStatus.Valid, read.Status);
            Assert.Equal("m:b", read.KeyByNumber[32801]);
            // With no contentlib records, or no records at all, the status is Absent, which is
            // kept apart from a damaged map (Invalid).
            Assert.Equal(SavedMapStatus.Absent, SaveMap.Read(new Dictionary<string, int> { ["other|x"] = 1 }).Status);
            Assert.Equal(SavedMapStatus.Absent, SaveMap.Read(null).Status);

            // Stamps a fresh copy of Live, applies one change, asserts the map is Invalid and
            // returns its problem text.
            string Problem(Action<SerializableDictionary<string, int>> change)
            {
                var damaged = Stamped(Live);
                change(damaged);
                SavedMap map = SaveMap.Read(damaged);
                Assert.Equal(SavedMapStatus.Invalid, map.Status);
                return map.Problem;
            }
            // A record under an unknown version is refused.
            Assert.StartsWith("unknown record 'contentlib|v2|item|m:c'", Problem(r => r["contentlib|v2|item|m:c"] = 32802));
            Assert.StartsWith("record 'contentlib|v1|item|bad' has an invalid key", Problem(r => r["contentlib|v1|item|bad"] = 32802));
            // Clashes are found without regard to case: m:A collides with m:a.
            Assert.Equal("two records name keys that differ only by case ('m:A')", Problem(r => r["contentlib|v1|item|m:A"] = 32802));
            // Numbers must lie in 32768-39999; 40000 is one past the top.
            Assert.Equal("record 'contentlib|v1|item|m:c' holds 40000, outside 32768-39999", Problem(r => r["contentlib|v1|item|m:c"] = 40000));
            // Two keys may not share one number.
            Assert.Equal("number 32800 is mapped to both 'm:a' and 'm:c'", Problem(r => r["contentlib|v1|item|m:c"] = 32800));
            Assert.Equal("the checksum record is missing", Problem(r => r.Remove("contentlib|v1|checksum")));
            // The checksum is compared with what the records give, so changing it alone is caught.
            Assert.StartsWith("the checksum is 1, the records give", Problem(r => r["contentlib|v1|checksum"] = 1));

            // Restamping replaces every item record and the checksum but keeps ext and foreign
            // records. m:a, m:b and m:stale go and m:c comes in.
            records["contentlib|v1|item|m:stale"] = 33000;
            SaveMap.Stamp(records, new Dictionary<string, ushort> { ["m:c"] = 32900 });
            // Ordinal ordering fixes the expected sequence whatever order the dictionary keeps.
            Assert.Equal(new[] { "contentlib|v1|checksum", "contentlib|v1|ext|other", "contentlib|v1|item|m:c", "other|x" },
                records.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <summary>
        /// Saved 33000 is m:a, which is live at 32800, so it maps there. Saved 33001 names m:gone,
        /// which is not live, so it is Missing and quarantined by key. 33002 is in no map, so it is
        /// Unidentified and quarantined by number. 7 lies below the library range, so it is
        /// NotLibrary.
        /// </summary>
        [Fact]
        public void NumberResolver_ResolvesBySavedKey()
        {
            var saved = SaveMap.Read(Stamped(new Dictionary<string, ushort> { ["m:a"] = 33000, ["m:gone"] = 33001 }));
            var resolver = new NumberResolver(saved, Live);
            Resolution mapped = resolver.Resolve(new ItemId(33000));
            Assert.Equal((ResolutionKind.Mapped, (ushort)32800, "m:a"), (mapped.Kind, mapped.Number, mapped.Key));
            Resolution missing = resolver.Resolve(new ItemId(33001));
            Assert.Equal((ResolutionKind.Missing, "contentlib|v1|key|m:gone"), (missing.Kind, missing.QuarantineIdentifier));
            Resolution unknown = resolver.Resolve(new ItemId(33002));
            Assert.Equal((ResolutionKind.Unidentified, "contentlib|v1|unidentified|33002"), (unknown.Kind, unknown.QuarantineIdentifier));
            Assert.Equal(ResolutionKind.NotLibrary, resolver.Resolve(new ItemId(7)).Kind);
            // A map read from records that are not a valid stamp makes the constructor throw.
            Assert.Throws<ArgumentException>(() => new NumberResolver(SaveMap.Read(new Dictionary<string, int> { ["contentlib|x"] = 1 }), Live));
        }

        /// <summary>
        /// The save maps m:a to 33000 and m:b to 33001, and Live moves them to 32800 and 32801.
        /// </summary>
        [Fact]
        public void SaveNormalizer_DropsLostContentOutsideThePlayersHandsAndWritesNothingWhenItThrows()
        {
            // Only m:a is linked to an enchantment, m:fire, so m:b cannot stand in an enchantment
            // list.
            var links = new Dictionary<string, string> { ["m:a"] = "m:fire" };
            var state = new SulfurSaveState
            {
                PLAYER_RECORDS = Stamped(new Dictionary<string, ushort> { ["m:a"] = 33000, ["m:b"] = 33001 }),
                INVENTORY = new List<InventoryData> { null, Held(5, null, new ushort[] { 33000, 33001, 7 }) },
                SHOPKEEPER_INVENTORY = new SerializableDictionary<string, ShopKeeperInventoryData>
                {
                    ["v"] = new ShopKeeperInventoryData { itemsHidden = new List<InventoryData> { Held(33000, new ushort[] { 33005 }) } },
                },
                WEAPON_PRINTER_COUNTER = new SerializableDictionary<ItemId, int> { [new ItemId(33001)] = 2, [new ItemId(4)] = 1 },
            };
            NormalizeReport report = SaveNormalizer.Normalize(state, Live, links);
            // m:b is built but applies no enchantment: it comes off and is stored on its own.
            Assert.Equal(new ushort[] { 32800, 7 }, state.INVENTORY[1].enchantmentIds.Select(e => e.value));
            Assert.Null(state.INVENTORY[0]);
            Assert.Equal("contentlib|v1|key|m:b", Assert.Single(state.STASH["contentlib|quarantine"].list).identifier);
            // Shop stock is outside the player's hands. Its item is renumbered, and the attachment
            // 33005, which no map names, is dropped rather than quarantined.
            InventoryData stock = Assert.Single(state.SHOPKEEPER_INVENTORY["v"].itemsHidden);
            Assert.Equal(32800, stock.id.value);
            Assert.Empty(stock.attachmentIds);
            // Dictionary keys are renumbered too; key 4 is a game number and stays.
            Assert.Equal(new ushort[] { 32801, 4 }, state.WEAPON_PRINTER_COUNTER.Keys.Select(k => k.value));
            // One unbuilt: m:b as an enchantment. One dropped: 33005. Three remapped: the
            // enchantment and the stock item to 32800, and the counter key to 32801.
            Assert.Equal((1, 1, 3), (report.Unbuilt, report.Dropped, report.Remapped));
            // Live numbers count as library numbers too, so the normalized state still reports
            // true while a state with only item 5 does not.
            Assert.False(SaveNormalizer.ContainsLibraryNumbers(new SulfurSaveState { INVENTORY = new List<InventoryData> { Held(5) } }));
            Assert.True(SaveNormalizer.ContainsLibraryNumbers(state));

            // This map lacks its checksum. Normalize throws before changing anything, so the item
            // keeps 33000 and the records are not restamped.
            var invalid = new SulfurSaveState
            {
                PLAYER_RECORDS = new SerializableDictionary<string, int> { ["contentlib|v1|item|m:a"] = 33000 },
                INVENTORY = new List<InventoryData> { Held(33000) },
            };
            Assert.Throws<SaveNormalizeException>(() => SaveNormalizer.Normalize(invalid, Live, links));
            Assert.Equal(33000, invalid.INVENTORY[0].id.value);
            Assert.Single(invalid.PLAYER_RECORDS);
        }

        [Fact]
        public void InsuredHold_ParksLibraryItemsAndPutsThemBack()
        {
            // With no library item insured, Begin returns null and creates no stash.
            var state = new SulfurSaveState { INSURED_ITEMS = new List<InventoryData> { Held(5) } };
            Assert.Null(InsuredHold.Begin(state));
            Assert.Null(state.STASH);

            // A null entry is allowed and keeps its place.
            List<InventoryData> insured = state.INSURED_ITEMS = new List<InventoryData> { Held(5), Held(32800), null };
            var earlier = new SerializableList<InventoryData>(new List<InventoryData> { Held(32801) });
            var stash = new SerializableDictionary<string, SerializableList<InventoryData>> { ["contentlib|insured"] = earlier };
            state.STASH = stash;
            // INSURED_ITEMS is replaced by a list without the library item (null reads as 0
            // below). A new stash list appends 32800 after the earlier 32801.
            InsuredHold.Swap swap = InsuredHold.Begin(state);
            Assert.Equal(new ushort[] { 5, 0 }, state.INSURED_ITEMS.Select(i => i?.id.value ?? 0));
            Assert.Equal(new ushort[] { 32801, 32800 }, state.STASH["contentlib|insured"].list.Select(i => i.id.value));
            // End puts back the very objects that were replaced, the original list and the earlier
            // stash list.
            swap.End();
            Assert.Same(insured, state.INSURED_ITEMS);
            Assert.Same(earlier, state.STASH["contentlib|insured"]);

            // PutBack returns the count of library entries moved back into INSURED_ITEMS (3 + 1 =
            // 4). It hands the identifier-only entry to strays and removes the contentlib|insured
            // key.
            state.STASH["contentlib|insured"] = new SerializableList<InventoryData>(new List<InventoryData> { Held(32800), new InventoryData { identifier = "x" } });
            var strays = new List<InventoryData>();
            Assert.Equal(1, InsuredHold.PutBack(state, strays));
            Assert.Equal(4, state.INSURED_ITEMS.Count);
            Assert.Equal("x", Assert.Single(strays).identifier);
            Assert.False(state.STASH.ContainsKey("contentlib|insured"));
        }

        /// <summary>
        /// Each case is built so an earlier rule decides. Blocked refuses even an empty state. A
        /// fault refuses only a state holding library numbers. A PassedThrough state holding them
        /// passes before the seal and is refused after it. A state with no read status is refused
        /// with a foreign map and stamped with Live's, while a Normalized one is stamped even with
        /// a foreign map.
        /// </summary>
        [Fact]
        public void SaveGuard_DecidesInItsOrderOfPriority()
        {
            var plain = new SulfurSaveState();
            var holding = new SulfurSaveState { INVENTORY = new List<InventoryData> { Held(32800) } };
            var foreignMap = new SulfurSaveState { PLAYER_RECORDS = Stamped(new Dictionary<string, ushort> { ["m:a"] = 33000 }) };
            var sameMap = new SulfurSaveState { PLAYER_RECORDS = Stamped(Live) };
            // Fixes the fault reason, the blocked reason and the live map, and discards the
            // reason.
            WriteDecision Decide(SulfurSaveState state, bool isSealed, bool faulted, SaveStateStatus? status)
                => SaveGuard.DecideWrite(state, isSealed, faulted, "why", status, "blocked why", Live, out _);

            Assert.Equal(WriteDecision.Refuse, Decide(plain, false, false, SaveStateStatus.Blocked));
            Assert.Equal(WriteDecision.Refuse, Decide(holding, true, true, SaveStateStatus.Blocked));
            Assert.Equal(WriteDecision.Pass, Decide(holding, false, false, SaveStateStatus.PassedThrough));
            Assert.Equal(WriteDecision.Refuse, Decide(holding, false, true, SaveStateStatus.Normalized));
            Assert.Equal(WriteDecision.Pass, Decide(plain, true, true, null));
            Assert.Equal(WriteDecision.Refuse, Decide(holding, true, false, SaveStateStatus.PassedThrough));
            Assert.Equal(WriteDecision.Pass, Decide(plain, true, false, SaveStateStatus.PassedThrough));
            Assert.Equal(WriteDecision.Refuse, Decide(foreignMap, true, false, null));
            Assert.Equal(WriteDecision.Stamp, Decide(sameMap, true, false, null));
            Assert.Equal(WriteDecision.Stamp, Decide(foreignMap, true, false, SaveStateStatus.Normalized));
            // For a Blocked state the reason given is the blocked reason, even with no fault
            // reason.
            SaveGuard.DecideWrite(plain, false, false, null, SaveStateStatus.Blocked, "blocked why", Live, out string reason);
            Assert.Equal("blocked why", reason);
        }

        /// <summary>
        /// Only key entries whose key is live and that carry no item number are chosen. The entry
        /// with number 5 is skipped although m:b is live, as are the gone key, the bad key, the
        /// unidentified entry and the null.
        /// </summary>
        [Fact]
        public void StashRestore_SelectsOnlyKeyedEntriesOfLiveContent()
        {
            var quarantine = new List<InventoryData>
            {
                new InventoryData { identifier = "contentlib|v1|key|m:a" },
                new InventoryData { identifier = "contentlib|v1|key|m:gone" },
                new InventoryData { identifier = "contentlib|v1|key|bad key" },
                new InventoryData { identifier = "contentlib|v1|unidentified|33000" },
                new InventoryData { id = new ItemId(5), identifier = "contentlib|v1|key|m:b" },
                null,
            };
            var selected = StashRestore.SelectRestorable(quarantine, Live);
            Assert.Equal("m:a", Assert.Single(selected).Value);
            // Each pair holds the quarantine entry object itself, with its live key as the value.
            Assert.Same(quarantine[0], selected[0].Key);
            Assert.Empty(StashRestore.SelectRestorable(null, Live));
        }

        /// <summary>
        /// A relative name resolves under the plugin folder, with backslashes read as separators. A
        /// name with a folder also yields the bare file name in the folder root.
        /// </summary>
        [Fact]
        public void SpriteCandidates_StayInsideThePluginsFolder()
        {
            string Refused(string directory, string file)
            {
                // A refusal gives null and puts the reason in error.
                Assert.Null(ItemTemplates.SpriteCandidates(directory, file, out string error));
                return error;
            }
            Assert.Equal(new[] { Path.Combine("/p", "Assets", "icon.png"), Path.Combine("/p", "icon.png") },
                ItemTemplates.SpriteCandidates("/p", "Assets\\icon.png", out _));
            Assert.Equal(new[] { Path.Combine("/p", "icon.png") }, ItemTemplates.SpriteCandidates("/p", "icon.png", out _));
            Assert.Equal("the plugin has no folder", Refused(null, "icon.png"));
            Assert.Equal("the file name is empty", Refused("/p", " "));
            Assert.Equal("give a path relative to your plugin's folder", Refused("/p", "/etc/icon.png"));
            // A drive prefix is refused like an absolute path.
            Assert.Equal("give a path relative to your plugin's folder", Refused("/p", "C:icon.png"));
            // Two levels of .. lead above /p, so the path is refused.
            Assert.Equal("the path must stay inside your plugin's folder", Refused("/p", "Assets/../../icon.png"));
        }

        /// <summary>
        /// A file key is kind, content key and part joined by dots. The first and last segments are
        /// taken, so item.my.mod:a.b.description becomes the term my.mod:a.b_description, while an
        /// enchantment name becomes the bare key m:fire.
        /// </summary>
        [Fact]
        public void Texts_MapFileKeysToTermsAndReportFileProblems()
        {
            Assert.Equal("m:a_flavor", TextStore.ItemTerm("m:a", TextKind.Flavor));
            Assert.True(TextStore.EndsWithReservedSuffix("m:a_description"));
            // items is not a kind, so the key is not a content file key.
            Assert.False(TextStore.IsContentFileKey("items.m:a.name"));
            var store = new TextStore();
            store.MergeFile("owner", "en", new Dictionary<string, string>
            {
                ["item.my.mod:a.b.description"] = "dotted",
                ["enchantment.m:fire.name"] = "Fire",
                ["enchantment.m:fire.description"] = "no",
                ["item.m:a"] = "no kind",
                ["item.bad key.name"] = "no key",
            });
            store.SetDirect("m:fire", "en", "Fire!");
            // TakeChanged yields language, term and text once per changed term with its latest
            // value: SetDirect's Fire! replaces the file's Fire. A second call finds nothing new.
            Assert.Equal(new[] { "en|my.mod:a.b_description|dotted", "en|m:fire|Fire!" }, store.TakeChanged().Select(t => string.Join("|", t)));
            Assert.Empty(store.TakeChanged());
            // Rejected keys are logged with the owner, the file and the reason; item.m:a, which
            // has no part, is left out as well.
            Assert.True(TestGame.Logged("Texts of 'owner': 'enchantment.m:fire.description' in en.json is left out: an enchantment has only a name"));
            Assert.True(TestGame.Logged("Texts of 'owner': 'item.bad key.name' in en.json is left out: 'bad key' is not a content key"));

            // A unique temp folder keeps runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "contentlib-langs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The non-string value is reported, while the non-content key other is skipped without
            // a problem.
            File.WriteAllText(Path.Combine(folder, "en.json"), "{ \"item.m:a.name\": \"A\", \"item.m:a.flavor\": [1], \"other\": 2 }");
            // A top-level array is reported as not a JSON object.
            File.WriteAllText(Path.Combine(folder, "de.json"), "[\"item.m:a.name\"]");
            File.WriteAllText(Path.Combine(folder, "app.deps.json"), "{ \"item.m:a.name\": \"no\" }");
            var problems = new List<string>();
            // Read filters keys, passes problems to the callback and returns texts by language. It
            // lists the file names it took as languages, so app.deps.json and the rejected de.json
            // are absent.
            var read = LangFiles.Read(folder, TextStore.IsContentFileKey, problems.Add, out List<string> languages);
            Assert.Equal("A", Assert.Single(Assert.Single(read).Value).Value);
            Assert.Equal(new[] { "en.json" }, languages);
            Assert.Equal(new[] { "'de.json' is not a JSON object", "'item.m:a.flavor' in 'en.json' is not a string" }, problems);
            // A missing folder gives an empty result instead of an exception.
            Assert.Empty(LangFiles.Read(Path.Combine(folder, "missing"), TextStore.IsContentFileKey, problems.Add, out _));
        }
    }
}
