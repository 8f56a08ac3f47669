// Stand-in for Unity's ImageConversion: reads a PNG's or JPEG's size from its header; no pixels are decoded.
namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>False for bytes that are not a PNG or JPEG; otherwise the texture takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            int width, height;
            if (!PngSize(data, out width, out height) && !JpegSize(data, out width, out height))
                return false;
            return tex.Reinitialize(width, height);
        }

        private static bool PngSize(byte[] data, out int width, out int height)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            width = height = 0;
            if (data == null || data.Length < 24)
                return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i])
                    return false;
            // The IHDR chunk comes first: its width and height are big-endian at bytes 16 and 20.
            width = BigEndian(data, 16, 4);
            height = BigEndian(data, 20, 4);
            return width > 0 && height > 0;
        }

        private static bool JpegSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                return false;
            int at = 2;
            while (at + 9 < data.Length && data[at] == 0xFF)
            {
                byte marker = data[at + 1];
                // Start-of-frame markers C0-CF, except C4 (DHT), C8 and CC (DAC), carry the frame size.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BigEndian(data, at + 5, 2);
                    width = BigEndian(data, at + 7, 2);
                    return width > 0 && height > 0;
                }
                at += 2 + BigEndian(data, at + 2, 2);
            }
            return false;
        }

        private static int BigEndian(byte[] data, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | data[at + i];
            return value;
        }
    }
}
