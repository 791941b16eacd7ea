// Stand-in for the engine's image conversion module: decodes only the image size from PNG or JPEG bytes.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !TryReadSize(data, out int width, out int height)) return false;
            // Only the size is taken from the data, with no pixels decoded and markNonReadable
            // ignored, whereas the engine fills the texture with the decoded image.
            tex.Reinitialize(width, height);
            return true;
        }

        private static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length >= 24 && d.AsSpan(0, 8).SequenceEqual(png) && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                width = BigEndian(d, 16, 4);
                height = BigEndian(d, 20, 4);
                return width > 0 && height > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 4 <= d.Length && d[i] == 0xFF)
            {
                byte marker = d[i + 1];
                int length = BigEndian(d, i + 2, 2);
                // Frame headers (SOF0-SOF15 except DHT, JPG and DAC) carry the image size.
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame && i + 9 <= d.Length)
                {
                    height = BigEndian(d, i + 5, 2);
                    width = BigEndian(d, i + 7, 2);
                    return width > 0 && height > 0;
                }
                if (marker == 0xDA || length < 2) return false;
                i += 2 + length;
            }
            return false;
        }

        private static int BigEndian(byte[] d, int offset, int count)
        {
            int value = 0;
            for (int k = 0; k < count; k++) value = (value << 8) | d[offset + k];
            return value;
        }
    }
}
