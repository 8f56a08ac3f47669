namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// What an unknown save number resolves to.
    /// </summary>
    internal enum ResolutionKind
    {
        /// <summary>
        /// Members number from zero in declaration order.
        /// </summary>
        NotLibrary,
        Mapped,
        Missing,
        Unidentified,
    }
}
