/*
 * Converts times to Berlin local time. The zone is resolved once at type initialization, by IANA
 * id first and then by Windows id. When neither is found, conversion falls back to UTC with the
 * label "UTC".
 */
namespace Titan.Core;

public static class PlatoonTime
{
    private static readonly PlatoonTimeZone Zone = new(FindZone());

    private static TimeZoneInfo? FindZone()
    {
        return TimeZoneInfo.TryFindSystemTimeZoneById("Europe/Berlin", out var berlin) ||
               TimeZoneInfo.TryFindSystemTimeZoneById("W. Europe Standard Time", out berlin)
            ? berlin
            : null;
    }

    public static string Label => Zone.Label;
    public static DateTimeOffset Convert(DateTimeOffset value) => Zone.Convert(value);
}

sealed class PlatoonTimeZone(TimeZoneInfo? zone)
{
    /// <summary>
    /// The label is "UTC" exactly when no zone was found, matching what Convert does.
    /// </summary>
    public string Label => zone == null ? "UTC" : "Berlin";
    public DateTimeOffset Convert(DateTimeOffset value)
    {
        return zone == null ? value.ToUniversalTime() : TimeZoneInfo.ConvertTime(value, zone);
    }
}
