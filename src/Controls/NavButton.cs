/*
 * Draws a custom navigation button with a centered icon and a caption beneath it, a translucent
 * overlay on hover, a thin top separator line, and an optional pulsing notification badge. The
 * mouse-enter and mouse-leave handlers toggle the hover flag and repaint. The ShowBadge setter
 * starts or stops a timer; each tick advances a sine phase and repaints only the area around the
 * badge. OnPaint lays everything out from IconTopMargin and IconTextGap, and DrawBadge records the
 * badge bounds that the next tick invalidates.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Patcher.Controls;

public class NavButton : Button
{
    private Color _separatorColor = Color.FromArgb(44, 54, 72);
    /// <summary>
    /// The default alpha of 30 makes this a faint white wash painted over BackColor, so the button
    /// lightens on hover instead of changing colour.
    /// </summary>
    private Color _hoverColor = Color.FromArgb(30, 255, 255, 255);
    private bool _isHovered;
    private bool _showBadge;
    /// <summary>
    /// The sine phase in radians, kept within 0 to 2π by the tick handler. Each tick adds
    /// PulseStep, so one full cycle takes about 2π / 0.42 ≈ 15 ticks, roughly half a second at 33
    /// ms.
    /// </summary>
    private float _pulsePhase;
    private const float PulseStep = 0.42f;

    [Category("Layout"), DefaultValue(10)]
    public int IconTopMargin { get; set; } = 10;

    [Category("Layout"), DefaultValue(8)]
    public int IconTextGap { get; set; } = 8;

    private readonly System.Windows.Forms.Timer _pulseTimer = new() { Interval = 33 };
    /// <summary>
    /// Stays empty until the badge has been painted once, and the tick handler repaints the whole
    /// client area until then.
    /// </summary>
    private Rectangle _lastBadgeBounds = Rectangle.Empty;

    [Category("Appearance"), DefaultValue(typeof(Color), "232, 66, 66")]
    public Color BadgeColor { get; set; } = Color.FromArgb(232, 66, 66);

    [Category("Appearance"), DefaultValue(10)]
    public int BadgeSize { get; set; } = 10;

    public NavButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        TabStop = false;
        AutoSize = false;
        _pulseTimer.Tick += (_, _) =>
        {
            _pulsePhase += PulseStep;
            if (_pulsePhase > MathF.PI * 2) _pulsePhase -= MathF.PI * 2;
            // The stored bounds are the core inflated by 8, and this adds 2 more, so the repaint
            // covers the largest glow (core plus 7) with margin.
            Invalidate(_lastBadgeBounds.IsEmpty ? ClientRectangle : Rectangle.Inflate(_lastBadgeBounds, 2, 2));
        };
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned here, so it is disposed with the control.
        if (disposing) _pulseTimer.Dispose();
        base.Dispose(disposing);
    }

    [Category("Appearance"), DefaultValue(typeof(Color), "44, 54, 72")]
    public Color SeparatorColor
    {
        get => _separatorColor;
        set { _separatorColor = value; Invalidate(); }
    }

    [Category("Appearance"), DefaultValue(typeof(Color), "30, 255, 255, 255")]
    public Color HoverColor
    {
        get => _hoverColor;
        set { _hoverColor = value; Invalidate(); }
    }

    [Category("Appearance"), DefaultValue(false)]
    public bool ShowBadge
    {
        get => _showBadge;
        set
        {
            // Setting the current value again returns early, so a running pulse is not reset to
            // phase zero.
            if (_showBadge == value) return;
            _showBadge = value;
            if (_showBadge)
            {
                _pulsePhase = 0f;
                _pulseTimer.Start();
            }
            else
            {
                _pulseTimer.Stop();
            }
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _isHovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _isHovered = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using (var bgBrush = new SolidBrush(BackColor))
        {
            g.FillRectangle(bgBrush, ClientRectangle);
        }

        // The overlay is painted after the background and before the icon, so only the background
        // tints. A disabled button never shows it.
        if (_isHovered && Enabled)
        {
            using var hoverBrush = new SolidBrush(_hoverColor);
            g.FillRectangle(hoverBrush, ClientRectangle);
        }

        var iconRect = Rectangle.Empty;
        if (Image != null)
        {
            // The icon is centered horizontally. For example, a 32 px image in an 80 px button
            // sits at X = 24.
            iconRect = new Rectangle((Width - Image.Width) / 2, IconTopMargin, Image.Width, Image.Height);
            g.DrawImage(Image, iconRect);
        }

        if (!string.IsNullOrEmpty(Text))
        {
            var textSize = TextRenderer.MeasureText(g, Text, Font, new Size(Width, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            // Without an image, the caption takes the icon's top position, otherwise it starts
            // IconTextGap below the icon.
            var textY = iconRect.IsEmpty ? IconTopMargin : iconRect.Bottom + IconTextGap;
            var textRect = new Rectangle(0, textY, Width, textSize.Height);
            TextRenderer.DrawText(g, Text, Font, textRect, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }

        // The badge is drawn after the icon and text so it overlaps them. The separator comes
        // last, so it sits on top.
        if (_showBadge) DrawBadge(g, iconRect);
        DrawSeparator(g);
    }

    private void DrawBadge(Graphics g, Rectangle iconRect)
    {
        // Drawn over the icon's top-right corner. Outer radius pulses between
        // 2px and 7px (the glow).
        var core = iconRect.IsEmpty
            ? new Rectangle(Width - BadgeSize - 8, IconTopMargin, BadgeSize, BadgeSize)
            : new Rectangle(iconRect.Right - BadgeSize / 2, iconRect.Top - BadgeSize / 3, BadgeSize, BadgeSize);
        // The clamps keep the badge at least 2 px inside the right and top edges. For example,
        // with a 32 px icon at X = 24, Top = 10 and BadgeSize 10, the core becomes X = 56 − 5 = 51
        // and Y = 10 − 3 = 7.
        core.X = Math.Min(core.X, Width - BadgeSize - 2);
        core.Y = Math.Max(core.Y, 2);

        // Maps the sine from −1…1 onto 0…1.
        var pulse = (MathF.Sin(_pulsePhase) + 1f) / 2f;
        var grow = (int)MathF.Round(2f + pulse * 5f);
        var outer = Rectangle.Inflate(core, grow, grow);
        _lastBadgeBounds = Rectangle.Inflate(core, 8, 8);

        // BackColor halo behind the badge.
        var halo = Rectangle.Inflate(core, 2, 2);
        // Clearing a ring in BackColor separates the badge from the icon underneath it.
        using (var haloBrush = new SolidBrush(BackColor))
        {
            g.FillEllipse(haloBrush, halo);
        }

        // The glow fades as it grows. At pulse 0 it has alpha 90 at 2 px; at pulse 1 its alpha is
        // 0, and it is skipped entirely.
        var alpha = (int)(90f * (1f - pulse));
        if (alpha > 0)
        {
            using var glowBrush = new SolidBrush(Color.FromArgb(alpha, BadgeColor));
            g.FillEllipse(glowBrush, outer);
        }

        // Rounds to either 0 or 1, so the solid core swells by one pixel near the peak of the
        // pulse.
        var coreGrow = (int)MathF.Round(pulse);
        var coreOuter = Rectangle.Inflate(core, coreGrow, coreGrow);
        using var coreBrush = new SolidBrush(BadgeColor);
        g.FillEllipse(coreBrush, coreOuter);
    }

    private void DrawSeparator(Graphics g)
    {
        // Skips drawing when the button is too narrow for a meaningful gradient rectangle.
        if (Width <= 1) return;
        var clear = Color.FromArgb(0, _separatorColor);
        using var sepBrush = new LinearGradientBrush(
            new Rectangle(0, 0, Width, 2),
            clear, clear, LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = new[] { clear, _separatorColor, clear },
                Positions = new[] { 0f, 0.5f, 1f }
            }
        };
        // Draws a 1 px line along the top edge that is transparent at both ends and fully
        // SeparatorColor at the middle.
        g.FillRectangle(sepBrush, new Rectangle(0, 0, Width, 1));
    }
}
