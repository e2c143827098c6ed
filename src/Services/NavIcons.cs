namespace Patcher.Services;

/// <summary>
/// Tints the skin's PNG icons: each icon's shape comes from its alpha channel, its colour from
/// the skin.
/// </summary>
internal static class NavIcons
{
    /// <summary>
    /// &lt;iconDir&gt;/&lt;name&gt;.png scaled to size x size in one colour, or null when there
    /// is no such file or it can't be read.
    /// </summary>
    public static Bitmap? Load(string iconDir, string name, Color color, int size)
    {
        var path = Path.Combine(iconDir, name + ".png");
        if (!File.Exists(path))
            return null;

        try
        {
            // Read through a copy so the PNG file is not held open while the icon lives.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var source = Image.FromStream(stream);
            var icon = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(icon))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, new Rectangle(0, 0, size, size));
            }

            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                    icon.SetPixel(x, y, Color.FromArgb(icon.GetPixel(x, y).A, color));
            }
            return icon;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't load the icon '" + path + "'.", ex);
            return null;
        }
    }
}
