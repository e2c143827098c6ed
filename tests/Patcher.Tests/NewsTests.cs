/*
 * Runs NewsService and NewsImageCache against a local TestHttpServer, and NewsArticlePage inside a
 * real form. Feed items keep their text fields and get a UTC publish time. Any failure comes back
 * as an empty list or null. Web images are downloaded once into a NewsCache folder beside the exe.
 * The article page must keep its layout while it is resized and scrolled.
 */
using Patcher.Models;
using Patcher.Pages;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class NewsTests
{
    [Fact]
    public async Task FetchAsync_ReadsTheFeed_AndParsesDatesAsUtc()
    {
        using var server = new TestHttpServer();
        var url = server.Serve("news.json", """
            [ { "title": "Maintenance", "date": "2026-12-01 10:30", "tag": "Notice", "description": "Down", "url": "https://example.org/n/1", "image": "m.png" },
              { "title": "Event", "date": "soon" } ]
            """);

        var items = await NewsService.FetchAsync(url, CancellationToken.None);

        Assert.Equal(2, items.Count);
        Assert.Equal("Maintenance", items[0].Title);
        Assert.Equal("Notice", items[0].Tag);
        Assert.Equal("2026-12-01 10:30", items[0].Date);
        // The date has no time zone, so it is taken as UTC rather than local time.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc), items[0].PublishedUtc);
        Assert.Equal(DateTimeKind.Utc, items[0].PublishedUtc.Kind);
        // A date that cannot be parsed gives DateTime.MinValue, and the item is still kept.
        Assert.Equal(DateTime.MinValue, items[1].PublishedUtc);
    }

    [Fact]
    public async Task FetchAsync_BadFeedMissingFeedOrNoUrl_GivesAnEmptyList()
    {
        using var server = new TestHttpServer();
        var bad = server.Serve("bad.json", "<html>not a feed</html>");

        Assert.Empty(await NewsService.FetchAsync(bad, CancellationToken.None));
        // A feed that is not JSON, a feed that is not there and a blank URL all give the same
        // empty result.
        Assert.Empty(await NewsService.FetchAsync(server.BaseUrl + "missing.json", CancellationToken.None));
        Assert.Empty(await NewsService.FetchAsync(" ", CancellationToken.None));
    }

    [Fact]
    public async Task ImageCache_DownloadsAWebImageOnce()
    {
        using var server = new TestHttpServer();
        // A fresh file name for each run stops a copy cached by an earlier run from answering the
        // first call.
        var url = server.Serve($"img-{Guid.NewGuid():N}.png", new byte[] { 1, 2, 3 });

        var first = await NewsImageCache.ResolveAsync(url, p => p, CancellationToken.None);
        var second = await NewsImageCache.ResolveAsync(url, p => p, CancellationToken.None);

        Assert.NotNull(first);
        Assert.Equal(first, second);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first!));
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "NewsCache"), first);
        // The second resolve is served from disk, so the server sees only one request.
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task ImageCache_LocalImageMustExist_AndAFailedDownloadGivesNull()
    {
        using var dir = new TempDir();
        var local = dir.Write("hero.png", new byte[] { 9 });
        using var server = new TestHttpServer();

        // A name that is not a URL goes through the resolver and is returned only if that file
        // exists.
        Assert.Equal(local, await NewsImageCache.ResolveAsync("hero.png", p => Path.Combine(dir.Path, p), CancellationToken.None));
        Assert.Null(await NewsImageCache.ResolveAsync("gone.png", p => Path.Combine(dir.Path, p), CancellationToken.None));
        Assert.Null(await NewsImageCache.ResolveAsync(server.BaseUrl + "missing.png", p => p, CancellationToken.None));
    }

    [Fact]
    public void ArticlePage_ResizedOrReplacedWhileScrolled_KeepsItsLayoutAndScrollExtent()
    {
        using var form = new Form { ClientSize = new Size(800, 300) };
        var page = new NewsArticlePage { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        page.Initialize(new SkinConfig());
        form.Show();
        var article = new NewsItem { Title = "Patch 2", Description = string.Join(" ", Enumerable.Repeat("New maps and fixes.", 300)) };
        page.Show(article);
        var extent = page.AutoScrollMinSize.Height;
        page.AutoScrollPosition = new Point(0, 200);
        // WinForms reports the scroll position as a negative offset.
        Assert.Equal(-200, page.AutoScrollPosition.Y);

        // Only the height changes here. The extent measured before and the tag's place in the
        // article must both survive it. A Top of -136 under a -200 scroll still gives 64.
        form.ClientSize = new Size(800, 280);

        Assert.Equal(extent, page.AutoScrollMinSize.Height);
        // The tag sits 64px below the top of the article, wherever the page is scrolled.
        Assert.Equal(64, page.Controls[1].Top - page.AutoScrollPosition.Y);
        // Another article opens at its top.
        page.Show(article);
        // Showing an article resets the scroll to the top, so the tag's Top is 64 in client
        // coordinates as well.
        Assert.Equal(0, page.AutoScrollPosition.Y);
        Assert.Equal(64, page.Controls[1].Top);
    }
}
