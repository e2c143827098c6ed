/*
 * Checks GameInstallCheck against throwaway game folders. Install builds a folder with an optional
 * DATA.ini and placeholder files. Each test then asserts one of two things: Describe returns null
 * for an installable folder, or a message that starts with a fixed phrase. DescribeWarnings
 * reports problems that do not stop the game from being installed. Only the start of each message
 * is asserted, so the wording after that phrase can change without breaking these tests.
 */
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class GameInstallCheckTests
{
    /// <summary>
    /// The default DATA.ini names rdata.grf and then data.grf in its [Data] section. Passing an
    /// empty string leaves DATA.ini out entirely. Each listed file is written with the single
    /// character x.
    /// </summary>
    private static TempDir Install(string dataIni = "[Data]\n1=rdata.grf\n2=data.grf\n", params string[] files)
    {
        var game = new TempDir();
        if (dataIni.Length > 0)
            game.Write("DATA.ini", dataIni);
        foreach (var file in files)
            game.Write(file, "x");
        return game;
    }

    [Fact]
    public void CompleteInstall_HasNoProblem()
    {
        using var game = Install(files: new[] { "data.grf", "rdata.grf", "BGM/01.mp3" });

        Assert.Null(GameInstallCheck.Describe(game.Path));
        Assert.Null(GameInstallCheck.DescribeWarnings(game.Path));
    }

    [Fact]
    public void MissingFolderOrDataIni_IsReported()
    {
        using var game = Install(dataIni: "", files: new[] { "data.grf", "rdata.grf" });
        var gone = Path.Combine(game.Path, "nowhere");

        Assert.StartsWith("The game folder is missing", GameInstallCheck.Describe(gone));
        // A blank path counts as a missing folder, the same as a path that does not exist.
        Assert.StartsWith("The game folder is missing", GameInstallCheck.Describe(" "));
        Assert.StartsWith("DATA.ini is missing", GameInstallCheck.Describe(game.Path));
    }

    [Fact]
    public void DataIniWithoutEntries_OrNamingAMissingFolder_IsReported()
    {
        // Only the [Data] section counts. The comment line is not an entry, and data.grf listed
        // under [Other] does not make up for an empty [Data].
        using var empty = Install(dataIni: "[Data]\n; nothing\n[Other]\n1=data.grf\n", files: new[] { "data.grf", "rdata.grf" });
        // packs\data.grf points into a folder that was never created, even though data.grf itself
        // sits in the root.
        using var badFolder = Install(dataIni: "[Data]\n1=packs\\data.grf\n", files: new[] { "data.grf", "rdata.grf" });

        Assert.StartsWith("DATA.ini lists no game archives", GameInstallCheck.Describe(empty.Path));
        Assert.StartsWith("DATA.ini points at 'packs'", GameInstallCheck.Describe(badFolder.Path));
    }

    [Fact]
    public void MissingArchives_AreNamed_OneOrBoth()
    {
        using var one = Install(files: new[] { "data.grf" });
        using var both = Install(files: new[] { "readme.txt" });

        Assert.StartsWith("The game archive rdata.grf is missing", GameInstallCheck.Describe(one.Path));
        // Both archives are required. When both are missing, the message names data.grf before
        // rdata.grf, which is not the order DATA.ini lists them.
        Assert.StartsWith("The game archives data.grf and rdata.grf are missing", GameInstallCheck.Describe(both.Path));
    }

    [Fact]
    public void ArchiveNotNamedInDataIni_IsFoundInTheRootOrAFolderDataIniNames()
    {
        // data.grf is found in packs, the folder its own entry gives. rdata.grf is accepted in
        // extra, which DATA.ini names only through an unrelated file.
        using var folders = Install(dataIni: "[Data]\n1=packs\\data.grf\n2=extra/bootorg.gat\n", files: new[] { "packs/data.grf", "extra/rdata.grf" });
        // DATA.ini names only data.grf, yet rdata.grf is still required and is found beside it in
        // the root.
        using var root = Install(dataIni: "[Data]\n1=data.grf\n", files: new[] { "data.grf", "rdata.grf" });

        Assert.Null(GameInstallCheck.Describe(folders.Path));
        Assert.Null(GameInstallCheck.Describe(root.Path));
    }

    [Fact]
    public void MissingBgmFolder_IsOnlyAWarning()
    {
        using var game = Install(files: new[] { "data.grf", "rdata.grf" });

        Assert.Null(GameInstallCheck.Describe(game.Path));
        Assert.StartsWith("The BGM folder is missing", GameInstallCheck.DescribeWarnings(game.Path));
    }
}
