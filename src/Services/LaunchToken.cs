using System.Text.Json;

namespace Patcher.Services;

/// <summary>
/// launch-token.json in the game folder tells the game client which install started it, when,
/// and which verified baseline it was started against.
/// </summary>
internal static class LaunchToken
{
    public const string FileName = "launch-token.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Written to a .part file and moved over the old token, so the client never reads half a
    /// file. Exceptions propagate to the caller, which reports the failed start.
    /// </summary>
    public static void Write(string gameRoot, IntegrityVerdict verdict)
    {
        var token = new Token
        {
            Install = InstallIdentity.Hash,
            IssuedUtc = DateTime.UtcNow.ToString("O"),
            BaselineVersion = verdict.Baseline?.Version ?? "",
        };

        var path = Path.Combine(gameRoot, FileName);
        var temp = path + ".part";
        File.WriteAllText(temp, JsonSerializer.Serialize(token, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    private sealed class Token
    {
        public string Install { get; set; } = "";
        public string IssuedUtc { get; set; } = "";
        public string BaselineVersion { get; set; } = "";
    }
}
