/*
 * Fetches an update manifest over HTTP and validates its version, download address and SHA-256
 * checksum. An update is offered only when the manifest version is newer than AppRelease.Version.
 * CheckAsync stores the offered result, and InstallAsync passes its download and checksum to the
 * SetupInstaller only when it receives that stored result. Every check starts by clearing the
 * stored offer, so CheckAsync must succeed with Available before InstallAsync is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Titan.Core;

public enum UpdateState { NotConfigured, Current, Available, Failed }

public sealed class UpdateService : IUpdateService, IDisposable
{
    private readonly HttpClient _http;
    private readonly UpdateOptions _options;
    private readonly IAppDiagnostics? _diagnostics;
    private readonly SetupInstaller? _installer;
    /// <summary>
    /// Holds the last Available result; it stays null after a failed, unconfigured or current
    /// check.
    /// </summary>
    private UpdateResult? offeredSetup;

    public UpdateService(HttpClient client, UpdateOptions options, IAppDiagnostics? diagnostics = null, SetupInstaller? installer = null)
    {
        _http = client;
        _options = options;
        _diagnostics = diagnostics;
        _installer = installer;
    }

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken)
    {
        using var _ = DiagnosticMeasure.Measure(_diagnostics, "Updates.Check");
        _diagnostics?.Event("Updates.CheckStarted");
        // Cleared before anything can throw, so an exception or early return leaves nothing that
        // InstallAsync would accept.
        offeredSetup = null;
        if (string.IsNullOrEmpty(_options.ManifestUrl))
            return new UpdateResult(UpdateState.NotConfigured, "Für diese Testversion ist noch keine Updatequelle eingerichtet.");

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.ManifestUrl);
        // Sends no-cache so that a cache must revalidate the manifest and a newly published one is
        // seen.
        request.Headers.CacheControl = new() { NoCache = true };
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        // Only an explicit JSON false disables the channel; a missing or non-boolean "configured"
        // continues.
        if (root.TryGetProperty("configured", out var configured) && configured.ValueKind == System.Text.Json.JsonValueKind.False)
            return new UpdateResult(UpdateState.NotConfigured, "Es wurde noch kein Setup für diesen Updatekanal freigegeben.");
        if (!root.TryGetProperty("version", out var rawVersion) || rawVersion.ValueKind != System.Text.Json.JsonValueKind.String || !Version.TryParse(rawVersion.GetString(), out var version) || version.Build < 0 || version.Revision < 0) throw new InvalidDataException("Ungültige Updateversion.");
        if (!root.TryGetProperty("downloadUrl", out var rawDownload) || rawDownload.ValueKind != System.Text.Json.JsonValueKind.String || !UpdateOptions.IsSecure(rawDownload.GetString() ?? "")) throw new InvalidDataException("Ungültiges Downloadziel.");
        var download = new Uri(rawDownload.GetString()!);
        // The host and port must match the manifest URL's, compared case-insensitively.
        if (!download.Authority.Equals(new Uri(_options.ManifestUrl).Authority, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Das Downloadziel gehört nicht zur Updatequelle.");
        // The version check comes before the checksum check, so a manifest for an equal or older
        // version needs no valid checksum.
        if (version <= Version.Parse(AppRelease.Version)) return new UpdateResult(UpdateState.Current, "Du verwendest die neueste für diesen Updatekanal angebotene Version.");
        var checksum = root.TryGetProperty("sha256", out var rawChecksum) && rawChecksum.ValueKind == System.Text.Json.JsonValueKind.String ? rawChecksum.GetString() : null;
        // Requires exactly 64 hexadecimal characters; the value is stored upper-cased below.
        if (checksum is null || checksum.Length != 64 || !checksum.All(Uri.IsHexDigit)) throw new InvalidDataException("Ungültige Setup-Prüfsumme.");
        _diagnostics?.Event("Updates.Available");
        offeredSetup = new UpdateResult(UpdateState.Available, $"Version {version} ist verfügbar.", download, checksum.ToUpperInvariant());
        return offeredSetup;
    }

    public Task InstallAsync(UpdateResult result, CancellationToken cancellationToken)
    {
        // Rejects a call when no installer was supplied, or when the result does not match the
        // offer from the latest check.
        if (_installer is null || result != offeredSetup || result.Download is null || result.Sha256 is null) throw new InvalidOperationException("Bitte zuerst erneut auf Updates prüfen.");
        return _installer.InstallAsync(result.Download, result.Sha256, cancellationToken);
    }

    /// <summary>
    /// Disposes the HttpClient passed to the constructor, so it must not be used again afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
