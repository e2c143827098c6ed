/*
 * Checks an installed game folder against a downloaded patch manifest and replaces the files that
 * differ. FetchManifestAsync fetches and parses the manifest. GetOutdatedFilesAsync compares each
 * listed file by existence, size and SHA-256. ApplyPatchAsync downloads the returned list,
 * verifying each download as a ".part" file before moving it over the installed one. Both the scan
 * and the apply step pass every manifest path through ResolveUnderRoot, which keeps it inside the
 * game folder, and both compare lowercase hex digests from ComputeSha256Async.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Patcher.Models;

namespace Patcher.Services;

public sealed class PatchService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<PatchManifest> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        var json = await _http.GetStringAsync(manifestUrl, ct);
        // Deserialize returns null only for the JSON literal null, which is reported as
        // InvalidDataException; text that does not parse throws the serializer's own JsonException
        // instead.
        return JsonSerializer.Deserialize<PatchManifest>(json, JsonOptions)
               ?? throw new InvalidDataException("Patch manifest was empty or malformed.");
    }

    public async Task<List<PatchFileEntry>> GetOutdatedFilesAsync(PatchManifest manifest, string gameRoot, CancellationToken ct)
    {
        var files = manifest.Files;
        // There is one flag per manifest index, so each parallel worker writes only its own slot
        // and the final list keeps manifest order.
        var isOutdated = new bool[files.Count];

        var cache = HashCache.Load(gameRoot);
        // Hashing runs in parallel, capped at the core count and at 8: 4 cores gives 4 workers, 16
        // cores gives 8.
        var degree = Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
        await Parallel.ForEachAsync(Enumerable.Range(0, files.Count),
            new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct },
            async (index, token) =>
            {
                var entry = files[index];
                var localPath = ResolveUnderRoot(gameRoot, entry.Path);
                var info = new FileInfo(localPath);

                if (!info.Exists)
                {
                    isOutdated[index] = true;
                    return;
                }

                // A manifest size of 0 skips this check; otherwise a length mismatch marks the
                // file outdated without hashing it.
                if (entry.Size > 0 && info.Length != entry.Size)
                {
                    isOutdated[index] = true;
                    return;
                }

                // The lookup is keyed on the current length and last-write time, so a file changed
                // since it was cached misses here (null) and is rehashed.
                var hash = cache.Get(entry.Path, info.Length, info.LastWriteTimeUtc);
                if (hash is null)
                {
                    hash = await ComputeSha256Async(localPath, token);
                    cache.Put(entry.Path, info.Length, info.LastWriteTimeUtc, hash);
                }

                isOutdated[index] = !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
            });

        // This runs after every worker has finished, so all hashes computed in this scan have been
        // put into the cache before Save.
        cache.Save();

        var outdated = new List<PatchFileEntry>();
        for (var i = 0; i < files.Count; i++)
        {
            if (isOutdated[i])
            {
                outdated.Add(files[i]);
            }
        }

        return outdated;
    }

    public async Task ApplyPatchAsync(
        List<PatchFileEntry> files,
        string gameRoot,
        IProgress<PatchProgress> progress,
        CancellationToken ct)
    {
        // Entries with size 0 add nothing here, so bytesDone can exceed bytesTotal when the
        // manifest leaves sizes out.
        var bytesTotal = files.Sum(f => f.Size);
        long bytesDone = 0;
        var filesDone = 0;

        foreach (var entry in files)
        {
            ct.ThrowIfCancellationRequested();

            var localPath = ResolveUnderRoot(gameRoot, entry.Path);
            var dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The installed file stays untouched until the sibling ".part" download passes
            // verification.
            var tempPath = localPath + ".part";

            using (var response = await _http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // Check the status code explicitly before anything reaches the file system,
                // so an error page is never saved as a game file.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(
                        $"Could not download '{entry.Path}' from {entry.Url}: HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).");
                }

                using var source = await response.Content.ReadAsStreamAsync(ct);
                using var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);

                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytesDone += read;
                    // bytesDone accumulates across all files, so each report shows overall byte
                    // progress, while filesDone counts only completed files.
                    progress.Report(new PatchProgress(entry.Path, filesDone, files.Count, bytesDone, bytesTotal));
                }
            }

            // Partial files must never be served  -> verify before swapping in
            // A size of 0 in the manifest skips the length check, as it does in the scan.
            var hash = await ComputeSha256Async(tempPath, ct);
            var tempInfo = new FileInfo(tempPath);
            if ((entry.Size > 0 && tempInfo.Length != entry.Size) || !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                throw new InvalidDataException(
                    $"Downloaded patch file '{entry.Path}' failed size/SHA-256 verification. The installed file was preserved.");
            }

            // Files moved earlier stay replaced if a later file fails or the run is cancelled.
            File.Move(tempPath, localPath, overwrite: true);
            filesDone++;
            progress.Report(new PatchProgress(entry.Path, filesDone, files.Count, bytesDone, bytesTotal));
        }
    }

    internal static string ResolveUnderRoot(string gameRoot, string entryPath)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(gameRoot) ? "." : gameRoot);
        var full = Path.GetFullPath(Path.Combine(root, entryPath));
        // The trailing separator stops sibling folders from matching: with root C:\Game,
        // C:\GameData\x.dll is rejected, and so is "..\x.dll", which resolves to C:\x.dll.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Patch manifest entry '{entryPath}' points outside the game folder.");
        }

        return full;
    }

    internal static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = await sha256.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Dispose() => _http.Dispose();
}
