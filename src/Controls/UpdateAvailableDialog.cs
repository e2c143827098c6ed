/*
 * Builds a fixed-width card from skin colors and stacks a heading, a detail text and an update
 * button vertically. Each element is placed from the previous one's Bottom, and the card height is
 * then set to fit the button. The detail text falls back to a file count and download-size summary
 * when none is given. CenterIn places the card in a host, and OnPaint adds a one-pixel border in a
 * lightened card color.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Patcher.Models;

namespace Patcher.Controls;

/// <summary>
/// Centered "update available" card. Invokes UpdateRequested when the user
/// starts the update.
/// </summary>
public sealed class UpdateAvailableDialog : Panel
{
    private readonly Color _border;

    public event Action? UpdateRequested;

    public UpdateAvailableDialog(SkinConfig skin, int fileCount, long totalBytes, string heading = "Update Available", string detail = "")
    {
        // Each color is read from the skin, and a built-in color is passed along for each one.
        var cardBackground = skin.ParseColor(skin.CardColor, Color.FromArgb(21, 27, 39));
        var cardText = skin.ParseColor(skin.CardTextColor, Color.FromArgb(230, 233, 239));
        var accent = skin.ParseColor(skin.AccentColor, Color.FromArgb(245, 166, 35));
        var accentText = skin.ParseColor(skin.ButtonTextColor, Color.White);
        _border = ControlPaint.Light(cardBackground, 0.35f);
        DoubleBuffered = true;
        Size = new Size(420, 210);
        BackColor = cardBackground;

        // Whitespace-only detail counts as missing.
        var content = string.IsNullOrWhiteSpace(detail) ? Describe(fileCount, totalBytes) : detail;

        var headingFont = new Font(Font.FontFamily, 14f, FontStyle.Bold);
        // The heading label's height is the measured text height plus 8 px of padding.
        var dialogHeadingHeight = TextRenderer.MeasureText(heading, headingFont).Height + 8;

        // UseMnemonic false makes an ampersand in the text show literally instead of marking an
        // access key.
        var headingLabel = new Label
        {
            Text = heading,
            ForeColor = accent,
            Font = headingFont,
            AutoSize = false,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, 24, Width - 40, dialogHeadingHeight)
        };

        // Measuring with the label's width and WordBreak gives the wrapped height, so long detail
        // text grows the card instead of being clipped.
        var detailSize = TextRenderer.MeasureText(content, Font, new Size(Width - 40, int.MaxValue), TextFormatFlags.WordBreak);
        var detailLabel = new Label
        {
            Text = content,
            ForeColor = cardText,
            AutoSize = false,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(20, headingLabel.Bottom + 8, Width - 40, detailSize.Height + 10)
        };

        var updateButton = new AccentButton
        {
            Text = "Update Now",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            TopColor = ControlPaint.Light(accent, 0.15f),
            BottomColor = ControlPaint.Dark(accent, 0.1f),
            ForeColor = accentText,
            Bounds = new Rectangle(28, detailLabel.Bottom + 12, Width - 56, 44),
            Cursor = Cursors.Hand
        };
        updateButton.Click += (_, _) => UpdateRequested?.Invoke();

        Controls.Add(headingLabel);
        Controls.Add(detailLabel);
        Controls.Add(updateButton);
        // Only the height adapts to the content, while the width stays at 420.
        Height = updateButton.Bottom + 24;
    }

    private static string Describe(int fileCount, long totalBytes)
    {
        var count = fileCount == 1 ? "1 file" : $"{fileCount} files";
        // A size of zero or less drops the size part, for example "3 files need updating.".
        if (totalBytes <= 0) return count + " need updating.";
        // Uses binary units. For example, 5,242,880 bytes gives "5 MB" and 1,536 gives "1.5 KB",
        // while gigabytes keep up to two decimals.
        var size = totalBytes >= 1024L * 1024 * 1024 ? $"{totalBytes / (1024.0 * 1024 * 1024):0.##} GB"
            : totalBytes >= 1024L * 1024 ? $"{totalBytes / (1024.0 * 1024):0.#} MB"
            : $"{totalBytes / 1024.0:0.#} KB";
        return count + " to download (" + size + ").";
    }

    public void CenterIn(Control? host)
    {
        if (host == null) return;
        // The clamp keeps the card at 0 instead of going negative when the host is smaller than
        // the card.
        Location = new Point(
            Math.Max(0, (host.ClientSize.Width - Width) / 2),
            Math.Max(0, (host.ClientSize.Height - Height) / 2));
        BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(_border);
        // Subtracting one from each dimension keeps the one-pixel pen's right and bottom edges
        // inside the panel.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
