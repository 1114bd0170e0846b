/*
 * Turns one fully loaded event into iCalendar text with a single VEVENT, all times written in UTC.
 * The output depends only on the event and the passed generation time. Lines end in CRLF, and each
 * line is folded to at most 75 octets.
 */
using System.Text;

namespace Titan.Core;

/// <summary>Creates deterministic RFC 5545 output for a single event.</summary>
public static class CalendarFile
{
    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public static string Create(PlatoonEvent item, DateTimeOffset generatedAt)
    {
        if (!item.DetailsLoaded)
        {
            throw new InvalidOperationException("Bitte zuerst die Termindetails laden.");
        }
        if (item.End <= item.Start)
        {
            throw new InvalidOperationException("Der Termin hat keine gültige Dauer.");
        }

        var lines = new List<string>
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//Example Unit//Manager//DE",
            "CALSCALE:GREGORIAN",
            "BEGIN:VEVENT",
            "UID:" + Escape(item.Id) + "@unit-portal.example",
            "DTSTAMP:" + Stamp(generatedAt),
            "DTSTART:" + Stamp(item.Start),
            "DTEND:" + Stamp(item.End),
            "SUMMARY:" + Escape(item.Title),
            "DESCRIPTION:" + Escape(item.Description)
        };

        // A URL line is written only for an absolute HTTPS address without user info; any other
        // value is left out silently.
        if (Uri.TryCreate(item.WebsiteUrl, UriKind.Absolute, out var source) &&
            source.Scheme == Uri.UriSchemeHttps &&
            source.UserInfo.Length == 0)
        {
            lines.Add("URL:" + source.AbsoluteUri);
        }

        lines.AddRange(["END:VEVENT", "END:VCALENDAR"]);
        return string.Join("\r\n", lines.Select(Fold)) + "\r\n";
    }

    private static string Escape(string value)
    {
        // Control characters other than tab, CR and LF are dropped first. Backslashes are escaped
        // before any other replacement, so the backslashes added later are not doubled. Every
        // line-break form becomes backslash-n, e.g. "a;b\r\nc" becomes "a\;b\nc".
        return new string(value.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray())
            .Replace(@"\", @"\\").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", @"\n")
            .Replace(";", @"\;").Replace(",", @"\,");
    }

    // RFC 5545 limits content lines to 75 octets; Rune keeps UTF-8 sequences intact.
    private static string Fold(string line)
    {
        var result = new StringBuilder();
        var length = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            // Counts UTF-8 bytes, not chars: with 74 bytes used, a 3-byte rune would reach 77, so
            // the line breaks before it.
            if (length + rune.Utf8SequenceLength > 75)
            {
                result.Append("\r\n ");
                // Starts at 1 because the leading space of the continuation counts toward that
                // line's 75 octets.
                length = 1;
            }
            result.Append(rune.ToString());
            length += rune.Utf8SequenceLength;
        }
        return result.ToString();
    }
}
