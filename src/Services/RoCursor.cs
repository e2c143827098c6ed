/*
 * Builds a custom mouse cursor from a sprite stored in the game's GRF archives. Load takes the
 * sprite path and frame from the skin. ReadFromGrfs walks the archives listed in the [Data]
 * section of DATA.ini and returns the first one's copy of the sprite. SprReader then decodes the
 * chosen frame, and FromBitmap turns that bitmap into a Windows cursor with the configured hotspot
 * through CreateIconIndirect. A missing setting, file, sprite or frame, or an exception while
 * building the cursor, yields null.
 */
using System.Runtime.InteropServices;
using Patcher.Models;

namespace Patcher.Services;

internal static class RoCursor
{
    public static Cursor? Load(SkinConfig skin, string gameRoot)
    {
        if (string.IsNullOrWhiteSpace(skin.CursorSpritePath))
        {
            return null;
        }

        var sprBytes = ReadFromGrfs(gameRoot, skin.CursorSpritePath);
        if (sprBytes is null)
        {
            return null;
        }

        // The frame is disposed once FromBitmap returns, which is safe because FromBitmap redraws
        // it into its own bitmap.
        using var frame = SprReader.DecodeFrame(sprBytes, skin.CursorFrame);
        return frame is null ? null : FromBitmap(frame, skin.CursorHotspotX, skin.CursorHotspotY);
    }

    // Searches every GRF listed in DATA.ini, in key order, and returns the sprite from the
    // first one that holds the path.
    private static byte[]? ReadFromGrfs(string gameRoot, string spritePath)
    {
        foreach (var grfPath in GrfPathsFromDataIni(gameRoot))
        {
            if (!File.Exists(grfPath))
            {
                continue;
            }

            using var archive = GrfArchive.Open(grfPath);
            // Open may return null; that archive is then skipped like a missing file.
            var bytes = archive?.Read(spritePath);
            if (bytes is not null)
            {
                return bytes;
            }
        }

        return null;
    }

    // Every GRF declared in DATA.ini's [Data] section, in ascending key order.
    private static IEnumerable<string> GrfPathsFromDataIni(string gameRoot)
    {
        string? iniPath = null;
        // The upper-case name is tried first; on a case-insensitive file system it matches either
        // spelling.
        foreach (var candidate in new[] { "DATA.ini", "data.ini" })
        {
            var full = Path.Combine(gameRoot, candidate);
            if (File.Exists(full))
            {
                iniPath = full;
                break;
            }
        }

        if (iniPath is null)
        {
            yield break;
        }

        // Entries are sorted by numeric key, so line order does not matter and a repeated key
        // keeps its last value. Example: "2=b.grf" then "0=a.grf" yields a.grf, then b.grf.
        var entries = new SortedDictionary<int, string>();
        var inDataSection = false;
        foreach (var rawLine in File.ReadAllLines(iniPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('['))
            {
                // Every section header resets the flag, so only key lines between [Data] and the
                // next header are read.
                inDataSection = line.Equals("[Data]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inDataSection)
            {
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq > 0 && int.TryParse(line[..eq].Trim(), out var index))
            {
                var value = line[(eq + 1)..].Trim();
                if (value.Length > 0)
                {
                    entries[index] = value;
                }
            }
        }

        foreach (var value in entries.Values)
        {
            // Relative values resolve against the game folder; Path.Combine keeps a rooted value
            // as it is.
            yield return Path.GetFullPath(Path.Combine(gameRoot, value));
        }
    }

    /// <summary>
    /// Loads the decoded sprite frame as a .NET cursor with a custom hotspot.
    /// GDI's CreateCursor only accepts 1-bit bitmaps, so this uses CreateIconIndirect instead,
    /// which takes full color bitmaps with an alpha channel and supports hotspot coordinates.
    /// </summary>
    private static Cursor? FromBitmap(Bitmap source, int hotspotX, int hotspotY)
    {
        try
        {
            // Redraw the frame onto a 32bpp ARGB bitmap so the color bitmap carries alpha.
            using var oriented = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gfx = Graphics.FromImage(oriented))
            {
                gfx.Clear(Color.Transparent);
                gfx.DrawImage(source, 0, 0, source.Width, source.Height);
            }

            // ICONINFO needs a mask bitmap alongside the color bitmap; a new 1bpp bitmap serves as
            // a blank one.
            using var dummyMask = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            var hbmColor = oriented.GetHbitmap(Color.FromArgb(0));
            var hbmMask = dummyMask.GetHbitmap();
            try
            {
                // fIcon false makes this a cursor, so the hotspot is used; it is clamped into the
                // frame, e.g. on a 32-pixel-wide frame 40 becomes 31 and -3 becomes 0.
                var info = new IconInfo
                {
                    fIcon = false,
                    xHotspot = Math.Clamp(hotspotX, 0, source.Width - 1),
                    yHotspot = Math.Clamp(hotspotY, 0, source.Height - 1),
                    hbmMask = hbmMask,
                    hbmColor = hbmColor,
                };
                var handle = CreateIconIndirect(ref info);
                // A zero handle means CreateIconIndirect failed.
                return handle == IntPtr.Zero ? null : new Cursor(handle);
            }
            finally
            {
                // CreateIconIndirect keeps its own copies of the bitmaps, so both GDI handles are
                // freed here whether or not it succeeded.
                DeleteObject(hbmColor);
                DeleteObject(hbmMask);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't build the RO cursor.", ex);
            return null;
        }
    }

    /// <summary>
    /// Sequential layout mirrors the Win32 ICONINFO structure; the bool marshals as a four-byte
    /// BOOL by default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreateIconIndirect(ref IconInfo icon);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
