namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Identifiers of other mods the library knows of.
    /// </summary>
    internal static class KnownMods
    {
        /// <summary>
        /// Identifiers of other mods; must equal those mods' own strings exactly.
        /// </summary>
        internal const string CustomItemFrameworkHarmonyId = "com.customitemframework";

        internal const string SulfurTogetherGuid = "com.branedor.sulfur.together";
    }
}
