using System;
using System.Globalization;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// How items whose content left the pack are stored while they wait in quarantine.
    /// </summary>
    /// <remarks>
    /// Quarantine items live under a magic name in the save's stash. The identifier carries the
    /// original key, so an item that comes back can be remapped by key.
    /// </remarks>
    internal static class QuarantineFormat
    {
        /// <summary>
        /// This key lives in the save's stash next to InsuredHold's key and must stay distinct from
        /// it.
        /// </summary>
        internal const string StashKey = "contentlib|quarantine";

        /// <summary>The magic name prefix for identified quarantine items.</summary>
        internal const string KeyPrefix = "contentlib|v1|key|";

        /// <summary>
        /// The magic name prefix for items that could not be identified. The original number is
        /// kept in the name.
        /// </summary>
        internal const string UnidentifiedPrefix = "contentlib|v1|unidentified|";

        /// <summary>The magic name an identified quarantine item carries.</summary>
        internal static string ForKey(string key) => KeyPrefix + key;

        /// <summary>
        /// An attribute collection with no attributes.
        /// </summary>
        internal static ItemAttributeCollectionData NoAttributes() => new ItemAttributeCollectionData { itemAttributes = Array.Empty<ItemAttributeData>() };

        /// <summary>
        /// Invariant culture keeps the digits independent of locale, so 33000 becomes
        /// "contentlib|v1|unidentified|33000".
        /// </summary>
        internal static string ForUnidentified(int number) => UnidentifiedPrefix + number.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A key comes back only from an entry with no valid id, a key-prefixed identifier and a
        /// key that passes validation. Unidentified entries never yield one.
        /// </summary>
        internal static bool TryGetKey(InventoryData? entry, out string key)
        {
            key = null!;
            if (entry == null || entry.id.IsValid || entry.identifier == null || !entry.identifier.StartsWith(KeyPrefix, StringComparison.Ordinal))
                return false;

            string candidate = entry.identifier.Substring(KeyPrefix.Length);
            if (!ContentKey.TryValidate(candidate, out _))
                return false;

            key = candidate;
            return true;
        }
    }
}
