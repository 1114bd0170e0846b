/*
 * Checks the news service against the Bridge website hosted by BridgeHost, and checks the display
 * preference store and diagnostic log directly on temporary folders. The news tests repoint
 * host.Links.NewsFeed after start, which turns a working feed into a 404 for the same service
 * instance.
 */
using Titan.Core;
using Xunit;

namespace Titan.Tests;

public class ServiceTests
{
    [Fact]
    public async Task News_keeps_the_three_newest_website_articles_and_falls_back_to_a_stale_snapshot()
    {
        await using var host = await BridgeHost.StartAsync();
        var news = host.Get<INewsService>();
        var snapshot = await news.GetLatestAsync();
        Assert.False(snapshot.IsStale);
        // Order matters: the ids must be exactly 13, 11, 12 in that sequence, which is not id
        // order.
        Assert.Equal([13, 11, 12], snapshot.Articles.Select(a => a.Id));
        Assert.Equal(new Uri("https://bridge.test/images/event.png"), snapshot.Articles[1].FeaturedImage);
        Assert.All(snapshot.Articles, a => Assert.Equal(TimeSpan.Zero, a.PublishedAtUtc.Offset));

        // The website answers this path with 404, so the next load fails, and the service must
        // return the previous articles flagged stale and log the failure.
        host.Links.NewsFeed = BridgeHost.Origin + "wp-json/titan-app/v1/missing";
        var stale = await news.GetLatestAsync();
        Assert.True(stale.IsStale);
        Assert.Equal(snapshot.Articles, stale.Articles);
        Assert.Contains("ERROR News.Load HttpRequestException(404)", host.Log.Read());
    }

    [Fact]
    public async Task News_failure_reaches_the_caller_without_an_earlier_snapshot()
    {
        await using var host = await BridgeHost.StartAsync();
        // With no earlier successful load there is nothing to fall back to, so the failure
        // propagates.
        host.Links.NewsFeed = BridgeHost.Origin + "wp-json/titan-app/v1/missing";
        await Assert.ThrowsAsync<HttpRequestException>(() => host.Get<INewsService>().GetLatestAsync());
    }

    [Fact]
    public async Task Display_preferences_load_what_was_saved_and_null_when_nothing_was()
    {
        var folder = Directory.CreateTempSubdirectory("titan-prefs").FullName;
        var store = new DisplayPreferenceStore(Path.Combine(folder, "Manager"));
        Assert.Null(await store.LoadAsync());
        await store.SaveAsync(new DisplayPreferences(true, 120));
        // A second store on the same path proves the save reached disk, not just memory.
        Assert.Equal(new DisplayPreferences(true, 120), await new DisplayPreferenceStore(Path.Combine(folder, "Manager")).LoadAsync());
        // A file holding JSON null counts as corrupt, unlike a missing file, which gives null.
        await File.WriteAllTextAsync(Path.Combine(folder, "Manager", "display-preferences.json"), "null");
        await Assert.ThrowsAsync<InvalidDataException>(store.LoadAsync);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Diagnostic_log_reads_back_what_was_recorded_and_stays_bounded()
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory("titan-log").FullName, "Logs");
        var log = new DiagnosticLog(folder, null);
        // Only type names and status codes are logged, and exception messages such as the token
        // text must not appear.
        log.Record("Events.Load", new LoginException("Bitte erneut anmelden.", new HttpRequestException("token abc", null, System.Net.HttpStatusCode.Unauthorized)));
        log.Timing("News.Load", 42, 200);
        // The newline is stripped so each record stays on one line.
        log.Failure("Framework.Test\n.1");
        var text = log.Read();
        Assert.Contains("ERROR Events.Load LoginException <- HttpRequestException(401)", text);
        Assert.Contains("TIME News.Load 42 ms status 200", text);
        Assert.Contains("FAIL Framework.Test.1", text);
        Assert.DoesNotContain("token abc", text);

        // Twenty thousand events exceed the limits, checking that Read is capped and that all log
        // files together stay within twice MaxFileBytes.
        for (var i = 0; i < 20_000; i++) log.Event("Window.State.Normal." + i);
        Assert.True(log.Read().Length <= DiagnosticLog.MaxReadChars);
        Assert.True(Directory.GetFiles(folder).Sum(f => new FileInfo(f).Length) <= 2 * DiagnosticLog.MaxFileBytes);
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }
}
