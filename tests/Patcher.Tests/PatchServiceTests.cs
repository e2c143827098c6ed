/*
 * Drives PatchService end to end against a local TestHttpServer and a temporary game folder. Entry
 * serves a file's content and describes it with that content's SHA-256 and length. The manifest is
 * fetched as JSON. GetOutdatedFilesAsync picks the entries whose installed file is missing or
 * different, and ApplyPatchAsync downloads and installs them. The failure tests set what must stay
 * on disk when a download is wrong or fails, and which manifest paths are refused.
 */
using Patcher.Models;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class PatchServiceTests
{
    /// <summary>
    /// Size uses the character count, which equals the byte count for the ASCII content used here.
    /// </summary>
    private static PatchFileEntry Entry(TestHttpServer server, string path, string content) =>
        new() { Path = path, Url = server.Serve("game/" + path, content), Sha256 = Sha.Hex(content), Size = content.Length };

    [Fact]
    public async Task FetchCompareAndApply_InstallsOnlyWhatIsOutdated()
    {
        using var server = new TestHttpServer();
        using var game = new TempDir();
        game.Write("data.grf", "current");
        game.Write("System/info.lub", "old");
        // data.grf is current, info.lub is stale and BGM/01.mp3 is absent, so only the last two
        // are outdated, in manifest order.
        var files = new[] { Entry(server, "data.grf", "current"), Entry(server, "System/info.lub", "new"), Entry(server, "BGM/01.mp3", "music") };
        var manifestJson = System.Text.Json.JsonSerializer.Serialize(new { version = "3", files = files.Select(f => new { path = f.Path, url = f.Url, sha256 = f.Sha256, size = f.Size }) });
        using var service = new PatchService();

        var manifest = await service.FetchManifestAsync(server.Serve("manifest.json", manifestJson), CancellationToken.None);
        var outdated = await service.GetOutdatedFilesAsync(manifest, game.Path, CancellationToken.None);
        Assert.Equal("3", manifest.Version);
        Assert.Equal(new[] { "System/info.lub", "BGM/01.mp3" }, outdated.Select(f => f.Path));

        var reports = new List<PatchProgress>();
        await service.ApplyPatchAsync(outdated, game.Path, new SyncProgress<PatchProgress>(reports.Add), CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(Path.Combine(game.Path, "System", "info.lub")));
        Assert.Equal("music", File.ReadAllText(Path.Combine(game.Path, "BGM", "01.mp3")));
        Assert.Equal(100d, reports.Last().Percent);
        // After the patch, the same manifest finds nothing left to update.
        Assert.Empty(await service.GetOutdatedFilesAsync(manifest, game.Path, CancellationToken.None));
    }

    [Fact]
    public async Task ApplyPatch_DownloadFailingItsHash_KeepsTheInstalledFileAndThrows()
    {
        using var server = new TestHttpServer();
        using var game = new TempDir();
        var installed = game.Write("data.grf", "installed");
        var entry = Entry(server, "data.grf", "expected");
        // Serving the same path again replaces its content, so the download no longer matches the
        // entry's hash.
        server.Serve("game/data.grf", "tampered");
        using var service = new PatchService();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.ApplyPatchAsync(new List<PatchFileEntry> { entry }, game.Path, new SyncProgress<PatchProgress>(_ => { }), CancellationToken.None));

        Assert.Equal("installed", File.ReadAllText(installed));
        // No partial download may be left next to the installed file either.
        Assert.False(File.Exists(installed + ".part"));
    }

    [Fact]
    public async Task ApplyPatch_ManifestSizeOfZero_InstallsByTheHashAlone()
    {
        using var server = new TestHttpServer();
        using var game = new TempDir();
        game.Write("data.grf", "installed");
        var entry = Entry(server, "data.grf", "patched");
        // "installed" is 9 bytes and "patched" is 7. With Size set to 0, the difference is found
        // by hash alone, and the download is accepted without a size check.
        entry.Size = 0;
        using var service = new PatchService();

        var outdated = await service.GetOutdatedFilesAsync(new PatchManifest { Files = { entry } }, game.Path, CancellationToken.None);
        await service.ApplyPatchAsync(outdated, game.Path, new SyncProgress<PatchProgress>(_ => { }), CancellationToken.None);

        Assert.Equal("patched", File.ReadAllText(Path.Combine(game.Path, "data.grf")));
    }

    [Fact]
    public async Task ApplyPatch_ServerError_ThrowsBeforeWritingAnything()
    {
        using var server = new TestHttpServer();
        using var game = new TempDir();
        var entry = new PatchFileEntry { Path = "data.grf", Url = server.BaseUrl + "missing", Sha256 = Sha.Hex("x"), Size = 1 };
        using var service = new PatchService();

        await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() =>
            service.ApplyPatchAsync(new List<PatchFileEntry> { entry }, game.Path, new SyncProgress<PatchProgress>(_ => { }), CancellationToken.None));

        // The failed response surfaces as HttpRequestException, and nothing is created in the game
        // folder.
        Assert.Empty(Directory.GetFiles(game.Path));
    }

    [Fact]
    public async Task ManifestPathOutsideTheGameFolder_IsRejected()
    {
        using var game = new TempDir();
        using var service = new PatchService();
        var manifest = new PatchManifest { Files = { new PatchFileEntry { Path = "../x.exe", Sha256 = Sha.Hex("x"), Size = 1 } } };

        await Assert.ThrowsAsync<InvalidDataException>(() => service.GetOutdatedFilesAsync(manifest, game.Path, CancellationToken.None));
        Assert.Throws<InvalidDataException>(() => PatchService.ResolveUnderRoot(game.Path, "../x.exe"));
        // A sibling folder whose name only starts with the game folder's name, such as tmp1Old
        // next to tmp1, must be refused too. So the check is more than a plain string-prefix test.
        Assert.Throws<InvalidDataException>(() => PatchService.ResolveUnderRoot(game.Path, "../" + Path.GetFileName(game.Path) + "Old/x.exe"));
    }

    [Fact]
    public void Progress_IsByBytes_OrByFilesWhenNoSizesAreKnown()
    {
        // 25 of 100 bytes gives 25%.
        Assert.Equal(25d, new PatchProgress("a", 0, 2, 25, 100).Percent);
        // With no byte total, progress is counted by files instead: 1 of 2 gives 50%.
        Assert.Equal(50d, new PatchProgress("a", 1, 2, 0, 0).Percent);
    }
}

