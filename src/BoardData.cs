/*
 * Packs a 128 by 72 board into 4608 bytes, two pixels per byte with colours 0 to 7, and converts
 * between that form and Base64 text. MergeDraft lays a player's edits over a newer saved copy,
 * pixel by pixel.
 */
using System;

namespace ValheimWhiteboard
{
    public static class BoardData
    {
        public const int Width = 128;
        public const int Height = 72;
        public const int ByteCount = 4608;
        public const int Colors = 8;

        public static bool TryDecode(string encoded, out byte[] pixels)
        {
            pixels = null;
            // 4608 bytes encode to exactly 6144 Base64 characters, so other lengths are refused
            // before decoding.
            if (encoded == null || encoded.Length != 6144) return false;
            try { pixels = Convert.FromBase64String(encoded); } catch (FormatException) { return false; }
            if (pixels.Length != ByteCount) return false;
            for (int i = 0; i < pixels.Length; i++)
                if ((pixels[i] & 15) >= Colors || (pixels[i] >> 4) >= Colors) return false;
            return true;
        }

        public static byte Pixel(byte[] pixels, int x, int y)
        {
            int i = y * Width + x;
            // Even pixel indices use the low nibble and odd ones the high nibble: pixel (3, 1) is
            // index 131, which is the high nibble of byte 65.
            return (byte)((pixels[i / 2] >> ((i & 1) * 4)) & 15);
        }

        public static void SetPixel(byte[] pixels, int x, int y, byte color)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height || color >= Colors) return;
            int i = y * Width + x;
            int shift = (i & 1) * 4;
            pixels[i / 2] = (byte)((pixels[i / 2] & ~(15 << shift)) | (color << shift));
        }

        public static byte[] MergeDraft(byte[] saved, byte[] baseline, byte[] draft)
        {
            byte[] result = (byte[])saved.Clone();
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
                if (Pixel(draft, x, y) != Pixel(baseline, x, y)) SetPixel(result, x, y, Pixel(draft, x, y));
            return result;
        }
    }
}
