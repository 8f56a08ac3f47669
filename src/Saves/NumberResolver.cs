using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.ContentLib.Registry;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Number is 0 for lost items and equals Original for numbers outside the library range.
    /// </summary>
    internal readonly struct Resolution
    {
        internal Resolution(ResolutionKind kind, ushort original, ushort number, string? key)
        {
            Kind = kind;
            Original = original;
            Number = number;
            Key = key;
        }

        internal ResolutionKind Kind { get; }

        /// <summary>The number the item carried before normalization, kept for the report.</summary>
        internal ushort Original { get; }

        /// <summary>The number the item carries now, meaningful only for <see cref="ResolutionKind.Mapped" />.</summary>
        internal ushort Number { get; }

        /// <summary>The key the saved number named, when there was one.</summary>
        internal string? Key { get; }

        /// <summary>
        /// Lost items are the ones quarantine takes, under QuarantineIdentifier.
        /// </summary>
        internal bool Lost => Kind == ResolutionKind.Missing || Kind == ResolutionKind.Unidentified;

        /// <summary>The magic name quarantine will store the item under.</summary>
        internal string QuarantineIdentifier => Kind == ResolutionKind.Unidentified ? QuarantineFormat.ForUnidentified(Original) : QuarantineFormat.ForKey(Key!);
    }

    /// <summary>
    /// Translates a save's numbers into numbers for this run, by content key.
    /// </summary>
    /// <remarks>
    /// The saved map names each saved number's key, and the live map gives that key's number in
    /// this run.
    /// </remarks>
    internal sealed class NumberResolver
    {
        private readonly SavedMap _map;
        private readonly IReadOnlyDictionary<string, ushort> _live;

        /// <summary>
        /// An Absent map is accepted. Every library number then resolves as Unidentified, because
        /// the map names none.
        /// </summary>
        internal NumberResolver(SavedMap map, IReadOnlyDictionary<string, ushort> live)
        {
            if (map.Status == SavedMapStatus.Invalid)
                throw new ArgumentException("An invalid map cannot resolve numbers.", nameof(map));
            _map = map;
            _live = live;
        }

        internal Resolution Resolve(ItemId id)
        {
            ushort number = id.value;
            if (!Numbering.IsItemNumber(number))
                return new Resolution(ResolutionKind.NotLibrary, number, number, null);

            // A library number the saved map does not name has no key, so it can only be stored by
            // its number.
            if (!_map.KeyByNumber.TryGetValue(number, out string? key))
                return new Resolution(ResolutionKind.Unidentified, number, 0, null);

            // The key was saved but this run does not declare it, so the item keeps its key and
            // can be remapped if that content returns.
            if (!_live.TryGetValue(key, out ushort live))
                return new Resolution(ResolutionKind.Missing, number, 0, key);

            return new Resolution(ResolutionKind.Mapped, number, live, key);
        }
    }
}
