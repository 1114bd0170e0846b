/*
 * Draws a named icon as an inline SVG that is Size units square on a 24-unit view box, stroked
 * with currentColor so it follows the surrounding CSS color. Shape maps Name to fixed SVG markup,
 * and any unknown name falls back to a plain circle instead of failing.
 */
using Microsoft.AspNetCore.Components;

namespace Titan.UI;

public class Icon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "home";
    [Parameter] public int Size { get; set; } = 20;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "width", Size);
        builder.AddAttribute(2, "height", Size);
        builder.AddAttribute(3, "viewBox", "0 0 24 24");
        builder.AddAttribute(4, "fill", "none");
        builder.AddAttribute(5, "stroke", "currentColor");
        builder.AddAttribute(6, "stroke-width", "1.6");
        builder.AddAttribute(7, "stroke-linecap", "round");
        builder.AddAttribute(8, "stroke-linejoin", "round");
        // Hidden from assistive technology and not focusable, so the surrounding control must
        // supply its own label, as the buttons here do with aria-label or visible text.
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddAttribute(10, "focusable", "false");
        builder.AddAttribute(11, "overflow", "visible");
        // MarkupString inserts the markup without encoding; the markup comes only from the
        // constant strings in Shape, because Name only selects a branch.
        builder.AddContent(12, (MarkupString)Shape);
        builder.CloseElement();
    }

    /// <summary>
    /// Names match exactly and case-sensitively, so "Check" gets the fallback circle.
    /// </summary>
    private string Shape => Name switch
    {
        "home" => "<path d='M3 10 12 3l9 7v10a1 1 0 0 1-1 1h-5v-7H9v7H4a1 1 0 0 1-1-1z'/>",
        "calendar" => "<rect x='3' y='5' width='18' height='16' rx='2'/><path d='M16 3v4M8 3v4M3 11h18M8 15h2m4 0h2M8 18h2'/>",
        "book" => "<path d='M12 5c-3-2-6-2-10-1v15c4-1 7-1 10 1 3-2 6-2 10-1V4c-4-1-7-1-10 1v15'/>",
        "map" => "<path d='m3 6 6-3 6 3 6-3v15l-6 3-6-3-6 3V6zm6-3v15m6-12v15'/>",
        "globe" => "<circle cx='12' cy='12' r='9'/><ellipse cx='12' cy='12' rx='4' ry='9'/><path d='M3 12h18'/>",
        "settings" => "<path d='M9.24 5.35L10.50 4.96L10.33 2.55L13.67 2.55L13.50 4.96L14.76 5.35L15.92 5.96L17.51 4.14L19.86 6.49L18.04 8.08L18.65 9.24L19.04 10.50L21.45 10.33L21.45 13.67L19.04 13.50L18.65 14.76L18.04 15.92L19.86 17.51L17.51 19.86L15.92 18.04L14.76 18.65L13.50 19.04L13.67 21.45L10.33 21.45L10.50 19.04L9.24 18.65L8.08 18.04L6.49 19.86L4.14 17.51L5.96 15.92L5.35 14.76L4.96 13.50L2.55 13.67L2.55 10.33L4.96 10.50L5.35 9.24L5.96 8.08L4.14 6.49L6.49 4.14L8.08 5.96Z'/><circle cx='12' cy='12' r='3'/>",
        "arrow" => "<path d='M5 12h14m-5-5 5 5-5 5'/>",
        "external" => "<path d='M14 3h7v7m0-7L10 14M10 4H4v16h16v-6'/>",
        "check" => "<path d='m5 12 4 4L19 6'/>",
        "close" => "<path d='m6 6 12 12M18 6 6 18'/>",
        "clock" => "<circle cx='12' cy='12' r='9'/><path d='M12 7v5l4 2'/>",
        "users" => "<circle cx='9' cy='8' r='3'/><path d='M3 21v-3a6 6 0 0 1 12 0v3M16 5a3 3 0 0 1 0 6m2 4a5 5 0 0 1 3 6'/>",
        "shield" => "<path d='M12 2 3 6v6c0 5 9 10 9 10s9-5 9-10V6z'/><path d='m8 12 3 3 5-6'/>",
        "logout" => "<path d='M10 3H4v18h6m5-15 6 6-6 6M8 12h13'/>",
        "search" => "<circle cx='10.5' cy='10.5' r='6.5'/><path d='m16 16 5 5'/>",
        "flag" => "<path d='M4 22V3m0 1c5-4 11 4 16 0v11c-5 4-11-4-16 0'/>",
        "info" => "<circle cx='12' cy='12' r='9'/><path d='M12 11v6m0-10v.1'/>",
        "download" => "<path d='M12 3v12m-5-5 5 5 5-5M4 15v6h16v-6'/>",
        _ => "<circle cx='12' cy='12' r='9'/>",
    };
}
