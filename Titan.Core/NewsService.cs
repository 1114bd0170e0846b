using System.Text.Json;

namespace Titan.Core;

public sealed record NewsSnapshot(IReadOnlyList<NewsArticle> Articles, DateTimeOffset FetchedAtUtc, bool IsStale);

/// <summary>
/// Reads the public news feed without a token: <c>{"articles":[{"id","title","publishedAt","url","image"}]}</c>.
/// Keeps the three newest articles; a failed fetch returns the last snapshot as stale.
/// </summary>
public sealed class NewsService(HttpClient client, AppLinks links, TimeProvider clock, IAppDiagnostics diagnostics) : INewsService, IDisposable
{
    public const int MaxResponseBytes = 1024 * 1024, Count = 3;
    private NewsSnapshot? last;

    public async Task<NewsSnapshot> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        using var measurement = DiagnosticMeasure.Measure(diagnostics, "News.Load");
        try
        {
            using var response = await client.GetAsync(links.NewsFeed, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await response.Content.LoadIntoBufferAsync(MaxResponseBytes, cancellationToken);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            var articles = document.RootElement.GetProperty("articles").EnumerateArray().Select(Parse).OfType<NewsArticle>()
                .DistinctBy(article => article.Id).OrderByDescending(article => article.PublishedAtUtc).Take(Count).ToArray();
            return last = new NewsSnapshot(articles, clock.GetUtcNow(), false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            diagnostics.Record("News.Load", exception);
            if (last is null) throw;
            return last with { IsStale = true };
        }
    }

    /// <summary>An article whose link is not https on the website's host is left out; such an image is dropped.</summary>
    private NewsArticle? Parse(JsonElement row)
    {
        var title = row.GetProperty("title").GetString() ?? "";
        var url = WebsiteAddress(row.GetProperty("url").GetString());
        if (url is null || string.IsNullOrWhiteSpace(title)) return null;
        var image = row.TryGetProperty("image", out var value) && value.ValueKind == JsonValueKind.String ? WebsiteAddress(value.GetString()) : null;
        return new NewsArticle(row.GetProperty("id").GetInt32(), title.Trim(), row.GetProperty("publishedAt").GetDateTimeOffset().ToUniversalTime(), url, image);
    }

    private Uri? WebsiteAddress(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps && address.UserInfo.Length == 0 &&
        address.Authority.Equals(new Uri(links.Website).Authority, StringComparison.OrdinalIgnoreCase) ? address : null;

    public void Dispose() => client.Dispose();
}
