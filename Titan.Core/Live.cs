/*
 * Calls the website's API for a member: it loads the campaign link and the event list, fetches one
 * event's details, and sends accept or decline responses. Each request goes through
 * session.SendAsync and is checked by EnsureResponseAsync. Its JSON is then checked in full, by
 * Parse for event rows, before the session may accept a renewal. GetEventsAsync fills a per-member
 * cache under a lock. GetEventAsync and SetAttendanceAsync refuse to run until that cache holds
 * the event, then swap the reloaded entry into it. ExternalLinks opens only HTTPS addresses on
 * three configured sites.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Titan.Core;

public sealed class LiveEventService(HttpClient client, AppLinks links, TitanAppSession session, IAppDiagnostics diagnostics) : IEventService, IDisposable
{
    /// <summary>
    /// MaxResponseBytes (16 MiB) is the size cap passed to SendAsync for attendance and detail
    /// responses, which carry participant lists; the campaign call uses its own 64 KiB cap.
    /// </summary>
    public const int MaxResponseBytes = 16 * 1024 * 1024, MaxListResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 0 or 1, switched with Interlocked; SetAttendanceAsync and GetEventAsync share it, so a
    /// detail load and an attendance write can never overlap.
    /// </summary>
    private int writing;
    private readonly object sync = new();
    /// <summary>
    /// Member id and sorted list from the last successful GetEventsAsync; read and replaced only
    /// under sync.
    /// </summary>
    private string? cachedMember; private IReadOnlyList<EventAttendance> cached = [];

    /// <summary>
    /// Set by GetEventsAsync from recognised server warnings; reset to null at the start of each
    /// list parse.
    /// </summary>
    public string? ListWarning { get; private set; }
    private Uri Endpoint(string suffix) => links.Api(suffix);

    public async Task<CampaignLink?> GetCampaignAsync(Member member, CancellationToken cancellationToken = default)
    {
        using var measurement = DiagnosticMeasure.Measure(diagnostics, "Campaign.Load");
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("campaign"));
        // Campaign payloads are small, so the response is capped at 64 KiB.
        using var response = await session.SendAsync(client, request, member, cancellationToken, maximumBytes: 64 * 1024);
        await EnsureResponseAsync(response, cancellationToken);
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        var campaign = document.RootElement.GetProperty("campaign");
        // A JSON null campaign means none is running; a missing "campaign" key throws instead.
        if (campaign.ValueKind == JsonValueKind.Null) return null;
        var name = campaign.GetProperty("name").GetString() ?? "";
        var url = campaign.GetProperty("url").GetString() ?? "";
        // Name must be non-blank and at most 300 chars, and the URL at most 2048 chars, absolute
        // HTTPS, without user info and with exactly the website's authority (ordinal comparison);
        // anything else is rejected as a whole.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 300 || url.Length > 2048 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var campaignUri) || campaignUri.Scheme != Uri.UriSchemeHttps ||
            campaignUri.UserInfo.Length != 0 || campaignUri.Authority != new Uri(links.Website).Authority)
            throw new InvalidDataException();
        return new(name, campaignUri.AbsoluteUri);
    }

    public async Task<IReadOnlyList<EventAttendance>> GetEventsAsync(Member member, CancellationToken cancellationToken = default)
    {
        using var measurement = DiagnosticMeasure.Measure(diagnostics, "Events.Load");
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("events"));
        // Captured before sending and handed to AcceptRenewal, so the renewal is tied to when this
        // request began.
        var started = session.RequestStarted();
        using var response = await session.SendAsync(client, request, member, cancellationToken);
        await EnsureResponseAsync(response, cancellationToken);
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        // Cleared before the warnings loop so a list without warnings drops the previous message;
        // if several warnings match, the last one wins.
        ListWarning = null;
        var codes = new[] { "titan_event_limit", "titan_scan_limit" };
        foreach (var warning in document.RootElement.GetProperty("warnings").EnumerateArray())
        {
            if (!warning.TryGetProperty("code", out var warningCodeElement)) continue;
            var warningCode = warningCodeElement.GetString();
            int index = Array.IndexOf(codes, warningCode);
            if (index < 0) continue;
            var warningText = warning.TryGetProperty("text", out var warningTextElement) ? warningTextElement.GetString() : null;
            // The HTML-decoded text is hashed by starting at 0 and, per UTF-16 char, multiplying
            // by 16777619 and XOR-ing the char. A missing text hashes as empty.
            uint hash = WebUtility.HtmlDecode(warningText ?? "").Aggregate(0U, (current, value) => (current * 16777619) ^ value);
            // Each known code has two accepted hashes. The first selects the past-event-limit
            // message, the second the calendar-too-large message, and any other text rejects the
            // whole response.
            uint[] expected = index == 0 ? [2075528271, 2040040703] : [2075520079, 2039995951];
            if (hash == expected[0]) ListWarning = $"Aktuell werden die {links.WebsitePastEventLimit} Veranstaltungen auf der Webseite angezeigt.";
            else if (hash != expected[1]) throw new InvalidDataException();
            else ListWarning = "Der Veranstaltungskalender ist zu umfangreich. Bitte die Platoonführung informieren.";
        }
        List<EventAttendance> items = [];
        var ids = new HashSet<string>();
        foreach (var row in document.RootElement.GetProperty("events").EnumerateArray())
        {
            var item = Parse(row);
            // A repeated event id makes the whole list invalid rather than keeping one copy.
            if (!ids.Add(item.Event.Id)) throw new InvalidDataException();
            items.Add(item);
        }
        // Checked before AcceptRenewal, so a cancelled load neither renews the session nor
        // overwrites the cache.
        cancellationToken.ThrowIfCancellationRequested();
        session.AcceptRenewal(response, request, member, started);
        var sorted = EventOrdering.Sort(items);
        // Member and list are stored together so readers never pair one member's id with another
        // member's events.
        lock (sync) { cachedMember = member.Id; cached = sorted; }
        return sorted;
    }

    public async Task<EventAttendance> SetAttendanceAsync(Member member, string eventId, AttendanceStatus status,
        CancellationToken cancellationToken = default)
    {
        using var measurement = DiagnosticMeasure.Measure(diagnostics, "Attendance.Transfer");
        // Only accept and decline can be sent; Pending and Maybe throw before the busy flag is
        // taken.
        if (status is not (AttendanceStatus.Accepted or AttendanceStatus.Declined)) throw new ArgumentOutOfRangeException(nameof(status));
        // Takes the flag atomically; a second caller gets a "busy" error instead of waiting.
        if (Interlocked.CompareExchange(ref writing, 1, 0) != 0) throw new BridgeRequestException("busy", "Eine Rückmeldung wird bereits übertragen.");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            EventAttendance? expected;
            // The event must come from this member's cached list; after a member switch or a list
            // without the event, the caller must reload first.
            lock (sync) expected = cachedMember == member.Id ? cached.FirstOrDefault(x => x.Event.Id == eventId) : null;
            if (expected is null) throw new BridgeRequestException("refresh_required", "Bitte Veranstaltungen erneut laden.");
            // No request is sent when the cached status already matches; the cached entry is
            // returned as is.
            if (expected.Status == status) { diagnostics.Event("Attendance.Unchanged"); return expected; }
            if (!expected.Event.CanRespond) throw new BridgeRequestException("closed", "Für diesen Termin sind keine Änderungen möglich.");
            // The body is {"response":"y"} or {"response":"n"}.
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint($"events/{eventId}/attendance"))
            {
                Content = JsonContent.Create(new { response = status == AttendanceStatus.Accepted ? "y" : "n" })
            };
            diagnostics.Event("Attendance.Started");
            var started = session.RequestStarted();
            using var response = await session.SendAsync(client, request, member, cancellationToken,
                maximumBytes: MaxResponseBytes);
            await EnsureResponseAsync(response, cancellationToken);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            var confirmed = Parse(document.RootElement.GetProperty("event"));
            // The server must echo the same event with the requested status and full details,
            // including participants; otherwise the result is rejected and the cache stays
            // untouched.
            if (confirmed.Event.Id != eventId || confirmed.Status != status || !confirmed.Event.DetailsLoaded || confirmed.Participants is null)
                throw new InvalidDataException();
            cancellationToken.ThrowIfCancellationRequested();
            session.AcceptRenewal(response, request, member, started);
            // The cache is patched only if it still belongs to this member, since a list load for
            // another member may have replaced it during the await.
            lock (sync)
                if (cachedMember == member.Id)
                    cached = EventOrdering.Sort(cached.Select(x => x.Event.Id == eventId ? confirmed : x));
            diagnostics.Event("Attendance.Confirmed");
            return confirmed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            diagnostics.Event("Attendance.Cancelled"); throw;
        }
        catch (Exception exception) { diagnostics.Record("Attendance.Transfer", exception); throw; }
        finally { Interlocked.Exchange(ref writing, 0); }
    }

    public async Task<EventAttendance> GetEventAsync(Member member, string eventId, CancellationToken cancellationToken = default)
    {
        using var measurement = DiagnosticMeasure.Measure(diagnostics, "Event.Detail");
        if (Interlocked.CompareExchange(ref writing, 1, 0) != 0) throw new BridgeRequestException("busy", "Ein Termin wird bereits aktualisiert.");
        try
        {
            // Details load only for events already in this member's cached list.
            lock (sync)
                if (cachedMember != member.Id || !cached.Any(x => x.Event.Id == eventId))
                    throw new BridgeRequestException("refresh_required", "Bitte Veranstaltungen erneut laden.");
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint($"events/{eventId}"));
            var started = session.RequestStarted();
            using var response = await session.SendAsync(client, request, member, cancellationToken, maximumBytes: MaxResponseBytes);
            await EnsureResponseAsync(response, cancellationToken);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            var loaded = Parse(document.RootElement.GetProperty("event"));
            // A detail response must carry the description and a participants object; a list-style
            // row is rejected.
            if (loaded.Event.Id != eventId || !loaded.Event.DetailsLoaded || loaded.Participants is null) throw new InvalidDataException();
            cancellationToken.ThrowIfCancellationRequested();
            session.AcceptRenewal(response, request, member, started);
            lock (sync) if (cachedMember == member.Id) cached = EventOrdering.Sort(cached.Select(x => x.Event.Id == eventId ? loaded : x));
            diagnostics.Event("Event.DetailLoaded");
            return loaded;
        }
        finally { Interlocked.Exchange(ref writing, 0); }
    }

    private static EventParticipants ParseParticipants(JsonElement value)
    {
        IReadOnlyList<EventParticipant> Group(string key)
        {
            var array = value.GetProperty(key);
            // Each group must be a JSON array of at most 10000 entries; both "accepted" and
            // "declined" keys are required.
            if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > 10000) throw new InvalidDataException();
            return array.EnumerateArray().Select(row =>
            {
                var name = row.GetProperty("name").GetString() ?? "";
                int participants = row.GetProperty("count").GetInt32();
                // Names must be non-blank and at most 120 Unicode scalar values, and each entry
                // counts at least one participant.
                if (string.IsNullOrWhiteSpace(name) || name.EnumerateRunes().Count() > 120 || participants < 1)
                    throw new InvalidDataException();
                return new EventParticipant(name, participants, row.GetProperty("isCurrentUser").GetBoolean());
            }).ToArray();
        }
        return new(Group("accepted"), Group("declined"));
    }

    private static async Task EnsureResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // On failure the body is read for a "code" string. Unparsable JSON, a missing key or a
        // non-string value keep "server_error".
        if (response.IsSuccessStatusCode) return;
        string code = "server_error";
        try
        {
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken),
                cancellationToken: cancellationToken);
            code = document.RootElement.GetProperty("code").GetString() ?? code;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
        string? message = code switch
        {
            "titan_too_many_attempts" => "Zu viele Anfragen. Bitte warte einige Minuten und versuche es erneut.",
            "titan_rsvp_scan_limit" => "Für diesen Termin sind zu viele Rückmeldungen vorhanden. Bitte die Platoonführung informieren.",
            "titan_scan_limit" => "Der Veranstaltungskalender ist zu umfangreich. Bitte die Platoonführung informieren.",
            "titan_rsvp_closed" => "Die Rückmeldung für diesen Termin ist geschlossen.",
            "titan_no_capacity" => "Für diesen Termin ist kein Platz mehr frei.",
            "titan_busy" => "Eine Rückmeldung wird gerade verarbeitet. Bitte kurz warten und erneut laden.",
            "titan_rsvp_not_ready" => "Die Event-Anbindung ist auf der Webseite noch nicht eingerichtet.",
            "titan_unsupported_rsvp" => "Dieser Termin benötigt weitere Angaben. Bitte die Rückmeldung auf der Webseite ändern.",
            "titan_duplicate_rsvp" => "Es bestehen mehrere Rückmeldungen für diesen Termin. Bitte die Platoonführung kontaktieren.",
            "titan_rsvp_denied" => "Die Webseite hat diese Rückmeldung abgelehnt.",
            _ => null
        };
        // Known codes become a BridgeRequestException with a German message; for example a failed
        // body {"code":"titan_busy"} yields code "titan_busy". Unknown codes fall through to
        // EnsureSuccessStatusCode, which throws HttpRequestException.
        if (message is not null)
            throw new BridgeRequestException(code, message);
        response.EnsureSuccessStatusCode();
    }

    private EventAttendance Parse(JsonElement row)
    {
        var id = Text("id", 40);
        // Ids have the form "postId:instanceIndex" with postId at least 1 and index at least 0.
        // The reformat check rejects non-canonical forms: "012:3" or "+12:3" parse to 12 and 3 but
        // print as "12:3".
        string[] parts = id.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var postId) || postId < 1 ||
            !int.TryParse(parts[1], out var instanceIndex) || instanceIndex < 0 ||
            id != FormattableString.Invariant($"{postId}:{instanceIndex}")) throw new InvalidDataException();
        AttendanceStatus status = Text("status", 10) switch { "y" => AttendanceStatus.Accepted, "n" => AttendanceStatus.Declined,
            "pending" => AttendanceStatus.Pending, "m" => AttendanceStatus.Maybe, _ => throw new InvalidDataException() };
        EventKind kind = Text("kind", 20) switch { "other" => EventKind.Other, "training" => EventKind.Training,
            "operation" => EventKind.Operation, _ => throw new InvalidDataException() };
        int accepted = row.GetProperty("accepted").GetInt32(), declined = row.GetProperty("declined").GetInt32();
        if (accepted < 0 || declined < 0) throw new InvalidDataException();
        var image = Text("image", 2048);
        Uri websiteUri = new(links.Website);
        // A bad image address is blanked instead of failing the row: it must be absolute HTTPS,
        // without user info, on the website's authority.
        if (image.Length > 0 && (!Uri.TryCreate(image, UriKind.Absolute, out var imageUri) || imageUri.Scheme != Uri.UriSchemeHttps ||
            imageUri.UserInfo.Length != 0 || imageUri.Authority != websiteUri.Authority)) image = "";
        var start = row.GetProperty("start").GetDateTimeOffset();
        var end = row.GetProperty("end").GetDateTimeOffset();
        if (end < start) throw new InvalidDataException();
        var title = Text("title", 300);
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidDataException();
        PlatoonEvent evt = new(id, title, kind, start, end, image, Text("subtitle", 300),
            Text("description", 20_000), accepted, declined)
        { DetailsLoaded = row.TryGetProperty("description", out var description) && description.ValueKind == JsonValueKind.String,
          CanRespond = row.GetProperty("canRespond").GetBoolean(),
          WebsiteUrl = new Uri(websiteUri, FormattableString.Invariant($"?post_type=ajde_events&p={postId}&ri={instanceIndex}")).AbsoluteUri };
        // Participants stay null when the key is missing or JSON null; list rows are treated that
        // way.
        return new(evt, status) { Participants = row.TryGetProperty("participants", out var participants) && participants.ValueKind != JsonValueKind.Null ? ParseParticipants(participants) : null };

        string Text(string key, int max)
        {
            // Only subtitle and description may be missing; a missing required key, or a value
            // that is neither string nor null, throws.
            var value = row.TryGetProperty(key, out var element) ? element.GetString() ?? "" :
                key is "subtitle" or "description" ? "" : throw new InvalidDataException();
            // The rune count is taken only when the UTF-16 length exceeds max, since it can never
            // be larger than that length. A 301-char title of surrogate pairs is 151 runes and
            // passes a 300 limit.
            if (value.Length > max && value.EnumerateRunes().Count() > max) throw new InvalidDataException();
            return value;
        }
    }

    /// <summary>
    /// The injected HttpClient is owned by this service and disposed with it.
    /// </summary>
    public void Dispose() => client.Dispose();
}

public sealed class ExternalLinks(AppLinks links, ILoginBrowser browser) : IExternalLinks
{
    public void Open(string url)
    {
        // Accepts only absolute HTTPS addresses without user info whose authority matches Website,
        // Wiki or Ocap, case-insensitively; anything else throws before the browser is touched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps ||
            address.UserInfo.Length != 0 ||
            Array.TrueForAll([links.Website, links.Wiki, links.Ocap],
                site => !new Uri(site).Authority.Equals(address.Authority, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Diese Verknüpfung ist keine zulässige TITAN-Adresse.");
        browser.Open(address);
    }
}
