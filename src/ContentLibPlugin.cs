using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Branedor.Sulfur.ContentLib.Patches;
using Branedor.Sulfur.ContentLib.Texts;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// SULFUR Content Lib: a library for adding content (items with custom sprites,
    /// recipes, enchantments, texts, loot and shop entries) without redistributing
    /// game assets.
    ///
    /// For mod developers: declare your content from your own BepInEx plugin's
    /// <c>Awake()</c>. Optional dependency: SULFUR Together.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(KnownMods.SulfurTogetherGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ContentLibPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "branedor.sulfur.contentlib";
        public const string PluginName = "SULFUR Content Lib";
        public const string PluginVersion = "0.2.1";

        internal static ContentLibPlugin Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            var harmony = new Harmony(PluginGuid);
            // Each type marked with HarmonyPatch is patched separately, so one failing class does
            // not stop the others.
            var patches = AccessTools.GetTypesFromAssembly(typeof(ContentLibPlugin).Assembly);
            foreach (var type in patches)
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // A patch that is not applied leaves game code unhooked. The library is
                    // faulted, so saves with library items are not written this session.
                    LibraryState.Fault("patch " + type.Name + " could not be applied: " + ex.Message);
                }
            }

            DevSpawnMenuPatch.Install(harmony);
            RecipeKnownPatch.Install(harmony);
            LootDrawPatch.Install(harmony);
            LootMergePatch.Install(harmony);
            VendorStockPatch.Install(harmony);
            Fonts.CjkGlyphFallback.Install(harmony);
            // One-time placement of loot entries into the game's runtime tables once the
            // declarations are sealed; it waits until the game's loot settings are loaded.
            ContentManifest.Sealed += () => StartCoroutine(LootRegistry.ApplyWhenSettingsLoad());
            Integration.SessionRequirementRegistration.TryRegister();
            LibraryLog.Source.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }
    }

    internal static class LibraryLog
    {
        /// <summary>
        /// A static field, so any API call that logs gets this source, even one made before this
        /// plugin's Awake.
        /// </summary>
        internal static readonly ManualLogSource Source = Logger.CreateLogSource(
            ContentLibPlugin.PluginName);
    }
}
