/*
 * Chooses a single status line for a settings screen from parameters the parent passes in:
 * preference flags, busy flags, an update result and action notices. When the parent hands over a
 * new AboutNotice instance, OnParametersSet passes it to ApplyStatus, which tracks still-running
 * notices by source and remembers the latest one. statusMessage then prefers the visible notice
 * and otherwise falls back to text for the refresh, the update check or a failed update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Titan.Core;

namespace Titan.UI;

public partial class SettingsView : ComponentBase
{
    [Parameter] public bool compact { get; set; }
    [Parameter] public bool largeText { get; set; }
    [Parameter] public bool savingPreferences { get; set; }
    [Parameter] public bool IsUpdating { get; set; }
    [Parameter] public bool refreshingAll { get; set; }
    [Parameter] public bool checkingUpdates { get; set; }
    [Parameter] public bool AccountBusy { get; set; }
    [Parameter] public int feedbackRevision { get; set; }
    [Parameter] public ActionNotice? AboutNotice { get; set; }
    [Parameter] public UpdateResult? updateResult { get; set; }
    [Parameter] public Member? Member { get; set; }
    /// <summary>
    /// <see cref="EventCallback{bool}"/>: Wird ausgelöst, wenn „Kompakte Terminliste" umgeschaltet wird.
    /// </summary>
    [Parameter] public EventCallback<bool> OnCompact { get; set; }
    /// <summary>
    /// <see cref="EventCallback{bool}"/>: Wird ausgelöst, wenn „Größere Schrift" umgeschaltet wird.
    /// </summary>
    [Parameter] public EventCallback<bool> OnLargeText { get; set; }
    [Parameter] public EventCallback OnRefreshAll { get; set; }
    [Parameter] public EventCallback OnCheckUpdates { get; set; }
    [Parameter] public EventCallback OnLogout { get; set; }

    /// <summary>
    /// Keyed by notice Source, so each source has at most one running entry.
    /// </summary>
    private readonly OrderedDictionary<string, ActionNotice> running = new();
    private ActionNotice? latestNotice;
    private ActionNotice? previousNotice;
    [Parameter] public string updateMessage { get; set; } = "";
    /// <summary>
    /// Shows the newest still-running notice while any remain, otherwise the last notice received.
    /// The ordered dictionary keeps insertion order, so Last() is the newest.
    /// </summary>
    private ActionNotice? visibleNotice => running.Count > 0 ? running.Values.Last() : latestNotice;
    /// <summary>
    /// With no notice, the flags are checked in order: if checkingUpdates is true and refreshingAll
    /// is false, the result is "Prüfe auf Updates …". A failed update message is used only when
    /// both flags are false; otherwise the result is "".
    /// </summary>
    private string statusMessage => visibleNotice?.Message ?? (refreshingAll ? "Daten werden aktualisiert …"
        : checkingUpdates ? "Prüfe auf Updates …"
        : updateResult?.State == UpdateState.Failed ? updateResult.Message : "");

    protected override void OnParametersSet()
    {
        // The check compares references, so re-rendering with the same instance does nothing,
        // while a new instance with equal content is applied again.
        if (!ReferenceEquals(previousNotice, AboutNotice))
        {
            previousNotice = AboutNotice;
            if (AboutNotice is not null) ApplyStatus(AboutNotice);
        }
    }

    private void ApplyStatus(ActionNotice notice)
    {
        // Removing first moves a re-added running notice to the end, making it the newest for
        // visibleNotice; a finished notice simply drops out.
        running.Remove(notice.Source);
        if (notice.Running) running[notice.Source] = notice;
        latestNotice = notice;
    }

    /// <summary>
    /// Same as ApplyStatus but returns a completed Task for callers that expect one.
    /// </summary>
    private Task ShowStatus(ActionNotice notice)
    {
        ApplyStatus(notice);
        return Task.CompletedTask;
    }
}
