/*
 * Renders a button that asks the injected link service to open Url, and shows an inline alert if
 * that call throws. Unmatched attributes from the parent are added after class, so a
 * parent-supplied class or type replaces the one set here.
 */
using Microsoft.AspNetCore.Components;
using Titan.Core;

namespace Titan.UI;

public class ExternalLink : ComponentBase
{
    [Inject] private IAppDiagnostics? Diagnostics { get; set; }
    [Inject] private IExternalLinks? Browser { get; set; }

    [Parameter] public string? Class { get; set; }
    [Parameter, EditorRequired] public string Url { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attributes { get; set; }

    private bool failed;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", Class);
        builder.AddMultipleAttributes(3, Attributes);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Open));
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
        if (failed) builder.AddMarkupContent(6, "<span class=\"inline-notice external-link-error\" role=\"alert\">Der Link konnte nicht geöffnet werden. Bitte den Windows-Standardbrowser prüfen.</span>");
    }

    private void Open()
    {
        // Clearing first lets a successful click remove an alert left by an earlier failure;
        // exceptions are recorded and not rethrown.
        failed = false;
        try { Browser!.Open(Url); }
        catch (Exception exception) { Diagnostics!.Record("ExternalLink", exception); failed = true; }
    }
}
