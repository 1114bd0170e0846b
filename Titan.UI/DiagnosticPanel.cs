/*
 * Lets a member describe a problem and send it as a report through the injected report service.
 * The first click on the primary button expands the form and later clicks send; Close collapses
 * the form or, during a send, cancels the request. requestId stays the same across retries of one
 * report and is replaced only after a confirmed send or when a new report is started. Progress and
 * results go to the parent as ActionNotice values through OnStatusChanged, and to an inline
 * message when ShowStatus is set.
 */
using Microsoft.AspNetCore.Components;
using Titan.Core;

namespace Titan.UI;

public class DiagnosticPanel : ComponentBase, IDisposable
{
    [Inject] private IAppDiagnostics? Diagnostics { get; set; }
    [Inject] private IDiagnosticReports? Reports { get; set; }
    [Parameter] public EventCallback<ActionNotice> OnStatusChanged { get; set; }

    [Parameter] public Member? Member { get; set; }

    [Parameter] public bool ShowStatus { get; set; } = true;

    private bool expanded;
    private bool sending;
    private bool disposed;
    private string description = "";
    private string message = "";
    /// <summary>
    /// Passed unchanged to every attempt of the same report; regenerated only after a confirmed
    /// send or in NewReport.
    /// </summary>
    private string requestId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds the running send's token source only while Send awaits, so Close and Dispose can
    /// cancel it; it is cleared in finally before the using declaration disposes the source.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Non-null from the first send attempt until success or NewReport; it locks the textarea and
    /// enables the new-report link.
    /// </summary>
    private string? submittedDescription;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "diagnostic-panel");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "diagnostic-actions");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "secondary about-action " + (expanded ? "report-send" : ""));
        // && binds tighter than ||: while collapsed the button only expands the form and ignores
        // the description; once expanded it also needs a valid description.
        builder.AddAttribute(6, "disabled", sending || expanded && !DiagnosticReports.IsValidDescription(description));
        builder.AddAttribute(7, "aria-expanded", expanded);
        builder.AddAttribute(8, "aria-controls", "diagnostic-form");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PrimaryAction));
        builder.AddContent(10, sending ? "Wird gesendet …" : expanded ? "Bericht senden" : "Fehler melden");
        builder.CloseElement();
        if (expanded) { builder.OpenElement(11, "button"); builder.AddAttribute(12, "class", "text-link"); builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close)); builder.AddContent(14, "Abbrechen"); builder.CloseElement(); }
        builder.CloseElement();
        if (expanded)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "diagnostic-form");
            builder.AddAttribute(17, "id", "diagnostic-form");
            builder.AddAttribute(18, "aria-busy", sending);
            builder.AddMarkupContent(19, "<label for=\"diagnostic-description\">Was ist passiert? <span class=\"fine-print\">(mindestens 10 Zeichen)</span></label>\n            ");
            builder.OpenElement(20, "textarea");
            // Locked after a failed attempt because a retry sends submittedDescription, not the
            // textarea's current text.
            builder.AddAttribute(21, "id", "diagnostic-description");builder.AddAttribute(22, "required");builder.AddAttribute(23, "minlength", "10");builder.AddAttribute(24, "maxlength", "1000");builder.AddAttribute(25, "rows", "3");builder.AddAttribute(26, "disabled", sending || submittedDescription != null);
            builder.AddAttribute(27, "aria-describedby", "diagnostic-hint");
            builder.AddAttribute(28, "value", description);builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => description = value, description));builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");
            builder.AddMarkupContent(31, "<p class=\"fine-print\" id=\"diagnostic-hint\">Sendet technische Logs und Versionsangaben an die TITAN-Administration. Der Bericht wird deinem Mitgliedskonto zugeordnet. Keine Passwörter oder Sitzungsdateien. Bitte auch in der Beschreibung keine Zugangsdaten angeben.</p>");
            builder.CloseElement();
        }
        // Offered only after an unsuccessful attempt, when the old text and requestId are still
        // held.
        if (submittedDescription != null && !sending) { builder.OpenElement(32, "button"); builder.AddAttribute(33, "class", "text-link"); builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NewReport)); builder.AddContent(35, "Neuen Bericht beginnen"); builder.CloseElement(); }
        if (ShowStatus && message.Length > 0) { builder.OpenElement(36, "p"); builder.AddAttribute(37, "class", "inline-notice"); builder.AddAttribute(38, "role", "status"); builder.AddContent(39, message); builder.CloseElement(); }
        builder.CloseElement();
    }

    private void NewReport()
    {
        if (disposed || sending) return;
        // Drops the held text and requestId so the next send starts a new report and the textarea
        // becomes editable again.
        submittedDescription = null;
        requestId = Guid.NewGuid().ToString("N");
        description = "";
        message = "";
        expanded = true;
    }

    private Task PrimaryAction()
    {
        if (expanded) return Send();
        expanded = true;
        message = "";
        return Task.CompletedTask;
    }

    private void Close()
    {
        if (sending)
        {
            // Cancelling only signals the token; the form stays open and Send posts the outcome
            // once the service call returns or throws.
            Cancel();
            return;
        }
        expanded = false;
        message = "";
    }

    private async Task Send()
    {
        if (disposed || sending) return;
        if (!DiagnosticReports.IsValidDescription(description))
        {
            message = "Bitte beschreibe den Fehler mit mindestens 10 Zeichen.";
            await OnStatusChanged.InvokeAsync(new ActionNotice("report", message, true, false, null));
            return;
        }
        message = "";
        sending = true;
        // The 60-second timeout and a manual cancel share this source; if the service observes the
        // token, both end in the OperationCanceledException branch.
        using var operation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        pending = operation;
        bool failed = false;
        string? confirmedId = null;
        try
        {
            await OnStatusChanged.InvokeAsync(new ActionNotice("report", "Bericht wird gesendet …", false, true, null));
            // ??= keeps the text from the first attempt, so retries resend exactly that text with
            // the same requestId.
            submittedDescription ??= description;
            confirmedId = await Reports!.SendAsync(Member, submittedDescription, requestId, operation.Token);
            message = "Bericht gesendet. Berichtsnummer: " + confirmedId;
            expanded = false;
            description = "";
            submittedDescription = null;
            requestId = Guid.NewGuid().ToString("N");
        }
        catch (OperationCanceledException)
        {
            failed = true;
            message = "Versand nicht bestätigt. Beim erneuten Senden wird kein doppelter Bericht angelegt.";
        }
        catch (Exception exception)
        {
            failed = true;
            Diagnostics!.Record("Diagnostics.Send", exception);
            // Messages of InvalidOperationException and LoginException are shown as they are; any
            // other exception gets a generic retry text.
            message = exception is InvalidOperationException or LoginException ? exception.Message : "Versand nicht bestätigt. Bitte später erneut versuchen; derselbe Bericht wird nicht doppelt gespeichert.";
        }
        finally
        {
            pending = null;
            sending = false;
            // Skipped after disposal; confirmedId is set only on success and is null otherwise.
            if (!disposed) await OnStatusChanged.InvokeAsync(new ActionNotice("report", message, failed, false, confirmedId));
        }
    }

    private void Cancel() => pending?.Cancel();

    /// <summary>
    /// The flag is set before cancelling, so a send still awaiting sees disposed and raises no
    /// final notice.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        Cancel();
    }
}
