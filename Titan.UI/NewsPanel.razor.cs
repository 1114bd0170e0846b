/*
 * Renders the public news section from a NewsSnapshot passed in by the parent, choosing the
 * content from the Snapshot, Loading and Failed parameters. With no snapshot it shows a loading
 * placeholder or a failure placeholder with a link to the news page. With a snapshot it shows an
 * optional stale notice, then either an empty message or one keyed link card per article, then a
 * footnote with the fetch time. Times go through PlatoonTime before being formatted in German
 * culture, and the news page address comes from the injected AppLinks.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Titan.Core;

namespace Titan.UI;

public class NewsPanel : ComponentBase
{
    /// <summary>
    /// Null means nothing has been loaded yet; once it is set, the articles stay visible even while
    /// Loading or Failed is also true.
    /// </summary>
    [Parameter] public NewsSnapshot? Snapshot { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public bool Failed { get; set; }
    [Inject] private AppLinks Links { get; set; } = default!;
    /// <summary>
    /// Looked up once per process and shared by all instances; de-DE supplies German month names
    /// for the article dates.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Every displayed time passes through here, so the article dates and the footnote always use
    /// the same conversion and the same zone label.
    /// </summary>
    private static DateTimeOffset BerlinTime(DateTimeOffset value) => PlatoonTime.Convert(value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "news-panel");
        builder.AddAttribute(2, "aria-label", "Aktuelle TITAN-Schlagzeilen");
        // Follows Loading even when a snapshot is already on screen, so assistive technology hears
        // about a background refresh while the old headlines stay in place.
        builder.AddAttribute(3, "aria-busy", Loading);
        builder.AddMarkupContent(4, "<div class=\"news-toolbar\"><div><span class=\"news-source\"><span></span>ÖFFENTLICHE NEWS</span>\n            <p>Die letzten drei Artikel von der TITAN-Webseite</p></div></div>");

        // Loading is tested before Failed, so with no snapshot and both flags true the loading
        // placeholder wins. With no snapshot and neither flag set, no branch matches and only the
        // toolbar is rendered.
        if (Snapshot is null && Loading)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "news-empty");
            builder.AddAttribute(7, "role", "status");
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "globe");
            builder.AddComponentParameter(10, "Size", 30);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\n            ");
            builder.AddMarkupContent(12, "<h2>Schlagzeilen werden geladen …</h2>\n            ");
            builder.AddMarkupContent(13, "<p>Einen Moment, die Webseite wird abgerufen.</p>");
            builder.CloseElement();
        }
        else if (Snapshot is null && Failed)
        {
            // Error placeholder for a failed first load; it gives a direct link to the news page
            // because there are no cached headlines to show.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "news-empty");
            builder.AddAttribute(16, "role", "status");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "info");
            builder.AddComponentParameter(19, "Size", 30);
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\n            ");
            builder.AddMarkupContent(21, "<h2>News gerade nicht erreichbar.</h2>\n            ");
            builder.AddMarkupContent(22, "<p>Öffne die Webseite direkt. Beim nächsten Öffnen dieses Reiters wird der Abruf wiederholt.</p>\n            ");
            builder.OpenComponent<ExternalLink>(23);
            builder.AddComponentParameter(24, "Class", "text-link");
            builder.AddComponentParameter(25, "Url", Links.NewsPage);
            // The child content is a separate RenderFragment, so its sequence numbers belong to
            // the link's own subtree even though they continue the outer numbering.
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(27, "Aktuelles auf der Webseite");
                content.OpenComponent<Icon>(28);
                content.AddComponentParameter(29, "Name", "external");
                content.AddComponentParameter(30, "Size", 16);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Snapshot is not null)
        {
            // A stale snapshot or a failed refresh adds this notice above the old headlines
            // instead of replacing them. Example: Snapshot set and Failed true gives the notice,
            // then the cards, then the footnote.
            if (Snapshot.IsStale || Failed)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "inline-notice news-notice");
                builder.AddAttribute(33, "role", "status");
                builder.OpenComponent<Icon>(34);
                builder.AddComponentParameter(35, "Name", "info");
                builder.AddComponentParameter(36, "Size", 18);
                builder.CloseComponent();
                builder.AddMarkupContent(37, "\n                ");
                builder.AddMarkupContent(38, "<p>Die Aktualisierung ist fehlgeschlagen. Du siehst die zuletzt erfolgreich geladenen Schlagzeilen.</p>");
                builder.CloseElement();
            }

            // An empty article list still reaches the footnote below, so the user sees when the
            // empty result was fetched.
            if (Snapshot.Articles.Count == 0)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "news-empty");
                builder.OpenComponent<Icon>(41);
                builder.AddComponentParameter(42, "Name", "globe");
                builder.AddComponentParameter(43, "Size", 30);
                builder.CloseComponent();
                builder.AddMarkupContent(44, "\n                ");
                builder.AddMarkupContent(45, "<h2>Noch keine Schlagzeilen.</h2>\n                ");
                builder.AddMarkupContent(46, "<p>Die Webseite hat derzeit keine öffentlichen News für diese Auswahl geliefert.</p>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "news-grid");
                // Every card uses the same sequence numbers; the key set after the child content
                // is what tells the cards apart.
                foreach (var article in Snapshot.Articles)
                {
                    builder.OpenComponent<ExternalLink>(49);
                    builder.AddComponentParameter(50, "Class", "news-card");
                    // AbsoluteUri throws InvalidOperationException for a relative Uri, so each
                    // article URL must be absolute.
                    builder.AddComponentParameter(51, "Url", article.Url.AbsoluteUri);
                    builder.AddComponentParameter(52, "aria-label", "Artikel öffnen: " + article.Title);
                    builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                    {
                        // The cover image is optional; without it the card starts directly with
                        // the shade span and the text.
                        if (article.FeaturedImage is { } image)
                        {
                            content.OpenElement(54, "img");
                            content.AddAttribute(55, "class", "news-cover");
                            content.AddAttribute(56, "src", image.AbsoluteUri);
                            // The alt attribute is present with no value, which marks the cover as
                            // decorative; the headline in the h2 below carries the meaning.
                            content.AddAttribute(57, "alt");
                            content.AddAttribute(58, "loading", "lazy");
                            // The browser sends no Referer header when it fetches the cover image,
                            // and the image loads only when it nears the viewport.
                            content.AddAttribute(59, "referrerpolicy", "no-referrer");
                            content.CloseElement();
                        }
                        content.AddMarkupContent(60, "<span class=\"news-shade\" aria-hidden=\"true\"></span>\n                        ");
                        content.OpenElement(61, "div");
                        content.AddAttribute(62, "class", "news-card-meta");
                        content.AddMarkupContent(63, "<span>NEWS</span>\n                            ");
                        content.OpenElement(64, "time");
                        // The machine-readable datetime keeps the original value in round-trip "O"
                        // format, while the visible text below uses the converted time.
                        content.AddAttribute(65, "datetime", article.PublishedAtUtc.ToString("O"));
                        // The conversion runs before formatting, so the calendar day shown is the
                        // converted day; a UTC time just before midnight can move to the next day.
                        content.AddContent(66, BerlinTime(article.PublishedAtUtc).ToString("dd. MMMM yyyy", German));
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(67, "\n                        ");
                        content.OpenElement(68, "h2");
                        content.AddContent(69, article.Title);
                        content.CloseElement();
                        content.AddMarkupContent(70, "\n                        ");
                        content.OpenElement(71, "span");
                        content.AddAttribute(72, "class", "news-read");
                        content.AddContent(73, "Auf der Webseite lesen");
                        content.OpenComponent<Icon>(74);
                        content.AddComponentParameter(75, "Name", "external");
                        content.AddComponentParameter(76, "Size", 17);
                        content.CloseComponent();
                        content.CloseElement();
                    }));
                    // Lets the diff match cards to articles by Id instead of position when the
                    // list changes; Blazor throws if two siblings share a key, so Ids must be
                    // unique within a snapshot.
                    builder.SetKey(article.Id);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "news-footnote");
            builder.OpenElement(79, "span");
            builder.AddContent(80, "Zuletzt geladen: ");
            // Same conversion as the article dates, and PlatoonTime.Label follows it so the reader
            // knows which zone the clock time is in.
            builder.AddContent(81, BerlinTime(Snapshot.FetchedAtUtc).ToString("dd.MM.yyyy · HH:mm", German));
            builder.AddContent(82, " Uhr (");
            builder.AddContent(83, PlatoonTime.Label);
            builder.AddContent(84, ")");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n            ");
            builder.OpenComponent<ExternalLink>(86);
            builder.AddComponentParameter(87, "Class", "text-link");
            builder.AddComponentParameter(88, "Url", Links.NewsPage);
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(90, "Alle News");
                content.OpenComponent<Icon>(91);
                content.AddComponentParameter(92, "Name", "arrow");
                content.AddComponentParameter(93, "Size", 17);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
