/*
 * Renders the detail page for one event from an EventAttendance model. The page has a toolbar, a
 * hero, a description-and-links column and an attendance side panel. The parent owns all loading
 * and busy state and passes it in as parameters. The component fetches nothing itself. Back,
 * reload, calendar save and attendance changes are forwarded through the parent's callbacks, so
 * the page only changes when the parent re-renders it with new parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Titan.Core;

namespace Titan.UI;

public class EventDetails : ComponentBase
{
    /// <summary>
    /// Must be set before the first render, because BuildRenderTree dereferences Model.Event right
    /// away and the default! initializer leaves it null.
    /// </summary>
    [Parameter, EditorRequired] public EventAttendance Model { get; set; } = default!;
    /// <summary>
    /// An empty string means no error. A non-empty value shows the notice below the toolbar and
    /// also hides the description and participant loading placeholders.
    /// </summary>
    [Parameter] public string RefreshError { get; set; } = "";
    [Parameter] public bool CampaignStale { get; set; }
    [Parameter] public CampaignLink? Campaign { get; set; }
    /// <summary>
    /// Only disables the reload button. AttendanceBusy is passed separately to AttendanceActions,
    /// so a reload and an attendance change can each be blocked without blocking the other.
    /// </summary>
    [Parameter] public bool ReloadBusy { get; set; }
    [Parameter] public bool AttendanceBusy { get; set; }
    [Parameter] public string Feedback { get; set; } = "";
    [Parameter] public EventCallback<string> OnSaved { get; set; }
    /// <summary>
    /// Chooses between the loading texts and the idle texts, and takes part in deciding whether the
    /// participants panel is shown.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnReload { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public EventCallback<AttendanceStatus> OnChange { get; set; }
    [Inject] private AppLinks Links { get; set; } = default!;
    /// <summary>
    /// GetCultureInfo returns a cached read-only culture, so a single static instance serves every
    /// render for the German weekday and month names.
    /// </summary>
    private static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Sequence numbers are hard-coded literals because Blazor diffs frames by them. Keep each one
    /// constant and unique within this method rather than computing them. Conditional blocks keep
    /// their numbers even when skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var ev = Model.Event;

        // Toolbar: back to overview and reload
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-toolbar");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "back-link");
        // Adapts the parent's parameterless OnBack callback into a MouseEventArgs click handler
        // for the button.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddMarkupContent(5, "<span>←</span>Zur Veranstaltungsübersicht\n");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "text-link");
        builder.AddAttribute(9, "disabled", ReloadBusy);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReload));
        builder.AddContent(11, Busy ? "Termin wird geladen …" : "Termin neu laden");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(RefreshError))
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "inline-notice");
            builder.AddAttribute(14, "role", "status");
            builder.AddContent(15, RefreshError);
            builder.CloseElement();
        }

        // Hero with kind label and title
        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "detail-hero");
        // CSS draws the first background layer on top. The gradient, nearly opaque at the bottom
        // and faint at the top, sits over whatever EventImage.Background returns, which is
        // appended after the comma.
        builder.AddAttribute(18, "style",
            "background-image:linear-gradient(0deg,rgba(15,16,16,.98),rgba(15,16,16,.1))," + EventImage.Background(ev.Image));
        builder.OpenElement(19, "div");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "label-orange");
        // Invariant upper-casing keeps the label the same whatever the server culture is.
        builder.AddContent(22, ev.KindLabel.ToUpperInvariant());
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");
        builder.OpenElement(24, "h1");
        builder.AddContent(25, ev.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The stale banner is shown only for operations; CampaignStale on other kinds has no
        // visible effect.
        if (ev.Kind == EventKind.Operation && CampaignStale)
        {
            builder.AddMarkupContent(26,
                "<p class=\"inline-notice\" role=\"status\">Die Kampagne konnte nicht aktualisiert werden. Eine vorhandene Anzeige stammt vom letzten erfolgreichen Abruf.</p>");
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "detail-grid");

        // Left column: description, links, participants
        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "detail-copy");
        builder.AddMarkupContent(31,
            "<div class=\"section-heading\"><div><span class=\"section-line\"></span>\n                <h2>Zum Termin</h2></div></div>");

        // There are four cases. Loaded with text shows the description. Not loaded and no error
        // shows a placeholder. Loaded but blank shows nothing. Not loaded with an error shows
        // nothing here, since the notice above already explains it.
        if (ev.DetailsLoaded && !string.IsNullOrWhiteSpace(ev.Description))
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "event-description");
            builder.AddContent(34, ev.Description);
            builder.CloseElement();
        }
        else if (!ev.DetailsLoaded && string.IsNullOrEmpty(RefreshError))
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "role", "status");
            builder.AddContent(37, Busy ? "Beschreibung wird geladen …" : "Beschreibung noch nicht geladen.");
            builder.CloseElement();
        }

        builder.OpenComponent<ExternalLink>(38);
        builder.AddComponentParameter(39, "Class", "text-link");
        builder.AddComponentParameter(40, "Url", Links.Calendar);
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(42, "Webseite: Veranstaltungskalender");
            content.OpenComponent<Icon>(43);
            content.AddComponentParameter(44, "Name", "external");
            content.AddComponentParameter(45, "Size", 15);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // The campaign link appears only for operations that have a non-null Campaign. Any other
        // kind ignores the parameter.
        if (ev.Kind == EventKind.Operation)
        {
            // A local copy is captured by the ChildContent lambda, so the fragment reads the value
            // from this render pass rather than the property at a later time.
            var campaign = Campaign;
            if (campaign is not null)
            {
                builder.OpenElement(46, "p");
                builder.OpenComponent<ExternalLink>(47);
                builder.AddComponentParameter(48, "Class", "text-link");
                builder.AddComponentParameter(49, "Url", campaign.Url);
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(51, "Kampagne: ");
                    content.AddContent(52, campaign.Name);
                    content.OpenComponent<Icon>(53);
                    content.AddComponentParameter(54, "Name", "external");
                    content.AddComponentParameter(55, "Size", 15);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        // If participants are already present, the panel always shows. If they are absent, the
        // panel shows only when idle with no error. While Busy, a loading line replaces it. If
        // participants are null, Busy is false and RefreshError is set, nothing is rendered here.
        if (Model.Participants is not null || (!Busy && string.IsNullOrEmpty(RefreshError)))
        {
            builder.OpenComponent<EventParticipantsPanel>(56);
            builder.AddComponentParameter(57, "Model", Model);
            builder.CloseComponent();
        }
        else if (Busy)
        {
            builder.AddMarkupContent(58, "<p role=\"status\">Teilnehmer werden geladen …</p>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n    ");

        // Right column: attendance panel
        builder.OpenElement(60, "aside");
        builder.AddAttribute(61, "class", "attendance-panel");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "attendance-heading");
        builder.AddMarkupContent(64, "<h2>Deine Teilnahme</h2>");
        builder.OpenComponent<CalendarExportButton>(65);
        builder.AddComponentParameter(66, "Model", ev);
        // The export button reports through OnSaved with a string, which goes straight to the
        // parent's callback.
        builder.AddComponentParameter(67, "OnSaved",
            EventCallback.Factory.Create<string>(this, OnSaved));
        // Keying on the event id makes Blazor create a fresh CalendarExportButton when a different
        // event is shown, instead of reusing the old instance and its state.
        builder.SetKey(ev.Id);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n        ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "detail-fact");
        builder.OpenComponent<Icon>(71);
        builder.AddComponentParameter(72, "Name", "calendar");
        builder.CloseComponent();
        builder.AddMarkupContent(73, "\n            ");
        builder.OpenElement(74, "span");
        // Renders the German weekday, day and month. The year goes in the small line beneath.
        builder.AddContent(75, ev.LocalStart.ToString("dddd, dd. MMMM", German));
        builder.OpenElement(76, "small");
        builder.AddContent(77, ev.LocalStart.Year);
        // Only when the event ends on a later calendar day is a dash and the full end date, in
        // dd.MM.yyyy, appended after the start year. Same-day events append an empty string.
        builder.AddContent(78, ev.LocalEnd.Date != ev.LocalStart.Date
            ? " – " + ev.LocalEnd.ToString("dd.MM.yyyy", German)
            : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n        ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "detail-fact");
        builder.OpenComponent<Icon>(82);
        builder.AddComponentParameter(83, "Name", "clock");
        builder.CloseComponent();
        builder.AddMarkupContent(84, "\n            ");
        builder.OpenElement(85, "span");
        // StartTime and EndTime are written exactly as supplied, joined by a dash and followed by
        // " Uhr". PlatoonTime.Label appears underneath.
        builder.AddContent(86, ev.StartTime);
        builder.AddMarkupContent(87, " – ");
        builder.AddContent(88, ev.EndTime);
        builder.AddContent(89, " Uhr");
        builder.OpenElement(90, "small");
        builder.AddContent(91, PlatoonTime.Label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n        ");

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "detail-totals");
        builder.OpenElement(95, "span");
        builder.OpenElement(96, "strong");
        // Shows the Accepted and Declined counts straight from the model. The component computes
        // no totals itself.
        builder.AddContent(97, Model.Accepted);
        builder.CloseElement();
        builder.AddContent(98, "Zusagen");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n            ");
        builder.OpenElement(100, "span");
        builder.OpenElement(101, "strong");
        builder.AddContent(102, Model.Declined);
        builder.CloseElement();
        builder.AddContent(103, "Absagen");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n        ");

        // Attendance changes are delegated entirely. AttendanceActions receives the model, its own
        // busy flag and the feedback text, and reports a chosen AttendanceStatus back through the
        // parent's OnChange.
        builder.OpenComponent<AttendanceActions>(105);
        builder.AddComponentParameter(106, "Model", Model);
        builder.AddComponentParameter(107, "Busy", AttendanceBusy);
        builder.AddComponentParameter(108, "Feedback", Feedback);
        builder.AddComponentParameter(109, "OnChange",
            EventCallback.Factory.Create<AttendanceStatus>(this, OnChange));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
