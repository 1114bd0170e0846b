/*
 * Blazor root component for the member app, written as a hand-built render tree rather than Razor
 * markup. At start-up it loads display preferences, starts an update check and tries to restore
 * the stored session. A successful sign-in or restore then loads events, news and the campaign,
 * and attendance replies are sent one at a time through a queue. The fields member and
 * sessionRevision act as a session stamp: event, detail, campaign and attendance loads capture
 * both and write results only if OwnsSession or IsCurrentSession still holds, so logout or expiry
 * makes in-flight results drop silently. A background watcher loop refreshes the header clock,
 * expires toasts and notices, and detects a session lost in the service. DisposeAsync cancels the
 * shared lifetime token and awaits every tracked task before disposing the watcher semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Titan.Core;

namespace Titan.UI;

/// <summary>
/// Implements IAsyncDisposable so that disposal can await outstanding loads and the watcher loop,
/// not merely cancel them.
/// </summary>
public class PlatoonApp : ComponentBase, IAsyncDisposable
{
    // Dedicated culture: do not change the process-wide .NET/Blazor culture
    // merely to display German weekday and month names.
    static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Toast-style notices keyed by Source. ShowActionNotice removes any notice with the same
    /// Source before adding, so each source has at most one entry. Timed entries are removed by
    /// ExpireActions from the watcher loop.
    /// </summary>
    readonly List<TimedNotice> actionNotices = [];
    /// <summary>
    /// Clock reading shown in the header. The watcher replaces it on each pass and compares whole
    /// minutes against the new reading to decide whether a re-render is needed.
    /// </summary>
    DateTimeOffset headerNow;

    /// <summary>
    /// Until is null for notices that stay until dismissed: errors and "running" notices. Otherwise
    /// it holds the absolute UTC instant after which ExpireActions removes the notice.
    /// </summary>
    sealed record TimedNotice(ActionNotice Notice, DateTimeOffset? Until);

    /// <summary>
    /// Every displayed time goes through PlatoonTime.Convert, so the header shows the converted
    /// zone rather than the machine's local zone.
    /// </summary>
    static DateTimeOffset BerlinTime(DateTimeOffset value) => PlatoonTime.Convert(value);
    /// <summary>
    /// Formats the hour as 24-hour with two-digit minutes, using the fixed German culture above.
    /// </summary>
    string HeaderTime => BerlinTime(headerNow).ToString("HH:mm", German);
    /// <summary>
    /// Two-digit day, full German month name and four-digit year, taken from the German culture
    /// rather than the process culture.
    /// </summary>
    string HeaderDate => BerlinTime(headerNow).ToString("dd. MMMM yyyy", German);

    /// <summary>
    /// Every "now" in this component comes from this TimeProvider. This covers notice and toast
    /// expiry, the watch delay and open-event filtering.
    /// </summary>
    [Inject] TimeProvider Clock { get; set; } = null!;
    [Inject] IAppDiagnostics Diagnostics { get; set; } = null!;

    [Inject] INewsService News { get; set; } = null!;
    [Inject] IDisplayPreferences Preferences { get; set; } = null!;
    [Inject] IAppSession Session { get; set; } = null!;
    [Inject] AppLinks Links { get; set; } = null!;
    [Inject] IUpdateService Updates { get; set; } = null!;
    /// <summary>Called before the stored session is restored.</summary>
    [Parameter] public Action<IAsyncDisposable>? OnReady { get; set; }
    [Inject] IEventService Events { get; set; } = null!;
    [Inject] IJSRuntime JavaScript { get; set; } = null!;
    /// <summary>
    /// Null means the login screen is rendered. It is set from Session.Member by EnterSession and
    /// by the profile refresh. ExpireSession and Logout clear it.
    /// </summary>
    Member? member;
    /// <summary>
    /// Loaded events. The list is always replaced as a whole, by a full reload or by
    /// ApplyConfirmedEvent, and never mutated in place.
    /// </summary>
    IReadOnlyList<EventAttendance> items = [];
    /// <summary>
    /// True until preferences have been loaded (or failed). While true, BuildRenderTree shows only
    /// the boot screen.
    /// </summary>
    bool initializing = true;
    /// <summary>
    /// Parent of every linked CancellationTokenSource here. It is cancelled once in DisposeAsync
    /// and disposed only after all tracked tasks have finished.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One of "home", "events", "detail", "website" or "settings". PageTitle and BuildRenderTree
    /// switch on these exact strings.
    /// </summary>
    string view = "home";
    string query = "", error = "", toast = "";
    /// <summary>
    /// Attendance replies waiting to be sent. ProcessResponsesAsync drains it strictly in order;
    /// StopResponses and a failed send empty it.
    /// </summary>
    readonly Queue<ResponseRequest> responseQueue = new();
    /// <summary>
    /// Event id mapped to the status being sent, from enqueue until the request finishes. A
    /// non-empty map makes ResponsesRunning, and therefore IsUpdating, true.
    /// </summary>
    readonly Dictionary<string, AttendanceStatus> pendingResponses = [];
    /// <summary>
    /// Per-event failure text. An entry blocks further replies for that event, via AttendanceBusy,
    /// until a detail or list reload removes it.
    /// </summary>
    readonly Dictionary<string, string> responseErrors = [];
    string detailError = "", updateMessage = "", eventsError = "";
    CampaignLink? currentCampaign;
    Task? campaignTask;
    NewsSnapshot? newsSnapshot;
    bool newsLoading, newsFailed;
    Task? newsTask;
    CancellationTokenSource? newsAttempt;
    /// <summary>
    /// busy guards event/detail reloads and logout; disposed is set once and checked after most
    /// awaits so that no state changes after disposal.
    /// </summary>
    bool busy, compact, signingIn, savingPreferences, disposed, focusPending, largeText;
    /// <summary>
    /// Incremented on every session change: enter, expire, logout and dispose. Loads compare it
    /// with the value they captured to decide whether their result still applies.
    /// </summary>
    int sessionRevision;
    ElementReference mainContent;
    Task? loginTask, preferencesTask;
    /// <summary>
    /// Shows the "check stored session again" button. It is set only when a restore failed for
    /// reasons that a retry might overcome.
    /// </summary>
    bool restoreAvailable;
    /// <summary>
    /// Linked source of the sign-in or restore currently running. CancelLogin cancels through it.
    /// </summary>
    CancellationTokenSource? loginAttempt;
    Task? sessionWatcher, sessionCleanup;
    DateTimeOffset toastExpiresAt;
    string? selectedId;
    EventKind? filter;
    AttendanceFilter statusFilter;
    /// <summary>
    /// Starts at zero with a maximum of one. Releases wake the watcher early, and several wakes
    /// before the watcher runs collapse into one.
    /// </summary>
    readonly SemaphoreSlim watcherWake = new(0, 1);
    /// <summary>
    /// Guards the semaphore so that WakeWatcher's Release and DisposeAsync's Dispose cannot
    /// interleave.
    /// </summary>
    readonly object watcherSync = new();
    bool watcherDisposed;
    Task? attendanceTask, responseTask;
    DateTimeOffset? eventsLoadedAt;
    bool accountFocusPending, refreshingAll, eventsFailed, campaignLoading,
        campaignFailed, checkingUpdates;
    UpdateResult? updateResult;
    Task? allRefreshTask, updateTask;
    CancellationTokenSource? campaignAttempt, responseAttempt;
    /// <summary>
    /// Stamp for user-triggered feedback. Work that captured an older value shows no notice or
    /// message when it finishes.
    /// </summary>
    int feedbackRevision;
    ActionNotice? aboutNotice;
    /// <summary>
    /// Id of the reply currently being transmitted, as opposed to merely queued. AttendanceFeedback
    /// uses it to choose its wording.
    /// </summary>
    string? activeResponse;

    void DismissAction(string source)
    {
        // Removes every notice of this source. When no notice matches, it does nothing.
        actionNotices.RemoveAll(n => n.Notice.Source == source);
    }

    void ShowActionNotice(ActionNotice notice)
    {
        // Notices are only shown inside a session, so a load that finishes after logout adds
        // nothing.
        if (disposed || member is null) return;
        // Replaces any earlier notice from the same source, for example a campaign error
        // superseded by a newer one.
        DismissAction(notice.Source);
        // Error and running notices get no expiry. Others expire after 5 seconds, or after 10
        // seconds when a ReportId is attached.
        actionNotices.Add(new TimedNotice(
            notice,
            notice.Error || notice.Running
                ? null
                : Clock.GetUtcNow().AddSeconds(notice.ReportId is null ? 5 : 10)));
        // Wakes the watcher so WatchDelay is recomputed and the new expiry is honoured, instead of
        // waiting up to a full minute.
        WakeWatcher();
    }

    /// <summary>
    /// Returns true when at least one notice was removed, which tells the watcher to re-render.
    /// </summary>
    bool ExpireActions() => actionNotices.RemoveAll(
        notice => notice.Until is { } until && until <= Clock.GetUtcNow()) > 0;

    /// <summary>
    /// Any of these blocks the manual reload actions. The flags are shared by list, detail,
    /// refresh-all and attendance work, so only one kind runs at a time.
    /// </summary>
    bool IsUpdating => busy || refreshingAll || ResponsesRunning;

    /// <summary>
    /// Static assets are served from the Razor class library's _content path for Titan.UI.
    /// </summary>
    static string Asset(string name) => $"_content/Titan.UI/images/{name}";

    /// <summary>
    /// Recounted on every render against the current clock, so the count can drop as events pass
    /// without any reload.
    /// </summary>
    int OpenCount => items.Count(e => EventFiltering.IsOpen(e, Clock.GetUtcNow()));

    /// <summary>
    /// Null when no id is selected or the selected event is no longer in items. The detail view
    /// then shows its "not available" state.
    /// </summary>
    EventAttendance? SelectedEvent => items.FirstOrDefault(e => e.Event.Id == selectedId);

    /// <summary>
    /// All three conditions must hold. An empty query matches everything, because Contains with an
    /// empty string returns true.
    /// </summary>
    IEnumerable<EventAttendance> VisibleEvents => items.Where(e =>
        (filter is null || e.Event.Kind == filter) &&
        EventFiltering.Matches(e, statusFilter, Clock.GetUtcNow()) &&
        e.Event.Title.Contains(query, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unknown view values fall back to the overview title.
    /// </summary>
    string PageTitle => view switch
    {
        "events" => "Veranstaltungen",
        "detail" => "Veranstaltungsdetails",
        "website" => "TITAN News",
        "settings" => "Einstellungen",
        _ => "Übersicht"
    };

    protected override async Task OnInitializedAsync()
    {
        // Set first so the header has a value before the first render.
        headerNow = Clock.GetUtcNow();
        OnReady?.Invoke(this);
        try
        {
            // Nothing saved yet (null) keeps the defaults.
            if (await Preferences.LoadAsync() is { } prefs)
            {
                compact = prefs.Compact;
                largeText = prefs.TextSize == 120;
            }
        }
        catch (Exception error)
        {
            // A failed load keeps the default settings and only reports the problem. Start-up
            // continues.
            Diagnostics.Record("LoadPreferences", error);
            this.error = "Deine Darstellungseinstellungen konnten nicht geladen werden. Die Standarddarstellung wird verwendet.";
        }

        // The component may have been disposed while preferences were loading.
        if (disposed) return;
        // Deliberately not awaited. The check runs alongside the restore, and its finally block
        // re-renders when it completes. No feedback stamp is passed, so it behaves as a start-up
        // check.
        updateTask = CheckUpdatesCoreAsync();
        // Cleared before the restore, so the login screen (with a disabled button while signingIn)
        // replaces the boot screen during restore.
        initializing = false;
        loginTask = RestoreCurrentSession();
        // The watcher starts only after the restore, so it never sees the half-entered session as
        // a lost one.
        await loginTask;
        if (!disposed) sessionWatcher = WatchSession();
    }

    /// <summary>
    /// Ignores repeat clicks. The task is kept in loginTask so DisposeAsync can await it.
    /// </summary>
    Task SignIn()
    {
        if (signingIn || busy || disposed) return Task.CompletedTask;
        return loginTask = CompleteSignIn();
    }

    /// <summary>
    /// Runs the interactive sign-in under a token linked to lifetime, so both CancelLogin and
    /// disposal end it.
    /// </summary>
    async Task CompleteSignIn()
    {
        signingIn = true; error = "";
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        loginAttempt = attempt;
        try
        {
            // On success the service holds the member, and EnterSession adopts it. EnterSession
            // throws LoginException if none is present, which lands in the LoginException branch
            // below.
            await Session.SignInAsync(attempt.Token);
            restoreAvailable = false;
            await EnterSession();
        }
        catch (OperationCanceledException)
        {
            error = "Die Anmeldung wurde abgebrochen oder ist nach fünf Minuten abgelaufen. Du kannst sie erneut starten.";
            await CleanupFailedLoginAsync();
        }
        catch (BridgeRequestException error) when (error.Code == "titan_too_many_attempts")
        {
            // Throttling is a per-client condition: keep the local session
            // instead of cleaning it up.
            Diagnostics.Record("Request.Throttled", error);
            this.error = error.Message;
        }
        catch (LoginException error)
        {
            Diagnostics.Record("SignIn", error);
            // LoginErrors.Describe turns the exception into user-facing text.
            this.error = LoginErrors.Describe(error);
            await CleanupFailedLoginAsync();
        }
        catch (Exception error)
        {
            Diagnostics.Record("SignIn", error);
            this.error = "Die Anmeldung konnte nicht abgeschlossen werden. Bitte die Verbindung zur TITAN-Webseite prüfen und erneut versuchen.";
            await CleanupFailedLoginAsync();
        }
        finally
        {
            // Runs on every path, so the sign-in button is re-enabled and CancelLogin no longer
            // targets this source.
            signingIn = false;
            loginAttempt = null;
        }
    }

    /// <summary>
    /// Signs the service out after a failed login. A cleanup failure appends to the error text
    /// already shown instead of replacing it.
    /// </summary>
    async Task CleanupFailedLoginAsync()
    {
        try
        {
            await Session.SignOutAsync();
        }
        catch (Exception error)
        {
            Diagnostics.Record("Login.Cleanup", error);
            if (!disposed)
                this.error += " Die lokale Sitzung konnte nicht vollständig bereinigt werden. Bitte die App neu starten.";
        }
    }

    /// <summary>
    /// Same guard as SignIn. Clears the old error before retrying the restore.
    /// </summary>
    Task RetryRestore()
    {
        if (signingIn || busy || disposed) return Task.CompletedTask;
        error = "";
        return loginTask = RestoreCurrentSession();
    }

    /// <summary>
    /// Restores the stored session. The catches decide whether retrying makes sense: cancellation
    /// by disposal is silent; a user cancel, throttling or an unknown error offers a retry; a
    /// LoginException means the stored login is invalid, so no retry button is shown.
    /// </summary>
    async Task RestoreCurrentSession()
    {
        signingIn = true;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        loginAttempt = attempt;
        try
        {
            await Session.RestoreAsync(attempt.Token);
            restoreAvailable = false;
            // A restore that finds no stored member leaves the login screen showing, without an
            // error.
            if (Session.Member is not null) await EnterSession();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            restoreAvailable = true;
            error = "Die Sitzungsprüfung wurde abgebrochen.";
        }
        catch (BridgeRequestException error) when (error.Code == "titan_too_many_attempts")
        {
            Diagnostics.Record("Request.Throttled", error);
            restoreAvailable = true;
            this.error = error.Message;
        }
        catch (LoginException error)
        {
            Diagnostics.Record("RestoreSession", error);
            restoreAvailable = false;
            this.error = "Deine Anmeldung ist nicht mehr gültig. Bitte melde dich erneut an.";
        }
        catch (Exception error)
        {
            Diagnostics.Record("RestoreSession", error);
            restoreAvailable = true;
            this.error = "Deine Sitzung konnte nicht geprüft werden. Bitte die Verbindung zur TITAN-Webseite prüfen und erneut versuchen.";
        }
        finally { signingIn = false; loginAttempt = null; }
    }

    /// <summary>
    /// Switches the component into the session held by Session. Replies from an earlier session are
    /// cancelled and their processor awaited first, so it cannot apply results after member
    /// changes.
    /// </summary>
    async Task EnterSession()
    {
        if (disposed) return;
        StopResponses();
        if (responseTask is not null) await responseTask;
        member = Session.Member ?? throw new LoginException("Bitte erneut anmelden.");
        WakeWatcher();
        // Bumping the revision makes any load still carrying the previous stamp discard its
        // result.
        sessionRevision++;
        ResetActionFeedback();
        view = "home";
        focusPending = true;
        // profileVerified skips the Session.RefreshAsync step. No feedback stamp is passed, so no
        // summary notice is shown.
        await (allRefreshTask = RefreshAllDataCoreAsync(profileVerified: true));
    }

    /// <summary>
    /// Returns a completed task when blocked. RequireSession may expire the session as a side
    /// effect when Session no longer holds this member.
    /// </summary>
    Task RefreshEventsAsync() =>
        IsUpdating || !RequireSession() ? Task.CompletedTask : attendanceTask = ReloadEventsCore();

    /// <summary>
    /// Reloads the whole list under the captured stamp. On failure the old items stay visible, and
    /// eventsFailed/eventsError show the notice on home and events.
    /// </summary>
    async Task ReloadEventsCore()
    {
        // The caller has passed RequireSession, so member is non-null here.
        var captured = member!; var revision = sessionRevision;
        busy = true; eventsFailed = false; eventsError = "";
        try
        {
            var loaded = await Events.GetEventsAsync(captured, lifetime.Token);
            if (IsCurrentSession(captured, revision))
            {
                // A list that comes with a ListWarning is still applied, but it is marked as
                // failed and the warning is displayed.
                items = loaded; eventsLoadedAt = Clock.GetUtcNow(); eventsError = Events.ListWarning ?? "";
                // Fresh statuses from the server supersede earlier reply failures, so all
                // per-event errors are dropped.
                eventsFailed = Events.ListWarning is not null; responseErrors.Clear();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (BridgeRequestException error) when (error.Code == "titan_too_many_attempts")
        {
            // The failed flag is set before the session check; only the message depends on the
            // stamp still being current.
            eventsFailed = true;
            Diagnostics.Record("Request.Throttled", error);
            if (IsCurrentSession(captured, revision)) eventsError = error.Message;
        }
        catch (LoginException error)
        {
            Diagnostics.Record("Events.Session", error);
            // OwnsSession, not IsCurrentSession: the service may already report no member, yet
            // this component's session must still be expired.
            if (OwnsSession(captured, revision)) ExpireSession();
        }
        catch (Exception error)
        {
            eventsFailed = true; Diagnostics.Record("Events.Load", error);
            if (IsCurrentSession(captured, revision))
                eventsError = error is BridgeRequestException
                    ? error.Message
                    : "Veranstaltungen konnten nicht aktualisiert werden. Vorhandene Termine zeigen den zuletzt geladenen Stand. Bitte erneut laden.";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// While a load runs, callers get the same task. A new attempt is chained after the previous
    /// newsTask, so a cancelled load finishes before the next one starts and two loads never write
    /// at the same time.
    /// </summary>
    Task RefreshNewsAsync()
    {
        if (newsLoading || disposed) return newsTask ?? Task.CompletedTask;
        newsAttempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        newsLoading = true;
        newsFailed = false;
        // The previous task is passed in before newsTask is overwritten, which builds the chain.
        newsTask = LoadNewsAfter(newsTask, newsAttempt);
        return newsTask;
    }

    /// <summary>
    /// Owns and disposes its attempt source. It clears newsAttempt only if no newer attempt has
    /// replaced it.
    /// </summary>
    async Task LoadNewsAfter(Task? previous, CancellationTokenSource attempt)
    {
        try
        {
            using (attempt)
            {
                if (previous is not null) await previous;
                await LoadNews(attempt.Token);
            }
        }
        finally
        {
            if (ReferenceEquals(newsAttempt, attempt)) newsAttempt = null;
        }
    }

    /// <summary>
    /// A cancelled load writes nothing, neither snapshot nor failure flag, because StopNews has
    /// already reset the state and a newer attempt may own it.
    /// </summary>
    async Task LoadNews(CancellationToken ct)
    {
        try
        {
            try
            {
                var snapshot = await News.GetLatestAsync(ct);
                if (!ct.IsCancellationRequested) newsSnapshot = snapshot;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Diagnostics.Record("LoadNews", error);
                if (!ct.IsCancellationRequested) newsFailed = true;
            }
        }
        finally
        {
            // After cancellation newsLoading is left alone: StopNews already cleared it, or a
            // newer attempt has set it again.
            if (!ct.IsCancellationRequested)
            {
                newsLoading = false;
                // InvokeAsync runs the re-render on the renderer's context, since this code can
                // resume after the UI interaction that started it has ended.
                try { if (!disposed) await InvokeAsync(StateHasChanged); }
                catch (ObjectDisposedException) when (disposed) { }
            }
        }
    }

    /// <summary>
    /// Called on logout and expiry. It also drops the snapshot so the next session does not show
    /// the previous session's news.
    /// </summary>
    void StopNews()
    {
        // The attempt may already have been disposed by LoadNewsAfter's using block.
        try { newsAttempt?.Cancel(); }
        catch (ObjectDisposedException) { }
        newsAttempt = null;
        newsLoading = false;
        newsSnapshot = null;
        newsFailed = false;
    }

    /// <summary>
    /// Cancels whichever of sign-in or restore is running. With none running it does nothing.
    /// </summary>
    void CancelLogin() { loginAttempt?.Cancel(); }

    void WakeWatcher()
    {
        lock (watcherSync)
        {
            // After disposal the semaphore is gone, so no release may happen. The lock pairs this
            // check with the Dispose call in DisposeAsync.
            if (watcherDisposed || disposed) return;
            try { watcherWake.Release(); }
            catch (SemaphoreFullException) { /* One pending wake is enough. */ }
        }
    }

    TimeSpan WatchDelay()
    {
        var now = Clock.GetUtcNow();
        // Next whole-minute boundary in Unix seconds. For example, 125 s gives 125/60 = 2, then (2
        // + 1) × 60 = 180 s.
        var next = DateTimeOffset.FromUnixTimeSeconds(((now.ToUnixTimeSeconds() / 60L) + 1L) * 60L);
        // Session expiry is only considered while signed in, so the watcher wakes right when it
        // passes and can notice the member disappearing.
        if (member is not null && Session.ExpiresAt is { } sessionExpiry && sessionExpiry < next)
            next = sessionExpiry;
        foreach (var notice in actionNotices)
            if (notice.Until is { } noticeExpiry && noticeExpiry < next) next = noticeExpiry;
        if (toast.Length > 0 && toastExpiresAt < next) next = toastExpiresAt;
        // Clamped to 50 ms–60 s. If "now" is 42.3 s past the minute, the delay is 17.7 s. A toast
        // due in 2.7 s wins. An expiry already in the past gives a negative value, which becomes
        // 50 ms.
        return TimeSpan.FromMilliseconds(Math.Clamp((next - now).TotalMilliseconds, 50, 60000));
    }

    /// <summary>
    /// Background loop for the whole component lifetime. It sleeps until WatchDelay passes or
    /// WakeWatcher releases, then does its work on the renderer context.
    /// </summary>
    async Task WatchSession()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // The wait returns false on timeout and true on wake. Both cases run the same
                // iteration.
                await watcherWake.WaitAsync(WatchDelay(), lifetime.Token);
                await InvokeAsync(async () =>
                {
                    var now = Clock.GetUtcNow();
                    // Compares whole minutes, so the header clock re-renders once per minute
                    // change rather than on every wake.
                    var minuteChanged = now.ToUnixTimeSeconds() / 60 != headerNow.ToUnixTimeSeconds() / 60;
                    headerNow = now;
                    // Uses the non-short-circuit |, so both expiry methods always run even when
                    // the first one already returned true.
                    if (ExpireActions() | ExpireToast() | minuteChanged) StateHasChanged();
                    // The service has dropped its member while this component still shows a
                    // session, for example after Session.ExpiresAt passed.
                    if (member is not null && Session.Member is null)
                    {
                        ExpireSession();
                        // Waits for the sign-out that ExpireSession started before rendering the
                        // login screen.
                        if (sessionCleanup is not null) await sessionCleanup;
                        StateHasChanged();
                    }
                });
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (disposed) { }
    }

    /// <summary>
    /// Synchronous so that any catch block can call it. The service sign-out is started first and
    /// stored in sessionCleanup, where the watcher and DisposeAsync await it. Then all session
    /// state is torn down and the revision bump invalidates running loads.
    /// </summary>
    void ExpireSession()
    {
        sessionCleanup = ClearExpiredSession();
        StopResponses(); StopNews(); StopCampaign(); ResetActionFeedback(); sessionRevision++;
        actionNotices.Clear();
        member = null; items = []; eventsLoadedAt = null; toast = "";
        view = "home";
        error = "Deine App-Sitzung ist abgelaufen. Bitte mit deinem TITAN-Konto erneut anmelden.";
    }

    /// <summary>
    /// A failed sign-out is only recorded, because the expiry message is already shown.
    /// </summary>
    async Task ClearExpiredSession()
    {
        try { await Session.SignOutAsync(); }
        catch (Exception error) { Diagnostics.Record("Session.ExpiredCleanup", error); }
    }

    /// <summary>
    /// True only when this component has a member and Session holds a member with the same Id. Any
    /// mismatch, including a null Session.Member, expires the session and returns false.
    /// </summary>
    bool RequireSession()
    {
        if (disposed) return false;
        if (Session.Member?.Id == member?.Id && member is not null) return true;
        ExpireSession(); return false;
    }

    void Navigate(string destination) => NavigateCore(destination, preserveFilters: false);

    /// <summary>
    /// Every navigation first verifies the session. It then drops action feedback, switches the
    /// view and asks OnAfterRenderAsync to move focus.
    /// </summary>
    void NavigateCore(string destination, bool preserveFilters)
    {
        if (!RequireSession()) return;
        ResetActionFeedback();
        accountFocusPending = false;
        view = destination;
        // News is reloaded each time the page is entered. The campaign is retried on home only
        // when its last load failed.
        if (destination == "website") _ = RefreshNewsAsync();
        if (destination == "home" && campaignFailed) _ = RefreshCampaignAsync();
        focusPending = true;
        // The detail view and BackToEvents keep the list filters, so returning from a detail
        // restores the filtered list.
        if (!preserveFilters && destination != "detail")
        {
            query = ""; filter = null; statusFilter = AttendanceFilter.All;
        }
        // A success toast from the previous page does not follow the user.
        toast = "";
    }

    void BackToEvents() => NavigateCore("events", preserveFilters: true);

    async Task ShowDetails(string id)
    {
        // Set before Navigate, so SelectedEvent already resolves when the detail view first
        // renders.
        selectedId = id;
        Navigate("detail");
        // A click may arrive while a refresh is still running; reload the
        // selected event only after it has finished.
        if (refreshingAll && allRefreshTask is not null) await allRefreshTask;
        // Pending replies must finish too, because the detail reload is blocked while
        // ResponsesRunning.
        if (responseTask is not null) await responseTask;
        if (busy && attendanceTask is not null) await attendanceTask;
        // During the waits the user may have left the detail view or opened another event; the
        // reload only runs for the event still shown.
        if (!disposed && selectedId == id && view == "detail") await RefreshEventAsync();
    }

    /// <summary>
    /// Reloads only the selected event. The guards mirror RefreshEventsAsync.
    /// </summary>
    Task RefreshEventAsync() =>
        IsUpdating || !RequireSession() || selectedId is null ? Task.CompletedTask : attendanceTask = ReloadDetailCore(selectedId);

    /// <summary>
    /// Fetches one event and merges it into items. A successful reload also removes that event's
    /// reply error, which allows replying again.
    /// </summary>
    async Task ReloadDetailCore(string id)
    {
        busy = true;
        detailError = "";
        // busy is set before the stamp is captured. RequireSession in the caller has ensured
        // member is non-null.
        var captured = member!; var revision = sessionRevision;
        try
        {
            var refreshed = await Events.GetEventAsync(captured, id, lifetime.Token);
            if (IsCurrentSession(captured, revision))
            {
                ApplyConfirmedEvent(refreshed);
                responseErrors.Remove(id);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (LoginException error)
        {
            Diagnostics.Record("Event.Session", error);
            if (OwnsSession(captured, revision)) ExpireSession();
        }
        catch (Exception error)
        {
            Diagnostics.Record("Event.Detail", error);
            // The message depends on whether details had loaded before, because EventDetails may
            // still be showing older details.
            if (IsCurrentSession(captured, revision) && selectedId == id)
                detailError = SelectedEvent?.Event.DetailsLoaded == true
                    ? "Termin konnte nicht aktualisiert werden. Angezeigt werden die zuletzt geladenen Details. Bitte erneut laden."
                    : "Termindetails konnten nicht geladen werden. Beschreibung und Teilnehmerliste sind noch nicht verfügbar. Bitte erneut laden.";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The value takes effect at once. The save writes the current state of both compact and
    /// largeText.
    /// </summary>
    Task SetCompact(bool value)
    {
        compact = value;
        return SavePreferences();
    }

    /// <summary>
    /// Same as SetCompact. The save stores 120 when large text is on and 100 otherwise.
    /// </summary>
    Task SetLargeText(bool value)
    {
        largeText = value;
        return SavePreferences();
    }

    /// <summary>
    /// Navigate resets statusFilter to All, so Open has to be applied afterwards.
    /// </summary>
    void ShowOpenResponses()
    {
        Navigate("events");
        statusFilter = AttendanceFilter.Open;
    }

    /// <summary>
    /// NavigateCore clears accountFocusPending, so the flag is set after it. OnAfterRenderAsync
    /// consumes it.
    /// </summary>
    void OpenAccount()
    {
        Navigate("settings");
        accountFocusPending = true;
    }

    /// <summary>
    /// Navigating to events without preserveFilters clears the query, kind and status filters.
    /// </summary>
    void ClearFilters() => Navigate("events");

    /// <summary>
    /// Checks only this component's side: not disposed, same revision, same member id.
    /// </summary>
    bool OwnsSession(Member captured, int revision) =>
        !disposed && sessionRevision == revision && member?.Id == captured.Id;

    /// <summary>
    /// Also requires the service to still hold the same member. Successful results are applied only
    /// under this stricter check.
    /// </summary>
    bool IsCurrentSession(Member captured, int revision) =>
        OwnsSession(captured, revision) && Session.Member?.Id == captured.Id;

    bool ExpireToast()
    {
        // Returns true only when a visible toast has reached its expiry, so the watcher knows a
        // re-render is needed.
        if (toast.Length == 0 || Clock.GetUtcNow() < toastExpiresAt) return false;
        toast = "";
        return true;
    }

    /// <summary>
    /// Clears local state before awaiting the server sign-out, so the login screen appears
    /// immediately. busy stays set until the sign-out finishes, which keeps the login button
    /// disabled.
    /// </summary>
    async Task Logout()
    {
        if (busy || disposed) return;
        busy = true;
        sessionRevision++;
        StopResponses();
        StopNews();
        StopCampaign();
        ResetActionFeedback();
        actionNotices.Clear();
        member = null; items = []; eventsLoadedAt = null; error = toast = ""; view = "home";
        try
        {
            // The returned flag tells whether the server confirmed revocation. When it is false,
            // the user stays signed out locally and gets an explanation.
            var serverRevoked = await Session.SignOutAsync();
            if (!serverRevoked && !disposed)
                error = "Lokal abgemeldet. Die Webseite konnte die Abmeldung nicht bestätigen; die bisherige Sitzung konnte serverseitig nicht widerrufen werden.";
        }
        catch (Exception error)
        {
            Diagnostics.Record("Logout", error);
            if (!disposed) this.error = "Die Abmeldung konnte nicht abgeschlossen werden. Bitte die App schließen und erneut starten.";
        }
        finally { busy = false; }
    }

    Task SavePreferences()
    {
        // While a save runs, a further change only updates the field. The running save has already
        // captured its values.
        if (savingPreferences || disposed) return Task.CompletedTask;
        return preferencesTask = SavePreferencesCore();
    }

    void ShowSuccess(string message)
    {
        toast = message;
        // Fixed 5-second lifetime. The watcher wakes for it and clears the toast through
        // ExpireToast.
        toastExpiresAt = Clock.GetUtcNow().AddSeconds(5);
        WakeWatcher();
    }

    /// <summary>
    /// The confirmation toast appears only if the user is still on settings and the feedback stamp
    /// has not changed since the save started.
    /// </summary>
    async Task SavePreferencesCore()
    {
        savingPreferences = true;
        var feedback = feedbackRevision;
        try
        {
            await Preferences.SaveAsync(new DisplayPreferences(compact, largeText ? 120 : 100));
            if (!disposed && view == "settings" && feedback == feedbackRevision)
            {
                ShowSuccess("Darstellung gespeichert.");
                // A successful save clears the error banner, including the earlier "could not be
                // saved" message.
                error = "";
            }
        }
        catch (Exception error)
        {
            Diagnostics.Record("SavePreferences", error);
            if (!disposed) this.error = "Die Darstellung wirkt für diese Sitzung, konnte aber nicht dauerhaft gespeichert werden.";
        }
        finally { savingPreferences = false; }
    }

    /// <summary>
    /// Acts only when a navigation or EnterSession has requested focus and a session exists. It
    /// asks the page script to reset navigation to the main region and, for the account shortcut,
    /// to focus the account area.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focusPending || member is null || disposed) return;
        focusPending = false;
        try
        {
            // mainContent was captured during the render that just finished, so the reference is
            // valid here.
            await JavaScript.InvokeVoidAsync("titanNavigation.reset", lifetime.Token, mainContent);
            if (accountFocusPending)
            {
                accountFocusPending = false;
                await JavaScript.InvokeVoidAsync("titanNavigation.account", lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (disposed || lifetime.IsCancellationRequested) { }
        catch (Exception error) when (error is JSException or InvalidOperationException or OperationCanceledException)
        {
            if (!disposed)
                Diagnostics.Record("Navigation.Reset", error);
        }
    }

    /// <summary>
    /// A second call returns at once. The order matters: mark disposed and bump the revision so
    /// late results are dropped, cancel lifetime so tasks end, await them all, and only then
    /// dispose the semaphore and the source they depend on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        sessionRevision++;
        lifetime.Cancel();
        StopResponses();
        StopNews();
        StopCampaign();
        ResetActionFeedback();
        try
        {
            // Each task is awaited separately, so one failure is recorded without skipping the
            // others.
            foreach (var task in new[] { loginTask, newsTask, campaignTask, allRefreshTask, updateTask, sessionWatcher, sessionCleanup, preferencesTask, attendanceTask, responseTask })
                if (task is not null)
                    try { await task; }
                    catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                    catch (Exception error) { Diagnostics.Record("Shutdown.Cleanup", error); }
        }
        finally
        {
            // Under the same lock as WakeWatcher, so no Release can reach the disposed semaphore.
            lock (watcherSync)
            {
                watcherDisposed = true;
                watcherWake.Dispose();
            }
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Bumping feedbackRevision makes any pending confirmation from save, refresh-all or the update
    /// check show nothing. An "update available" message survives, other update texts are cleared.
    /// </summary>
    void ResetActionFeedback()
    {
        feedbackRevision++;
        aboutNotice = null;
        updateMessage = updateResult?.State == UpdateState.Available
            ? updateResult.Message
            : "";
    }

    /// <summary>
    /// Swaps in the event with the matching id and re-sorts via EventOrdering. If the id is not
    /// present, only the ordering can change.
    /// </summary>
    void ApplyConfirmedEvent(EventAttendance loaded)
    {
        items = EventOrdering.Sort(items.Select(
            item => item.Event.Id == loaded.Event.Id ? loaded : item));
    }

    /// <summary>
    /// When blocked, callers get the running refresh-all task rather than a completed one. The
    /// current feedback stamp is passed, so the outcome is reported as a notice.
    /// </summary>
    Task RefreshAllDataAsync() =>
        IsUpdating || !RequireSession() ? allRefreshTask ?? Task.CompletedTask : allRefreshTask = RefreshAllDataCoreAsync(profileVerified: false, feedback: feedbackRevision);

    /// <summary>
    /// Refreshes profile, events, news and campaign under one stamp. Errors in individual areas are
    /// collected into one summary notice, while session loss or a stale stamp ends the method
    /// early.
    /// </summary>
    async Task RefreshAllDataCoreAsync(bool profileVerified, int? feedback = null)
    {
        refreshingAll = true;
        if (feedback is not null) aboutNotice = new ActionNotice("refresh", "Daten werden aktualisiert …", Running: true);
        var captured = member!;
        var revision = sessionRevision;
        var profileFailed = false;
        try
        {
            if (!profileVerified)
            {
                try
                {
                    // This refreshes the profile. Its new member is adopted only if the same
                    // member is still current.
                    await Session.RefreshAsync(lifetime.Token);
                    if (!IsCurrentSession(captured, revision)) return;
                    member = Session.Member;
                }
                catch (LoginException error)
                {
                    Diagnostics.Record("Refresh.Session", error);
                    if (OwnsSession(captured, revision))
                        ExpireSession();
                    return;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error)
                {
                    // A profile failure is not fatal; the other areas still load and the failure
                    // appears in the summary.
                    profileFailed = true;
                    Diagnostics.Record("Refresh.Profile", error);
                }
            }
            if (!IsCurrentSession(captured, revision)) return;

            // News and campaign start concurrently. Events are then reloaded directly, because
            // RefreshEventsAsync would refuse while refreshingAll is set.
            var content = Task.WhenAll([RefreshNewsAsync(), RefreshCampaignAsync()]);
            await ReloadEventsCore();
            await content;
            if (!IsCurrentSession(captured, revision)) return;
            var failures = new List<string>();
            if (profileFailed) failures.Add("Profil/Sitzungsprüfung");
            if (eventsFailed) failures.Add("Veranstaltungen");
            // Old news served as a fallback (IsStale) also counts as not refreshed.
            if (newsFailed || newsSnapshot?.IsStale == true) failures.Add("News");
            if (campaignFailed) failures.Add("Kampagne");
            // A null feedback, as from EnterSession, never equals feedbackRevision, so that path
            // shows no notice. A navigation during the refresh also suppresses it.
            if (feedback != feedbackRevision) return;
            var complete = failures.Count == 0;
            var message = complete
                ? ""
                : $"Nicht aktualisiert: {string.Join(", ", failures)}. Vorhandene Daten bleiben erhalten; die übrigen Bereiche wurden aktualisiert.";
            aboutNotice = new ActionNotice(
                "refresh",
                complete ? "Daten aktualisiert." : message,
                Error: !complete);
        }
        finally
        {
            // Runs on the early returns too, so the blocked actions re-enable.
            refreshingAll = false;
        }
    }

    /// <summary>
    /// Callers get the running task while a load is in flight. A new attempt is chained after the
    /// previous campaignTask, as with news.
    /// </summary>
    Task RefreshCampaignAsync()
    {
        if (disposed || member is null) return Task.CompletedTask;
        if (campaignLoading) return campaignTask ?? Task.CompletedTask;
        campaignLoading = true; campaignFailed = false;
        campaignAttempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        return campaignTask = LoadCampaignAfterAsync(
            campaignTask, member, sessionRevision, campaignAttempt);
    }

    async Task LoadCampaignAfterAsync(
        Task? previous, Member captured, int revision, CancellationTokenSource attempt)
    {
        // Captured at start: a failure is shown as a notice only when the load began on home
        // outside refresh-all, since refresh-all reports campaign failures in its own summary.
        var notify = view == "home" && !refreshingAll;
        try
        {
            try
            {
                using (attempt)
                {
                    if (previous is not null) await previous;
                    var campaign = await Events.GetCampaignAsync(captured, attempt.Token);
                    if (!attempt.IsCancellationRequested && IsCurrentSession(captured, revision))
                        currentCampaign = campaign;
                }
            }
            catch (OperationCanceledException) when (attempt.IsCancellationRequested) { return; }
            catch (LoginException error)
            {
                Diagnostics.Record("Campaign.Session", error);
                if (OwnsSession(captured, revision)) ExpireSession();
            }
            catch (Exception error)
            {
                Diagnostics.Record("Campaign.Load", error);
                if (!attempt.IsCancellationRequested && IsCurrentSession(captured, revision))
                    campaignFailed = true;
            }
        }
        finally
        {
            // Only the latest attempt may clear the loading flag and change the campaign notice. A
            // superseded attempt skips this.
            if (ReferenceEquals(campaignAttempt, attempt))
            {
                campaignAttempt = null;
                campaignLoading = false;
                if (IsCurrentSession(captured, revision) && !attempt.IsCancellationRequested)
                {
                    // Success removes an earlier campaign error notice.
                    if (!campaignFailed)
                        DismissAction("campaign");
                    else if (notify)
                        ShowActionNotice(new ActionNotice("campaign", "Die Kampagne konnte nicht aktualisiert werden. Eine vorhandene Anzeige stammt vom letzten erfolgreichen Abruf.", Error: true));
                }
            }
            // Re-renders on every outcome, including superseded ones.
            if (!disposed) await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Called on logout, expiry and dispose. It cancels the load and removes the campaign, its
    /// flags and its notice.
    /// </summary>
    void StopCampaign()
    {
        DismissAction("campaign");
        try { campaignAttempt?.Cancel(); }
        catch (ObjectDisposedException) { }
        campaignAttempt = null;
        campaignLoading = campaignFailed = false;
        currentCampaign = null;
    }

    /// <summary>
    /// While a check is running, callers get the same task. Passing the current stamp marks this
    /// check as user-triggered.
    /// </summary>
    Task CheckUpdatesAsync() =>
        checkingUpdates || disposed ? updateTask ?? Task.CompletedTask : updateTask = CheckUpdatesCoreAsync(feedbackRevision);

    /// <summary>
    /// A null feedback is the silent start-up check: it only sets a message when an update is
    /// available. A user check also reports "up to date", and shows a notice on settings, as long
    /// as its stamp is still current.
    /// </summary>
    async Task CheckUpdatesCoreAsync(int? feedback = null)
    {
        checkingUpdates = true;
        if (feedback is not null) aboutNotice = new ActionNotice("update", "Prüfe auf Updates …", Running: true);
        // Cleared before the request, so UpdatePanel never shows the previous result during the
        // check.
        updateMessage = "";
        updateResult = null;
        try
        {
            var result = await Updates.CheckAsync(lifetime.Token);
            if (disposed) return;
            updateResult = result;
            updateMessage = result.State == UpdateState.Available ||
                feedback is not null && feedback == feedbackRevision ? result.Message : "";
            if (feedback is not null && feedback == feedbackRevision &&
                member is not null && view == "settings")
                aboutNotice = new ActionNotice(
                    "update",
                    result.State == UpdateState.Available ? result.Message :
                    result.State == UpdateState.Current ? "Die App ist aktuell." : result.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            Diagnostics.Record("CheckUpdates", error);
            if (!disposed)
            {
                // A failed start-up check (null feedback) also sets the message.
                if (feedback is null || feedback == feedbackRevision)
                {
                    updateMessage = "Updateprüfung nicht möglich. Bitte später erneut versuchen.";
                    if (member is not null && view == "settings") aboutNotice = new ActionNotice("update", updateMessage, Error: true);
                }
            }
        }
        finally
        {
            checkingUpdates = false;
            // Re-renders through InvokeAsync because the start-up call was not awaited by any UI
            // event.
            if (!disposed) await InvokeAsync(StateHasChanged);
        }
    }

    bool ResponsesRunning => pendingResponses.Count > 0;

    /// <summary>
    /// Completion lets the UI callback await the reply until it is sent, fails or is discarded. The
    /// shown code only ever completes it with TrySetResult.
    /// </summary>
    sealed record ResponseRequest(string Id, AttendanceStatus Status, TaskCompletionSource Completion);

    /// <summary>
    /// An event is locked for replies during any reload, while its reply is queued or sending, and
    /// while an unresolved reply error exists.
    /// </summary>
    bool AttendanceBusy(string id) =>
        busy || refreshingAll || pendingResponses.ContainsKey(id) || responseErrors.ContainsKey(id);

    /// <summary>
    /// An error takes precedence. For a pending acceptance of the active event this gives "Zusage
    /// wird übertragen …"; for one still queued it gives "… wartet auf Übertragung …".
    /// </summary>
    string AttendanceFeedback(string id) => responseErrors.TryGetValue(id, out var error)
        ? error
        : pendingResponses.TryGetValue(id, out var status)
            ? $"{(status == AttendanceStatus.Accepted ? "Zusage" : "Absage")}{(activeResponse == id ? " wird übertragen …" : " wartet auf Übertragung …")}"
            : "";

    Task Respond(string id, AttendanceStatus status)
    {
        // Only Accepted or Declined can be sent, and not while an event has a pending reply or an
        // error that is not yet resolved.
        if (AttendanceBusy(id) || !RequireSession() || member is null ||
            status is not (AttendanceStatus.Accepted or AttendanceStatus.Declined))
            return Task.CompletedTask;
        // Unknown ids, replies equal to the current status and events that do not allow replies
        // are ignored.
        var item = items.FirstOrDefault(x => x.Event.Id == id);
        if (item is null || item.Status == status || !item.Event.CanRespond) return Task.CompletedTask;
        toast = ""; // Ignore a stale notice from a different event.
        var request = new ResponseRequest(id, status,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        responseQueue.Enqueue(request);
        pendingResponses[id] = status;
        // A new processor starts only when none is running. Otherwise the running loop dequeues
        // this request after the earlier ones.
        if (responseTask is null || responseTask.IsCompleted)
        {
            responseAttempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            responseTask = ProcessResponsesAsync(member, sessionRevision, responseAttempt);
        }
        return request.Completion.Task;
    }

    /// <summary>
    /// Sends queued replies one at a time, all under the stamp captured when the processor started.
    /// One failure stops the loop and marks every reply still queued as not sent.
    /// </summary>
    async Task ProcessResponsesAsync(Member captured, int revision, CancellationTokenSource attempt)
    {
        try
        {
            bool stop;
            do
            {
                // An empty queue ends the loop, and responseTask completes.
                if (!responseQueue.TryDequeue(out var request)) break;
                stop = false;
                try
                {
                    // Stops before sending if StopResponses or disposal has cancelled this
                    // processor.
                    attempt.Token.ThrowIfCancellationRequested();
                    // The session has changed. The finally blocks below still complete the request
                    // and dispose the attempt.
                    if (!IsCurrentSession(captured, revision)) return;
                    activeResponse = request.Id;
                    // Renders the "wird übertragen" state before the network call starts.
                    await InvokeAsync(StateHasChanged);
                    var updated = await Events.SetAttendanceAsync(
                        captured, request.Id, request.Status, attempt.Token);
                    // The server's returned event replaces the local one, so the status shown is
                    // the confirmed one, not the requested one.
                    if (!attempt.IsCancellationRequested && IsCurrentSession(captured, revision))
                    {
                        ApplyConfirmedEvent(updated);
                        ShowSuccess($"{(request.Status == AttendanceStatus.Accepted ? "Zusage" : "Absage")} für {updated.Event.Title} auf der Webseite gespeichert.");
                    }
                }
                catch (OperationCanceledException) when (attempt.IsCancellationRequested)
                {
                    stop = true;
                }
                catch (LoginException error)
                {
                    Diagnostics.Record("Attendance.Session", error);
                    if (OwnsSession(captured, revision))
                        ExpireSession();
                    stop = true;
                }
                catch (Exception error)
                {
                    Diagnostics.Record("Attendance", error);
                    if (IsCurrentSession(captured, revision))
                    {
                        responseErrors[request.Id] = error is BridgeRequestException
                            ? $"{error.Message} Bitte den Termin neu laden."
                            : "Übertragung nicht bestätigt. Bitte diesen Termin oder die Veranstaltungen neu laden.";
                        // Later replies are not sent after a failure. Each one gets its own error
                        // text and its awaiting caller is released.
                        while (responseQueue.TryDequeue(out var queued))
                        {
                            pendingResponses.Remove(queued.Id);
                            responseErrors[queued.Id] = "Nicht gesendet, da eine vorherige Übertragung fehlgeschlagen ist. Bitte Veranstaltungen neu laden.";
                            queued.Completion.TrySetResult();
                        }
                    }
                    stop = true;
                }
                finally
                {
                    // After a session change StopResponses has already cleared these maps, and a
                    // newer session's entries must not be touched.
                    if (OwnsSession(captured, revision))
                    {
                        pendingResponses.Remove(request.Id);
                        activeResponse = null;
                    }
                    // Always completes the request, so the UI callback that started it never waits
                    // forever.
                    request.Completion.TrySetResult();
                }
                if (!disposed) await InvokeAsync(StateHasChanged);
            } while (!stop && !attempt.IsCancellationRequested);
        }
        finally
        {
            // Only clears the field if no newer processor has replaced it. The attempt is disposed
            // in either case.
            if (ReferenceEquals(responseAttempt, attempt))
                responseAttempt = null;
            attempt.Dispose();
        }
    }

    /// <summary>
    /// Cancels the processor and releases every queued caller. All reply state is cleared, which
    /// also unlocks every event.
    /// </summary>
    void StopResponses()
    {
        responseAttempt?.Cancel();
        while (responseQueue.TryDequeue(out var discarded))
            discarded.Completion.TrySetResult();
        pendingResponses.Clear();
        responseErrors.Clear();
        activeResponse = null;
    }

    /// <summary>
    /// Renders one of three screens: boot screen while initializing, login screen without a member,
    /// otherwise the app frame. Sequence numbers are literals per call site, which Blazor's diffing
    /// relies on, so each one must stay fixed and unique.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (initializing)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "boot-screen");
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", Asset("logo.png"));
            builder.AddAttribute(4, "alt", "TITAN Platoon");
            builder.CloseElement();
            builder.AddMarkupContent(6, "<p>Dein Platoon wird geladen …</p>");
            builder.CloseElement();
            return;
        }

        if (member is null)
        {
            builder.OpenElement(7, "main");
            builder.AddAttribute(8, "class", "login-screen " + (largeText ? "text-size-120" : ""));
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "login-visual");
            builder.AddAttribute(11, "style", $"background-image:linear-gradient(90deg,rgba(17,18,18,.35),rgba(17,18,18,.88)), url('{Asset("hero.jpg")}')");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "login-brand");
            builder.OpenElement(14, "img");
            builder.AddAttribute(15, "src", Asset("logo.png"));
            builder.AddAttribute(16, "alt", "TITAN-Wappen");
            builder.CloseElement();
            builder.AddMarkupContent(18, "<div>TITAN <span>PLATOON</span>\n<small>NORTHERN RANGER COMPANY</small></div>");
            builder.CloseElement();
            builder.AddMarkupContent(20, "<div class=\"login-statement\"><span class=\"eyebrow\">DEIN PLATOON. EIN ORT.</span>\n<h1>Bereit für den<br>\n<em>nächsten Einsatz.</em></h1>\n<p>Operationen, Training und Wissen.<br>Alles, was dich mit dem TITAN Platoon verbindet.</p></div>\n");
            builder.AddMarkupContent(21, "<div class=\"login-caption\">GEMEINSAM. VERLÄSSLICH. TITAN.</div>");
            builder.CloseElement();

            builder.OpenElement(23, "section");
            builder.AddAttribute(24, "class", "login-panel");
            builder.AddMarkupContent(25, "<h2>Willkommen beim TITAN Platoon.</h2>\n");
            builder.AddMarkupContent(26, "<p class=\"muted\">Dein TITAN-Mitgliederbereich.</p>\n");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "primary wide");
            // Blazor omits a boolean attribute set to false, so the button is only disabled while
            // signing in or busy.
            builder.AddAttribute(29, "disabled", signingIn || busy);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignIn));
            builder.OpenComponent<Icon>(31);
            builder.AddComponentParameter(32, "Name", "shield");
            builder.CloseComponent();
            builder.AddContent(33, signingIn ? "Warte auf die Browser-Anmeldung …" : "Mit TITAN-Konto anmelden");
            builder.OpenComponent<Icon>(34);
            builder.AddComponentParameter(35, "Name", "arrow");
            builder.CloseComponent();
            builder.CloseElement();
            // The cancel button exists only while sign-in or restore is running, which is when
            // loginAttempt is set.
            if (signingIn)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "text-link login-cancel");
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelLogin));
                builder.AddContent(39, "Anmeldung abbrechen");
                builder.CloseElement();
            }
            builder.AddMarkupContent(40, "<p class=\"fine-print\">Melde dich im Browser mit deinem TITAN-Konto an. Kehre danach zur App zurück. Dein Passwort gibst du ausschließlich auf der TITAN-Webseite ein.</p>");
            if (!string.IsNullOrEmpty(error))
            {
                builder.OpenElement(41, "p");
                builder.AddAttribute(42, "class", "inline-notice");
                builder.AddAttribute(43, "role", "alert");
                builder.AddContent(44, error);
                builder.CloseElement();
            }
            // Offered only after a restore failure that retrying could fix.
            if (restoreAvailable)
            {
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "class", "secondary wide");
                builder.AddAttribute(47, "disabled", signingIn || busy);
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryRestore));
                builder.AddMarkupContent(49, "Gespeicherte Sitzung erneut prüfen");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "login-update-footer");
            builder.OpenComponent<UpdatePanel>(53);
            builder.AddComponentParameter(54, "Result", updateResult);
            builder.AddComponentParameter(55, "Checking", checkingUpdates);
            builder.AddComponentParameter(56, "Message", updateMessage);
            builder.AddComponentParameter(57, "OnCheck", EventCallback.Factory.Create(this, CheckUpdatesAsync));
            // Keying on feedbackRevision recreates the panel whenever feedback is reset, which
            // drops its internal state.
            builder.SetKey(feedbackRevision);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(58, "div");
        // Display preferences apply to the whole frame through the compact and text-size-120
        // classes.
        builder.AddAttribute(59, "class", "app-frame " + (compact ? "compact" : "") + " " + (largeText ? "text-size-120" : ""));
        builder.AddMarkupContent(60, "<a class=\"skip-link\" href=\"#main-content\">Zum Inhalt springen</a>\n");

        builder.OpenElement(61, "aside");
        builder.AddAttribute(62, "class", "sidebar");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", "brand");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("home")));
        builder.AddAttribute(66, "aria-label", "Zur Startseite");
        builder.OpenElement(67, "img");
        builder.AddAttribute(68, "src", Asset("logo.png"));
        builder.AddAttribute(69, "alt");
        builder.CloseElement();
        builder.AddMarkupContent(71, "<span>TITAN<strong>PLATOON</strong>\n<small>MANAGER</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n<div class=\"sidebar-rule\"></div>\n");
        builder.AddMarkupContent(73, "<div class=\"nav-label\">DEIN PLATOON</div>\n");

        builder.OpenElement(74, "nav");
        builder.AddAttribute(75, "aria-label", "Hauptnavigation");

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "nav-item " + (view == "home" ? "active" : ""));
        builder.AddAttribute(78, "aria-label", "Übersicht");
        builder.AddAttribute(79, "title", "Übersicht");
        // A null value makes Blazor omit aria-current on inactive items.
        builder.AddAttribute(80, "aria-current", view == "home" ? "page" : null);
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("home")));
        builder.OpenComponent<Icon>(82);
        builder.AddComponentParameter(83, "Name", "home");
        builder.CloseComponent();
        builder.AddMarkupContent(85, "<span>Übersicht</span>");
        builder.CloseElement();

        builder.OpenElement(87, "button");
        // Highlighted on both the list and a detail, but marked as the current page only on the
        // list.
        builder.AddAttribute(88, "class", "nav-item " + (view is "events" or "detail" ? "active" : ""));
        builder.AddAttribute(89, "aria-label", "Veranstaltungen");
        builder.AddAttribute(90, "title", "Veranstaltungen");
        builder.AddAttribute(91, "aria-current", view == "events" ? "page" : null);
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("events")));
        builder.OpenComponent<Icon>(93);
        builder.AddComponentParameter(94, "Name", "calendar");
        builder.CloseComponent();
        builder.AddMarkupContent(96, "<span>Veranstaltungen</span>\n");
        builder.OpenElement(97, "span");
        builder.AddAttribute(98, "class", "nav-count");
        // Counts all loaded events, not just the filtered ones.
        builder.AddContent(99, items.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(101, "<div class=\"nav-label second\">WISSEN & COMMUNITY</div>\n");

        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "nav-item " + (view == "website" ? "active" : ""));
        builder.AddAttribute(104, "aria-label", "TITAN News");
        builder.AddAttribute(105, "title", "TITAN News");
        builder.AddAttribute(106, "aria-current", view == "website" ? "page" : null);
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("website")));
        builder.OpenComponent<Icon>(108);
        builder.AddComponentParameter(109, "Name", "globe");
        builder.CloseComponent();
        builder.AddMarkupContent(111, "<span>TITAN News</span>");
        builder.CloseElement();

        // External links get aria-labels saying they open in the default browser.
        builder.OpenComponent<ExternalLink>(113);
        builder.AddComponentParameter(114, "Class", "nav-item");
        builder.AddComponentParameter(115, "Url", Links.Wiki);
        builder.AddComponentParameter(116, "aria-label", "TITAN Wiki im Standardbrowser öffnen");
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(link =>
        {
            link.OpenComponent<Icon>(118);
            link.AddComponentParameter(119, "Name", "book");
            link.CloseComponent();
            link.AddMarkupContent(121, "<span>TITAN Wiki</span>");
        }));
        builder.CloseComponent();

        builder.OpenComponent<ExternalLink>(123);
        builder.AddComponentParameter(124, "Class", "nav-item");
        builder.AddComponentParameter(125, "Url", Links.Ocap);
        builder.AddComponentParameter(126, "aria-label", "TITAN Ocap im Standardbrowser öffnen");
        builder.AddComponentParameter(127, "title", "TITAN Ocap");
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(link =>
        {
            link.OpenComponent<Icon>(129);
            link.AddComponentParameter(130, "Name", "map");
            link.CloseComponent();
            link.AddMarkupContent(132, "<span>TITAN Ocap</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "sidebar-bottom");
        builder.OpenElement(136, "button");
        builder.AddAttribute(137, "class", "nav-item " + (view == "settings" ? "active" : ""));
        builder.AddAttribute(138, "aria-label", "Einstellungen");
        builder.AddAttribute(139, "title", "Einstellungen");
        builder.AddAttribute(140, "aria-current", view == "settings" ? "page" : null);
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("settings")));
        builder.OpenComponent<Icon>(142);
        builder.AddComponentParameter(143, "Name", "settings");
        builder.CloseComponent();
        builder.AddMarkupContent(145, "<span>Einstellungen</span>");
        builder.CloseElement();

        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "aria-label", "Dein Konto");
        builder.AddAttribute(149, "title", "Dein Konto");
        builder.AddAttribute(150, "class", "profile");
        // Navigates to settings and then asks for focus on the account area.
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAccount()));
        builder.OpenElement(152, "span");
        builder.AddAttribute(153, "class", "avatar");
        builder.OpenComponent<Icon>(154);
        builder.AddComponentParameter(155, "Name", "users");
        builder.AddComponentParameter(156, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(158, "span");
        builder.AddContent(159, member.DisplayName);
        builder.CloseElement();
        builder.OpenComponent<Icon>(161);
        builder.AddComponentParameter(162, "Name", "arrow");
        builder.AddComponentParameter(163, "Size", 17);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "workspace");
        builder.OpenElement(167, "header");
        builder.AddAttribute(168, "class", "topbar");
        builder.OpenElement(169, "div");
        builder.AddMarkupContent(170, "<span class=\"breadcrumb\">TITAN PLATOON</span>\n");
        builder.AddMarkupContent(171, "<span class=\"breadcrumb-slash\">/</span>\n");
        builder.OpenElement(172, "strong");
        builder.AddContent(173, PageTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "topbar-right");
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "topbar-date");
        builder.OpenElement(179, "span");
        builder.AddContent(180, HeaderDate);
        builder.CloseElement();
        builder.OpenElement(181, "span");
        // PlatoonTime.Label names the converted time zone for screen readers.
        builder.AddAttribute(182, "aria-label", "Uhrzeit " + PlatoonTime.Label);
        builder.AddContent(183, HeaderTime);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(185, "main");
        builder.AddAttribute(186, "class", "main-content");
        builder.AddAttribute(187, "id", "main-content");
        builder.AddAttribute(188, "tabindex", "-1");
        builder.AddAttribute(189, "aria-label", PageTitle);
        // The captured reference is what OnAfterRenderAsync passes to the navigation script.
        builder.AddElementReferenceCapture(190, reference => mainContent = reference);

        // An available update is announced on every page except settings, which shows it in its
        // own panel.
        if (updateResult is { State: UpdateState.Available } && view != "settings")
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "inline-notice startup-update");
            builder.AddAttribute(193, "role", "status");
            builder.OpenElement(194, "span");
            builder.AddContent(195, updateResult.Message);
            builder.CloseElement();
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "class", "text-link");
            builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("settings")));
            builder.AddContent(199, "Zum Update");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "inline-notice");
            builder.AddAttribute(202, "role", "alert");
            builder.AddContent(203, error);
            builder.CloseElement();
        }
        // The event-load error only shows where events are listed.
        if (view is "home" or "events" && eventsFailed)
        {
            builder.OpenElement(204, "p");
            builder.AddAttribute(205, "class", "inline-notice");
            builder.AddAttribute(206, "role", "alert");
            builder.AddContent(207, eventsError);
            builder.CloseElement();
        }

        if (view == "home")
        {
            builder.OpenComponent<HomeView>(208);
            builder.AddComponentParameter(209, "Campaign", currentCampaign);
            builder.AddComponentParameter(210, "CampaignLoading", campaignLoading);
            builder.AddComponentParameter(211, "CampaignFailed", campaignFailed);
            builder.AddComponentParameter(212, "items", items);
            builder.AddComponentParameter(213, "busy", busy);
            builder.AddComponentParameter(214, "IsUpdating", IsUpdating);
            builder.AddComponentParameter(215, "OpenCount", OpenCount);
            builder.AddComponentParameter(216, "OnOpen", EventCallback.Factory.Create(this, ShowOpenResponses));
            builder.AddComponentParameter(217, "OnWebsite", EventCallback.Factory.Create(this, () => Navigate("website")));
            builder.AddComponentParameter(218, "OnRefresh", EventCallback.Factory.Create(this, RefreshEventsAsync));
            // ShowDetails awaits running work before reloading the detail, and the callback
            // returns that task.
            builder.AddComponentParameter(219, "OnDetails", EventCallback.Factory.Create<string>(this, ShowDetails));
            builder.AddComponentParameter(220, "OnRespond", EventCallback.Factory.Create<(string, AttendanceStatus)>(this, r => Respond(r.Item1, r.Item2)));
            // Methods are passed as delegates, so the child can evaluate busy state and feedback
            // per event during its own render.
            builder.AddComponentParameter(221, "AttendanceBusy", new Func<string, bool>(AttendanceBusy));
            builder.AddComponentParameter(222, "Feedback", new Func<string, string>(AttendanceFeedback));
            builder.CloseComponent();
        }
        else if (view == "events")
        {
            builder.OpenComponent<EventListView>(223);
            builder.AddComponentParameter(224, "LastLoaded", eventsLoadedAt);
            builder.AddComponentParameter(225, "busy", busy);
            builder.AddComponentParameter(226, "IsUpdating", IsUpdating);
            builder.AddComponentParameter(227, "filter", filter);
            builder.AddComponentParameter(228, "Query", query);
            // These callbacks only assign the field. EventCallback then re-renders this component,
            // which recomputes VisibleEvents.
            builder.AddComponentParameter(229, "FilterChanged", EventCallback.Factory.Create<EventKind?>(this, kind => { filter = kind; }));
            builder.AddComponentParameter(230, "QueryChanged", EventCallback.Factory.Create<string>(this, text => { query = text; }));
            builder.AddComponentParameter(231, "StatusFilter", statusFilter);
            builder.AddComponentParameter(232, "StatusFilterChanged", EventCallback.Factory.Create<AttendanceFilter>(this, status => { statusFilter = status; }));
            builder.AddComponentParameter(233, "VisibleEvents", VisibleEvents);
            builder.AddComponentParameter(234, "OnClear", EventCallback.Factory.Create(this, ClearFilters));
            builder.AddComponentParameter(235, "OnRefresh", EventCallback.Factory.Create(this, RefreshEventsAsync));
            builder.AddComponentParameter(236, "OnDetails", EventCallback.Factory.Create<string>(this, ShowDetails));
            builder.AddComponentParameter(237, "OnRespond", EventCallback.Factory.Create<(string, AttendanceStatus)>(this, r => Respond(r.Item1, r.Item2)));
            builder.AddComponentParameter(238, "AttendanceBusy", new Func<string, bool>(AttendanceBusy));
            builder.AddComponentParameter(239, "Feedback", new Func<string, string>(AttendanceFeedback));
            builder.CloseComponent();
        }
        else if (view == "detail" && SelectedEvent is { } detail)
        {
            builder.OpenComponent<EventDetails>(240);
            builder.AddComponentParameter(241, "Model", detail);
            builder.AddComponentParameter(242, "Busy", busy || refreshingAll);
            builder.AddComponentParameter(243, "ReloadBusy", IsUpdating);
            builder.AddComponentParameter(244, "AttendanceBusy", AttendanceBusy(detail.Event.Id));
            builder.AddComponentParameter(245, "Feedback", AttendanceFeedback(detail.Event.Id));
            builder.AddComponentParameter(246, "OnSaved", EventCallback.Factory.Create<string>(this, ShowSuccess));
            builder.AddComponentParameter(247, "Campaign", currentCampaign);
            builder.AddComponentParameter(248, "CampaignStale", campaignFailed);
            builder.AddComponentParameter(249, "RefreshError", detailError);
            builder.AddComponentParameter(250, "OnReload", EventCallback.Factory.Create(this, RefreshEventAsync));
            builder.AddComponentParameter(251, "OnBack", EventCallback.Factory.Create(this, BackToEvents));
            // Captures the id of the event being rendered, so a reply targets that event even if
            // selectedId changes later.
            builder.AddComponentParameter(252, "OnChange", EventCallback.Factory.Create<AttendanceStatus>(this, status => Respond(detail.Event.Id, status)));
            builder.CloseComponent();
        }
        else if (view == "detail")
        {
            builder.OpenElement(253, "section");
            builder.AddAttribute(254, "class", "empty-state");
            builder.AddAttribute(255, "role", "status");
            builder.AddMarkupContent(256, "<h1>Termin nicht mehr verfügbar</h1>\n");
            builder.AddMarkupContent(257, "<p>Der Termin ist nicht in der aktuell geladenen Veranstaltungsliste enthalten.</p>\n");
            builder.OpenElement(258, "button");
            builder.AddAttribute(259, "class", "secondary");
            builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToEvents));
            builder.AddMarkupContent(261, "Zur Veranstaltungsübersicht");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (view == "website")
        {
            builder.OpenElement(262, "section");
            builder.AddAttribute(263, "class", "page-intro page-intro-actions");
            builder.AddMarkupContent(264, "<div><span class=\"eyebrow\">NEUES AUS DEM PLATOON</span>\n<h1>TITAN News</h1>\n<p>Die neuesten Schlagzeilen. Den ganzen Artikel liest du auf der Webseite.</p></div>\n");
            builder.OpenComponent<ExternalLink>(265);
            builder.AddComponentParameter(266, "Class", "text-link");
            builder.AddComponentParameter(267, "Url", Links.Website);
            builder.AddAttribute(268, "ChildContent", (RenderFragment)(link =>
            {
                link.AddMarkupContent(269, "Webseite öffnen");
                link.OpenComponent<Icon>(270);
                link.AddComponentParameter(271, "Name", "external");
                link.AddComponentParameter(272, "Size", 18);
                link.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<NewsPanel>(274);
            builder.AddComponentParameter(275, "Snapshot", newsSnapshot);
            builder.AddComponentParameter(276, "Loading", newsLoading);
            builder.AddComponentParameter(277, "Failed", newsFailed);
            builder.CloseComponent();
        }
        else if (view == "settings")
        {
            builder.OpenComponent<SettingsView>(278);
            builder.AddComponentParameter(279, "Member", member);
            builder.AddComponentParameter(280, "AccountBusy", busy);
            builder.AddComponentParameter(281, "OnLogout", EventCallback.Factory.Create(this, Logout));
            builder.AddComponentParameter(282, "compact", compact);
            builder.AddComponentParameter(283, "largeText", largeText);
            builder.AddComponentParameter(284, "savingPreferences", savingPreferences);
            builder.AddComponentParameter(285, "OnCompact", EventCallback.Factory.Create<bool>(this, SetCompact));
            builder.AddComponentParameter(286, "OnLargeText", EventCallback.Factory.Create<bool>(this, SetLargeText));
            builder.AddComponentParameter(287, "IsUpdating", IsUpdating);
            builder.AddComponentParameter(288, "refreshingAll", refreshingAll);
            builder.AddComponentParameter(289, "checkingUpdates", checkingUpdates);
            builder.AddComponentParameter(290, "AboutNotice", aboutNotice);
            builder.AddComponentParameter(291, "feedbackRevision", feedbackRevision);
            builder.AddComponentParameter(292, "updateMessage", updateMessage);
            builder.AddComponentParameter(293, "updateResult", updateResult);
            builder.AddComponentParameter(294, "OnRefreshAll", EventCallback.Factory.Create(this, RefreshAllDataAsync));
            builder.AddComponentParameter(295, "OnCheckUpdates", EventCallback.Factory.Create(this, CheckUpdatesAsync));
            // Keyed by feedbackRevision like the update panel, so each feedback reset gives a
            // fresh settings component.
            builder.SetKey(feedbackRevision);
            builder.CloseComponent();
        }

        builder.AddMarkupContent(296, "<footer class=\"page-footer\"><span>NORTHERN RANGER COMPANY · TITAN PLATOON</span></footer>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "toast-stack");
        if (!string.IsNullOrEmpty(toast))
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "toast");
            builder.AddAttribute(302, "role", "status");
            builder.OpenComponent<Icon>(303);
            builder.AddComponentParameter(304, "Name", "check");
            builder.AddComponentParameter(305, "Size", 20);
            builder.CloseComponent();
            builder.OpenElement(307, "span");
            builder.AddContent(308, toast);
            builder.CloseElement();
            builder.OpenElement(310, "button");
            builder.AddAttribute(311, "aria-label", "Hinweis schließen");
            // Clears only the text. The watcher ignores an empty toast, so the stale expiry time
            // has no effect.
            builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { toast = ""; }));
            builder.OpenComponent<Icon>(313);
            builder.AddComponentParameter(314, "Name", "close");
            builder.AddComponentParameter(315, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Iterates over a copy of the notice list while building the toasts.
        foreach (var item in actionNotices.ToArray())
        {
            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "class", "toast " + (item.Notice.Error ? "toast-error" : ""));
            builder.AddAttribute(318, "role", item.Notice.Error ? "alert" : "status");
            // Keys on the record, so each notice keeps its own element across re-renders while
            // others are added or removed.
            builder.SetKey(item);
            builder.OpenElement(319, "span");
            builder.AddContent(320, item.Notice.Message);
            builder.CloseElement();
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "aria-label", "Hinweis schließen");
            // Dismisses by source, which removes this notice and any other from the same source.
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissAction(item.Notice.Source)));
            builder.OpenComponent<Icon>(325);
            builder.AddComponentParameter(326, "Name", "close");
            builder.AddComponentParameter(327, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
