/*
 * Decodes one indexed frame of a sprite byte buffer into a 32-bit ARGB bitmap. DecodeFrame reads
 * the header and walks the frames in order, because each frame's byte length depends on its own
 * size fields. It hands the chosen frame's palette indices to ToBitmap, expanding them first with
 * Decompress from version 21 on. Any exception is logged and gives null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Patcher.Services;

/// <summary>Minimal RO SPR reader, enough for the custom cursor's indexed frames.</summary>
internal static class SprReader
{
    public static Bitmap? DecodeFrame(byte[] spr, int frameIndex)
    {
        try
        {
            if (spr == null || spr.Length < 8 || spr[0] != 'S' || spr[1] != 'P') return null;
            // The major byte (offset 3) and minor byte (offset 2) combine into one number, so
            // major 2 and minor 1 give 21, the first version with compressed frames and a second
            // count.
            int minor = spr[2], version = spr[3] * 10 + minor;
            int p = 4;
            int indexedCount = BitConverter.ToUInt16(spr, p); p += 2;
            if (version >= 21) p += 2; // RGBA count
            if (frameIndex < 0 || frameIndex >= indexedCount) return null;
            // The palette is the last 1024 bytes, 256 entries of four bytes each, so a shorter
            // buffer cannot hold one.
            if (spr.Length < 1024) return null;

            int palStart = spr.Length - 1024;
            // Every earlier frame must be parsed just to find where the requested one starts.
            for (int f = 0; f <= frameIndex; f++)
            {
                int width = BitConverter.ToUInt16(spr, p);
                int height = BitConverter.ToUInt16(spr, p + 2);
                p += 4;
                byte[] indices;
                if (version >= 21)
                {
                    int compSize = BitConverter.ToUInt16(spr, p); p += 2;
                    indices = Decompress(spr, p, compSize, width * height);
                    p += compSize;
                }
                else
                {
                    indices = new byte[width * height];
                    // Math.Min keeps a truncated last frame from reading past the buffer, so
                    // missing pixels stay at index 0.
                    Array.Copy(spr, p, indices, 0, Math.Min(width * height, spr.Length - p));
                    p += width * height;
                }
                if (f == frameIndex) return ToBitmap(indices, width, height, spr, palStart);
            }
            return null;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't decode the cursor sprite.", ex);
            return null;
        }
    }

    /// <summary>Zero-run RLE decompression.</summary>
    private static byte[] Decompress(byte[] src, int offset, int length, int expected)
    {
        var pixels = new byte[expected];
        int dst = 0;
        int end = offset + length;
        for (int i = offset; i < end && dst < expected; i++)
        {
            byte b = src[i];
            // A zero byte is followed by a count of zeros, so 05 00 03 07 expands to 05 00 00 00
            // 07. Output stops at the expected size, and any shortfall stays zero.
            if (b != 0) { pixels[dst++] = b; continue; }
            i++;
            int zeros = i < end ? src[i] : 0;
            for (int z = 0; z < zeros && dst < expected; z++) pixels[dst++] = 0;
        }
        return pixels;
    }

    /// <summary>
    /// Index 0 stays transparent because each row is cleared. Other indices read the palette entry
    /// at paletteStart + idx*4 as R, G, B and write it in B, G, R, A order with full alpha.
    /// </summary>
    private static Bitmap ToBitmap(byte[] indices, int width, int height, byte[] palette, int paletteStart)
    {
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[data.Stride];
            for (int y = 0; y < height; y++)
            {
                Array.Clear(row);
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    byte idx = i < indices.Length ? indices[i] : (byte)0;
                    if (idx == 0) continue; // transparent
                    int pi = paletteStart + idx * 4;
                    row[x * 4 + 0] = palette[pi + 2]; // B
                    row[x * 4 + 1] = palette[pi + 1]; // G
                    row[x * 4 + 2] = palette[pi + 0]; // R
                    row[x * 4 + 3] = 255;
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
