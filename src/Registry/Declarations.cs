using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.ContentLib.Texts;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // A declared item. Declare only stores the factory; the definition is built later.
    internal sealed class ItemDeclaration
    {
        /// <summary>
        /// This class does no validation. DeclarationSet checks the key and factory before
        /// constructing it.
        /// </summary>
        internal ItemDeclaration(string key, Func<ItemDefinition> factory)
        {
            Key = key;
            Factory = factory;
        }

        internal string Key { get; private set; }
        internal Func<ItemDefinition> Factory { get; private set; }
    }

    // A declared enchantment: its key, the key of the item that applies it, and the factory of its definition.
    internal sealed class EnchantmentDeclaration
    {
        internal EnchantmentDeclaration(string key, string appliedByItemKey, Func<EnchantmentDefinition> factory)
        {
            Key = key;
            AppliedByItemKey = appliedByItemKey;
            Factory = factory;
        }

        internal string Key { get; private set; }
        // The key of the item that applies this enchantment.
        internal string AppliedByItemKey { get; private set; }
        internal Func<EnchantmentDefinition> Factory { get; private set; }
    }

    // A declared recipe: it has no number of its own; the declaration key identifies it.
    internal sealed class RecipeDeclaration
    {
        internal RecipeDeclaration(string key, Func<RecipeData> factory, bool knownFromStart)
        {
            Key = key;
            Factory = factory;
            KnownFromStart = knownFromStart;
        }

        internal string Key { get; private set; }
        // True for a recipe declared as known from the start.
        internal bool KnownFromStart { get; private set; }
        internal Func<RecipeData> Factory { get; private set; }
    }

    // The item, enchantment and recipe declaration sets plus the registry phase. The TryDeclare* methods are the only
    // mutators and validate in order: phase, key syntax, factory, duplicate (an item declaration additionally refuses
    // the reserved text suffixes; an enchantment declaration additionally checks the capacity and its applying item).
    // "Declare != usable": declaring only stores, nothing here throws.
    internal sealed class DeclarationSet
    {
        private readonly Dictionary<string, ItemDeclaration> _items =
            new Dictionary<string, ItemDeclaration>(StringComparer.Ordinal);
        private readonly Dictionary<string, EnchantmentDeclaration> _enchantments =
            new Dictionary<string, EnchantmentDeclaration>(StringComparer.Ordinal);
        // Every declared key, looked up ignoring case -> the declared key as written.
        private readonly Dictionary<string, string> _keysByFoldedCase =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Applier-uniqueness registry: applied-by item key (ignoring case) -> the enchantment key that names it.
        private readonly Dictionary<string, string> _enchantmentByAppliedBy =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RecipeDeclaration> _recipes =
            new Dictionary<string, RecipeDeclaration>(StringComparer.Ordinal);

        /// <summary>
        /// The phase only moves forward, Open to Bootstrapping to Sealed, through TryBeginBootstrap
        /// and Seal. Nothing moves it back.
        /// </summary>
        internal RegistryPhase Phase { get; private set; }

        /// <summary>
        /// These are live views of the dictionaries. A TryDeclare* that adds during enumeration
        /// makes the enumerator throw InvalidOperationException.
        /// </summary>
        internal IEnumerable<RecipeDeclaration> Recipes { get { return _recipes.Values; } }
        internal int RecipeCount { get { return _recipes.Count; } }
        internal IEnumerable<ItemDeclaration> Items { get { return _items.Values; } }
        internal IEnumerable<EnchantmentDeclaration> Enchantments { get { return _enchantments.Values; } }
        internal int ItemCount { get { return _items.Count; } }
        internal int EnchantmentCount { get { return _enchantments.Count; } }

        internal bool TryGetItem(string key, out ItemDeclaration declaration)
        {
            // The lookup is exact-case. "mod:Sword" does not find "mod:sword", and a null key
            // throws ArgumentNullException.
            return _items.TryGetValue(key, out declaration);
        }

        internal bool TryDeclareItem(string key, Func<ItemDefinition> factory, out string error)
        {
            // CheckCommon's duplicate test spans items, enchantments and recipes, ignoring case.
            if (!CheckCommon(key, factory, out error)) { return false; }
            // Keys ending "_description" or "_flavor" name another item's texts in the game.
            if (TextStore.EndsWithReservedSuffix(key))
            {
                error = "an item key cannot end with '_description' or '_flavor'; the game uses those names for another item's texts";
                return false;
            }
            // An enchantment that names this item with different letter case refuses it.
            string enchantmentKey;
            // The applier lookup ignores case, while HasExactAppliedBy compares ordinally. If an
            // enchantment names "mod:Sword", declaring "mod:sword" is refused and "mod:Sword" is
            // accepted.
            if (_enchantmentByAppliedBy.TryGetValue(key, out enchantmentKey) && !HasExactAppliedBy(key))
            {
                error = "enchantment '" + enchantmentKey
                    + "' names its item with different letter case; keys that differ only by case are one key";
                return false;
            }
            // CheckCommon already found no case-insensitive match, so neither Add can throw.
            _items.Add(key, new ItemDeclaration(key, factory));
            _keysByFoldedCase.Add(key, key);
            return true;
        }

        internal bool TryDeclareEnchantment(string key, string appliedByItemKey, Func<EnchantmentDefinition> factory, out string error)
        {
            if (!CheckCommon(key, factory, out error)) { return false; }
            // Capacity before the applying item's checks.
            if (_enchantments.Count >= Numbering.EnchantmentMaxCapacity)
            {
                error = Numbering.EnchantmentMaxCapacity + " enchantments are already declared; no more ids exist below " + Numbering.EnchantmentEndExclusive;
                return false;
            }
            string enchantmentKey;
            // A key already named as some enchantment's applier is reserved for that item and
            // cannot also be an enchantment.
            if (_enchantmentByAppliedBy.TryGetValue(key, out enchantmentKey))
            {
                error = "the key is already named as the item that applies enchantment '" + enchantmentKey + "'";
                return false;
            }
            string keyError;
            // The applying key follows the same syntax rules as declared keys.
            if (!ContentKey.TryValidate(appliedByItemKey, out keyError))
            {
                error = "the applying item key is invalid: " + keyError;
                return false;
            }
            // The comparison ignores case, so "mod:a" applied by "MOD:A" is refused.
            if (string.Equals(key, appliedByItemKey, StringComparison.OrdinalIgnoreCase))
            {
                error = "an enchantment cannot be applied by its own key";
                return false;
            }
            // One item applies one enchantment.
            string existingEnchantment;
            // This lookup ignores case, so "mod:Sword" and "mod:sword" count as the same applier.
            if (_enchantmentByAppliedBy.TryGetValue(appliedByItemKey, out existingEnchantment))
            {
                error = "item '" + appliedByItemKey + "' already applies enchantment '" + existingEnchantment
                    + "'; one item applies one enchantment";
                return false;
            }
            string appliedByDeclaredKey;
            // An undeclared applier is accepted here. A declared one must be an item spelled
            // exactly the same.
            if (_keysByFoldedCase.TryGetValue(appliedByItemKey, out appliedByDeclaredKey))
            {
                if (_enchantments.ContainsKey(appliedByDeclaredKey))
                {
                    error = "'" + appliedByItemKey + "' is an enchantment, not an item";
                    return false;
                }
                if (_recipes.ContainsKey(appliedByDeclaredKey))
                {
                    error = "'" + appliedByItemKey + "' is a recipe, not an item";
                    return false;
                }
                // An item already declared under a differently-cased spelling is refused here.
                if (!string.Equals(appliedByDeclaredKey, appliedByItemKey, StringComparison.Ordinal))
                {
                    error = "the applying item key differs only by case from the declared item '" + appliedByDeclaredKey + "'";
                    return false;
                }
            }
            // The applying item need not be declared yet; the owner link is recorded here.
            _enchantments.Add(key, new EnchantmentDeclaration(key, appliedByItemKey, factory));
            _keysByFoldedCase.Add(key, key);
            // The check at the applier lookup above guarantees this Add cannot collide.
            _enchantmentByAppliedBy.Add(appliedByItemKey, key);
            return true;
        }

        internal bool TryDeclareRecipe(string key, Func<RecipeData> factory, out string error)
        {
            // Recipes declared through this overload are not known from the start.
            return TryDeclareRecipe(key, factory, false, out error);
        }

        internal bool TryDeclareRecipe(string key, Func<RecipeData> factory, bool knownFromStart, out string error)
        {
            if (!CheckCommon(key, factory, out error)) { return false; }
            // A key already named as an enchantment's applying item cannot become a recipe key.
            string enchantmentKey;
            // This keeps a key that an enchantment expects to be an item from being taken by a
            // recipe.
            if (_enchantmentByAppliedBy.TryGetValue(key, out enchantmentKey))
            {
                error = "the key is already named as the item that applies enchantment '" + enchantmentKey + "'";
                return false;
            }
            _recipes.Add(key, new RecipeDeclaration(key, factory, knownFromStart));
            _keysByFoldedCase.Add(key, key);
            return true;
        }

        private bool HasExactAppliedBy(string itemKey)
        {
            // This is a linear scan over all enchantment declarations.
            foreach (EnchantmentDeclaration declaration in _enchantments.Values)
            {
                if (string.Equals(declaration.AppliedByItemKey, itemKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal bool TryBeginBootstrap()
        {
            // A second bootstrap attempt returns false instead of throwing.
            if (Phase != RegistryPhase.Open) { return false; }
            Phase = RegistryPhase.Bootstrapping;
            return true;
        }

        internal void Seal()
        {
            // Seal is valid only from Bootstrapping. Sealing twice, or sealing straight from Open,
            // throws.
            if (Phase != RegistryPhase.Bootstrapping)
            {
                throw new InvalidOperationException("Cannot seal from phase " + Phase + ".");
            }
            Phase = RegistryPhase.Sealed;
        }

        private bool CheckCommon(string key, Delegate factory, out string error)
        {
            // The phase is checked first, so once the registry leaves Open every declaration gets
            // the phase message whatever its key.
            if (Phase != RegistryPhase.Open)
            {
                error = Phase == RegistryPhase.Sealed
                    ? "the registry is sealed; declare content in your plugin's Awake"
                    : "the bootstrap has already started; declare content in your plugin's Awake";
                return false;
            }
            if (!ContentKey.TryValidate(key, out error)) { return false; }
            if (factory == null) { error = "the factory is null"; return false; }
            // Exact duplicates and case-only collisions are refused with the wording that names which rule they broke.
            string existing;
            // The folded-case map holds all three kinds, so a recipe "mod:x" refuses an item
            // "mod:x" or "mod:X".
            if (_keysByFoldedCase.TryGetValue(key, out existing))
            {
                error = string.Equals(existing, key, StringComparison.Ordinal)
                    ? "the key is already declared"
                    : "the key differs only by case from the declared key '" + existing + "'";
                return false;
            }
            error = null;
            return true;
        }
    }
}
