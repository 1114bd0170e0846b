/*
 * Holds the app's site addresses and builds API addresses under the website root. Validate checks
 * that the configuration is usable before callers rely on it. Every address must be HTTPS without
 * credentials, Website must be a bare origin, and the calendar and news addresses must share
 * Website's authority.
 */
namespace Titan.Core;

/// <summary>Mutable, validated URL configuration shared by WordPress, OCAP, Wiki and direct API calls.</summary>
public sealed class AppLinks
{
    public string Website { get; set; } = "https://unit-portal.example/";
    public string Wiki { get; set; } = "https://wiki.unit-portal.example/";
    public string Ocap { get; set; } = "https://ocap.unit-portal.example/";
    public string Calendar { get; set; } = "https://unit-portal.example/event-directory/kalender/";
    public string NewsPage { get; set; } = "https://unit-portal.example/category/aktuelles/news/";
    public string NewsFeed { get; set; } = "https://unit-portal.example/wp-json/titan-app/v1/news";
    /// <summary>How many events the website's own event list shows; named in the list warning.</summary>
    public int WebsitePastEventLimit { get; set; } = 50;

    /// <summary>
    /// Combines the relative path with Website. Validate requires Website's path to be "/", so
    /// Api("me") resolves to the "me" route of the app API directly under the site root.
    /// </summary>
    public Uri Api(string suffix) => new Uri(new Uri(Website), $"wp-json/titan-app/v1/{suffix}");

    public void Validate()
    {
        foreach (var value in new[] { Website, Wiki, Ocap, Calendar, NewsPage, NewsFeed })
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            {
                throw new InvalidOperationException("Die TITAN-Verknüpfungen müssen HTTPS-Adressen ohne Zugangsdaten sein.");
            }
        }

        var origin = new Uri(Website);
        // A subpath, query or fragment on Website would shift every address Api builds, so only a
        // bare origin passes.
        if (origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
        {
            throw new InvalidOperationException("Die TITAN-Webseite muss als HTTPS-Ursprungsadresse ohne Unterpfad konfiguriert sein.");
        }
        foreach (var value in new[] { Calendar, NewsPage, NewsFeed })
        {
            var uri = new Uri(value);
            // Authority covers host and port and is compared case-insensitively; Wiki and Ocap are
            // not part of this check.
            if (!uri.Authority.Equals(origin.Authority, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Die TITAN-Inhalte müssen zur konfigurierten Webseite gehören.");
            }
        }
    }
}
