using System.IO;
using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// Tiny persisted "which patch version did this player already get told is out" marker,
/// so the new-patch notice only shows once per new version.
/// </summary>
internal static class SeenPatchUpdateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Stored next to the executable, shared by all players of this install.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "patch-notified.json");

    /// <summary>
    /// Returns "" when the file is missing or unreadable, so a version notice will show again.
    /// </summary>
    public static string Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), JsonOptions)?.LastNotifiedVersion ?? ""
                : "";
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read patch-notified.json.", ex);
            return "";
        }
    }

    /// <summary>
    /// Failures are logged and swallowed; the caller is not told that nothing was saved.
    /// </summary>
    public static void Save(string version)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new State { LastNotifiedVersion = version }, JsonOptions));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't write patch-notified.json.", ex);
        }
    }

    private sealed class State
    {
        public string LastNotifiedVersion { get; set; } = "";
    }
}
