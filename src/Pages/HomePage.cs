using Patcher.Controls;
using Patcher.Models;
using Patcher.Services;

namespace Patcher.Pages;

/// <summary>
/// The first page: the latest announcements, the installed game version and Start Game.
/// </summary>
public sealed class HomePage : UserControl
{
    private const int Pad = 32;
    private const int RowHeight = 34;

    private SkinConfig? _skin;
    private readonly Panel _newsList = new() { BackColor = Color.Transparent, AutoScroll = true };
    private readonly Label _version = new() { AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly AccentButton _startButton = new() { Text = "Start Game", Size = new Size(200, 52), Cursor = Cursors.Hand };

    public event Action<NewsItem>? ArticleRequested;
    public event Action? StartGameRequested;
    public event Action<string>? StatusRequested;

    public HomePage()
    {
        DoubleBuffered = true;
        _startButton.Click += (_, _) => StartGameRequested?.Invoke();
        Resize += (_, _) => LayoutContent();
    }

    public void Initialize(SkinConfig skin)
    {
        _skin = skin;
        var accent = skin.ParseColor(skin.AccentColor, Color.FromArgb(245, 166, 35));
        _version.ForeColor = skin.ParseColor(skin.CardTextColor, Color.FromArgb(230, 233, 239));
        _version.Font = new Font("Segoe UI", 10f);
        _startButton.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        _startButton.TopColor = ControlPaint.Light(accent, 0.15f);
        _startButton.BottomColor = ControlPaint.Dark(accent, 0.1f);
        _startButton.ForeColor = skin.ParseColor(skin.ButtonTextColor, Color.White);

        Controls.Add(PageHeading.Create(skin, "News"));
        Controls.AddRange(new Control[] { _newsList, _version, _startButton });
        // What was installed before this start; the first update check replaces it.
        SetGameVersion(InstalledVersionStore.Load(), false);
        ApplyNews(new List<NewsItem>());
    }

    /// <summary>
    /// One row per item: tag, date and title. A click opens the article.
    /// </summary>
    public void ApplyNews(List<NewsItem> items)
    {
        if (_skin == null) return;
        var accent = _skin.ParseColor(_skin.AccentColor, Color.FromArgb(245, 166, 35));
        var text = _skin.ParseColor(_skin.CardTextColor, Color.FromArgb(230, 233, 239));

        _newsList.SuspendLayout();
        foreach (Control old in _newsList.Controls.Cast<Control>().ToList())
            old.Dispose();

        // Every cell of the list is a plain label on the page's artwork.
        Label Cell(string content, Color color, Font font, int x, int y) => new()
        {
            Text = content,
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = color,
            Font = font,
            UseMnemonic = false,
            Location = new Point(x, y),
        };

        if (items.Count == 0)
            _newsList.Controls.Add(Cell("No news right now.", text, new Font("Segoe UI", 10f), 0, 0));

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var tag = Cell(string.IsNullOrWhiteSpace(item.Tag) ? "News" : item.Tag, _skin.ParseColor(_skin.ButtonTextColor, Color.White),
                new Font("Segoe UI", 8.5f, FontStyle.Bold), 0, i * RowHeight + 6);
            tag.BackColor = accent;
            tag.Padding = new Padding(6, 2, 6, 2);
            var date = Cell(item.Date, Color.FromArgb(160, text.R, text.G, text.B), new Font("Segoe UI", 9f), 110, i * RowHeight + 7);
            var title = Cell(item.Title, text, new Font("Segoe UI", 11f, FontStyle.Bold), 220, i * RowHeight + 4);
            foreach (var label in new[] { tag, date, title })
            {
                label.Cursor = Cursors.Hand;
                label.Click += (_, _) => ArticleRequested?.Invoke(item);
                _newsList.Controls.Add(label);
            }
        }
        _newsList.ResumeLayout(true);
    }

    public void SetStartEnabled(bool enabled) => _startButton.Enabled = enabled;

    public void SetGameVersion(string installed, bool updateAvailable)
    {
        var version = string.IsNullOrWhiteSpace(installed) ? "not installed yet" : installed;
        _version.Text = "Game version: " + version + (updateAvailable ? "  (an update is waiting)" : "");
        LayoutContent();
    }

    private void LayoutContent()
    {
        // The status line covers the bottom 35 px of the viewport, so the button sits above it.
        _startButton.Location = new Point(Width - Pad - _startButton.Width, Height - 35 - 16 - _startButton.Height);
        _version.Location = new Point(Pad, _startButton.Top + (_startButton.Height - _version.Height) / 2);
        _newsList.Bounds = new Rectangle(Pad, 100, Math.Max(0, Width - 2 * Pad), Math.Max(0, _startButton.Top - 16 - 100));
    }
}
