/*
 * Backs the home view: the parent supplies campaign state, the attendance list and callbacks, and
 * the markup uses NextOperation and Countdown to show the first operation and the days left until
 * it.
 */
using Microsoft.AspNetCore.Components;
using System.Globalization;
using Titan.Core;

namespace Titan.UI;

public partial class HomeView
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    [Parameter] public CampaignLink? Campaign { get; set; }
    [Parameter] public bool CampaignLoading { get; set; }
    [Parameter] public bool CampaignFailed { get; set; }
    [Parameter] public bool busy { get; set; }
    [Parameter] public bool IsUpdating { get; set; }
    [Parameter] public EventCallback OnRefresh { get; set; }
    [Parameter] public EventCallback<string> OnDetails { get; set; }
    [Parameter] public EventCallback<(string Id, AttendanceStatus Value)> OnRespond { get; set; }
    /// <summary>
    /// These defaults let the view render with no busy flags and no feedback text when the parent
    /// binds none.
    /// </summary>
    [Parameter] public Func<string, bool> AttendanceBusy { get; set; } = _ => false;
    [Parameter] public Func<string, string> Feedback { get; set; } = _ => "";
    [Parameter] public int OpenCount { get; set; }
    [Parameter] public EventCallback OnOpen { get; set; }
    [Parameter] public EventCallback OnWebsite { get; set; }
    [Parameter] public IReadOnlyList<EventAttendance> items { get; set; } = [];
    [Inject] private TimeProvider Clock { get; set; } = null!;
    [Inject] private AppLinks Links { get; set; } = null!;

    /// <summary>
    /// Takes the first operation in the parent's list order, or null if there is none.
    /// </summary>
    private EventAttendance? NextOperation =>
        items.FirstOrDefault(e => e.Event.Kind == EventKind.Operation);

    private string Countdown(PlatoonEvent item)
    {
        // Counts calendar days after PlatoonTime.Convert, not elapsed time, so 23:00 today to
        // 01:00 tomorrow gives 1.
        var days = (PlatoonTime.Convert(item.Start).Date - PlatoonTime.Convert(Clock.GetUtcNow()).Date).Days;
        // Ended events read "Vorbei", while running or same-day ones, with days at most zero, read
        // "Heute".
        if (item.End < Clock.GetUtcNow()) return "Vorbei";
        return days > 0 ? days.ToString(German) : "Heute";
    }
}
