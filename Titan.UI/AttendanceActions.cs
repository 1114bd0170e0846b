/*
 * Renders the response block for one event attendance: an optional status line, an optional
 * feedback message, a notice when the event takes no responses, and a pair of accept and decline
 * buttons. A button is disabled when the event cannot be responded to, while Busy is set, or when
 * the status already equals that button's target. Clicks go through Change, which reports the
 * requested status to the parent through OnChange. The parent owns Model and Busy and must pass
 * updated values back for the buttons to change.
 */
using Microsoft.AspNetCore.Components;
using Titan.Core;

namespace Titan.UI;

public class AttendanceActions : ComponentBase
{
    /// <summary>
    /// Model is dereferenced with the null-forgiving operator during every render and in Change, so
    /// a parent must always supply it; rendering with it null throws.
    /// </summary>
    [Parameter, EditorRequired] public EventAttendance? Model { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<AttendanceStatus> OnChange { get; set; }
    /// <summary>
    /// Its Length is read directly, so it must not be null; an empty string hides the feedback
    /// paragraph.
    /// </summary>
    [Parameter] public string Feedback { get; set; } = "";
    [Parameter] public bool ShowStatus { get; set; } = true;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "attendance-block");
        if (ShowStatus)
        {
            builder.OpenElement(2, "div");
            // The lowercased enum name becomes a CSS modifier, e.g. Status Accepted gives the
            // class "attendance-status accepted".
            builder.AddAttribute(3, "class", "attendance-status " + Model!.Status.ToString().ToLowerInvariant());
            builder.AddMarkupContent(4, "<span class=\"status-dot\"></span>");
            builder.AddContent(5, Model.StatusLabel);
            builder.CloseElement();
        }
        if (Feedback.Length > 0)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "attendance-feedback");
            builder.AddAttribute(8, "role", "status");
            builder.AddContent(9, Feedback);
            builder.CloseElement();
        }
        if (!Model!.Event.CanRespond) builder.AddMarkupContent(10, "<p class=\"fine-print\">Für diesen Termin ist keine Rückmeldung über die App möglich.</p>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "attendance-actions");
        builder.OpenElement(13, "button");
        // The accept button is marked "neutral" after a decline and "selected" after an accept;
        // with neither, only empty strings are appended.
        builder.AddAttribute(14, "class", "rsvp yes " + (Model.Status == AttendanceStatus.Declined ? "neutral" : "") + " " + (Model.Status == AttendanceStatus.Accepted ? "selected" : ""));
        builder.AddAttribute(15, "aria-label", "Für " + Model.Event.Title + " zusagen");
        builder.AddAttribute(16, "aria-pressed", Model.Status == AttendanceStatus.Accepted);
        builder.AddAttribute(17, "disabled", !Model.Event.CanRespond || Busy || Model.Status == AttendanceStatus.Accepted);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Change(AttendanceStatus.Accepted)));
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "check");builder.AddComponentParameter(21, "Size", 17);
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "span");
        builder.AddContent(24, Model.Status == AttendanceStatus.Accepted ? "Zugesagt" : "Zusagen");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "rsvp no " + (Model.Status == AttendanceStatus.Declined ? "selected" : ""));
        builder.AddAttribute(28, "aria-label", "Für " + Model.Event.Title + " absagen");
        builder.AddAttribute(29, "aria-pressed", Model.Status == AttendanceStatus.Declined);
        builder.AddAttribute(30, "disabled", !Model.Event.CanRespond || Busy || Model.Status == AttendanceStatus.Declined);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Change(AttendanceStatus.Declined)));
        builder.OpenComponent<Icon>(32);
        builder.AddComponentParameter(33, "Name", "close");builder.AddComponentParameter(34, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n            ");
        builder.OpenElement(36, "span");
        builder.AddContent(37, Model.Status == AttendanceStatus.Declined ? "Abgesagt" : "Absagen");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Repeats the disabled-state test, so a click handled after Busy or Status changed is dropped
    /// without notifying the parent. Example: Status Declined, Busy false and CanRespond true, then
    /// the accept click raises OnChange(Accepted).
    /// </summary>
    private Task Change(AttendanceStatus status) => Model!.Event.CanRespond && !Busy && Model.Status != status ? OnChange.InvokeAsync(status) : Task.CompletedTask;
}
