/*
 * Tests the rules under the library's declaring, numbering, building and publishing jobs by
 * calling its rule classes directly, without starting the game. Each rule is fed inputs at and
 * around its limits, and the exact error texts are asserted. Most checks return a pair of success
 * and error, which the Error helper folds to null or the error, so one assert covers both
 * outcomes. Every class gets fresh input except LootRegistry, which keeps what it accepts, so its
 * shop checks depend on their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branedor.Sulfur.ContentLib;
using Branedor.Sulfur.ContentLib.Bootstrap;
using Branedor.Sulfur.ContentLib.Registry;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Xunit;

namespace ContentLib.Tests
{
    /// <summary>The rules the declaring, numbering and building jobs rest on.</summary>
    public class RegistryRuleTests
    {
        private static string Error(Func<string, (bool, string)> check, string input)
        {
            (bool ok, string error) = check(input);
            return ok ? null : error;
        }

        [Fact]
        public void ContentKey_AcceptsOnlyOwnerColonName()
        {
            Func<string, (bool, string)> validate = key => (ContentKey.TryValidate(key, out string e), e);
            Assert.Null(Error(validate, "a:b"));
            Assert.Null(Error(validate, "my.mod:Item_1-x"));
            Assert.Equal("the key is null", Error(validate, null));
            Assert.Equal("the key is empty", Error(validate, ""));
            // The limit is 128 characters: 'a:' plus 127 letters is 129 and fails, plus 126 is 128
            // and passes.
            Assert.StartsWith("the key is 129 characters long", Error(validate, "a:" + new string('b', 127)));
            Assert.Null(Error(validate, "a:" + new string('b', 126)));
            Assert.Equal("the key has more than one ':'", Error(validate, "a:b:c"));
            // Positions count from 0, so the space in 'a b:c' is at 1; a letter such as 'é' is
            // refused as well.
            Assert.StartsWith("the key contains ' ' at position 1", Error(validate, "a b:c"));
            Assert.StartsWith("the key contains 'é'", Error(validate, "a:é"));
            Assert.Equal("the key has no ':' between the owner GUID and the name", Error(validate, "ab"));
            Assert.Equal("the owner GUID before ':' is empty", Error(validate, ":b"));
            Assert.Equal("the name after ':' is empty", Error(validate, "a:"));
        }

        [Fact]
        public void DeclarationSet_RefusesByPhaseKeyFactoryDuplicateCaseAndSuffix()
        {
            var set = new DeclarationSet();
            Func<ItemDefinition> item = () => null;
            Func<string, (bool, string)> declare = key => (set.TryDeclareItem(key, item, out string e), e);
            Assert.Null(Error(declare, "m:sword"));
            // Keys clash without regard to case and across kinds: 'm:SWORD' is refused after
            // 'm:sword', and a recipe key blocks the same item key.
            Assert.Equal("the key is already declared", Error(declare, "m:sword"));
            Assert.Equal("the key differs only by case from the declared key 'm:sword'", Error(declare, "m:SWORD"));
            // Item keys may not end with '_description' or '_flavor', the suffixes that the item's
            // text keys use.
            Assert.StartsWith("an item key cannot end with '_description'", Error(declare, "m:axe_description"));
            Assert.StartsWith("an item key cannot end with '_description' or '_flavor'", Error(declare, "m:axe_flavor"));
            Assert.Equal("the key is empty", Error(declare, ""));
            Assert.False(set.TryDeclareItem("m:axe", null, out string nullFactory));
            Assert.Equal("the factory is null", nullFactory);
            Assert.True(set.TryDeclareRecipe("m:recipe", () => default(RecipeData), out _));
            Assert.Equal("the key is already declared", Error(declare, "m:recipe"));

            // TryBeginBootstrap succeeds only once; after it, declarations are refused, and after
            // Seal with a different error. Seal twice throws.
            Assert.True(set.TryBeginBootstrap());
            Assert.False(set.TryBeginBootstrap());
            Assert.StartsWith("the bootstrap has already started", Error(declare, "m:late"));
            set.Seal();
            Assert.StartsWith("the registry is sealed", Error(declare, "m:late"));
            Assert.Throws<InvalidOperationException>(() => set.Seal());
            Assert.Equal(RegistryPhase.Sealed, set.Phase);
        }

        [Fact]
        public void DeclarationSet_AppliesTheApplyingItemsRules()
        {
            var set = new DeclarationSet();
            Func<EnchantmentDefinition> enchantment = () => null;
            // Gives null when the enchantment is declared, or else the error; 'by' is the key of
            // the item that applies it, which may still be undeclared, like 'm:later'.
            Func<string, string, string> declare = (key, by) => set.TryDeclareEnchantment(key, by, enchantment, out string e) ? null : e;
            Assert.True(set.TryDeclareItem("m:scroll", () => null, out _));
            Assert.True(set.TryDeclareRecipe("m:recipe", () => default(RecipeData), out _));
            Assert.Null(declare("m:fire", "m:scroll"));
            Assert.Null(declare("m:ice", "m:later"));
            // One item applies one enchantment, and applying keys are compared without case, so
            // 'm:LATER' matches the 'm:later' named by 'm:ice'; the self check ignores case too.
            Assert.Equal("item 'm:scroll' already applies enchantment 'm:fire'; one item applies one enchantment", declare("m:frost", "m:scroll"));
            Assert.Equal("item 'm:LATER' already applies enchantment 'm:ice'; one item applies one enchantment", declare("m:frost", "m:LATER"));
            Assert.Equal("an enchantment cannot be applied by its own key", declare("m:self", "M:SELF"));
            Assert.StartsWith("the applying item key is invalid: the key has no ':'", declare("m:frost", "scroll"));
            // The applying key must not name an enchantment or a recipe, nor differ only by case
            // from a declared item.
            Assert.Equal("'m:fire' is an enchantment, not an item", declare("m:frost", "m:fire"));
            Assert.Equal("'m:recipe' is a recipe, not an item", declare("m:frost", "m:recipe"));
            Assert.True(set.TryDeclareItem("m:Sword", () => null, out _));
            Assert.Equal("the applying item key differs only by case from the declared item 'm:Sword'", declare("m:frost", "m:sword"));
            // A key named as an applying item is kept for an item: an enchantment or a recipe may
            // not take it, and an item only with the same letter case.
            Assert.StartsWith("the key is already named as the item that applies enchantment 'm:ice'", declare("m:later", "m:x"));
            Assert.False(set.TryDeclareRecipe("m:later", () => default(RecipeData), out string recipe));
            Assert.StartsWith("the key is already named as the item that applies", recipe);
            Assert.False(set.TryDeclareItem("m:Later", () => null, out string cased));
            Assert.StartsWith("enchantment 'm:ice' names its item with different letter case", cased);
            Assert.True(set.TryDeclareItem("m:later", () => null, out _));
        }

        [Fact]
        public void Numbering_HashesProbesWrapsAndOverflows()
        {
            string Key(int i) => "k:" + i;
            // Slot is where a key lands before probing; ItemCapacity is 7232, as the modulo below
            // shows.
            int Slot(string key) => (int)(Fnv1a.Hash(key) % Numbering.ItemCapacity);
            Assert.Equal(2166136261u, Fnv1a.Hash(""));
            Assert.Equal(0xe40c292cu, Fnv1a.Hash("a"));

            // Two keys on one slot: the later one in ordinal order takes the next slot.
            var bySlot = new Dictionary<int, string>();
            string first = null, second = null;
            // Tries k:0, k:1 and onward until one key lands on a slot already taken, and keeps
            // that pair.
            for (int i = 0; first == null; i++)
            {
                if (bySlot.TryGetValue(Slot(Key(i)), out string other)) { first = other; second = Key(i); }
                else bySlot[Slot(Key(i))] = Key(i);
            }
            // Numbering settles keys in ordinal order whatever the input order, so the smaller key
            // gets its own slot and the other probes on.
            if (string.CompareOrdinal(first, second) > 0) (first, second) = (second, first);
            var numbers = Numbering.NumberItems(new[] { second, first }, out List<string> overflow);
            Assert.Equal(32768 + Slot(first), numbers[first]);
            // Linear probing: with the shared slot at 100, the first key gets 32868 and the second
            // 32869.
            Assert.Equal(32768 + (Slot(first) + 1) % 7232, numbers[second]);
            Assert.Empty(overflow);

            // Two keys on the last slot: the second wraps to the first number.
            var last = Enumerable.Range(0, int.MaxValue).Select(Key).Where(k => Slot(k) == 7231).Take(2).OrderBy(k => k, StringComparer.Ordinal).ToList();
            numbers = Numbering.NumberItems(last, out _);
            // The first gets 32768 + 7231 = 39999; the next slot wraps to 0, so the second gets
            // 32768.
            Assert.Equal(39999, numbers[last[0]]);
            Assert.Equal(32768, numbers[last[1]]);

            // One key more than the range holds overflows.
            numbers = Numbering.NumberItems(Enumerable.Range(0, 7233).Select(Key), out overflow);
            Assert.Equal(7232, numbers.Values.Distinct().Count());
            Assert.Single(overflow);
            // The same key twice throws instead of being numbered twice.
            Assert.Throws<ArgumentException>(() => Numbering.NumberItems(new[] { "a:b", "a:b" }, out _));

            var enchantments = Numbering.NumberEnchantments(new[] { "m:c", "m:a", "m:b" });
            // Enchantments are sorted ordinally and take the top numbers below 500: three keys get
            // 497 to 499, the last key 499. 500 keys would need 0 as well and throw.
            Assert.Equal(new ushort[] { 497, 498, 499 }, new[] { "m:a", "m:b", "m:c" }.Select(k => enchantments[k]));
            Assert.Throws<ArgumentException>(() => Numbering.NumberEnchantments(Enumerable.Range(0, 500).Select(Key)));
        }

        /// <summary>
        /// A valid craftable Standard recipe making one of product from the given item and quantity
        /// pairs; each test then spoils one field.
        /// </summary>
        private static RecipeData Recipe(ushort product, params (ushort item, int quantity)[] ingredients) => new RecipeData
        {
            createsItem = new ItemId(product), quantityCreated = 1, canBeCrafted = true, type = RecipeData.Types.Standard,
            itemsNeeded = ingredients.Select(i => new IngredientDefinition { item = new ItemId(i.item), quantity = i.quantity }).ToList(),
        };

        [Fact]
        public void RecipeRules_ValidateInOrderAndSign()
        {
            // Any id below 100 counts as an item of the game, so 100 and 200 are not.
            Func<RecipeData, string> validate = r => RecipeRules.TryValidate(r, id => id.value < 100, out string e) ? null : e;
            Assert.Null(validate(Recipe(1, (2, 1))));
            Assert.Equal("createsItem is not set", validate(Recipe(0, (2, 1))));
            Assert.Equal("createsItem (100) is not an item of this game", validate(Recipe(100, (2, 1))));
            RecipeData many = Recipe(1, (2, 1));
            many.quantityCreated = 10;
            Assert.Equal("quantityCreated is 10; it must be 1 to 9", validate(many));
            Assert.Equal("itemsNeeded is empty", validate(Recipe(1)));
            Assert.Equal("an ingredient has no item", validate(Recipe(1, (0, 1))));
            Assert.Equal("ingredient 200 is not an item of this game", validate(Recipe(1, (200, 1))));
            Assert.Equal("ingredient 2 has quantity 0; it must be at least 1", validate(Recipe(1, (2, 0))));
            // An ingredient listed twice is refused, and a type value outside the enum is named by
            // its number.
            Assert.StartsWith("ingredient 2 is listed twice", validate(Recipe(1, (2, 1), (2, 1))));
            RecipeData odd = Recipe(1, (2, 1));
            odd.type = (RecipeData.Types)7;
            Assert.Equal("type is 7, which is not a recipe type of this game", validate(odd));

            // The signature names the type, c for Standard or e for Enchantment, and lists each
            // ingredient as item x quantity by ascending id, numerically so 9 comes before 12; the
            // product is left out, so equal signatures mean the same items needed.
            Assert.Equal("c:9x2,12x1", RecipeRules.Signature(Recipe(1, (12, 1), (9, 2))));
            RecipeData enchanting = Recipe(1, (9, 2));
            enchanting.type = RecipeData.Types.Enchantment;
            Assert.Equal("e:9x2", RecipeRules.Signature(enchanting));
        }

        [Fact]
        public void RecipeBuilder_AcceptsValidNamedRecipesAndNumbersAfterTheGames()
        {
            RecipeData vanilla = Recipe(1, (5, 1));
            vanilla.id = new RecipeId(1);
            vanilla.name = "vanilla";
            RecipeData uncraftable = Recipe(1, (6, 1));
            uncraftable.canBeCrafted = false;
            var errors = new List<string>();
            var warnings = new List<string>();
            var returned = new[]
            {
                new KeyValuePair<string, RecipeData>("m:same", Recipe(1, (5, 1))),
                new KeyValuePair<string, RecipeData>("m:invalid", Recipe(0, (5, 1))),
                new KeyValuePair<string, RecipeData>("m:nameless", Recipe(2, (5, 1))),
                new KeyValuePair<string, RecipeData>("m:uncraftable", uncraftable),
                new KeyValuePair<string, RecipeData>("m:throws", Recipe(3, (5, 1))),
            };
            // The game's recipes, a test that every id is an item, and a displayName test where id
            // 1 has a name, id 3 throws and every other id has none.
            var accepted = RecipeBuilder.Accept(returned, new[] { vanilla }, id => true,
                id => id.value == 3 ? throw new InvalidOperationException("boom") : id.value == 1,
                errors.Add, warnings.Add);
            // Only 'm:same' and 'm:uncraftable' pass: 'm:invalid' fails validation, the product 2
            // of 'm:nameless' has no name, and the throwing check refuses 'm:throws'. The two
            // accepted ones are still warned about: one repeats the vanilla signature, one cannot
            // be crafted.
            Assert.Equal(new[] { "m:same", "m:uncraftable" }, accepted.Select(a => a.Key));
            Assert.Equal(3, errors.Count);
            Assert.Contains("Recipe 'm:nameless' was not built: the item it creates has no displayName.", errors);
            Assert.Contains(errors, e => e.StartsWith("Recipe 'm:throws' was not built: checking it threw"));
            Assert.Contains("Recipe 'm:same' needs exactly the same items as recipe 'vanilla'; from a crafting grid the game crafts only one of the two.", warnings);
            Assert.Contains("Recipe 'm:uncraftable' has canBeCrafted = false: no station will craft it.", warnings);

            // The game's entries keep their ids, even the repeated 1; appended recipes get their
            // index plus one, 3 and 4, and take their keys as names.
            RecipeData[] list = RecipeBuilder.Append(new[] { vanilla, vanilla }, accepted, out string error);
            Assert.Null(error);
            Assert.Equal(new ushort[] { 1, 1, 3, 4 }, list.Select(r => r.id.value));
            Assert.Equal("m:uncraftable", list[3].name);
            // With 65530 places taken, six more would make 65536, giving the last one id 65536
            // under index plus one, past ushort's 65535; Append returns null with the error.
            Assert.Null(RecipeBuilder.Append(new RecipeData[65530], Enumerable.Repeat(accepted[0], 6).ToList(), out error));
            Assert.StartsWith("the recipe list already has 65530 places", error);
        }

        [Fact]
        public void LootRegistry_ChecksItsArguments()
        {
            Func<string, LootTableKind, int, string> loot = (key, table, weight) => LootRegistry.TryAddLoot(key, table, weight, null, out string e) ? null : e;
            // Arguments are checked in turn: key form, a known table kind, then a weight of 1 to
            // 10000.
            Assert.Equal("the key has no ':' between the owner GUID and the name", loot("blade", LootTableKind.Scrolls, 1));
            Assert.Equal("there is no loot table 99", loot("m:blade", (LootTableKind)99, 1));
            Assert.Equal("the weight is 0; it must be 1 to 10000", loot("m:blade", LootTableKind.Scrolls, 0));
            Assert.Equal("the weight is 10001; it must be 1 to 10000", loot("m:blade", LootTableKind.Scrolls, 10001));
            // Only region kinds map to a game table name; others give null.
            Assert.Equal("LooseLoot_SingleRecipes_Fortress", LootRegistry.RegionTableName(LootTableKind.RecipePagesFortress));
            Assert.Null(LootRegistry.RegionTableName(LootTableKind.Valuables));

            Func<string, int, bool, string> shop = (vendor, weight, always) => LootRegistry.TryAddShop("rules.mod:blade", vendor, weight, always, null, out string e) ? null : e;
            Assert.Equal("no vendor was named", shop("", 1, false));
            Assert.Equal("the weight is 1001; it must be 1 to 1000", shop("Rules_Vendor", 1001, false));
            // Weight 0 passes with always set, though 1001 fails without it.
            Assert.Null(shop("Rules_Vendor", 0, true));
            Assert.Equal("the item is already added to vendor 'Rules_Vendor'", shop("Rules_Vendor", 5, false));
            // Vendor names are compared with case, so 'rules_vendor' is another vendor and takes
            // the same item.
            Assert.Null(shop("rules_vendor", 5, false));
        }

        [Fact]
        public void OnceSignal_RunsEachHandlerOnceAndLateOnesAtOnce()
        {
            var errors = new List<Exception>();
            var signal = new OnceSignal(errors.Add);
            var calls = new List<string>();
            Action a = () => calls.Add("a"), b = () => calls.Add("b");
            signal.Add(a);
            // a is added twice and removed once, so one copy stays and runs once.
            signal.Add(a);
            signal.Add(b);
            signal.Remove(a);
            signal.Add(() => throw new InvalidOperationException("handler broke"));
            signal.Add(() => signal.Add(() => calls.Add("added while raising")));
            // The throwing handler goes to the error sink and the rest still run; the handler
            // added during Raise runs in it, and a second Raise runs nothing.
            signal.Raise();
            signal.Raise();
            Assert.Equal(new[] { "a", "b", "added while raising" }, calls);
            Assert.Equal("handler broke", Assert.Single(errors).Message);
            // After raising, Add runs the handler at once.
            signal.Add(b);
            Assert.Equal("b", calls.Last());
            Assert.True(signal.Raised);
        }

        [Fact]
        public void IntegrityScan_ReadsWindowsOfTheRawLists()
        {
            var list = new List<string>(new string[40]);
            // Index i holds id i + 1, so the list has ids 5, 10 and 20 and nulls elsewhere.
            list[4] = "id5";
            list[9] = "id10";
            list[19] = "id20";
            // The upper bound is exclusive: 6 to 21 finds 10 and 20, 6 to 20 only 10. A null list
            // gives nothing.
            Assert.Equal(new[] { 10, 20 }, IntegrityScan.OccupiedIds(list, 6, 21));
            Assert.Equal(new[] { 10 }, IntegrityScan.OccupiedIds(list, 6, 20));
            Assert.Empty(IntegrityScan.OccupiedIds<string>(null, 1, 10));
            // HighestListedId also stops before its limit: 20 under 500, 10 under 20, 0 for an
            // empty list.
            Assert.Equal(20, IntegrityScan.HighestListedId(list, 500));
            Assert.Equal(10, IntegrityScan.HighestListedId(list, 20));
            Assert.Equal(0, IntegrityScan.HighestListedId(new List<string>(), 500));
            // FirstAndLastIds gives the lowest and highest id in the window, one value when only
            // one id is there.
            Assert.Equal(new[] { 5, 20 }, IntegrityScan.FirstAndLastIds(list, 1, 41));
            Assert.Equal(new[] { 10 }, IntegrityScan.FirstAndLastIds(list, 6, 11));
            var ids = new List<ItemDefinition> { new ItemDefinition { id = new ItemId(1) }, null, new ItemDefinition { id = new ItemId(33000) } };
            // Null entries are skipped; the 33000 definition is reported as 3, its place counted
            // from 1, not its id.
            Assert.Equal(new[] { 3 }, IntegrityScan.ListedIdsInRange(ids, d => d.id.value, 32768, 40000));
        }

        [Fact]
        public void IndexerPatchAudit_WarnsOfPrefixesAndFailsOtherPatches()
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            // The library's own prefix and postfix raise nothing, nor does a prefix from
            // com.customitemframework; another mod's prefix is a warning and any transpiler an
            // error.
            IndexerPatchAudit.Classify("get_Item", new[]
            {
                new KeyValuePair<string, string>("prefix", "branedor.sulfur.contentlib"),
                new KeyValuePair<string, string>("postfix", "branedor.sulfur.contentlib"),
                new KeyValuePair<string, string>("prefix", "com.customitemframework"),
                new KeyValuePair<string, string>("prefix", "other.mod"),
                new KeyValuePair<string, string>("transpiler", "com.customitemframework"),
            }, errors, warnings);
            Assert.Equal("'other.mod' has a prefix on get_Item; inside the library's range its result is replaced by the library's", Assert.Single(warnings));
            Assert.Equal("'com.customitemframework' has a transpiler on get_Item, which can override the library's result", Assert.Single(errors));
        }

        [Fact]
        public void ContentDigest_HasItsFormAndFollowsTheMapAndLinks()
        {
            var items = new Dictionary<string, ushort> { ["m:a"] = 32768, ["m:b"] = 32769 };
            var links = new Dictionary<string, string> { ["m:a"] = "m:fire" };
            string digest = ContentDigest.Compute(items, links);
            Assert.Matches("^v1\\.[0-9a-f]{40}$", digest);
            // The digest ignores the order of the map but changes with any number, with a link
            // dropped, or with a link moved to another item.
            Assert.Equal(digest, ContentDigest.Compute(items.Reverse(), links));
            Assert.NotEqual(digest, ContentDigest.Compute(new Dictionary<string, ushort> { ["m:a"] = 32768, ["m:b"] = 32770 }, links));
            Assert.NotEqual(digest, ContentDigest.Compute(items, new Dictionary<string, string>()));
            Assert.NotEqual(digest, ContentDigest.Compute(items, new Dictionary<string, string> { ["m:b"] = "m:fire" }));
            // An empty map writes just a count line of 0.
            Assert.Equal("0\n", System.Text.Encoding.UTF8.GetString(ContentMapText.Utf8(new KeyValuePair<string, ushort>[0])));

            var tables = new ContentTables(0);
            // A fault is reported even in the Open phase; an unsealed phase and missing tables
            // throw too, and sealed empty tables give the digest of two empty maps.
            Assert.Contains("faulted", Assert.Throws<InvalidOperationException>(() => ContentDigest.For(RegistryPhase.Open, true, tables)).Message);
            Assert.Contains("not sealed", Assert.Throws<InvalidOperationException>(() => ContentDigest.For(RegistryPhase.Bootstrapping, false, tables)).Message);
            Assert.Contains("not published", Assert.Throws<InvalidOperationException>(() => ContentDigest.For(RegistryPhase.Sealed, false, null)).Message);
            Assert.Equal(ContentDigest.Compute(new Dictionary<string, ushort>(), new Dictionary<string, string>()),
                ContentDigest.For(RegistryPhase.Sealed, false, tables));
        }
    }
}
