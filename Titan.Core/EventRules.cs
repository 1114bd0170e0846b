namespace Titan.Core;

public static class EventOrdering
{
    /// <summary>
    /// Orders by start instant; ties go by end and then by id, so a re-sort after replacing one
    /// entry never reorders the others.
    /// </summary>
    public static IReadOnlyList<EventAttendance> Sort(IEnumerable<EventAttendance> items) =>
        items.OrderBy(x => x.Event.Start).ThenBy(x => x.Event.End).ThenBy(x => x.Event.Id, StringComparer.Ordinal).ToArray();
}

public static class EventFiltering
{
    /// <summary>
    /// Open means the member has not replied yet and still can: replies are open and the event
    /// has not ended at now.
    /// </summary>
    public static bool IsOpen(EventAttendance item, DateTimeOffset now) =>
        item.Status is not (AttendanceStatus.Accepted or AttendanceStatus.Declined or AttendanceStatus.Maybe) &&
        item.Event.CanRespond && now < item.Event.End;

    public static bool Matches(EventAttendance item, AttendanceFilter filter, DateTimeOffset now) => filter switch
    {
        AttendanceFilter.Open => IsOpen(item, now),
        AttendanceFilter.Accepted => item.Status == AttendanceStatus.Accepted,
        AttendanceFilter.Declined => item.Status == AttendanceStatus.Declined,
        _ => true
    };
}

/// <summary>A failure the website or the client reports with a known code.</summary>
public sealed class BridgeRequestException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
