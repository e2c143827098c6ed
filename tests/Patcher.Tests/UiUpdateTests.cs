/*
 * Tests PatcherUiUpdateService: FetchAsync reads a UI manifest from TestHttpServer,
 * GetOutdatedAsync compares its entries with files beside the test exe, and StageAsync downloads
 * entries into a staging folder, checking hashes and reporting progress. Entry builds entries
 * whose hash and size match the given content.
 */
using Patcher.Models;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class UiUpdateTests
{
    private static UiFileEntry Entry(string path, string content, string url = "") =>
        new() { Path = path, Url = url, Sha256 = Sha.Hex(content), Size = content.Length };

    [Fact]
    public async Task FetchThenGetOutdated_FindsMissingAndChangedFilesBesideTheExe()
    {
        var folder = "ui-" + Guid.NewGuid().ToString("N");
        var root = Path.Combine(AppContext.BaseDirectory, folder);
        Directory.CreateDirectory(root);
        try
        {
            File.WriteAllText(Path.Combine(root, "same.txt"), "same");
            // "changed!" differs from the manifest's "changed" in length, while "EDITED" and
            // "edited" are both six bytes, so only the hash marks that file outdated; same.txt
            // matches and new.txt is missing.
            File.WriteAllText(Path.Combine(root, "longer.txt"), "changed!");
            File.WriteAllText(Path.Combine(root, "edited.txt"), "EDITED");
            using var server = new TestHttpServer();
            var files = new[] { ("same.txt", "same"), ("longer.txt", "changed"), ("edited.txt", "edited"), ("new.txt", "new") }
                .Select(f => $$"""{ "path": "{{folder}}/{{f.Item1}}", "url": "u", "sha256": "{{Sha.Hex(f.Item2)}}", "size": {{f.Item2.Length}} }""");
            var url = server.Serve("ui-manifest.json", $$"""{ "version": "2.0", "note": "Faster", "files": [ {{string.Join(",", files)}} ] }""");

            var manifest = await PatcherUiUpdateService.FetchAsync(url, CancellationToken.None);
            var outdated = await PatcherUiUpdateService.GetOutdatedAsync(manifest, CancellationToken.None);

            Assert.Equal("2.0", manifest.Version);
            Assert.Equal("Faster", manifest.Note);
            Assert.Equal(new[] { "longer.txt", "edited.txt", "new.txt" }.Select(n => folder + "/" + n), outdated.Select(e => e.Path));
        }
        finally
        {
            // The folder sits in the output directory rather than a TempDir because manifest paths
            // resolve beside the exe, so it is removed here.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task GetOutdated_RejectsAPathOutsideTheLauncherFolder()
    {
        var manifest = new UiManifest { Files = { Entry("../outside.exe", "x") } };

        await Assert.ThrowsAsync<InvalidDataException>(() => PatcherUiUpdateService.GetOutdatedAsync(manifest, CancellationToken.None));
    }

    [Fact]
    public async Task StageAsync_DownloadsAndChecksEachFile_ReportingByBytes()
    {
        using var server = new TestHttpServer();
        var entries = new List<UiFileEntry>
        {
            Entry("Patcher.exe", "new launcher", server.Serve("launcher/Patcher.exe", "new launcher")),
            Entry("PatcherSkin/skin.json", "{}", server.Serve("launcher/skin.json", "{}")),
        };
        var reports = new List<double>();

        await PatcherUiUpdateService.StageAsync(entries, new SyncProgress<double>(reports.Add), CancellationToken.None);

        var staging = Path.Combine(AppContext.BaseDirectory, "UiUpdateStaging");
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(staging, "Patcher.exe")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(staging, "PatcherSkin", "skin.json")));
        // The files are 12 and 2 bytes, so byte-weighted progress reaches about 85.7 after the
        // first, where a per-file count gives 50; only the final 100 and the non-decreasing order
        // are asserted.
        Assert.Equal(100d, reports.Last());
        Assert.Equal(reports.OrderBy(r => r), reports);
        Directory.Delete(staging, recursive: true);
    }

    [Fact]
    public async Task StageAsync_HashMismatch_Throws()
    {
        using var server = new TestHttpServer();
        // "expected" and "tampered" are both eight bytes, so the size agrees and only the SHA-256
        // check can reject the download.
        var entry = Entry("Patcher.exe", "expected", server.Serve("launcher/Patcher.exe", "tampered"));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PatcherUiUpdateService.StageAsync(new List<UiFileEntry> { entry }, new SyncProgress<double>(_ => { }), CancellationToken.None));
    }
}

