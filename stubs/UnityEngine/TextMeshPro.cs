// Stand-in for TextMeshPro's TMP_FontAsset and Unity's TextCore face data: a font asset is built from a font file's header, no glyphs are rendered.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }

        public string styleName { get; set; }

        public float pointSize { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA = 4165,
    }
}

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }

        public int atlasPadding { get; set; }

        public Material material { get; set; }

        public Texture2D atlasTexture { get; set; }

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

        /// <summary>Null unless the file starts as a TrueType or OpenType font does.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            byte[] header = new byte[4];
            using (FileStream file = File.OpenRead(fontFilePath))
            {
                if (file.Read(header, 0, 4) < 4)
                    return null;
            }
            string tag = System.Text.Encoding.ASCII.GetString(header);
            bool font = (header[0] == 0 && header[1] == 1 && header[2] == 0 && header[3] == 0)
                || tag == "OTTO" || tag == "true" || tag == "ttcf";
            if (!font)
                return null;
            // faceIndex and renderMode are ignored and faceInfo gets only the point size, with no
            // family or style name read from the file, unlike TextMeshPro, which reads the face.
            return new TMP_FontAsset
            {
                faceInfo = new FaceInfo { pointSize = samplingPointSize },
                atlasPadding = atlasPadding,
                atlasTexture = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false),
                material = new Material(),
            };
        }
    }
}
