/*
 * Builds a diagnostic report from the member's description, a log snapshot and version details,
 * and posts it to the diagnostics endpoint, returning the report id the server confirms. SendAsync
 * checks its input and takes a one-slot gate, so only one send per instance runs at a time.
 * Between calls it keeps the built payload in fields, so a retry with the same request id and
 * member resends the same snapshot. These fields are cleared only once the response echoes the
 * request id.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Titan.Core;

public sealed class DiagnosticReports(HttpClient client, AppLinks links, TitanAppSession session, IDiagnosticSnapshot snapshot, IAppDiagnostics diagnostics) : IDiagnosticReports, IDisposable {
    public static bool IsValidDescription(string value) {
        var text = value.Trim();
        // The length limit applies to the untrimmed text, but the minimum counts Unicode scalars
        // after trimming: "  abc  " has 3, so it fails.
        return value.Length <= 1000 && text.EnumerateRunes().Count() >= 10;
    }

    public async Task<string> SendAsync(Member member, string description, string requestId, CancellationToken cancellationToken) {
        if (!IsValidDescription(description)) throw new InvalidOperationException("Bitte beschreibe den Fehler mit mindestens 10 Zeichen (maximal 1.000).");
        if (!Guid.TryParseExact(requestId, "N", out _)) throw new InvalidOperationException("Ungültiger Diagnosebericht.");
        // A zero timeout makes a second concurrent call fail at once instead of waiting.
        if (!await gate.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("Ein Bericht wird bereits gesendet.");
        try {
            // The snapshot is read again only for a new request id or a different member.
            if (pendingPayload?.requestId != requestId || pendingMember != member.Id) {
                pendingPayload = new ReportPayload(1, requestId, AppRelease.Version, member.BridgeVersion ?? "", Environment.OSVersion.Version.ToString(), description, await Task.Run(snapshot.Read, cancellationToken));
                pendingMember = member.Id;
            }
            // Reusing a request id with edited text is refused, because the kept payload still
            // holds the old description.
            if (pendingPayload.description != description) throw new InvalidOperationException("Für eine geänderte Beschreibung bitte einen neuen Bericht beginnen.");
            using var request = new HttpRequestMessage(HttpMethod.Post, links.Api("diagnostics")) { Content = JsonContent.Create(pendingPayload) };
            using var response = await session.SendAsync(client, request, member, cancellationToken, 16_384);
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new InvalidOperationException("Sendelimit erreicht: ein Bericht pro zehn Minuten, höchstens fünf in 24 Stunden.");
            if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("Die Bridge unterstützt den Diagnoseversand noch nicht. Bitte die Administration informieren.");
            if (response.StatusCode == HttpStatusCode.InsufficientStorage) throw new InvalidOperationException("Der Diagnosespeicher der Bridge ist voll. Bitte die Administration informieren.");
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var reportId = document.RootElement.GetProperty("reportId").GetString() ?? "";
            // Any failure before the fields are cleared keeps the payload, so a retry sends it
            // unchanged.
            if (!string.Equals(reportId, requestId, StringComparison.Ordinal)) throw new InvalidDataException("Ungültige Berichtsbestätigung.");
            pendingPayload = null; pendingMember = null;
            diagnostics.Event("Diagnostics.Sent");
            return reportId;
        } finally { gate.Release(); }
    }

    public void Dispose() => client.Dispose();

    readonly SemaphoreSlim gate = new(1, 1);
    ReportPayload? pendingPayload;
    string? pendingMember;

    sealed record ReportPayload(int schema, string requestId, string version, string bridgeVersion, string windowsVersion, string description, string logs);
}
