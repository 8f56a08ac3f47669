namespace Branedor.Sulfur.ContentLib.Texts
{
    /// <summary>
    /// The kinds of text declared for library content.
    /// </summary>
    internal enum TextKind
    {
        /// <summary>
        /// Members number from zero in declaration order.
        /// </summary>
        Name,
        Description,
        Flavor,
    }
}
