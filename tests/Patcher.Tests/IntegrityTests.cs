/*
 * Covers the integrity chain after a patch. IsProtected picks out archives and programs.
 * IntegrityBaseline.Save records those files from a manifest into the game folder, and Load reads
 * them back but refuses a file edited on disk. IntegrityCheck.VerifyAsync compares the installed
 * files with the baseline, and LaunchToken.Write records the verdict. ManifestFor builds entries
 * from what is currently on disk, so a baseline saved from it matches the folder until a test
 * changes a file.
 */
using System.Text.Json;
using Patcher.Models;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class IntegrityTests
{
    private static PatchManifest ManifestFor(TempDir game, string version, params string[] paths) => new()
    {
        Version = version,
        Files = paths.Select(p =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(game.Path, p));
            return new PatchFileEntry { Path = p, Sha256 = Sha.Hex(bytes).ToUpperInvariant(), Size = bytes.Length };
        }).ToList(),
    };

    /// <summary>
    /// Protection depends on the extension of the last path segment, in any case and with either
    /// slash. .grf, .exe and .dll count. A file inside a folder named data.grf, a .lub file and a
    /// bare "grf" do not.
    /// </summary>
    [Theory]
    [InlineData("data.grf", true)]
    [InlineData("sub\\RDATA.GRF", true)]
    [InlineData("bin/Game.Exe", true)]
    [InlineData("lib.dll", true)]
    [InlineData("data.grf\\readme.txt", false)]
    [InlineData("System/iteminfo.lub", false)]
    [InlineData("grf", false)]
    public void IsProtected_CoversArchivesAndPrograms(string path, bool expected) =>
        Assert.Equal(expected, IntegrityCheck.IsProtected(path));

    [Fact]
    public async Task Baseline_SavedAfterAPatch_VerifiesClean_ThenCatchesEdits()
    {
        using var game = new TempDir();
        game.Write("data.grf", "archive");
        game.Write("sub/Game.exe", "program");
        game.Write("readme.txt", "notes");
        IntegrityBaseline.Save(ManifestFor(game, "7", "data.grf", "sub/Game.exe", "readme.txt"), game.Path);

        var baseline = IntegrityBaseline.Load(game.Path);
        Assert.NotNull(baseline);
        Assert.Equal("7", baseline!.Version);
        // Only the two protected files are kept, in manifest order, with the forward slash turned
        // into a backslash.
        Assert.Equal(new[] { "data.grf", "sub\\Game.exe" }, baseline.Files.Select(f => f.Path));

        var clean = await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None);
        Assert.True(clean.IsClean);
        Assert.Same(baseline, clean.Baseline);

        // Same size, other bytes: only the full hash can tell.
        game.Write("data.grf", "ARCHIVE");
        var changed = await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None);
        Assert.Equal("data.grf was modified.", changed.Problem);

        // A change of length is reported with the same message as a change of bytes.
        game.Write("data.grf", "archive plus");
        Assert.Equal("data.grf was modified.", (await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None)).Problem);

        game.Write("data.grf", "archive");
        File.Delete(Path.Combine(game.Path, "sub", "Game.exe"));
        var missing = await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None);
        Assert.False(missing.IsClean);
        // Once data.grf is restored, the missing program is the problem reported.
        Assert.Equal("sub\\Game.exe is missing.", missing.Problem);
    }

    [Fact]
    public async Task Baseline_FromAManifestWithoutSizes_ChecksTheHashAlone()
    {
        using var game = new TempDir();
        game.Write("data.grf", "archive");
        var manifest = ManifestFor(game, "7", "data.grf");
        // A size of 0 leaves the hash as the only check. The longer file below is still caught by
        // its hash.
        manifest.Files[0].Size = 0;
        IntegrityBaseline.Save(manifest, game.Path);
        var baseline = IntegrityBaseline.Load(game.Path)!;

        Assert.True((await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None)).IsClean);
        game.Write("data.grf", "archive plus");
        Assert.Equal("data.grf was modified.", (await IntegrityCheck.VerifyAsync(baseline, game.Path, CancellationToken.None)).Problem);
    }

    [Fact]
    public void Baseline_EditedOnDisk_IsRefused()
    {
        using var game = new TempDir();
        game.Write("data.grf", "archive");
        IntegrityBaseline.Save(ManifestFor(game, "7", "data.grf"), game.Path);
        var path = Path.Combine(game.Path, IntegrityBaseline.FileName);
        var document = JsonSerializer.Deserialize<IntegrityBaselineDocument>(File.ReadAllText(path))!;
        // Only one hash in the saved document changes, and that is enough for Load to return null
        // instead of a baseline.
        document.Files[0].Sha256 = Sha.Hex("tampered");
        File.WriteAllText(path, JsonSerializer.Serialize(document));

        Assert.Null(IntegrityBaseline.Load(game.Path));
    }

    [Fact]
    public void Baseline_ManifestWithoutProtectedFiles_WritesNothing()
    {
        using var game = new TempDir();
        game.Write("readme.txt", "notes");

        // readme.txt is not protected, so the baseline would be empty and no file is written.
        IntegrityBaseline.Save(ManifestFor(game, "7", "readme.txt"), game.Path);

        Assert.False(File.Exists(Path.Combine(game.Path, IntegrityBaseline.FileName)));
    }

    [Fact]
    public void LaunchToken_RecordsTheInstallTimeAndCheckedVersion()
    {
        using var game = new TempDir();
        // Writing the token replaces this existing file.
        game.Write(LaunchToken.FileName, "old");
        var before = DateTime.UtcNow.AddSeconds(-1);

        LaunchToken.Write(game.Path, new IntegrityVerdict(new IntegrityBaselineDocument { Version = "12" }, ""));

        using var token = JsonDocument.Parse(File.ReadAllText(Path.Combine(game.Path, LaunchToken.FileName)));
        var values = token.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
        Assert.Contains(InstallIdentity.Hash, values.Values);
        Assert.Contains("12", values.Values);
        // The values are checked without relying on property names. One value must be the install
        // hash, one the version, and one a UTC round-trip timestamp no earlier than a second
        // before the call.
        Assert.Contains(values.Values, v => DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) && t.Kind == DateTimeKind.Utc && t >= before);
        // No .part file may remain after the write.
        Assert.False(File.Exists(Path.Combine(game.Path, LaunchToken.FileName + ".part")));

        // With no baseline, the earlier version must not carry over into the new token.
        LaunchToken.Write(game.Path, new IntegrityVerdict(null, ""));
        Assert.DoesNotContain("\"12\"", File.ReadAllText(Path.Combine(game.Path, LaunchToken.FileName)));
    }
}
