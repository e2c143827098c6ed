/*
 * Shows one news item as a scrollable reader page over its parent's background. Initialize must
 * supply the skin first; until then Show returns without doing anything. Show fills the labels
 * using skin colours, resets the scroll position, starts loading the hero image without waiting
 * for it, and lays out. The image load runs layout again once the picture arrives or is cleared.
 * LayoutContent stacks the hero, tag and date, title, optional link and body from top to bottom,
 * then sets the scroll extent from the bottom of the body.
 */
using System.Diagnostics;
using Patcher.Models;
using Patcher.Services;

namespace Patcher.Pages;

/// <summary>
/// Full-page reader for a single news article.
/// </summary>
public sealed class NewsArticlePage : UserControl
{
    /// <summary>
    /// Set only by Initialize; while it is null, Show and the image load do nothing.
    /// </summary>
    private SkinConfig? _skin;
    /// <summary>
    /// Belongs to the latest image load; replacing it makes a slower earlier load drop its result
    /// instead of showing an old article's picture.
    /// </summary>
    private CancellationTokenSource? _imageCts;
    private readonly PictureBox _hero = new();
    private readonly Label _tag = new();
    private readonly Label _date = new();
    private readonly Label _title = new();
    private readonly LinkLabel _openLink = new();
    private readonly Label _body = new();
    /// <summary>
    /// Empty when the item has no URL, which hides the link and makes OpenExternal return at once.
    /// </summary>
    private string _url = "";

    /// <summary>
    /// Raised with a short message when the link cannot be opened.
    /// </summary>
    public event Action<string>? StatusRequested;

    public NewsArticlePage()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        AutoScroll = true;

        _tag.AutoSize = true;
        _tag.Padding = new Padding(8, 3, 8, 3);
        _tag.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);

        _date.AutoSize = true;
        _date.BackColor = Color.Transparent;

        _title.AutoSize = false;
        _title.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
        _title.BackColor = Color.Transparent;
        _title.UseMnemonic = false;

        _body.AutoSize = false;
        _body.Font = new Font("Segoe UI", 11f);
        _body.BackColor = Color.Transparent;
        _body.UseMnemonic = false;

        _openLink.AutoSize = true;
        _openLink.Font = new Font("Segoe UI", 10f, FontStyle.Underline);
        _openLink.Visible = false;
        _openLink.Click += (_, _) => OpenExternal();

        _hero.SizeMode = PictureBoxSizeMode.Zoom;
        _hero.BackColor = Color.Transparent;
        _hero.Visible = false;

        Controls.AddRange(new Control[] { _hero, _tag, _date, _title, _openLink, _body });
        // Widths and wrapped heights depend on the control width, so every resize re-runs the
        // layout.
        Resize += (_, _) => LayoutContent();
    }

    public void Initialize(SkinConfig skin)
    {
        _skin = skin;
    }

    public void Show(NewsItem item)
    {
        if (_skin == null) return;
        var accent = _skin.ParseColor(_skin.AccentColor, Color.FromArgb(245, 166, 35));
        var text = _skin.ParseColor(_skin.CardTextColor, Color.FromArgb(230, 233, 239));
        var buttonText = _skin.ParseColor(_skin.ButtonTextColor, Color.White);

        _tag.Text = string.IsNullOrWhiteSpace(item.Tag) ? "News" : item.Tag;
        _tag.BackColor = accent;
        _tag.ForeColor = buttonText;
        _date.Text = item.Date;
        // The date uses the text colour at alpha 160 of 255, about 63% opacity, so it is dimmer
        // than the body.
        _date.ForeColor = Color.FromArgb(160, text.R, text.G, text.B);

        _title.Text = item.Title;
        _title.ForeColor = accent;

        _body.Text = string.IsNullOrWhiteSpace(item.Description)
            ? "(No details were included with this announcement.)"
            : item.Description;
        _body.ForeColor = text;

        _url = item.Url ?? "";
        _openLink.Text = _url;
        _openLink.Visible = !string.IsNullOrWhiteSpace(_url);
        _openLink.LinkColor = accent;
        _openLink.ActiveLinkColor = accent;

        // A new article opens at its top, not at the scroll offset of the one before.
        AutoScrollPosition = Point.Empty;
        // Not awaited: layout runs now without the picture, and the load runs layout again when it
        // finishes.
        LoadHeroAsync(item.Image);
        LayoutContent();
    }

    private async void LoadHeroAsync(string image)
    {
        // Cancelling the previous token makes an earlier load see cancellation after its awaits
        // and discard its bitmap.
        _imageCts?.Cancel();
        _imageCts?.Dispose();
        _imageCts = new CancellationTokenSource();
        var token = _imageCts.Token;

        _hero.Visible = false;
        // The old bitmap is disposed before it is cleared, and the hero stays hidden until the new
        // image is ready.
        _hero.Image?.Dispose();
        _hero.Image = null;
        // With no image, layout runs now so the space held by the previous hero closes.
        if (_skin == null || string.IsNullOrWhiteSpace(image)) { LayoutContent(); return; }

        var file = await NewsImageCache.ResolveAsync(image, _skin.ResolvePath, token);
        // Checked after the await because another article may have been shown, or the control
        // disposed, in the meantime.
        if (file == null || token.IsCancellationRequested || IsDisposed || !File.Exists(file)) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(file, token);
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and source image be disposed right away;
            // an image read from a stream otherwise needs that stream kept open.
            var bitmap = new Bitmap(source);
            // Checked again because the file read was awaited.
            if (token.IsCancellationRequested || IsDisposed) { bitmap.Dispose(); return; }
            _hero.Image = bitmap;
            _hero.Visible = true;
            LayoutContent();
        }
        catch (Exception ex) { ErrorLogger.Log("Couldn't display the article image '" + image + "'.", ex); }
    }

    private void LayoutContent()
    {
        // Below 80 px wide, the previous positions are kept.
        if (Width < 80) return;
        var pad = 32;
        // Example: Width 800 and a 17 px scrollbar give max(132, 751) - 32 = 719. Content is never
        // narrower than 100 px.
        var contentWidth = Math.Max(132, Width - pad - SystemInformation.VerticalScrollBarWidth) - pad;
        // Child locations are client coordinates, so a scrolled page places them from its
        // scrolled origin (AutoScrollPosition.Y is 0 or negative).
        var y = 64 + AutoScrollPosition.Y;
        if (_hero.Visible && _hero.Image != null)
        {
            // The hero is 42% of the content width, capped at 320: 719 gives 301, while 919 gives
            // 385, which is capped to 320.
            var heroHeight = Math.Min(320, (int)(contentWidth * 0.42f));
            _hero.Bounds = new Rectangle(pad, y, contentWidth, heroHeight);
            y = _hero.Bottom + 18;
        }

        _tag.Location = new Point(pad, y);
        _date.Location = new Point(_tag.Right + 12, y + 2);
        y = _tag.Bottom + 20;

        // The height is measured with wrapping at the content width, and 10 px is added so
        // descenders are not clipped.
        var titleSize = TextRenderer.MeasureText(_title.Text, _title.Font, new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
        _title.Bounds = new Rectangle(pad, y, contentWidth, titleSize.Height + 10);
        y = _title.Bottom + 10;

        if (_openLink.Visible)
        {
            // A height of 0 leaves the height free, so a long URL wraps within the content width.
            _openLink.MaximumSize = new Size(contentWidth, 0);
            _openLink.Location = new Point(pad, y);
            y = _openLink.Bottom + 16;
        }
        else y += 6;

        var bodySize = TextRenderer.MeasureText(_body.Text, _body.Font, new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
        _body.Bounds = new Rectangle(pad, y, contentWidth, Math.Max(40, bodySize.Height + 8));
        // Subtracting the scroll offset (0 or negative) turns the body bottom back into unscrolled
        // coordinates, so the extent stays the same at any scroll position. A 32 px margin is
        // added at the bottom.
        AutoScrollMinSize = new Size(0, _body.Bottom - AutoScrollPosition.Y + 32);
    }

    private void OpenExternal()
    {
        if (string.IsNullOrWhiteSpace(_url)) return;
        // Only absolute http or https URLs are launched; anything else is logged and reported
        // through StatusRequested.
        if (!Uri.TryCreate(_url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ErrorLogger.Log("Couldn't open '" + _url + "'.", new InvalidOperationException("Only web links can be opened."));
            StatusRequested?.Invoke("Couldn't open that link.");
            return;
        }
        // Shell execution passes the URL to the system's default handler.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLogger.Log("Couldn't open '" + _url + "'.", ex); StatusRequested?.Invoke("Couldn't open that link."); }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Parent != null)
        {
            var rect = new Rectangle(Left, Top, Width, Height);
            // The graphics are shifted so the parent paints in its own coordinates, which puts the
            // area under this control at the origin.
            e.Graphics.TranslateTransform(-Left, -Top);
            try
            {
                using var pe = new PaintEventArgs(e.Graphics, rect);
                InvokePaintBackground(Parent, pe);
                InvokePaint(Parent, pe);
            }
            finally
            {
                // Restored in finally so the overlay below draws in this control's coordinates
                // even if the parent's painting throws.
                e.Graphics.TranslateTransform(Left, Top);
            }
        }
        else
        {
            base.OnPaintBackground(e);
        }

        // A gradient brush cannot be built on an empty rectangle.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
        // The vertical gradient goes from alpha 150 to 190, darkening the background more toward
        // the bottom.
        using var overlay = new System.Drawing.Drawing2D.LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(150, 12, 16, 24),
            Color.FromArgb(190, 8, 10, 16),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(overlay, ClientRectangle);
    }
}
