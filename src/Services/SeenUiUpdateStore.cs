/*
 * Persists the last UI version offered and how many times it was offered, in ui-seen.json beside
 * the executable. Load falls back to an empty version and a count of 0 when the file is missing,
 * unreadable or lacks those fields. Save overwrites the whole file. Both methods log I/O and JSON
 * errors instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// Tiny per-player record for the optional "UI Update" offer: the last offered visual
/// version and how many times the player has been offered it.
/// </summary>
internal static class SeenUiUpdateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "ui-seen.json");

    public static (string LastOfferedVersion, int OfferCount) Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var state = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), JsonOptions);
                // A file holding only the JSON literal null also yields both defaults here.
                return (state?.LastOfferedVersion ?? "", state?.OfferCount ?? 0);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read ui-seen.json.", ex);
        }

        return ("", 0);
    }

    public static void Save(string version, int count)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new State
            {
                LastOfferedVersion = version,
                OfferCount = count,
            }, JsonOptions));
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't write ui-seen.json.", ex);
        }
    }

    private sealed class State
    {
        public int OfferCount { get; set; }

        public string LastOfferedVersion { get; set; } = "";
    }
}
