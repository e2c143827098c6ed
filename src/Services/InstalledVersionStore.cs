using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// Remembers the manifest version that was last installed.
/// </summary>
internal static class InstalledVersionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The file sits next to the launcher, not in the game folder.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "installed-version.json");

    /// <summary>
    /// The recorded version, or an empty string if none was recorded or it can't be read.
    /// </summary>
    public static string Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), JsonOptions)?.Version ?? "";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read installed-version.json.", ex);
        }
        return "";
    }

    /// <summary>
    /// Best-effort: a failed write is logged, not thrown.
    /// </summary>
    public static void Save(string version)
    {
        try
        {
            // This overwrites the file in place. Load treats an unreadable file as no version.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new State { Version = version }, JsonOptions));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't write installed-version.json.", ex);
        }
    }

    private sealed class State
    {
        public string Version { get; set; } = "";
    }
}
