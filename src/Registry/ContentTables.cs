using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // The library's runtime tables. Every map handed out is created with the tables; afterwards only the bound
    // entries change. The item slot array covers every item number (Numbering.ItemCapacity slots), the enchantment
    // slot array covers the enchantment window sized at construction.
    internal sealed class ContentTables
    {
        private readonly EnchantmentDefinition[] _enchantmentsBySlot;
        /// <summary>
        /// The slot index is number - ItemFirst. Number 32768 is slot 0 and 39999 is slot 7231.
        /// </summary>
        private readonly ItemDefinition[] _itemsBySlot = new ItemDefinition[Numbering.ItemCapacity];
        private readonly Dictionary<string, ushort> _liveItemNumbers =
            new Dictionary<string, ushort>(StringComparer.Ordinal);
        /// <summary>
        /// This is the reverse of _liveItemNumbers. Both change only together in AddItem.
        /// </summary>
        private readonly Dictionary<ushort, string> _liveItemKeys = new Dictionary<ushort, string>();
        private readonly Dictionary<string, ItemDefinition> _itemsByKey =
            new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        private readonly Dictionary<string, EnchantmentDefinition> _enchantmentsByKey =
            new Dictionary<string, EnchantmentDefinition>(StringComparer.Ordinal);
        private readonly Dictionary<string, ushort> _enchantmentNumbers =
            new Dictionary<string, ushort>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _liveEnchantmentKeyByItemKey =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The reference comparer ensures a definition type that overrides Equals still maps each
        /// instance to its own key.
        /// </summary>
        private readonly Dictionary<EnchantmentDefinition, string> _enchantmentKeys =
            new Dictionary<EnchantmentDefinition, string>(ByReference.Instance);

        internal ContentTables(int enchantmentWindowSize)
        {
            // A size of 0 gives an empty window starting at 500. The maximum of 499 makes the
            // window start at 1.
            if (enchantmentWindowSize < 0 || enchantmentWindowSize > Numbering.EnchantmentMaxCapacity)
            {
                throw new ArgumentOutOfRangeException("enchantmentWindowSize");
            }
            EnchantmentWindowStart = Numbering.EnchantmentWindowStart(enchantmentWindowSize);
            // The slot index is number - EnchantmentWindowStart. For size 3 the start is 497, and
            // slots 0..2 hold numbers 497..499.
            _enchantmentsBySlot = new EnchantmentDefinition[enchantmentWindowSize];
        }

        // The first enchantment number these tables own; equals Numbering.EnchantmentWindowStart of the sized count.
        internal int EnchantmentWindowStart { get; private set; }

        internal IReadOnlyDictionary<string, ushort> LiveItemNumbers { get { return _liveItemNumbers; } }
        internal IReadOnlyDictionary<ushort, string> LiveItemKeys { get { return _liveItemKeys; } }
        internal IReadOnlyDictionary<string, ItemDefinition> ItemsByKey { get { return _itemsByKey; } }
        internal IReadOnlyDictionary<string, EnchantmentDefinition> EnchantmentsByKey { get { return _enchantmentsByKey; } }
        internal IReadOnlyDictionary<string, ushort> EnchantmentNumbers { get { return _enchantmentNumbers; } }
        // The enchantment owner-item links, one per live enchantment: applied-by item key -> enchantment key.
        internal IReadOnlyDictionary<string, string> LiveEnchantmentKeyByItemKey
        {
            get { return _liveEnchantmentKeyByItemKey; }
        }

        // True for every enchantment number in this window, bound or not.
        internal bool OwnsEnchantmentNumber(int value)
        {
            return value >= EnchantmentWindowStart && value < Numbering.EnchantmentEndExclusive;
        }

        internal ItemDefinition ResolveItem(int value)
        {
            // There is no range check here. A number outside [ItemFirst, ItemEndExclusive) throws
            // IndexOutOfRangeException.
            return _itemsBySlot[value - Numbering.ItemFirst];
        }

        // See OwnsEnchantmentNumber: numbers without a bound definition resolve to null.
        internal EnchantmentDefinition ResolveEnchantment(int value)
        {
            // Precondition: OwnsEnchantmentNumber(value). Any other number throws
            // IndexOutOfRangeException.
            return _enchantmentsBySlot[value - EnchantmentWindowStart];
        }

        // All bindings of an item happen here, in one call with no intermediate state. The caller does all of its
        // throwable work before calling. The guards keep the maps in step: an id or key registered twice is reported
        // with the declaration key rather than as an ArgumentException from one of the dictionaries.
        internal void AddItem(string key, ushort number, ItemDefinition definition)
        {
            // The range is checked before the slot is indexed, so a bad number raises
            // ArgumentOutOfRangeException rather than IndexOutOfRangeException.
            if (!Numbering.IsItemNumber(number)) { throw new ArgumentOutOfRangeException("number"); }
            // The slot test alone misses a number already bound to a null definition.
            // _liveItemKeys catches that case.
            if (_itemsBySlot[number - Numbering.ItemFirst] != null || _liveItemKeys.ContainsKey(number) || _liveItemNumbers.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    "Item number " + number + " or key '" + key + "' is already live.");
            }
            // Every guard has passed before the first write, so a throw above leaves all four maps
            // unchanged.
            _itemsBySlot[number - Numbering.ItemFirst] = definition;
            _liveItemNumbers.Add(key, number);
            _liveItemKeys.Add(number, key);
            _itemsByKey.Add(key, definition);
        }

        // The same one-call binding and the same throwable-work-first rule as AddItem.
        internal void AddEnchantment(string key, string appliedByItemKey, ushort number, EnchantmentDefinition definition)
        {
            if (!OwnsEnchantmentNumber(number)) { throw new ArgumentOutOfRangeException("number"); }
            if (_enchantmentsBySlot[number - EnchantmentWindowStart] != null || _enchantmentsByKey.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    "Enchantment number " + number + " or key '" + key + "' is already live.");
            }
            // The owner item's key must be live, and it applies only this enchantment.
            if (appliedByItemKey == null || !_liveItemNumbers.ContainsKey(appliedByItemKey))
            {
                throw new InvalidOperationException(
                    "Enchantment '" + key + "' names an item that is not live: '" + appliedByItemKey + "'.");
            }
            if (_liveEnchantmentKeyByItemKey.ContainsKey(appliedByItemKey))
            {
                throw new InvalidOperationException(
                    "Item '" + appliedByItemKey + "' already applies an enchantment.");
            }
            // Writes begin only after every check, so a refused call changes nothing.
            _enchantmentsBySlot[number - EnchantmentWindowStart] = definition;
            _enchantmentsByKey.Add(key, definition);
            _enchantmentNumbers.Add(key, number);
            _liveEnchantmentKeyByItemKey.Add(appliedByItemKey, key);
            // A null definition has no reverse-lookup entry.
            if (definition != null)
            {
                _enchantmentKeys.Add(definition, key);
            }
        }

        // The definition-to-key reverse lookup: true when these tables bound a key to the definition.
        internal bool TryGetEnchantmentKey(EnchantmentDefinition definition, out string key)
        {
            key = null;
            return definition != null && _enchantmentKeys.TryGetValue(definition, out key);
        }

        private sealed class ByReference : IEqualityComparer<EnchantmentDefinition>
        {
            internal static readonly ByReference Instance = new ByReference();

            public bool Equals(EnchantmentDefinition x, EnchantmentDefinition y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(EnchantmentDefinition obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
