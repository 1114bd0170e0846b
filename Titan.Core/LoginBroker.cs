/*
 * Runs a browser login that follows the OAuth authorization-code flow with a PKCE challenge,
 * returning through a local loopback callback. SignInAsync starts a callback listener with
 * CompleteAsync as its handler, registers a pending flow under a random state value, opens the
 * website's authorize URL and waits on that flow's task. CompleteAsync takes the flow out by
 * state, exchanges the code with the bridge using the stored verifier and callback, and completes
 * the waiting task with the session or an exception. The shared pending dictionary links the two,
 * and a five-minute limit or caller cancellation removes the entry and cancels the wait.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Titan.Core;

/// <summary>
/// Code is optional; LoginErrors.Describe(Exception) uses it to choose a message.
/// </summary>
public sealed class LoginException(string message, Exception? inner = null, string? code = null) : Exception(message, inner)
{
  public string? Code { get; } = code;
}

public sealed partial class LoginBroker(TitanBridgeClient bridge, AppLinks links, ILoginCallbackFactory callbacks)
{
  /// <summary>
  /// RunContinuationsAsynchronously keeps the awaiting SignInAsync from resuming inline on the
  /// thread that completes Result in CompleteAsync.
  /// </summary>
  private sealed class PendingLogin(string verifier, Uri callback, CancellationToken cancellation)
  {
    public string Verifier { get; } = verifier;
    public Uri Callback { get; } = callback;
    public CancellationToken Cancellation { get; } = cancellation;
    public TaskCompletionSource<BridgeSession> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
  }

  /// <summary>
  /// Keyed by the state value sent to the website; entries are removed by timeout, by completion or
  /// in the finally block.
  /// </summary>
  private readonly ConcurrentDictionary<string, PendingLogin> pending = new(StringComparer.Ordinal);

  internal async Task<BridgeSession> SignInAsync(ILoginBrowser browser, CancellationToken cancellationToken)
  {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // The same token goes to the listener, the flow and the code exchange, so the five minutes
    // cover the whole login.
    timeout.CancelAfter(TimeSpan.FromMinutes(5));
    await using var listener = await callbacks.StartAsync(CompleteAsync, timeout.Token);
    var callback = listener.Address;
    if (callback.Scheme != Uri.UriSchemeHttp || callback.Host != "127.0.0.1" || callback.Port is < 1024 or > 65535
        || callback.AbsolutePath != "/titan/oauth/callback" || callback.UserInfo.Length != 0 || callback.Query.Length != 0 || callback.Fragment.Length != 0)
    {
      throw new LoginException("Die lokale Anmelderückleitung ist ungültig.");
    }

    // Verifier and state are each 43 characters, the exact shape KeyPattern demands in
    // CompleteAsync.
    var flow = new PendingLogin(RandomKey(), callback, timeout.Token);
    var state = RandomKey();
    if (!pending.TryAdd(state, flow)) throw new LoginException("Bitte erneut anmelden.");
    // On timeout the entry is dropped, so a late callback returns false, and the awaited task is
    // cancelled.
    using var registration = timeout.Token.Register(() =>
    {
      pending.TryRemove(state, out _);
      flow.Result.TrySetCanceled(timeout.Token);
    });
    try
    {
      // The challenge is the URL-safe Base64 of the SHA-256 of the verifier's ASCII bytes; state
      // needs no escaping because its alphabet is URL-safe.
      var login = new Uri(new(links.Website), "?titan_app_oauth=authorize&return_uri=" + Uri.EscapeDataString(callback.AbsoluteUri)
        + "&state=" + state + "&code_challenge=" + Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(flow.Verifier))) + "&code_challenge_method=S256");
      // Checked again here so a flow that has already expired never opens a browser page.
      timeout.Token.ThrowIfCancellationRequested();
      browser.Open(login);
      return await flow.Result.Task;
    }
    finally
    {
      // Usually a no-op, since CompleteAsync or the timeout has already removed the entry.
      pending.TryRemove(state, out _);
    }
  }

  public async Task<bool> CompleteAsync(string state, string? code, string? error)
  {
    // Removal makes each state usable once: an unknown, malformed or repeated state returns false
    // and touches no flow.
    if (!KeyPattern().IsMatch(state) || !pending.TryRemove(state, out var flow)) return false;
    try
    {
      flow.Cancellation.ThrowIfCancellationRequested();
      if (!string.IsNullOrEmpty(error))
      {
        // Codes whose text equals the fallback are collapsed to "oauth_failed"; for example an
        // unlisted "server_error" becomes "oauth_failed", while "access_denied" keeps its own
        // code.
        var normalised = LoginErrors.Describe(error) == LoginErrors.Describe("oauth_failed") ? "oauth_failed" : error;
        throw new LoginException(LoginErrors.Describe(normalised),
          new BridgeRequestException(normalised, "OAuth failed"));
      }
      if (code is null || !KeyPattern().IsMatch(code)) throw new LoginException("Die Browser-Rückleitung war unvollständig. Bitte erneut anmelden.");
      var session = await bridge.ExchangeAsync(code, flow.Verifier, flow.Callback, flow.Cancellation);
      // TrySetResult fails when the wait was already cancelled; the fresh session's token is then
      // passed to RevokeAsync.
      if (flow.Result.TrySetResult(session)) return true;
      await bridge.RevokeAsync(session.Token);
      return false;
    }
    catch (Exception exception)
    {
      // Login and bridge errors pass through unchanged; cancellation and other failures are
      // wrapped with a German message, and TrySetException does nothing if the task is already
      // finished.
      flow.Result.TrySetException(exception is LoginException or BridgeRequestException ? exception
        : new LoginException(exception is OperationCanceledException
          ? "Die Anmeldung wurde abgebrochen oder ist abgelaufen."
          : "Die Anmeldung konnte nicht bestätigt werden. Bitte Internetverbindung und TITAN App Bridge prüfen und erneut versuchen.", exception));
      return false;
    }
  }

  /// <summary>
  /// 32 bytes give 44 Base64 characters ending in one '=', leaving 43 after trimming.
  /// </summary>
  private static string RandomKey() => Base64Url(RandomNumberGenerator.GetBytes(32));

  private static string Base64Url(byte[] bytes) =>
    Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  /// <summary>
  /// Exactly 43 characters of the URL-safe Base64 alphabet, matching RandomKey's output.
  /// </summary>
  [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z0-9_-]{43}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
  private static partial System.Text.RegularExpressions.Regex KeyPattern();
}
