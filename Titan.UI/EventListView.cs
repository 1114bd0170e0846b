/*
 * Renders the event overview page with a RenderTreeBuilder: an intro with a reload button, a
 * toolbar with kind tabs, a response-status dropdown and a search box, a counted list of event
 * rows, an empty state and a load-time footer. The component keeps no state of its own. Filters,
 * query, busy flags and the events arrive as parameters, and each button or input handler only
 * invokes a parameter callback. A choice therefore shows up only after the parent updates the
 * matching parameter and re-renders. The events are displayed as given, with no filtering or
 * sorting here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Titan.Core;
using System.Globalization;

namespace Titan.UI;

public class EventListView : ComponentBase {
    /// <summary>
    /// A fixed German culture for month names and date formats, so the output does not depend on
    /// the thread culture of the host.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// busy only switches the refresh button's label, while IsUpdating disables it; the two are
    /// independent, so the label can read loading while the button is still clickable.
    /// </summary>
    [Parameter] public bool busy {get;set;}
    [Parameter] public bool IsUpdating {get;set;}
    [Parameter] public EventCallback OnRefresh {get;set;}
    [Parameter] public IEnumerable<EventAttendance> VisibleEvents {get;set;} = [];
    /// <summary>
    /// Looked up by event id for every row on every render; the defaults report not busy and empty
    /// feedback, so a parent that omits them still renders.
    /// </summary>
    [Parameter] public Func<string, bool> AttendanceBusy {get;set;} = _ => false;
    [Parameter] public Func<string, string> Feedback {get;set;} = _ => "";
    [Parameter] public EventCallback<string> OnDetails {get;set;}
    [Parameter] public EventCallback<(string Id, AttendanceStatus Status)> OnRespond {get;set;}
    [Parameter] public DateTimeOffset? LastLoaded { get; set; }
    [Parameter] public string Query { get; set; } = "";
    /// <summary>
    /// null means no kind filter and selects the "Alle" tab; the Changed callbacks only report the
    /// user's choice and do not change these values themselves.
    /// </summary>
    [Parameter] public EventKind? filter {get;set;}
    [Parameter] public EventCallback<string> QueryChanged { get; set; }
    [Parameter] public EventCallback<EventKind?> FilterChanged { get; set; }
    [Parameter] public AttendanceFilter StatusFilter { get; set; }
    [Parameter] public EventCallback<AttendanceFilter> StatusFilterChanged { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }
    /// <summary>
    /// Sequence numbers are constants tied to source positions, and Blazor diffs render trees by
    /// them, so each must stay unique and in place when markup is edited; reuse inside loops is
    /// fine because every iteration repeats the same structure.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) { builder.OpenElement(0, "section");
builder.AddAttribute(1, "class", "page-intro page-intro-actions");
        builder.AddMarkupContent(2, "<div><span class=\"eyebrow\">GEMEINSAM GEPLANT</span>\n        <h1>Deine Veranstaltungen</h1>\n        <p>Operationen, Trainings und sonstige Termine. Deine Rückmeldung mit einem Klick.</p></div>\n        ");
        builder.OpenElement(3, "button");
builder.AddAttribute(4, "class", "text-link");
        // With a bool value Blazor omits the disabled attribute entirely when false.
        builder.AddAttribute(5, "disabled", IsUpdating);
        // Wraps the parent's callback for this click; the mouse arguments are dropped.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddContent(7, busy ? "Veranstaltungen werden geladen …" : "Veranstaltungen neu laden");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "div");
builder.AddAttribute(10, "class", "list-toolbar");
        builder.OpenElement(11, "div");
builder.AddAttribute(12, "class", "filter-tabs");
        builder.AddAttribute(13, "aria-label", "Veranstaltungen filtern");
        builder.OpenElement(14, "button");
// A nullable compared with an enum value is false when null, so with no filter only this tab is
// pressed and selected, and with a kind set only the matching tab is.
builder.AddAttribute(15, "aria-pressed", !filter.HasValue);
        builder.AddAttribute(16, "class", (!filter.HasValue) ? "selected" : "");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterChanged.InvokeAsync(null)));
        builder.AddContent(18, "Alle");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "button");
builder.AddAttribute(21, "aria-pressed", filter == EventKind.Operation);
        builder.AddAttribute(22, "class", (filter == EventKind.Operation) ? "selected" : "");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterChanged.InvokeAsync(EventKind.Operation)));
        builder.AddContent(24, "Operationen");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "button");
builder.AddAttribute(27, "aria-pressed", filter == EventKind.Training);
        builder.AddAttribute(28, "class", (filter == EventKind.Training) ? "selected" : "");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterChanged.InvokeAsync(EventKind.Training)));
        builder.AddContent(30, "Trainings");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "button");
builder.AddAttribute(33, "aria-pressed", filter == EventKind.Other);
        builder.AddAttribute(34, "class", (filter == EventKind.Other) ? "selected" : "");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterChanged.InvokeAsync(EventKind.Other)));
        builder.AddContent(36, "Sonstige");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");
        builder.OpenElement(38, "div");
builder.AddAttribute(39, "class", "response-filter");
        builder.AddMarkupContent(40, "<span>Rückmeldung</span>\n        ");
        // details/summary gives a native open and close dropdown without component state; the
        // summary always shows the current status name, and picking an option does not close it
        // here.
        builder.OpenElement(41, "details");
builder.AddAttribute(42, "class", "response-select");
        builder.OpenElement(43, "summary");
builder.AddAttribute(44, "aria-label", "Rückmeldung filtern: " + StatusName(StatusFilter));
        builder.AddContent(45, StatusName(StatusFilter));
        builder.AddMarkupContent(46, "<span class=\"response-chevron\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n            ");
        builder.OpenElement(48, "div");
builder.AddAttribute(49, "class", "response-options");
        builder.AddAttribute(50, "role", "group");
        builder.AddAttribute(51, "aria-label", "Rückmeldung auswählen");
        // One button per AttendanceFilter value in declaration order; the foreach variable is
        // fresh per iteration, so each lambda reports its own value.
        foreach (var choice in Enum.GetValues<AttendanceFilter>()) {
            builder.OpenElement(52, "button");
builder.AddAttribute(53, "type", "button");
            builder.AddAttribute(54, "aria-pressed", StatusFilter == choice);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StatusFilterChanged.InvokeAsync(choice)));
            builder.AddContent(56, StatusName(choice));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n    ");
        builder.OpenElement(58, "label");
builder.AddAttribute(59, "class", "search-field");
        builder.OpenComponent<Icon>(60);
        builder.AddComponentParameter(61, "Name", "search");
        builder.AddComponentParameter(62, "Size", 18);
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\n        ");
        builder.OpenElement(64, "input");
builder.AddAttribute(65, "type", "search");
        builder.AddAttribute(66, "aria-label", "Veranstaltung suchen");
        builder.AddAttribute(67, "placeholder", "Veranstaltung suchen …");
        builder.AddAttribute(68, "value", Query);
        // Fires on every keystroke and turns a null value into an empty string; since value comes
        // from Query, a parent that does not feed the new text back makes the box revert on the
        // next render.
        builder.AddAttribute(69, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => QueryChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Materialised once so a lazy sequence is enumerated a single time for the count, the rows
        // and the empty check.
        var visible = VisibleEvents.ToArray();
builder.OpenElement(70, "div");
builder.AddAttribute(71, "class", "month-label");
        builder.AddContent(72, "VERANSTALTUNGEN");
        builder.OpenElement(73, "span");
        builder.AddContent(74, visible.Length);
        builder.AddContent(75, " ");
        // Singular only for exactly one: 1 gives "1 TERMIN", while 0 or 3 give "0 TERMINE" or "3
        // TERMINE".
        builder.AddContent(76, visible.Length == 1 ? "TERMIN" : "TERMINE");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");
        builder.OpenElement(78, "div");
builder.AddAttribute(79, "class", "event-list");
        foreach (var entry in visible) {
            builder.OpenElement(80, "article");
builder.AddAttribute(81, "class", "event-row");
            // Keying by event id lets Blazor match rows across renders by identity, so when the
            // list reorders, each AttendanceActions instance stays with its own event; Blazor
            // throws if two rows share a key.
            builder.SetKey(entry.Event.Id);
            builder.OpenElement(82, "div");
builder.AddAttribute(83, "class", "date-block");
            builder.OpenElement(84, "strong");
            // Two-digit day, so day 5 shows "05"; the month below is the German three-letter
            // abbreviation.
            builder.AddContent(85, entry.Event.LocalStart.Day.ToString("00"));
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                ");
            builder.OpenElement(87, "span");
            builder.AddContent(88, entry.Event.LocalStart.ToString("MMM", German));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");
            builder.OpenElement(90, "div");
builder.AddAttribute(91, "class", "event-row-main");
            builder.OpenElement(92, "div");
builder.AddAttribute(93, "class", "row-kicker");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", entry.Event.Kind == EventKind.Operation ? "orange" : "");
            builder.AddContent(96, entry.Event.KindLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n                ");
            builder.OpenElement(98, "button");
builder.AddAttribute(99, "class", "row-title");
            // entry is captured per iteration, so each title opens the details of its own event
            // id.
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDetails.InvokeAsync(entry.Event.Id)));
            builder.AddContent(101, entry.Event.Title);
            builder.OpenComponent<Icon>(102);
            builder.AddComponentParameter(103, "Name", "arrow");
            builder.AddComponentParameter(104, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n                ");
            builder.OpenElement(106, "div");
builder.AddAttribute(107, "class", "muted row-time");
            builder.AddContent(108, entry.Event.StartTime);
            builder.AddMarkupContent(109, " – ");
            builder.AddContent(110, entry.Event.EndTime);
            builder.AddContent(111, " Uhr");
            // Only an event whose local end falls on another calendar day, such as one running
            // past midnight, gets " · Ende: " followed by its end date as day.month.year.
            builder.AddContent(112, entry.Event.LocalEnd.Date != entry.Event.LocalStart.Date ? " · Ende: " + entry.Event.LocalEnd.ToString("dd.MM.yyyy", German) : "");
            builder.AddMarkupContent(113, " · ");
            builder.AddContent(114, PlatoonTime.Label);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n            ");
            builder.OpenElement(116, "div");
builder.AddAttribute(117, "class", "row-counts");
            builder.OpenElement(118, "span");
            builder.OpenElement(119, "strong");
            builder.AddContent(120, entry.Accepted);
            builder.CloseElement();
            builder.AddContent(121, " Zusagen");
            builder.CloseElement();
            builder.AddMarkupContent(122, "\n                ");
            builder.OpenElement(123, "small");
            builder.AddContent(124, entry.Declined);
            builder.AddContent(125, " Absagen");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n            ");
            builder.OpenComponent<AttendanceActions>(127);
            builder.AddComponentParameter(128, "Model", entry);
            // Both values are pulled from the parent's functions with this row's id, so per-event
            // progress and messages come from parent state.
            builder.AddComponentParameter(129, "Busy", AttendanceBusy(entry.Event.Id));
            builder.AddComponentParameter(130, "Feedback", Feedback(entry.Event.Id));
            // AttendanceActions reports only a status; pairing it with this row's id in a tuple
            // tells the parent which event the response belongs to.
            builder.AddComponentParameter(131, "OnChange", EventCallback.Factory.Create<AttendanceStatus>(this, s => OnRespond.InvokeAsync((entry.Event.Id, s))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Drawn inside the list container after an empty loop, with a button that leaves resetting
        // search and filters to the parent through OnClear.
        if (visible.Length == 0) {
            builder.OpenElement(132, "div");
builder.AddAttribute(133, "class", "empty-state");
            builder.OpenComponent<Icon>(134);
            builder.AddComponentParameter(135, "Name", "calendar");
            builder.AddComponentParameter(136, "Size", 36);
            builder.CloseComponent();
            builder.AddMarkupContent(137, "\n        ");
            builder.AddMarkupContent(138, "<h2>Hier ist noch Platz.</h2>\n        ");
            builder.AddMarkupContent(139, "<p>Zu deiner Suche und Filterauswahl wurden keine Veranstaltungen gefunden.</p>\n        ");
            builder.OpenElement(140, "button");
builder.AddAttribute(141, "class", "secondary");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            builder.AddContent(143, "Alle Veranstaltungen anzeigen");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n\n");
        builder.OpenElement(145, "p");
builder.AddAttribute(146, "class", "event-load-time fine-print");
        // Without LastLoaded a not-loaded note is shown; otherwise the timestamp goes through
        // PlatoonTime.Convert and is then formatted as day.month.year · hour:minute with the
        // German culture and followed by PlatoonTime.Label.
        builder.AddContent(147, LastLoaded is {} loaded ? $"Veranstaltungen zuletzt geladen: {PlatoonTime.Convert(loaded).ToString("dd.MM.yyyy · HH:mm", German)} Uhr ({PlatoonTime.Label})" : "Veranstaltungen noch nicht geladen.");
        builder.CloseElement();
        builder.AddMarkupContent(148, "\n");
        builder.AddMarkupContent(149, "<div class=\"deadline-note list-deadline-note\"><strong>Rechtzeitig planen</strong>\n    <p>Bitte gib deine Zu- oder Absage möglichst frühzeitig ab. Änderungen sind möglich, solange die Rückmeldung für den Termin geöffnet ist.</p></div>"); }
    /// <summary>
    /// The default arm makes every value other than Open, Accepted and Declined read "Alle",
    /// including the all-filter and any undefined cast value.
    /// </summary>
    private static string StatusName(AttendanceFilter value) => value switch { AttendanceFilter.Open => "Ausstehend", AttendanceFilter.Accepted => "Zugesagt", AttendanceFilter.Declined => "Abgesagt", _ => "Alle" };
}
