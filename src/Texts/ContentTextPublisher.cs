using System;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib.Texts
{
    /// <summary>
    /// Puts the stored texts into the game's localization: all of them at the seal, and each change
    /// after it at once.
    /// </summary>
    internal static class ContentTextPublisher
    {
        private static bool _started;

        /// <summary>
        /// Runs after the seal and before the recipes are built: the recipe builder refuses a recipe
        /// whose product has no localized name, so the names must be in the game by then.
        /// </summary>
        internal static void Start(ContentLibPlugin plugin)
        {
            _started = true;
            Publish();
        }

        /// <summary>
        /// Before Start the texts wait in the store, since Start publishes them all. File loads and
        /// single texts reach the game the same way.
        /// </summary>
        internal static void TextsChanged(bool fromFiles)
        {
            if (!_started)
                return;
            try
            {
                Publish();
            }
            catch (Exception ex)
            {
                LibraryLog.Source.LogError("Could not publish item and enchantment texts: " + ex);
            }
        }

        private static void Publish()
        {
            foreach (string[] text in LibraryState.Texts.TakeChanged())
                GameLocalization.SetText(text[0], text[1], text[2]);
        }
    }
}
