using System.Globalization;
using System.Text.Json;
using Patcher.Services;

namespace Patcher.Models;

/// <summary>
/// The launcher's settings and colours, read from PatcherSkin\skin.json. Every value has a
/// default, so a missing key, or a missing file, still gives a working launcher.
/// </summary>
public sealed class SkinConfig
{
    private const string FileName = "skin.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    // Where skin.json was read from; relative skin paths resolve here.
    public string SkinDirectory { get; private set; } = "";

    public string GameRoot { get; set; } = ".";
    public string GameExecutable { get; set; } = "Game.exe";
    public string GameExecutableArgs { get; set; } = "";
    public int WindowWidth { get; set; } = 1100;
    public int WindowHeight { get; set; } = 720;
    public string WindowTitle { get; set; } = "Game Launcher";

    public string ManifestUrl { get; set; } = "";
    public string NewsUrl { get; set; } = "";
    public string PatcherUiManifestUrl { get; set; } = "";
    public int UpdateCheckIntervalSeconds { get; set; } = 300;
    public int PatcherUiCheckIntervalSeconds { get; set; } = 1800;
    public int StatusRefreshSeconds { get; set; } = 30;
    public int BackgroundStartDelaySeconds { get; set; } = 30;
    public bool StartMinimizedToTray { get; set; }
    public bool AutoUpdateInBackground { get; set; } = true;
    public bool AutoUpdateSkipsWhileGameRunning { get; set; } = true;
    public bool NotifyOnNewPatch { get; set; } = true;
    public bool EnforceIntegrity { get; set; }

    public string VoteUrl { get; set; } = "";
    public string DiscordUrl { get; set; } = "";
    public string FacebookUrl { get; set; } = "";

    public string BackgroundImage { get; set; } = "";
    public string TitleBarTextColor { get; set; } = "#E8E8E8";
    public string ViewportColor { get; set; } = "#0B0F17";
    public string SidebarColor { get; set; } = "#132038";
    public string SidebarSelectedColor { get; set; } = "#1B2436";
    public string SidebarSeparatorColor { get; set; } = "#2C3648";
    public string SidebarTextColor { get; set; } = "#C6CBD4";
    public string SidebarIconColor { get; set; } = "#7FB2F0";
    public int SidebarOpacity { get; set; } = 230;
    public string StatusTextColor { get; set; } = "#C6CBD4";
    public string ProgressBarBackColor { get; set; } = "#1E2430";
    public string ProgressBarColor { get; set; } = "#2F80ED";
    public string AccentColor { get; set; } = "#F5A623";
    public string ButtonTextColor { get; set; } = "#FFFFFF";
    public string CardColor { get; set; } = "#151B27";
    public string CardTextColor { get; set; } = "#E6E9EF";

    public string CursorSpritePath { get; set; } = "";
    public int CursorFrame { get; set; }
    public int CursorHotspotX { get; set; }
    public int CursorHotspotY { get; set; }

    public List<ServerStatusProfile> StatusServerProfiles { get; set; } = new();
    public string ActiveServerProfile { get; set; } = "";
    public string ClientInfoPath { get; set; } = "";

    /// <summary>
    /// Reads skin.json from the folder. A missing or unreadable file is logged and gives the
    /// defaults, so the launcher still opens.
    /// </summary>
    public static SkinConfig Load(string skinDirectory)
    {
        var path = Path.Combine(skinDirectory, FileName);
        SkinConfig? skin = null;
        try
        {
            if (File.Exists(path))
                skin = JsonSerializer.Deserialize<SkinConfig>(File.ReadAllText(path), JsonOptions);
            else
                ErrorLogger.Log($"{FileName} not found in '{skinDirectory}'; using the default skin.");
        }
        catch (Exception ex)
        {
            ErrorLogger.Log($"Couldn't read {FileName}; using the default skin.", ex);
        }

        skin ??= new SkinConfig();
        skin.SkinDirectory = Path.GetFullPath(skinDirectory);
        return skin;
    }

    /// <summary>
    /// A rooted path is used as it is; anything else is taken as relative to the skin folder.
    /// </summary>
    public string ResolvePath(string path) =>
        Path.IsPathRooted(path) ? path : Path.Combine(SkinDirectory, path);

    /// <summary>
    /// "#RRGGBB" or "#AARRGGBB"; blank or unreadable text gives the fallback.
    /// </summary>
    public Color ParseColor(string text, Color fallback)
    {
        var hex = text?.Trim() ?? "";
        if (!hex.StartsWith('#') || (hex.Length != 7 && hex.Length != 9) ||
            !uint.TryParse(hex[1..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return fallback;

        // Six digits carry no alpha, so the colour is opaque.
        if (hex.Length == 7)
            value |= 0xFF000000;
        return Color.FromArgb(unchecked((int)value));
    }
}
