/*
 * Shows an icon button that saves the given event as a calendar file through the injected export
 * service, and reports success through OnSaved or failure through an inline alert. The button
 * stays disabled until the event's details are loaded and while a save is running. eventId tracks
 * the event currently shown, so a result that arrives after Model has switched to another event,
 * or after disposal, is dropped.
 */
using Microsoft.AspNetCore.Components;
using Titan.Core;

namespace Titan.UI;

public class CalendarExportButton : ComponentBase, IDisposable
{
    [Inject] private IAppDiagnostics? Diagnostics { get; set; }
    [Inject] private ICalendarExport? Export { get; set; }

    [Parameter, EditorRequired] public PlatoonEvent? Model { get; set; }
    [Parameter] public EventCallback<string> OnSaved { get; set; }

    private bool failed;
    private bool saving, disposed;
    private string? eventId;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calendar-export");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "calendar-export-icon");
        builder.AddAttribute(4, "title", "Als Kalenderdatei speichern");
        builder.AddAttribute(5, "aria-label", "Als Kalenderdatei speichern");
        builder.AddAttribute(6, "disabled", saving || !Model!.DetailsLoaded);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "calendar");builder.AddComponentParameter(10, "Size", 19);
        builder.CloseComponent();
        builder.CloseElement();
        if (failed) builder.AddMarkupContent(11, "<p class=\"inline-notice\" role=\"alert\">Die Kalenderdatei konnte nicht gespeichert werden. Bitte erneut versuchen.</p>");
        builder.CloseElement();
    }
    /// <summary>
    /// A new event clears the previous event's failure alert; the Id stored here is what Save
    /// compares against after its await.
    /// </summary>
    protected override void OnParametersSet() { if (eventId != Model!.Id) { failed = false; eventId = Model.Id; } }
    public void Dispose() => disposed = true;
    private async Task Save()
    {
        if (disposed || saving || !Model!.DetailsLoaded) return;
        // item keeps the event from click time, so the later checks compare its Id with whatever
        // eventId holds by then.
        saving = true; failed = false; var item = Model;
        // A false result from SaveAsync raises neither OnSaved nor the alert.
        try { if (await Export!.SaveAsync(item) && !disposed && eventId == item.Id) await OnSaved.InvokeAsync("Kalenderdatei gespeichert."); }
        catch (Exception exception) { Diagnostics!.Record("Calendar.Export", exception); if (!disposed && eventId == item.Id) failed = true; }
        finally { saving = false; }
    }
}
