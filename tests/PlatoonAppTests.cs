/*
 * Renders PlatoonApp with bUnit on top of a BridgeHost whose services sit in the bUnit container,
 * then drives the app by clicks and input. Checks cover both the markup and what reached the
 * website, browser and platform. Harness signs in before each test's own steps and waits on
 * visible German texts, because loads finish in the background. It disposes the context before the
 * host. Event(id) hands a test the website's stored event, so a test can change what the next load
 * or reply returns.
 */
using System.Text.Json.Nodes;
using Bunit;
using Titan.Core;
using Titan.UI;
using Xunit;

namespace Titan.Tests;

/// <summary>PlatoonApp rendered with the real services joined to the website stand-in.</summary>
public class PlatoonAppTests
{
    sealed class Harness : IAsyncDisposable
    {
        public BunitContext Context { get; } = new();
        public BridgeHost Host { get; private set; } = null!;
        public IRenderedComponent<PlatoonApp> App { get; private set; } = null!;

        public static async Task<Harness> SignedInAsync(Action<BridgeHost>? before = null)
        {
            var harness = new Harness();
            // In loose mode, JavaScript calls made by the components return default values instead
            // of failing the render.
            harness.Context.JSInterop.Mode = JSRuntimeMode.Loose;
            // The host registers its services into the bUnit container, so the rendered app shares
            // the test's session, storage and website.
            harness.Host = await BridgeHost.StartAsync(harness.Context.Services);
            // The hook runs before the first render, so settings it changes apply to the app's
            // first loads.
            before?.Invoke(harness.Host);
            harness.App = harness.Context.Render<PlatoonApp>();
            harness.SignIn();
            return harness;
        }

        public void SignIn()
        {
            // Waits for the login screen, clicks the primary button, then waits for the welcome
            // text and the operation hero, so the dashboard is ready before a test goes on.
            Wait("Mit TITAN-Konto anmelden");
            App.Find("button.primary").Click();
            Wait("Willkommen im Platoon.");
            App.WaitForElement(".operation-hero", TimeSpan.FromSeconds(10));
        }

        public void Wait(string text) => App.WaitForAssertion(() => Assert.Contains(text, App.Markup), TimeSpan.FromSeconds(10));
        /// <summary>Finds the element anew on every try, since background loads re-render the tree.</summary>
        public async Task Click(string selector, string text)
        {
            // Attempts 0 to 4 swallow UnknownEventHandlerIdException, which arises when a
            // re-render replaced the handler between find and click. The sixth attempt lets it
            // through.
            for (var attempt = 0; ; attempt++)
            {
                AngleSharp.Dom.IElement? element = null;
                // An element matches either by its text or by its aria-label.
                App.WaitForAssertion(() => element = App.FindAll(selector).First(e => e.TextContent.Contains(text) || e.GetAttribute("aria-label") == text), TimeSpan.FromSeconds(10));
                try { await element!.ClickAsync(new()); return; }
                catch (Bunit.Rendering.UnknownEventHandlerIdException) when (attempt < 5) { }
            }
        }
        public int Rows => App.FindAll(".event-row").Count;
        public Task Navigate(string label) => Click(".nav-item", label);
        /// <summary>
        /// The node is the website's record for the event: changing it changes the next answer, as
        /// the reply and reload tests show.
        /// </summary>
        public JsonNode Event(string id) => Host.State.Find(id)!;

        public async ValueTask DisposeAsync()
        {
            // The context goes first, so components stop rendering before the host's services are
            // disposed.
            await Context.DisposeAsync();
            await Host.DisposeAsync();
        }
    }

    [Fact]
    public async Task Sign_in_shows_the_next_operation_and_open_replies_lead_to_the_filtered_list()
    {
        await using var app = await Harness.SignedInAsync();
        // The hero takes the first operation in list order; the website also lists past ones.
        Assert.Contains("Operation Altlast", app.App.Find(".operation-hero").TextContent);
        // The hero shows that operation as past. The dashboard counts 6 events that still await a
        // reply.
        Assert.Contains("TERMIN VERGANGEN", app.App.Find(".operation-hero").TextContent);
        app.Wait("6 Rückmeldungen offen");
        Assert.DoesNotContain("Darstellungseinstellungen konnten nicht geladen werden", app.App.Markup);
        // The open replies card leads to the list already filtered to pending, with those 6 rows.
        app.App.Find(".open-responses").Click();
        app.Wait("Deine Veranstaltungen");
        Assert.Equal(6, app.Rows);
        Assert.Equal("Ausstehend", app.App.Find(".response-select summary").TextContent);
    }

    [Fact]
    public async Task Event_list_filters_by_kind_reply_and_search()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Veranstaltungen");
        app.Wait("9 TERMINE");
        // Of the 9 events, 4 are trainings.
        await app.Click(".filter-tabs button", "Trainings");
        Assert.Equal(4, app.Rows);
        // Adding the accepted filter to trainings leaves nothing, so the empty state appears. Its
        // button clears both filters back to 9 rows.
        await app.Click(".response-options button", "Zugesagt");
        app.Wait("Hier ist noch Platz.");
        await app.Click(".empty-state button", "Alle Veranstaltungen anzeigen");
        Assert.Equal(9, app.Rows);
        // Search narrows the list to the 2 events that match "sanität".
        app.App.Find(".search-field input").Input("sanität");
        Assert.Equal(2, app.Rows);
    }

    [Fact]
    public async Task Details_show_description_and_participants_and_save_a_calendar_file()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Veranstaltungen");
        await app.Click(".row-title", "Operation Nordwind");
        // The description appears only after the event's details load.
        app.Wait("Briefing 19:30 im Teamspeak");
        Assert.Contains("Trupp Kiebitz", app.App.Find(".participants-panel").TextContent);
        Assert.Contains("3 Personen", app.App.Find(".participants-panel").TextContent);
        app.App.Find(".calendar-export-icon").Click();
        app.Wait("Kalenderdatei gespeichert.");
        // Export hands the event to the platform, which records it. The recorded id is the event
        // that was opened.
        Assert.Equal("101:0", app.Host.Platform.Exported.Single().Id);
        app.App.Find(".back-link").Click();
        app.Wait("Deine Veranstaltungen");
    }

    [Fact]
    public async Task Replies_from_the_list_and_from_details_reach_the_website()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Veranstaltungen");
        await app.Click("button.rsvp", "Für Stammtisch zusagen");
        app.Wait("Zusage für Stammtisch auf der Webseite gespeichert.");
        // The Stammtisch row shows 1 acceptance after the reply.
        Assert.Contains("1 Zusagen", app.App.FindAll(".event-row").First(row => row.TextContent.Contains("Stammtisch")).TextContent);

        await app.Click(".row-title", "Operation Nordwind");
        app.Wait("Briefing 19:30");
        await app.Click("button.rsvp", "Für Operation Nordwind absagen");
        app.Wait("Absage für Operation Nordwind auf der Webseite gespeichert.");
        // Declining Nordwind gives 4 accepted and 2 declined, as in the core reply test, and the
        // member appears in the second participant group.
        Assert.Equal(["4", "2"], app.App.FindAll(".detail-totals strong").Select(e => e.TextContent));
        Assert.Contains("Sgt. Adler", app.App.FindAll(".participant-group")[1].TextContent);
    }

    [Fact]
    public async Task News_page_shows_the_three_headlines()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("TITAN News");
        app.App.WaitForAssertion(() => Assert.Equal(3, app.App.FindAll(".news-card").Count), TimeSpan.FromSeconds(10));
        Assert.Equal(["Neue Rekruten begrüßt", "Neue Kampagne angekündigt", "Rückblick auf Operation Altlast"], app.App.FindAll(".news-card h2").Select(e => e.TextContent));
    }

    [Fact]
    public async Task Settings_save_the_display_refresh_all_data_and_send_a_fault_report()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Einstellungen");
        // The first switch turns on the compact view and the second sets text size 120, as the
        // class names checked below show.
        app.App.FindAll("input[role=switch]")[0].Change(true);
        app.Wait("Darstellung gespeichert.");
        app.App.FindAll("input[role=switch]")[1].Change(true);
        var saved = new DisplayPreferenceStore(app.Host.Folder);
        // Saving finishes in the background, so the store is polled up to 100 times, 100 ms apart,
        // before the final check.
        for (var wait = 0; wait < 100 && await saved.LoadAsync() != new DisplayPreferences(true, 120); wait++) await Task.Delay(100);
        Assert.Equal(new DisplayPreferences(true, 120), await saved.LoadAsync());
        Assert.Contains("compact", app.App.Find(".app-frame").ClassName);
        Assert.Contains("text-size-120", app.App.Find(".app-frame").ClassName);

        await app.Click("button", "Alle Daten aktualisieren");
        app.Wait("Daten aktualisiert.");

        await app.Click("button", "Fehler melden");
        app.App.Find("#diagnostic-description").Input("Die Terminliste lädt nicht.");
        await app.Click("button", "Bericht senden");
        app.Wait("Bericht gesendet. Berichtsnummer:");
        // The report form sends exactly one report to the website.
        Assert.Equal(1, app.Host.State.ReportCount);
    }

    [Fact]
    public async Task Update_check_shows_its_result_and_installs_an_offered_update()
    {
        await using var app = await Harness.SignedInAsync(host => host.Settings.UpdateVersion = "0.1.0.0");
        await app.Navigate("Einstellungen");
        await app.Click("button", "Auf Updates prüfen");
        app.Wait("Die App ist aktuell.");
        app.Host.Settings.UpdateVersion = "0.2.0.0";
        await app.Click("button", "Auf Updates prüfen");
        app.Wait("Version 0.2.0.0 ist verfügbar.");
        await app.Click("button", "Update installieren");
        // Installing starts exactly one setup through the platform.
        app.App.WaitForAssertion(() => Assert.Single(app.Host.Platform.Started));
    }

    [Fact]
    public async Task Website_wiki_ocap_calendar_and_campaign_open_through_external_links()
    {
        await using var app = await Harness.SignedInAsync();
        app.Wait("TITAN Kampagne");
        await app.Click(".quicklinks button", "TITAN Kampagne");
        await app.Click(".quicklinks button", "TITAN Kalender");
        await app.Click(".quicklinks button", "TITAN Wiki im Standardbrowser öffnen");
        await app.Click(".nav-item", "TITAN Ocap im Standardbrowser öffnen");
        await app.Navigate("TITAN News");
        await app.Click("button", "Webseite öffnen");
        // Skip(1) drops the authorize address opened during sign-in. The rest must follow the
        // click order.
        Assert.Equal(["https://bridge.test/kampagne/nordlicht/", "https://bridge.test/event-directory/kalender/", "https://wiki.bridge.test/", "https://ocap.bridge.test/", "https://bridge.test/"],
            app.Host.Browser.Opened.Skip(1).Select(u => u.AbsoluteUri));
        // With the browser set to fail, the app shows an error text instead of throwing.
        app.Host.Browser.Fail = true;
        await app.Click("button", "Webseite öffnen");
        app.Wait("Der Link konnte nicht geöffnet werden.");
    }

    [Fact]
    public async Task An_expired_session_and_logout_return_to_the_login_screen()
    {
        await using var app = await Harness.SignedInAsync();
        // The token is revoked directly on the website, outside the app.
        using (var website = app.Host.Website())
        using (var request = new HttpRequestMessage(HttpMethod.Post, BridgeHost.Origin + "wp-json/titan-app/v1/logout") { Headers = { Authorization = new("Bearer", app.Host.Storage.Saved!.Token) } })
            (await website.SendAsync(request)).EnsureSuccessStatusCode();
        // The next load meets the revoked token, so the app returns to login with the expiry
        // notice and deletes the saved session.
        await app.Click("button", "Veranstaltungen neu laden");
        app.Wait("Deine App-Sitzung ist abgelaufen. Bitte mit deinem TITAN-Konto erneut anmelden.");
        Assert.Null(app.Host.Storage.Saved);

        app.SignIn();
        await app.Navigate("Einstellungen");
        // Logging out from settings also returns to login and clears the saved session.
        await app.Click("button", "Abmelden");
        app.Wait("Mit TITAN-Konto anmelden");
        Assert.Null(app.Host.Storage.Saved);
    }

    [Fact]
    public async Task A_failed_reply_blocks_that_event_until_the_list_is_reloaded()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Veranstaltungen");
        app.Wait("9 TERMINE");
        // Closing 301:0 on the website after the list loaded makes the next reply fail.
        app.Event("301:0")["closed"] = true;
        await app.Click("button.rsvp", "Für Stammtisch zusagen");
        app.Wait("Die Rückmeldung für diesen Termin ist geschlossen. Bitte den Termin neu laden.");
        var row = app.App.FindAll(".event-row").First(r => r.TextContent.Contains("Stammtisch"));
        // Every reply button in that row stays disabled until the list is reloaded.
        Assert.All(row.QuerySelectorAll("button.rsvp"), button => Assert.True(button.HasAttribute("disabled")));
        await app.Click("button", "Veranstaltungen neu laden");
        // After the reload, the row says replies are not possible, and the earlier error text is
        // gone.
        app.App.WaitForAssertion(() => Assert.Contains("Für diesen Termin ist keine Rückmeldung über die App möglich.",
            app.App.FindAll(".event-row").First(r => r.TextContent.Contains("Stammtisch")).TextContent), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("Bitte den Termin neu laden.", app.App.Markup);
    }

    [Fact]
    public async Task Events_that_fail_to_load_keep_the_last_list_and_say_so()
    {
        await using var app = await Harness.SignedInAsync();
        await app.Navigate("Veranstaltungen");
        app.Wait("9 TERMINE");
        // An unknown kind makes the reload fail, yet the 9 rows from the last good load remain.
        app.Event("302:0")["kind"] = "unbekannt";
        await app.Click("button", "Veranstaltungen neu laden");
        app.Wait("Veranstaltungen konnten nicht aktualisiert werden.");
        Assert.Equal(9, app.Rows);
    }

    [Fact]
    public void Event_image_background_is_none_without_an_image_and_cannot_leave_the_css_string()
    {
        // Empty input gives none. Otherwise the address is wrapped in url("...") with the quote,
        // parentheses, semicolons, apostrophe and newline turned into CSS hex escapes such as \22
        // and \a, each followed by a space, so the text cannot end the string or the declaration.
        Assert.Equal("none", Titan.UI.Components.EventImage.Background(""));
        Assert.Equal("url(\"https://bridge.test/images/event.png\")", Titan.UI.Components.EventImage.Background("https://bridge.test/images/event.png"));
        var hostile = Titan.UI.Components.EventImage.Background("https://x/a.png\");background:red;(')\n");
        Assert.Equal("url(\"https://x/a.png\\22 \\29 \\3b background:red\\3b \\28 \\27 \\29 \\a \")", hostile);
    }
}
