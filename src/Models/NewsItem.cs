namespace Patcher.Models;

/// <summary>
/// One announcement from the news feed.
/// </summary>
public sealed class NewsItem
{
    public string Title { get; set; } = "";
    // Shown exactly as the feed wrote it.
    public string Date { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Description { get; set; } = "";
    public string Url { get; set; } = "";
    public string Image { get; set; } = "";
    // Date read as UTC; DateTime.MinValue when it does not parse, which never counts as new.
    public DateTime PublishedUtc { get; set; } = DateTime.MinValue;
}
