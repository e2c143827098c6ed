using Patcher.Models;

namespace Patcher.Pages;

/// <summary>
/// The large accent-coloured title every page starts with, placed below the top bar.
/// </summary>
internal static class PageHeading
{
    public static Label Create(SkinConfig skin, string text) => new()
    {
        Text = text,
        AutoSize = true,
        BackColor = Color.Transparent,
        UseMnemonic = false,
        Font = new Font("Segoe UI", 18f, FontStyle.Bold),
        ForeColor = skin.ParseColor(skin.AccentColor, Color.FromArgb(245, 166, 35)),
        Location = new Point(32, 52),
    };
}
