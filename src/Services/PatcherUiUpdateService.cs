using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// Updates the launcher's own files (the exe, its libraries and the skin) from the launcher-update
/// manifest: fetch, compare with what sits beside the exe, download into a staging folder, then
/// swap the files in and restart.
/// </summary>
internal static class PatcherUiUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string StagingDirectory => Path.Combine(AppContext.BaseDirectory, "UiUpdateStaging");

    public static async Task<UiManifest> FetchAsync(string url, CancellationToken ct)
    {
        var json = await Http.GetStringAsync(url, ct);
        return JsonSerializer.Deserialize<UiManifest>(json, JsonOptions)
               ?? throw new InvalidDataException("Launcher update manifest was empty or malformed.");
    }

    /// <summary>
    /// The entries whose file beside the exe is missing or differs in size or SHA-256. A path
    /// outside the launcher's folder throws, as it does for game patches.
    /// </summary>
    public static async Task<List<UiFileEntry>> GetOutdatedAsync(UiManifest manifest, CancellationToken ct)
    {
        var outdated = new List<UiFileEntry>();
        foreach (var entry in manifest.Files)
        {
            var info = new FileInfo(PatchService.ResolveUnderRoot(AppContext.BaseDirectory, entry.Path));
            if (!info.Exists || info.Length != entry.Size ||
                !string.Equals(await PatchService.ComputeSha256Async(info.FullName, ct), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                outdated.Add(entry);
        }
        return outdated;
    }

    /// <summary>
    /// Downloads every file into the staging folder and checks it there, reporting 0-100 by bytes.
    /// Nothing live is touched, so a failed or mismatched download leaves the launcher as it was.
    /// </summary>
    public static async Task StageAsync(List<UiFileEntry> files, IProgress<double> progress, CancellationToken ct)
    {
        // Files left by an earlier, unfinished update must not be applied with this one.
        if (Directory.Exists(StagingDirectory))
            Directory.Delete(StagingDirectory, recursive: true);

        var bytesTotal = files.Sum(f => Math.Max(0L, f.Size));
        long bytesDone = 0;
        progress.Report(0d);

        foreach (var entry in files)
        {
            var staged = PatchService.ResolveUnderRoot(StagingDirectory, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

            using (var response = await Http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync(ct);
                using var dest = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytesDone += read;
                    if (bytesTotal > 0)
                        progress.Report(Math.Min(100d, bytesDone * 100d / bytesTotal));
                }
            }

            var hash = await PatchService.ComputeSha256Async(staged, ct);
            if (new FileInfo(staged).Length != entry.Size || !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Downloaded launcher file '{entry.Path}' failed size/SHA-256 verification.");
        }

        progress.Report(100d);
    }

    /// <summary>
    /// Moves each staged file over the live one and starts the launcher again. A running exe or a
    /// loaded library can't be overwritten but can be renamed, so such a file is moved aside to
    /// .old first.
    /// </summary>
    public static void ApplyAndRestart(bool background)
    {
        foreach (var staged in Directory.GetFiles(StagingDirectory, "*", SearchOption.AllDirectories))
        {
            var live = Path.Combine(AppContext.BaseDirectory, staged.Substring(StagingDirectory.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(live)!);
            try
            {
                File.Move(staged, live, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var old = live + ".old";
                File.Delete(old);
                File.Move(live, old);
                File.Move(staged, live);
            }
        }
        Directory.Delete(StagingDirectory, recursive: true);

        // The entry assembly is the launcher's own exe; under a runtime host the process path
        // would name the host instead.
        var exe = Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "Patcher.exe");
        Process.Start(new ProcessStartInfo(exe, background ? StartupRegistration.BackgroundArgument : "")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
        });
    }
}
