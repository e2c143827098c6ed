using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// Reads the news feed: a JSON array of {title, date, tag, description, url, image}.
/// </summary>
internal static class NewsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Never throws: no URL, a failed request, a bad feed or a cancellation all give an empty list,
    /// and only failures are logged.
    /// </summary>
    public static async Task<List<NewsItem>> FetchAsync(string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new List<NewsItem>();

        try
        {
            var json = await Http.GetStringAsync(url, ct);
            var items = JsonSerializer.Deserialize<List<NewsItem?>>(json, JsonOptions) ?? new List<NewsItem?>();
            var news = items.OfType<NewsItem>().ToList();
            foreach (var item in news)
            {
                // The feed's date is shown as written; the parsed value only orders and gates the
                // new-announcement balloon.
                item.PublishedUtc = DateTime.TryParse(item.Date, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var published)
                    ? published
                    : DateTime.MinValue;
            }
            return news;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new List<NewsItem>();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't load the news from '" + url + "'.", ex);
            return new List<NewsItem>();
        }
    }
}
