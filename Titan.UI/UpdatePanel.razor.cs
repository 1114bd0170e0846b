/*
 * Renders the update control in two layouts (compact and settings) and owns the install step,
 * while the parent owns checking through Checking, Result and OnCheck. The install runs through
 * the injected IUpdateService with a cancellation source that Cancel and Dispose can reach. While
 * it runs, its own installMessage takes the place of the parent's Message. OnStatusChanged is
 * raised when an install starts and again when it ends. OnParametersSet clears the local message
 * when a new check starts or the result changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Titan.Core;

namespace Titan.UI;

public class UpdatePanel : ComponentBase, IDisposable
{
    [Parameter] public bool ShowStatus { get; set; } = true;
    [Parameter] public bool ShowVersion { get; set; } = true;
    [Parameter] public EventCallback<ActionNotice> OnStatusChanged { get; set; }
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public bool SettingsStyle { get; set; }
    [Parameter] public bool Checking { get; set; }
    [Parameter] public UpdateResult? Result { get; set; }
    [Parameter] public EventCallback OnCheck { get; set; }
    [Inject] private IUpdateService Updates { get; set; } = default!;
    [Inject] private IAppDiagnostics Diagnostics { get; set; } = default!;
    private bool installing;
    private bool disposed;
    private CancellationTokenSource? pending;
    private string installMessage = "";
    /// <summary>
    /// Together with wasChecking, holds the parameter values from the previous OnParametersSet so
    /// that changes can be detected as transitions.
    /// </summary>
    private UpdateResult? previousResult;
    private bool wasChecking;

    /// <summary>
    /// True only when a check found an update that also has a download; otherwise the button offers
    /// a new check instead.
    /// </summary>
    private bool InstallReplacesCheck => Result is { State: UpdateState.Available, Download: not null };

    /// <summary>
    /// While installMessage is non-empty it hides the parent's Message, so the outcome of an
    /// install stays visible until OnParametersSet clears it.
    /// </summary>
    private string StatusMessage => installMessage.Length > 0 ? installMessage : Message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "update-panel " + (SettingsStyle ? "about-update" : ""));

        if (ShowVersion)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "fine-print");
            builder.AddContent(4, "Version ");
            builder.AddContent(5, AppRelease.Version);
            builder.CloseElement();
        }

        // In the compact layout the action button disappears while installing, leaving the status
        // and the cancel button. The settings layout keeps it visible but disabled, showing the
        // download text.
        if (InstallReplacesCheck && (SettingsStyle || !installing))
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", SettingsStyle ? "secondary about-action" : "text-link");
            builder.AddAttribute(8, "disabled", Checking || installing);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            builder.AddContent(10, installing ? "Wird heruntergeladen …" : "Update installieren");
            builder.CloseElement();
        }
        else if (SettingsStyle || !installing)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", SettingsStyle ? "secondary about-action" : "text-link");
            builder.AddAttribute(13, "disabled", Checking || installing);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCheck));
            builder.AddContent(15, Checking ? "Prüfe auf Updates …" : "Auf Updates prüfen");
            builder.CloseElement();
        }

        if (ShowStatus && !string.IsNullOrEmpty(StatusMessage))
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "inline-notice");
            builder.AddAttribute(18, "role", "status");
            builder.AddContent(19, StatusMessage);
            builder.CloseElement();
        }

        if (installing)
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "text-link");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(23, "Abbrechen");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Clears the message only on a false-to-true change of Checking or a Result that is not
        // Equal to the last one, and never during an install. Example: wasChecking false and
        // Checking true clears it; Checking staying true does not.
        if (!installing && ((!wasChecking && Checking) || !Equals(previousResult, Result))) installMessage = "";
        previousResult = Result;
        wasChecking = Checking;
    }

    private async Task InstallAsync()
    {
        // Checks the state again because a click can arrive after disposal or before the disabled
        // button has re-rendered.
        if (disposed || installing || Result is not { State: UpdateState.Available, Download: not null }) return;

        installing = true;
        installMessage = "Update wird heruntergeladen.";
        // pending lets Cancel reach this source. The finally block sets it to null before the
        // using declaration disposes the source, so a later Cancel never touches a disposed
        // source.
        using var operation = new CancellationTokenSource();
        pending = operation;
        var failed = false;
        try
        {
            // The same notice kind is sent at start and end; here the last two arguments are false
            // and true, and at the end they are failed and false.
            await OnStatusChanged.InvokeAsync(new("install", installMessage, false, true));
            await Updates.InstallAsync(Result, operation.Token);
            installMessage = "Installation wird gestartet.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation this token did not request came from inside the install call, so it
            // is reported as a slow download and counted as failed. A cancellation the user asked
            // for is not counted as failed.
            failed = !operation.IsCancellationRequested;
            installMessage = operation.IsCancellationRequested ? "Update abgebrochen." : "Der Download hat zu lange gedauert. Bitte erneut versuchen.";
        }
        catch (Exception exception)
        {
            failed = true;
            Diagnostics.Record("InstallUpdate", exception);
            // Only these two exception types show their own message; every other type gets a
            // generic text, but all of them are recorded in Diagnostics first.
            installMessage = exception is InvalidDataException or InvalidOperationException
                ? exception.Message
                : "Das Update konnte nicht heruntergeladen oder gestartet werden. Bitte erneut versuchen.";
        }
        finally
        {
            pending = null;
            installing = false;
            // After disposal the parent is no longer notified; Dispose sets disposed before
            // cancelling, so a cancelled install ends here silently.
            if (!disposed) await OnStatusChanged.InvokeAsync(new("install", installMessage, failed, false));
        }
    }

    /// <summary>
    /// Does nothing when no install is running.
    /// </summary>
    private void Cancel() => pending?.Cancel();
    public void Dispose() { disposed = true; Cancel(); }
}
