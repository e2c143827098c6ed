using System.Drawing.Drawing2D;

namespace Patcher.Controls;

/// <summary>
/// A flat button filled with a vertical TopColor-to-BottomColor gradient, its text centred.
/// </summary>
public class AccentButton : Button
{
    public Color TopColor { get; set; } = Color.FromArgb(250, 184, 80);
    public Color BottomColor { get; set; } = Color.FromArgb(220, 140, 20);

    public AccentButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var bounds = ClientRectangle;
        // The gradient brush cannot be built over an empty rectangle.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // A disabled button is drawn dimmed so it reads as unavailable.
        var top = Enabled ? TopColor : Color.FromArgb(110, TopColor);
        var bottom = Enabled ? BottomColor : Color.FromArgb(110, BottomColor);
        using (var brush = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical))
            pevent.Graphics.FillRectangle(brush, bounds);

        TextRenderer.DrawText(pevent.Graphics, Text, Font, bounds, Enabled ? ForeColor : Color.FromArgb(160, ForeColor),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
