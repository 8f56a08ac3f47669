/*
 * Hooks the game's font loading so that, after the font cache is filled, each cached font whose
 * family is listed in Families gets a Noto fallback atlas added to its fallback table. Install
 * patches the loader with Postfix, which walks the cache. For each font, Attach picks a light or
 * other face by name and style, then builds or reuses its atlas and appends it once. Each Face
 * caches its atlas or its failure, so a font file is loaded at most once and a missing file is
 * reported once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace Branedor.Sulfur.ContentLib.Fonts
{
    /// <summary>
    /// Adds a regional Noto face to the fallback chain of the SDF fonts the game's font
    /// localizer loads, so characters the game's own fonts lack still show.
    ///
    /// The faces are read at run time from font files shipped next to the library (or in
    /// its "fonts" folder); no game font asset is modified. Each fallback atlas is built
    /// with the sampling size and padding of the font it serves.
    /// </summary>
    internal static class CjkGlyphFallback
    {
        /// <summary>
        /// Subfolder next to the library, checked before the library's own directory.
        /// </summary>
        private const string FolderName = "fonts";

        /// <summary>
        /// Keyed by the game font's faceInfo.familyName, compared ordinally; fonts of other
        /// families get no fallback. Face objects are shared, so every game font mapping to the
        /// same entry and weight reuses one atlas.
        /// </summary>
        private static readonly Dictionary<string, Face[]> Families = new Dictionary<string, Face[]>(StringComparer.Ordinal)
        {
            // { light, regular }
            {
                "Noto Sans SC",
                new[]
                { 
                    new Face("Noto Sans SC", "Light", "NotoSansSC-Light.subset.ttf"),
                    new Face("Noto Sans SC", "SemiBold", "NotoSansSC-SemiBold.subset.ttf")
                }
            },
            {
                "Noto Serif CJK TC", // Traditional Chinese
                new[]
                { 
                    new Face("Noto Serif TC", "Medium", "NotoSerifTC-Medium.subset.ttf"),
                    new Face("Noto Serif TC", "Medium", "NotoSerifTC-Medium.subset.ttf")
                }
            },
        };

        /// <summary>
        /// Font names already logged, so repeated loads of the font cache log each font once.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set only after the postfix is patched in; stays false if the loader method is missing,
        /// not static, or patching throws.
        /// </summary>
        internal static bool Installed { get; private set; }

        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo load = AccessTools.Method(typeof(FontLocalizer), "LoadFontCache");
                // The postfix takes no instance, so a non-static method is treated like a missing
                // one.
                if (load == null || !load.IsStatic)
                {
                    LibraryLog.Source.LogWarning("Chinese glyph fallback not installed: the game's font loading was not found.");
                    return;
                }

                harmony.Patch(load, postfix: new HarmonyMethod(typeof(CjkGlyphFallback), nameof(Postfix)));
                Installed = true;
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogWarning("Chinese glyph fallback not installed: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs after every LoadFontCache call. Attach checks the table and Build caches atlases,
        /// so repeated calls add no fallback twice.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
                TMP_FontAsset[] cache = loading != null ? loading.fontCache : null;
                if (cache == null)
                {
                    return;
                }

                for (int index = 0; index < cache.Length; index++)
                {
                    Attach(cache[index]);
                }
            }
            catch (Exception exception)
            {
                LibraryLog.Source.LogWarning("Chinese glyph fallback was not attached: " + exception.Message);
            }
        }

        private static void Attach(TMP_FontAsset font)
        {
            if (font == null || font.faceInfo.familyName == null || !Families.TryGetValue(font.faceInfo.familyName, out Face[] pair))
            {
                return;
            }

            // Fonts judged light get index 0 and all others get index 1.
            Face target = IsLight(font) ? pair[0] : pair[1];
            TMP_FontAsset fallback = Build(target, font);
            if (fallback == null)
            {
                return;
            }

            List<TMP_FontAsset> table = font.fallbackFontAssetTable;
            if (table == null)
            {
                table = new List<TMP_FontAsset>();
                font.fallbackFontAssetTable = table;
            }

            if (!table.Contains(fallback))
            {
                table.Add(fallback);
            }

            if (Reported.Add(font.name))
            {
                LibraryLog.Source.LogInfo($"Chinese glyph fallback: '{font.name}' falls back to {target.Family} {target.Label}.");
            }
        }

        private static bool IsLight(TMP_FontAsset font)
        {
            string style = font.faceInfo.styleName ?? string.Empty;
            // Case-insensitive substring match: "Light" in the asset name or style, or "Thin" in
            // the style. A style of ExtraLight therefore counts as light.
            return font.name.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0
                || style.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0
                || style.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers the fonts subfolder and returns null when the file is in neither place. With no
        /// assembly location, the directory is empty and the paths stay relative.
        /// </summary>
        private static string FindFile(string fileName)
        {
            string directory = Path.GetDirectoryName(typeof(CjkGlyphFallback).Assembly.Location) ?? string.Empty;
            string inFolder = Path.Combine(directory, Path.Combine(FolderName, fileName));
            if (File.Exists(inFolder))
            {
                return inFolder;
            }

            string beside = Path.Combine(directory, fileName);
            return File.Exists(beside) ? beside : null;
        }

        private static TMP_FontAsset Build(Face face, TMP_FontAsset like)
        {
            if (face.Asset != null || face.Failed)
            {
                return face.Asset;
            }
            // Marked failed before loading, so every early return below leaves the face failed and
            // it is never retried. Only a complete build clears the flag.
            face.Failed = true;

            string path = FindFile(face.FileName);
            if (path == null)
            {
                LibraryLog.Source.LogWarning("Chinese glyph fallback: '" + face.FileName + "' is neither in '" + FolderName + "' next to the library nor next to it; characters the game's " + face.Family + " " + face.Label + " font lacks will not show.");
                return null;
            }

            // Match the sampling size and padding of the font the fallback serves.
            int pointSize = like.faceInfo.pointSize > 0 ? Mathf.RoundToInt(like.faceInfo.pointSize) : 90;
            // Non-positive values from the served font fall back to 90 and 9. Because the atlas is
            // cached on the Face, its size and padding follow the first font that needed this
            // face.
            int padding = like.atlasPadding > 0 ? like.atlasPadding : 9;
            // Arguments are face index 0, the SDFAA render mode, and a 2048 by 2048 atlas.
            TMP_FontAsset atlas = TMP_FontAsset.CreateFontAsset(
                path,
                0,
                pointSize,
                padding,
                GlyphRenderMode.SDFAA,
                2048,
                2048);
            if (atlas == null)
            {
                LibraryLog.Source.LogWarning("Chinese glyph fallback: '" + path + "' could not be loaded as a font.");
                return null;
            }

            // Keep the atlas, its material and texture from being unloaded as unused assets.
            atlas.name = "ContentLib " + face.Family + " " + face.Label + " (fallback)";
            atlas.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (atlas.material != null)
            {
                atlas.material.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }

            if (atlas.atlasTexture != null)
            {
                atlas.atlasTexture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }

            // Caching the asset makes every later Build for this face return it at once.
            face.Asset = atlas;
            face.Failed = false;
            return atlas;
        }

        /// <summary>
        /// Mutable per-face state: Asset holds the built atlas and Failed records a load that is
        /// not retried. Both are read and set only in Build.
        /// </summary>
        private sealed class Face
        {
            internal readonly string Family;
            internal readonly string Label;
            internal readonly string FileName;
            internal TMP_FontAsset Asset;
            internal bool Failed;

            internal Face(string family, string label, string fileName)
            {
                Family = family;
                Label = label;
                FileName = fileName;
            }
        }
    }
}
