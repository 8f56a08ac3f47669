namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// How the save's own number map stands.
    /// </summary>
    internal enum SavedMapStatus
    {
        /// <summary>
        /// Members number from zero in declaration order.
        /// </summary>
        Absent,
        Valid,
        Invalid,
    }
}
