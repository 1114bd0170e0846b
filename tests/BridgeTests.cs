/*
 * Exercises the Titan.Core services end to end against the website that BridgeHost serves. It
 * covers browser sign-in, session restore and sign-out, event loading and replies, campaign links
 * and fault reports, and the update check. Each test starts its own host with await using, so
 * nothing carries over between tests. Through the host a test can set Settings to steer what the
 * website answers, read State for what the website stored, read Storage for the saved session, see
 * the addresses the Browser opened, and see the setups the Platform started.
 */
using System.Net;
using System.Net.Http.Headers;
using Titan.Core;
using Xunit;

namespace Titan.Tests;

public class BridgeTests
{
    [Fact]
    public async Task Sign_in_through_the_browser_sets_the_member_and_saves_the_session()
    {
        await using var host = await BridgeHost.StartAsync();
        // Member "2" signs in through the browser. The tuple check shows the profile came from the
        // website, and the saved session carries the same member id.
        var member = await host.SignInAsync("2");
        Assert.Equal(("2", "Rekrut Falke", "rekrut", "1.4.0"), (member.Id, member.DisplayName, member.Role, member.BridgeVersion));
        Assert.Equal("2", host.Storage.Saved!.MemberId);
        // The browser opens once, with the authorize request. Its return address is a loopback
        // listener whose port varies, so only the text before the port is compared.
        Assert.StartsWith("https://bridge.test/?titan_app_oauth=authorize&return_uri=http%3A%2F%2F127.0.0.1%3A", host.Browser.Opened.Single().AbsoluteUri);
    }

    [Fact]
    public async Task Restore_keeps_a_valid_session_and_deletes_a_revoked_or_expired_one()
    {
        await using var host = await BridgeHost.StartAsync();
        // Signing in without an id gives member "3", as the restart check below shows.
        await host.SignInAsync();
        var saved = host.Storage.Saved!;
        // A separate host does not see this host's saved session, so RestoreAsync there leaves
        // Member null instead of throwing.
        await using (var second = await BridgeHost.StartAsync())
        {
            Assert.Null(second.Get<IAppSession>().Member);
            await second.Get<IAppSession>().RestoreAsync(CancellationToken.None);
            Assert.Null(second.Get<IAppSession>().Member);
        }

        // A fresh TitanAppSession over the first host's storage acts as an app restart:
        // RestoreAsync reads the saved token and loads member "3" again.
        var restarted = new TitanAppSession(host.Get<LoginBroker>(), host.Get<TitanBridgeClient>(), host.Browser, TimeProvider.System, host.Storage);
        await restarted.RestoreAsync(CancellationToken.None);
        Assert.Equal("3", restarted.Member!.Id);

        // Sign-out revokes the token and clears storage. Putting the old session back makes the
        // next restore meet a revoked token.
        Assert.True(await host.Get<TitanAppSession>().SignOutAsync());
        host.Storage.Saved = saved;
        var revoked = new TitanAppSession(host.Get<LoginBroker>(), host.Get<TitanBridgeClient>(), host.Browser, TimeProvider.System, host.Storage);
        // A failed restore must throw LoginException and must also delete the stored session, so
        // the next start does not try it again.
        await Assert.ThrowsAsync<LoginException>(() => revoked.RestoreAsync(CancellationToken.None));
        Assert.Null(host.Storage.Saved);

        // An expiry one minute in the past also makes restore throw and delete the saved session.
        host.Storage.Saved = new SavedSession { Token = saved.Token, MemberId = "3", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) };
        await Assert.ThrowsAsync<LoginException>(() => revoked.RestoreAsync(CancellationToken.None));
        Assert.Null(host.Storage.Saved);
    }

    [Fact]
    public async Task Refresh_rereads_the_profile_and_sign_out_revokes_the_token()
    {
        await using var host = await BridgeHost.StartAsync();
        await host.SignInAsync();
        var session = host.Get<IAppSession>();
        // Changing the website's version makes the refresh prove that the profile is fetched
        // again, not taken from the cached member.
        host.Settings.BridgeVersion = "1.5.0";
        await session.RefreshAsync(CancellationToken.None);
        Assert.Equal("1.5.0", session.Member!.BridgeVersion);

        var token = host.Storage.Saved!.Token;
        Assert.True(await session.SignOutAsync());
        Assert.Null(session.Member);
        Assert.Null(host.Storage.Saved);
        using var website = host.Website();
        // The old token goes straight to the me endpoint to prove that sign-out revoked it on the
        // website and not only in the app.
        using var request = new HttpRequestMessage(HttpMethod.Get, BridgeHost.Origin + "wp-json/titan-app/v1/me") { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await website.SendAsync(request)).StatusCode);
        // With the token gone, a later refresh fails with LoginException.
        await Assert.ThrowsAsync<LoginException>(() => session.RefreshAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Events_load_sorted_and_replies_change_counts_on_the_website()
    {
        await using var host = await BridgeHost.StartAsync();
        var member = await host.SignInAsync();
        var events = host.Get<IEventService>();
        var list = await events.GetEventsAsync(member);
        // All 9 events arrive in start order, and none has details loaded, since the list carries
        // only summaries.
        Assert.Equal(9, list.Count);
        Assert.Equal(list.OrderBy(x => x.Event.Start), list);
        Assert.All(list, x => Assert.False(x.Event.DetailsLoaded));

        var detail = await events.GetEventAsync(member, "101:0");
        // GetEventAsync loads the details: event 101:0 starts with 4 accepted and 1 declined
        // reply.
        Assert.Equal(("Luftlandung bei Morgengrauen", 4, 1), (detail.Event.Subtitle, detail.Accepted, detail.Declined));
        Assert.Equal("https://bridge.test/images/event.png", detail.Event.Image);
        Assert.Contains("Briefing", detail.Event.Description);

        // Accepting raises the accepted count from 4 to 5 and lists the member among the accepted
        // as the current user.
        var accepted = await events.SetAttendanceAsync(member, "101:0", AttendanceStatus.Accepted);
        Assert.Equal((AttendanceStatus.Accepted, 5), (accepted.Status, accepted.Accepted));
        Assert.Contains(accepted.Participants!.Accepted, p => p is { Name: "Sgt. Adler", IsCurrentUser: true });
        // Switching to declined moves the reply: accepted falls back to 4 and declined rises from
        // 1 to 2.
        var declined = await events.SetAttendanceAsync(member, "101:0", AttendanceStatus.Declined);
        Assert.Equal((4, 2), (declined.Accepted, declined.Declined));
        Assert.Contains(declined.Participants!.Declined, p => p.IsCurrentUser);

        // Refusals surface as BridgeRequestException carrying the website's code: "closed" for
        // 203:0 and "refresh_required" for 999:0.
        var closed = await Assert.ThrowsAsync<BridgeRequestException>(() => events.SetAttendanceAsync(member, "203:0", AttendanceStatus.Accepted));
        Assert.Equal("closed", closed.Code);
        var past = await Assert.ThrowsAsync<BridgeRequestException>(() => events.SetAttendanceAsync(member, "999:0", AttendanceStatus.Accepted));
        Assert.Equal("refresh_required", past.Code);
    }

    [Fact]
    public async Task Campaign_and_fault_report_go_through_the_website()
    {
        await using var host = await BridgeHost.StartAsync();
        var member = await host.SignInAsync();
        Assert.Equal(new CampaignLink("Kampagne Nordlicht", "https://bridge.test/kampagne/nordlicht/"), await host.Get<IEventService>().GetCampaignAsync(member));

        host.Log.Event("Report.Test");
        var reports = host.Get<IDiagnosticReports>();
        var id = Guid.NewGuid().ToString("N");
        // Sending twice with the same report id returns that id both times, but the website keeps
        // one report, so a retried send adds no duplicate.
        Assert.Equal(id, await reports.SendAsync(member, "Die Liste lädt nicht.", id, CancellationToken.None));
        Assert.Equal(id, await reports.SendAsync(member, "Die Liste lädt nicht.", id, CancellationToken.None));
        Assert.Equal(1, host.State.ReportCount);
        // A report with a new id is then refused with a message starting "Sendelimit erreicht".
        var limit = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.SendAsync(member, "Noch ein Fehler bitte.", Guid.NewGuid().ToString("N"), CancellationToken.None));
        Assert.StartsWith("Sendelimit erreicht", limit.Message);
    }

    [Fact]
    public async Task Update_check_reports_each_state_and_installs_only_a_verified_setup()
    {
        await using var host = await BridgeHost.StartAsync();
        var updates = host.Get<IUpdateService>();
        host.Settings.UpdateOffered = false;
        Assert.Equal(UpdateState.NotConfigured, (await updates.CheckAsync(CancellationToken.None)).State);
        host.Settings.UpdateOffered = true;
        host.Settings.UpdateVersion = "0.1.0.0";
        Assert.Equal(UpdateState.Current, (await updates.CheckAsync(CancellationToken.None)).State);
        host.Settings.UpdateVersion = "0.2.0.0";
        var offer = await updates.CheckAsync(CancellationToken.None);
        Assert.Equal((UpdateState.Available, "Version 0.2.0.0 ist verfügbar."), (offer.State, offer.Message));

        // Installing downloads the setup into Temp/Updates under the host folder and hands its
        // path and bytes to the platform, which records each started setup.
        await updates.InstallAsync(offer, CancellationToken.None);
        var (path, content) = host.Platform.Started.Single();
        Assert.Equal(Path.Combine(host.Folder, "Temp", "Updates"), Path.GetDirectoryName(path));
        Assert.Equal("TITAN setup stand-in, version 0.2.0.0\n", System.Text.Encoding.UTF8.GetString(content));

        // SetupInstaller refuses a checksum that does not match the download with
        // InvalidDataException. The folder still holds only the earlier setup, so the refused
        // download left no file.
        var mismatch = await Assert.ThrowsAsync<InvalidDataException>(() => host.Get<SetupInstaller>().InstallAsync(offer.Download!, new string('0', 64), CancellationToken.None));
        Assert.Contains("Prüfsumme", mismatch.Message);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // A result built by hand with the offer's download and checksum but an empty message is
        // still refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.InstallAsync(new UpdateResult(UpdateState.Available, "", offer.Download, offer.Sha256), CancellationToken.None));
    }

    [Fact]
    public async Task Sign_in_refuses_other_roles_a_wrong_verifier_and_a_denied_login()
    {
        await using var host = await BridgeHost.StartAsync();
        var session = host.Get<IAppSession>();
        // Member "4" has a role the app does not admit, and LoginErrors.Describe turns that
        // refusal into the German message.
        var role = await Assert.ThrowsAsync<LoginException>(() => host.SignInAsync("4"));
        Assert.Equal("Dein Konto ist für diese App nicht freigeschaltet.", LoginErrors.Describe(role));
        // Id "deny" makes the website refuse the login, and the exception's message equals the
        // text given for access_denied.
        var denied = await Assert.ThrowsAsync<LoginException>(() => host.SignInAsync("deny"));
        Assert.Equal(LoginErrors.Describe("access_denied"), denied.Message);
        // Tamper rewrites the PKCE code_challenge in the authorize address, so it no longer fits
        // the verifier the app keeps. The 43 characters keep the usual length of a challenge, so
        // only the value differs.
        host.Browser.Tamper = address => new Uri(System.Text.RegularExpressions.Regex.Replace(address.AbsoluteUri, "code_challenge=[^&]+", "code_challenge=" + new string('x', 43)));
        await Assert.ThrowsAsync<LoginException>(() => host.SignInAsync("3"));
        // After the failed exchange, no member may be set and no session may be saved.
        Assert.Null(session.Member);
        Assert.Null(host.Storage.Saved);
    }
}
