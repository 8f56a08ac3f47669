namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// What the library did to a save state.
    /// </summary>
    internal enum SaveStateStatus
    {
        /// <summary>
        /// Members number from zero in declaration order.
        /// </summary>
        PassedThrough,
        Normalized,
        Blocked,
    }
}
