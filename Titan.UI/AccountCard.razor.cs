/*
 * Renders the account card in the settings view: the signed-in member's display name under a fixed
 * "Mitglied" role label, fixed explanatory text about the sign-in, and a logout button. The parent
 * supplies Member, Busy and OnLogout. The button is disabled while Busy is true and otherwise
 * forwards clicks to OnLogout. Every builder call uses a fixed literal sequence number, so
 * Blazor's diff can match the same nodes on each render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Titan.Core;

namespace Titan.UI;

public class AccountCard : ComponentBase
{
    /// <summary>
    /// Marked EditorRequired and initialised with default!, so BuildRenderTree reads
    /// Member.DisplayName without a null check; if a parent omits it, rendering throws a
    /// NullReferenceException.
    /// </summary>
    [Parameter, EditorRequired] public Member Member { get; set; } = default!;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnLogout { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card profile-card");
        builder.AddAttribute(2, "id", "account-section");
        // A tabindex of -1 lets script focus the section through its id without adding it to the
        // Tab order.
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddMarkupContent(4, "<h2>Dein Konto</h2>\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "account-identity");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "avatar large");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "users");
        builder.AddComponentParameter(11, "Size", 28);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.OpenElement(13, "div");
        builder.OpenElement(14, "h3");
        // AddContent inserts the display name as a text node, so any angle brackets in it show as
        // text and are not parsed as markup.
        builder.AddContent(15, Member.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "role-pill");
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "shield");
        builder.AddComponentParameter(21, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(22, "Mitglied");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(23, "\n    ");
        builder.AddMarkupContent(24, "<p class=\"muted\">Mit deinem TITAN-Webseitenkonto angemeldet. Dein Passwort wird nicht in der App gespeichert.</p>\n    ");
        builder.AddMarkupContent(25, "<dl class=\"profile-facts\"><div><dt>Anmeldung</dt>\n            <dd>TITAN-Webseite</dd></div></dl>\n    ");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "secondary");
        // Blazor writes the disabled attribute only when Busy is true and leaves it out when
        // false, which keeps a second logout click from firing while a logout is running.
        builder.AddAttribute(28, "disabled", Busy);
        // The click's MouseEventArgs is dropped; the parent's parameterless OnLogout is what runs.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLogout));
        builder.OpenComponent<Icon>(30);
        builder.AddComponentParameter(31, "Name", "logout");
        builder.AddComponentParameter(32, "Size", 17);
        builder.CloseComponent();
        builder.AddContent(33, "Abmelden");
        builder.CloseElement();

        builder.AddMarkupContent(34, "\n    ");
        builder.AddMarkupContent(35, "<p class=\"fine-print\">Die Abmeldung gilt nur für diese App. Webseite und Wiki bleiben angemeldet.</p>");
        builder.CloseElement();
    }
}
