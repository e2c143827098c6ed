/*
 * Tests SkinConfig.Load on written, missing, unreadable and shipped skin.json files, plus
 * ParseColor and ResolvePath; each case loads from its own TempDir.
 */
using Patcher.Models;
using Xunit;

namespace Patcher.Tests;

public class SkinConfigTests
{
    [Fact]
    public void Load_ReadsNamesInAnyCase_AndKeepsDefaultsForMissingKeys()
    {
        using var dir = new TempDir();
        dir.Write("skin.json", """{ "manifesturl": "http://127.0.0.1:1/m.json", "WINDOWWIDTH": 800, "StatusServerProfiles": [ { "name": "Main", "port": 7000 } ] }""");

        var skin = SkinConfig.Load(dir.Path);

        Assert.Equal("http://127.0.0.1:1/m.json", skin.ManifestUrl);
        Assert.Equal(800, skin.WindowWidth);
        Assert.Equal(7000, Assert.Single(skin.StatusServerProfiles).Port);
        // WindowHeight is absent from the JSON, so it must keep a fresh instance's default.
        Assert.Equal(new SkinConfig().WindowHeight, skin.WindowHeight);
        Assert.Equal(dir.Path, skin.SkinDirectory);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void Load_MissingOrUnreadableFile_GivesDefaults(string? content)
    {
        using var dir = new TempDir();
        if (content != null)
            dir.Write("skin.json", content);

        var skin = SkinConfig.Load(dir.Path);

        Assert.Equal(new SkinConfig().WindowWidth, skin.WindowWidth);
        Assert.Equal(dir.Path, skin.SkinDirectory);
    }

    [Fact]
    public void ShippedSkin_LeavesThePatchServerOnTheSampleHost()
    {
        // Needs the PatcherSkin folder copied into the test output folder.
        var skin = SkinConfig.Load(Path.Combine(AppContext.BaseDirectory, "PatcherSkin"));

        Assert.Contains("your-server.example.com", skin.ManifestUrl);
        // 245, 166, 35 is #F5A623, the first ParseColor case below.
        Assert.Equal(Color.FromArgb(245, 166, 35), skin.ParseColor(skin.AccentColor, Color.Empty));
    }

    [Theory]
    [InlineData("#F5A623", 255, 245, 166, 35)]
    [InlineData("#80102030", 128, 16, 32, 48)]
    [InlineData("", 1, 2, 3, 4)]
    [InlineData("F5A623", 1, 2, 3, 4)]
    [InlineData("#F5A62", 1, 2, 3, 4)]
    [InlineData("#GGGGGG", 1, 2, 3, 4)]
    public void ParseColor_ReadsBothFormsAndFallsBackOtherwise(string text, int a, int r, int g, int b)
    {
        var color = new SkinConfig().ParseColor(text, Color.FromArgb(1, 2, 3, 4));

        // ToArgb compares packed values only, since Color equality also weighs how a color was
        // created.
        Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), color.ToArgb());
    }

    [Fact]
    public void ResolvePath_KeepsRootedPaths_AndPutsOthersUnderTheSkin()
    {
        using var dir = new TempDir();
        var skin = SkinConfig.Load(dir.Path);
        var rooted = Path.Combine(Path.GetTempPath(), "bg.png");

        Assert.Equal(rooted, skin.ResolvePath(rooted));
        Assert.Equal(Path.Combine(dir.Path, "bg.png"), skin.ResolvePath("bg.png"));
    }
}
