/*
 * Immutable news entry: id, title, UTC publish time, link, optional image.
 */
namespace Titan.Core;

public sealed record NewsArticle(int Id, string Title, DateTimeOffset PublishedAtUtc, Uri Url, Uri? FeaturedImage = null);
