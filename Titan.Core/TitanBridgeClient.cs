/*
 * Talks to the app API under the configured website. It exchanges a sign-in code for a bearer
 * token and confirms that token with a profile call. It also re-checks a stored token against the
 * profile and revokes tokens on sign-out. Responses are checked for status, token format,
 * lifetime, member id and role. A token issued during a failed exchange is revoked before the
 * error propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Titan.Core;

/// <summary>Calls the dedicated TITAN App HTTPS API for sign-in, profile checks and sign-out.</summary>
public sealed partial class TitanBridgeClient : IDisposable
{
    private HttpClient client;
    private AppLinks links;
    private TimeProvider clock;
    private IAppDiagnostics? diagnostics;

    public TitanBridgeClient(HttpClient client, AppLinks links, TimeProvider clock, IAppDiagnostics? diagnostics = null)
    {
        this.client = client;
        this.links = links;
        this.clock = clock;
        this.diagnostics = diagnostics;
    }

    private Uri Endpoint(string name)
    {
        return links.Api(name);
    }

    internal bool IsAppEndpoint(Uri? address)
    {
        // Accepts only absolute HTTPS addresses without user info or fragment, on the API's
        // authority and under its path prefix. Uri lower-cases the scheme, so "https" matches any
        // spelling.
        return address is { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0, Fragment.Length: 0 } &&
               address.Authority.Equals(Endpoint("me").Authority, StringComparison.OrdinalIgnoreCase) &&
               address.AbsolutePath.StartsWith("/wp-json/titan-app/v1/", StringComparison.Ordinal);
    }

    internal async Task<BridgeSession> ExchangeAsync(string code, string verifier,
                                                     Uri returnUri, CancellationToken ct)
    {
        string? issuedToken = null;
        // Taken before the exchange request, so the expiry is counted from before the server
        // issued the token.
        var started = clock.GetUtcNow();
        try
        {
            // Sends the code with its verifier and the exact return address; a failing status
            // throws here, before any token exists.
            using var response = await client.PostAsJsonAsync(Endpoint("exchange"),
                new { code, code_verifier = verifier, redirect_uri = returnUri.AbsoluteUri }, ct);
            EnsureAuthenticationResponse(response);

            var json = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(json);
            var data = document.RootElement;
            var token = data.GetProperty("access_token").GetString() ?? "";
            // The token must be 20 to 4096 allowed characters and typed Bearer. A missing field
            // throws from GetProperty instead.
            if (!TokenPattern().IsMatch(token) ||
                !string.Equals(data.GetProperty("token_type").GetString(), "Bearer", StringComparison.OrdinalIgnoreCase))
            {
                throw new LoginException("Die Webseite hat keine gültige App-Sitzung geliefert.");
            }
            // Recorded only after validation, so from here on any failure, including cancellation,
            // revokes the issued token in the catch below.
            issuedToken = token;

            var seconds = data.GetProperty("expires_in").GetInt32();
            // The lifetime must lie within 1 to 3600 seconds, the one-hour maximum that
            // RestoreAsync and renewal also assume.
            if (seconds is < 1 or > 3600)
            {
                throw new LoginException("Die Gültigkeitsdauer der App-Sitzung ist ungültig.");
            }

            var initial = ParseMember(data.GetProperty("member"));
            using var profileRequest = new HttpRequestMessage(HttpMethod.Get, Endpoint("me"));
            profileRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var profileResponse = await client.SendAsync(profileRequest, ct);
            EnsureAuthenticationResponse(profileResponse);

            var profileJson = await profileResponse.Content.ReadAsStringAsync(ct);
            using var profileDocument = JsonDocument.Parse(profileJson);
            var confirmed = ParseMember(profileDocument.RootElement);
            // The member in the exchange body must match the one the profile returns for the same
            // token; the confirmed profile is the one kept.
            if (initial.Id != confirmed.Id)
            {
                throw new LoginException("Die Profilprüfung stimmt nicht mit der Anmeldung überein.");
            }

            var expires = started.AddSeconds(seconds);
            // Example: started at 10:00:00 with expires_in 5 and the profile check ending at
            // 10:00:06. The session would arrive expired, so it is refused and revoked.
            if (clock.GetUtcNow() >= expires)
            {
                throw new LoginException("Die Anmeldung ist bereits abgelaufen. Bitte erneut anmelden.");
            }
            return new BridgeSession(token, confirmed, expires);
        }
        catch
        {
            if (issuedToken != null)
            {
                await RevokeAsync(issuedToken);
            }
            throw;
        }
    }

    internal async Task<BridgeSession> RestoreAsync(SavedSession saved, CancellationToken ct)
    {
        // All local checks run before any request. An expiry more than an hour ahead cannot come
        // from this code, since every stored expiry is at most 3600 seconds after a start time
        // taken earlier.
        if (string.IsNullOrEmpty(saved.Token) ||
            string.IsNullOrWhiteSpace(saved.MemberId) ||
            !TokenPattern().IsMatch(saved.Token) ||
            saved.ExpiresAt <= clock.GetUtcNow() ||
            saved.ExpiresAt > clock.GetUtcNow().AddHours(1))
        {
            throw new LoginException("Deine App-Sitzung ist abgelaufen. Bitte erneut anmelden.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("me"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", saved.Token);
        using var response = await client.SendAsync(request, ct);

        EnsureAuthenticationResponse(response);

        var json = await response.Content.ReadAsStringAsync(ct);
        using var document = JsonDocument.Parse(json);
        var member = ParseMember(document.RootElement);
        if (member.Id != saved.MemberId)
        {
            throw new LoginException("Deine App-Sitzung ist ungültig. Bitte erneut anmelden.");
        }

        return new BridgeSession(saved.Token, member, saved.ExpiresAt);
    }

    internal async Task<bool> RevokeAsync(string token)
    {
        try
        {
            // Uses its own 8-second limit, independent of any caller token, so a cancelled sign-in
            // or sign-out cannot stop the revocation.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("logout"))
            {
                Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) },
                Content = System.Net.Http.Json.JsonContent.Create(new { })
            };

            using var response = await client.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                diagnostics?.Record("Logout.Response", new HttpRequestException(null, null, response.StatusCode));
                return false;
            }

            var json = await response.Content.ReadAsStringAsync(timeout.Token);
            using var document = JsonDocument.Parse(json);
            // Only an explicit JSON true for "revoked" counts as confirmed. Every failure,
            // including an exception, returns false rather than throwing.
            return document.RootElement.TryGetProperty("revoked", out var revoked) &&
                   revoked.ValueKind == JsonValueKind.True;
        }
        catch (Exception exception)
        {
            diagnostics?.Record("Logout.Request", exception);
            return false;
        }
    }

    private static void EnsureAuthenticationResponse(HttpResponseMessage response)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            throw new BridgeRequestException(
                "titan_too_many_attempts",
                "Zu viele Anfragen. Bitte warte einige Minuten und versuche es erneut.");
        }

        // Other failures throw HttpRequestException with StatusCode set, which callers filter on
        // to detect a 401.
        response.EnsureSuccessStatusCode();
    }

    private static Member ParseMember(JsonElement json)
    {
        var id = json.GetProperty("id").GetInt32();
        var role = json.GetProperty("role").GetString() ?? "";
        var name = json.GetProperty("display_name").GetString() ?? "";
        // An id below 1 or a role that Membership.IsAllowed refuses ends with the code
        // "membership_required".
        if (id < 1 || !Membership.IsAllowed(role))
        {
            throw new LoginException("Diese App ist nur für Rekruten und Vollmitglieder freigegeben.",
                code: "membership_required");
        }

        // Control characters are removed and the first 120 characters kept before trimming; an
        // empty result falls back to the default name.
        name = new string(name.Where(c => !char.IsControl(c)).Take(120).ToArray()).Trim();
        if (name.Length == 0)
        {
            name = "TITAN-Mitglied";
        }
        string? bridge = null;
        if (json.TryGetProperty("bridge_version", out var bridgeElement) && bridgeElement.ValueKind == JsonValueKind.String)
        {
            bridge = bridgeElement.GetString();
        }
        if (bridge != null && (bridge.Length > 32 || !Regex.IsMatch(bridge, @"\A[0-9]+(?:\.[0-9]+){2,3}\z")))
        {
            bridge = null;
        }

        return new Member(id.ToString(System.Globalization.CultureInfo.InvariantCulture), name, role)
        {
            BridgeVersion = bridge
        };
    }

    /// <summary>
    /// The \A and \z anchors reject a trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9._~+/-]{20,4096}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    public void Dispose()
    {
        client.Dispose();
    }
}
