/*
 * Checks the rules in Titan.Core that need no website: link validation, the host page image
 * policy, the shipped settings, calendar file text, event ordering, and the open and filter rules.
 * Times are fixed at Noon so results do not depend on the clock. Item wraps an operation lasting
 * three hours in an EventAttendance.
 */
using Titan.Core;
using Xunit;

namespace Titan.Tests;

public class CoreRulesTests
{
    static readonly DateTimeOffset Noon = new(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// By default the item is pending and allows replies. Empty strings and zero counts fill the
    /// fields the tests do not read.
    /// </summary>
    static EventAttendance Item(string id, DateTimeOffset start, AttendanceStatus status = AttendanceStatus.Pending, bool canRespond = true, string title = "Op Nordwind", string description = "Briefing") =>
        new(new PlatoonEvent(id, title, EventKind.Operation, start, start.AddHours(3), "", "", description, 0, 0) { CanRespond = canRespond }, status);

    [Theory]
    [InlineData("Website", "http://unit-portal.example/")]
    [InlineData("Website", "https://unit-portal.example/sub/")]
    [InlineData("Wiki", "https://user:pw@wiki.unit-portal.example/")]
    [InlineData("NewsFeed", "https://elsewhere.example/news")]
    public void Links_refuse_insecure_nested_or_foreign_addresses(string property, string value)
    {
        var links = new AppLinks();
        // The default links must pass first, so the later throw comes only from the one property
        // set by reflection: plain http, a path below the root, user info in the address, or a
        // host outside the website's domain.
        links.Validate();
        typeof(AppLinks).GetProperty(property)!.SetValue(links, value);
        Assert.Throws<InvalidOperationException>(links.Validate);
    }

    [Fact]
    public void Host_page_must_allow_images_from_the_website_origin()
    {
        // Every link shares the website origin, and the host page's img-src must allow that
        // origin.
        var links = new AppLinks { Website = "https://bridge.test/", Calendar = "https://bridge.test/k/", NewsPage = "https://bridge.test/n/", NewsFeed = "https://bridge.test/f" };
        HostPagePolicy.ValidateImages("<meta content=\"default-src 'self'; img-src 'self' data: https://bridge.test\">", links);
        // A different origin in img-src is refused, and so is a policy that has only default-src.
        Assert.Throws<HostPageConfigurationException>(() =>
            HostPagePolicy.ValidateImages("<meta content=\"img-src 'self' https://unit-portal.example\">", links));
        Assert.Throws<HostPageConfigurationException>(() => HostPagePolicy.ValidateImages("<meta content=\"default-src 'self'\">", links));
    }

    sealed record ShippedSettings(AppLinks Links, UpdateOptions Updates);

    [Fact]
    public void Shipped_desktop_settings_and_host_page_pass_the_start_checks()
    {
        // Walks up from the test output folder to the desktop project to read the settings file
        // and index.html that ship with the app.
        var folder = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Titan.Desktop");
        var settings = System.Text.Json.JsonSerializer.Deserialize<ShippedSettings>(File.ReadAllText(Path.Combine(folder, "titan-settings.json")))!;
        HostPagePolicy.ValidateImages(File.ReadAllText(Path.Combine(folder, "wwwroot", "index.html")), settings.Links);
        // The shipped website must be the default address, the past event limit must be 50, and no
        // update manifest address may be set.
        Assert.Equal(("https://unit-portal.example/", 50, ""), (settings.Links.Website, settings.Links.WebsitePastEventLimit, settings.Updates.ManifestUrl));
    }

    [Fact]
    public void Calendar_file_escapes_folds_and_refuses()
    {
        // The title holds a semicolon, a comma and a backslash that calendar text must escape. The
        // description holds a CRLF and 60 two-byte ä characters, so a line has to fold.
        var item = Item("42:0", Noon, title: "Op; Nord, \\West", description: "Zeile 1\r\nZeile 2 " + new string('ä', 60)).Event with { WebsiteUrl = "https://unit-portal.example/?p=42" };
        var text = CalendarFile.Create(item, Noon);
        // Each of ; , and \ gains a backslash, and the line break becomes a literal \n.
        Assert.Contains("SUMMARY:Op\\; Nord\\, \\\\West\r\n", text);
        Assert.Contains("DESCRIPTION:Zeile 1\\nZeile 2 ", text);
        // Noon and three hours later are written in UTC as 20260314T120000Z and 20260314T150000Z.
        Assert.Contains("DTSTART:20260314T120000Z\r\nDTEND:20260314T150000Z", text);
        Assert.Contains("URL:https://unit-portal.example/?p=42", text);
        // No line may exceed 75 UTF-8 bytes. The 120 bytes of ä force a fold, and the folded line
        // continues after a leading space.
        Assert.All(text.Split("\r\n"), line => Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) <= 75));
        Assert.Contains("\r\n ä", text);
        // A website link that is not https is left out instead of being written as URL.
        Assert.DoesNotContain("URL:", CalendarFile.Create(item with { WebsiteUrl = "http://unit-portal.example/" }, Noon));
        // Export is refused when details are not loaded or when the end equals the start.
        Assert.Throws<InvalidOperationException>(() => CalendarFile.Create(item with { DetailsLoaded = false }, Noon));
        Assert.Throws<InvalidOperationException>(() => CalendarFile.Create(item with { End = item.Start }, Noon));
    }

    [Fact]
    public void Ordering_is_by_start_with_ties_in_a_fixed_order()
    {
        var a = Item("7:0", Noon); var b = Item("3:0", Noon); var c = Item("9:0", Noon.AddHours(-1));
        // Item 9:0 starts an hour earlier, so it comes first. Items 3:0 and 7:0 tie at Noon and
        // come out as 3:0 then 7:0, whatever the input order.
        Assert.Equal(["9:0", "3:0", "7:0"], EventOrdering.Sort([a, b, c]).Select(x => x.Event.Id));
        Assert.Equal(["9:0", "3:0", "7:0"], EventOrdering.Sort([b, c, a]).Select(x => x.Event.Id));
    }

    [Fact]
    public void Open_means_no_reply_yet_and_replies_still_possible()
    {
        // Open needs three things: the reply is pending, replies are allowed, and the event is not
        // too far past. Accepted, maybe, replies turned off and a start four hours before Noon
        // each fail it.
        Assert.True(EventFiltering.IsOpen(Item("1:0", Noon.AddHours(1)), Noon));
        Assert.False(EventFiltering.IsOpen(Item("1:0", Noon.AddHours(1), AttendanceStatus.Accepted), Noon));
        Assert.False(EventFiltering.IsOpen(Item("1:0", Noon.AddHours(1), AttendanceStatus.Maybe), Noon));
        Assert.False(EventFiltering.IsOpen(Item("1:0", Noon.AddHours(1), canRespond: false), Noon));
        Assert.False(EventFiltering.IsOpen(Item("1:0", Noon.AddHours(-4)), Noon));
        var declined = Item("2:0", Noon, AttendanceStatus.Declined);
        // A declined reply matches only the Declined and All filters.
        Assert.True(EventFiltering.Matches(declined, AttendanceFilter.Declined, Noon));
        Assert.False(EventFiltering.Matches(declined, AttendanceFilter.Accepted, Noon));
        Assert.False(EventFiltering.Matches(declined, AttendanceFilter.Open, Noon));
        Assert.True(EventFiltering.Matches(declined, AttendanceFilter.All, Noon));
    }
}
