using System.IO;
using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// Tiny persisted "when did this player last have News open" marker, used to gate
/// the news indicator so it only shows when the loaded headlines are newer than the
/// last time that player looked.
/// </summary>
internal static class SeenNewsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Stored next to the executable, so every player of this install shares one marker.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "news-seen.json");

    /// <summary>
    /// A missing, empty or unreadable file gives DateTime.MinValue, which makes any headline count
    /// as new.
    /// </summary>
    public static DateTime Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), JsonOptions)?.LastSeenUtc ?? DateTime.MinValue
                : DateTime.MinValue;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read news-seen.json; treating news as unseen.", ex);
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Write failures are logged only, so the indicator may show again on the next start.
    /// </summary>
    public static void Save(DateTime lastSeenUtc)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new State { LastSeenUtc = lastSeenUtc }, JsonOptions));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't write news-seen.json.", ex);
        }
    }

    private sealed class State
    {
        public DateTime LastSeenUtc { get; set; } = DateTime.MinValue;
    }
}
