/*
 * Keeps at most one authenticated session in memory, mirrored to storage, and gates every API
 * request through it. Sign-in and restore run as a cancellable attempt that SignOutAsync and
 * DisposeAsync abort; a result is committed only if neither happened. SendAsync attaches the
 * bearer token and turns a 401 into clearing that same session. AcceptRenewal extends the expiry
 * when the server reports a renewed hour, counted from the time RequestStarted took. Every access
 * to session, activeAttempt, disposed and storage happens under the sync lock.
 */
namespace Titan.Core;

/// <summary>The sole owner of the authenticated WordPress session and renewal state.</summary>
public sealed class TitanAppSession : IAppSession, IAsyncDisposable
{
    private LoginBroker broker;
    private TitanBridgeClient bridge;
    private ILoginBrowser browser;
    private TimeProvider clock;
    private IAppDiagnostics? diagnostics;
    private readonly object sync = new();
    private readonly ISessionStorage storage;
    private BridgeSession? session;
    /// <summary>
    /// The most recently started sign-in or restore attempt; it is cleared when that attempt ends
    /// and cancelled by sign-out or disposal.
    /// </summary>
    private CancellationTokenSource? activeAttempt;
    /// <summary>
    /// Once set, no new attempt starts and no late result or renewal is kept.
    /// </summary>
    private bool disposed;

    public TitanAppSession(LoginBroker broker, TitanBridgeClient bridge, ILoginBrowser browser,
                           TimeProvider clock, ISessionStorage storage, IAppDiagnostics? diagnostics = null)
    {
        this.broker = broker;
        this.bridge = bridge;
        this.browser = browser;
        this.clock = clock;
        this.diagnostics = diagnostics;
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public Member? Member
    {
        get
        {
            lock (sync)
            {
                // An expired session reports no member even though it is still held; ExpiresAt
                // still returns its time.
                return session is { } current && clock.GetUtcNow() < current.ExpiresAt ? current.Member : null;
            }
        }
    }

    public DateTimeOffset? ExpiresAt
    {
        get
        {
            lock (sync)
            {
                return session?.ExpiresAt;
            }
        }
    }

    public Task SignInAsync(CancellationToken cancellationToken)
    {
        return StartAsync(restore: false, cancellationToken);
    }

    public Task RestoreAsync(CancellationToken cancellationToken)
    {
        return StartAsync(restore: true, cancellationToken);
    }

    internal DateTimeOffset RequestStarted()
    {
        // Taken before a request is sent, so a renewal counts the new hour from the request's
        // start rather than from when the response arrived.
        return clock.GetUtcNow();
    }

    internal void AcceptRenewal(HttpResponseMessage response, HttpRequestMessage request, Member member,
                                DateTimeOffset started)
    {
        if (!response.IsSuccessStatusCode ||
            !response.Headers.TryGetValues("X-Titan-Session-Seconds", out var values) ||
            !values.SequenceEqual(["3600"]))
        {
            return;
        }

        lock (sync)
        {
            if (disposed || session == null || session.Member.Id != member.Id ||
                session.Token != request.Headers.Authorization?.Parameter ||
                clock.GetUtcNow() >= session.ExpiresAt)
            {
                return;
            }

            var expires = started.AddHours(1);
            // Expiry only moves forward. A request started at 10:00 against an expiry of 10:30
            // sets 11:00, while an older response that would yield 10:20 changes nothing.
            if (expires <= session.ExpiresAt)
            {
                return;
            }

            session.ExpiresAt = expires;
            try
            {
                storage.Write(new SavedSession
                {
                    Token = session.Token,
                    MemberId = member.Id,
                    ExpiresAt = expires
                });
            }
            catch (Exception exception)
            {
                // A failed save leaves the older expiry in storage; the in-memory session keeps
                // the renewed time.
                diagnostics?.Record("Session.SaveRenewal", exception);
            }
            diagnostics?.Event("Session.Renewed");
        }
    }

    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request,
                                                     Member member, CancellationToken ct,
                                                     long? maximumBytes = null)
    {
        // The target is checked before the token is attached, so the bearer token is only sent to
        // the app API.
        if (!bridge.IsAppEndpoint(request.RequestUri))
        {
            throw new InvalidOperationException("Unzulässiges API-Ziel.");
        }

        BridgeSession current;
        lock (sync)
        {
            current = session ?? throw new LoginException("Bitte erneut anmelden.");
            if (current.Member.Id != member.Id || clock.GetUtcNow() >= current.ExpiresAt)
            {
                throw new LoginException("Deine Sitzung ist abgelaufen. Bitte erneut anmelden.");
            }
        }

        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", current.Token);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token extends the client's timeout over the body buffering, which
        // HttpClient's own timeout does not cover when ResponseHeadersRead is used.
        timeout.CancelAfter(client.Timeout);
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        try
        {
            // Buffers the whole body, capped at maximumBytes or the client's own limit. A larger
            // body or a cancellation throws, and the response is disposed before rethrowing.
            await response.Content.LoadIntoBufferAsync(maximumBytes ?? client.MaxResponseContentBufferSize, timeout.Token);
        }
        catch
        {
            response.Dispose();
            throw;
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            throw Reject(current);
        }

        lock (sync)
        {
            // If the session was signed out, replaced or disposed while the request ran, the
            // response is discarded. The call then reports cancellation instead of returning data
            // fetched under another session.
            if (disposed || !ReferenceEquals(session, current))
            {
                response.Dispose();
                throw new OperationCanceledException("Session changed.");
            }
        }

        // The caller owns the returned, fully buffered response and must dispose it.
        return response;
    }

    /// <summary>
    /// A 401 for the given session clears it and its stored copy. Only the session that sent the
    /// request is cleared; a newer sign-in that happened meanwhile survives the 401.
    /// </summary>
    private LoginException Reject(BridgeSession current, Exception? inner = null)
    {
        lock (sync)
        {
            if (ReferenceEquals(session, current))
            {
                session = null;
                storage.Delete();
            }
        }
        diagnostics?.Event("Session.Rejected");
        return new LoginException("Deine Sitzung ist ungültig. Bitte erneut anmelden.", inner);
    }

    public async Task<bool> SignOutAsync()
    {
        BridgeSession? current;
        SavedSession? saved = null;
        CancellationTokenSource? attempt;

        lock (sync)
        {
            attempt = activeAttempt;
            current = session;
            // Clearing the session first stops further requests from using it while the rest of
            // sign-out runs.
            session = null;
        }

        try
        {
            attempt?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        Exception? localFailure = null;
        try
        {
            lock (sync)
            {
                try
                {
                    if (current == null)
                    {
                        // Without a session in memory, the token is read from storage, so a
                        // sign-out before restore can still revoke it on the server.
                        saved = storage.Read();
                    }
                }
                finally
                {
                    // The delete sits in finally, so a failing read still removes the stored
                    // session.
                    storage.Delete();
                }
            }

            diagnostics?.Event("Logout.LocalDeleted");
        }
        catch (Exception exception)
        {
            localFailure = exception;
            diagnostics?.Record("Logout.LocalCleanup", exception);
        }

        var token = current?.Token ?? saved?.Token;
        // Revocation runs even after a local failure. The result is true when nothing needed
        // revoking or the server confirmed it.
        var confirmed = token == null || await RevokeAsync(token);
        if (localFailure != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(localFailure).Throw();
        }
        return confirmed;
    }

    private async Task<bool> RevokeAsync(string token)
    {
        var confirmed = await bridge.RevokeAsync(token);
        if (confirmed)
        {
            diagnostics?.Event("Logout.ServerConfirmed");
        }
        else
        {
            diagnostics?.Record("Logout.ServerUnreachable", new HttpRequestException());
        }
        return confirmed;
    }

    /// <summary>
    /// Signs in through the browser, or restores the stored session. The attempt is the one
    /// SignOutAsync and DisposeAsync cancel; a result that arrives after either is not kept.
    /// </summary>
    private async Task StartAsync(bool restore, CancellationToken cancellationToken)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Registering under the same lock as the disposed check means a later DisposeAsync
            // sees and cancels this attempt. A concurrent second attempt replaces the first here.
            activeAttempt = attempt;
        }

        try
        {
            BridgeSession started;
            if (restore)
            {
                SavedSession? saved;
                lock (sync)
                {
                    saved = storage.Read();
                }
                // Nothing stored: the caller stays on the login screen without an error.
                if (saved == null)
                {
                    return;
                }

                try
                {
                    started = await bridge.RestoreAsync(saved, attempt.Token);
                }
                catch (Exception exception) when (exception is LoginException ||
                    exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
                {
                    // A refused session is deleted; a network failure leaves it for a retry.
                    lock (sync)
                    {
                        storage.Delete();
                    }
                    diagnostics?.Event("Session.RestoreRefused");
                    // A 401 is wrapped into a LoginException, so callers see one failure type for
                    // a refused session.
                    throw exception as LoginException ?? new LoginException("Deine App-Sitzung ist abgelaufen. Bitte erneut anmelden.", exception);
                }
            }
            else
            {
                started = await broker.SignInAsync(browser, attempt.Token);
            }

            lock (sync)
            {
                // Commits only if neither sign-out nor disposal cancelled the attempt;
                // cancellation of the caller's own token also leads past this block.
                if (!disposed && !attempt.IsCancellationRequested)
                {
                    session = started;
                    // A restored session already came from storage, so only a fresh sign-in is
                    // written.
                    if (!restore)
                    {
                        try
                        {
                            storage.Write(new SavedSession { Token = started.Token, MemberId = started.Member.Id, ExpiresAt = started.ExpiresAt });
                        }
                        catch (Exception exception)
                        {
                            diagnostics?.Record("Session.Save", exception);
                        }
                    }
                    diagnostics?.Event(restore ? "Session.Restored" : "Session.SignedIn");
                    return;
                }
            }

            // Signed out or disposed meanwhile: a fresh server session is revoked, not kept.
            if (!restore)
            {
                await bridge.RevokeAsync(started.Token);
            }
            throw new OperationCanceledException(attempt.Token);
        }
        finally
        {
            lock (sync)
            {
                // Clears only its own entry, since a newer attempt may have replaced it meanwhile.
                if (ReferenceEquals(activeAttempt, attempt))
                {
                    activeAttempt = null;
                }
            }
        }
    }

    /// <summary>Re-reads the profile with the current token and replaces the member (same id).</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        BridgeSession current;
        lock (sync)
        {
            current = session ?? throw new LoginException("Bitte erneut anmelden.");
        }

        BridgeSession confirmed;
        try
        {
            // Reuses the restore call as a profile check with the held token. That call refuses an
            // already-expired session locally with a LoginException, which leaves the session in
            // place.
            confirmed = await bridge.RestoreAsync(new SavedSession { Token = current.Token, MemberId = current.Member.Id, ExpiresAt = current.ExpiresAt }, cancellationToken);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only a 401 clears the session; network errors and other LoginExceptions leave it
            // untouched.
            throw Reject(current, exception);
        }

        lock (sync)
        {
            if (!disposed && ReferenceEquals(session, current))
            {
                // Only the member is replaced; token and expiry stay as they were, and a session
                // swapped during the call is left alone.
                current.Member = confirmed.Member;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        CancellationTokenSource? attempt;
        lock (sync)
        {
            // Disposal drops the in-memory session and cancels the attempt. It leaves storage and
            // the server session untouched, so RestoreAsync can read the stored session again
            // later.
            disposed = true;
            attempt = activeAttempt;
            session = null;
        }

        try
        {
            attempt?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        return ValueTask.CompletedTask;
    }

}
