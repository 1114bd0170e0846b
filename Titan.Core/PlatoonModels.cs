/*
 * Immutable records for platoon events, the current member's attendance, campaign links and
 * participant lists. They derive German display labels and local HH:mm times from the stored start
 * and end.
 */
namespace Titan.Core;

public sealed record PlatoonEvent(string Id, string Title, EventKind Kind, DateTimeOffset Start, DateTimeOffset End,
    string Image, string Subtitle, string Description, int AcceptedCount, int DeclinedCount) {
    public bool DetailsLoaded { get; init; } = true;
    public string? WebsiteUrl { get; init; }
    public bool CanRespond { get; init; } = true;
    /// <summary>
    /// Any kind other than Operation and Training falls back to "Sonstige".
    /// </summary>
    public string KindLabel => Kind switch { EventKind.Operation => "Operation", EventKind.Training => "Training", _ => "Sonstige" };
    public DateTimeOffset LocalStart => PlatoonTime.Convert(Start);
    public DateTimeOffset LocalEnd => PlatoonTime.Convert(End);
    /// <summary>
    /// Invariant culture gives a fixed 24-hour form such as 19:05.
    /// </summary>
    public string StartTime => LocalStart.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public string EndTime => LocalEnd.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed record EventAttendance(PlatoonEvent Event, AttendanceStatus Status) {
    public EventParticipants? Participants { get; init; }
    /// <summary>
    /// These counts come from the event, not from the Participants lists.
    /// </summary>
    public int Accepted => Event.AcceptedCount;
    public int Declined => Event.DeclinedCount;
    /// <summary>
    /// Any status other than the three listed shows the missing-response text.
    /// </summary>
    public string StatusLabel => Status switch {
        AttendanceStatus.Accepted => "Du bist dabei",
        AttendanceStatus.Declined => "Du hast abgesagt",
        AttendanceStatus.Maybe => "Du hast vielleicht zugesagt",
        _ => "Deine Rückmeldung fehlt"
    };
}

public sealed record CampaignLink(string Name, string Url);

public sealed record EventParticipants(IReadOnlyList<EventParticipant> Accepted, IReadOnlyList<EventParticipant> Declined);
public sealed record EventParticipant(string Name, int Count, bool IsCurrentUser);
