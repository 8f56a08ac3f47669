/*
 * Holds the immutable result of reading a save's content map: a status, a number-to-key dictionary
 * and a problem text. Absent and Invalid carry an empty dictionary, so callers can read
 * KeyByNumber without a null check. Only Invalid carries a problem.
 */
using System.Collections.Generic;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>The number to key map a save already holds.</summary>
    internal sealed class SavedMap
    {
        private SavedMap(SavedMapStatus status, Dictionary<ushort, string> keyByNumber, string? problem)
        {
            Status = status;
            KeyByNumber = keyByNumber;
            Problem = problem;
        }

        internal SavedMapStatus Status { get; }

        internal IReadOnlyDictionary<ushort, string> KeyByNumber { get; }

        internal string? Problem { get; }

        internal static SavedMap Absent() => new SavedMap(SavedMapStatus.Absent, new Dictionary<ushort, string>(), null);

        internal static SavedMap Invalid(string problem) => new SavedMap(SavedMapStatus.Invalid, new Dictionary<ushort, string>(), problem);

        /// <summary>
        /// The caller's dictionary is stored as given, without a copy.
        /// </summary>
        internal static SavedMap Valid(Dictionary<ushort, string> keyByNumber) => new SavedMap(SavedMapStatus.Valid, keyByNumber, null);
    }
}
