/*
 * Checks NavIcons.Load. It reads a named PNG from a folder, scales it to the requested square size
 * and recolours it. A missing or unreadable file gives null.
 */
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class NavIconsTests
{
    [Fact]
    public void Load_TintsTheIcon_KeepingItsShape()
    {
        using var dir = new TempDir();
        using (var source = new Bitmap(8, 8))
        {
            using (var g = Graphics.FromImage(source))
            {
                g.Clear(Color.Transparent);
                g.FillRectangle(Brushes.White, 0, 0, 4, 8);
            }
            source.Save(Path.Combine(dir.Path, "Home.png"), System.Drawing.Imaging.ImageFormat.Png);
        }

        using var icon = NavIcons.Load(dir.Path, "Home", Color.FromArgb(10, 20, 30), 16);

        Assert.NotNull(icon);
        Assert.Equal(new Size(16, 16), icon!.Size);
        // The opaque left half of the 8x8 source becomes the tint at full alpha. The transparent
        // right half stays clear after scaling to 16x16.
        Assert.Equal(Color.FromArgb(255, 10, 20, 30), icon.GetPixel(2, 8));
        Assert.Equal(0, icon.GetPixel(13, 8).A);
    }

    [Fact]
    public void Load_MissingOrUnreadableIcon_GivesNull()
    {
        using var dir = new TempDir();
        dir.Write("Broken.png", "not a png");

        Assert.Null(NavIcons.Load(dir.Path, "Missing", Color.Red, 16));
        Assert.Null(NavIcons.Load(dir.Path, "Broken", Color.Red, 16));
    }
}
