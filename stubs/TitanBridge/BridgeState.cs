// Stand-in for the unit website (stubs/TitanBridge): the in-memory state behind its app API.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Titan.Bridge;

public sealed class BridgeState(JsonNode data, DateTimeOffset started)
{
    sealed record PendingCode(string Challenge, string ReturnUri, string MemberId, DateTimeOffset Expires);
    sealed class Session(string memberId, DateTimeOffset expires) { public string MemberId = memberId; public DateTimeOffset Expires = expires; }
    sealed record StoredReport(string MemberId, DateTimeOffset Received);

    readonly object sync = new();
    readonly Dictionary<string, PendingCode> codes = [];
    readonly Dictionary<string, Session> sessions = [];
    readonly Dictionary<(string Member, string Event), string> replies = [];
    readonly Dictionary<string, StoredReport> reports = [];

    public JsonNode Data { get; } = data;
    /// <summary>Event and news times count from here, rounded down to the hour.</summary>
    public DateTimeOffset Started { get; } = new(started.Year, started.Month, started.Day, started.Hour, 0, 0, TimeSpan.Zero);
    public IEnumerable<JsonNode> Events => Data["events"]!.AsArray().Select(row => row!);
    public int ReportCount { get { lock (sync) return reports.Count; } }

    public JsonNode? Member(string id) => Data["members"]!.AsArray().FirstOrDefault(member => member!["id"]!.ToString() == id);
    public JsonNode? Find(string id) => Events.FirstOrDefault(row => Id(row) == id);
    static string Id(JsonNode row) => $"{row["post"]}:{row["instance"]}";

    public object MemberJson(JsonNode member, BridgeSettings settings) =>
        new { id = (int)member["id"]!, role = (string?)member["role"], display_name = (string?)member["display_name"], bridge_version = settings.BridgeVersion };

    public string IssueCode(string challenge, string returnUri, string memberId)
    {
        var code = Bridge.RandomKey();
        lock (sync) codes[code] = new(challenge, returnUri, memberId, DateTimeOffset.UtcNow.AddMinutes(5));
        return code;
    }

    /// <summary>A code is used once, and only with the verifier of its challenge and its own redirect.</summary>
    public IResult Exchange(ExchangeRequest body, BridgeSettings settings, HttpContext context)
    {
        PendingCode? pending;
        lock (sync) if (codes.Remove(body.code ?? "", out pending) && pending.Expires < DateTimeOffset.UtcNow) pending = null;
        if (pending is null || body.redirect_uri != pending.ReturnUri || body.code_verifier is null ||
            Bridge.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(body.code_verifier))) != pending.Challenge)
            return Bridge.Failure(400, "token_invalid_grant");
        var token = Bridge.RandomKey();
        lock (sync) sessions[token] = new(pending.MemberId, DateTimeOffset.UtcNow.AddHours(1));
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, member = MemberJson(Member(pending.MemberId)!, settings) });
    }

    /// <summary>Runs the call for the token's member; an unknown, expired or revoked token gets 401.</summary>
    public IResult WithMember(HttpContext context, Func<JsonNode, IResult> call)
    {
        var header = context.Request.Headers.Authorization.ToString();
        Session? session;
        lock (sync)
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header[7..], out session) || session.Expires <= DateTimeOffset.UtcNow)
                session = null;
        return session is null ? Bridge.Failure(401, "titan_unauthorized") : call(Member(session.MemberId)!);
    }

    public IResult Revoke(HttpContext context)
    {
        lock (sync) sessions.Remove(context.Request.Headers.Authorization.ToString()[7..]);
        return Results.Json(new { revoked = true });
    }

    /// <summary>A successful event reply gives the token another hour and says so in the header.</summary>
    public IResult Renewed(HttpContext context, IResult result)
    {
        lock (sync)
            if (sessions.TryGetValue(context.Request.Headers.Authorization.ToString()[7..], out var session))
                session.Expires = DateTimeOffset.UtcNow.AddHours(1);
        context.Response.Headers["X-Titan-Session-Seconds"] = "3600";
        return result;
    }

    public object Row(JsonNode row, JsonNode member, string origin, bool details)
    {
        var id = Id(row);
        var (start, end) = Times(row);
        List<(string Name, int Count, bool Mine)> accepted = [], declined = [];
        foreach (var (list, key) in new[] { (accepted, "accepted"), (declined, "declined") })
            list.AddRange(row[key]!.AsArray().Select(person => ((string)person!["name"]!, (int)person["count"]!, false)));
        string? mine = null;
        lock (sync)
            foreach (var ((memberId, eventId), response) in replies)
                if (eventId == id)
                {
                    var isMine = memberId == member["id"]!.ToString();
                    if (isMine) mine = response;
                    (response == "y" ? accepted : declined).Add(((string)Member(memberId)!["display_name"]!, 1, isMine));
                }
        object Group(List<(string Name, int Count, bool Mine)> list) => list.Select(person => new { name = person.Name, count = person.Count, isCurrentUser = person.Mine }).ToArray();
        var result = new JsonObject
        {
            ["id"] = id, ["title"] = (string?)row["title"], ["subtitle"] = (string?)row["subtitle"] ?? "", ["kind"] = (string?)row["kind"],
            ["status"] = mine ?? "pending", ["accepted"] = accepted.Sum(person => person.Count), ["declined"] = declined.Sum(person => person.Count),
            ["image"] = row["image"] is { } image ? origin + (string?)image : "",
            ["start"] = start.ToString("yyyy-MM-dd'T'HH:mm:sszzz"), ["end"] = end.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
            ["canRespond"] = CanRespond(row, end)
        };
        if (details)
        {
            result["description"] = (string?)row["description"];
            result["participants"] = JsonSerializer.SerializeToNode(new { accepted = Group(accepted), declined = Group(declined) });
        }
        return result;
    }

    (DateTimeOffset Start, DateTimeOffset End) Times(JsonNode row)
    {
        var start = Started.AddHours((double)row["startHours"]!);
        return (start, start.AddHours((double)row["durationHours"]!));
    }

    static bool CanRespond(JsonNode row, DateTimeOffset end) => row["closed"]?.GetValue<bool>() != true && DateTimeOffset.UtcNow < end;

    public IResult Reply(string id, string? response, JsonNode member, HttpContext context)
    {
        if (Find(id) is not { } row) return Bridge.Failure(404, "titan_not_found");
        if (response is not ("y" or "n")) return Bridge.Failure(400, "titan_unsupported_rsvp");
        if (!CanRespond(row, Times(row).End)) return Bridge.Failure(409, "titan_rsvp_closed");
        lock (sync) replies[(member["id"]!.ToString(), id)] = response;
        return Renewed(context, Results.Json(new { @event = Row(row, member, Bridge.Origin(context), true) }));
    }

    /// <summary>A repeated request id is stored once; otherwise one report per ten minutes and five a day.</summary>
    public IResult Report(ReportRequest body, JsonNode member)
    {
        var memberId = member["id"]!.ToString();
        if (!Guid.TryParseExact(body.requestId, "N", out _) || string.IsNullOrWhiteSpace(body.description)) return Bridge.Failure(400, "titan_invalid_report");
        var now = DateTimeOffset.UtcNow;
        lock (sync)
        {
            if (!reports.TryGetValue(body.requestId!, out var stored))
            {
                var mine = reports.Values.Where(report => report.MemberId == memberId).ToArray();
                if (mine.Any(report => report.Received > now.AddMinutes(-10)) || mine.Count(report => report.Received > now.AddDays(-1)) >= 5)
                    return Bridge.Failure(429, "titan_too_many_attempts");
                reports[body.requestId!] = new(memberId, now);
            }
            else if (stored.MemberId != memberId) return Bridge.Failure(409, "titan_duplicate_report");
        }
        return Results.Json(new { reportId = body.requestId });
    }
}
