/*
 * Lists who accepted and who declined an event from the Participants data on Model, or shows a
 * reload hint when that data is null. Both groups go through one loop over an array of tuples
 * holding heading, entries and empty text. An entry can stand for several people, so each heading
 * shows the sum of the Count values rather than the number of entries.
 */
using Microsoft.AspNetCore.Components;
using Titan.Core;

namespace Titan.UI;

public class EventParticipantsPanel : ComponentBase
{
    [Parameter, EditorRequired] public EventAttendance? Model { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "participants-panel");
        builder.AddAttribute(2, "aria-label", "Teilnehmer und Rückmeldungen");
        builder.AddMarkupContent(3, "<h2>Teilnehmer</h2>");
        if (Model!.Participants is { } participants)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "participants-grid");
            // Item1 is the heading, Item2 the entries and Item3 the text shown when Item2 is
            // empty; the array order sets the display order.
            var groups = new[] { ("Zusagen", participants.Accepted, "Noch keine Zusagen."), ("Absagen", participants.Declined, "Noch keine Absagen.") };
            foreach (var group in groups)
            {
                builder.OpenElement(6, "section");
                builder.AddAttribute(7, "class", "participant-group");
                builder.OpenElement(8, "h3");
                // Example: two entries with Count 1 and 3 give a heading number of 4, while the
                // list below shows two lines.
                builder.AddContent(9, group.Item1);builder.AddContent(10, " ");builder.OpenElement(11, "span");builder.AddContent(12, group.Item2.Sum(person => person.Count));builder.CloseElement();
                builder.CloseElement();
                // Emptiness is judged by the number of entries, not by the summed Count.
                if (group.Item2.Count == 0)
                {
                    builder.OpenElement(13, "p");
                    builder.AddAttribute(14, "class", "fine-print");
                    builder.AddContent(15, group.Item3);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(16, "ul");
                    foreach (var person in group.Item2)
                    {
                        builder.OpenElement(17, "li");builder.OpenElement(18, "span");builder.AddAttribute(19, "class", "participant-name");
                        builder.AddContent(20, person.Name);
                        if (person.IsCurrentUser) builder.AddMarkupContent(21, "<small> (du)</small>");
                        // The count badge appears only for entries that cover more than one
                        // person.
                        builder.CloseElement();if (person.Count > 1) { builder.OpenElement(22, "span");builder.AddAttribute(23, "class", "participant-count");builder.AddContent(24, person.Count);builder.AddContent(25, " Personen");builder.CloseElement(); }builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else builder.AddMarkupContent(26, "<p class=\"fine-print\" role=\"status\">Teilnehmerliste nicht verfügbar. Bitte den Termin neu laden.</p>");
        builder.CloseElement();
    }
}
