namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// What the library does with a save before it is written.
    /// </summary>
    internal enum WriteDecision
    {
        /// <summary>
        /// Members number from zero in declaration order.
        /// </summary>
        Pass,
        Stamp,
        Refuse,
    }
}
