using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Building blocks for item declarations: copying a vanilla definition, and loading a
    /// sprite from a file inside your plugin's own directory.
    /// </summary>
    public static class ItemTemplates
    {
        /// <summary>
        /// A copy of a definition to build your item from. The clone is a new
        /// ScriptableObject carrying every serialized field; mutate the clone and return
        /// it from a declare factory. The template itself is never modified.
        /// </summary>
        public static T Clone<T>(T template) where T : ItemDefinition
        {
            if (template == null)
                throw new ArgumentNullException("template");
            // Instantiate copies the serialized fields, but assets the template references, such
            // as sprites, are shared with the clone and not duplicated.
            var copy = UnityEngine.Object.Instantiate(template);
            // HideAndDontSave keeps the clone out of the hierarchy, out of saving, and out of
            // unused-asset unloading, so it lasts for the session.
            copy.hideFlags = HideFlags.HideAndDontSave;
            return copy;
        }

        /// <summary>
        /// A sprite from a PNG or JPG file in your plugin's directory (never outside it),
        /// with 100 pixels per unit and a center pivot; null when the file is missing or
        /// not an image (an error is logged). Loaded once per file and cached: the cached
        /// sprite is shared by everything that asks for it, so do not destroy it.
        /// </summary>
        public static Sprite LoadSprite(BaseUnityPlugin plugin, string fileName)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");
            string directory;
            List<string> candidates;
            // Path checks can throw on characters invalid in a path, and a missing Info throws
            // too. Both end as a logged error and a null result.
            try
            {
                string location = plugin.Info.Location;
                directory = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
                string stopped;
                candidates = SpriteCandidates(directory, fileName, out stopped);
                if (candidates == null)
                {
                    LibraryLog.Source.LogError($"ItemTemplates.LoadSprite: '{fileName}' cannot be used: {stopped}.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LibraryLog.Source.LogError($"ItemTemplates.LoadSprite: '{fileName}' cannot be used: {ex.Message}");
                return null;
            }
            // Candidates are tried in order, and the first one that is cached or exists decides
            // the result.
            foreach (var candidate in candidates)
            {
                Sprite cached;
                // The comparison uses Unity's null check, so a sprite that was destroyed is read
                // again rather than returned.
                if (Sprites.TryGetValue(candidate, out cached) && cached != null)
                    return cached;
                if (!File.Exists(candidate))
                    continue;
                Sprite sprite = ReadSprite(candidate);
                // Only a successful read is cached, so a file that failed to load is read again on
                // the next call.
                if (sprite != null)
                    Sprites[candidate] = sprite;
                return sprite;
            }
            LibraryLog.Source.LogError($"ItemTemplates.LoadSprite: no file '{fileName}' in '{directory}'.");
            return null;
        }

        /// <summary>
        /// Every file <see cref="LoadSprite"/> tries for a plugin directory and a given
        /// name, the full relative path first: <c>Assets/Sprites/icon.png</c> also offers
        /// <c>icon.png</c> beside the plugin's dll. A name that could walk outside the
        /// plugin's own directory yields no candidate at all, with the reason.
        /// </summary>
        internal static List<string> SpriteCandidates(string pluginDirectory, string fileName, out string error)
        {
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                error = "the plugin has no folder";
                return null;
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                error = "the file name is empty";
                return null;
            }
            // Rooted paths and names with a colon (drive or stream) are refused. Otherwise
            // Path.Combine would return them in place of the plugin directory.
            if (Path.IsPathRooted(fileName) || fileName.IndexOf(':') >= 0)
            {
                error = "give a path relative to your plugin's folder";
                return null;
            }
            // Both separators are split, so the '..' check sees every segment whatever separator
            // the caller used.
            var parts = fileName.Split('/', '\\');
            foreach (var part in parts)
                if (part == "..")
                {
                    error = "the path must stay inside your plugin's folder";
                    return null;
                }
            error = null;
            var candidates = new List<string>();
            // Rebuilt from the parts, so mixed separators come out as the platform's own.
            candidates.Add(Path.Combine(pluginDirectory, Path.Combine(parts)));
            // A bare file name gives a single candidate, so the same path is not tried twice.
            if (parts.Length > 1)
                candidates.Add(Path.Combine(pluginDirectory, parts[parts.Length - 1]));
            return candidates;
        }

        /// <summary>
        /// ImageConversion.LoadImage lives in the UnityEngine.ImageConversionModule
        /// assembly; it is resolved once at run time by reflection.
        /// </summary>
        private static bool LoadImage(Texture2D texture, byte[] bytes)
        {
            if (_loadImage == null)
            {
                // Looked up by assembly-qualified name, so this assembly needs no compile-time
                // reference to the module.
                Type type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = type == null ? null : type.GetMethod("LoadImage",
                    new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // _loadImage stays null when the lookup fails, so the next call looks again.
                // ReadSprite catches this throw and logs it.
                if (_loadImage == null)
                    throw new MissingMethodException("UnityEngine.ImageConversion.LoadImage was not found");
            }
            // The true argument is markNonReadable, which drops the CPU copy of the pixels once
            // they are uploaded.
            return (bool)_loadImage.Invoke(null, new object[] { texture, bytes, true });
        }

        private static MethodInfo _loadImage;

        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static Sprite ReadSprite(string path)
        {
            Texture2D texture = null;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // LoadImage replaces the size with the image's own, so 2x2 is only a starting
                // size.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!LoadImage(texture, bytes))
                {
                    // The texture is destroyed on failure, so no empty texture outlives the call.
                    UnityEngine.Object.Destroy(texture);
                    LibraryLog.Source.LogError($"ItemTemplates.LoadSprite: '{path}' is not a PNG or JPG image.");
                    return null;
                }
                texture.name = Path.GetFileNameWithoutExtension(path);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Texture and sprite are both kept from unloading, which the shared sprite cache
                // relies on.
                texture.hideFlags = HideFlags.HideAndDontSave;
                var sprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception ex)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                // Reflection wraps exceptions thrown inside LoadImage in
                // TargetInvocationException, so the inner message is the one that tells what
                // happened.
                LibraryLog.Source.LogError($"ItemTemplates.LoadSprite: could not read '{path}': {(ex.InnerException ?? ex).Message}");
                return null;
            }
        }
    }
}
