/*
 * Holds the per-category counts from one normalization pass along with the saved map's status, and
 * defines an exception type that carries only a message.
 */
using System;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>What one normalization pass did to a save.</summary>
    internal sealed class NormalizeReport
    {
        internal int Remapped;
        internal int Quarantined;
        internal int Detached;
        internal int Unbuilt;
        internal int Dropped;
        internal int QuestsRemoved;
        internal int InsuredReturned;

        /// <summary>How the saved map read before normalization.</summary>
        internal SavedMapStatus MapStatus;

        /// <summary>
        /// InsuredReturned is left out, so a pass that only put insured items back does not count
        /// as a change, and SaveGuard does not log it.
        /// </summary>
        internal bool Changed => (Remapped + Quarantined + Detached + Unbuilt + Dropped + QuestsRemoved) > 0;

        public override string ToString()
            => $"saved map {MapStatus}; {Remapped} id(s) remapped, {Quarantined} item(s) and {Detached} attached item(s) " +
               $"quarantined, {Unbuilt} enchantment(s) that were not built taken off and their item(s) returned, " +
               $"{Dropped} dropped, {QuestsRemoved} quest(s) removed, {InsuredReturned} insured item(s) put back";
    }

    internal sealed class SaveNormalizeException : Exception
    {
        internal SaveNormalizeException(string message)
            : base(message)
        {
        }
    }
}
