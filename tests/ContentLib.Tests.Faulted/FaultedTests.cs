/*
 * Starts the game once with the content library in a state where it must fault: the co-op mod is
 * absent, the item database already holds a foreign definition inside the library's id range, and
 * one font file for the glyph fallback is deleted. A test mod declares an item and counts Sealed
 * calls. Each test then checks a different consequence of that one startup, read from the
 * library's static state and the captured log. Tests run one at a time, as the assembly attribute
 * sets, because all of them share that static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using TMPro;
using UnityEngine.TextCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContentLib.Tests.Faulted
{
    [BepInPlugin("test.faulted", "Faulted Test Mod", "1.0.0")]
    public sealed class FaultedContentMod : BaseUnityPlugin
    {
        /// <summary>
        /// Must end at 1: Sealed fires once even when the library faults.
        /// </summary>
        internal static int SealedRuns;

        private void Awake()
        {
            ContentRegistry.DeclareItem("test.faulted:blade", () => ItemTemplates.Clone(AssetAccess.GetAsset(new ItemId(1))));
            ContentManifest.Sealed += () => SealedRuns++;
        }
    }

    /// <summary>The game starts without the co-op mod, with a foreign item at 33000 and one glyph face missing.</summary>
    public class FaultedTests
    {
        /// <summary>
        /// xUnit builds a new FaultedTests for every test, so this static flag keeps the startup to
        /// the first instance.
        /// </summary>
        private static bool _started;

        public FaultedTests()
        {
            if (_started)
                return;
            _started = true;
            // A fresh temporary folder for each run keeps a save file left by an earlier run from
            // failing the File.Exists check below.
            SulfurSaveState.SaveFolder = Path.Combine(Path.GetTempPath(), "contentlib-faulted-" + Guid.NewGuid().ToString("N"));
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(FaultedTests).Assembly.Location), "fonts", "NotoSerifTC-Medium.subset.ttf"));
            Chainloader.Load(typeof(ContentLibPlugin), typeof(FaultedContentMod));
            var loading = new AsyncAssetLoading();
            loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Sword", id = new ItemId(1) });
            // 33000 lies inside 32768-39999, so initialising the item database finds it and faults
            // the library.
            loading.itemDatabase.definitions.Add(new ItemDefinition { name = "Foreign", id = new ItemId(33000) });
            FontLocalizer.fonts.Add(new TMP_FontAsset { name = "Serif SDF", faceInfo = new FaceInfo { familyName = "Noto Serif CJK TC" } });
            FontLocalizer.LoadFontCache();
            loading.itemDatabase.InitRuntime();
            loading.recipeDatabase.InitRuntime();
        }

        private static bool Logged(string fragment) => BepInEx.Logging.Logger.Lines.Any(line => line.Contains(fragment));

        [Fact]
        public void Load_WithoutTheCoopMod_HasNothingToRegister()
        {
            Assert.True(Logged("SULFUR Content Lib 0.2.1 loaded."));
            Assert.True(Logged("SULFUR Together is not loaded; no co-op session requirement to register."));
        }

        [Fact]
        public void ForeignDefinitionInTheRange_FaultsAndPublishesNothing()
        {
            Assert.True(ContentManifest.IsSealed);
            Assert.True(ContentManifest.IsFaulted);
            Assert.Equal(1, FaultedContentMod.SealedRuns);
            Assert.True(Logged("INTEGRITY FAULT: the item database already holds 1 definition(s) inside 32768-39999 (first id 33000)"));
            Assert.False(ContentManifest.TryGetItem("test.faulted:blade", out _));
            Assert.False(ContentManifest.TryGetKey(new ItemId(33000), out _));
        }

        [Fact]
        public void FaultedLibrary_ProtectsSavesWithLibraryItems()
        {
            var held = new List<InventoryData> { new InventoryData { id = new ItemId(33000) } };
            SaveResults? result = null;
            // Slot 1 holds an item at 33000 and is refused without writing a file; slot 2, with no
            // inventory, still saves.
            SulfurSaveState.WriteToDisk(new SulfurSaveState { slotIndex = 1, INVENTORY = held }, r => result = r);
            Assert.Equal(SaveResults.Error, result);
            Assert.False(File.Exists(SulfurSaveState.PathOf(1, false)));
            Assert.True(Logged("it holds library items and the library is faulted"));
            SulfurSaveState.WriteToDisk(new SulfurSaveState { slotIndex = 2 }, r => result = r);
            Assert.Equal(SaveResults.Success, result);
        }

        [Fact]
        public void MissingGlyphFace_LogsAWarning()
        {
            // The fallback table stays null because the font file deleted in the constructor
            // cannot be found.
            Assert.Null(FontLocalizer.fonts[0].fallbackFontAssetTable);
            Assert.True(Logged("Chinese glyph fallback: 'NotoSerifTC-Medium.subset.ttf' is neither in 'fonts' next to the library nor next to it"));
        }
    }
}
