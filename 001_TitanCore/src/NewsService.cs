namespace Titan.Core;

public sealed record NewsSnapshot(IReadOnlyList<NewsArticle> Articles, DateTimeOffset FetchedAtUtc, bool IsStale);
