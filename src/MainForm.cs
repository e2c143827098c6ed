/*
 * Runs a borderless launcher window that checks a patch manifest, downloads outdated game files,
 * verifies them and starts the game, and keeps running in the notification area. Startup runs once
 * after the window handle exists: it hides to the tray if asked, waits for an optional delay, does
 * a first update check, then starts timers that re-check game patches, launcher UI updates, news
 * and server status. The _state field decides what the bottom action button does and whether the
 * pages allow starting the game, and SetState is the only place that changes it. Async steps
 * report through SetStatus and SetProgress, which move their updates onto the UI thread when
 * needed. A user close only hides the window to the tray; a real exit goes through the tray menu
 * or an update restart, and both set _allowClose first.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using Patcher.Controls;
using Patcher.Models;
using Patcher.Pages;
using Patcher.Services;

namespace Patcher;

/// <summary>
/// The launcher window: sidebar navigation, top bar with links, server time and online players,
/// embedded pages, the patch/start action button and the bottom progress strip. The window keeps
/// running in the system tray, polls for game patches and launcher updates, and notifies the player.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Window style bits OR'd into CreateParams so the borderless form still has a minimize box and
    /// system menu, which lets the taskbar button minimize and restore it.
    /// </summary>
    private const int WS_MINIMIZEBOX = 0x20000;
    private const int WS_SYSMENU = 0x80000;
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HT_CAPTION tells Windows the left button went down on the
    /// caption, so Windows runs its own window drag; TitleBar_MouseDown uses this pair.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HT_CAPTION = 2;
    /// <summary>
    /// Distance in pixels from the sidebar top to the Back button that SetNavBackMode shows while a
    /// news article is open.
    /// </summary>
    private const int BackButtonTopMargin = 24;
    /// <summary>
    /// Poll interval in seconds after a failed patch check; SetPollIntervalFor uses it in place of
    /// NormalPollInterval until a check succeeds again.
    /// </summary>
    private const int FailedCheckRetrySeconds = 20;

    /// <summary>
    /// Skin settings, loaded once in the constructor; layout, colors, URLs, notification switches
    /// and polling intervals below all read from it.
    /// </summary>
    private readonly SkinConfig _skin;
    /// <summary>
    /// Absolute game folder: the skin's GameRoot resolved against the launcher's own directory, so
    /// a GameRoot of ".." points at the parent of the launcher folder.
    /// </summary>
    private readonly string _gameRoot;
    /// <summary>
    /// True when the process was started with the background flag; it makes RunStartupSequenceAsync
    /// hide to the tray and apply the optional start delay.
    /// </summary>
    private readonly bool _startedInBackground;
    private readonly PatchService _patchService = new PatchService();
    /// <summary>
    /// Cancelled in OnFormClosed; the network, hashing and delay calls take this token or one
    /// linked to it, so their awaits end when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new CancellationTokenSource();

    /// <summary>
    /// Created for each download and linked to _lifetimeCts; the Stop button cancels it, which
    /// sends StartDownloadAsync into RefreshPendingAfterStopAsync.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Exists only while the background start delay runs; RestoreFromTray cancels it to skip the
    /// rest of the wait.
    /// </summary>
    private CancellationTokenSource? _backgroundStartDelayCts;
    /// <summary>
    /// Assigned by BuildTrayIcon during construction, before any other member reads it.
    /// </summary>
    private NotifyIcon _trayIcon = null!;
    private Color _accentColor;
    private Color _buttonTextColor;
    private Color _titleTextColor;
    private Color _sidebarColor;
    private Color _sidebarSelectedColor;
    private Color _sidebarSeparatorColor;
    /// <summary>
    /// Action-button colors for the Resume state (updates available) and the Stop state
    /// (downloading); the Start Game setup uses _accentColor instead.
    /// </summary>
    private Color _resumeColor = Color.FromArgb(39, 174, 96);
    private Color _stopColor = Color.FromArgb(224, 62, 62);
    private Button? _selectedNavButton;
    private bool _muted;

    /// <summary>
    /// Set in BuildPages. All five pages stay in pageHost at once, and NavigateTo switches which
    /// one is visible.
    /// </summary>
    private HomePage _homePage = null!;
    private NewsArticlePage _newsArticlePage = null!;
    private RegisterPage _registerPage = null!;
    private ServerInfoPage _serverInfoPage = null!;
    private PatchNotesPage _patchNotesPage = null!;
    /// <summary>
    /// Page currently shown in pageHost, or null before the first NavigateTo.
    /// </summary>
    private UserControl? _currentPage;
    /// <summary>
    /// Background artwork scaled once to pageHost's size and shared as BackgroundImage by every
    /// page; OnFormClosed disposes it.
    /// </summary>
    private Bitmap? _scaledArtwork;

    private ServerStatusService? _serverStatus;
    private System.Windows.Forms.Timer? _clockTimer;
    private System.Windows.Forms.Timer? _statusTimer;
    /// <summary>
    /// Drives the action button and whether the game may start. It is written only through
    /// SetState, which keeps the home and Patch Notes pages in step.
    /// </summary>
    private PatcherState _state;
    /// <summary>
    /// Set just before a real exit or an update restart, so OnFormClosing lets the close through
    /// instead of hiding to the tray.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Icon placed beside the Rankings link; the timer below flips its color every 650 ms.
    /// </summary>
    private PictureBox _rankingIcon;
    private System.Windows.Forms.Timer _rankingIconTimer;
    private bool _rankingIconPulse;

    /// <summary>
    /// Guards OnHandleCreated, so the startup sequence is queued only once even if the handle is
    /// created again.
    /// </summary>
    private bool _startupSequenceQueued;
    /// <summary>
    /// Used up by the first SetVisibleCore(true) call, which then keeps the window hidden when
    /// starting in the tray.
    /// </summary>
    private bool _suppressFirstShow;
    /// <summary>
    /// Built lazily by SetNavBackMode, then reused for every article.
    /// </summary>
    private NavButton? _backNavButton;
    private ContextMenuStrip? _settingsMenu;
    /// <summary>
    /// The update card and the dark scrim behind it; both are null when no card is shown.
    /// </summary>
    private UpdateAvailableDialog? _updateDialog;
    private Panel? _updateScrim;

    /// <summary>
    /// Manifest version from the last successful check; StartDownloadAsync records it as installed
    /// after a patch.
    /// </summary>
    private string? _lastSeenManifestVersion;
    /// <summary>
    /// In-memory record of the last version announced. It is used for manifests without a version,
    /// so the same patch isn't announced again in this session.
    /// </summary>
    private string? _lastNotifiedManifestVersion;
    /// <summary>
    /// Version whose files were last hashed. A silent poll of the same version reuses _pendingFiles
    /// instead of hashing again, and a finished patch resets this to null.
    /// </summary>
    private string? _lastComparedVersion;
    private PatchManifest? _lastManifest;
    /// <summary>
    /// Files still to download, from the last comparison or from the re-check after Stop.
    /// </summary>
    private List<PatchFileEntry> _pendingFiles = new List<PatchFileEntry>();
    private System.Windows.Forms.Timer? _updatePollTimer;

    private Label? _patcherVersionLabel;
    /// <summary>
    /// Launcher UI version already offered this session; CheckPatcherUiUpdateAsync skips a manifest
    /// that carries this version.
    /// </summary>
    private string? _offeredUiVersion;
    /// <summary>
    /// Set when a launcher update was found while hidden but not installed. RestoreFromTray then
    /// runs the check again so the confirmation card can be shown.
    /// </summary>
    private bool _uiUpdateDeferredWhileHidden;
    private System.Windows.Forms.Timer? _uiPollTimer;
    /// <summary>
    /// True while CheckPatcherUiUpdateAsync runs, including while it waits for the player to answer
    /// the card, so the polls don't start a second check.
    /// </summary>
    private bool _uiCheckRunning;

    /// <summary>
    /// State read by OnProgressTrackPaint: the percent to fill, whether the percentage text is
    /// drawn, and the last value painted. SetProgress uses the last value to skip repaints, and -1
    /// forces the next one to paint.
    /// </summary>
    private int _progressPercent;
    private bool _progressActive;
    private int _lastRenderedPercent = -1;
    /// <summary>
    /// Cached window icon, shared by the form and the tray icon.
    /// </summary>
    private Icon? _skinIcon;

    private System.ComponentModel.IContainer? components;
    private Panel titleBar;
    private Label titleLabel;
    private LinkLabel rankingsLink;
    private Label sep1Label;
    private LinkLabel serverStatusLink;
    private Label sep2Label;
    private LinkLabel rulesLink;
    private Label serverTimeCaption;
    private Label serverTimeValue;
    private Label onlinePlayersCaption;
    private Label onlinePlayersValue;
    private Button minimizeButton;
    private Button closeButton;
    private Panel sidebarPanel;
    private NavButton navWebsiteButton;
    private NavButton navRegisterButton;
    private NavButton navPatchNotesButton;
    private NavButton navPurchaseButton;
    private NavButton navVoteButton;
    private NavButton navServerInfoButton;
    private NavButton navDiscordButton;
    private NavButton navFacebookButton;
    private Panel mainAreaPanel;
    private BufferedPanel viewportPanel;
    private BufferedPanel pageHost;
    private Panel bottomBar;
    private Button actionButton;
    private Button volumeButton;
    private Button settingsButton;
    private Label statusLabel;
    private Panel progressTrack;
    private Panel progressFill;
    private Label progressText;

    /// <summary>
    /// Checking and NoServer hide the action button. UpToDate hides it but sets it up as Start
    /// Game, UpdatesAvailable shows Resume, and Downloading shows Stop.
    /// </summary>
    private enum PatcherState
    {
        Checking,
        NoServer,
        UpToDate,
        UpdatesAvailable,
        Downloading,
    }

    /// <summary>
    /// Frees the icon handle that Bitmap.GetHicon creates in BuildTrayIcon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// Used before SendMessage in TitleBar_MouseDown, because the mouse capture must be released
    /// before Windows can take over the drag.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    public MainForm(bool startInBackground = false)
    {
        InitializeComponent();

        // The ranking icon is added to the title bar in code, and LayoutTopBar places it right
        // after the Rankings link.
        _rankingIcon = new PictureBox
        {
            Size = new Size(18, 18),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
        };
        // Clicking the icon opens the same rankings link as the Rankings text.
        _rankingIcon.Click += (_, _) => OpenExternalLink("https://portal.example/?module=ranking&action=character", "Rankings");
        titleBar.Controls.Add(_rankingIcon);

        // Each tick flips the pulse flag and has RefreshRankingIcon reload the image in the other
        // color.
        _rankingIconTimer = new System.Windows.Forms.Timer { Interval = 650 };
        _rankingIconTimer.Tick += (_, _) =>
        {
            _rankingIconPulse = !_rankingIconPulse;
            RefreshRankingIcon();
        };
        _rankingIconTimer.Start();
        // Drawn once now so the icon has an image before the first tick.
        RefreshRankingIcon();

        _startedInBackground = startInBackground;
        // Skin files are read from the PatcherSkin folder next to the executable.
        _skin = SkinConfig.Load(Path.Combine(AppContext.BaseDirectory, "PatcherSkin"));
        _gameRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _skin.GameRoot));
        // A background start, or a skin set to start minimized, keeps the first Show from
        // displaying the window; see SetVisibleCore.
        _suppressFirstShow = _startedInBackground || _skin.StartMinimizedToTray;

        // ApplySkin runs first because it sets _accentColor, which BuildTrayIcon's fallback circle
        // uses, and _sidebarColor, which the version label uses.
        ApplySkin();
        BuildTrayIcon();
        ApplyStartupPreference();
        BuildPatcherVersionLabel();
        // Pages must exist before HidePatchNotesTab, ShowHomePage and the first update check,
        // which all touch them.
        BuildPages();
        HidePatchNotesTab();
        ShowHomePage();
        StartServerStatusPolling();

        // These overlays are brought to the front so they sit above the pages and the bottom bar.
        titleBar.BringToFront();
        statusLabel.BringToFront();
        // The track stays visible the whole time; OnProgressTrackPaint draws the fill and the
        // percentage on it directly.
        progressTrack.Visible = true;
        progressTrack.BringToFront();
        progressTrack.Paint += OnProgressTrackPaint;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // Adds the minimize-box and system-menu styles each time the window handle is created.
            CreateParams cp = base.CreateParams;
            cp.Style |= WS_MINIMIZEBOX | WS_SYSMENU;
            return cp;
        }
    }

    /// <summary>
    /// A new array is built on every access. navPatchNotesButton is left out, so ApplySkin and
    /// SetSelectedNav never restyle it.
    /// </summary>
    private NavButton[] NavButtons => new[]
    {
        navWebsiteButton, navRegisterButton, navPurchaseButton, navVoteButton,
        navServerInfoButton, navDiscordButton, navFacebookButton,
    };

    /// <summary>
    /// Poll interval in milliseconds with a floor of 5 seconds: a skin value of 3 gives 5000, and
    /// 60 gives 60000.
    /// </summary>
    private int NormalPollInterval => Math.Max(5, _skin.UpdateCheckIntervalSeconds) * 1000;

    /// <summary>
    /// BeginInvoke queues the startup until the message loop runs, so it happens after construction
    /// and after SetVisibleCore has hidden or shown the window.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_startupSequenceQueued) return;
        _startupSequenceQueued = true;
        BeginInvoke(new Action(() => { _ = RunStartupSequenceAsync(); }));
    }

    /// <summary>
    /// Runs once per process: hide to the tray if asked, optionally wait, do the first visible
    /// update check, then start the polling timers and the first launcher-UI and news checks.
    /// </summary>
    private async Task RunStartupSequenceAsync()
    {
        if (_startedInBackground || _skin.StartMinimizedToTray)
            MinimizeToTray();

        // The delay applies only to background starts, not to a skin that only sets
        // StartMinimizedToTray.
        if (_startedInBackground && _skin.BackgroundStartDelaySeconds > 0)
        {
            _backgroundStartDelayCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            try
            {
                // The delay token is linked to _lifetimeCts, so the wait ends either when
                // RestoreFromTray cancels it or when the form closes; the exception filters below
                // tell the two apart.
                await Task.Delay(TimeSpan.FromSeconds(_skin.BackgroundStartDelaySeconds), _backgroundStartDelayCts.Token);
            }
            catch (OperationCanceledException) when (!_lifetimeCts.IsCancellationRequested)
            {
                // The player opened the window early: go on right away.
            }
            catch (OperationCanceledException)
            {
                // The form is closing, so the rest of startup is skipped.
                return;
            }
            finally
            {
                // The field is cleared so RestoreFromTray and OnFormClosed don't cancel a disposed
                // source.
                _backgroundStartDelayCts.Dispose();
                _backgroundStartDelayCts = null;
            }
        }

        // The first check sets the state and the status line; the timers keep looking after it.
        await CheckForUpdatesAsync();
        // Polling starts only after the first check finishes, so the first tick can't run
        // alongside it.
        StartUpdatePolling();
        StartUiPolling();
        // Not awaited, so the news fetch below doesn't wait on a launcher update that may sit on
        // its confirmation card for a long time.
        _ = CheckPatcherUiUpdateAsync();
        await RefreshNewsAsync();
    }

    /// <summary>
    /// Positions the overlay controls. ApplySkin calls it directly, and OnClientSizeChanged calls
    /// it on every resize once the handle exists.
    /// </summary>
    private void LayoutOverlays()
    {
        // The bottom bar shrinks to the 22 px progress strip, which spans its full width.
        bottomBar.Height = 22;
        progressTrack.Left = 0;
        progressTrack.Width = bottomBar.ClientSize.Width;
        progressTrack.Height = 22;
        progressTrack.Top = 0;
        progressTrack.BringToFront();
        // The fill panel and the text label stay hidden; OnProgressTrackPaint borrows their color
        // and font and draws on the track itself.
        progressFill.Visible = false;
        progressText.Visible = false;

        // The status line moves onto the viewport so it overlays the bottom 35 px of the page
        // area; a 574 px viewport puts it at Top 539.
        if (statusLabel.Parent != viewportPanel)
            statusLabel.Parent = viewportPanel;
        statusLabel.BackColor = Color.Transparent;
        statusLabel.Height = 35;
        statusLabel.Left = 0;
        statusLabel.Width = viewportPanel.ClientSize.Width;
        statusLabel.Top = viewportPanel.ClientSize.Height - 35;
        statusLabel.BringToFront();

        titleBar.Left = 0;
        titleBar.Top = 0;
        titleBar.Width = viewportPanel.ClientSize.Width;

        // The version label sits above the bottom strip. With a 574 px sidebar and an 18 px label,
        // Top = 574 - 18 - 22 - 26 = 508.
        if (_patcherVersionLabel != null)
        {
            _patcherVersionLabel.Left = 0;
            _patcherVersionLabel.Width = sidebarPanel.ClientSize.Width;
            _patcherVersionLabel.Top = sidebarPanel.ClientSize.Height - _patcherVersionLabel.Height - 22 - 26;
            _patcherVersionLabel.BringToFront();
        }

        LayoutTopBar();
    }

    /// <summary>
    /// Places the links left to right starting at x = 14, and the clock and player count right to
    /// left starting from the window buttons, all on the same centered line.
    /// </summary>
    private void LayoutTopBar()
    {
        // Centers vertically on the link height: a 32 px bar and a 15 px link give top = (32 - 15)
        // / 2 = 8.
        int top = (titleBar.Height - rankingsLink.PreferredHeight) / 2;

        int left = 14;
        foreach (Control control in new Control[] { rankingsLink, _rankingIcon, sep1Label, serverStatusLink, sep2Label, rulesLink })
        {
            control.Location = new Point(left, top);
            // rankingsLink gets only a 2 px gap so the ranking icon sits beside it. Every other
            // item is followed by 8 px.
            left += control.PreferredSize.Width + (control == rankingsLink ? 2 : 8);
        }

        // The right-hand group starts left of both window buttons: an 867 px bar with two 40 px
        // buttons gives 867 - 40 - 40 - 12 = 775. Each label takes its preferred width leftward,
        // then a 6 px gap follows, so a 30 px value lands at 745 and the next label ends at 739.
        int right = titleBar.Width - closeButton.Width - minimizeButton.Width - 12;
        foreach (Control control in new Control[] { onlinePlayersValue, onlinePlayersCaption })
        {
            right -= control.PreferredSize.Width;
            control.Location = new Point(right, top);
            right -= 6;
        }

        // A further 26 px separates the player count from the server time group.
        right -= 26;
        foreach (Control control in new Control[] { serverTimeValue, serverTimeCaption })
        {
            right -= control.PreferredSize.Width;
            control.Location = new Point(right, top);
            right -= 6;
        }
    }

    /// <summary>
    /// Loads the Ranking icon in the current pulse color from PatcherSkin\Icons under the launcher
    /// folder, and draws the bar fallback when there is no file.
    /// </summary>
    private void RefreshRankingIcon()
    {
        if (_rankingIcon == null) return;

        string iconDir = Path.Combine(AppContext.BaseDirectory, "PatcherSkin", "Icons");
        Color color = _rankingIconPulse ? Color.White : Color.FromArgb(245, 200, 60);
        Bitmap? icon = NavIcons.Load(iconDir, "Ranking", color, 18);
        if (icon == null)
        {
            // No icon file: draw three rising bars instead.
            icon = new Bitmap(18, 18);
            using var g = Graphics.FromImage(icon);
            using var brush = new SolidBrush(color);
            g.FillRectangle(brush, 2, 10, 3, 6);
            g.FillRectangle(brush, 7, 6, 3, 10);
            g.FillRectangle(brush, 12, 2, 3, 14);
        }

        // The new image is assigned before the old one is disposed, so the PictureBox never holds
        // a disposed image.
        Image? old = _rankingIcon.Image;
        _rankingIcon.Image = icon;
        old?.Dispose();
        _rankingIcon.BringToFront();
    }

    /// <summary>
    /// Before the handle exists, ApplySkin lays out the overlays itself. The scrim and update card
    /// are refitted so they keep covering and centering on the resized window.
    /// </summary>
    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        if (IsHandleCreated)
            LayoutOverlays();
        if (_updateScrim != null)
            _updateScrim.Bounds = ClientRectangle;
        _updateDialog?.CenterIn(this);
        _updateDialog?.BringToFront();
    }

    /// <summary>
    /// Applies the skin in one suspended-layout pass: cursor, icon, window size and title, colors,
    /// nav button styling and icons, background image, and the status, progress and action button
    /// colors.
    /// </summary>
    private void ApplySkin()
    {
        SuspendLayout();
        sidebarPanel.SuspendLayout();

        // When the cursor or icon loader returns null, the form keeps its default.
        Cursor? cursor = RoCursor.Load(_skin, _gameRoot);
        if (cursor != null)
            Cursor = cursor;

        Icon? icon = LoadSkinIcon();
        if (icon != null)
        {
            Icon = icon;
            ShowIcon = true;
        }

        // Setting ClientSize may raise OnClientSizeChanged before the handle exists, when layout
        // is skipped, so LayoutOverlays runs explicitly here.
        ClientSize = new Size(_skin.WindowWidth, _skin.WindowHeight);
        LayoutOverlays();
        Text = _skin.WindowTitle;

        _titleTextColor = _skin.ParseColor(_skin.TitleBarTextColor, Color.FromArgb(232, 232, 232));
        titleLabel.ForeColor = _titleTextColor;
        minimizeButton.ForeColor = _titleTextColor;
        closeButton.ForeColor = _titleTextColor;

        // SidebarOpacity is a 0-255 value turned into a blend factor, and the sidebar colors are
        // pre-blended over the viewport color. Opacity 204 gives 0.8, so a sidebar color of
        // (19,32,56) over a viewport of (11,15,23) becomes (17,29,49).
        float sidebarAlpha = Math.Clamp(_skin.SidebarOpacity, 0, 255) / 255f;
        Color viewport = _skin.ParseColor(_skin.ViewportColor, Color.FromArgb(11, 15, 23));
        _sidebarColor = Blend(_skin.ParseColor(_skin.SidebarColor, Color.FromArgb(19, 32, 56)), viewport, sidebarAlpha);
        // The selected color is blended 0.12 more opaque and capped at 1, so a factor of 0.8
        // becomes 0.92.
        _sidebarSelectedColor = Blend(_skin.ParseColor(_skin.SidebarSelectedColor, Color.FromArgb(27, 36, 54)), viewport, Math.Min(1f, sidebarAlpha + 0.12f));
        _sidebarSeparatorColor = _skin.ParseColor(_skin.SidebarSeparatorColor, Color.FromArgb(44, 54, 72));
        sidebarPanel.BackColor = _sidebarColor;

        Color sidebarText = _skin.ParseColor(_skin.SidebarTextColor, Color.FromArgb(198, 203, 212));
        Color sidebarIcon = _skin.ParseColor(_skin.SidebarIconColor, Color.FromArgb(127, 178, 240));
        string iconDir = Path.Combine(_skin.SkinDirectory, "Icons");
        foreach (NavButton button in NavButtons)
        {
            button.ForeColor = sidebarText;
            button.BackColor = _sidebarColor;
            button.AutoSize = false;
            button.Left = 0;
            button.Width = sidebarPanel.ClientSize.Width;
            // Leading spaces that InitializeComponent puts in the text are trimmed, and the
            // padding is cleared before the icon margins are set.
            button.Text = button.Text.Trim();
            button.Padding = Padding.Empty;
            button.IconTopMargin = 10;
            button.IconTextGap = 8;
            // Each button's Tag is also its icon file name; a missing icon leaves the button's
            // existing image in place.
            if (button.Tag is string iconName)
            {
                Bitmap? image = NavIcons.Load(iconDir, iconName, sidebarIcon, 36);
                if (image != null)
                    button.Image = image;
            }
            button.SeparatorColor = _sidebarSeparatorColor;
        }

        viewportPanel.BackColor = viewport;
        mainAreaPanel.BackColor = viewport;

        // The full-size background goes on the viewport, while the pages get the pre-scaled copy
        // from BuildPages.
        string backgroundPath = _skin.ResolvePath(_skin.BackgroundImage);
        if (File.Exists(backgroundPath))
        {
            viewportPanel.BackgroundImage = Image.FromFile(backgroundPath);
            viewportPanel.BackgroundImageLayout = ImageLayout.Stretch;
        }

        bottomBar.BackColor = Color.Transparent;
        statusLabel.ForeColor = _skin.ParseColor(_skin.StatusTextColor, Color.FromArgb(198, 203, 212));
        progressTrack.BackColor = _skin.ParseColor(_skin.ProgressBarBackColor, Color.FromArgb(30, 36, 48));
        progressFill.BackColor = _skin.ParseColor(_skin.ProgressBarColor, Color.FromArgb(47, 128, 237));

        _accentColor = _skin.ParseColor(_skin.AccentColor, Color.FromArgb(245, 166, 35));
        _buttonTextColor = _skin.ParseColor(_skin.ButtonTextColor, Color.White);
        actionButton.BackColor = _accentColor;
        actionButton.ForeColor = _buttonTextColor;

        sidebarPanel.ResumeLayout(true);
        ResumeLayout(true);
    }

    /// <summary>
    /// Maps the link's Tag to a URL. An unknown tag gives an empty URL, which OpenExternalLink
    /// reports as not configured.
    /// </summary>
    private void TopBarLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        if (sender is not LinkLabel link || link.Tag is not string tag) return;

        (string url, string what) = tag switch
        {
            "Rankings" => ("https://portal.example/?module=ranking&action=character", "Rankings"),
            "ServerStatus" => ("https://portal.example/?module=server&action=status", "Server status"),
            "Rules" => ("https://portal.example/?module=rules", "Server Rules"),
            _ => ("", tag),
        };
        OpenExternalLink(url, what);
    }

    /// <summary>
    /// Starts a 1 s clock and a server status poll of at least 5 s, and fills both once right away
    /// so the bar isn't blank until the first ticks.
    /// </summary>
    private void StartServerStatusPolling()
    {
        _serverStatus = new ServerStatusService(_skin);

        _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Local machine time in 12-hour form, such as 02:05:09 PM.
        _clockTimer.Tick += (_, _) => serverTimeValue.Text = DateTime.Now.ToString("hh:mm:ss tt");
        _clockTimer.Start();
        serverTimeValue.Text = DateTime.Now.ToString("hh:mm:ss tt");

        int interval = Math.Max(5, _skin.StatusRefreshSeconds) * 1000;
        _statusTimer = new System.Windows.Forms.Timer { Interval = interval };
        // RefreshServerStatusAsync catches its own errors, so this async handler doesn't throw
        // into the timer.
        _statusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        _statusTimer.Start();
        _ = RefreshServerStatusAsync();
    }

    /// <summary>
    /// Queries the status service and shows the player count with group separators (1234 becomes
    /// 1,234), or "Offline" in red. The top bar is then laid out again because the value's width
    /// changes.
    /// </summary>
    private async Task RefreshServerStatusAsync()
    {
        if (_serverStatus == null) return;

        try
        {
            ServerStatus status = await _serverStatus.QueryAsync(_lifetimeCts.Token);
            // The form may have closed while the query was running.
            if (IsDisposed || !IsHandleCreated) return;

            void Apply()
            {
                onlinePlayersValue.Text = status.Online ? status.PlayerCount.ToString("N0") : "Offline";
                onlinePlayersValue.ForeColor = status.Online ? Color.White : Color.FromArgb(224, 90, 90);
                LayoutTopBar();
            }

            // Runs the update on the UI thread, posting it there when this method is called from
            // another thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Apply));
                return;
            }
            Apply();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't refresh server status.", ex);
        }
    }

    /// <summary>
    /// Mixes each channel linearly with a clamped alpha and always returns an opaque color; alpha 1
    /// gives the foreground RGB and alpha 0 the background.
    /// </summary>
    private static Color Blend(Color foreground, Color background, float alpha)
    {
        alpha = Math.Clamp(alpha, 0f, 1f);
        return Color.FromArgb(
            (int)Math.Round(foreground.R * alpha + background.R * (1f - alpha)),
            (int)Math.Round(foreground.G * alpha + background.G * (1f - alpha)),
            (int)Math.Round(foreground.B * alpha + background.B * (1f - alpha)));
    }

    /// <summary>
    /// Highlights the selected button and turns off its hover tint. Selecting a button outside
    /// NavButtons, such as navPatchNotesButton, leaves every listed button unselected.
    /// </summary>
    private void SetSelectedNav(Button selected)
    {
        _selectedNavButton = selected;
        foreach (NavButton button in NavButtons)
        {
            bool isSelected = button == selected;
            button.BackColor = isSelected ? _sidebarSelectedColor : _sidebarColor;
            button.HoverColor = isSelected ? Color.Transparent : Color.FromArgb(30, 255, 255, 255);
        }
    }

    /// <summary>
    /// Shows or hides the update dot on the Patch Notes button, posting to the UI thread when
    /// needed.
    /// </summary>
    private void SetPatchNotesBadge(bool hasUpdate)
    {
        void Apply() => navPatchNotesButton.ShowBadge = hasUpdate;

        if (InvokeRequired)
        {
            BeginInvoke(new Action(Apply));
            return;
        }
        Apply();
    }

    /// <summary>
    /// Creates the five pages and wires their requests back to this form. Each page is added to
    /// pageHost hidden and docked, with the viewport color and the shared scaled artwork.
    /// </summary>
    private void BuildPages()
    {
        pageHost.SuspendLayout();

        _homePage = new HomePage();
        _homePage.Initialize(_skin);
        _homePage.StatusRequested += SetStatus;
        _homePage.StartGameRequested += LaunchGame;
        _homePage.ArticleRequested += ShowNewsArticle;

        _newsArticlePage = new NewsArticlePage { Dock = DockStyle.Fill, Visible = false };
        _newsArticlePage.Initialize(_skin);
        _newsArticlePage.StatusRequested += SetStatus;

        _registerPage = new RegisterPage();
        _registerPage.Initialize(_skin);
        _registerPage.StatusRequested += SetStatus;

        _serverInfoPage = new ServerInfoPage();
        _serverInfoPage.Initialize(_skin, _gameRoot);

        _patchNotesPage = new PatchNotesPage();
        _patchNotesPage.Dock = DockStyle.Fill;
        _patchNotesPage.Initialize(_skin);
        // The Patch Notes page's update request clicks the action button, so it goes through the
        // same state switch in ActionButton_Click.
        _patchNotesPage.UpdateRequested += () => actionButton.PerformClick();

        Color viewport = _skin.ParseColor(_skin.ViewportColor, Color.FromArgb(11, 15, 23));
        // Scaled once to pageHost's current size; the pages stretch this copy when they are
        // resized later.
        _scaledArtwork = CreateScaledArtwork(pageHost.ClientSize);

        foreach (UserControl page in new UserControl[] { _homePage, _newsArticlePage, _registerPage, _serverInfoPage, _patchNotesPage })
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            page.BackColor = viewport;
            if (_scaledArtwork != null)
            {
                page.BackgroundImage = _scaledArtwork;
                page.BackgroundImageLayout = ImageLayout.Stretch;
            }
            pageHost.Controls.Add(page);
        }

        pageHost.ResumeLayout(true);
    }

    /// <summary>Pre-scales the background artwork once so the pages don't rescale it on every paint.</summary>
    private Bitmap? CreateScaledArtwork(Size target)
    {
        // Returns null for an empty target size or a missing or unreadable image, and the pages
        // are then left without artwork.
        if (target.Width <= 0 || target.Height <= 0) return null;

        string path = _skin.ResolvePath(_skin.BackgroundImage);
        if (!File.Exists(path)) return null;

        try
        {
            using Image source = Image.FromFile(path);
            var scaled = new Bitmap(target.Width, target.Height);
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, new Rectangle(0, 0, target.Width, target.Height));
            }
            return scaled;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't scale the background artwork.", ex);
            return null;
        }
    }

    /// <summary>
    /// Shows the page and hides the previous one. Going to any page other than the article page
    /// also restores the normal sidebar.
    /// </summary>
    private void NavigateTo(UserControl page)
    {
        if (_currentPage == page) return;
        if (page != _newsArticlePage)
            SetNavBackMode(false);

        // The new page is shown and raised before the old one is hidden, so pageHost always has a
        // visible page. Update then repaints the host at once.
        page.Visible = true;
        page.BringToFront();

        UserControl? previous = _currentPage;
        if (previous != null && previous != page)
            previous.Visible = false;

        _currentPage = page;
        pageHost.Update();
    }

    /// <summary>
    /// Show loads the item even when the article page is already current. Back mode is set after
    /// NavigateTo, which can only clear it.
    /// </summary>
    private void ShowNewsArticle(NewsItem item)
    {
        _newsArticlePage.Show(item);
        NavigateTo(_newsArticlePage);
        SetNavBackMode(true);
    }

    /// <summary>While an article is open the sidebar shows only a "Back" button.</summary>
    private void SetNavBackMode(bool backOnly)
    {
        sidebarPanel.SuspendLayout();

        foreach (NavButton button in NavButtons)
            button.Visible = !backOnly;

        // The Back button is built once, then only resized, placed and shown.
        if (backOnly)
        {
            if (_backNavButton == null)
            {
                _backNavButton = BuildBackButton();
                sidebarPanel.Controls.Add(_backNavButton);
            }
            _backNavButton.Width = sidebarPanel.ClientSize.Width;
            _backNavButton.Location = new Point(0, BackButtonTopMargin);
            _backNavButton.Visible = true;
            _backNavButton.BringToFront();
        }
        else if (_backNavButton != null)
        {
            _backNavButton.Visible = false;
        }

        sidebarPanel.ResumeLayout(true);
    }

    /// <summary>
    /// The button height holds a 54 px icon area, the text and a 12 px margin: a 15 px text height
    /// gives 81.
    /// </summary>
    private NavButton BuildBackButton()
    {
        Color iconColor = _skin.ParseColor(_skin.SidebarIconColor, Color.FromArgb(127, 178, 240));
        Color textColor = _skin.ParseColor(_skin.SidebarTextColor, Color.FromArgb(190, 205, 225));
        string iconDir = Path.Combine(_skin.SkinDirectory, "Icons");
        int textHeight = TextRenderer.MeasureText("Back", Font).Height;
        int height = 54 + textHeight + 12;

        var button = new NavButton
        {
            Text = "Back",
            Tag = "Back",
            AutoSize = false,
            Height = height,
            ForeColor = textColor,
            BackColor = _sidebarColor,
            IconTopMargin = 10,
            IconTextGap = 8,
            Cursor = Cursors.Hand,
        };

        Bitmap? icon = NavIcons.Load(iconDir, "Back", iconColor, 36);
        if (icon != null)
            button.Image = icon;

        // Back always returns to the home page.
        button.Click += (_, _) => ShowHomePage();
        return button;
    }

    /// <summary>
    /// Back mode is cleared first because NavigateTo returns early when the home page is already
    /// current.
    /// </summary>
    private void ShowHomePage()
    {
        SetNavBackMode(false);
        NavigateTo(_homePage);
        SetSelectedNav(navWebsiteButton);
    }

    private void ShowRegisterPage()
    {
        NavigateTo(_registerPage);
        SetSelectedNav(navRegisterButton);
    }

    private void ShowServerInfoPage()
    {
        NavigateTo(_serverInfoPage);
        SetSelectedNav(navServerInfoButton);
    }

    /// <summary>Hides the Patch Notes tab and moves the buttons below it up into its place.</summary>
    private void HidePatchNotesTab()
    {
        NavButton tab = navPatchNotesButton;
        if (tab.Parent == null) return;

        foreach (Control control in tab.Parent.Controls)
        {
            // Only siblings below the tab move up by its height. With the tab at 188 and 86 px
            // tall, Purchase moves from 278 to 192, while Website and Register above it stay put.
            if (control != tab && control.Top > tab.Top)
                control.Top -= tab.Height;
        }
        tab.Visible = false;
    }

    private void ShowPatchNotesPage()
    {
        NavigateTo(_patchNotesPage);
        SetSelectedNav(navPatchNotesButton);
    }

    /// <summary>
    /// Opens the URL with the shell's default handler. An empty URL or a failure is reported on the
    /// status line instead of throwing.
    /// </summary>
    private void OpenExternalLink(string url, string what)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("No URL configured for " + what + " (edit PatcherSkin\\skin.json).");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't open " + what + ".", ex);
            SetStatus("Couldn't open link. See Errors\\error_log.json for details.");
        }
    }

    /// <summary>
    /// Four tags are handled directly: the home page, two fixed web links and the Patch Notes page.
    /// The rest map to a fixed link or to URLs from the skin, and an unknown tag gives an empty
    /// URL.
    /// </summary>
    private void NavButton_Click(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag) return;

        switch (tag)
        {
            case "Website":
                ShowHomePage();
                return;
            case "Register":
                OpenExternalLink("https://portal.example/?module=account&action=create", "Registration");
                return;
            case "ServerInfo":
                OpenExternalLink("https://portal.example/?module=server&action=info", "Server Information");
                return;
            case "PatchNotes":
                ShowPatchNotesPage();
                return;
        }

        string url = tag switch
        {
            "Purchase" => "https://portal.example/?module=purchase",
            "Vote" => _skin.VoteUrl,
            "Discord" => _skin.DiscordUrl,
            "Facebook" => _skin.FacebookUrl,
            _ => "",
        };
        OpenExternalLink(url, tag);
    }

    /// <summary>
    /// Only the left button starts a window drag.
    /// </summary>
    private void TitleBar_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
    }

    private void MinimizeButton_Click(object? sender, EventArgs e)
    {
        WindowState = FormWindowState.Minimized;
    }

    /// <summary>
    /// Close goes through OnFormClosing, which hides the window to the tray for a user close.
    /// </summary>
    private void CloseButton_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void CloseButton_MouseEnter(object? sender, EventArgs e)
    {
        closeButton.ForeColor = Color.White;
    }

    private void CloseButton_MouseLeave(object? sender, EventArgs e)
    {
        closeButton.ForeColor = _titleTextColor;
    }

    private void VolumeButton_Click(object? sender, EventArgs e)
    {
        _muted = !_muted;
        volumeButton.Text = _muted ? "🔇" : "🔊";
    }

    /// <summary>
    /// The menu is built on first use. Its startup item is always checked and disabled, because
    /// ApplyStartupPreference turns startup on unconditionally.
    /// </summary>
    private void SettingsButton_Click(object? sender, EventArgs e)
    {
        if (_settingsMenu == null)
        {
            var runAtStartup = new ToolStripMenuItem("Run when Windows starts") { Checked = true };
            runAtStartup.Enabled = false;
            runAtStartup.ToolTipText = "Always on: the launcher needs to check for updates before you can start the game, even if it wasn't opened by hand.";

            _settingsMenu = new ContextMenuStrip();
            _settingsMenu.Items.Add(runAtStartup);
            _settingsMenu.Items.Add(new ToolStripSeparator());
            _settingsMenu.Items.Add("Open Skin Folder", null, (_, _) => OpenSkinFolder());
        }

        // A negative y equal to the menu height opens the menu above the button, which sits at the
        // bottom of the window.
        _settingsMenu.Show(settingsButton, new Point(0, -_settingsMenu.PreferredSize.Height));
    }

    private void OpenSkinFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_skin.SkinDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't open the Skin folder.", ex);
        }
    }

    /// <summary>
    /// Start launches the game, Resume downloads, and Stop cancels the download. Checking and
    /// NoServer do nothing, since the button is hidden in those states.
    /// </summary>
    private async void ActionButton_Click(object? sender, EventArgs e)
    {
        switch (_state)
        {
            case PatcherState.UpToDate:
                LaunchGame();
                break;
            case PatcherState.UpdatesAvailable:
                await StartDownloadAsync();
                break;
            case PatcherState.Downloading:
                _downloadCts?.Cancel();
                break;
        }
    }

    /// <summary>
    /// Looks for a process named after the executable without its extension, so Game.exe is looked
    /// up as "Game". A lookup failure counts as running, which holds off background updates.
    /// </summary>
    private bool IsGameRunning()
    {
        if (string.IsNullOrWhiteSpace(_skin.GameExecutable)) return false;

        try
        {
            string processName = Path.GetFileNameWithoutExtension(_skin.GameExecutable);
            if (string.IsNullOrWhiteSpace(processName)) return false;
            return Process.GetProcessesByName(processName).Length != 0;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't tell whether the game is running; assuming it is.", ex);
            return true;
        }
    }

    /// <summary>Background updates only run while the window is hidden in the tray.</summary>
    private bool CanAutoUpdateNow()
    {
        // Auto-update needs the skin option on and the window hidden; when the skin asks for it, a
        // running game also blocks it.
        if (!_skin.AutoUpdateInBackground || IsDisposed || Visible) return false;
        return !_skin.AutoUpdateSkipsWhileGameRunning || !IsGameRunning();
    }

    /// <summary>
    /// Replaces any open card with a new one over a full-window scrim, and runs onUpdate after the
    /// card is removed. A file count of zero or less shows nothing.
    /// </summary>
    private void ShowUpdateCard(int fileCount, long totalBytes, string heading, string detail, Action onUpdate)
    {
        if (fileCount <= 0 || IsDisposed) return;

        DismissUpdateDialog();

        // The scrim covers the whole client area above the other controls, so they can't be
        // clicked until the card goes away. Its anchors and OnClientSizeChanged keep it full-size.
        _updateScrim = new Panel
        {
            BackColor = Color.FromArgb(10, 14, 22),
            Bounds = ClientRectangle,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        _updateScrim.Click += (_, _) => { };
        Controls.Add(_updateScrim);
        _updateScrim.BringToFront();

        _updateDialog = new UpdateAvailableDialog(_skin, fileCount, totalBytes, heading, detail);
        _updateDialog.UpdateRequested += () =>
        {
            // The card and scrim are removed before the callback runs.
            DismissUpdateDialog();
            onUpdate();
        };
        Controls.Add(_updateDialog);
        _updateDialog.CenterIn(this);
        _updateDialog.BringToFront();
    }

    /// <summary>
    /// The scrim and the card are removed and disposed separately, so a scrim without a card is
    /// still cleaned up.
    /// </summary>
    private void DismissUpdateDialog()
    {
        if (_updateScrim != null)
        {
            Controls.Remove(_updateScrim);
            _updateScrim.Dispose();
            _updateScrim = null;
        }

        if (_updateDialog == null) return;
        Controls.Remove(_updateDialog);
        _updateDialog.Dispose();
        _updateDialog = null;
    }

    /// <summary>
    /// Fetches the news, hands it to the home page and may raise a tray notice; it returns quietly
    /// if the form has closed in the meantime.
    /// </summary>
    private async Task RefreshNewsAsync()
    {
        List<NewsItem> items = await NewsService.FetchAsync(_skin.NewsUrl, _lifetimeCts.Token);
        if (IsDisposed) return;

        _homePage?.ApplyNews(items);
        NotifyNewAnnouncements(items);
    }

    /// <summary>
    /// Shows a tray balloon for announcements published since the last one seen. The very first
    /// run only records the newest date, so a fresh install isn't flooded with old news.
    /// </summary>
    private void NotifyNewAnnouncements(List<NewsItem> items)
    {
        if (items == null || items.Count == 0 || !_skin.NotifyOnNewPatch) return;

        // One pass finds the newest item and counts the items newer than the stored date. With a
        // stored day 10 and items from days 9, 11 and 12, two are unseen and day 12 becomes the
        // new mark.
        DateTime newest = DateTime.MinValue;
        NewsItem? newestItem = null;
        int unseenCount = 0;
        DateTime lastSeen = SeenNewsStore.Load();

        foreach (NewsItem item in items)
        {
            if (item.PublishedUtc > newest)
            {
                newest = item.PublishedUtc;
                newestItem = item;
            }
            if (item.PublishedUtc > lastSeen)
                unseenCount++;
        }

        // Every item is dated MinValue, so there is nothing to compare.
        if (newest == DateTime.MinValue) return;

        if (lastSeen == DateTime.MinValue)
        {
            SeenNewsStore.Save(newest);
            return;
        }

        if (unseenCount == 0) return;

        SeenNewsStore.Save(newest);
        if (_trayIcon == null || newestItem == null) return;

        string tag = string.IsNullOrWhiteSpace(newestItem.Tag) ? "News" : newestItem.Tag;
        // The tray icon must be visible for the balloon to appear.
        EnsureTrayRegistered();
        // A single unseen item names its tag with trailing "s" letters trimmed, so "Updates" gives
        // "new Update"; several items show the count instead.
        _trayIcon.BalloonTipTitle = unseenCount == 1
            ? _skin.WindowTitle + " - new " + tag.TrimEnd('s')
            : $"{_skin.WindowTitle} - {unseenCount} new announcements";
        _trayIcon.BalloonTipText = newestItem.Title;
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        _trayIcon.ShowBalloonTip(10000);
    }

    /// <summary>
    /// Adds the small version line to the sidebar once; LayoutOverlays positions it.
    /// </summary>
    private void BuildPatcherVersionLabel()
    {
        if (_patcherVersionLabel != null) return;

        _patcherVersionLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = _sidebarColor,
            ForeColor = Color.FromArgb(120, 132, 150),
            Font = new Font("Segoe UI", 7.5f),
            UseMnemonic = false,
            Height = 18,
        };
        sidebarPanel.Controls.Add(_patcherVersionLabel);
        _patcherVersionLabel.BringToFront();
        UpdatePatcherVersionLabel();
    }

    private void UpdatePatcherVersionLabel()
    {
        if (_patcherVersionLabel == null) return;

        (string version, int attempts) = SeenUiUpdateStore.Load();
        if (string.IsNullOrWhiteSpace(version) || attempts != 0)
        {
            Version? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            version = assemblyVersion == null ? "" : $"v{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
        }
        _patcherVersionLabel.Text = version;
    }

    /// <summary>
    /// Checks for a newer launcher UI. Hidden in the tray it installs silently when allowed, or
    /// waits until the window is opened; visible, it asks with the update card first. After two
    /// offers of the same version that didn't apply it stops asking and points to the error log.
    /// </summary>
    private async Task CheckPatcherUiUpdateAsync()
    {
        // Returns when there is no manifest URL, the form is closed or a check is already running;
        // the flag is cleared in finally.
        if (string.IsNullOrWhiteSpace(_skin.PatcherUiManifestUrl) || IsDisposed || _uiCheckRunning) return;
        _uiCheckRunning = true;

        try
        {
            UiManifest manifest = await PatcherUiUpdateService.FetchAsync(_skin.PatcherUiManifestUrl, _lifetimeCts.Token);
            // An empty or fileless manifest leaves nothing to update.
            if (manifest == null || manifest.Files.Count == 0 || IsDisposed) return;
            // A version already offered this session isn't offered again until RestoreFromTray or
            // a failed background install clears _offeredUiVersion.
            if (string.Equals(_offeredUiVersion, manifest.Version, StringComparison.Ordinal)) return;

            List<UiFileEntry> outdated = await PatcherUiUpdateService.GetOutdatedAsync(manifest, _lifetimeCts.Token);
            // Nothing is outdated, so the version is saved with 0 attempts and the sidebar label
            // switches to it.
            if (outdated.Count == 0 || IsDisposed)
            {
                SeenUiUpdateStore.Save(manifest.Version, 0);
                UpdatePatcherVersionLabel();
                return;
            }

            // Hidden and allowed: install silently. Attempt 1 is saved before staging, so the
            // offer still counts if the restart never happens.
            if (!Visible && CanAutoUpdateNow())
            {
                _offeredUiVersion = manifest.Version;
                SeenUiUpdateStore.Save(manifest.Version, 1);
                try
                {
                    if (_skin.NotifyOnNewPatch)
                        DesktopToast.TryShow(_skin, _skin.WindowTitle, "Launcher update " + manifest.Version + " is available. Installing now - the launcher will restart.", RestoreFromTrayExternal, 12000);
                    SetStatus("Updating the launcher in the background...");
                    // Staging progress drives the bottom strip. After staging, the service applies
                    // the files and restarts, and _allowClose lets Close really close the window.
                    await PatcherUiUpdateService.StageAsync(outdated, new Progress<double>(SetProgress), _lifetimeCts.Token);
                    PatcherUiUpdateService.ApplyAndRestart(true);
                    _allowClose = true;
                    Close();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A failed silent install clears the offer and marks it deferred, so opening
                    // the window offers the update with the card.
                    ErrorLogger.Log("Couldn't apply the launcher update in the background.", ex);
                    _offeredUiVersion = null;
                    _uiUpdateDeferredWhileHidden = true;
                }
                return;
            }

            // Hidden but not allowed to auto-update: remember the version and ask the player to
            // open the launcher.
            if (!Visible)
            {
                _offeredUiVersion = manifest.Version;
                _uiUpdateDeferredWhileHidden = true;
                DesktopToast.TryShow(_skin, _skin.WindowTitle, "Launcher update " + manifest.Version + " is ready. Open the launcher to install it.", RestoreFromTrayExternal, 12000);
                return;
            }

            (string seenVersion, int attempts) = SeenUiUpdateStore.Load();
            // The attempt count tracks offers of the same version across launches. The first offer
            // saves 1 and the next saves 2; once 2 is stored, the card is no longer shown and the
            // status points to the error log.
            if (string.Equals(seenVersion, manifest.Version, StringComparison.Ordinal))
            {
                if (attempts >= 2)
                {
                    _offeredUiVersion = manifest.Version;
                    SetStatus("A launcher update (" + manifest.Version + ") is available but hasn't applied. See Errors\\error_log.json.");
                    return;
                }
                SeenUiUpdateStore.Save(manifest.Version, attempts + 1);
            }
            else
            {
                SeenUiUpdateStore.Save(manifest.Version, 1);
            }

            _offeredUiVersion = manifest.Version;
            SetStatus("New patcher ui system update.");

            // Negative entry sizes count as 0 in the total.
            long totalBytes = 0;
            foreach (UiFileEntry entry in outdated)
                totalBytes += Math.Max(0L, entry.Size);

            string files = outdated.Count == 1 ? "1 file" : $"{outdated.Count} files";
            string detail = string.IsNullOrWhiteSpace(manifest.Note)
                ? files + " to update. The launcher will restart."
                : manifest.Note + "\n" + files + " to update. The launcher will restart.";

            // The card's button completes this task with true, and RunContinuationsAsynchronously
            // keeps the rest of this method from running inside the button's handler. If the form
            // is disposed first, the Disposed handler completes it with false so the await ends.
            var confirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler onDisposed = (_, _) => confirmed.TrySetResult(false);
            Disposed += onDisposed;
            ShowUpdateCard(outdated.Count, totalBytes, "System Patch UI Update", detail, () => confirmed.TrySetResult(true));
            bool accepted = await confirmed.Task;
            Disposed -= onDisposed;
            if (!accepted || IsDisposed) return;

            SetStatus("Downloading launcher update...");
            ShowProgress();
            await PatcherUiUpdateService.StageAsync(outdated, new Progress<double>(SetProgress), _lifetimeCts.Token);
            SetStatus("Restarting to finish the launcher update...");
            // The argument is whether the window is hidden at this moment, since the player may
            // have hidden it during the download.
            PatcherUiUpdateService.ApplyAndRestart(!Visible);
            _allowClose = true;
            Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends the check quietly; other errors are logged and shown only if the
            // form still exists.
            ErrorLogger.Log("Couldn't apply the launcher update.", ex);
            if (!IsDisposed)
            {
                HideProgress();
                SetStatus("Couldn't update the launcher. See Errors\\error_log.json for details.");
            }
        }
        finally
        {
            _uiCheckRunning = false;
        }
    }

    /// <summary>
    /// Shows the tray icon again if it was hidden.
    /// </summary>
    private void EnsureTrayRegistered()
    {
        if (_trayIcon != null && !_trayIcon.Visible)
            _trayIcon.Visible = true;
    }

    /// <summary>
    /// Launcher UI polls run at least every 5 s and skip a tick while a game download or another UI
    /// check is running.
    /// </summary>
    private void StartUiPolling()
    {
        int seconds = Math.Max(5, _skin.PatcherUiCheckIntervalSeconds);
        _uiPollTimer = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
        _uiPollTimer.Tick += async (_, _) =>
        {
            if (_state == PatcherState.Downloading || IsDisposed || _uiCheckRunning) return;
            await CheckPatcherUiUpdateAsync();
        };
        _uiPollTimer.Start();
    }

    /// <summary>
    /// Each tick runs a silent patch check and then a news refresh; ticks are skipped while
    /// downloading.
    /// </summary>
    private void StartUpdatePolling()
    {
        _updatePollTimer = new System.Windows.Forms.Timer { Interval = NormalPollInterval };
        _updatePollTimer.Tick += async (_, _) =>
        {
            if (_state == PatcherState.Downloading || IsDisposed) return;
            await CheckForUpdatesAsync(true);
            await RefreshNewsAsync();
        };
        _updatePollTimer.Start();
    }

    /// <summary>Retries sooner after a failed check, then falls back to the normal interval.</summary>
    private void SetPollIntervalFor(bool lastCheckSucceeded)
    {
        // Restarts the timer only when the interval changes, so repeated results don't keep
        // resetting the countdown. A failure switches to 20000 ms, and the next success switches
        // back to NormalPollInterval.
        if (_updatePollTimer == null) return;

        int interval = lastCheckSucceeded ? NormalPollInterval : FailedCheckRetrySeconds * 1000;
        if (_updatePollTimer.Interval == interval) return;

        _updatePollTimer.Stop();
        _updatePollTimer.Interval = interval;
        _updatePollTimer.Start();
    }

    /// <summary>
    /// Shows a toast after a patch when notifications are on; clicking it reopens the window.
    /// </summary>
    private void NotifyPatchInstalled(int fileCount)
    {
        if (!_skin.NotifyOnNewPatch) return;

        string files = fileCount == 1 ? "1 file" : $"{fileCount} files";
        DesktopToast.TryShow(_skin, _skin.WindowTitle, "Patch installed. " + files + " updated - ready to play.", RestoreFromTrayExternal, 8000);
    }

    /// <summary>
    /// Returns whether the toast showed, so the caller records the version only after a notice
    /// really appeared. Version 2.3 with 4 files reads "A new patch is available: 2.3 (4 files)."
    /// </summary>
    private bool NotifyNewPatch(string version, int fileCount)
    {
        if (!_skin.NotifyOnNewPatch) return false;

        string files = fileCount == 1 ? "1 file" : $"{fileCount} files";
        string message = string.IsNullOrWhiteSpace(version)
            ? "A new patch is available (" + files + ")."
            : $"A new patch is available: {version} ({files}).";
        return DesktopToast.TryShow(_skin, _skin.WindowTitle, message, RestoreFromTrayExternal, 12000);
    }

    /// <summary>
    /// Fetches the manifest, finds outdated files, updates the pages and state, announces a new
    /// patch and may start a background download. A silent check doesn't first reset the state,
    /// status or progress.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent = false)
    {
        if (!silent)
        {
            SetState(PatcherState.Checking);
            SetStatus("Checking for updates...");
            HideProgress();
        }

        // An empty manifest URL, or one containing the rejected host text, counts as no server;
        // the game can still be started if its executable exists.
        if (string.IsNullOrWhiteSpace(_skin.ManifestUrl) || _skin.ManifestUrl.Contains("your-server.example.com", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("No patch server configured (edit PatcherSkin\\skin.json: ManifestUrl).");
            SetState(PatcherState.NoServer);
            OfferPlayIfGameExists();
            return;
        }

        try
        {
            PatchManifest manifest = await _patchService.FetchManifestAsync(_skin.ManifestUrl, _lifetimeCts.Token);
            _lastManifest = manifest;
            // The Patch Notes page gets the manifest even when no files need updating.
            _patchNotesPage.ApplyManifest(manifest);

            // A silent poll of an unchanged manifest reuses the last comparison instead of rehashing.
            List<PatchFileEntry> outdated;
            // Reuse also requires a state other than NoServer, so the first successful check after
            // a no-server result always hashes the files.
            if (silent && string.Equals(_lastComparedVersion, manifest.Version, StringComparison.Ordinal) && _state != PatcherState.NoServer)
            {
                outdated = _pendingFiles;
            }
            else
            {
                if (!silent)
                    SetStatus("Comparing local files...");
                outdated = await _patchService.GetOutdatedFilesAsync(manifest, _gameRoot, _lifetimeCts.Token);
                _pendingFiles = outdated;
                _lastComparedVersion = manifest.Version;
            }

            // A successful fetch restores the normal poll interval after failed checks.
            SetPollIntervalFor(true);
            _lastSeenManifestVersion = manifest.Version;

            // Every file matches a versioned manifest, so that version is stored as installed and
            // the integrity baseline read by VerifyIntegrityBeforeLaunchAsync is saved.
            if (outdated.Count == 0 && !string.IsNullOrWhiteSpace(manifest.Version))
            {
                InstalledVersionStore.Save(manifest.Version);
                IntegrityBaseline.Save(manifest, _gameRoot);
            }

            // The pages show the stored installed version and are flagged when files are still
            // pending.
            string installed = InstalledVersionStore.Load();
            _patchNotesPage.SetInstalledVersion(installed, outdated.Count > 0);
            _homePage?.SetGameVersion(installed, outdated.Count > 0);
            SetPatchNotesBadge(outdated.Count > 0);

            if (outdated.Count == 0)
            {
                SetStatus("You're up to date.");
                SetState(PatcherState.UpToDate);
                return;
            }

            SetStatus($"{outdated.Count} file(s) need updating.");
            SetState(PatcherState.UpdatesAvailable);

            string lastNotified = SeenPatchUpdateStore.Load();
            // A versioned manifest is compared with the persisted last-notified version, so each
            // patch is announced once across launches. An unversioned manifest is compared with
            // the in-memory value for this session only.
            bool isNew = string.IsNullOrWhiteSpace(manifest.Version)
                ? !string.Equals(_lastNotifiedManifestVersion, manifest.Version, StringComparison.Ordinal)
                : !string.Equals(lastNotified, manifest.Version, StringComparison.Ordinal);
            if (_skin.NotifyOnNewPatch && isNew)
            {
                if (NotifyNewPatch(manifest.Version, outdated.Count))
                {
                    _lastNotifiedManifestVersion = manifest.Version;
                    if (!string.IsNullOrWhiteSpace(manifest.Version))
                        SeenPatchUpdateStore.Save(manifest.Version);
                }
                else
                {
                    // Nothing is recorded on failure, so the next check tries to notify again.
                    ErrorLogger.Log("Update " + manifest.Version + " detected but the notification did not display; will retry on the next check.", null);
                }
            }

            // When the window is hidden and auto-update is allowed, the download starts straight
            // away.
            if (CanAutoUpdateNow() && _state == PatcherState.UpdatesAvailable)
            {
                SetStatus($"Updating in the background ({outdated.Count} file(s))...");
                await StartDownloadAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Closing the form cancels the check, and a silent poll stays quiet about it.
            if (!silent)
                SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't check for updates.", ex);
            // A failure shortens the poll interval to FailedCheckRetrySeconds. Silent polls keep
            // the previous state and status.
            SetPollIntervalFor(false);
            if (!silent)
            {
                SetStatus("Couldn't check for updates. See Errors\\error_log.json for details.");
                SetState(PatcherState.NoServer);
                OfferPlayIfGameExists();
            }
        }
    }

    /// <summary>
    /// Downloads _pendingFiles using a new token linked to the form's lifetime. Success records the
    /// version and integrity baseline and returns to UpToDate, Stop or close goes to
    /// RefreshPendingAfterStopAsync, and other errors return to UpdatesAvailable so Resume can
    /// retry.
    /// </summary>
    private async Task StartDownloadAsync()
    {
        _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        // Downloading must be set before progress reports arrive, because OnPatchProgress drops
        // them in any other state.
        SetState(PatcherState.Downloading);
        ShowProgress();
        SetProgress(0d);
        SetStatus($"Downloading {_pendingFiles.Count} file(s)...");
        _patchNotesPage?.SetInstalling(true);

        try
        {
            var progress = new Progress<PatchProgress>(OnPatchProgress);
            await _patchService.ApplyPatchAsync(_pendingFiles, _gameRoot, progress, _downloadCts.Token);

            // The count is taken before _pendingFiles is cleared, for the installed notice.
            int fileCount = _pendingFiles.Count;
            SetProgress(100d);
            HideProgress();
            _pendingFiles = new List<PatchFileEntry>();
            // Clearing the compared version makes the next silent poll hash the files again
            // instead of reusing the now-empty list.
            _lastComparedVersion = null;

            // The installed version is the one seen by the last successful check.
            if (!string.IsNullOrWhiteSpace(_lastSeenManifestVersion))
            {
                InstalledVersionStore.Save(_lastSeenManifestVersion);
                _patchNotesPage?.SetInstalledVersion(_lastSeenManifestVersion, false);
                _homePage?.SetGameVersion(_lastSeenManifestVersion, false);
            }
            if (_lastManifest != null)
                IntegrityBaseline.Save(_lastManifest, _gameRoot);

            SetPatchNotesBadge(false);
            SetState(PatcherState.UpToDate);
            SetStatus("Patch installed!");
            NotifyPatchInstalled(fileCount);
        }
        catch (OperationCanceledException)
        {
            // Stop and closing the form both end up here, where the remaining files are counted
            // again.
            await RefreshPendingAfterStopAsync();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Patch failed.", ex);
            SetStatus("Patch failed. See Errors\\error_log.json for details.");
            HideProgress();
            SetState(PatcherState.UpdatesAvailable);
        }
        finally
        {
            _patchNotesPage?.SetInstalling(false);
        }
    }

    /// <summary>After Stop, re-checks only the files that were pending so Resume continues where it left off.</summary>
    private async Task RefreshPendingAfterStopAsync()
    {
        HideProgress();
        try
        {
            // A manifest holding only the pending entries limits the re-hash to those files.
            var pendingManifest = new PatchManifest { Files = _pendingFiles };
            List<PatchFileEntry> remaining = await _patchService.GetOutdatedFilesAsync(pendingManifest, _gameRoot, _lifetimeCts.Token);
            _pendingFiles = remaining;

            if (remaining.Count == 0)
            {
                SetStatus("You're up to date.");
                SetState(PatcherState.UpToDate);
                return;
            }

            SetStatus($"Stopped — {remaining.Count} file(s) remaining.");
            SetState(PatcherState.UpdatesAvailable);
        }
        catch
        {
            // Any failure, including the form closing, keeps the old pending list so Resume can
            // try again.
            SetStatus("Stopped.");
            SetState(PatcherState.UpdatesAvailable);
        }
    }

    private void OnPatchProgress(PatchProgress p)
    {
        // Progress<T> posts its reports, so the last ones arrive after the download has finished
        // and would overwrite the outcome; they only count while downloading.
        if (_state != PatcherState.Downloading) return;
        SetStatus($"[{p.FilesDone}/{p.FilesTotal}] {p.CurrentFile}");
        SetProgress(p.Percent);
    }

    /// <summary>
    /// With no patch server, the game can still be started if its executable exists; otherwise the
    /// state stays NoServer.
    /// </summary>
    private void OfferPlayIfGameExists()
    {
        string exePath = Path.Combine(_gameRoot, _skin.GameExecutable);
        if (!string.IsNullOrWhiteSpace(_skin.GameExecutable) && File.Exists(exePath))
            SetState(PatcherState.UpToDate);
    }

    /// <summary>
    /// The only place that writes _state. The page updates run on the calling thread, and only the
    /// action button update is posted to the UI thread.
    /// </summary>
    private void SetState(PatcherState state)
    {
        _state = state;
        _patchNotesPage?.SetUpdatesAvailable(state == PatcherState.UpdatesAvailable);
        _homePage?.SetStartEnabled(state != PatcherState.UpdatesAvailable && state != PatcherState.Downloading);

        void Apply()
        {
            switch (state)
            {
                case PatcherState.Checking:
                case PatcherState.NoServer:
                    actionButton.Visible = false;
                    break;
                case PatcherState.UpToDate:
                    // The button is hidden but prepared as Start Game; starting goes through the
                    // home page, whose start control SetStartEnabled has just turned on for this
                    // state.
                    actionButton.Visible = false;
                    actionButton.Enabled = true;
                    actionButton.Text = "Start Game";
                    actionButton.BackColor = _accentColor;
                    break;
                case PatcherState.UpdatesAvailable:
                    actionButton.Visible = true;
                    actionButton.Enabled = true;
                    actionButton.Text = "Resume";
                    actionButton.BackColor = _resumeColor;
                    break;
                case PatcherState.Downloading:
                    actionButton.Visible = true;
                    actionButton.Enabled = true;
                    actionButton.Text = "Stop";
                    actionButton.BackColor = _stopColor;
                    break;
            }
            actionButton.ForeColor = _buttonTextColor;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(Apply));
            return;
        }
        Apply();
    }

    /// <summary>
    /// Called by the home page and the action button. It refuses while updates are pending, checks
    /// the executable and the install, verifies integrity, writes the launch token, starts the game
    /// and waits for its window.
    /// </summary>
    private async void LaunchGame()
    {
        if (_state == PatcherState.UpdatesAvailable || _state == PatcherState.Downloading)
        {
            SetStatus("An update is available. Download it from Patch Notes before starting the game.");
            return;
        }

        string exePath = Path.Combine(_gameRoot, _skin.GameExecutable);
        if (!File.Exists(exePath))
        {
            SetStatus("Game executable not found: " + exePath);
            return;
        }

        // An install problem blocks the launch, while a warning is shown and the launch continues.
        string? installProblem = GameInstallCheck.Describe(_gameRoot);
        if (installProblem != null)
        {
            SetStatus("The game install is incomplete.");
            MessageBox.Show(this, installProblem, "Seldatia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        string? installWarning = GameInstallCheck.DescribeWarnings(_gameRoot);
        if (installWarning != null)
            MessageBox.Show(this, installWarning, "Seldatia", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // The button stays disabled during the launch, and each failure path below turns it back
        // on.
        actionButton.Enabled = false;
        SetStatus("Starting game...");
        ShowProgress();
        SetProgress(0d);

        IntegrityVerdict? verdict = await VerifyIntegrityBeforeLaunchAsync();
        // The check has already re-enabled the button and told the player why.
        if (verdict == null) return;

        try
        {
            // The verdict from the integrity check is written to the game folder before the
            // process starts.
            LaunchToken.Write(_gameRoot, verdict);

            var startInfo = new ProcessStartInfo(exePath, _skin.GameExecutableArgs)
            {
                WorkingDirectory = _gameRoot,
                UseShellExecute = true,
            };

            using Process? game = Process.Start(startInfo);
            // The wait also drives the progress strip through SetProgress.
            if (game != null)
                await WaitForGameWindowAsync(game, SetProgress);

            if (IsDisposed) return;

            // An exit with no main window during the wait means the game failed at startup, so its
            // exit code is shown and logged.
            if (game != null && game.HasExited && game.MainWindowHandle == IntPtr.Zero)
            {
                actionButton.Enabled = true;
                HideProgress();
                SetStatus($"The game closed immediately (exit code {game.ExitCode}). See the player log.");
                ErrorLogger.Log($"'{exePath}' exited with code {game.ExitCode} before opening a window.", new InvalidOperationException("Game process exited during startup."));
                return;
            }

            SetProgress(100d);
            // On success the button is hidden and stays disabled until the next SetState enables
            // it.
            actionButton.Visible = false;
            SetStatus("Game started.");
            HideProgress();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't start '" + exePath + "'.", ex);
            if (!IsDisposed)
            {
                actionButton.Enabled = true;
                HideProgress();
                SetStatus("Couldn't start the game. See Errors\\error_log.json for details.");
            }
        }
    }

    /// <summary>
    /// Returns null to stop the launch after telling the player why, or a verdict to pass on.
    /// Without a saved baseline, the launch is allowed only when the skin doesn't enforce
    /// integrity. A verification error other than cancellation is logged and gives the same
    /// permissive verdict.
    /// </summary>
    private async Task<IntegrityVerdict?> VerifyIntegrityBeforeLaunchAsync()
    {
        IntegrityBaselineDocument? baseline = IntegrityBaseline.Load(_gameRoot);
        if (baseline == null)
        {
            if (!_skin.EnforceIntegrity)
                return new IntegrityVerdict(null, "");

            actionButton.Enabled = true;
            HideProgress();
            SetStatus("The game files haven't been verified yet.");
            MessageBox.Show(this,
                "The game files haven't been verified yet.\r\n\r\nLet the launcher finish checking for updates, then try again. If this keeps happening, the patch server can't be reached.",
                "Seldatia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        SetStatus("Verifying game files...");
        IntegrityVerdict verdict;
        try
        {
            verdict = await IntegrityCheck.VerifyAsync(baseline, _gameRoot, _lifetimeCts.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't verify the game files.", ex);
            return new IntegrityVerdict(null, "");
        }

        if (!verdict.IsClean)
        {
            actionButton.Enabled = true;
            HideProgress();
            SetStatus("The game files failed verification.");
            ErrorLogger.Log("Blocked Start Game: " + verdict.Problem, new InvalidDataException("Integrity check failed."));
            MessageBox.Show(this,
                "GAME FILES FAILED VERIFICATION.\r\n\r\n" + verdict.Problem + "\r\n\r\nUpdate the game from the Patch Notes page to restore the original files, then try again.",
                "Seldatia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }

        return verdict;
    }

    /// <summary>Waits up to 45 seconds for the game's main window, reporting time-based progress.</summary>
    private static async Task WaitForGameWindowAsync(Process game, Action<double>? onProgress = null)
    {
        DateTime started = DateTime.UtcNow;
        DateTime deadline = started.AddSeconds(45d);

        // Polls every 200 ms. Progress follows elapsed time capped at 95, so 9 s in gives 20, and
        // it jumps to 100 when the window appears. An exit or the 45 s deadline simply returns,
        // and the caller inspects the process.
        while (DateTime.UtcNow < deadline)
        {
            if (game.HasExited) return;

            // Refresh is needed because Process caches MainWindowHandle.
            game.Refresh();
            if (game.MainWindowHandle != IntPtr.Zero)
            {
                onProgress?.Invoke(100d);
                return;
            }

            double elapsed = (DateTime.UtcNow - started).TotalSeconds;
            onProgress?.Invoke(Math.Min(95d, elapsed / 45d * 100d));
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Off the UI thread, the text is posted with BeginInvoke.
    /// </summary>
    private void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => statusLabel.Text = text));
            return;
        }
        statusLabel.Text = text;
    }

    private void ShowProgress()
    {
        void Apply()
        {
            // Resetting the last painted value makes the next SetProgress repaint even if it
            // repeats the old value.
            _lastRenderedPercent = -1;
            progressTrack.Visible = true;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(Apply));
            return;
        }
        Apply();
    }

    private void HideProgress()
    {
        void Apply()
        {
            // The track stays visible as an empty bar; only the fill and the percentage text are
            // cleared.
            _lastRenderedPercent = -1;
            _progressPercent = 0;
            _progressActive = false;
            progressTrack.Visible = true;
            progressTrack.Invalidate();
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(Apply));
            return;
        }
        Apply();
    }

    private void OnProgressTrackPaint(object? sender, PaintEventArgs e)
    {
        Rectangle bounds = progressTrack.ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // The fill width is the track width times the clamped percent: a 1000 px track at 37 gives
        // 370 px. The centered percentage is drawn only while progress is active.
        int fillWidth = (int)(bounds.Width * (Math.Clamp(_progressPercent, 0, 100) / 100d));
        if (fillWidth > 0)
        {
            using var brush = new SolidBrush(progressFill.BackColor);
            e.Graphics.FillRectangle(brush, 0, 0, fillWidth, bounds.Height);
        }

        if (!_progressActive) return;

        TextRenderer.DrawText(e.Graphics, $"{_progressPercent}%", progressText.Font, bounds, progressText.ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void SetProgress(double percent)
    {
        void Apply()
        {
            // Clamps the value and truncates it to an int, so 99.7 gives 99 and -5 gives 0. The
            // repaint is skipped when that value is already shown.
            int value = (int)Math.Clamp(percent, 0d, 100d);
            if (value == _lastRenderedPercent && _progressActive) return;

            _lastRenderedPercent = value;
            _progressPercent = value;
            _progressActive = true;
            progressTrack.Visible = true;
            progressTrack.Invalidate();
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(Apply));
            return;
        }
        Apply();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close button only hides to the tray; Exit from the tray menu really closes.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            MinimizeToTray();
            return;
        }
        // Other close reasons, such as a Windows shutdown, and closes with _allowClose set go
        // ahead normally.
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Timers stop first so no tick runs against disposed objects. The tray icon is then hidden
        // and disposed so it leaves the notification area, and the token sources are cancelled to
        // end pending awaits.
        _rankingIconTimer.Stop();
        _rankingIconTimer.Dispose();
        _clockTimer?.Stop();
        _clockTimer?.Dispose();
        _statusTimer?.Stop();
        _statusTimer?.Dispose();
        _updatePollTimer?.Stop();
        _updatePollTimer?.Dispose();
        _uiPollTimer?.Stop();
        _uiPollTimer?.Dispose();
        _serverStatus?.Dispose();
        _settingsMenu?.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _scaledArtwork?.Dispose();
        _backgroundStartDelayCts?.Cancel();
        _backgroundStartDelayCts?.Dispose();
        _downloadCts?.Cancel();
        _lifetimeCts.Cancel();
        _patchService.Dispose();
        base.OnFormClosed(e);
    }

    protected override void SetVisibleCore(bool value)
    {
        // Starting in the tray: create the handle so startup runs, but never show the window.
        if (_suppressFirstShow && value && !IsHandleCreated)
        {
            // The flag is cleared so later Show calls display the window normally.
            _suppressFirstShow = false;
            // Creating the handle here still fires OnHandleCreated, which queues the startup
            // sequence even though the window stays hidden.
            CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    private void ApplyStartupPreference()
    {
        // Startup registration is switched on, and stale entries are removed, on every launch.
        StartupRegistration.SetEnabled(true);
        StartupRegistration.RemoveStaleEntries();
    }

    private Icon? LoadSkinIcon()
    {
        // Loads icon.ico from the skin folder once and caches it; the form and the tray icon share
        // the cached instance.
        if (_skinIcon != null) return _skinIcon;

        string path = Path.Combine(_skin.SkinDirectory, "icon.ico");
        if (!File.Exists(path)) return null;

        try
        {
            _skinIcon = new Icon(path);
            return _skinIcon;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't load the window icon from '" + path + "'.", ex);
            return null;
        }
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        // Tray menu: Open, the fixed startup item and Exit.
        var runAtStartup = new ToolStripMenuItem("Run when Windows starts") { Checked = true };
        runAtStartup.Enabled = false;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => RestoreFromTrayExternal());
        menu.Items.Add(runAtStartup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitFromTray());
        return menu;
    }

    private void BuildTrayIcon()
    {
        // Uses the skin icon when there is one; otherwise it draws a 28 px accent circle in a 32
        // px bitmap, which relies on _accentColor already being set by ApplySkin.
        Icon? icon = LoadSkinIcon();
        if (icon != null)
        {
            _trayIcon = new NotifyIcon { Icon = icon, Text = _skin.WindowTitle, ContextMenuStrip = BuildTrayMenu(), Visible = true };
            WireTrayActivation();
            return;
        }

        // No skin icon: draw a plain accent-colored circle.
        using var bitmap = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_accentColor);
            g.FillEllipse(brush, 2, 2, 28, 28);
        }

        // GetHicon creates an unmanaged icon handle that Icon.FromHandle doesn't own, so the icon
        // is cloned and the handle is freed in finally.
        nint handle = bitmap.GetHicon();
        try
        {
            _trayIcon = new NotifyIcon
            {
                Icon = (Icon)Icon.FromHandle(handle).Clone(),
                Text = _skin.WindowTitle,
                Visible = true,
                ContextMenuStrip = BuildTrayMenu(),
            };
            WireTrayActivation();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    private void WireTrayActivation()
    {
        // A left click, a double click and a balloon click all reopen the window.
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                RestoreFromTrayExternal();
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTrayExternal();
        _trayIcon.BalloonTipClicked += (_, _) => RestoreFromTrayExternal();
    }

    private void MinimizeToTray()
    {
        // Hides the window, makes sure the tray icon is visible and shows a short balloon, with
        // different text while a download is running.
        bool downloading = _state == PatcherState.Downloading;
        Hide();
        EnsureTrayRegistered();

        if (downloading)
        {
            _trayIcon.ShowBalloonTip(3000, _skin.WindowTitle, "Patching continues in the background.", ToolTipIcon.Info);
            return;
        }
        _trayIcon.ShowBalloonTip(4000, _skin.WindowTitle, "Still running here, watching for updates. Click to reopen; right-click to exit.", ToolTipIcon.Info);
    }

    public void RestoreFromTrayExternal()
    {
        // Public so toasts and the tray menu can reopen the window.
        RestoreFromTray();

        // Toggling TopMost brings the window in front of whatever has focus.
        bool wasTopMost = TopMost;
        TopMost = true;
        TopMost = wasTopMost;
    }

    private void RestoreFromTray()
    {
        // Cancels the background start delay so startup continues at once. A launcher update
        // deferred while hidden is checked again, with the offered version cleared so the card can
        // show.
        _backgroundStartDelayCts?.Cancel();
        Show();
        WindowState = FormWindowState.Normal;
        Activate();

        if (_uiUpdateDeferredWhileHidden)
        {
            _uiUpdateDeferredWhileHidden = false;
            _offeredUiVersion = null;
            _ = CheckPatcherUiUpdateAsync();
        }
    }

    private void ExitFromTray()
    {
        // _allowClose is set before Close so OnFormClosing lets the close through.
        _allowClose = true;
        _trayIcon.Visible = false;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the control tree. The form adds the status label, main area, sidebar and bottom bar,
    /// and WinForms docks later-added controls first, so the bottom bar takes the bottom edge and
    /// the sidebar the left before the main area fills the rest. Sizes and positions set here are
    /// later replaced by ApplySkin, LayoutOverlays and LayoutTopBar.
    /// </summary>
    private void InitializeComponent()
    {
        titleBar = new Panel();
        titleLabel = new Label();
        rankingsLink = new LinkLabel();
        sep1Label = new Label();
        serverStatusLink = new LinkLabel();
        sep2Label = new Label();
        rulesLink = new LinkLabel();
        serverTimeCaption = new Label();
        serverTimeValue = new Label();
        onlinePlayersCaption = new Label();
        onlinePlayersValue = new Label();
        minimizeButton = new Button();
        closeButton = new Button();
        sidebarPanel = new Panel();
        navWebsiteButton = new NavButton();
        navRegisterButton = new NavButton();
        navPatchNotesButton = new NavButton();
        navPurchaseButton = new NavButton();
        navVoteButton = new NavButton();
        navServerInfoButton = new NavButton();
        navDiscordButton = new NavButton();
        navFacebookButton = new NavButton();
        mainAreaPanel = new Panel();
        viewportPanel = new BufferedPanel();
        pageHost = new BufferedPanel();
        bottomBar = new Panel();
        actionButton = new Button();
        volumeButton = new Button();
        settingsButton = new Button();
        statusLabel = new Label();
        progressTrack = new Panel();
        progressText = new Label();
        progressFill = new Panel();
        titleBar.SuspendLayout();
        sidebarPanel.SuspendLayout();
        mainAreaPanel.SuspendLayout();
        viewportPanel.SuspendLayout();
        bottomBar.SuspendLayout();
        progressTrack.SuspendLayout();
        SuspendLayout();
        //
        // titleBar
        //
        titleBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        titleBar.BackColor = Color.Transparent;
        titleBar.Controls.Add(rankingsLink);
        titleBar.Controls.Add(sep1Label);
        titleBar.Controls.Add(serverStatusLink);
        titleBar.Controls.Add(sep2Label);
        titleBar.Controls.Add(rulesLink);
        titleBar.Controls.Add(serverTimeCaption);
        titleBar.Controls.Add(serverTimeValue);
        titleBar.Controls.Add(onlinePlayersCaption);
        titleBar.Controls.Add(onlinePlayersValue);
        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(minimizeButton);
        titleBar.Controls.Add(closeButton);
        titleBar.Location = new Point(0, 0);
        titleBar.Name = "titleBar";
        titleBar.Size = new Size(1497, 32);
        titleBar.TabIndex = 2;
        titleBar.MouseDown += TitleBar_MouseDown;
        //
        // titleLabel
        //
        titleLabel.BackColor = Color.Transparent;
        titleLabel.Dock = DockStyle.Fill;
        titleLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        titleLabel.ForeColor = Color.White;
        titleLabel.Location = new Point(0, 0);
        titleLabel.Name = "titleLabel";
        titleLabel.Padding = new Padding(10, 0, 0, 0);
        titleLabel.Size = new Size(1417, 32);
        titleLabel.TabIndex = 0;
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        titleLabel.MouseDown += TitleBar_MouseDown;
        //
        // rankingsLink
        //
        rankingsLink.AutoSize = true;
        rankingsLink.BackColor = Color.Transparent;
        rankingsLink.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        rankingsLink.LinkColor = Color.FromArgb(245, 200, 60);
        rankingsLink.ActiveLinkColor = Color.White;
        rankingsLink.LinkBehavior = LinkBehavior.HoverUnderline;
        rankingsLink.Location = new Point(14, 9);
        rankingsLink.Name = "rankingsLink";
        rankingsLink.TabStop = false;
        rankingsLink.Text = "Rankings";
        rankingsLink.Tag = "Rankings";
        rankingsLink.LinkClicked += TopBarLink_LinkClicked;
        //
        // sep1Label
        //
        sep1Label.AutoSize = true;
        sep1Label.BackColor = Color.Transparent;
        sep1Label.Font = new Font("Segoe UI", 8f);
        sep1Label.ForeColor = Color.FromArgb(110, 120, 138);
        sep1Label.Location = new Point(0, 9);
        sep1Label.Name = "sep1Label";
        sep1Label.Text = "|";
        //
        // serverStatusLink
        //
        serverStatusLink.AutoSize = true;
        serverStatusLink.BackColor = Color.Transparent;
        serverStatusLink.Font = new Font("Segoe UI", 8f);
        serverStatusLink.LinkColor = Color.FromArgb(198, 203, 212);
        serverStatusLink.ActiveLinkColor = Color.White;
        serverStatusLink.LinkBehavior = LinkBehavior.HoverUnderline;
        serverStatusLink.Location = new Point(0, 9);
        serverStatusLink.Name = "serverStatusLink";
        serverStatusLink.TabStop = false;
        serverStatusLink.Text = "Server status";
        serverStatusLink.Tag = "ServerStatus";
        serverStatusLink.LinkClicked += TopBarLink_LinkClicked;
        //
        // sep2Label
        //
        sep2Label.AutoSize = true;
        sep2Label.BackColor = Color.Transparent;
        sep2Label.Font = new Font("Segoe UI", 8f);
        sep2Label.ForeColor = Color.FromArgb(110, 120, 138);
        sep2Label.Location = new Point(0, 9);
        sep2Label.Name = "sep2Label";
        sep2Label.Text = "|";
        //
        // rulesLink
        //
        rulesLink.AutoSize = true;
        rulesLink.BackColor = Color.Transparent;
        rulesLink.Font = new Font("Segoe UI", 8f);
        rulesLink.LinkColor = Color.FromArgb(198, 203, 212);
        rulesLink.ActiveLinkColor = Color.White;
        rulesLink.LinkBehavior = LinkBehavior.HoverUnderline;
        rulesLink.Location = new Point(0, 9);
        rulesLink.Name = "rulesLink";
        rulesLink.TabStop = false;
        rulesLink.Text = "Server Rules";
        rulesLink.Tag = "Rules";
        rulesLink.LinkClicked += TopBarLink_LinkClicked;
        //
        // serverTimeCaption
        //
        serverTimeCaption.AutoSize = true;
        serverTimeCaption.BackColor = Color.Transparent;
        serverTimeCaption.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        serverTimeCaption.ForeColor = Color.FromArgb(245, 200, 60);
        serverTimeCaption.Location = new Point(0, 9);
        serverTimeCaption.Name = "serverTimeCaption";
        serverTimeCaption.Text = "Server Time";
        //
        // serverTimeValue
        //
        serverTimeValue.AutoSize = true;
        serverTimeValue.BackColor = Color.Transparent;
        serverTimeValue.Font = new Font("Segoe UI", 8f);
        serverTimeValue.ForeColor = Color.White;
        serverTimeValue.Location = new Point(0, 9);
        serverTimeValue.Name = "serverTimeValue";
        serverTimeValue.Text = "00:00:00 AM";
        //
        // onlinePlayersCaption
        //
        onlinePlayersCaption.AutoSize = true;
        onlinePlayersCaption.BackColor = Color.Transparent;
        onlinePlayersCaption.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        onlinePlayersCaption.ForeColor = Color.FromArgb(245, 200, 60);
        onlinePlayersCaption.Location = new Point(0, 9);
        onlinePlayersCaption.Name = "onlinePlayersCaption";
        onlinePlayersCaption.Text = "Online Players";
        //
        // onlinePlayersValue
        //
        onlinePlayersValue.AutoSize = true;
        onlinePlayersValue.BackColor = Color.Transparent;
        onlinePlayersValue.Font = new Font("Segoe UI", 8f);
        onlinePlayersValue.ForeColor = Color.White;
        onlinePlayersValue.Location = new Point(0, 9);
        onlinePlayersValue.Name = "onlinePlayersValue";
        onlinePlayersValue.Text = "0";
        //
        // minimizeButton
        //
        minimizeButton.BackColor = Color.Transparent;
        minimizeButton.Dock = DockStyle.Right;
        minimizeButton.FlatAppearance.BorderSize = 0;
        minimizeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 255, 255, 255);
        minimizeButton.FlatStyle = FlatStyle.Flat;
        minimizeButton.Font = new Font("Segoe UI", 9f);
        minimizeButton.ForeColor = Color.FromArgb(232, 232, 232);
        minimizeButton.Location = new Point(1417, 0);
        minimizeButton.Margin = new Padding(0);
        minimizeButton.Name = "minimizeButton";
        minimizeButton.Size = new Size(40, 32);
        minimizeButton.TabIndex = 1;
        minimizeButton.TabStop = false;
        minimizeButton.Text = "—";
        minimizeButton.UseVisualStyleBackColor = false;
        minimizeButton.Click += MinimizeButton_Click;
        //
        // closeButton
        //
        closeButton.BackColor = Color.Transparent;
        closeButton.Dock = DockStyle.Right;
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(190, 40, 40);
        closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 62, 62);
        closeButton.FlatStyle = FlatStyle.Flat;
        closeButton.Font = new Font("Segoe UI", 9f);
        closeButton.ForeColor = Color.FromArgb(232, 232, 232);
        closeButton.Location = new Point(1457, 0);
        closeButton.Margin = new Padding(0);
        closeButton.Name = "closeButton";
        closeButton.Size = new Size(40, 32);
        closeButton.TabIndex = 2;
        closeButton.TabStop = false;
        closeButton.Text = "✕";
        closeButton.UseVisualStyleBackColor = false;
        closeButton.Click += CloseButton_Click;
        closeButton.MouseEnter += CloseButton_MouseEnter;
        closeButton.MouseLeave += CloseButton_MouseLeave;
        //
        // sidebarPanel
        //
        sidebarPanel.BackColor = Color.FromArgb(16, 21, 31);
        sidebarPanel.Controls.Add(navWebsiteButton);
        sidebarPanel.Controls.Add(navRegisterButton);
        sidebarPanel.Controls.Add(navPatchNotesButton);
        sidebarPanel.Controls.Add(navPurchaseButton);
        sidebarPanel.Controls.Add(navVoteButton);
        sidebarPanel.Controls.Add(navServerInfoButton);
        sidebarPanel.Controls.Add(navDiscordButton);
        sidebarPanel.Controls.Add(navFacebookButton);
        sidebarPanel.Dock = DockStyle.Left;
        sidebarPanel.Location = new Point(0, 0);
        sidebarPanel.Name = "sidebarPanel";
        sidebarPanel.Size = new Size(133, 574);
        sidebarPanel.TabIndex = 1;
        //
        // navWebsiteButton
        //
        navWebsiteButton.BackColor = Color.Transparent;
        navWebsiteButton.FlatAppearance.BorderSize = 0;
        navWebsiteButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navWebsiteButton.FlatStyle = FlatStyle.Flat;
        navWebsiteButton.AutoSize = false;
        navWebsiteButton.Font = new Font("Segoe UI", 7f);
        navWebsiteButton.ForeColor = Color.FromArgb(198, 203, 212);
        navWebsiteButton.Location = new Point(0, 8);
        navWebsiteButton.Name = "navWebsiteButton";
        navWebsiteButton.Size = new Size(170, 86);
        navWebsiteButton.TabIndex = 0;
        navWebsiteButton.TabStop = false;
        navWebsiteButton.Tag = "Website";
        navWebsiteButton.Text = "   Website";
        navWebsiteButton.TextAlign = ContentAlignment.MiddleLeft;
        navWebsiteButton.UseVisualStyleBackColor = false;
        navWebsiteButton.Click += NavButton_Click;
        //
        // navRegisterButton
        //
        navRegisterButton.BackColor = Color.Transparent;
        navRegisterButton.FlatAppearance.BorderSize = 0;
        navRegisterButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navRegisterButton.FlatStyle = FlatStyle.Flat;
        navRegisterButton.AutoSize = false;
        navRegisterButton.Font = new Font("Segoe UI", 7f);
        navRegisterButton.ForeColor = Color.FromArgb(198, 203, 212);
        navRegisterButton.Location = new Point(0, 98);
        navRegisterButton.Name = "navRegisterButton";
        navRegisterButton.Size = new Size(170, 86);
        navRegisterButton.TabIndex = 1;
        navRegisterButton.TabStop = false;
        navRegisterButton.Tag = "Register";
        navRegisterButton.Text = "   Register";
        navRegisterButton.TextAlign = ContentAlignment.MiddleLeft;
        navRegisterButton.UseVisualStyleBackColor = false;
        navRegisterButton.Click += NavButton_Click;
        //
        // navPatchNotesButton
        //
        navPatchNotesButton.BackColor = Color.Transparent;
        navPatchNotesButton.FlatAppearance.BorderSize = 0;
        navPatchNotesButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navPatchNotesButton.FlatStyle = FlatStyle.Flat;
        navPatchNotesButton.AutoSize = false;
        navPatchNotesButton.Font = new Font("Segoe UI", 7f);
        navPatchNotesButton.ForeColor = Color.FromArgb(198, 203, 212);
        navPatchNotesButton.Location = new Point(0, 188);
        navPatchNotesButton.Name = "navPatchNotesButton";
        navPatchNotesButton.Size = new Size(170, 86);
        navPatchNotesButton.TabIndex = 2;
        navPatchNotesButton.TabStop = false;
        navPatchNotesButton.Tag = "PatchNotes";
        navPatchNotesButton.Text = "   Patch Notes";
        navPatchNotesButton.TextAlign = ContentAlignment.MiddleLeft;
        navPatchNotesButton.UseVisualStyleBackColor = false;
        navPatchNotesButton.Click += NavButton_Click;
        //
        // navPurchaseButton
        //
        navPurchaseButton.BackColor = Color.Transparent;
        navPurchaseButton.FlatAppearance.BorderSize = 0;
        navPurchaseButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navPurchaseButton.FlatStyle = FlatStyle.Flat;
        navPurchaseButton.AutoSize = false;
        navPurchaseButton.Font = new Font("Segoe UI", 7f);
        navPurchaseButton.ForeColor = Color.FromArgb(198, 203, 212);
        navPurchaseButton.Location = new Point(0, 278);
        navPurchaseButton.Name = "navPurchaseButton";
        navPurchaseButton.Size = new Size(170, 86);
        navPurchaseButton.TabIndex = 3;
        navPurchaseButton.TabStop = false;
        navPurchaseButton.Tag = "Purchase";
        navPurchaseButton.Text = "   Purchase";
        navPurchaseButton.TextAlign = ContentAlignment.MiddleLeft;
        navPurchaseButton.UseVisualStyleBackColor = false;
        navPurchaseButton.Click += NavButton_Click;
        //
        // navVoteButton
        //
        navVoteButton.BackColor = Color.Transparent;
        navVoteButton.FlatAppearance.BorderSize = 0;
        navVoteButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navVoteButton.FlatStyle = FlatStyle.Flat;
        navVoteButton.AutoSize = false;
        navVoteButton.Font = new Font("Segoe UI", 7f);
        navVoteButton.ForeColor = Color.FromArgb(198, 203, 212);
        navVoteButton.Location = new Point(0, 368);
        navVoteButton.Name = "navVoteButton";
        navVoteButton.Size = new Size(170, 86);
        navVoteButton.TabIndex = 4;
        navVoteButton.TabStop = false;
        navVoteButton.Tag = "Vote";
        navVoteButton.Text = "   Vote for Points";
        navVoteButton.TextAlign = ContentAlignment.MiddleLeft;
        navVoteButton.UseVisualStyleBackColor = false;
        navVoteButton.Click += NavButton_Click;
        //
        // navServerInfoButton
        //
        navServerInfoButton.BackColor = Color.Transparent;
        navServerInfoButton.FlatAppearance.BorderSize = 0;
        navServerInfoButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navServerInfoButton.FlatStyle = FlatStyle.Flat;
        navServerInfoButton.AutoSize = false;
        navServerInfoButton.Font = new Font("Segoe UI", 7f);
        navServerInfoButton.ForeColor = Color.FromArgb(198, 203, 212);
        navServerInfoButton.Location = new Point(0, 458);
        navServerInfoButton.Name = "navServerInfoButton";
        navServerInfoButton.Size = new Size(170, 86);
        navServerInfoButton.TabIndex = 5;
        navServerInfoButton.TabStop = false;
        navServerInfoButton.Tag = "ServerInfo";
        navServerInfoButton.Text = "   Server Information";
        navServerInfoButton.TextAlign = ContentAlignment.MiddleLeft;
        navServerInfoButton.UseVisualStyleBackColor = false;
        navServerInfoButton.Click += NavButton_Click;
        //
        // navDiscordButton
        //
        navDiscordButton.BackColor = Color.Transparent;
        navDiscordButton.FlatAppearance.BorderSize = 0;
        navDiscordButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navDiscordButton.FlatStyle = FlatStyle.Flat;
        navDiscordButton.AutoSize = false;
        navDiscordButton.Font = new Font("Segoe UI", 7f);
        navDiscordButton.ForeColor = Color.FromArgb(198, 203, 212);
        navDiscordButton.Location = new Point(0, 548);
        navDiscordButton.Name = "navDiscordButton";
        navDiscordButton.Size = new Size(170, 86);
        navDiscordButton.TabIndex = 6;
        navDiscordButton.TabStop = false;
        navDiscordButton.Tag = "Discord";
        navDiscordButton.Text = "   Discord";
        navDiscordButton.TextAlign = ContentAlignment.MiddleLeft;
        navDiscordButton.UseVisualStyleBackColor = false;
        navDiscordButton.Click += NavButton_Click;
        //
        // navFacebookButton
        //
        navFacebookButton.BackColor = Color.Transparent;
        navFacebookButton.FlatAppearance.BorderSize = 0;
        navFacebookButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 255, 255, 255);
        navFacebookButton.FlatStyle = FlatStyle.Flat;
        navFacebookButton.AutoSize = false;
        navFacebookButton.Font = new Font("Segoe UI", 7f);
        navFacebookButton.ForeColor = Color.FromArgb(198, 203, 212);
        navFacebookButton.Location = new Point(0, 638);
        navFacebookButton.Name = "navFacebookButton";
        navFacebookButton.Size = new Size(170, 86);
        navFacebookButton.TabIndex = 7;
        navFacebookButton.TabStop = false;
        navFacebookButton.Tag = "Facebook";
        navFacebookButton.Text = "   Facebook";
        navFacebookButton.TextAlign = ContentAlignment.MiddleLeft;
        navFacebookButton.UseVisualStyleBackColor = false;
        navFacebookButton.Click += NavButton_Click;
        //
        // mainAreaPanel
        //
        mainAreaPanel.Controls.Add(viewportPanel);
        mainAreaPanel.Dock = DockStyle.Fill;
        mainAreaPanel.Location = new Point(133, 0);
        mainAreaPanel.Name = "mainAreaPanel";
        mainAreaPanel.Size = new Size(867, 574);
        mainAreaPanel.TabIndex = 0;
        //
        // viewportPanel
        //
        viewportPanel.BackColor = Color.FromArgb(11, 15, 23);
        viewportPanel.Controls.Add(pageHost);
        viewportPanel.Controls.Add(titleBar);
        viewportPanel.Dock = DockStyle.Fill;
        viewportPanel.Location = new Point(0, 0);
        viewportPanel.Name = "viewportPanel";
        viewportPanel.Size = new Size(867, 574);
        viewportPanel.TabIndex = 0;
        //
        // pageHost
        //
        pageHost.BackColor = Color.Transparent;
        pageHost.Dock = DockStyle.Fill;
        pageHost.Location = new Point(0, 0);
        pageHost.Name = "pageHost";
        pageHost.Size = new Size(867, 574);
        pageHost.TabIndex = 0;
        //
        // bottomBar
        //
        bottomBar.BackColor = Color.FromArgb(13, 20, 32);
        bottomBar.Controls.Add(actionButton);
        bottomBar.Controls.Add(volumeButton);
        bottomBar.Controls.Add(settingsButton);
        bottomBar.Controls.Add(progressTrack);
        bottomBar.Dock = DockStyle.Bottom;
        bottomBar.Location = new Point(0, 574);
        bottomBar.Name = "bottomBar";
        bottomBar.Size = new Size(1000, 76);
        bottomBar.TabIndex = 2;
        //
        // actionButton
        //
        actionButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        actionButton.BackColor = Color.FromArgb(245, 166, 35);
        actionButton.Enabled = false;
        actionButton.FlatAppearance.BorderSize = 0;
        actionButton.FlatStyle = FlatStyle.Flat;
        actionButton.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        actionButton.ForeColor = Color.White;
        actionButton.Location = new Point(1396, 16);
        actionButton.Name = "actionButton";
        actionButton.Size = new Size(150, 44);
        actionButton.TabIndex = 0;
        actionButton.Text = "Start Game";
        actionButton.UseVisualStyleBackColor = false;
        actionButton.Click += ActionButton_Click;
        //
        // volumeButton
        //
        volumeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        volumeButton.BackColor = Color.Transparent;
        volumeButton.FlatAppearance.BorderSize = 0;
        volumeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 255, 255, 255);
        volumeButton.FlatStyle = FlatStyle.Flat;
        volumeButton.Font = new Font("Segoe UI", 9f);
        volumeButton.ForeColor = Color.FromArgb(198, 203, 212);
        volumeButton.Location = new Point(1554, 26);
        volumeButton.Name = "volumeButton";
        volumeButton.Size = new Size(24, 24);
        volumeButton.TabIndex = 1;
        volumeButton.TabStop = false;
        volumeButton.Text = "🔊";
        volumeButton.UseVisualStyleBackColor = false;
        volumeButton.Click += VolumeButton_Click;
        //
        // settingsButton
        //
        settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        settingsButton.BackColor = Color.Transparent;
        settingsButton.FlatAppearance.BorderSize = 0;
        settingsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 255, 255, 255);
        settingsButton.FlatStyle = FlatStyle.Flat;
        settingsButton.Font = new Font("Segoe UI", 9f);
        settingsButton.ForeColor = Color.FromArgb(198, 203, 212);
        settingsButton.Location = new Point(1586, 26);
        settingsButton.Name = "settingsButton";
        settingsButton.Size = new Size(24, 24);
        settingsButton.TabIndex = 2;
        settingsButton.TabStop = false;
        settingsButton.Text = "⚙";
        settingsButton.UseVisualStyleBackColor = false;
        settingsButton.Click += SettingsButton_Click;
        //
        // statusLabel
        //
        statusLabel.BackColor = Color.Transparent;
        statusLabel.Font = new Font("Segoe UI", 8.5f);
        statusLabel.ForeColor = Color.FromArgb(198, 203, 212);
        statusLabel.Location = new Point(0, 608);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(1000, 18);
        statusLabel.TabIndex = 3;
        statusLabel.Text = "Checking for updates...";
        statusLabel.TextAlign = ContentAlignment.MiddleCenter;
        //
        // progressTrack
        //
        progressTrack.BackColor = Color.FromArgb(30, 36, 48);
        progressTrack.Controls.Add(progressText);
        progressTrack.Controls.Add(progressFill);
        progressTrack.Location = new Point(0, 628);
        progressTrack.Name = "progressTrack";
        progressTrack.Size = new Size(1000, 22);
        progressTrack.TabIndex = 4;
        //
        // progressText
        //
        progressText.BackColor = Color.Transparent;
        progressText.Dock = DockStyle.Fill;
        progressText.Font = new Font("Segoe UI", 8f);
        progressText.ForeColor = Color.White;
        progressText.Location = new Point(0, 0);
        progressText.Name = "progressText";
        progressText.Size = new Size(1000, 22);
        progressText.TabIndex = 0;
        progressText.Text = "0%";
        progressText.TextAlign = ContentAlignment.MiddleCenter;
        //
        // progressFill
        //
        progressFill.BackColor = Color.FromArgb(47, 128, 237);
        progressFill.Dock = DockStyle.Left;
        progressFill.Location = new Point(0, 0);
        progressFill.Name = "progressFill";
        progressFill.Size = new Size(0, 22);
        progressFill.TabIndex = 1;
        //
        // MainForm
        //
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(9, 14, 23);
        ClientSize = new Size(1152, 820);
        Controls.Add(statusLabel);
        Controls.Add(mainAreaPanel);
        Controls.Add(sidebarPanel);
        Controls.Add(bottomBar);
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Patcher";
        titleBar.ResumeLayout(false);
        sidebarPanel.ResumeLayout(false);
        mainAreaPanel.ResumeLayout(false);
        viewportPanel.ResumeLayout(false);
        bottomBar.ResumeLayout(false);
        progressTrack.ResumeLayout(false);
        ResumeLayout(false);
    }
}
