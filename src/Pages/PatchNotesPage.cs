using Patcher.Controls;
using Patcher.Models;

namespace Patcher.Pages;

/// <summary>
/// The newest patch on the server, its files, the installed version and an Update button.
/// </summary>
public sealed class PatchNotesPage : UserControl
{
    private const int Pad = 32;

    private readonly Label _newest = new() { AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly Label _installed = new() { AutoSize = true, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly ListBox _files = new() { BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly AccentButton _updateButton = new() { Text = "Update", Size = new Size(160, 44), Enabled = false, Cursor = Cursors.Hand };
    private bool _updatesAvailable;
    private bool _installing;

    public event Action? UpdateRequested;

    public PatchNotesPage()
    {
        DoubleBuffered = true;
        _updateButton.Click += (_, _) => UpdateRequested?.Invoke();
        Resize += (_, _) => LayoutContent();
    }

    public void Initialize(SkinConfig skin)
    {
        var accent = skin.ParseColor(skin.AccentColor, Color.FromArgb(245, 166, 35));
        var text = skin.ParseColor(skin.CardTextColor, Color.FromArgb(230, 233, 239));
        _newest.ForeColor = text;
        _newest.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _installed.ForeColor = text;
        _installed.Font = new Font("Segoe UI", 10f);
        _files.BackColor = skin.ParseColor(skin.CardColor, Color.FromArgb(21, 27, 39));
        _files.ForeColor = text;
        _files.Font = new Font("Segoe UI", 9.5f);
        _updateButton.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _updateButton.TopColor = ControlPaint.Light(accent, 0.15f);
        _updateButton.BottomColor = ControlPaint.Dark(accent, 0.1f);
        _updateButton.ForeColor = skin.ParseColor(skin.ButtonTextColor, Color.White);

        _newest.Text = "The patch server hasn't been checked yet.";
        Controls.Add(PageHeading.Create(skin, "Patch Notes"));
        Controls.AddRange(new Control[] { _newest, _installed, _files, _updateButton });
        LayoutContent();
    }

    public void ApplyManifest(PatchManifest manifest)
    {
        var version = string.IsNullOrWhiteSpace(manifest.Version) ? "(no version)" : manifest.Version;
        _newest.Text = $"Newest patch: {version} - {manifest.Files.Count} file(s)";
        _files.BeginUpdate();
        _files.Items.Clear();
        foreach (var file in manifest.Files)
            _files.Items.Add($"{file.Path}   ({file.Size:N0} bytes)");
        _files.EndUpdate();
    }

    public void SetInstalledVersion(string installed, bool updateAvailable)
    {
        var version = string.IsNullOrWhiteSpace(installed) ? "none" : installed;
        _installed.Text = "Installed: " + version + (updateAvailable ? " - an update is available" : " - up to date");
    }

    public void SetUpdatesAvailable(bool available)
    {
        _updatesAvailable = available;
        _updateButton.Enabled = _updatesAvailable && !_installing;
    }

    // No second download can be started while one is running.
    public void SetInstalling(bool installing)
    {
        _installing = installing;
        _updateButton.Enabled = _updatesAvailable && !_installing;
    }

    private void LayoutContent()
    {
        _newest.Location = new Point(Pad, 100);
        _installed.Location = new Point(Pad, 128);
        _updateButton.Location = new Point(Width - Pad - _updateButton.Width, Height - 35 - 16 - _updateButton.Height);
        _files.Bounds = new Rectangle(Pad, 160, Math.Max(0, Width - 2 * Pad), Math.Max(0, _updateButton.Top - 16 - 160));
    }
}
