/*
 * Checks what HashCache.Get returns. A stored hash comes back only for the same path (ignoring
 * case) with exactly the same size and write time. It also checks that Save writes the entries
 * into the game folder, where a fresh Load reads them back.
 */
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class HashCacheTests
{
    [Fact]
    public void Get_HitsOnlyWhileSizeAndWriteTimeMatch()
    {
        using var game = new TempDir();
        var cache = HashCache.Load(game.Path);
        var written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        cache.Put("data.grf", 10, written, "abc");

        Assert.Equal("abc", cache.Get("DATA.GRF", 10, written));
        Assert.Null(cache.Get("data.grf", 11, written));
        // Even one tick of difference in the write time is a miss.
        Assert.Null(cache.Get("data.grf", 10, written.AddTicks(1)));
        Assert.Null(cache.Get("other.grf", 10, written));
    }

    [Fact]
    public void SaveThenLoad_KeepsTheEntries()
    {
        using var game = new TempDir();
        var written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var cache = HashCache.Load(game.Path);
        cache.Put("data.grf", 10, written, "abc");
        cache.Save();

        Assert.Equal("abc", HashCache.Load(game.Path).Get("data.grf", 10, written));
    }
}
